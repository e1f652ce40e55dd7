/*
 * windows implementations of the platform embed and launch interfaces, each member forwarding its
 * arguments and results unchanged to GameEmbedder or GameStarter. the embedder keeps one
 * GameEmbedder instance for per-client calls and uses static GameEmbedder members for lookups on a
 * raw hwnd, host or client; the launcher holds no state and only calls GameStarter statics.
 */
using System;
using System.Diagnostics;

namespace MuLauncher.Core.Platform.Windows
{
    /// <summary>
    /// windows icin IWindowEmbedder — GameEmbedder sarmalayici
    /// </summary>
    internal sealed class WindowsWindowEmbedder : IWindowEmbedder
    {
        /// <summary>
        /// one instance per embedder, so attach, place, resize, focus and detach calls made through
        /// the same WindowsWindowEmbedder all reach the same GameEmbedder; a second
        /// WindowsWindowEmbedder gets its own.
        /// </summary>
        private readonly GameEmbedder _e = new GameEmbedder();
        /// <summary>
        /// fixed true on windows, so callers checking Supported always take the embed path here.
        /// </summary>
        public bool Supported => true;
        public bool IsEmbedded(GameClient c) => _e.IsEmbedded(c);
        public void AdoptChild(GameClient c, IntPtr hwnd) => _e.AdoptChild(c, hwnd);
        public void Reassert(GameClient c, int screenX, int screenY, int childX, int childY)
            => _e.Reassert(c, screenX, screenY, childX, childY);
        public bool Attach(GameClient c, IntPtr owner) => _e.Attach(c, owner);
        public void Place(GameClient c, int screenX, int screenY, int childX, int childY)
            => _e.Place(c, screenX, screenY, childX, childY);
        public bool TryGetFrame(GameClient c, out int frameW, out int frameH) => _e.TryGetFrame(c, out frameW, out frameH);
        public void Resize(GameClient c, int width, int height) => _e.Resize(c, width, height);
        public void SetVisible(GameClient c, bool visible) => _e.SetVisible(c, visible);
        public void Focus(GameClient c) => _e.Focus(c);
        public void Detach(GameClient c) => _e.Detach(c);
        public void DetachAll() => _e.DetachAll();
        /// <summary>
        /// from here down the calls go to static GameEmbedder members, not through _e.
        /// </summary>
        public IntPtr FindChildOf(IntPtr host, int pid) => GameEmbedder.FindChildOf(host, pid);
        public void HideEarly(IntPtr hwnd) => GameEmbedder.HideEarly(hwnd);
        public bool TryGetSize(GameClient c, out int width, out int height) => GameEmbedder.TryGetSize(c, out width, out height);
        public bool TryGetWindowSize(GameClient c, out int width, out int height)
            => GameEmbedder.TryGetWindowSize(c, out width, out height);
    }

    /// <summary>
    /// windows icin IGameLauncher — GameStarter statik sinif soyutlamasi
    /// </summary>
    internal sealed class WindowsGameLauncher : IGameLauncher
    {
        public void ApplySettings(Config cfg) => GameStarter.ApplySettings(cfg);
        public void ApplyGraphics(Config cfg) => GameStarter.ApplyGraphics(cfg);
        public Process Start(Config cfg, IntPtr embedHost, int clientNumber = 0) => GameStarter.Start(cfg, embedHost, clientNumber);
        /// <summary>
        /// no-host overload passes IntPtr.Zero as embedHost to the same GameStarter.Start the other
        /// overload uses.
        /// </summary>
        public Process Start(Config cfg, int clientNumber = 0) => GameStarter.Start(cfg, IntPtr.Zero, clientNumber);
        public bool CanWriteToClientDir(Config cfg) => GameStarter.CanWriteToClientDir(cfg);
        public bool RestartElevated() => GameStarter.RestartElevated();
    }
}
