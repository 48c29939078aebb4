/*
 * Turns the loosely typed JSON maps from the social endpoints into the client's social models:
 * friend rows, friend requests, player cards, blocked players, chat messages and pages, and majlis
 * rooms, stages, mic requests, snapshots and room chat lines. Each builder first narrows its input
 * with Map and reads fields through JsonRead plus the local Text and Time normalizers. When a
 * required field is missing or an enum string is unknown, it returns null, so callers filter nulls
 * instead of catching errors. Snapshot is the composite path: it parses the room, builds the stage
 * at the room's StageSize, applies snapshot-only fields, then fills supporters and mic requests
 * and sorts the requests. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Fenverel.Core.Json;

namespace Fenverel.Social
{
    /// <summary>
    /// Pure projection of the wire shapes (api/social/index.ts's mappers).
    /// Unknown presence/action → the entry is dropped; never a silent fallback
    /// that would render a false state (same family as the progression parser).
    /// </summary>
    public static class SocialJson
    {
        /// <summary>
        /// Any input that is not a string-keyed dictionary, such as a list, a scalar or null,
        /// yields null rather than throwing.
        /// </summary>
        public static Dictionary<string, object> Map(object o) =>
            o as Dictionary<string, object>;

        /// <summary>
        /// Collapses an empty string to null, so a blank id or name counts as missing in the
        /// required-field checks throughout this class.
        /// </summary>
        public static string Text(Dictionary<string, object> m, string key)
        {
            var v = JsonRead.Str(m, key);
            return string.IsNullOrEmpty(v) ? null : v;
        }

        /// <summary>
        /// Parses with the invariant culture. A value with no offset is read as UTC and then
        /// converted to the device's local time. An empty or unparseable value gives null, which
        /// Chat treats as a missing required field.
        /// </summary>
        public static DateTime? Time(Dictionary<string, object> m, string key)
        {
            var v = JsonRead.Str(m, key);
            if (string.IsNullOrEmpty(v)) return null;
            return DateTime.TryParse(v, CultureInfo.InvariantCulture,
                       DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t)
                ? t.ToLocalTime()
                : null;
        }

        /// <summary>null = the server didn't say (old build) — UI then shows nothing.
        /// A string roomPrivacy wins over a stale boolean in the same index.</summary>
        private static bool? RoomPublicOf(Dictionary<string, object> j)
        {
            // A non-null roomPrivacy decides on its own, and only the exact string private means
            // not public, so any other value counts as public. The boolean roomPublic is consulted
            // only when roomPrivacy is absent. A non-boolean value there is ignored and gives
            // null.
            var p = JsonRead.Str(j, "roomPrivacy");
            if (p != null) return p != "private";
            if (j != null && j.TryGetValue("roomPublic", out var v) && v is bool b) return b;
            return null;
        }

        /// <summary>Friends show the PUBLIC number; the immutable uuid never leaves the
        /// server for this flow either.</summary>
        private static string Clean(string publicId) => publicId?.Replace("#", "").Trim();

        /// <summary>
        /// A friend row needs a userId and a presence and an action from the known strings. Any
        /// other presence or action drops the whole row rather than guessing.
        /// </summary>
        public static FriendEntry Friend(object raw)
        {
            var j = Map(raw);
            var userId = Text(j, "userId");
            if (userId == null) return null;
            // The arms yield a nullable enum so that an unknown or missing presence can be told
            // apart from a real value.
            var presence = JsonRead.Str(j, "presence") switch
            {
                "online" => Presence.Online,
                "inRoom" => Presence.InRoom,
                "inMatch" => Presence.InMatch,
                "seenHoursAgo" => Presence.SeenHoursAgo,
                "absentDays" => Presence.AbsentDays,
                _ => (Presence?)null,
            };
            if (presence == null) return null;
            var action = JsonRead.Str(j, "action") switch
            {
                "join" => FriendAction.Join,
                "watch" => FriendAction.Watch,
                "challenge" => FriendAction.Challenge,
                "remind" => FriendAction.Remind,
                _ => (FriendAction?)null,
            };
            if (action == null) return null;
            // The seat and chair counts stay null unless the key exists with a non-null value, so
            // a reported 0 stays 0 and is not read as unknown. RoomBint and RoomPairs are true
            // only for the exact strings bint and pairs, and RoomGame keeps the raw string.
            return new FriendEntry
            {
                UserId = userId,
                Vip = SocialVip.Of(j),
                Champion = Tournaments.ChampionFlag.Of(j),
                Name = Text(j, "name"),
                AvatarId = Text(j, "avatarId"),
                PublicId = Clean(Text(j, "publicId")),
                Presence = presence.Value,
                Action = action.Value,
                Buddy = JsonRead.Bool(j, "buddy"),
                GiftSent = JsonRead.Bool(j, "giftSent"),
                SeasonPoints = JsonRead.Int(j, "seasonPoints"),
                LastSeenAt = Time(j, "lastSeenAt"),
                LiveOnline = JsonRead.Bool(j, "online"),
                Unread = JsonRead.Int(j, "unread"),
                RoomCode = Text(j, "roomCode"),
                RoomId = Text(j, "roomId"),
                RoomPublic = RoomPublicOf(j),
                RoomSeatsFree = j != null && j.TryGetValue("roomSeatsFree", out var _x) && _x != null
                    ? JsonRead.Int(j, "roomSeatsFree")
                    : (int?)null,
                RoomChairsFree = j != null && j.TryGetValue("roomChairsFree", out var _y) && _y != null
                    ? JsonRead.Int(j, "roomChairsFree")
                    : (int?)null,
                RoomQuick = JsonRead.Bool(j, "roomQuick"),
                RoomBint = Text(j, "roomGame") == "bint",
                RoomGame = Text(j, "roomGame"),
                RoomPairs = Text(j, "roomMode") == "pairs",
                // Malformed → null; never synthesize a label from absence.
                Activity = FriendActivity.Of(j != null && j.TryGetValue("activity", out var _a) ? _a : null),
            };
        }

        /// <summary>
        /// Only userId is required. The public id is stripped of every # and of surrounding
        /// whitespace, so " #20771 " becomes 20771.
        /// </summary>
        public static FriendRequestRow Request(object raw)
        {
            var j = Map(raw);
            var userId = Text(j, "userId");
            if (userId == null) return null;
            return new FriendRequestRow
            {
                UserId = userId,
                Name = Text(j, "name"),
                AvatarId = Text(j, "avatarId"),
                PublicId = Clean(Text(j, "publicId")),
            };
        }

        /// <summary>
        /// Requires a userId and a name. The name is not routed through Text, so an empty name is
        /// not turned into null here. An unknown relation defaults to None instead of dropping the
        /// card. The level is floored at 1, so a reported 0 or -3 shows as 1.
        /// </summary>
        public static PlayerCard Card(object raw)
        {
            var j = Map(raw);
            var userId = Text(j, "userId");
            var name = JsonRead.Str(j, "name");
            if (userId == null || name == null) return null;
            var relation = JsonRead.Str(j, "relation") switch
            {
                "friend" => Relation.Friend,
                "requested" => Relation.Requested,
                "incoming" => Relation.Incoming,
                _ => Relation.None,
            };
            return new PlayerCard
            {
                UserId = userId,
                PublicId = Clean(Text(j, "publicId")),
                Name = name,
                AvatarId = JsonRead.Str(j, "avatarId", ""),
                Level = Math.Max(1, JsonRead.Int(j, "level", 1)),
                MatchesPlayed = JsonRead.Int(j, "matchesPlayed"),
                MatchesWon = JsonRead.Int(j, "matchesWon"),
                SeasonPoints = JsonRead.Int(j, "seasonPoints"),
                Relation = relation,
                Subscriber = SocialVip.Of(j),
                Champion = Tournaments.ChampionFlag.Of(j),
                ChampionOf = Tournaments.ChampionFlag.NameOf(j),
                Title = JsonRead.Int(j, "title"),
            };
        }

        /// <summary>
        /// Same rule as Request: only userId is required, and the other fields may be null.
        /// </summary>
        public static BlockedPlayer Blocked(object raw)
        {
            var j = Map(raw);
            var userId = Text(j, "userId");
            if (userId == null) return null;
            return new BlockedPlayer
            {
                UserId = userId,
                Name = Text(j, "name"),
                AvatarId = Text(j, "avatarId"),
                PublicId = Clean(Text(j, "publicId")),
            };
        }

        /// <summary>
        /// A message needs an id, a userId, a text and a parseable createdAt. The text is not
        /// collapsed by Text. A missing name or avatar becomes an empty string rather than null.
        /// </summary>
        public static ChatMessage Chat(object raw)
        {
            var j = Map(raw);
            var id = Text(j, "id");
            var userId = Text(j, "userId");
            var msg = JsonRead.Str(j, "text");
            var at = Time(j, "createdAt");
            if (id == null || userId == null || msg == null || at == null) return null;
            return new ChatMessage
            {
                Id = id,
                UserId = userId,
                Name = JsonRead.Str(j, "name", ""),
                AvatarId = JsonRead.Str(j, "avatarId", ""),
                Level = Math.Max(1, JsonRead.Int(j, "level", 1)),
                PublicNumber = Text(j, "publicNumber"),
                Text = msg,
                // Server order is authoritative; the client never re-sorts by time.
                CreatedAt = at.Value,
                Subscriber = SocialVip.Of(j),
                Champion = Tournaments.ChampionFlag.Of(j),
            };
        }

        /// <summary>{items:[...]} page (or a bare array) → messages; null if the shape is foreign.</summary>
        public static List<ChatMessage> ChatPage(object raw)
        {
            List<object> items;
            // A dictionary is read for its items list, and a bare list is used as it is. Anything
            // else, or a dictionary without items, returns null, so a foreign shape can be told
            // apart from an empty page.
            if (raw is Dictionary<string, object> page)
                items = JsonRead.List(page, "items");
            else
                items = raw as List<object>;
            if (items == null) return null;
            var list = new List<ChatMessage>(items.Count);
            foreach (var it in items)
            {
                // Malformed entries are skipped, so the result can be shorter than items.
                var m = Chat(it);
                if (m != null) list.Add(m);
            }
            return list;
        }

        /// <summary>A majlis participant. Only id is mandatory; without one, the fallback
        /// user id makes a bare person, else the row is dropped.</summary>
        public static SocialPerson Person(object raw, string fallbackUserId = null)
        {
            var j = Map(raw);
            // Each field accepts alternate key names in order of preference: userId then id, name
            // then displayName, avatarId then avatar, and frameId, frame, then equippedFrame.
            var id = Text(j, "userId") ?? Text(j, "id");
            // With no id, a non-empty fallback still yields a person with only UserId set. Room,
            // Stage and the request parsers pass a bare userId this way, so a missing player
            // object does not lose the person.
            if (id == null)
                return string.IsNullOrEmpty(fallbackUserId)
                    ? null
                    : new SocialPerson { UserId = fallbackUserId };
            return new SocialPerson
            {
                UserId = id,
                Name = Text(j, "name") ?? Text(j, "displayName"),
                AvatarId = Text(j, "avatarId") ?? Text(j, "avatar"),
                PublicId = Clean(Text(j, "publicId")),
                Vip = JsonRead.Bool(j, "vip") || JsonRead.Bool(j, "subscriber"),
                FrameId = Text(j, "frameId") ?? Text(j, "frame") ?? Text(j, "equippedFrame"),
            };
        }

        /// <summary>A majlis row. Required: id + name. Everything else has a safe default —
        /// a scalar where an object is expected is absent, not fatal.</summary>
        public static VoiceRoom Room(object raw)
        {
            var j = Map(raw);
            var id = Text(j, "id");
            var name = JsonRead.Str(j, "name");
            // Only id and name are required. Everything else falls back to a default.
            if (id == null || name == null) return null;
            // The real meaning of the privacy flag is "this one is public".
            var pub = JsonRead.Str(j, "privacy") != "private";
            // Listeners fall back from listenerCount to onlineCount, and followers from followers
            // to followerCount. A missing coverKey uses a fixed cover. StageSize is 10 when
            // absent, and Snapshot uses it as the stage length.
            var r = new VoiceRoom
            {
                Id = id,
                Name = name,
                // host, else owner; a bare id still identifies the host.
                Host = Person(JsonRead.Obj(j, "host") ?? JsonRead.Obj(j, "owner"),
                              Text(j, "ownerUserId")),
                OwnerUserId = Text(j, "ownerUserId"),
                Status = Text(j, "status"),
                CoverKey = Text(j, "coverKey") ?? "riyadh_night",
                Topic = Text(j, "topic"),
                Public = pub,
                Listeners = JsonRead.Int(j, "listenerCount", JsonRead.Int(j, "onlineCount")),
                StageSize = JsonRead.Int(j, "stageSize", 10),
                Number = Clean(Text(j, "publicId") ?? Text(j, "number")),
                Announcement = Text(j, "announcement"),
                Background = Text(j, "background"),
                LikeCount = JsonRead.Int(j, "likeCount"),
                Following = JsonRead.Bool(j, "following"),
                Followers = JsonRead.Int(j, "followers", JsonRead.Int(j, "followerCount")),
            };
            // Runs only when a host was resolved. The room-level ownerVip can raise a host's VIP
            // flag but never clears one already set by the host object.
            if (r.Host != null && !r.Host.Vip)
                r.Host.Vip = JsonRead.Bool(j, "ownerVip");
            // Only non-empty string tags are kept, and other entries are skipped.
            var tags = JsonRead.List(j, "tags");
            if (tags != null)
                foreach (var tag in tags)
                    if (tag is string t && t.Length > 0) r.Tags.Add(t);
            return r;
        }

        /// <summary>Optional room-owned fields a participant snapshot carries, the
        /// list row may not — applied once, on top of the shared parse.</summary>
        private static void Overlay(VoiceRoom room, Dictionary<string, object> j)
        {
            // Only keys that are present overwrite what Room parsed, so an omitted field keeps the
            // list-row value. A present key with an empty or null value still overwrites.
            // Followers here has no followerCount fallback.
            if (j == null) return;
            if (j.ContainsKey("announcement")) room.Announcement = Text(j, "announcement");
            if (j.ContainsKey("background")) room.Background = Text(j, "background");
            if (j.ContainsKey("likeCount")) room.LikeCount = JsonRead.Int(j, "likeCount");
            if (j.ContainsKey("following")) room.Following = JsonRead.Bool(j, "following");
            if (j.ContainsKey("followers")) room.Followers = JsonRead.Int(j, "followers");
        }

        /// <summary>
        /// Both host and owner map to Host. Any unrecognized or missing role becomes Speaker rather
        /// than dropping the row.
        /// </summary>
        internal static MajlisRole Role(string raw) => raw switch
        {
            "host" or "owner" => MajlisRole.Host,
            "moderator" => MajlisRole.Moderator,
            "listener" => MajlisRole.Listener,
            _ => MajlisRole.Speaker,
        };

        /// <summary>The stage cells from the participant rows. Cells the payload
        /// doesn't mention stay empty — the array is always exactly `size` long.</summary>
        public static List<MicSeat> Stage(List<object> rows, int size)
        {
            // Uses an indexed array first, so a later row with the same seatIndex replaces an
            // earlier one. A size of 0 gives an empty list, and a negative size throws when the
            // array is created.
            var cells = new MicSeat[size];
            if (rows != null)
                foreach (var row in rows)
                {
                    var j = Map(row);
                    if (j == null) continue;
                    // A row that is neither on stage nor locked is skipped, so plain listeners
                    // never take a cell.
                    if (!JsonRead.Bool(j, "onStage") && !JsonRead.Bool(j, "locked")
                        && !JsonRead.Bool(j, "isLocked")) continue;
                    var idx = JsonRead.Int(j, "seatIndex", -1);
                    // A missing seatIndex reads as -1 and is skipped, as is any index out of
                    // range. With size 10, index 10 is dropped.
                    if (idx < 0 || idx >= size) continue;
                    var person = Person(JsonRead.Obj(j, "player") ?? JsonRead.Obj(j, "user"),
                                        Text(j, "userId"));
                    // A cell counts as locked only when nobody sits in it, so a resolved person on
                    // a locked row shows as occupied.
                    cells[idx] = new MicSeat
                    {
                        Index = idx, Person = person,
                        Locked = person == null && (JsonRead.Bool(j, "locked") || JsonRead.Bool(j, "isLocked")),
                        Stars = JsonRead.Int(j, "stars"),
                        Role = Role(JsonRead.Str(j, "role")),
                        Muted = JsonRead.Bool(j, "isMuted"),
                    };
                }
            var stage = new List<MicSeat>(size);
            // Every unmentioned slot gets an empty seat carrying its own index, so positions line
            // up with list indexes.
            for (var i = 0; i < size; i++) stage.Add(cells[i] ?? new MicSeat { Index = i });
            return stage;
        }

        /// <summary>
        /// Needs an id and a resolvable person, either a player or user object or a bare userId.
        /// </summary>
        public static MicRequest MicRequest(object raw)
        {
            var j = Map(raw);
            var id = Text(j, "id");
            var person = Person(JsonRead.Obj(j, "player") ?? JsonRead.Obj(j, "user"), Text(j, "userId"));
            if (id == null || person == null) return null;
            // Server knows the sender's billing state even when older player blobs lag.
            if (JsonRead.Bool(j, "vip")) person.Vip = true;
            return new MicRequest { Id = id, Person = person };
        }

        /// <summary>
        /// If the majlis object does not parse as a room, the whole snapshot is null. The stage is
        /// sized by that room's StageSize.
        /// </summary>
        public static MajlisSnapshot Snapshot(object raw)
        {
            var j = Map(raw);
            var room = Room(JsonRead.Obj(j, "majlis"));
            if (room == null) return null;
            var snap = new MajlisSnapshot
            {
                Room = room,
                Stage = Stage(JsonRead.List(j, "seats"), room.StageSize),
                CanModerate = JsonRead.Bool(j, "canModerate"),
            };
            // Runs after Room, so the snapshot-level fields win over those embedded in the majlis
            // object.
            Overlay(room, j);
            var role = JsonRead.Str(j, "viewerRole");
            // ViewerRole is set only when the server names a role. Otherwise it keeps
            // MajlisSnapshot's default.
            if (!string.IsNullOrEmpty(role)) snap.ViewerRole = Role(role);
            var rows = JsonRead.List(j, "topSupporters");
            if (rows != null)
            {
                // Sort by the server's OWN rank first — a payload reordered in
                // flight must not scramble the supporters as rendered.
                var order = new List<Dictionary<string, object>>();
                foreach (var r in rows)
                    if (r is Dictionary<string, object> rd) order.Add(rd);
                // Missing ranks all read as the same JsonRead default and sort together. List.Sort
                // is not stable, so supporters with equal ranks may come out in any order.
                order.Sort((a, b) =>
                    JsonRead.Int(a, "rank").CompareTo(JsonRead.Int(b, "rank")));
                foreach (var r in order)
                {
                    // Supporter rows read only a player object, not user as the stage and requests
                    // do. A bare userId still yields a person.
                    var p = Person(JsonRead.Obj(r, "player"), Text(r, "userId"));
                    if (p != null) snap.TopSupporters.Add(p);
                }
            }
            var requests = JsonRead.List(j, "micRequests");
            if (requests != null)
                foreach (var r in requests)
                {
                    var mr = MicRequest(r);
                    if (mr != null) snap.MicRequests.Add(mr);
                }
            // Called once after all requests are added, so its ordering covers the whole list.
            snap.SortRequests();
            return snap;
        }

        /// <summary>
        /// A room chat line needs an id, a body and a person. As in MicRequest, a top-level vip can
        /// only set the person's flag.
        /// </summary>
        public static MajlisLine Line(object raw)
        {
            var j = Map(raw);
            var id = Text(j, "id");
            var body = JsonRead.Str(j, "body");
            var person = Person(JsonRead.Obj(j, "player") ?? JsonRead.Obj(j, "user"), Text(j, "userId"));
            if (id == null || body == null || person == null) return null;
            if (JsonRead.Bool(j, "vip")) person.Vip = true;
            return new MajlisLine { Id = id, Person = person, Text = body };
        }
    }

    internal static class SocialVip
    {
        /// <summary>
        /// True when any one source says so: vip or subscriber on the row itself, or vip on a
        /// nested author or user object. For example, {user:{vip:true}} counts.
        /// </summary>
        public static bool Of(Dictionary<string, object> j) =>
            JsonRead.Bool(j, "vip") || JsonRead.Bool(j, "subscriber")
            || JsonRead.Bool(JsonRead.Obj(j, "author"), "vip")
            || JsonRead.Bool(JsonRead.Obj(j, "user"), "vip");
    }
}
