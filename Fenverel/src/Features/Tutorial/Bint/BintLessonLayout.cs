/*
 * Fixed places of the Bint lesson table in the 844 x 390 design area: the coach card on the left,
 * seats south (the user, at the foot of the hand row), west, north and east, the trick round the
 * table centre, the corner chips and the pass and window buttons under the centre banner.
 */
using Fenverel.Tutorial;
using UnityEngine;

namespace Fenverel.Features.Tutorial.Bint
{
    public static class BintLessonLayout
    {
        public static Rect Coach => new Rect(12f, 40f, 222f, 338f);

        public static Vector2 Centre => new Vector2(560f, 162f);

        public static Rect Values => new Rect(340f, 14f, 150f, 26f);
        public static Rect TrickCount => new Rect(640f, 14f, 140f, 26f);
        public static Rect Ledger => new Rect(640f, 46f, 140f, 26f);
        public static Rect Tray => new Rect(330f, 96f, 460f, 100f);
        public static Rect Panel => new Rect(336f, 92f, 448f, 200f);

        public static Rect PassButton => new Rect(Centre.x - 70f, 198f, 140f, 34f);
        public static Rect RevealQueen => new Rect(Centre.x - 189f, 198f, 90f, 34f);
        public static Rect RevealTen => new Rect(Centre.x - 93f, 198f, 90f, 34f);
        public static Rect MinusButton => new Rect(Centre.x + 3f, 198f, 90f, 34f);
        public static Rect ReadyButton => new Rect(Centre.x + 99f, 198f, 90f, 34f);

        /// <summary>Where a seat's played card is centred: south, west, north, east of the centre.</summary>
        public static Vector2 Slot(int seat)
        {
            switch (seat)
            {
                case 0: return Centre + new Vector2(0f, 38f);
                case 1: return Centre + new Vector2(-70f, 0f);
                case 2: return Centre + new Vector2(0f, -38f);
                default: return Centre + new Vector2(70f, 0f);
            }
        }

        /// <summary>The first card's x and the distance between cards, as in the Fenverel lessons.</summary>
        public static void HandSlots(int count, out float left, out float step) =>
            LessonLayout.HandSlots(count, out left, out step);

        public static Rect Spot(BintSpot spot)
        {
            var seat = BintSpots.Seat(spot);
            if (seat >= 0) return LessonLayout.Spot(TableSpots.SeatAt(seat));
            switch (spot)
            {
                case BintSpot.Trick: return new Rect(Centre.x - 110f, Centre.y - 72f, 220f, 144f);
                case BintSpot.Ledger: return Ledger;
                case BintSpot.TrickCount: return TrickCount;
                case BintSpot.Values: return Values;
                case BintSpot.PassButton: return PassButton;
                case BintSpot.RevealQueen: return RevealQueen;
                case BintSpot.RevealTen: return RevealTen;
                case BintSpot.MinusButton: return MinusButton;
                case BintSpot.ReadyButton: return ReadyButton;
                default: return LessonLayout.HandRow;
            }
        }
    }
}
