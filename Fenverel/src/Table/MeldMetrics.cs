/*
 * Derives every tile dimension in a meld band from a single tile height, keeping width, height and
 * step in the ratio 34 : 68 : 33. Three preset sizes are provided. MeldZone is a plain rectangle
 * for one seat's band, with a flag for the side.
 */
using PrimeTween;
using UnityEngine;

namespace Fenverel.Table
{
    /// <summary>The pixel math for one meld band: tile size, step between tiles and gaps.</summary>
    public readonly struct MeldMetrics
    {
        public const float TileUnitsW = 34f, TileUnitsH = 68f, StepUnits = 33f;

        public readonly float CardW, CardH, Step, Gap, RowGap, MinScale;
        /// <summary>Table points per unit of tile height.</summary>
        public float Scale => CardH / TileUnitsH;
        public float TileH => CardH;

        /// <summary>
        /// For example, Floor has height 50, which gives CardW 25, Step 50 × 33 / 68 ≈ 24.26 and
        /// Scale ≈ 0.735. The step is just under the width, so neighbouring tiles overlap by about
        /// 0.74.
        /// </summary>
        public MeldMetrics(float tileH, float gap, float rowGap, float minScale = 0.5f)
        {
            CardH = tileH;
            CardW = tileH * TileUnitsW / TileUnitsH;
            Step = tileH * StepUnits / TileUnitsH;
            Gap = gap;
            RowGap = rowGap;
            MinScale = minScale;
        }

        public static readonly MeldMetrics Floor = new MeldMetrics(50, 9, 3, 0.45f);
        public static readonly MeldMetrics Mid = new MeldMetrics(40, 8, 3, 0.45f);
        public static readonly MeldMetrics Mini = new MeldMetrics(36, 8, 3, 0.45f);

        public const float TrayPadShare = 0.34f;
    }

    /// <summary>One seat's declaration band.</summary>
    public readonly struct MeldZone
    {
        public readonly float X, Y, W, H;
        public readonly bool Right;

        public MeldZone(float x, float y, float w, float h, bool right)
        {
            X = x;
            Y = y;
            W = w;
            H = h;
            Right = right;
        }

        public Rect Rect => new Rect(X, Y, W, H);
    }
}
