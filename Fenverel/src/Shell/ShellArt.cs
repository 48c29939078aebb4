/*
 * Builds the shell's shared decorations: a card centred in a given box and tilted, an endless sway
 * tween for any element, and a coloured badge for a title index. TiltedCard returns an outer rig
 * whose first child is an inner "float" wrapper holding the card face. Callers can run Float on
 * rig[0] while translating the rig itself, so the sway and the entrance slide land on different
 * elements. Float and TitleBadge share no state with each other or with TiltedCard.
 */
using Fenverel.Core.UI;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
using Loc = Fenverel.Core.Loc.Loc;

namespace Fenverel.Shell
{
    // The shell's visual vocabulary in code: floating cards and title badges.
    public static class ShellArt
    {
        public static VisualElement TiltedCard(VisualElement parent, float left, float top,
            float boxW, float boxH, string rank, string suit, float cardW, float degrees = 0, float parentWidth = 844f)
        {
            // Height keeps the card's 64:90 proportion; a cardW of 96 gives 135.
            var cardH = cardW * 90f / 64f;
            // The rig is the card itself, sized to its own rectangle — a
            // pivot shared by several cards has no geometry to rotate on.
            var rig = Kk.Box("card");
            // Centres the card inside the box. With left 30, boxW 133.02 and cardW 96, the card's
            // left edge is 30 + 18.51 = 48.51.
            rig.Place(left + (boxW - cardW) / 2, top + (boxH - cardH) / 2, cardW, cardH, parentWidth);
            // The inner wrapper fills the rig, so a translate set on it by Float never overwrites
            // the translate an entrance tween sets on the rig.
            var floater = Kk.Box("float");
            Kk.Abs(floater, 0, 0, cardW, cardH);
            rig.Add(floater);
            var card = new KkCardFace(rank, suit, cardW);
            // The angle is negated unless the layout is right-to-left, so the same argument tilts
            // the card the opposite way in each direction.
            card.Rotate(Loc.IsRtl ? degrees : -degrees);
            floater.Add(card);
            parent.Add(rig);
            return rig;
        }

        // A gentle breath that keeps the figure inside its own box.
        public static Tween Float(VisualElement e, float phase, float amp = 4, float tilt = 1.2f, float period = 3.2f)
        {
            // The pivot sits at the horizontal centre and 80% down, so the tilt swings the top of
            // the element more than its base.
            e.style.transformOrigin = new StyleTransformOrigin(new TransformOrigin(Length.Percent(50), Length.Percent(80)));
            return Tween.Custom(e, 0f, 1f, period, (el, t) =>
            {
                // The phase is a fraction of a cycle added to the tween's 0–1 progress, so a phase
                // of 0.4 runs 40% of a period ahead.
                var a = (t + phase) * Mathf.PI * 2;
                el.style.translate = new StyleTranslate(new UnityEngine.UIElements.Translate(0, Mathf.Sin(a) * amp));
                // The tilt uses the same wave shifted by 1.1 radians, so it peaks out of step with
                // the vertical bob and stays within ±tilt degrees.
                el.style.rotate = new StyleRotate(new UnityEngine.UIElements.Rotate(new Angle(Mathf.Sin(a + 1.1f) * tilt, AngleUnit.Degree)));
            }, Ease.Linear, -1, CycleMode.Restart);
        }

        // Each title wears a different badge colour.
        public static VisualElement TitleBadge(int title, float fontSize, float maxWidth)
        {
            Color fill, border, text;
            switch (title)
            {
                case 1:
                    fill = KkColors.Hex(0x472A18, 0.95f); border = KkColors.Hex(0xF0B27A); text = KkColors.Hex(0xFBDDBE);
                    break;
                case 2:
                    fill = KkColors.Hex(0x2B4360, 0.95f); border = KkColors.Hex(0xDCE6F0); text = KkColors.Hex(0xEFF6FF);
                    break;
                case 3:
                    fill = KkColors.Hex(0x5A1826, 1f); border = KkColors.Hex(0xE9BE6E); text = KkColors.Hex(0xF8DC9F);
                    break;
                case 4:
                    fill = KkColors.Hex(0xE9BE6E, 1f); border = KkColors.Hex(0xFFF6D2); text = KkColors.Hex(0x2A1408);
                    break;
                case 5:
                    fill = KkColors.Hex(0x3A1458, 1f); border = KkColors.Hex(0xFF8A80); text = KkColors.Hex(0xFFE6A8);
                    break;
                default:
                    fill = KkColors.Hex(0x2A1C23, 0.9f); border = KkColors.Faint(0.4f); text = KkColors.Hex(0xF1EAEE);
                    break;
            }
            // From title 3 up, badges get a thicker border (1.2 instead of 1) and the black font
            // weight.
            var d = Kk.Solid(fill, fontSize, border, title >= 3 ? 1.2f : 1f);
            d.style.flexShrink = 0f;
            d.style.paddingLeft = fontSize * 0.7f;
            d.style.paddingRight = fontSize * 0.7f;
            // Height is twice the font size, with 0.7 of the font size as padding on each side.
            d.style.height = fontSize * 2f;
            d.style.maxWidth = maxWidth;
            d.style.justifyContent = Justify.Center;
            // The clamp keeps the key lookup within 0–5. A negative title shows key 0 and one
            // above 5 shows key 5; both use the default colours.
            var label = Kk.Text(Loc.Tr(Data.LevelConfig.TitleKeys[Mathf.Clamp(title, 0, 5)]), fontSize,
                title >= 3 ? KkFont.BodyBlack : KkFont.Title, text, TextAnchor.MiddleCenter);
            d.Add(label);
            return d;
        }
    }
}
