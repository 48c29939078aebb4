/*
 * Plays every other seat by drawing from the stock and discarding the same card, and returns the
 * state when control reaches seat 0 or the turn phase leaves draw and discard.
 */
using Fenverel.Domain;

namespace Fenverel.Tutorial
{
    /// Scripted filler play for the seats that aren't you.
    public static class Scripted
    {
        /// Each other seat draws the top stock card and throws it straight back,
        /// until it is your turn or the turn is no longer a draw or discard.
        public static FenverelState OthersPass(FenverelState s)
        {
            var state = s;
            // Each Apply result replaces state, and the loop re-reads the seat and phase from it.
            while (state.CurrentSeat != 0 &&
                   (state.Phase == TurnPhase.Draw || state.Phase == TurnPhase.Act))
            {
                var seat = state.CurrentSeat;
                // The last Stock entry is read before the draw, and that same id is the card
                // discarded after it.
                var card = state.Stock[state.Stock.Count - 1];
                state = FenverelRules.Instance.Apply(state, new DrawStock(seat));
                state = FenverelRules.Instance.Apply(state, new DiscardCard(seat, card));
            }
            return state;
        }
    }
}
