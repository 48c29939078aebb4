/*
 * Produces the rule numbers that help texts quote and fills them into localized strings. Config
 * builds a fixed local base table with the current remote overrides applied. Named exposes
 * selected values under placeholder names, and Tr formats a text key with them.
 */
using System.Collections.Generic;
using Fenverel.Core.Loc;
using Fenverel.Domain;

namespace Fenverel.LiveContent
{
    /// <summary>The rule numbers the device's own multiplier explanation is written against.</summary>
    public static class RuleNumbers
    {
        /// <summary>
        /// A new config is built on every read, so it always reflects the overrides current at that
        /// moment.
        /// </summary>
        public static FenverelConfig Config => ContentRules.ForOfflineTable(new FenverelConfig(
            4, null, 14, null, 5, 85, 2, 1, true, 3,
            200, null, 2, null, 100, null, 400, null, null, 800,
            null, null, 200, null, 400, null, 800, null, null, null,
            null, null, null, false, 15, 45, false));

        /// <summary>The rule numbers by name, for localized texts.</summary>
        public static Dictionary<string, object> Named()
        {
            // Config is read once here, so all the named values come from the same override
            // snapshot.
            var c = Config;
            return new Dictionary<string, object>
            {
                ["min_descent"] = c.MinDescentPoints,
                ["penalty"] = c.LayoffableCardPenalty,
                ["right_penalty"] = c.UsedRightCardPenalty,
                ["both_penalties"] = c.BothPenaltiesCombined,
                ["greed_plain"] = c.GreedPlainBonus,
                ["greed_color"] = c.GreedColorBonus,
                ["greed_suit"] = c.GreedSuitBonus,
                ["hand_color"] = c.HandColorCredit,
                ["hand_suit"] = c.HandSuitCredit,
                ["greed_seconds"] = 10,
                ["result_seconds"] = 10
            };
        }

        public static string Tr(string key)
        { return Loc.TrNamed(key, Named()); }
    }
}
