/*
 * Reads JSON text into plain trees and writes them back: objects become Dictionary<string, object>,
 * arrays List<object>, whole numbers long (double when they carry a fraction or exponent or do not
 * fit), and true/false/null their C# values. Parse answers null for text that is not one JSON value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Fenverel.Domain;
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
            // Anything after the one value makes the whole text invalid.
            try { value = Plain(Fenverel.Domain.Json.Decode(text)); return true; }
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

        // The Domain reads the text; its ordered objects become the plain maps the app reads.
        static object Plain(object v) => v switch
        {
            JsonObject o => o.ToDictionary(p => p.Key, p => Plain(p.Value)),
            List<object> l => l.ConvertAll(Plain),
            _ => v,
        };
    }
}
