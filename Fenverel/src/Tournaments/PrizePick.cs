/*
 * Builds the prize fields a page sends from a single amount, so every page turns a prize choice
 * into the same switch, source and amount.
 */
using UnityEngine;

namespace Fenverel.Tournaments
{
    /// <summary>
    /// The prize choice, made the same way wherever a page sends it.
    /// </summary>
    public static class PrizePick
    {
        /// <summary>A set amount, always from the host. A zero amount closes the switch.</summary>
        public static (bool Enabled, PrizeSource Source, int HostAmount) Of(int amount)
        {
            // An amount of zero or less turns the prize off with a zero amount; the source is Host
            // either way.
            return amount <= 0 ? (false, PrizeSource.Host, 0) : (true, PrizeSource.Host, amount);
        }

        /// <summary>What the sender writes for the amount — zero when there is no prize.</summary>
        public static int From(bool enabled, int amount) { return enabled ? amount : 0; }
    }
}
