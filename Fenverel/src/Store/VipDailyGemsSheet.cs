/*
 * Builds the VIP card sheet: a shadowed card holding a crown-and-title heading row, a close icon,
 * a daily gems card and a "see all" link. The close icon and the link both close the sheet. The
 * link then opens the plans with a "daily_gems" source, using the router read before closing.
 */
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Store
{
    /// <summary>
    /// The VIP card: a crown heading, the daily gems card and a link to all VIP plans.
    /// </summary>
    public sealed class VipDailyGemsSheet : Sheet
    {
        private const float W = 420f;
        private const float H = 178f;

        protected override void Build()
        {
            const float left = 212f, top = 106f;
            Panel.Add(Kk.Shadow(left, top, W, H, 24, 12, .7f, 0));

            var card = VipLook.Card(22);
            Kk.Abs(card, left, top, W, H);
            card.pickingMode = PickingMode.Position;
            card.style.overflow = Overflow.Hidden;
            Panel.Add(card);

            var heading = KkUi.Row(0, Align.Center);
            KkUi.FigmaRow(heading);
            KkUi.Place(heading, 20, 16, 380, 30, W);
            heading.style.justifyContent = Justify.FlexStart;
            heading.Add(VipLook.Crown(28));
            heading.Add(KkUi.Gap(8, 0));
            heading.Add(Kk.Text(Loc.Tr("vip.card.title"), 17, KkFont.Comic, VipLook.FoilMid, TextAnchor.MiddleRight, false));
            card.Add(heading);

            var close = new KkIconButton("close", 13, () => Close(), 28, 14, Cue.UiBack);
            KkUi.PlaceLeft(close, 12, 14);
            card.Add(close);

            // Spans 20 to 400 of the 420-wide card, leaving 20 on each side. Its third argument is
            // null, and its callback ignores what it receives and only plays the gem cue.
            var gems = new VipDailyGemsCard(380, 60, null, at => Feedback.Play(Cue.Coins));
            Kk.Abs(gems, 20, 58, 380, 60);
            card.Add(gems);

            var all = Kk.Text(Loc.Tr("vip.see_all"), 12, KkFont.BodyMedium, VipLook.FoilMid, TextAnchor.MiddleCenter, false);
            // A width of 200 placed at 110 centres the link on 210, half of W.
            Kk.Abs(all, 110, 132, 200, 28);
            all.pickingMode = PickingMode.Position;
            Kk.Tap(all, () =>
            {
                var router = Router;
                Close();
                Vip.OpenPlans(router, "daily_gems");
            }, Cue.UiTap);
            card.Add(all);
        }
    }
}
