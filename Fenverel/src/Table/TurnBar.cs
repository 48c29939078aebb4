/*
 * Paints a turn timer with the vector painter: a dark translucent track over the full width, a
 * coloured fill for the remaining share, and, while burning, a flame near the fill's end. Set
 * stores the state and requests a repaint, and Paint reads it back. The flame is timed from
 * unscaled time, so it moves only while Set keeps being called during a burn.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Table
{
    // Turn progress as hand-painted geometry: a stadium track with the remaining time as a
    // stadium fill, and while burning a flickering flame at the fill's end whose size grows
    // with heat.
    public sealed class TurnBar : VisualElement
    {
        /// <summary>
        /// A negative share means Set has not run yet, so Paint draws nothing, not even the track.
        /// </summary>
        private float _share = -1f;
        private Color _color;
        private bool _burning;
        private float _heat;
        private bool _fast;
        private const int Sparks = 3;
        // Flame height as a multiple of bar height, and the extra height reached at full heat.
        public const float FlameRise = 1.5f;
        public const float FlameRiseHot = 0.5f;

        public TurnBar()
        {
            pickingMode = PickingMode.Ignore;
            style.position = Position.Absolute;
            style.left = 0f; style.right = 0f; style.top = 0f; style.bottom = 0f;
            generateVisualContent += Paint;
        }

        public void Set(float share, Color color, bool burning = false, float heat = 0f, bool fast = false)
        {
            _fast = fast;
            bool dirty = Mathf.Abs(share - _share) > 0.001f || color != _color;
            bool wasBurning = _burning;
            _share = share;
            _color = color;
            // A burning flag with an empty fill is dropped, so no flame is drawn at zero.
            _burning = burning && share > 0f;
            _heat = heat;
            // Repainting on every call while burning drives the flame animation, and the one extra
            // repaint after burning stops erases the last flame frame.
            if (dirty || _burning || wasBurning) MarkDirtyRepaint();
        }

        private void Paint(MeshGenerationContext ctx)
        {
            if (_share < 0f) return; // nothing set yet
            Rect r = contentRect;
            float h = r.height;
            if (h <= 0f || r.width <= 0f) return;
            Painter2D p = ctx.painter2D;
            Stadium(p, r.width, h, new Color(0.02f, 0.01f, 0.02f, 0.55f));
            if (_share <= 0f) return;
            // The fill never gets narrower than its height, the smallest stadium with whole caps,
            // and below that width it fades instead. Example: width 300, height 20 and share 0.05
            // give 15 px, so barW is 20 and the alpha is scaled by 0.75.
            float barW = Mathf.Max(h, _share * r.width);
            float underpaint = _share * r.width < h ? Mathf.Clamp01(_share * r.width / h) : 1f;
            Stadium(p, barW, h, new Color(_color.r, _color.g, _color.b, _color.a * underpaint));
            if (_burning) Ember(p, barW - h * 0.32f, h * 0.5f, h);
        }

        // The live fire: a stacked glow, three nested flickering tongues, a bright core and a
        // few rising sparks.
        private void Ember(Painter2D p, float x, float y, float h)
        {
            // animation clock; runs 1.7x faster in fast mode
            float t = Time.unscaledTime * (_fast ? 1.7f : 1f);
            // state wobbles around 0.9 by at most 0.12, so the flame breathes between about 0.78
            // and 1.02 of its size.
            float state = 0.9f + 0.07f * Mathf.Sin(t * 17.3f) + 0.05f * Mathf.Sin(t * 9.1f + 1.3f);
            float heat = 1f + 0.3f * _heat;
            // flame height: FlameRise times the bar, taller with heat, breathing with state
            float rise = h * (FlameRise + 0.5f * _heat) * state;
            // base of the flame, a little below the bar's centre line
            float bottom = y + h * 0.14f;
            // glow: stacked translucent discs, smaller ones sitting higher
            float plumeW = h * 0.62f * heat * state;
            // Drawn largest first so that each smaller, more opaque layer lands on top; s = 1
            // gives a quarter-size disc raised by 0.24 of the rise, at alpha 0.16.
            for (int s = 4; s >= 1; s--)
            {
                float rise01 = s / 4f; // size of this layer
                float depth = 1f - rise01; // smaller layers sit higher
                Disc(p, x, bottom - rise * 0.32f * depth, plumeW * rise01,
                    new Color(1f, 0.4f + 0.22f * depth, 0.05f, 0.1f + 0.08f * depth));
            }
            // flame width and the sway of each tongue
            float maxW = h * 0.3f * heat;
            float s1 = h * (0.11f * Mathf.Sin(t * 6.3f) + 0.05f * Mathf.Sin(t * 11.7f + 0.7f));
            float s2 = h * (0.08f * Mathf.Sin(t * 7.9f + 1.1f) + 0.04f * Mathf.Sin(t * 13.1f));
            float s3 = h * 0.05f * Mathf.Sin(t * 9.7f + 2f);
            // three nested tongues, outer to inner, each shorter and hotter
            Tongue(p, x, bottom, maxW * 1.18f, rise * (0.96f + 0.05f * Mathf.Sin(t * 12.9f)), s1,
                new Color(0.98f, 0.33f, 0.06f, 0.62f));
            Tongue(p, x, bottom, maxW * 0.9f, rise * (0.76f + 0.05f * Mathf.Sin(t * 14.3f + 1f)), s2,
                new Color(1f, 0.56f, 0.1f, 0.88f));
            Tongue(p, x, bottom, maxW * 0.6f, rise * (0.5f + 0.04f * Mathf.Sin(t * 16.1f + 2f)), s3,
                new Color(1f, 0.83f, 0.32f, 0.96f));
            // a steady near-white core at the flame's base
            Disc(p, x, bottom - maxW * 0.15f, maxW * 0.42f, new Color(1f, 0.97f, 0.82f, 1f));
            // embers: a few sparks riding rising cycles, fading as they climb
            for (int i = 0; i < Sparks; i++)
            {
                // cycle is a 0-to-1 sawtooth per spark, with speeds 0.9, 1.13 and 1.36 and phase
                // offsets of 0.37, so the sparks do not rise in step.
                float cycle = Mathf.Repeat(t * (0.9f + 0.23f * i) + i * 0.37f, 1f);
                float ex = x + s1 * 0.6f - cycle * (4f + 3f * i);
                // Over one cycle a spark drifts left by up to 4+3i px and climbs by up to 10+5i px
                // scaled with heat, and its alpha reaches zero as it wraps.
                float ey = bottom - rise * 0.62f - cycle * (10f + 5f * i) * (1f + 0.5f * _heat);
                Disc(p, ex, ey, 1.4f - 0.4f * cycle,
                    new Color(1f, 0.78f, 0.32f, (1f - cycle) * (0.95f - 0.15f * i)));
            }
        }

        private static void Tongue(Painter2D p, float x, float y, float r, float height,
            float sway, Color color)
        {
            // A tongue whose tip is no higher than its round base, or that is too thin or too
            // faint to show, is skipped.
            if (r <= 0.1f || height <= r || color.a <= 0.01f) return;
            Vector2 tip = new Vector2(x + sway, y - height); // tip above the base, shifted by sway
            p.fillColor = color;
            p.BeginPath();
            p.MoveTo(tip);
            // The right flank curves down to the base, the 0 to 180 degree arc sweeps below it
            // because UI y grows downward, and the left flank returns to the tip.
            p.BezierCurveTo(new Vector2(tip.x + r * 0.2f, tip.y + height * 0.42f),
                new Vector2(x + r * 1.05f, y - r * 1.25f), new Vector2(x + r, y));
            p.Arc(new Vector2(x, y), r, Angle.Degrees(0f), Angle.Degrees(180f));
            p.BezierCurveTo(new Vector2(x - r * 1.05f, y - r * 1.25f),
                new Vector2(tip.x - r * 0.2f, tip.y + height * 0.42f), tip);
            p.ClosePath();
            p.Fill();
        }

        private static void Disc(Painter2D p, float x, float y, float radius, Color color)
        {
            if (radius <= 0.05f || color.a <= 0.01f) return;
            p.fillColor = color;
            p.BeginPath();
            p.Arc(new Vector2(x, y), radius, Angle.Degrees(0f), Angle.Degrees(360f));
            p.ClosePath();
            p.Fill();
        }

        /// <summary>
        /// Starts at the local origin, with straight edges from r to w - r joined by a half-circle
        /// cap at each end, so w must be at least h, which Paint ensures.
        /// </summary>
        private static void Stadium(Painter2D p, float w, float h, Color color)
        {
            float r = h * 0.5f;
            p.fillColor = color;
            p.BeginPath();
            p.MoveTo(new Vector2(r, 0f));
            p.LineTo(new Vector2(w - r, 0f));
            p.Arc(new Vector2(w - r, r), r, Angle.Degrees(-90f), Angle.Degrees(90f));
            p.LineTo(new Vector2(r, h));
            p.Arc(new Vector2(r, r), r, Angle.Degrees(90f), Angle.Degrees(270f));
            p.ClosePath();
            p.Fill();
        }
    }
}
