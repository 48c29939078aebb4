/*
 * Shows a card offering a newer build without taking over the screen. Build places every element
 * at fixed coordinates inside the sheet's Panel and keeps the badge, the glow and the update
 * button in fields. OnEnter animates those fields, so it depends on Build having run first. The
 * update button opens the store link through StoreLink and closes the sheet, and the later button
 * only closes it.
 */
using Fenverel.Core.Audio;
using Fenverel.Core.Links;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Updates
{
    /// <summary>Once per recommended build: a newer build is waiting and does not take the
    /// screen. Update through the store, or later.</summary>
    public sealed class UpdateAvailableSheet : Sheet
    {
        readonly string _storeUrl;
        readonly string _message;
        VisualElement _glow;
        VisualElement _badge;
        /// <summary>
        /// These are kept only so OnEnter can animate them.
        /// </summary>
        KkButton _update;

        public UpdateAvailableSheet(string storeUrl, string message)
        {
            _storeUrl = storeUrl;
            _message = message;
        }

        protected override void Build()
        {
            const float cardW = 380f, cardH = 226f;
            float cardX = 232f, cardY = 82f;

            Panel.Add(Kk.Shadow(cardX, cardY, cardW, cardH, 24f, 10f, 0.6f));
            var card = new KkBox(KkColors.BgSurface2, KkColors.BgDeep, 22f, 90f, false)
                .Stroke(KkColors.GlassStroke).Highlight(KkColors.Faint(0.12f));
            Kk.Abs(card, cardX, cardY, cardW, cardH);
            // Position picking lets the card itself receive pointer events over its whole area.
            card.pickingMode = PickingMode.Position;
            Panel.Add(card);

            _glow = KkUi.Glow(KkColors.WithAlpha(KkColors.Gold300, 0.35f));
            // Centring works out as follows: with cardW 380 the glow starts at 190 - 70 = 120 and
            // is 140 wide, and the badge starts at 190 - 27 = 163 and is 54 wide.
            Kk.Abs(_glow, cardW / 2 - 70, -10f, 140f, 110f);
            card.Add(_glow);
            _badge = KkUi.Disc(54f, true, KkUi.Icon("icon_sparkle", 28f));
            Kk.Abs(_badge, cardW / 2 - 27, 18f, 54f, 54f);
            card.Add(_badge);

            var title = Kk.Text(Loc.Tr("update.available.title"), 20, KkFont.Title, KkColors.TextPrimary, TextAnchor.MiddleCenter, false);
            Kk.Abs(title, 20, 78, cardW - 40, 30);
            Kk.Fit(title, 12);
            card.Add(title);
            // The server's message is used when one exists, and otherwise the localized default
            // text.
            var body = Kk.Text(_message ?? Loc.Tr("update.available.body"), 12, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.MiddleCenter, true);
            Kk.Abs(body, 24, 108, cardW - 48, 44);
            Kk.Fit(body, 9);
            card.Add(body);

            // ctaY is 166, so a 40-high button ends at 206, inside the 226-high card.
            float ctaW = 150f, ctaH = 40f, ctaY = 100 + 66;
            // Both buttons share a width and ctaY. Their x positions come from Kk.Dx with offsets
            // 34 and 34 + 150 + 12 = 196.
            float ctaX = Kk.Dx(34f + ctaW + 12f, ctaW, cardW);
            _update = new KkButton(Loc.Tr("update.available.cta"), () =>
            {
                StoreLink.Open(_storeUrl);
                Close(false);
            }, ButtonStyle.Primary, ctaW, ctaH, 14f, 14f, KkFont.BodyBold, Cue.Confirm);
            var later = new KkButton(Loc.Tr("update.available.later"), () => Close(false), ButtonStyle.Ghost, ctaW, ctaH, 14f, 14f, KkFont.BodySemiBold, Cue.UiBack);
            Kk.Abs(_update, ctaX, ctaY, ctaW, ctaH);
            Kk.Abs(later, Kk.Dx(34f, ctaW, cardW), ctaY, ctaW, ctaH);
            card.Add(_update);
            card.Add(later);
        }

        protected override void OnEnter()
        {
            base.OnEnter();
            KkMotion.Pop(_badge, 0.12f, 0.4f, 0.5f);
            KkMotion.Glow(_glow, 0.6f, 1.0f, 0.12f, 2f);
            _update.Shimmer(2.6f, 0.6f);
        }
    }
}
