/*
 * Holds the fixed list of reaction ids. Known tests whether an id is in the list, and Art builds
 * the atlas name for an icon.
 */
using System;

namespace Fenverel.Social
{
    /// <summary>MAJLIS2 — the fixed reaction set. The server's allowlist; a label
    /// is front-end only and a name outside this set is refused (INV 2).</summary>
    public static class MajlisReactions
    {
        public static readonly string[] Ids =
        {
            "heart", "laugh", "clap", "fire", "wow", "rose", "coffee", "crown",
        };

        public static bool Known(string id)
        {
            // A null id is searched as an empty string, which is never in the list, so it counts
            // as unknown.
            return Array.IndexOf(Ids, id ?? string.Empty) >= 0;
        }

        /// <summary>The external atlas name for an icon (MajlisHallArt).</summary>
        public static string Art(string id)
        {
            // No membership check: any id gets the prefix, known or not. For example, heart gives
            // react_heart.
            return "react_" + id;
        }
    }
}
