/*
 * A modal sheet that collects a feedback category and free text and posts them once to the
 * feedback endpoint. Open is the entry point: only a remote session reaches the sheet. Build lays
 * out the panel and wires the segmented control, text field and buttons to the shared fields. Send
 * checks the text, guards against re-entry with _busy and maps the result to a toast or an inline
 * problem message.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.Content;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using Fenverel.Core.UI;
using Fenverel.Shell.Data;
using Fenverel.Updates;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Shell.Settings
{
    /// <summary>Report a problem / Send an idea. Without a remote session this opens the help link
    /// instead; with one the sheet posts the chosen category and text to the server.</summary>
    public sealed class FeedbackSheet : Sheet
    {
        private const float W = 420, H = 300;
        private const int MaxChars = 1000;
        /// <summary>
        /// Order matches the segmented labels built in Build, so the selected index maps straight
        /// to the posted category.
        /// </summary>
        private static readonly string[] Kinds = { "idea", "problem", "other" };

        private readonly Action<string> _toast;
        private TextField _text;
        private Label _problem;
        private KkButton _send;
        /// <summary>
        /// Starts at 0, which maps to "idea" until the segmented control reports another index.
        /// </summary>
        private int _kind;
        /// <summary>
        /// True only while a post is in flight; Send clears it after the await on both success and
        /// failure.
        /// </summary>
        private bool _busy;

        public FeedbackSheet(Action<string> toast) => _toast = toast;

        /// <summary>The single entry: remote session → the sheet; everyone else → the help link.</summary>
        public static void Open(Router router, Action<string> toast)
        {
            // Without a remote session no sheet is built and nothing is posted.
            if (!Session.SignedInRemote) { SupportLink.Open(); return; }
            router.Open(new FeedbackSheet(toast));
        }

        protected override void Build()
        {
            // With W = 420 and H = 300: px = (844 - 420) / 2 = 212, py = max(6, (330 - 300) / 2) =
            // 15; the Max keeps a taller panel at least 6 from the top.
            float px = (844 - W) / 2f, py = Mathf.Max(6f, (330 - H) / 2f);
            Panel.Add(Kk.Shadow(px, py, W, H, 24, 10, 0.6f));
            var panel = new KkBox(KkColors.BgSurface2, KkColors.BgDeep, 22, 90)
                .Stroke(KkColors.GlassStroke).Highlight(KkColors.Faint(0.12f));
            Kk.Abs(panel, px, py, W, H); panel.pickingMode = PickingMode.Position; Panel.Add(panel);

            var title = Kk.Text(Loc.Tr("feedback.title"), 19, KkFont.Title, KkColors.TextPrimary, TextAnchor.MiddleCenter);
            Kk.Abs(title, 20, 12, W - 40, 28); Kk.Fit(title, 11); panel.Add(title);
            var sub = Kk.Text(Loc.Tr("feedback.sub"), 11, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleCenter);
            Kk.Abs(sub, 20, 40, W - 40, 18); Kk.Fit(sub, 8); panel.Add(sub);

            var kind = new KkSegmented(new[] { Loc.Tr("feedback.idea"), Loc.Tr("feedback.problem"), Loc.Tr("feedback.other") },
                                       0, H, 30, i => _kind = i);
            Kk.Abs(kind, 60, 64, H, 36); panel.Add(kind);

            var field = Kk.Solid(KkColors.GlassFill, 14, KkColors.GlassStroke);
            Kk.Abs(field, 24, 106, W - 48, 112);
            _text = new TextField { multiline = true };
            _text.maxLength = MaxChars;
            Kk.Fill(_text); KkTextInput.StyleInput(_text);
            // The inner input element is looked up by USS class, and the styling is skipped when
            // it isn't found.
            var input = _text.Q(null, TextField.inputUssClassName);
            if (input != null)
            {
                input.style.unityTextAlign = Loc.IsRtl ? TextAnchor.UpperRight : TextAnchor.UpperLeft;
                input.style.whiteSpace = WhiteSpace.Normal;
                input.style.paddingTop = 8; input.style.paddingLeft = 10; input.style.paddingRight = 10;
            }
            _text.textEdition.placeholder = Loc.Tr("feedback.hint");
            // Any edit hides a shown problem message; the lambda reads _problem when it runs, and
            // _problem is assigned a few lines later.
            _text.RegisterValueChangedCallback(_ => Kk.Show(_problem, false));
            field.Add(_text); panel.Add(field);

            _problem = Kk.Text("", 11, KkFont.Body, KkColors.CoralLight, TextAnchor.MiddleCenter);
            Kk.Abs(_problem, 20, 222, W - 40, 18); Kk.Show(_problem, false); panel.Add(_problem);

            float bw = 150, gap = 12, by = 246;
            float x0 = 54;
            _send = new KkButton(Loc.Tr("feedback.send"), Send,
                fontSize: 14, font: KkFont.Body, cue: Cue.UiTap);
            var cancel = new KkButton(Loc.Tr("link.cancel"), () => Close(),
                ButtonStyle.Ghost, fontSize: 14, font: KkFont.Body, cue: Cue.UiBack);
            // Send sits at x0 + bw + gap = 216 and cancel at 54, both given to Kk.Dx before
            // placement.
            Kk.Abs(_send, Kk.Dx(x0 + bw + gap, bw, W), by, bw, 40); Kk.Abs(cancel, Kk.Dx(x0, bw, W), by, bw, 40);
            panel.Add(_send); panel.Add(cancel);
        }

        /// <summary>
        /// Shows the localized message for key, shakes it and plays a warning cue; used for local
        /// input errors and server failures alike.
        /// </summary>
        private void Problem(string key)
        {
            _problem.text = Loc.Tr(key); Kk.Show(_problem, true);
            KkMotion.Shake(_problem); Feedback.Play(Cue.Notice);
        }

        private async void Send()
        {
            // _busy and the disabled button together block a second post while the first is
            // awaiting.
            if (_busy) return;                                   // no silent double-post
            string text = (_text.value ?? "").Trim();
            // Trimmed text shorter than 2 characters is rejected, e.g. " a " becomes "a", length
            // 1.
            if (text.Length < 2) { Problem("feedback.empty"); return; }
            _busy = true; _send.Enabled = false;
            ApiResult r;
            try
            {
                // The category index is clamped to Kinds, and the platform is reduced to ios,
                // android or other.
                r = await Api.Post("/feedback", new Dictionary<string, object>
                {
                    ["category"] = Kinds[Mathf.Clamp(_kind, 0, Kinds.Length - 1)],
                    ["text"] = text,
                    ["appVersion"] = Application.version + " (" + 65 + ")",
                    ["platform"] = Application.platform == RuntimePlatform.IPhonePlayer ? "ios"
                                 : Application.platform == RuntimePlatform.Android ? "android" : "other",
                });
            }
            catch (Exception e) { Debug.LogException(e); r = new ApiResult(ApiFailure.Offline, 0); }
            // The button is re-enabled before branching, so the user can retry after any failure.
            _busy = false; _send.Enabled = true;
            if (r.Ok) { Feedback.Play(Cue.UiTap); Close(); _toast?.Invoke(Loc.Tr("feedback.sent")); }
            else
            {
                Debug.LogWarning("[Feedback] → " + r.Status + " " + r.Key);
                // Rate limiting, network failures and every other error each get their own
                // message; a thrown exception arrives here as a network failure with status 0.
                Problem(r.Failure == ApiFailure.RateLimited ? "feedback.too_many"
                      : r.IsNetwork ? "social.unreachable" : "feedback.failed");
            }
        }
    }
}
