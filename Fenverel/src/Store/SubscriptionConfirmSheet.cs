/*
 * Shows a modal confirmation for one subscription plan and runs the purchase when the player
 * agrees. Build lays out a fixed-size card with these parts: a title row, period and price rows
 * made by Line, a scrolling list of the perks currently available, the store or demo caption (plus
 * the extend note when renewing), legal links, and the two buttons. Confirm sets _working and
 * disables both buttons while SubscriptionService.Buy is awaited. It turns any exception into a
 * Failed outcome with a null status, closes the sheet, and only then passes the outcome and status
 * to the done callback.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;
namespace Fenverel.Store
{
    /// <summary>The purchase confirmation: names the plan, its duration and
    /// price, lists the perks it brings, and carries the store or demo
    /// caption before anything is charged.</summary>
    public sealed class SubscriptionConfirmSheet : Sheet
    {
        /// <summary>
        /// Card size; the shadow and the card both use W and H, so they stay the same size.
        /// </summary>
        private const float W = 420f;
        private const float H = 312f;

        private readonly SubscriptionPlan _plan;
        private readonly bool _extends;
        private readonly Action<SubscribeOutcome, SubscriptionStatus> _done;
        /// <summary>
        /// True only from the start of Confirm until the awaited Buy returns; it blocks a second
        /// Confirm and makes Dismissible false.
        /// </summary>
        private bool _working;
        /// <summary>
        /// _ok and _cancel are assigned in Build, and Confirm relies on both having been built.
        /// </summary>
        private KkButton _ok;
        private KkButton _cancel;

        public SubscriptionConfirmSheet(SubscriptionPlan plan, bool extends, Action<SubscribeOutcome, SubscriptionStatus> done)
        {
            _plan = plan;
            _extends = extends;
            _done = done;
        }

        // Not while a purchase is in flight.
        public override bool Dismissible => !_working;

        protected override void Build()
        {
            // Fixed top-left corner shared by the shadow and the card.
            float x = 212f;
            float y = 39f;

            Panel.Add(Kk.Shadow(x, y, W, H, 24f, 16f, 0.6f));
            var box = VipLook.Card(24f);
            Kk.Abs(box, x, y, W, H);
            box.pickingMode = PickingMode.Position;
            StoreUi.Pad(box, 20, 16);
            box.style.alignItems = KkUi.End;
            Panel.Add(box);

            var titleRow = KkUi.Row(0, Align.Center);
            KkUi.FigmaRow(titleRow);
            titleRow.style.alignSelf = Align.Center;
            titleRow.Add(VipLook.Crown(28f));
            titleRow.Add(KkUi.Gap(8f, 0f));
            var confirmTitle = Kk.Text(Loc.Tr("subscriptions.confirm_title"), 21f, KkFont.BodyHeavy, VipLook.FoilMid, TextAnchor.MiddleCenter);
            confirmTitle.style.maxWidth = 340f;
            confirmTitle.style.height = 28f;
            Kk.Fit(confirmTitle, 12f);
            titleRow.Add(confirmTitle);
            box.Add(titleRow);
            box.Add(KkUi.Gap(0f, 8f));

            // For a Month plan, the value is the text for vip.plan.<PeriodKey(Month)>, a middle
            // dot, then SubscriptionFormat.Duration of the plan.
            box.Add(Line("subscriptions.confirm_period", Loc.Tr($"vip.plan.{SubscriptionFormat.PeriodKey(_plan.Period)}") + " · " + SubscriptionFormat.Duration(_plan), KkColors.TextPrimary));
            box.Add(KkUi.Gap(0f, 4f));
            box.Add(Line("subscriptions.confirm_price", SubscriptionFormat.Price(_plan), VipLook.FoilMid));
            box.Add(KkUi.Gap(0f, 8f));
            box.Add(Kk.Text(Loc.Tr("subscriptions.perks_now"), 12f, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.MiddleRight));
            box.Add(KkUi.Gap(0f, 4f));
            // The perk list scrolls inside a fixed height instead of growing the sheet.
            var perks = new ScrollView(ScrollViewMode.Vertical);
            perks.style.height = 70f;
            perks.style.width = 380f;
            perks.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            perks.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            perks.touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped;
            perks.contentContainer.style.alignItems = KkUi.End;
            // Only perks that VipPerks.Available accepts are listed; if none pass, the scroll area
            // is still shown, empty, at its 70 height.
            foreach (var def in VipPerks.Local)
            {
                if (!VipPerks.Available(def.Key)) continue;
                var row = StoreUi.ReadingRow(0f);
                row.style.alignItems = Align.FlexStart;
                row.style.marginBottom = 3f;
                row.Add(Kk.Text("✓", 12f, KkFont.BodyBold, VipLook.FoilMid, TextAnchor.MiddleRight));
                row.Add(KkUi.Gap(6f, 0f));
                row.Add(StoreUi.Paragraph(VipPerks.Title(def.Key), 12f, 360f, KkFont.BodyMedium, KkColors.TextPrimary, TextAnchor.UpperRight));
                perks.Add(row);
            }
            box.Add(perks);
            box.Add(KkUi.Gap(0f, 8f));
            // Iap.Enabled chooses the store caption over the demo one; when _extends is set, the
            // extend note is appended after a middle dot.
            string legal = Loc.Tr(Iap.Enabled ? "subscriptions.iap_caption" : "subscriptions.demo_caption");
            var demo = Kk.Text(_extends ? legal + " · " + Loc.Tr("subscriptions.extend") : legal, 10f, KkFont.BodyMedium, KkColors.Coral, TextAnchor.MiddleRight);
            demo.style.width = 380f;
            Kk.Fit(demo, 7f);
            box.Add(demo);
            box.Add(KkUi.Gap(0f, 2f));
            box.Add(SubscriptionLegal.Links(10f, 20f));
            box.Add(KkUi.Gap(0f, 10f));

            var buttons = StoreUi.ReadingRow(0f);
            buttons.style.alignSelf = Align.Center;
            _ok = new KkButton(Loc.Tr("subscriptions.confirm"), Confirm, ButtonStyle.Primary, 190f, 40f, 14f, 13f, KkFont.BodyMedium, Cue.Confirm);
            _cancel = new KkButton(Loc.Tr("subscriptions.cancel"), () => Close(false), ButtonStyle.Secondary, 120f, 40f, 14f, 13f, KkFont.BodyMedium, Cue.UiBack);
            buttons.Add(_ok); buttons.Add(KkUi.Gap(10f, 0f)); buttons.Add(_cancel);
            box.Add(buttons);
        }

        /// <summary>
        /// Builds one label/value row: the label is localised from its key, and the value is shown
        /// as given, capped at 300 wide and handed to Kk.Fit with 9.
        /// </summary>
        private static VisualElement Line(string labelKey, string value, Color color)
        {
            var row = StoreUi.ReadingRow(22f);

            row.Add(Kk.Text(Loc.Tr(labelKey), 12f, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.MiddleRight));
            row.Add(KkUi.Gap(8f, 0f));
            var valueLabel = Kk.Text(value, 15f, KkFont.BodyBold, color, TextAnchor.MiddleRight);
            valueLabel.style.maxWidth = 300f;
            Kk.Fit(valueLabel, 9f);
            row.Add(valueLabel);
            return row;
        }

        /// <summary>
        /// Because this is async void, nothing awaits it, so any exception from Buy has to be
        /// caught inside.
        /// </summary>
        private async void Confirm()
        {
            // Ignores a second tap that arrives before the buttons are disabled.
            if (_working) return;
            _working = true;
            _ok.Enabled = false;
            _cancel.Enabled = false;
            _ok.SetText(Loc.Tr("subscriptions.loading"), true);
            SubscribeOutcome outcome;
            SubscriptionStatus status;
            try { (outcome, status) = await SubscriptionService.Buy(_plan); }
            catch (Exception) { (outcome, status) = (SubscribeOutcome.Failed, null); }
            // Reset before closing, so Dismissible reads true again.
            _working = false;
            // Closing the sheet is what the player sees; the caller then says
            // what the charge produced.
            Close(false);
            // A null callback is skipped; the sheet has already closed either way.
            _done?.Invoke(outcome, status);
        }
    }
}
