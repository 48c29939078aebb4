/*
 * Shows one of three states in a centred row, rebuilt by Paint on attach and on each
 * VipXp.Changed. When the multiplier is at least 2, it shows a shining, popping foil badge. A
 * member below that sees nothing. Everyone else sees a teaser that slides in and opens the upsell
 * when tapped. Detaching unsubscribes and also calls VipXp.Reset.
 */
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Store
{
    /// <summary>
    /// Double-XP line: a shining foil badge while the XP multiplier is active, otherwise a teaser
    /// for non-members that opens the VIP upsell.
    /// </summary>
    public sealed class VipXpLine : VisualElement
    {
        /// <summary>
        /// Invoked only when the teaser is tapped, so the router is looked up at tap time; a null
        /// delegate passes null on to the upsell.
        /// </summary>
        private readonly System.Func<Router> _router;

        public VipXpLine(System.Func<Router> router)
        {
            _router = router;
            name = "vip-xp-line";
            style.flexDirection = FlexDirection.Row;
            style.justifyContent = Justify.Center;
            pickingMode = PickingMode.Ignore;
            RegisterCallback<AttachToPanelEvent>(_ =>
            {
                VipXp.Changed += Paint;
                Paint();
            });
            RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                VipXp.Changed -= Paint;
                VipXp.Reset();
            });
            Paint();
        }

        private void Paint()
        {
            // The badge and the teaser both start motion (Shine, Pop, Enter), so running
            // animations are stopped before the old children are cleared.
            KkMotion.StopTree(this);
            Clear();

            // The multiplier is checked before membership, so the badge appears whenever the
            // multiplier is 2 or more, whether or not the player is a member.
            if (VipXp.Multiplier >= 2)
            {
                var badge = VipLook.Foil(12).Stroke(VipLook.FoilDeep, 1);
                badge.style.height = 24;
                KkUi.FigmaRow(badge);
                badge.style.alignItems = Align.Center;
                badge.style.paddingLeft = badge.style.paddingRight = 10;
                badge.Add(VipLook.Crown(16, true));
                badge.Add(KkUi.Gap(5, 0));
                badge.Add(Kk.Text(Loc.Tr("vip.xp.double"), 12, KkFont.BodyMedium, VipLook.Ink, TextAnchor.MiddleRight, false));
                Add(badge);
                VipLook.Shine(badge, 12, 2.6f, .4f, .55f);
                KkMotion.Pop(badge, .2f, .6f, .45f);
                return;
            }

            // A member without the doubled multiplier sees nothing rather than a teaser.
            if (Vip.Active) return;

            var teaser = Kk.Solid(KkColors.Hex(0x3A2410, .85f), 12, KkColors.WithAlpha(VipLook.FoilLow, .7f), 1);
            teaser.style.height = 26;
            KkUi.FigmaRow(teaser);
            teaser.style.alignItems = Align.Center;
            teaser.style.paddingLeft = teaser.style.paddingRight = 10;
            teaser.Add(VipLook.Badge(15));
            teaser.Add(KkUi.Gap(6, 0));
            teaser.Add(Kk.Text(Loc.Tr("vip.xp.teaser"), 11.5f, KkFont.Title, KkColors.Hex(0xFFF4D6, 1), TextAnchor.MiddleRight, false));
            teaser.Add(KkUi.Gap(6, 0));
            teaser.Add(Kk.Text(Loc.Tr("vip.xp.teaser_cta"), 11, KkFont.BodyMedium, VipLook.FoilMid, TextAnchor.MiddleRight, false));
            teaser.pickingMode = PickingMode.Position;
            Kk.Tap(teaser, () => Vip.Upsell(_router?.Invoke(), "double_xp"), Cue.UiTap);
            Add(teaser);
            KkMotion.Enter(teaser, 1.1f, 8, .24f);
        }
    }
}
