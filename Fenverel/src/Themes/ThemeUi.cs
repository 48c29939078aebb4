/*
 * Builds the small UI Toolkit pieces the shop screens assemble: fixed colours, a lazily built wash
 * texture, card art, pills, game tags, price rows, wallet chips and dialog cards. Each method
 * creates and returns a fresh element that the caller places itself; only ModalCard and Toast act
 * on a panel they are handed. Direction-aware pieces read Loc.IsRtl once, when they are built, so
 * an element made before a language switch keeps its old mirroring. The only shared state is the
 * cached wash texture, which every ReadGradient overlay reuses.
 */
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell.Data;
using Fenverel.Store;
using Fenverel.Table;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Themes
{
    /// <summary>
    /// The shared surface vocabulary the shell's screens are built from:
    /// gradient washes, pills, prices and the gold-bordered modal card every
    /// dialog of the flow shares.
    /// </summary>
    public static class ThemeUi
    {
        /// <summary>
        /// Alpha bytes out of 255: 168 (about 66%) for the normal scrim, and 102 (40%) on the next
        /// line for the lighter celebration scrim over the same colour.
        /// </summary>
        public static readonly Color Scrim = new Color32(5, 3, 4, 168);
        public static readonly Color CelebrationScrim = new Color32(5, 3, 4, 102);
        public static readonly Color ModalFill = KkColors.Hex(0x170912);
        public static readonly Color GoldChipFill = KkColors.Hex(0xE9BE6E, 0.20f);
        public static readonly Color CoralChipFill = KkColors.Hex(0xFF5E5E, 0.25f);
        public static readonly Color SubscriberFill = KkColors.Hex(0x0E4F4C, 0.8f);
        public static readonly Color Ink = KkColors.Hex(0x080305);

        /// <summary>The cached horizontal ink wash: clear for the first 40%,
        /// then darkening up to 93%.</summary>
        static Texture2D _read;

        /// <summary>
        /// Returns a full-size overlay carrying the wash. The texture is made on the first call and
        /// then shared by every overlay.
        /// </summary>
        public static VisualElement ReadGradient()
        {
            // Unity's overloaded == also treats a destroyed texture as null, so a destroyed cache
            // is rebuilt rather than reused.
            if (_read == null)
            {
                _read = new Texture2D(64, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "kk-read" };
                var px = new Color[64];
                for (var i = 0; i < 64; i++)
                {
                    // Each texel is sampled at its centre: i = 0 gives t ≈ 0.008 and i = 63 gives
                    // t ≈ 0.992, so the end values are never hit exactly.
                    var t = (i + 0.5f) / 64f;
                    // Three pieces: zero alpha, a steep ramp to 0.7 over t 0.4–0.6, then a slower
                    // climb toward 0.93. For example, i = 32 gives t ≈ 0.508 and alpha ≈ 0.7 ×
                    // 0.108 / 0.2 ≈ 0.38, while i = 63 gives about 0.925.
                    var a = t < 0.4f ? 0f : t < 0.6f ? Mathf.Lerp(0f, 0.7f, (t - 0.4f) / 0.2f) : Mathf.Lerp(0.7f, 0.93f, (t - 0.6f) / 0.4f);
                    px[i] = new Color(Ink.r, Ink.g, Ink.b, a);
                }
                _read.SetPixels(px);
                // Mipmaps are skipped and the CPU copy is released after upload, so these pixels
                // cannot be edited later; only a rebuild changes them.
                _read.Apply(false, true);
            }
            var el = Kk.Fill(Kk.Box("read"));
            el.style.backgroundImage = new StyleBackground(_read);
            // Stretching to 100% on both axes fits the 64×1 strip to any overlay size. Clamp keeps
            // the edges from wrapping.
            el.style.backgroundSize = new StyleBackgroundSize(
                new BackgroundSize(new Length(100, LengthUnit.Percent), new Length(100, LengthUnit.Percent)));
            // The texture darkens toward its right end. Left-to-right layouts mirror the overlay
            // so the dark side sits on the left; right-to-left layouts leave it on the right.
            if (!Loc.IsRtl) el.style.scale = new Scale(new Vector2(-1f, 1f));
            return el;
        }

        /// <summary>A decorative card image, tilted toward the reading direction.</summary>
        public static VisualElement CardImage(string texture, float x, float y, float w, float degrees = 0f)
        {
            // Everything scales from a 64-unit card width. For example, w = 128 gives s = 2, so
            // the box starts 24 left of and above (x, y) and measures 176 × 228.
            var s = w / 64f;
            var img = Kk.Image(KkUi.Tex(texture));
            Kk.Abs(img, x - 12 * s, y - 12 * s, 88 * s, 114 * s);
            // The sign flips with layout direction so the tilt mirrors along with the text. Zero
            // degrees skips rotation.
            if (degrees != 0) KkUi.Rotate(img, Loc.IsRtl ? degrees : -degrees);
            return img;
        }

        /// <summary>The dark-blue card back with its pattern, frame and logo.</summary>
        public static VisualElement NavyBack(float x, float y, float scale, float degrees)
        {
            // The card is 64 × 90 times scale. Shadow and back both live in one host, and the
            // rotation is applied to the host so they turn together.
            var cw = 64f * scale;
            var ch = 90f * scale;
            var host = Kk.Box("navy-back");
            Kk.Abs(host, x, y, cw, ch);
            var shadow = Kk.Shadow(0, 0, cw, ch, 14f * scale, 6f * scale, 0.45f, 8f * scale);
            host.Add(shadow);
            var back = new KkBox(KkColors.Hex(0x2E3460), KkColors.Hex(0x0D0F1A), 8f * scale);
            Kk.Abs(back, 0, 0, cw, ch);
            back.style.overflow = Overflow.Hidden;
            var pattern = Kk.Image(KkUi.Tex("back_pattern"));
            Kk.Fill(pattern);
            pattern.style.opacity = 0.5f;
            back.Add(pattern);
            var frame = Kk.Solid(Color.clear, 4 * scale, KkColors.Hex(0xF2B45A, 0.85f), 1.4f * scale);
            // The frame is inset 4 on each side: 64 − 8 = 56 wide and 90 − 8 = 82 tall.
            Kk.Abs(frame, 4 * scale, 4 * scale, 56 * scale, 82 * scale);
            back.Add(frame);
            var logo = Kk.Image(KkUi.Tex("logo"), ScaleMode.ScaleToFit);
            Kk.Abs(logo, 6 * scale, 30 * scale, 52 * scale, 30 * scale);
            back.Add(logo);
            host.Add(back);
            KkUi.Rotate(host, Loc.IsRtl ? degrees : -degrees);
            return host;
        }

        /// <summary>The shared dialog card: a shadowed, gold-bordered panel
        /// placed on the given panel. Returns the padded card to build the
        /// dialog body into.</summary>
        public static VisualElement ModalCard(VisualElement panel, float left, float top, float width, float height)
        {
            // The shadow is added to the panel before the card, so it draws beneath it.
            panel.Add(Kk.Shadow(Kk.Dx(left, width), top, width, height, 40f, 12f, 0.55f, 22f));
            var card = Kk.Solid(ModalFill, 22f, KkColors.Gold500);
            KkUi.Place(card, left, top, width, height);
            card.style.paddingLeft = 16; card.style.paddingRight = 16;
            card.style.paddingTop = 16; card.style.paddingBottom = 16;
            card.style.alignItems = Align.Stretch;
            // Makes the card itself a pointer target, so presses on its padding stop at the card
            // instead of reaching what lies behind.
            card.pickingMode = PickingMode.Position;
            panel.Add(card);
            return card;
        }

        public static VisualElement Center(VisualElement child)
        {
            var column = Kk.Box(null);
            column.style.flexDirection = FlexDirection.Row;
            column.style.justifyContent = Justify.Center;
            column.style.alignItems = Align.Center;
            column.Add(child);
            return column;
        }

        public static VisualElement Pair(VisualElement left, VisualElement right, float gap = 8f)
        {
            var row = KkUi.Row(0f);
            row.style.justifyContent = Justify.Center;
            row.Add(left);
            row.Add(KkUi.Gap(gap));
            row.Add(right);
            return row;
        }

        /// <summary>A glass pill behind content.</summary>
        public static VisualElement Pill(Color? fill, float padX, float padY, float gap, params VisualElement[] children)
        {
            var pill = KkUi.Row(0f);
            // With no fill, the pill gets the glass colour plus a stroke border. An explicit fill
            // gets no border, so callers wanting one add it themselves, as GameTag does.
            pill.style.backgroundColor = fill ?? KkColors.GlassDark;
            // A 999 radius is larger than half of any pill's height, so both ends stay fully
            // round.
            Kk.Radius(pill, 999f);
            if (fill == null) Kk.Border(pill, KkColors.GlassStroke);
            pill.style.paddingLeft = padX; pill.style.paddingRight = padX;
            pill.style.paddingTop = padY; pill.style.paddingBottom = padY;
            pill.style.flexShrink = 0;
            for (var i = 0; i < children.Length; i++)
            {
                // Gaps go only between children: three children get two gaps, and an empty array
                // gives a bare padded pill.
                if (i > 0) pill.Add(KkUi.Gap(gap));
                pill.Add(children[i]);
            }
            return pill;
        }

        /// <summary>A small pill naming the game a theme is for.</summary>
        public static VisualElement GameTag(ThemeGame game, float fontSize = 10)
        {
            Color fill, edge, text;
            // Only the two named games get their own colours. ThemeGame.Both and any other value
            // fall to the neutral glass look.
            switch (game)
            {
                case ThemeGame.Bint:
                    fill = KkColors.WithAlpha(Fenverel.Bint.BintPalette.Deep, 0.92f);
                    edge = Fenverel.Bint.BintPalette.Accent;
                    text = Fenverel.Bint.BintPalette.AccentLight;
                    break;
                case ThemeGame.Fenverel:
                    fill = KkColors.Hex(0x5E1F40, 0.92f);
                    edge = KkColors.Coral;
                    text = KkColors.CoralLight;
                    break;
                default:
                    fill = KkColors.GlassDark;
                    edge = KkColors.GlassStroke;
                    text = KkColors.TextSecondary;
                    break;
            }
            var label = Text(Loc.Tr(ThemeGames.TagKey(game)), fontSize, KkFont.Body, text);
            var tag = Pill(fill, 8f, 2f, 0f, label);
            // Added after Pill, because the explicit fill suppresses Pill's own stroke.
            Kk.Border(tag, KkColors.WithAlpha(edge, 0.8f));
            tag.name = "game-tag";
            return tag;
        }

        /// <summary>The subscriber pill, drawn by the store's VIP badge.</summary>
        public static VisualElement SubscriberPill(float fontSize = 12)
        {
            // The badge size follows the font size: the default 12 gives 21.
            return VipLook.Badge(fontSize * 1.75f, true);
        }

        public static Label Text(string text, float size, KkFont font, Color color, bool shadow = false)
        {
            var label = Kk.Text(text, size, font, color, TextAnchor.MiddleCenter);
            if (shadow) label.style.textShadow = new TextShadow
            {
                offset = new Vector2(0, 2f),
                blurRadius = 8f,
                color = new Color(0, 0, 0, 0.7f),
            };
            return label;
        }

        /// <summary>A number with its currency icon; the digits are laid out
        /// left-to-right so the icon keeps its side in right-to-left layouts.</summary>
        public static VisualElement Amount(int value, float iconSize, float fontSize, Color color, bool gold = false, float gap = 5f)
        {
            var row = Kk.Box(null);
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.flexShrink = 0;
            var number = Kk.Text(Loc.Number(value), fontSize, KkFont.Body, color);
            number.languageDirection = LanguageDirection.LTR;
            number.style.flexShrink = 0;
            row.Add(number);
            row.Add(KkUi.Gap(gap));
            // The icon is always the last child: "gold" when gold is set, "gem" otherwise.
            row.Add(KkUi.Icon(gold ? "gold" : "gem", iconSize));
            return row;
        }

        /// <summary>The shared wallet capsule: the gem and coin balances,
        /// either of which opens the store when tapped.</summary>
        public static VisualElement WalletChips(out KkCurrencyChip gems, out KkCurrencyChip coins)
        {
            var row = Kk.Box("wallet");
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            gems = new KkCurrencyChip(true, ThemesRoutes.OpenStore);
            coins = new KkCurrencyChip(false, ThemesRoutes.OpenStore);
            row.Add(gems);
            row.Add(KkUi.Gap(8));
            row.Add(coins);
            // Balances are read once here. The chips come back through the out parameters so the
            // caller can update them later.
            gems.Set(WalletStore.Gems, false);
            coins.Set(WalletStore.Coins, false);
            return row;
        }

        /// <summary>A cover photo, felt-coloured where the texture is missing.</summary>
        public static VisualElement Photo(string name)
        {
            var image = Kk.Image(KkUi.Tex(name), ScaleMode.ScaleAndCrop);
            // The texture is looked up again for this test. When the lookup is null, the image is
            // left empty but felt-coloured.
            if (KkUi.Tex(name) == null) image.style.backgroundColor = KkColors.FeltBase;
            return image;
        }

        /// <summary>A gradient fade built from colour stops.</summary>
        public static VisualElement VFade(Color[] colors, float[] at)
        {
            var fade = Kk.Box("fade");
            // Each colour pairs with the stop at the same index in at. The result is stretched
            // over the whole box, as ReadGradient's wash is.
            var gradient = CardSprites.Gradient(colors, at, 64);
            fade.style.backgroundImage = new StyleBackground(gradient);
            fade.style.backgroundSize = new StyleBackgroundSize(
                new BackgroundSize(new Length(100, LengthUnit.Percent), new Length(100, LengthUnit.Percent)));
            return fade;
        }

        /// <summary>A short toast on the given root.</summary>
        public static void Toast(VisualElement root, string text) => KkToast.Show(root, text, 330f);
    }
}
