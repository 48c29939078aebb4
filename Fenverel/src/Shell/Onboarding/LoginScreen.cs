/*
 * Runs the first-run sign-in screen. Build lays out the art, the headline, the option card and a
 * hidden phone step. PaintOptions rebuilds the card from SignInProviders each time the provider
 * list changes. Every sign-in path (web, Apple, guest, phone) follows the same order: refuse while
 * _busy, set busy, hide the inline problem, await the service, and stop if the screen is no longer
 * Alive. It then clears busy and either shows an error or passes the outcome to
 * ShellFlow.AfterSignIn. _phoneShown records which panel is visible, so OnBack and the provider
 * refresh know whether to swap back or skip animation.
 */
using System;
using System.Collections.Generic;
using Fenverel.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Platform;
using Fenverel.Core.UI;
using Fenverel.Shell.Data;
using Fenverel.Shell.Settings;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
using Loc = Fenverel.Core.Loc;

namespace Fenverel.Shell.Onboarding
{
    /// <summary>First-run sign in. The provider buttons follow the server's list; the
    /// phone entry sits behind "More options", and guest entry sits beside it.</summary>
    public sealed class LoginScreen : ShellScreen
    {
        /// <summary>
        /// The headline, option card and phone step all share one right-hand column at x 480, 320
        /// wide, so card rows must use ColW to line up with it.
        /// </summary>
        const float ColX = 480f, ColW = 320f, BodyY = 116f;

        VisualElement _art;
        VisualElement _headline;
        VisualElement _options;
        VisualElement _phoneStep;
        KkButton _guest;
        KkButton _phoneContinue;
        Label _problem;
        KkTextInput _phone;
        /// <summary>
        /// Set and cleared only through SetBusy; every entry point returns early while it is true,
        /// so two sign-ins never overlap.
        /// </summary>
        bool _busy;
        /// <summary>
        /// True while the phone step replaces the option card; OnBack and the provider-change
        /// handler both read it.
        /// </summary>
        bool _phoneShown;
        /// <summary>
        /// Held in a field so OnDispose can remove the same delegate instance from the static
        /// SignInProviders.Changed event.
        /// </summary>
        Action _providersChanged;
        /// <summary>
        /// Provider buttons of the latest paint, which SetBusy dims; PaintOptions empties and
        /// refills this list each time.
        /// </summary>
        readonly List<VisualElement> _brands = new List<VisualElement>();

        public override void Build()
        {
            var art = OnboardingArt.Picture("login_bg");
            // The background picture may be missing, and then only the scrims go onto the
            // backdrop.
            if (art != null)
            {
                var fill = Kk.Fill(Kk.Box("login-art"));
                fill.style.overflow = Overflow.Hidden;
                fill.Add(art);
                Backdrop.Add(fill);
            }
            OnboardingArt.Scrims(Backdrop, Loc.Loc.IsRtl, 1f);

            _art = Kk.Box("art");
            Kk.Fill(_art);
            Root.Add(_art);

            var glow = KkUi.Glow(KkColors.WithAlpha(KkColors.Gold500, 0.28f));
            KkUi.Place(glow, 40, 70, 340, 250);
            _art.Add(glow);

            var logo = KkUi.Place(Kk.Image(KkUi.Tex("logo"), ScaleMode.ScaleToFit), 80, 126.77727f, 260, 136.44547f);
            // OnEnter and StartAmbient find the logo by this name, so renaming it stops both
            // animations.
            logo.name = "logo";
            _art.Add(logo);

            _headline = KkUi.Place(Kk.Box("headline"), ColX, 37.5f, ColW, 76);
            var big = Kk.Text(T("onboarding.login.title"), 34, KkFont.NotoBlack, null, TextAnchor.MiddleRight);
            Kk.Abs(big, 0, 0, ColW, 44);
            Kk.Fit(big, 18);
            _headline.Add(big);
            var small = Kk.Text(T("onboarding.login.sub"), 14, KkFont.NotoRegular, KkColors.TextSecondary, TextAnchor.MiddleRight);
            Kk.Abs(small, 0, 50, ColW, 22);
            Kk.Fit(small, 9);
            _headline.Add(small);
            Root.Add(_headline);

            _options = KkUi.Column(Align.FlexEnd);
            _options.name = "login-options";
            KkUi.Place(_options, ColX, BodyY, ColW, 266);
            // PaintOptions also creates _guest and _problem, so they exist only after this call,
            // and SetBusy and the sign-in paths depend on them.
            PaintOptions();
            Root.Add(_options);
            _providersChanged = () =>
            {
                // A refresh that arrives after disposal or during a sign-in is dropped, because a
                // repaint would replace _guest, _problem and _brands while SetBusy holds them
                // disabled.
                if (!Alive || _busy) return;
                PaintOptions();
                // The new rows animate only when the card is showing and attached to a panel;
                // while the phone step is up, the card repaints without motion.
                if (!_phoneShown && _options.panel != null) KkMotion.RiseChildren(_options, 0, 10, 0.04f);
            };
            // The event is static, so the subscription outlives the screen unless OnDispose
            // removes it.
            SignInProviders.Changed += _providersChanged;

            _phoneStep = KkUi.Column(Align.FlexEnd);
            KkUi.Place(_phoneStep, ColX, 110, ColW, 250);
            _phone = new KkTextInput(T("onboarding.login.phone_label"), T("onboarding.login.phone_helper"),
                                     T("onboarding.login.phone_placeholder"), ColW, true, 15,
                                     TouchScreenKeyboardType.PhonePad);
            // Any edit clears an earlier error on the field.
            _phone.Changed += () => _phone.SetError(false);
            // Keyboard submit and the Continue button both call SubmitPhone, which checks _busy
            // itself.
            _phone.Submitted += SubmitPhone;
            _phoneStep.Add(_phone);
            _phoneStep.Add(KkUi.Gap(0, 14));
            _phoneContinue = Cta(T("onboarding.continue"), SubmitPhone, ColW);
            _phoneStep.Add(_phoneContinue);
            _phoneStep.Add(KkUi.Gap(0, 10));
            var back = Kk.Text(T("common.back"), 13, KkFont.NotoBold, KkColors.CoralLight, TextAnchor.MiddleCenter);
            back.style.height = 30;
            back.style.paddingLeft = back.style.paddingRight = 8;
            Kk.Tap(back, ShowOptions, Cue.UiBack);
            _phoneStep.Add(back);
            // The phone step starts hidden; ShowPhone swaps it in and ShowOptions swaps it out.
            Kk.Show(_phoneStep, false);
            Root.Add(_phoneStep);
        }

        protected override void OnDispose()
        {
            // The delegate is null if Build never ran, and then there is nothing to remove.
            if (_providersChanged != null) SignInProviders.Changed -= _providersChanged;
        }

        // ----- options -----

        static bool AppleShown => AppleSignIn.Available || SignInProviders.DevAll;

        /// <summary>Builds the card from the server's list. Four or more get 40 pt rows
        /// and 6 pt gaps, paired two to a row; fewer keep 44 pt and 8 pt.</summary>
        void PaintOptions()
        {
            // Both are emptied first because this method runs on every provider change; otherwise
            // stale buttons would keep collecting in _brands and being dimmed.
            _options.Clear();
            _brands.Clear();
            var shown = SignInProviders.StartButtons(AppleShown);
            // Example: with five providers dense is true, so providers 0-1 and 2-3 share 40-high
            // rows at 156 each with 6 gaps, and the fifth gets a full 320 row because i + 1 < 5
            // fails at i = 4.
            bool dense = shown.Count >= 4;
            const float buttonW = ColW;
            float buttonH = dense ? 40 : 44;
            float gap = dense ? 6 : 8;
            // Two 156-wide buttons in a 320 row with SpaceBetween leave an 8 gap between them.
            const float fontW = 156;
            for (int i = 0; i < shown.Count; i++)
            {
                if (i > 0) _options.Add(KkUi.Gap(0, gap));
                if (dense && i + 1 < shown.Count)
                {
                    var pair = Kk.Box(null);
                    pair.style.flexDirection = FlexDirection.Row;
                    pair.style.width = ColW;
                    pair.style.height = buttonH;
                    pair.style.justifyContent = Justify.SpaceBetween;
                    var a = ProviderButton(shown[i], fontW, buttonH, true);
                    var b = ProviderButton(shown[i + 1], fontW, buttonH, true);
                    // Right-to-left layouts add the pair in reverse, so the earlier provider still
                    // sits at the reading start.
                    pair.Add(Loc.Loc.IsRtl ? b : a);
                    pair.Add(Loc.Loc.IsRtl ? a : b);
                    _brands.Add(a); _brands.Add(b);
                    _options.Add(pair);
                    // Skips the partner already placed in this pair.
                    i++;
                }
                else
                {
                    var button = ProviderButton(shown[i], buttonW, buttonH, false);
                    _brands.Add(button);
                    _options.Add(button);
                }
            }
            // The extra gap before the secondary row appears only when at least one provider is
            // shown; with none, the secondary row starts at the top of the card.
            if (shown.Count > 0) _options.Add(KkUi.Gap(0, dense ? 10 : 12));
            // The secondary row: "More options" on the start and the guest button on the end.
            var secondary = Kk.Box(null);
            secondary.style.flexDirection = FlexDirection.Row;
            secondary.style.width = ColW;
            secondary.style.height = dense ? 36 : 40;
            secondary.style.flexShrink = 0;
            secondary.style.justifyContent = Justify.SpaceBetween;
            secondary.style.alignItems = Align.Center;
            // _guest is created again on every paint, so SetBusy always reaches the button
            // currently on screen.
            _guest = new KkButton(T("onboarding.login.guest"), Guest, ButtonStyle.Ghost,
                                  150, dense ? 36 : 40, 14, 13, KkFont.NotoBold, Cue.UiTap);
            _guest.name = "login-guest";
            var more = KkUi.Row(0, Align.Center);
            more.name = "login-more";
            more.style.height = 30;
            more.style.paddingLeft = more.style.paddingRight = 6;
            // Picking by position makes the whole padded row take taps, not only its text.
            more.pickingMode = PickingMode.Position;
            more.Add(KkUi.Caret(false, KkColors.Gold300, 6f));
            more.Add(KkUi.Gap(5, 0));
            more.Add(Kk.Text(T("link1123.more"), 13, KkFont.NotoBold, KkColors.Gold300, TextAnchor.MiddleCenter));
            Kk.Tap(more, MoreOptions, Cue.UiToggle);
            secondary.Add(Loc.Loc.IsRtl ? more : _guest);
            secondary.Add(Loc.Loc.IsRtl ? _guest : more);
            _options.Add(secondary);
            _options.Add(KkUi.Gap(0, 8));
            var terms = Kk.Text(T("onboarding.login.terms"), 10, KkFont.NotoBold, KkColors.TextSecondary, TextAnchor.MiddleRight);
            terms.style.width = ColW;
            terms.pickingMode = PickingMode.Position;
            Kk.Tap(terms, () => Router.Push(AppRoutes.Terms()), Cue.UiTap);
            _options.Add(terms);
            // _problem is created hidden on every paint, so a repaint also clears an error that
            // was showing.
            _problem = Kk.Text(T("onboarding.login.unavailable"), 10, KkFont.NotoBold, KkColors.CoralLight, TextAnchor.MiddleRight);
            _problem.style.width = ColW;
            _problem.style.marginTop = 6;
            Kk.Show(_problem, false);
            _options.Add(_problem);
        }

        /// <summary>The label keys, icon and colours of each sign-in method's button.</summary>
        public static (string Key, string Short, string Icon, Color Back, Color Text, Color? Stroke) Look(AuthMethod method)
        {
            // Any method not listed here, Email included, falls to the default look. Compact
            // buttons use Short and full-width ones use Key. A null Stroke gives a border width of
            // 0 in ProviderButton.
            switch (method)
            {
                case AuthMethod.Apple:
                    return ("onboarding.login.apple", "link1124.short_apple", "brand_apple_white",
                            Color.black, Color.white, KkColors.Faint(0.28f));
                case AuthMethod.Google:
                    return ("onboarding.login.google", "link1124.short_google", "brand_google",
                            Color.white, KkColors.Hex(0x1F1F1F), null);
                case AuthMethod.X:
                    return ("link1124.login_x", "link1124.short_x", "social_x",
                            Color.black, Color.white, KkColors.Faint(0.28f));
                case AuthMethod.Facebook:
                    return ("link1124.login_facebook", "link1124.facebook", "social_facebook",
                            KkColors.Hex(0x1877F2), Color.white, null);
                default:
                    return ("link1124.login_email", "link1123.email", "icon_mail",
                            KkColors.Hex(0x1E9E5A), Color.white, null);
            }
        }

        VisualElement ProviderButton(AuthMethod method, float width, float height, bool compact)
        {
            var look = Look(method);
            // The border is 1 wide only when the look has a stroke colour.
            var row = Kk.Solid(look.Back, 14, look.Stroke, look.Stroke.HasValue ? 1 : 0);
            // Gives each button a name from its lower-cased method, such as login-google.
            row.name = "login-" + method.ToString().ToLowerInvariant();
            row.style.width = width;
            row.style.height = height;
            row.style.flexShrink = 0;
            row.style.flexDirection = FlexDirection.Row;
            row.style.justifyContent = Justify.Center;
            row.style.alignItems = Align.Center;
            row.style.paddingLeft = row.style.paddingRight = 10;
            // Paired buttons use the short label at size 15; full-width ones use the long label at
            // 16.
            var label = Kk.Text(T(compact ? look.Short : look.Key), compact ? 15 : 16, KkFont.NotoExtraBold,
                                look.Text, TextAnchor.MiddleCenter);
            label.style.height = height - 8;
            label.style.flexShrink = 1;
            Kk.Fit(label, 10);
            // The mail icon is drawn larger, 24 against 20 for the others.
            var icon = KkUi.Icon(look.Icon, method == AuthMethod.Email ? 24 : 20);
            // Icon and label swap order in right-to-left layouts, so the icon stays at the reading
            // start.
            row.Add(Loc.Loc.IsRtl ? label : (VisualElement)icon);
            row.Add(KkUi.Gap(compact ? 8 : 10, 0));
            row.Add(Loc.Loc.IsRtl ? icon : (VisualElement)label);
            Kk.Tap(row, () => StartMethod(method), Cue.UiTap);
            return row;
        }

        void StartMethod(AuthMethod method)
        {
            // Taps are ignored during a sign-in; Apple and Web repeat this check because other
            // paths can call them.
            if (_busy) return;
            switch (method)
            {
                case AuthMethod.Apple: Apple(); break;
                // Email opens a sheet instead of signing in here, so the screen never goes busy
                // for it.
                case AuthMethod.Email: Router.Open(new Settings.LinkEntrySheet(true, false, true)); break;
                // Every method other than Apple and Email goes through Web.
                default: Web(method); break;
            }
        }

        /// <summary>The "More options" sheet, the only place the phone entry lives on
        /// this card.</summary>
        void MoreOptions()
        {
            // Phone is the only choice in the sheet; selecting it calls ShowPhone, which checks
            // _busy again.
            if (_busy) return;
            Router.Open(new ChoiceSheet(T("link1123.more"), null, T("link.cancel"),
                new[] {
                    new ChoiceSheet.Choice(T("onboarding.login.phone"), "icon_phone", ShowPhone),
                }));
        }

        // ----- sign in sheets -----

        async void Web(AuthMethod method)
        {
            if (_busy) return;
            // Busy is set before the await, so taps during the round trip are refused.
            SetBusy(true);
            Kk.Show(_problem, false);
            try
            {
                var outcome = await WebSignIn.SignIn(method);
                // If the screen was disposed while waiting, nothing is touched, busy included.
                if (!Alive) return;
                SetBusy(false);
                if (!outcome.Ok)
                {
                    // A cancelled flow clears busy without a message; any other failure shows the
                    // inline problem.
                    if (outcome.Failure != AuthFailure.Cancelled) ShowProblem();
                    return;
                }
                Feedback.Play(Cue.Notice);
                ShellFlow.AfterSignIn(outcome);
            }
            catch (Exception ex) { UnityEngine.Debug.LogException(ex); if (Alive) SetBusy(false); }
        }

        public override void OnEnter()
        {
            // Asks for a fresh provider list; a change comes back through _providersChanged and
            // repaints the card.
            SignInProviders.Refresh();
            var logo = _art.Q("logo");
            KkMotion.Pop(logo, 0.05f, 0.75f, 0.65f);
            KkMotion.Translate(logo, new Vector2(0, 12), Vector2.zero, 0.65f, 0.05f, Ease.OutBack);
            int i = 0;
            // Each element named card gets a staggered start; the third, with i = 2, starts after
            // 0.14 + 0.16 = 0.30 s.
            _art.Query<VisualElement>("card").ForEach(c =>
            {
                KkMotion.Translate(c, new Vector2(0, 70), Vector2.zero, 0.6f, 0.14f + 0.08f * i, Ease.OutBack);
                KkMotion.Opacity(c, 0, 1, 0.24f, 0.14f + 0.08f * i, Ease.OutCubic);
                i++;
            });
            KkMotion.Drop(_headline, 0.08f);
            // The option rows rise after a 0.18 s delay, following the headline drop.
            KkMotion.RiseChildren(_options, 0.18f, 14, 0.06f);
        }

        protected override void StartAmbient()
        {
            var picture = Backdrop.Q("art-login_bg");
            // The backdrop picture is found by the name art-login_bg; it is missing when no
            // picture was loaded, and then it does not drift.
            if (picture != null) Loop(OnboardingArt.Drift(picture, 20));
            // The float starts at 0.75 s, after the logo's entrance (0.05 s delay plus 0.65 s)
            // ends at 0.70 s.
            LoopAfter(0.75f, () => ShellArt.Float(_art.Q("logo"), 0.1f, 3f, 0f, 4.2f));
        }

        public override bool OnBack()
        {
            // On the option card the press is not handled here; on the phone step it returns to
            // the card and is consumed.
            if (!_phoneShown) return false;
            ShowOptions();
            return true;
        }

        void ShowPhone()
        {
            if (_busy) return;
            _phoneShown = true;
            Swap(_options, _phoneStep, 1);
            _phone.SetError(false);
            // Focus waits 300 ms, until after the incoming panel's 0.08 s delay, so the keyboard
            // opens once the field is sliding in.
            _phone.Field.schedule.Execute(() => _phone.Field.Focus()).StartingIn(300);
        }

        void ShowOptions()
        {
            _phoneShown = false;
            // Going back hides any provider error shown before the swap.
            Kk.Show(_problem, false);
            Swap(_phoneStep, _options, -1);
        }

        void Swap(VisualElement from, VisualElement to, int direction)
        {
            // Forward (1) in a left-to-right layout slides the old panel 24 to the right and
            // brings the new one in from -24; right-to-left mirrors both, and back (-1) reverses
            // them.
            float drift = (Loc.Loc.IsRtl ? -1 : 1) * direction * 24;
            // Stopping running tweens first keeps a quick back-and-forth from leaving a panel half
            // faded or hidden by an old completion.
            Tween.StopAll(from);
            Tween.Custom(from, 1f, 0f, 0.14f, (e, v) => e.style.opacity = v, Ease.Default);
            var t = KkMotion.Translate(from, Vector2.zero, new Vector2(drift, 0), 0.14f, 0, Ease.OutCubic);
            // The outgoing panel is hidden only when its slide ends.
            t.OnComplete(from, f => Kk.Show(f, false));
            Kk.Show(to, true);
            Tween.StopAll(to);
            KkMotion.Opacity(to, 0, 1, 0.24f, 0.08f, Ease.OutCubic);
            KkMotion.Translate(to, new Vector2(-drift, 0), Vector2.zero, 0.36f, 0.08f, Ease.OutQuint);
        }

        void SetBusy(bool busy)
        {
            _busy = busy;
            _guest.Enabled = !busy;
            _phoneContinue.Enabled = !busy;
            // Provider rows are only dimmed, not disabled; their taps are refused by the _busy
            // checks in StartMethod.
            foreach (var button in _brands) button.style.opacity = busy ? 0.6f : 1f;
        }

        void ShowProblem()
        {
            Kk.Show(_problem, true);
            KkMotion.Opacity(_problem, 0, 1, 0.14f, 0, Ease.OutCubic);
            KkMotion.Shake(_problem, 5, 3, 0.34f);
            Feedback.Play(Cue.InvalidInput);
        }

        async void Guest()
        {
            // Unlike Web, this path has no cancel case, so every failure shows the problem.
            if (_busy) return;
            SetBusy(true);
            Kk.Show(_problem, false);
            try
            {
                var outcome = await AuthService.Guest();
                if (!Alive) return;
                SetBusy(false);
                if (!outcome.Ok) { ShowProblem(); return; }
                Feedback.Play(Cue.Notice);
                ShellFlow.AfterSignIn(outcome);
            }
            catch (Exception ex) { UnityEngine.Debug.LogException(ex); if (Alive) SetBusy(false); }
        }

        // ----- apple -----

        void Apple()
        {
            if (_busy) return;
            SetBusy(true);
            Kk.Show(_problem, false);
            // Busy stays set until the callback; OnApple clears it on every path except a disposed
            // screen.
            AppleSignIn.Request(OnApple);
        }

        async void OnApple(AppleCredential credential)
        {
            try
            {
                // A disposed screen returns with busy still set.
                if (!Alive) return;
                if (!credential.Ok)
                {
                    SetBusy(false);
                    // A cancelled Apple prompt clears busy without a message.
                    if (!credential.Cancelled) ShowProblem();
                    return;
                }
                var outcome = await AuthService.Apple(credential);
                if (!Alive) return;
                SetBusy(false);
                if (!outcome.Ok) { ShowProblem(); return; }
                Feedback.Play(Cue.Notice);
                ShellFlow.AfterSignIn(outcome);
            }
            catch (Exception ex) { UnityEngine.Debug.LogException(ex); if (Alive) SetBusy(false); }
        }

        /// <summary>Maps a phone sign-in refusal to its message key; anything else reads
        /// as unreachable.</summary>
        public static string PhoneProblemKey(AuthFailure failure)
        {
            // Example: RateLimited gives onboarding.login.rate_limited, while a value not listed
            // here gives social.unreachable.
            switch (failure)
            {
                case AuthFailure.RateLimited: return "onboarding.login.rate_limited";
                case AuthFailure.Refused: return "onboarding.login.refused";
                case AuthFailure.ServerError: return "online.server_error";
                default: return "social.unreachable";
            }
        }

        async void SubmitPhone()
        {
            if (_busy) return;
            // A null result means the number did not parse; the field shows the error and busy is
            // never set.
            var phone = PhoneNumber.TryParse(_phone.Value);
            if (phone == null)
            {
                Feedback.Play(Cue.Blocked);
                _phone.SetError(true, T("onboarding.login.phone_invalid"));
                return;
            }
            SetBusy(true);
            try
            {
                var failure = await AuthService.RequestOtp(phone);
                if (!Alive) return;
                SetBusy(false);
                // Failures appear on the phone field, since _problem lives on the hidden option
                // card.
                if (failure != AuthFailure.None)
                {
                    Feedback.Play(Cue.InvalidInput);
                    _phone.SetError(true, T(PhoneProblemKey(failure)));
                    return;
                }
                // On success the screen pushes the code-entry route with the parsed digits.
                Router.Push(AppRoutes.Otp(phone.Digits));
            }
            catch (Exception ex) { UnityEngine.Debug.LogException(ex); if (Alive) SetBusy(false); }
        }

    }
}
