/*
 * Lists the background ids a room may use and maps a requested id to a texture name, sending null,
 * empty or unlisted values to the default.
 */
using System;

namespace Fenverel.Social
{
    /// <summary>
    /// The fixed set of room backgrounds an owner or moderator may
    /// choose. An UNKNOWN value is sanitised to the neutral default, never
    /// rendered raw — an unknown value can no longer draw a dark placeholder.
    /// </summary>
    public static class MajlisBackgrounds
    {
        public const string Default = "majlis";

        public static readonly string[] Ids =
        {
            "majlis", "diwaniya", "layali",
            "kashta", "modern_diwan", "red_sea_deck",
            "rabee",
        };

        /// <summary>The texture for a setting — unknown values fall back here.</summary>
        public static string Texture(string id)
        {
            // Example: layali returns layali, while an unknown name or null returns majlis.
            // Matching is exact and case-sensitive.
            if (string.IsNullOrEmpty(id) || Array.IndexOf(Ids, id) < 0) return Default;
            return id;
        }
    }
}
