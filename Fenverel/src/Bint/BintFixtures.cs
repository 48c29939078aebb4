/*
 * Lets the bots play seeded games through BintRules.Apply until a chosen condition holds, and
 * returns the game state at that point for UI scenarios. The private Run class holds the current
 * state and one seeded random source per seat. Its Step method asks the bot for whichever seat has
 * to act and applies that move. Until repeats Step and checks a stop predicate after each move.
 * The finders wrap Until in phase predicates, and some retry across a range of seeds until extra
 * checks also pass.
 */
using System;
using Fenverel.Domain;
using Fenverel.Domain.Bint;

namespace Fenverel.Bint
{
    /// <summary>
    /// Deterministically REACHES specific game states by letting the bots play.
    /// Used for UI test scenarios (Bint): a particular declaration choice on
    /// trick 1, particular pile cards, the round-end / game-end screens, and the
    /// Fasl prompt.
    ///
    /// The series driving is the real bots with the only rule code being
    /// `BintRules.Apply`.
    ///
    /// Each run is bounded by a step limit, so every finder either reaches its
    /// state or returns the last state it got to.
    /// </summary>
    public static class BintFixtures
    {
        /// <summary>
        /// Caps the number of Step calls in Until, QueenTrick and AnyTrick.
        /// </summary>
        const int MaxSteps = 30000;

        /// <summary>
        /// Checks stop on the starting state, then after each applied move. Returns early if Step
        /// fails. skipMe goes to Step so that bots hold back seat 0, and limit goes into
        /// BintConfig.
        /// </summary>
        public static BintState Until(int seats, long seed,
            Func<BintState, bool> stop,
            Func<BintState, bool> skipMe = null, int limit = 151)
        {
            var r = new Run(seats, seed, limit);
            if (stop(r.S)) return r.S;
            for (int i = 0; i < MaxSteps; i++)
            {
                // Step fails at game end, when a move is null or rejected, or when seat 0 is
                // skipped on its turn to play. The state comes back even though stop does not
                // hold.
                if (!r.Step(skipMe)) return r.S;
                if (stop(r.S)) return r.S;
            }
            return r.S;
        }

        public static BintState Fresh(int seats, long seed)
            => BintRules.NewGame(new BintConfig(seats, 151), seed);

        /// <summary>
        /// Stops once every seat except 0 is ready in the chosen round's Declare phase. skipMe
        /// keeps the bots from readying seat 0 during that phase.
        /// </summary>
        public static BintState Window(int seats, long seed, int round = 1)
            => Until(seats, seed,
                s => s.Round == round && s.Phase == BintPhase.Window
                     && AllReadyButMe(s),
                s => s.Round == round && s.Phase == BintPhase.Window);

        /// <summary>
        /// Tries up to 400 seeds from first. If none qualifies, it falls back to the Window at
        /// first, which may lack either declaration.
        /// </summary>
        public static BintState WindowWithDeclaration(int seats, long first = 0L)
        {
            // prefer a window where seat 0 HAS a declaration and bots declared
            for (long sd = first; sd < first + 400; sd++)
            {
                var s = Window(seats, sd);
                // Seat 0 must hold one of the two declaration cards, and a revealer index must be
                // above 0, which means some seat other than 0.
                bool mine = s.Hands[0].Contains(Bc.QueenOfSpades)
                            || s.Hands[0].Contains(Bc.TenOfDiamonds);
                bool bots = s.QueenRevealer > 0 || s.TenRevealer > 0;
                if (mine && bots) return s;
            }
            return Window(seats, first);
        }

        /// <summary>
        /// True only when seat 0 is not ready and every other seat is.
        /// </summary>
        static bool AllReadyButMe(BintState s)
        {
            if (s.Ready[0]) return false;
            for (int i = 1; i < s.Seats; i++) if (!s.Ready[i]) return false;
            return true;
        }

        /// <summary>
        /// Works like Window for the Pass phase: every other seat has a PassChoice while seat 0
        /// still has none.
        /// </summary>
        public static BintState PassPartial(int seats, long seed, int round = 1)
            => Until(seats, seed,
                s => s.Round == round && s.Phase == BintPhase.Pass
                     && AllConfirmedButMe(s),
                s => s.Round == round && s.Phase == BintPhase.Pass);

        static bool AllConfirmedButMe(BintState s)
        {
            if (s.PassChoice[0] != null) return false;
            for (int i = 1; i < s.Seats; i++)
                if (s.PassChoice[i] == null) return false;
            return true;
        }

        /// <summary>
        /// Tries up to 300 seeds without skipMe, so bots also play seat 0. For example, tricks 3
        /// and inTrick 1 asks for trick 3 with one card led and seat 0 to play. If no seed matches,
        /// it returns the last seed's state.
        /// </summary>
        public static BintState Play(int seats, long seed, int tricks, int inTrick,
            bool myTurn = true, int round = 1)
        {
            BintState s = null;
            for (long sd = seed; sd < seed + 300; sd++)
            {
                s = Until(seats, sd,
                    x => x.Round == round && x.Phase == BintPhase.Play
                         && x.TrickNo == tricks && x.TrickCards.Count == inTrick
                         && (!myTurn || x.Turn == 0),
                    skipMe: null, limit: 151);
                // Until can return a state that does not match, so the finder checks the
                // conditions again before accepting it.
                if (s.Phase == BintPhase.Play && s.TrickNo == tricks
                    && s.TrickCards.Count == inTrick && (!myTurn || s.Turn == 0))
                    return s;
            }
            return s;
        }

        /// <summary>
        /// Looks for round 1, a trick from 3 to 5 with one card led and seat 0 to play, with wins
        /// spread as Spread requires. The fallback does not check the spread.
        /// </summary>
        public static BintState Piles(int seats, long first = 0L)
        {
            for (long seed = first; seed < first + 400; seed++)
            {
                var s = Until(seats, seed,
                    x => x.Round == 1 && x.Phase == BintPhase.Play
                         && x.TrickNo >= 3 && x.TrickNo <= 5
                         && x.TrickCards.Count == 1 && x.Turn == 0 && Spread(x));
                if (s.Phase == BintPhase.Play && s.TrickCards.Count == 1 && s.Turn == 0
                    && Spread(s)) return s;
            }
            return Play(seats, first, 3, 1);
        }

        /// <summary>
        /// Sorts seats by TricksWon. Seat 0 never counts as "two". With TricksWon {2,3,0,1}: seat 0
        /// counts as one, seat 1 as two, seat 2 as zero, seat 3 as one, so the result is true.
        /// </summary>
        static bool Spread(BintState s)
        {
            int two = 0, one = 0, zero = 0;
            for (int i = 0; i < s.Seats; i++)
            {
                int t = s.TricksWon[i];
                if (t >= 2 && i != 0) two++;
                else if (t >= 1) one++;
                else zero++;
            }
            return two >= 1 && one + two >= 2 && zero >= 1;
        }

        /// <summary>
        /// Matches the move that raises TrickNo when the finished trick contains the queen of
        /// spades. before is the state just ahead of that move. If nothing matches, both hold the
        /// last states reached.
        /// </summary>
        public static BintState QueenTrick(int seats, long seed, out BintState before)
        {
            var r = new Run(seats, seed, 151);
            BintState prev = r.S;
            for (int i = 0; i < MaxSteps; i++)
            {
                prev = r.S;
                if (!r.Step(null)) break;
                if (r.S.TrickNo > prev.TrickNo
                    && Array.IndexOf(r.S.LastTrickCards, Bc.QueenOfSpades) >= 0)
                {
                    before = prev;
                    return r.S;
                }
            }
            before = prev;
            return r.S;
        }

        /// <summary>
        /// Matches the move that takes TrickNo from trickNo - 1 to trickNo, and returns the state
        /// before and after it.
        /// </summary>
        public static BintState AnyTrick(int seats, long seed, int trickNo, out BintState before)
        {
            var r = new Run(seats, seed, 151);
            BintState prev = r.S;
            for (int i = 0; i < MaxSteps; i++)
            {
                prev = r.S;
                if (!r.Step(null)) break;
                if (r.S.TrickNo == trickNo && prev.TrickNo == trickNo - 1)
                {
                    before = prev;
                    return r.S;
                }
            }
            before = prev;
            return r.S;
        }

        public static BintState RoundEnd(int seats, long seed, int round = 3)
            => Until(seats, seed,
                s => s.Round == round && s.Phase == BintPhase.RoundOver);

        public static BintState GameEnd(int seats, long seed)
            => Until(seats, seed, s => s.Phase == BintPhase.GameOver);

        /// <summary>
        /// Uses 15 as the BintConfig limit and needs more than one Fasl seat at round end. Unlike
        /// the other finders, it returns null when all 600 seeds fail.
        /// </summary>
        public static BintState FaslPending(int seats, long first = 0L)
        {
            for (long seed = first; seed < first + 600; seed++)
            {
                var s = Until(seats, seed,
                    x => x.Phase == BintPhase.RoundOver && x.FaslSeats != null
                         && x.FaslSeats.Length > 1, limit: 15);
                if (s.Phase == BintPhase.RoundOver && s.FaslSeats != null
                    && s.FaslSeats.Length > 1) return s;
            }
            return null;
        }

        sealed class Run
        {
            public BintState S;
            public readonly GameRandom[] Rng;
            public readonly BotLevel Level = BotLevel.Normal;

            /// <summary>
            /// Each seat's random source is seeded with seed * 31 + seat, so one seed always
            /// replays the same bot choices. For example, seed 2, seat 1 gives 63.
            /// </summary>
            public Run(int seats, long seed, int limit)
            {
                S = BintRules.NewGame(new BintConfig(seats, limit), seed);
                Rng = new GameRandom[seats];
                for (int i = 0; i < seats; i++)
                    Rng[i] = GameRandom.Seeded(seed * 31 + i);
            }

            /// <summary>
            /// At round end it applies Next. In Play it only asks the seat whose Turn it is. In
            /// Declare and Pass it asks the first seat that has not acted yet, in seat order.
            /// Returns false when no seat has to act.
            /// </summary>
            public bool Step(Func<BintState, bool> skipMe)
            {
                BintState s = S;
                if (s.Phase == BintPhase.GameOver) return false;
                if (s.Phase == BintPhase.RoundOver)
                    return Do(BintMove.Next(0));
                for (int k = 0; k < s.Seats; k++)
                {
                    int seat = s.Phase == BintPhase.Play ? s.Turn : k;
                    if (seat == 0 && skipMe != null && skipMe(s))
                    {
                        // Skipping seat 0 on its own turn to play stops the run. In the other
                        // phases it moves on to the next seat.
                        if (s.Phase == BintPhase.Play) return false;
                        continue;
                    }
                    if (s.Phase == BintPhase.Pass && s.PassChoice[seat] != null) continue;
                    if (s.Phase == BintPhase.Window && s.Ready[seat]) continue;
                    var v = BintView.From(s, seat);
                    BintMove m = BintBot.Choose(v, Level, Rng[seat]);
                    return m != null && Do(m);
                }
                return false;
            }

            /// <summary>
            /// A null result from Apply leaves S unchanged and reports failure to Step.
            /// </summary>
            bool Do(BintMove m)
            {
                var n = BintRules.Apply(S, m);
                if (n == null) return false;
                S = n;
                return true;
            }
        }
    }
}
