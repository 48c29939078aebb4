/*
 * Filters the remote rule overrides for a table's team count down to known keys with in-range
 * values, then merges them into the offline table's config through FenverelCodec.WithRules. Anything
 * not provably valid is dropped rather than clamped, so the table keeps its own value for that
 * rule.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Content;
using Fenverel.Domain;

namespace Fenverel.LiveContent
{
    /// <summary>
    /// Bridges live content (a flat string→object map) to the typed FenverelConfig the rules engine takes.
    /// </summary>
    public static class ContentRules
    {
        /// <summary>
        /// Applies the current, range-checked rule overrides to an offline table's config.
        /// Returns null for a null table.
        /// </summary>
        public static FenverelConfig ForOfflineTable(FenverelConfig table)
        {
            if (table == null) return null;
            // Overrides are fetched per team count, so tables with different Teams can receive
            // different rules.
            return FenverelCodec.WithRules(table, Sane(RemoteContent.Rules(table.Teams)));
        }
        /// <summary>
        /// Keeps only plausible rule values, so the game never receives an out-of-range override.
        /// </summary>
        public static Dictionary<string, object> Sane(IReadOnlyDictionary<string, object> overrides)
        {
            var good = new Dictionary<string, object>();
            if (overrides == null) return good;
            foreach (var kv in overrides)
            {
                // Null keys and keys FenverelCodec does not recognize as rules are dropped.
                if (kv.Key == null || !FenverelCodec.IsRuleKey(kv.Key)) continue;
                if (kv.Key == "descentNeedsTakenCard")
                {
                    // This is the only boolean rule. A non-bool value for it is dropped, not
                    // converted.
                    if (kv.Value is bool) good[kv.Key] = kv.Value;
                    continue;
                }

                double d;
                // Only long, int and double values are accepted. A string such as "5" is dropped.
                switch (kv.Value)
                {
                    case long l: d = l; break;
                    case int i: d = i; break;
                    case double x: d = x; break;
                    default: continue;
                }
                if (double.IsNaN(d) || double.IsInfinity(d)) continue;
                if (d != Math.Floor(d)) continue; // whole numbers only
                Range(kv.Key, out double min, out double max);
                if (d < min || d > max) continue;
                // Accepted values are always stored as long, so a double 3.0 becomes 3L.
                good[kv.Key] = (long)d;
            }
            return good;
        }

        /// <summary>
        /// Unlisted keys get 0 to 100000. As an example, minDescentRuns 8 exceeds its maximum of 7
        /// and is dropped, while 7 is kept.
        /// </summary>
        static void Range(string key, out double min, out double max)
        {
            switch (key)
            {
                case "minDescentRuns": min = 1; max = 7; return;
                case "minDescentPoints": min = 1; max = 500; return;
                // Hand multipliers are bounded too.
                case "handMultiplier":
                case "handColorMultiplier":
                case "handSuitMultiplier": min = 1; max = 64; return;
            }
            min = 0;
            max = 100000;
        }
    }
}
