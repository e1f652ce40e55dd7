using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MuLauncher.Core.Platform;

namespace MuLauncher.Core
{
    /// <summary>
    /// Anti-cheat: works in two directions.
    ///
    /// 1) The GAME folder is fixed. The manifest lists the hashes of the files that
    ///    the server considers the official client. The launcher checks them before
    ///    start and reports a modified file.
    /// 2) Anything else on the player's computer that can change the game's process
    ///    is looked for: processes by masks and by an exact list from the manifest,
    ///    and programs that have opened the game's process.
    ///
    /// Without lists nothing is scanned, and the log says so.
    /// </summary>
    public static class AntiCheat
    {
        /// <summary>
        /// Set once the "no lists" warning is logged, so repeated scans log it only once. A scan
        /// that has lists clears it, so the warning appears again if the lists later disappear.
        /// </summary>
        static bool _saidNoLists;


        /// <summary>
        /// Filled on the first IsSystemProtected call. An empty string means the folder could not
        /// be read, and it then never matches.
        /// </summary>
        static string _sys32, _sysWow;

        /// <summary>
        /// Each set is cached with the file path it was read from. It is reread only when DataDir
        /// changes, not when the file is edited during the run.
        /// </summary>
        static HashSet<string> _memPubs; static string _memPubsFrom;
        static HashSet<string> _memAllow; static string _memAllowFrom;

        /// <summary>Whose code is, judged by the publisher recorded in its file.
        /// Matching is by substring.</summary>
        static readonly string[] _builtinPublishers = {
            "valve", "discord", "nvidia", "microsoft", "advanced micro devices",
            "amd", "micro-star", "msi", "guru3d", "unwinder", "obs", "logitech",
            "razer", "steelseries", "corsair", "overwolf",
            // antiviruses
            "google", "kaspersky", "eset", "avast", "avg", "bitdefender",
            "malwarebytes", "doctor web", "avira", "mcafee", "norton", "symantec"
        };

        /// <summary>Checks the game folder. Returns an empty list if everything is in place.</summary>
        public static List<CheatProblem> VerifyFiles(Config cfg, Manifest m, CancellationToken ct)
        {
            var probs = new List<CheatProblem>();
            if (m == null || m.Check.Count == 0) return probs;            // no list - nothing to check

            // The master client is the source of the patch: there is nothing to compare it with
            if (cfg.IsMasterClient)
            {
                Log.Info("эталонный клиент: сверка хэшей файлов пропущена (источник патча)");
                return probs;
            }

            // Each file yields at most one problem: missing, wrong size or wrong hash, checked in
            // that order.
            foreach (var f in m.Check)
            {
                ct.ThrowIfCancellationRequested();
                // Manifest paths use '/' and are converted to the platform separator before
                // joining.
                string full = PathEx.LongPath(Path.Combine(cfg.ClientDir, f.Path.Replace('/', Path.DirectorySeparatorChar)));
                // Cancellation propagates. Any other failure, such as a locked or unreadable file,
                // is only logged, and that file adds no problem.
                try
                {
                    if (!File.Exists(full)) { probs.Add(new CheatProblem { Type = CheatProblem.Kind.ModifiedFile, What = f.Path, Details = Lang.T("ac_missing") }); continue; }
                    var fi = new FileInfo(full);
                    // A size of zero or less means the manifest gives none, so only the hash
                    // decides. The cheap length check comes first, so a file of the wrong length
                    // is never hashed.
                    if (f.Size > 0 && fi.Length != f.Size) { probs.Add(new CheatProblem { Type = CheatProblem.Kind.ModifiedFile, What = f.Path, Details = Lang.T("ac_size", fi.Length, f.Size) }); continue; }
                    string h = Hashing.FileSha256(full, ct, null);
                    if (!Hashing.Same(h, f.Sha256)) probs.Add(new CheatProblem { Type = CheatProblem.Kind.ModifiedFile, What = f.Path, Details = Lang.T("ac_hash") });
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { Log.Warn("античит: не смог проверить " + f.Path + ": " + e.Message); }
            }
            return probs;
        }

        /// <summary>
        /// Checks the game folder against the snapshot of the master client, only for
        /// the files the manifest does not carry itself. Without a snapshot there is
        /// nothing to compare with and the check passes.
        /// </summary>
        public static List<CheatProblem> VerifyAgainstMaster(Config cfg, Manifest m, CancellationToken ct)
        {
            var probs = new List<CheatProblem>();
            if (m == null) return probs;

            // The manifest may give only the address of the snapshot: it is downloaded then
            if (m.Verify.Count == 0 && !string.IsNullOrEmpty(m.VerifyUrl))
            {
                try
                {
                    Log.Info("качаю слепок эталонного клиента: " + m.VerifyUrl);
                    var dl = new Downloader();
                    string s = dl.GetString(m.VerifyUrl);
                    if (s == null) { Log.Warn("слепок клиента недоступен"); return probs; }
                    // Without VerifySha256 the snapshot is used as downloaded. With one, the hash
                    // is taken over the UTF-8 bytes of the string. A mismatch skips the whole
                    // comparison rather than reporting problems.
                    if (!string.IsNullOrEmpty(m.VerifySha256) &&
                        !Hashing.Same(Hashing.BytesSha256(Encoding.UTF8.GetBytes(s)), m.VerifySha256))
                    { Log.Warn("слепок клиента не прошёл проверку хэша — пропускаем сверку"); return probs; }

                    foreach (var item in Json.Arr(Json.Parse(s)))
                    {
                        string p = Json.Str(Json.Field(item, "path"), "").Replace('\\', '/');
                        // Backslashes are normalised to '/' first. Entries whose path fails
                        // IsSafeRelative are dropped without a log line.
                        if (!Manifest.IsSafeRelative(p)) continue;
                        // Entries are stored into the manifest itself, so a later call on the same
                        // manifest does not download again.
                        m.Verify.Add(new CheckFile
                        {
                            Path   = p,
                            Size   = Json.Long(Json.Field(item, "size"), 0),
                            Sha256 = Json.Str(Json.Field(item, "sha256"), "")
                        });
                    }
                    Log.Info("слепок получен: файлов " + m.Verify.Count);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e)
                {
                    Log.Warn("слепок клиента не скачан: " + e.Message);
                    return probs;
                }
            }
            if (m.Verify.Count == 0) return probs;     // no master client - nothing to compare with

            // Case-insensitive to match Windows paths. m.Files paths are taken as stored, without
            // '/' normalisation.
            var managed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var mf in m.Files) managed.Add(mf.Path);

            foreach (var f in m.Verify)
            {
                ct.ThrowIfCancellationRequested();
                if (managed.Contains(f.Path)) continue;       // the manifest updates it

                string full = PathEx.LongPath(Path.Combine(cfg.ClientDir, f.Path.Replace('/', Path.DirectorySeparatorChar)));
                try
                {
                    if (!File.Exists(full)) { probs.Add(new CheatProblem { Type = CheatProblem.Kind.ModifiedFile, What = f.Path, Details = Lang.T("ac_missing") }); continue; }
                    var fi = new FileInfo(full);
                    if (f.Size > 0 && fi.Length != f.Size) { probs.Add(new CheatProblem { Type = CheatProblem.Kind.ModifiedFile, What = f.Path, Details = Lang.T("ac_size", fi.Length, f.Size) }); continue; }
                    if (!Hashing.Same(Hashing.FileSha256(full, ct, null), f.Sha256))
                        probs.Add(new CheatProblem { Type = CheatProblem.Kind.ModifiedFile, What = f.Path, Details = Lang.T("ac_hash") });
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { Log.Warn("сверка с эталоном: " + f.Path + ": " + e.Message); }
            }
            return probs;
        }

        /// <summary>
        /// What is running on the player's computer that should not be there.
        /// m == null - only the launcher's own list, without the server's additions.
        /// </summary>
        public static List<CheatProblem> ScanProcesses(Config cfg, Manifest m)
        {
            var probs = new List<CheatProblem>();
            // The lists are copied, so the server's additions never change the config's own lists.
            var masks = new List<string>(cfg.BlockProcesses);
            var warns = new List<string>(cfg.WarnProcesses);
            var exact = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var warnExact = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (m != null)
            {
                masks.AddRange(m.BlockProcesses);
                warns.AddRange(m.WarnProcesses);
                // Compared against Process.ProcessName, which has no ".exe". An exact entry
                // written with the extension will not match.
                foreach (var e in m.BlockExact) exact.Add(e.Trim());
                foreach (var e in m.WarnExact)  warnExact.Add(e.Trim());
            }

            // No lists means there is nothing to scan FOR, and an unfiltered dump of
            // every process is not a substitute, so it is not done. Saying "no hacks
            // found" there would be a promise with nothing behind it.
            if (masks.Count == 0 && warns.Count == 0 && exact.Count == 0 && warnExact.Count == 0)
            {
                if (!_saidNoLists)
                {
                    _saidNoLists = true;
                    Log.Warn("anti-cheat: no process lists (" + (m == null ? "no manifest" : "the manifest carries none")
                             + ") - running programs were NOT checked");
                }
                return probs;
            }
            _saidNoLists = false;

            // The game itself and "launcher" are never reported, even when a mask matches them.
            var self = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                { Path.GetFileNameWithoutExtension(cfg.GameExe ?? ""), "launcher" };
            int myPid;
            try { myPid = Process.GetCurrentProcess().Id; } catch { myPid = -1; }

            Process[] all;
            try { all = Process.GetProcesses(); }
            catch (Exception ex) { Log.Warn("античит: список процессов недоступен: " + ex.Message); return probs; }

            foreach (var p in all)
            {
                string name; string title;
                try
                {
                    // Processes that exit or deny access while being read are skipped.
                    if (p.Id == myPid) continue;
                    name = (p.ProcessName ?? "").ToLowerInvariant();
                }
                catch { continue; }
                if (name.Length == 0 || self.Contains(name)) continue;

                CheatProblem.Level lvl;
                // Block is checked first, so a name on both a block and a warn list is reported as
                // Block.
                if (Matches(name, exact, masks))      lvl = CheatProblem.Level.Block;
                else if (Matches(name, warnExact, warns)) lvl = CheatProblem.Level.Warn;
                else continue;

                title = "";
                // The window title is best effort and stays empty when it can't be read.
                try { title = p.MainWindowTitle ?? ""; } catch { }
                probs.Add(new CheatProblem { Type = CheatProblem.Kind.BlockedProcess, Severity = lvl, What = p.ProcessName, Details = title });
            }
            // A programme running several times is one problem, listed once
            return probs
                .GroupBy(x => (x.What ?? "").ToLowerInvariant())
                .Select(g => g.OrderBy(x => x.Severity == CheatProblem.Level.Block ? 0 : 1).First())
                .ToList();
        }

        static bool Matches(string name, HashSet<string> exact, List<string> masks)
        {
            // Masks match as substrings of the lowercased name, e.g. mask "abc" hits process
            // "xabcx". Blank masks are skipped, since an empty needle would match every name.
            if (exact.Contains(name)) return true;
            foreach (var mask in masks)
            {
                string needle = (mask ?? "").Trim().ToLowerInvariant();
                if (needle.Length > 0 && name.IndexOf(needle, StringComparison.Ordinal) >= 0) return true;
            }
            return false;
        }

        // ---------------------------------------------------- programs touching memory

        /// <summary>
        /// Programs that have opened the game's process. One that is neither signed by
        /// a trusted publisher nor running from a system folder is reported; an
        /// unsigned one that can write into the game blocks.
        /// </summary>
        public static List<CheatProblem> ScanMemoryOpeners(Config cfg, ICollection<int> gamePids)
        {
            var probs = new List<CheatProblem>();
            if (!cfg.AntiCheatEnabled || !cfg.MemoryScan) return probs;
            if (gamePids == null || gamePids.Count == 0) return probs;

            var ac = PlatformServices.Current.AntiCheat;
            if (!ac.Supported) return probs;                 // not Windows - nothing can be seen

            var publishers = MemoryTrustedPublishers(cfg);
            var allow = MemoryAllowList(cfg);

            // The allow list is handed to FindOpeners; this loop applies only the signature,
            // publisher and system-folder rules.
            foreach (var o in ac.FindOpeners(gamePids, allow))
            {
                // A publisher name counts only when the signature is valid. An unsigned file
                // claiming a listed publisher is not trusted.
                bool trusted = o.ValidlySigned && IsTrustedPublisher(o.Publisher, publishers);
                if (trusted) continue;
                // Anything under System32 or SysWOW64 is skipped whatever its signature.
                if (IsSystemProtected(o.Path)) continue;

                // Only an unsigned writer blocks. A signed but untrusted writer, or any reader,
                // only warns.
                bool block = o.CanWrite && !o.ValidlySigned;
                string head = o.ValidlySigned && !string.IsNullOrEmpty(o.Publisher)
                                ? o.Name + " (" + o.Publisher + ")"
                                : o.Name;

                string what = o.CanWrite ? "запись в память игры" : "чтение памяти игры";
                if (!o.ValidlySigned)
                    what += ", без подписи";

                var sev = block ? CheatProblem.Level.Block : CheatProblem.Level.Warn;

                probs.Add(new CheatProblem { Type = CheatProblem.Kind.MemoryOpener, Severity = sev, What = head, Details = what });
            }
            return probs;
        }

        static bool IsSystemProtected(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            if (_sys32 == null)
            {
                try { _sys32 = Environment.GetFolderPath(Environment.SpecialFolder.System); }
                catch { _sys32 = ""; }
                try { _sysWow = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86); }
                catch { _sysWow = ""; }
            }
            return (_sys32.Length > 0 && path.StartsWith(_sys32, StringComparison.OrdinalIgnoreCase))
                || (_sysWow.Length > 0 && path.StartsWith(_sysWow, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Substring match on the lowercased publisher, e.g. "Valve Corp." contains "valve". Extra
        /// entries are already lowercased when loaded.
        /// </summary>
        static bool IsTrustedPublisher(string publisher, HashSet<string> extra)
        {
            if (string.IsNullOrEmpty(publisher)) return false;
            string pub = publisher.ToLowerInvariant();
            foreach (var known in _builtinPublishers)
                if (pub.Contains(known)) return true;
            foreach (var word in extra)
                if (word.Length > 0 && pub.Contains(word)) return true;
            return false;
        }

        static HashSet<string> MemoryTrustedPublishers(Config cfg)
        {
            // A missing or unreadable file gives an empty set. That set is cached too, so a file
            // created later is not read until DataDir changes.
            string f = Path.Combine(cfg.DataDir, "ac-mem-publishers.txt");
            if (_memPubs != null && _memPubsFrom == f) return _memPubs;
            var set = new HashSet<string>();
            try
            {
                if (File.Exists(f))
                    foreach (var l in File.ReadAllLines(f))
                    {
                        var s = l.Trim().ToLowerInvariant();
                        // Lines starting with # or // are comments. Entries are lowercased to
                        // match the lowercased publisher.
                        if (s.Length > 0 && !s.StartsWith("#") && !s.StartsWith("//")) set.Add(s);
                    }
            }
            catch (Exception e) { Log.Warn("список издателей (память): " + e.Message); }
            _memPubs = set; _memPubsFrom = f;
            return set;
        }

        static HashSet<string> MemoryAllowList(Config cfg)
        {
            string f = Path.Combine(cfg.DataDir, "ac-mem-allow.txt");
            if (_memAllow != null && _memAllowFrom == f) return _memAllow;
            var set = new HashSet<string>();
            try
            {
                if (File.Exists(f))
                    foreach (var l in File.ReadAllLines(f))
                    {
                        var s = l.Trim().ToLowerInvariant();
                        if (s.Length > 0 && !s.StartsWith("#") && !s.StartsWith("//")) set.Add(s);
                    }
            }
            catch (Exception e) { Log.Warn("список доверенных (память): " + e.Message); }
            _memAllow = set; _memAllowFrom = f;
            return set;
        }

        /// <summary>Both checks at once, before the start.</summary>
        public static List<CheatProblem> CheckBeforeLaunch(Config cfg, Manifest m, CancellationToken ct)
        {
            var probs = new List<CheatProblem>();
            // The master switch covers both checks. The file check also needs VerifyBeforeLaunch.
            // Cancellation during it propagates, and then nothing is logged.
            if (!cfg.AntiCheatEnabled) return probs;
            probs.AddRange(ScanProcesses(cfg, m));
            if (cfg.VerifyBeforeLaunch) probs.AddRange(VerifyFiles(cfg, m, ct));
            foreach (var p in probs) Log.Warn("античит: " + p);
            return probs;
        }

        public static List<CheatProblem> Blocking(IEnumerable<CheatProblem> problems)
        { return problems.Where(p => p.Severity == CheatProblem.Level.Block).ToList(); }

        public static List<CheatProblem> Warnings(IEnumerable<CheatProblem> problems)
        { return problems.Where(p => p.Severity == CheatProblem.Level.Warn).ToList(); }

        /// <summary>
        /// Sections appear in the order memory, processes, files, with at most six lines each. Only
        /// files show the remainder, e.g. nine files give six lines plus "+3…". TrimEnd drops the
        /// trailing blank line.
        /// </summary>
        public static string Describe(IEnumerable<CheatProblem> problems)
        {
            var files = problems.Where(p => p.Type == CheatProblem.Kind.ModifiedFile).ToList();
            var procs = problems.Where(p => p.Type == CheatProblem.Kind.BlockedProcess).ToList();
            var mem = problems.Where(p => p.Type == CheatProblem.Kind.MemoryOpener).ToList();
            var sb = new StringBuilder();
            if (mem.Count > 0)
            {
                sb.AppendLine(Lang.T("ac_memory"));
                foreach (var p in mem.Take(6)) sb.AppendLine("   • " + p.What);
                sb.AppendLine();
            }
            if (procs.Count > 0)
            {
                sb.AppendLine(Lang.T("ac_processes"));
                foreach (var p in procs.Take(6)) sb.AppendLine("   • " + p.What);
                sb.AppendLine();
            }
            if (files.Count > 0)
            {
                sb.AppendLine(Lang.T("ac_files"));
                foreach (var p in files.Take(6)) sb.AppendLine("   • " + p.What + " — " + p.Details);
                if (files.Count > 6) sb.AppendLine("   • +" + (files.Count - 6) + "…");
            }
            return sb.ToString().TrimEnd();
        }
    }
}
