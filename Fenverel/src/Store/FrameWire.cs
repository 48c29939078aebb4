/*
 * Converts frame purchase terms, rarities and categories between their enum values and the strings
 * used on the wire. It also swaps the one frame id whose local and server spellings differ. The
 * parse methods return null for any string they don't recognise, and matching is exact and
 * case-sensitive.
 */

namespace Fenverel.Store
{
    /// <summary>The wire spellings of frame purchase terms, rarities and categories, plus the
    /// one id the server spells differently: the local "sadu" frame is
    /// <see cref="ServerSaduFrameId"/> on the wire.</summary>
    public static class FrameWire
    {
        public const string ServerSaduFrameId = "frame_sadu";

        /// <summary>
        /// Any term other than ThirtyDays or SevenDays, Permanent included, is sent as permanent.
        /// </summary>
        public static string Name(FrameTerm t) => t switch
        {
            FrameTerm.ThirtyDays => "thirtyDays",
            FrameTerm.SevenDays => "sevenDays",
            _ => "permanent",
        };

        /// <summary>
        /// Unknown or null strings give null rather than a default term.
        /// </summary>
        public static FrameTerm? Term(string raw) => raw switch
        {
            "sevenDays" => FrameTerm.SevenDays,
            "thirtyDays" => FrameTerm.ThirtyDays,
            "permanent" => FrameTerm.Permanent,
            _ => null,
        };

        /// <summary>Each spelling is the member's name with its first letter lower-cased.</summary>
        public static string Name(FrameRarity r)
        {
            // For example, Common becomes common. Only the first letter changes, so every later
            // capital stays as it is.
            var s = r.ToString();
            return char.ToLowerInvariant(s[0]) + s.Substring(1);
        }

        public static FrameRarity? Rarity(string raw)
        {
            // The lookup scans every rarity and compares it with the name Name produces, so the
            // two always agree. A null or unmatched string gives null.
            foreach (FrameRarity r in System.Enum.GetValues(typeof(FrameRarity)))
                if (Name(r) == raw) return r;
            return null;
        }

        public static FrameCategory? Category(string raw) => raw switch
        {
            "store" => FrameCategory.Store,
            "generosity" => FrameCategory.Generosity,
            "season" => FrameCategory.Season,
            "rank" => FrameCategory.Rank,
            "duo" => FrameCategory.Duo,
            _ => null,
        };

        /// <summary>
        /// LocalId and ServerId undo each other for sadu and leave every other id unchanged.
        /// </summary>
        public static string LocalId(string serverId) => serverId == ServerSaduFrameId ? "sadu" : serverId;

        public static string ServerId(string localId) => localId == "sadu" ? ServerSaduFrameId : localId;
    }
}
