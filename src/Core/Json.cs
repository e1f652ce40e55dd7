/*
 * Turns JSON text into plain .NET objects and back without outside libraries. Objects become
 * Dictionary<string, object> with ordinal keys, arrays become List<object>, every number becomes a
 * double, and the literals become bool or null. Parsing is recursive descent over one string with
 * a cursor passed by ref: ParseValue picks ParseObj, ParseArr, ParseStr, Expect or ParseNum by the
 * first non-space character, and each helper leaves the cursor just past what it consumed. Str,
 * Long, Bool, Obj, Arr and Field read values from that tree and fall back to defaults instead of
 * throwing. Write walks any object graph back into compact or indented text, and Escape gives the
 * same string escaping for hand-built JSON.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MuLauncher.Core
{
    /// <summary>
    /// Минимальный JSON-парсер и сериализатор (без внешних зависимостей).
    /// </summary>
    public static class Json
    {
        // ---------- парсинг ----------

        public static object Parse(string text)
        {
            // The cursor starts at the first character and is advanced by ref through every Parse*
            // helper, so after ParseValue it points just past the root value.
            int i = 0;
            object value = ParseValue(text, ref i);
            SkipWs(text, ref i);
            return value;
        }

        /// <summary>Парсит корневой объект; при ошибке бросает FormatException.</summary>
        public static Dictionary<string, object> ParseObject(string text)
        {
            // Parse errors still surface as exceptions. A root that parses but is not an object,
            // such as [1,2] or 42, yields an empty dictionary rather than null, so callers can
            // look keys up without a null check.
            return Parse(text) as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        /// <summary>Экранирует строку для вставки в JSON (для формирования отчётов).</summary>
        public static string Escape(string s)
        {
            // Null and empty both give "", so callers can append the result without a null check.
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }

            StringBuilder sb = new StringBuilder(s.Length + 8);
            foreach (char ch in s)
            {
                // Unlike WriteQuoted, no surrounding quotes are added and the caller writes them,
                // as ToSite does around hwid and launcher; for example, a"b becomes a\"b.
                switch (ch)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < 0x20)
                        {
                            sb.Append("\\u" + ((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            sb.Append(ch);
                        }
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Turns any parsed value into text: null gives def, and every other value, an empty string
        /// included, is converted.
        /// </summary>
        public static string Str(object o, string def = "")
        {
            if (o == null)
            {
                return def;
            }
            if (o is string)
            {
                return (string)o;
            }
            if (o is double)
            {
                // Invariant culture keeps the dot separator whatever the machine locale, so 1.5
                // stays "1.5" rather than "1,5" when Long and Bool parse it back.
                return ((double)o).ToString(CultureInfo.InvariantCulture);
            }
            if (o is bool)
            {
                // Lowercase to match the JSON literals; bool.ToString would give "True".
                return (bool)o ? "true" : "false";
            }
            // A parsed dictionary or list reaches this line and gives its type name.
            return o.ToString();
        }

        public static long Long(object o, long def = 0)
        {
            // Parsed numbers are always double, so this branch handles JSON numbers. The cast
            // truncates toward zero: 3.9 gives 3 and -3.9 gives -3. An integer above 2^53 was
            // already rounded when it was parsed.
            if (o is double)
            {
                return (long)(double)o;
            }
            long parsed;
            // Everything else goes through Str and an integer parse: "42" gives 42, while "4.2",
            // "true", the empty text from null, or a value outside the long range give def.
            return long.TryParse(Str(o), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : def;
        }

        public static bool Bool(object o, bool def = false)
        {
            if (o is bool)
            {
                return (bool)o;
            }
            // Non-bool values compare as lowercase text. "TRUE" and the number 1, which Str
            // renders as "1", give true; 0 and "False" give false; anything else, including null
            // and 2, gives def.
            string s = Str(o).ToLowerInvariant();
            if (s == "true" || s == "1")
            {
                return true;
            }
            if (s == "false" || s == "0")
            {
                return false;
            }
            return def;
        }

        public static Dictionary<string, object> Obj(object o)
        {
            // Returns null, not an empty dictionary, when o is not an object, so callers must
            // check the result; Field does the lookup without that check.
            return o as Dictionary<string, object>;
        }

        public static List<object> Arr(object o)
        {
            // Unlike Obj, a non-array gives a new empty list, so the result can be looped over
            // directly.
            return o as List<object> ?? new List<object>();
        }

        /// <summary>Значение по ключу из объекта; null если нет.</summary>
        public static object Field(object o, string name)
        {
            Dictionary<string, object> d = o as Dictionary<string, object>;
            object v;
            // A missing key, a non-object o and a key whose JSON value was null all give null and
            // cannot be told apart. For dictionaries built by ParseObj, keys match
            // case-sensitively through the ordinal comparer.
            return (d != null && d.TryGetValue(name, out v)) ? v : null;
        }

        private static void SkipWs(string s, ref int i)
        {
            // Only the four whitespace characters JSON defines are skipped; any other space
            // character reaches the value dispatch.
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n'))
            {
                i++;
            }
        }

        private static object ParseValue(string s, ref int i)
        {
            SkipWs(s, ref i);
            // Covers empty or all-whitespace input and values cut off after a colon, a comma or an
            // opening bracket.
            if (i >= s.Length)
            {
                throw new System.FormatException("JSON: неожиданный конец данных");
            }
            char c = s[i];
            // The first character alone decides the kind of value; literals are checked letter by
            // letter in Expect, so "tru" fails with an exception naming true.
            switch (c)
            {
                case '{': return ParseObj(s, ref i);
                case '[': return ParseArr(s, ref i);
                case '"': return ParseStr(s, ref i);
                case 't': Expect(s, ref i, "true"); return true;
                case 'f': Expect(s, ref i, "false"); return false;
                case 'n': Expect(s, ref i, "null"); return null;
                // Any other leading character is treated as the start of a number. If it is not
                // one, ParseNum takes an empty substring and double.Parse throws FormatException,
                // e.g. for a stray '}' or for the ']' after a trailing comma in an array.
                default: return ParseNum(s, ref i);
            }
        }

        private static void Expect(string s, ref int i, string word)
        {
            // The length check comes first, so a word cut off by the end of the text fails with
            // this exception instead of matching partly: "nul" at the end gives the null-expected
            // error.
            if (i + word.Length > s.Length || string.CompareOrdinal(s, i, word, 0, word.Length) != 0)
            {
                throw new System.FormatException("JSON: ожидалось " + word);
            }
            i += word.Length;
        }

        private static Dictionary<string, object> ParseObj(string s, ref int i)
        {
            // The ordinal comparer makes key lookups exact and independent of culture.
            Dictionary<string, object> d = new Dictionary<string, object>(System.StringComparer.Ordinal);
            i++;
            SkipWs(s, ref i);
            // An empty object is handled before the loop because the loop always expects a key
            // first.
            if (i < s.Length && s[i] == '}')
            {
                i++;
                return d;
            }
            while (true)
            {
                SkipWs(s, ref i);
                // Keys must be quoted strings. An unquoted key, or the '}' after a trailing comma
                // as in {"a":1,}, makes ParseStr throw.
                string key = ParseStr(s, ref i);
                SkipWs(s, ref i);
                if (i >= s.Length || s[i] != ':')
                {
                    throw new System.FormatException("JSON: ожидалось ':'");
                }
                i++;
                // The indexer overwrites, so with duplicate keys the last value wins:
                // {"a":1,"a":2} gives a = 2.
                d[key] = ParseValue(s, ref i);
                SkipWs(s, ref i);
                if (i < s.Length && s[i] == ',')
                {
                    i++;
                    continue;
                }
                break;
            }
            // Reached when no comma follows a value; anything but '}' here, end of text included,
            // is an error.
            if (i < s.Length && s[i] == '}')
            {
                i++;
                return d;
            }
            throw new System.FormatException("JSON: ожидалось ',' или '}'");
        }

        private static List<object> ParseArr(string s, ref int i)
        {
            List<object> l = new List<object>();
            i++;
            SkipWs(s, ref i);
            if (i < s.Length && s[i] == ']')
            {
                i++;
                return l;
            }
            while (true)
            {
                // Each element may be any value, so nested arrays and objects recurse through
                // ParseValue, and element order is kept.
                l.Add(ParseValue(s, ref i));
                SkipWs(s, ref i);
                if (i < s.Length && s[i] == ',')
                {
                    i++;
                    continue;
                }
                break;
            }
            // After the last element only ']' is accepted, the same closing rule as for objects.
            if (i < s.Length && s[i] == ']')
            {
                i++;
                return l;
            }
            throw new System.FormatException("JSON: ожидалось ',' или ']'");
        }

        private static string ParseStr(string s, ref int i)
        {
            // Callers position i on the opening quote; text that ends here is no string either.
            if (i >= s.Length || s[i] != '"')
            {
                throw new System.FormatException("JSON: ожидалась строка");
            }
            i++;
            StringBuilder sb = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"')
                {
                    return sb.ToString();
                }
                if (c == '\\')
                {
                    // A backslash as the last character breaks out of the loop to the
                    // unclosed-string exception below.
                    if (i >= s.Length)
                    {
                        break;
                    }
                    char esc = s[i++];
                    switch (esc)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            // Fewer than four digits left: the text ends inside the string.
                            if (i + 4 > s.Length) throw new System.FormatException("JSON: незакрытая строка");
                            sb.Append((char)System.UInt16.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                            i += 4;
                            break;
                        // An unknown escape keeps only the character after the backslash, so \q
                        // decodes to q.
                        default: sb.Append(esc); break;
                    }
                }
                else
                {
                    // Raw characters, control characters included, are copied as they are.
                    sb.Append(c);
                }
            }
            throw new System.FormatException("JSON: незакрытая строка");
        }

        private static object ParseNum(string s, ref int i)
        {
            int start = i;
            // The scan collects any run of sign, digit, dot and exponent characters without
            // checking their order, and double.Parse then accepts or rejects the whole run; for
            // example, -12.5e3 becomes -12500.
            while (i < s.Length && ("+-0123456789.eE".IndexOf(s[i]) >= 0))
            {
                i++;
            }
            // Every number, integral or not, comes back as a boxed double; callers use Long or Str
            // to convert it.
            return double.Parse(s.Substring(start, i - start), CultureInfo.InvariantCulture);
        }

        // ---------- сериализация ----------

        /// <summary>Сериализует значения: Dictionary/IDictionary, List/IEnumerable, string, числа, bool, null.</summary>
        public static string Write(object value, bool pretty = false)
        {
            StringBuilder sb = new StringBuilder();
            // The root is written at depth 0 and each nesting level adds one, which NewLine turns
            // into two spaces of indent per level.
            WriteValue(sb, value, pretty, 0);
            return sb.ToString();
        }

        private static void WriteValue(StringBuilder sb, object v, bool pretty, int depth)
        {
            if (v == null)
            {
                sb.Append("null");
                return;
            }
            // Strings are tested before the IEnumerable branch because string is itself enumerable
            // and would otherwise be written as an array of characters.
            string str = v as string;
            if (str != null)
            {
                WriteQuoted(sb, str);
                return;
            }
            if (v is bool)
            {
                sb.Append((bool)v ? "true" : "false");
                return;
            }
            if (v is double || v is float || v is decimal)
            {
                // Non-integral numbers go through double with the round-trip "R" format in
                // invariant culture, so 0.1 prints as 0.1. A float is widened first, so 0.1f
                // prints as 0.10000000149011612, and a decimal may lose digits in the conversion.
                sb.Append(System.Convert.ToDouble(v).ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            if (v is int || v is long || v is uint || v is ulong || v is short || v is byte)
            {
                // Listed integral types go through Int64 and print with no decimal point. Integral
                // types not listed, such as ushort or sbyte, fall through to the quoted ToString
                // at the end.
                sb.Append(System.Convert.ToInt64(v).ToString(CultureInfo.InvariantCulture));
                return;
            }
            // Dictionaries are matched before the general IEnumerable branch because they are
            // enumerable too. Keys are written as strings through Convert.ToString, so an int key
            // 5 becomes "5".
            System.Collections.IDictionary dict = v as System.Collections.IDictionary;
            if (dict != null)
            {
                sb.Append('{');
                bool first = true;
                foreach (System.Collections.DictionaryEntry e in dict)
                {
                    // The comma is written before the line break, giving pretty output such as {\n
                    // "a": 1,\n  "b": 2\n}.
                    if (!first)
                    {
                        sb.Append(',');
                    }
                    first = false;
                    NewLine(sb, pretty, depth + 1);
                    WriteQuoted(sb, System.Convert.ToString(e.Key));
                    sb.Append(':');
                    if (pretty)
                    {
                        sb.Append(' ');
                    }
                    WriteValue(sb, e.Value, pretty, depth + 1);
                }
                // An empty dictionary gets no inner line break, so it prints as {} even in pretty
                // mode.
                if (!first)
                {
                    NewLine(sb, pretty, depth);
                }
                sb.Append('}');
                return;
            }
            // Lists, arrays and any other enumerable become JSON arrays in enumeration order.
            System.Collections.IEnumerable en = v as System.Collections.IEnumerable;
            if (en != null)
            {
                sb.Append('[');
                bool first = true;
                foreach (object item in en)
                {
                    if (!first)
                    {
                        sb.Append(',');
                    }
                    first = false;
                    NewLine(sb, pretty, depth + 1);
                    WriteValue(sb, item, pretty, depth + 1);
                }
                // As with objects, an empty sequence prints as [] with no inner line break.
                if (!first)
                {
                    NewLine(sb, pretty, depth);
                }
                sb.Append(']');
                return;
            }
            // Anything still unmatched, such as an enum or a DateTime, is written as its ToString
            // text in quotes.
            WriteQuoted(sb, v.ToString());
        }

        private static void NewLine(StringBuilder sb, bool pretty, int depth)
        {
            if (!pretty)
            {
                return;
            }
            // AppendLine uses Environment.NewLine, so pretty output has \r\n line ends on Windows.
            sb.AppendLine();
            sb.Append(' ', depth * 2);
        }

        private static void WriteQuoted(StringBuilder sb, string s)
        {
            // Uses the same escape table as Escape, plus the surrounding quotes. A change to one
            // table belongs in the other too, so that hand-built JSON and Write output escape
            // alike.
            sb.Append('"');
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < 0x20)
                        {
                            sb.Append("\\u" + ((int)ch).ToString("x4"));
                        }
                        else
                        {
                            sb.Append(ch);
                        }
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
