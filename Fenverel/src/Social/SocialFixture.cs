/*
 * Builds in-memory sample social state for screenshots. It covers friends, requests, blocked
 * players, chat and voice rooms, plus one fully populated open room with its stage, requests,
 * supporters, chat and listeners. Rankings, a gift wall, gift history and a global gift strip come
 * from separate builders. Sample creates a new instance on each call and fills its public lists;
 * the other builders are independent of it. Every displayed name and line goes through Loc.Tr, so
 * the text follows the session language at call time, and timestamps are relative to DateTime.Now
 * so the sample always reads as recent.
 */
using System;
using System.Collections.Generic;
using Fenverel.Shell.Data;
using Fenverel.Tournaments;

namespace Fenverel.Social
{
    /// <summary>
    /// Representative state for dev captures.
    /// Never persisted. Copy is LOCALISED: the sample NAMES are
    /// fixed human names, but their ROLE-bearing chat lines go through the
    /// catalogue so an English session reads in English like the rest of the
    /// screens.
    /// </summary>
    public sealed class SocialFixture
    {
        /// <summary>
        /// Builds a person whose name comes from the players catalogue; unlike P it sets no public
        /// id or frame.
        /// </summary>
        static SocialPerson Cast(string id, string key, string avatar, bool vip = false)
        {
            return new SocialPerson
            {
                UserId = id,
                Name = Fenverel.Core.Loc.Loc.Tr("players." + key),
                AvatarId = avatar,
                Vip = vip,
            };
        }

        /// <summary>
        /// Each call returns a fresh fixture with nothing shared between calls, so a caller can
        /// mutate the result without affecting later captures.
        /// </summary>
        public static SocialFixture Sample()
        {
            var f = new SocialFixture
            {
                Gifts = new FriendGifts(4, 100),
            };
            // Local time is taken once, so the fourth friend's last-seen time and the chat stamps
            // share one reference moment.
            var now = DateTime.Now;
            // The four friends each cover one presence/action pairing: in a room with seats free
            // to join, in a match to watch, seen hours ago to challenge, and absent for days to
            // remind. The Champion and VIP badges on the first and third friends follow
            // ChampionDev.Champions.
            f.Friends.Add(new FriendEntry
            {
                UserId = "u-khaled", Name = N("left"), AvatarId = "khaled",
                PublicId = "204771", Presence = Presence.InRoom,
                Action = FriendAction.Join, RoomCode = "KX42QP",
                RoomSeatsFree = 2, Buddy = true, SeasonPoints = 1240,
                RoomGame = "fenverel", LiveOnline = true,
                Champion = ChampionDev.Champions,
            });
            f.Friends.Add(new FriendEntry
            {
                UserId = "u-nora", Name = N("nora"), AvatarId = "nora",
                Presence = Presence.InMatch, Action = FriendAction.Watch,
                GiftSent = true, SeasonPoints = 2210,
                RoomGame = "bint", RoomBint = true, LiveOnline = true,
            });
            f.Friends.Add(new FriendEntry
            {
                UserId = "u-fahd", Name = N("top"), AvatarId = "fahd",
                Presence = Presence.SeenHoursAgo, Action = FriendAction.Challenge,
                SeasonPoints = 860, Vip = ChampionDev.Champions,
                Champion = ChampionDev.Champions,
            });
            // Only this absent friend gets a LastSeenAt, four days before now.
            f.Friends.Add(new FriendEntry
            {
                UserId = "u-salman", Name = N("salman"), AvatarId = "salman",
                Presence = Presence.AbsentDays, Action = FriendAction.Remind,
                LastSeenAt = now.AddDays(-4), SeasonPoints = 420,
            });
            f.Requests.Add(new FriendRequestRow { UserId = "u-reem", Name = N("reem"), AvatarId = "reem", PublicId = "318204" });
            f.Requests.Add(new FriendRequestRow { UserId = "u-sara", Name = N("right"), AvatarId = "sara", PublicId = "20771" });
            // Blocked names come from settings keys. The third row has a null AvatarId to show the
            // no-avatar case, and the second and third rows have no public id.
            f.Blocked.Add(new BlockedPlayer { UserId = "b1", Name = Fenverel.Core.Loc.Loc.Tr("settings.g6.badr"), AvatarId = "cartoon_03", PublicId = "550118" });
            f.Blocked.Add(new BlockedPlayer { UserId = "b2", Name = Fenverel.Core.Loc.Loc.Tr("settings.g6.duplicate"), AvatarId = "nature_02" });
            f.Blocked.Add(new BlockedPlayer { UserId = "b3", Name = Fenverel.Core.Loc.Loc.Tr("settings.g6.unknown"), AvatarId = null });

            // The chat clock starts thirty minutes back and Line advances it before stamping. The
            // five lines therefore land at 26, 22, 18, 14 and 10 minutes ago, oldest first.
            var t = now.AddMinutes(-30);
            // This local function closes over t and f and moves the shared clock on each call, so
            // the order of the calls below is the order of the timestamps.
            void Line(string id, string user, string key, string avatar, int level,
                      string text, bool sub = false)
            {
                t = t.AddMinutes(4);
                // The viewer's own line (user me) takes the live profile name and avatar and
                // ignores the key and avatar arguments. Champion is set only for two sample users,
                // and only when ChampionDev.Champions is on.
                f.Chat.Add(new ChatMessage
                {
                    Id = id, UserId = user,
                    Name = user == "me" ? ProfileStore.DisplayName : N(key),
                    AvatarId = user == "me" ? ProfileStore.AvatarId : avatar,
                    Level = level, Text = text,
                    CreatedAt = t, Subscriber = sub,
                    Champion = ChampionDev.Champions && (user == "u-nora" || user == "u-fahd"),
                });
            }
            Line("c1", "u-khaled", "left", "khaled", 12,
                 Fenverel.Core.Loc.Loc.Tr("social.chat.welcome"));
            Line("c2", "u-nora", "nora", "nora", 18,
                 Fenverel.Core.Loc.Loc.Tr("social.chat.who_plays"), sub: true);
            Line("c3", "me", "me", null, 7,
                 Fenverel.Core.Loc.Loc.Tr("social.quick.firstMine"));
            Line("c4", "u-fahd", "top", "fahd", 4,
                 Fenverel.Core.Loc.Loc.Tr("social.quick.kafu"));
            Line("c5", "u-reem", "reem", "reem", 9,
                 Fenverel.Core.Loc.Loc.Tr("social.quick.goodLuck"));

            // This one SocialPerson is used three times: as the first room's Host, as stage seat 0
            // and as the gift line's GiftTo, so changing it changes all three.
            var host = P("u-sara", "right", "sara", "204771", vip: true, frame: "taj_alosboo");
            // Only the first room carries an announcement, background, like and follower counts;
            // it becomes the open room below. The other rooms leave those fields at their
            // defaults, and only the fourth sets StageSize.
            f.Rooms.Add(new VoiceRoom { Id = "r1", Name = Fenverel.Core.Loc.Loc.Tr("social.rooms.thursday"), Host = host, CoverKey = "riyadh_night", Listeners = 1200, Topic = Fenverel.Core.Loc.Loc.Tr("social.tags.chat"), Number = "88120", Announcement = Fenverel.Core.Loc.Loc.Tr("majlis2.sample.announcement"), Background = "layali", LikeCount = 12840, Following = true, Followers = 3400, Tags = { "chat" } });
            f.Rooms.Add(new VoiceRoom { Id = "r2", Name = Fenverel.Core.Loc.Loc.Tr("social.rooms.poetry"), Host = P("u-fahd", "top", "fahd"), CoverKey = "poetry_house", Listeners = 640, LikeCount = 2210, Tags = { "poetry" } });
            f.Rooms.Add(new VoiceRoom { Id = "r3", Name = Fenverel.Core.Loc.Loc.Tr("social.rooms.abu_salman"), Host = P("u-salman", "salman", "salman", vip: true), CoverKey = "diwaniya", Listeners = 310, Topic = Fenverel.Core.Loc.Loc.Tr("social.tags.fenverel"), Tags = { "fenverel" }, Following = true });
            f.Rooms.Add(new VoiceRoom { Id = "r4", Name = Fenverel.Core.Loc.Loc.Tr("social.rooms.challenge"), Host = P("u-khaled", "left", "khaled"), CoverKey = "desert_night", Listeners = 95, StageSize = 8 });

            // One offline room for the capture pass. Host seated,
            // five more on the stage, three open seats, a mute, a lock, two waiting
            // to speak, three supporters, and a chat that already has a life in
            // it. The roster is presentation data; the server stays authoritative.
            var room = f.Rooms[0];
            // The snapshot views the first room as its host with moderation allowed, so host
            // controls appear in the capture.
            var snap = new MajlisSnapshot
            {
                Room = room, CanModerate = true,
                ViewerRole = MajlisRole.Host,
            };
            // Ten seats, with indices 0 to 9 matching list position: six occupied, three empty and
            // seat 7 locked. Seat 1 is muted and seat 2 holds the moderator role.
            snap.Stage = new List<MicSeat>
            {
                new MicSeat { Index = 0, Person = host, Role = MajlisRole.Host, Stars = 2480 },
                new MicSeat { Index = 1, Person = P("u-khaled", "left", "khaled", frame: "falcon"), Muted = true, Stars = 120 },
                new MicSeat { Index = 2, Person = P("u-nora", "nora", "nora", vip: true), Role = MajlisRole.Moderator, Stars = 860 },
                new MicSeat { Index = 3, Person = P("u-fahd", "top", "fahd", frame: "layali_alwatan"), Stars = 40 },
                new MicSeat { Index = 4 },
                new MicSeat { Index = 5, Person = P("u-reem", "reem", "reem"), Stars = 310 },
                new MicSeat { Index = 6 },
                new MicSeat { Index = 7, Locked = true },
                new MicSeat { Index = 8, Person = P("u-salman", "salman", "salman"), Stars = 15 },
                new MicSeat { Index = 9 },
            };
            snap.TopSupporters.Add(P("u-fahd", "top", "fahd"));
            snap.TopSupporters.Add(P("u-nora", "nora", "nora"));
            snap.TopSupporters.Add(P("u-reem", "reem", "reem"));
            // Two pending mic requests; SortRequests runs only after both are added, so it orders
            // the full list.
            snap.MicRequests.Add(new MicRequest { Id = "q1", Person = P("u-x", "me", "cartoon_05") });
            snap.MicRequests.Add(new MicRequest { Id = "q2", Person = P("u-reem2", "reem", "nature_02", vip: true) });
            snap.SortRequests();
            f.Majlis = snap;

            // The lines below read as the service would have delivered them —
            // named subjects, not a stance — so the capture shows a real room.
            f.MajlisChat.Add(new MajlisLine { Id = "s1", Kind = MajlisLineKind.System, Text = Fenverel.Core.Loc.Loc.Tr("majlis2.chat.announcement", room.Announcement) });
            // The chat mixes system notices with member lines, and the gift line sends one falcon
            // to the shared host object.
            f.MajlisChat.Add(new MajlisLine { Id = "m1", Person = P("u-khaled", "left", "khaled"), Text = Fenverel.Core.Loc.Loc.Tr("social.chat.welcome") });
            f.MajlisChat.Add(new MajlisLine { Id = "s2", Kind = MajlisLineKind.System, Text = Fenverel.Core.Loc.Loc.Tr("majlis2.chat.joined", N("reem")) });
            f.MajlisChat.Add(new MajlisLine { Id = "m2", Person = P("u-nora", "nora", "nora", vip: true), Text = Fenverel.Core.Loc.Loc.Tr("social.chat.who_plays") });
            f.MajlisChat.Add(new MajlisLine { Id = "m3", Kind = MajlisLineKind.Gift, Person = P("u-fahd", "top", "fahd"), Gift = "falcon", GiftTo = host, Quantity = 1 });

            // Every taken seat is also listed as a listener. The host keeps the Host role, and
            // every other seated person is listed as Moderator whatever role the seat holds; seat
            // 1, for example, has no role set on stage but is listed as Moderator.
            foreach (var seat in snap.Stage)
            {
                if (seat.Taken)
                    f.Listeners.Add(new MajlisListener
                    {
                        Person = seat.Person,
                        Role = seat.Role == MajlisRole.Host ? MajlisRole.Host : MajlisRole.Moderator,
                    });
            }
            // Three audience-only listeners keep the default Listener role and sit on no seat.
            f.Listeners.Add(new MajlisListener { Person = P("u-l1", "reem", "nature_02", vip: true) });
            f.Listeners.Add(new MajlisListener { Person = P("u-l2", "me", "cartoon_05") });
            f.Listeners.Add(new MajlisListener { Person = P("u-l3", "nawal", "nawal") });
            return f;
        }

        /// <summary>
        /// Sample names are catalogue keys under players, so one key yields the same localised name
        /// everywhere in the fixture.
        /// </summary>
        static string N(string key) { return Fenverel.Core.Loc.Loc.Tr("players." + key); }

        /// <summary>
        /// Works like Cast but can also set a public id and an avatar frame; used for room and
        /// stage people.
        /// </summary>
        static SocialPerson P(string id, string key, string avatar,
                              string pid = null, bool vip = false, string frame = null)
        {
            return new SocialPerson
            {
                UserId = id, Name = N(key), AvatarId = avatar,
                PublicId = pid, Vip = vip, FrameId = frame,
            };
        }

        /// <summary>
        /// The lists start empty, never null, and only Sample fills them.
        /// </summary>
        public List<FriendEntry> Friends = new List<FriendEntry>();
        public List<FriendRequestRow> Requests = new List<FriendRequestRow>();
        public List<BlockedPlayer> Blocked = new List<BlockedPlayer>();
        public List<ChatMessage> Chat = new List<ChatMessage>();
        public List<VoiceRoom> Rooms = new List<VoiceRoom>();

        /// <summary>MAJLIS2: the open room's roster.</summary>
        public MajlisSnapshot Majlis;
        public List<MajlisLine> MajlisChat = new List<MajlisLine>();
        public List<MajlisListener> Listeners = new List<MajlisListener>();

        /// <summary>
        /// Only Sample sets this and Majlis, so a fixture made with new leaves both null.
        /// </summary>
        public FriendGifts Gifts;
        /// <summary>
        /// Sample never sets this or the fields below, so they stay false or null until a caller
        /// chooses what the capture opens.
        /// </summary>
        public bool OpenGifts;
        public PlayerCard OpenCard;

        /// <summary>Names a capture should land on without tapping through:
        /// "sheet:rankings" / "sheet:wall" / "sheet:history:sent".</summary>
        public string Scene;
        public string OpenSheet;

        /// <summary>
        /// Seven fixed rows; charm picks the first total of each pair. Rows are sorted highest
        /// first, so with charm true the 22400 row leads and with charm false the 18450 row leads.
        /// All totals are distinct, so the order never varies.
        /// </summary>
        public List<RankingRow> RankingsFor(bool charm)
        {
            var rows = new List<RankingRow>
            {
                new RankingRow { Person = Cast("u-fahd", "top", "fahd"), Gems = charm ? 4200 : 18450 },
                new RankingRow { Person = Cast("u-nora", "nora", "nora", vip: true), Gems = charm ? 9800 : 12200 },
                new RankingRow { Person = Cast("u-reem", "reem", "reem"), Gems = charm ? 3100 : 6400 },
                new RankingRow { Person = Cast("u-salman", "salman", "salman", vip: true), Gems = charm ? 2600 : 3999 },
                new RankingRow { Person = Cast("u-khaled", "left", "khaled"), Gems = charm ? 1200 : 1500 },
                new RankingRow { Person = Cast("u-sara", "right", "sara", vip: true), Gems = charm ? 22400 : 990 },
                new RankingRow { Person = Cast("u-x", "me", "cartoon_05"), Gems = charm ? 310 : 420 },
            };
            rows.Sort((a, b) => b.Gems.CompareTo(a.Gems));
            return rows;
        }

        public static GiftWall SampleWall()
        {
            // The total is a fixed figure, not the sum of the counts below; items run in
            // descending count from 312 down to 1.
            var wall = new GiftWall { TotalReceivedGems = 48250 };
            wall.Items.Add(new System.Collections.Generic.KeyValuePair<string, int>("rose", 312));
            wall.Items.Add(new System.Collections.Generic.KeyValuePair<string, int>("coffee", 120));
            wall.Items.Add(new System.Collections.Generic.KeyValuePair<string, int>("dallah", 64));
            wall.Items.Add(new System.Collections.Generic.KeyValuePair<string, int>("falcon", 9));
            wall.Items.Add(new System.Collections.Generic.KeyValuePair<string, int>("mabkhara", 7));
            wall.Items.Add(new System.Collections.Generic.KeyValuePair<string, int>("camel", 3));
            wall.Items.Add(new System.Collections.Generic.KeyValuePair<string, int>("vip_golden_falcon", 1));
            return wall;
        }

        /// <summary>
        /// sent picks the direction. Only the first and third rows change gift and gems with it,
        /// and only the first also changes quantity. Rows run newest first, from four minutes to
        /// three days ago.
        /// </summary>
        public static List<GiftHistoryRow> SampleHistory(bool sent)
        {
            var now = DateTime.Now;
            return new List<GiftHistoryRow>
            {
                new GiftHistoryRow
                {
                    GiftId = sent ? "rose_bouquet" : "falcon", Quantity = sent ? 10 : 1,
                    GemsSpent = sent ? 490 : 999, Other = Cast("u-nora", "nora", "nora", vip: true),
                    At = now.AddMinutes(-4),
                },
                new GiftHistoryRow
                {
                    GiftId = "coffee", Quantity = 50, GemsSpent = 250,
                    Other = Cast("u-fahd", "top", "fahd"), At = now.AddHours(-2),
                },
                new GiftHistoryRow
                {
                    GiftId = sent ? "oud" : "vip_meteor", Quantity = 1,
                    GemsSpent = sent ? 299 : 1999, Other = Cast("u-salman", "salman", "salman", vip: true),
                    At = now.AddDays(-1),
                },
                new GiftHistoryRow
                {
                    GiftId = "dates", Quantity = 5, GemsSpent = 75,
                    Other = Cast("u-reem", "reem", "reem"), At = now.AddDays(-3),
                },
            };
        }

        /// <summary>
        /// A fixed strip payload whose MajlisId is fixture, not one of Sample's rooms; quantity and
        /// recipient count stay at their default of one.
        /// </summary>
        public static GlobalGiftEvent SampleGlobalGift()
        {
            return new GlobalGiftEvent
            {
                MajlisId = "fixture",
                MajlisTopic = Fenverel.Core.Loc.Loc.Tr("social.rooms.thursday"),
                Sender = Cast("u-nora", "nora", "nora", vip: true),
                GiftId = "vip_palace", Quantity = 1,
                RecipientName = Fenverel.Core.Loc.Loc.Tr("players.right"),
                TotalGems = 9999,
            };
        }
    }
}
