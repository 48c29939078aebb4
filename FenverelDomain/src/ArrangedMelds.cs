/*
 * Finds the melds already lying next to each other in a hand, read strictly in its current order.
 * Find runs a dynamic program over prefixes of that order and tries every slice of three or more
 * cards ending at each position. It keeps the best split by coverage, then by group count, then by
 * value, and walks the recorded starts back to produce the groups. A slice counts only if
 * MeldRules.Classify accepts it and, for runs, InHandOrder confirms the cards are laid out in
 * sequence.
 */
namespace Fenverel.Domain
{
    using System.Collections.Generic;

    /// <summary>
    /// Melds that already lie side by side in the hand's current order.
    /// </summary>
    public static class ArrangedMelds
    {
        public static IReadOnlyList<IReadOnlyList<int>> Find(IReadOnlyList<int> order)
        {
            int count = order.Count;
            // Entry i of each array describes the best split of the first i cards: cards covered,
            // groups used, total value, and where the last group begins. A start of -1 means card
            // i-1 is left loose.
            var covered = new int[count + 1];
            var groupCount = new int[count + 1];
            var value = new int[count + 1];
            var startOf = new int[count + 1];
            startOf[0] = -1;

            for (int end = 1; end <= count; end++)
            {
                // Starts by leaving the new card loose, so every prefix has an answer even when no
                // meld ends at it.
                covered[end] = covered[end - 1];
                groupCount[end] = groupCount[end - 1];
                value[end] = value[end - 1];
                startOf[end] = -1;

                // Every slice has at least three cards and there is no upper limit here; long runs
                // are tried, while Classify rejects sets of more than four.
                for (int begin = end - 3; begin >= 0; begin--)
                {
                    int[] slice = Sub(order, begin, end);
                    MeldShape shape = MeldRules.Classify(slice);
                    // Classify sorts the cards, so the unsorted slice is checked separately; this
                    // rejects a run whose cards are right but out of order.
                    if (shape == null || !InHandOrder(slice, shape.Kind))
                    {
                        continue;
                    }

                    int nextCovered = covered[begin] + (end - begin);
                    int nextGroups = groupCount[begin] + 1;
                    int nextValue = value[begin] + shape.Value;
                    // More covered cards win; on equal coverage fewer groups win; only then does
                    // the higher value decide. For example, six cards read as one run beat the
                    // same six read as two runs of three.
                    bool better = nextCovered > covered[end]
                        || (nextCovered == covered[end]
                            && (nextGroups < groupCount[end]
                                || (nextGroups == groupCount[end] && nextValue > value[end])));
                    if (better)
                    {
                        covered[end] = nextCovered;
                        groupCount[end] = nextGroups;
                        value[end] = nextValue;
                        startOf[end] = begin;
                    }
                }
            }

            var groups = new List<IReadOnlyList<int>>();
            int at = count;
            // Walks back from the full length, stepping past loose cards and jumping over each
            // chosen group. Groups come out last-first, hence the reverse.
            while (at > 0)
            {
                int first = startOf[at];
                if (first < 0)
                {
                    at--;
                }
                else
                {
                    // Groups are copied in hand order, not in the sorted order Classify produces.
                    groups.Add(Sub(order, first, at));
                    at = first;
                }
            }

            groups.Reverse();
            return groups;
        }

        private static int[] Sub(IReadOnlyList<int> list, int start, int end)
        {
            var slice = new int[end - start];
            for (int index = start; index < end; index++)
            {
                slice[index - start] = list[index];
            }

            return slice;
        }

        /// <summary>
        /// Sets read in any order; a run must climb or fall one step at a time.
        /// </summary>
        public static bool InHandOrder(IReadOnlyList<int> slice, MeldKind kind)
        {
            if (kind == MeldKind.Set)
            {
                return true;
            }

            // Tries the rank-1 card low and high, each ascending and descending, so ranks 12 13 1
            // read as 12 13 14, and 3 2 1 reads as a falling run.
            for (int mode = 0; mode < 2; mode++)
            {
                bool high = mode == 1;
                for (int direction = 0; direction < 2; direction++)
                {
                    int step = direction == 0 ? 1 : -1;
                    bool consecutive = true;
                    for (int index = 1; index < slice.Count && consecutive; index++)
                    {
                        consecutive = Pos(slice[index], high) - Pos(slice[index - 1], high) == step;
                    }

                    if (consecutive)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static int Pos(int id, bool aceHigh)
        {
            int rank = Kc.Rank(id);
            return rank == 1 && aceHigh ? 14 : rank;
        }

        /// <summary>
        /// Groups that Classify rejects add nothing, so an empty list totals 0.
        /// </summary>
        public static int Value(IReadOnlyList<IReadOnlyList<int>> groups)
        {
            int total = 0;
            for (int index = 0; index < groups.Count; index++)
            {
                MeldShape shape = MeldRules.Classify(groups[index]);
                total += shape?.Value ?? 0;
            }

            return total;
        }
    }
}
