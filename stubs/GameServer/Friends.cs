// Stands in for the game's server: friendships and requests, search by public number, player cards, blocks, reports,
// daily friend gifts, nudges, room invites, presence and "playing now" (/friends/*, /users/{id}/*, the /social socket).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Fenverel.GameServer
{
    public sealed class Friends : IArea
    {
        /// <summary>Coins one daily friend gift pays its receiver.</summary>
        public const int GiftCoins = 100;
        /// <summary>A "playing now" claim lasts this long; the client repeats it every 240 s.</summary>
        const int ActivitySeconds = 300;
        /// <summary>An invite into the same room is open this long.</summary>
        const int InviteSeconds = 300;
        static readonly string[] Reasons = { "abuse", "cheating", "badProfile", "voiceAbuse", "other" };

        sealed class Claim
        {
            public string Game, Mode;
            public DateTime Until;
        }

        readonly object _gate = new object();
        readonly Dictionary<string, HashSet<string>> _friends = new Dictionary<string, HashSet<string>>();
        /// <summary>Per receiver: who asked and when.</summary>
        readonly Dictionary<string, Dictionary<string, DateTime>> _incoming = new Dictionary<string, Dictionary<string, DateTime>>();
        readonly Dictionary<string, HashSet<string>> _blocks = new Dictionary<string, HashSet<string>>();
        readonly List<Dictionary<string, object>> _reports = new List<Dictionary<string, object>>();
        readonly Dictionary<string, Claim> _claims = new Dictionary<string, Claim>();
        readonly Dictionary<string, DateTime> _lastSeen = new Dictionary<string, DateTime>();
        /// <summary>(from, to) → the day the daily gift went; per receiver, the givers not yet collected.</summary>
        readonly Dictionary<(string, string), DateTime> _giftDay = new Dictionary<(string, string), DateTime>();
        readonly Dictionary<string, List<string>> _giftsWaiting = new Dictionary<string, List<string>>();
        readonly Dictionary<(string, string, string), DateTime> _invites = new Dictionary<(string, string, string), DateTime>();
        /// <summary>(from, to, kind, day) of each nudge sent: one of a kind to a friend a day.</summary>
        readonly HashSet<(string, string, string, DateTime)> _nudges = new HashSet<(string, string, string, DateTime)>();
        /// <summary>What each user's friends were last told about them (presence, room, match, claim).</summary>
        readonly Dictionary<string, string> _told = new Dictionary<string, string>();
        readonly ServerOptions _options;
        readonly Auth _auth;
        readonly Users _users;
        readonly Wallet _wallet;
        readonly Notifications _notes;
        SocketIoServer _io;
        Rooms _rooms;
        DirectMessages _dm;
        Timer _ticker;

        public Friends(ServerOptions options, Auth auth, Users users, Wallet wallet, Notifications notes)
        {
            _options = options;
            _auth = auth;
            _users = users;
            _wallet = wallet;
            _notes = notes;
            users.Deleted += Forget;
        }

        DateTime Now => _options.UtcNow();
        DateTime Today => Now.ToLocalTime().Date;

        static HashSet<string> Set(Dictionary<string, HashSet<string>> d, string key)
        {
            if (!d.TryGetValue(key, out var s)) d[key] = s = new HashSet<string>();
            return s;
        }

        static Dictionary<string, DateTime> Asks(Dictionary<string, Dictionary<string, DateTime>> d, string key)
        {
            if (!d.TryGetValue(key, out var s)) d[key] = s = new Dictionary<string, DateTime>();
            return s;
        }

        void Forget(User u)
        {
            List<string> told;
            lock (_gate)
            {
                told = Set(_friends, u.Id).Concat(Asks(_incoming, u.Id).Keys).ToList();
                foreach (var f in Set(_friends, u.Id)) Set(_friends, f).Remove(u.Id);
                _friends.Remove(u.Id);
                _incoming.Remove(u.Id);
                foreach (var a in _incoming.Values) a.Remove(u.Id);
                _blocks.Remove(u.Id);
                foreach (var b in _blocks.Values) b.Remove(u.Id);
                _claims.Remove(u.Id);
                _giftsWaiting.Remove(u.Id);
            }
            foreach (var f in told) Push(f, "friends", new { kind = "removed", userId = u.Id });
        }

        // ------------------------------------------------------------------ what other areas ask

        public bool AreFriends(string a, string b)
        {
            lock (_gate) return Set(_friends, a).Contains(b);
        }

        /// <summary>True when either side blocks the other.</summary>
        public bool Blocked(string a, string b)
        {
            lock (_gate) return Set(_blocks, a).Contains(b) || Set(_blocks, b).Contains(a);
        }

        /// <summary>Connected on /social and not hiding.</summary>
        public bool Online(string userId)
        {
            var u = _users.ById(userId);
            return u != null && u.AppearOnline && _io.Clients("/social", userId).Count > 0;
        }

        /// <summary>Xp the client counts (LevelConfig): 20 a round, 100 a match, 150 a win; level x to x+1 takes 1000·x.</summary>
        public static int Level(User u)
        {
            long xp = u.RoundsPlayed * 20L + u.MatchesPlayed * 100L + u.MatchesWon * 150L + u.BonusXp;
            int level = 1;
            while (500L * (level + 1) * level <= xp) level++;
            return level;
        }

        /// <summary>The account's subscriber and champion marks, as other areas add them to the profile.</summary>
        Dictionary<string, object> Marks(User u)
        {
            var d = _users.Describe(u);
            var marks = new Dictionary<string, object>();
            foreach (var k in new[] { "vip", "subscriber", "champion", "championOf", "seasonPoints" })
                if (d.TryGetValue(k, out var v) && v != null) marks[k] = v;
            return marks;
        }

        public bool Vip(User u)
        {
            var m = Marks(u);
            return (m.TryGetValue("vip", out var v) && v is true) || (m.TryGetValue("subscriber", out var s) && s is true);
        }

        /// <summary>A person as social payloads carry one (chat lines, majlis seats, gift events).</summary>
        public Dictionary<string, object> Person(string userId)
        {
            var u = _users.ById(userId);
            if (u == null) return new Dictionary<string, object> { ["userId"] = userId };
            return new Dictionary<string, object>
            {
                ["userId"] = u.Id, ["name"] = u.Name, ["avatarId"] = u.AvatarId, ["publicId"] = u.PublicId,
                ["vip"] = Vip(u), ["frameId"] = u.AvatarFrame, ["level"] = Level(u),
            };
        }

        Dictionary<string, object> Row(User u) => new Dictionary<string, object>
        {
            ["userId"] = u.Id, ["name"] = u.Name, ["avatarId"] = u.AvatarId, ["publicId"] = u.PublicId,
        };

        public int Push(string userId, string evt, object data) => _io.EmitToUser(userId, "/social", evt, data);

        // ------------------------------------------------------------------ presence and activity

        /// <summary>Where a user sits: the room they are a member of, and its running match when they hold a seat.</summary>
        (Room room, Table table) Place(string userId)
        {
            lock (Rooms.Gate)
            {
                var r = _rooms.All.Values.FirstOrDefault(x => x.Member(userId) != null);
                var t = r?.Table != null && !r.Table.Over && r.Table.Seated(userId) >= 0 ? r.Table : null;
                return (r, t);
            }
        }

        Claim ClaimOf(string userId)
        {
            lock (_gate) return _claims.TryGetValue(userId, out var c) && c.Until > Now ? c : null;
        }

        /// <summary>One friend's row as <paramref name="me"/> sees it (SocialJson.Friend).</summary>
        Dictionary<string, object> FriendRow(User f, string me)
        {
            var row = Row(f);
            foreach (var kv in Marks(f)) row[kv.Key] = kv.Value;
            bool online = Online(f.Id);
            row["online"] = online;
            DateTime? seen;
            lock (_gate) seen = _lastSeen.TryGetValue(f.Id, out var at) ? at : null;
            if (seen != null) row["lastSeenAt"] = Http.Iso(seen.Value);
            lock (_gate)
                row["giftSent"] = _giftDay.TryGetValue((me, f.Id), out var day) && day == Today;
            row["unread"] = _dm.UnreadFrom(me, f.Id);
            string presence, action;
            if (online)
            {
                var (r, t) = Place(f.Id);
                if (r != null)
                {
                    lock (Rooms.Gate)
                    {
                        row["roomId"] = r.Id;
                        row["roomPrivacy"] = r.Privacy;
                        row["roomGame"] = r.Game;
                        row["roomMode"] = r.Mode;
                        row["roomQuick"] = r.Quick;
                        row["activity"] = new Dictionary<string, object>
                            { ["kind"] = t != null ? "match" : "room", ["game"] = r.Game, ["mode"] = r.Mode };
                        if (t != null)
                            row["roomChairsFree"] = Math.Max(0, r.Seats - r.Members.Count - r.Held);
                        else
                        {
                            row["roomSeatsFree"] = Math.Max(0, r.Seats - r.Members.Count - r.Computers.Count - r.Held);
                            if (r.Privacy == "public" && !r.Quick) row["roomCode"] = r.Code;
                        }
                    }
                    presence = t != null ? "inMatch" : "inRoom";
                    action = t != null ? "watch" : row.ContainsKey("roomCode") ? "join" : "challenge";
                }
                else
                {
                    presence = "online";
                    action = "challenge";
                    var c = ClaimOf(f.Id);
                    if (c != null)
                        row["activity"] = new Dictionary<string, object> { ["kind"] = "device", ["game"] = c.Game, ["mode"] = c.Mode };
                }
            }
            else
            {
                var away = Now - (seen ?? f.CreatedAt);
                presence = away.TotalDays >= 1 ? "absentDays" : "seenHoursAgo";
                action = away.TotalDays >= 1 ? "remind" : "challenge";
            }
            row["presence"] = presence;
            row["action"] = action;
            return row;
        }

        /// <summary>What friends are told of a user; a change is pushed as friendActivity.</summary>
        string Told(string userId)
        {
            if (!Online(userId)) return "off";
            var (r, t) = Place(userId);
            var c = ClaimOf(userId);
            return r?.Id + "|" + t?.Id + "|" + c?.Game + c?.Mode;
        }

        void TellFriends(string userId, string evt, object data)
        {
            List<string> friends;
            lock (_gate) friends = Set(_friends, userId).ToList();
            foreach (var f in friends) Push(f, evt, data);
        }

        /// <summary>Rooms, matches and claims change in other areas; a short scan tells friends what moved.</summary>
        void Scan()
        {
            try
            {
                List<string> users;
                lock (_gate) users = _friends.Where(kv => kv.Value.Count > 0).Select(kv => kv.Key).ToList();
                foreach (var id in users)
                {
                    var now = Told(id);
                    bool changed;
                    lock (_gate)
                    {
                        changed = !_told.TryGetValue(id, out var was) || was != now;
                        _told[id] = now;
                    }
                    if (changed) TellFriends(id, "friendActivity", new { userId = id });
                }
            }
            catch (Exception e) { Console.WriteLine("[friends] scan: " + e.Message); }
        }

        void Connected(SocketClient c)
        {
            if (_io.Clients("/social", c.UserId).Count != 1) return;
            if (_users.ById(c.UserId)?.AppearOnline == true)
                TellFriends(c.UserId, "presence", new { userId = c.UserId, online = true });
        }

        void Disconnected(SocketClient c)
        {
            if (_io.Clients("/social", c.UserId).Count > 0) return;
            var at = Now;
            lock (_gate) _lastSeen[c.UserId] = at;
            if (_users.ById(c.UserId)?.AppearOnline == true)
                TellFriends(c.UserId, "presence", new { userId = c.UserId, online = false, lastSeenAt = Http.Iso(at) });
        }

        // ------------------------------------------------------------------ requests

        IResult Request(User me, User to)
        {
            if (to == null) return Http.Fail(404, "USER_NOT_FOUND", "no player has that number");
            if (to.Id == me.Id) return Http.Fail(400, "FRIEND_SELF", "you cannot befriend yourself");
            if (Blocked(me.Id, to.Id)) return Http.Fail(403, "BLOCKED", "this player cannot be asked");
            lock (_gate)
            {
                if (Set(_friends, me.Id).Contains(to.Id)) return Http.Fail(409, "ALREADY_FRIENDS", "you are already friends");
                // They asked first: asking back is accepting.
                if (Asks(_incoming, me.Id).ContainsKey(to.Id)) return Accept(me, to.Id);
                if (Asks(_incoming, to.Id).ContainsKey(me.Id)) return Results.Json(new { requested = true });
                Asks(_incoming, to.Id)[me.Id] = Now;
            }
            Push(to.Id, "friends", new { kind = "request", userId = me.Id });
            _notes.Add(to.Id, "friendRequest", "notifications.friendRequest.title", null, new object[] { me.Name }, "/friends");
            return Results.Json(new { requested = true });
        }

        IResult Accept(User me, string fromId)
        {
            lock (_gate)
            {
                if (!Asks(_incoming, me.Id).Remove(fromId)) return Http.Fail(404, "REQUEST_NOT_FOUND", "no such request");
                Asks(_incoming, fromId).Remove(me.Id);
                Set(_friends, me.Id).Add(fromId);
                Set(_friends, fromId).Add(me.Id);
            }
            Push(fromId, "friends", new { kind = "accepted", userId = me.Id });
            Push(me.Id, "friends", new { kind = "changed", userId = fromId });
            _notes.Add(fromId, "friendAccepted", "notifications.friendAccepted.title", null, new object[] { me.Name }, "/friends");
            return Results.Json(new { friends = true });
        }

        List<Dictionary<string, object>> Requests(string to)
        {
            List<string> ids;
            lock (_gate) ids = Asks(_incoming, to).OrderByDescending(kv => kv.Value).Select(kv => kv.Key).ToList();
            return ids.Select(_users.ById).Where(u => u != null).Select(Row).ToList();
        }

        List<Dictionary<string, object>> Outgoing(string from)
        {
            List<string> ids;
            lock (_gate) ids = _incoming.Where(kv => kv.Value.ContainsKey(from)).OrderByDescending(kv => kv.Value[from]).Select(kv => kv.Key).ToList();
            return ids.Select(_users.ById).Where(u => u != null).Select(Row).ToList();
        }

        /// <summary>A player card as <paramref name="me"/> sees it (SocialJson.Card).</summary>
        Dictionary<string, object> Card(User u, string me)
        {
            string relation;
            lock (_gate)
                relation = Set(_friends, me).Contains(u.Id) ? "friend"
                    : Asks(_incoming, u.Id).ContainsKey(me) ? "requested"
                    : Asks(_incoming, me).ContainsKey(u.Id) ? "incoming" : "none";
            var card = Row(u);
            foreach (var kv in Marks(u)) card[kv.Key] = kv.Value;
            card["level"] = Level(u);
            card["matchesPlayed"] = u.MatchesPlayed;
            card["matchesWon"] = u.MatchesWon;
            card["title"] = u.Title;
            card["relation"] = relation;
            return card;
        }

        static string Digits(string q) => q?.Replace("#", "").Trim();

        // ------------------------------------------------------------------ paths

        public void Map(WebApplication app)
        {
            _io = app.Services.GetRequiredService<SocketIoServer>();
            _rooms = app.Services.GetRequiredService<Rooms>();
            _dm = app.Services.GetRequiredService<DirectMessages>();
            _io.OnConnect("/social", Connected);
            _io.OnDisconnect("/social", Disconnected);
            _ticker = new Timer(_ => Scan(), null, 2000, 2000);

            app.MapGet("/friends/hub", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                List<User> friends;
                int requests;
                lock (_gate)
                {
                    friends = Set(_friends, me.Id).Select(_users.ById).Where(u => u != null).ToList();
                    requests = Asks(_incoming, me.Id).Count;
                }
                var online = friends.Where(f => Online(f.Id)).ToList();
                var (unread, conversations) = _dm.Unread(me.Id);
                var (r, t) = Place(me.Id);
                Dictionary<string, object> room = null;
                if (r != null)
                    lock (Rooms.Gate)
                        room = new Dictionary<string, object>
                        {
                            ["id"] = r.Id, ["name"] = r.Name, ["code"] = r.Code, ["privacy"] = r.Privacy, ["inMatch"] = r.Table != null && !r.Table.Over,
                            ["seatsFree"] = Math.Max(0, r.Seats - r.Members.Count - r.Computers.Count - r.Held),
                        };
                return Results.Json(new Dictionary<string, object>
                {
                    ["friends"] = friends.Count, ["online"] = online.Count, ["requests"] = requests, ["unread"] = unread,
                    ["unreadConversations"] = conversations, ["publicId"] = me.PublicId, ["room"] = room,
                    ["faces"] = online.Concat(friends.Except(online)).Take(6).Select(f => new Dictionary<string, object>
                        { ["userId"] = f.Id, ["name"] = f.Name, ["avatarId"] = f.AvatarId, ["online"] = Online(f.Id) }).ToList(),
                });
            }));

            app.MapGet("/friends", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                List<User> friends;
                lock (_gate) friends = Set(_friends, me.Id).Select(_users.ById).Where(u => u != null).ToList();
                return Results.Json(friends.Select(f => FriendRow(f, me.Id)).ToList());
            }));

            app.MapGet("/friends/requests/incoming", (HttpContext ctx) => _auth.With(ctx, (me, _) => Results.Json(Requests(me.Id))));
            app.MapGet("/friends/requests/outgoing", (HttpContext ctx) => _auth.With(ctx, (me, _) => Results.Json(Outgoing(me.Id))));

            app.MapPost("/friends/requests", (HttpContext ctx) => _auth.With(ctx, (me, body) =>
            {
                var publicId = Digits(Http.Str(body, "publicId"));
                var userId = Http.Str(body, "userId");
                if (string.IsNullOrEmpty(publicId) && string.IsNullOrEmpty(userId))
                    return Http.Fail(400, "TARGET_REQUIRED", "publicId or userId is required");
                var to = userId != null ? _users.ById(userId) : _users.Find(u => u.PublicId == publicId);
                return Request(me, to);
            }));

            app.MapPost("/friends/requests/{id}/accept", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) => Accept(me, id)));

            app.MapPost("/friends/requests/{id}/decline", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                lock (_gate)
                    if (!Asks(_incoming, me.Id).Remove(id)) return Http.Fail(404, "REQUEST_NOT_FOUND", "no such request");
                Push(id, "friends", new { kind = "declined", userId = me.Id });
                return Results.Json(new { declined = true });
            }));

            app.MapDelete("/friends/requests/{id}", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                lock (_gate)
                    if (!Asks(_incoming, id).Remove(me.Id)) return Http.Fail(404, "REQUEST_NOT_FOUND", "no such request");
                Push(id, "friends", new { kind = "cancelled", userId = me.Id });
                return Results.Json(new { cancelled = true });
            }));

            app.MapDelete("/friends/{id}", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                lock (_gate)
                {
                    if (!Set(_friends, me.Id).Remove(id)) return Http.Fail(404, "NOT_FRIENDS", "you are not friends");
                    Set(_friends, id).Remove(me.Id);
                }
                Push(id, "friends", new { kind = "removed", userId = me.Id });
                return Results.Json(new { removed = true });
            }));

            app.MapGet("/friends/search", (HttpContext ctx, string q) => _auth.With(ctx, (me, _) =>
            {
                var query = Digits(q) ?? "";
                if (query.Length == 0) return Results.Json(new List<object>());
                bool number = query.All(char.IsDigit);
                var found = new List<User>();
                foreach (var u in new[] { _users.Find(x => number && x.PublicId == query) }
                    .Concat(number ? Enumerable.Empty<User>() : Matching(query)))
                    if (u != null && u.Id != me.Id && u.Name != null && !Blocked(me.Id, u.Id) && !found.Contains(u)) found.Add(u);
                return Results.Json(found.Take(20).Select(u => Card(u, me.Id)).ToList());
            }));

            app.MapGet("/friends/gifts", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                lock (_gate)
                    return Results.Json(new { count = _giftsWaiting.TryGetValue(me.Id, out var g) ? g.Count : 0, coinsEach = GiftCoins });
            }));

            app.MapPost("/friends/gifts/collect", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                int count;
                lock (_gate)
                {
                    count = _giftsWaiting.TryGetValue(me.Id, out var g) ? g.Count : 0;
                    _giftsWaiting.Remove(me.Id);
                }
                _wallet.Credit(me.Id, count * GiftCoins, 0);
                var (coins, gems) = _wallet.Balance(me.Id);
                return Results.Json(new { coins = count * GiftCoins, count, balance = new { coins, gems } });
            }));

            app.MapPost("/friends/{id}/gift", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                lock (_gate)
                {
                    if (!Set(_friends, me.Id).Contains(id)) return Http.Fail(403, "NOT_FRIENDS", "you are not friends");
                    if (_giftDay.TryGetValue((me.Id, id), out var day) && day == Today)
                        return Http.Fail(409, "GIFT_ALREADY_SENT", "today's gift to this friend has gone");
                    _giftDay[(me.Id, id)] = Today;
                    if (!_giftsWaiting.TryGetValue(id, out var list)) _giftsWaiting[id] = list = new List<string>();
                    list.Add(me.Id);
                }
                _notes.Add(id, "giftReceived", "notifications.giftReceived.title", null, new object[] { me.Name }, "/friends");
                Push(id, "friends", new { kind = "gift", userId = me.Id });
                return Results.Json(new { sent = true });
            }));

            app.MapPost("/friends/{id}/nudge", (HttpContext ctx, string id) => _auth.With(ctx, (me, body) =>
            {
                var kind = Http.Str(body, "kind");
                if (kind != "remind" && kind != "challenge") return Http.Fail(400, "NUDGE_INVALID", "kind is remind or challenge");
                if (!AreFriends(me.Id, id)) return Http.Fail(403, "NOT_FRIENDS", "you are not friends");
                lock (_gate)
                    if (!_nudges.Add((me.Id, id, kind, Today))) return Http.Fail(409, "NUDGE_ALREADY_SENT", "today's " + kind + " to this friend has gone");
                var k = kind == "remind" ? "friendRemind" : "friendChallenge";
                _notes.Add(id, k, "notifications." + k + ".title", null, new object[] { me.Name }, "/friends");
                return Results.Json(new { sent = true });
            }));

            app.MapPost("/friends/{id}/invite", (HttpContext ctx, string id) => _auth.With(ctx, (me, body) =>
            {
                var roomId = Http.Str(body, "roomId");
                if (!AreFriends(me.Id, id)) return Http.Fail(403, "NOT_FRIENDS", "you are not friends");
                if (Blocked(me.Id, id)) return Http.Fail(403, "BLOCKED", "this player cannot be invited");
                Dictionary<string, object> invite;
                lock (Rooms.Gate)
                {
                    var r = _rooms.Find(roomId);
                    if (r == null) return Http.Fail(404, "ROOM_NOT_FOUND", "no such room");
                    if (r.Member(me.Id) == null) return Http.Fail(403, "ROOM_NOT_MEMBER", "invite from a room you are in");
                    if (r.Member(id) != null) return Http.Fail(409, "ROOM_ALREADY_MEMBER", "your friend is already in the room");
                    invite = new Dictionary<string, object>
                    {
                        ["fromUserId"] = me.Id, ["fromName"] = me.Name, ["fromAvatarId"] = me.AvatarId,
                        ["roomId"] = r.Id, ["roomName"] = r.Name, ["code"] = r.Code,
                    };
                }
                lock (_gate)
                {
                    if (_invites.TryGetValue((me.Id, id, roomId), out var at) && at.AddSeconds(InviteSeconds) > Now)
                        return Http.Fail(409, "INVITE_ALREADY_SENT", "an invite to this room is still open");
                    _invites[(me.Id, id, roomId)] = Now;
                }
                Push(id, "invite", invite);
                _notes.Add(id, "roomInvite", "notifications.roomInvite.title", null, new object[] { me.Name, invite["roomName"] },
                    "/rooms/join?code=" + invite["code"]);
                return Results.Json(new { invited = true });
            }));

            app.MapPut("/friends/me/activity", (HttpContext ctx) => _auth.With(ctx, (me, body) =>
            {
                var game = Http.Str(body, "game");
                if (game != "fenverel" && game != "bint") return Http.Fail(400, "GAME_INVALID", "game is fenverel or bint");
                var mode = Http.Str(body, "mode") == "pairs" && game == "fenverel" ? "pairs" : null;
                lock (_gate) _claims[me.Id] = new Claim { Game = game, Mode = mode, Until = Now.AddSeconds(ActivitySeconds) };
                Scan();
                return Results.Json(new { game, mode, until = Http.Iso(Now.AddSeconds(ActivitySeconds)) });
            }));

            app.MapDelete("/friends/me/activity", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                lock (_gate) _claims.Remove(me.Id);
                Scan();
                return Results.Json(new { cleared = true });
            }));

            app.MapGet("/users/me/blocked", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                List<string> ids;
                lock (_gate) ids = Set(_blocks, me.Id).ToList();
                return Results.Json(ids.Select(_users.ById).Where(u => u != null).Select(Row).ToList());
            }));

            app.MapGet("/users/{id}/card", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                var u = _users.ById(id);
                return u == null ? Http.Fail(404, "USER_NOT_FOUND", "no such player") : Results.Json(Card(u, me.Id));
            }));

            app.MapPost("/users/{id}/block", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                if (_users.ById(id) == null) return Http.Fail(404, "USER_NOT_FOUND", "no such player");
                if (id == me.Id) return Http.Fail(400, "BLOCK_SELF", "you cannot block yourself");
                bool wereFriends;
                lock (_gate)
                {
                    Set(_blocks, me.Id).Add(id);
                    wereFriends = Set(_friends, me.Id).Remove(id);
                    Set(_friends, id).Remove(me.Id);
                    Asks(_incoming, me.Id).Remove(id);
                    Asks(_incoming, id).Remove(me.Id);
                }
                if (wereFriends) Push(id, "friends", new { kind = "removed", userId = me.Id });
                return Results.Json(new { blocked = true });
            }));

            app.MapDelete("/users/{id}/block", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                lock (_gate)
                    if (!Set(_blocks, me.Id).Remove(id)) return Http.Fail(404, "NOT_BLOCKED", "this player is not blocked");
                return Results.Json(new { blocked = false });
            }));

            app.MapPost("/users/{id}/report", (HttpContext ctx, string id) => _auth.With(ctx, (me, body) =>
            {
                var reason = Http.Str(body, "reason");
                if (!Reasons.Contains(reason)) return Http.Fail(400, "REASON_INVALID", "reason is one of " + string.Join("|", Reasons));
                if (_users.ById(id) == null) return Http.Fail(404, "USER_NOT_FOUND", "no such player");
                if (id == me.Id) return Http.Fail(400, "REPORT_SELF", "you cannot report yourself");
                var report = new Dictionary<string, object>
                {
                    ["id"] = "rep_" + Http.NewId(), ["by"] = me.Id, ["userId"] = id, ["reason"] = reason,
                    ["details"] = Http.Str(body, "details"), ["chatMessageId"] = Http.Str(body, "chatMessageId"),
                    ["directMessageId"] = Http.Str(body, "directMessageId"), ["roomChatMessageId"] = Http.Str(body, "roomChatMessageId"),
                    ["createdAt"] = Http.Iso(Now),
                };
                lock (_gate) _reports.Add(report);
                Console.WriteLine("[report] " + me.Id + " reported " + id + " for " + reason);
                return Results.Json(new { reported = true, id = report["id"] });
            }));
        }

        /// <summary>Players whose name holds <paramref name="name"/>; Users offers only Find, so its walk collects them.</summary>
        IEnumerable<User> Matching(string name)
        {
            var found = new List<User>();
            _users.Find(u =>
            {
                if (u.Name != null && u.Name.Contains(name, StringComparison.OrdinalIgnoreCase)) found.Add(u);
                return false;
            });
            return found;
        }
    }
}
