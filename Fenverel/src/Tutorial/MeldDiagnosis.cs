/*
 * Works out why a list of card ids does or doesn't form a meld, and turns that into a tutorial
 * message. Of first asks MeldRules.Classify, and only when that rejects the cards does it walk a
 * fixed order of checks: too few cards, one shared rank, one shared suit, then a mix of both. Each
 * branch fills Bad with the cards to highlight or, for a run with holes, Missing with the cards
 * that would fill them. Text then maps the verdict to a localisation key whose argument is drawn
 * from Cards, Bad or Missing.
 */
using System.Collections.Generic;
using System.Linq;
using Fenverel.Domain;

namespace Fenverel.Tutorial
{
    public sealed class MeldDiagnosis
    {
        public readonly MeldVerdict Verdict;
        public readonly IReadOnlyList<int> Cards;
        /// <summary>
        /// Cards to highlight. It is never null, and it is empty for Run, Set and RunGap verdicts.
        /// </summary>
        public readonly HashSet<int> Bad;
        /// <summary>
        /// Cards absent from the selection that would close a run's holes; only the RunGap branch
        /// fills it.
        /// </summary>
        public readonly IReadOnlyList<int> Missing;

        private MeldDiagnosis(
            MeldVerdict verdict,
            IReadOnlyList<int> cards,
            HashSet<int> bad = null,
            IReadOnlyList<int> missing = null)
        {
            Verdict = verdict;
            Cards = cards;
            Bad = bad ?? new HashSet<int>();
            Missing = missing ?? new List<int>();
        }

        /// <summary>
        /// True for exactly the two verdicts produced when Classify accepted the cards.
        /// </summary>
        public bool Valid => Verdict == MeldVerdict.Run || Verdict == MeldVerdict.Set;

        /// <summary>
        /// The TooFew and SetTooBig numbers match the limits Of tests: fewer than 3 cards, or more
        /// than 4 of one rank.
        /// </summary>
        public TutorialText Text => Verdict switch
        {
            MeldVerdict.Run => new TutorialText("tutorial.meld.run", new NumArg(Cards.Count)),
            MeldVerdict.Set => new TutorialText("tutorial.meld.set", new NumArg(Cards.Count)),
            MeldVerdict.TooFew => new TutorialText("tutorial.meld.too_few", new NumArg(3)),
            MeldVerdict.SetSameSuit => new TutorialText("tutorial.meld.set_same_suit", new CardsArg(Bad)),
            MeldVerdict.SetTooBig => new TutorialText("tutorial.meld.set_too_big", new NumArg(4)),
            MeldVerdict.RunRepeat => new TutorialText("tutorial.meld.run_repeat", new CardsArg(Bad)),
            MeldVerdict.RunGap => new TutorialText("tutorial.meld.run_gap", new CardsArg(Missing)),
            MeldVerdict.RunWrap => new TutorialText("tutorial.meld.run_wrap"),
            MeldVerdict.MixedSuit => new TutorialText("tutorial.meld.mixed_suit", new CardsArg(Bad)),
            MeldVerdict.MixedRank => new TutorialText("tutorial.meld.mixed_rank", new CardsArg(Bad)),
            _ => new TutorialText("tutorial.meld.mixed"),
        };

        public static MeldDiagnosis Of(IReadOnlyList<int> cards)
        {
            MeldShape shape = MeldRules.Classify(cards);
            if (shape != null)
            {
                return new MeldDiagnosis(
                    shape.Kind == MeldKind.Run ? MeldVerdict.Run : MeldVerdict.Set,
                    shape.Cards);
            }

            // Default highlight for branches where every card is at fault.
            HashSet<int> all = new HashSet<int>(cards);
            if (cards.Count < 3)
            {
                return new MeldDiagnosis(MeldVerdict.TooFew, cards, all);
            }

            var ranks = new HashSet<int>(cards.Select(Kc.Rank));
            var suits = new HashSet<Suit>(cards.Select(Kc.Suit));

            // A single rank that Classify still rejected is blamed on size when there are more
            // than four cards, otherwise on duplicated suits; for 7♥, 7♥, 7♠ the second 7♥ is
            // marked.
            if (ranks.Count == 1)
            {
                if (cards.Count > 4)
                {
                    return new MeldDiagnosis(MeldVerdict.SetTooBig, cards, all);
                }

                return new MeldDiagnosis(MeldVerdict.SetSameSuit, cards, Repeated(cards, c => (int)Kc.Suit(c)));
            }

            if (suits.Count == 1)
            {
                // Same rank can appear in a run only once.
                if (ranks.Count < cards.Count)
                {
                    return new MeldDiagnosis(MeldVerdict.RunRepeat, cards, Repeated(cards, Kc.Rank));
                }

                // A same-suit, distinct-rank group holding 13, 1 and 2 runs across the ace; this
                // is checked before gaps so it gets its own message.
                if (ranks.Contains(13) && ranks.Contains(1) && ranks.Contains(2))
                {
                    return new MeldDiagnosis(MeldVerdict.RunWrap, cards, all);
                }

                return new MeldDiagnosis(
                    MeldVerdict.RunGap,
                    cards,
                    null,
                    Gap(ranks, suits.First()));
            }

            // Both rules broke. Name the half the player got right
            // and point at what didn't match it.
            var bySuit = Largest(cards, c => (int)Kc.Suit(c));
            var byRank = Largest(cards, Kc.Rank);
            // Ties go to the suit side. For 5♥, 6♥, 9♠ the largest suit group has two cards and
            // the largest rank group one, so MixedSuit marks 9♠.
            bool suitSide = bySuit.Count >= 2 && bySuit.Count >= byRank.Count;
            if (suitSide)
            {
                return new MeldDiagnosis(
                    MeldVerdict.MixedSuit,
                    cards,
                    new HashSet<int>(all.Except(bySuit)));
            }

            if (byRank.Count >= 2)
            {
                return new MeldDiagnosis(
                    MeldVerdict.MixedRank,
                    cards,
                    new HashSet<int>(all.Except(byRank)));
            }

            // Every suit and every rank differs, so there is no half to build on and all cards are
            // marked.
            return new MeldDiagnosis(MeldVerdict.Mixed, cards, all);
        }

        /// <summary>
        /// Keeps the first card seen for each key and collects every later card with that key, so
        /// three 7♥ give two marked cards; input order decides which ones.
        /// </summary>
        private static HashSet<int> Repeated(IReadOnlyList<int> cards, System.Func<int, int> key)
        {
            var seen = new HashSet<int>();
            var repeated = new HashSet<int>();
            foreach (int c in cards)
            {
                if (!seen.Add(key(c)))
                {
                    repeated.Add(c);
                }
            }

            return repeated;
        }

        /// <summary>
        /// Groups cards by key in first-seen order and returns the biggest group; the strict
        /// comparison lets ties keep the earliest group. It needs at least one card, and Of only
        /// calls it with three or more.
        /// </summary>
        private static List<int> Largest(IReadOnlyList<int> cards, System.Func<int, int> key)
        {
            var buckets = new List<int>();
            var index = new Dictionary<int, List<int>>();
            foreach (int c in cards)
            {
                int k = key(c);
                if (!index.TryGetValue(k, out var list))
                {
                    list = new List<int>();
                    index[k] = list;
                    buckets.Add(k);
                }

                list.Add(c);
            }

            var best = index[buckets[0]];
            foreach (int k in buckets)
            {
                if (index[k].Count > best.Count)
                {
                    best = index[k];
                }
            }

            return best;
        }

        // The cards that would close the run, with the ace counted
        // low or high, whichever leaves the fewer gaps.
        private static List<int> Gap(HashSet<int> ranks, Suit suit)
        {
            List<int> From(bool aceHigh)
            {
                var taken = new HashSet<int>(ranks.Select(r => r == 1 && aceHigh ? 14 : r));
                int low = taken.Min();
                int high = taken.Max();
                var missing = new List<int>();
                // Only ranks strictly between the lowest and highest are listed, so the run is
                // never lengthened at its ends.
                for (int v = low + 1; v < high; v++)
                {
                    if (!taken.Contains(v))
                    {
                        missing.Add(v == 14 ? 1 : v);
                    }
                }

                return missing;
            }

            var lowAce = From(false);
            // For ranks {1, 11, 13}, ace low gives 2–10 and 12 (ten cards) while ace high gives
            // only 12, so ace high wins. Ties keep ace low, and without an ace both are the same
            // list.
            List<int> highAce = ranks.Contains(1) ? From(true) : lowAce;
            var best = highAce.Count < lowAce.Count ? highAce : lowAce;
            // Each missing rank is passed to Kc.Make together with the run's single suit.
            return best.Select(r => Kc.Make(suit, r)).ToList();
        }
    }
}
