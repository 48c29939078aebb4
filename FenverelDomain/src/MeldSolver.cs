/*
 * Finds the best way to lay out a hand of three to thirty cards as non-overlapping melds.
 * Candidates lists every set and run the hand could form, each as a bitmask over card positions.
 * Search decides for each candidate in turn whether to take it, memoising on candidate index,
 * used-card mask and run count, and threads the chosen candidates through a linked list. Best
 * applies the required cards, minimum run count and minimum value, then rebuilds the chosen groups
 * from their masks.
 */
namespace Fenverel.Domain
{
    using System.Collections.Generic;

    /// <summary>
    /// Result of Best. Runs counts every run among the groups, not only up to the minimum that was
    /// asked for.
    /// </summary>
    public sealed class SolvedMelds
    {
        public SolvedMelds(IReadOnlyList<IReadOnlyList<int>> groups, int value, int runs)
        {
            this.Groups = groups;
            this.Value = value;
            this.Runs = runs;
        }

        public IReadOnlyList<IReadOnlyList<int>> Groups { get; }

        public int Value { get; }

        public int Runs { get; }

        /// <summary>
        /// Total cards placed in melds, summed again on each read.
        /// </summary>
        public int CardCount
        {
            get
            {
                int count = 0;
                for (int index = 0; index < this.Groups.Count; index++)
                {
                    count += this.Groups[index].Count;
                }

                return count;
            }
        }
    }

    /// <summary>
    /// Best partition of a hand into valid melds: every candidate group is
    /// enumerated, then subsets are searched with memoisation.
    /// </summary>
    public static class MeldSolver
    {
        /// <summary>
        /// Turns lists of hand positions into candidates. The scratch list is reused across calls,
        /// so Add never keeps the list it is given.
        /// </summary>
        private sealed class CandidateBuilder
        {
            public readonly List<Cand> Out = new List<Cand>();

            private readonly IReadOnlyList<int> _cards;
            private readonly List<int> _scratch = new List<int>(16);

            public CandidateBuilder(IReadOnlyList<int> cards)
            {
                _cards = cards;
            }

            public void Add(List<int> idx)
            {
                _scratch.Clear();
                for (int index = 0; index < idx.Count; index++)
                {
                    _scratch.Add(_cards[idx[index]]);
                }

                MeldShape shape = MeldRules.Classify(_scratch);
                // The shape is checked before the cap. Once CandidateCap candidates exist, every
                // later one is dropped, so a very rich hand is searched over only the first ones
                // found.
                if (shape == null || this.Out.Count >= CandidateCap)
                {
                    return;
                }

                int mask = 0;
                for (int index = 0; index < idx.Count; index++)
                {
                    // Bit i stands for the card at position i in the hand, which is why Best
                    // accepts at most 30 cards.
                    mask |= 1 << idx[index];
                }

                this.Out.Add(new Cand
                {
                    Mask = mask,
                    IsRun = shape.Kind == MeldKind.Run,
                    Value = shape.Value,
                    Cards = idx.Count,
                });
            }
        }

        private static List<Cand> Candidates(IReadOnlyList<int> cards)
        {
            var builder = new CandidateBuilder(cards);

            var ranks = new List<int>();
            // Ranks index this array directly, so they must stay below 14. The ranks list keeps
            // first-seen order, so sets are generated in hand order.
            var byRank = new List<int>[14];
            for (int index = 0; index < cards.Count; index++)
            {
                int rank = Kc.Rank(cards[index]);
                if (byRank[rank] == null)
                {
                    byRank[rank] = new List<int>();
                    ranks.Add(rank);
                }

                byRank[rank].Add(index);
            }

            var chosen = new List<int>(4);
            for (int index = 0; index < ranks.Count; index++)
            {
                var group = byRank[ranks[index]];
                if (group.Count < 3)
                {
                    continue;
                }

                chosen.Clear();
                // Every 3- and 4-card combination of same-rank positions is offered; Add drops
                // those with a repeated suit.
                Combos(group, 3, 4, 0, chosen, builder);
            }

            var run = new List<int>(16);
            for (int suit = 0; suit < 4; suit++)
            {
                var byPos = new List<int>[15];
                for (int index = 0; index < cards.Count; index++)
                {
                    if ((int)Kc.Suit(cards[index]) != suit)
                    {
                        continue;
                    }

                    int rank = Kc.Rank(cards[index]);
                    (byPos[rank] ?? (byPos[rank] = new List<int>())).Add(index);
                    if (rank == 1)
                    {
                        (byPos[14] ?? (byPos[14] = new List<int>())).Add(index);
                    }
                }

                // 12 is the last start that can still reach three positions (12, 13, 14).
                for (int start = 1; start <= 12; start++)
                {
                    if (byPos[start] == null)
                    {
                        continue;
                    }

                    run.Clear();
                    RunFrom(byPos, start, run, builder);
                }
            }

            return builder.Out;
        }

        private static void RunFrom(
            List<int>[] byPos,
            int pos,
            List<int> chosen,
            CandidateBuilder build)
        {
            var row = pos < byPos.Length ? byPos[pos] : null;
            if (row == null)
            {
                return;
            }

            for (int choice = 0; choice < row.Count; choice++)
            {
                int index = row[choice];
                // Stops one rank-1 card from serving at both ends of the same run.
                if (chosen.Contains(index))
                {
                    continue;
                }

                chosen.Add(index);
                // Every prefix of three or more cards is added, so a five-card sequence gives runs
                // of 3, 4 and 5 cards from this start. Runs from other starts come from the outer
                // loop.
                if (chosen.Count >= 3)
                {
                    build.Add(chosen);
                }

                // Extension stops at position 14 or once 13 cards are chosen.
                if (pos < 14 && chosen.Count < 13)
                {
                    RunFrom(byPos, pos + 1, chosen, build);
                }

                chosen.RemoveAt(chosen.Count - 1);
            }
        }

        private static void Combos(
            List<int> pool,
            int min,
            int max,
            int from,
            List<int> cur,
            CandidateBuilder build)
        {
            // Every subset of min to max cards is added; four same-rank cards give four triples
            // and one quadruple.
            if (cur.Count >= min)
            {
                build.Add(cur);
            }

            if (cur.Count == max)
            {
                return;
            }

            for (int index = from; index < pool.Count; index++)
            {
                cur.Add(pool[index]);
                Combos(pool, min, max, index + 1, cur, build);
                cur.RemoveAt(cur.Count - 1);
            }
        }

        /// <summary>
        /// Zero ends a successful branch with nothing more picked. None marks a memoised failure,
        /// so it can be told apart from a missing entry.
        /// </summary>
        private const int CandidateCap = 6000;
        private static readonly BestNode Zero = new BestNode(0, 0, default(Picked));
        private static readonly BestNode None = new BestNode(-1, -1, default(Picked));

        private struct Cand
        {
            public int Mask;
            public bool IsRun;
            public int Value;
            public int Cards;
        }

        /// <summary>
        /// Immutable linked list of chosen candidate indices; branches of the search share tails
        /// instead of copying them.
        /// </summary>
        private sealed class Picked
        {
            public readonly int Idx;
            public readonly Picked Prev;

            public Picked(int idx, Picked prev)
            {
                this.Idx = idx;
                this.Prev = prev;
            }
        }

        private sealed class BestNode
        {
            public readonly int Value;
            public readonly int Cards;
            public readonly Picked Picked;

            public BestNode(int value, int cards, Picked picked)
            {
                this.Value = value;
                this.Cards = cards;
                this.Picked = picked;
            }

            /// <summary>
            /// With preferCoverage, more cards placed win and value only breaks ties; otherwise
            /// value alone decides. A tie is not a win, so the earlier best is kept.
            /// </summary>
            public bool Beats(BestNode other, bool preferCoverage)
            {
                return preferCoverage && this.Cards != other.Cards
                    ? this.Cards > other.Cards
                    : this.Value > other.Value;
            }
        }

        public static SolvedMelds Best(
            IReadOnlyList<int> cards,
            int? mustInclude = null,
            IReadOnlyList<int> alsoInclude = null,
            int minRuns = 0,
            int minValue = 0,
            bool preferCoverage = false)
        {
            // Hands outside 3 to 30 cards get no answer.
            if (cards.Count < 3 || cards.Count > 30)
            {
                return null;
            }

            var cands = Candidates(cards);
            if (cands.Count == 0)
            {
                return null;
            }

            int must = 0;
            if (mustInclude != null)
            {
                // A required card that is not in the hand makes the whole request fail.
                int at = Lists.IndexOf(cards, mustInclude.Value);
                if (at < 0)
                {
                    return null;
                }

                must |= 1 << at;
            }

            if (alsoInclude != null)
            {
                for (int index = 0; index < alsoInclude.Count; index++)
                {
                    int at = Lists.IndexOf(cards, alsoInclude[index]);
                    if (at < 0)
                    {
                        return null;
                    }

                    must |= 1 << at;
                }
            }

            var search = new Search
            {
                Cands = cands,
                MustBit = must,
                MinRuns = minRuns,
                PreferCoverage = preferCoverage,
            };
            // Go returns null when no selection meets the run and required-card rules. minValue is
            // applied only afterwards, to the single best result.
            BestNode best = search.Go(0, 0, 0);
            if (best == null || best == None || best.Value < minValue)
            {
                return null;
            }

            var order = new List<int>();
            // The list starts at the lowest chosen candidate index; after the reverse, groups run
            // from the highest candidate index down.
            for (Picked at = best.Picked; at != null; at = at.Prev)
            {
                order.Add(at.Idx);
            }

            order.Reverse();

            var groups = new IReadOnlyList<int>[order.Count];
            int runs = 0;
            for (int index = 0; index < order.Count; index++)
            {
                Cand cand = cands[order[index]];
                var grouped = new List<int>();
                // A group's cards follow hand order, not the sorted order of its shape.
                for (int at = 0; at < cards.Count; at++)
                {
                    if ((cand.Mask & (1 << at)) != 0)
                    {
                        grouped.Add(cards[at]);
                    }
                }

                groups[index] = grouped.ToArray();
                if (cand.IsRun)
                {
                    runs++;
                }
            }

            return new SolvedMelds(groups, best.Value, runs);
        }

        private sealed class Search
        {
            public List<Cand> Cands;
            public int MustBit;
            public int MinRuns;
            public bool PreferCoverage;
            public readonly Dictionary<long, BestNode> Memo = new Dictionary<long, BestNode>();

            /// <summary>
            /// Returns the best choice among candidates idx onward, given the cards already used
            /// and the runs counted so far. Returns null when no choice satisfies MinRuns and the
            /// required cards.
            /// </summary>
            public BestNode Go(int idx, int used, int runs)
            {
                if (idx == this.Cands.Count)
                {
                    // At the end both rules are checked: enough runs, and every required bit used.
                    return runs < this.MinRuns || (used & this.MustBit) != this.MustBit
                        ? null
                        : Zero;
                }

                // Packs the state into one key: used fits in 30 bits above the index factor, and
                // runs is added after multiplying by 8. Runs only climb until MinRuns, so states
                // with more runs share one key.
                long key = ((idx * 1073741824L + used) * 8L) + runs;
                BestNode cached;
                if (this.Memo.TryGetValue(key, out cached))
                {
                    // A stored None stands for a failed state and is handed back as null.
                    return cached == None ? null : cached;
                }

                BestNode without = this.Go(idx + 1, used, runs);

                var cand = this.Cands[idx];
                // A candidate that shares any card with those already used cannot be taken. Runs
                // stop counting once MinRuns is reached, since more runs would not change whether
                // a branch succeeds.
                var with = (used & cand.Mask) == 0
                    ? this.Go(idx + 1, used | cand.Mask, cand.IsRun && runs < MinRuns ? runs + 1 : runs)
                    : null;

                BestNode best = without;
                if (with != null)
                {
                    // Adds this candidate's value and cards to the best of the remaining
                    // candidates and links its index in front.
                    var together = new BestNode(
                        with.Value + cand.Value,
                        with.Cards + cand.Cards,
                        new Picked(idx, with.Picked));
                    if (best == null || together.Beats(best, this.PreferCoverage))
                    {
                        best = together;
                    }
                }

                // Failures are stored as None, so a repeat visit returns from the memo instead of
                // searching again.
                this.Memo[key] = best ?? None;
                return best;
            }
        }
    }
}
