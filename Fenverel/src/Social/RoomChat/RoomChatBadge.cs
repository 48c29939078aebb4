/*
 * The room chat's unread count as a small badge, and the header button that opens the chat with
 * that badge on its corner. Both repaint from RoomChatStore.Changed while on a panel.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Social.Hub;
using UnityEngine.UIElements;

namespace Fenverel.Social.RoomChat
{
    /// <summary>Absolutely placed by its owner; hidden while nothing is unread.</summary>
    public sealed class RoomChatBadge : VisualElement
    {
        readonly Func<string> _roomId;

        /// <summary>The room is read on every paint, so a room set later is followed.</summary>
        public RoomChatBadge(Func<string> roomId)
        {
            _roomId = roomId;
            name = "room-chat-badge";
            style.position = Position.Absolute;
            pickingMode = PickingMode.Ignore;
            RegisterCallback<AttachToPanelEvent>(_ => { RoomChatStore.Changed += OnChanged; Paint(); });
            RegisterCallback<DetachFromPanelEvent>(_ => RoomChatStore.Changed -= OnChanged);
            Paint();
        }

        void OnChanged(string roomId) { if (roomId == _roomId()) Paint(); }

        public void Paint()
        {
            var n = RoomChatStore.Unread(_roomId());
            Clear();
            Add(HubLook.Badge(n));
            Kk.Show(this, n > 0);
        }
    }

    /// <summary>The waiting room's chat button.</summary>
    public sealed class RoomChatButton : VisualElement
    {
        public RoomChatButton(string roomId, Action onOpen)
        {
            name = "room-chat-button";
            style.width = 36;
            style.height = 36;
            style.flexShrink = 0;
            Add(new KkIconButton("chat", 18, onOpen, 36, 12, Cue.UiTap));
            var badge = new RoomChatBadge(() => roomId);
            badge.style.left = 24;
            badge.style.top = -4;
            Add(badge);
        }
    }
}
