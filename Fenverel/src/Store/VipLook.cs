/*
 * Static builders for the member look: a gold palette, foil and card gradients, the crown badge,
 * name and bubble styling, spinning rays and a looping shine sweep. Styling calls for names and
 * bubbles do nothing for non-members, and Restyle undoes the name look on reused labels. The
 * arrival banner is not drawn here: Entrance hands the layer to whatever EntranceHandler holds,
 * which VipEntrance sets. Every decorative element ignores picking so it never blocks taps on what
 * lies beneath.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using PrimeTween;
using static Fenverel.Core.UI.Kk;

namespace Fenverel.Store
{
    /// <summary>
    /// How a VIP member looks: the gold crown, the foil badge, the gold name, the
    /// chat bubble, a shine that sweeps the foil, and the gold call-to-action.
    /// </summary>
    public static class VipLook
    {
        public static readonly Color NameGold = KkColors.Gold300;
        /// <summary>
        /// Foil gradient stops from lightest to deepest; FoilDeep is used only for outlines.
        /// </summary>
        public static readonly Color FoilTop = KkColors.Hex(0xFFF1C7);
        public static readonly Color FoilMid = KkColors.Hex(0xF6D79B);
        public static readonly Color FoilLow = KkColors.Hex(0xD9A441);
        public static readonly Color FoilDeep = KkColors.Hex(0x9C7030);
        /// <summary>
        /// Dark brown used for text and the crown drawn on top of foil.
        /// </summary>
        public static readonly Color Ink = KkColors.Hex(0x2A1206);
        /// <summary>
        /// Card gradient ends; the entrance band fades out through CardTop at zero alpha.
        /// </summary>
        public static readonly Color CardTop = KkColors.Hex(0x4A2A14);
        public static readonly Color CardBottom = KkColors.Hex(0x1E0A16);

        /// <summary>Plays a member's arrival on a layer. Installed by VipEntrance.
        /// Args: layer, name.</summary>
        public static System.Action<VisualElement, string> EntranceHandler;

        /// The smallest "this person pays" mark.
        public static VisualElement Badge(float height = 14f) { return Badge(height, false); }

        /// <summary>
        /// Sizes scale with height: the radius of height / 2 gives fully round ends, and the stroke
        /// is never thinner than 0.6. At height 14 the stroke is 0.84, the padding is 4.48 left and
        /// 5.88 right, the crown is 10.08 and the text is 8.68.
        /// </summary>
        public static VisualElement Badge(float height, bool shine)
        {
            var badge = Foil(height / 2f).Stroke(FoilDeep, Mathf.Max(0.6f, height * 0.06f));
            badge.name = "vip-badge";
            badge.pickingMode = PickingMode.Ignore;
            badge.style.height = height;
            badge.style.paddingLeft = height * 0.32f;
            badge.style.paddingRight = height * 0.42f;
            badge.style.flexDirection = FlexDirection.Row;
            badge.style.alignItems = Align.Center;
            badge.style.justifyContent = Justify.Center;
            badge.style.flexShrink = 0;

            var crown = Crown(height * 0.72f, flat: true);
            badge.Add(crown);
            badge.Add(KkUi.Gap(height * 0.14f));

            // Latin "VIP" reads in every language, so it stays left-to-right.
            var mark = Text("VIP", height * 0.62f, KkFont.Title, Ink, TextAnchor.MiddleCenter);
            mark.languageDirection = LanguageDirection.LTR;
            mark.style.height = height;
            badge.Add(mark);

            badge.style.flexDirection = FlexDirection.Row;

            // The shine tween is not kept; it runs while the badge is on a panel.
            if (shine) Shine(badge, height / 2f, 3.4f, 1.2f, 0.55f);
            return badge;
        }

        /// <summary>Gold screen name with a dark outline for a VIP member.</summary>
        public static void Name(Label label, bool vip)
        {
            // Non-members are left as they are, so a label reused for someone else keeps the gold;
            // Restyle resets it.
            if (label == null || !vip) return;
            label.style.color = NameGold;
            label.style.unityTextOutlineColor = new StyleColor(KkColors.Hex(0x5A3A0E, 0.55f));
            label.style.unityTextOutlineWidth = 0.15f;
        }

        /// <summary>Gives a label the VIP name look, or its own normal colour
        /// without outline for everyone else.</summary>
        public static void Restyle(Label label, bool vip, Color normal)
        {
            if (label == null) return;
            // Members take the same path as Name, outline included.
            if (vip) { Name(label, true); return; }
            label.style.color = normal;
            label.style.unityTextOutlineWidth = 0f;
        }

        /// <summary>The dark gold speech bubble with a foil border.</summary>
        public static void Bubble(VisualElement bubble, bool vip)
        {
            // Non-member bubbles keep whatever background and border they already have.
            if (bubble == null || !vip) return;
            bubble.style.backgroundColor = new StyleColor(KkColors.Hex(0x3A2410, 0.92f));
            bubble.Border(FoilLow, 1.2f);
        }

        /// <summary>The text colour for writing on that bubble.</summary>
        public static Color BubbleText(bool vip)
            => vip ? KkColors.Hex(0xFFF4D6) : KkColors.TextPrimary;

        /// <summary>Hands the layer to the installed entrance, for members only.</summary>
        public static void Entrance(VisualElement layer, string name, bool vip)
        {
            // With no handler installed nothing plays; the name is passed through as given,
            // including null.
            if (layer == null || !vip) return;
            EntranceHandler?.Invoke(layer, name);
        }

        /// <summary>The VIP crown. <paramref name="flat"/> skips the texture and
        /// draws the vector mark instead, for badges.</summary>
        public static VisualElement Crown(float size, bool flat = false)
        {
            // A texture is looked up only when flat is false, and if "vip_crown" cannot be loaded
            // the vector CrownMark is used anyway.
            var tex = flat ? null : KkUi.Tex("vip_crown");
            VisualElement crown;
            if (tex != null) crown = Image(tex, ScaleMode.ScaleToFit);
            else crown = new CrownMark();
            crown.pickingMode = PickingMode.Ignore;
            crown.style.width = size;
            crown.style.height = size;
            crown.style.flexShrink = 0;
            return crown;
        }

        public static VisualElement Rays()
        {
            var tex = KkUi.Tex("vip_rays");
            // Without the rays texture a soft glow in FoilMid takes its place, so callers always
            // get an element back.
            if (tex == null) return KkUi.Glow(KkColors.WithAlpha(FoilMid, 0.55f));
            var img = Image(tex, ScaleMode.StretchToFill);
            img.pickingMode = PickingMode.Ignore;
            return img;
        }

        public static VisualElement Laurel()
        {
            var tex = KkUi.Tex("vip_laurel");
            // A missing laurel texture falls back to a translucent solid block.
            var laurel = tex != null
                ? Image(tex, ScaleMode.StretchToFill)
                : Solid(KkColors.WithAlpha(FoilLow, 0.55f), 1f, null, 1f);
            laurel.pickingMode = PickingMode.Ignore;
            return laurel;
        }

        /// <summary>The brass foil gradient.</summary>
        public static KkBox Foil(float radius)
            => new KkBox(FoilTop, FoilLow, radius, 90f, false)
               .Stops(new[] { FoilTop, FoilMid, FoilLow }, new[] { 0f, 0.45f, 1f });

        /// <summary>The dark card ground with a foil stroke and a top highlight.</summary>
        public static KkBox Card(float radius)
            => new KkBox(CardTop, CardBottom, radius, 90f, false)
               .Stroke(KkColors.WithAlpha(FoilLow, 0.75f), 1.2f)
               .Highlight(KkColors.WithAlpha(FoilTop, 0.25f));

        /// <summary>Rays centred on (cx, cy) that turn once per period. Under
        /// reduced motion they stay static.</summary>
        public static VisualElement SpinningRays(float cx, float cy, float size, float period = 18f)
        {
            var rays = Rays();
            // Places a size-by-size square centred on (cx, cy); the entrance passes 42, 42 and
            // 150, so the square starts at -33, -33 and spills past its 84-pixel box.
            Kk.Abs(rays, cx - size / 2f, cy - size / 2f, size, size);
            // A centred origin makes the rotation spin the rays in place rather than around a
            // corner.
            rays.style.transformOrigin = new StyleTransformOrigin(
                new TransformOrigin(Length.Percent(50), Length.Percent(50)));
            // A cycle count of -1 makes the turn repeat without end, one full 360 degrees per
            // period.
            if (!KkMotion.Reduced)
                Tween.Custom(rays, 0f, 360f, period,
                    (e, v) => e.style.rotate = new StyleRotate(new Rotate(Angle.Degrees(v))),
                    Ease.Linear, -1);
            return rays;
        }

        /// A translucent white streak that sweeps across the host, repeating with
        /// a pause of <paramref name="every"/> seconds.
        public static Tween Shine(VisualElement host, float radius,
                                  float every = 3f, float delay = 0.6f,
                                  float strength = 0.55f)
        {
            // The clip layer fills the host, takes its corner radius and hides overflow, so the
            // streak is cut to the host's shape.
            var clip = Box("vip-shine").Fill(); clip.pickingMode = PickingMode.Ignore;
            clip.Radius(radius);
            clip.style.overflow = Overflow.Hidden;
            var p = Color.white;
            var bar = new KkBox(KkColors.WithAlpha(p, 0), KkColors.WithAlpha(p, 0), 0f, 0f, false)
                .Stops(new[] { KkColors.WithAlpha(p, 0), KkColors.WithAlpha(p, strength), KkColors.WithAlpha(p, 0) }, new[] { 0f, 0.5f, 1f });
            bar.style.position = Position.Absolute;
            // Starting 40% above and spanning 180% of the height keeps the 20-degree tilted bar
            // covering the host from top to bottom.
            bar.style.top = Length.Percent(-40);
            bar.style.height = Length.Percent(180);
            bar.style.width = 26;
            bar.style.left = -40;
            KkUi.Rotate(bar, 20);
            clip.Add(bar);
            host.Add(clip);

            // Under reduced motion no tween starts and a default Tween is returned; the bar stays
            // parked at left -40, outside the clip.
            if (KkMotion.Reduced) return default;
            System.Func<Tween> start = () => Tween.Custom(bar, 0f, 1f, 0.8f, (e, t) =>
                {
                    // Width is read on every frame because layout may not be resolved when the
                    // tween starts; 120 stands in until it is.
                    float w = host.resolvedStyle.width; if (float.IsNaN(w) || w <= 0) w = 120f;
                    // Moves from 40 pixels off the left edge to 20 past the right; with a width of
                    // 200, t = 0.5 puts the bar at left 90.
                    e.style.left = Mathf.Lerp(-40, w + 20, t);
                }, Ease.InOutSine, -1, CycleMode.Restart, delay, every);
            var tween = start();
            bar.RegisterCallback<DetachFromPanelEvent>(_ => tween.Stop());
            bar.RegisterCallback<AttachToPanelEvent>(_ => { if (!tween.isAlive) tween = start(); });
            return tween;
        }

        /// <summary>The gold foil call-to-action: foil, crown, label and shine.
        /// <paramref name="onTap"/> null paints it dimmed and leaves it without a
        /// tap handler.</summary>
        public static VisualElement GoldButton(string text, System.Action onTap,
                                               float width, float height = 44f,
                                               float fontSize = 15f)
        {
            var cta = Box("vip-cta");
            cta.style.width = width;
            cta.style.height = height;
            cta.style.flexShrink = 0;
            // The radius of height / 2.6 rounds the corners without making a full pill: about 16.9
            // at the default 44.
            var foil = Foil(height / 2.6f).Stroke(FoilDeep, 1f)
                       .Highlight(KkColors.WithAlpha(Color.white, 0.6f));
            foil.Fill();
            cta.Add(foil);

            var row = Box("row").Fill(); row.pickingMode = PickingMode.Ignore;
            KkUi.FigmaRow(row);
            row.style.alignItems = Align.Center;
            row.style.justifyContent = Justify.Center;
            row.style.paddingLeft = row.style.paddingRight = 5f * 2; // button padding 10px
            row.Add(Crown(height * 0.48f, flat: true));
            row.Add(KkUi.Gap(6f));                      // gap = 6px
            var label = Text(text, fontSize, KkFont.BodyBold, Ink, TextAnchor.MiddleCenter);
            label.name = "label";
            label.style.flexShrink = 1;
            // Keeps room for the crown and padding: with width 200 and height 44 the label may
            // take at most 200 − 21.12 − 30 = 148.88.
            label.style.maxWidth = width - height * 0.48f - 30;
            label.style.height = height;
            Kk.Fit(label, 8f);
            row.Add(label);
            cta.Add(row);

            // A button with no tap action is dimmed and gets neither shine nor tap handling.
            if (onTap == null) { cta.style.opacity = 0.45f; return cta; }
            Shine(foil, height / 2.6f, 2.8f, 0.8f, 0.7f);
            // Only enabled buttons get the shine and the tap with its sound cue.
            cta.Tap(onTap, Cue.UiTap);
            return cta;
        }

        /// <summary>A small light-gold pill of the given size.</summary>
        public static VipPill Pill(float width, float height) => new VipPill(width, height);
    }
}
