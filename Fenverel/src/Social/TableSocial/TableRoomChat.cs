/*
 * Shows room chat lines as short-lived bubbles at the table. The constructor subscribes to every
 * arriving line and follows the room. OnLine sends each line through the static Target, which
 * picks either a seat bubble or the single watcher bubble. ShowLine and ShowWatcherLine replace
 * any bubble already in that slot, animate the new one in, and schedule a fade-out after
 * LineMillis. Each scheduled callback checks that its bubble still owns the slot, so an old timer
 * cannot remove a newer bubble. Dispose must be called to detach the handler and leave the room.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Online;
using Fenverel.Social.RoomChat;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social.TableSocial
{
    /// <summary>Room chat at the table: one bubble per sender above her seat. Lines from
    /// other rooms, or from senders neither seated nor watching, are dropped.</summary>
    public sealed class TableRoomChat
    {
        /// <summary>Room a seat's bubble needs beside the seat before it flips to grow inward.</summary>
        public const float BubbleRoom = 170f;

        public readonly RoomChatBadge Badge;
        public string RoomId { get; private set; }

        readonly TableSocialController _s;
        readonly VisualElement _root;
        readonly Vector2[] _origins;
        readonly Vector2 _watcherAt;
        readonly float _watcherWidth;
        readonly Func<bool> _chatShown;
        readonly Func<string, bool> _isOtherWatcher;
        readonly VisualElement[] _lines;
        VisualElement _watcherLine;
        bool _disposed;

        public TableRoomChat(TableSocialController s, VisualElement root, Vector2[] origins,
            string roomId, Vector2 watcherAt, Func<bool> chatShown, float watcherWidth = 0f)
        {
            // A width of zero or less falls back to BubbleRoom + 40, which is 210.
            _watcherWidth = watcherWidth > 0f ? watcherWidth : BubbleRoom + 40f;
            _s = s;
            _root = root;
            _origins = origins;
            _watcherAt = watcherAt;
            _chatShown = chatShown;
            // The delegate is created once here rather than on every arriving line.
            _isOtherWatcher = IsOtherWatcher;
            _lines = new VisualElement[origins.Length];
            // An empty id becomes null, which makes Available false, skips following, and makes
            // Target drop every line.
            RoomId = string.IsNullOrEmpty(roomId) ? null : roomId;
            // The badge reads RoomId through a lambda, so it sees the id that UseDevRoom sets
            // later.
            Badge = new RoomChatBadge(() => RoomId);
            RoomChatStore.Arrived += OnLine;
            if (RoomId != null) RoomChatStore.Follow(RoomId, this);
        }

        /// <summary>Whether there is a room to chat in.</summary>
        public bool Available => RoomId != null;

        public void UseDevRoom(string roomId)
        {
            // The previous room is unfollowed only when the id actually changes; setting the same
            // id keeps the current follow.
            if (RoomId != null && RoomId != roomId)
                RoomChatStore.Unfollow(RoomId, this);
            RoomId = roomId;
            Badge.Paint();
        }

        /// <summary>Who a line belongs to — split from OnLine so it tests without building UI.
        /// A sender who is not at a seat resolves to the watcher line if she is another watcher.</summary>
        public static LineTarget Target(RoomChatLine line, string roomId,
            IReadOnlyList<SocialPerson> people, int firstOther, bool chatShown,
            Func<string, bool> isOtherWatcher, out int seat)
        {
            // Seat stays -1 for every result except Seat.
            seat = -1;
            // While chatShown is true, no line gets a bubble.
            if (line == null || roomId == null || line.RoomId != roomId || chatShown)
                return LineTarget.None;
            // The search starts at firstOther, clamped to zero, so seats below it are never
            // matched. If several seats share the sender's id, the last one wins.
            if (!string.IsNullOrEmpty(line.UserId) && people != null)
                for (var i = Math.Max(0, firstOther); i < people.Count; i++)
                    if (people[i]?.UserId == line.UserId) seat = i;
            if (seat >= 0) return LineTarget.Seat;
            // A sender who is not found at a seat goes to the watcher bubble only when she has an
            // id and isOtherWatcher accepts it.
            return isOtherWatcher != null && !string.IsNullOrEmpty(line.UserId) && isOtherWatcher(line.UserId)
                ? LineTarget.Watcher : LineTarget.None;
        }
        /// <summary>
        /// A 40-character text becomes its first 37 characters plus the ellipsis, 38 in all; text
        /// of exactly 38 characters is kept whole, and null becomes empty.
        /// </summary>
        public static string Clip(string text) => text == null ? "" : text.Length > RoomChatConfig.SeatLineChars ? text.Substring(0, 37) + "…" : text;

        /// <summary>
        /// True only while the roster tracks this room, lists the user, and the user is not the
        /// local one.
        /// </summary>
        bool IsOtherWatcher(string userId)
            => RoomSpectators.Tracks(RoomId) && RoomSpectators.Find(userId) != null && !RoomSpectators.IsMe(userId);

        void OnLine(RoomChatLine line)
        {
            if (_disposed) return;
            // People and FirstOther are read fresh for every line, so seat changes take effect at
            // once.
            switch (Target(line, RoomId, _s.People, _s.FirstOther, _chatShown(), _isOtherWatcher, out var seat))
            {
            case LineTarget.Seat:    ShowLine(seat, line.Text); break;
            case LineTarget.Watcher: ShowWatcherLine(line.Name, line.Text); break;
            }
        }

        public void ShowLine(int seat, string text)
        {
            if (_disposed || seat < 0 || seat >= _lines.Length) return;
            // Any bubble this seat is still showing is removed at once, with its tweens stopped,
            // before the new one is built.
            Drop(_lines[seat]);
            text = Clip(text);
            var origin = _origins[seat];
            // The bubble starts at origin.x + 70 and needs BubbleRoom beside it. Example: origin.x
            // 650 gives 890, which is over 844, so the bubble is anchored with right = 164; its
            // right edge then sits at origin.x + 30 and it grows leftward, and the small corner
            // moves to the bottom right.
            var overflows = origin.x + 70f + BubbleRoom > 844f;
            var bubble = Kk.Box("chat-line");
            bubble.style.backgroundColor = Color.white;
            bubble.style.borderTopLeftRadius = 14f;
            bubble.style.borderTopRightRadius = 14f;
            bubble.style.borderBottomRightRadius = overflows ? 4f : 14f;
            bubble.style.borderBottomLeftRadius = overflows ? 14f : 4f;
            bubble.style.paddingLeft = 10f;
            bubble.style.paddingRight = 10f;
            bubble.style.paddingTop = 5f;
            bubble.style.paddingBottom = 6f;
            bubble.style.maxWidth = 200f;
            bubble.style.flexDirection = FlexDirection.Row;
            bubble.style.alignItems = Align.Center;
            bubble.pickingMode = PickingMode.Ignore;
            var label = Kk.Text(text, 12f, KkFont.Body, KkColors.TextInverse,
                TextAnchor.MiddleRight, true);
            label.languageDirection = Loc.IsRtl ? LanguageDirection.RTL : LanguageDirection.LTR;
            label.style.flexShrink = 1f;
            bubble.Add(label);
            bubble.style.position = Position.Absolute;
            bubble.style.top = origin.y + 2f;
            if (overflows)
                bubble.style.right = 844f - (origin.x + 30f);
            else
                bubble.style.left = origin.x + 70f;
            _root.Add(bubble);
            _lines[seat] = bubble;
            // Fades in and rises from 6 px below over 0.14 s.
            KkMotion.Opacity(bubble, 0f, 1f, 0.14f, 0f, Ease.OutCubic);
            KkMotion.Translate(bubble, new Vector2(0f, 6f), Vector2.zero, 0.14f, 0f, Ease.OutCubic);
            bubble.schedule.Execute(() =>
            {
                // A bubble replaced in the meantime no longer owns the slot, so this old timer
                // leaves the newer bubble alone.
                if (_lines[seat] != bubble) return;
                _lines[seat] = null;
                FadeOut(bubble);
            }).StartingIn(LineMillis);
        }

        public void ShowWatcherLine(string name, string text)
        {
            if (_disposed) return;
            // Only one watcher bubble exists at a time, whoever sent the line.
            Drop(_watcherLine);
            text = Clip(text);
            var bubble = Kk.Box("watcher-line");
            bubble.style.backgroundColor = Color.white;
            bubble.style.borderTopLeftRadius = 4f;
            bubble.style.borderTopRightRadius = 14f;
            bubble.style.borderBottomRightRadius = 14f;
            bubble.style.borderBottomLeftRadius = 14f;
            bubble.style.paddingLeft = 10f;
            bubble.style.paddingRight = 10f;
            bubble.style.paddingTop = 4f;
            bubble.style.paddingBottom = 6f;
            bubble.style.maxWidth = _watcherWidth;
            bubble.style.flexDirection = FlexDirection.Column;
            bubble.pickingMode = PickingMode.Ignore;
            var align = Loc.IsRtl ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft;
            // A small dimmed header names the sender above the text.
            var who = Kk.Text(Loc.Tr("spectate.line_from", SocialUi.PlayerName(name)),
                9f, KkFont.Body, KkColors.WithAlpha(KkColors.TextInverse, 0.6f), align, false);
            who.languageDirection = Loc.IsRtl ? LanguageDirection.RTL : LanguageDirection.LTR;
            bubble.Add(who);
            var label = Kk.Text(text, 12f, KkFont.Body, KkColors.TextInverse, align, true);
            label.languageDirection = Loc.IsRtl ? LanguageDirection.RTL : LanguageDirection.LTR;
            label.style.flexShrink = 1f;
            bubble.Add(label);
            bubble.style.position = Position.Absolute;
            bubble.style.left = _watcherAt.x;
            bubble.style.top = _watcherAt.y;
            _root.Add(bubble);
            _watcherLine = bubble;
            KkMotion.Opacity(bubble, 0f, 1f, 0.14f, 0f, Ease.OutCubic);
            // Slides down from 6 px above, the opposite direction to seat bubbles.
            KkMotion.Translate(bubble, new Vector2(0f, -6f), Vector2.zero, 0.14f, 0f, Ease.OutCubic);
            bubble.schedule.Execute(() =>
            {
                if (_watcherLine != bubble) return;
                _watcherLine = null;
                FadeOut(bubble);
            }).StartingIn(LineMillis);
        }

        /// <summary>
        /// Each bubble stays up 4 seconds before fading.
        /// </summary>
        static long LineMillis => 4000L;

        static void Drop(VisualElement old)
        {
            if (old == null) return;
            // Stop the old fade before RemoveFromHierarchy: a tween still running
            // would mutate a detached label and disturb whatever tweens take over.
            KkMotion.StopAll(old);
            old.RemoveFromHierarchy();
        }

        static void FadeOut(VisualElement e)
        {
            // Starts from the current resolved opacity, so a bubble still fading in does not jump.
            var t = KkMotion.Opacity(e, e.resolvedStyle.opacity, 0f, 0.14f, 0f, Ease.OutCubic);
            t.OnComplete(e, x => x.RemoveFromHierarchy());
        }

        public void Dispose()
        {
            // Repeat calls do nothing; after this, OnLine and both Show methods return early.
            if (_disposed) return;
            _disposed = true;
            RoomChatStore.Arrived -= OnLine;
            if (RoomId != null) RoomChatStore.Unfollow(RoomId, this);
        }

        /// <summary>Who a scene line belongs to. Seat wins: a sender who later
        /// took a chair is her player, not a watcher.</summary>
        public enum LineTarget { None, Seat, Watcher }
    }
}
