/*
 * Replaces the running launcher in two processes. DownloadAndRestart downloads the build named by
 * the manifest into the update folder, checks its SHA-256 when one is given, and starts it with
 * ApplyArg, the old path and the old process id; the caller must then exit. The started copy calls
 * ApplyAndExit, which waits for the old process, copies itself over the old file with retries and
 * starts the updated file. CleanupLeftovers deletes the update folder, downloaded copy included.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace MuLauncher.Core
{
    /// <summary>
    /// The launcher can update itself.  It cannot overwrite what it is running from, so it
    /// downloads the new build into its update folder and starts it; the new copy waits for
    /// the original to exit, copies itself over the original file and restarts from there.
    /// </summary>
    public static class SelfUpdate
    {
        /// <summary>
        /// Hand-off flag: the downloaded copy is started with it and becomes the updater.
        /// </summary>
        public const string ApplyArg = "--apply-self-update";

        public static string CurrentExe { get { return Assembly.GetExecutingAssembly().Location; } }

        private static bool ByShell
        {
            // Windows starts the launcher through the shell; elsewhere it is started directly.
            get { return RuntimeInformation.IsOSPlatform(OSPlatform.Windows); }
        }

        /// <summary>True when the latest manifest carries a newer launcher than this one.</summary>
        public static bool IsUpdateAvailable(Manifest m)
        {
            // No launcher entry or no URL means no update; otherwise a version above this build's
            // wins outright, and an equal or lower one is left to Forced.
            if (m == null || m.Launcher == null || String.IsNullOrEmpty(m.Launcher.Url)) return false;
            if (Manifest.CompareVersions(m.Launcher.Version, Config.Version) > 0) return true;
            return Forced(m);    // same version number but different bytes — see Forced()
        }

        /// <summary>
        /// The manifest can ask for the update even though its version is not above the one
        /// this build reports (<see cref="Manifest.ForceSelfUpdate"/>): then the only test is
        /// that the served file is a DIFFERENT binary from the one running.
        /// </summary>
        private static bool Forced(Manifest m)
        {
            // Forcing needs both the flag and a published hash; it then depends only on whether
            // the running file's hash differs from it.
            if (!m.ForceSelfUpdate) return false;
            if (String.IsNullOrEmpty(m.Launcher.Sha256)) return false;    // nothing to be forced toward
            // A launcher that cannot be hashed is not forced.
            string mine;
            // A hashing error is logged and treated as no update.
            try { mine = Hashing.FileSha256(CurrentExe, CancellationToken.None, null); }
            catch (Exception e) { Log.Warn("self-update: forceSelfUpdate could not hash the running launcher (" + e.Message + ") - not forcing"); return false; }
            if (String.IsNullOrEmpty(mine)) return false;
            if (Hashing.Same(mine, m.Launcher.Sha256)) return false;      // already the served binary
            Log.Info("self-update: forced by the manifest - the served launcher " + m.Launcher.Version
                + " is a different binary from this one (" + Config.Version + ")");
            return true;
        }

        /// <summary>
        /// Downloads the launcher the manifest names into the update folder and starts it.
        /// On success the caller must exit so the new copy can replace the running file.
        /// </summary>
        public static bool DownloadAndRestart(Config cfg, Manifest m, Action<string> status, CancellationToken ct)
        {
            try
            {
                // The download goes to a fixed name in the update folder; a leftover from an
                // earlier try is deleted first.
                string dir = Path.Combine(cfg.DataDir, "update");
                Directory.CreateDirectory(dir);
                string next = Path.Combine(dir, "Launcher.new.exe");
                if (File.Exists(next)) File.Delete(next);

                status("Updating the launcher " + Config.Version + " -> " + m.Launcher.Version + "…");
                Downloader dl = new Downloader();
                // Given the single URL and the expected size; any error or cancellation from the
                // download ends in the catch, which returns false.
                dl.DownloadFile(new[] { m.Launcher.Url }, next, m.Launcher.Size, null, ct);

                // The hash is checked only when the manifest has one; a mismatch deletes the file
                // and nothing is started.
                if (!String.IsNullOrEmpty(m.Launcher.Sha256)
                    && !Hashing.Same(Hashing.FileSha256(next, ct, null), m.Launcher.Sha256))
                {
                    Log.Error("self-update: the new launcher's SHA-256 does not match");
                    File.Delete(next);
                    return false;
                }
                MakeExecutable(next);

                string target = CurrentExe;
                // ApplyArg, the quoted path of this exe, then this process id, e.g.
                // --apply-self-update "C:\L\Launcher.exe" 4242, matching ApplyAndExit's targetExe
                // and oldPid.
                string args = ApplyArg + " \"" + target + "\" " + Process.GetCurrentProcess().Id;
                ProcessStartInfo psi = new ProcessStartInfo(next, args);
                // The new copy runs from the update folder.
                psi.WorkingDirectory = dir;
                psi.UseShellExecute = ByShell;
                Process.Start(psi);
                return true;
            }
            catch (Exception e)
            {
                Log.Error("the launcher could not update itself", e);
                return false;
            }
        }

        /// <summary>
        /// The new copy's half of the hand-over: wait for the old launcher to exit, copy this
        /// file over it and restart on it.
        /// </summary>
        public static void ApplyAndExit(string targetExe, int oldPid)
        {
            try
            {
                // Waits at most 15 seconds. A process that has already exited throws, which is
                // ignored, and the retry loop below covers a slow exit.
                try { Process.GetProcessById(oldPid).WaitForExit(15000); } catch { }

                // Up to 30 copy attempts with 300 ms pauses, about 8.7 seconds of waiting in all,
                // while the old file may still be locked.
                for (int i = 0; i < 30; i++)
                {
                    try { File.Copy(CurrentExe, targetExe, true); break; }
                    // The last failure is not swallowed: the old launcher is then not restarted
                    // as if updated, and the catch below tells the user.
                    catch (IOException) when (i < 29) { Thread.Sleep(300); }
                    catch (UnauthorizedAccessException) when (i < 29) { Thread.Sleep(300); }
                }

                MakeExecutable(targetExe);
                // Reached only after a successful copy, because the last failed attempt throws
                // into the outer catch.
                Restart(targetExe);
            }
            catch (Exception e)
            {
                Log.Error("applying the self-update", e);
                Notify.Warn("MU Launcher", "The launcher could not update itself: " + e.Message + "\nStart Launcher.exe by hand.");
            }
        }

        /// <summary>Starts the updated launcher — through its app bundle on macOS.</summary>
        private static void Restart(string targetExe)
        {
            // Outside Windows, an app bundle around the target's folder, found by
            // Config.MacAppBundle, is opened with open -n; otherwise the exe is started directly
            // from its own folder.
            string bundle = ByShell ? null : Config.MacAppBundle(Path.GetDirectoryName(targetExe));
            if (bundle != null)
            {
                Log.Info("self-update: restarting through " + bundle);
                Process.Start(new ProcessStartInfo("/usr/bin/open", "-n \"" + bundle + "\"") { UseShellExecute = false });
                return;
            }
            ProcessStartInfo psi = new ProcessStartInfo(targetExe);
            psi.WorkingDirectory = Path.GetDirectoryName(targetExe);
            psi.UseShellExecute = ByShell;
            Process.Start(psi);
        }

        private static void MakeExecutable(string path)
        {
            if (ByShell) return;
        }

        /// <summary>Remove what a previous update left behind.</summary>
        public static void CleanupLeftovers(Config cfg)
        {
            try
            {
                // Deletes the update folder and everything in it; errors such as a file still in
                // use are ignored.
                string dir = Path.Combine(cfg.DataDir, "update");
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
            catch { }
        }
    }
}
