// Stands in for the game's server: majalis, the live audio rooms (/majalis/*): browse, follow, create, join and leave,
// the stage of mic seats with requests, invites and moderation, room chat, likes and reactions, settings, listeners,
// rankings, the voice token, and the /majlis socket (watchMajlis, unwatchMajlis, majlisReaction, majlisLike and pushes).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Fenverel.GameServer
{
    public sealed class Majlis
    {
        public sealed class Seat
        {
            public string UserId;
            public bool Muted, Locked;
        }

        public sealed class Ask
        {
            public string Id, UserId;
            public int SeatIndex;
        }

        public string Id, Number, Name, OwnerId, Topic, Announcement, Background, Status = "live";
        public int StageSize;
        public long LikeCount;
        public DateTime CreatedAt;
        public readonly HashSet<string> Followers = new HashSet<string>();
        /// <summary>Everyone inside, in the order they came in.</summary>
        public readonly List<string> Members = new List<string>();
        public Seat[] Stage;
        public readonly List<Ask> Asks = new List<Ask>();
        /// <summary>Open mic invites: invited user → seat.</summary>
        public readonly Dictionary<string, int> Invites = new Dictionary<string, int>();
        public readonly List<Dictionary<string, object>> Chat = new List<Dictionary<string, object>>();
        /// <summary>Gems received (charm) and given (contribution) in this room, per user.</summary>
        public readonly Dictionary<string, long> Charm = new Dictionary<string, long>(), Given = new Dictionary<string, long>();

        public int SeatOf(string userId) => Array.FindIndex(Stage, s => s.UserId == userId);
        public int FreeSeat(int wanted) =>
            wanted >= 0 && wanted < Stage.Length && Stage[wanted].UserId == null && !Stage[wanted].Locked ? wanted
            : Array.FindIndex(Stage, s => s.UserId == null && !s.Locked);
    }

    public sealed class Majalis : IArea
    {
        public const int NameMax = 24, LineMax = 80, ChatKeep = 100, MaxMembers = 200, QueueMax = 50;
        static readonly int[] StageSizes = { 10, 8 };

        public readonly object Gate = new object();
        readonly Dictionary<string, Majlis> _byId = new Dictionary<string, Majlis>();
        /// <summary>The rooms each /majlis socket watches.</summary>
        readonly Dictionary<SocketClient, HashSet<string>> _watching = new Dictionary<SocketClient, HashSet<string>>();
        readonly ServerOptions _options;
        readonly Auth _auth;
        readonly Users _users;
        readonly Friends _friends;
        SocketIoServer _io;

        public Majalis(ServerOptions options, Auth auth, Users users, Friends friends)
        {
            _options = options;
            _auth = auth;
            _users = users;
            _friends = friends;
            users.Deleted += u =>
            {
                lock (Gate)
                    foreach (var m in _byId.Values.Where(m => m.Status == "live").ToList())
                        if (m.OwnerId == u.Id) Close(m);
                        else if (m.Members.Contains(u.Id)) Leave(m, u.Id);
            };
        }

        public Majlis Find(string id)
        {
            lock (Gate) return id != null && _byId.TryGetValue(id, out var m) ? m : null;
        }

        // ------------------------------------------------------------------ shapes

        string Role(Majlis m, string userId) => userId == m.OwnerId ? "host" : m.SeatOf(userId) >= 0 ? "speaker" : "listener";

        Dictionary<string, object> Room(Majlis m, string me) => new Dictionary<string, object>
        {
            ["id"] = m.Id, ["name"] = m.Name, ["publicId"] = m.Number, ["ownerUserId"] = m.OwnerId,
            ["host"] = _friends.Person(m.OwnerId), ["status"] = m.Status, ["topic"] = m.Topic, ["privacy"] = "public",
            ["listenerCount"] = m.Members.Count, ["stageSize"] = m.StageSize, ["announcement"] = m.Announcement,
            ["background"] = m.Background, ["likeCount"] = m.LikeCount, ["following"] = m.Followers.Contains(me),
            ["followers"] = m.Followers.Count, ["tags"] = new List<string>(),
        };

        /// <summary>The roster: every member (on stage with a seat index), and the locked empty seats.</summary>
        List<Dictionary<string, object>> Roster(Majlis m)
        {
            var rows = m.Members.Select(uid =>
            {
                int seat = m.SeatOf(uid);
                var row = new Dictionary<string, object>
                {
                    ["userId"] = uid, ["onStage"] = seat >= 0, ["role"] = Role(m, uid), ["player"] = _friends.Person(uid),
                    ["stars"] = m.Charm.TryGetValue(uid, out var charm) ? charm : 0,
                };
                if (seat >= 0)
                {
                    row["seatIndex"] = seat;
                    row["isMuted"] = m.Stage[seat].Muted;
                }
                return row;
            }).ToList();
            for (int i = 0; i < m.Stage.Length; i++)
                if (m.Stage[i].Locked && m.Stage[i].UserId == null)
                    rows.Add(new Dictionary<string, object> { ["seatIndex"] = i, ["locked"] = true });
            return rows;
        }

        Dictionary<string, object> Request(Majlis.Ask a) => new Dictionary<string, object>
        {
            ["id"] = a.Id, ["userId"] = a.UserId, ["seatIndex"] = a.SeatIndex, ["player"] = _friends.Person(a.UserId),
            ["vip"] = _users.ById(a.UserId) is User u && _friends.Vip(u),
        };

        Dictionary<string, object> Snapshot(Majlis m, string me)
        {
            bool moderates = me == m.OwnerId;
            var snap = new Dictionary<string, object>
            {
                ["majlis"] = Room(m, me), ["seats"] = Roster(m), ["canModerate"] = moderates,
                ["topSupporters"] = m.Given.OrderByDescending(kv => kv.Value).Take(3)
                    .Select((kv, i) => new Dictionary<string, object> { ["rank"] = i + 1, ["userId"] = kv.Key, ["player"] = _friends.Person(kv.Key) }).ToList(),
                ["micRequests"] = m.Asks.Where(a => moderates || a.UserId == me).Select(Request).ToList(),
            };
            if (m.Members.Contains(me)) snap["viewerRole"] = Role(m, me);
            return snap;
        }

        Dictionary<string, object> Person(string userId) => _friends.Person(userId);

        // ------------------------------------------------------------------ pushes

        public void Emit(Majlis m, string evt, Dictionary<string, object> data)
        {
            data["majlisId"] = m.Id;
            List<SocketClient> to;
            lock (Gate) to = _watching.Where(w => w.Value.Contains(m.Id)).Select(w => w.Key).ToList();
            foreach (var c in to) _ = c.Emit(evt, data);
        }

        void SeatsChanged(Majlis m) =>
            Emit(m, "seatChanged", new Dictionary<string, object> { ["seats"] = Roster(m), ["stageSize"] = m.StageSize });

        void Count(Majlis m) =>
            Emit(m, "listenerCountChanged", new Dictionary<string, object> { ["listenerCount"] = m.Members.Count });

        /// <summary>Gems given in this room: the giver's contribution and each receiver's charm (their seat's stars).</summary>
        public void Gifted(Majlis m, string from, IEnumerable<string> to, long gemsEach)
        {
            lock (Gate)
            {
                int n = 0;
                foreach (var uid in to)
                {
                    m.Charm[uid] = (m.Charm.TryGetValue(uid, out var c) ? c : 0) + gemsEach;
                    n++;
                }
                m.Given[from] = (m.Given.TryGetValue(from, out var g) ? g : 0) + gemsEach * n;
            }
            SeatsChanged(m);
        }

        void Leave(Majlis m, string userId)
        {
            bool seated = m.SeatOf(userId) >= 0;
            if (seated) m.Stage[m.SeatOf(userId)] = new Majlis.Seat { Locked = false };
            m.Members.Remove(userId);
            m.Asks.RemoveAll(a => a.UserId == userId);
            m.Invites.Remove(userId);
            foreach (var w in _watching.Where(w => w.Key.UserId == userId)) w.Value.Remove(m.Id);
            if (seated) SeatsChanged(m);
            Count(m);
        }

        void Close(Majlis m)
        {
            m.Status = "closed";
            Emit(m, "majlisClosed", new Dictionary<string, object>());
            foreach (var w in _watching.Values) w.Remove(m.Id);
        }

        void Sit(Majlis m, string userId, int seat)
        {
            m.Stage[seat] = new Majlis.Seat { UserId = userId };
            m.Asks.RemoveAll(a => a.UserId == userId);
            m.Invites.Remove(userId);
            SeatsChanged(m);
        }

        // ------------------------------------------------------------------ paths

        /// <summary>The live room a member acts in, or the refusal.</summary>
        IResult Inside(string id, User me, out Majlis m)
        {
            m = Find(id);
            if (m == null) return Http.Fail(404, "MAJLIS_NOT_FOUND", "no such majlis");
            if (m.Status != "live") return Http.Fail(409, "MAJLIS_CLOSED", "the majlis has closed");
            return m.Members.Contains(me.Id) ? null : Http.Fail(403, "MAJLIS_NOT_MEMBER", "join the majlis first");
        }

        IResult Owner(string id, User me, out Majlis m)
        {
            m = Find(id);
            if (m == null) return Http.Fail(404, "MAJLIS_NOT_FOUND", "no such majlis");
            if (m.Status != "live") return Http.Fail(409, "MAJLIS_CLOSED", "the majlis has closed");
            return m.OwnerId == me.Id ? null : Http.Fail(403, "MAJLIS_NOT_OWNER", "only the owner may do that");
        }

        public void Map(WebApplication app)
        {
            _io = app.Services.GetRequiredService<SocketIoServer>();
            _io.OnDisconnect("/majlis", c => { lock (Gate) _watching.Remove(c); });

            app.MapGet("/majalis", (HttpContext ctx, int? limit, int? offset, bool? followed) => _auth.With(ctx, (me, _) =>
            {
                lock (Gate)
                    return Results.Json(new
                    {
                        majalis = _byId.Values.Where(m => m.Status == "live" && (followed != true || m.Followers.Contains(me.Id)))
                            .OrderByDescending(m => m.Members.Count).ThenByDescending(m => m.CreatedAt)
                            .Skip(Math.Max(0, offset ?? 0)).Take(Math.Clamp(limit ?? 30, 1, 100)).Select(m => Room(m, me.Id)).ToList(),
                    });
            }));

            app.MapPost("/majalis", (HttpContext ctx) => _auth.With(ctx, (me, body) =>
            {
                var name = Http.Str(body, "name")?.Trim();
                if (string.IsNullOrEmpty(name) || new StringInfo(name).LengthInTextElements > NameMax)
                    return Http.Fail(400, "NAME_INVALID", "a majlis name is 1 to " + NameMax + " characters");
                var size = (int)(Http.Long(body, "stageSize") ?? StageSizes[0]);
                if (!StageSizes.Contains(size)) return Http.Fail(400, "STAGE_SIZE_INVALID", "the stage holds 10 or 8 seats");
                lock (Gate)
                {
                    var m = new Majlis
                    {
                        Id = "mj_" + Http.NewId(6), Name = name, OwnerId = me.Id, StageSize = size, CreatedAt = _options.UtcNow(),
                        Stage = Enumerable.Range(0, size).Select(_ => new Majlis.Seat()).ToArray(),
                    };
                    do m.Number = RandomNumberGenerator.GetInt32(100000, 1000000).ToString(CultureInfo.InvariantCulture);
                    while (_byId.Values.Any(o => o.Number == m.Number));
                    m.Members.Add(me.Id);
                    m.Stage[0].UserId = me.Id;
                    _byId[m.Id] = m;
                    return Results.Json(Snapshot(m, me.Id));
                }
            }));

            app.MapGet("/majalis/{id}", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                var m = Find(id);
                if (m == null) return Http.Fail(404, "MAJLIS_NOT_FOUND", "no such majlis");
                if (m.Status != "live") return Http.Fail(409, "MAJLIS_CLOSED", "the majlis has closed");
                lock (Gate) return Results.Json(Snapshot(m, me.Id));
            }));

            app.MapPost("/majalis/{id}/join", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                var m = Find(id);
                if (m == null) return Http.Fail(404, "MAJLIS_NOT_FOUND", "no such majlis");
                if (m.Status != "live") return Http.Fail(409, "MAJLIS_CLOSED", "the majlis has closed");
                if (_friends.Blocked(me.Id, m.OwnerId)) return Http.Fail(403, "BLOCKED", "the owner's room is closed to you");
                lock (Gate)
                {
                    if (!m.Members.Contains(me.Id))
                    {
                        if (m.Members.Count >= MaxMembers) return Http.Fail(409, "MAJLIS_FULL", "the majlis is full");
                        m.Members.Add(me.Id);
                        Emit(m, "memberJoined", new Dictionary<string, object> { ["user"] = Person(me.Id) });
                        Count(m);
                    }
                    return Results.Json(Snapshot(m, me.Id));
                }
            }));

            app.MapDelete("/majalis/{id}/leave", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                var m = Find(id);
                if (m == null) return Http.Fail(404, "MAJLIS_NOT_FOUND", "no such majlis");
                lock (Gate)
                    if (m.Members.Contains(me.Id)) Leave(m, me.Id);
                return Results.Json(new { left = true });
            }));

            app.MapDelete("/majalis/{id}", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                lock (Gate)
                {
                    var refused = Owner(id, me, out var m);
                    if (refused != null) return refused;
                    Close(m);
                    return Results.Json(new { closed = true });
                }
            }));

            app.MapPatch("/majalis/{id}", (HttpContext ctx, string id) => _auth.With(ctx, (me, body) =>
            {
                lock (Gate)
                {
                    var refused = Owner(id, me, out var m);
                    if (refused != null) return refused;
                    var changed = new Dictionary<string, object>();
                    if (body["topic"] != null) changed["topic"] = m.Topic = Http.Str(body, "topic")?.Trim();
                    if (body.ContainsKey("announcement")) changed["announcement"] = m.Announcement = Http.Str(body, "announcement")?.Trim();
                    if (body["background"] != null) changed["background"] = m.Background = Http.Str(body, "background");
                    if (changed.Count > 0) Emit(m, "majlisUpdated", changed);
                    return Results.Json(Room(m, me.Id));
                }
            }));

            app.MapGet("/majalis/{id}/messages", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                lock (Gate)
                {
                    var refused = Inside(id, me, out var m);
                    return refused ?? Results.Json(new { items = m.Chat.ToList() });
                }
            }));

            app.MapPost("/majalis/{id}/messages", (HttpContext ctx, string id) => _auth.With(ctx, (me, body) =>
            {
                var text = Http.Str(body, "body")?.Trim();
                if (string.IsNullOrEmpty(text)) return Http.Fail(400, "TEXT_REQUIRED", "an empty line is not sent");
                if (new StringInfo(text).LengthInTextElements > LineMax) return Http.Fail(400, "TEXT_TOO_LONG", "a line is at most " + LineMax + " characters");
                lock (Gate)
                {
                    var refused = Inside(id, me, out var m);
                    if (refused != null) return refused;
                    var line = new Dictionary<string, object>
                    {
                        ["id"] = "ml_" + Http.NewId(), ["majlisId"] = m.Id, ["body"] = text, ["userId"] = me.Id,
                        ["player"] = Person(me.Id), ["vip"] = _friends.Vip(me), ["createdAt"] = Http.Iso(_options.UtcNow()),
                    };
                    m.Chat.Add(line);
                    if (m.Chat.Count > ChatKeep) m.Chat.RemoveAt(0);
                    Emit(m, "message", new Dictionary<string, object>(line));
                    return Results.Json(line);
                }
            }));

            app.MapPost("/majalis/{id}/seats/request", (HttpContext ctx, string id) => _auth.With(ctx, (me, body) =>
            {
                lock (Gate)
                {
                    var refused = Inside(id, me, out var m);
                    if (refused != null) return refused;
                    if (m.SeatOf(me.Id) >= 0) return Http.Fail(409, "MAJLIS_ALREADY_ON_STAGE", "you are on the stage");
                    int wanted = (int)(Http.Long(body, "seatIndex") ?? -1);
                    if (wanted >= 0 && wanted < m.Stage.Length)
                    {
                        if (m.Stage[wanted].Locked) return Http.Fail(409, "MAJLIS_SEAT_LOCKED", "that seat is locked");
                        if (m.Stage[wanted].UserId != null) return Http.Fail(409, "MAJLIS_SEAT_TAKEN", "that seat is taken");
                    }
                    if (m.OwnerId == me.Id)
                    {
                        int seat = m.FreeSeat(wanted);
                        if (seat < 0) return Http.Fail(409, "MAJLIS_STAGE_FULL", "every seat is taken");
                        Sit(m, me.Id, seat);
                        return Results.Json(new { seated = true, seatIndex = seat });
                    }
                    var ask = m.Asks.FirstOrDefault(a => a.UserId == me.Id);
                    if (ask == null)
                    {
                        if (m.Asks.Count >= QueueMax) return Http.Fail(409, "MAJLIS_MIC_QUEUE_FULL", "the mic queue is full");
                        m.Asks.Add(ask = new Majlis.Ask { Id = "mq_" + Http.NewId(), UserId = me.Id, SeatIndex = wanted });
                        var data = Request(ask);
                        data["majlisId"] = m.Id;
                        foreach (var w in _watching.Where(w => w.Key.UserId == m.OwnerId && w.Value.Contains(m.Id)).ToList())
                            _ = w.Key.Emit("micRequested", data);
                    }
                    return Results.Json(new { requested = true, id = ask.Id });
                }
            }));

            app.MapPost("/majalis/{id}/seats/requests/{rid}/{verdict}", (HttpContext ctx, string id, string rid, string verdict) => _auth.With(ctx, (me, _) =>
            {
                if (verdict != "approve" && verdict != "decline") return Http.Fail(404, "NOT_FOUND", "approve or decline");
                lock (Gate)
                {
                    var refused = Owner(id, me, out var m);
                    if (refused != null) return refused;
                    var ask = m.Asks.FirstOrDefault(a => a.Id == rid);
                    if (ask == null || !m.Members.Contains(ask.UserId)) return Http.Fail(404, "MAJLIS_MIC_REQUEST_NOT_FOUND", "the request is gone");
                    int seat = verdict == "approve" ? m.FreeSeat(ask.SeatIndex) : -1;
                    if (verdict == "approve" && seat < 0) return Http.Fail(409, "MAJLIS_STAGE_FULL", "every seat is taken");
                    m.Asks.Remove(ask);
                    var decided = Request(ask);
                    decided["status"] = verdict == "approve" ? "approved" : "declined";
                    Emit(m, "micDecided", decided);
                    if (seat >= 0) Sit(m, ask.UserId, seat);
                    return Results.Json(new { status = decided["status"] });
                }
            }));

            app.MapPost("/majalis/{id}/seats/leave", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                lock (Gate)
                {
                    var refused = Inside(id, me, out var m);
                    if (refused != null) return refused;
                    int seat = m.SeatOf(me.Id);
                    if (seat >= 0)
                    {
                        m.Stage[seat] = new Majlis.Seat();
                        SeatsChanged(m);
                    }
                    return Results.Json(Snapshot(m, me.Id));
                }
            }));

            app.MapPost("/majalis/{id}/seats/invite", (HttpContext ctx, string id) => _auth.With(ctx, (me, body) =>
            {
                var uid = Http.Str(body, "userId");
                lock (Gate)
                {
                    var refused = Owner(id, me, out var m);
                    if (refused != null) return refused;
                    if (uid == null || !m.Members.Contains(uid)) return Http.Fail(404, "MAJLIS_NOT_MEMBER", "that player is not in the majlis");
                    if (m.SeatOf(uid) >= 0) return Http.Fail(409, "MAJLIS_ALREADY_ON_STAGE", "that player is on the stage");
                    int seat = m.FreeSeat(-1);
                    if (seat < 0) return Http.Fail(409, "MAJLIS_STAGE_FULL", "every seat is taken");
                    m.Invites[uid] = seat;
                    var data = new Dictionary<string, object> { ["majlisId"] = m.Id, ["byName"] = me.Name, ["seatIndex"] = seat };
                    foreach (var w in _watching.Where(w => w.Key.UserId == uid && w.Value.Contains(m.Id)).ToList())
                        _ = w.Key.Emit("micInvited", data);
                    return Results.Json(new { invited = true, seatIndex = seat });
                }
            }));

            app.MapPost("/majalis/{id}/seats/invite/accept", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                lock (Gate)
                {
                    var refused = Inside(id, me, out var m);
                    if (refused != null) return refused;
                    if (!m.Invites.TryGetValue(me.Id, out var wanted)) return Http.Fail(404, "MAJLIS_INVITE_NOT_FOUND", "the invite is gone");
                    if (m.SeatOf(me.Id) >= 0) return Http.Fail(409, "MAJLIS_ALREADY_ON_STAGE", "you are on the stage");
                    int seat = m.FreeSeat(wanted);
                    if (seat < 0) return Http.Fail(409, "MAJLIS_STAGE_FULL", "every seat is taken");
                    Sit(m, me.Id, seat);
                    return Results.Json(new { seated = true, seatIndex = seat });
                }
            }));

            app.MapPost("/majalis/{id}/seats/{n:int}/{action}", (HttpContext ctx, string id, int n, string action) => _auth.With(ctx, (me, _) =>
            {
                lock (Gate)
                {
                    var refused = Owner(id, me, out var m);
                    if (refused != null) return refused;
                    if (n < 0 || n >= m.Stage.Length) return Http.Fail(400, "SEAT_INVALID", "no such seat");
                    var s = m.Stage[n];
                    switch (action)
                    {
                        case "kick":
                        case "mute":
                        case "unmute":
                            if (s.UserId == null) return Http.Fail(409, "MAJLIS_SEAT_EMPTY", "nobody sits there");
                            if (s.UserId == m.OwnerId) return Http.Fail(403, "MAJLIS_CANNOT_MODERATE_HOST", "the host's seat is the host's");
                            if (action == "kick") m.Stage[n] = new Majlis.Seat();
                            else s.Muted = action == "mute";
                            break;
                        case "lock":
                            if (s.UserId != null) return Http.Fail(409, "MAJLIS_SEAT_OCCUPIED", "someone sits there");
                            s.Locked = true;
                            break;
                        case "unlock":
                            s.Locked = false;
                            break;
                        default:
                            return Http.Fail(404, "NOT_IMPLEMENTED", "no such seat action");
                    }
                    SeatsChanged(m);
                    return Results.Json(new { done = action });
                }
            }));

            app.MapGet("/majalis/{id}/listeners", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                lock (Gate)
                {
                    var refused = Inside(id, me, out var m);
                    return refused ?? Results.Json(new
                    {
                        listeners = m.Members.Select(uid => new Dictionary<string, object> { ["user"] = Person(uid), ["role"] = Role(m, uid) }).ToList(),
                    });
                }
            }));

            app.MapGet("/majalis/{id}/rankings", (HttpContext ctx, string id, string type) => _auth.With(ctx, (me, _) =>
            {
                var m = Find(id);
                if (m == null) return Http.Fail(404, "MAJLIS_NOT_FOUND", "no such majlis");
                lock (Gate)
                    return Results.Json(new
                    {
                        rankings = (type == "charm" ? m.Charm : m.Given).OrderByDescending(kv => kv.Value).Take(10)
                            .Select(kv => new Dictionary<string, object> { ["user"] = Person(kv.Key), ["gems"] = kv.Value }).ToList(),
                    });
            }));

            app.MapPost("/majalis/{id}/follow", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) => Follow(id, me, true)));
            app.MapDelete("/majalis/{id}/follow", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) => Follow(id, me, false)));

            app.MapGet("/majalis/{id}/voice-token", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                lock (Gate)
                {
                    var refused = Inside(id, me, out var m);
                    return refused ?? Voice.Token(ctx, "majlis:" + m.Id, me.Id);
                }
            }));

            _io.On("/majlis", "watchMajlis", (c, data) =>
            {
                var m = Find(Http.Str(data as JsonObject, "majlisId"));
                lock (Gate)
                {
                    if (m == null || m.Status != "live" || !m.Members.Contains(c.UserId))
                        return Task.FromResult<object>(new { success = false, key = "MAJLIS_NOT_MEMBER" });
                    if (!_watching.TryGetValue(c, out var set)) _watching[c] = set = new HashSet<string>();
                    set.Add(m.Id);
                }
                return Task.FromResult<object>(new { success = true });
            });

            _io.On("/majlis", "unwatchMajlis", (c, data) =>
            {
                lock (Gate)
                    if (_watching.TryGetValue(c, out var set)) set.Remove(Http.Str(data as JsonObject, "majlisId") ?? "");
                return Task.FromResult<object>(new { success = true });
            });

            _io.On("/majlis", "majlisReaction", (c, data) =>
            {
                var m = Find(Http.Str(data as JsonObject, "majlisId"));
                var emoji = Http.Str(data as JsonObject, "emoji");
                if (m == null || string.IsNullOrEmpty(emoji) || !m.Members.Contains(c.UserId))
                    return Task.FromResult<object>(new { success = false, key = "MAJLIS_NOT_MEMBER" });
                Emit(m, "reaction", new Dictionary<string, object> { ["userId"] = c.UserId, ["emoji"] = emoji });
                return Task.FromResult<object>(new { success = true });
            });

            _io.On("/majlis", "majlisLike", (c, data) =>
            {
                var m = Find(Http.Str(data as JsonObject, "majlisId"));
                var count = Http.Long(data as JsonObject, "count") ?? 0;
                if (m == null || !m.Members.Contains(c.UserId))
                    return Task.FromResult<object>(new { success = false, key = "MAJLIS_NOT_MEMBER" });
                long total;
                lock (Gate) total = m.LikeCount += Math.Clamp(count, 0, 20);
                Emit(m, "likesChanged", new Dictionary<string, object> { ["likeCount"] = total });
                return Task.FromResult<object>(new { success = true, data = new { likeCount = total } });
            });
        }

        IResult Follow(string id, User me, bool follow)
        {
            var m = Find(id);
            if (m == null) return Http.Fail(404, "MAJLIS_NOT_FOUND", "no such majlis");
            lock (Gate)
            {
                if (follow) m.Followers.Add(me.Id); else m.Followers.Remove(me.Id);
                return Results.Json(new { following = follow, followers = m.Followers.Count });
            }
        }
    }
}
