/*
 * What the Bint lessons read off a position: point totals, the text keys of suits and pass
 * directions, whether a card would take the trick as it stands, the card now winning it, and why
 * the engine refuses a move, told in words with the cards and spots to mark.
 */
using System.Collections.Generic;
using System.Linq;
using Fenverel.Bint;
using Fenverel.Domain;
using Fenverel.Domain.Bint;
using Fenverel.Tutorial;

namespace Fenverel.Features.Tutorial.Bint
{
    public static class BintDiagnosis
    {
        /// <summary>The cards' points at this state's values (a revealed card counts double).</summary>
        public static int Points(BintState g, IEnumerable<int> cards) => cards.Sum(c => BintRules.CardValue(g, c));

        public static string SuitKey(Suit s) => "bint.suit." + s.ToString().ToLowerInvariant();

        public static string DirKey(PassDir d) => "bint.panels." + BintPanelUi.DirKey(d);

        /// <summary>Whether the seat on turn would take the trick as it stands by playing this card.</summary>
        public static bool Beats(BintState g, int card)
        {
            var seats = g.TrickSeats.Append(g.Turn).ToList();
            var cards = g.TrickCards.Append(card).ToList();
            return BintRules.TrickWinner(seats, cards) == g.Turn;
        }

        /// <summary>The card now winning the trick on the table, or -1 when it is empty.</summary>
        public static int Best(BintState g)
        {
            if (g.TrickCards.Count == 0) return -1;
            return g.TrickCards[g.TrickSeats.IndexOf(BintRules.TrickWinner(g.TrickSeats, g.TrickCards))];
        }

        public static bool Refused(BintState g, BintMove m) => !BintRules.IsLegal(g, m);

        /// <summary>The engine's reason for refusing the move, as a line the student can read.</summary>
        public static BintVerdict Explain(BintState g, BintMove m)
        {
            var why = BintRules.Check(g, m);
            switch (why)
            {
                case null:
                    return null;
                case "notYourTurn":
                    return new BintVerdict(new TutorialText("bint_tutorial.move.not_your_turn", new SeatArg(g.Turn)))
                        { BadSpots = new HashSet<BintSpot> { BintSpots.SeatAt(g.Turn) } };
                case "mustFollow":
                    return new BintVerdict(new TutorialText("bint_tutorial.move.must_follow",
                            new CardArg(m.Card), new KeyArg(SuitKey(g.LedSuit.Value))))
                    {
                        BadCards = new HashSet<int> { m.Card },
                        GoodCards = new HashSet<int>(BintRules.LegalPlays(g, m.Seat)),
                    };
                case "passCount":
                    return new BintVerdict(new TutorialText("bint_tutorial.move.pass_count",
                        new NumArg(g.Config.PassCount))) { BadSpots = new HashSet<BintSpot> { BintSpot.PassButton } };
                default:
                    // The engine's reason, camel case to snake case: "alreadyRevealed" reads
                    // bint_tutorial.move.already_revealed.
                    var key = string.Concat(why.Select(c => char.IsUpper(c) ? "_" + char.ToLowerInvariant(c) : c.ToString()));
                    return new BintVerdict(new TutorialText("bint_tutorial.move." + key));
            }
        }
    }
}
