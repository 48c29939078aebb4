/*
 * Turns a Fenverel game state into one piece of coaching advice, and measures how much help a topic
 * still deserves. Advise checks the phase first. On the player's own active turn it tries advice
 * in a fixed order: settling throw, draw or take, a built or found hand, laying or descending with
 * a pending take, extending a meld, and finally which card to throw. Practised maps the player's
 * own events to topics so a caller can count them, and Level turns those counts into a help tier.
 * Everything is static and reads only its arguments and the shared rules instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenverel.Domain;

namespace Fenverel.Tutorial
{
    /// <summary>
    /// Decides what the practice coach should say — a pure function of the game state and the plan
    /// the player has built, with no view in it.
    /// </summary>
    public static class PracticeCoach
    {
        /// <summary>
        /// Seat index of the human player; advice and practice counts only ever concern this seat.
        /// </summary>
        public const int Me = 0;
        private static FenverelRules R => FenverelRules.Instance;

        /// <summary>How many times the player must make a move before its advice dims.</summary>
        public const int FullTimes = 2;
        /// <summary>The dimmed-but-offered tier's length; after it the help is simply gone.</summary>
        public const int LightTimes = 4;
        /// <summary>How long the player may sit idle on their move before the help comes up on its own.</summary>
        public const float IdleSeconds = 9f;

        /// <summary>How visible the help should be for this topic, given how often the player has
        /// already made that move.</summary>
        public static HelpLevel Level(CoachTopic topic, IReadOnlyDictionary<CoachTopic, int> done)
        {
            // A missing dictionary or topic counts as zero moves. Example: 3 recorded Take moves
            // is not below FullTimes 2 but is below LightTimes 4, so Take gets Light; from 4
            // onward it gets None.
            var n = done != null && done.TryGetValue(topic, out var v) ? v : 0;
            if (n < FullTimes) return HelpLevel.Full;
            if (n < LightTimes) return HelpLevel.Light;
            return HelpLevel.None;
        }

        /// <summary>The topic a game event counts as practice for — null for any other event or
        /// another seat's. A discard the match ended on still counts.</summary>
        public static CoachTopic? Practised(FenverelEvent e) => e == null || e.Seat != Me ? null
            : e is DrewStockEvent ? CoachTopic.Draw
            : e is TookDiscardEvent ? CoachTopic.Take
            : e is DescendedEvent ? CoachTopic.Descend
            : e is ExtendedEvent ? CoachTopic.Add
            : e is LaidEvent ? CoachTopic.Lay
            : e is DiscardedEvent ? CoachTopic.ThrowCard
            : (CoachTopic?)null;

        /// <summary>What to say now, or <c>null</c> when nothing needs saying.
        /// <paramref name="arrangedPlan"/> is the hand the player has already built.</summary>
        public static CoachAdvice Advise(FenverelState g, HandPlan arrangedPlan = null)
        {
            switch (g.Phase)
            {
                // Nothing is said once the match is over or while the kasho window is open.
                case TurnPhase.MatchOver: case TurnPhase.Kasho: return null;
                case TurnPhase.RoundOver:
                    return new CoachAdvice(CoachTopic.RoundOver,
                        new TutorialText("tutorial.coach.round_over", Array.Empty<TutorialArg>()), null, null);
                // The greed text carries the bonus the config gives for the current ending tier,
                // and only the player's own turn gets it.
                case TurnPhase.Greed: return g.CurrentSeat == Me
                    ? new CoachAdvice(CoachTopic.Greed,
                        new TutorialText("tutorial.coach.greed", new TutorialArg[] { new NumArg(g.Config.GreedBonus(g.EndingTier)) }), null, null)
                    : null;
                case TurnPhase.Declare: return g.CurrentSeat == Me
                    ? new CoachAdvice(CoachTopic.Declare,
                        new TutorialText("tutorial.coach.declare", Array.Empty<TutorialArg>()), null, null)
                    : null;
                default:
                    // On another seat's turn the advice names who is playing and the seat just
                    // before the player, with no spots or cards.
                    if (g.CurrentSeat != Me)
                        return new CoachAdvice(CoachTopic.Wait,
                            new TutorialText("tutorial.coach.wait",
                                new TutorialArg[] { new SeatArg(g.CurrentSeat), new SeatArg(g.PrevSeat(Me)) }),
                            null, null);

                    var hand = g.Hands[Me];
                    // A due settling throw outranks every other advice. SuggestedThrow gets no
                    // risky set here, and a null suggestion yields text without a card and no
                    // cards to show.
                    if (g.SettleThrowDue)
                    {
                        var d = MoveDiagnosis.SuggestedThrow(hand, null);
                        return new CoachAdvice(CoachTopic.Settle, new TutorialText("tutorial.coach.settle", CardArgs(d)), null, Cards(d));
                    }
                    if (g.Phase == TurnPhase.Draw)
                    {
                        // Taking the discard is preferred whenever the rules allow it, with the
                        // discard pile ringed.
                        if (R.CanTakeDiscard(g, Me))
                            return new CoachAdvice(CoachTopic.Take,
                                new TutorialText("r22table.coach_take",
                                    new TutorialArg[] { new CardArg(g.TopDiscard), new SeatArg(g.DiscardFromSeat) }),
                                new TableSpot[] { TableSpot.Discard }, null);
                        // Otherwise the advice is to draw from stock. The plain text is used when
                        // there is no discard to mention (empty pile or locked); otherwise the
                        // text names the top discard the player is not taking.
                        return new CoachAdvice(CoachTopic.Draw,
                            g.Discard.Count == 0 || g.DiscardLocked
                                ? new TutorialText("tutorial.coach.draw", Array.Empty<TutorialArg>())
                                : new TutorialText("tutorial.coach.draw_not_take", new TutorialArg[] { new CardArg(g.TopDiscard) }),
                            new TableSpot[] { TableSpot.Stock }, null);
                    }
                    // A hand the player arranged wins over one the rules find, and either is only
                    // advised while ShofohSeat is null. The arranged case rings the hand button
                    // and reads as ready, the found case rings nothing, and both offer every card
                    // of every group.
                    var plan = arrangedPlan ?? R.HandPlan(g, Me);
                    if (plan != null && g.ShofohSeat == null)
                        return new CoachAdvice(CoachTopic.Hand,
                            new TutorialText(arrangedPlan != null ? "tutorial.coach.hand_ready" : "tutorial.coach.hand_found", Array.Empty<TutorialArg>()),
                            arrangedPlan != null ? new TableSpot[] { TableSpot.HandButton } : null,
                            plan.Groups.SelectMany(x => x));
                    if (g.PendingTake != null)
                    {
                        // With a pending take, look for the best melds that include that card. A
                        // player who has already descended passes no twins and zero minimums;
                        // otherwise the twins in hand, the config's minimum runs and the required
                        // descent apply.
                        var c = g.PendingTake.Value;
                        var desc = g.Descended[Me];
                        var round = MeldSolver.Best(hand, c, desc ? new int[0] : FenverelRules.TwinsIn(hand, c),
                            desc ? 0 : g.Config.MinDescentRuns, desc ? 0 : g.RequiredDescent, false);
                        if (round != null)
                        {
                            // Descended players lay melds and others descend. The advice is given
                            // only if the rules accept the move; otherwise control falls through
                            // to extending.
                            FenverelMove mv = desc ? (FenverelMove)new LayMelds(Me, round.Groups) : new Descend(Me, round.Groups);
                            if (R.IsLegal(g, mv))
                                return new CoachAdvice(desc ? CoachTopic.Lay : CoachTopic.Descend,
                                    new TutorialText(desc ? "tutorial.coach.lay" : "tutorial.coach.descend",
                                        new TutorialArg[] { new CardArg(c), new NumArg(round.Value) }),
                                    new TableSpot[] { TableSpot.LayButton },
                                    round.Groups.SelectMany(x => x));
                        }
                    }
                    // The first legal extension is advised, in the order LegalMoves yields them.
                    foreach (var m in R.LegalMoves(g))
                        if (m is ExtendMeld ex)
                            return new CoachAdvice(CoachTopic.Add,
                                new TutorialText("tutorial.coach.add", new TutorialArg[] { new CardArg(ex.Card) }),
                                new TableSpot[] { TableSpot.LayButton }, new[] { ex.Card });

                    // The fallback collects every card whose penalty for the player is above zero
                    // and passes that set to SuggestedThrow.
                    var risky = new HashSet<int>();
                    foreach (var id in hand)
                        if (R.PenaltyFor(g, Me, id) > 0)
                            risky.Add(id);
                    var pick = MoveDiagnosis.SuggestedThrow(hand, risky);
                    // The throw_drawn text is chosen when the player has not descended and did not
                    // take the discard this turn.
                    var drawn = !g.Descended[Me] && !g.TookThisTurn;
                    return new CoachAdvice(CoachTopic.ThrowCard,
                        new TutorialText(drawn ? "tutorial.coach.throw_drawn" : "tutorial.coach.throw", CardArgs(pick)),
                        null, Cards(pick));
            }
        }

        /// <summary>
        /// Both helpers turn a missing suggestion into empty arrays, so the text gets no card
        /// argument and the advice no cards, which also keeps the view's show button away.
        /// </summary>
        private static TutorialArg[] CardArgs(int? id) => id == null ? new TutorialArg[0] : new TutorialArg[] { new CardArg(id.Value) };
        private static int[] Cards(int? id) => id == null ? new int[0] : new[] { id.Value };
    }
}
