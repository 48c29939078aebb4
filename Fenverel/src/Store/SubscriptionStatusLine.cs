/*
 * Keeps a small home element in step with the player's subscription: a seal badge while it is
 * active, and a remaining-time line under it. Paint reads SubscriptionService.Mine and gets the
 * text and a tone from SubscriptionFormat.Remaining, then restyles the line. Paint runs on attach,
 * on every SubscriptionService.Changed, and once a minute. Attaching also asks the service to
 * Refresh; detaching unhooks the event and pauses the timer.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;
namespace Fenverel.Store
{
    /// <summary>Home's own subscription mark: the seal while a plan is held
    /// and the remaining-time line under it, which opens the plans when it
    /// warns of expiry. Nothing when there is nothing to say.</summary>
    public sealed class SubscriptionStatusLine : VisualElement
    {
        private readonly Action _openPlans;
        private readonly Label _line;
        private readonly VisualElement _badgeSlot;
        private IVisualElementScheduledItem _tick;
        /// <summary>
        /// Tone set by Remaining: 1 paints gold, 2 paints the danger colour and makes the line
        /// tappable, and any other value stays plain.
        /// </summary>
        private int _tone;

        public SubscriptionStatusLine(Action openPlans, float width = 234f)
        {
            _openPlans = openPlans;
            pickingMode = PickingMode.Ignore;
            style.alignItems = Align.Center;
            style.width = width;

            _badgeSlot = Kk.Box("badge");
            Add(_badgeSlot);

            _line = Kk.Text("", 10f, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.MiddleCenter);
            _line.style.width = width;
            _line.style.height = 15f;
            Kk.Fit(_line, 6f);
            // The handler itself checks for tone 2, so only the expiry warning opens the plans.
            Kk.Tap(_line, () => { if (_tone == 2) _openPlans?.Invoke(); }, Cue.UiTap);
            Add(_line);

            RegisterCallback<AttachToPanelEvent>(_ =>
            {
                // Added on every attach and removed on every detach, so attaching again never
                // registers Paint twice.
                SubscriptionService.Changed += Paint;
                // A minute is plenty for a countdown worded in days.
                _tick = schedule.Execute(Paint).Every(60000);
                // Paints at once from the cached status; Refresh can then repaint it through
                // Changed.
                Paint();
                SubscriptionService.Refresh();
            });
            RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                SubscriptionService.Changed -= Paint;
                _tick?.Pause();
            });
        }

        private void Paint()
        {
            var status = SubscriptionService.Mine;
            string text = SubscriptionFormat.Remaining(status, DateTime.Now, out _tone);
            bool active = status is { Active: true };
            // The badge is rebuilt on every paint, so it disappears as soon as the status is no
            // longer active.
            _badgeSlot.Clear();
            if (active) _badgeSlot.Add(VipLook.Badge(16f, true));
            Kk.Show(_line, text != null);
            // A null text hides the line and leaves its old colour and picking mode unchanged.
            if (text == null) return;
            // Fades in only when the wording changes, so the minute tick does not flash an
            // unchanged line.
            if (_line.text != text)
            {
                _line.text = text;
                KkMotion.Opacity(_line, 0f, 1f, 0.24f, 0f, PrimeTween.Ease.OutCubic);
            }
            _line.style.color = _tone == 1 ? KkColors.Gold300 : _tone == 2 ? KkColors.StateDanger : KkColors.TextSecondary;
            _line.pickingMode = _tone == 2 ? PickingMode.Position : PickingMode.Ignore;   // only the expiry warning takes a tap
        }
    }
}
