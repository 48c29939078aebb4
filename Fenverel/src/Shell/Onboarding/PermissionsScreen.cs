/*
 * Builds a permissions screen of glass cards for notifications and microphone, then widens it to
 * three cards by appending a location card for prayer times. Each card's button keeps its own
 * state in a closure. An unanswered permission shows a primary button; a granted one turns ghost
 * and ignores taps; a refused one switches the button to a follow-up action (system settings, or a
 * city picker for location). Requests go through Ask, which polls platform state and calls back
 * only while the screen is still Alive. Both bottom buttons lead to Finish, and OnEnter and
 * StartAmbient tell gap spacers from cards by their zero child count.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.Platform;
using Fenverel.Core.UI;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
using static Fenverel.Core.Loc.Loc;

namespace Fenverel.Shell.Onboarding
{
    public sealed class PermissionsScreen : ShellScreen
    {

        /// <summary>
        /// True when the screen is reopened rather than reached from onboarding; Finish then skips
        /// marking a new player.
        /// </summary>
        private readonly bool _returning;

        public PermissionsScreen(bool returning = false) => _returning = returning;

        private VisualElement _cards;
        private VisualElement _buttons;
        private KkButton _continue;

        public override void Build()
        {
            // Recorded as soon as the screen is built, whether or not any permission is later
            // granted.
            ShellFlow.PermissionsShown = true;

            _cards = KkUi.Row(0, Align.Stretch);
            KkUi.PlaceLeft(_cards, 82, 76);
            // The last argument chooses which permission the card's button requests: false for
            // notifications, true for microphone.
            _cards.Add(Card("bell", "onboarding.permissions.notifications",
                            "onboarding.permissions.notifications_body", false));
            _cards.Add(KkUi.Gap(20, 0));
            _cards.Add(Card("icon_mic", "onboarding.permissions.microphone",
                            "onboarding.permissions.microphone_body", true));
            Root.Add(_cards);

            _buttons = KkUi.Row(0, Align.Center);
            KkUi.PlaceLeft(_buttons, 296, 318);
            _buttons.Add(new KkButton(T("onboarding.permissions.later"), Finish,
                                      ButtonStyle.Secondary, 120, 40, 14, 13, KkFont.BodySemiBold, Cue.UiTap));
            _buttons.Add(KkUi.Gap(12, 0));
            _continue = Cta(T("onboarding.continue"), Finish, 120);
            _buttons.Add(_continue);
            Root.Add(_buttons);
            Header("onboarding.permissions.title");
            // Must run after both cards are in _cards, because it narrows the cards and spacers
            // already there.
            AddLocationCard();
        }

        /// <summary>
        /// Sizes for the three-card row: 3 × 216 + 2 × 14 = 676 units, against 330 + 20 + 330 = 680
        /// for the two default cards.
        /// </summary>
        private const float ThreeCardW = 216;
        private const float ThreeCardGap = 14;

        private void AddLocationCard()
        {
            Fenverel.Core.Settings.AppSettings.PrayerLocationOffered = true;
            // Children are either empty gap spacers, which shrink from 20 to 14, or cards, which
            // get Narrow.
            foreach (var c in _cards.Children())
                if (c.childCount == 0) c.style.width = ThreeCardGap;
                else Narrow(c);
            _cards.Add(KkUi.Gap(ThreeCardGap, 0));
            // Card creates a generic button that would ask for notifications; it is swapped out
            // below for the location button.
            var card = Card("prayer_mosque", "permissions_r28.location", "permissions_r28.location_body", false);
            Narrow(card);
            var raw = card.Q<KkButton>();
            // Stored prayer coordinates count as already granted, so the button starts ghost with
            // the "allowed" text.
            bool had = Fenverel.Core.Settings.AppSettings.TryPrayerCoordinates(out _, out _);
            bool denied = false;
            // Declared before assignment so the lambda can read its own button's Style.
            KkButton located = null;
            located = new KkButton(T(had ? "onboarding.permissions.allowed" : "onboarding.permissions.allow"), async () => {
                // Ghost means already granted; Busy stops a second request while one is still
                // running.
                if (located.Style == ButtonStyle.Ghost || Fenverel.Prayer.PrayerLocation.Busy) return;
                if (denied) { Router.Open(new Fenverel.Prayer.PrayerCitySheet(null)); return; }
                var result = await Fenverel.Prayer.PrayerLocation.Request();
                // The await can finish after the screen is gone; Alive keeps the handler from
                // touching detached elements.
                if (!Alive) return;
                if (result == Fenverel.Prayer.PrayerLocationResult.Found) {
                    located.SetStyle(ButtonStyle.Ghost);
                    located.SetText(T("onboarding.permissions.allowed"));
                    KkMotion.ScaleTo(card.Q("disc"), 1.25f, 1, .36f, 0, Ease.OutBack);
                    Feedback.Play(Cue.Confirm);
                } else {
                    denied = true;
                    located.SetText(T("permissions_r28.pick_city"));
                    KkMotion.Shake(located, 6, 3, .36f);
                    Feedback.Play(Cue.Blocked);
                }
            }, had ? ButtonStyle.Ghost : ButtonStyle.Primary, 120, 40, ThreeCardGap, 13, KkFont.BodySemiBold, Cue.UiTap);
            // The auto top margin pushes the button to the bottom of the column, so buttons line
            // up across cards with bodies of different length.
            located.style.marginTop = StyleKeyword.Auto;
            // Inserting at the placeholder's index and then removing it gives the new button the
            // exact slot after the body and its gap.
            raw.parent.Insert(raw.parent.IndexOf(raw), located);
            raw.RemoveFromHierarchy();
            _cards.Add(card);
            const float lead = 84;
            // The 84-unit offset is applied to the left edge in right-to-left layouts and to the
            // right edge otherwise.
            if (Fenverel.Core.Loc.Loc.IsRtl) _cards.style.left = lead; else _cards.style.right = lead;
            _cards.style.top = 66;
        }

        /// <summary>
        /// Shrinks a card to 216 wide with 18 padding per side, leaving 216 − 36 = 180 for wrapped
        /// body labels, which also drop to size 13. Unwrapped labels that are direct children of
        /// the card (the title) drop to 19, while labels nested inside the button are left alone.
        /// </summary>
        private static void Narrow(VisualElement card)
        {
            card.style.width = ThreeCardW;
            card.style.paddingLeft = card.style.paddingRight = 18;
            card.Query<Label>().ForEach(l => {
                if (l.style.whiteSpace == WhiteSpace.Normal) { l.style.width = ThreeCardW - 36; l.style.fontSize = 13; }
                else if (l.parent == card) l.style.fontSize = 19;
            });
        }

        /// <summary>
        /// The disc is named "disc" because entrance, grant and float animations look it up by that
        /// name. The mic flag decides both which request Ask makes and how the initial granted
        /// state is read.
        /// </summary>
        private VisualElement Card(string icon, string titleKey, string bodyKey, bool mic)
        {
            var card = KkUi.Glass(22);
            card.style.width = 330;
            card.style.paddingLeft = card.style.paddingRight = 22;
            card.style.paddingTop = card.style.paddingBottom = 16;
            card.style.flexDirection = FlexDirection.Column;
            card.style.alignItems = KkUi.End;

            var disc = KkUi.Disc(52, true, KkUi.Icon(icon, 26));
            disc.name = "disc";
            card.Add(disc);
            card.Add(KkUi.Gap(0, 8));
            card.Add(Kk.Text(T(titleKey), 20, KkFont.BodySemiBold));
            card.Add(KkUi.Gap(0, 8));
            var body = Kk.Text(T(bodyKey), 14, KkFont.BodyMedium, KkColors.TextSecondary,
                               TextAnchor.UpperRight, wrap: true);
            body.style.width = 286;
            card.Add(body);
            card.Add(KkUi.Gap(0, 8));
            KkButton allow = null;
            // Per-card closure state: after a refusal, the next tap opens system settings instead
            // of asking again.
            bool denied = false;
            allow = new KkButton(T("onboarding.permissions.allow"), () => {
                if (allow.Style == ButtonStyle.Ghost) return;
                if (denied) { AppPermissions.OpenSettings(); return; }
                Ask(mic, granted => {
                    if (granted) {
                        allow.SetStyle(ButtonStyle.Ghost);
                        allow.SetText(T("onboarding.permissions.allowed"));
                        KkMotion.ScaleTo(disc, 1.25f, 1, .36f, 0, Ease.OutBack);
                        Feedback.Play(Cue.Confirm);
                    } else {
                        denied = true;
                        allow.SetText(T("onboarding.permissions.open_settings"));
                        KkMotion.Shake(allow, 6, 3, .36f);
                        Feedback.Play(Cue.Blocked);
                    }
                });
            }, ButtonStyle.Primary, 120, 40, 14, 13, KkFont.BodySemiBold, Cue.UiTap);
            // A card whose permission is already granted starts as ghost, so taps on it do
            // nothing.
            bool already = mic ? AppPermissions.Microphone
                               : AppPermissions.Notifications == PermissionState.Granted;
            if (already) { allow.SetStyle(ButtonStyle.Ghost); allow.SetText(T("onboarding.permissions.allowed"), false); }
            allow.style.marginTop = StyleKeyword.Auto;
            card.Add(allow);
            return card;
        }

        /// <summary>
        /// Being async void, Ask is never awaited, and the result comes back through done. A
        /// notification state still undecided after the 240 × 0.25 s = 60 s timeout is reported as
        /// not granted.
        /// </summary>
        private async void Ask(bool mic, Action<bool> done)
        {
            if (mic)
            {
                var req = AppPermissions.RequestMicrophone();
                // With no task to await, a fixed half-second pause is used before polling begins.
                if (req != null) await req; else await Awaitable.WaitForSecondsAsync(0.5f);
                // Polling stops once the app regains focus, the microphone is granted, or the
                // screen dies; otherwise it gives up after 120 × 0.25 s = 30 s.
                for (int i = 0; i < 120 && Alive && !AppPermissions.Microphone && !Application.isFocused; i++)
                    await Awaitable.WaitForSecondsAsync(0.25f);
                if (Alive) done?.Invoke(AppPermissions.Microphone);
                return;
            }
            AppPermissions.RequestNotifications();
            var state = PermissionState.NotAsked;
            for (int i = 0; i < 240 && Alive; i++)
            {
                await Awaitable.WaitForSecondsAsync(0.25f);
                state = AppPermissions.Notifications;
                if (state == PermissionState.Granted || state == PermissionState.Denied) break;
            }
            if (Alive) done?.Invoke(state == PermissionState.Granted);
        }



        /// <summary>
        /// Shared by "later" and continue; no permission result is checked.
        /// </summary>
        private void Finish()
        {
            Feedback.Play(Cue.Confirm);
            if (!_returning) Fenverel.Tutorial.TutorialProgress.MarkNewPlayer();
            ShellFlow.GoHome();
        }

        /// <summary>
        /// Only real cards advance i, so spacers add no delay: card 0 rises at .08, pops its disc
        /// at .25 and its button at .40, and card 1 starts each step .1 later. Bottom buttons pop
        /// from .50 in .07 steps, skipping the gap.
        /// </summary>
        public override void OnEnter()
        {
            EnterHeader(0);
            int i = 0;
            foreach (var card in _cards.Children())
            {
                if (card.childCount == 0) continue;
                KkMotion.Rise(card, .08f + .1f * i);
                KkMotion.Pop(card.Q("disc"), .25f + .1f * i, .3f);
                KkMotion.PopButton(card.Q<KkButton>(), .40f + .1f * i);
                i++;
            }
            int j = 0;
            foreach (var b in _buttons.Children())
                if (b is KkButton) KkMotion.PopButton(b, .50f + .07f * j++);
        }

        protected override void StartAmbient()
        {
            int n = 0;
            foreach (var card in _cards.Children())
            {
                if (card.childCount == 0) continue;
                // Each disc's float is offset by .4 per card so the cards drift out of step.
                Loop(ShellArt.Float(card.Q("disc"), .4f * n++, 3f, 5f));
            }
            Loop(_continue.Shimmer(2.8f, 1.6f));
        }
    }
}
