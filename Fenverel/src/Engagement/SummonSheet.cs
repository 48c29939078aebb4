/*
 * Builds an invite sheet on a card with a status line, a number field and send button, and a
 * scrolling list of candidates grouped as recent, friends and majlis. Build lays out the controls,
 * then either adopts the fixture at once or starts the async Load, which fetches candidates for
 * the room. Either way, Adopt stores the candidates and Paint draws the rows. A list pill and the
 * number field both end in Call, which sends one invite at a time under the _busy guard and
 * reports success or a mapped failure in the status line. Invites that succeed by user id are kept
 * in _called, so later repaints show those rows as already called.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Social;
using UnityEngine;
using UnityEngine.UIElements;
namespace Fenverel.Engagement
{
    /// <summary>Summon sheet.</summary>
    /// <remarks>
    /// Invites a player to the room, either by the public number typed in or by picking someone
    /// from the recent, friends and majlis lists. A local fixture skips the fetch and the call.
    /// </remarks>
    public sealed class SummonSheet : SocialSheet
    {
        /// <summary>
        /// W and H set the card size, and W also drives the widths and horizontal offsets of the
        /// status line, field, button and list.
        /// </summary>
        const float W = 500f;
        const float H = 340f;
        readonly string _roomId;
        readonly SummonCandidates _fixture;
        SummonCandidates _candidates;
        Label _status;
        ScrollView _list;
        KkTextInput _number;
        bool _busy;
        /// <summary>
        /// Holds user ids invited successfully while this sheet lives. Only id-based calls add to
        /// it, so an invite by typed number never marks a list row.
        /// </summary>
        readonly HashSet<string> _called = new HashSet<string>();

        public SummonSheet(string roomId, SummonCandidates fixture = null)
        {
            _roomId = roomId;
            _fixture = fixture;
        }

        protected override void Build()
        {
            MakeCard(W, H, 25f);
            Title(Loc.Tr("notif.summon.title"), 12, 20);
            _status = Kk.Text("", 11, KkFont.Body, KkColors.Gold300);
            Kk.Abs(_status, 18, 44, W - 36, 18);
            Kk.Fit(_status);
            Card.Add(_status);

            _number = new KkTextInput(Loc.Tr("notif.summon.number"), "", Loc.Tr("notif.summon.number_hint"),
                300, true, maxLength: 16, keyboard: UnityEngine.TouchScreenKeyboardType.NumberPad);
            Kk.Abs(_number, Kk.Dx(182, 300, W), 62, 300, 80);
            Card.Add(_number);
            var send = new KkButton(Loc.Tr("notif.summon.send_number"), CallByNumber, ButtonStyle.Secondary,
                150, 44, 14, 13, KkFont.BodyBold);
            Kk.Abs(send, Kk.Dx(18, 150, W), 85, 150, 44);
            Card.Add(send);
            // Pressing submit on the field and tapping the send button both run CallByNumber.
            _number.Submitted += CallByNumber;

            _list = SocialUi.List(18, 146, W - 36, 180, W);
            Card.Add(_list);

            // With a fixture, the list fills at once and no fetch is made.
            if (_fixture != null) { Adopt(_fixture); return; }
            Load();
        }

        async void Load()
        {
            SummonCandidates c = null;
            try { c = await EngagementApi.Candidates(_roomId); }
            catch (Exception e) { Debug.LogWarning("[Summon] candidates: " + e.Message); }
            // The sheet may have closed during the await, and then nothing is drawn.
            if (!Open) return;
            // If the fetch threw, c is still null and an empty set is adopted, so the list shows
            // the empty message.
            Adopt(c ?? new SummonCandidates());
        }

        void Adopt(SummonCandidates c)
        {
            _candidates = c;
            Paint(true);
        }

        void Paint(bool animate)
        {
            var box = _list.contentContainer;
            box.Clear();
            int rowN = 0;
            bool any = false;
            // Sections are drawn in this fixed order, and a section with no players gets no
            // heading. rowN counts rows across all sections, so the rise delay keeps growing: the
            // third row overall starts after 0.06 seconds.
            foreach (var (title, players) in new[]
                     {
                         ("notif.summon.recent", _candidates.Recent),
                         ("notif.summon.friends", _candidates.Friends),
                         ("notif.summon.majlis", _candidates.Majlis),
                     })
            {
                if (players.Count == 0) continue;
                any = true;
                var head = Kk.Text(Loc.Tr(title), 12, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleRight);
                head.style.height = 24;
                head.style.flexShrink = 0;
                box.Add(head);
                foreach (var who in players)
                {
                    var row = Row(who);
                    box.Add(row);
                    if (animate) KkMotion.Rise(row, 0.03f * rowN++);
                }
            }
            // This runs only when all three lists are empty.
            if (!any) box.Add(SocialUi.Status(Loc.Tr("notif.summon.empty"), W - 36, 60));
        }

        VisualElement Row(SummonCandidate who)
        {
            var row = SocialUi.Row(44);
            var called = _called.Contains(who.UserId);
            // A row already called shows a disabled pill with no action.
            row.Add(SocialUi.Pill(Loc.Tr(called ? "notif.summon.called" : "notif.summon.call"),
                called ? null : () => Call(who.UserId, null, who.Name),
                !called));
            row.Add(SocialUi.Spacer());
            // The online label takes priority over the public number, and an offline player with
            // no public number gets no subtitle.
            var sub = who.Online ? Loc.Tr("notif.summon.online")
                : who.PublicId != null ? "#" + who.PublicId : null;
            var center = KkUi.Row(0);
            center.Add(SocialUi.Who(SocialUi.PlayerName(who.Name), sub, 220));
            center.Add(KkUi.Gap(8, 0));
            center.Add(SocialUi.Avatar(who.AvatarId, 32, who.Online));
            row.Add(center);
            return row;
        }

        void CallByNumber()
        {
            // Whitespace and all leading '#' characters are removed, so " #12345 " becomes
            // "12345". Anything shorter than three characters is rejected here with the not-found
            // message, and no request is sent.
            var raw = (_number.Value ?? "").Trim().TrimStart('#');
            if (raw.Length < 3)
            {
                _number.SetError(true, Loc.Tr("notif.summon.not_found"));
                Feedback.Play(Cue.Blocked);
                return;
            }
            _number.SetError(false, "");
            Call(null, raw, null);
        }

        async void Call(string userId, string publicId, string name)
        {
            // A second call while one is pending is dropped, not queued.
            if (_busy) return;
            _busy = true;
            try
            {
                bool ok; string toName; string fail;
                // In fixture mode the invite always succeeds and is labelled with the name, or
                // else the typed number.
                if (_fixture != null) { ok = true; toName = name ?? publicId; fail = null; }
                else (ok, toName, fail) = await EngagementApi.Summon(_roomId, userId, publicId);
                // If the sheet closed during the await, the status is left alone, and finally
                // still clears _busy.
                if (!Open) return;
                if (ok)
                {
                    if (userId != null) _called.Add(userId);
                    Feedback.Play(Cue.UiTap);
                    _status.style.color = KkColors.Gold300;
                    // The name returned by the server is preferred, with the name passed in as the
                    // fallback.
                    _status.text = Loc.Tr("notif.summon.sent", SocialUi.PlayerName(toName ?? name));
                    KkMotion.Pop(_status, 0, 0.85f);
                    // This repaints without animation so the newly called row flips to its called
                    // state.
                    Paint(false);
                }
                else
                {
                    Feedback.Play(Cue.Blocked);
                    _status.style.color = KkColors.StateDanger;
                    _status.text = Loc.Tr(MessageFor(fail));
                    KkMotion.Shake(_status);
                }
            }
            catch (Exception e) { Debug.LogWarning("[Summon] " + e.Message); }
            finally { _busy = false; }
        }

        /// <summary>
        /// Maps a server failure code to a localisation key. Host-only and private-only share one
        /// message, and an unknown or null code gets the generic failed message.
        /// </summary>
        public static string MessageFor(string key)
        {
            switch (key)
            {
                case "SUMMON_NOT_FOUND": return "notif.summon.not_found";
                case "SUMMON_ALREADY_SENT": return "notif.summon.already_sent";
                case "SUMMON_RATE_LIMITED": return "notif.summon.rate_limited";
                case "SUMMON_TARGET_BUSY": return "notif.summon.target_busy";
                case "SUMMON_ALREADY_IN_ROOM": return "notif.summon.in_room";
                case "BLOCKED": return "notif.summon.blocked";
                case "ROOM_FULL": return "notif.summon.full";
                case "SUMMON_HOST_ONLY":
                case "SUMMON_PRIVATE_ONLY": return "notif.summon.host_only";
                default: return "notif.summon.failed";
            }
        }
    }
}
