/*
 * Holds localizable prose as a text key plus typed arguments, so a formatter can render numbers,
 * cards, card lists and seats each in its own way. Every argument kind wraps one read-only value
 * set in its constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fenverel.Tutorial
{
    /// A typed argument substituted into a tutorial text.
    public abstract class TutorialArg
    {
    }

    /// A number — points, a seat, a count.
    public sealed class NumArg : TutorialArg
    {
        public readonly int Value;

        public NumArg(int value)
        {
            Value = value;
        }
    }

    /// One card.
    public sealed class CardArg : TutorialArg
    {
        public readonly int Card;

        public CardArg(int card)
        {
            Card = card;
        }
    }

    /// A list of cards.
    public sealed class CardsArg : TutorialArg
    {
        public readonly IReadOnlyList<int> Cards;

        public CardsArg(System.Collections.Generic.IEnumerable<int> cards)
        {
            // ToList takes a snapshot, so later changes to the source sequence don't reach the
            // argument.
            Cards = cards.ToList();
        }
    }

    /// A seat.
    public sealed class SeatArg : TutorialArg
    {
        public readonly int Seat;

        public SeatArg(int seat)
        {
            Seat = seat;
        }
    }

    /// A lesson's prose: the text key plus what to substitute into it.
    public sealed class TutorialText
    {
        public readonly string Key;
        public readonly IReadOnlyList<TutorialArg> Args;

        public TutorialText(string key, params TutorialArg[] args)
        {
            Key = key;
            // A null array becomes an empty list, so Args is never null.
            Args = args ?? Array.Empty<TutorialArg>();
        }

        public TutorialText(string key, IReadOnlyList<TutorialArg> args)
        {
            Key = key;
            // This overload keeps the given list itself rather than copying it, and a null list
            // becomes empty.
            Args = args ?? Array.Empty<TutorialArg>();
        }
    }
}
