/*
 * Builds, for one seat, a copy of the game state with hidden cards replaced and seats renumbered
 * so that the viewer sits at 0. MoveFromView turns seats in that viewer's moves back into real
 * seats. ForSeat treats the cards whose location the viewer knows as visible and fills every
 * hidden group with placeholder ids taken from the remaining cards. Seat indices and per-seat
 * lists are rotated, but card ids and meld ids are not.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fenverel.Domain;

// Information hiding: the server constructs a fresh state for each viewer
// rather than blanking parts of the canonical one. The canonical state is
// never mutated.
public static class FenverelView
{
    /// <summary>
    /// What `seat` is allowed to know: its own hand, the discard, and
    /// laid melds, with every hidden group — the stock and opponents'
    /// hands — re-dealt to cards the viewer hasn't seen. Right-card
    /// charges and per-seat history are viewer-shifted.
    /// </summary>
    public static FenverelState ForSeat(FenverelState s, int seat)
    {
        var n = s.Config.SeatCount;

        // The cards the viewer knows every location of.
        var visible = new HashSet<int>();
        // Only these three locations keep their real card ids in the view, and every other card
        // counts as unknown.
        foreach (int c in s.Hands[seat]) visible.Add(c);
        foreach (int c in s.Discard) visible.Add(c);
        foreach (var m in s.Melds) foreach (int c in m.Cards) visible.Add(c);

        // The hidden cards — stock, every other hand — dealt out in order.
        var hidden = new List<int>();
        // Hidden ids are collected in ascending order, so the placeholders depend only on which
        // cards are visible and how big each group is, not on where the hidden cards really are.
        // Example: with 10 cards, the viewer holding 0 and 1 and the discard holding 2, hidden is
        // 3..9.
        for (int c = 0; c < s.Config.CardCount; c++)
            if (!visible.Contains(c)) hidden.Add(c);
        // next is shared by every mask call, so no placeholder is used twice. If hidden runs
        // short, the list indexer throws ArgumentOutOfRangeException.
        int next = 0;
        IReadOnlyList<int> mask(IReadOnlyList<int> cards)
        {
            var m = new int[cards.Count];
            for (int i = 0; i < m.Length; i++) m[i] = hidden[next++];
            return m;
        }

        var hands = new IReadOnlyList<int>[n];
        // Opponents are masked in seat order and then the stock. In the example, one 3-card
        // opponent gets 3,4,5 and a 4-card stock gets 6,7,8,9. Changing the order of these calls
        // changes which ids each group receives.
        for (int q = 0; q < n; q++)
            hands[q] = q == seat ? s.Hands[q] : mask(s.Hands[q]);
        var stock = mask(s.Stock);

        // Meld cards are visible, so only the owner seat is renumbered.
        var melds = new Meld[s.Melds.Count];
        for (int i = 0; i < melds.Length; i++)
        {
            var m = s.Melds[i];
            melds[i] = new Meld(m.Id, m.Kind, m.Cards,
                toView(m.Owner));
        }

        // Puts the viewer's entry at index 0: for n = 4 and seat 2 the result is list[2], list[3],
        // list[0], list[1]. A list whose length differs from the seat count comes back unchanged.
        IReadOnlyList<T> shift<T>(IReadOnlyList<T> list)
        {
            if (list.Count != n) return list;
            var a = new T[n];
            for (int q = 0; q < n; q++) a[q] = list[(q + seat) % n];
            return a;
        }
        // This is the reverse of back in MoveFromView: with n = 4 and seat 2 it maps 3 to 1 and 2
        // to 0. Negative values are left as they are.
        int toView(int x) => x < 0 ? x : (x - seat + n) % n;
        // A null seat stays null.
        int? toViewOrNull(int? x) => x is int v ? toView(v) : null;

        // Every seat index goes through toView or toViewOrNull and every per-seat list through
        // shift, so a new seat-based field needs the same treatment here. RngWords becomes a fresh
        // array of the same length. HandBeforeDraw is forced to 1 in the Declare phase when
        // DescendedThisTurn is false.
        var b = new FenverelState.Builder
        {
            Config = s.Config,
            RngWords = new long[s.RngWords.Count],
            Stock = stock,
            Discard = s.Discard,
            DiscardFromSeat = toView(s.DiscardFromSeat),
            Hands = shift(hands),
            Melds = melds,
            NextMeldId = s.NextMeldId,
            Laid = shift(s.Laid),
            CurrentSeat = toView(s.CurrentSeat),
            Phase = s.Phase,
            // Nobody else's turn has pending draws.
            PendingTake = s.CurrentSeat == seat ? s.PendingTake : null,
            TookThisTurn = s.TookThisTurn,
            TakenFrom = toViewOrNull(s.TakenFrom),
            RightCardCharged = shift(s.RightCardCharged),
            HasPlayed = shift(s.HasPlayed),
            DescentLocked = shift(s.DescentLocked),
            ShofohSeat = toViewOrNull(s.ShofohSeat),
            ShofohTier = s.ShofohTier,
            Descended = shift(s.Descended),
            DealerOwesThrow = s.DealerOwesThrow,
            DiscardLocked = s.DiscardLocked,
            DescentValues = shift(s.DescentValues),
            DescendedThisTurn = s.DescendedThisTurn,
            TakeReturned = s.TakeReturned,
            Penalties = shift(s.Penalties),
            Round = s.Round,
            RoundScores = shift(s.RoundScores),
            Totals = shift(s.Totals),
            RoundHistory =
                [.. s.RoundHistory.Select(l => shift(l))],
            RoundEndings = s.RoundEndings,
            RoundWinner = toViewOrNull(s.RoundWinner),
            Ending = s.Ending,
            EndingTier = s.EndingTier,
            GreedTarget = toViewOrNull(s.GreedTarget),
            GreedAmount = s.GreedAmount,
            Dealer = toView(s.Dealer),
            DealerCards = shift(s.DealerCards),
            DealerRedraws = [.. s.DealerRedraws.Select(l => shift(l))],
            Dealers = [.. s.Dealers.Select(toView)],
            HandBeforeDraw = s.Phase == TurnPhase.Declare && !s.DescendedThisTurn
                ? 1 : s.HandBeforeDraw,
            KashoUsed = shift(s.KashoUsed),
            KashoDeal = s.KashoDeal,
            MoveIndex = s.MoveIndex,
            Events = [.. s.Events.Select(e => TurnEvent(e, toView))],
        };
        return b.Build();
    }

    /// <summary>
    /// Rotate an incoming move from its turn-local seat back to the
    /// engine's canonical frame before validation.
    /// </summary>
    public static FenverelMove MoveFromView(FenverelMove m, int seat, int seatCount)
    {
        // With seatCount 4 and seat 2, view seat 0 becomes 2 and view seat 1 becomes 3, which
        // undoes toView.
        int back(int x) => (x + seat) % seatCount;
        // Only seats are rotated, including ChargeGreed's Target. Cards, meld ids, groups and the
        // deal pass through unchanged. An unknown move type or a null move reaches the last arm
        // and throws ArgumentException.
        return m switch
        {
            DrawStock x => new DrawStock(back(x.Seat)),
            TakeDiscard x => new TakeDiscard(back(x.Seat)),
            Descend x => new Descend(back(x.Seat), x.Groups),
            LayMelds x => new LayMelds(back(x.Seat), x.Groups),
            ExtendMeld x => new ExtendMeld(back(x.Seat), x.Card, x.MeldId),
            DiscardCard x => new DiscardCard(back(x.Seat), x.Card),
            ChargeGreed x => new ChargeGreed(back(x.Seat), back(x.Target)),
            WaiveGreed x => new WaiveGreed(back(x.Seat)),
            DeclareKan x => new DeclareKan(back(x.Seat)),
            DeclareShofoh x => new DeclareShofoh(back(x.Seat)),
            NextRound x => new NextRound(back(x.Seat)),
            CallKasho x => new CallKasho(back(x.Seat), x.Deal),
            EndKasho x => new EndKasho(back(x.Seat)),
            ReturnTake x => new ReturnTake(back(x.Seat)),
            _ => throw new ArgumentException("Unknown move " + m),
        };
    }

    /// <summary>
    /// Maps every seat field (Seat, FromSeat, By, Target) through t and passes the other fields
    /// through; ForSeat passes toView as t. An event type without an arm throws
    /// ArgumentException, so each new event class needs an arm here.
    /// </summary>
    static FenverelEvent TurnEvent(FenverelEvent e, Func<int, int> t) => e switch
    {
        DealtEvent x => new DealtEvent(t(x.Seat)),
        DrewStockEvent x => new DrewStockEvent(t(x.Seat)),
        TookDiscardEvent x => new TookDiscardEvent(t(x.Seat), x.Card, t(x.FromSeat)),
        DescendedEvent x => new DescendedEvent(t(x.Seat), x.Points),
        LaidEvent x => new LaidEvent(t(x.Seat), x.MeldIds),
        ExtendedEvent x => new ExtendedEvent(t(x.Seat), x.Card, x.MeldId),
        DiscardedEvent x => new DiscardedEvent(t(x.Seat), x.Card),
        StockReshuffledEvent x => new StockReshuffledEvent(t(x.Seat), x.Cards),
        PenaltyChargedEvent x => new PenaltyChargedEvent(t(x.Seat), x.Card, x.Amount),
        HandDeclaredEvent x => new HandDeclaredEvent(t(x.Seat), x.Ending),
        FinishChoiceEvent x => new FinishChoiceEvent(t(x.Seat)),
        DescentLockedEvent x => new DescentLockedEvent(t(x.Seat), t(x.By)),
        GreedChargedEvent x => new GreedChargedEvent(t(x.Seat), t(x.Target), x.Amount),
        GreedWaivedEvent x => new GreedWaivedEvent(t(x.Seat)),
        KashoCalledEvent x => new KashoCalledEvent(t(x.Seat)),
        TakeReturnedEvent x => new TakeReturnedEvent(t(x.Seat), x.Card, t(x.FromSeat)),
        RoundEndedEvent x => new RoundEndedEvent(t(x.Seat)),
        _ => throw new ArgumentException("Unknown event " + e),
    };
}
