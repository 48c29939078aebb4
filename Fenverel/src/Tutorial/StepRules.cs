/*
 * Checks a proposed move against tutorial rules. Each check returns a MoveVerdict carrying a text
 * key, its arguments and the offending card in BadCards, or null to let the move stand. Both
 * checks ignore every move but a discard, and neither changes the state.
 */
using System.Collections.Generic;
using System.Linq;
using Fenverel.Domain;

namespace Fenverel.Tutorial
{
    /// Rules for tutorial steps: each rule answers a move it objects to with the
    /// teaching for it, or null when the move is fine.
    public static class StepRules
    {
        /// Throwing a card that belongs to one of the best melds the solver finds
        /// in the hand.
        public static MoveVerdict KeepMelds(FenverelState s, FenverelMove m)
        {
            if (!(m is DiscardCard d)) return null;
            var best = MeldSolver.Best(s.Hands[m.Seat]);
            if (best == null) return null;
            // Only the first group holding the thrown card is reported. The verdict names that
            // card and the whole meld, as MeldRules.Classify returns it.
            foreach (var g in best.Groups)
                if (g.Contains(d.Card))
                    return new MoveVerdict("tutorial.rule.keep_melds",
                        new CardArg(d.Card), new CardsArg(MeldRules.Classify(g).Cards))
                        { BadCards = new HashSet<int> { d.Card } };
            return null;
        }

        /// Throwing a card that carries a penalty.
        public static MoveVerdict NoCostlyThrow(FenverelState s, FenverelMove m)
        {
            if (!(m is DiscardCard d)) return null;
            var penalty = FenverelRules.Instance.PenaltyFor(s, m.Seat, d.Card);
            // Only a penalty of exactly zero lets the throw pass. Any other value is passed to the
            // text as its point figure.
            if (penalty == 0) return null;
            return new MoveVerdict("tutorial.rule.costly_throw", new CardArg(d.Card), new NumArg(penalty))
                { BadCards = new HashSet<int> { d.Card } };
        }
    }
}
