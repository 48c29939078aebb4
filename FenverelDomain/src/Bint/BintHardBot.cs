/*
 * Chooses passes, window declarations and plays by sampling: it builds a simulation state from the
 * view, deals the unseen cards at random while respecting what is known, then rolls each option
 * out to the end of the hand with BintSimPolicy and sums Eval. Deal.Prepare runs once per decision
 * and Fill once per sample. dst holds the sampled deal, and play is copied from it for each
 * option, so every option is scored on the same deals. The option with the highest total wins, and
 * ties go to the earliest option.
 */
using System;
using System.Collections.Generic;

namespace Fenverel.Domain.Bint
{
    static class BintHardBot
    {
        const int WindowSamples = 24;
        const int PassSamples = 14;
        const int InDeck = -3;

        static int Samples(int tricksLeft)
        {
            // Rollouts get shorter as tricks run out, so more samples are affordable late: 27 with
            // 11 or more tricks left, rising to 96 with 3 or fewer.
            return tricksLeft >= 11 ? 27 : tricksLeft >= 7 ? 39 : tricksLeft >= 4 ? 60 : 96;
        }

        // Collapses same-suit cards with no card of that suit still in
        // play or on the table between them; only the lowest of such a
        // run is kept. The queen of spades and the ten of diamonds
        // never collapse.
        static List<int> Candidates(List<int> legal, BintSim b)
        {
            var sorted = new List<int>(legal);
            // Sorting by suit * 100 + power groups each suit in rising power, so a run of
            // equivalent cards lies next to each other and the lowest one is met first.
            sorted.Sort((x, y) => (BintTables.Suit[x] * 100 + BintTables.Power[x])
                .CompareTo(BintTables.Suit[y] * 100 + BintTables.Power[y]));
            var kept = new List<int>();
            for (int i = 0; i < sorted.Count; i++)
            {
                int c = sorted[i];
                if (kept.Count > 0)
                {
                    int prev = kept[kept.Count - 1];
                    // Only the last kept card is compared, so a run of three or more collapses to
                    // its lowest card.
                    if (BintTables.Suit[prev] == BintTables.Suit[c] && Equivalent(b, prev, c))
                        continue;
                }
                kept.Add(c);
            }
            return kept;
        }

        /// <summary>
        /// Two same-suit cards are interchangeable when no card of that suit with power strictly
        /// between them is still held by anyone (Owner equal to InDeck) or lies in the current
        /// trick. Example: holding the 5 and 7 of clubs with the 6 already played makes them
        /// equivalent.
        /// </summary>
        static bool Equivalent(BintSim b, int lo, int hi)
        {
            if (lo == Bc.QueenOfSpades || hi == Bc.QueenOfSpades
                || lo == Bc.TenOfDiamonds || hi == Bc.TenOfDiamonds) return false;
            int suit = BintTables.Suit[lo];
            int plo = BintTables.Power[lo], phi = BintTables.Power[hi];
            for (int k = 0; k < 52; k++)
            {
                if (BintTables.Suit[k] != suit) continue;
                int pw = BintTables.Power[k];
                if (pw > plo && pw < phi && b.Owner[k] == InDeck) return false;
            }
            for (int i = 0; i < b.TrickLen; i++)
            {
                int k = b.TrickCards[i];
                if (BintTables.Suit[k] == suit && BintTables.Power[k] > plo && BintTables.Power[k] < phi)
                    return false;
            }
            return true;
        }

        public static int ChoosePlay(BintView v, GameRandom rng)
        {
            var legal = v.LegalPlays();
            if (legal.Count == 1) return legal[0];
            var b = BintSim.FromView(v);
            var candidates = Candidates(legal, b);
            // If collapsing leaves one choice, no simulation is run.
            if (candidates.Count == 1) return candidates[0];
            var ctx = BintCtx.From(v);
            var deal = Deal.Prepare(v, b);
            int samples = Samples(b.TricksLeft);
            var totals = new long[candidates.Count];
            var dst = new BintSim();
            var play = new BintSim();
            for (int s = 0; s < samples; s++)
            {
                deal.Fill(dst, b, v.Me, rng);
                for (int o = 0; o < candidates.Count; o++)
                {
                    play.CopyFrom(dst);
                    play.PlayCard(v.Me, candidates[o]);
                    BintSimPolicy.Rollout(play);
                    totals[o] += play.Eval(ctx);
                }
            }
            int best = 0;
            for (int o = 1; o < candidates.Count; o++)
                if (totals[o] > totals[best]) best = o;
            return candidates[best];
        }

        // Bit 1 reveals the queen, bit 2 the ten, bit 4 declares minus.
        public static BintMove ChooseWindow(BintView v, GameRandom rng)
        {
            bool q = v.CanReveal(Bc.QueenOfSpades);
            bool t = v.CanReveal(Bc.TenOfDiamonds);
            bool m = v.CanMinus;
            if (!q && !t && !m) return BintMove.Ready(v.Me);
            var b = BintSim.FromView(v);
            var ctx = BintCtx.From(v);
            var deal = Deal.Prepare(v, b);
            // All eight subsets of the three flags, in order of how many declarations they make;
            // subsets needing a declaration that is not allowed are skipped both when sampling and
            // when choosing.
            int[] combos = { 0, 1, 2, 4, 3, 5, 6, 7 };
            var totals = new long[8];
            var dst = new BintSim();
            var play = new BintSim();
            for (int s = 0; s < WindowSamples; s++)
            {
                deal.Fill(dst, b, v.Me, rng);
                foreach (int combo in combos)
                {
                    if ((combo & 1) != 0 && !q) continue;
                    if ((combo & 2) != 0 && !t) continue;
                    if ((combo & 4) != 0 && !m) continue;
                    play.CopyFrom(dst);
                    ApplyDeclarations(play, v, (combo & 1) != 0, (combo & 2) != 0, (combo & 4) != 0);
                    BintSimPolicy.Rollout(play);
                    totals[combo] += play.Eval(ctx);
                }
            }
            // best starts at combo 0, doing nothing, which is always allowed and always sampled.
            int best = 0;
            foreach (int combo in combos)
            {
                if ((combo & 1) != 0 && !q) continue;
                if ((combo & 2) != 0 && !t) continue;
                if ((combo & 4) != 0 && !m) continue;
                if (totals[combo] > totals[best]) best = combo;
            }
            // When the best combination holds several declarations, only one move is returned per
            // call, with the queen reveal first.
            if ((best & 1) != 0) return BintMove.Reveal(v.Me, Bc.QueenOfSpades);
            if ((best & 2) != 0) return BintMove.Reveal(v.Me, Bc.TenOfDiamonds);
            if ((best & 4) != 0) return BintMove.Minus(v.Me);
            return BintMove.Ready(v.Me);
        }

        static void ApplyDeclarations(BintSim s, BintView v, bool q, bool t, bool minus)
        {
            int qOwner = q ? v.Me : v.QRev;
            int tOwner = t ? v.Me : v.TRev;
            // Values are 26 and 20 once their card is revealed by any seat, this seat included,
            // and 13 and 10 otherwise.
            s.ValueOf[Bc.QueenOfSpades] = qOwner >= 0 ? 26 : 13;
            s.ValueOf[Bc.TenOfDiamonds] = tOwner >= 0 ? 20 : 10;
            // ids 13 through 25 get weight 2 only when DoubleHearts is on and one seat has
            // revealed both the queen and the ten.
            int mul = v.Options.DoubleHearts && qOwner >= 0 && qOwner == tOwner ? 2 : 1;
            for (int i = 13; i < 26; i++) s.ValueOf[i] = mul;
            if (minus) s.Minus[v.Me] = true;
        }

        public static int[] ChoosePass(BintView v, GameRandom rng)
        {
            int n = v.N, me = v.Me, k = v.PassCount;
            var hand = v.Hand;
            // Only subsets of the most promising cards are simulated.
            var order = BintBot.PassOrder(hand);
            // m = k + 2 top cards are taken, giving C(k + 2, k) subsets; for example k = 3 yields
            // 10 subsets from the top five cards. subsets[0] is always the plain top k.
            int m = Math.Min(hand.Length, k + 2);
            var subsets = new List<int[]>();
            var pick = new int[k];
            Subsets(order, m, k, 0, 0, pick, subsets);
            // A single subset only happens when the hand holds no more than k cards, so there is
            // nothing to compare.
            if (subsets.Count == 1) return subsets[0];
            var ctx = BintCtx.From(v);
            var b0 = BintSim.Blank(v);
            b0.TricksLeft = v.HandSize;
            b0.Turn = v.Leader;
            var known = new bool[52];
            foreach (var c in hand) known[c] = true;
            var pool = new List<int>();
            foreach (var c in Bc.FullDeck(n))
                if (!known[c]) pool.Add(c);
            // Every seat is assumed to hold HandSize cards; the pool must hold at least (n - 1) *
            // HandSize cards.
            int datum = v.HandSize;
            var totals = new long[subsets.Count];
            var b = new BintSim();
            var other = new int[pool.Count];
            var otherHand = new int[n][];
            var otherPick = new int[n][];
            for (int s = 0; s < PassSamples; s++)
            {
                // Fresh Fisher-Yates shuffle of the unseen cards for each sample; opponents then
                // get consecutive slices and are assumed to pass their top PassOrder picks.
                for (int i = 0; i < pool.Count; i++) other[i] = pool[i];
                for (int i = other.Length - 1; i > 0; i--)
                {
                    int j = rng.NextInt(i + 1);
                    int tmp = other[i]; other[i] = other[j]; other[j] = tmp;
                }
                int at = 0;
                for (int seat = 0; seat < n; seat++)
                {
                    if (seat == me) continue;
                    var cards = new int[datum];
                    for (int i = 0; i < datum; i++) cards[i] = other[at++];
                    otherHand[seat] = cards;
                    var o = BintBot.PassOrder(cards);
                    var pk = new int[k];
                    for (int i = 0; i < k; i++) pk[i] = o[i];
                    otherPick[seat] = pk;
                }
                for (int o = 0; o < subsets.Count; o++)
                {
                    // Each subset is tried against the same sampled opponent hands and passes, so
                    // the totals compare like with like.
                    otherPick[me] = subsets[o];
                    b.CopyFrom(b0);
                    for (int seat = 0; seat < n; seat++)
                    {
                        var cards = seat == me ? hand : otherHand[seat];
                        var send = otherPick[seat];
                        int tgt = BintRules.PassTarget(n, seat, v.Dir);
                        foreach (var c in cards)
                        {
                            bool s2 = false;
                            foreach (var p in send) if (p == c) { s2 = true; break; }
                            // Passed cards go to the seat's pass target; the rest stay with the
                            // seat.
                            b.Owner[c] = s2 ? tgt : seat;
                        }
                    }
                    for (int seat = 0; seat < n; seat++) b.Left[seat] = datum;
                    BintSimPolicy.Rollout(b);
                    totals[o] += b.Eval(ctx);
                }
            }
            int best = 0;
            for (int o = 1; o < subsets.Count; o++)
                if (totals[o] > totals[best]) best = o;
            return subsets[best];
        }

        /// <summary>
        /// Recursive k-of-m combinations in position order. The loop bound leaves room for the
        /// picks still needed: with m = 5 and k = 3, depth 0 tries positions 0 to 2 only.
        /// </summary>
        static void Subsets(int[] order, int m, int k, int from, int depth, int[] pick, List<int[]> into)
        {
            if (depth == k)
            {
                into.Add((int[])pick.Clone());
                return;
            }
            for (int i = from; i <= m - (k - depth); i++)
            {
                pick[depth] = order[i];
                Subsets(order, m, k, i + 1, depth + 1, pick, into);
            }
        }

        sealed class Deal
        {
            /// <summary>
            /// Unknown and UnknownCount list cards still held by someone whose holder is not known.
            /// Up to eight cards are pinned in KnownCard and KnownSeat. Work, Order and Need are
            /// scratch space for each attempt. Left is each seat's count of hidden cards after the
            /// pinned ones are taken off.
            /// </summary>
            public int[] Unknown;          // cards whose holder is still open
            public int UnknownCount;
            public int Known;              // number of cards whose holder the bot knows
            public int[] KnownCard = new int[8];
            public int[] KnownSeat = new int[8];
            public int[] Work;
            public int[] Need = new int[5];
            public int[] Order;
            public int[] Left = new int[5];

            public static Deal Prepare(BintView v, BintSim b)
            {
                var d = new Deal { Unknown = new int[52], Work = new int[52], Order = new int[52] };
                int me = v.Me;
                var known = new bool[52];
                // Cards this seat passed are known to be with the receiver once passing is over
                // and the pass direction is not None.
                if (v.Dir != PassDir.None && (v.Phase == BintPhase.Window || v.Phase == BintPhase.Play))
                {
                    int target = BintRules.PassTarget(v.N, me, v.Dir);
                    if (target != me)
                        foreach (var c in v.PassMine) d.AddKnown(b, known, c, target);
                }
                if (v.QRev >= 0 && v.QRev != me) d.AddKnown(b, known, Bc.QueenOfSpades, v.QRev);
                if (v.TRev >= 0 && v.TRev != me) d.AddKnown(b, known, Bc.TenOfDiamonds, v.TRev);
                for (int s = 0; s < v.N; s++) d.Left[s] = b.Left[s];
                // Pinned cards use up a share of their seat's count, so random dealing fills only
                // the remaining slots.
                for (int i = 0; i < d.Known; i++) d.Left[d.KnownSeat[i]]--;
                for (int c = 0; c < 52; c++)
                    if (b.Owner[c] == InDeck && !known[c])
                        d.Unknown[d.UnknownCount++] = c;
                return d;
            }

            void AddKnown(BintSim b, bool[] known, int card, int seat)
            {
                // Cards already played, duplicates and anything past eight pins are ignored.
                if (b.Owner[card] != InDeck || known[card] || Known >= 8) return;
                known[card] = true;
                KnownCard[Known] = card;
                KnownSeat[Known] = seat;
                Known++;
            }

            bool TryDeal(BintSim b, int n, int me, GameRandom rng, bool follow)
            {
                // This seat gets 0 slots because its own cards are already placed in b.
                for (int i = 0; i < n; i++) Need[i] = i == me ? 0 : Left[i];
                for (int i = 0; i < UnknownCount; i++) Work[i] = Unknown[i];
                for (int i = UnknownCount - 1; i > 0; i--)
                {
                    int j = rng.NextInt(i + 1);
                    int tmp = Work[i]; Work[i] = Work[j]; Work[j] = tmp;
                }
                // Cards with the fewest possible holders are placed first.
                int count = 0;
                // Cards are grouped by how many seats may hold them, fewest first, in shuffled
                // order within each group; since poss never exceeds n - 1, every unknown card
                // lands in Order exactly once.
                for (int fill = 0; fill <= n; fill++)
                    for (int i = 0; i < UnknownCount; i++)
                    {
                        int card = Work[i];
                        int poss = 0;
                        for (int seat = 0; seat < n; seat++)
                        {
                            if (seat == me) continue;
                            if (follow && b.Void[seat * 4 + BintTables.Suit[card]]) continue;
                            poss++;
                        }
                        if (poss == fill) Order[count++] = card;
                    }
                bool ok = true;
                for (int i = 0; i < count; i++)
                {
                    int card = Order[i], s = BintTables.Suit[card];
                    int poss = 0;
                    for (int seat = 0; seat < n; seat++)
                    {
                        if (seat == me || Need[seat] <= 0) continue;
                        if (follow && b.Void[seat * 4 + s]) continue;
                        poss += Need[seat];
                    }
                    // With voids respected, a card that no seat can take fails the attempt. On the
                    // unrestricted attempt it goes to seat 0, or to seat 1 when this seat is 0.
                    if (poss == 0)
                    {
                        if (follow) { ok = false; break; }
                        b.Owner[card] = me == 0 ? 1 : 0;
                    }
                    else
                    {
                        // The seat is drawn in proportion to its open slots. Example: Need of 3, 1
                        // and 2 for seats 1 to 3 gives poss 6; pick 4 passes seat 1 (4 becomes 1)
                        // and seat 2 (1 becomes 0), then lands on seat 3.
                        int pick = rng.NextInt(poss);
                        for (int seat = 0; seat < n; seat++)
                        {
                            if (seat == me || Need[seat] <= 0) continue;
                            if (follow && b.Void[seat * 4 + s]) continue;
                            if (pick < Need[seat]) { b.Owner[card] = seat; Need[seat]--; break; }
                            pick -= Need[seat];
                        }
                    }
                }
                return ok;
            }

            public void Fill(BintSim dst, BintSim b, int me, GameRandom rng)
            {
                dst.CopyFrom(b);
                for (int i = 0; i < Known; i++) dst.Owner[KnownCard[i]] = KnownSeat[i];
                int n = b.N;
                // Every attempt reassigns all unknown cards from scratch. The first six respect
                // known voids; the seventh ignores them and always succeeds.
                for (int attempt = 0; attempt < 7; attempt++)
                {
                    if (TryDeal(dst, n, me, rng, attempt < 6)) return;
                }
            }
        }
    }
}
