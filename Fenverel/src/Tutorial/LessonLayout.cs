/*
 * Fixed places of the lesson table in the 844 x 390 design area. The coach card takes the left
 * column; the table fills the rest with the learner south at the foot of the hand row, the others
 * west, north and east. Piles are given by their centres, so a pile rect and its label agree.
 */
using Fenverel.Domain;
using UnityEngine;

namespace Fenverel.Tutorial
{
    public static class LessonLayout
    {
        public static Rect Coach => new Rect(12f, 40f, 222f, 338f);

        /// <summary>Seat centres, by seat: south (the learner), west, north, east.</summary>
        public static readonly Vector2[] Seats =
        {
            new Vector2(288f, 330f), new Vector2(288f, 150f), new Vector2(560f, 40f), new Vector2(790f, 150f),
        };

        public static Vector2 Stock => new Vector2(512f, 140f);
        public static Vector2 Discard => new Vector2(608f, 140f);

        /// <summary>A pile's card rect (48 wide, 64:90) centred on its place.</summary>
        public static Rect Pile(Vector2 centre) => new Rect(centre.x - 24f, centre.y - 33.75f, 48f, 67.5f);

        public static Rect Bar => new Rect(340f, 14f, 150f, 26f);
        public static Rect Ledger => new Rect(340f, 46f, 150f, 26f);
        public static Rect Melds => new Rect(340f, 204f, 400f, 84f);
        public static Rect Tray => new Rect(330f, 96f, 420f, 100f);
        public static Rect Panel => new Rect(336f, 92f, 408f, 200f);
        public static Rect HandButton => new Rect(748f, 214f, 84f, 32f);
        public static Rect LayButton => new Rect(748f, 252f, 84f, 32f);

        /// <summary>The hand row: 58-wide cards at y 304, right of the learner's seat.</summary>
        public static Rect HandRow => new Rect(330f, 304f, 502f, 82f);

        /// <summary>The first card's x and the distance between cards for a hand of this size,
        /// centred in the hand row; cards overlap once the row is full.</summary>
        public static void HandSlots(int count, out float left, out float step)
        {
            var row = HandRow;
            step = count < 2 ? 0f : Mathf.Min(44f, (row.width - 58f) / (count - 1));
            left = row.x + (row.width - 58f - step * (count - 1)) / 2f;
        }

        public static Rect Spot(TableSpot spot)
        {
            var seat = TableSpots.Seat(spot);
            if (seat >= 0) return new Rect(Seats[seat].x - 26f, Seats[seat].y - 26f, 52f, 52f);
            switch (spot)
            {
                case TableSpot.Stock: return Pile(Stock);
                case TableSpot.Discard: return Pile(Discard);
                case TableSpot.DescentBar: return Bar;
                case TableSpot.Ledger: return Ledger;
                case TableSpot.MyMelds: return Melds;
                case TableSpot.LayButton: return LayButton;
                case TableSpot.HandButton: return HandButton;
                default: return HandRow;
            }
        }
    }
}
