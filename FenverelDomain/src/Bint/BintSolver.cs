/*
 * Scores and plays out hearts-style card positions for computer opponents. BintCtx.From turns a
 * view into a scoring context: seat totals, rule options, and weights that favour hurting the
 * opponent with the lowest total. BintSim.FromView rebuilds card ownership from the view,
 * replaying finished tricks to learn who took which point cards and who has shown a void. CopyFrom
 * lets a caller reset a working copy cheaply. BintSimPolicy.Rollout then plays out the rest of the
 * round with the greedy Pick heuristics, and Eval turns the finished round into one number from
 * Me's side, where higher is better.
 */
using System;

namespace Fenverel.Domain.Bint {
    /// <summary>
    /// Scoring context for one evaluation; From fixes every field except Delta, which every Eval
    /// call overwrites.
    /// </summary>
    internal sealed class BintCtx {
        public int N;
        public int Me;
        public int Limit;
        public bool EndOnReach;
        public bool FullCollection;
        public int CollectionPoints;
        public int MinusReward;
        public int MinusPenalty;
        public int NoTrickBonus;
        public bool Fasl;
        public bool FaslScoresAll;
        /// <summary>
        /// The arrays are sized for five seats, and only the first N entries are used.
        /// </summary>
        public bool[] FaslSeat = new bool[5];
        public int[] Totals = new int[5];
        public int[] Weight = new int[5];
        public int[] Delta = new int[5];

        /// <summary>
        /// Eval returns plus or minus Win when the round decides the game. Otherwise DeltaWeight,
        /// RivalTop and RivalOther weight my own round points and each opponent's.
        /// </summary>
        public const long Win = 6000L;
        public const int DeltaWeight = 100;
        public const int RivalTop = 60;
        public const int RivalOther = 15;

        public static BintCtx From(BintView v) {
            BintOptions opt = v.Options;
            BintCtx ctx = new BintCtx {
                N = v.N, Me = v.Me, Limit = v.Limit, EndOnReach = opt.EndOnReach,
                FullCollection = opt.FullCollection, CollectionPoints = opt.CollectionPoints,
                MinusReward = opt.MinusReward, MinusPenalty = opt.MinusPenalty,
                NoTrickBonus = opt.NoTrickBonus, Fasl = v.Fasl, FaslScoresAll = opt.FaslScoresAll
            };
            for (int s = 0; s < v.N; s++) ctx.Totals[s] = v.Totals[s];
            foreach (int s in v.FaslSeats) ctx.FaslSeat[s] = true;
            // The rival is the opponent with the lowest total, and the first such seat on ties
            // because the comparison is strict. For example, Me=0 and totals 40,20,20,70 make seat
            // 1 the rival with weight 60, while seats 2 and 3 get 15.
            int rival = -1;
            for (int s = 0; s < v.N; s++) {
                if (s == v.Me) continue;
                if (rival < 0 || ctx.Totals[s] < ctx.Totals[rival]) rival = s;
            }
            for (int s = 0; s < v.N; s++)
                ctx.Weight[s] = s == v.Me ? 0 : s == rival ? RivalTop : RivalOther;
            return ctx;
        }
    }

    /// <summary>
    /// Compact mutable card state for playouts. Owner holds a seat number, -1 for cards out of
    /// play, or -3 for unseen cards whose holder is unknown. Void is indexed seat*4+suit. Buf and
    /// OthersHi are scratch space for Pick.
    /// </summary>
    internal sealed class BintSim {
        public int N;
        public int TrickLen;
        public int Turn;
        public int TricksLeft;
        public int PcAll;
        public bool Moon;
        public readonly int[] Owner = new int[52];
        public readonly int[] Left = new int[5];
        public readonly bool[] Void = new bool[20];
        public readonly int[] TrickSeats = new int[5];
        public readonly int[] TrickCards = new int[5];
        public readonly int[] Tricks = new int[5];
        public readonly int[] Pts = new int[5];
        public readonly int[] Hearts = new int[5];
        public readonly bool[] HasQ = new bool[5];
        public readonly bool[] HasT = new bool[5];
        public readonly int[] PcTaken = new int[5];
        public readonly bool[] Minus = new bool[5];
        public readonly int[] ValueOf = new int[52];
        public readonly int[] Buf = new int[52];
        public readonly int[] OthersHi = new int[64];

        /// <summary>
        /// Copies all game state but not the scratch arrays Buf and OthersHi, which are refilled
        /// before each use. This lets a fixed root be restored into one working object without
        /// allocating.
        /// </summary>
        public void CopyFrom(BintSim o) {
            N = o.N;
            Array.Copy(o.Owner, Owner, 52);
            Array.Copy(o.Left, Left, 5);
            Array.Copy(o.Void, Void, 20);
            Array.Copy(o.TrickSeats, TrickSeats, 5);
            Array.Copy(o.TrickCards, TrickCards, 5);
            TrickLen = o.TrickLen;
            Turn = o.Turn;
            TricksLeft = o.TricksLeft;
            Array.Copy(o.Tricks, Tricks, 5);
            Array.Copy(o.Pts, Pts, 5);
            Array.Copy(o.Hearts, Hearts, 5);
            Array.Copy(o.HasQ, HasQ, 5);
            Array.Copy(o.HasT, HasT, 5);
            Array.Copy(o.PcTaken, PcTaken, 5);
            PcAll = o.PcAll;
            Array.Copy(o.Minus, Minus, 5);
            Array.Copy(o.ValueOf, ValueOf, 52);
            Moon = o.Moon;
        }

        /// <summary>
        /// Starts with every card out of play (-1) and fixes each card's point value. Only hearts
        /// (suit 1), the queen of spades and the ten of diamonds can carry value, and Take relies
        /// on this.
        /// </summary>
        public static BintSim Blank(BintView v) {
            BintSim sim = new BintSim { N = v.N };
            for (int card = 0; card < 52; card++) sim.Owner[card] = -1;
            for (int card = 0; card < 52; card++) {
                sim.ValueOf[card] = card == Bc.QueenOfSpades ? v.QueenValue
                    : card == Bc.TenOfDiamonds ? v.TenValue
                    : BintTables.Suit[card] == 1 ? v.HeartValue : 0;
            }
            for (int s = 0; s < v.N; s++) sim.Minus[s] = v.Minus[s];
            sim.Moon = v.Options.FullCollection;
            return sim;
        }

        /// <summary>
        /// The order matters: all deck cards start unseen (-3), logged cards are then marked
        /// played, and my hand overrides both. Any card not in the log or my hand therefore stays
        /// unseen.
        /// </summary>
        public static BintSim FromView(BintView v) {
            BintSim sim = Blank(v);
            int n = v.N;
            foreach (int card in Bc.FullDeck(n)) sim.Owner[card] = -3;
            foreach (int card in v.LogCards) sim.Owner[card] = -1;
            foreach (int card in v.Hand) sim.Owner[card] = v.Me;
            for (int s = 0; s < n; s++) sim.Left[s] = v.Counts[s];

            // Integer division keeps only complete tricks; for example, 4 seats and 10 logged
            // cards give done = 2.
            int done = v.LogCards.Length / n;
            for (int t = 0; t < done; t++) {
                int first = t * n;
                int led = BintTables.Suit[v.LogCards[first]];
                int best = 0;
                // The highest Power in the led suit wins the trick, and any off-suit card shows
                // that its seat is void in the led suit.
                for (int i = 0; i < n; i++) {
                    int card = v.LogCards[first + i];
                    if (BintTables.Suit[card] != led) {
                        sim.Void[v.LogSeats[first + i] * 4 + led] = true;
                    } else if (BintTables.Suit[v.LogCards[first + best]] != led
                               || BintTables.Power[card] > BintTables.Power[v.LogCards[first + best]]) {
                        best = i;
                    }
                }
                int winner = v.LogSeats[first + best];
                // Completed tricks are scored from scratch here because Blank starts with zero
                // points; trick counts come from TricksWon rather than from this replay.
                for (int i = 0; i < n; i++) sim.Take(winner, v.LogCards[first + i]);
            }

            // The trick in progress is copied without scoring, and its first card sets the led
            // suit.
            for (int i = 0; i < v.TrickCards.Length; i++) {
                sim.TrickCards[i] = v.TrickCards[i];
                sim.TrickSeats[i] = v.TrickSeats[i];
                int led = BintTables.Suit[v.TrickCards[0]];
                if (BintTables.Suit[v.TrickCards[i]] != led) sim.Void[v.TrickSeats[i] * 4 + led] = true;
            }
            sim.TrickLen = v.TrickCards.Length;
            // Outside the Play phase, the leader is the seat that moves next.
            sim.Turn = v.Phase == BintPhase.Play ? v.Turn : v.Leader;
            sim.TricksLeft = v.HandSize - done;
            for (int s = 0; s < n; s++) sim.Tricks[s] = v.TricksWon[s];
            return sim;
        }

        /// <summary>
        /// Credits a won card's value, and zero-valued cards change nothing. Because of how Blank
        /// fills ValueOf, any valued card that is neither a heart nor the queen must be the ten of
        /// diamonds.
        /// </summary>
        private void Take(int seat, int card) {
            int value = ValueOf[card];
            if (value <= 0) return;
            Pts[seat] += value;
            PcTaken[seat]++;
            PcAll++;
            if (BintTables.Suit[card] == 1) { Hearts[seat]++; return; }
            if (card == Bc.QueenOfSpades) { HasQ[seat] = true; return; }
            HasT[seat] = true;
        }

        /// <summary>
        /// Plays a card from seat and records a void when the card doesn't follow suit. On the Nth
        /// card it scores the trick to the highest led-suit card, gives that seat the lead and
        /// resets TrickLen. TrickSeats and TrickCards are overwritten rather than cleared.
        /// </summary>
        public void PlayCard(int seat, int card) {
            Owner[card] = -1;
            Left[seat]--;
            if (TrickLen > 0) {
                int led = BintTables.Suit[TrickCards[0]];
                if (BintTables.Suit[card] != led) Void[seat * 4 + led] = true;
            }
            TrickSeats[TrickLen] = seat;
            TrickCards[TrickLen] = card;
            TrickLen++;
            if (TrickLen < N) {
                Turn = (seat + 1) % N;
                return;
            }
            int ledSuit = BintTables.Suit[TrickCards[0]];
            int best = 0;
            for (int i = 1; i < N; i++) {
                if (BintTables.Suit[TrickCards[i]] == ledSuit && BintTables.Power[TrickCards[i]] > BintTables.Power[TrickCards[best]])
                    best = i;
            }
            int winner = TrickSeats[best];
            for (int i = 0; i < N; i++) Take(winner, TrickCards[i]);
            Tricks[winner]++;
            TricksLeft--;
            TrickLen = 0;
            Turn = winner;
        }

        /// <summary>
        /// When full collection is on and at least MoonMin point cards have fallen, returns the
        /// seat that has taken every one of them; otherwise returns -1. For example, PcAll 7 with
        /// PcTaken[2] 7 returns 2.
        /// </summary>
        public int Attacker() {
            if (!Moon || PcAll < BintSimPolicy.MoonMin) return -1;
            for (int s = 0; s < N; s++)
                if (PcTaken[s] == PcAll) return s;
            return -1;
        }

        /// <summary>
        /// Lower round points are better, so my Delta is negated while opponents' Deltas are added.
        /// </summary>
        public long Eval(BintCtx ctx) {
            int n = N;
            int collector = -1;
            // A seat holding all 13 hearts plus the queen and the ten gets -CollectionPoints, and
            // every other seat gets +CollectionPoints. This overrides all other scoring rules.
            if (ctx.FullCollection) {
                for (int s = 0; s < n; s++)
                    if (HasQ[s] && HasT[s] && Hearts[s] == 13) collector = s;
            }
            for (int s = 0; s < n; s++) {
                // A minus seat gets -MinusReward for taking no tricks, and otherwise its points
                // plus MinusPenalty. For example, MinusPenalty 20 and 9 points give 29.
                int delta;
                if (collector >= 0) delta = s == collector ? -ctx.CollectionPoints : ctx.CollectionPoints;
                else if (Minus[s]) delta = Tricks[s] == 0 ? -ctx.MinusReward : Pts[s] + ctx.MinusPenalty;
                else if (Tricks[s] == 0 && ctx.NoTrickBonus > 0) delta = -ctx.NoTrickBonus;
                else delta = Pts[s];
                ctx.Delta[s] = delta;
            }

            int me = ctx.Me;
            if (ctx.Fasl) {
                if (!ctx.FaslSeat[me]) return -BintCtx.DeltaWeight * ctx.Delta[me];
                int low = int.MaxValue, lowCount = 0;
                for (int s = 0; s < n; s++) {
                    if (!ctx.FaslSeat[s]) continue;
                    int total = ctx.Totals[s] + ctx.Delta[s];
                    if (total < low) { low = total; lowCount = 1; }
                    else if (total == low) lowCount++;
                }
                if (ctx.Totals[me] + ctx.Delta[me] != low) return -BintCtx.Win;
                if (lowCount == 1) return BintCtx.Win;
                return -BintCtx.DeltaWeight * ctx.Delta[me];
            }

            int high = int.MinValue, lowest = int.MaxValue, lowestCount = 0;
            for (int s = 0; s < n; s++) {
                int total = ctx.Totals[s] + ctx.Delta[s];
                if (total > high) high = total;
                if (total < lowest) { lowest = total; lowestCount = 1; }
                else if (total == lowest) lowestCount++;
            }
            // The game ends when the limit is reached, or passed if EndOnReach is off. A shared
            // lowest total splits the win: one lowest seat gets Win, two get 0, three get -2000,
            // and four get -3000.
            if (ctx.EndOnReach ? high >= ctx.Limit : high > ctx.Limit) {
                if (ctx.Totals[me] + ctx.Delta[me] != lowest) return -BintCtx.Win;
                return BintCtx.Win * (2 - lowestCount) / lowestCount;
            }
            long score = -(long)BintCtx.DeltaWeight * ctx.Delta[me];
            for (int s = 0; s < n; s++)
                if (s != me) score += (long)ctx.Weight[s] * ctx.Delta[s];
            return score;
        }
    }

    /// <summary>
    /// Greedy per-seat heuristics that finish a round quickly; each choice reads only BintSim
    /// state.
    /// </summary>
    internal static class BintSimPolicy {
        public const int MoonMin = 6;
        /// <summary>
        /// Lcm scales Lead's numerator before the integer division by 1 + higher.
        /// </summary>
        private const long Lcm = 360360L;

        /// <summary>
        /// Plays until no tricks remain, and stops early if the seat to move owns no card. Cards
        /// still at -3 are never chosen, because Pick only takes cards whose Owner is the seat.
        /// </summary>
        public static void Rollout(BintSim s) {
            while (s.TricksLeft > 0) {
                int seat = s.Turn;
                int card = Pick(s, seat);
                if (card < 0) return;
                s.PlayCard(seat, card);
            }
        }

        public static int Pick(BintSim s, int seat) {
            int[] suit = BintTables.Suit;
            int[] power = BintTables.Power;
            int[] buf = s.Buf;
            int count = 0;
            // led is -1 when leading. Buf first gets the led-suit cards, and only when there are
            // none the whole hand, which makes the play a discard.
            int led = s.TrickLen == 0 ? -1 : suit[s.TrickCards[0]];

            if (led >= 0) {
                for (int card = 0; card < 52; card++)
                    if (s.Owner[card] == seat && suit[card] == led) buf[count++] = card;
            }
            bool following = count > 0;
            if (!following) {
                count = 0;
                for (int card = 0; card < 52; card++)
                    if (s.Owner[card] == seat) buf[count++] = card;
            }
            if (count == 0) return -1;
            if (count == 1) return buf[0];

            // Cases are handled in order: lead, discard, then follow. The seat currently shooting
            // for all points uses its own branches.
            int attacker = s.Attacker();
            if (led < 0) {
                if (attacker != seat) return Lead(s, seat, count);
                return LeadMoon(s, seat, count);
            }
            if (!following) {
                // On a discard the shooter throws its lowest-value, lowest card. Anyone else sheds
                // the card with the highest ValueOf*100+Power, so point cards go before plain
                // cards.
                if (attacker == seat) return DumpLow(s, count);
                int dump = -1;
                int dumpScore = int.MinValue;
                for (int i = 0; i < count; i++) {
                    int card = buf[i];
                    int score = s.ValueOf[card] * 100 + power[card];
                    if (score > dumpScore) { dumpScore = score; dump = card; }
                }
                return dump;
            }

            // high is the best led-suit power so far, trickPts is the points already in the trick,
            // and after is the number of seats still to play.
            int high = 0;
            int trickPts = 0;
            for (int i = 0; i < s.TrickLen; i++) {
                int card = s.TrickCards[i];
                if (suit[card] == led && power[card] > high) high = power[card];
                trickPts += s.ValueOf[card];
            }
            int after = s.N - 1 - s.TrickLen;
            if (attacker == seat) return FollowMoon(s, count, high, after);

            bool canDuck = false;
            for (int i = 0; i < count; i++)
                if (power[buf[i]] < high) canDuck = true;

            // Against a shooter, when the trick already holds points, this seat wins it with the
            // cheapest non-point card that beats high, so the points land away from the shooter.
            if (attacker >= 0 && trickPts > 0) {
                int stopper = -1;
                for (int i = 0; i < count; i++) {
                    int card = buf[i];
                    if (power[card] > high && s.ValueOf[card] == 0) {
                        if (stopper < 0 || power[card] < power[stopper]) stopper = card;
                    }
                }
                if (stopper >= 0) return stopper;
            }

            // When ducking is possible, the highest card under high scores best (1000+p), and
            // otherwise the lowest overtaker. When forced to win, the last seat plays high and the
            // others play low, both avoiding point cards. For example, high 10 with cards 4, 8 and
            // 12 scores 1004, 1008 and 488, so 8 is played.
            int best = -1;
            int bestScore = int.MinValue;
            bool minus = s.Minus[seat];
            for (int i = 0; i < count; i++) {
                int card = buf[i];
                int p = power[card];
                int score;
                if (canDuck) score = p < high ? 1000 + p : 500 - p;
                else if (after == 0) score = 500 - s.ValueOf[card] * 20 + p;
                else score = 500 - s.ValueOf[card] * 20 - p;
                // A minus seat is rewarded for taking no tricks, so winning cards lose a further
                // 2000 whenever it could duck.
                if (minus && p >= high && canDuck) score -= 2000;
                if (score > bestScore) { bestScore = score; best = card; }
            }
            return best;
        }

        /// <summary>
        /// Takes the lowest ValueOf*100+Power, so a low non-point card goes first. This keeps the
        /// shooter's discards from sending point cards into other seats' tricks.
        /// </summary>
        private static int DumpLow(BintSim s, int count) {
            int best = -1;
            int bestScore = int.MaxValue;
            for (int i = 0; i < count; i++) {
                int card = s.Buf[i];
                int score = s.ValueOf[card] * 100 + BintTables.Power[card];
                if (score < bestScore) { bestScore = score; best = card; }
            }
            return best;
        }

        /// <summary>
        /// The shooter ducks with its lowest card when it can't beat high. With seats still to play
        /// it uses its highest winner to hold the trick, and as the last player its lowest winner
        /// is enough.
        /// </summary>
        private static int FollowMoon(BintSim s, int count, int high, int remaining) {
            int[] power = BintTables.Power;
            int highestWinner = -1;
            int lowestWinner = -1;
            int lowest = -1;
            for (int i = 0; i < count; i++) {
                int card = s.Buf[i];
                if (lowest < 0 || power[card] < power[lowest]) lowest = card;
                if (power[card] > high) {
                    if (highestWinner < 0 || power[card] > power[highestWinner]) highestWinner = card;
                    if (lowestWinner < 0 || power[card] < power[lowestWinner]) lowestWinner = card;
                }
            }
            if (highestWinner < 0) return lowest;
            if (remaining != 0) return highestWinner;
            return lowestWinner;
        }

        /// <summary>
        /// Counts cards held by other known seats at index suit*16+power, then suffix-sums each
        /// suit so that hi[suit*16+p] counts those with power p or more. OthersHi[suit*16+p+1] is
        /// therefore how many beat a card of power p. Unseen (-3) and played cards are not counted.
        /// </summary>
        private static void FillHigher(BintSim s, int seat) {
            int[] hi = s.OthersHi;
            Array.Clear(hi, 0, 64);
            for (int card = 0; card < 52; card++) {
                if (s.Owner[card] >= 0 && s.Owner[card] != seat)
                    hi[BintTables.Suit[card] * 16 + BintTables.Power[card]]++;
            }
            for (int su = 0; su < 4; su++)
                for (int p = 13; p >= 2; p--)
                    hi[su * 16 + p] += hi[su * 16 + p + 1];
        }

        /// <summary>
        /// The shooter leads first a card no known holder can beat (+1000), then prefers hearts
        /// (+50), then the highest power.
        /// </summary>
        private static int LeadMoon(BintSim s, int seat, int count) {
            FillHigher(s, seat);
            int best = -1;
            int bestScore = int.MinValue;
            for (int i = 0; i < count; i++) {
                int card = s.Buf[i];
                int su = BintTables.Suit[card];
                int p = BintTables.Power[card];
                int score = (s.OthersHi[su * 16 + p + 1] == 0 ? 1000 : 0) + (su == 1 ? 50 : 0) + p;
                if (score > bestScore) { bestScore = score; best = card; }
            }
            return best;
        }

        /// <summary>
        /// Picks the lowest score. A card that many others can beat divides the numerator more and
        /// is led first, while point value and known voids in its suit raise the score. For
        /// example, a plain card with no voids and 3 higher cards out scores 3*Lcm/4*100+p, below a
        /// sure winner's 3*Lcm*100+p. A minus seat uses a flat 100.
        /// </summary>
        private static int Lead(BintSim s, int seat, int count) {
            FillHigher(s, seat);
            bool minus = s.Minus[seat];
            int best = -1;
            long bestScore = long.MaxValue;
            for (int i = 0; i < count; i++) {
                int card = s.Buf[i];
                int su = BintTables.Suit[card];
                int p = BintTables.Power[card];
                int higher = s.OthersHi[su * 16 + p + 1];
                int voids = 0;
                for (int o = 0; o < s.N; o++)
                    if (o != seat && s.Void[o * 4 + su]) voids++;
                long score = (minus ? 100 : s.ValueOf[card] + 3 + 4 * voids) * Lcm / (1 + higher) * 100L + p;
                if (score < bestScore) { bestScore = score; best = card; }
            }
            return best;
        }
    }
}
