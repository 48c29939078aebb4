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

        public static string Write(object value) => Fenverel.Domain.Json.Encode(Tree(value));

        // The Domain writes the text; the app's wider values become the tree it takes.
        static object Tree(object v) => v switch
        {
            null or string or bool => v,
            char or Enum => v.ToString(),
            float f => double.Parse(f.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture),
            double or decimal or int or long or short or byte or sbyte or ushort or uint or ulong => v,
            DateTime t => t.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
            IDictionary map => map.Keys.Cast<object>()
                .Select(k => new KeyValuePair<string, object>(Convert.ToString(k, CultureInfo.InvariantCulture), Tree(map[k]))).ToList(),
            IEnumerable list => list.Cast<object>().Select(Tree).ToList(),
            _ => v.ToString(),
        };

        // The Domain reads the text; its ordered objects become the plain maps the app reads.
        static object Plain(object v) => v switch
        {
            JsonObject o => o.ToDictionary(p => p.Key, p => Plain(p.Value)),
            List<object> l => l.ConvertAll(Plain),
            _ => v,
        };
    }
}
