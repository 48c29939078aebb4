/*
 * Decides whether a group of card ids forms a meld, and in which order. Classify tries a set first
 * and then a run; each returns a MeldShape with the cards sorted by suit or by position, or null.
 * Value scores a group of cards, and Extend reclassifies a table meld with one more card added.
 */
namespace Fenverel.Domain
{
    using System.Collections.Generic;

    /// <summary>
    /// Three or four of a kind, or three or more in sequence.
    /// </summary>
    public static class MeldRules
    {
        /// <summary>Shortest meld.</summary>
        public const int MinLength = 3;

        public const int MaxSetLength = 4;

        public static MeldShape Classify(IReadOnlyList<int> ids)
        {
            // Fewer than three cards are never a meld, whatever their ranks.
            if (ids.Count < MinLength)
            {
                return null;
            }

            return AsSet(ids) ?? AsRun(ids);
        }

        private static MeldShape AsSet(IReadOnlyList<int> ids)
        {
            // Sets are capped at four, so five cards of one rank from several decks never form a
            // set.
            if (ids.Count > MaxSetLength)
            {
                return null;
            }

            int rank = Kc.Rank(ids[0]);
            int bits = 0;
            for (int index = 0; index < ids.Count; index++)
            {
                int id = ids[index];
                // One bit per suit catches a repeated suit, so two copies of the same card from
                // different decks break the set.
                int bit = 1 << (int)Kc.Suit(id);
                if (Kc.Rank(id) != rank || (bits & bit) != 0)
                {
                    return null;
                }

                bits |= bit;
            }

            var sorted = Lists.Copy(ids);
            DartSort.Sort(sorted, BySuit);
            return new MeldShape(MeldKind.Set, sorted);
        }

        private static MeldShape AsRun(IReadOnlyList<int> ids)
        {
            Suit suit = Kc.Suit(ids[0]);
            for (int index = 0; index < ids.Count; index++)
            {
                if (Kc.Suit(ids[index]) != suit)
                {
                    return null;
                }
            }

            // Mode 0 puts the rank-1 card low at position 1, mode 1 puts it high at 14. The first
            // mode that gives consecutive positions wins, so 1 2 3 reads low and 12 13 1 reads
            // high.
            for (int mode = 0; mode < 2; mode++)
            {
                bool high = mode == 1;
                var sorted = Lists.Copy(ids);
                DartSort.Sort(sorted, high ? ByPosHigh : ByPosLow);

                bool consecutive = true;
                for (int index = 1; index < sorted.Length && consecutive; index++)
                {
                    // Positions must rise by exactly one. A repeated rank (difference 0) or a gap
                    // rejects the run, and 13 1 2 fails in both modes.
                    consecutive = Pos(sorted[index], high) - Pos(sorted[index - 1], high) == 1;
                }

                if (consecutive)
                {
                    return new MeldShape(MeldKind.Run, sorted);
                }
            }

            return null;
        }

        private static int Pos(int id, bool aceHigh)
        {
            int rank = Kc.Rank(id);
            return rank == 1 && aceHigh ? 14 : rank;
        }

        public static int Value(MeldKind kind, IReadOnlyList<int> cards)
        {
            int total = Kc.Total(cards);
            // Only a run of four or more cards whose first card has rank 1 is adjusted, giving
            // Kc.Total minus 9. A low run of three starting at rank 1, or a high run where that
            // card sorts last, keeps the plain total.
            return kind == MeldKind.Run && cards.Count >= 4 && Kc.Rank(cards[0]) == 1
                ? total - 10 + 1
                : total;
        }

        /// <summary>
        /// Shape of an existing meld once a card has been laid off against it,
        /// or <c>null</c> if the extension no longer reads as either.
        /// </summary>
        public static MeldShape Extend(Meld meld, int card)
        {
            // The card is appended before Classify re-sorts the group, so a card that extends a
            // run at its low end is accepted too.
            return Classify(Lists.Append(meld.Cards, card));
        }

        private static readonly System.Comparison<int> BySuit = (a, b) =>
        {
            return ((int)Kc.Suit(a)).CompareTo((int)Kc.Suit(b));
        };

        private static readonly System.Comparison<int> ByPosLow = (a, b) =>
        {
            return Pos(a, false).CompareTo(Pos(b, false));
        };

        private static readonly System.Comparison<int> ByPosHigh = (a, b) =>
        {
            return Pos(a, true).CompareTo(Pos(b, true));
        };
    }
}
