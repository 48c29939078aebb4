/*
 * Builds the common UI Toolkit pieces every screen composes: placement helpers, flex rows and
 * columns whose direction flips with Loc.Loc.IsRtl, spacers, glass and coral panels, carets,
 * icons, discs, avatars, progress bars and a tinted glow. Icons find their textures by name
 * through the static Assets property, so it must be set before any builder runs; while it is
 * unset, lookups give null or false. The glow texture is generated once and cached in a static
 * field that every glow element shares. Each builder returns a plain element, and the caller
 * parents and sizes it.
 */
using Fenverel.Core.App;
using Fenverel.Core.Loc;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Core.UI
{
    public static class KkUi
    {
        /// <summary>
        /// Built lazily by GlowTexture on the first Glow call and shared by every glow element
        /// afterwards.
        /// </summary>
        private static Texture2D _glow;

        /// <summary>
        /// Art. Assigned at startup, before any screen builds, so every icon/avatar
        /// constructor can resolve its texture by name.
        /// </summary>
        public static AppAssets Assets { get; set; }

        /// <summary>Look-up that degrades rather than throws — a missing icon is
        /// cosmetic and must never take a screen down with it.</summary>
        public static Texture2D Tex(string name) => Assets == null ? null : Assets.Texture(name);
        /// <summary>
        /// Lets callers branch before building an icon; it is false whenever Assets is unset,
        /// matching Tex returning null.
        /// </summary>
        public static bool HasTex(string name) => Assets != null && Assets.HasTexture(name);

        /// <summary>
        /// Absolute placement given a design x and width, mirrored through
        /// <c>Kk.Dx</c> against <paramref name="parentWidth"/>.
        /// </summary>
        public static T Place<T>(this T e, float x, float y, float w, float h,
            float parentWidth = Stage.DesignWidth) where T : VisualElement
            => Kk.Abs(e, Kk.Dx(x, w, parentWidth), y, w, h);

        /// <summary>
        /// Absolute placement with <paramref name="x"/> taken verbatim as an edge offset:
        /// <c>left</c> under RTL, <c>right</c> otherwise.
        /// </summary>
        public static T PlaceLeft<T>(T e, float x, float y) where T : VisualElement
        {
            e.style.position = Position.Absolute;
            e.style.top = y;
            // Exactly one horizontal inset is written, so the width comes from the element's own
            // size or content, and x = 0 pins it flush to that edge.
            if (Loc.Loc.IsRtl)
                e.style.left = x;
            else
                e.style.right = x;
            return e;
        }

        /// <summary>
        /// The opposite edge to <see cref="PlaceLeft{T}"/>: <c>right</c> under RTL,
        /// <c>left</c> otherwise.
        /// </summary>
        public static T PlaceRight<T>(T e, float right, float y) where T : VisualElement
        {
            e.style.position = Position.Absolute;
            e.style.top = y;
            if (Loc.Loc.IsRtl)
                e.style.right = right;
            else
                e.style.left = right;
            return e;
        }

        // ---- containers --------------------------------------------------

        /// <summary>Horizontal flex, direction chosen by <see cref="FigmaRow"/>.</summary>
        public static VisualElement Row(float gap = 0f, Align align = Align.Center)
        {
            var row = Kk.Box();
            // Outside RTL the row is RowReverse, so the first child added lands at the right edge;
            // under RTL it is a plain Row with the first child leftmost.
            FigmaRow(row);
            row.style.alignItems = align;
            // The gap is only recorded in userData, and only when positive; the row itself adds no
            // spacing between children.
            if (gap > 0) row.userData = gap;
            return row;
        }

        /// <summary>Apply the row direction to an element a builder already
        /// constructed.</summary>
        public static void FigmaRow(this VisualElement e)
            => e.style.flexDirection = Loc.Loc.IsRtl ? FlexDirection.Row : FlexDirection.RowReverse;

        /// <summary>
        /// Vertical flex. The cross alignment is mirrored unless the layout is RTL.
        /// </summary>
        public static VisualElement Column(Align cross = Align.FlexEnd)
        {
            var c = Kk.Box();
            c.style.flexDirection = FlexDirection.Column;
            // Example: the default FlexEnd becomes FlexStart outside RTL and stays FlexEnd under
            // RTL; Center and Stretch pass through MirrorAlign unchanged.
            c.style.alignItems = Loc.Loc.IsRtl ? cross : MirrorAlign(cross);
            return c;
        }

        /// <summary>Swaps FlexStart and FlexEnd; every other alignment is unchanged.</summary>
        public static Align MirrorAlign(Align a) => a switch
        {
            Align.FlexStart => Align.FlexEnd,
            Align.FlexEnd => Align.FlexStart,
            _ => a,
        };

        /// <summary>
        /// The trailing edge of a row, direction-aware.
        /// </summary>
        public static Align End => Loc.Loc.IsRtl ? Align.FlexEnd : Align.FlexStart;

        /// <summary>A fixed-size spacer.</summary>
        public static VisualElement Gap(float w = 0f, float h = 0f)
        {
            var g = Kk.Box();
            g.style.width = w;
            g.style.height = h;
            // Zero shrink keeps the spacer at its exact size when the parent row is too narrow for
            // its children.
            g.style.flexShrink = 0f;
            return g;
        }

        /// <summary>
        /// Panel with the theme's glass border.
        /// </summary>
        public static VisualElement Glass(float radius = 16f, Color? fill = null, float stroke = 1f)
            => Kk.Solid(fill ?? KkColors.GlassFill, radius, KkColors.GlassStroke, stroke);

        /// <summary>
        /// A KkBox built from the coral top and dark colours with the given corner radius; the same
        /// box serves as the button gradient and the bar fill.
        /// </summary>
        public static KkBox Coral(float radius)
            => new KkBox(KkColors.CoralTop, KkColors.CoralDark, radius, 55f);

        /// <summary>
        /// Rotated-square caret for sortable headers.
        /// </summary>
        public static VisualElement Caret(bool up, Color color, float size = 6f)
        {
            var wrap = Kk.Box();
            // The wrapper is 1.8 times the square, e.g. 10.8 for the default 6, which leaves room
            // for the rotated square's diagonal of about 1.41 times its side.
            wrap.style.width = size * 1.8f;
            wrap.style.height = size * 1.8f;
            wrap.style.flexShrink = 0f;
            wrap.style.alignItems = Align.Center;
            wrap.style.justifyContent = Justify.Center;
            // Ignoring picks lets taps pass through the caret to the element it sits in.
            wrap.pickingMode = PickingMode.Ignore;
            var r = Kk.Box();
            r.style.width = r.style.height = size;
            r.style.borderRightWidth = 2f;
            r.style.borderBottomWidth = 2f;
            r.style.borderRightColor = color;
            r.style.borderBottomColor = color;
            // Only the right and bottom borders are drawn, so a 45° turn points the visible corner
            // down and 225° points it up.
            r.style.rotate = new Rotate(new Angle(up ? 225 : 45));
            // Offset the rotated square so its visible point sits on the text line.
            r.style.marginTop = (up ? 0.35f : -0.35f) * size;
            r.pickingMode = PickingMode.Ignore;
            wrap.Add(r);
            return wrap;
        }

        public static VisualElement Icon(string name, float size = 16f)
        {
            // While Assets is unset, Tex gives null, and the result is an empty box of the
            // requested size rather than an exception.
            var e = Kk.Image(Tex(name), ScaleMode.ScaleToFit);
            e.style.width = size;
            e.style.height = size;
            e.style.flexShrink = 0f;
            return e;
        }

        /// <summary>An optional child centred in a size-px round — gem pips, avatar slots.</summary>
        public static VisualElement Disc(float size, bool coral, VisualElement child = null)
        {
            // A radius of half the size makes a circle; coral uses the gradient box, and otherwise
            // a strong glass fill with a 1 px stroke is used.
            var wrap = coral ? Coral(size / 2f) : Kk.Solid(KkColors.GlassFillStrong, size / 2f, KkColors.GlassStroke, 1f);
            wrap.style.width = size;
            wrap.style.height = size;
            wrap.style.flexShrink = 0f;
            wrap.style.alignItems = Align.Center;
            wrap.style.justifyContent = Justify.Center;
            if (child != null) wrap.Add(child);
            return wrap;
        }

        public static VisualElement Avatar(Texture2D texture, float size)
        {
            // ScaleAndCrop fills the square without distortion, and the half-size radius with
            // hidden overflow clips it to a circle.
            var e = Kk.Image(texture, ScaleMode.ScaleAndCrop);
            e.style.width = size;
            e.style.height = size;
            e.style.flexShrink = 0f;
            Kk.Radius(e, size / 2f);
            e.style.overflow = Overflow.Hidden;
            // The surface colour shows while the texture is null or transparent.
            e.style.backgroundColor = KkColors.BgSurface2;
            return e;
        }

        /// <summary>
        /// Progress bar track with coral fill. The fill is returned through
        /// <paramref name="fill"/> and starts at zero width.
        /// </summary>
        public static VisualElement Bar(float w, float h, out VisualElement fill)
        {
            var track = Kk.Solid(KkColors.GlassFillStrong, h / 2f);
            track.style.width = w;
            track.style.height = h;
            track.style.overflow = Overflow.Hidden;

            var f = Coral(h / 2f);
            f.style.position = Position.Absolute;
            f.style.top = 0;
            f.style.bottom = 0;
            // The fill is anchored right under RTL and left otherwise, so widening it grows away
            // from that edge.
            if (Loc.Loc.IsRtl) f.style.right = 0;
            else f.style.left = 0;
            // Callers drive the width through the returned fill; top and bottom at zero make it
            // follow the track height.
            f.style.width = 0; // animate to N%
            track.Add(f);
            fill = f;
            return track;
        }

        public static VisualElement Glow(Color color)
        {
            var e = Kk.Box("glow");
            // One cached alpha mask is stretched to the element's size and tinted per element, so
            // every glow colour shares the same texture.
            e.style.backgroundImage = new StyleBackground(GlowTexture());
            e.style.backgroundSize = new BackgroundSize(
                Length.Percent(100), Length.Percent(100));
            e.style.unityBackgroundImageTintColor = color;
            return e;
        }

        /// <summary>
        /// 64² radial falloff baked to a texture. Tinted per-instance.
        /// </summary>
        private static Texture2D GlowTexture()
        {
            // The cache makes every call after the first return the same texture instance.
            if (_glow != null) return _glow;
            var tex = new Texture2D(64, 64, TextureFormat.Alpha8, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = "kk-glow",
            };
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Pixel centres are mapped into -1..1 on both axes, and d is the squared
                    // distance from the centre.
                    float dx = (x + 0.5f) / 64 * 2 - 1, dy = (y + 0.5f) / 64 * 2 - 1;
                    float d = dx * dx + dy * dy;
                    // A Gaussian falloff times a linear cutoff that reaches zero at d = 1.
                    // Example: the centre pixel has d ≈ 0.0005 and alpha 254; at radius 0.5, d =
                    // 0.25 gives exp(-0.8)·0.75 ≈ 0.34, which is alpha 85; every pixel on or
                    // outside the inscribed circle, corners included, is 0.
                    float a = Mathf.Exp(-d * 3.2f) * Mathf.Clamp01(1 - d);
                    px[y * 64 + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            tex.SetPixels32(px);
            // Apply(false, true) uploads without mipmaps and drops the CPU copy, so the pixels
            // can't be read back or edited afterwards.
            tex.Apply(false, true);
            return _glow = tex;
        }

        public static void Rotate(this VisualElement e, float degrees)
        {
            // The origin is pinned to the centre explicitly, so the turn happens about the
            // element's middle whatever origin was set before.
            e.style.transformOrigin = new TransformOrigin(
                Length.Percent(50), Length.Percent(50));
            e.style.rotate = new Rotate(new Angle(degrees));
        }

        /// <summary>
        /// Rect of <paramref name="e"/> in <paramref name="space"/>'s local coords.
        /// </summary>
        public static Rect RectIn(VisualElement e, VisualElement space)
        {
            // Converts the corners of the world-space bounds into space's local coordinates; the
            // result reflects the most recent layout pass.
            var w = e.worldBound;
            var a = space.WorldToLocal(w.min);
            var b = space.WorldToLocal(w.max);
            return Rect.MinMaxRect(a.x, a.y, b.x, b.y);
        }
    }
}
