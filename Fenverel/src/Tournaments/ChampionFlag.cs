/*
 * Reads champion markers off a JSON object that describes a user; the marker may sit at the top
 * level or under author, user or player.
 */
using System.Collections.Generic;
using Fenverel.Core.Json;

namespace Fenverel.Tournaments
{
    public static class ChampionFlag
    {
        public static bool Of(Dictionary<string, object> j)
        {
            // Checks the top level first, then each nested object in turn; the first true flag
            // returns true, otherwise the result is false.
            if (JsonRead.Bool(j, "champion", false)) return true;
            if (JsonRead.Bool(JsonRead.Obj(j, "author"), "champion", false)) return true;
            if (JsonRead.Bool(JsonRead.Obj(j, "user"), "champion", false)) return true;
            return JsonRead.Bool(JsonRead.Obj(j, "player"), "champion", false);
        }

        /// <summary>
        /// What the player is champion of, trimmed; null when blank.
        /// </summary>
        public static string NameOf(Dictionary<string, object> j)
        {
            var o = JsonRead.Str(j, "championOf", null);
            return string.IsNullOrWhiteSpace(o) ? null : o.Trim();
        }
    }
}
