/*
 * Supplies the Windows implementation of IPlatform by creating one adapter per service and handing
 * each out through a read-only property. Each adapter except the chores one forwards its calls
 * unchanged to a static class in MuLauncher.Core, so the platform object holds no logic beyond the
 * fixed values it reports for the OS kind, patch id and binary folder. The anti-cheat adapter
 * reports itself as supported and passes the game's process ids and the allowed program names
 * straight to the memory scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using MuLauncher.Core;

namespace MuLauncher.Core.Platform.Windows
{
    /// <summary>
    /// Every adapter is created once per WindowsPlatform instance, and each property read returns
    /// that same object rather than a new one.
    /// </summary>
    public sealed class WindowsPlatform : IPlatform
    {
        private readonly IHwidProvider _hwid = new WindowsHwidProvider();
        private readonly IElevation _elev = new WindowsElevation();
        private readonly ISelfUpdater _upd = new WindowsSelfUpdater();
        private readonly IAntiCheat _ac = new WindowsAntiCheat();
        private readonly IWindowEmbedder _embed = new WindowsWindowEmbedder();
        private readonly IGameLauncher _launch = new WindowsGameLauncher();
        private readonly IPlayerChores _chores = new WindowsPlayerChores();

        public OSKind OS { get { return OSKind.Windows; } }
        public string PatchId { get { return "win64"; } }
        public string BinFolder { get { return "Win64"; } }
        public IHwidProvider Hwid { get { return _hwid; } }
        public IElevation Elevation { get { return _elev; } }
        public ISelfUpdater SelfUpdate { get { return _upd; } }
        public IAntiCheat AntiCheat { get { return _ac; } }
        public IWindowEmbedder Embedder { get { return _embed; } }
        public IGameLauncher Launcher { get { return _launch; } }
        public IPlayerChores Chores { get { return _chores; } }
    }

    /// <summary>
    /// Both hooks are left empty on Windows; Updater.Apply still calls AfterUpdate as its last step
    /// before the final report, and on this platform that call does nothing.
    /// </summary>
    internal sealed class WindowsPlayerChores : IPlayerChores
    {
        public void AfterUpdate(Config cfg) { }
        public void BeforeLaunch(Config cfg) { }
    }

    // ---------------------------------------------------------------- адаптеры

    internal sealed class WindowsHwidProvider : IHwidProvider
    {
        public string Get() { return MuLauncher.Core.Hwid.Get(); }
    }

    internal sealed class WindowsElevation : IElevation
    {
        public bool IsElevated() { return MuLauncher.Core.Elevation.IsElevated(); }
        public bool RequiresAdmin(string exePath) { return MuLauncher.Core.Elevation.RequiresAdmin(exePath); }
    }

    internal sealed class WindowsSelfUpdater : ISelfUpdater
    {
        /// <summary>
        /// Each member passes its arguments straight to the static SelfUpdate class and returns its
        /// result unchanged.
        /// </summary>
        public string ApplyArg { get { return SelfUpdate.ApplyArg; } }
        public string CurrentExe { get { return SelfUpdate.CurrentExe; } }
        public bool IsUpdateAvailable(MuLauncher.Core.Manifest m) { return SelfUpdate.IsUpdateAvailable(m); }
        public bool DownloadAndRestart(MuLauncher.Core.Config cfg, MuLauncher.Core.Manifest m, Action<string> status, CancellationToken ct)
        { return SelfUpdate.DownloadAndRestart(cfg, m, status, ct); }
        public void ApplyAndExit(string targetExe, int oldPid) { SelfUpdate.ApplyAndExit(targetExe, oldPid); }
        public void CleanupLeftovers(MuLauncher.Core.Config cfg) { SelfUpdate.CleanupLeftovers(cfg); }
    }

    internal sealed class WindowsAntiCheat : IAntiCheat
    {
        /// <summary>
        /// Fixed to true for this platform, since the scan below is available here.
        /// </summary>
        public bool Supported { get { return true; } }

        /// <summary>
        /// The scan gives the contract type itself, and an empty list on any failure, never null.
        /// </summary>
        public IReadOnlyList<ProcessOpener> FindOpeners(ICollection<int> gamePids, HashSet<string> allowNames)
        {
            return MemoryScan.FindOpeners(gamePids, allowNames);
        }
    }
}
