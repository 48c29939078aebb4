/*
 * Computes stage positions, tilts and scales for a three-to-five-seat table from a seat count n
 * and a seat index rel, where rel 0 gets its own special cases. Most spots start from Dir, which
 * spaces seats evenly round a circle; four- and five-seat tables replace the played-card, pile and
 * badge spots with fixed per-seat values indexed by rel. Seat fans hang off the photo centre, pile
 * layers off the pile spot, and the hand row's height comes from HandGeometry at the arc
 * constants. Every method is pure, and callers must keep rel within 0..n-1 because the fixed
 * arrays are indexed directly.
 */
using System;
using Fenverel.Table;
using UnityEngine;

namespace Fenverel.Bint
{
    /// <summary>
    /// Where everything sits on the table stage, for three to five seats.
    /// </summary>
    public static class BintLayout
    {
        // ===== The seat ring ====================================================

        /// <summary>Table centre.</summary>
        public static readonly Vector2 Centre = new(422f, 212f);

        /// <summary>A played card's scale.</summary>
        public const float TrickScale = 0.66f;

        /// <summary>A played card's largest tilt.</summary>
        public const float TrickTiltMax = 0.032f;

        /// <summary>A seat's small fan.</summary>
        public const float SeatFanScale = 0.5f;

        /// <summary>Where the seat ring's own row sits.</summary>
        public const float PlayLine = 252f;

        /// <summary>A card the player has selected rises by this much, in card-local pixels.</summary>
        public const float SelectLift = 24f;

        /// <summary>Half-axes of the played-card ring, in stage points.</summary>
        private const float TrickRx = 66f, TrickRy = 30f;
        private const float TrickTop = 176f, TrickSide = 208f, TrickMine = 239f;
        // Four and five played cards each have their own fixed spots.
        private static readonly Vector2[] TrickFour =
        {
            new(422f, TrickMine), new(488f, TrickSide), new(422f, TrickTop), new(356f, TrickSide),
        };
        /// <summary>
        /// Indexed by rel, so a five-seat table's rel must stay within 0..4.
        /// </summary>
        private static readonly Vector2[] TrickFive =
        {
            new(422f, TrickMine), new(494f, TrickSide), new(446f, TrickTop), new(398f, TrickTop), new(350f, TrickSide),
        };

        /// <summary>One played card's tilt in radians, a small fixed nudge per card.</summary>
        public static float TrickTilt(int card) => ((card * 7) % 9 - 4) * 0.008f;

        /// <summary>Where a seat's cast origin sits.</summary>
        public static Vector2 SeatOrigin(int n, int rel) => SeatCast.Origins(n)[rel];

        /// <summary>The centre of a seat's photo.</summary>
        public static Vector2 Photo(int n, int rel) => SeatOrigin(n, rel) + SeatCast.PhotoCentre;

        /// <summary>A seat's direction from the table centre.</summary>
        public static Vector2 Dir(int n, int rel)
        {
            // Seats sit at equal angles round the circle; for n=3 and rel=1, a is 120°, giving sin
            // ≈ 0.866 and cos = -0.5.
            float a = rel * 2f * Mathf.PI / n;
            // Sine goes to x and cosine to y, so rel 0 points straight along +y, and later seats
            // turn towards +x first.
            return new Vector2(Mathf.Sin(a), Mathf.Cos(a));
        }

        /// <summary>Where a played card lands for a seat.</summary>
        public static Vector2 TrickSlot(int n, int rel)
        {
            // Four and five seats take fixed spots instead of the ellipse, so only other counts,
            // such as three, reach the formula below.
            if (n == 4) return TrickFour[rel];
            if (n == 5) return TrickFive[rel];
            var d = Dir(n, rel);
            // The direction is stretched onto the ellipse; for n=3 and rel=1 this gives (422 +
            // 57.2, 212 - 15) = (479.2, 197).
            return Centre + new Vector2(d.x * TrickRx, d.y * TrickRy);
        }

        /// <summary>The centre ring's own centre and half-axes.</summary>
        public static readonly Vector2 RingCentre = new(422f, 209f);
        public const float RingRx = 138f, RingRy = 70f;

        /// <summary>The captured piles, one per seat. Four and five seats each keep their own spots.</summary>
        private static readonly Vector2[] PilesFour =
        {
            new(62f, 256f), new(580f, 150f), new(338f, 118f), new(264f, 150f),
        };
        private static readonly Vector2[] PilesFive =
        {
            new(164f, 320f), new(588f, 196f), new(552f, 128f), new(292f, 128f), new(258f, 200f),
        };
        /// <summary>
        /// Every count other than five uses the four-seat array, so a three-seat table takes its
        /// first three spots.
        /// </summary>
        public static Vector2 Pile(int n, int rel) => n == 5 ? PilesFive[rel] : PilesFour[rel];

        /// <summary>One pile layer's own spot: each later card sits up and back by a little, tilted the same way every time the same layer lands.</summary>
        public static void PileLayer(int n, int rel, int layer, out float x, out float y, out float angle)
        {
            var p = Pile(n, rel);
            // Each layer shifts 0.8 left and 1.7 up; layer 3 lands at (x - 2.4, y - 5.1).
            x = p.x - layer * 0.8f;
            y = p.y - layer * 1.7f;
            // layer*5 % 7 cycles through 0, 5, 3, 1, 6, 4, 2, so tilts step through -3, 2, 0, -2,
            // 3, 1, -1 times FanTiltSide and repeat every seven layers.
            angle = (layer * 5 % 7 - 3) * FanTiltSide;
        }

        /// <summary>The count under a pile, or beside it for a four-seat table's own bottom seat.</summary>
        public static Vector2 PileCounter(int n, int rel, out bool beside)
        {
            var p = Pile(n, rel);
            beside = n == 4 && rel == 0;
            // A counter placed beside the pile sits 18 right and 9 up; any other counter sits 19
            // below the pile.
            return beside ? new(p.x + 18f, p.y - 9f) : new(p.x, p.y + 19f);
        }

        // ===== Cast-off ==========================================================

        public const float SawaScale = 0.52f;

        /// <summary>Where one card of one seat's row sits: along the seat's own line out from the centre, spread sideways and bunched in when the row runs long.</summary>
        public static void SawaRow(int n, int rel, int j, int count, out float x, out float y)
        {
            var d = Dir(n, rel);
            // The row centre sits 150 out along x and 68 out along y for rel 0, or 54 for any
            // other seat.
            var centre = Centre + new Vector2(d.x * 150f, d.y * (rel == 0 ? 68f : 54f));
            float spread = n == 5 ? 170f : 240f;
            // A row of one gets step 0, which avoids dividing by zero; otherwise the step is
            // capped at 22, so with n=4 a row of 11 gets 206/10 = 20.6 and a row of 6 gets 22.
            float step = count <= 1 ? 0f : Mathf.Min(22f, (spread - 34f) / (count - 1));
            // j is measured from the middle of the row; with count 5, j=0 sits two steps left of
            // centre.
            x = centre.x + (j - (count - 1) / 2f) * step;
            y = centre.y;
        }

        /// <summary>The player's own hand row: a fan with cards lifting towards the middle and dropping towards the ends. A wide hand bunches in until the two ends just fit.</summary>
        private const float HandLeft = 124f, HandRight = 770f, HandCentre = 470f, HandStepMax = 52f;

        public static void HandSlot(int count, int i, out float x, out float y, out float angle)
        {
            // w is the hand card's width, the same width passed to HandGeometry in HandY.
            const float w = 71.68f;
            // The usable width is 770 - 124 - 71.68 = 574.32; 8 cards would get 82.05 and are
            // capped to 52, while 13 cards get 47.86.
            float step = count <= 1 ? 0f : Mathf.Min(HandStepMax, (HandRight - HandLeft - w) / (count - 1));
            float span = w + step * (count - 1);
            // The row is centred on HandCentre where it can be, but is pushed left so its right
            // end stays within HandRight, and never past HandLeft. With 8 cards the span is 435.68
            // and lo is 252.16; with 13 cards the span is 646 and lo is exactly 124.
            float lo = Mathf.Max(HandLeft, Mathf.Min(HandCentre - span / 2f, HandRight - span));
            x = lo + w / 2f + step * i;
            // t runs from -1 to 1 across half the usable width (287.16 on each side of
            // HandCentre), clamped for cards past that reach.
            float t = Mathf.Clamp((x - HandCentre) / ((HandRight - HandLeft - w) / 2f), -1f, 1f);
            angle = ArcDegrees * Mathf.Deg2Rad * t;
            // The tilt grows linearly and the drop grows quadratically; at t=0.5 a card tilts 3.5°
            // and drops 2 points.
            y = HandY + ArcDrop * t * t;
        }

        /// <summary>Seven degrees either flank, eight points of drop into them.</summary>
        private const float ArcDegrees = 7f;
        /// <summary>
        /// HandSlot and HandY both read these two constants, so changing them also moves the row's
        /// top edge.
        /// </summary>
        private const float ArcDrop = 8f;

        /// <summary>The face of a card you play.</summary>
        public const float HandScale = 1.12f;

        /// <summary>Where the row's top edge has to sit to keep the fan's own lowest card inside the deck at the current arc shape.</summary>
        public static float HandY => 383f - HandGeometry.LowestBelowCentre(
            ArcDegrees * Mathf.Deg2Rad, ArcDrop, 71.68f, 100.8f);

        private const float FanTiltTop = 0.055f;
        /// <summary>
        /// Shared by the sideways fans and by the pile layer tilts.
        /// </summary>
        private const float FanTiltSide = 0.035f;

        /// <summary>Each seat's own small fan: where it is centred and the step between its cards.</summary>
        public static void Fan(int n, int rel, out Vector2 centre, out Vector2 step)
        {
                var seat = Photo(n, rel);
            // Seat 0's fan sits 112 right of its photo, with its cards stepping sideways.
            if (rel == 0)
            {
                centre = seat + new Vector2(112f, 8f);
                step = new Vector2(4f, 0f);
                return;
            }
            // Sideways seats are those whose direction is mostly along x. For n=4 rel 1 the value
            // is sin 90° = 1, and for n=5 rel 2 it is sin 144° ≈ 0.59, which is not sideways.
            if (Mathf.Abs(Dir(n, rel).x) > 0.8f)
            {
                // d is +1 for a seat left of centre, so its fan moves towards the middle; these
                // fans stack their cards vertically, 4 apart.
                float d = seat.x < Centre.x ? 1f : -1f;
                centre = seat + new Vector2(d * 44f, d > 0f ? 38f : -14f);
                step = new Vector2(0f, 4f);
                return;
            }
            step = new(4f, 0f);
            // This five-seat seat's fan sits 86 to the right of the photo; every other top
            // seat's fan sits 70 to the left.
            if (n == 5 && rel == 3)
            {
                centre = seat + new Vector2(86f, 12f);
                return;
            }
            centre = seat + new Vector2(-70f, -4f);
        }

        public static readonly Rect TurnArrow = new(520f, 196f, 32f, 32f);

        /// <summary>The turn arrow's tilt in degrees (its glyph points right at 0), towards the
        /// photo of the seat on turn.</summary>
        public static float TurnArrowAngle(int n, int rel)
        {
            Vector2 d = Photo(n, rel) - TurnArrow.center;
            return Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
        }
        public const float PileScale = 0.46f;
        /// <summary>
        /// Nothing here limits the layer passed to PileLayer to this count.
        /// </summary>
        public const int PileMax = 6;

        /// <summary>Where one card sits in a seat's own small fan.</summary>
        public static void FanCard(int n, int rel, int j, int count,
            out float x, out float y, out float angle)
        {
            Fan(n, rel, out var centre, out var step);
            // m is the card's offset from the fan's middle; 4 cards give -1.5, -0.5, 0.5 and 1.5.
            float m = j - (count - 1) / 2f;
            x = centre.x + step.x * m;
            y = centre.y + step.y * m;
            // This uses the same sideways test as Fan, so the tilt style always matches the step
            // direction.
            if (Mathf.Abs(Dir(n, rel).x) > 0.8f)
            { // sideways: cards lean off to the side and drop as they fan down
                float d = Photo(n, rel).x < Centre.x ? 1f : -1f;
                angle = d * m * FanTiltSide;
                x -= d * Mathf.Abs(m) * 0.6f;           // arc the outer cards in
                return;
            }
            angle = m * FanTiltTop;
            // Top fans dip at both ends; m=1.5 gives an angle of 0.0825 rad and a drop of about
            // 0.79.
            y += m * m * 0.35f;
        }

        /// <summary>The centre of a seat's own small fan.</summary>
        public static Vector2 FanCentre(int n, int rel)
        {
            Fan(n, rel, out var centre, out _);
            return centre;
        }

        /// <summary>The step between the cards of a seat's own small fan.</summary>
        public static Vector2 FanStep(int n, int rel)
        {
            Fan(n, rel, out _, out var step);
            return step;
        }

        public static readonly Rect ChatButton = new(786f, 330f, 48f, 48f);

        public const float BadgeWidth = 86f;

        /// <summary>Where one seat's badge sits, and on which side.</summary>
        public static BadgeSpot Badges(int n, int rel)
        {
            if (rel == 0) return new BadgeSpot(138f, 266f, false);
            // Every count other than four, including three, goes on to the second switch.
            if (n == 4)
                switch (rel)
                {
                    case 1: return new BadgeSpot(690f, 140f, true);
                    case 2: return new BadgeSpot(484f, 82f, false);
                    default: return new BadgeSpot(156f, 152f, false);
                }
            switch (rel)
            {
                case 1: return new BadgeSpot(698f, 184f, true);
                case 2: return new BadgeSpot(702f, 86f, false);
                case 3: return new BadgeSpot(148f, 86f, true);
                default: return new BadgeSpot(146f, 194f, false);
            }
        }

        /// <summary>A seat's badge anchor and its side flag.</summary>
        public readonly struct BadgeSpot
        {
            /// <summary>
            /// Right is the side flag that Badges sets for some seats.
            /// </summary>
            public readonly float X, Y; public readonly bool Right;
            public BadgeSpot(float x, float y, bool right) { X = x; Y = y; Right = right; }
        }

        /// <summary>Where a seat's dealer tag sits: only for the seat two round at a four- or five-seat table; null for every other seat.</summary>
        public static Vector2? DealerTag(int n, int rel) =>
            rel == 2 && (n == 4 || n == 5)
                ? new Vector2(82f, 1f)
                : null;
    }
}
