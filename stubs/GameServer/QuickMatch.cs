// Stands in for the game's server: quick play (POST /rooms/quick, /quick/ready, /quick/again). Players asking for the same
// table meet at one quick room; it starts when every seat is taken, when everyone seated is ready, or after a short wait,
// with bots in the seats nobody took.
using System;
using System.Linq;
using System.Threading;
using Fenverel.Domain.Pairs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Fenverel.GameServer
{
    public sealed class QuickMatch : IArea
    {
        /// <summary>How long a quick room waits for more people before bots fill it.</summary>
        public const int WaitSeconds = 15;

        readonly Auth _auth;
        Rooms _rooms;
        LiveTables _tables;
        Timer _ticker;

        public QuickMatch(Auth auth)
        {
            _auth = auth;
        }

        void Start(Room r)
        {
            _tables.Start(r, r.QuickRounds ?? 5, LiveTables.Level(r.Level));
        }

        /// <summary>Starts a waiting quick room once everyone still in it is ready or every seat is taken.</summary>
        void StartIfSettled(Room r)
        {
            var deciding = r.Members.Where(m => !m.QuickPending).ToList();
            if (r.Table == null && deciding.Count > 0 && (deciding.All(m => m.QuickReady) || r.FreeSeat() < 0)) Start(r);
        }

        /// <summary>Due quick rooms start; those still deciding on a rematch lose their seat.</summary>
        void Tick()
        {
            lock (Rooms.Gate)
                foreach (var r in _rooms.All.Values.Where(x => x.Quick && x.Table == null && x.QuickStartsAt <= _rooms.Now).ToList())
                {
                    foreach (var m in r.Members.Where(m => m.QuickPending).ToList()) _rooms.Remove(r, m.UserId, refund: false);
                    if (_rooms.All.ContainsKey(r.Id) && r.Members.Count > 0) Start(r);
                }
        }

        public void Map(WebApplication app)
        {
            _rooms = app.Services.GetRequiredService<Rooms>();
            _tables = app.Services.GetRequiredService<LiveTables>();
            _ticker = new Timer(_ => Tick(), null, 500, 500);

            app.MapPost("/rooms/quick", (HttpContext ctx) => _auth.With(ctx, (me, body) =>
            {
                var game = Http.Str(body, "game") == "bint" ? "bint" : "fenverel";
                var mode = game == "fenverel" && Http.Str(body, "mode") == "pairs" ? "pairs" : "solo";
                int seats = (int)(Http.Long(body, "seatCount") ?? 0);
                int? rounds = game == "fenverel" ? (int)(Http.Long(body, "rounds") ?? 5) : null;
                var level = Http.Str(body, "level") is "easy" or "hard" ? Http.Str(body, "level") : "normal";
                bool seatsOk = game == "bint" ? seats == 4 || seats == 5 : mode == "pairs" ? PairRules.Supports(seats) : seats >= 4 && seats <= 6;
                if (!seatsOk || rounds < 1 || rounds > 9) return Http.Fail(400, "QUICK_INVALID", "a game and a seat count it offers are required");
                lock (Rooms.Gate)
                {
                    var elsewhere = _rooms.LiveElsewhere(me.Id, null);
                    if (elsewhere != null) return elsewhere;
                    // Asking again for a quick table gives up any other quick table still waiting.
                    foreach (var old in _rooms.All.Values.Where(x => x.Quick && x.Table == null && x.Member(me.Id) != null).ToList())
                        _rooms.Remove(old, me.Id, refund: false);
                    var r = _rooms.All.Values.Where(x => x.Quick && x.Table == null && x.QuickStartsAt != null && x.Game == game
                            && x.Mode == mode && x.Seats == seats && x.QuickRounds == rounds && x.Level == level
                            && !x.Kicked.Contains(me.Id) && x.FreeSeat() >= 0)
                        .OrderBy(x => x.QuickStartsAt).FirstOrDefault()
                        ?? _rooms.NewRoom(x =>
                        {
                            x.Name = "Quick"; x.Quick = true; x.Game = game; x.Mode = mode; x.Seats = seats; x.QuickRounds = rounds;
                            x.Level = level; x.QuickStartsAt = _rooms.Now.AddSeconds(WaitSeconds);
                        });
                    r.Members.Add(new RoomMember { UserId = me.Id, Seat = r.FreeSeat() });
                    _rooms.Changed(r);
                    if (r.FreeSeat() < 0) Start(r);
                    return _rooms.Answer(r, me.Id);
                }
            }));

            app.MapPost("/rooms/{id}/quick/ready", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                lock (Rooms.Gate)
                {
                    var r = _rooms.Find(id);
                    if (r == null || !r.Quick) return Http.Fail(404, "ROOM_NOT_FOUND", "no such quick table");
                    var m = r.Member(me.Id);
                    if (m == null) return Http.Fail(409, "ROOM_NOT_MEMBER", "you do not sit at this table");
                    if (r.Table == null)
                    {
                        m.QuickReady = true;
                        m.QuickPending = false;
                        _rooms.Changed(r);
                        StartIfSettled(r);
                    }
                    return _rooms.Answer(r, me.Id);
                }
            }));

            app.MapPost("/rooms/{id}/quick/again", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                lock (Rooms.Gate)
                {
                    var r = _rooms.Find(id);
                    if (r == null || !r.Quick) return Http.Fail(404, "ROOM_NOT_FOUND", "no such quick table");
                    var m = r.Member(me.Id);
                    if (m == null) return Http.Fail(409, "ROOM_NOT_MEMBER", "you do not sit at this table");
                    if (r.Table != null)
                        return r.Table.Seated(me.Id) >= 0 ? _rooms.Answer(r, me.Id) : Http.Fail(409, "ROOM_IN_MATCH", "the table started without you");
                    m.QuickPending = false;
                    r.QuickStartsAt ??= _rooms.Now.AddSeconds(WaitSeconds);
                    _rooms.Changed(r);
                    return _rooms.Answer(r, me.Id);
                }
            }));
        }
    }
}
