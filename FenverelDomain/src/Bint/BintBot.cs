/*
 * Picks a move for a computer seat from its view of the game, routing by phase and by level.
 * Choose is the entry point: it returns null whenever this seat has nothing to do, and otherwise
 * hands off to the pass, window or play chooser. Hard level passes every decision to BintHardBot.
 * Easy and normal score cards with hand-written rules plus a little noise from the shared
 * GameRandom. Every scored list is sorted with ties broken by card id, so the same random draws
 * always give the same choice.
 */
using System;
using System.Collections.Generic;

namespace Fenverel.Domain.Bint
{
    public static class BintBot
    {
        /// <summary>
        /// Margin below the limit at which WantsMinus turns cautious, compared against this seat's
        /// running total.
        /// </summary>
        const double NearEnd = 25;
        const int EasyRandomPercent = 40;
        const int EasyPassNoise = 20;
        const int EasyRevealPercent = 20;
        const int EasyMinusPercent = 10;

        public static BintMove Choose(BintView v, BotLevel level, GameRandom rng)
        {
            switch (v.Phase)
            {
                case BintPhase.Pass:
                    // Each branch returns null once this seat has already acted in the phase, so a
                    // caller can poll Choose repeatedly without producing duplicate moves.
                    if (v.PassConfirmed[v.Me]) return null;
                    return BintMove.Pass(v.Me, ChoosePass(v, level, rng));
                case BintPhase.Window:
                    if (v.Ready[v.Me]) return null;
                    return ChooseWindow(v, level, rng);
                case BintPhase.Play:
                    if (v.Turn != v.Me) return null;
                    // When Sawa is allowed it is always taken ahead of playing a card.
                    if (v.CanSawa) return BintMove.Sawa(v.Me);
                    return BintMove.Play(v.Me, ChoosePlay(v, level, rng));
                case BintPhase.RoundOver:
                    return BintMove.Next(v.Me);
            }
            return null;
        }

        /// <summary>
        /// Higher scores mean the card should be passed sooner; most cards score their power. len
        /// counts the whole hand, so len[Spade] - 1 is the number of spades besides the queen.
        /// Example: holding the queen with only 3 and 5 of spades gives 2 &lt;= 3, so the queen
        /// scores 60. With five other spades she scores 25, because enough low spades remain to
        /// duck under her.
        /// </summary>
        static double PassScore(int[] hand, int[] len, bool holdsQ, int c)
        {
            var s = Kc.Suit(c);
            int r = Bc.Power(c);
            double score = r;
            if (c == Bc.QueenOfSpades)
                score = len[(int)Suit.Spade] - 1 <= 3 ? 60 : 25;
            else if (c == Bc.TenOfDiamonds)
                score = len[(int)Suit.Diamond] - 1 <= 3 ? 55 : 22;
            else if (s == Suit.Spade && r > 12)
                score = holdsQ && len[(int)Suit.Spade] - 1 <= 3 ? 38 : r;
            else if (s == Suit.Heart && r >= 11)
                score = r * 1.8;
            else if (s == Suit.Diamond && r > 10 && len[(int)Suit.Diamond] <= 3)
                score = r * 1.4;
            // Cards in a suit of two or fewer get a bonus that pushes toward voiding that suit;
            // the queen and ten are left out so their fixed scores stand.
            if (len[(int)s] <= 2 && c != Bc.QueenOfSpades && c != Bc.TenOfDiamonds)
                score += 6;
            return score;
        }

        /// <summary>
        /// Deterministic version of the normal pass ranking, with no noise: the whole hand in
        /// descending score, ties going to the lower id. BintHardBot uses it to build its own pass
        /// candidates and to guess what opponents would pass.
        /// </summary>
        internal static int[] PassOrder(int[] hand)
        {
            var len = new int[4];
            foreach (var c in hand) len[(int)Kc.Suit(c)]++;
            bool holdsQ = Array.IndexOf(hand, Bc.QueenOfSpades) >= 0;
            var pairs = new List<KeyValuePair<double, int>>();
            foreach (var c in hand)
                pairs.Add(new KeyValuePair<double, int>(PassScore(hand, len, holdsQ, c), c));
            pairs.Sort((a, b) => {
                int x = b.Key.CompareTo(a.Key);
                return x == 0 ? a.Value.CompareTo(b.Value) : x;
            });
            var order = new int[pairs.Count];
            for (int i = 0; i < order.Length; i++) order[i] = pairs[i].Value;
            return order;
        }

        public static int[] ChoosePass(BintView v, BotLevel level, GameRandom rng)
        {
            if (level == BotLevel.Hard) return BintHardBot.ChoosePass(v, rng);
            var hand = v.Hand;
            var len = new int[4];
            foreach (var c in hand) len[(int)Kc.Suit(c)]++;
            bool holdsQ = Array.IndexOf(hand, Bc.QueenOfSpades) >= 0;
            var scored = new List<KeyValuePair<double, int>>();
            foreach (var c in hand)
            {
                // Easy ignores suit shape and ranks by power plus wide noise. Normal adds noise
                // from NextInt(4), which is enough to swap cards whose scores are close but leaves
                // the big gaps, such as 60 for a short queen, in place.
                double score = level == BotLevel.Easy
                    ? Bc.Power(c) + rng.NextInt(EasyPassNoise)
                    : PassScore(hand, len, holdsQ, c) + rng.NextInt(4);
                scored.Add(new KeyValuePair<double, int>(score, c));
            }
            scored.Sort((a, b) => {
                int x = b.Key.CompareTo(a.Key);
                return x == 0 ? a.Value.CompareTo(b.Value) : x;
            });
            // The hand must hold at least PassCount cards; the top PassCount scores are passed.
            int n = v.PassCount;
            var result = new int[n];
            for (int i = 0; i < n; i++) result[i] = scored[i].Value;
            return result;
        }

        static BintMove ChooseWindow(BintView v, BotLevel level, GameRandom rng)
        {
            if (level == BotLevel.Hard) return BintHardBot.ChooseWindow(v, rng);
            if (level == BotLevel.Easy)
            {
                if (v.CanReveal(Bc.QueenOfSpades) && rng.NextInt(100) < EasyRevealPercent)
                    return BintMove.Reveal(v.Me, Bc.QueenOfSpades);
                if (v.CanReveal(Bc.TenOfDiamonds) && rng.NextInt(100) < EasyRevealPercent)
                    return BintMove.Reveal(v.Me, Bc.TenOfDiamonds);
                if (v.CanMinus && rng.NextInt(100) < EasyMinusPercent)
                    return BintMove.Minus(v.Me);
                return BintMove.Ready(v.Me);
            }
            // Normal level: counts the low cards that could duck under the queen (spades below
            // power 12) or the ten (diamonds below power 10); four or more justify revealing. Each
            // call returns a single move, checked in the order queen, ten, minus, then Ready.
            var hand = v.Hand;
            int lowSpade = 0, midDiamond = 0;
            foreach (var c in hand)
            {
                if (Kc.Suit(c) == Suit.Spade && Bc.Power(c) < 12) lowSpade++;
                if (Kc.Suit(c) == Suit.Diamond && Bc.Power(c) < 10) midDiamond++;
            }
            if (v.CanReveal(Bc.QueenOfSpades) && lowSpade >= 4)
                return BintMove.Reveal(v.Me, Bc.QueenOfSpades);
            if (v.CanReveal(Bc.TenOfDiamonds) && midDiamond >= 4)
                return BintMove.Reveal(v.Me, Bc.TenOfDiamonds);
            if (v.CanMinus && WantsMinus(v, level))
                return BintMove.Minus(v.Me);
            return BintMove.Ready(v.Me);
        }

        public static bool WantsMinus(BintView v, BotLevel level)
        {
            if (level == BotLevel.Easy) return false;
            var o = v.Options;
            // Declaring minus is only worth considering when its reward beats the bonus for simply
            // taking no tricks.
            if (o.MinusReward <= o.NoTrickBonus) return false;
            int top = 0, second = 0;
            var len = new int[4];
            foreach (var c in v.Hand)
            {
                int r = Bc.Power(c);
                if (r >= 11) top++;
                else if (r >= 9) second++;
                len[(int)Kc.Suit(c)]++;
            }
            int voids = 0;
            for (int s = 0; s < 4; s++) if (len[s] == 0) voids++;
            // nearEnd tightens the test: either this seat is within NearEnd points of the limit,
            // or failing a minus costs more than succeeding earns.
            bool nearEnd = v.Totals[v.Me] >= v.Limit - NearEnd || o.MinusPenalty > o.MinusReward;
            // Any card of power 11 or more always rules minus out. Otherwise nearEnd allows no
            // cards of power 9 or 10; normally one is allowed, or two when a suit is void.
            // Example: one 10, no higher cards and a void gives second = 1, so the result is true
            // unless nearEnd.
            if (top > 0) return false;
            if (nearEnd) return second == 0;
            return second <= 1 || (second <= 2 && voids >= 1);
        }

        sealed class Know
        {
            public bool[] Unseen = new bool[52];
        }

        /// <summary>
        /// Marks as unseen every card of this seat count's deck that is neither in the hand nor in
        /// LogCards. For five seats the two removed cards are never unseen.
        /// </summary>
        static Know Learn(BintView v)
        {
            var k = new Know();
            foreach (var c in Bc.FullDeck(v.N)) k.Unseen[c] = true;
            foreach (var c in v.Hand) k.Unseen[c] = false;
            foreach (var c in v.LogCards) k.Unseen[c] = false;
            return k;
        }

        static int Value(BintView v, int c)
        {
            if (c == Bc.QueenOfSpades) return v.QueenValue;
            if (c == Bc.TenOfDiamonds) return v.TenValue;
            // Penalty weight from the view's current scoring; cards outside hearts other than the
            // queen and ten weigh 0.
            return Bc.IsHeart(c) ? v.HeartValue : 0;
        }

        public static int ChoosePlay(BintView v, BotLevel level, GameRandom rng)
        {
            var legal = v.LegalPlays();
            // A forced play returns at once, before any randomness is drawn.
            if (legal.Count == 1) return legal[0];
            if (level == BotLevel.Hard) return BintHardBot.ChoosePlay(v, rng);
            if (level == BotLevel.Easy && rng.NextInt(100) < EasyRandomPercent)
                return legal[rng.NextInt(legal.Count)];
            var know = Learn(v);
            var ranked = v.TrickCards.Length == 0
                ? RankLead(v, legal, know) : RankFollow(v, legal);
            int pick = 0;
            // Normal level takes the second-ranked card 8% of the time; otherwise the top-ranked
            // card is played.
            if (level == BotLevel.Normal && ranked.Count > 1 && rng.NextInt(100) < 8) pick = 1;
            return ranked[pick];
        }

        static List<int> RankLead(BintView v, List<int> legal, Know know)
        {
            var scored = new List<KeyValuePair<double, int>>();
            foreach (var c in legal)
            {
                var suit = Kc.Suit(c);
                int cover = 0;
                for (int i = 0; i < 52; i++)
                    if (know.Unseen[i] && Kc.Suit(i) == suit && Bc.Power(i) > Bc.Power(c)) cover++;
                // safe shrinks as more unseen cards could beat c, so cards likely to be overtaken
                // get low scores and are led first. Example: the 4 of clubs with 9 higher clubs
                // unseen gives 0.1 * 3 + 0.04 = 0.34. A zero-value ace with none unseen gives 1 *
                // 3 + 0.14 = 3.14.
                double safe = cover == 0 ? 1.0 : 1.0 / (1 + cover);
                double exp = Value(v, c) + 3;
                double score = safe * exp;
                // With minus declared, point value no longer matters; only the chance of being
                // overtaken counts, scaled by 100.
                if (v.Minus[v.Me]) score = safe * 100;
                score += Bc.Power(c) * 0.01;
                scored.Add(new KeyValuePair<double, int>(score, c));
            }
            // Ascending sort: the lowest score is the preferred lead.
            scored.Sort((a, b) => {
                int x = a.Key.CompareTo(b.Key);
                return x == 0 ? a.Value.CompareTo(b.Value) : x;
            });
            var result = new List<int>();
            foreach (var p in scored) result.Add(p.Value);
            return result;
        }

        static List<int> RankFollow(BintView v, List<int> legal)
        {
            var led = Kc.Suit(v.TrickCards[0]);
            // Legal plays hold only led-suit cards whenever following is possible, so checking the
            // first one decides the case.
            bool canFollow = Kc.Suit(legal[0]) == led;
            var scored = new List<KeyValuePair<double, int>>();
            if (!canFollow)
            {
                foreach (var c in legal)
                {
                    // Discarding: highest penalty value first, then highest power; the key is
                    // negated so the ascending sort puts it at the front. Example: the queen with
                    // QueenValue 13 scores 1312, ahead of a zero-value ace at 14.
                    double self = Value(v, c) * 100 + Bc.Power(c);
                    scored.Add(new KeyValuePair<double, int>(-self, c));
                }
            }
            else
            {
                int highest = 0;
                for (int i = 0; i < v.TrickCards.Length; i++)
                    if (Kc.Suit(v.TrickCards[i]) == led)
                        highest = Math.Max(highest, Bc.Power(v.TrickCards[i]));
                int remaining = v.N - 1 - v.TrickCards.Length;
                bool winning = false;
                // winning is true when at least one legal card would stay under the highest
                // led-suit card so far, meaning the seat can duck.
                foreach (var c in legal) if (Bc.Power(c) < highest) winning = true;
                foreach (var c in legal)
                {
                    int r = Bc.Power(c);
                    double score;
                    // When ducking is possible, the highest ducking card is preferred (1000 + r)
                    // and cards that would take the trick fall below 500. Example: king led,
                    // holding 5, J and A gives 1005, 1011 and 486, so the J is played. As last to
                    // play with no duck, the trick is taken anyway, so the highest low-value card
                    // goes. Otherwise the lowest low-value card goes.
                    if (winning)
                        score = r < highest ? 1000 + r : 500 - r;
                    else if (remaining == 0)
                        score = 500 - Value(v, c) * 20 + r;
                    else
                        score = 500 - Value(v, c) * 20 - r;
                    // Under minus, cards that would take the trick sink below every other card
                    // whenever a duck exists.
                    if (v.Minus[v.Me] && r >= highest && winning) score -= 2000;
                    // Scores are negated so the ascending sort below puts the best card first.
                    scored.Add(new KeyValuePair<double, int>(-score, c));
                }
            }
            scored.Sort((a, b) => {
                int x = a.Key.CompareTo(b.Key);
                return x == 0 ? a.Value.CompareTo(b.Value) : x;
            });
            var result = new List<int>();
            foreach (var p in scored) result.Add(p.Value);
            return result;
        }
    }
}
