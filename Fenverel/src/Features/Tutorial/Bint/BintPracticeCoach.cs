/*
 * Decides how much guidance, and which, a practice round shows, working from a BintView of the
 * board. Level maps how often a topic has been practised to a help level. Practised turns one of
 * the player's own events into the topic it practised, which a caller can count into the map Level
 * reads. Advise picks the single action the board should point at, using the Normal bot for
 * suggested passes and plays. BintCoachAdvice carries the resulting topic, text, spots and cards
 * to the view.
 */
using System.Collections.Generic;
using Fenverel.Domain;
using Fenverel.Domain.Bint;
using Fenverel.Tutorial;
using Text = Fenverel.Tutorial.TutorialText;

namespace Fenverel.Features.Tutorial.Bint
{
    /// <summary>
    /// The coach's counters — the ONE rule for how much help the board still gives an ordinary
    /// practice round, shared by the hand, the window buttons, the pile and the seat titles so
    /// the screen can never disagree about how much to point out.
    /// </summary>
    public static class BintPracticeCoach
    {
        /// <summary>
        /// Prefix for every coach text key, e.g. K + "pass".
        /// </summary>
        private const string K = "bint_tutorial.coach.";

        /// <summary>
        /// How much to help with a decision: full help until the topic has been done twice,
        /// light help until it has been done four times, then none.
        /// </summary>
        public static HelpLevel Level(BintCoachTopic topic,
                                      System.Collections.Generic.IReadOnlyDictionary<BintCoachTopic, int> done)
        {
            // A missing map or an unseen topic counts as zero. Example: 0 or 1 gives Full, 2 or 3
            // gives Light, and 4 or more gives None.
            int count = done != null && done.TryGetValue(topic, out var d) ? d : 0;
            if (count < 2)
            {
                return HelpLevel.Full;
            }
            if (count < 4)
            {
                return HelpLevel.Light;
            }
            return HelpLevel.None;
        }

        /// <summary>
        /// What the player's own event practised, or null when it was another seat's or teaches
        /// nothing.
        /// </summary>
        public static BintCoachTopic? Practised(BintEvent e, BintView before)
        {
            // Only the viewing seat's own events count toward practice.
            if (e.Seat != before.Me)
            {
                return null;
            }
            switch (e.Kind)
            {
                case BintEventKind.PassConfirmed:
                    return BintCoachTopic.Pass;
                case BintEventKind.Ready:
                    return BintCoachTopic.Window;
                // Judged against the trick before the card joined it, which is why the view from
                // before the event is passed in.
                case BintEventKind.Played:
                    // A card played onto an empty trick is a lead; otherwise it either follows
                    // the led suit or does not.
                    return before.TrickCards.Length == 0
                        ? BintCoachTopic.Lead
                        : Kc.Suit(e.Card) == Kc.Suit(before.TrickCards[0])
                            ? BintCoachTopic.Follow
                            : BintCoachTopic.Void;
                default:
                    return null;
            }
        }

        /// <summary>
        /// What the player is being SHOWN to do RIGHT NOW — the action the board itself asks of
        /// them.
        ///
        /// <para>One place that decides what <see cref="BintCoachAdvice"/> the view layer draws, so
        /// the hand, the pile and the buttons can never disagree about what they are
        /// encouraging.</para>
        ///
        /// <para>Null when there is nothing to advise: the scoreboard is showing, or no card can
        /// be played.</para>
        /// </summary>
        public static BintCoachAdvice Advise(BintView v, bool passWaiting = false,
                                             long rngSeed = 1)
        {
            int me = v.Me;
            // The seed mixes round, trick number and cards on the table, so the same board gives
            // the same suggestion on every call, and the suggestion changes as the trick moves on.
            // Example: seed 1, round 2, trick 3 and one card down give 1 + 262 + 21 + 1 = 285.
            var rng = GameRandom.Seeded(rngSeed + v.Round * 131 + v.TrickNo * 7 + v.TrickCards.Length);
            switch (v.Phase)
            {
                case BintPhase.GameOver:
                    return null;   // the scoreboard is on: a hand underneath it is deciding nothing

                case BintPhase.RoundOver:
                    return new BintCoachAdvice(BintCoachTopic.RoundOver,
                        new Text(K + "round_over"));

                case BintPhase.Pass:
                    // Once this seat's pass has been sent or confirmed, only a wait message is
                    // shown.
                    if (passWaiting || v.PassConfirmed[me])
                    {
                        return new BintCoachAdvice(BintCoachTopic.PassWait, new Text(K + "pass_wait"));
                    }
                    // The receiving seat is used only in the message text.
                    int to = BintRules.PassTarget(v.N, me, v.Dir);
                    // The suggestion is what the normal bot would pass.
                    var toward = BintBot.ChoosePass(v, BotLevel.Normal, rng);
                    return new BintCoachAdvice(BintCoachTopic.Pass,
                        new Text(K + "pass", new NumArg(v.PassCount), new SeatArg(to), new CardsArg(toward)),
                        new[] { BintSpot.PassButton },
                        toward);

                case BintPhase.Window:
                    // After this seat is ready, the window only asks it to wait.
                    if (v.Ready[me])
                    {
                        return new BintCoachAdvice(BintCoachTopic.Wait, new Text(K + "window_wait"));
                    }
                    bool queen = v.CanReveal(Bc.QueenOfSpades);
                    bool ten = v.CanReveal(Bc.TenOfDiamonds);
                    var spots = new List<BintSpot>
                    {
                        BintSpot.ReadyButton
                    };
                    Text say;
                    // When both cards can be revealed, the queen is the one offered; the Ready
                    // button is circled either way.
                    if (queen || ten)
                    {
                        int card1 = queen ? Bc.QueenOfSpades : Bc.TenOfDiamonds;
                        say = new Text(K + "window_reveal", new CardArg(card1),
                            new NumArg(2 * BintRules.CardValue(BintScenario.Book(), card1)));
                        spots.Add(queen ? BintSpot.RevealQueen : BintSpot.RevealTen);
                    }
                    else
                    {
                        // Without a reveal, the text depends on whether minus is available, but
                        // only the Ready button is circled.
                        say = new Text(K + (v.CanMinus ? "window_minus" : "window"));
                    }
                    return new BintCoachAdvice(BintCoachTopic.Window, say, spots);

                default:
                    // The default case covers the play phase and any phase not listed above.
                    if (v.Turn != me)
                    {
                        return new BintCoachAdvice(BintCoachTopic.Wait, new Text(K + "wait", new SeatArg(v.Turn)));
                    }
                    var legal = v.LegalPlays();
                    if (legal.Count == 0)
                    {
                        return null;   // nothing can be played
                    }
                    // The bot's pick is kept only if it is legal; otherwise the first legal card
                    // is suggested.
                    int pick = BintBot.ChoosePlay(v, BotLevel.Normal, rng);
                    if (!legal.Contains(pick))
                    {
                        pick = legal[0];
                    }
                    if (v.TrickCards.Length == 0)
                    {
                        return new BintCoachAdvice(BintCoachTopic.Lead,
                            new Text(K + "lead", new CardArg(pick)), null, new[] { pick });
                    }
                    var suit = Kc.Suit(v.TrickCards[0]);
                    var suitArg = new KeyArg(BintDiagnosis.SuitKey(suit));
                    // Whether the player can follow is judged by the first legal card's suit: a
                    // match with the led suit gives Follow, anything else gives Void.
                    return Kc.Suit(legal[0]) == suit
                        ? new BintCoachAdvice(BintCoachTopic.Follow, new Text(K + "follow", suitArg, new CardArg(pick)),
                             null, new[] { pick })
                        : new BintCoachAdvice(BintCoachTopic.Void, new Text(K + "void", suitArg, new CardArg(pick)),
                             null, new[] { pick });
            }
        }
    }

    /// <summary>
    /// The coach's advice for the current board: what to DO next — the topic, the text to show,
    /// the spots to circle and the cards to suggest.
    /// </summary>
    public sealed class BintCoachAdvice
    {
        public readonly BintCoachTopic Topic;
        public readonly TutorialText Text;
        public readonly HashSet<BintSpot> Spots;
        public readonly System.Collections.Generic.IReadOnlyList<int> Cards;

        public BintCoachAdvice(BintCoachTopic topic, TutorialText text,
                               System.Collections.Generic.IEnumerable<BintSpot> spots = null,
                               System.Collections.Generic.IEnumerable<int> cards = null)
        {
            Topic = topic;
            Text = text;
            // Spots and Cards are copied into new collections, and a null argument gives an empty
            // collection instead of null, so the view can read them without null checks.
            Spots = spots == null ? new HashSet<BintSpot>() : new HashSet<BintSpot>(spots);
            Cards = cards == null ? new System.Collections.Generic.List<int>()
                                  : new System.Collections.Generic.List<int>(cards);
        }
    }
}
