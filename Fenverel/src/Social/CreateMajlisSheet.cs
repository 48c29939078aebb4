/*
 * Shows a card where the user names a new group room and picks its seat count, then creates it
 * through SocialApi and passes the new room id to the callback. Build lays out the controls.
 * Submit validates the name and uses _busy with a disabled button to block a second send while the
 * request runs. The two Refuse overloads play an error sound and fade in the error line.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social
{
    public sealed class CreateMajlisSheet : SocialSheet
    {
        readonly SocialFixture _fixture;
        readonly Action<string> _opened;
        KkTextInput _name;
        KkButton _submit;
        Label _error;
        bool _busy;
        /// <summary>
        /// Starts on the first stage size, matching the segmented control, which is built with
        /// index 0 selected.
        /// </summary>
        int _seats = SocialConfig.StageSizes[0];

        public CreateMajlisSheet(SocialFixture fixture, Action<string> opened)
        {
            _fixture = fixture; _opened = opened;
        }

        protected override void Build()
        {
            MakeCard(360, 268, 40);
            Title(T("social.create.title"), 14, 24);

            _name = new KkTextInput(T("social.create.hint"), "", T("social.create.hint"), 320, false, 24);
            _name.Abs(20, 52, 320, 80);
            // Pressing submit in the text field runs the same Submit as the button, so the _busy
            // guard covers both paths.
            _name.Submitted += Submit;
            Card.Add(_name);

            var labels = new string[SocialConfig.StageSizes.Length];
            for (var i = 0; i < labels.Length; i++) labels[i] = T("social.create.seats", SocialConfig.StageSizes[i]);
            var seg = new KkSegmented(labels, 0, 220, 30, i => _seats = SocialConfig.StageSizes[i]);
            seg.Abs(70, 138, 220, 36);
            Card.Add(seg);

            var row = KkUi.Row(0, Align.Center);
            row.Abs(20, 186, 320, 40);
            row.style.justifyContent = Justify.Center;
            row.Add(new KkButton(T("social.create.cancel"), () => Close(false), ButtonStyle.Ghost, 110, 40, 14, 13, KkFont.Body, Cue.UiBack));
            row.Add(KkUi.Gap(12, 0));
            _submit = new KkButton(T("social.create.submit"), Submit, ButtonStyle.Primary, 160, 40, 14, 13, KkFont.Body);
            row.Add(_submit);
            Card.Add(row);

            _error = Kk.Text(T("social.create.error"), 10, KkFont.Body, KkColors.StateDanger, TextAnchor.MiddleCenter);
            _error.Abs(20, 234, 320, 18);
            // Hidden until a Refuse call fades it in; nothing in this class fades it back out.
            _error.style.opacity = 0;
            Card.Add(_error);
        }

        async void Submit()
        {
            if (_busy) return;
            var name = _name.Value.Trim();
            // Trimmed names must be 1 to 24 characters: "  ab  " passes as "ab", while an
            // all-space name is refused.
            if (name.Length == 0 || name.Length > 24) { Refuse(); return; }
            // With a fixture set, no request is made: the sheet closes and the callback gets the
            // literal id "fixture".
            if (_fixture != null) { Close(false); _opened("fixture"); return; }
            _busy = true;
            _submit.Enabled = false;
            try
            {
                var res = await SocialApi.CreateMajlis(name, _seats);
                // If the sheet closed during the await, stop without touching its controls or
                // calling the callback.
                if (!Open) return;
                _busy = false; _submit.Enabled = true;
                // A BadRequest marks the name field and shows the generic message; any other
                // failure shows the key chosen by MajlisErrors.For and leaves the field unmarked.
                if (!res.Ok) { if (res.Failure == Fenverel.Core.Net.ApiFailure.Validation) Refuse(); else Refuse(MajlisErrors.For(res, "social.create.error")); return; }
                Feedback.Play(Cue.PanelOpen); Close(false); _opened(res.Value.Room.Id);
            }
            catch (Exception e)
            {
                _busy = false;
                _submit.Enabled = true;
                Debug.LogWarning("[CreateMajlis] " + e.Message);
            }
        }

        void Refuse()
        {
            Feedback.Play(Cue.InvalidInput);
            _name.SetError(true);
            _error.text = T("social.create.error");
            KkMotion.Opacity(_error, _error.resolvedStyle.opacity, 1, .14f, 0, PrimeTween.Ease.OutCubic);
        }

        void Refuse(string key)
        {
            Feedback.Play(Cue.InvalidInput);
            _name.SetError(false);
            _error.text = T(key);
            KkMotion.Opacity(_error, _error.resolvedStyle.opacity, 1, .14f, 0, PrimeTween.Ease.OutCubic);
        }
    }
}
