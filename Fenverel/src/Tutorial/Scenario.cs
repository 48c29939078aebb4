/*
 * Builds a lesson's game state from the cards a lesson names. Build first checks that no card id
 * is named twice across hands, stock top, discard and melds. It then gathers every unnamed id
 * below Config.CardCount into a pool in ascending order, deals seats without a named hand from the
 * front of that pool, and puts what is left under the named stock top. Melds are classified into
 * numbered table melds, and their cards are tallied per owner to fill in the default descent flags
 * and values. Sorted orders card ids for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenverel.Domain;

namespace Fenverel.Tutorial
{
    /// <summary>
    /// Builds a game where the cards lie where the lesson says they lie. Every
    /// card the lesson does not name is dealt to the hands it leaves empty, and
    /// the rest goes to the stock.
    /// </summary>
    public static class Scenario
    {
        /// <summary>
        /// The one fixed configuration every scenario uses; Build reads CardCount and HandSize from
        /// it to size the pool and the dealt hands.
        /// </summary>
        public static readonly FenverelConfig Config = new(
            4, null, 14, null, 5, 85, 2, 1, true, 3, 200, null, 2, null, 100, null,
            400, null, null, 800, null, null, 200, null, 400, null, 800, null, null,
            null, null, null, null, false, 15, 45, false);

        public static FenverelState Build(
            IReadOnlyList<int> myHand,
            IReadOnlyList<IReadOnlyList<int>>? otherHands = null,
            IReadOnlyList<int>? stockTop = null,
            IReadOnlyList<int>? discard = null,
            int discardFromSeat = -1,
            IReadOnlyList<TableMeld>? melds = null,
            IReadOnlyList<bool>? descended = null,
            IReadOnlyList<int>? descentValues = null,
            IReadOnlyList<bool>? hasPlayed = null,
            int currentSeat = 0,
            TurnPhase phase = TurnPhase.Draw,
            int dealer = 3,
            IReadOnlyList<int>? totals = null)
        {
            // Only the lists counted and pooled below are defaulted here; descended,
            // descentValues, hasPlayed and totals stay null and get their own defaults in the
            // builder.
            otherHands ??= new List<IReadOnlyList<int>>();
            stockTop ??= new List<int>();
            discard ??= new List<int>();
            melds ??= new List<TableMeld>();

            // A card may be named only once.
            var named = new HashSet<int>(myHand);
            // count adds up every named entry while the set keeps only distinct ids, so the two
            // differ exactly when an id repeats, even within one list: myHand [3, 9] with discard
            // [9] gives a set of 2 and a count of 3, and Build throws.
            var count = myHand.Count;
            foreach (var h in otherHands)
            {
                named.UnionWith(h);
                count += h.Count;
            }
            named.UnionWith(stockTop);
            count += stockTop.Count;
            named.UnionWith(discard);
            count += discard.Count;
            foreach (var m in melds)
            {
                named.UnionWith(m.Cards);
                count += m.Cards.Count;
            }
            if (named.Count != count)
                throw new ArgumentException("a card is used twice in the scenario");

            // The pool is in ascending id order, so the same scenario always deals the same cards
            // to unnamed hands.
            var pool = new List<int>();
            for (var c = 0; c < Config.CardCount; c++)
                if (!named.Contains(c)) pool.Add(c);

            var c0 = 0;
            var hands = new List<IReadOnlyList<int>> { myHand.ToList() };
            // Seat i takes otherHands[i - 1] when it is given, otherwise the next HandSize ids of
            // the pool; with one other hand named, seats 2 and 3 get pool[0, HandSize) and
            // pool[HandSize, 2·HandSize), and GetRange throws if the pool runs short.
            for (var i = 1; i < 4; i++)
            {
                if (i - 1 < otherHands.Count) hands.Add(otherHands[i - 1].ToList());
                else { hands.Add(pool.GetRange(c0, Config.HandSize)); c0 += Config.HandSize; }
            }

            // The named top of the stock goes after the rest of it.
            var stock = pool.GetRange(c0, pool.Count - c0);
            stock.AddRange(stockTop);

            var nextId = 1;
            var tableMelds = new List<Meld>();
            foreach (var m in melds)
            {
                // The meld keeps the cards in the order Classify returns, not as given; ids run
                // from 1 in the order the melds are listed, and nextId ends one past the last to
                // become NextMeldId.
                var shape = MeldRules.Classify(m.Cards);
                tableMelds.Add(new Meld(nextId++, shape.Kind, shape.Cards, m.Owner));
            }

            // The cards each seat has laid on the table.
            var laid = new List<List<int>>();
            for (var s = 0; s < 4; s++) laid.Add(new List<int>());
            // m.Owner indexes this four-seat list, so a meld owner outside 0 to 3 throws here.
            foreach (var m in tableMelds) laid[m.Owner].AddRange(m.Cards);

            // The random words come from the fixed seed 7. Caller lists are copied with ToList, so
            // later changes to them do not reach the state. Example of the defaults: if seat 2
            // owns melds worth 30 and 40, Descended[2] is true and DescentValues[2] is 70, while a
            // seat with no melds gets false and 0.
            return new FenverelState.Builder
            {
                Config = Config,
                RngWords = GameRandom.Seeded(7).Words,
                Stock = stock,
                Discard = discard.ToList(),
                DiscardFromSeat = discardFromSeat,
                Hands = hands,
                Melds = tableMelds,
                NextMeldId = nextId,
                Laid = laid.Cast<IReadOnlyList<int>>().ToList(),
                CurrentSeat = currentSeat,
                Phase = phase,
                PendingTake = null,
                RightCardCharged = Enumerable.Repeat(false, 4).ToList(),
                HasPlayed = hasPlayed ?? Enumerable.Repeat(true, 4).ToList(),
                DescentLocked = Enumerable.Repeat(false, 4).ToList(),
                // A seat with melds on the table has descended.
                Descended = (descended ?? Enumerable.Range(0, 4).Select(s => laid[s].Count > 0).ToList()).ToList(),
                DescentValues = (descentValues ?? Enumerable.Range(0, 4).Select(s =>
                    tableMelds.Where(m => m.Owner == s).Sum(m => m.Value)).ToList()).ToList(),
                Penalties = Enumerable.Repeat(0, 4).ToList(),
                Round = 1,
                RoundScores = Enumerable.Repeat(0, 4).ToList(),
                Totals = (totals ?? Enumerable.Repeat(0, 4).ToList()).ToList(),
                RoundWinner = null,
                GreedTarget = null,
                GreedAmount = 0,
                Dealer = dealer,
                MoveIndex = 0,
            }.Build();
        }

        /// <summary>
        /// Orders by the suit's numeric value, then by rank; OrderBy is stable, so equal cards keep
        /// their input order, and a new list is returned.
        /// </summary>
        public static List<int> Sorted(IEnumerable<int> ids)
        {
            return ids.OrderBy(c => (int)Kc.Suit(c)).ThenBy(Kc.Rank).ToList();
        }
    }
}
