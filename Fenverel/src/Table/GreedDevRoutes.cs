/*
 * Maps two developer route names to table screens that open with seat 0 deciding whether to steal,
 * setting static GreedPanel flags first. It simulates seeds 0–159 and opens the first state with
 * at least seats − 2 greed targets. Failing that, it opens the state with the most targets, or
 * falls back to the plain table route if no simulation succeeded.
 */
using System;
using Fenverel.Core.UI;
using Fenverel.Domain;

namespace Fenverel.Table
{
    public static class GreedDevRoutes
    {
        /// <summary>
        /// Unknown names return null. The flags are set before the screen is built.
        /// </summary>
        public static KkScreen Named(string name)
        {
            switch (name)
            {
                case "table_greed7_end":
                    GreedPanel.DevScrollToEnd = true;
                    GreedPanel.DevPreselect = false;
                    return Greed(7);
                case "table_greed6_pick":
                    GreedPanel.DevScrollToEnd = false;
                    GreedPanel.DevPreselect = true;
                    return Greed(6);
            }
            return null;
        }

        private static KkScreen Greed(int seats)
        {
            FenverelState best = null;
            int bestSeed = 0;
            for (int seed = 0; seed < 160; seed++)
            {
                var s = TableDevRoutes.Simulate(
                    new FenverelConfig(seats), seed,
                    p => p.Phase == TurnPhase.Greed && p.CurrentSeat == 0, out bool ok);
                if (!ok) continue;
                int t = s.GreedTargets.Count;
                if (t >= seats - 2) return Open(seats, seed, s);
                // A tie keeps the earlier seed, because only a strictly larger count replaces the
                // best.
                if (best == null || t > best.GreedTargets.Count) { best = s; bestSeed = seed; }
            }
            if (best == null) return TableDevRoutes.Named("table" + seats);
            return Open(seats, bestSeed, best);
        }

        /// <summary>
        /// Opens directly on the simulated state with no dealer pick, deal animation or turn clock,
        /// keeping the seed and round count of that run.
        /// </summary>
        private static KkScreen Open(int seats, int seed, FenverelState state) =>
            new TableScreen(new TableArgs
            {
                Seats = seats, Seed = seed, Rounds = state.Config.Rounds,
                DealerPick = false, AnimateDeal = false, Initial = state, TurnClock = false,
            });
    }
}
