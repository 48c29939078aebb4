/*
 * Builds the VIP nudge shown after a level-up or a streak: an absolutely positioned card over a
 * shadow, holding a crown, a title, body text, a gold call to action and a "later" link. The call
 * to action closes the sheet and then opens the plans with a "double_xp" source. "Later" only
 * closes the sheet. OnEnter finds the crown by name and pops it, so the name set in Build must
 * match that query.
 */
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Store
{
    /// <summary>
    /// Soft nudge shown after a level-up or a streak milestone. "Later" dismisses it with no
    /// consequence; the call to action opens the VIP plans.
    /// </summary>
    public sealed class VipSoftSheet : Sheet
    {
        private const float W = 440f;
        private const float H = 236f;
        /// <summary>
        /// True picks the level-up title and false picks the streak title; nothing else in the
        /// sheet reads it.
        /// </summary>
        private readonly bool _level;

        public VipSoftSheet(bool level) => _level = level;

        protected override void Build()
        {
            const float left = 202f;
            const float top = 87f;
            Panel.Add(Kk.Shadow(left, top, W, H, 24, 12, .7f, 0));

            var card = VipLook.Card(24);
            Kk.Abs(card, left, top, W, H);
            card.pickingMode = PickingMode.Position;
            card.style.overflow = Overflow.Hidden;
            Panel.Add(card);
            card.Add(VipLook.SpinningRays(220, 18, 260, 22));

            var crown = VipLook.Crown(62);
            crown.name = "crown";
            // An x of 189 plus half of the 62 width gives 220, the card's horizontal centre at W /
            // 2.
            Kk.Abs(crown, 189, 10, 62, 62);
            card.Add(crown);

            var title = Kk.Text(Loc.Tr(_level ? "vip.soft.level_title" : "vip.soft.streak_title"), 19, KkFont.Comic, VipLook.FoilMid, TextAnchor.MiddleCenter, false);
            Kk.Abs(title, 24, 74, W - 48, 28);
            Kk.Fit(title, 11);
            card.Add(title);

            var body = Kk.Text(Loc.Tr("vip.soft.body"), 12, KkFont.Title, KkColors.TextSecondary, TextAnchor.MiddleCenter, true);
            Kk.Abs(body, 30, 104, W - 60, 40);
            card.Add(body);

            var cta = VipLook.GoldButton(Loc.Tr("vip.soft.cta"), Discover, 200, 42, 14);
            // (440 - 200) / 2 = 120 centres the button, and the same formula centres the "later"
            // link at 160 below it.
            Kk.Abs(cta, (W - 200) / 2, 152, 200, 42);
            card.Add(cta);

            var later = Kk.Text(Loc.Tr("vip.later"), 11, KkFont.Title, KkColors.TextSecondary, TextAnchor.MiddleCenter, false);
            Kk.Abs(later, (W - 120) / 2, 200, 120, 24);
            later.pickingMode = PickingMode.Position;
            Kk.Tap(later, () => Close(), Cue.UiBack);
            card.Add(later);
        }

        private void Discover()
        {
            // Router is read into a local before Close(), so the plans open with the value the
            // sheet held while it was still open.
            var router = Router;
            Close();
            Vip.OpenPlans(router, "double_xp");
        }

        protected override void OnEnter()
        {
            base.OnEnter();
            var crown = Panel.Q("crown");
            if (crown != null) KkMotion.Pop(crown, .2f, .3f, .5f);
        }
    }
}
