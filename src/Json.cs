/*
 * Writes and reads a small subset of JSON, used for the progress log lines. Schreiben accepts
 * null, strings, bools, int and long, doubles, dictionaries with string keys and any other
 * enumerable; any other type fails the enumerable cast. Lesen returns Dictionary<string,object>,
 * List<object>, string, bool, null, long or double. The reader expects well-formed text and checks
 * no separators or bounds, so truncated input ends in an index exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

static class Json
{
    public static string Schreiben(object o)
    {
        if (o == null) return "null";
        if (o is string s) return Str(s);
        if (o is bool b) return b ? "true" : "false";
        if (o is int || o is long) return Convert.ToInt64(o).ToString(H.IC);
        // The round-trip format lets a double read back unchanged, but a whole value such as 3.0
        // is written as 3 and reads back as a long.
        if (o is double d) return d.ToString("R", H.IC);
        if (o is System.Collections.Generic.IDictionary<string, object> dict)
            return "{" + string.Join(",", dict.Select(kv => Str(kv.Key) + ":" + Schreiben(kv.Value))) + "}";
        var list = new System.Collections.Generic.List<string>();
        foreach (object x in (System.Collections.IEnumerable)o) list.Add(Schreiben(x));
        return "[" + string.Join(",", list) + "]";
    }
    static string Str(string s)
    {
        StringBuilder b = new StringBuilder("\"");
        foreach (char c in s)
            if (c == '"') b.Append("\\\"");
            else if (c == '\\') b.Append("\\\\");
            else if (c < 32 || c > 126) b.Append("\\u").Append(((int)c).ToString("x4"));
            else b.Append(c);
        return b.Append('"').ToString();
    }

    public static object Lesen(string s)
    {
        int i = 0;
        return Wert(s, ref i);
    }
    static void Ws(string s, ref int i)
    { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
    /// <summary>
    /// Recursive descent over one shared index; each call consumes one value and leaves i just past
    /// it.
    /// </summary>
    static object Wert(string s, ref int i)
    {
        Ws(s, ref i);
        char c = s[i];
        if (c == '{')
        {
            var o = new Dictionary<string, object>();
            i++; Ws(s, ref i);
            if (s[i] == '}') { i++; return o; }
            while (true)
            {
                Ws(s, ref i);
                string k = (string)Wert(s, ref i);
                // The character after the key is skipped without checking that it is a colon.
                Ws(s, ref i); i++;                      // :
                o[k] = Wert(s, ref i);
                Ws(s, ref i);
                if (s[i] == ',') { i++; continue; }
                // Any character other than a comma is taken as the closing brace; the same holds
                // for arrays below.
                i++; return o;
            }
        }
        if (c == '[')
        {
            var a = new List<object>();
            i++; Ws(s, ref i);
            if (s[i] == ']') { i++; return a; }
            while (true)
            {
                a.Add(Wert(s, ref i));
                Ws(s, ref i);
                if (s[i] == ',') { i++; continue; }
                i++; return a;
            }
        }
        if (c == '"')
        {
            StringBuilder b = new StringBuilder();
            i++;
            while (s[i] != '"')
            {
                if (s[i] == '\\')
                {
                    i++;
                    char e = s[i];
                    // After the four hex digits, i stands on the last one, and the shared
                    // increment below moves past it.
                    if (e == 'u') { b.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16)); i += 4; }
                    else if (e == 'n') b.Append('\n');
                    else if (e == 'r') b.Append('\r');
                    else if (e == 't') b.Append('\t');
                    else b.Append(e);
                    i++;
                }
                else b.Append(s[i++]);
            }
            i++;
            return b.ToString();
        }
        if (s.Substring(i).StartsWith("null")) { i += 4; return null; }
        if (s.Substring(i).StartsWith("true")) { i += 4; return true; }
        if (s.Substring(i).StartsWith("false")) { i += 5; return false; }
        int d = i;
        while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
        string t = s.Substring(d, i - d);
        long l;
        if (long.TryParse(t, System.Globalization.NumberStyles.Integer, H.IC, out l)) return l;
        return double.Parse(t, H.IC);
    }
}
