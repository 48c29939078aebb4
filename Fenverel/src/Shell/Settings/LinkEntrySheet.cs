/*
 * Shows a modal sheet that takes an email address or a phone number, checks it locally, asks
 * AuthService to send a one-time code, and on success closes itself and pushes OtpScreen for that
 * address. Build lays out the panel and wires both the send button and the input's submit action
 * to Send, so the same path runs however the player submits. The three constructor flags stay
 * fixed for the sheet's life. They choose the texts, the input kind and which OtpScreen opens.
 * _busy is the only state carried between Send calls.
 */
using System;
using Fenverel.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Shell.Data;
using Fenverel.Shell.Onboarding;
using UnityEngine;
using UnityEngine.UIElements;

#nullable disable

namespace Fenverel.Shell.Settings
{
    /// <summary>
    /// لِنْك 11.23 — إدخال البريد أو الجوال لحساب جديد (email/phone) وإرسال الرمز دفعة واحدة.
    /// `replace` = استبدال تسجيل دخول موجود بعد التحقق.
    /// `signIn`  = دخول بحساب موجود.
    /// </summary>
    public sealed class LinkEntrySheet : Sheet
    {
        /// <summary>
        /// Panel width and height. Inner widths are derived from W, e.g. title width W - 40 = 340
        /// and input width W - 60 = 320.
        /// </summary>
        private const float W = 380f, H = 236f;
        /// <summary>
        /// Mode flags from the constructor. _signIn wins over _email when the title and subtitle
        /// are picked, and _replace is passed through unchanged to OtpScreen.
        /// </summary>
        private readonly bool _email, _replace, _signIn;
        private KkTextInput _input;
        private KkButton _send;
        /// <summary>
        /// True while a code request is in flight, so a second tap or submit is ignored. It is
        /// cleared on every way out of the request: success, failure result or exception.
        /// </summary>
        private bool _busy;

        public LinkEntrySheet(bool email, bool replace, bool signIn) { _email = email; _replace = replace; _signIn = signIn; }

        /// <summary>
        /// The title key is checked in the order _signIn, then _email, then _replace. Email=true,
        /// replace=true, signIn=false gives link1123.email_replace_title, while signIn=true gives
        /// the sign-in title whatever the other two flags are.
        /// </summary>
        private string TitleKey => _signIn ? "link1123.email_signin_title"
            : _email ? _replace ? "link1123.email_replace_title" : "link1123.email_title"
            : _replace ? "link1123.phone_replace_title" : "link.phone_title";

        protected override void Build()
        {
            float x = 232f, y = Mathf.Max(8f, 37f);
            Panel.Add(Kk.Shadow(x, y, W, H, 24f, 10f));
            var box = new KkBox(KkColors.BgSurface2, KkColors.BgDeep, 22f).Stroke(KkColors.GlassStroke).Highlight(KkColors.Faint(0.12f));
            Kk.Abs(box, x, y, W, H);
            box.pickingMode = PickingMode.Position;
            Panel.Add(box);

            var title = Kk.Text(Loc.Tr(TitleKey), 18f, color: KkColors.TextPrimary);
            Kk.Abs(title, 20f, 14f, W - 40f, 28f);
            Kk.Fit(title, 11f);
            box.Add(title);
            var sub = Kk.Text(Loc.Tr(_signIn ? "link1123.email_signin_sub" : _email ? "link1123.email_sub" : "link.phone_sub"), 11f, KkFont.Body, KkColors.TextSecondary,
                wrap: true);
            Kk.Abs(sub, 20f, 42f, W - 40f, 30f);
            Kk.Fit(sub, 8f);
            box.Add(sub);

            // Email mode uses an email keyboard with a 190-character cap and phone mode a phone
            // pad with a 15-character cap; both fields start in the valid state.
            _input = _email
                ? new KkTextInput(Loc.Tr("link1123.email_label"), Loc.Tr("link1123.email_helper"),
                      "name@example.com", W - 60f, ltrInput: true, maxLength: 190,
                      keyboard: TouchScreenKeyboardType.EmailAddress)
                : new KkTextInput(Loc.Tr("onboarding.login.phone_label"), Loc.Tr("onboarding.login.phone_helper"),
                      Loc.Tr("onboarding.login.phone_placeholder"), W - 60f, ltrInput: true, maxLength: 15,
                      keyboard: TouchScreenKeyboardType.PhonePad);
            // Any edit clears the error left by a failed Send, so a stale message never sits over
            // corrected input.
            _input.Changed += () => _input.SetError(false);
            _input.Submitted += Send;
            Kk.Abs(_input, 30f, 76f, W - 60f, 90f);
            box.Add(_input);

            float w = (150f);
            float bx = 34f;
            _send = new KkButton(Loc.Tr("link.send_code"), Send, ButtonStyle.Primary, w, 40f, font: KkFont.BodyBold,
                cue: Cue.UiTap);
            var cancel = new KkButton(Loc.Tr("link.cancel"), () => Close(), ButtonStyle.Ghost, w, 40f, font: KkFont.BodyMedium,
                cue: Cue.UiBack);
            Kk.Abs(_send, Kk.Dx(bx + w + 12f, w, W), 180f, w, 40f);
            Kk.Abs(cancel, Kk.Dx(bx, w, W), 180f, w, 40f);
            box.Add(_send);
            box.Add(cancel);

            // Focus is requested through the field's scheduler 300 ms after Build rather than at
            // once.
            _input.Field.schedule.Execute(() => _input.Field.Focus()).StartingIn(300);
        }

        private async void Send()
        {
            // Re-entry guard shared by the button and the submit action.
            if (_busy) return;
            string email = null; PhoneNumber phone = null;
            // Normalize and TryParse return null for unusable input. The sheet then plays an error
            // cue, marks the field and returns before any request is made or the button is
            // disabled.
            if (_email)
            {
                email = EmailRules.Normalize(_input.Value);
                if (email == null) { Feedback.Play(Cue.InvalidInput); _input.SetError(true, Loc.Tr("link1123.email_invalid")); return; }
            }
            else
            {
                phone = PhoneNumber.TryParse(_input.Value);
                if (phone == null) { Feedback.Play(Cue.InvalidInput); _input.SetError(true, Loc.Tr("onboarding.login.phone_invalid")); return; }
            }

            _busy = true;
            _send.Enabled = false;
            try
            {
                // Only one of email or phone is non-null here, matching the mode chosen by _email.
                AuthFailure failure = _email ? await AuthService.RequestEmailOtp(email)
                                             : await AuthService.RequestOtp(phone);
                _busy = false;
                _send.Enabled = true;
                // A failure result keeps the sheet open for another try. The message key comes
                // from LoginScreen.PhoneProblemKey in both email and phone mode.
                if (failure != AuthFailure.None)
                {
                    Feedback.Play(Cue.InvalidInput);
                    _input.SetError(true, Loc.Tr(LoginScreen.PhoneProblemKey(failure)));
                    return;
                }
                // الكود سبق وأُرسل — الشاشة التالية تريد رقمًا فقط ولا تُرسل ثانية.
                var router = Router;
                Close();
                router?.Push(_email
                    ? OtpScreen.ForEmail(email, link: !_signIn, replace: _replace)
                    : new OtpScreen(phone.Digits, link: true, replace: _replace));
            }
            catch (Exception e) { Debug.LogException(e); _busy = false; _send.Enabled = true; }
        }
    }
}
