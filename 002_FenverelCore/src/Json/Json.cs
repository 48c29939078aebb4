/*
 * Reads JSON text into plain trees and writes them back: objects become Dictionary<string, object>,
 * arrays List<object>, whole numbers long (double when they carry a fraction or exponent or do not
 * fit), and true/false/null their C# values. Parse answers null for text that is not one JSON value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Fenverel.Core.Json
{
    public static class Json
    {
        /// <summary>The value the text holds, or null when it is empty or not valid JSON.</summary>
        public static object Parse(string text)
        {
            return TryParse(text, out var value) ? value : null;
        }

        public static bool TryParse(string text, out object value)
        {
            value = null;
            if (string.IsNullOrEmpty(text)) return false;
            var reader = new Reader(text);
            try
            {
                reader.Space();
                var v = reader.Value();
                reader.Space();
                // Anything after the one value makes the whole text invalid.
                if (!reader.AtEnd) return false;
                value = v;
                return true;
            }
            catch (FormatException) { return false; }
        }

        public static string Write(object value)
        {
            var sb = new StringBuilder();
            WriteValue(sb, value);
            return sb.ToString();
        }

        static void WriteValue(StringBuilder sb, object value)
        {
            switch (value)
            {
                case null: sb.Append("null"); return;
                case string s: WriteString(sb, s); return;
                case bool b: sb.Append(b ? "true" : "false"); return;
                case char c: WriteString(sb, c.ToString()); return;
                case Enum e: WriteString(sb, e.ToString()); return;
                case float f: if (float.IsNaN(f) || float.IsInfinity(f)) sb.Append("null"); else sb.Append(f.ToString("R", CultureInfo.InvariantCulture)); return;
                case double d: WriteNumber(sb, d); return;
                case decimal m: sb.Append(m.ToString(CultureInfo.InvariantCulture)); return;
                case IConvertible n when IsInteger(n): sb.Append(Convert.ToString(n, CultureInfo.InvariantCulture)); return;
                case DateTime t: WriteString(sb, t.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)); return;
                case IDictionary map:
                    {
                        sb.Append('{');
                        var first = true;
                        foreach (DictionaryEntry pair in map)
                        {
                            if (!first) sb.Append(',');
                            first = false;
                            WriteString(sb, Convert.ToString(pair.Key, CultureInfo.InvariantCulture));
                            sb.Append(':');
                            WriteValue(sb, pair.Value);
                        }
                        sb.Append('}');
                        return;
                    }
                case IEnumerable list:
                    {
                        sb.Append('[');
                        var first = true;
                        foreach (var item in list)
                        {
                            if (!first) sb.Append(',');
                            first = false;
                            WriteValue(sb, item);
                        }
                        sb.Append(']');
                        return;
                    }
                default: WriteString(sb, value.ToString()); return;
            }
        }

        static bool IsInteger(IConvertible n)
        {
            switch (n.GetTypeCode())
            {
                case TypeCode.SByte: case TypeCode.Byte: case TypeCode.Int16: case TypeCode.UInt16:
                case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64:
                    return true;
                default: return false;
            }
        }

        static void WriteNumber(StringBuilder sb, double d)
        {
            // JSON has no NaN or infinity; they are written as null.
            if (double.IsNaN(d) || double.IsInfinity(d)) { sb.Append("null"); return; }
            sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        sealed class Reader
        {
            readonly string _s;
            int _i;

            public Reader(string s) { _s = s; }

            public bool AtEnd => _i >= _s.Length;

            public void Space()
            {
                while (_i < _s.Length && (_s[_i] == ' ' || _s[_i] == '\t' || _s[_i] == '\n' || _s[_i] == '\r')) _i++;
            }

            char Next()
            {
                if (_i >= _s.Length) throw new FormatException("unexpected end");
                return _s[_i++];
            }

            void Expect(string word)
            {
                if (string.CompareOrdinal(_s, _i, word, 0, word.Length) != 0) throw new FormatException("bad literal");
                _i += word.Length;
            }

            public object Value()
            {
                if (_i >= _s.Length) throw new FormatException("unexpected end");
                switch (_s[_i])
                {
                    case '{': return Object();
                    case '[': return Array();
                    case '"': return String();
                    case 't': Expect("true"); return true;
                    case 'f': Expect("false"); return false;
                    case 'n': Expect("null"); return null;
                    default: return Number();
                }
            }

            Dictionary<string, object> Object()
            {
                var map = new Dictionary<string, object>();
                _i++;
                Space();
                if (_i < _s.Length && _s[_i] == '}') { _i++; return map; }
                while (true)
                {
                    Space();
                    if (_i >= _s.Length || _s[_i] != '"') throw new FormatException("expected a key");
                    var key = String();
                    Space();
                    if (Next() != ':') throw new FormatException("expected ':'");
                    Space();
                    // A repeated key keeps its last value.
                    map[key] = Value();
                    Space();
                    var c = Next();
                    if (c == '}') return map;
                    if (c != ',') throw new FormatException("expected ',' or '}'");
                }
            }

            List<object> Array()
            {
                var list = new List<object>();
                _i++;
                Space();
                if (_i < _s.Length && _s[_i] == ']') { _i++; return list; }
                while (true)
                {
                    Space();
                    list.Add(Value());
                    Space();
                    var c = Next();
                    if (c == ']') return list;
                    if (c != ',') throw new FormatException("expected ',' or ']'");
                }
            }

            string String()
            {
                _i++;
                var sb = new StringBuilder();
                while (true)
                {
                    var c = Next();
                    if (c == '"') return sb.ToString();
                    if (c < 0x20) throw new FormatException("control character in string");
                    if (c != '\\') { sb.Append(c); continue; }
                    var e = Next();
                    switch (e)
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
                            if (_i + 4 > _s.Length || !int.TryParse(_s.Substring(_i, 4), NumberStyles.HexNumber,
                                    CultureInfo.InvariantCulture, out var code))
                                throw new FormatException("bad \\u escape");
                            sb.Append((char)code);
                            _i += 4;
                            break;
                        default: throw new FormatException("bad escape");
                    }
                }
            }

            object Number()
            {
                var start = _i;
                var whole = true;
                if (_i < _s.Length && _s[_i] == '-') _i++;
                var digits = _i;
                while (_i < _s.Length)
                {
                    var c = _s[_i];
                    if (c >= '0' && c <= '9') { _i++; continue; }
                    if (c == '.' || c == 'e' || c == 'E' || ((c == '+' || c == '-') && whole == false)) { whole = false; _i++; continue; }
                    break;
                }
                if (_i == digits) throw new FormatException("bad value");
                var text = _s.Substring(start, _i - start);
                if (whole && long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var l))
                    return l;
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
                throw new FormatException("bad number");
            }
        }
    }
}
