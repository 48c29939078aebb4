/*
 * Chooses moves for the non-student seats of a lesson from the state alone, and drives play
 * forward by feeding those moves to BintRules.Apply. Pass and Play are the per-seat policy. Others
 * applies one bot move per loop pass until no bot is owed a move, and can also stop when a trick
 * closes. PlayRound uses the same policy for the student's seat too and falls back on Others
 * whenever the student is not awaited, so a whole round can be played through without input. Every
 * loop is capped at 400 moves.
 */
using System.Collections.Generic;
using System.Linq;
using Fenverel.Domain;
using Fenverel.Domain.Bint;

namespace Fenverel.Features.Tutorial.Bint
{
    // The moves the other seats make in a lesson, read straight off the state:
    //   - the bot passes its strongest cards;
    //   - it leads its weakest card that carries no points;
    //   - following suit it plays its highest card under the trick's best, else its lowest;
    //   - off suit it dumps its most painful card first (Q♠ over 10♦ over a heart).
    public static class BintLessonPolicy
    {
        /// <summary>
        /// Seat index of the student; the loops below treat seats 1 to Seats-1 as bots.
        /// </summary>
        public const int Me = 0;

        // The strongest cards, as many as the pass takes.
        public static int[] Pass(BintState s, int seat) =>
            s.Hands[seat].OrderByDescending(Bc.Power).ThenBy(c => c).Take(s.Config.PassCount).ToArray();

        // Legal plays first; then the lead, the follow or the dump as described above.
        public static int Play(BintState s, int seat)
        {
            List<int> legal = BintRules.LegalPlays(s.Hands[seat], s.LedSuit);
            // An empty trick means this seat leads: cards without points sort first (key 0 before
            // 1), then the lowest power, then the lowest card number.
            if (s.TrickCards.Count == 0)
                return legal.OrderBy(c => Bc.IsPoint(c) ? 1 : 0).ThenBy(Bc.Power).ThenBy(c => c).First();
            var led = s.LedSuit.Value;
            // When the first legal card is of the led suit, the seat is treated as following suit.
            if (Kc.Suit(legal[0]) == led)
            {
                // Only led-suit cards in the trick are compared, so an off-suit card never sets
                // the bar.
                int best = s.TrickCards.Where(c => Kc.Suit(c) == led).Max(Bc.Power);
                var under = legal.Where(c => Bc.Power(c) < best).ToList();
                // With a best of power 10 and a hand of powers 4, 8 and 12, this plays 8; holding
                // only 12 and 13, it plays 12.
                return under.Count > 0 ? under.OrderByDescending(Bc.Power).First() : legal.OrderBy(Bc.Power).First();
            }
            return legal.OrderByDescending(Dump).ThenBy(c => c).First();
        }

        /// <summary>
        /// Dump score: Q♠ is 100 and 10♦ is 90; a heart scores 50 plus its power, so the highest
        /// heart goes before lower hearts; any other card scores just its power.
        /// </summary>
        static int Dump(int c) => c == Bc.QueenOfSpades ? 100
            : c == Bc.TenOfDiamonds ? 90
            : Bc.IsHeart(c) ? 50 + Bc.Power(c)
            : Bc.Power(c);

        // Whether the game is waiting on the student's seat.
        public static bool AwaitsMe(BintState s) => s.Phase switch
        {
            BintPhase.Pass => s.PassChoice[Me] == null,
            BintPhase.Window => !s.Ready[Me],
            BintPhase.Play => s.Turn == Me,
            _ => false,
        };

        // Runs the other seats' moves until the student's seat is waited on. Stops at a trick
        // boundary when asked.
        public static BintState Others(BintState s, bool stopAtTrickEnd)
        {
            // The cap keeps a state that never comes back to the student from looping forever.
            for (int guard = 0; guard < 400; guard++)
            {
                BintMove m = null;
                switch (s.Phase)
                {
                    case BintPhase.Pass:
                        // Only the lowest-numbered seat that hasn't passed moves on this pass; the
                        // others follow on later passes.
                        for (int p = 1; p < s.Seats && m == null; p++)
                            if (s.PassChoice[p] == null) m = BintMove.Pass(p, Pass(s, p));
                        break;
                    case BintPhase.Window:
                        for (int p = 1; p < s.Seats && m == null; p++)
                            if (!s.Ready[p]) m = BintMove.Ready(p);
                        break;
                    case BintPhase.Play:
                        if (s.Turn != Me) m = BintMove.Play(s.Turn, Play(s, s.Turn));
                        break;
                }
                // No bot move means the student is awaited or the phase asks nothing of the bots,
                // so the state is returned as it is.
                if (m == null) return s;
                BintState next = BintRules.Apply(s, m);
                // A null from Apply means the move was not applied, and the last state that was
                // applied is returned.
                if (next == null) return s;
                s = next;
                // An empty trick right after a play means that play closed the trick.
                if (stopAtTrickEnd && m.Kind == BintMoveKind.Play && s.TrickCards.Count == 0) return s;
            }
            return s;
        }

        // Plays a whole round through, the student's seat included.
        public static BintState PlayRound(BintState s)
        {
            // The round ends at RoundOver or GameOver, or after 400 steps.
            for (int guard = 0; guard < 400 && s.Phase != BintPhase.RoundOver && s.Phase != BintPhase.GameOver; guard++)
            {
                BintMove m = s.Phase == BintPhase.Pass ? (s.PassChoice[Me] == null ? BintMove.Pass(Me, Pass(s, Me)) : null)
                    : s.Phase == BintPhase.Window ? (!s.Ready[Me] ? BintMove.Ready(Me) : null)
                    : s.Turn == Me ? BintMove.Play(Me, Play(s, Me)) : null;
                // When the student owes nothing, Others runs the bots until the student's seat is
                // awaited again.
                s = m != null ? BintRules.Apply(s, m) : Others(s, stopAtTrickEnd: false);
            }
            return s;
        }
    }
}
