/*
 * Keeps the game client's files in line with a signed manifest, in three steps the caller runs in
 * order: FetchManifest downloads and verifies the manifest, Check compares each listed file with
 * the disk and builds an UpdatePlan, and Apply downloads, verifies and installs the planned files,
 * then deletes obsolete ones. A LocalState hash cache, stored with each file's size and write
 * time, lets Check skip rehashing files; Check and Apply both update and save it. Progress goes
 * out through the Report event, built by Say from shared byte and file counters that Apply's
 * worker threads advance with Interlocked calls. Manifest paths pass through ClientPath, and those
 * that resolve outside the client folder are skipped. Fmt formats sizes, speeds and remaining time
 * for display.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MuLauncher.Core.Platform;

namespace MuLauncher.Core
{
    public class Updater
    {
        private readonly Config _cfg;
        private readonly LocalState _state;
        private readonly Downloader _dl = new Downloader();
        private readonly Stopwatch _sw = new Stopwatch();
        /// <summary>
        /// _doneBytes and _filesDone are advanced by several download workers at once through
        /// Interlocked; _totalBytes and _filesTotal are set at the start of Apply and feed the
        /// fractions in Say.
        /// </summary>
        private long _doneBytes;
        private long _totalBytes;
        private int _filesDone;
        private int _filesTotal;
        private long _speedBase;
        /// <summary>
        /// Smoothed bytes-per-second figure maintained by UpdateSpeed and copied into every report.
        /// </summary>
        private double _speed;
        /// <summary>
        /// Worst manifest failure seen in the current fetch round; Raise only moves it upward, so
        /// the order of the ManifestFailure values ranks them.
        /// </summary>
        private ManifestFailure _why;

        public event Action<ProgressInfo> Report;

        public Updater(Config cfg)
        {
            _cfg = cfg;
            // The hash cache lives in state.json under DataDir and is loaded once per Updater.
            _state = LocalState.Load(Path.Combine(cfg.DataDir, "state.json"));
            _dl.Retries = 3;
        }

        public LocalState State
        {
            get { return _state; }
        }

        /// <summary>
        /// Negative total or cur mean "not given": total then falls back to the byte fraction
        /// done/total, cur to 0. Files is the file fraction once a file count is known; otherwise
        /// it repeats the given total, which is how Check's per-file progress shows up there. The
        /// event is copied to a local first so a handler removed between the check and the call
        /// cannot cause a null call.
        /// </summary>
        private void Say(string status, string file = null, double total = -1, double cur = -1)
        {
            var rep = Report; if (rep == null) return;
            rep(new ProgressInfo
            {
                Status = status,
                File = file ?? "",
                Total = total < 0 ? (_totalBytes > 0 ? (double)_doneBytes / _totalBytes : 0) : total,
                Current = cur < 0 ? 0 : cur,
                SpeedBps = _speed,
                DoneBytes = _doneBytes,
                TotalBytes = _totalBytes,
                Files = _filesTotal > 0 ? (double)_filesDone / _filesTotal : (total < 0 ? 0 : total),
                FilesDone = _filesDone,
                FilesTotal = _filesTotal
            });
        }

        // ------- манифест -------
        public Manifest FetchManifest(CancellationToken ct)
        {
            // ManifestUrl is required even when patch-home.json supplies addresses, because its
            // last path segment names the manifest file on every mirror.
            if (string.IsNullOrWhiteSpace(_cfg.ManifestUrl))
                throw new InvalidOperationException("В launcher.ini не задан Update/ManifestUrl");

            // Сначала адреса из patch-home.json, затем launcher.ini и зеркала.
            var order = new List<string>();
            string fromPack;
            List<string> fromCache;
            // A packed-in address is used as a full URL, while each cached mirror gets the
            // manifest's file name appended.
            if (PatchHome.Read(_cfg, out fromPack, out fromCache))
            {
                if (!string.IsNullOrEmpty(fromPack)) order.Add(fromPack);
                order.AddRange(fromCache.Select(m => Manifest.CombineUrl(m, ManifestName(_cfg.ManifestUrl))));
            }
            // Added only if not already present, so an address that patch-home.json already gave
            // is not tried twice.
            if (!order.Contains(_cfg.ManifestUrl)) order.Add(_cfg.ManifestUrl);
            order.AddRange(_cfg.Mirrors.Select(m => Manifest.CombineUrl(m, ManifestName(_cfg.ManifestUrl))));

            // At most two rounds: a second runs only when the first ended with busy set, after a
            // 404 or a bad signature. The 5 s wait is 50 steps of 100 ms so cancellation is
            // noticed within about a tenth of a second.
            for (int round = 0; ; round++)
            {
                bool busy;
                var mf = TryFetch(order, ct, out busy);
                if (mf != null) return mf;

                if (!busy || round >= 1) break;
                Log.Warn("the update server looks like it is mid-publish; asking again in 5 s");
                for (int w = 0; w < 50 && !ct.IsCancellationRequested; w++) Thread.Sleep(100);
                ct.ThrowIfCancellationRequested();
            }

            // _why here holds the worst failure from the last round, which picks the message from
            // Explain.
            throw new ManifestException(_why, Explain(_why));
        }

        private static string Explain(ManifestFailure why)
        {
            switch (why)
            {
                case ManifestFailure.Signature:
                    return "The update server answered, but its manifest did not pass the signature check.";
                case ManifestFailure.Parse:
                    return "The update server answered with a manifest this launcher could not read.";
                default:
                    return "Не удалось загрузить манифест обновления. Проверьте интернет или адрес в launcher.ini";
            }
        }

        /// <summary>
        /// Tries url + ".gz" first and returns the decompressed text, or null when it is missing,
        /// empty, over 64 MiB once unpacked, does not start with '{' after a BOM and leading
        /// whitespace, or cannot be read; null makes TryFetch fetch the plain URL.
        /// </summary>
        private string GetPacked(string url)
        {
            try
            {
                byte[] raw = _dl.GetBytes(url + ".gz", false);
                if (raw == null || raw.Length == 0) return null;
                using (var ms = new MemoryStream(raw))
                using (var gz = new GZipStream(ms, CompressionMode.Decompress))
                using (var unpacked = new MemoryStream())
                {
                    var buf = new byte[65536]; int n;
                    while ((n = gz.Read(buf, 0, buf.Length)) > 0)
                    {
                        unpacked.Write(buf, 0, n);
                        // The cap is checked after each chunk of up to 64 KiB, so a small archive
                        // that expands hugely is dropped once the output passes 64 MiB rather than
                        // being unpacked to the end.
                        if (unpacked.Length > 64L * 1024 * 1024) return null;
                    }
                    string s = Encoding.UTF8.GetString(unpacked.ToArray());
                    // A UTF-8 byte-order mark decodes to U+FEFF and would hide the opening brace
                    // from the check below.
                    if (s.Length > 0 && s[0] == '\uFEFF') s = s.Substring(1);
                    if (s.TrimStart().Length == 0 || s.TrimStart()[0] != '{') return null;
                    Log.Info("manifest taken packed: " + raw.Length + " B -> " + unpacked.Length + " B");
                    return s;
                }
            }
            catch (Exception e)
            {
                Log.Warn("the packed manifest could not be read, falling back to the plain one: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// The signature sits beside the manifest: manifest.json gives manifest.sig for the first
        /// key and manifest.sig2 for the second. The second file is fetched only when the first
        /// check failed and PublicKey2 is set.
        /// </summary>
        private bool SignedForUs(string url, string json)
        {
            string sigPrimary = _dl.GetString(SigUrl(url, ".sig"));
            if (sigPrimary != null && Manifest.VerifySignature(json, sigPrimary.Trim(), _cfg.PublicKey))
                return true;
            if (string.IsNullOrWhiteSpace(_cfg.PublicKey2)) return false;
            string sigSecond = _dl.GetString(SigUrl(url, ".sig2"));
            if (sigSecond != null && Manifest.VerifySignature(json, sigSecond.Trim(), _cfg.PublicKey2))
            {
                Log.Info("the manifest is signed with the second key");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Example: a URL ending in /patch/main.json?v=2 gives main.json; an empty URL or one
        /// ending in a slash gives manifest.json.
        /// </summary>
        private static string ManifestName(string url)
        {
            if (String.IsNullOrEmpty(url)) return "manifest.json";
            int q = url.IndexOf('?');
            if (q >= 0) url = url.Substring(0, q);
            int slash = url.LastIndexOf('/');
            string name = slash >= 0 ? url.Substring(slash + 1) : url;
            return name.Length == 0 ? "manifest.json" : name;
        }
        /// <summary>
        /// Replaces a trailing .json in any case with the extension, or appends it otherwise:
        /// x/manifest.json becomes x/manifest.sig, x/list becomes x/list.sig.
        /// </summary>
        private static string SigUrl(string url, string extension)
        {
            if (!url.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return url + extension;
            return url.Substring(0, url.Length - ".json".Length) + extension;
        }

        private void Raise(ManifestFailure why)
        {
            // Keeps only the most severe failure, so a later network miss on another URL cannot
            // hide an earlier signature or parse failure.
            if (why > _why) _why = why;
        }

        private bool Verified(string url, string json)
        {
            // With no PublicKey configured, every manifest is accepted without fetching a
            // signature.
            if (string.IsNullOrWhiteSpace(_cfg.PublicKey)) return true;
            return SignedForUs(url, json);
        }

        /// <summary>
        /// Walks the URLs in order and returns the first manifest that downloads, passes the
        /// signature check and parses, or null. _why is reset to Network first so that value stands
        /// when no URL answered at all. busy is set by a 404 or a signature mismatch and tells
        /// FetchManifest to wait and try once more.
        /// </summary>
        private Manifest TryFetch(List<string> urls, CancellationToken ct, out bool busy)
        {
            busy = false;
            _why = ManifestFailure.Network;

            foreach (var url in urls)
            {
                ct.ThrowIfCancellationRequested();

                string json = GetPacked(url);
                // The packed copy is checked on its decompressed text; if that fails it is thrown
                // away and the plain copy is fetched and checked on its own.
                bool verified = json != null && Verified(url, json);
                if (json != null && !verified)
                {
                    Log.Error("the packed manifest is not the one the signature covers: " + url + ".gz");
                    json = null;
                }
                if (json == null)
                {
                    json = _dl.GetString(url);
                    if (json == null)
                    {
                        // LastStatus is read from the shared Downloader right after the failed
                        // request, so it belongs to this URL.
                        if (_dl.LastStatus == System.Net.HttpStatusCode.NotFound) busy = true;
                        continue;
                    }
                    verified = Verified(url, json);
                }
                if (!verified)
                {
                    Log.Error("the manifest's signature does not check out: " + url);
                    Raise(ManifestFailure.Signature);
                    busy = true;
                    continue;
                }
                Manifest mf;
                try
                {
                    mf = Manifest.Parse(json);
                }
                catch (Exception e)
                {
                    Log.Error("the manifest would not parse: " + url, e);
                    Raise(ManifestFailure.Parse);
                    continue;
                }
                // The manifest goes to PatchHome.Remember as parsed, before BaseUrl is filled in
                // below.
                PatchHome.Remember(_cfg, mf);
                // Если в манифесте BaseUrl не указан — берём папку, откуда манифест.
                if (String.IsNullOrEmpty(mf.BaseUrl))
                {
                    int slash = url.LastIndexOf('/');
                    // Example: a manifest from .../patch/manifest.json gets BaseUrl
                    // .../patch/files/; a URL whose only slash is at position zero, or that has
                    // none, leaves it empty.
                    mf.BaseUrl = slash > 0 ? url.Substring(0, slash + 1) + "files/" : "";
                }
                Log.Info("манифест загружен: версия " + mf.Version + ", файлов " + mf.Files.Count);
                return mf;
            }

            return null;
        }

        // ------- план: что докачать и что удалить -------
        public UpdatePlan Check(Manifest m, bool fullHash, CancellationToken ct)
        {
            var plan = new UpdatePlan { Manifest = m };

            if (_cfg.IsMasterClient)
            {
                Log.Info("эталонный клиент: план обновления не составляем");
                return plan;
            }

            // total is at least 1 so idx/total cannot divide by zero on an empty file list.
            int idx = 0, total = Math.Max(1, m.Files.Count);
            // Хэширование считаем по байтам, а не по счёту файлов.
            long hashedTotal = m.Files.Sum(f => f.Size);
            long hashed = 0;
            foreach (var f in m.Files)
            {
                ct.ThrowIfCancellationRequested();
                idx++;
                string local = ClientPath(f.Path);
                if (local == null)
                {
                    Log.Warn("путь вне папки клиента, пропускаем: " + f.Path);
                    // Skipped files still count toward hashed so the byte progress still reaches
                    // its end.
                    hashed += f.Size;
                    continue;
                }
                local = PathEx.LongPath(local);
                var fi = new FileInfo(local);
                bool needDownload;
                if (!fi.Exists) { needDownload = true; }
                else if (f.Optional) { needDownload = false; } // однажды скачанную опцию не трогаем
                else if (fi.Length != f.Size) { needDownload = true; }
                else
                {
                    // хэшируем файл, только если не сходится быстрая проверка
                    string hash = fullHash ? null : _state.Get(f.Path, fi.Length, fi.LastWriteTimeUtc.Ticks);
                    if (hash == null)
                    {
                        Say(Lang.T("checking_files"), f.Path, (double)idx / total, hashedTotal > 0 ? (double)hashed / hashedTotal : 0);
                        try
                        {
                            long done = hashed;
                            hash = Hashing.FileSha256(local, ct, n =>
                            {
                                done += n;
                                // Слать не на каждый кусок, а раз в 4 мегабайта.
                                if ((done & (4 * 1024 * 1024 - 1)) < n)
                                    Say(Lang.T("checking_files"), f.Path, (double)idx / total,
                                        hashedTotal > 0 ? (double)done / hashedTotal : 0);
                            });
                            // The fresh hash is stored with the size and write time read before
                            // hashing.
                            _state.Put(f.Path, fi.Length, fi.LastWriteTimeUtc.Ticks, hash);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception e) { Log.Warn("не смог прочитать " + f.Path + ": " + e.Message); hash = null; }
                    }
                    needDownload = !Hashing.Same(hash, f.Sha256);
                }

                hashed += f.Size;
                if (needDownload)
                {
                    plan.Download.Add(f);
                    // качать придётся в упакованном виде, если файл упакован.
                    plan.TotalBytes += (f.Packed == "gz" && f.PackedSize > 0) ? f.PackedSize : f.Size;
                }

                // Progress during the loop also goes out every 25 files, including files that
                // needed no hashing.
                if (idx % 25 == 0)
                    Say(Lang.T("checking_files"), f.Path, (double)idx / total, hashedTotal > 0 ? (double)hashed / hashedTotal : 0);
            }

            // файлы к удалению
            foreach (var rel in m.Delete)
            {
                string local = ClientPath(rel);
                if (local == null)
                {
                    Log.Warn("путь вне папки клиента, не удаляем: " + rel);
                    continue;
                }
                // Only paths that exist right now go into the delete list.
                if (File.Exists(local)) plan.Delete.Add(rel);
            }
            // Saved even when nothing changed, so hashes computed in this pass are kept for the
            // next run.
            _state.Save();

            Say(plan.NeedsUpdate ? Lang.T("need_update", plan.Download.Count, Fmt.Size(plan.TotalBytes)) : Lang.T("uptodate"),
                       "", 1, 1);
            Log.Info("план обновления: скачать " + plan.Download.Count + ", удалить " + plan.Delete.Count +
                     ", объём " + plan.TotalBytes);
            return plan;
        }

        // ------- применение: качаем, проверяем, удаляем -------

        // грузим несколькими потоками
        public void Apply(UpdatePlan plan, CancellationToken ct)
        {
            if (!plan.NeedsUpdate) return;
            Log.Info("Apply: качаем " + plan.Download.Count + " файл(ов), " + plan.TotalBytes + " байт, потоков " + _cfg.Threads);
            CheckFreeSpace(plan.TotalBytes);

            string tmpDir = Path.Combine(_cfg.DataDir, "tmp");
            // Leftovers from an earlier run are removed first; a failure is only logged and
            // CreateDirectory still runs.
            try { if (Directory.Exists(tmpDir)) Directory.Delete(tmpDir, true); } catch (Exception e) { Log.Warn("не смог очистить " + tmpDir + ": " + e.Message); }
            Directory.CreateDirectory(tmpDir);

            // _totalBytes is at least 1 so Say's byte fraction never divides by zero.
            _doneBytes = 0; _totalBytes = Math.Max(1L, plan.TotalBytes);
            _filesDone = 0; _filesTotal = plan.Download.Count;
            _speed = 0; _speedBase = 0; _sw.Restart();

            var errors = new ConcurrentQueue<Exception>();
            var queue = new ConcurrentQueue<ManifestFile>(plan.Download);
            // Потоков не больше, чем файлов, и не меньше одного.
            int workers = Math.Max(1, Math.Min(_cfg.Threads, plan.Download.Count));
            var tasks = new Task[workers];
            for (int t = 0; t < workers; t++)
            {
                tasks[t] = Task.Factory.StartNew(() =>
                {
                    ManifestFile f;
                    while (queue.TryDequeue(out f))
                    {
                        // Checked before each file, so one worker's error or a cancellation stops
                        // the others once their current file is finished.
                        if (ct.IsCancellationRequested || !errors.IsEmpty) return;
                        try
                        {
                            DownloadOne(plan.Manifest, f, tmpDir, ct);
                            int done = Interlocked.Increment(ref _filesDone);
                            Say(Lang.T("downloading") + " (" + done + "/" + plan.Download.Count + ")", f.Path, -1, 1);
                        }
                        catch (OperationCanceledException) { break; }
                        catch (Exception e) { Log.Error("ошибка файла " + f.Path, e); errors.Enqueue(new IOException("Файл " + f.Path + ": " + e.Message, e)); break; }
                    }
                }, ct, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
            // WaitAll's AggregateException is swallowed because cancellation is rechecked next and
            // worker errors were already collected in the queue.
            try { Task.WaitAll(tasks); } catch (AggregateException) { }
            ct.ThrowIfCancellationRequested();
            Exception err;
            // Only the first recorded error is thrown; the cache is saved first so files installed
            // before the failure keep their entries.
            if (errors.TryDequeue(out err)) { _state.Save(); throw err; }

            // удаление старого
            var removedDirs = new List<string>();
            string root = null;
            try { root = Path.GetFullPath(_cfg.ClientDir).TrimEnd(Path.DirectorySeparatorChar); } catch { root = null; }
            // Remembers per folder whether it is a reparse point, so UnderLink checks each folder
            // on disk once across all deletions.
            var linkCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var rel in plan.Delete)
            {
                string local = ClientPath(rel);
                if (local == null)
                {
                    Log.Warn("путь вне папки клиента, не удаляем: " + rel);
                    continue;
                }
                string ext = PathEx.LongPath(local);
                try
                {
                    // A file is skipped when any folder between it and the client root is a link,
                    // and below when the file itself is one, so deletion does not go through a
                    // link.
                    if (root != null && UnderLink(Path.GetDirectoryName(local), root, linkCache))
                    {
                        Log.Warn("не удаляем, путь идёт через ссылку: " + rel);
                        continue;
                    }
                    if (File.Exists(ext))
                    {
                        if ((File.GetAttributes(ext) & FileAttributes.ReparsePoint) != 0)
                        {
                            Log.Warn("не удаляем, это ссылка: " + rel);
                            continue;
                        }
                        // Clearing attributes first lets a read-only file be deleted.
                        File.SetAttributes(ext, FileAttributes.Normal);
                        File.Delete(ext);
                        _state.Remove(rel);
                        // The parent folder is collected for PruneEmptyDirs, which removes it
                        // later if it is left empty.
                        removedDirs.Add(Path.GetDirectoryName(local));
                        Log.Info("удалён устаревший файл: " + rel);
                    }
                }
                catch (Exception e) { Log.Warn("не смог удалить " + rel + ": " + e.Message); }
            }

            // Папки, опустевшие после удаления файлов, уходят вместе с опустевшей веткой: только
            // снизу вверх, только подчистую и не дальше корня клиентской папки.
            PruneEmptyDirs(removedDirs);

            _state.Save();
            try { Directory.Delete(tmpDir, true); } catch { }
            PlatformServices.Current.Chores.AfterUpdate(_cfg);
            Say(Lang.T("done"), "", 1, 1);
        }

        // Путь файла из манифеста внутри папки клиента; null, если он выходит за её пределы.
        private string ClientPath(string rel)
        {
            // Example: with ClientDir C:\Game, "data/a.bin" passes, while "../x" resolves to C:\x,
            // fails the prefix test and yields null. The root gets a trailing separator so a
            // sibling such as C:\Game2 does not match. The returned path is the combined one, not
            // the normalised one.
            string local = Path.Combine(_cfg.ClientDir, rel.Replace('/', Path.DirectorySeparatorChar));
            string root = Path.GetFullPath(string.IsNullOrEmpty(_cfg.ClientDir) ? "." : _cfg.ClientDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(local);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? local : null;
        }

        /// <summary>
        /// Walks from dir up toward root and returns true at the first folder that is a reparse
        /// point; it returns false on reaching root, on leaving it, or when a path cannot be
        /// resolved. Results are cached by full path, case-insensitively like the other comparisons
        /// here.
        /// </summary>
        private static bool UnderLink(string dir, string root, Dictionary<string, bool> cache)
        {
            string d = dir;
            while (!string.IsNullOrEmpty(d))
            {
                string full;
                try { full = Path.GetFullPath(d).TrimEnd(Path.DirectorySeparatorChar); }
                catch { return false; }
                // root itself is never tested, only folders strictly below it.
                if (full.Length <= root.Length) return false;
                if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;

                bool cached;
                if (!cache.TryGetValue(full, out cached))
                {
                    cached = false;
                    try
                    {
                        string ext = PathEx.LongPath(full);
                        if (Directory.Exists(ext))
                            cached = (File.GetAttributes(ext) & FileAttributes.ReparsePoint) != 0;
                    }
                    catch { }
                    // A folder that does not exist or cannot be read is cached as not a link.
                    cache[full] = cached;
                }
                if (cached) return true;
                d = Path.GetDirectoryName(full);
            }
            return false;
        }

        // Подчищает папки, опустевшие после плана обновления: вся ветка, от каждой из них и
        // вверх по цепочке папок клиента. На ссылке, на чужой или непустой папке — стоп, и
        // дальше по пути не идём: чужие файлы мы не трогаем даже ради очистки.
        private void PruneEmptyDirs(IEnumerable<string> dirs)
        {
            string root;
            try { root = Path.GetFullPath(_cfg.ClientDir).TrimEnd(Path.DirectorySeparatorChar); }
            catch { return; }
            // Duplicates are dropped case-insensitively so a folder that lost several files is
            // handled once.
            foreach (var raw in dirs.Where(d => !string.IsNullOrEmpty(d)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string dir = raw;
                while (!string.IsNullOrEmpty(dir))
                {
                    string full;
                    try { full = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar); }
                    catch { break; }
                    if (full.Length <= root.Length || !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) break;
                    string ext = PathEx.LongPath(full);
                    // A folder that is already gone is passed over and the walk continues with its
                    // parent.
                    if (!Directory.Exists(ext)) { dir = Path.GetDirectoryName(full); continue; }
                    try
                    {
                        if ((File.GetAttributes(ext) & FileAttributes.ReparsePoint) != 0) break;
                        // Any remaining entry ends the walk for this branch, since its parents are
                        // not empty either.
                        if (Directory.EnumerateFileSystemEntries(ext).Any()) break;
                        Directory.Delete(ext, false);
                        Log.Info("удалена опустевшая папка: " + full.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar));
                    }
                    catch (Exception e) { Log.Warn("не смог удалить папку " + full + ": " + e.Message); break; }
                    dir = Path.GetDirectoryName(full);
                }
            }
        }

        // Куски, оставшиеся после неудачной попытки, и недоудалённое после распаковки.
        private static void DiscardTmp(string tmp)
        {
            // Covers the downloaded file, any .part file and the unpacked .raw copy; failures are
            // ignored because the whole tmp folder is removed at the end of Apply.
            foreach (var p in new[] { tmp, tmp + ".part", tmp + ".raw" })
            {
                try { if (File.Exists(p)) File.Delete(p); } catch { }
            }
        }

        private void DownloadOne(Manifest m, ManifestFile f, string tmpDir, CancellationToken ct)
        {
            // во временную папку, а не в файл игры
            string tmpName = Hashing.BytesSha256(Encoding.UTF8.GetBytes(f.Path)).Substring(0, 16) + ".dl";
            string tmp = PathEx.LongPath(Path.Combine(tmpDir, tmpName));

            // Если скачанное не подошло — один раз чистим временные файлы и пробуем заново,
            // и только потом выдаём сбой.
            long[] spent = new long[1];
            for (int retry = 0; ; retry++)
            {
                try
                {
                    DownloadAndVerify(m, f, tmp, spent, ct);
                    break;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) when (retry == 0 && !ct.IsCancellationRequested)
                {
                    Log.Warn("файл " + f.Path + " из кэша не подошёл (" + e.Message + ") — чистим временные файлы и качаем заново");
                    DiscardTmp(tmp);
                    Interlocked.Add(ref _doneBytes, -spent[0]);
                    spent[0] = 0;
                }
            }
        }

        // Качает файл в tmp, проверкой по хэшу до записи в основной файл. Полосу обновляем не
        // чаще чем раз в 80 мс.
        private void DownloadAndVerify(Manifest m, ManifestFile f, string tmp, long[] spent, CancellationToken ct)
        {
            string target = ClientPath(f.Path);
            if (target == null)
                throw new IOException("путь вне папки клиента: " + f.Path);
            string local = PathEx.LongPath(target);
            var urls = new List<string> { m.UrlFor(f) };
            if (_cfg.Mirrors.Count > 0)
            {
                // зеркала раздают содержимое files/, оно одинаково
                foreach (var mr in _cfg.Mirrors)
                    urls.Add(Manifest.CombineUrl(mr + (mr.TrimEnd('/').EndsWith("files") ? "" : "/files"), f.DownloadName));
            }

            bool packed = f.Packed == "gz";
            // A gz file is expected at its packed size when one is given, else at its plain size.
            long expect = packed && f.PackedSize > 0 ? f.PackedSize : f.Size;
            long fileDone = 0, lastTick = 0;
            _dl.DownloadFile(urls, tmp, expect, n =>
            {
                fileDone += n;
                spent[0] += n;
                // _doneBytes is shared by all workers, hence Interlocked.Add; its result feeds the
                // speed figure.
                long done = Interlocked.Add(ref _doneBytes, n);
                UpdateSpeed(done);
                long tick = _sw.ElapsedMilliseconds;
                if (tick - lastTick < 80) return;
                lastTick = tick;
                Say(Lang.T("downloading"), f.Path, -1, expect > 0 ? Math.Min(1, (double)fileDone / expect) : 0);
            }, ct);

            // Хэш сжатого проверяем до распаковки.
            if (packed && !string.IsNullOrEmpty(f.PackedSha256))
            {
                string packedHash = Hashing.FileSha256(tmp, ct);
                if (!Hashing.Same(packedHash, f.PackedSha256))
                    throw new IOException("контрольная сумма архива не совпала (файл побился при передаче)");
            }

            // распаковка: в .raw, затем проверка, затем на место
            string stage = tmp;
            if (packed)
            {
                string rawTmp = tmp + ".raw";
                // FileShare.None keeps other processes from opening the staging files while they
                // are read and written.
                using (var inFs = new FileStream(tmp, FileMode.Open, FileAccess.Read, FileShare.None, 65536))
                using (var gz = new GZipStream(inFs, CompressionMode.Decompress))
                using (var outFs = new FileStream(rawTmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                    gz.CopyTo(outFs, 65536);
                // The compressed copy is no longer needed once unpacked; if deleting it fails,
                // DiscardTmp on a retry or Apply's final cleanup of tmp removes it.
                try { File.Delete(tmp); } catch { }
                stage = rawTmp;
            }

            // With no Sha256 in the manifest, the unpacked file is installed without this check.
            if (!string.IsNullOrEmpty(f.Sha256))
            {
                string h = Hashing.FileSha256(stage, ct);
                if (!Hashing.Same(h, f.Sha256))
                    throw new IOException("контрольная сумма файла не совпала");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(local));
            // The cache entry stores the new size and write time with the manifest's hash, so the
            // next Check can skip hashing this file.
            Downloader.ReplaceFile(stage, local);
            var fi = new FileInfo(local);
            _state.Put(f.Path, fi.Length, fi.LastWriteTimeUtc.Ticks, f.Sha256);
        }

        // ------- скорость -------
        private void UpdateSpeed(long done)
        {
            // Uses the average rate since Apply started and blends it 80/20 into the previous
            // value. Example: 50 MB after 10 s is 5 MB/s; with a previous 4 MB/s the new figure is
            // 4.2 MB/s.
            long el = _sw.ElapsedMilliseconds;
            if (el <= 0) return;
            double cur = done * 1000.0 / el;
            _speed = _speed <= 0 ? cur : _speed * 0.8 + cur * 0.2;
            _speedBase = done;
        }

        private void CheckFreeSpace(long need)
        {
            try
            {
                string root = Path.GetPathRoot(Path.GetFullPath(_cfg.ClientDir));
                var di = new DriveInfo(root);
                // Example: a 1 GB plan needs 2 GB plus 200 MB free on the drive that holds
                // ClientDir.
                long withMargin = need * 2 + 200L * 1024 * 1024; // с запасом под tmp и распаковку
                if (di.AvailableFreeSpace < withMargin)
                    throw new IOException(Lang.T("no_space", root, Fmt.Size(withMargin), Fmt.Size(di.AvailableFreeSpace)));
            }
            catch (IOException) { throw; }
            catch { /* нет такой проверки — пренебрегаем */ }
        }

        // ------- запуск игры -------
        public bool IsGameRunning()
        {
            // Processes are looked up by the executable's name without extension; any failure
            // counts as not running.
            string name = Path.GetFileNameWithoutExtension(_cfg.GameExe);
            try { return Process.GetProcessesByName(name).Length > 0; }
            catch { return false; }
        }
    }

    public static class Fmt
    {
        /// <summary>
        /// Divides by 1024 until below 1024 or reaching TB; bytes show no decimals, larger units
        /// one, in the current culture. Example: 1536 gives 1.5 KB.
        /// </summary>
        public static string Size(long bytes)
        {
            string[] u = { "B", "KB", "MB", "GB", "TB" };
            double v = bytes; int i = 0;
            while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
            return v.ToString(i == 0 ? "0" : "0.#") + " " + u[i];
        }
        public static string Speed(double bps)
        {
            // Rates of 1 B/s or less give an empty string.
            return bps > 1 ? Size((long)bps) + "/s" : "";
        }
        public static string Eta(long remaining, double bps)
        {
            // Example: 7,500,000 bytes left at 1,000,000 B/s is 7.5 s, shown as 00:07; 4000 s
            // shows as 1:06:40.
            if (bps < 1 || remaining <= 0) return "";
            var ts = TimeSpan.FromSeconds(remaining / bps);
            return ts.TotalHours >= 1 ? string.Format("{0:0}:{1:mm\\:ss}", Math.Floor(ts.TotalHours), ts) : string.Format("{0:mm\\:ss}", ts);
        }
    }
}
