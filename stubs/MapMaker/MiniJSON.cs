// Stand-in for the map loader's MiniJSON: objects become Dictionary<string, object>, arrays
// List<object>, whole numbers long, other numbers double, then string, bool and null.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MiniJSON
{
    public static class Json
    {
        public static object Deserialize(string json)
        {
            if (json == null) return null;
            int at = 0;
            object value = Read(json, ref at);
            Skip(json, ref at);
            // A value followed by anything other than whitespace gives null in this stub, while
            // the widely used MiniJSON returns the first value and does not look at trailing text.
            return at == json.Length ? value : null;
        }

        private static void Skip(string s, ref int at) { while (at < s.Length && char.IsWhiteSpace(s[at])) at++; }

        private static object Read(string s, ref int at)
        {
            Skip(s, ref at);
            // Input that ends early or breaks the grammar throws FormatException in this stub,
            // while the widely used MiniJSON does not throw here and yields null for the malformed
            // value.
            if (at >= s.Length) throw new FormatException("JSON ended early");
            char c = s[at];
            if (c == '{')
            {
                var table = new Dictionary<string, object>(); at++;
                Skip(s, ref at);
                if (s[at] == '}') { at++; return table; }
                while (true)
                {
                    Skip(s, ref at);
                    string key = String(s, ref at);
                    Skip(s, ref at);
                    Expect(s, ref at, ':');
                    table[key] = Read(s, ref at);
                    Skip(s, ref at);
                    if (s[at] == ',') { at++; continue; }
                    Expect(s, ref at, '}');
                    return table;
                }
            }
            if (c == '[')
            {
                var list = new List<object>(); at++;
                Skip(s, ref at);
                if (s[at] == ']') { at++; return list; }
                while (true)
                {
                    list.Add(Read(s, ref at));
                    Skip(s, ref at);
                    if (s[at] == ',') { at++; continue; }
                    Expect(s, ref at, ']');
                    return list;
                }
            }
            if (c == '"') return String(s, ref at);
            if (Word(s, ref at, "true")) return true;
            if (Word(s, ref at, "false")) return false;
            if (Word(s, ref at, "null")) return null;
            int start = at;
            while (at < s.Length && "+-0123456789.eE".IndexOf(s[at]) >= 0) at++;
            string number = s.Substring(start, at - start);
            // A number with an exponent but no decimal point becomes a double here, while the
            // widely used MiniJSON picks long or double by the decimal point alone.
            if (number.IndexOfAny(new[] { '.', 'e', 'E' }) < 0 && long.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out long whole)) return whole;
            return double.Parse(number, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static bool Word(string s, ref int at, string word)
        {
            if (string.CompareOrdinal(s, at, word, 0, word.Length) != 0) return false;
            at += word.Length; return true;
        }

        private static void Expect(string s, ref int at, char c)
        {
            if (at >= s.Length || s[at] != c) throw new FormatException("JSON: expected '" + c + "' at " + at);
            at++;
        }

        private static string String(string s, ref int at)
        {
            Expect(s, ref at, '"');
            var text = new StringBuilder();
            while (s[at] != '"')
            {
                char c = s[at++];
                if (c != '\\') { text.Append(c); continue; }
                char e = s[at++];
                switch (e)
                {
                    case 'n': text.Append('\n'); break;
                    case 't': text.Append('\t'); break;
                    case 'r': text.Append('\r'); break;
                    case 'b': text.Append('\b'); break;
                    case 'f': text.Append('\f'); break;
                    case 'u': text.Append((char)Convert.ToInt32(s.Substring(at, 4), 16)); at += 4; break;
                    default: text.Append(e); break;
                }
            }
            at++;
            return text.ToString();
        }
    }
}
