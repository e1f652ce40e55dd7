using System;
using System.Collections.Generic;
using System.Threading;
using MuLauncher.Core.Platform.Windows;

namespace MuLauncher.Core.Platform
{
    /// <summary>os familyasi — ui ve app layeri switch yapmasin diye</summary>
    public enum OSKind
    {
        /// <summary>
        /// Windows is 0, so default(OSKind), or any OSKind field left unset, reads as Windows
        /// rather than Unknown.
        /// </summary>
        Windows,
        MacOS,
        Linux,
        /// <summary>
        /// Unknown is last at 3; members take implicit values, so inserting one before it shifts
        /// every later number, which matters wherever an OSKind is stored or sent as an int.
        /// </summary>
        Unknown
    }

    /// <summary>hwid toplayici</summary>
    public interface IHwidProvider
    {
        /// <summary>hwid degerini dondurur</summary>
        string? Get();
    }

    /// <summary>admin / sudo durum kontrolu</summary>
    public interface IElevation
    {
        /// <summary>suan process admin haklariyla mi calisiyor</summary>
        bool IsElevated();

        /// <summary>exe admin gerektiriyor mu</summary>
        bool RequiresAdmin(string exePath);
    }

    /// <summary>self-update akisi</summary>
    public interface ISelfUpdater
    {
        /// <summary>apply moda girmek icin kullanilan arg</summary>
        string ApplyArg { get; }

        /// <summary>suanda calisan launcher binary yolu</summary>
        string CurrentExe { get; }

        /// <summary>remote manifest'e gore guncelleme var mi</summary>
        bool IsUpdateAvailable(Manifest m);

        /// <summary>yeni exe'yi indirip yeniden baslat</summary>
        bool DownloadAndRestart(Config cfg, Manifest m, Action<string> status, CancellationToken ct);

        /// <summary>bekleyen update'i targetExe'ye uygula ve cik</summary>
        void ApplyAndExit(string targetExe, int oldPid);

        /// <summary>eski update kalintilarini temizle</summary>
        void CleanupLeftovers(Config cfg);
    }

    /// <summary>anti-cheat kontrolleri</summary>
    public interface IAntiCheat
    {
        /// <summary>anti-cheat bu platformda destekleniyor mu</summary>
        bool Supported { get; }

        /// <summary>oyun pid'lerini acan proses'leri isim allowlist ile cross-check et</summary>
        IReadOnlyList<ProcessOpener> FindOpeners(ICollection<int> gamePids, HashSet<string>? allowNames);
    }

    /// <summary>oyun penceresini launcher icinde gomebilme yetenegi</summary>
    public interface IWindowEmbedder
    {
        /// <summary>embed akisi bu platformda olabiliyor mu</summary>
        bool Supported { get; }

        /// <summary>suan embedded mi</summary>
        bool IsEmbedded(GameClient c);

        /// <summary>pencereyi child olarak sahiplenir</summary>
        void AdoptChild(GameClient c, IntPtr hwnd);

        /// <summary>position sabit kalsin diye yeniden pozisyonla</summary>
        void Reassert(GameClient c, int screenX, int screenY, int childX, int childY);

        /// <summary>pencereyi owner'a bagla</summary>
        bool Attach(GameClient c, IntPtr owner);

        /// <summary>pencere konumunu ayarla</summary>
        void Place(GameClient c, int screenX, int screenY, int childX, int childY);

        /// <summary>pencere cerceve boyutunu al</summary>
        bool TryGetFrame(GameClient c, out int frameW, out int frameH);

        /// <summary>child boyutunu degistir</summary>
        void Resize(GameClient c, int width, int height);

        /// <summary>pencere gorunur olma durumu</summary>
        void SetVisible(GameClient c, bool visible);

        /// <summary>pencereye focus ver</summary>
        void Focus(GameClient c);

        /// <summary>pencereyi ayir</summary>
        void Detach(GameClient c);

        /// <summary>tum pencereleri ayir</summary>
        void DetachAll();

        /// <summary>host altinda pid'e ait child pencereyi bulur</summary>
        IntPtr FindChildOf(IntPtr host, int pid);

        /// <summary>pencereyi erkenden gizle</summary>
        void HideEarly(IntPtr hwnd);

        /// <summary>pencere icerik boyutunu olc</summary>
        bool TryGetSize(GameClient c, out int width, out int height);

        /// <summary>pencere boyutunu olc</summary>
        bool TryGetWindowSize(GameClient c, out int width, out int height);
    }

    /// <summary>oyun process'ini baslatma ve settings uygulama</summary>
    public interface IGameLauncher
    {
        /// <summary>oyun ayarlarini uygular</summary>
        void ApplySettings(Config cfg);

        /// <summary>grafik ayarlarini uygular</summary>
        void ApplyGraphics(Config cfg);

        /// <summary>oyun binary'sini acar</summary>
        System.Diagnostics.Process Start(Config cfg, IntPtr embedHost, int clientNumber = 0);

        /// <summary>embed host olmadan oyunu acar</summary>
        System.Diagnostics.Process Start(Config cfg, int clientNumber = 0);

        /// <summary>client klasoru yazilabilir mi</summary>
        bool CanWriteToClientDir(Config cfg);

        /// <summary>launcher'i admin haklariyla yeniden baslat</summary>
        bool RestartElevated();
    }

    /// <summary>update sonrasi ve launch oncesi isler</summary>
    public interface IPlayerChores
    {
        /// <summary>update sonrasi isleri uygula</summary>
        void AfterUpdate(Config cfg);

        /// <summary>launch oncesi isleri uygula</summary>
        void BeforeLaunch(Config cfg);
    }

    /// <summary>
    /// platform soyutlamasi — os'a gore servisleri bir arada sunar
    /// </summary>
    public interface IPlatform
    {
        /// <summary>
        /// one value per platform, so ui and app code can branch on the os family instead of on
        /// concrete service types.
        /// </summary>
        OSKind OS { get; }
        string PatchId { get; }
        string BinFolder { get; }
        /// <summary>
        /// Get is declared string?, so a null hwid is an expected result that callers must handle.
        /// </summary>
        IHwidProvider Hwid { get; }
        IElevation Elevation { get; }
        /// <summary>
        /// DownloadAndRestart takes a status callback and a CancellationToken, so progress text and
        /// cancellation come from the caller.
        /// </summary>
        ISelfUpdater SelfUpdate { get; }
        /// <summary>
        /// AntiCheat and Embedder both carry a Supported flag, so callers can skip the rest of each
        /// interface on a platform without it.
        /// </summary>
        IAntiCheat AntiCheat { get; }
        IWindowEmbedder Embedder { get; }
        /// <summary>
        /// Start has an overload without embedHost for launching outside the launcher window; both
        /// default clientNumber to 0.
        /// </summary>
        IGameLauncher Launcher { get; }
        IPlayerChores Chores { get; }
    }
}
