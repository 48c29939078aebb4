/*
 * Vocabulary for Bint lessons: the named screen spots a lesson can point at, a delegate that
 * judges one move against the state before it, and the units lessons are grouped into.
 */
using Fenverel.Domain.Bint;

namespace Fenverel.Features.Tutorial.Bint
{
    /// <summary>
    /// One thing a named part of the screen can do: a card, a button, the readout.
    /// Repointing these at different parts is a rename, which is what makes a topic
    /// reusable at a new point in the lesson.
    /// </summary>
    public enum BintSpot
    {
        /// <summary>The whole hand, for the verdicts that are about it as a row.</summary>
        Hand,

        /// <summary>The whole pile, for what it is told so far in the round.</summary>
        Trick,

        /// <summary>The cumulative ledger card, for what a loser and an acceptance add.</summary>
        Ledger,
        TrickCount,
        Values,

        /// <summary>Each seat's corner, south, west, north, east, as <see cref="SeatAt"/> names them.</summary>
        Seat0, Seat1, Seat2, Seat3,
        PassButton,

        /// <summary>The two reveal answers at the window.</summary>
        RevealQueen, RevealTen,

        /// <summary>Minus, for the reverse lessons' reveal.</summary>
        MinusButton,
        ReadyButton,
    }

    /// <summary>Judges one move of a lesson step against the state before it.</summary>
    public delegate BintVerdict BintStepRule(Fenverel.Domain.Bint.BintState before, Fenverel.Domain.Bint.BintMove move);
    /// <summary>
    /// Declared in order, so cast to int Basics is 0 and Scoring is 3.
    /// </summary>
    public enum BintUnit { Basics, Tricks, Before, Scoring }
}
