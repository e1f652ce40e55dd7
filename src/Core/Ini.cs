/*
 * Reads, edits and writes INI text while keeping sections and keys in file order. Parse feeds
 * every key line through Set, so loading and editing share one lookup path. Section finds or
 * creates a section by case-insensitive name, and Set replaces or appends a key inside it. Save
 * writes the whole document back through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MuLauncher.Core
{
    /// <summary>
    /// INI-документ: [секции] с парами key=value в порядке файла. Секции и ключи без учёта
    /// регистра; значения хранятся как написаны (без пробелов по краям). ; и # — комментарии.
    /// </summary>
    public class Ini
    {
        /// <summary>
        /// A list of pairs rather than a dictionary keeps insertion order. Names stay unique
        /// because every addition goes through Section, which returns an existing match first.
        /// </summary>
        private readonly List<KeyValuePair<string, List<KeyValuePair<string, string>>>> _sections =
            new List<KeyValuePair<string, List<KeyValuePair<string, string>>>>();

        public static Ini Parse(string text)
        {
            var ini = new Ini();
            string sec = "";
            foreach (string raw in (text ?? "").Split('\n'))
            {
                // Splitting on \n and trimming also strips the \r of CRLF files; the BOM is
                // removed so the first line of a UTF-8 file with a signature still parses.
                string l = raw.Trim().TrimStart('\uFEFF');
                if (l.Length == 0 || l[0] == ';' || l[0] == '#') continue;
                // A header line switches the current section and creates it even if it stays
                // empty; a repeated header merges into the earlier section.
                if (l[0] == '[' && l.EndsWith("]")) { sec = l.Substring(1, l.Length - 2).Trim(); ini.Section(sec, true); continue; }
                int eq = l.IndexOf('=');
                // Lines without = or starting with = are ignored. Only the first = splits, so
                // a=b=c gives key a and value b=c.
                if (eq <= 0) continue;
                ini.Set(sec, l.Substring(0, eq).Trim(), l.Substring(eq + 1).Trim());
            }
            return ini;
        }

        /// <summary>Нет файла — пустой документ (первый запуск без user.ini).</summary>
        public static Ini Load(string path)
        {
            return File.Exists(path) ? Parse(File.ReadAllText(path, Encoding.UTF8)) : new Ini();
        }

        public void Save(string path)
        {
            var sb = new StringBuilder();
            // безымянная секция (ключи до первого заголовка) — первой и без строки []
            foreach (var s in _sections.OrderBy(x => x.Key.Length == 0 ? 0 : 1))
            {
                if (s.Key.Length > 0) sb.Append('[').Append(s.Key).Append("]\r\n");
                foreach (var kv in s.Value) sb.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
                sb.Append("\r\n");
            }
            // Writing to a .tmp file first leaves the existing file untouched if the write fails.
            // The file is written as UTF-8 without BOM and with CRLF line ends.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        public IEnumerable<string> Sections { get { return _sections.Select(s => s.Key); } }

        public IEnumerable<KeyValuePair<string, string>> Items(string section)
        {
            var s = Section(section, false);
            // The copy lets callers such as MergeSections enumerate it while the document changes.
            return s == null ? Enumerable.Empty<KeyValuePair<string, string>>() : s.ToList();
        }

        public string Get(string section, string key, string def)
        {
            var s = Section(section, false);
            if (s == null) return def;
            int i = s.FindIndex(kv => Same(kv.Key, key));
            return i < 0 ? def : s[i].Value;
        }

        public int GetInt(string section, string key, int def)
        {
            int v;
            // A missing key reads as an empty string, which fails to parse and yields def.
            return int.TryParse(Get(section, key, "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : def;
        }

        public bool GetBool(string section, string key, bool def)
        {
            switch (Get(section, key, "").Trim().ToLowerInvariant())
            {
                case "1": case "true": case "yes": case "on": return true;
                case "0": case "false": case "no": case "off": return false;
                default: return def;
            }
        }

        public void Set(string section, string key, string value)
        {
            var s = Section(section, true);
            int i = s.FindIndex(kv => Same(kv.Key, key));
            // An existing key keeps its original spelling and position and only its value changes.
            // A new key is appended, and a null value is stored as empty.
            var item = new KeyValuePair<string, string>(i < 0 ? key : s[i].Key, value ?? "");
            if (i < 0) s.Add(item); else s[i] = item;
        }
        public void Set(string section, string key, int value) { Set(section, key, value.ToString(CultureInfo.InvariantCulture)); }
        public void Set(string section, string key, bool value) { Set(section, key, value ? "1" : "0"); }

        public void RemoveSection(string section)
        {
            _sections.RemoveAll(s => Same(s.Key, section));
        }

        /// <summary>Переносит поверх только названные секции другого документа, ключ за ключом.</summary>
        public void MergeSections(Ini other, string[] sections)
        {
            foreach (string sec in other.Sections.ToList())
            {
                if (!sections.Any(x => Same(x, sec))) continue;
                // Only keys present in the other document are set; keys that exist only here stay
                // as they are.
                foreach (var kv in other.Items(sec)) Set(sec, kv.Key, kv.Value);
            }
        }

        private List<KeyValuePair<string, string>> Section(string name, bool create)
        {
            foreach (var s in _sections) if (Same(s.Key, name)) return s.Value;
            if (!create) return null;
            var list = new List<KeyValuePair<string, string>>();
            _sections.Add(new KeyValuePair<string, List<KeyValuePair<string, string>>>(name, list));
            return list;
        }

        private static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    }
}
