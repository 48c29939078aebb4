/*
 * Drives a BintLessonSession the way a player would. Solve performs the correct action for the
 * current step through the session's own public methods. Advance alternates Next and Solve until
 * the target step or the end is reached, or the action cap runs out. Only public transitions are
 * used, so mistakes, hints and feedback pass through the same checks as real input.
 */
using Fenverel.Domain;
using Fenverel.Domain.Bint;

namespace Fenverel.Features.Tutorial.Bint
{
    /// <summary>
    /// SOLVES a walkthrough for you — taps the live element when there is one and plays the move
    /// through the real engine otherwise — so a developer can get past a step they do not
    /// understand, or run the whole walkthrough without touching the screen. It drives the same
    /// session, so the next step and its help are exactly what a player would see.
    /// </summary>
    public static class BintTutorialDev
    {
        /// <summary>
        /// The one step the student should perform, done as a real player would: tap the live
        /// element, pick the right answer, or play the move through the engine. Nothing stops or
        /// advances — stopping is the harness' job.
        /// </summary>
        public static BintLessonSession Solve(BintLessonSession s)
        {
            switch (s.Step)
            {
                case BintTapStep tap:
                    return s.TapSpot(tap.Target);
                case BintQuizStep q:
                    return s.Choose(q.Answer());
                case BintMoveStep move:
                    // Wanted applies the same checks as Play, so a move it returns is accepted.
                    // With no game or no candidate, Retry only clears the screen and the step
                    // stays unsolved.
                    var want = s.Game == null ? null : BintLessonSession.Wanted(move, s.Game);
                    if (want == null)
                    {
                        return s.Retry();
                    }
                    if (want.Kind == BintMoveKind.Pass)
                    {
                        // A pass is made like a player's: each card is toggled through TapCard,
                        // then the pass is confirmed from Selected.
                        foreach (var c in want.Cards)
                        {
                            s = s.TapCard(c);
                        }
                        return s.ConfirmPass();
                    }
                    return s.Play(want);
                default:
                    return s;
            }
        }

        /// <summary>
        /// Plays the walkthrough up to the given step (or to its end) — every step, teaching ones
        /// included. A step that can advance is given its Continue; any other is solved. Stops
        /// after at most 120 actions.
        /// </summary>
        public static BintLessonSession Advance(BintLessonSession s, int index = int.MaxValue)
        {
            // The cap of 120 stops a step that Solve cannot complete from looping forever. The
            // index is compared with StepIndex, so Advance(s, 3) stops as soon as step 3 is
            // entered.
            for (int i = 0; !s.Finished && s.StepIndex < index && i < 120; i++)
            {
                s = s.CanAdvance ? s.Next() : Solve(s);
            }
            return s;
        }
    }
}
