/*
 * Builds the night home screen's look: a colour palette, a predawn sky texture painted once in
 * code and cached, small factories for panels, chips, dots and icon discs, and a play pill button.
 * Apply puts the cached sky on a backdrop element, and SkyTexture mixes a gradient with two glows
 * through the Soft and Over helpers. The pill stacks a gradient plate, a clipped shine strip, a
 * chevron and a label. Shimmer moves that strip from left to right on a repeating loop.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Shell.Home
{
    /// <summary>
    /// HOME · NIGHT — the palette and shared pieces of the night home screen.
    ///
    /// The backdrop is a baked navy sky that deepens from a lighter centre
    /// toward the edges, with a faint cyan glow top-right and a barely-there
    /// violet one lower-left.
    /// </summary>
    public static class HomeNight
    {
        // ── Chrome ───────────────────────────────────────────────────────────
        public static readonly Color Sky         = KkColors.Hex(0x0B1428, 1f);
        public static readonly Color Panel       = KkColors.Hex(0x111B30, 0.94f);
        public static readonly Color PanelRaised = KkColors.Hex(0x16223B, 0.96f);
        public static readonly Color PanelDeep   = KkColors.Hex(0x0A1222, 0.92f);
        public static readonly Color Hairline    = KkColors.Faint(0.11f);
        public static readonly Color Cyan        = KkColors.Hex(0x2FD9F7, 1f);
        public static readonly Color CyanDeep    = KkColors.Hex(0x0FA8DB, 1f);
        public static readonly Color CyanText    = KkColors.Hex(0x7FE7FF, 1f);
        public static readonly Color Gold        = KkColors.Hex(0xF5C84C, 1f);
        public static readonly Color Muted       = KkColors.Hex(0xB9C4DA, 1f);

        /// <summary>
        /// Each three-colour set runs from light to dark, for gradient plates.
        /// </summary>
        public static readonly Color[] Emerald = { KkColors.Hex(0x23914F, 1f), KkColors.Hex(0x13652F, 1f), KkColors.Hex(0x0B4220, 1f) };
        public static readonly Color EmeraldEdge = KkColors.Hex(0x49D987, 0.5f);
        public static readonly Color[] Navy = { KkColors.Hex(0x1A3F95, 1f), KkColors.Hex(0x10276A, 1f), KkColors.Hex(0x0A173F, 1f) };
        public static readonly Color NavyEdge    = KkColors.Hex(0x4B7BEA, 0.55f);
        public static readonly Color FenverelEdge  = KkColors.Hex(0xF0A94A, 0.9f);
        public static readonly Color BintEdge    = KkColors.Hex(0x7F97C9, 0.7f);

        /// <summary>
        /// Stretches the sky texture to 100% of the element in both directions. Sky is also set as
        /// a flat background colour, the same colour as the sky's darker tones.
        /// </summary>
        public static void Apply(VisualElement backdrop)
        {
            backdrop.style.backgroundColor = Sky;
            backdrop.style.backgroundImage = new StyleBackground(SkyTexture());
            backdrop.style.backgroundSize  = new StyleBackgroundSize(
                new BackgroundSize(Length.Percent(100f), Length.Percent(100f)));
        }

        /// <summary>
        /// Cache filled on the first SkyTexture call. Every later call and every backdrop shares
        /// this one texture.
        /// </summary>
        static Texture2D _sky;

        /// <summary>
        /// The predawn sky, baked once into a 211×98 texture (4px per texel):
        /// an elliptical three-stop gradient from the centre outward, with two
        /// soft gaussian glows laid over it.
        /// </summary>
        public static Texture2D SkyTexture()
        {
            // Returns the cached texture at once, so the pixel loop runs only once.
            if (_sky != null) return _sky;
            var a = KkColors.Hex(0x15264A); // gradient centre, 0%
            var b = KkColors.Hex(0x0C1730); // mid stop, 55%
            var c = KkColors.Hex(0x050A16); // outer edge, 100%
            var d = KkColors.Hex(0x2FB8F7); // cyan, faint
            var e = KkColors.Hex(0x7A6BFF); // violet, barely-there

            // The texels stand for an 844×392 px canvas. Row 0 of a Texture2D is the bottom row.
            var px = new Color[211 * 98];
            for (var y = 0; y < 98; y++)
            {
                for (var x = 0; x < 211; x++)
                {
                    var cx = (x + 0.5f) * 4f;           // texel centre in px
                    // The bottom row, y=0, gives cy=(98-0.5)*4=390, near the canvas bottom.
                    var cy = (98 - y - 0.5f) * 4f;      // y is upright in a Texture2D, down in web coords
                    var ex = (cx - 430f) / 470f;
                    var ey = (cy - 200f) / 150f;
                    // The distance is taken on an ellipse centred at (430,200) with radii 470 and
                    // 150, then scaled by 0.85, so t hits 1 at about 1.18 radii. Example: the
                    // corner texel (2,390) gives ex≈-0.91 and ey≈1.27, a distance of about 1.56,
                    // so t clamps to 1 and the texel is pure c.
                    var t = Mathf.Clamp01(Mathf.Sqrt(ex * ex + ey * ey) * 0.85f);
                    // From t=0 to 0.55 the colour blends a into b. From 0.55 to 1 it blends b into
                    // c.
                    var col = t < .55f ? Color.Lerp(a, b, t / .55f) : Color.Lerp(b, c, (t - .55f) / .45f);
                    // Cyan glow centred near the top right at (760,20). It adds at most 10%, where
                    // Soft is 1.
                    col = Over(col, d, .10f * Soft(cx, cy, 760f, 20f, 300f, 160f));
                    // Violet glow centred near the bottom left at (80,380). It adds at most 8%.
                    col = Over(col, e, .08f * Soft(cx, cy, 80f, 380f, 260f, 160f));
                    // Forces full opacity, so the blends never leave a see-through texel.
                    col.a = 1f;
                    px[y * 211 + x] = col;
                }
            }

            // Clamp stops the edges from wrapping onto each other. Bilinear smooths the 4×
            // upscale.
            _sky = new Texture2D(211, 98, TextureFormat.RGBA32, mipChain: false)
            {
                name       = "kk-home-night",
                wrapMode   = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            _sky.SetPixels(px);
            // makeNoLongerReadable frees the CPU copy, so the pixels can't be read back after
            // this.
            _sky.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return _sky;
        }

        /// <summary>
        /// Gaussian falloff over an ellipse. It gives 1 at the centre and e^-2.2, about 0.11, at
        /// one radius out.
        /// </summary>
        static float Soft(float x, float y, float cx, float cy, float rx, float ry)
        {
            var ex = (x - cx) / rx;
            var ey = (y - cy) / ry;
            return Mathf.Exp(-(ex * ex + ey * ey) * 2.2f);
        }

        /// <summary>
        /// Clamps the weight first, so a weight outside 0–1 can't overshoot past a or b.
        /// </summary>
        static Color Over(Color a, Color b, float t) => Color.Lerp(a, b, Mathf.Clamp01(t));

        // ── The shared pieces ────────────────────────────────────────────────

        /// <summary>A hairline-edged glass panel.</summary>
        public static VisualElement Glass(float radius, Color? fill = null) =>
            Kk.Solid(fill ?? Panel, radius, Hairline);

        /// <summary>A pill-shaped row chip with a faint 1px border.</summary>
        public static VisualElement Chip(float height, float alpha = 0.55f)
        {
            // A corner radius of half the height gives round pill ends.
            var chip = Kk.Solid(KkColors.Hex(0x081022, alpha), height / 2f, KkColors.Faint(0.22f));
            KkUi.FigmaRow(chip);
            chip.style.alignItems     = Align.Center;
            chip.style.justifyContent = Justify.Center;
            chip.style.height         = height;
            // flexShrink 0 keeps chips, dots and discs at their set size in a crowded row.
            chip.style.flexShrink     = 0f;
            chip.style.paddingLeft  = chip.style.paddingRight = 9f;
            return chip;
        }

        /// <summary>A flat, borderless status dot that ignores pointer input.</summary>
        public static VisualElement Dot(Color color, float size)
        {
            // A radius of half the size makes the square a circle.
            var dot = Kk.Solid(color, size / 2f);
            dot.style.width  = dot.style.height = size;
            dot.style.flexShrink = 0f;
            dot.pickingMode = PickingMode.Ignore;
            return dot;
        }

        /// <summary>A round filled disc carrying one icon — an action button (Share / Create).</summary>
        public static VisualElement Disc(float size, Color fill, Color edge, string icon, float iconSize)
        {
            var d = Kk.Solid(fill, size / 2f, edge, 1.2f);
            d.style.width = d.style.height = size;
            d.style.flexShrink = 0f;
            d.style.alignItems = Align.Center;
            d.style.justifyContent = Justify.Center;
            // With a null icon the disc stays empty and iconSize is ignored.
            if (icon != null) d.Add(KkUi.Icon(icon, iconSize));
            return d;
        }
    }

    /// <summary>
    /// The PLAY NOW pill — a cyan gradient plate under a sweeping shine.
    ///
    /// NOT a KkClickable: the pill keeps a flat, hard-edged plate, so this
    /// stays a KkBox driven by KkPress.
    /// </summary>
    public sealed class HomePlayPill : VisualElement
    {
        readonly float _w, _h;
        readonly VisualElement _shine;

        public HomePlayPill(string text, Action onTap, float width, float height)
        {
            _w = width; _h = height;
            name = "play-now";
            style.width  = width;
            style.height = height;
            style.flexShrink = 0f;
            // The pill itself takes hits, while each child ignores picking, so every press lands
            // on this element and reaches KkPress.
            pickingMode = PickingMode.Position;

            // Plate gradient stops: a lighter cyan at 0, Cyan at 0.45, CyanDeep at 1.
            var plate = new KkBox(HomeNight.Cyan, HomeNight.CyanDeep, height / 2f, 90f, radial: false)
                .Stops(new[]
                {
                    KkColors.Hex(0x6BEBFF),
                    HomeNight.Cyan,
                    HomeNight.CyanDeep,
                },
                new[] { 0f, .45f, 1f });
            plate.Stroke(KkColors.Faint(0.55f));
            plate.Fill();
            plate.pickingMode = PickingMode.Ignore;
            Add(plate);

            var clip = Kk.Box("shine").Fill();
            clip.Radius(height / 2f);
            // The shine starts and ends outside the pill, so without this clip it would show
            // beyond the rounded ends.
            clip.style.overflow = Overflow.Hidden;    // this is what confines the sweep
            clip.pickingMode = PickingMode.Ignore;

            // A strip 30 px wide, clear at both edges and half white in the middle. It starts at
            // left -60, fully off the pill.
            _shine = new KkBox(KkColors.WithAlpha(Color.white, 0f),
                               KkColors.WithAlpha(Color.white, 0f), 0f, 0f, radial: false)
                .Stops(new[]
                {
                    KkColors.WithAlpha(Color.white, 0f),
                    KkColors.WithAlpha(Color.white, 0.5f),
                    KkColors.WithAlpha(Color.white, 0f),
                },
                new[] { 0f, 0.5f, 1f })
                .Abs(-60f, -12f, 30f, height + 24f);  // inset -12px vertically so the 18° tilt clears the edge
            KkUi.Rotate(_shine, 18f);
            clip.Add(_shine);
            Add(clip);

            var chev = KkUi.Icon("hm_chevron", 14f);
            // Sits 14 px in from the right edge and is centred vertically. With width 200 it spans
            // x=172–186.
            chev.Abs(width - 14f - 14f, (height - 14f) / 2f, 14f, 14f);
            chev.pickingMode = PickingMode.Ignore;
            Add(chev);

            // fontSize 0.42·h, white, with a 0 1.2px 2px dark-teal .55 shadow.
            var label = Kk.Text(text, height * 0.42f, KkFont.BodyBold, Color.white, TextAnchor.MiddleCenter);
            // The label leaves 14+14+6 px on the right for the chevron and a gap. With width 200
            // it spans x=12–166, ending 6 px before the chevron.
            label.Abs(12f, 0f, width - 12f - 14f - 14f - 6f, height);
            label.style.textShadow = new StyleTextShadow(new TextShadow
            {
                offset     = new Vector2(0f, 1.2f),
                blurRadius = 2f,
                color      = KkColors.Hex(0x055A7A, 0.55f),
            });
            Kk.Fit(label, 9f);
            Add(label);

            // Routes taps through KkPress with the Play cue, the press sound.
            this.AddManipulator(new KkPress(onTap, Cue.UiTap));
        }

        /// <summary>The sweep: left -60 → right+30px over 700ms, repeating after `every` seconds, first after `delay`.</summary>
        public Tween Shimmer(float every, float delay) =>
            Tween.Custom(_shine, -60f, _w + 30f, 0.7f,
                (e, x) => e.style.left = x, Ease.InOutSine,
                cycles: -1, cycleMode: CycleMode.Restart, startDelay: delay, endDelay: every);
    }
}
