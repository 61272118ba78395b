/*
 * A small JSON reader and writer. Stringify walks a value recursively through Write and Quote.
 * Parse is a recursive-descent reader that moves one index through the text by ref, and it signals
 * bad input by throwing FormatException or IndexOutOfRangeException, which Parse turns into null.
 * The Get, Str, Long, Int and Bool helpers read typed values from a parsed object with a default.
 * They handle missing keys, a null object and wrong value types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace milaVik
{
    // 작은 JSON 읽기·쓰기. 객체는 Dictionary<string, object>, 배열은 List<object> 입니다.
    // 숫자는 long 으로, 소수점·지수가 있으면 double 로 읽습니다.
    internal static class Json
    {
        public static Dictionary<string, object> NewObj()
        {
            // The ordinal comparer makes keys case-sensitive and independent of culture, matching
            // JSON key equality.
            return new Dictionary<string, object>(StringComparer.Ordinal);
        }

        // ── 쓰기 ──────────────────────────────

        public static string Stringify(object v)
        {
            StringBuilder sb = new StringBuilder();
            Write(sb, v);
            return sb.ToString();
        }

        private static void Write(StringBuilder sb, object v)
        {
            if (v == null) { sb.Append("null"); return; }
            // The string check must come before the IEnumerable branch, because a string is also
            // enumerable as chars and would otherwise be written as an array.
            if (v is string) { Quote(sb, (string)v); return; }
            if (v is bool) { sb.Append((bool)v ? "true" : "false"); return; }
            if (v is double || v is float)
            {
                // The round-trip "R" format with the invariant culture keeps full precision and
                // always uses '.' as the decimal separator. For example, 0.1 is written as 0.1.
                sb.Append(Convert.ToDouble(v).ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            // Dictionaries are tested before IEnumerable because an IDictionary is enumerable too.
            if (v is IDictionary)
            {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry e in (IDictionary)v)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    // Non-string keys are turned into text with the invariant culture, because
                    // JSON object keys must be strings.
                    Quote(sb, Convert.ToString(e.Key, CultureInfo.InvariantCulture));
                    sb.Append(':');
                    Write(sb, e.Value);
                }
                sb.Append('}');
                return;
            }
            // Lists and arrays, such as List<object> or List<string>, are written as JSON arrays.
            if (v is IEnumerable)
            {
                sb.Append('[');
                bool first = true;
                foreach (object o in (IEnumerable)v)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Write(sb, o);
                }
                sb.Append(']');
                return;
            }
            // 나머지 정수형
            sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
        }

        private static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ── 읽기 ──────────────────────────────

        /// <summary>객체가 아니거나 깨진 글이면 null.</summary>
        public static Dictionary<string, object> ParseObject(string text)
        {
            // Valid JSON that is an array or a plain value also gives null here, through the as
            // cast.
            return Parse(text) as Dictionary<string, object>;
        }

        /// <summary>깨진 글이면 null.</summary>
        public static object Parse(string text)
        {
            if (text == null) return null;
            try
            {
                int i = 0;
                object v = Value(text, ref i);
                Space(text, ref i);
                // Only whitespace may follow the top value. For example, "{} x" stops with i short
                // of the length and gives null.
                return i == text.Length ? v : null;
            }
            catch (FormatException) { return null; }
            catch (IndexOutOfRangeException) { return null; }
        }

        private static void Space(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        private static object Value(string s, ref int i)
        {
            Space(s, ref i);
            // Empty or whitespace-only text throws here when s[i] runs off the end. Running past
            // the end anywhere else works the same way, so "{" becomes null in Parse.
            char c = s[i];
            if (c == '{')
            {
                Dictionary<string, object> d = NewObj();
                i++;
                Space(s, ref i);
                if (s[i] == '}') { i++; return d; }
                while (true)
                {
                    Space(s, ref i);
                    // Keys must be double-quoted strings. A bare key throws.
                    if (s[i] != '"') throw new FormatException();
                    string key = Str(s, ref i);
                    Space(s, ref i);
                    if (s[i++] != ':') throw new FormatException();
                    // If a key appears twice, the later value replaces the earlier one.
                    d[key] = Value(s, ref i);
                    Space(s, ref i);
                    // A trailing comma fails. After ',' the loop requires '"', so {"a":1,} throws
                    // at the '}'.
                    char n = s[i++];
                    if (n == '}') return d;
                    if (n != ',') throw new FormatException();
                }
            }
            if (c == '[')
            {
                List<object> list = new List<object>();
                i++;
                Space(s, ref i);
                if (s[i] == ']') { i++; return list; }
                while (true)
                {
                    // A trailing comma in an array also fails. For "[1,]" the next Value sees ']',
                    // falls through to Number, reads an empty run and throws.
                    list.Add(Value(s, ref i));
                    Space(s, ref i);
                    char n = s[i++];
                    if (n == ']') return list;
                    if (n != ',') throw new FormatException();
                }
            }
            if (c == '"') return Str(s, ref i);
            // Word matches only the literal's letters and does not check the character after it.
            // The caller's next separator check is what rejects input such as "truex" inside an
            // object.
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            return Number(s, ref i);
        }

        private static bool Word(string s, ref int i, string w)
        {
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }

        private static object Number(string s, ref int i)
        {
            int start = i;
            bool frac = false;
            // Takes the longest run of sign, digit, dot and exponent characters. For example, "12"
            // gives long 12, while "1.5" and "1e3" give doubles. Malformed runs such as "1-2" fail
            // in double.Parse.
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0)
            {
                if (s[i] == '.' || s[i] == 'e' || s[i] == 'E') frac = true;
                i++;
            }
            string t = s.Substring(start, i - start);
            if (t.Length == 0) throw new FormatException();
            long l;
            // An integer that does not fit in a long, such as 9223372036854775808, fails TryParse
            // and is read as a double instead.
            if (!frac && long.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return l;
            return double.Parse(t, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static string Str(string s, ref int i)
        {
            StringBuilder sb = new StringBuilder();
            i++; // 여는 따옴표
            while (true)
            {
                // Raw control characters inside a string are taken as they are.
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    // Handles \", \\ and \/, and also takes any other escaped character as itself.
                    default: sb.Append(e); break;
                }
            }
        }

        // ── 꺼내기 ────────────────────────────

        public static object Get(Dictionary<string, object> d, string key)
        {
            object v;
            // A null object, a null key and a missing key all give null, so every typed helper
            // falls back to its default.
            if (d == null || key == null || !d.TryGetValue(key, out v)) return null;
            return v;
        }

        public static string Str(Dictionary<string, object> d, string key, string def)
        {
            object v = Get(d, key);
            // Objects and arrays give the default. Numbers are turned into text with the invariant
            // culture, so long 5 gives "5".
            if (v == null || v is Dictionary<string, object> || v is List<object>) return def;
            if (v is string) return (string)v;
            if (v is bool) return (bool)v ? "true" : "false";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static long Long(Dictionary<string, object> d, string key, long def)
        {
            object v = Get(d, key);
            if (v is long) return (long)v;
            // A double is truncated toward zero. For example, 2.9 gives 2.
            if (v is double) return (long)(double)v;
            long l;
            // A numeric string such as "7" is also accepted.
            if (v is string && long.TryParse((string)v, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return l;
            return def;
        }

        public static int Int(Dictionary<string, object> d, string key, int def)
        {
            long l = Long(d, key, def);
            // Values outside the int range give the default instead of wrapping around. For
            // example, 3000000000 gives def.
            if (l > int.MaxValue || l < int.MinValue) return def;
            return (int)l;
        }

        public static bool Bool(Dictionary<string, object> d, string key, bool def)
        {
            object v = Get(d, key);
            // Only a real JSON true or false counts. The string "true" gives the default.
            if (v is bool) return (bool)v;
            return def;
        }
    }
}
