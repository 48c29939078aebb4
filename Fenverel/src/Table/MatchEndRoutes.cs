/*
 * Parses a match-end route name into a pairs flag, a ledger flag, a seat count and a ledger kind,
 * then builds a table that plays until the match is over and shows that ledger. The rewards
 * factory is chosen first as a closure over the live game state. It runs only when the table asks
 * for rewards, and its result is cached so every later request gets the same object. Settled
 * builds a server-style match dictionary with one row per seat. It settles that dictionary at
 * once, or after a delay through Later, so the pending state can show first.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Domain.Pairs;
using UnityEngine;

namespace Fenverel.Table
{
    /// <summary>
    /// Match-end routes: a table run to the match's end with a given
    /// rewards ledger, reached through <see cref="TableDevRoutes"/>.
    /// </summary>
    internal static class MatchEndRoutes
    {
        /// <summary>
        /// match_end_[pairs_]&lt;kind&gt;[_N][_ledger]: kind is room, humans,
        /// pending, device, friendly, competition, watching or failed;
        /// N&#8712;{4,5,6} (pairs: 4 or 6). _ledger opens the ledger after 2.2s.
        /// </summary>
        public static KkScreen Named(string name)
        {
            // A null return means the name is not a match-end route.
            if (name == null || !name.StartsWith("match_end_", StringComparison.Ordinal))
            {
                return null;
            }

            // Parts are stripped in a fixed order: the pairs prefix, then the _ledger suffix, then
            // the seat digit. For example, "match_end_pairs_room_6_ledger" becomes
            // "pairs_room_6_ledger", then "room_6_ledger", then "room_6", giving seats 6 and kind
            // "room".
            string rest = name.Substring("match_end_".Length);
            bool pairs = rest.StartsWith("pairs_", StringComparison.Ordinal);
            if (pairs)
            {
                rest = rest.Substring("pairs_".Length);
            }

            bool ledger = rest.EndsWith("_ledger", StringComparison.Ordinal);
            if (ledger)
            {
                rest = rest.Substring(0, rest.Length - "_ledger".Length);
            }

            int seats = 4;
            // Only a single trailing digit after an underscore counts as a seat count. "room_10"
            // is left as it is and then fails the kind switch.
            if (rest.Length > 2 && rest[rest.Length - 2] == '_' && char.IsDigit(rest[rest.Length - 1]))
            {
                seats = rest[rest.Length - 1] - '0';
                rest = rest.Substring(0, rest.Length - 2);
            }

            // Pairs tables take only 4 or 6 seats.
            if (seats < 4 || seats > 6 || (pairs && seats == 5))
            {
                return null;
            }

            Func<FenverelState, MatchRewards> make;
            switch (rest)
            {
                case "room":      make = g => Settled(g, MatchRewards.Kind.Room, new[] { 0, 1 }, 0, pairs); break;
                // Seat numbers past the table's seat count never match a seat, so they are
                // harmless.
                case "humans":    make = g => Settled(g, MatchRewards.Kind.Room, new[] { 0, 1, 2, 3, 4, 5, 6 }, 0, pairs); break;
                case "pending":   make = g => Settled(g, MatchRewards.Kind.Room, new[] { 0, 1 }, 2.5f, pairs); break;
                case "device":    make = g => MatchRewards.DeviceAt(g.Config.SeatCount, 0, PlaceOf(g, 0, pairs)); break;
                case "friendly":  make = g => Settled(g, MatchRewards.Kind.Friendly, new[] { 0 }, 0, pairs); break;
                case "competition": make = g => Settled(g, MatchRewards.Kind.Competition, new[] { 0, 1, 2, 3 }, 0, pairs); break;
                case "watching":  make = g => MatchRewards.None(MatchRewards.Kind.Watching, g.Config.SeatCount); break;
                // The ledger is failed without ever being settled.
                case "failed":    make = g => { var r = MatchRewards.Server(MatchRewards.Kind.Room, g.Config.SeatCount); r.Fail(); return r; }; break;
                default: return null;
            }

            // The cache makes repeated Rewards calls return one ledger. For "pending", that also
            // means only one delayed Settle is ever scheduled.
            MatchRewards made = null;
            return TableDevRoutes.FromState(seats, 7, s => s.Phase == TurnPhase.MatchOver, a =>
            {
                if (pairs)
                {
                    TableDevRoutes.Pairs(a);
                }

                a.Rewards = g => made ?? (made = make(g));
                if (ledger)
                {
                    // This step opens the ledger 2.2 seconds into the run.
                    a.Steps.Add((2.2f, (c, b) => c.OpenLedger()));
                }
            }, rounds: 3);
        }

        /// <summary>
        /// Returns a zero-based place. Pairs uses team scoring on the opposite-seat layout and the
        /// totals. Otherwise it uses the seat's index in the outcome ranking. It returns -1 when
        /// there is no outcome or the seat is unranked.
        /// </summary>
        private static int PlaceOf(FenverelState g, int seat, bool pairs)
        {
            if (pairs)
            {
                return TeamScoring.PlaceOfSeat(TeamLayout.Opposite(g.Config.SeatCount), g.Totals, seat);
            }

            GameOutcome outcome = FenverelRules.Instance.Outcome(g);
            if (outcome == null)
            {
                return -1;
            }

            for (int i = 0; i < outcome.Ranking.Count; i++)
            {
                if (outcome.Ranking[i] == seat)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Server-settled ledger: settled at once, or <paramref name="after"/>
        /// seconds later so the pending state shows first.
        /// </summary>
        private static MatchRewards Settled(FenverelState g, MatchRewards.Kind kind, int[] humans, float after, bool pairs)
        {
            // Human seats get user ids; all other seats are marked as bots.
            int n = g.Config.SeatCount;
            MatchRewards r = MatchRewards.Server(kind, n);
            var players = new List<object>();
            for (int i = 0; i < n; i++)
            {
                // Row i holds physical seat (i - 2 + n) % n. With n = 4, rows 0 to 3 hold seats 2,
                // 3, 0 and 1.
                int seat = (i - 2 + n) % n; // rows by physical seat
                bool human = Array.IndexOf(humans, seat) >= 0;
                int place = PlaceOf(g, seat, pairs);
                // Coins go only to humans in Room ledgers whose place indexes the podium; everyone
                // else gets 0.
                int coins = kind == MatchRewards.Kind.Room && human && place >= 0 && place < MatchRewards.Podium.Length
                    ? MatchRewards.Podium[place] : 0;
                // XP is (Round + 1, plus 1 for first place) × 20. Round 2 in first place gives 80;
                // bots get 0. Placement is stored one-based, so -1 becomes 0.
                players.Add(new Dictionary<string, object>
                {
                    ["seatIndex"] = (long)i,
                    ["userId"] = human ? "u" + seat : null,
                    ["isBot"] = !human,
                    ["placement"] = (long)(place + 1),
                    ["coinsAwarded"] = (long)coins,
                    ["xpAwarded"] = human ? (long)(g.Round + 1 + (place == 0 ? 1 : 0)) * 20 : 0,
                    ["xpMultiplier"] = (long)1,
                });
            }

            string mode = kind == MatchRewards.Kind.Room ? "room" : kind == MatchRewards.Kind.Competition ? "tournament" : "quick";
            var match = new Dictionary<string, object>
            {
                ["mode"] = mode,
                ["status"] = "finished",
                ["players"] = players,
            };
            // A zero or negative delay settles before returning. Otherwise the ledger is returned
            // unsettled.
            if (after <= 0)
            {
                r.Settle(match, "u0", 0, true);
            }
            else
            {
                Later(r, match, after);
            }

            return r;
        }

        /// <summary>
        /// Runs detached: Settled has already returned when this settles.
        /// </summary>
        private static async void Later(MatchRewards r, Dictionary<string, object> match, float after)
        {
            await Awaitable.WaitForSecondsAsync(after);
            r.Settle(match, "u0", 0, true);
        }
    }
}
