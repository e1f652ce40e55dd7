using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MuLauncher.Core
{
    /// <summary>
    /// state.json: кэш хэшей файлов клиента по пути, размеру и времени записи, чтобы не
    /// хэшировать неизменённый файл при каждом запуске. Put зовут потоки загрузки — под lock.
    /// </summary>
    public class LocalState
    {
        private readonly string _path;
        private readonly Dictionary<string, Entry> _files = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        private struct Entry { public long Size, Ticks; public string Sha256; }

        private LocalState(string path) { _path = path; }

        /// <summary>Нет файла или он испорчен — пустое состояние.</summary>
        public static LocalState Load(string path)
        {
            var st = new LocalState(path);
            try
            {
                if (!File.Exists(path)) return st;
                foreach (var kv in Json.ParseObject(File.ReadAllText(path, Encoding.UTF8)))
                    st._files[kv.Key] = new Entry
                    {
                        Size = Json.Long(Json.Field(kv.Value, "size")),
                        Ticks = Json.Long(Json.Str(Json.Field(kv.Value, "ticks"))),
                        Sha256 = Json.Str(Json.Field(kv.Value, "sha256"))
                    };
            }
            catch (Exception e) { Log.Warn("state.json не прочитан, начинаем с пустого: " + e.Message); st._files.Clear(); }
            return st;
        }

        /// <summary>Хэш из кэша, если размер и время записи те же; иначе null.</summary>
        public string Get(string path, long size, long ticks)
        {
            lock (_files)
            {
                Entry e;
                return _files.TryGetValue(path, out e) && e.Size == size && e.Ticks == ticks && e.Sha256.Length > 0 ? e.Sha256 : null;
            }
        }

        public void Put(string path, long size, long ticks, string sha256)
        {
            lock (_files) _files[path] = new Entry { Size = size, Ticks = ticks, Sha256 = sha256 ?? "" };
        }

        public void Remove(string path)
        {
            lock (_files) _files.Remove(path);
        }

        public void Save()
        {
            try
            {
                var o = new Dictionary<string, object>();
                lock (_files)
                    foreach (var kv in _files)
                        // ticks строкой: числа JSON читаются как double и теряют точность
                        o[kv.Key] = new Dictionary<string, object> { { "size", kv.Value.Size }, { "ticks", kv.Value.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture) }, { "sha256", kv.Value.Sha256 } };
                File.WriteAllText(_path, Json.Write(o), new UTF8Encoding(false));
            }
            catch (Exception e) { Log.Warn("state.json не сохранён: " + e.Message); }
        }
    }
}
