/*
 * Describes one player action. Each factory method sets Kind and Seat plus only the data that
 * action needs, leaving Card at -1 and Cards empty otherwise. Pass stores the given array itself
 * rather than a copy, so later changes to it show through.
 */
using System;

namespace Fenverel.Domain.Bint {
    public sealed class BintMove {
        public BintMoveKind Kind;
        public int Seat;
        public int Card = -1;
        public int[] Cards = Array.Empty<int>();

        public static BintMove Pass(int seat, int[] cards) =>
            new BintMove { Kind = BintMoveKind.Pass, Seat = seat, Cards = cards };
        public static BintMove Reveal(int seat, int card) =>
            new BintMove { Kind = BintMoveKind.Reveal, Seat = seat, Card = card };
        public static BintMove Minus(int seat) =>
            new BintMove { Kind = BintMoveKind.Minus, Seat = seat };
        public static BintMove Ready(int seat) =>
            new BintMove { Kind = BintMoveKind.Ready, Seat = seat };
        public static BintMove Play(int seat, int card) =>
            new BintMove { Kind = BintMoveKind.Play, Seat = seat, Card = card };
        public static BintMove Next(int seat) =>
            new BintMove { Kind = BintMoveKind.Next, Seat = seat };
        public static BintMove Sawa(int seat) =>
            new BintMove { Kind = BintMoveKind.Sawa, Seat = seat };
    }
}
