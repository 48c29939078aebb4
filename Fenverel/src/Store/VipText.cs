/*
 * Text helpers for the subscription screens. Plain removes Arabic vowel marks and the superscript
 * alef, T applies it to translated strings, and Riyal cleans a price and adds a period after a
 * trailing ر.س.
 */
using System;
using System.Text;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using UnityEngine.UIElements;

namespace Fenverel.Store
{
    /// <summary>
    /// Text helpers for the subscription screens: Arabic vowel marks are
    /// stripped before display, and prices ending in the Riyal abbreviation
    /// get a closing mark.
    /// </summary>
    public static class VipText
    {
        /// <summary>Strips the Arabic vowel marks (U+064B–U+0652) and the
        /// superscript alef (U+0670) from a text. The source keeps its marks;
        /// the screen does not print them.</summary>
        public static string Plain(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            StringBuilder sb = null;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                bool strip = (c >= 0x064B && c <= 0x0652) || c == 0x0670;
                // The builder is created only at the first mark, seeded with the text before it;
                // e.g. "a", mark, "b" seeds "a" and then appends "b". A text without marks is
                // returned as the same string.
                if (strip && sb == null) sb = new StringBuilder(text, 0, i, text.Length);
                if (!strip && sb != null) sb.Append(c);
            }
            return sb != null ? sb.ToString() : text;
        }

        /// <summary><see cref="Loc.Tr"/>, without vowel marks.</summary>
        public static string T(string key, params object[] args)
            => Plain(Loc.Tr(key, args));

        /// <summary>Cleans a price string; a price ending in ر.س gets a
        /// closing period. Every other price passes through untouched.</summary>
        public static string Riyal(string price)
        {
            if (string.IsNullOrEmpty(price)) return price;
            // Marks are stripped and trailing whitespace trimmed before the check, so every
            // non-empty price comes back trimmed, whatever its currency.
            string p = Plain(price).TrimEnd();
            if (!p.EndsWith("ر.س", StringComparison.Ordinal)) return p;
            return p + ".";
        }
    }
}
