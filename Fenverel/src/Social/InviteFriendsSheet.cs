/*
 * Shows a card listing the player's friends with an invite pill per row, and sends invites to the
 * given room. Build creates the status label, list and empty label, then fills them from the
 * fixture, from a failed state when the social API is unavailable, or from an async friends fetch.
 * Adopt copies and sorts the list, and Paint rebuilds every row from _friends and _invited. A
 * successful invite goes through Reached, which records the user id and repaints so that row shows
 * as sent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.Core.Audio;
using Fenverel.Core.Net;
using Fenverel.Core.UI;

namespace Fenverel.Social
{
    /// <summary>
    /// Invite friends — pick one or more friends to invite to a room.
    /// opts: { roomId, titleKey, invite(userId)→Awaitable&lt;Res&lt;bool&gt;&gt;, emptyActionKey,
    /// whenEmpty(Action), fixture }. When the list is empty, whenEmpty (if given) is offered as a
    /// button that closes the sheet and runs it.
    /// </summary>
    public sealed class InviteFriendsSheet : SocialSheet
    {
        readonly string _roomId;
        readonly string _titleKey;
        readonly Func<string, Awaitable<Res<bool>>> _invite;
        readonly string _emptyActionKey;
        readonly Action _whenEmpty;
        readonly SocialFixture _fixture;
        /// <summary>
        /// User ids invited while this sheet exists; it outlives repaints, so rows keep their sent
        /// state when Paint rebuilds them.
        /// </summary>
        readonly HashSet<string> _invited = new HashSet<string>();
        List<FriendEntry> _friends;
        bool _failed;
        Label _status;
        ScrollView _list;
        Label _empty;

        public InviteFriendsSheet(string roomId, string titleKey = null,
            Func<string, Awaitable<Res<bool>>> invite = null, string emptyActionKey = null,
            Action whenEmpty = null, SocialFixture fixture = null)
        {
            _roomId = roomId;
            // A null key falls back to the default invite title.
            _titleKey = titleKey ?? "progress.friends.invite_title";
            _invite = invite;
            _emptyActionKey = emptyActionKey;
            _whenEmpty = whenEmpty;
            _fixture = fixture;
        }

        protected override void Build()
        {
            MakeCard(420, 320, 35);
            Title(T(_titleKey), 14, 22);
            // The status label, list and empty label are created before any data arrives because
            // Paint writes to all three.
            _status = Kk.Text("", 11, KkFont.Mono, KkColors.Gold300);
            Kk.Abs(_status, 18, 46, CardWidth - 36, 18);
            Kk.Fit(_status, 7);
            Card.Add(_status);
            _list = SocialUi.List(18, 70, CardWidth - 36, CardHeight - 84);
            Card.Add(_list);
            _empty = SocialUi.Status("…", CardWidth - 36, 60);
            Kk.Abs(_empty, 18, 120, CardWidth - 36, 60);
            Card.Add(_empty);
            // A fixture skips the network entirely; an unavailable API paints an empty list marked
            // failed.
            if (_fixture != null) Adopt(_fixture.Friends, false);
            else if (!SocialApi.Available) Adopt(null, true);
            else Load();
        }

        async void Load()
        {
            try
            {
                var res = await SocialApi.Friends();
                // If the sheet was closed during the await, the result is dropped.
                if (!Open) return;
                Adopt(res.Ok ? res.Value : null, !res.Ok);
            }
            catch (Exception e) { Debug.LogWarning("[Invite] " + e.Message); }
        }

        void Adopt(List<FriendEntry> friends, bool failed)
        {
            _failed = failed;
            // Copying keeps the sort from reordering the caller's list; null becomes an empty
            // list, so Paint never sees null.
            _friends = friends != null ? new List<FriendEntry>(friends) : new List<FriendEntry>();
            // Ascending by Presence; List.Sort is unstable, so friends with equal Presence may
            // come in any order.
            _friends.Sort((a, b) => a.Presence.CompareTo(b.Presence));
            Paint(animate: true);
        }

        void Paint(bool animate)
        {
            var content = _list.contentContainer;
            content.Clear();
            _status.style.color = _failed ? KkColors.StateDanger : KkColors.Gold300;
            // Status text is replaced only on failure; otherwise the last message, such as one set
            // by Reached, stays in place.
            if (_failed) _status.text = T("progress.friends.failed");
            Kk.Show(_empty, _friends.Count == 0);
            if (_friends.Count == 0)
            {
                _empty.text = T("progress.friends.invite_empty");
                // The name lookup keeps repeated paints from adding a second button; it appears
                // only when both the action and its label key are given.
                if (_whenEmpty != null && _emptyActionKey != null && Card.Q("empty-action") == null)
                {
                    var act = new KkButton(T(_emptyActionKey), () => { Close(); _whenEmpty(); },
                        kind: ButtonStyle.Ghost, width: 200, height: 40, fontSize: 13, cue: Cue.PanelOpen)
                    { name = "empty-action" };
                    // Centred horizontally: with a card 420 wide, x is (420 - 200) / 2 = 110.
                    Kk.Abs(act, (CardWidth - 200) / 2f, 196, 200, 40);
                    Card.Add(act);
                    KkMotion.PopButton(act);
                }
                return;
            }
            int made = 0;
            foreach (var f in _friends)
            {
                var row = SocialUi.Row(44);
                var friend = f;
                bool sent = _invited.Contains(f.UserId);
                // Sent rows get no action, so their pill cannot send again.
                row.Add(SocialUi.Pill(T(sent ? "progress.friends.sent" : "progress.friends.invite"),
                    sent ? null : () => Invite(friend), filled: !sent, height: 28, fontSize: 12, cue: Cue.PanelOpen));
                row.Add(SocialUi.Spacer());
                var who = KkUi.Row();
                who.Add(SocialUi.Who(f.Name ?? "—",
                    f.Online ? FriendPlaying.OnlineLine(f) : null, 220));
                who.Add(KkUi.Gap(8));
                who.Add(SocialUi.Avatar(f.AvatarId, 32, f.Online, 1f));
                row.Add(who);
                content.Add(row);
                // Rows rise one after another: the fifth row (made = 4) starts after 0.16 s.
                if (animate) KkMotion.Rise(row, 0.04f * made, rise: 10f, duration: 0.34f);
                made += 1;
            }
        }

        async void Invite(FriendEntry f)
        {
            if (_fixture != null)   // no network in the fixture: mark reached and move on
            {
                Reached(f);
                return;
            }
            try
            {
                // A supplied invite callback replaces SocialApi.Invite, and only the default path
                // uses _roomId.
                var res = _invite != null
                    ? await _invite(f.UserId)
                    : await SocialApi.Invite(f.UserId, _roomId);
                if (!Open) return;
                // An invite that was already sent counts as reached, just like a new one.
                if (res.Ok || res.Key == "INVITE_ALREADY_SENT")
                {
                    Reached(f);
                    return;
                }
                Feedback.Play(Cue.Blocked);
                _status.style.color = KkColors.StateDanger;
                // A low title takes precedence; next, no network or an unreachable server shows
                // the unreachable message, and anything else shows the generic failure.
                _status.text = T(res.Key == "TITLE_TOO_LOW" ? "title_gate.friend_low"
                    : res.IsNetwork
                    ? "social.unreachable" : "progress.friends.failed");
                KkMotion.Shake(_status);
            }
            catch (Exception e) { Debug.LogWarning("[Invite] send: " + e.Message); }
        }

        void Reached(FriendEntry f)
        {
            _invited.Add(f.UserId);
            Feedback.Play(Cue.Confirm);
            _status.style.color = KkColors.Gold300;
            _status.text = T("progress.friends.invited", f.Name ?? "—");
            KkMotion.Pop(_status, from: 0.85f);
            // Repainting without animation swaps this friend's pill to sent without replaying the
            // row entrance.
            Paint(animate: false);
        }
    }
}
