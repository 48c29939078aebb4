/*
 * Turns the hub's JSON (the /friends/hub summary, DM threads and messages, and the /social invite
 * push) into the hub records. Like SocialJson, a row missing a required field gives null, which
 * callers drop.
 */
using System.Collections.Generic;
using Fenverel.Core.Json;

namespace Fenverel.Social.Hub
{
    /// <summary>
    /// Parses hub JSON into the hub records, each parser returning null when its required fields
    /// are absent. Summary passes its room object to Room, so a room without an id leaves only
    /// Summary.Room null. Thread passes its last message to Message, so a last message without an
    /// id, both parties or a createdAt value drops the whole thread. Invite stands alone and needs
    /// only a code. Field reads go through SocialJson.Text and Time and through JsonRead, with
    /// defaults given at the call where one matters.
    /// </summary>
    public static class HubJson
    {
        /// <summary>Counts default to 0; the room and faces are optional.</summary>
        public static HubSummary Summary(object raw)
        {
            var j = SocialJson.Map(raw);
            // A raw value that SocialJson.Map does not turn into a map yields no summary at all.
            if (j == null) return null;
            // PublicId loses every '#' and is trimmed, so " #1234 " becomes "1234"; Room is null
            // when the nested room has no id.
            var s = new HubSummary
            {
                Friends = JsonRead.Int(j, "friends"),
                Online = JsonRead.Int(j, "online"),
                Requests = JsonRead.Int(j, "requests"),
                Unread = JsonRead.Int(j, "unread"),
                UnreadConversations = JsonRead.Int(j, "unreadConversations"),
                PublicId = SocialJson.Text(j, "publicId")?.Replace("#", "").Trim(),
                Room = Room(JsonRead.Obj(j, "room")),
            };
            // Faces are optional; without a "faces" list the summary keeps its empty list.
            var faces = JsonRead.List(j, "faces");
            if (faces != null)
                foreach (var it in faces)
                {
                    var f = SocialJson.Map(it);
                    var userId = SocialJson.Text(f, "userId");
                    // A face without a userId is skipped; the other faces and the summary are
                    // kept.
                    if (userId == null) continue;
                    s.Faces.Add(new HubFace
                    {
                        UserId = userId, Name = SocialJson.Text(f, "name"),
                        AvatarId = SocialJson.Text(f, "avatarId"), Online = JsonRead.Bool(f, "online"),
                    });
                }
            return s;
        }

        /// <summary>Needs an id; a room without a name shows its code.</summary>
        public static HubRoom Room(Dictionary<string, object> j)
        {
            // The id is the only required field; the rest may be missing.
            var id = SocialJson.Text(j, "id");
            if (id == null) return null;
            // Name falls back to the code. Private is true for either form, a "privacy" value of
            // "private" or a true "private" flag.
            return new HubRoom
            {
                Id = id,
                Code = SocialJson.Text(j, "code"),
                Name = SocialJson.Text(j, "name") ?? SocialJson.Text(j, "code"),
                Private = JsonRead.Str(j, "privacy") == "private" || JsonRead.Bool(j, "private"),
                InMatch = JsonRead.Bool(j, "inMatch"),
                SeatsFree = JsonRead.Int(j, "seatsFree"),
            };
        }

        /// <summary>Needs an id, both parties and a parseable createdAt.</summary>
        public static DirectMessage Message(object raw)
        {
            var j = SocialJson.Map(raw);
            var id = SocialJson.Text(j, "id");
            var sender = SocialJson.Text(j, "senderId");
            var recipient = SocialJson.Text(j, "recipientId");
            var at = SocialJson.Time(j, "createdAt");
            // All four are read first and then checked together; a createdAt that does not parse
            // counts as missing.
            if (id == null || sender == null || recipient == null || at == null) return null;
            // Text defaults to an empty string, and ReadAt stays null when "readAt" is absent or
            // does not parse.
            return new DirectMessage
            {
                Id = id,
                SenderId = sender,
                RecipientId = recipient,
                Text = JsonRead.Str(j, "text", ""),
                CreatedAt = at.Value,
                ReadAt = SocialJson.Time(j, "readAt"),
                SenderName = SocialJson.Text(j, "senderName"),
                SenderAvatar = SocialJson.Text(j, "senderAvatarId"),
            };
        }

        /// <summary>Needs the peer's id and a last message.</summary>
        public static DmThread Thread(object raw)
        {
            var j = SocialJson.Map(raw);
            var p = JsonRead.Obj(j, "peer");
            var userId = SocialJson.Text(p, "userId");
            // The last message goes through Message, so it must meet the same four requirements.
            var last = Message(JsonRead.Obj(j, "last"));
            if (userId == null || last == null) return null;
            // Friend defaults to true when the field is absent, so a thread that omits it shows as
            // a friend's.
            return new DmThread
            {
                Peer = new DmPeer
                {
                    UserId = userId, Name = SocialJson.Text(p, "name"), AvatarId = SocialJson.Text(p, "avatarId"),
                    Online = JsonRead.Bool(p, "online"), Vip = SocialVip.Of(p),
                },
                Last = last,
                Unread = JsonRead.Int(j, "unread"),
                Friend = JsonRead.Bool(j, "friend", true),
            };
        }

        /// <summary>An invite is only useful with a room code to join by.</summary>
        public static HubInvite Invite(object raw)
        {
            var j = SocialJson.Map(raw);
            var code = SocialJson.Text(j, "code");
            // Without a code there is nothing to join, so the invite is dropped.
            if (code == null) return null;
            // RoomName falls back to the code when the room has no name.
            return new HubInvite
            {
                FromUserId = SocialJson.Text(j, "fromUserId"),
                FromName = SocialJson.Text(j, "fromName"),
                FromAvatar = SocialJson.Text(j, "fromAvatarId"),
                RoomId = SocialJson.Text(j, "roomId"),
                RoomName = SocialJson.Text(j, "roomName") ?? code,
                Code = code,
            };
        }
    }
}
