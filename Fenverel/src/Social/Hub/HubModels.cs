/*
 * The friends hub's records: the badge summary with its faces and the player's own room, a room
 * invite, and the direct-message threads with their messages. Plain mutable field bags filled by
 * HubJson or by the fixtures.
 */
using System;
using System.Collections.Generic;

namespace Fenverel.Social.Hub
{
    /// <summary>The hub's counts for Home and the tabs, my public number and my current room.</summary>
    public sealed class HubSummary
    {
        public int Friends;
        public int Online;
        public int Requests;
        public int Unread;
        public int UnreadConversations;
        public string PublicId;
        /// <summary>Null when I sit in no room.</summary>
        public HubRoom Room;
        public List<HubFace> Faces = new List<HubFace>();
    }

    /// <summary>One friend's face on the Home friends card.</summary>
    public sealed class HubFace
    {
        public string UserId;
        public string Name;
        public string AvatarId;
        public bool Online;
    }

    /// <summary>The room I am in, offered first when inviting a friend.</summary>
    public sealed class HubRoom
    {
        public string Id;
        public string Name;
        public string Code;
        public bool Private;
        public bool InMatch;
        public int SeatsFree;
    }

    /// <summary>A friend's invite into their room, joined by its code.</summary>
    public sealed class HubInvite
    {
        public string FromUserId;
        public string FromName;
        public string FromAvatar;
        public string RoomId;
        public string RoomName;
        public string Code;
    }

    /// <summary>The other side of a DM thread.</summary>
    public sealed class DmPeer
    {
        public string UserId;
        public string Name;
        public string AvatarId;
        public bool Online;
        public bool Vip;
    }

    public sealed class DmThread
    {
        public DmPeer Peer;
        public DirectMessage Last;
        public int Unread;
        /// <summary>False once the friendship is gone; the thread stays readable.</summary>
        public bool Friend;
    }

    /// <summary>
    /// One direct message. Pending and Failed are local send states; a message still pending has no
    /// server Id. ReadAt is null until the recipient has read it.
    /// </summary>
    public sealed class DirectMessage
    {
        public string Id;
        public string SenderId;
        public string RecipientId;
        public string Text;
        public DateTime CreatedAt;
        public DateTime? ReadAt;
        public string SenderName;
        public string SenderAvatar;
        public bool Pending;
        public bool Failed;

        /// <summary>The other party, seen from <paramref name="me"/>.</summary>
        public string PeerOf(string me) => SenderId == me ? RecipientId : SenderId;
    }

    public static class HubConfig
    {
        /// <summary>The quick-reply chips under a DM, as "friends_hub.quick." keys, in reading order.</summary>
        public static readonly string[] QuickKeys = { "play", "invite", "minute", "now", "later", "kafu" };
    }
}
