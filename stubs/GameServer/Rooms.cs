// Stands in for the game's server: rooms kept in memory (list, create, code lookup, join preview, join, leave, seats,
// computers, host rights and kicks, the reservation queue with its seat offers, room chat, watchRoom/roomChanged).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Fenverel.Domain.Pairs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Fenverel.GameServer
{
    public sealed class RoomMember
    {
        public string UserId;
        public int Seat;
        public long Paid;
        public bool MicBlocked, ChatBlocked, QuickReady, QuickPending;
    }

    public sealed class RoomSpectator
    {
        public string UserId, Sid;
        public bool MicBlocked, ChatBlocked;
        public DateTime JoinedAt;
    }

    public sealed class Reservation
    {
        public string UserId;
        /// <summary>The seat held for this place while its offer runs; -1 while it only waits.</summary>
        public int OfferedSeat = -1;
        public DateTime OfferEnds;
    }

    public sealed class Room
    {
        public string Id, Name, Code, HostId, Game = "fenverel", Mode = "solo", Privacy = "public", Level = "normal";
        public int Seats, Fee, TurnSeconds = 45, MaxSpectators = 5;
        public JsonObject BintRules;
        public bool Quick;
        public DateTime? QuickStartsAt;
        public int? QuickRounds;
        public DateTime CreatedAt;
        public readonly List<RoomMember> Members = new List<RoomMember>();
        /// <summary>Computer players the host put in seats: seat → bot key.</summary>
        public readonly SortedDictionary<int, string> Computers = new SortedDictionary<int, string>();
        public readonly List<RoomSpectator> Spectators = new List<RoomSpectator>();
        public readonly List<Reservation> Queue = new List<Reservation>();
        public readonly HashSet<string> Kicked = new HashSet<string>();
        public readonly List<Dictionary<string, object>> Chat = new List<Dictionary<string, object>>();
        /// <summary>The running match, null between matches.</summary>
        public Table Table;

        public RoomMember Member(string userId) => Members.FirstOrDefault(m => m.UserId == userId);
        public int Held => Queue.Count(q => q.OfferedSeat >= 0);
        public bool SeatTaken(int seat) => Members.Any(m => m.Seat == seat) || Computers.ContainsKey(seat)
            || Queue.Any(q => q.OfferedSeat == seat);
        public int FreeSeat(int? wanted = null)
        {
            if (wanted is int w) return w >= 0 && w < Seats && !SeatTaken(w) ? w : -1;
            for (int s = 0; s < Seats; s++) if (!SeatTaken(s)) return s;
            return -1;
        }
    }

    public sealed class Rooms : IArea
    {
        /// <summary>One lock for rooms and the matches they run.</summary>
        public static readonly object Gate = new object();
        public const int ChatMax = 300, ChatKeep = 100, OfferSeconds = 60;
        static readonly string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        static readonly string[] BotKeys = { "sara", "fahd", "khaled", "salman", "reem", "nawal", "mashael" };

        public readonly Dictionary<string, Room> All = new Dictionary<string, Room>();
        readonly Auth _auth;
        readonly Users _users;
        readonly Wallet _wallet;
        readonly ServerOptions _options;
        SocketIoServer _io;
        LiveTables _tables;
        Timer _ticker;

        public Rooms(Auth auth, Users users, Wallet wallet, ServerOptions options)
        {
            _auth = auth;
            _users = users;
            _wallet = wallet;
            _options = options;
        }

        public DateTime Now => _options.UtcNow();
        public long NowMs => new DateTimeOffset(Now).ToUnixTimeMilliseconds();

        // ------------------------------------------------------------------ shapes

        public Dictionary<string, object> Player(string userId)
        {
            var u = _users.ById(userId);
            return new Dictionary<string, object> { ["name"] = u?.Name ?? "", ["avatarId"] = u?.AvatarId };
        }

        public string BotKey(Room room, int seat)
        {
            if (room != null && room.Computers.TryGetValue(seat, out var key)) return key;
            return BotKeys[seat % BotKeys.Length];
        }

        /// <summary>The room JSON the client parses (RoomsService.Parse); the code only for those inside.</summary>
        public Dictionary<string, object> Describe(Room r, string me)
        {
            bool inside = r.Member(me) != null || r.HostId == me;
            var host = r.HostId == null ? null : Player(r.HostId);
            return new Dictionary<string, object>
            {
                ["id"] = r.Id, ["name"] = r.Name, ["seats"] = r.Seats, ["occupied"] = r.Members.Count + r.Computers.Count,
                ["heldSeats"] = r.Held, ["fee"] = r.Fee, ["hostUserId"] = r.HostId, ["host"] = host,
                ["privacy"] = r.Privacy, ["turnSeconds"] = r.TurnSeconds, ["code"] = inside ? r.Code : null,
                ["game"] = r.Game, ["mode"] = r.Mode, ["bintRules"] = r.BintRules?.DeepClone(),
                ["quick"] = r.Quick, ["quickStartsAt"] = r.QuickStartsAt is DateTime q ? Http.Iso(q) : null,
                ["quickWaitSeconds"] = r.Quick ? QuickMatch.WaitSeconds : null, ["quickRounds"] = r.QuickRounds,
                ["quickLevel"] = r.Quick ? r.Level : null, ["serverNow"] = Http.Iso(Now),
                ["matchId"] = r.Table?.Id, ["inMatch"] = r.Table != null,
                ["spectators"] = r.Spectators.Count, ["maxSpectators"] = r.MaxSpectators,
                ["computerSeats"] = r.Computers.Select(c => new Dictionary<string, object>
                    { ["seatIndex"] = c.Key, ["botKey"] = c.Value, ["name"] = "", ["avatarId"] = c.Value }).ToList(),
                ["roomSeats"] = r.Members.Select(m => new Dictionary<string, object>
                {
                    ["userId"] = m.UserId, ["seatIndex"] = m.Seat, ["player"] = Player(m.UserId),
                    ["isHost"] = m.UserId == r.HostId, ["micBlocked"] = m.MicBlocked, ["chatBlocked"] = m.ChatBlocked,
                    ["quickReady"] = m.QuickReady, ["quickPending"] = m.QuickPending,
                }).ToList(),
            };
        }

        public IResult Answer(Room r, string me) => Results.Json(Describe(r, me));

        // ------------------------------------------------------------------ pushes

        /// <summary>Everyone a room event reaches: its members and its watchers.</summary>
        public void Emit(Room r, string evt, object data)
        {
            foreach (var uid in r.Members.Select(m => m.UserId).Concat(r.Spectators.Select(s => s.UserId)).Distinct().ToList())
                _io.EmitToUser(uid, "/game", evt, data);
        }

        public void Changed(Room r, string kind = null)
        {
            var data = new Dictionary<string, object> { ["roomId"] = r.Id, ["matchId"] = r.Table?.Id };
            if (kind != null) data["kind"] = kind;
            Emit(r, "roomChanged", data);
        }

        // ------------------------------------------------------------------ rules shared with the other areas

        public Room Find(string id)
        {
            return id != null && All.TryGetValue(id, out var r) ? r : null;
        }

        public Room NewRoom(Action<Room> fill)
        {
            var r = new Room { Id = "r_" + Http.NewId(6), CreatedAt = Now };
            do r.Code = new string(Enumerable.Range(0, 6).Select(_ => CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)]).ToArray());
            while (All.Values.Any(o => o.Code == r.Code));
            fill(r);
            All[r.Id] = r;
            return r;
        }

        /// <summary>The 409 MATCH_LIVE_ELSEWHERE refusal when the user still holds a seat at a running match outside
        /// <paramref name="roomId"/>; null otherwise.</summary>
        public IResult LiveElsewhere(string userId, string roomId)
        {
            var t = _tables.SeatedAt(userId);
            if (t == null || t.RoomId == roomId) return null;
            return Http.Fail(409, "MATCH_LIVE_ELSEWHERE", "a match of yours is still running", _tables.Info(t, userId));
        }

        /// <summary>Takes <paramref name="userId"/> out of the room: refunds an unplayed stake, hands the host on,
        /// drops an empty room, and offers the freed seat to the queue.</summary>
        public void Remove(Room r, string userId, bool refund)
        {
            var m = r.Member(userId);
            if (m == null) return;
            r.Members.Remove(m);
            if (refund && m.Paid > 0) _wallet.Credit(userId, m.Paid, 0);
            _tables.Vacate(r, userId);
            if (r.HostId == userId) r.HostId = r.Quick ? null : r.Members.FirstOrDefault()?.UserId;
            if (r.Members.Count == 0)
            {
                // Nobody is left to play for: a running match is abandoned with the room.
                if (r.Table != null) r.Table.Over = true;
                r.Table = null;
                Changed(r, "deleted");
                foreach (var q in r.Queue) _io.EmitToUser(q.UserId, "/game", "seatOfferExpired", new { roomId = r.Id, reason = "roomClosed" });
                All.Remove(r.Id);
                return;
            }
            Offer(r);
            Changed(r);
        }

        /// <summary>Offers free seats to the first places of the queue that hold none.</summary>
        public void Offer(Room r)
        {
            foreach (var q in r.Queue.Where(q => q.OfferedSeat < 0).ToList())
            {
                int seat = r.FreeSeat();
                if (seat < 0) return;
                q.OfferedSeat = seat;
                q.OfferEnds = Now.AddSeconds(OfferSeconds);
                _io.EmitToUser(q.UserId, "/game", "seatOffered", new Dictionary<string, object>
                {
                    ["roomId"] = r.Id, ["code"] = r.Code, ["seatIndex"] = seat,
                    ["expiresAt"] = new DateTimeOffset(q.OfferEnds).ToUnixTimeMilliseconds(), ["serverTime"] = NowMs,
                    ["deepLink"] = "fenverel://rooms/offer?roomId=" + r.Id,
                });
            }
        }

        void ExpireOffers()
        {
            lock (Gate)
                foreach (var r in All.Values.ToList())
                {
                    var dead = r.Queue.Where(q => q.OfferedSeat >= 0 && q.OfferEnds <= Now).ToList();
                    if (dead.Count == 0) continue;
                    foreach (var q in dead)
                    {
                        r.Queue.Remove(q);
                        q.OfferedSeat = -1;
                        _io.EmitToUser(q.UserId, "/game", "seatOfferExpired", new { roomId = r.Id, reason = "expired" });
                    }
                    Offer(r);
                    // Those who let their offer run out keep a place, behind the others.
                    r.Queue.AddRange(dead);
                    Changed(r);
                }
        }

        /// <summary>Seats a user who passed every check; the stake is taken here.</summary>
        IResult Seat(Room r, User me, int seat)
        {
            if (r.Fee > 0 && !_wallet.TrySpend(me.Id, false, r.Fee))
                return Http.Fail(409, "WALLET_INSUFFICIENT_FUNDS", "not enough coins for the stake");
            r.Members.Add(new RoomMember { UserId = me.Id, Seat = seat, Paid = r.Fee });
            Changed(r);
            return Answer(r, me.Id);
        }

        static bool Host(Room r, User me) => r.HostId == me.Id;

        // ------------------------------------------------------------------ paths

        public void Map(WebApplication app)
        {
            _io = app.Services.GetRequiredService<SocketIoServer>();
            _tables = app.Services.GetRequiredService<LiveTables>();
            _ticker = new Timer(_ => ExpireOffers(), null, 1000, 1000);

            app.MapGet("/rooms", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                var q = ctx.Request.Query;
                string game = q["game"], mode = q["mode"];
                int limit = int.TryParse(q["limit"], out var l) ? Math.Clamp(l, 1, 100) : 50;
                int offset = int.TryParse(q["offset"], out var o) ? Math.Max(0, o) : 0;
                lock (Gate)
                {
                    var list = All.Values.Where(r => !r.Quick
                            && (string.IsNullOrEmpty(game) || game == "all" || r.Game == game)
                            && (string.IsNullOrEmpty(mode) || mode == "all" || r.Mode == mode))
                        .OrderByDescending(r => r.CreatedAt).Skip(offset).Take(limit).Select(r => Describe(r, me.Id)).ToList();
                    return Results.Json(new { rooms = list });
                }
            }));

            app.MapGet("/rooms/by-code", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                var code = ((string)ctx.Request.Query["code"] ?? "").Trim().ToUpperInvariant();
                lock (Gate)
                {
                    var r = All.Values.FirstOrDefault(x => !x.Quick && x.Code == code);
                    if (r == null) return Http.Fail(404, "ROOM_NOT_FOUND", "no room has this code");
                    var answer = Describe(r, me.Id);
                    answer["code"] = r.Code;
                    return Results.Json(answer);
                }
            }));

            app.MapGet("/rooms/{id}", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                lock (Gate)
                {
                    var r = Find(id);
                    return r == null ? Http.Fail(404, "ROOM_NOT_FOUND", "no such room") : Answer(r, me.Id);
                }
            }));

            app.MapPost("/rooms", (HttpContext ctx) => _auth.With(ctx, (me, body) =>
            {
                var name = Http.Str(body, "name")?.Trim();
                int seats = (int)(Http.Long(body, "seats") ?? 0), fee = (int)(Http.Long(body, "fee") ?? 0);
                var game = Http.Str(body, "game") == "bint" ? "bint" : "fenverel";
                var mode = Http.Str(body, "mode") == "pairs" ? "pairs" : "solo";
                bool seatsOk = game == "bint" ? seats == 4 || seats == 5
                    : mode == "pairs" ? PairRules.Supports(seats) : seats >= 4 && seats <= 6;
                if (string.IsNullOrEmpty(name) || name.Length > 24 || !seatsOk || fee < 0 || (game == "bint" && mode == "pairs"))
                    return Http.Fail(400, "ROOM_INVALID", "a name, a seat count the game offers and a stake are required");
                lock (Gate)
                {
                    var elsewhere = LiveElsewhere(me.Id, null);
                    if (elsewhere != null) return elsewhere;
                    if (fee > 0 && !_wallet.TrySpend(me.Id, false, fee))
                        return Http.Fail(409, "WALLET_INSUFFICIENT_FUNDS", "not enough coins for the stake");
                    var r = NewRoom(x =>
                    {
                        x.Name = name; x.Seats = seats; x.Fee = fee; x.Game = game; x.Mode = mode; x.HostId = me.Id;
                        x.Privacy = Http.Str(body, "privacy") == "private" ? "private" : "public";
                        x.TurnSeconds = (int)(Http.Long(body, "turnSeconds") ?? x.TurnSeconds);
                        x.BintRules = game == "bint" ? body["bintRules"]?.DeepClone() as JsonObject : null;
                        x.Members.Add(new RoomMember { UserId = me.Id, Seat = 0, Paid = fee });
                    });
                    return Answer(r, me.Id);
                }
            }));

            app.MapGet("/game/rooms/{id}/join-preview", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                lock (Gate)
                {
                    var r = Find(id);
                    if (r == null) return Http.Fail(404, "ROOM_NOT_FOUND", "no such room");
                    var q = ctx.Request.Query;
                    int? wanted = int.TryParse(q["seatIndex"], out var w) ? w : null;
                    int seat = r.FreeSeat(wanted);
                    var t = r.Table;
                    var answer = new Dictionary<string, object>
                    {
                        ["inMatch"] = t != null, ["game"] = r.Game, ["mode"] = r.Mode, ["fee"] = r.Fee,
                        ["joinsAt"] = t == null ? "now" : t.JoinsNextRound(seat) ? "nextRound" : "nextMatch", ["seat"] = seat >= 0 ? seat : null,
                        ["team"] = seat >= 0 && r.Mode == "pairs" ? PairRules.TeamOf(seat, r.Seats) : null,
                    };
                    if (t != null) _tables.Preview(t, answer);
                    return Results.Json(answer);
                }
            }));

            app.MapPost("/rooms/{id}/join", (HttpContext ctx, string id) => _auth.With(ctx, (me, body) =>
            {
                lock (Gate)
                {
                    var r = Find(id);
                    if (r == null) return Http.Fail(404, "ROOM_NOT_FOUND", "no such room");
                    if (r.Member(me.Id) != null) return Http.Fail(409, "ROOM_ALREADY_MEMBER", "you already sit here");
                    if (r.Quick) return Http.Fail(409, "ROOM_QUICK", "quick tables are joined through matchmaking");
                    if (r.Kicked.Contains(me.Id)) return Http.Fail(403, "ROOM_KICKED", "the host removed you from this room");
                    if (r.Privacy == "private" && !string.Equals(Http.Str(body, "code"), r.Code, StringComparison.OrdinalIgnoreCase))
                        return Http.Fail(403, "ROOM_CODE_INVALID", "the room code is wrong");
                    if (r.Mode == "pairs" && Http.Bool(body, "pairs") != true)
                        return Http.Fail(409, "ROOM_PAIRS_UNSUPPORTED", "this is a pairs room");
                    var elsewhere = LiveElsewhere(me.Id, r.Id);
                    if (elsewhere != null) return elsewhere;
                    int? wanted = Http.Long(body, "seatIndex") is long w ? (int)w : null;
                    int seat = r.FreeSeat(wanted);
                    if (seat < 0 && wanted != null && r.FreeSeat() >= 0) return Http.Fail(409, "ROOM_SEAT_TAKEN", "that seat is taken");
                    if (seat < 0) return Http.Fail(409, "ROOM_FULL", "every seat is taken");
                    r.Queue.RemoveAll(x => x.UserId == me.Id && x.OfferedSeat < 0);
                    return Seat(r, me, seat);
                }
            }));

            app.MapDelete("/rooms/{id}/leave", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                lock (Gate)
                {
                    var r = Find(id);
                    if (r == null || r.Member(me.Id) == null) return Http.Fail(404, "ROOM_NOT_MEMBER", "you do not sit in this room");
                    bool played = r.Table != null && r.Table.Seated(me.Id) >= 0;
                    Remove(r, me.Id, refund: !played);
                    return Results.Json(new { left = true });
                }
            }));

            app.MapPost("/rooms/{id}/seat", (HttpContext ctx, string id) => _auth.With(ctx, (me, body) =>
            {
                lock (Gate)
                {
                    var r = Find(id);
                    var m = r?.Member(me.Id);
                    if (m == null) return Http.Fail(404, "ROOM_NOT_MEMBER", "you do not sit in this room");
                    return MoveTo(r, m, (int)(Http.Long(body, "seatIndex") ?? -1), me.Id);
                }
            }));

            app.MapPost("/rooms/{id}/members/{uid}/seat", (HttpContext ctx, string id, string uid) => _auth.With(ctx, (me, body) =>
            {
                lock (Gate)
                {
                    var r = Find(id);
                    if (r == null) return Http.Fail(404, "ROOM_NOT_FOUND", "no such room");
                    if (!Host(r, me)) return Http.Fail(403, "ROOM_NOT_HOST", "only the host seats players");
                    var m = r.Member(uid);
                    if (m == null) return Http.Fail(404, "ROOM_MEMBER_NOT_FOUND", "no such player here");
                    int seat = (int)(Http.Long(body, "seatIndex") ?? -1);
                    var other = r.Members.FirstOrDefault(x => x.Seat == seat);
                    if (other != null && r.Table == null)
                    {
                        other.Seat = m.Seat;
                        m.Seat = seat;
                        Changed(r);
                        return Answer(r, me.Id);
                    }
                    return MoveTo(r, m, seat, me.Id);
                }
            }));

            app.MapPost("/rooms/{id}/teams/shuffle", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                lock (Gate)
                {
                    var r = Find(id);
                    if (r == null) return Http.Fail(404, "ROOM_NOT_FOUND", "no such room");
                    if (!Host(r, me)) return Http.Fail(403, "ROOM_NOT_HOST", "only the host shuffles the teams");
                    if (r.Mode != "pairs") return Http.Fail(409, "ROOM_NOT_PAIRS", "this room has no teams");
                    if (r.Table != null) return Http.Fail(409, "ROOM_IN_MATCH", "a match is running");
                    var seats = Enumerable.Range(0, r.Seats).Where(s => !r.Computers.ContainsKey(s) && !r.Queue.Any(q => q.OfferedSeat == s))
                        .OrderBy(_ => RandomNumberGenerator.GetInt32(1000)).ToList();
                    for (int i = 0; i < r.Members.Count; i++) r.Members[i].Seat = seats[i];
                    Changed(r);
                    return Answer(r, me.Id);
                }
            }));

            app.MapPost("/rooms/{id}/seats/{seat:int}/computer", (HttpContext ctx, string id, int seat) =>
                _auth.With(ctx, (me, _) => Computer(id, seat, me, true)));
            app.MapDelete("/rooms/{id}/seats/{seat:int}/computer", (HttpContext ctx, string id, int seat) =>
                _auth.With(ctx, (me, _) => Computer(id, seat, me, false)));

            app.MapPatch("/rooms/{id}/members/{uid}/permissions", (HttpContext ctx, string id, string uid) => _auth.With(ctx, (me, body) =>
            {
                lock (Gate)
                {
                    var r = Find(id);
                    if (r == null) return Http.Fail(404, "ROOM_NOT_FOUND", "no such room");
                    if (!Host(r, me)) return Http.Fail(403, "ROOM_NOT_HOST", "only the host sets rights");
                    var m = r.Member(uid);
                    if (m == null || uid == me.Id) return Http.Fail(404, "ROOM_MEMBER_NOT_FOUND", "no such guest here");
                    m.MicBlocked = Http.Bool(body, "micBlocked") ?? m.MicBlocked;
                    m.ChatBlocked = Http.Bool(body, "chatBlocked") ?? m.ChatBlocked;
                    Emit(r, "roomPermissions", new
                    {
                        roomId = r.Id,
                        members = r.Members.Select(x => new { userId = x.UserId, micBlocked = x.MicBlocked, chatBlocked = x.ChatBlocked }),
                    });
                    return Results.Json(new { micBlocked = m.MicBlocked, chatBlocked = m.ChatBlocked });
                }
            }));

            app.MapPost("/rooms/{id}/members/{uid}/kick", (HttpContext ctx, string id, string uid) => _auth.With(ctx, (me, _) =>
            {
                lock (Gate)
                {
                    var r = Find(id);
                    if (r == null) return Http.Fail(404, "ROOM_NOT_FOUND", "no such room");
                    if (!Host(r, me)) return Http.Fail(403, "ROOM_NOT_HOST", "only the host removes players");
                    if (r.Member(uid) == null || uid == me.Id) return Http.Fail(404, "ROOM_MEMBER_NOT_FOUND", "no such guest here");
                    r.Kicked.Add(uid);
                    var matchId = r.Table?.Id;
                    _io.EmitToUser(uid, "/game", "kicked", new { roomId = r.Id, matchId, reason = "adminKicked" });
                    Remove(r, uid, refund: true);
                    Emit(r, "memberKicked", new { roomId = r.Id, userId = uid });
                    return Results.Json(new { kicked = true });
                }
            }));

            // --- the reservation queue

            app.MapPost("/rooms/{id}/reserve", (HttpContext ctx, string id) => _auth.With(ctx, (me, body) =>
            {
                lock (Gate)
                {
                    var r = Find(id);
                    if (r == null) return Http.Fail(404, "ROOM_NOT_FOUND", "no such room");
                    if (r.Member(me.Id) != null) return Http.Fail(409, "ROOM_ALREADY_MEMBER", "you already sit here");
                    if (r.Kicked.Contains(me.Id)) return Http.Fail(403, "ROOM_KICKED", "the host removed you from this room");
                    if (r.Privacy == "private" && !string.Equals(Http.Str(body, "code"), r.Code, StringComparison.OrdinalIgnoreCase))
                        return Http.Fail(403, "ROOM_CODE_INVALID", "the room code is wrong");
                    if (!r.Queue.Any(q => q.UserId == me.Id)) r.Queue.Add(new Reservation { UserId = me.Id });
                    Offer(r);
                    Changed(r);
                    return Results.Json(new { reserved = true, position = r.Queue.FindIndex(q => q.UserId == me.Id) + 1 });
                }
            }));

            app.MapDelete("/rooms/{id}/reserve", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                lock (Gate)
                {
                    var r = Find(id);
                    if (r != null && r.Queue.RemoveAll(q => q.UserId == me.Id) > 0) { Offer(r); Changed(r); }
                    return Results.Json(new { reserved = false });
                }
            }));

            app.MapGet("/rooms/{id}/reservations", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                lock (Gate)
                {
                    var r = Find(id);
                    if (r == null) return Http.Fail(404, "ROOM_NOT_FOUND", "no such room");
                    var mine = r.Queue.FirstOrDefault(q => q.UserId == me.Id && q.OfferedSeat >= 0);
                    return Results.Json(new Dictionary<string, object>
                    {
                        ["reservations"] = r.Queue.Select((q, i) => new
                        {
                            position = i + 1, userId = q.UserId, player = Player(q.UserId), isMe = q.UserId == me.Id,
                            offered = q.OfferedSeat >= 0,
                        }).ToList(),
                        ["myOffer"] = mine == null ? null : new
                        {
                            expiresAt = new DateTimeOffset(mine.OfferEnds).ToUnixTimeMilliseconds(), code = r.Code, seatIndex = mine.OfferedSeat,
                        },
                        ["serverTime"] = NowMs,
                    });
                }
            }));

            app.MapPost("/rooms/{id}/reserve/confirm", (HttpContext ctx, string id) => _auth.With(ctx, (me, body) =>
            {
                lock (Gate)
                {
                    var r = Find(id);
                    if (r == null) return Http.Fail(404, "ROOM_NOT_FOUND", "no such room");
                    var q = r.Queue.FirstOrDefault(x => x.UserId == me.Id && x.OfferedSeat >= 0);
                    if (q == null) return Http.Fail(404, "SEAT_OFFER_NOT_FOUND", "no seat is offered to you here");
                    var elsewhere = LiveElsewhere(me.Id, r.Id);
                    if (elsewhere != null) return elsewhere;
                    int seat = q.OfferedSeat;
                    r.Queue.Remove(q);
                    var answer = Seat(r, me, seat);
                    if (r.Member(me.Id) == null)
                    {
                        _io.EmitToUser(me.Id, "/game", "seatOfferSkipped", new { roomId = r.Id, reason = "funds" });
                        Offer(r);
                    }
                    return answer;
                }
            }));

            app.MapPost("/rooms/{id}/reserve/decline", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                lock (Gate)
                {
                    var r = Find(id);
                    if (r == null) return Http.Fail(404, "ROOM_NOT_FOUND", "no such room");
                    var q = r.Queue.FirstOrDefault(x => x.UserId == me.Id && x.OfferedSeat >= 0);
                    if (q == null) return Http.Fail(404, "SEAT_OFFER_NOT_FOUND", "no seat is offered to you here");
                    r.Queue.Remove(q);
                    Offer(r);
                    // The decliner keeps a place, behind the others, for the next seat that frees up.
                    q.OfferedSeat = -1;
                    r.Queue.Add(q);
                    Changed(r);
                    return Results.Json(new { declined = true });
                }
            }));

            // --- room chat

            app.MapGet("/rooms/{id}/chat", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                int limit = int.TryParse(ctx.Request.Query["limit"], out var l) ? Math.Clamp(l, 1, ChatKeep) : 50;
                lock (Gate)
                {
                    var r = Find(id);
                    if (r == null) return Http.Fail(404, "ROOM_NOT_FOUND", "no such room");
                    if (r.Member(me.Id) == null && !r.Spectators.Any(s => s.UserId == me.Id))
                        return Http.Fail(403, "ROOM_NOT_MEMBER", "only the room's people read its chat");
                    return Results.Json(new { items = r.Chat.Skip(Math.Max(0, r.Chat.Count - limit)).ToList() });
                }
            }));

            app.MapPost("/rooms/{id}/chat", (HttpContext ctx, string id) => _auth.With(ctx, (me, body) =>
            {
                var text = Http.Str(body, "text")?.Trim();
                if (string.IsNullOrEmpty(text) || text.Length > ChatMax) return Http.Fail(400, "TEXT_INVALID", "1 to 300 characters");
                lock (Gate)
                {
                    var r = Find(id);
                    if (r == null) return Http.Fail(404, "ROOM_NOT_FOUND", "no such room");
                    var m = r.Member(me.Id);
                    var s = r.Spectators.FirstOrDefault(x => x.UserId == me.Id);
                    if (m == null && s == null) return Http.Fail(403, "ROOM_NOT_MEMBER", "only the room's people write in its chat");
                    if (m?.ChatBlocked == true || s?.ChatBlocked == true) return Http.Fail(403, "ROOM_CHAT_BLOCKED", "the host blocked your chat");
                    var line = new Dictionary<string, object>
                    {
                        ["id"] = "c_" + Http.NewId(6), ["roomId"] = r.Id, ["userId"] = me.Id, ["name"] = me.Name ?? "",
                        ["avatarId"] = me.AvatarId, ["text"] = text, ["createdAt"] = Http.Iso(Now),
                    };
                    r.Chat.Add(line);
                    if (r.Chat.Count > ChatKeep) r.Chat.RemoveAt(0);
                    Emit(r, "roomChat", line);
                    return Results.Json(line);
                }
            }));

            // --- the room feed on /game

            _io.On("/game", "watchRoom", (c, data) =>
            {
                lock (Gate)
                {
                    var r = Find(Http.Str(data as JsonObject, "roomId"));
                    if (r == null) return Task.FromResult<object>(new { success = false, key = "ROOM_NOT_FOUND" });
                    if (r.Member(c.UserId) == null && !r.Spectators.Any(s => s.UserId == c.UserId))
                        return Task.FromResult<object>(new { success = false, key = "ROOM_NOT_MEMBER" });
                    return Task.FromResult<object>(new { success = true, data = new { matchId = r.Table?.Id, serverTime = NowMs } });
                }
            });
            _io.On("/game", "unwatchRoom", (c, data) => Task.FromResult<object>(new { success = true }));
        }

        IResult MoveTo(Room r, RoomMember m, int seat, string me)
        {
            if (r.Table != null) return Http.Fail(409, "ROOM_IN_MATCH", "seats change between matches");
            if (seat < 0 || seat >= r.Seats) return Http.Fail(400, "SEAT_INVALID", "no such seat");
            if (m.Seat != seat && r.SeatTaken(seat)) return Http.Fail(409, "ROOM_SEAT_TAKEN", "that seat is taken");
            m.Seat = seat;
            Changed(r);
            return Answer(r, me);
        }

        IResult Computer(string id, int seat, User me, bool add)
        {
            lock (Gate)
            {
                var r = Find(id);
                if (r == null) return Http.Fail(404, "ROOM_NOT_FOUND", "no such room");
                if (!Host(r, me)) return Http.Fail(403, "ROOM_NOT_HOST", "only the host seats computers");
                if (seat < 0 || seat >= r.Seats) return Http.Fail(400, "SEAT_INVALID", "no such seat");
                if (r.Table != null) return Http.Fail(409, "ROOM_IN_MATCH", "seats change between matches");
                if (add)
                {
                    if (r.SeatTaken(seat)) return Http.Fail(409, "ROOM_SEAT_TAKEN", "that seat is taken");
                    r.Computers[seat] = BotKeys.First(k => !r.Computers.ContainsValue(k));
                }
                else if (!r.Computers.Remove(seat)) return Http.Fail(404, "SEAT_NOT_COMPUTER", "no computer sits there");
                else Offer(r);
                Changed(r);
                return Answer(r, me.Id);
            }
        }
    }
}
