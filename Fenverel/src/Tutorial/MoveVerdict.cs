/*
 * Turns a refused move into a MoveVerdict: a text key with arguments, plus sets of cards, needed
 * cards, table spots and meld ids for the tutorial to highlight. Explain checks whose turn it is,
 * then dispatches on the move type to a helper. Each helper tests the rules in a fixed order and
 * returns at the first one broken, falling back to a generic message. Partition, Ungrouped,
 * BadSelection and SuggestedThrow work on a raw hand selection through MeldSolver, and lean on
 * MeldDiagnosis to word single-group faults. Refused adds HandMustThrow on top of the rules' own
 * legality check.
 */
using System.Collections.Generic;
using System.Linq;
using Fenverel.Domain;

namespace Fenverel.Tutorial
{
    /// <summary>
    /// In plain terms, whether a proposed move would be accepted and why.
    /// </summary>
    public sealed class MoveVerdict
    {
        public readonly TutorialText Text;
        /// <summary>
        /// Secondary text; Extend sets it to the diagnosis of the meld the card would make.
        /// </summary>
        public TutorialText Detail;
        /// <summary>
        /// The highlight sets start empty so readers need no null checks; object initializers
        /// replace them wholesale.
        /// </summary>
        public HashSet<int> BadCards = new HashSet<int>();
        public HashSet<int> NeededCards = new HashSet<int>();
        public HashSet<TableSpot> BadSpots = new HashSet<TableSpot>();
        public HashSet<int> BadMelds = new HashSet<int>();

        public MoveVerdict(TutorialText text)
        {
            Text = text;
        }

        public MoveVerdict(string key, params TutorialArg[] args)
        {
            Text = new TutorialText(key, args);
        }
    }

    /// <summary>
    /// Reports why a move gets refused.
    /// </summary>
    public static class MoveDiagnosis
    {
        private static FenverelRules R => FenverelRules.Instance;

        // True when a descent made without taking a card this turn
        // would lay down the whole hand, leaving nothing to throw.
        public static bool HandMustThrow(FenverelState s, FenverelMove move)
        {
            if (!(move is Descend descend) || s.TookThisTurn)
            {
                return false;
            }

            // A set, so a card listed in two groups counts once. For example, a seven-card hand
            // with all seven laid leaves 0 and returns true.
            var laid = new HashSet<int>(descend.Groups.SelectMany(g => g));
            return s.Hands[move.Seat].Count - laid.Count == 0;
        }

        /// <summary>
        /// A move counts as refused when the rules reject it or when it would empty the hand with
        /// nothing left to throw.
        /// </summary>
        public static bool Refused(FenverelState s, FenverelMove move)
        {
            return !R.IsLegal(s, move) || HandMustThrow(s, move);
        }

        /// <summary>
        /// The selection split into laid-down groups, or null when it
        /// cannot be taken apart into sound melds.
        /// </summary>
        public static List<IReadOnlyList<int>> Partition(
            FenverelState s,
            int seat,
            HashSet<int> cards)
        {
            // An empty selection yields null, not an empty list.
            if (cards.Count == 0)
            {
                return null;
            }

            List<int> list = cards.ToList();
            // When the whole selection already forms one meld, it is returned as a single group
            // without running the solver.
            MeldShape exact = MeldRules.Classify(list);
            if (exact != null)
            {
                return new List<IReadOnlyList<int>> { exact.Cards };
            }

            // Before this seat has descended, the solver is first asked for at least
            // MinDescentRuns runs, so a split that meets the descent rule is preferred. The floor
            // of 0 is the fallback.
            var floors = new List<int>();
            if (!s.Descended[seat])
            {
                floors.Add(s.Config.MinDescentRuns);
            }

            floors.Add(0);
            foreach (int runFloor in floors)
            {
                SolvedMelds found = MeldSolver.Best(list, minRuns: runFloor);
                // A solution counts only if its group sizes add up to the whole selection;
                // otherwise the next floor is tried, and after the last one the result is null.
                if (found != null
                    && found.Groups.Sum(g => g.Count) == list.Count)
                {
                    return found.Groups.ToList();
                }
            }

            return null;
        }

        /// <summary>
        /// Selected cards that would not be part of any meld or set.
        /// </summary>
        public static HashSet<int> Ungrouped(HashSet<int> selection)
        {
            SolvedMelds best = MeldSolver.Best(
                selection.ToList(),
                preferCoverage: true);

            // A null solver result leaves every selected card ungrouped.
            var grouped = new HashSet<int>(
                best == null ? Enumerable.Empty<int>() : best.Groups.SelectMany(g => g));
            return new HashSet<int>(selection.Except(grouped));
        }

        public static MoveVerdict BadSelection(HashSet<int> selection)
        {
            // Two cards or fewer are explained as one attempted group, with every card marked.
            if (selection.Count < 3)
            {
                return new MoveVerdict(MeldDiagnosis.Of(selection.ToList()).Text)
                {
                    BadCards = new HashSet<int>(selection),
                };
            }

            // Example: for 5♥, 6♥, 7♥, K♠ the solver groups the run, so only K♠ is loose and named
            // in the ungrouped message.
            HashSet<int> loose = Ungrouped(selection);
            // When nothing or everything is loose, the selection is diagnosed as one group. An
            // empty Bad, as for RunGap, falls back to marking the whole selection.
            if (loose.Count == selection.Count || loose.Count == 0)
            {
                MeldDiagnosis pair = MeldDiagnosis.Of(selection.ToList());
                return new MoveVerdict(pair.Text)
                {
                    BadCards = pair.Bad.Count == 0
                        ? new HashSet<int>(selection)
                        : pair.Bad,
                };
            }

            return new MoveVerdict(
                "tutorial.move.ungrouped",
                new CardsArg(loose))
            { BadCards = loose };
        }

        private static HashSet<TableSpot> Spot(TableSpot s)
        {
            return new HashSet<TableSpot> { s };
        }

        /// <summary>
        /// Diagnoses a proposed move in the current state.
        /// </summary>
        public static MoveVerdict Explain(FenverelState s, FenverelMove move)
        {
            // The turn check comes before any move-specific reason, so a move out of turn, or
            // after the game has finished or ended, always names the seat whose turn it is.
            int seat = move.Seat;
            if (s.CurrentSeat != seat
                || s.Phase == TurnPhase.RoundOver
                || s.Phase == TurnPhase.MatchOver)
            {
                return new MoveVerdict(
                    "tutorial.move.not_your_turn",
                    new SeatArg(s.CurrentSeat));
            }

            switch (move)
            {
                // A refused stock draw is always explained as already having drawn, and the stock
                // is highlighted.
                case DrawStock _:
                    return new MoveVerdict("tutorial.move.already_drew")
                    {
                        BadSpots = Spot(TableSpot.Stock),
                    };
                case TakeDiscard _:
                    return Take(s, seat);
                case Descend d:
                    return DescendWhy(s, seat, d.Groups);
                case LayMelds lay:
                    return Lay(s, seat, lay.Groups);
                case ExtendMeld ext:
                    return Extend(s, seat, ext.Card, ext.MeldId);
                case DiscardCard d:
                    return DiscardWhy(s, d.Card);
                // A refused greed charge is explained with the greed_descended text, which names
                // the target, and that seat's table spot is highlighted.
                case ChargeGreed greed:
                    return new MoveVerdict(
                        "tutorial.move.greed_descended",
                        new SeatArg(greed.Target))
                    { BadSpots = Spot(TableSpots.SeatAt(greed.Target)) };
                default:
                    return new MoveVerdict("tutorial.move.generic");
            }
        }

        private static MoveVerdict Take(FenverelState s, int seat)
        {
            // Every discard-pile message highlights the same spot.
            var bar = Spot(TableSpot.Discard);
            if (s.Phase != TurnPhase.Draw)
            {
                return new MoveVerdict("tutorial.move.already_drew") { BadSpots = bar };
            }

            if (s.Discard.Count == 0)
            {
                return new MoveVerdict("tutorial.move.discard_empty") { BadSpots = bar };
            }

            if (s.DiscardLocked)
            {
                return new MoveVerdict("tutorial.move.discard_locked") { BadSpots = bar };
            }

            // Checked in order: wrong phase, empty pile, locked pile, a set ShofohSeat; the first
            // that holds is reported.
            if (s.ShofohSeat != null)
            {
                return new MoveVerdict("tutorial.move.no_take_shofoh") { BadSpots = bar };
            }

            int top = s.TopDiscard;
            // After descent, a hand below MinHandToTakeAfterDescent gets the size message;
            // otherwise the top card is named with the take_new_meld text.
            if (s.Descended[seat])
            {
                if (s.Hands[seat].Count < s.Config.MinHandToTakeAfterDescent)
                {
                    return new MoveVerdict(
                        "tutorial.move.take_few_cards",
                        new NumArg(s.Config.MinHandToTakeAfterDescent))
                    { BadSpots = bar };
                }

                return new MoveVerdict(
                    "tutorial.move.take_new_meld",
                    new CardArg(top))
                { BadSpots = bar };
            }

            // Before descent, the message carries the top card, the required descent value and the
            // minimum number of runs.
            return new MoveVerdict(
                "tutorial.move.take_no_descent",
                new CardArg(top),
                new NumArg(s.RequiredDescent),
                new NumArg(s.Config.MinDescentRuns))
            { BadSpots = bar };
        }

        private static MoveVerdict DescendWhy(
            FenverelState s,
            int seat,
            IReadOnlyList<IReadOnlyList<int>> groups)
        {
            if (s.Phase == TurnPhase.Draw)
            {
                return new MoveVerdict("tutorial.move.draw_first")
                {
                    BadSpots = Spot(TableSpot.Stock),
                };
            }

            // A seat that has already descended gets only the generic text here.
            if (s.Descended[seat])
            {
                // The step already went through.
                return new MoveVerdict("tutorial.move.generic");
            }

            IReadOnlyList<int> hand = s.Hands[seat];
            var shapes = new List<MeldShape>();
            // The first group Classify rejects is diagnosed on its own, and an empty Bad falls
            // back to marking the whole group.
            foreach (IReadOnlyList<int> g in groups)
            {
                MeldShape shape = MeldRules.Classify(g);
                if (shape == null)
                {
                    MeldDiagnosis d = MeldDiagnosis.Of(g);
                    return new MoveVerdict(d.Text)
                    {
                        BadCards = d.Bad.Count == 0
                            ? new HashSet<int>(g)
                            : d.Bad,
                    };
                }

                shapes.Add(shape);
            }

            var laid = new HashSet<int>(groups.SelectMany(g => g));
            // Builds a Descend move so that HandMustThrow's rule is reused unchanged.
            if (HandMustThrow(s, new Descend(seat, groups)))
            {
                return new MoveVerdict("tutorial.move.hand_must_throw");
            }

            int runs = shapes.Count(sh => sh.Kind == MeldKind.Run);
            if (runs < s.Config.MinDescentRuns)
            {
                return new MoveVerdict(
                    "tutorial.move.need_runs",
                    new NumArg(s.Config.MinDescentRuns),
                    new NumArg(runs))
                { BadCards = laid };
            }

            int? take = s.PendingTake;
            // only is true when nothing was taken this turn and at most one card would stay in
            // hand. For example, with an eight-card hand and seven laid, it is true.
            bool only = !s.TookThisTurn && hand.Count - laid.Count <= 1;
            // Without a pending take, a descent is refused unless only holds; the message quotes
            // HandSize.
            if (take == null && !only)
            {
                return new MoveVerdict(
                    "tutorial.move.stock_no_descent",
                    new NumArg(s.Config.HandSize))
                { BadCards = laid };
            }

            // A pending taken card must be among the laid cards, and it is the card marked as
            // needed.
            if (take != null && !laid.Contains(take.Value))
            {
                return new MoveVerdict(
                    "tutorial.move.take_must_go_down",
                    new CardArg(take.Value))
                { NeededCards = new HashSet<int> { take.Value } };
            }

            // Twins of the taken card still in the hand must go down with it.
            if (take != null)
            {
                // Any cards that FenverelRules.TwinsIn returns for the taken card and that are still
                // unlaid are reported as needed.
                var stranded = FenverelRules.TwinsIn(hand, take.Value)
                    .Where(c => !laid.Contains(c))
                    .ToList();
                if (stranded.Count > 0)
                {
                    return new MoveVerdict(
                        "tutorial.move.twin_must_go_down",
                        new CardArg(take.Value))
                    { NeededCards = new HashSet<int>(stranded) };
                }
            }

            int value = shapes.Sum(sh => sh.Value);
            // The value bar is skipped when only holds; otherwise the summed shape values must
            // reach RequiredDescent, and the descent bar spot is highlighted.
            if (!only && value < s.RequiredDescent)
            {
                return new MoveVerdict(
                    "tutorial.move.below_bar",
                    new NumArg(value),
                    new NumArg(s.RequiredDescent))
                {
                    BadCards = laid,
                    BadSpots = Spot(TableSpot.DescentBar),
                };
            }

            if (s.ShofohSeat != null)
            {
                return new MoveVerdict("tutorial.move.shofoh_only_hand");
            }

            return new MoveVerdict("tutorial.move.generic");
        }

        private static MoveVerdict Lay(
            FenverelState s,
            int seat,
            IReadOnlyList<IReadOnlyList<int>> groups)
        {
            // Before descent, laying groups is explained as a descent attempt.
            if (!s.Descended[seat])
            {
                return DescendWhy(s, seat, groups);
            }

            foreach (IReadOnlyList<int> g in groups)
            {
                MeldDiagnosis d = MeldDiagnosis.Of(g);
                if (!d.Valid)
                {
                    return new MoveVerdict(d.Text)
                    {
                        BadCards = d.Bad.Count == 0
                            ? new HashSet<int>(g)
                            : d.Bad,
                    };
                }
            }

            // Once every group is a sound meld, a pending taken card is reported as the reason.
            int? take = s.PendingTake;
            if (take != null)
            {
                return new MoveVerdict(
                    "tutorial.move.take_must_go_down",
                    new CardArg(take.Value))
                { NeededCards = new HashSet<int> { take.Value } };
            }

            if (s.ShofohSeat != null)
            {
                return new MoveVerdict("tutorial.move.shofoh_only_hand");
            }

            return new MoveVerdict("tutorial.move.generic");
        }

        private static MoveVerdict Extend(
            FenverelState s,
            int seat,
            int card,
            int meldId)
        {
            if (s.Phase == TurnPhase.Draw)
            {
                return new MoveVerdict("tutorial.move.draw_first")
                {
                    BadSpots = Spot(TableSpot.Stock),
                };
            }

            if (!s.Descended[seat])
            {
                // Extending belongs to the same step as laying, which
                // cannot begin until this seat has gone down.
                return new MoveVerdict("tutorial.move.extend_before_descent")
                { BadCards = new HashSet<int> { card } };
            }

            // Checked after the descent test, so a seat that hasn't descended hears about that
            // first.
            if (s.ShofohSeat != null)
            {
                return new MoveVerdict("tutorial.move.shofoh_only_hand");
            }

            // Comparing with a null PendingTake is always false, so this branch only fires when a
            // take is pending.
            if (card == s.PendingTake)
            {
                // The taken card has to go down in a new meld, not onto
                // one already on the table.
                return new MoveVerdict(
                    "tutorial.move.take_new_meld",
                    new CardArg(card))
                { BadCards = new HashSet<int> { card } };
            }

            // An unknown meld id gets the generic text.
            Meld meld = s.MeldById(meldId);
            if (meld == null)
            {
                return new MoveVerdict("tutorial.move.generic");
            }

            // The card is appended to a copy of the meld's cards and diagnosed, so Detail says why
            // the combination fails. Both the card and the meld id are highlighted.
            var asLaid = meld.Cards.ToList();
            asLaid.Add(card);
            MeldDiagnosis why = MeldDiagnosis.Of(asLaid);
            return new MoveVerdict(
                "tutorial.move.extend_no_fit",
                new CardArg(card),
                new CardsArg(meld.Cards))
            {
                Detail = why.Text,
                BadCards = new HashSet<int> { card },
                BadMelds = new HashSet<int> { meldId },
            };
        }

        private static MoveVerdict DiscardWhy(FenverelState s, int card)
        {
            if (s.Phase == TurnPhase.Draw)
            {
                return new MoveVerdict("tutorial.move.draw_first")
                {
                    BadSpots = Spot(TableSpot.Stock),
                };
            }

            // With the draw done, a pending taken card outranks any reason tied to the thrown card
            // itself.
            int? take = s.PendingTake;
            if (take != null)
            {
                return new MoveVerdict(
                    "tutorial.move.take_must_go_down",
                    new CardArg(take.Value))
                { NeededCards = new HashSet<int> { take.Value } };
            }

            return new MoveVerdict("tutorial.move.generic")
            { BadCards = new HashSet<int> { card } };
        }

        /// <summary>
        /// A card the player could safely throw, preferring one that is
        /// not part of a group they are already holding.
        /// </summary>
        public static int? SuggestedThrow(
            IReadOnlyList<int> hand,
            HashSet<int> avoid = null)
        {
            avoid = avoid ?? new HashSet<int>();
            // Cards outside the solver's best split are the candidates, since throwing them breaks
            // no group.
            SolvedMelds best = MeldSolver.Best(hand, preferCoverage: true);
            var used = new HashSet<int>(
                best == null ? Enumerable.Empty<int>() : best.Groups.SelectMany(g => g));
            var loose = hand.Where(c => !used.Contains(c) && !avoid.Contains(c)).ToList();
            // When every card is grouped or avoided, any card not avoided is allowed; if even that
            // leaves nothing, the result is null.
            List<int> pool = loose.Count > 0
                ? loose
                : hand.Where(c => !avoid.Contains(c)).ToList();
            if (pool.Count == 0)
            {
                return null;
            }

            // The card with the largest Kc.Value is chosen; OrderByDescending is stable, so among
            // equal values the earliest card in the hand wins.
            return pool.OrderByDescending(Kc.Value).First();
        }
    }
}
