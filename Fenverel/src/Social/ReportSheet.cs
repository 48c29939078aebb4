/*
 * Builds a modal sheet for reporting a player, group, table or chat message and sends the report.
 * Build lays out an avatar header, one tappable row per reason, a 200-character note field and
 * Cancel/Send buttons. Pick records the chosen reason, restyles every row and enables Send. Send
 * posts the report through SocialApi, passing the message id only in the slot that matches the
 * kind. It then hands success or a rate limit to Done, which closes the sheet with a toast, and
 * shows any other failure as a toast. Res<T> carries the service result that Send inspects.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social
{
    /// <summary>
    /// The report sheet: a list of reasons and a short details box. It reports a
    /// player, a majlis, a table or a chat line, and sends the report to the server.
    /// </summary>
    public sealed class ReportSheet : SocialSheet
    {
        /// <summary>What is being reported: a player, a majlis, a table or a chat line.</summary>
        public enum Kind { Player, Majlis, ChatLine, Table, DirectMessage, RoomChatLine }

        private readonly string _userId;
        private readonly string _name;
        private readonly string _avatar;
        private readonly Kind _kind;
        private readonly string _messageId;
        /// <summary>
        /// When true, Send never contacts the server: it closes the sheet and shows the sent toast
        /// as if the report succeeded.
        /// </summary>
        private readonly bool _fixture;
        private ReportReason? _reason;
        /// <summary>
        /// Set while a report request is awaiting, so a second tap on Send does nothing until the
        /// first one finishes.
        /// </summary>
        private bool _sending;
        /// <summary>
        /// Indexed by the reason's integer value, not by display position, so Pick can turn an
        /// index back into a reason; entries for reasons not offered stay null.
        /// </summary>
        private readonly VisualElement[] _rows = new VisualElement[5];
        private TextField _details;
        private KkButton _send;

        public ReportSheet(string userId, string name, string avatarId, Kind kind,
                           string chatMessageId = null, bool fixture = false)
        {
            _userId = userId;
            _name = name;
            _avatar = avatarId;
            _kind = kind;
            _messageId = chatMessageId;
            _fixture = fixture;
        }

        /// <summary>
        /// The three message kinds count as written content, which changes the reason list, the
        /// text-key prefix and the sent toast key.
        /// </summary>
        private bool Written => _kind == Kind.ChatLine || _kind == Kind.DirectMessage || _kind == Kind.RoomChatLine;

        /// <summary>
        /// Written kinds drop VoiceAbuse, so a chat report shows four rows instead of five; a new
        /// array is built on each read.
        /// </summary>
        private ReportReason[] Reasons => Written
            ? new[] { ReportReason.Abuse, ReportReason.Cheating, ReportReason.BadProfile, ReportReason.Other }
            : new[] { ReportReason.Abuse, ReportReason.Cheating, ReportReason.BadProfile, ReportReason.VoiceAbuse, ReportReason.Other };

        /// <summary>
        /// Joined with the reason's wire string to form each row's label key.
        /// </summary>
        private string ReasonsKey => Written ? "chat.reasons." : "social.reasons.";

        protected override void Build()
        {
            MakeCard(564f, 286f, 52f);

            // Title + avatar header.
            var head = KkUi.Row(0f);
            KkUi.Place(head, 292, 18, 250, 34, 564);
            head.style.justifyContent = Justify.FlexEnd;
            var title = Kk.Text(T("social.report_title", SocialUi.PlayerName(_name)), 22f, KkFont.BodyBold, align: TextAnchor.MiddleRight);
            title.style.width = 206f;
            title.style.height = 32f;
            Kk.Fit(title, 11.0f);
            head.Add(title);
            head.Add(KkUi.Gap(8));
            head.Add(SocialUi.Avatar(_avatar, 32f));
            Card.Add(head);

            // Counts display position separately from the reason value, so rows stack without
            // gaps: the fourth row (slot 3) lands at y 60 + 3 * 39 = 177.
            int slot = 0;
            foreach (var reason in Reasons)
            {
                var r = reason;
                var row = Kk.Solid(KkColors.GlassFill, 12f, KkColors.GlassStroke);
                KkUi.Place(row, 292, 60 + slot * 39, 250, 32, 564);
                KkUi.FigmaRow(row);
                row.style.alignItems = Align.Center;
                row.style.paddingLeft = 10f;
                row.style.paddingRight = 10f;
                var label = Kk.Text(T(ReasonsKey + ReportReasons.Wire(r)), 12f, KkFont.Body,
                                    align: TextAnchor.MiddleRight);
                label.style.flexGrow = 1f;
                label.style.height = 30f;
                Kk.Fit(label, 8.0f);
                row.Add(label);
                row.Add(KkUi.Gap(8));
                var radio = Kk.Solid(new Color(0, 0, 0, 0), 8f, KkColors.TextSecondary, 1.5f);
                radio.name = "radio";
                radio.style.width = 16f;
                radio.style.height = 16f;
                radio.style.alignItems = Align.Center;
                radio.style.justifyContent = Justify.Center;
                var dot = Kk.Solid(KkColors.StateDanger, 4f);
                dot.name = "dot";
                dot.style.width = 8f;
                dot.style.height = 8f;
                // The dot stays hidden until Pick selects this row.
                dot.style.opacity = 0f;
                radio.Add(dot);
                row.Add(radio);
                Kk.Tap(row, () => Pick(r));
                // Stored at the reason's integer value so Pick can find the row again.
                _rows[(int)r] = row;
                Card.Add(row);
                slot++;
            }

            var detailsLabel = Kk.Text(T("social.report_details"), 13f, KkFont.BodyMedium, KkColors.TextSecondary,
                                       align: TextAnchor.MiddleRight);
            // Left column at x 22 holds the note and the buttons, while the reason rows sit in the
            // right column at x 292; both are 250 wide.
            KkUi.Place(detailsLabel, 22, 18, 250, 20, 564);
            Card.Add(detailsLabel);
            var details = Kk.Solid(KkColors.GlassFill, 12f, KkColors.GlassStroke);
            KkUi.Place(details, 22, 46, 250, 96, 564);
            _details = new TextField { maxLength = 200, multiline = true };
            _details.textEdition.placeholder = T("social.report_hint");
            _details.textEdition.hidePlaceholderOnFocus = false;
            Kk.Abs(_details, 8f, 6f, 234, 84);
            _details.style.whiteSpace = WhiteSpace.Normal;
            KkTextInput.StyleInput(_details, 12f, ltr: false);
            details.Add(_details);
            Card.Add(details);

            float reviewY = 152f;
            var review = Kk.Text(T("social.report_review"), 10f, KkFont.BodyMedium, KkColors.TextSecondary,
                                 align: TextAnchor.MiddleRight);
            KkUi.Place(review, 22, reviewY, 250, 18, 564);
            Kk.Fit(review, 7.0f);
            Card.Add(review);

            var actions = KkUi.Row(0f);
            KkUi.Place(actions, 22, 226, 250, 40, 564);
            actions.style.justifyContent = Justify.SpaceBetween;
            actions.Add(new KkButton(T("social.cancel"), () => Close(), width: 121, height: 40, fontSize: 14,
                                     font: KkFont.BodyMedium));
            _send = new KkButton(T("social.report_send"), Send, ButtonStyle.DangerOutline, 121, 40, 14);
            // Send stays disabled until Pick is called, so a report always has a reason.
            _send.Enabled = false;
            actions.Add(_send);
            Card.Add(actions);
        }

        private void Pick(ReportReason r)
        {
            _reason = r;
            for (int i = 0; i < _rows.Length; i++)
            {
                var row = _rows[i];
                if (row == null) continue;
                // A row is on when its index equals the chosen reason's value. Only that row gets
                // the danger tint, the thicker border and a visible dot, and only it bounces.
                bool on = (ReportReason)i == r;
                row.style.backgroundColor = on ? KkColors.Hex(0xE0483E, 0.14f) : KkColors.GlassFill;
                Kk.Border(row, on ? KkColors.StateDanger : KkColors.GlassStroke, on ? 1.5f : 1f);
                var radio = row.Q("radio");
                Kk.Border(radio, on ? KkColors.StateDanger : KkColors.TextSecondary, 1.5f);
                radio.Q("dot").style.opacity = on ? 1f : 0f;
                if (on) KkMotion.Bounce(radio, 0.2f);
            }
            // Re-enabled on every pick; Send itself still checks _reason and _sending.
            _send.Enabled = true;
        }

        private async void Send()
        {
            // Ignores taps before a reason is picked or while a request is in flight.
            if (_reason == null || _sending) return;
            // Both local paths close the sheet. A fixture shows the sent toast, and a missing
            // server shows the unreachable toast.
            if (_fixture || !SocialApi.Available)
            {
                // Fixture or no server: finish locally.
                Done(_fixture ? (Written ? "chat.report_sent" : "social.report_sent") : "social.unreachable");
                return;
            }
            _sending = true;
            _send.Enabled = false;
            try
            {
                // At most one message id is non-null, chosen by kind. Player, Majlis and Table
                // pass none, so they are reported by user id and note alone.
                var sent = await SocialApi.Report(_userId, ReportReasons.Wire(_reason.Value), _details.value,
                                                  chatMessageId: _kind == Kind.ChatLine ? _messageId : null,
                                                  directMessageId: _kind == Kind.DirectMessage ? _messageId : null,
                                                  roomChatMessageId: _kind == Kind.RoomChatLine ? _messageId : null);
                // If the sheet was closed while awaiting, stop here without touching its elements.
                if (!Open) return;
                _sending = false;
                // A rate limit closes the sheet just like success, but with the limited toast.
                if (sent.Ok) Done(Written ? "chat.report_sent" : "social.report_sent");
                else if (sent.Failure == Fenverel.Core.Net.ApiFailure.RateLimited) Done("chat.report_limited");
                else
                {
                    // Any other failure keeps the sheet open and re-enables Send for a retry.
                    // Offline or Timeout shows the unreachable toast; anything else shows the
                    // generic failure toast.
                    _send.Enabled = true;
                    Feedback.Play(Cue.InvalidInput);
                    Toast(T(sent.IsNetwork() ? "social.unreachable" : "social.failed"));
                }
            }
            catch (Exception ex)
            {
                // A thrown exception restores the button and logs the message, but shows no toast.
                _sending = false;
                _send.Enabled = true;
                Debug.LogWarning("[Report] " + ex.Message);
            }
        }

        private void Done(string key)
        {
            // Router is read before Close. The toast appears only if a top screen exists
            // afterwards, and it goes on that screen's root.
            var router = Router;
            Close();
            Feedback.Play(Cue.BintReveal);
            if (router.Top != null) KkToast.Show(router.Top.Root, T(key));
        }
    }

    internal static class ResExtensions
    {
        /// <summary>
        /// Counts as a network failure only for Offline or Timeout.
        /// </summary>
        public static bool IsNetwork<T>(this Res<T> r)
            => r.Failure == Fenverel.Core.Net.ApiFailure.Offline || r.Failure == Fenverel.Core.Net.ApiFailure.Timeout;
    }

    /// <summary>A service result: a value, or an <see cref="Fenverel.Core.Net.ApiFailure"/> with a key.</summary>
    public readonly struct Res<T>
    {
        /// <summary>
        /// True only when the value constructor was used.
        /// </summary>
        public readonly bool Ok;
        public readonly T Value;
        public readonly Fenverel.Core.Net.ApiFailure Failure;
        public readonly string Key;

        public Res(T value)
        {
            Ok = true; Value = value; Failure = Fenverel.Core.Net.ApiFailure.None; Key = null;
        }

        public Res(Fenverel.Core.Net.ApiFailure failure, string key)
        {
            Ok = false; Value = default; Failure = failure; Key = key;
        }

        /// <summary>
        /// Always builds a failed result: a failure of None becomes Server, so From never yields
        /// Ok; a result with Offline keeps Offline along with its key.
        /// </summary>
        public static Res<T> From(Fenverel.Core.Net.ApiResult r)
            => new Res<T>(r.Failure == Fenverel.Core.Net.ApiFailure.None
                ? Fenverel.Core.Net.ApiFailure.Server : r.Failure, r.Key);

        public bool IsNetwork => Failure == Fenverel.Core.Net.ApiFailure.Offline
                                 || Failure == Fenverel.Core.Net.ApiFailure.Timeout;
    }

}
