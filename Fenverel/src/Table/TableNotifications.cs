/*
 * Turns the rules engine's state and event log into what the table screen plays and shows.
 * TableNotice carries one notice and can tell whether a seat went out by descending. TurnClockView
 * holds one clock read, so the time left can be worked out at any later frame. GameCues scans the
 * event list of one shot and fills a list that the caller owns, either with a single round-end or
 * greed cue or with one cue for each step.
 */
namespace Fenverel.Table
{
    using System;
    using System.Collections.Generic;
    using Fenverel.Core.Audio;
    using Fenverel.Domain;

    public sealed class TableNotice
    {
        public readonly TableNoticeKind Kind;
        /// <summary>
        /// Card defaults to -1 and Points to 0 when a notice carries neither.
        /// </summary>
        public readonly int Seat, Card, Points;

        public TableNotice(TableNoticeKind kind, int seat, int card = -1, int points = 0)
        {
            Kind = kind; Seat = seat; Card = card; Points = points;
        }

        // A seat going out by descending: the round already named it the
        // winner that way, or it is still on its own turn with at most one
        // card left after descending without taking.
        public static bool IsHandDescent(FenverelState g, int seat)
        {
            // Descended is checked first, so a seat that never descended is never a hand descent,
            // whatever the round's winner or ending.
            if (!g.Descended[seat]) return false;
            if (g.RoundWinner == seat && g.Ending == RoundEnding.Hand) return true;
            // Example: the current seat descended this turn without taking and holds one card in
            // the Discard phase, so it counts; the same seat after a take, or holding two cards,
            // does not.
            return g.CurrentSeat == seat && g.DescendedThisTurn && !g.TookThisTurn &&
                g.Hands[seat].Count <= 1 &&
                g.Phase == TurnPhase.Act;
        }
    }

    // A turn clock read: whose, how long in all, and — while it runs — when
    // it expires. A stopped clock carries its own `left` instead.
    public readonly struct TurnClockView
    {
        public readonly int Seat;
        public readonly float Total, EndsAt, Left;
        public readonly bool Running, Grace;

        public TurnClockView(int seat, float total, bool running, float endsAt, float left, bool grace = false)
        {
            Seat = seat; Total = total;
            Running = running; EndsAt = endsAt; Left = left; Grace = grace;
        }

        // How long shows at `now`: a stopped clock — a pause's `left` — verbatim.
        public float RemainingAt(float now)
        {
            // Example: a running clock with EndsAt 30 gives 2.5 at now 27.5 and gives 0, never a
            // negative value, at now 31. A stopped clock ignores both now and EndsAt.
            return Running ? (EndsAt > now ? EndsAt - now : 0f) : Left;
        }
    }

    // The one place shot sounds are chosen: the table's own play log names
    // what just happened, and each event picks its sound. The fanfare for
    // ending the round outranks every step beneath it.
    public static class GameCues
    {
        // Cues for one shot's log, seen from seat `me`.
        public static void ForEvents(IReadOnlyList<FenverelEvent> events, int me, FenverelConfig config,
                                     List<Cue> into)
        {
            // The list is cleared first, so the caller can reuse one list for every shot without
            // stale cues carrying over.
            into.Clear();
            HandDeclaredEvent hand = null;
            RoundEndedEvent ended = null;
            GreedChargedEvent greed = null;
            bool greedWaived = false;
            for (int i = 0; i < events.Count; i++)
            {
                FenverelEvent ev = events[i];
                HandDeclaredEvent h = ev as HandDeclaredEvent;
                RoundEndedEvent e = ev as RoundEndedEvent;
                GreedChargedEvent g = ev as GreedChargedEvent;
                // Only the first HandDeclared, RoundEnded and GreedCharged events are kept; later
                // duplicates of each are ignored.
                if (h != null && hand == null) hand = h;
                else if (e != null && ended == null) ended = e;
                else if (g != null && greed == null) greed = g;
                else if (ev is GreedWaivedEvent) greedWaived = true;
            }
            bool greedShot = greed != null || greedWaived;
            // A declared hand always gets a fanfare. A round end gets one only when the shot holds
            // no greed charge or waiver; otherwise greed decides the cue.
            if (hand != null || (ended != null && !greedShot))
            {
                if (hand != null && IsHand(hand.Ending))
                    into.Add(Cue.HandCall);
                else
                {
                    // The hand declaration's seat is used before the round end's. A negative seat
                    // never counts as our side, so it plays the lose fanfare.
                    int seat = hand != null ? hand.Seat : ended.Seat;
                    bool ourSide = seat >= 0 && config.TeamOf(seat) == config.TeamOf(me);
                    into.Add(ourSide ? Cue.RoundWin : Cue.RoundLose);
                }
                return;
            }
            if (greedShot)
            {
                // Greed's verdict outranks the step cues the way the round's
                // does; a waived charge plays nothing.
                if (greed != null)
                    into.Add(greed.Target == me ? Cue.Penalty : Cue.BotPenalty);
                return;
            }
            // Step cues follow log order, one for each matching event, so a shot that draws and
            // then discards yields two cues.
            for (int i = 0; i < events.Count; i++)
            {
                FenverelEvent ev = events[i];
                bool mine = ev.Seat == me;
                if (ev is DrewStockEvent) into.Add(mine ? Cue.DrawStock : Cue.BotDraw);
                else if (ev is TookDiscardEvent) into.Add(mine ? Cue.TakeDiscard : Cue.BotTake);
                else if (ev is DescendedEvent) into.Add(mine ? Cue.Descend : Cue.BotDescend);
                else if (ev is LaidEvent lay)
                {
                    // A descent lays its melds in one turn; that turn's
                    // Descended stinger says it, so the lays stay quiet. The
                    // swoosh returns the moment a meld merely grows.
                    if (!Descended(events, lay.Seat))
                        into.Add(mine ? Cue.Place : Cue.BotPlace);
                }
                else if (ev is ExtendedEvent) into.Add(mine ? Cue.Place : Cue.BotPlace);
                else if (ev is DiscardedEvent) into.Add(mine ? Cue.Discard : Cue.BotDiscard);
                else if (ev is TakeReturnedEvent) into.Add(mine ? Cue.Discard : Cue.BotDiscard);
                else if (ev is PenaltyChargedEvent) into.Add(mine ? Cue.Penalty : Cue.BotPenalty);
                else if (ev is StockReshuffledEvent) into.Add(Cue.Reshuffle);
            }
        }

        /// <summary>
        /// Swaps each own-seat cue for its opponent form, and a lose fanfare for a win. Cues
        /// without a pair, such as ActReshuffle or GameFanfareHand, come back unchanged.
        /// </summary>
        public static Cue ForSpectator(Cue cue)
        {
            switch (cue)
            {
                case Cue.DrawStock: return Cue.BotDraw;
                case Cue.TakeDiscard: return Cue.BotTake;
                case Cue.Descend: return Cue.BotDescend;
                case Cue.Place: return Cue.BotPlace;
                case Cue.Discard: return Cue.BotDiscard;
                case Cue.Penalty: return Cue.BotPenalty;
                case Cue.RoundLose: return Cue.RoundWin;
                default: return cue;
            }
        }

        public static bool IsHand(HandEnding e)
        {
            // Only these three endings get the hand fanfare; any other ending of a declared hand
            // falls back to a win or lose fanfare chosen by team.
            return e == HandEnding.Hand || e == HandEnding.HandColor || e == HandEnding.HandSuit;
        }

        // Whether the log holds a descent by that seat.
        private static bool Descended(IReadOnlyList<FenverelEvent> events, int seat)
        {
            // The whole log is scanned, not only the events before the lay, so a descent logged
            // after its lays still keeps them quiet.
            for (int i = 0; i < events.Count; i++)
                if (events[i] is DescendedEvent d && d.Seat == seat)
                    return true;
            return false;
        }
    }
}
