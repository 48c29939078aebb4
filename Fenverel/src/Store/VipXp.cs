/*
 * Keeps the XP multiplier the server reported for the last finished session, starting at 1. Absorb
 * reads it from a response and Reset returns it to 1; both raise Changed only when the value
 * really changes.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Json;
using Fenverel.Shell.Data;

namespace Fenverel.Store
{
    /// <summary>
    /// The XP multiplier the server reported for the last completed session,
    /// so the result flow reads the effect from the server instead of
    /// assuming it.
    /// </summary>
    public static class VipXp
    {
        public static event Action Changed;

        /// <summary>Clears the reading back to 1×.</summary>
        public static void Reset()
        {
            if (Multiplier == 1) return;
            Multiplier = 1;
            Changed?.Invoke();
        }

        /// <summary>Reads "xpMultiplier" (or "xp.multiplier") from a
        /// session-complete response body. Absent leaves the reading as it
        /// is.</summary>
        public static void Absorb(Dictionary<string, object> payload)
        {
            if (payload == null) return;
            // The top-level field wins; zero or missing falls through to the nested form, e.g.
            // {"xp":{"multiplier":2}} gives 2.
            int m = JsonRead.Int(payload, "xpMultiplier");
            if (m <= 0)
                m = JsonRead.Int(JsonRead.Obj(payload, "xp"), "multiplier");
            // A value that is still zero or negative counts as absent, so the last reading stays.
            if (m <= 0) return;
            if (m == Multiplier) return;
            Multiplier = m;
            Changed?.Invoke();
        }

        /// <summary>
        /// Sets any value, even zero or negative, and always raises Changed.
        /// </summary>
        internal static void DevSet(int m)
        {
            Multiplier = m;
            Changed?.Invoke();
        }

        public static int Multiplier { get; private set; } = 1;
    }
}
