/*
 * Trims a display name, collapses runs of whitespace to one space and checks its length.
 */
using System;

namespace Fenverel.Shell.Data
{
    /// <summary>
    /// Display-name rules for the profile editor: whitespace collapsed, 3 to 16 characters.
    /// </summary>
    public static class NameRules
    {
        public static string Normalize(string raw)
        {
            if (raw == null) return string.Empty;
            // An empty separator array splits on any whitespace.
            var parts = raw.Trim().Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", parts);
        }

        public static bool IsValid(string raw)
        {
            var n = Normalize(raw);
            int chars = 0;
            for (int i = 0; i < n.Length; i++)
                if (!char.IsLowSurrogate(n[i])) chars++;
            return chars >= 3 && chars <= 16;
        }
    }
}
