/*
 * Builds in-memory sample data so friends-hub screens can be previewed without a server. A
 * HubFixture instance holds everything one hub screen shows. Sample() fills it with friends in
 * each presence state, three threads and requests in both directions, and SampleRoom() supplies
 * the player's own room. SampleSummary() gives fixed badge counts. Display names go through
 * HubRoutes.N and Loc.Tr, so they follow the active language, and every call returns fresh objects
 * that callers may change, as hub_add_demo does.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Loc;
using Fenverel.Tournaments;

namespace Fenverel.Social.Hub
{
    /// <summary>
    /// بيانات تجريبية لمركز الصداقة في وضع التطوير، بلا قاعدة بيانات.
    /// </summary>
    public sealed class HubFixture
    {
        /// <summary>
        /// The default "me" is the same literal that Thread uses as the local player's id in sample
        /// messages.
        /// </summary>
        public string Me = "me";
        public string MyNumber = "100001";
        /// <summary>
        /// The lists start empty rather than null, so a bare fixture such as the one in
        /// hub_empty_demo can be read without null checks.
        /// </summary>
        public List<FriendEntry> Friends = new List<FriendEntry>();
        public List<DmThread> Threads = new List<DmThread>();
        public List<FriendRequestRow> Incoming = new List<FriendRequestRow>();
        public List<FriendRequestRow> Outgoing = new List<FriendRequestRow>();
        public int GiftsWaiting = 0;
        /// <summary>
        /// Room, Query and Results stay null unless they are set. Sample sets only Room, and
        /// hub_add_demo fills Query and Results.
        /// </summary>
        public HubRoom Room;
        public string Query;
        public List<PlayerCard> Results;

        private static string N(string key) { return HubRoutes.N(key); }

        /// <summary>
        /// Each call builds a new room. Its name is the "friends_hub.invite.room_name" text with
        /// the player's localised name passed in.
        /// </summary>
        public static HubRoom SampleRoom()
        {
            return new HubRoom
            {
                Id = "room-1",
                Name = Fenverel.Core.Loc.Loc.Tr("friends_hub.invite.room_name", N("me")),
                Code = "KX42QP",
                Private = true,
                SeatsFree = 2
            };
        }

        /// <summary>عيّنة متنوعة لكل حالة: متصل، في مباراة، غرفة، غائب، طلب، رسائل.</summary>
        public static HubFixture Sample()
        {
            // now is read once, so every LastSeenAt and message time in the sample is measured
            // from the same instant.
            var now = DateTime.Now;
            // The seven friends cover several states so each row layout and action can be
            // previewed: online with unread messages, in a match with two, one or zero free
            // chairs, in a room, seen hours ago and absent for days.
            return new HubFixture
            {
                MyNumber = "100001",
                GiftsWaiting = 2,
                Room = SampleRoom(),
                Friends = new List<FriendEntry>
                {
                    new FriendEntry { UserId = "u-khaled", Name = N("left"), AvatarId = "khaled",
                                      PublicId = "204771", Presence = Presence.Online,
                                      Action = FriendAction.Challenge, LiveOnline = true,
                                      Unread = 2, Buddy = true, Champion = ChampionDev.Champions },
                    new FriendEntry { UserId = "u-fahd", Name = N("top"), AvatarId = "fahd",
                                      Presence = Presence.InMatch, Action = FriendAction.Watch,
                                      LiveOnline = true, RoomId = "dev.room", RoomPublic = true,
                                      RoomChairsFree = 2, RoomGame = "fenverel" },
                    new FriendEntry { UserId = "u-nawal-f", Name = N("nawal"), AvatarId = "nawal",
                                      Presence = Presence.InMatch, Action = FriendAction.Watch,
                                      LiveOnline = true, RoomId = "dev.room3", RoomPublic = true,
                                      RoomChairsFree = 1, RoomGame = "bint", RoomBint = true },
                    new FriendEntry { UserId = "u-mashael", Name = N("mashael"), AvatarId = "mashael",
                                      Presence = Presence.InMatch, Action = FriendAction.Watch,
                                      LiveOnline = true, RoomId = "dev.room2", RoomPublic = true,
                                      RoomChairsFree = 0, RoomGame = "fenverel" },
                    new FriendEntry { UserId = "u-nora", Name = N("nora"), AvatarId = "nora",
                                      PublicId = "318204", Presence = Presence.InRoom,
                                      Action = FriendAction.Join, RoomCode = "AB12CD",
                                      RoomSeatsFree = 2, LiveOnline = true, Vip = true,
                                      RoomGame = "bint", RoomBint = true,
                                      Champion = ChampionDev.Champions },
                    new FriendEntry { UserId = "u-salman", Name = N("salman"), AvatarId = "salman",
                                      Presence = Presence.SeenHoursAgo, Action = FriendAction.Challenge,
                                      LastSeenAt = now.AddHours(-3), GiftSent = true },
                    new FriendEntry { UserId = "u-reem", Name = N("reem"), AvatarId = "reem",
                                      Presence = Presence.AbsentDays, Action = FriendAction.Remind,
                                      LastSeenAt = now.AddDays(-4) }
                },
                Threads = new List<DmThread>
                {
                    Thread("u-khaled", "left", "khaled", true, "u-khaled",
                           Loc.Tr("friends_hub.quick.play"), 2, 2, false),
                    Thread("u-nora", "nora", "nora", true, "me",
                           Loc.Tr("friends_hub.quick.invite"), 25, 0, vip: true),
                    Thread("u-salman", "salman", "salman", false, "u-salman",
                           Loc.Tr("friends_hub.quick.later"), 1560, 0)
                },
                Incoming = new List<FriendRequestRow>
                {
                    new FriendRequestRow { UserId = "u-sara", Name = N("right"), AvatarId = "sara", PublicId = "20771" },
                    new FriendRequestRow { UserId = "u-nawal", Name = N("nawal"), AvatarId = "nawal", PublicId = "550118" }
                },
                Outgoing = new List<FriendRequestRow>
                {
                    new FriendRequestRow { UserId = "u-badr", Name = Loc.Tr("settings.g6.badr"), AvatarId = "cartoon_03", PublicId = "731900" }
                }
            };

            // This local function captures now and marks every thread it builds as a friend's. key
            // is a "players." key rather than a finished name. The recipient is the peer when from
            // is "me", and "me" otherwise.
            DmThread Thread(string id, string key, string avatar,
                            bool online, string from, string text,
                            int minutesAgo, int unread, bool vip = false)
            {
                // Example: Thread("u-nora", ..., "me", ..., 25, 0) gives a last message from "me"
                // to u-nora 25 minutes ago with nothing unread. For u-salman, 1560 minutes puts
                // the last message 26 hours back.
                return new DmThread
                {
                    Friend = true,
                    Unread = unread,
                    Peer = new DmPeer { UserId = id, Name = N(key), AvatarId = avatar, Online = online, Vip = vip },
                    Last = new DirectMessage
                    {
                        Id = "t-" + id, SenderId = from, RecipientId = from == "me" ? id : "me",
                        Text = text, CreatedAt = now.AddMinutes(-minutesAgo)
                    }
                };
            }
        }

        /// <summary>
        /// Returns fixed counts and faces instead of computing them from Sample(), together with
        /// the same public number and a fresh sample room.
        /// </summary>
        public static HubSummary SampleSummary()
        {
            return new HubSummary
            {
                Friends = 5, Online = 3, Requests = 1, Unread = 2, UnreadConversations = 1,
                PublicId = "100001",
                Room = SampleRoom(),
                Faces = new List<HubFace>
                {
                    new HubFace { UserId = "u-khaled", Name = N("left"), AvatarId = "khaled", Online = true },
                    new HubFace { UserId = "u-nora", Name = N("nora"), AvatarId = "nora", Online = true },
                    new HubFace { UserId = "u-fahd", Name = N("top"), AvatarId = "fahd", Online = true },
                    new HubFace { UserId = "u-salman", Name = N("salman"), AvatarId = "salman", Online = false }
                }
            };
        }
    }
}
