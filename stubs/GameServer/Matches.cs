// Stands in for the game's server: the reported matches of a signed-in player (POST /matches, POST /matches/{id}/rounds,
// POST /matches/{id}/finish, GET /matches/{id}). Places come from the Domain's team scoring, lowest total first; a room
// match pays its podium into the player's wallet.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Fenverel.Domain.Pairs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Fenverel.GameServer
{
    public sealed class Matches : IArea
    {
        /// <summary>Coins for first, second and third place in a room match.</summary>
        static readonly int[] Podium = { 2000, 600, 200 };
        /// <summary>Xp per round played, per match and per win, as the client works out its level.</summary>
        const int XpPerRound = 20, XpPerMatch = 100, XpPerWin = 150;

        sealed class Match
        {
            public string Id, Owner, Mode, RoomId;
            public int Seats, RoundsTarget;
            public bool Pairs, Finished;
            /// <summary>The user id of each seat; null for a bot.</summary>
            public string[] Users;
            public int[] Totals, Places;
            public readonly List<JsonObject> Rounds = new List<JsonObject>();
        }

        readonly object _gate = new object();
        readonly Dictionary<string, Match> _byId = new Dictionary<string, Match>();
        readonly Auth _auth;
        readonly Wallet _wallet;
        readonly Users _users;

        /// <summary>Raised once a match is finished, with its reporter, the finished match and its rounds (stats and history keep it).</summary>
        public event System.Action<User, Dictionary<string, object>, List<JsonObject>> MatchFinished;
        /// <summary>Raised for each round a player reports (the daily tasks count them).</summary>
        public event System.Action<User> RoundReported;

        /// <summary>Raised for each descent the server sees at a live table (the daily tasks count them).</summary>
        public event System.Action<User> Descended;

        /// <summary>A round the server played at a live table, counted like a reported one.</summary>
        public void RoundPlayed(User u) => RoundReported?.Invoke(u);

        public void Descent(User u) { if (u != null) Descended?.Invoke(u); }

        public Matches(Auth auth, Wallet wallet, Users users)
        {
            _auth = auth;
            _wallet = wallet;
            _users = users;
        }

        Dictionary<string, object> Describe(Match m)
        {
            var players = new List<object>();
            for (int s = 0; s < m.Seats; s++)
            {
                bool human = m.Users[s] != null;
                int place = m.Finished ? m.Places[s] : -1;
                int coins = m.Finished && human && m.Mode == "room" ? Domain.MatchSettlement.Reward(place, Podium) : 0;
                int xp = m.Finished && human ? m.Rounds.Count * XpPerRound + XpPerMatch + (place == 0 ? XpPerWin : 0) : 0;
                players.Add(new Dictionary<string, object>
                {
                    ["seatIndex"] = s, ["userId"] = m.Users[s], ["isBot"] = !human,
                    ["placement"] = m.Finished ? place + 1 : null,
                    ["finalQaid"] = m.Finished ? m.Totals[s] : null,
                    ["coinsAwarded"] = coins, ["xpAwarded"] = xp, ["xpMultiplier"] = 1,
                });
            }
            return new Dictionary<string, object>
            {
                ["id"] = m.Id, ["mode"] = m.Mode, ["roomId"] = m.RoomId, ["seatCount"] = m.Seats,
                ["roundsTarget"] = m.RoundsTarget, ["roundsPlayed"] = m.Rounds.Count,
                ["teamMode"] = m.Pairs ? "pairs" : "solo", ["status"] = m.Finished ? "finished" : "active",
                ["players"] = players,
            };
        }

        /// <summary>Keeps a finished live-table match (LiveTables.End) under its id, so GET /matches/{id} settles its rewards,
        /// and records it for each person as a reported one is; a room match pays its podium, a competition's table what the
        /// competition pays, and a seat that left is last and paid nothing.</summary>
        public void Live(Table t, Room r)
        {
            var mode = t.Competition != null ? "tournament" : r != null && r.Quick ? "quick" : "room";
            var totals = t.Bint ? t.B.Totals.ToArray() : t.F.Totals.ToArray();
            var ranking = LiveTables.Ranking(t);
            var teams = t.Pairs ? TeamLayout.Opposite(t.N) : TeamLayout.From(Enumerable.Range(0, t.N).ToArray());
            var m = new Match
            {
                Id = t.Id, Mode = mode, RoomId = t.RoomId, Seats = t.N, Pairs = t.Pairs, Finished = true,
                RoundsTarget = t.Bint ? t.B.Round : t.F.Config.Rounds, Users = t.Users.ToArray(), Totals = totals,
                Places = Enumerable.Range(0, t.N).Select(s => t.Left[s] ? t.N - 1 : t.Pairs ? TeamScoring.PlaceOfSeat(teams, totals, s) : System.Array.IndexOf(ranking, s)).ToArray(),
            };
            for (int k = 0; k < (t.Bint ? t.B.Round : t.F.RoundEndings.Count); k++) m.Rounds.Add(k < t.Rounds.Count ? t.Rounds[k] : new JsonObject { ["roundNumber"] = k + 1 });
            lock (_gate) _byId[m.Id] = m;
            for (int s = 0; s < t.N; s++)
            {
                if (m.Users[s] != null && mode == "room" && Domain.MatchSettlement.Reward(m.Places[s], Podium) is int coins && coins > 0)
                    _wallet.Credit(m.Users[s], coins, 0);
                if (m.Users[s] != null && _users.ById(m.Users[s]) is User u) MatchFinished?.Invoke(u, Describe(m), m.Rounds);
            }
        }

        /// <summary>The caller's own match, or the refusal to answer with.</summary>
        IResult Own(User me, string id, out Match m)
        {
            lock (_gate) _byId.TryGetValue(id, out m);
            if (m == null) return Http.Fail(404, "MATCH_NOT_FOUND", "no such match");
            if (m.Owner != me.Id) return Http.Fail(403, "MATCH_FORBIDDEN", "not your match");
            return m.Finished ? Http.Fail(409, "MATCH_FINISHED", "the match is already finished") : null;
        }

        public void Map(WebApplication app)
        {
            app.MapPost("/matches", (HttpContext ctx) => _auth.With(ctx, (me, body) =>
            {
                int seats = (int)(Http.Long(body, "seatCount") ?? 0);
                var mode = Http.Str(body, "mode");
                if (seats < 2 || seats > 7 || (mode != "quick" && mode != "room"))
                    return Http.Fail(400, "MATCH_INVALID", "mode quick|room and a seat count of 2 to 7 are required");
                bool pairs = Http.Str(body, "teamMode") == "pairs";
                if (pairs && !PairRules.Supports(seats)) return Http.Fail(400, "MATCH_INVALID", "pairs needs 4 or 6 seats");
                var m = new Match
                {
                    Id = "m_" + Http.NewId(), Owner = me.Id, Mode = mode, RoomId = Http.Str(body, "roomId"),
                    Seats = seats, RoundsTarget = (int)(Http.Long(body, "roundsTarget") ?? 0), Pairs = pairs,
                    Users = new string[seats],
                };
                // Only the caller's own seat is a person; every other seat plays as a bot.
                if (body["players"] is JsonArray list)
                    foreach (var p in list)
                        if (p is JsonObject o && Http.Long(o, "seatIndex") is long s && s >= 0 && s < seats
                            && Http.Str(o, "userId") == me.Id && Http.Bool(o, "isBot") != true)
                            m.Users[s] = me.Id;
                lock (_gate) _byId[m.Id] = m;
                return Results.Json(Describe(m));
            }));

            app.MapPost("/matches/{id}/rounds", (HttpContext ctx, string id) => _auth.With(ctx, (me, body) =>
            {
                var refused = Own(me, id, out var m);
                if (refused != null) return refused;
                // The client sends one value a seat, keyed by the seat's number.
                if (!(body["perSeatQaid"] is JsonObject qaid) || Enumerable.Range(0, m.Seats).Any(s => qaid[s.ToString()] == null))
                    return Http.Fail(400, "ROUND_INVALID", "perSeatQaid needs one value a seat");
                int played;
                lock (_gate)
                {
                    m.Rounds.Add(body);
                    played = m.Rounds.Count;
                    me.RoundsPlayed++;
                }
                RoundReported?.Invoke(me);
                return Results.Json(new { roundsPlayed = played });
            }));

            app.MapPost("/matches/{id}/finish", (HttpContext ctx, string id) => _auth.With(ctx, (me, body) =>
            {
                var refused = Own(me, id, out var m);
                if (refused != null) return refused;
                var totals = new int[m.Seats];
                var given = new bool[m.Seats];
                if (body["seats"] is JsonArray list)
                    foreach (var p in list)
                        if (p is JsonObject o && Http.Long(o, "seatIndex") is long s && s >= 0 && s < m.Seats
                            && Http.Long(o, "finalQaid") is long q)
                        {
                            totals[s] = (int)q;
                            given[s] = true;
                        }
                if (System.Array.IndexOf(given, false) >= 0)
                    return Http.Fail(400, "FINISH_INVALID", "seats needs a finalQaid for every seat");
                // Solo is a layout of one seat a team, so one rule ranks both: team total, own total, seat.
                var teams = m.Pairs ? TeamLayout.Opposite(m.Seats) : TeamLayout.From(Enumerable.Range(0, m.Seats).ToArray());
                var places = new int[m.Seats];
                for (int s = 0; s < m.Seats; s++) places[s] = TeamScoring.PlaceOfSeat(teams, totals, s);
                lock (_gate)
                {
                    m.Totals = totals;
                    m.Places = places;
                    m.Finished = true;
                }
                var answer = Describe(m);
                for (int s = 0; s < m.Seats; s++)
                {
                    if (m.Users[s] != me.Id) continue;
                    lock (_gate)
                    {
                        me.MatchesPlayed++;
                        if (places[s] == 0) me.MatchesWon++;
                    }
                    int coins = m.Mode == "room" ? Domain.MatchSettlement.Reward(places[s], Podium) : 0;
                    if (coins > 0) _wallet.Credit(me.Id, coins, 0);
                }
                MatchFinished?.Invoke(me, answer, m.Rounds);
                return Results.Json(answer);
            }));

            app.MapGet("/matches/{id}", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                Match m;
                lock (_gate) _byId.TryGetValue(id, out m);
                return m == null ? Http.Fail(404, "MATCH_NOT_FOUND", "no such match") : Results.Json(Describe(m));
            }));
        }
    }
}
