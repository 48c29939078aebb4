/*
 * Static helpers in Kk build and style UI Toolkit elements by chaining: Box makes a click-through
 * element, Abs/At/Fill place it, and Solid, Glass, Text, Image and Shadow dress it, most returning
 * the element so calls nest. Text layout treats right-to-left as the design direction, so Mirror
 * and Dx flip anchors and x positions only for left-reading locales. Shadows are 9-sliced from
 * 64×64 procedural textures, built lazily and cached in static fields for the life of the process.
 * KkDust builds a seeded ambient layer at construction and animates it only when Start is given a
 * tween funnel.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.Core.Audio;

namespace Fenverel.Core.UI {

    /// <summary>Imperative UI-Toolkit building blocks.</summary>
    public static class Kk {
        /// <summary>Sharp-box shadow texture, cached per process.</summary>
        private static Texture2D _shadow;
        /// <summary>
        /// Marker class showing that an element already has the PillGeometry callback, so repeated
        /// Radius calls never register it twice.
        /// </summary>
        private const string PillClass = "kk-pill";
        /// <summary>
        /// Half of the 64-texel shadow textures, so each 9-slice border takes one quadrant and the
        /// centre slice is empty.
        /// </summary>
        private const int ShadowSlice = 32;
        private const int ShadowLevels = 16;
        /// <summary>
        /// Indexed by ShadowLevel; slot 0 and slot 16 stay unused because ShadowLevel clamps to
        /// 1..15.
        /// </summary>
        private static readonly Texture2D[] _roundShadows = new Texture2D[ShadowLevels + 1];

        /// Absolutely-position in a Relative parent.
        public static T Abs<T>(this T e, float x, float y, float w, float h) where T : VisualElement {
            // Only sets offsets, so the parent must be positioned for these coordinates to mean
            // anything.
            e.style.position = Position.Absolute;
            e.style.left = x; e.style.top = y; e.style.width = w; e.style.height = h;
            return e;
        }
        /// <summary>
        /// Like Abs but leaves size to the content or to later styles.
        /// </summary>
        public static T At<T>(this T e, float x, float y) where T : VisualElement {
            e.style.position = Position.Absolute;
            e.style.left = x; e.style.top = y;
            return e;
        }
        /// <summary>
        /// Pins all four edges to zero so the element covers its parent whatever the parent's size.
        /// </summary>
        /// <summary>Fixed width and height in the flow, without absolute placement.</summary>
        public static T Fixed<T>(this T e, float w, float h) where T : VisualElement {
            e.style.width = w;
            e.style.height = h;
            return e;
        }
        public static T Fill<T>(this T e) where T : VisualElement {
            e.style.position = Position.Absolute;
            e.style.left = 0; e.style.top = 0; e.style.right = 0; e.style.bottom = 0;
            return e;
        }
        public static VisualElement Box(string name = null) {
            // Ignore picking, so decorative boxes never swallow pointer events; Tap switches this
            // back on.
            var e = new VisualElement { pickingMode = PickingMode.Ignore };
            if (name != null) e.name = name;
            return e;
        }
        public static VisualElement Solid(Color fill, float radius = 0f, Color? stroke = null, float strokeWidth = 1) {
            var e = Box();
            e.style.backgroundColor = fill;
            Radius(e, radius);
            // A border is written only when a stroke colour is given; strokeWidth has no effect
            // without one.
            if (stroke is Color s) Border(e, s, strokeWidth);
            return e;
        }
        public static void Radius(this VisualElement e, float r) {
            // A radius of 100 or more means a pill that tracks its own size.
            if (r >= 100) {
                // Registering once per element matters: a second registration would be ignored by
                // the callback list anyway, but the class lets the else-branch know there is one
                // to remove.
                if (!e.ClassListContains(PillClass)) {
                    e.AddToClassList(PillClass);
                    e.RegisterCallback<GeometryChangedEvent>(PillGeometry);
                }
                // Before the first layout pass width is NaN, so the raw r (100 or more) is kept
                // until a GeometryChangedEvent replaces it; for a 120×40 laid-out box r becomes
                // 20.
                var lr = e.layout;
                if (!float.IsNaN(lr.width) && lr.width > 0 && lr.height > 0) r = Mathf.Min(lr.width, lr.height) / 2;
            } else if (e.ClassListContains(PillClass)) {
                // Dropping below 100 turns the pill back into a fixed radius and stops tracking
                // size changes.
                e.RemoveFromClassList(PillClass);
                e.UnregisterCallback<GeometryChangedEvent>(PillGeometry);
            }
            SetRadius(e, r);
        }
        /// <summary>Keeps a pill's radius at half its shorter side as its size changes.</summary>
        private static void PillGeometry(GeometryChangedEvent evt) {
            var e = (VisualElement)evt.target;
            var r = evt.newRect;
            // Zero-sized rects, such as an element hidden with display none, keep the last radius
            // instead of collapsing it to 0.
            if (r.width <= 0 || r.height <= 0) return;
            SetRadius(e, Mathf.Min(r.width, r.height) / 2);
        }
        /// <summary>The four corners of one radius, in one place.</summary>
        private static void SetRadius(VisualElement e, float r) {
            e.style.borderTopLeftRadius = r;
            e.style.borderTopRightRadius = r;
            e.style.borderBottomLeftRadius = r;
            e.style.borderBottomRightRadius = r;
        }
        public static void Border(this VisualElement e, Color c, float w = 1f) {
            e.style.borderTopColor = c; e.style.borderBottomColor = c; e.style.borderLeftColor = c; e.style.borderRightColor = c;
            e.style.borderTopWidth = w; e.style.borderBottomWidth = w; e.style.borderLeftWidth = w; e.style.borderRightWidth = w;
        }

        /// <summary>Dark translucent panel with a glass stroke.</summary>
        public static VisualElement Glass(float radius, float alpha = 0.55f) =>
            Solid(KkColors.WithAlpha(KkColors.BgDeep, alpha), radius, KkColors.GlassStroke);

        public static Label Text(string text, float size, KkFont font = KkFont.Body, Color? color = null,
            TextAnchor align = TextAnchor.MiddleRight, bool wrap = false) {
            var l = new Label(text) { pickingMode = PickingMode.Ignore };
            Style(l, size, font, color ?? KkColors.TextPrimary, align, wrap);
            return l;
        }
        /// <summary>Write font size, family and colour to a TextElement; one place for the defaults.</summary>
        public static void Style(TextElement label, float size, KkFont font, Color color,
            TextAnchor align = TextAnchor.MiddleRight, bool wrap = false) {
            label.style.fontSize = size;
            label.style.unityFontDefinition = KkFonts.Get(font);
            label.style.color = color;
            label.style.unityTextAlign = Mirror(align);
            label.style.whiteSpace = wrap ? WhiteSpace.Normal : WhiteSpace.NoWrap;
            // A themed Label carries margins/padding over it.
            label.style.marginLeft = 0;
            label.style.marginRight = 0;
            label.style.marginTop = 0;
            label.style.marginBottom = 0;
            label.style.paddingLeft = 0;
            label.style.paddingRight = 0;
            label.style.paddingTop = 0;
            label.style.paddingBottom = 0;
            // Advanced generation together with languageDirection is what lets right-to-left
            // scripts shape and order correctly.
            label.style.unityTextGenerator = TextGeneratorType.Advanced;
            label.languageDirection = Loc.Loc.IsRtl ? LanguageDirection.RTL : LanguageDirection.LTR;
        }
        /// Label never overflows its box; chained mutator, returns the label.
        public static Label Fit(this Label label, float minSize = 6) {
            // The font size already written inline becomes the BestFit maximum, so Text or Style
            // must run first; the label then shrinks no lower than minSize.
            var s = label.style.fontSize.value.value;
            label.style.unityTextAutoSize = new TextAutoSize(TextAutoSizeMode.BestFit, minSize, s);
            label.style.overflow = Overflow.Hidden;
            return label;
        }
        /// Shrink-wrap to content width; for inline copy that should hug its text in a centred row.
        public static void FitWidth(this Label label, float maxWidth) {
            // Measuring needs the label attached to a panel; detached or empty labels just take
            // maxWidth. Text measuring 57.3 gives ceil(59.3) = 60, capped at maxWidth.
            var w = label.panel == null || string.IsNullOrEmpty(label.text) ? maxWidth
                : label.MeasureTextSize(label.text, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).x + 2f;
            label.style.width = Mathf.Min(maxWidth, Mathf.Ceil(w));
        }
        /// <summary>Horizontal-axis anchor flip: left-reading swaps left and right, right-reading leaves it.</summary>
        public static TextAnchor Mirror(TextAnchor anchor) {
            // Anchors are authored for right-to-left, so the right-reading locale keeps them and
            // only left-reading locales swap sides; centre anchors fall through unchanged.
            if (Loc.Loc.IsRtl) return anchor;
            switch (anchor) {
                case TextAnchor.UpperLeft:   return TextAnchor.UpperRight;
                case TextAnchor.MiddleLeft:  return TextAnchor.MiddleRight;
                case TextAnchor.LowerLeft:   return TextAnchor.LowerRight;
                case TextAnchor.UpperRight:  return TextAnchor.UpperLeft;
                case TextAnchor.MiddleRight: return TextAnchor.MiddleLeft;
                case TextAnchor.LowerRight:  return TextAnchor.LowerLeft;
                default:                     return anchor;
            }
        }
        /// <summary>A design x mirrored in a left-reading locale: x becomes width - x - w; right-reading keeps it.</summary>
        public static float Dx(float x, float w, float parentWidth = Stage.DesignWidth) =>
            !Loc.Loc.IsRtl ? parentWidth - x - w : x;

        /// <summary>A bitmap painted as the element's background.</summary>
        public static VisualElement Image(Texture2D texture, ScaleMode mode = ScaleMode.ScaleToFit) {
            var e = Box();
            // Texture and Sprite overloads differ only in how the StyleBackground is built; both
            // share ImageMode.
            e.style.backgroundImage = new StyleBackground(texture);
            ImageMode(e, mode);
            return e;
        }
        public static VisualElement Image(Sprite sprite, ScaleMode mode = ScaleMode.ScaleToFit) {
            var e = Box();
            e.style.backgroundImage = new StyleBackground(sprite);
            ImageMode(e, mode);
            return e;
        }
        /// Raster art draws as a centred, unrepeated background, sized by the scale mode.
        private static void ImageMode(VisualElement e, ScaleMode mode) {
            switch (mode) {
                case ScaleMode.StretchToFill:
                    // Stretch to 100% on both axes.
                    e.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(
                        UnityEngine.UIElements.Length.Percent(100), UnityEngine.UIElements.Length.Percent(100)));
                    break;
                // ScaleAndCrop maps to cover, filling the box and cropping overflow; every other
                // mode, ScaleToFit included, maps to contain and may letterbox.
                case ScaleMode.ScaleAndCrop: e.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover)); break;
                default:                     e.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain)); break;
            }
            // Without no-repeat and centring, a contained image smaller than its box would tile
            // from the top-left corner.
            e.style.backgroundRepeat = new StyleBackgroundRepeat(new BackgroundRepeat(Repeat.NoRepeat, Repeat.NoRepeat));
            e.style.backgroundPositionX = new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Center));
            e.style.backgroundPositionY = new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Center));
        }

        /// <summary>A soft drop shadow behind a box. Painted beneath the siblings that follow it, which supplies the lift.</summary>
        public static VisualElement Shadow(float x, float y, float w, float h, float blur = 14, float offsetY = 6, float opacity = 0.45f, float radius = 0) {
            // Guard the divide in ShadowLevel before it lands on a NaN size.
            blur = Mathf.Max(0.5f, blur);
            // The element grows by blur on every side and drops by offsetY, so a 100×50 box with
            // blur 14 yields a 128×78 shadow starting 14 left and 8 above the box.
            var e = Abs(Box("shadow"), x - blur, y - blur + offsetY, w + blur * 2, h + blur * 2);
            e.pickingMode = PickingMode.Ignore;
            // The textures are white, so this tint alone sets the shadow's colour and strength.
            e.style.unityBackgroundImageTintColor = new Color(0, 0, 0, opacity);
            // Each 32-texel quadrant becomes a 9-slice border, so the corners keep their shape
            // while the centre stretches to any box size.
            e.style.unitySliceLeft = ShadowSlice; e.style.unitySliceRight = ShadowSlice;
            e.style.unitySliceTop = ShadowSlice; e.style.unitySliceBottom = ShadowSlice;
            // A radius beyond half the shorter side is clamped; a negative or zero radius takes
            // the sharp-box path.
            radius = Mathf.Clamp(radius, 0, Mathf.Min(w, h) / 2);
            if (radius <= 0) {
                e.style.backgroundImage = new StyleBackground(ShadowTexture());
                // Scale blur/16 turns each 32-texel border into 2×blur pixels: the 16-texel
                // feather covers the blur margin outside the box and the solid 16 texels sit
                // inside it.
                e.style.unitySliceScale = blur / ShadowSlice * 2;
                return e;
            }
            // The rounded texture encodes blur and radius together, so the scale below carries only the 9-slice exterior.
            var k = ShadowLevel(radius, blur);
            e.style.backgroundImage = new StyleBackground(RoundShadowTexture(k));
            // The 32-texel border spans blur + radius pixels; with level ≈ 16×radius/(radius+blur)
            // the corner disc of 2×level texels lands near the requested radius, e.g. 14 texels ×
            // 24/32 = 10.5 px for radius 10.
            e.style.unitySliceScale = (blur + radius) / ShadowSlice;
            return e;
        }
        /// <summary>Coverage level for a shadow: corner radius in texture units against radius plus blur, whose sum sets the band the 9-slice exterior fills.</summary>
        public static int ShadowLevel(float radius, float blur) =>
            Mathf.Clamp(Mathf.RoundToInt(radius / (radius + Mathf.Max(0.5f, blur)) * ShadowLevels), 1, ShadowLevels - 1);

        /// <summary>Shadow coverage for a rounded rectangle of corner level/16 texture units: solid inside it, then the same smoothstep falloff that carries the sharp box's blur band.</summary>
        public static float RoundShadowAlpha(int level, float x, float y) {
            // r runs from 2 to 30 texels for levels 1..15, so band never reaches zero and the
            // division below is always defined.
            float r = ShadowSlice * level / (float)ShadowLevels, band = ShadowSlice - r;
            float dx = x - ShadowSlice, dy = y - ShadowSlice;
            // Distance is taken from the texture centre (32,32), so the whole 64×64 texture is one
            // rounded corner mirrored four ways.
            float outside = Mathf.Sqrt(dx * dx + dy * dy) - r;
            if (outside <= 0) return 1;
            // Smoothstep over the band: at the disc edge f is 1, at 32 texels from the centre it
            // is 0, matching the sharp shadow's falloff curve.
            float f = Mathf.Clamp01(1 - outside / band);
            return f * f * (3 - 2 * f);
        }

        /// <summary>
        /// Built on first request per level and reused by every later shadow with that level.
        /// </summary>
        private static Texture2D RoundShadowTexture(int level) {
            var t = _roundShadows[level];
            if (t != null) return t;
            t = new Texture2D(64, 64, TextureFormat.RGBA32, false) {
                wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "kk-shadow-r" + level,
            };
            var px = new Color32[64 * 64];
            // Samples are taken at texel centres, hence the +0.5 offsets.
            for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
                px[y * 64 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(RoundShadowAlpha(level, x + 0.5f, y + 0.5f) * 255f));
            t.SetPixels32(px);
            // Making the texture unreadable frees its CPU copy, so these pixels cannot be read
            // back or edited after this.
            t.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            _roundShadows[level] = t;
            return t;
        }

        /// <summary>White plate, soft feathered edge; tint to shade.</summary>
        private static Texture2D ShadowTexture() {
            if (_shadow != null) return _shadow;
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "kk-shadow" };
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++) {
                // Distance outside the inner 32×32 square (texels 16 to 48) on each axis, zero
                // inside it.
                float dx = Mathf.Max(0, Mathf.Max(16 - (x + 0.5f), (x + 0.5f) - (64 - 16)));
                float dy = Mathf.Max(0, Mathf.Max(16 - (y + 0.5f), (y + 0.5f) - (64 - 16)));
                // Normalised by the 16-texel feather, so alpha reaches 0 at the texture edge and
                // the corners fade along quarter circles.
                float d = Mathf.Sqrt(dx * dx + dy * dy) / 16f;
                float a = Mathf.Clamp01(1 - d);
                // Same smoothstep as RoundShadowAlpha, giving both shadow kinds a matching edge.
                a = a * a * (3 - 2 * a);
                px[y * 64 + x] = new Color32(255, 255, 255, (byte)(a * 255));
            }
            t.SetPixels32(px); t.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            _shadow = t;
            return t;
        }

        public static T Tap<T>(this T e, System.Action onTap, Cue cue = Cue.UiTap) where T : VisualElement {
            // Elements from Box ignore picking, so this has to turn hit-testing back on before the
            // KkPress manipulator can see taps.
            e.pickingMode = PickingMode.Position;
            e.AddManipulator(new KkPress(onTap, cue));
            return e;
        }

        /// <summary>
        /// DisplayStyle.None removes the element from layout as well as from view, unlike zero
        /// opacity.
        /// </summary>
        public static void Show(this VisualElement e, bool visible) => e.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>Calm ambient field: two slow colour blooms and a handful of motes drifting upward and twinkling in, mounted over a scene. Construct, then let the host start it through its managed-tween funnel.</summary>
    public sealed class KkDust : VisualElement {
        /// <summary>Hard ceiling on motes; larger counts clamp here.</summary>
        public const int MaxMotes = 24;

        /// Per-mote motion parameters.
        private sealed class Mote {
            /// <summary>
            /// Period is seconds per rise; Phase offsets the cycle in 0..1; Rise and Sway are pixel
            /// distances; Peak is the highest opacity.
            /// </summary>
            public VisualElement Element;
            public float Period, Phase, Rise, Sway, Peak;
        }

        /// <summary>
        /// Arrays are filled in the constructor and only read by Start, so their lengths are fixed
        /// for the life of the field.
        /// </summary>
        private readonly Mote[] _motes;
        private readonly VisualElement[] _blooms;
        private readonly VisualElement[] _sparkles;

        /// <param name="motes">Rising motes; clamped to <see cref="MaxMotes"/>.</param>
        /// <param name="sparkles">Twinkling sparkles among the glows.</param>
        /// <param name="seed">Reseeds the built-up-front motion parameters.</param>
        public KkDust(int motes = 18, int sparkles = 3, int seed = 7) {
            name = "dust";
            pickingMode = PickingMode.Ignore;
            Kk.Fill(this);

            // A fixed seed makes the layout and motion repeat exactly for the same constructor
            // arguments.
            var rng = new System.Random(seed);
            float Rand(float a, float b) => a + (float)rng.NextDouble() * (b - a);

            _blooms = new VisualElement[2];
            // The blooms are placed partly outside the field on purpose in percent terms; the
            // parent's overflow decides whether the spill shows.
            _blooms[0] = Bloom(KkColors.WithAlpha(KkColors.Coral, 0.10f), 62f, -18f, 46f, 70f);
            _blooms[1] = Bloom(KkColors.WithAlpha(KkColors.StateLocked, 0.07f), -8f, 52f, 44f, 64f);

            // Negative counts become zero motes and counts above MaxMotes are cut to 24.
            int count = Mathf.Clamp(motes, 0, MaxMotes);
            _motes = new Mote[count];
            for (int i = 0; i < count; i++) {
                // Indices not divisible by 3 are gold, so motes 1, 2, 4, 5 are gold and 0, 3, 6
                // are coral: two of every three.
                bool gold = (i % 3) != 0;
                var color = gold ? new Color(1f, 0.86f, 0.60f, 1f) : new Color(1f, 0.60f, 0.58f, 1f);

                float size = Rand(2.5f, 7f);
                var d = KkUi.Glow(color);
                d.style.position = Position.Absolute;
                d.style.left = Length.Percent(Rand(2f, 98f));
                // Tops range to 104% so some motes start just below the field and rise into view.
                d.style.top = Length.Percent(Rand(18f, 104f));
                // The glow element is 2.4 times the drawn size, so a 5 px mote occupies 12 px.
                d.style.width = size * 2.4f;
                d.style.height = size * 2.4f;
                // Everything starts invisible; nothing shows until Start drives opacity.
                d.style.opacity = 0f;
                Add(d);

                _motes[i] = new Mote {
                    Element = d,
                    Period = Rand(7f, 13f),
                    Phase = Rand(0f, 1f),
                    Rise = Rand(50f, 120f),
                    Sway = Rand(5f, 16f),
                    Peak = Rand(0.25f, 0.7f),
                };
            }

            // A negative sparkle count gives an empty array instead of throwing.
            _sparkles = new VisualElement[Mathf.Max(0, sparkles)];
            for (int i = 0; i < _sparkles.Length; i++) {
                var s = KkUi.Icon("icon_sparkle", Rand(9f, 15f));
                s.style.position = Position.Absolute;
                s.style.left = Length.Percent(Rand(6f, 94f));
                s.style.top = Length.Percent(Rand(6f, 88f));
                s.style.opacity = 0f;
                Add(s);
                _sparkles[i] = s;
            }
        }

        /// A soft colour bloom placed and sized in percent of the field.
        private VisualElement Bloom(Color color, float leftPercent, float topPercent, float widthPercent, float heightPercent) {
            var g = KkUi.Glow(color);
            g.style.position = Position.Absolute;
            g.style.left = Length.Percent(leftPercent);
            g.style.top = Length.Percent(topPercent);
            g.style.width = Length.Percent(widthPercent);
            g.style.height = Length.Percent(heightPercent);
            Add(g);
            return g;
        }

        /// Arm the blooms, motes and sparkles as endless tweens, each handed to the host's funnel.
        public void Start(System.Func<PrimeTween.Tween, PrimeTween.Tween> loop) {
            // Two blooms orbit in opposite directions over 16 s and 21 s, so their motion rarely
            // lines up.
            for (int i = 0; i < _blooms.Length; i++) {
                float dir = i == 0 ? 1f : -1f;
                // Each tween runs 0 to 1 linearly with -1 cycles, repeating endlessly; the
                // funnel's return value is not used here.
                loop(PrimeTween.Tween.Custom(_blooms[i], 0f, 1f, 16f + 5f * i, (e, t) => {
                    float a = t * Mathf.PI * 2f;
                    e.style.translate = new Translate(Mathf.Sin(a) * 40f * dir, Mathf.Cos(a) * 18f);
                    // Opacity swings between 0.5 and 1.0 twice per orbit.
                    float pulse = 0.75f + 0.25f * Mathf.Sin(a * 2f);
                    e.style.opacity = pulse;
                }, PrimeTween.Ease.Linear, -1));
            }

            for (int i = 0; i < _motes.Length; i++) {
                var m = _motes[i];
                // The lambda captures m, so each mote's callback reads its own parameters.
                loop(PrimeTween.Tween.Custom(m.Element, 0f, 1f, m.Period, (e, raw) => {
                    float u = raw + m.Phase;
                    if (u >= 1f) u -= 1f; // staggered starts wrap rather than clipping
                    // Phase is added again here, so two motes with equal u still sway out of step;
                    // the sine completes two full swings per rise.
                    float x = Mathf.Sin((u + m.Phase) * Mathf.PI * 4f) * m.Sway;
                    float y = -u * m.Rise;
                    e.style.translate = new Translate(x, y);
                    // sin(u·π) is zero at both u = 0 and u = 1, so the jump back after wrapping
                    // happens while the mote is invisible. With Phase 0.6 and raw 0.5, u wraps to
                    // 0.1 and opacity is about 0.31×Peak.
                    e.style.opacity = Mathf.Sin(u * Mathf.PI) * m.Peak;
                }, PrimeTween.Ease.Linear, -1));
            }

            // Each sparkle gets different Twinkle arguments (2.6, 3.5, 4.4… and 0, 0.33, 0.66…) so
            // they stay out of step.
            for (int i = 0; i < _sparkles.Length; i++)
                loop(KkMotion.Twinkle(_sparkles[i], 2.6f + 0.9f * i, 0.33f * i));
        }
    }
}
