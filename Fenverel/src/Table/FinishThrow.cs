/*
 * Picks the card to animate as the throw that ends a hand, and sets how long that throw lasts.
 * Card reads the events of the state after the move and finds the last seat whose hand declaration
 * is an ending (Kan, Hand or Shofoh, of any tier). It returns that seat's last discard. Failing that, and only
 * with afterDeclare, it returns the discard pile's top card when that seat put it there.
 */
using Fenverel.Core.UI;
using Fenverel.Domain;

namespace Fenverel.Table {
/// <summary>
/// TABLE.S1 (v1): the finishing card. Ending a hand ends with a throw — the
/// card leaves the ending seat's hand for the centre.
/// </summary>
public static class FinishThrow {
    /// <summary>Length of the throw, and its reduced-motion length.</summary>
    public const float Full = 1.45f;
    public const float Short = 0.55f;

    /// <summary>
    /// Read on each access, so a change to KkMotion.Reduced applies to the next throw.
    /// </summary>
    public static float Seconds => KkMotion.Reduced ? Short : Full;

    static bool Ends(HandEnding e) =>
        e == HandEnding.Kan || e == HandEnding.Hand || e == HandEnding.HandColor || e == HandEnding.HandSuit ||
        e == HandEnding.Shofoh || e == HandEnding.ShofohColor || e == HandEnding.ShofohSuit;

    /// <summary>
    /// The card thrown to end the hand in `next`, or -1: the ending seat's
    /// last discard; failing that, with `afterDeclare`, the top of the
    /// discard pile when that seat put it there.
    /// </summary>
    public static int Card(FenverelState next, bool afterDeclare) {
        if (next == null) {
            return -1;
        }
        // Only a finished or declared hand throws.
        bool completed = next.Phase == TurnPhase.RoundOver ||
            next.Phase == TurnPhase.MatchOver || next.Phase == TurnPhase.Greed;
        if (!completed) {
            return -1;
        }
        var seat = -1;
        // Events are walked in order and later matches overwrite earlier ones, so the last ending
        // declaration decides the seat.
        foreach (var e in next.Events) {
            if (e is HandDeclaredEvent d && Ends(d.Ending)) {
                seat = e.Seat;
            }
        }
        if (seat < 0) {
            return -1;
        }
        var card = -1;
        foreach (var e in next.Events) {
            if (e is DiscardedEvent d2 && e.Seat == seat) {
                card = d2.Card;
            }
        }
        if (card >= 0) {
            return card;
        }
        if (afterDeclare && next.Discard.Count > 0
            && next.DiscardFromSeat == seat) {
            return next.Discard[next.Discard.Count - 1];
        }
        return -1;
    }
}
}
