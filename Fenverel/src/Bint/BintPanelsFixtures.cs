/*
 * Builds fixed BintState and BintView values for each panel look, so the dev routes and gallery
 * always render the same tables. Most looks start from Table, a new game on seed 7 with round,
 * dealer and pass direction set, and Take then hands each seat its tricks and cards. Over lays
 * earlier rounds into history and totals, scores the current round with BintRules.Score and marks
 * the view as a result. The game-result looks write history and totals straight into a view
 * through Fill. FaslRound grafts a freshly scored fasl round onto the finished fasl game.
 */
using System.Collections.Generic;
using Fenverel.Domain;
using Fenverel.Domain.Bint;
using Fenverel.Table;

namespace Fenverel.Bint
{
    // Deterministic views for every Bint panel look, shared by the dev screenshot routes and
    // the manual-look gallery.
    internal static class BintPanelsFixtures
    {
        private static int Heart(int rank)
        {
            return Kc.Make(Suit.Heart, rank);
        }

        // A view paused in the dealer pick, with or without a tie among the reveals.
        public static BintView Dealer(bool tie)
        {
            // Searches seeds 0 to 1999 for the first new game whose dealer pick did or did not
            // need more than one reveal, matching tie. If none fits, it falls back to seed 0
            // whatever tie asked for.
            for (long seed = 0; seed < 2000; seed++)
            {
                var s = BintRules.NewGame(new BintConfig(4, 151), seed);
                if ((s.DealerReveals.Count > 1) == tie)
                    return BintView.From(s, 0);
            }
            return BintView.From(BintRules.NewGame(new BintConfig(4, 151), 0), 0);
        }

        private static BintState Table(int seats, int round)
        {
            var s = BintRules.NewGame(new BintConfig(seats, 151), 7);
            s.Round = round;
            // Seat 2 deals in every Table-based look, whatever the seed chose.
            s.Dealer = 2;
            s.Dir = BintRules.Direction(seats, round);
            return s;
        }

        private static void Take(BintState s, int seat, int tricks, params int[] cards)
        {
            // Replaces, rather than adds to, the seat's trick count and taken cards; passing no
            // cards leaves the seat with an empty take.
            s.TricksWon[seat] = tricks;
            s.Taken[seat] = new List<int>(cards);
        }

        private static int[] Hearts(int from, int to)
        {
            var a = new List<int>();
            for (var r = from; r <= to; r++) a.Add(Heart(r));
            return a.ToArray();
        }

        private static int[] Cat(params object[] parts)
        {
            var a = new List<int>();
            // Each part is either a single card id or an int array to splice in; any other type
            // throws on the cast.
            foreach (var p in parts) { if (p is int i) a.Add(i); else a.AddRange((int[])p); }
            return a.ToArray();
        }

        // The live state isn't needed for the history rows on screen, only each seat's delta.
        private static RoundResult Prior(int round, bool fasl, params int[] deltas)
        {
            // Seat indices follow the order of deltas.
            var rr = new RoundResult { Round = round, Fasl = fasl, Seats = new SeatRound[deltas.Length] };
            for (var i = 0; i < deltas.Length; i++) rr.Seats[i] = new SeatRound { Seat = i, Delta = deltas[i] };
            return rr;
        }

        private static BintView Over(BintState s, int[][] earlier)
        {
            // History and totals are rebuilt from scratch, so every earlier row needs one delta
            // per seat. With FourEarlier the totals stand at [30, 40, 70, 107] before round 4 is
            // scored.
            s.History = new List<RoundResult>();
            s.Totals = new int[s.Seats];
            for (var i = 0; i < earlier.Length; i++)
            {
                s.History.Add(Prior(i + 1, false, earlier[i]));
                for (var k = 0; k < s.Seats; k++) s.Totals[k] += earlier[i][k];
            }
            s.Round = earlier.Length + 1;
            s.Dir = BintRules.Direction(s.Seats, s.Round);
            // Scored from the tricks and takes the caller set on s, then stored both as the last
            // result and as the newest history row.
            var rr = BintRules.Score(s);
            s.Last = rr;
            s.History.Add(rr);
            for (var k = 0; k < s.Seats; k++) s.Totals[k] += rr.Seats[k].Delta;
            s.Phase = BintPhase.RoundOver;
            return BintView.From(s, 0);
        }

        // A non-default table for the custom-rules looks.
        public static BintOptions CustomRules()
        {
            return new BintOptions
            {
                Limit = 101,
                PassCount = 3,
                Cycle = PassCycle.LeftOnly,
                DoubleHearts = false,
                MinusReward = 15,
                MinusPenalty = 20,
                NoTrickBonus = 0,
                PlaySeconds = 15,
            };
        }

        // Normal — a real spread with one Minus call.
        public static BintView Normal()
        {
            var s = Table(4, 1);
            s.QueenRevealer = 2;
            s.Minus[2] = true;
            Take(s, 0, 5, Bc.QueenOfSpades, Heart(2), Heart(3));
            Take(s, 1, 5, Cat(Bc.TenOfDiamonds, Hearts(4, 9)));
            Take(s, 2, 3, Cat(Hearts(10, 13), Heart(1)));
            Take(s, 3, 0);
            return Over(s, FourEarlier);
        }

        // Collection — point cards swept, a clean plus and a partial take for the rest.
        public static BintView Collection()
        {
            var s = Table(5, 1);
            s.Minus[1] = true;
            Take(s, 0, 1, new int[0]);
            Take(s, 1, 0);
            // Seat 2 sweeps the queen, the ten and every heart, while seat 1, who called Minus,
            // takes no tricks.
            Take(s, 2, 8, Cat(Bc.QueenOfSpades, Bc.TenOfDiamonds, Hearts(1, 13)));
            Take(s, 3, 0);
            Take(s, 4, 1);
            // Two earlier five-seat rounds leave totals at [22, 20, 40, 66, 28] before round 3 is
            // scored.
            return Over(s, new[] { new[] { 10, 15, 25, 30, 8 }, new[] { 12, 5, 15, 36, 20 } });
        }

        // Minus — one clean plus and one failed call, for the penalty rows.
        public static BintView Minus()
        {
            var s = Table(4, 4);
            s.QueenRevealer = 0;
            s.TenRevealer = 0;
            s.Minus[1] = true;
            s.Minus[3] = true;
            // Seat 1's call holds with no tricks. Seat 3 also called Minus yet took three tricks
            // and five hearts.
            Take(s, 0, 6, Cat(Bc.QueenOfSpades, Bc.TenOfDiamonds, Hearts(1, 3)));
            Take(s, 1, 0);
            Take(s, 2, 4, Hearts(4, 8));
            Take(s, 3, 3, Hearts(9, 13));
            return Over(s, FourEarlier);
        }

        // Marks a view as a finished game.
        private static BintView Finish(BintView v)
        {
            // Only the flags change; winner, losers and totals are set by the caller.
            v.Phase = BintPhase.GameOver;
            v.GameEnds = true;
            return v;
        }

        // A finished four-seat game won by seat 0 with seat 3 last: either a standard close or
        // one decided by a fasl round. Pending stops before the fasl round is played.
        public static BintView Game(bool fasl, bool pending = false)
        {
            // The fresh four-seat table gives the view its shape; Fill then overwrites history and
            // totals.
            var v = BintView.From(Table(4, 1), 0);
            v.Limit = 151;
            if (!fasl)
            {
                var rounds = new[]
                {
                    new[] { 10, 15, 25, 30 },
                    new[] { 8, 20, 30, 41 },
                    new[] { 12, 5, 15, 36 },
                    new[] { -5, 10, 20, 12 },
                    new[] { 15, 12, 10, 18 },
                    new[] { 5, 8, 10, 14 },
                };
                // Six rounds leave totals at [45, 70, 110, 151], so seat 3 reaches the 151 limit
                // and seat 0 is lowest.
                Fill(v, rounds, null);
                v.Round = rounds.Length;
                v.Winner = 0;
                v.Losers = new[] { 3 };
                return Finish(v);
            }
            var rounds2 = new[]
            {
                new[] { 10, 15, 25, 30 },
                new[] { 12, 5, 15, 41 },
                new[] { 8, 10, 15, 36 },
                new[] { 20, 20, 25, 24 },
                new[] { 10, 10, 20, 20 },
            };
            // Five rounds tie seats 0 and 1 at 60, with seats 2 and 3 at 100 and 151. The fasl
            // deltas 13 and 20 bring seat 0 to 73 and seat 1 to 80, so seat 0 wins. The pending
            // look leaves out the fasl row and stays at round 5.
            Fill(v, rounds2, pending ? null : new[] { 13, 20, 7, 3 });
            v.Round = pending ? rounds2.Length : rounds2.Length + 1;
            if (pending)
            {
                v.Phase = BintPhase.RoundOver;
                v.Fasl = false;
                v.FaslSeats = new[] { 0, 1 };
                return v;
            }
            v.Fasl = true;
            v.Winner = 0;
            v.Losers = new[] { 3 };
            return Finish(v);
        }

        private static void Fill(BintView v, int[][] rounds, int[] faslDeltas)
        {
            // Assumes exactly four seats. Only seats 0 and 1 add their fasl deltas, though the row
            // stores all four, so seats 2 and 3 keep their totals.
            v.History = new List<RoundResult>();
            v.Totals = new int[4];
            for (var i = 0; i < rounds.Length; i++)
            {
                v.History.Add(Prior(i + 1, false, rounds[i]));
                for (var k = 0; k < 4; k++) v.Totals[k] += rounds[i][k];
            }
            if (faslDeltas == null) return;
            v.History.Add(Prior(rounds.Length + 1, true, faslDeltas));
            v.Totals[0] += faslDeltas[0];
            v.Totals[1] += faslDeltas[1];
        }

        // The named cast for the standing looks.
        public static SeatProfile[] StandingCast()
        {
            return new[]
            {
                new SeatProfile("players.me", "abdullah", false, "نجم"),
                new SeatProfile("players.right", "sara", true, "سارة"),
                new SeatProfile("players.top", "fahd", false, "فهد"),
                new SeatProfile("players.left", "khaled", false, "خالد"),
            };
        }

        // Rebuilds each seat's reason from its score. ``minusFailSeat`` turns that seat's
        // Minus call into a failed one of the right cost.
        private static RoundResult Kinds(RoundResult r, int minusFailSeat = -1, int penalty = 10)
        {
            // Mutates the result in place and returns it. Example: a delta of 13 becomes 13 card
            // points over 1 + 13 % 4 = 2 tricks, and a delta of 0 becomes a no-trick round of 2
            // tricks.
            foreach (var x in r.Seats)
            {
                if (x.Delta == 0)          { x.Kind = RoundKind.ZeroPoints; x.Tricks = 2; }
                else if (x.Delta == -10)   { x.Kind = RoundKind.MinusSuccess; x.Minus = true; }
                else if (x.Delta == -5)    { x.Kind = RoundKind.NoTrickBonus; }
                else                       { x.CardPoints = x.Delta; }
                if (x.Delta > 0) x.Tricks = 1 + (x.Delta % 4);
                // The failed call is applied last, over whatever kind was set above. In round 6
                // seat 1's delta of 16 with the default penalty of 10 leaves 6 card points.
                if (x.Seat == minusFailSeat)
                {
                    x.Kind = RoundKind.MinusFail;
                    x.Minus = true;
                    x.MinusPenalty = penalty;
                    x.CardPoints = x.Delta - penalty;
                }
            }
            return r;
        }

        // Six prior rounds with their reasons rebuilt from their scores, then a scored seventh.
        // ``tie`` changes seat 3's sixth round.
        public static BintView Standing(bool tie)
        {
            // Before the seventh round, seats 0 and 3 both stand at 38, with seats 1 and 2 at 49
            // and 111. When tie is set, seat 3 stands at 35 instead.
            var rounds = new[]
            {
                new[] {  5,      13,      26,     5 },
                new[] { 10,       4,      13,     9 },
                new[] { -5,      16,      20,     0 },
                new[] { 12,     -10,      20,     4 },
                new[] {  6,      10,      15,     5 },
                new[] { 10,      16,      17, tie ? 12 : 15 },
            };
            var s = BintRules.NewGame(new BintConfig(4, 151), 7);
            s.Dealer = 1;
            s.Minus[1] = true;
            Take(s, 0, 4, Cat(Bc.TenOfDiamonds, Hearts(1, 3)));
            Take(s, 1, 0);
            Take(s, 2, 5, Cat(Bc.QueenOfSpades, Hearts(4, 9)));
            Take(s, 3, 4, Hearts(10, 13));
            var v = Over(s, rounds);

            // Each round's reasons are genuine for its own score; rebuild them off that.
            for (var i = 0; i < rounds.Length; i++)
                Kinds(v.History[i], minusFailSeat: i == 5 ? 1 : -1);
            // Round 1's revealers are set after Kinds, which only touches the seat rows.
            v.History[0].QueenRevealer = 2;
            v.History[0].TenRevealer = 2;
            return v;
        }

        /// <summary>
        /// Three earlier four-seat rounds shared by the Normal and Minus looks.
        /// </summary>
        private static readonly int[][] FourEarlier = new[]
        {
            new[] { 10, 15, 25, 30 },
            new[] { 8, 20, 30, 41 },
            new[] { 12, 5, 15, 36 },
        };

        // A fasl round just scored between the two lowest seats, shown before the game closes.
        public static BintView FaslRound()
        {
            // Round 6 with dealer 2; seats 0 and 1 are the ones playing it off.
            var s = Table(4, 6);
            s.IsFasl = true;
            s.FaslSeats = new[] { 0, 1 };    // the two seats playing it off
            s.QueenRevealer = 1;
            Take(s, 0, 4, Cat(Bc.TenOfDiamonds, Hearts(1, 3)));
            Take(s, 1, 5, Cat(Bc.QueenOfSpades, Hearts(4, 6)));
            Take(s, 2, 3, Hearts(7, 9));
            Take(s, 3, 1, Hearts(10, 13));
            // Starts from the finished fasl game, then swaps its last history row, the fasl round,
            // for this freshly scored one renumbered as round 6.
            var v = Game(true, pending: false);
            var rr = BintRules.Score(s);
            rr.Round = 6;
            rr.Fasl = true;
            v.History[v.History.Count - 1] = rr;
            v.Last = rr;
            // Turned back into a result still in progress: no winner, no losers, game not ended.
            v.Phase = BintPhase.RoundOver;
            v.GameEnds = false;
            v.Fasl = true;
            v.Winner = -1;
            v.Losers = new int[0];
            // Fill already added its fixed deltas of 13 and 20, so seats 0 and 1 are rebuilt from
            // the 60 each held going in plus this round's own deltas. Seats 2 and 3 keep 100 and
            // 151.
            var before = new[] { 60, 60, 100, 151 };
            for (var i = 0; i < 2; i++) v.Totals[i] = before[i] + rr.Seats[i].Delta;
            return v;
        }
    }
}
