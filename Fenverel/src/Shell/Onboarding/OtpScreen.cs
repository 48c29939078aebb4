/*
 * Collects a one-time code for phone or email sign-in, or, when the link flag is set, for linking
 * a phone or email to the current account. Build lays out decorative art, six display boxes and a
 * transparent TextField stretched over them. Every keystroke goes through OnTyped, which keeps up
 * to six digits in _code, repaints the boxes and calls Confirm on the sixth digit. Confirm either
 * verifies the code through AuthService and hands the outcome to ShellFlow, or defers to
 * ConfirmLink, which calls AccountLink and goes Back on success. Tick drives the resend countdown
 * and the blinking caret each frame, and Resend requests a fresh code once _secondsLeft reaches
 * zero.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Shell.Data;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Shell.Onboarding
{
    /// <summary>
    /// The six-digit code. Six boxes over one hidden text field, and the hidden field is the real input. Each box
    /// pops in when filled; the sixth digit sends. A new code can be asked for once the 60-second countdown has run out.
    /// </summary>
    public sealed class OtpScreen : ShellScreen
    {
        const float FormX = 460f;
        const float FormW = 340f;
        const float BoxW = 46f;
        const float BoxGap = 8f;
        const float BoxesW = 6 * BoxW + 5 * BoxGap;   // 316

        readonly PhoneNumber _phone;
        /// <summary>
        /// When true, Confirm routes to ConfirmLink instead of sign-in; _replace is only passed
        /// through to AccountLink.
        /// </summary>
        readonly bool _link;
        /// <summary>
        /// A non-null value selects the email variant everywhere: icon, texts, verify and resend
        /// calls. The public constructor leaves it null.
        /// </summary>
        readonly string _email;
        readonly bool _replace;

        VisualElement _art, _form, _boxes;
        /// <summary>
        /// Parallel arrays indexed by box position 0 to 5. PaintBoxes and Tick index the others
        /// with the length of _box and _caret, so all three must stay the same size.
        /// </summary>
        readonly VisualElement[] _box = new VisualElement[6];
        readonly Label[] _digit = new Label[6];
        readonly VisualElement[] _caret = new VisualElement[6];
        TextField _input;
        Label _problem, _countdown, _resend;
        KkButton _confirm;
        /// <summary>
        /// The digits accepted so far, at most six, after OnTyped has filtered the raw field text.
        /// </summary>
        string _code = string.Empty;
        /// <summary>
        /// Seconds until a resend is allowed. It starts at 60 and is set back to 60 only after a
        /// successful Resend.
        /// </summary>
        float _secondsLeft = 60f;
        /// <summary>
        /// _busy blocks overlapping Confirm and Resend calls while a request is in flight. _error
        /// paints every box border coral until the next keystroke or resend.
        /// </summary>
        bool _busy, _error;

        public OtpScreen(string phoneDigits, bool link = false, bool replace = false)
        {
            // If parsing the given digits yields null, a fixed literal is parsed instead.
            _phone = PhoneNumber.TryParse(phoneDigits) ?? PhoneNumber.TryParse("0500000000");
            _link = link;
            _replace = replace;
        }

        /// <summary>
        /// The discarded bool only makes this signature differ from the public (string, bool, bool)
        /// constructor. _phone still gets the fixed fallback.
        /// </summary>
        OtpScreen(string email, bool link, bool replace, bool _) { _email = email; _phone = PhoneNumber.TryParse("0500000000"); _link = link; _replace = replace; }

        /// <summary>The email twin — same six boxes, with the address shown above them.</summary>
        public static OtpScreen ForEmail(string email, bool link, bool replace = false) => new OtpScreen(email, link, replace, true);

        public override void Build()
        {
            _art = Kk.Box("art");
            _art.Fill();
            Root.Add(_art);
            var disc = Kk.Solid(KkColors.GlassFillStrong, 75f, stroke: KkColors.GlassStroke, strokeWidth: 1f);
            KkUi.Place(disc, 130f, 110f, 150f, 150f, parentWidth: 844f);
            disc.style.alignItems = Align.Center;
            disc.style.justifyContent = Justify.Center;
            disc.Add(KkUi.Icon(_email != null ? "icon_mail" : "icon_phone", 64f));
            // OnEnter and StartAmbient look up "disc", "badge" and "badge-glow" with Q, so these
            // names must match there.
            disc.name = "disc";
            _art.Add(disc);
            var badgeGlow = KkUi.Glow(KkColors.WithAlpha(KkColors.Coral, 0.35f));
            KkUi.Place(badgeGlow, 215f, 180f, 96f, 96f, parentWidth: 844f);
            badgeGlow.name = "badge-glow";
            _art.Add(badgeGlow);
            var badge = KkUi.Disc(54f, true, KkUi.Icon("shield", 26f));
            KkUi.Place(badge, 236f, 200f, 54f, 54f, parentWidth: 844f);
            badge.name = "badge";
            _art.Add(badge);

            _form = KkUi.Column(Align.Stretch);
            KkUi.Place(_form, FormX, 72f, FormW, 300f, parentWidth: 844f);
            var title = Kk.Text(T("onboarding.otp.title"), 34f, KkFont.Title, null, TextAnchor.MiddleRight);
            title.style.width = FormW;
            title.style.height = 42f;
            title.Fit(18f);
            _form.Add(title);
            _form.Add(KkUi.Gap(0f, 10f));
            var dest = KkUi.Row(0f, Align.Center);
            var number = Kk.Text(_email ?? _phone.Display, 14f, KkFont.BodySemiBold, KkColors.Gold300, TextAnchor.MiddleCenter);
            number.Fit(9f);
            // Forced left-to-right so the digits or address keep their order even though nearby
            // text is right-anchored.
            number.languageDirection = LanguageDirection.LTR;
            dest.Add(number);
            dest.Add(KkUi.Gap(6f, 0f));
            dest.Add(Kk.Text(T("onboarding.otp.sent", 6), 14f, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleRight));
            _form.Add(dest);
            _form.Add(KkUi.Gap(0f, 12f));

            _boxes = Kk.Box("boxes");
            _boxes.style.width = BoxesW;
            _boxes.style.height = 56f;
            _boxes.style.flexShrink = 0f;
            for (int i = 0; i < 6; i++)
            {
                var box = Kk.Solid(KkColors.GlassFill, 12f, stroke: KkColors.GlassStroke, strokeWidth: 1f);
                // Box i starts at i * (46 + 8). For example, box 5 starts at 270 and ends at 316,
                // which is exactly BoxesW.
                Kk.Abs(box, i * (BoxW + BoxGap), 0f, BoxW, 56f);
                box.style.alignItems = Align.Center;
                box.style.justifyContent = Justify.Center;
                var digit = Kk.Text("", 22f, KkFont.BodyBold, KkColors.TextPrimary, TextAnchor.MiddleCenter);
                digit.languageDirection = LanguageDirection.LTR;
                digit.Fill();
                box.Add(digit);
                var caret = Kk.Solid(KkColors.Coral, 1f);
                // Centred in the 46x56 box: (46 - 2) / 2 = 22 across and (56 - 24) / 2 = 16 down.
                Kk.Abs(caret, 22f, 16f, 2f, 24f);
                caret.style.opacity = 0f;
                box.Add(caret);
                _box[i] = box;
                _digit[i] = digit;
                _caret[i] = caret;
                _boxes.Add(box);
            }

            // The real input, hidden behind the boxes.
            _input = new TextField { maxLength = 12 };
            _input.keyboardType = TouchScreenKeyboardType.NumberPad;
            _input.Fill();
            // Opacity zero only hides the field. It still takes pointer input and focus, so taps
            // on the boxes land in it and open the number pad.
            _input.style.opacity = 0f;
            KkTextInput.StyleInput(_input, 1f, true);
            _input.style.marginLeft = 0f;
            _input.style.marginRight = 0f;
            _input.style.marginTop = 0f;
            _input.style.marginBottom = 0f;
            _input.RegisterValueChangedCallback(e => OnTyped(e.newValue));
            // Registered in the trickle-down phase so Return reaches Confirm before the field
            // handles the key. Confirm itself ignores codes shorter than four digits.
            _input.RegisterCallback<KeyDownEvent>(e => { if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) Confirm(); }, TrickleDown.TrickleDown);
            // Added after the six boxes, so it sits above them for drawing and picking.
            _boxes.Add(_input);
            _form.Add(_boxes);
            _form.Add(KkUi.Gap(0f, 12f));

            _problem = Kk.Text("", 12f, KkFont.BodyMedium, KkColors.CoralLight, TextAnchor.MiddleRight);
            _problem.style.marginBottom = 6f;
            Kk.Show(_problem, false);
            _form.Add(_problem);

            var linkRow = KkUi.Row(0f, Align.Center);
            var editNumber = Kk.Text(T(_email != null ? "link1123.edit_email" : "onboarding.otp.edit_number"), 13f, KkFont.BodySemiBold, KkColors.CoralLight, TextAnchor.MiddleCenter);
            editNumber.style.height = 24f;
            editNumber.Tap(Back, Cue.UiBack);
            linkRow.Add(editNumber);
            linkRow.Add(KkUi.Gap(16f, 0f));
            _countdown = Kk.Text("", 12f, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.MiddleCenter);
            linkRow.Add(_countdown);
            _resend = Kk.Text(T("onboarding.otp.resend"), 12f, KkFont.BodySemiBold, KkColors.Gold300, TextAnchor.MiddleCenter);
            _resend.style.height = 24f;
            _resend.Tap(Resend, Cue.CardSelect);
            Kk.Show(_resend, false);
            linkRow.Add(_resend);
            _form.Add(linkRow);
            _form.Add(KkUi.Gap(0f, 12f));

            // Starts disabled; PaintBoxes switches it to Primary once CanConfirm holds.
            _confirm = Cta(T("onboarding.otp.confirm"), Confirm, FormW, ButtonStyle.Secondary);
            _form.Add(_confirm);
            Root.Add(_form);

            Header(_email != null ? (_link ? "link1123.email_title" : "link1123.email_signin_title") : (_link ? "link.phone_title" : "onboarding.otp.header"));
            // The first paint marks box 0 as active and shows the countdown at 1:00.
            PaintBoxes();
            PaintCountdown();
        }

        public override void OnEnter()
        {
            // Depends on the elements Build created, so Build must run before OnEnter.
            var disc = _art.Q("disc");
            KkMotion.Pop(disc, 0.05f, 0.6f, 0.6f);
            Tween.Custom(disc, -25f, 0f, 0.7f, (e, a) => e.style.rotate = new Rotate(new Angle(a, AngleUnit.Degree)), Ease.OutBack, startDelay: 0.05f);
            KkMotion.Pop(_art.Q("badge"), 0.32f, 0.3f, 0.5f);
            EnterHeader(0f);
            KkMotion.RiseChildren(_form, 0.08f, rise: 12f, step: 0.05f);
            for (int i = 0; i < _box.Length; i++) KkMotion.Pop(_box[i], 0.20f + 0.045f * i, from: 0.5f, duration: 0.45f);
            // Focus waits 350 ms, which is after the box pop-ins have started, then raises the
            // keyboard.
            _input.schedule.Execute(() => _input.Focus()).StartingIn(350);
        }

        protected override void StartAmbient()
        {
            Loop(KkMotion.Glow(_art.Q("badge-glow"), 0.5f, 1f, 0.15f, 1.8f));
            LoopAfter(0.8f, () => ShellArt.Float(_art.Q("disc"), 0f, 4f, 0f, 3.6f));
            Loop(ShellArt.Float(_art.Q("badge"), 0.35f, 3f, 4f, 2.8f));
            Loop(_confirm.Shimmer(2.8f, 1.4f));
        }

        public override void Tick(float dt)
        {
            // The countdown text is repainted only when the rounded-up second changes. From 59.98
            // to 59.96 both round up to 60, so there is no repaint; from 59.01 to 58.99 it goes
            // from 60 to 59.
            if (_secondsLeft > 0f)
            {
                int before = Mathf.CeilToInt(_secondsLeft);
                _secondsLeft = Mathf.Max(0f, _secondsLeft - dt);
                if (Mathf.CeilToInt(_secondsLeft) != before) PaintCountdown();
            }
            // The caret shows only in the next empty box, during the positive half of a sine with
            // a period of about 0.9 s. It uses unscaledTime so it keeps blinking when timeScale is
            // zero, and stays hidden once all six digits are in.
            float blink = _code.Length < _caret.Length && Mathf.Sin(Time.unscaledTime * 7f) > 0f ? 1f : 0f;
            for (int i = 0; i < _caret.Length; i++) _caret[i].style.opacity = i == _code.Length ? blink : 0f;
        }

        /// <summary>UI: the countdown beside the number while it runs, the re-send link once it has run out.</summary>
        void PaintCountdown()
        {
            int seconds = Mathf.CeilToInt(_secondsLeft);
            // Here "waiting" means the countdown has ended and a resend may be requested.
            bool waiting = seconds <= 0;
            Kk.Show(_countdown, !waiting);
            // The display check makes the pop play only when the link first appears, not on every
            // repaint.
            if (waiting && _resend.style.display == DisplayStyle.None) { Kk.Show(_resend, true); KkMotion.Pop(_resend, 0f, 0.7f, 0.26f); }
            else if (!waiting) Kk.Show(_resend, false);
            // For example, 65 seconds gives "1:05" and 60 gives "1:00".
            int m = seconds / 60, s = seconds % 60;
            _countdown.text = T("onboarding.otp.resend_in", m + ":" + s.ToString("00"));
        }

        void OnTyped(string raw)
        {
            string digits = PhoneNumber.DigitsOnly(raw ?? "");
            if (digits.Length > 6) digits = digits.Substring(0, 6);
            // The field is rewritten only when filtering changed the text. Doing it without notify
            // avoids re-entering OnTyped.
            if (digits != raw) _input.SetValueWithoutNotify(digits);
            // Only a growing code counts as "added". Deleting plays nothing, and pasting six
            // digits at once animates only the last one.
            bool added = digits.Length > _code.Length;
            _code = digits;
            // Any edit clears the error styling and the message.
            _error = false;
            Kk.Show(_problem, false);
            PaintBoxes();
            if (added)
            {
                int idx = _code.Length - 1;
                KkMotion.ScaleTo(_digit[idx], 0.6f, 1f, 0.24f, ease: Ease.OutBack);
                Feedback.Play(Cue.UiTap);
            }
            // Auto-submit on the sixth digit. Confirm's _busy guard drops it if a request is still
            // running.
            if (_code.Length == 6) Confirm();
        }

        /// <summary>
        /// Four digits are enough to enable the button and Enter, while auto-submit waits for six.
        /// </summary>
        bool CanConfirm => _code.Length >= 4;

        /// <summary>UI repaint only.</summary>
        void PaintBoxes()
        {
            for (int i = 0; i < _box.Length; i++)
            {
                bool filled = i < _code.Length;
                bool active = i == _code.Length;
                _digit[i].text = filled ? _code[i].ToString() : "";
                _box[i].style.backgroundColor = filled ? KkColors.GlassFillStrong : KkColors.GlassFill;
                // The active box is the next empty slot. With six digits no box is active, so only
                // _error can colour the borders.
                Kk.Border(_box[i], active || _error ? KkColors.Coral : KkColors.GlassStroke, active || _error ? 1.5f : 1f);
            }
            _confirm.SetStyle(CanConfirm ? ButtonStyle.Primary : ButtonStyle.Secondary);
        }

        async void Confirm()
        {
            if (_busy || !CanConfirm) return;
            _busy = true;
            _confirm.Enabled = false;
            // The link path returns at once; ConfirmLink clears _busy and catches its own
            // exceptions.
            if (_link) { await ConfirmLink(); return; }
            try
            {
                AuthOutcome outcome = _email != null ? await AuthService.VerifyEmail(_email, _code) : await AuthService.VerifyOtp(_phone, _code);
                // After the await the screen may have been left. In that case it stops before
                // touching any UI and leaves _busy set.
                if (!Alive) return;
                // _busy is cleared before branching so a failed code can be retried straight away.
                _busy = false;
                _confirm.Enabled = true;
                if (outcome.Ok)
                {
                    Feedback.Play(Cue.Confirm);
                    for (int i = 0; i < _box.Length; i++)
                    {
                        Kk.Border(_box[i], KkColors.StateSuccess, 1.5f);
                        KkMotion.ScaleTo(_box[i], 1.12f, 1f, 0.24f, i * 0.03f, Ease.OutBack);
                    }
                    _input.Blur();
                    ShellFlow.AfterSignIn(outcome);
                    return;
                }
                // Only InvalidCode turns the boxes red and shakes them. Other failures show
                // LoginScreen's phone problem text with a warning cue, even for email.
                bool wrongCode = outcome.Failure == AuthFailure.InvalidCode;
                _problem.text = T(wrongCode ? "onboarding.otp.invalid" : LoginScreen.PhoneProblemKey(outcome.Failure));
                Kk.Show(_problem, true);
                KkMotion.Enter(_problem, rise: 6f, duration: 0.24f);
                if (wrongCode)
                {
                    _error = true;
                    PaintBoxes();
                    Feedback.Play(Cue.InvalidInput);
                    KkMotion.Shake(_boxes, 6f, 3, 0.4f);
                }
                else Feedback.Play(Cue.Notice);
            }
            catch (Exception ex) { Debug.LogException(ex); if (!Alive) return; _busy = false; _confirm.Enabled = true; }
        }

        async Awaitable ConfirmLink()
        {
            LinkOutcome outcome;
            try
            {
                // Any exception is turned into LinkOutcome.Unavailable, so the normal failure
                // message path still runs.
                outcome = _email != null ? await AccountLink.LinkEmail(_email, _code, _replace) : await AccountLink.LinkPhone(_phone, _code, _replace);
            }
            catch (Exception ex) { Debug.LogException(ex); outcome = LinkOutcome.Unavailable; }
            if (!Alive) return;
            _busy = false;
            _confirm.Enabled = true;
            if (outcome == LinkOutcome.Linked)
            {
                Feedback.Play(Cue.Confirm);
                for (int i = 0; i < _box.Length; i++)
                {
                    Kk.Border(_box[i], KkColors.StateSuccess, 1.5f);
                    KkMotion.ScaleTo(_box[i], 1.12f, 1f, 0.24f, i * 0.03f, Ease.OutBack);
                }
                _input.Blur();
                // A successful link returns to the previous screen rather than continuing sign-in.
                Back();
                return;
            }
            // ProblemKey picks the message from the outcome and whether this is the email or the
            // phone variant.
            _problem.text = T(AccountLink.ProblemKey(outcome, _email != null ? AuthMethod.Email : AuthMethod.Phone));
            Kk.Show(_problem, true);
            KkMotion.Enter(_problem, rise: 6f, duration: 0.24f);
            if (outcome == LinkOutcome.InvalidCode)
            {
                _error = true;
                PaintBoxes();
                Feedback.Play(Cue.InvalidInput);
                KkMotion.Shake(_boxes, 6f, 3, 0.4f);
            }
            else Feedback.Play(Cue.Notice);
        }

        async void Resend()
        {
            // A resend is possible only after the countdown ends and while no confirmation is in
            // flight.
            if (_secondsLeft > 0f || _busy) return;
            try
            {
                AuthFailure failed = _email != null
                    ? await AuthService.RequestEmailOtp(_email)
                    : await AuthService.RequestOtp(_phone);
                if (!Alive) return;
                // On failure the countdown stays at zero and the typed code is kept, so the resend
                // link remains usable.
                if (failed != AuthFailure.None) { _problem.text = T(LoginScreen.PhoneProblemKey(failed)); Kk.Show(_problem, true); return; }
                // Clearing without notify skips OnTyped, so _code, _error, the message and the
                // repaint are reset by hand below.
                _input.SetValueWithoutNotify("");
                _code = "";
                _error = false;
                Kk.Show(_problem, false);
                // Restarting the countdown makes PaintCountdown hide the resend link again.
                _secondsLeft = 60f;
                PaintBoxes();
                PaintCountdown();
                Feedback.Play(Cue.PanelOpen);
            }
            catch (Exception ex) { Debug.LogException(ex); }
        }
    }
}
