/*
 * Decides at startup whether the launcher runs from an install folder; if not, it picks one,
 * copies the executable there, puts a desktop shortcut to it and starts the copy with
 * InstalledArg, telling the caller to exit. A folder counts as an install when it is the
 * remembered, preferred or fallback folder or holds launcher or game data. An existing install is
 * used first. Otherwise the drives are offered through ChooseTarget when it is set, or the
 * preferred and then the profile folder are tried silently. The choice is recorded in the user's
 * registry, and in test mode every path, that record and the desktop move under the test folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace MuLauncher.Core
{
    /// <summary>
    /// Windows only: a launcher that is run from anywhere but an install folder — a temp
    /// folder, a browser download — copies itself into
    /// <c>%SystemDrive%\Games\GALVIVAN\</c> and starts from there, so the game data and the next
    /// updates land somewhere permanent with room to grow (the client is ~3 GB).  If
    /// <c>C:\</c> cannot be written to, it goes to <c>%USERPROFILE%\Games\GALVIVAN\</c>.
    /// </summary>
    public static class SelfInstall
    {
        /// <summary>Hand-off flag: the copy that has just been started carries it, so the copy
        /// does not copy itself again.</summary>
        public const string InstalledArg = "--installed";

        private const string FolderName    = "GALVIVAN";
        private const string ShortcutName  = "GALVIVAN Online.lnk";
        /// <summary>
        /// Key under HKEY_CURRENT_USER where Remember stores the install folder and Remembered
        /// reads it back.
        /// </summary>
        private const string RegKey        = @"Software\GALVIVAN\Launcher";
        private const string RegValue      = "InstallDir";

        /// <summary>
        /// Where the player was asked instead of everywhere being tried: the drives to show,
        /// and the folder the game would be installed into on a drive's behalf
        /// (<see cref="Target.Dir"/>).  Returns the folder that the player agreed to, or
        /// <c>null</c> when it stepped back.  Unset — the silent trial of
        /// <see cref="Preferred"/> and <see cref="Fallback"/> is all that happens.
        /// </summary>
        public static Func<Target[], string> ChooseTarget;

        /// <summary>
        /// The size a drive needs to be offered as big enough: the whole client (~3 GB),
        /// overridable in test mode.
        /// </summary>
        public static long NeedBytes
        {
            // The override is used only in test mode and only as a positive whole number of
            // gigabytes, e.g. 5 gives 5 × 1024³ = 5,368,709,120 bytes; otherwise the need is 3 ×
            // 1024³ = 3,221,225,472 bytes.
            get
            {
                long gb;
                if (TestRoot() != null
                    && long.TryParse(Environment.GetEnvironmentVariable("GALVIVAN_INSTALL_NEED_GB"), out gb)
                    && gb > 0)
                    return gb * 1024L * 1024L * 1024L;
                return 3L * 1024L * 1024L * 1024L;
            }
        }

        /// <summary>
        /// Under <c>GALVIVAN_INSTALL_TEST</c> the real user folders, registry and drives are
        /// left alone: everything is redirected into that one folder (a temp folder) so a
        /// test can run on any machine.
        /// </summary>
        public static bool TestMode { get { return TestRoot() != null; } }

        /// <summary>
        /// Returns true when this launch should stop here because it made (or handed off to) a
        /// copy of itself that gets started instead.
        /// </summary>
        public static bool RunIfNeeded(string[] args)
        {
            // Declared outside the try so that the error message can name the folder being
            // installed into.
            string target = null;
            try
            {
                // Windows only.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
                // The started copy carries InstalledArg and so never installs again, which keeps
                // the copy from starting copies in a loop.
                if (Array.IndexOf(args, InstalledArg) >= 0) return false;

                string exe = RunningExe();
                // An empty location, or one not on disk, leaves nothing to copy, so the launcher
                // runs where it is.
                if (String.IsNullOrEmpty(exe) || !File.Exists(exe)) return false;

                string dir = Norm(Path.GetDirectoryName(exe));
                // Paths are compared after Norm, so case and a trailing separator make no
                // difference; a missing record normalizes to "", which no real folder matches.
                if (dir == Norm(Preferred()) || dir == Norm(Fallback())
                    || dir == Norm(Remembered()) || LooksLikeGameRoot(dir))
                    return false;   // already running from an install

                bool cancelled;
                // A step back from the prompt ends this run.
                target = ChooseRoot(Path.GetFileName(exe), out cancelled);
                // A cancelled prompt returns true, so the caller exits without running the
                // launcher.
                if (cancelled) return true;
                // No writable folder anywhere: keep running from the current folder.
                if (target == null) return false;

                // The log is set up under the target's Data\launcher\cache before any file is
                // copied.
                Log.Init(Path.Combine(target, "Data", "launcher", "cache"));
                Log.Info("install: " + dir + " -> " + target);

                string dest = Path.Combine(target, Path.GetFileName(exe));
                // An existing copy of the same or a newer version is left in place, and that copy
                // is what gets started.
                CopyOverIfNewer(exe, dest);
                MakeShortcut(dest);

                // The original arguments follow InstalledArg; Join quotes any that contain a
                // space.
                ProcessStartInfo psi = new ProcessStartInfo(dest, Join(InstalledArg, args))
                {
                    WorkingDirectory = target,
                    UseShellExecute = true
                };
                // Started through the shell with the install folder as working directory.
                Process.Start(psi);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure is reported and the launcher keeps running from where it is; before
                // a target is chosen, the message names the preferred folder.
                Notify.Warn("GALVIVAN Online", "Could not install into " + (target ?? Preferred())
                    + ":\n" + ex.Message + "\n\nThe launcher will keep working from the folder it is in.");
                return false;
            }
        }

        private static string RunningExe()
        {
            return Assembly.GetExecutingAssembly().Location;
        }

        /// <summary>
        /// Builds the command line, dropping empty arguments and quoting those with a space, e.g.
        /// ("--installed", ["a b", "c"]) gives --installed "a b" c.
        /// </summary>
        private static string Join(string first, string[] rest)
        {
            StringBuilder sb = new StringBuilder(first);
            foreach (string a in rest)
                if (!String.IsNullOrEmpty(a)) { sb.Append(' '); sb.Append(a.IndexOf(' ') >= 0 ? "\"" + a + "\"" : a); }
            return sb.ToString();
        }

        // ---- locations ---------------------------------------------------------

        private static string TestRoot()
        {
            // A blank or whitespace-only value counts as unset; any other value is trimmed.
            string s = Environment.GetEnvironmentVariable("GALVIVAN_INSTALL_TEST");
            return String.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }

        /// <summary><c>%SystemDrive%\Games\GALVIVAN</c> (under the test folder in test mode).</summary>
        public static string Preferred()
        {
            string t = TestRoot();
            if (t != null) return Path.Combine(t, "Games", FolderName);
            // The drive comes from the Windows folder, e.g. D:\Windows gives
            // D:\Games\<FolderName>; when that folder is unknown, C:\ is used.
            string sys = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            return Path.Combine(Path.GetPathRoot(String.IsNullOrEmpty(sys) ? "C:\\" : sys), "Games", FolderName);
        }

        /// <summary><c>%USERPROFILE%\Games\GALVIVAN</c> (under the test folder in test mode).</summary>
        public static string Fallback()
        {
            string t = TestRoot();
            if (t != null) return Path.Combine(t, "Profile", "Games", FolderName);
            // The profile folder, whatever drive it is on.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Games", FolderName);
        }

        /// <summary>
        /// Where to install — the player, when there is one.  <c>null</c> with
        /// <paramref name="cancelled"/> set means the user stepped back from the prompt and
        /// quitting is the whole answer to that.
        ///
        /// Without a prompt (tests, a headless start) an existing install wins, else the
        /// trial of C:\ and then the profile.
        /// </summary>
        private static string ChooseRoot(string exeName, out bool cancelled)
        {
            // cancelled becomes true only when the chooser returns nothing.
            cancelled = false;
            // An existing install wins: the remembered folder first, then the usual two.
            foreach (string c in new string[] { Remembered(), Preferred(), Fallback() })
            {
                // Candidates are tried in the order remembered, preferred, fallback; a missing
                // record is skipped.
                if (String.IsNullOrEmpty(c)) continue;
                // A candidate must already hold a launcher or game data and pass the write test.
                // The winner is recorded again so that Remembered finds it next time.
                if (!IsInstall(c, exeName) || !Writable(c)) continue;
                Remember(c);
                return c;
            }

            // The callback is read once into a local, so the same delegate builds the decision and
            // answers every prompt.
            Func<Target[], string> chooser = ChooseTarget;
            Target[] targets = chooser != null ? Targets() : null;
            // Without a chooser, or when no fixed drive could be listed, the silent choice
            // decides.
            if (targets == null || targets.Length == 0) return Unasked();
            // Asks until the user picks a writable folder or cancels; after an unwritable pick the
            // same targets are offered again.
            for (;;)
            {
                string picked = chooser(targets);
                // Null or empty from the chooser means the user stepped back.
                if (String.IsNullOrEmpty(picked)) { cancelled = true; return null; }
                if (Writable(picked))
                {
                    Remember(picked);
                    return picked;
                }
                // The system drive's folder falls back to the user profile.
                if (Norm(picked) == Norm(Preferred()))
                {
                    // Only the system drive's folder falls back silently; any other unwritable
                    // pick, or a fallback that is unwritable too, goes on to the warning.
                    Log.Warn("install: " + picked + " is not writable, falling back to the user profile");
                    string fall = Fallback();
                    if (Writable(fall)) { Remember(fall); return fall; }
                }
                // The warning text is filled in with the picked folder, and the loop then asks
                // again.
                Notify.Warn("GALVIVAN Online", Lang.T("install_not_writable", picked));
            }
        }

        /// <summary>The original silent choice (no player — tests, headless start).</summary>
        private static string Unasked()
        {
            // Tries the preferred folder, then the profile folder; it returns null when neither
            // passes the write test.
            string pref = Preferred();
            if (Writable(pref)) { Remember(pref); return pref; }
            Log.Warn("install: " + pref + " is not writable, falling back to the user profile");
            string fall = Fallback();
            if (!Writable(fall)) return null;           // nowhere — run in temp
            Remember(fall);
            return fall;
        }

        /// <summary>
        /// The drives the player is shown: every ready fixed drive with its label, the
        /// free space and whether <see cref="NeedBytes"/> of it are there, and the folder the
        /// game would go to (see <see cref="DirOn"/>) — and the preselected one: the system
        /// drive's folder if it fits, otherwise the roomiest drive that does.
        /// </summary>
        private static Target[] Targets()
        {
            List<Target> list = new List<Target>();
            string pref = Norm(Preferred());
            long need = NeedBytes;
            try
            {
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    try
                    {
                        // Only fixed drives that are ready are offered, so removable, network and
                        // optical drives never appear.
                        if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                        // FreeBytes stays -1 when the free space cannot be read.
                        Target t = new Target { Drive = d.Name, Label = "", FreeBytes = -1 };
                        try { t.Label = d.VolumeLabel ?? ""; } catch { }
                        // Enough compares the free space with NeedBytes. A drive whose free space
                        // cannot be read is still offered as enough.
                        try { t.FreeBytes = d.AvailableFreeSpace; t.Enough = t.FreeBytes >= need; }
                        catch { t.Enough = true; }            // unknown free space — the write will see
                        // The folder is computed per drive, so the chooser returns it as the pick.
                        t.Dir = DirOn(d.Name);
                        list.Add(t);
                    }
                    catch { }       // a volume that cannot even be asked is simply not offered
                }
            }
            catch (Exception e) { Log.Warn("install: the drives could not be listed: " + e.Message); }

            // Preselects the drive whose folder is the preferred one if it has room, else the
            // enough drive with the most free space; e.g. C: with 2 GB and D: with 50 GB at a 3 GB
            // need preselect D:.
            Target def = null;
            foreach (Target t in list)
                if (t.Enough && Norm(t.Dir) == pref) def = t;
            // An unreadable -1 loses to any known size here, so such a drive is preselected only
            // when no enough drive reports its space. If no drive is enough, nothing is
            // preselected.
            if (def == null) foreach (Target t in list)
                if (t.Enough && (def == null || t.FreeBytes > def.FreeBytes)) def = t;
            if (def != null) def.Default = true;

            return list.ToArray();
        }

        /// <summary>The folder one drive gets: its own <c>Games\GALVIVAN</c>.  In test mode the
        /// system drive gets <see cref="Preferred"/> and the others a folder under the test
        /// root.</summary>
        private static string DirOn(string driveRoot)
        {
            // For example, a drive named "E:\" gives E:\Games\<FolderName>, or <test
            // root>\Drive_E\Games\<FolderName> in test mode.
            string t = TestRoot();
            if (t == null) return Path.Combine(driveRoot, "Games", FolderName);
            string sys = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string systemRoot = Path.GetPathRoot(String.IsNullOrEmpty(sys) ? "C:\\" : sys);
            if (String.Equals(driveRoot, systemRoot, StringComparison.OrdinalIgnoreCase)) return Preferred();
            return Path.Combine(t, "Drive_" + driveRoot.Substring(0, 1).ToUpperInvariant(), "Games", FolderName);
        }

        private static bool IsInstall(string dir, string exeName)
        {
            try
            {
                // Any file-system error counts as not an install.
                if (!Directory.Exists(dir)) return false;
                // A same-name launcher, the default launcher name, or a game root.
                return File.Exists(Path.Combine(dir, exeName))
                    || File.Exists(Path.Combine(dir, "Launcher.exe"))
                    || LooksLikeGameRoot(dir);
            }
            catch { return false; }
        }

        /// <summary>The folder the launcher was installed into last time.  Under the tests the
        /// record sits in the test folder, never in the real registry.</summary>
        private static string Remembered()
        {
            try
            {
                string t = TestRoot();
                if (t != null)
                {
                    // In test mode the record is a text file in the test root.
                    string rec = Path.Combine(t, "installdir.txt");
                    return File.Exists(rec) ? File.ReadAllText(rec).Trim() : null;
                }
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegKey))
                {
                    // A missing key, a non-string value or a blank one counts as no record.
                    string v = key == null ? null : key.GetValue(RegValue) as string;
                    return String.IsNullOrWhiteSpace(v) ? null : v.Trim();
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// A failure to record is only logged, and the install goes on.
        /// </summary>
        private static void Remember(string dir)
        {
            try
            {
                string t = TestRoot();
                if (t != null)
                {
                    Directory.CreateDirectory(t);
                    File.WriteAllText(Path.Combine(t, "installdir.txt"), dir);
                    return;
                }
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegKey))
                    if (key != null) key.SetValue(RegValue, dir);
            }
            catch (Exception e) { Log.Warn("install: the folder was not remembered: " + e.Message); }
        }

        /// <summary>
        /// Creates the folder if needed and proves it writable by writing and deleting a small
        /// file; any exception means not writable. The folder stays created even when the write
        /// then fails.
        /// </summary>
        private static bool Writable(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                string f = Path.Combine(dir, ".write-test");
                File.WriteAllText(f, "x");
                File.Delete(f);
                return true;
            }
            catch { return false; }
        }

        private static bool LooksLikeGameRoot(string dir)
        {
            // The launcher's own working data, the client's folder or a runnable client:
            // somebody's install, not a folder to move away from.
            return Directory.Exists(Path.Combine(dir, "Data", "Bin"))
                || Directory.Exists(Path.Combine(dir, "Data", "launcher"))
                || File.Exists(Path.Combine(dir, "GalviVan.exe"))
                || File.Exists(Path.Combine(dir, "main.exe"));
        }

        private static void CopyOverIfNewer(string from, string to)
        {
            if (File.Exists(to))
            {
                Version a = VersionOf(from), b = VersionOf(to);
                if (b != null && a != null && b >= a)
                {
                    Log.Info("install: " + to + " is already version " + b + ", not overwriting");
                    return;
                }
            }
            File.Copy(from, to, true);
            Log.Info("install: copied to " + to);
        }

        private static Version VersionOf(string path)
        {
            try
            {
                string v = FileVersionInfo.GetVersionInfo(path).FileVersion;
                // new Version throws on text it cannot parse, and the catch turns that into null,
                // which makes CopyOverIfNewer overwrite.
                return String.IsNullOrEmpty(v) ? null : new Version(v);
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes a .lnk on the desktop through the shell link COM object, pointing at the
        /// installed exe with its folder as working directory and its first icon; any failure only
        /// leaves out the shortcut.
        /// </summary>
        private static void MakeShortcut(string target)
        {
            try
            {
                // Under the test the desktop is a folder in the test root.
                string t = TestRoot();
                string desktop = t != null
                    ? Path.Combine(t, "Desktop")
                    : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (String.IsNullOrEmpty(desktop)) return;
                if (t != null) Directory.CreateDirectory(desktop);
                if (!Directory.Exists(desktop)) return;         // a headless box: no shortcut

                string link = Path.Combine(desktop, ShortcutName);
                // The COM object is released in the finally even when saving throws.
                IShellLinkW sl = (IShellLinkW)new ShellLink();
                try
                {
                    sl.SetPath(target);
                    sl.SetWorkingDirectory(Path.GetDirectoryName(target));
                    sl.SetIconLocation(target, 0);
                    sl.SetDescription("GALVIVAN Online");
                    ((System.Runtime.InteropServices.ComTypes.IPersistFile)sl).Save(link, true);
                }
                finally { Marshal.ReleaseComObject(sl); }
                Log.Info("install: shortcut " + link);
            }
            catch (Exception e) { Log.Warn("install: no desktop shortcut: " + e.Message); }
        }

        /// <summary>
        /// Makes paths comparable: absolute, without a trailing separator, lower case, e.g.
        /// "C:\Games\X\" becomes "c:\games\x". A path GetFullPath rejects is kept as given, and
        /// null or empty becomes "".
        /// </summary>
        private static string Norm(string dir)
        {
            if (String.IsNullOrEmpty(dir)) return "";
            try { dir = Path.GetFullPath(dir); } catch { }
            return dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToLowerInvariant();
        }

        /// <summary>The shell link COM object and its IShellLinkW interface, which the desktop
        /// shortcut is made with.</summary>
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLink { }

        /// <summary>
        /// COM interop binds these methods by position, so their order must match the native
        /// interface exactly.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
         Guid("000214F9-0000-0000-C000-000000000046")]
        private interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int cch, IntPtr findData, uint flags);
            void GetIDList(out IntPtr pidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int cch);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int cch);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int cch);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
            void GetHotkey(out short hotkey);
            void SetHotkey(short hotkey);
            void GetShowCmd(out int showCmd);
            void SetShowCmd(int showCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int cch, out int icon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int icon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pathRel, uint reserved);
            void Resolve(IntPtr hwnd, uint flags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
        }

        /// <summary>What the player is asked with: a drive and what it tells us about the
        /// install that would go there (<see cref="Dir"/>).</summary>
        public sealed class Target
        {
            public string Drive;
            public string Label;
            public string Dir;         // where the game would be built on that drive
            /// <summary>
            /// Compared with NeedBytes and used to rank drives when preselecting.
            /// </summary>
            public long FreeBytes;     // -1 when Windows did not say
            /// <summary>
            /// True when the free space is at least NeedBytes, or when it could not be read.
            /// </summary>
            public bool Enough;
            /// <summary>
            /// Set by Targets on at most one target, the preselected one.
            /// </summary>
            public bool Default;
        }
    }
}
