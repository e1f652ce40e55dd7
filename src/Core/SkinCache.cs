using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace MuLauncher.Core
{
    /// <summary>
    /// Общий кэш скина лаунчера.
    ///
    /// Список файлов скина берётся с сайта, файлы скачиваются в фоне в папку
    /// данных. Показ читает только то, что уже лежит в кэше, и не блокирует
    /// запуск.
    /// </summary>
    public static class SkinCache
    {
        /// <summary>
        /// Скин обновился. Вызывается из фонового потока.
        /// </summary>
        public static event Action Changed;

        /// <summary>Адрес списка файлов скина.</summary>
        public const string SkinUrl = "https://launcher.example/launcher/skin.json";

        public static string Dir { get; private set; }

        static int _started;

        /// <summary>Задаёт папку кэша скина в папке данных лаунчера.</summary>
        public static void Attach(Config cfg)
        {
            if (cfg == null || string.IsNullOrEmpty(cfg.DataDir)) return;
            Dir = Path.Combine(cfg.DataDir, "skin");
            try { Directory.CreateDirectory(Dir); } catch { }
        }

        /// <summary>Запускает фоновое обновление. Можно вызывать из любого окна — выполнится один раз.</summary>
        public static void Start(Config cfg)
        {
            if (cfg == null) return;
            if (string.IsNullOrEmpty(Dir)) Attach(cfg);
            if (string.IsNullOrEmpty(Dir)) return;
            if (cfg.IsMasterClient) return;
            // Only the first caller gets 0 back and starts the thread. _started is never reset, so
            // there is one refresh per process.
            if (Interlocked.Exchange(ref _started, 1) != 0) return;
            new Thread(Refresh) { IsBackground = true, Name = "skin" }.Start();
        }

        /// <summary>
        /// Готовый файл или null. Не скачивает — скачивание в фоне запускает
        /// Start.
        /// </summary>
        public static string Cached(string rel)
        {
            string p = InCache(rel);
            return (p != null && File.Exists(p)) ? p : null;
        }

        /// <summary>Путь в кэше, только если он ведёт внутрь кэша: имя приходит с сервера.</summary>
        static string InCache(string rel)
        {
            if (string.IsNullOrEmpty(Dir) || string.IsNullOrEmpty(rel)) return null;
            try
            {
                string r = rel.Replace('/', Path.DirectorySeparatorChar);
                // Rooted names, any "..", and ":" (drive letters, alternate streams) are rejected
                // before combining. For example, "img/bg.png" becomes Dir\img\bg.png, and "../x"
                // gives null.
                if (Path.IsPathRooted(r) || r.IndexOf("..", StringComparison.Ordinal) >= 0
                    || r.IndexOf(':') >= 0) return null;
                string full = Path.GetFullPath(Path.Combine(Dir, r));
                string root = Path.GetFullPath(Dir).TrimEnd(Path.DirectorySeparatorChar);
                // The trailing separator stops a sibling folder such as "skin2" from passing as
                // being inside "skin".
                return full.StartsWith(root + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase) ? full : null;
            }
            catch { return null; }
        }

        /// <summary>Папка в кэше или null.</summary>
        public static string CachedDir(string rel)
        {
            string p = InCache(rel);
            return (p != null && Directory.Exists(p)) ? p : null;
        }

        /// <summary>
        /// Обновление файлов скина по списку с сайта. Если версия списка
        /// совпадает с записанной и все файлы на месте, ничего не качается.
        /// </summary>
        static void Refresh()
        {
            try
            {
                var dl = new Downloader { TimeoutMs = 15000, Retries = 2 };
                string json = dl.GetString(SkinUrl);
                if (string.IsNullOrEmpty(json))
                {
                    Log.Info("скин с сайта не получен, берём что есть");
                    return;
                }
                var o = Json.ParseObject(json);
                var files = Json.Obj(Json.Field(o, "files"));
                if (files == null) { Log.Warn("skin.json не разобран"); return; }

                string version = Json.Str(Json.Field(o, "version"), "").Trim();
                string vpath = Path.Combine(Dir, "version.txt");
                // The download is skipped only when the version is non-empty, equals version.txt,
                // and every listed file exists. Hashes are not rechecked on this path.
                if (version.Length > 0 && File.Exists(vpath)
                    && string.Equals(File.ReadAllText(vpath).Trim(), version, StringComparison.Ordinal)
                    && AllPresent(files))
                {
                    Log.Info("скин с сайта: версия " + version + ", всё на месте");
                    return;
                }

                bool changed = false;
                bool complete = true;
                foreach (var kv in files)
                {
                    var f = Json.Obj(kv.Value);
                    if (f == null) continue;
                    string url = Json.Str(Json.Field(f, "url"), "").Trim();
                    string sha = Json.Str(Json.Field(f, "sha256"), "").Trim();
                    long size = Json.Long(Json.Field(f, "bytes"), -1);
                    // An entry with no url is skipped without marking the run incomplete.
                    if (url.Length == 0) continue;

                    switch (Fetch(dl, kv.Key, url, sha, size))
                    {
                        case Result.Changed: changed = true; break;
                        case Result.Failed: complete = false; break;
                    }
                }

                // Версия записывается и лишнее чистится, только когда скачано всё.
                if (complete)
                {
                    // This runs only when no entry failed. After a partial download, version.txt
                    // keeps the old version and the next start retries everything. Files whose
                    // names InCache rejected are not in keep, so they get deleted.
                    if (Prune(files)) changed = true;
                    if (version.Length > 0)
                    {
                        try { File.WriteAllText(vpath, version); }
                        catch { }
                    }
                }
                if (changed)
                {
                    // The local copy keeps an unsubscribe between the check and the call from
                    // causing a null call. Handlers run on the "skin" thread, not the UI thread.
                    var ev = Changed;
                    if (ev != null) ev();
                }
            }
            catch (Exception ex) { Log.Warn("обновление скина не удалось: " + ex.Message); }
        }

        /// <summary>
        /// Удаляет из кэша файлы, которых нет в списке (кроме version.txt).
        /// Возвращает, был ли удалён хоть один.
        /// </summary>
        static bool Prune(Dictionary<string, object> files)
        {
            bool changed = false;
            try
            {
                var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in files)
                {
                    string p = InCache(kv.Key);
                    if (p != null) keep.Add(p);
                }
                // version.txt is not in the list but must survive pruning. Leftover .part files
                // are not kept.
                keep.Add(Path.Combine(Dir, "version.txt"));

                foreach (string p in Directory.GetFiles(Dir, "*", SearchOption.AllDirectories))
                {
                    if (keep.Contains(p)) continue;
                    try { File.Delete(p); changed = true; Log.Info("скин: лишний файл удалён, " + Path.GetFileName(p)); }
                    catch (Exception ex) { Log.Warn("скин: не удалить " + p + ": " + ex.Message); }
                }
            }
            catch (Exception ex) { Log.Warn("скин: чистка кэша не удалась: " + ex.Message); }
            return changed;
        }

        /// <summary>Все ли из списка уже лежат на диске. Хэш не сравнивается — при смене
        /// сборки без смены номера перекачки не будет до следующей версии.</summary>
        static bool AllPresent(Dictionary<string, object> files)
        {
            foreach (var kv in files)
                if (Cached(kv.Key) == null) return false;
            return true;
        }

        enum Result { Same, Changed, Failed }

        static Result Fetch(Downloader dl, string name, string url, string sha, long bytes)
        {
            string path = InCache(name);
            if (path == null) { Log.Warn("skin.json: имя отброшено, " + name); return Result.Failed; }
            try
            {
                if (File.Exists(path))
                {
                    // Без хэша лежащий файл берётся какой есть.
                    if (string.IsNullOrEmpty(sha)) return Result.Same;
                    // An existing file whose hash matches is left alone, with no download.
                    string have = Hashing.FileSha256(path, default(CancellationToken), null);
                    if (Hashing.Same(have, sha)) return Result.Same;
                }
                byte[] data = dl.GetBytes(url);
                if (data == null || data.Length == 0)
                {
                    Log.Warn("скин не скачан: " + name);
                    return Result.Failed;
                }
                // A bytes value of -1 means no size was given, and then the length is not checked.
                if (bytes >= 0 && data.Length != bytes)
                {
                    Log.Warn("скин " + name + ": длина " + data.Length + " вместо " + bytes + ", отброшен");
                    return Result.Failed;
                }
                if (!string.IsNullOrEmpty(sha) && !Hashing.Same(Hashing.BytesSha256(data), sha))
                {
                    Log.Warn("скин " + name + ": хэш не сошёлся, файл отброшен");
                    return Result.Failed;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The data goes to a .part file first, so an interrupted write never leaves a
                // short file under the real name. Between the delete and the move, Cached()
                // returns null for it.
                string tmp = path + ".part";
                File.WriteAllBytes(tmp, data);
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                Log.Info("скин обновлён: " + name + " (" + data.Length + " B)");
                return Result.Changed;
            }
            catch (Exception ex) { Log.Warn("скин " + name + ": " + ex.Message); return Result.Failed; }
        }
    }
}
