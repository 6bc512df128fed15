/*
 * Reads and writes the small JSON subset the protocol uses, with a hand-written recursive descent
 * over one shared string index. Parse calls Value, which looks at the first character and branches
 * to object, list, string, literal or number, moving the ref index forward; Skip and Next handle
 * whitespace and separators. Stringify goes the other way through Write, which recurses into
 * dictionaries and enumerables. The typed readers at the end pull fields from a parsed object with
 * defaults and clamping, so request parameters can go straight into them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TalteTor
{
    /// <summary>
    /// JSON minimo del protocolo: objeto = Dictionary, lista = List, texto, numero (double), bool y null.
    /// Los lectores (Int, Float, Bool, Str) nunca fallan: con la clave ausente o de otro tipo dan el valor por defecto.
    /// </summary>
    public static class FoxyJson
    {
        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator whatever the machine's locale, both
        /// when parsing numbers and when writing them.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Lanza FormatException si el texto no es un JSON completo.</summary>
        public static object Parse(string s)
        {
            int i = 0;
            // Whitespace after the top-level value is allowed; anything else left over throws. For
            // "{} x", Value stops at index 2, Skip moves to 3, and 3 is not the length 4.
            object v = Value(s, ref i);
            Skip(s, ref i);
            if (i != s.Length) throw new FormatException("Sobra texto en " + i);
            return v;
        }

        static void Skip(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        /// <summary>Tras un valor: ',' sigue (false) y el cierre termina (true).</summary>
        static bool Next(string s, ref int i, char close)
        {
            Skip(s, ref i);
            if (i < s.Length && s[i] == ',') { i++; return false; }
            if (i < s.Length && s[i] == close) { i++; return true; }
            throw new FormatException("Se esperaba ',' o '" + close + "' en " + i);
        }

        static object Value(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length) throw new FormatException("Falta un valor");
            char c = s[i];
            if (c == '{')
            {
                Dictionary<string, object> d = new Dictionary<string, object>();
                i++; Skip(s, ref i);
                // An empty object is handled before the loop, because the loop insists on a quoted
                // key first.
                if (i < s.Length && s[i] == '}') { i++; return d; }
                do
                {
                    Skip(s, ref i);
                    if (i >= s.Length || s[i] != '"') throw new FormatException("Se esperaba una clave en " + i);
                    string key = Text(s, ref i);
                    Skip(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw new FormatException("Se esperaba ':' en " + i);
                    i++;
                    // A repeated key overwrites the earlier value, so the last occurrence wins.
                    d[key] = Value(s, ref i);
                } while (!Next(s, ref i, '}'));
                return d;
            }
            if (c == '[')
            {
                List<object> l = new List<object>();
                i++; Skip(s, ref i);
                // An empty list is caught before the loop for the same reason as "{}", since the
                // loop always reads a value first.
                if (i < s.Length && s[i] == ']') { i++; return l; }
                do l.Add(Value(s, ref i)); while (!Next(s, ref i, ']'));
                return l;
            }
            if (c == '"') return Text(s, ref i);
            // Literals match as a prefix, so "trueX" returns true here and then fails in Next or
            // in Parse's end check.
            foreach (string w in new[] { "true", "false", "null" })
                if (string.CompareOrdinal(s, i, w, 0, w.Length) == 0) { i += w.Length; return w == "null" ? null : (object)(w == "true"); }
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (i == start) throw new FormatException("Valor no valido en " + i);
            return double.Parse(s.Substring(start, i - start), NumberStyles.Float, Inv);
        }

        static string Text(string s, ref int i)
        {
            StringBuilder sb = new StringBuilder();
            for (i++; i < s.Length; i++)
            {
                char c = s[i];
                // The index moves past the closing quote, so the caller resumes right after the
                // string.
                if (c == '"') { i++; return sb.ToString(); }
                if (c != '\\') { sb.Append(c); continue; }
                // A backslash as the last character breaks out of the loop to the unclosed-text
                // error.
                if (++i >= s.Length) break;
                switch (s[i])
                {
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        // The four hex digits sit at i+1..i+4. After i += 4 the index rests on the
                        // last digit, and the loop's i++ moves past it. Non-hex digits make
                        // int.Parse throw FormatException.
                        if (i + 4 >= s.Length) throw new FormatException("Escape \\u incompleto");
                        sb.Append((char)int.Parse(s.Substring(i + 1, 4), NumberStyles.HexNumber, Inv));
                        i += 4;
                        break;
                    // Any other escaped character, such as a quote, a backslash or '/', is
                    // appended as itself.
                    default: sb.Append(s[i]); break;
                }
            }
            throw new FormatException("Texto sin cerrar");
        }

        /// <summary>Una sola linea: los saltos y demas controles van escapados.</summary>
        public static string Stringify(object v)
        {
            StringBuilder sb = new StringBuilder();
            Write(sb, v);
            return sb.ToString();
        }

        static void Write(StringBuilder sb, object v)
        {
            if (v == null) { sb.Append("null"); return; }
            string str = v as string;
            if (str != null)
            {
                sb.Append('"');
                foreach (char c in str)
                {
                    if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                    else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                }
                sb.Append('"');
                return;
            }
            if (v is bool) { sb.Append((bool)v ? "true" : "false"); return; }
            // Dictionaries are tested before the general IEnumerable branch, since they are
            // enumerable too.
            IDictionary<string, object> d = v as IDictionary<string, object>;
            if (d != null)
            {
                sb.Append('{');
                bool first = true;
                foreach (KeyValuePair<string, object> kv in d)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Write(sb, kv.Key);
                    sb.Append(':');
                    Write(sb, kv.Value);
                }
                sb.Append('}');
                return;
            }
            // Strings were handled earlier; otherwise a string, being IEnumerable, would be
            // written as a list of characters.
            IEnumerable list = v as IEnumerable;
            if (list != null)
            {
                sb.Append('[');
                bool first = true;
                foreach (object o in list)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Write(sb, o);
                }
                sb.Append(']');
                return;
            }
            // double y float con "R" para no perder cifras; NaN e infinito no existen en JSON.
            if (v is double || v is float)
            {
                double x = Convert.ToDouble(v, Inv);
                sb.Append(double.IsNaN(x) || double.IsInfinity(x) ? "null" : ((IFormattable)v).ToString("R", Inv));
                return;
            }
            // Anything left, such as an int, is written through its invariant text, so 42 becomes
            // 42.
            sb.Append(Convert.ToString(v, Inv));
        }

        /// <summary>El objeto tal cual, o uno vacio si no es un objeto.</summary>
        public static Dictionary<string, object> Obj(object v)
        {
            return v as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        static double Number(Dictionary<string, object> d, string key, double def)
        {
            object o;
            // A bool is not accepted as a number here, and neither is null or a missing key.
            if (d == null || !d.TryGetValue(key, out o) || o == null || o is bool) return def;
            double v;
            // Numeric strings such as "5" convert; non-numeric ones make Convert throw and fall
            // back to def.
            try { v = Convert.ToDouble(o, Inv); } catch { return def; }
            return double.IsNaN(v) ? def : v;
        }

        /// <summary>El numero redondeado (o def) y luego limitado a min..max.</summary>
        public static int Int(Dictionary<string, object> d, string key, int def, int min, int max)
        {
            // Example: 12.6 with def 3, min 1 and max 10 rounds to 13 and is clamped to 10.
            // Math.Round rounds halves to even, so 2.5 becomes 2.
            return (int)Math.Max(min, Math.Min(max, Math.Round(Number(d, key, def))));
        }

        public static float Float(Dictionary<string, object> d, string key, float def, float min, float max)
        {
            // Unlike Int, no rounding is done; the value is only clamped.
            return (float)Math.Max(min, Math.Min(max, Number(d, key, def)));
        }

        public static bool Bool(Dictionary<string, object> d, string key, bool def)
        {
            object o;
            // Only a real JSON bool counts; the string "true" or the number 1 gives def.
            return d != null && d.TryGetValue(key, out o) && o is bool ? (bool)o : def;
        }

        /// <summary>Un numero o un bool se da como texto; un objeto o una lista, como ausente.</summary>
        public static string Str(Dictionary<string, object> d, string key, string def)
        {
            object o;
            // Null, lists and objects count as absent; strings are IEnumerable but are let through
            // explicitly.
            if (d == null || !d.TryGetValue(key, out o) || o == null || o is IEnumerable && !(o is string)) return def;
            // Numbers use invariant text, so a parsed 3.0 comes back as "3".
            return o is bool ? ((bool)o ? "true" : "false") : Convert.ToString(o, Inv);
        }
    }
}
