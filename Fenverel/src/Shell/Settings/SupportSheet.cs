/*
 * Renders the support-ticket sheet and sends its contents. Open only builds the sheet for remotely
 * signed-in players. Build lays out the topic chips, the text well, a hidden problem label and the
 * Send and Cancel buttons. Pick stores the chosen index in _topic and restyles every chip. Send
 * reads _topic and the trimmed text, uses _busy to block a second submit, posts to /feedback, and
 * either closes with a toast or shows an inline problem through the same label that Pick and any
 * text edit hide again.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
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
    /// <summary>Support ticket sheet: the player picks a topic, describes the problem and sends it to the feedback endpoint as a `kind:"support"` ticket with its `topic`.</summary>
    public sealed class SupportSheet : Sheet
    {
        /// <summary>Topic ids sent with the ticket; must match the server's list.</summary>
        public static readonly string[] Topics = { "account", "payment", "vip", "gameplay", "connection", "report", "other" };

        /// <summary>
        /// The shadow and the panel box are both sized from W and H, and the same W is passed to
        /// every Kk.Dx call, so changing these keeps the layout matched.
        /// </summary>
        const float W = 456f, H = 318f;
        const int MaxChars = 1000;

        /// <summary>
        /// Indexed the same way as Topics, so _chips[i] and Topics[i] always describe the same
        /// topic; Pick restyles through this array.
        /// </summary>
        readonly VisualElement[] _chips = new VisualElement[Topics.Length];
        readonly Action<string> _toast;

        TextField _text;
        Label _problem;
        KkButton _send;
        /// <summary>
        /// -1 means no topic chosen yet; Send refuses to post until Pick sets a real index.
        /// </summary>
        int _topic = -1;
        /// <summary>
        /// True only while the request is in flight, so a second tap on Send does nothing until the
        /// first one finishes.
        /// </summary>
        bool _busy;

        /// <summary>DEV — open with a chip already picked.</summary>
        public int DevTopic = -1;

        /// <summary>
        /// The callback runs only after a successful send. It may be null, because it is invoked
        /// with ?.
        /// </summary>
        public SupportSheet(Action<string> toast) => _toast = toast;

        /// <summary>Signed out: opens the external support link instead of the sheet.</summary>
        public static void Open(Router router, Action<string> toast)
        {
            // Signed-out players never get the sheet, so Send only ever runs with a remote
            // session.
            if (!Session.SignedInRemote) { SupportLink.Open(); return; }
            router.Open(new SupportSheet(toast));
        }

        protected override void Build()
        {
            // The shadow and the panel receive the same first position argument and the same
            // sizes, so the shadow stays lined up behind the box.
            var main = 194f;
            // Shadow first so it lands BEHIND the panel (added later).
            Panel.Add(Kk.Shadow(main, 12f, W, H, 24f, 10f, 0.6f, 0));
            var panel = new KkBox(KkColors.BgSurface2, KkColors.BgDeep, radius: 22f, angleDegrees: 90f, radial: false)
                .Stroke(KkColors.GlassStroke, 1f).Highlight(KkColors.Faint(0.12f));
            Kk.Abs(panel, main, 12f, W, H);
            // Position picking lets the panel itself take pointer events, so taps inside it hit
            // the panel and not what lies beneath.
            panel.pickingMode = PickingMode.Position;
            Panel.Add(panel);

            var title = Kk.Text(Loc.Tr("support.title"), 19, KkFont.BodyBlack, KkColors.TextPrimary, align: TextAnchor.MiddleCenter);
            Kk.Abs(title, 20, 10, 416, 28);
            Kk.Fit(title, 11);
            panel.Add(title);

            var mine = Kk.Text(Loc.Tr("support.mine"), 11, KkFont.BodyBold, KkColors.Gold300, align: TextAnchor.MiddleCenter);
            Kk.Abs(mine, Kk.Dx(14, 80, W), 14, 80, 22);
            // The router is copied before Close() and the push goes through that copy after
            // closing; router?. skips the push when there is no router.
            Kk.Tap(mine, () => { var router = Router; Close(); router?.Push(new MySupportScreen()); }, Cue.UiToggle);
            panel.Add(mine);

            var pick = Kk.Text(Loc.Tr("support.pick"), 11, KkFont.BodyMedium, KkColors.TextSecondary, align: TextAnchor.MiddleCenter);
            Kk.Abs(pick, 20, 38, 416, 18);
            Kk.Fit(pick, 8);
            panel.Add(pick);

            var grid = KkUi.Row(0, Align.Center);
            // Wraps to a second row so a chip never squashes its own words.
            grid.style.flexWrap = Wrap.Wrap;
            grid.style.justifyContent = Justify.Center;
            // In right-to-left locales the chip order is reversed, so the first topic starts on
            // the right.
            if (Loc.IsRtl) grid.style.flexDirection = FlexDirection.RowReverse;
            Kk.Abs(grid, 18, 60, 420, 74);
            for (int i = 0; i < Topics.Length; i++)
            {
                int index = i;   // per-iteration copy for the lambda
                var chip = Kk.Solid(KkColors.GlassFill, 14, KkColors.GlassStroke, 1f);
                chip.name = "topic-" + Topics[i];
                chip.style.height = 30;
                chip.style.paddingLeft = 12; chip.style.paddingRight = 12;
                chip.style.marginLeft = 3; chip.style.marginRight = 3; chip.style.marginBottom = 6;
                chip.style.justifyContent = Justify.Center;
                var csub = Kk.Text(Loc.Tr("support.topic." + Topics[i]), 12, KkFont.BodyBold, KkColors.TextPrimary, align: TextAnchor.MiddleCenter);
                chip.Add(csub);
                // Each chip passes its own index, so tapping the third chip calls Pick(2) and
                // later sends Topics[2], "vip".
                Kk.Tap(chip, () => Pick(index));
                _chips[i] = chip;
                grid.Add(chip);
            }
            panel.Add(grid);

            _text = new TextField { multiline = true };
            // The field stops accepting input at MaxChars characters, so the posted body can never
            // be longer than 1000 before trimming.
            _text.maxLength = MaxChars;
            var well = Kk.Solid(KkColors.GlassFill, 14, KkColors.GlassStroke, 1f);
            Kk.Abs(well, 24, 140, 408, 100);
            Kk.Fill(_text);
            KkTextInput.StyleInput(_text, 14, ltr: false);
            // The inner input element is looked up by its USS class. If the query finds nothing,
            // the alignment and padding tweaks are skipped and the field keeps its default
            // styling.
            var innerText = _text.Q(null, TextField.inputUssClassName);
            if (innerText != null)
            {
                innerText.style.unityTextAlign = Loc.IsRtl ? TextAnchor.UpperRight : TextAnchor.UpperLeft;
                // Normal white-space lets long lines wrap inside the 408-wide well instead of
                // running off to one side.
                innerText.style.whiteSpace = WhiteSpace.Normal;
                innerText.style.paddingTop = 8; innerText.style.paddingLeft = 10; innerText.style.paddingRight = 10;
            }
            _text.textEdition.placeholder = Loc.Tr("support.hint");
            // Any edit hides a shown problem, so an error such as the empty-text warning goes away
            // as soon as the player starts typing.
            _text.RegisterValueChangedCallback(_ => Kk.Show(_problem, false));
            well.Add(_text);
            panel.Add(well);

            // The label starts empty and hidden; Problem fills in its text and shows it.
            _problem = Kk.Text("", 11, KkFont.BodyBold, KkColors.CoralLight, align: TextAnchor.MiddleCenter);
            Kk.Abs(_problem, 20, 244, 416, 18);
            Kk.Show(_problem, false);
            panel.Add(_problem);

            // Cancel is placed at bx = 62, and Send at 62 + 160 + 12 = 234, one button width plus
            // the gap further along. Both positions go through Kk.Dx with the panel width.
            const float bw = 160f, gap = 12f, bx = 62f;
            _send = new KkButton(Loc.Tr("support.send"), Send, ButtonStyle.Primary, bw, 40f, font: KkFont.BodyHeavy,
                cue: Cue.UiTap);
            var cancel = new KkButton(Loc.Tr("link.cancel"), () => Close(), ButtonStyle.Ghost, bw, 40f, cue: Cue.UiBack);
            Kk.Abs(_send, Kk.Dx(bx + bw + gap, bw, W), 266, bw, 40f);
            Kk.Abs(cancel, Kk.Dx(bx, bw, W), 266, bw, 40f);
            panel.Add(_send);
            panel.Add(cancel);

            // This runs last, because Pick indexes _chips and the chips must exist first.
            if (DevTopic >= 0) Pick(DevTopic);
        }

        /// <summary>
        /// Clears the problem label, then colours only the chip at index and resets all the others.
        /// An index of -1 resets every chip and plays no animation.
        /// </summary>
        void Pick(int index)
        {
            _topic = index;
            Kk.Show(_problem, false);
            for (int i = 0; i < _chips.Length; i++)
            {
                bool on = i == index;
                _chips[i].style.backgroundColor = on ? KkColors.Coral : KkColors.GlassFill;
                Kk.Border(_chips[i], on ? KkColors.CoralLight : KkColors.GlassStroke);
            }
            if (index >= 0) KkMotion.ScaleTo(_chips[index], 0.9f, 1f, 0.3f, ease: Ease.OutBack);
        }

        /// <summary>
        /// The message stays visible until the next Pick or text edit hides it. The shake and the
        /// warning cue draw attention to each new problem.
        /// </summary>
        void Problem(string key)
        {
            _problem.text = Loc.Tr(key);
            Kk.Show(_problem, true);
            KkMotion.Shake(_problem, 4f, times: 3);
            Feedback.Play(Cue.Notice);
        }

        async void Send()
        {
            // Checks run in this order: busy, then topic, then text. The topic error is shown
            // first even when the text is also empty.
            if (_busy) return;
            if (_topic < 0) { Problem("support.no_topic"); return; }
            // A null value counts as empty, and trimming makes whitespace-only input fail. For
            // example "  a " becomes "a", length 1, and gets support.empty, while "ok" passes.
            string body = (_text.value ?? "").Trim();
            if (body.Length < 2) { Problem("support.empty"); return; }

            // The flag is set and the button disabled before the await, so no second request can
            // start while this one is pending.
            _busy = true; _send.Enabled = false;
            ApiResult result;
            try
            {
                // The topic is sent as its id from Topics, not its localized label. The platform
                // is "ios", "android" or "other" for any other runtime.
                result = await Api.Post("/feedback", new Dictionary<string, object>
                {
                    ["category"] = "problem",
                    ["kind"] = "support",
                    ["topic"] = Topics[_topic],
                    ["text"] = body,
                    ["appVersion"] = Application.version + " (" + 65 + ")",
                    ["platform"] = Application.platform == RuntimePlatform.IPhonePlayer ? "ios"
                                 : Application.platform == RuntimePlatform.Android ? "android" : "other"
                }, default);
            }
            catch (Exception e) { Debug.LogException(e); result = new ApiResult(ApiFailure.Offline, 0, null, null); }

            // This runs after both paths, because a thrown exception is logged and turned into a
            // Network failure result, so the button is always enabled again.
            _busy = false; _send.Enabled = true;
            if (result.Ok)
            {
                Feedback.Play(Cue.UiTap);
                Close();
                // The toast is raised after Close, so it is shown after the sheet is closed.
                _toast?.Invoke(Loc.Tr("support.sent"));
            }
            else
            {
                Debug.LogWarning($"[Support] → {result.Status} {result.Key}");
                // RateLimited is checked first and network failures second; any other failure
                // falls back to the generic feedback.failed message.
                Problem(result.Failure == ApiFailure.RateLimited ? "feedback.too_many"
                      : result.IsNetwork ? "social.unreachable" : "feedback.failed");
            }
        }
    }
}
