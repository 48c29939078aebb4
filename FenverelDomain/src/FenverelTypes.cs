/*
 * Defines the immutable records for events and moves at the table. Two records are equal when
 * their runtime type, seat and payload agree. An event hands its payload to the base class as an
 * int array through Fields, which drives Equals, GetHashCode and ToString in one place. A move
 * with a payload instead overrides Equals and GetHashCode itself and chains to the base
 * type-and-seat check. Every record takes the acting seat as its first argument, and that is the
 * value the view code rotates.
 */
using System.Collections.Generic;

namespace Fenverel.Domain;

/// <summary>
/// A table event.
/// </summary>
public abstract class FenverelEvent(int seat) : System.IEquatable<FenverelEvent>
{
    public int Seat { get; } = seat;
    /// <summary>Constructor arguments after the seat, for equality and hashing.</summary>
    protected virtual int[]? Fields => null;

    /// <summary>
    /// The ! on other.Fields is reached only after the type check, so both sides come from the same
    /// class and share one Fields shape. A null Fields matches only another null.
    /// </summary>
    public bool Equals(FenverelEvent? other) =>
        other != null && other.GetType() == GetType() && other.Seat == Seat
        && (Fields is { } a ? Lists.Eq(a, other.Fields!) : other.Fields is null);
    public override bool Equals(object? obj) => Equals(obj as FenverelEvent);
    /// <summary>
    /// Combines the type hash, the seat and the payload hash; for an event without a payload the
    /// last term is 0.
    /// </summary>
    public override int GetHashCode() =>
        GetType().GetHashCode() * 31 + Seat
        + (Fields == null ? 0 : Lists.Hash(Fields));
    /// <summary>
    /// Prints the class name, the seat and then Fields. Seat 1, card 17 and from-seat 0 give
    /// TookDiscardEvent(1, 17, 0), and an event without a payload gives DealtEvent(2).
    /// </summary>
    public override string ToString() =>
        GetType().Name + "(" + Seat + (Fields == null ? "" : ", " + string.Join(", ", Fields)) + ")";
}

/// <summary>The opening deal.</summary>
public sealed class DealtEvent(int seat) : FenverelEvent(seat) { }
public sealed class DrewStockEvent(int seat) : FenverelEvent(seat) { }
public sealed class TookDiscardEvent(int seat, int card, int fromSeat)
    : FenverelEvent(seat)
{
    public int Card { get; } = card;
    public int FromSeat { get; } = fromSeat;
    /// <summary>
    /// Fields is rebuilt on every access, so each Equals or hash call allocates a fresh array.
    /// </summary>
    protected override int[] Fields => [Card, FromSeat];
}
public sealed class DescendedEvent(int seat, int points) : FenverelEvent(seat)
{
    public int Points { get; } = points;
    protected override int[] Fields => [Points];
}
public sealed class LaidEvent(int seat, IReadOnlyList<int> meldIds)
    : FenverelEvent(seat)
{
    public IReadOnlyList<int> MeldIds { get; } = meldIds;
    /// <summary>
    /// Turns the meld-id list into the int[] payload that the base class compares and hashes.
    /// </summary>
    protected override int[] Fields => Lists.Copy(MeldIds);
}
public sealed class ExtendedEvent(int seat, int card, int meldId)
    : FenverelEvent(seat)
{
    public int Card { get; } = card;
    public int MeldId { get; } = meldId;
    protected override int[] Fields => [Card, MeldId];
}
public sealed class DiscardedEvent(int seat, int card) : FenverelEvent(seat)
{
    public int Card { get; } = card;
    protected override int[] Fields => [Card];
}
public sealed class StockReshuffledEvent(int seat, int cards) : FenverelEvent(seat)
{
    public int Cards { get; } = cards;
    protected override int[] Fields => [Cards];
}
public sealed class PenaltyChargedEvent(int seat, int card, int amount)
    : FenverelEvent(seat)
{
    public int Card { get; } = card;
    public int Amount { get; } = amount;
    protected override int[] Fields => [Card, Amount];
}
public sealed class HandDeclaredEvent(int seat, HandEnding ending)
    : FenverelEvent(seat)
{
    public HandEnding Ending { get; } = ending;
    /// <summary>
    /// The ending goes into Fields as its underlying int value, and ToString also prints that
    /// number.
    /// </summary>
    protected override int[] Fields => [(int)Ending];
}
public sealed class FinishChoiceEvent(int seat) : FenverelEvent(seat) { }
public sealed class DescentLockedEvent(int seat, int by) : FenverelEvent(seat)
{
    /// <summary>
    /// By is a seat, so the view code maps it the same way as Seat.
    /// </summary>
    public int By { get; } = by;
    protected override int[] Fields => [By];
}
public sealed class GreedChargedEvent(int seat, int target, int amount)
    : FenverelEvent(seat)
{
    /// <summary>
    /// Target is a seat and is rotated by the view code; Amount is not.
    /// </summary>
    public int Target { get; } = target;
    public int Amount { get; } = amount;
    protected override int[] Fields => [Target, Amount];
}
public sealed class GreedWaivedEvent(int seat) : FenverelEvent(seat) { }
public sealed class KashoCalledEvent(int seat) : FenverelEvent(seat) { }
public sealed class TakeReturnedEvent(int seat, int card, int fromSeat)
    : FenverelEvent(seat)
{
    public int Card { get; } = card;
    public int FromSeat { get; } = fromSeat;
    protected override int[] Fields => [Card, FromSeat];
}
public sealed class RoundEndedEvent(int seat) : FenverelEvent(seat) { }

/// <summary>
/// A player action.
/// </summary>
public abstract class FenverelMove(int seat) : System.IEquatable<FenverelMove>
{
    public int Seat { get; } = seat;

    /// <summary>
    /// This is the base check for moves: same concrete type and same seat. Subclasses with a
    /// payload override this virtual method to add their own fields, and Equals(object) routes
    /// here, so collections use the override.
    /// </summary>
    public virtual bool Equals(FenverelMove? other) =>
        other != null && other.GetType() == GetType() && other.Seat == Seat;
    public override bool Equals(object? obj) => Equals(obj as FenverelMove);
    public override int GetHashCode() => GetType().GetHashCode() * 31 + Seat;
    /// <summary>
    /// A subclass without its own override prints only the seat, so Descend and LayMelds leave out
    /// their groups.
    /// </summary>
    public override string ToString() => GetType().Name + "(" + Seat + ")";
}

public sealed class DrawStock(int seat) : FenverelMove(seat) { }
public sealed class TakeDiscard(int seat) : FenverelMove(seat) { }
public sealed class Descend(int seat, IReadOnlyList<IReadOnlyList<int>> groups)
    : FenverelMove(seat)
{
    public IReadOnlyList<IReadOnlyList<int>> Groups { get; } = groups;
    /// <summary>
    /// The cast is reached only after base.Equals has shown that other is a non-null Descend,
    /// because &amp;&amp; short-circuits.
    /// </summary>
    public override bool Equals(FenverelMove? other) =>
        base.Equals(other) && Lists.Eq(Groups, ((Descend)other!).Groups);
    public override int GetHashCode() => base.GetHashCode() * 31 + Lists.Hash(Groups);
}
public sealed class LayMelds(int seat, IReadOnlyList<IReadOnlyList<int>> groups)
    : FenverelMove(seat)
{
    public IReadOnlyList<IReadOnlyList<int>> Groups { get; } = groups;
    /// <summary>
    /// Same pattern as Descend: the cast runs only after the base check has confirmed the type.
    /// </summary>
    public override bool Equals(FenverelMove? other) =>
        base.Equals(other) && Lists.Eq(Groups, ((LayMelds)other!).Groups);
    public override int GetHashCode() => base.GetHashCode() * 31 + Lists.Hash(Groups);
}
public sealed class ExtendMeld(int seat, int card, int meldId) : FenverelMove(seat)
{
    public int Card { get; } = card;
    public int MeldId { get; } = meldId;
    public override bool Equals(FenverelMove? other) =>
        base.Equals(other) && ((ExtendMeld)other!).Card == Card
        && ((ExtendMeld)other!).MeldId == MeldId;
    public override int GetHashCode() => (base.GetHashCode() * 31 + Card) * 31 + MeldId;
    public override string ToString() => "ExtendMeld(" + Seat + ", " + Card + ", " + MeldId + ")";
}
public sealed class DiscardCard(int seat, int card) : FenverelMove(seat)
{
    public int Card { get; } = card;
    public override bool Equals(FenverelMove? other) =>
        base.Equals(other) && ((DiscardCard)other!).Card == Card;
    public override int GetHashCode() => base.GetHashCode() * 31 + Card;
    public override string ToString() => "DiscardCard(" + Seat + ", " + Card + ")";
}
public sealed class ChargeGreed(int seat, int target) : FenverelMove(seat)
{
    public int Target { get; } = target;
    public override bool Equals(FenverelMove? other) =>
        base.Equals(other) && ((ChargeGreed)other!).Target == Target;
    public override int GetHashCode() => base.GetHashCode() * 31 + Target;
    public override string ToString() => "ChargeGreed(" + Seat + ", " + Target + ")";
}
public sealed class WaiveGreed(int seat) : FenverelMove(seat) { }
public sealed class DeclareKan(int seat) : FenverelMove(seat) { }
public sealed class DeclareShofoh(int seat) : FenverelMove(seat) { }
public sealed class NextRound(int seat) : FenverelMove(seat) { }
public sealed class CallKasho(int seat, int deal) : FenverelMove(seat)
{
    /// <summary>
    /// Deal passes through the view code unchanged, unlike Seat.
    /// </summary>
    public int Deal { get; } = deal;
    public override bool Equals(FenverelMove? other) =>
        base.Equals(other) && ((CallKasho)other!).Deal == Deal;
    public override int GetHashCode() => base.GetHashCode() * 31 + Deal;
    public override string ToString() => "CallKasho(" + Seat + ", " + Deal + ")";
}
public sealed class EndKasho(int seat) : FenverelMove(seat) { }
public sealed class ReturnTake(int seat) : FenverelMove(seat) { }
