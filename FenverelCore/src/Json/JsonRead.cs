/*
 * Typed reads over the maps Json.Parse gives. Each reader answers its fallback when the map is
 * null, the key is absent or null, or the value has another JSON type; numbers convert between
 * long and double, and Str hands a number back as its invariant text (ids may arrive as numbers).
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Fenverel.Core.Json
{
    public static class JsonRead
    {
        static bool TryGet(Dictionary<string, object> m, string key, out object value)
        {
            value = null;
            return m != null && key != null && m.TryGetValue(key, out value) && value != null;
        }

        public static string Str(Dictionary<string, object> m, string key, string fallback = null)
        {
            if (!TryGet(m, key, out var v)) return fallback;
            switch (v)
            {
                case string s: return s;
                case long l: return l.ToString(CultureInfo.InvariantCulture);
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case int i: return i.ToString(CultureInfo.InvariantCulture);
                default: return fallback;
            }
        }

        public static long Long(Dictionary<string, object> m, string key, long fallback = 0)
        {
            if (!TryGet(m, key, out var v)) return fallback;
            switch (v)
            {
                case long l: return l;
                case int i: return i;
                // A fraction is cut toward zero; a value no long can hold gives the fallback.
                case double d when d >= long.MinValue && d <= long.MaxValue && !double.IsNaN(d): return (long)d;
                case float f when f >= long.MinValue && f <= long.MaxValue && !float.IsNaN(f): return (long)f;
                default: return fallback;
            }
        }

        public static int Int(Dictionary<string, object> m, string key, int fallback = 0)
        {
            if (!TryGet(m, key, out var v)) return fallback;
            var l = Long(m, key, long.MinValue);
            return l >= int.MinValue && l <= int.MaxValue ? (int)l : fallback;
        }

        public static double Num(Dictionary<string, object> m, string key, double fallback = 0)
        {
            if (!TryGet(m, key, out var v)) return fallback;
            switch (v)
            {
                case double d: return d;
                case long l: return l;
                case int i: return i;
                case float f: return f;
                default: return fallback;
            }
        }

        public static bool Bool(Dictionary<string, object> m, string key, bool fallback = false)
        {
            return TryGet(m, key, out var v) && v is bool b ? b : fallback;
        }

        /// <summary>The array under the key, or null.</summary>
        public static List<object> List(Dictionary<string, object> m, string key)
        {
            return TryGet(m, key, out var v) ? v as List<object> : null;
        }

        /// <summary>The object under the key, or null.</summary>
        public static Dictionary<string, object> Obj(Dictionary<string, object> m, string key)
        {
            return TryGet(m, key, out var v) ? v as Dictionary<string, object> : null;
        }

        /// <summary>The value itself when it is an object, else null.</summary>
        public static Dictionary<string, object> Obj(object value)
        {
            return value as Dictionary<string, object>;
        }
    }
}
