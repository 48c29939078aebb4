/*
 * Implements a sheet that sends a friend request by public number. Build lays out the card, and
 * the field cleans its own text on every change so that only digits and '#' remain. Submit can be
 * triggered by the send button or by Enter, and it strips '#' before sending. Offline, the sheet
 * closes at once and reports success. Online, _busy and the disabled button block repeat sends
 * until SocialApi answers, and any failure goes through Refuse.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.Net;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social
{
    // Friends — add a friend.
    //
    // Without a server nothing is asked of it; the sheet just closes and
    // reports the request as sent.
    public sealed class AddFriendSheet : SocialSheet
    {
        /// <summary>
        /// Decides whether Submit calls SocialApi or only closes the sheet and reports success.
        /// </summary>
        private readonly bool _server;
        /// <summary>
        /// Invoked after Close on every success path, whether online or offline.
        /// </summary>
        private readonly Action _sent;

        private TextField _field;
        private VisualElement _box;
        private KkButton _send;
        /// <summary>
        /// Set while a request is in flight so that a second press or Enter returns early from
        /// Submit.
        /// </summary>
        private bool _busy;

        public AddFriendSheet(bool server, Action sent) { _server = server; _sent = sent; }

        protected override void Build()
        {
            MakeCard(340, 214, 70);
            Title(T("progress.friends.add"), 18, 24);

            var sub = Kk.Text(T("progress.friends.add_sub"), 12, KkFont.Body, KkColors.TextSecondary, align: TextAnchor.MiddleCenter);
            Kk.Abs(sub, 20, 52, 300, 20);
            Kk.Fit(sub, 8);
            Card.Add(sub);

            _box = Kk.Solid(KkColors.GlassFillStrong, 12, KkColors.GlassStroke, 1);
            Kk.Abs(_box, 20, 82, 300, 50);

            _field = new TextField { maxLength = 17 };
            _field.textEdition.placeholder = "#204771";
            _field.textEdition.hidePlaceholderOnFocus = false;
            // Number pad; the field keeps digits and '#' only. '#' is stripped on submit.
            _field.keyboardType = TouchScreenKeyboardType.NumberPad;
            Kk.Abs(_field, 10, 2, 280, 46);
            KkTextInput.StyleInput(_field, 20);
            var input = _field.Q(null, TextField.inputUssClassName);
            if (input != null)
            {
                input.style.unityTextAlign = TextAnchor.MiddleCenter;
                input.style.color = KkColors.Gold300;
                input.style.letterSpacing = 2;
            }
            _field.RegisterValueChangedCallback(e =>
            {
                var sb = new System.Text.StringBuilder();
                string v = e.newValue ?? "";
                for (int i = 0; i < v.Length; i++)
                {
                    char c = v[i];
                    if (c >= '0' && c <= '9' || c == '#') sb.Append(c);
                    else if (c >= '\u0660' && c <= '\u0669') sb.Append((char)('0' + (c - '\u0660')));   // Arabic-Indic
                }
                if (sb.ToString() != e.newValue) _field.SetValueWithoutNotify(sb.ToString());
            });
            // Registered on the trickle-down phase, so Enter reaches Submit during the event's
            // descent to the field.
            _field.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) Submit();
            }, TrickleDown.TrickleDown);
            _box.Add(_field);
            Card.Add(_box);

            var row = KkUi.Row();
            Kk.Abs(row, 20, 150, 300, 40);
            row.style.justifyContent = Justify.Center;
            row.Add(new KkButton(T("progress.friends.cancel"), () => Close(), ButtonStyle.Ghost, 110, 40));
            row.Add(KkUi.Gap(12));
            _send = new KkButton(T("progress.friends.add_send"), Submit, width: 160, height: 40, font: KkFont.BodyBold, cue: Cue.Confirm);
            row.Add(_send);
            Card.Add(row);
        }

        protected override void OnEnter()
        {
            base.OnEnter();
            _field.schedule.Execute(() => _field.Focus()).StartingIn(300);
        }

        private async void Submit()
        {
            if (_busy) return;
            // Removes '#' anywhere in the text, then trims it. Input of "#" alone becomes empty,
            // which shakes the box with no toast.
            string q = (_field.value ?? "").Replace("#", "").Trim();
            if (q.Length == 0) { Refuse(); return; }

            if (!_server)
            {
                Close();
                _sent?.Invoke();
                return;
            }

            _busy = true;
            _send.Enabled = false;
            try
            {
                // The button stays disabled until this await returns.
                Res<bool> result = await SocialApi.RequestByPublicId(q);
                // If the sheet closed while waiting, this returns early and leaves its elements
                // untouched.
                if (!Open) return;
                _busy = false;
                _send.Enabled = true;
                if (result.Ok) { Feedback.Play(Cue.Confirm); Close(); _sent?.Invoke(); return; }
                // A NotFound failure gets its own message, and every other failure shares the
                // generic one.
                Refuse(result.Failure == ApiFailure.NotFound ? "progress.friends.not_found" : "progress.friends.failed");
            }
            catch (Exception e) { _busy = false; Debug.LogWarning("[AddFriend] " + e.Message); }
        }

        /// <summary>
        /// Plays the error cue, paints the box border in the danger color, and shakes it. A toast
        /// appears only when a localization key is given.
        /// </summary>
        private void Refuse(string key = null)
        {
            Feedback.Play(Cue.InvalidInput);
            Kk.Border(_box, KkColors.StateDanger, 1.5f);
            KkMotion.Shake(_box);
            if (key != null) Toast(T(key));
        }
    }
}
