// Stands in for the game's server: what is a league's own – its table of points across the matches each group plays
// at its own table, the finish by that table, seats chosen or assigned before the start (POST /leagues/{id}/seat) and
// the monthly season board folded from finished leagues (GET /leagues/season).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Fenverel.GameServer
{
    public sealed partial class Tournaments
    {
        public const int QualifyTop = 8, BoardRows = 50;

        /// <summary>A season is a calendar month of the server's clock: "2026-12".</summary>
        public static string SeasonOf(DateTime utc) => utc.ToString("yyyy-MM", CultureInfo.InvariantCulture);

        /// <summary>Matches every group has finished.</summary>
        static int MatchesDone(Competition c) =>
            c.Tables.Count == 0 ? 0 : c.Tables.GroupBy(t => t.Group).Min(g => g.Count(t => t.Status == "done"));

        /// <summary>The units that sat in the league (a player, or a team), best first: points, wins, then the lower total.</summary>
        static List<List<Entrant>> Standing(Competition c) =>
            c.Entries.Where(e => e.GroupNo != null).GroupBy(e => c.Pairs ? "t" + e.Team : e.EntryId).Select(g => g.ToList())
                .OrderByDescending(u => u[0].Points).ThenByDescending(u => u[0].Wins).ThenBy(u => u.Sum(e => e.Total))
                .ThenBy(u => u[0].Computer ? int.MaxValue : u[0].Queue).ToList();

        Dictionary<string, object> LeagueTable(Competition c)
        {
            var units = Standing(c);
            var rows = new List<Dictionary<string, object>>();
            int top = units.Count > 0 ? units[0][0].Points : 0;
            for (int i = 0; i < units.Count; i++)
            {
                var u = units[i];
                int rank = i + 1;
                while (rank > 1 && Same(units[rank - 2], u)) rank--;
                rows.Add(new Dictionary<string, object>
                {
                    ["rank"] = rank, ["key"] = "k-" + u[0].EntryId, ["group"] = u[0].GroupNo, ["players"] = u.Select(e => Person(e)).ToList(),
                    ["perMatch"] = Enumerable.Range(1, c.LeagueMatches)
                        .Select(m => u[0].Stages.FirstOrDefault(s => (int)s["stage"] == m)?["points"]).ToList(),
                    ["points"] = u[0].Points, ["total"] = u.Sum(e => e.Total),
                });
            }
            return new Dictionary<string, object>
            {
                ["matches"] = c.LeagueMatches, ["extraRounds"] = 0, ["pointsByPlace"] = PointsByPlace(c),
                ["leaders"] = units.Where(u => c.Champion != null ? u[0].EntryId == c.Champion : u[0].Points == top).Select(u => "k-" + u[0].EntryId).ToList(), ["rows"] = rows,
            };
        }

        static bool Same(List<Entrant> a, List<Entrant> b) =>
            a[0].Points == b[0].Points && a[0].Wins == b[0].Wins && a.Sum(e => e.Total) == b.Sum(e => e.Total);

        /// <summary>A group's match ended: its next match gets ready; after the last one everywhere the table decides.</summary>
        void AfterMatch(Competition c, CompTable t)
        {
            var next = c.Tables.FirstOrDefault(x => x.Group == t.Group && x.Stage == t.Stage + 1);
            if (next != null) Ready(c, next);
            if (c.Tables.Any(x => x.Status != "done")) return;
            var units = Standing(c);
            for (int i = 0; i < units.Count; i++) foreach (var e in units[i]) e.Place = i + 1;
            Finish(c, units[0]);
        }

        void MapLeagues(WebApplication app)
        {
            app.MapPost("/leagues/{id}/seat", (HttpContext ctx, string id) => With(ctx, id, (me, body, c) =>
            {
                if (!c.League || c.Status != "open") return Http.Fail(409, "TOURNAMENT_NOT_OPEN", "seats are chosen before the start");
                var userId = Http.Str(body, "userId") ?? me.Id;
                bool assigns = c.HostId == me.Id && c.SeatMode == "assigned";
                if (!assigns && (userId != me.Id || c.SeatMode != "choice")) return Http.Fail(403, "TOURNAMENT_HOST_ONLY", "the organiser assigns the seats");
                var e = c.Entries.FirstOrDefault(x => x.UserId == userId);
                if (e == null) return Http.Fail(409, "TOURNAMENT_NOT_JOINED", "not registered");
                var seat = Http.Long(body, "seat");
                if (seat != null && (seat < 1 || seat > c.LeagueTables * c.TableSize)) return Http.Fail(400, "SEAT_INVALID", "no such seat");
                if (seat != null && c.Entries.Any(x => x != e && x.Seat == seat)) return Http.Fail(409, "LEAGUE_SEAT_TAKEN", "the seat is taken");
                e.Seat = (int?)seat;
                Changed(c);
                return Answer(c, me);
            }));

            app.MapGet("/leagues/season", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                string asked = ctx.Request.Query["seasonId"];
                var id = string.IsNullOrEmpty(asked) ? SeasonOf(Now) : asked;
                if (!DateTime.TryParseExact(id, "yyyy-MM", CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var starts))
                    return Http.Fail(404, "SEASON_NOT_FOUND", "no such season");
                var ends = starts.AddMonths(1);
                lock (Rooms.Gate)
                {
                    var leagues = _byId.Values.Where(c => c.League && c.SeasonId == id && c.Status != "cancelled").ToList();
                    var rows = leagues.Where(c => c.Status == "finished").SelectMany(c => c.People.Where(e => e.GroupNo != null))
                        .GroupBy(e => e.UserId)
                        .Select(g => (userId: g.Key, points: g.Sum(e => e.Points), wins: g.Count(e => e.Place == 1), leagues: g.Count()))
                        .OrderByDescending(r => r.points).ThenByDescending(r => r.wins).ToList();
                    Dictionary<string, object> Row(int i)
                    {
                        var r = rows[i];
                        var u = _users.ById(r.userId);
                        return new Dictionary<string, object>
                        {
                            ["rank"] = i + 1, ["userId"] = r.userId, ["name"] = u?.Name ?? "", ["avatarId"] = u?.AvatarId,
                            ["points"] = r.points, ["wins"] = r.wins, ["leagues"] = r.leagues, ["qualified"] = i < QualifyTop,
                        };
                    }
                    int mine = rows.FindIndex(r => r.userId == me.Id);
                    return Results.Json(new
                    {
                        season = new Dictionary<string, object>
                        {
                            ["id"] = id, ["name"] = starts.ToString("MMMM yyyy", CultureInfo.InvariantCulture),
                            ["startsAt"] = Http.Iso(starts), ["endsAt"] = Http.Iso(ends), ["qualifyTop"] = QualifyTop,
                            ["state"] = starts > Now ? "upcoming" : ends <= Now ? "ended" : "active", ["leagues"] = leagues.Count,
                        },
                        rows = Enumerable.Range(0, Math.Min(BoardRows, rows.Count)).Select(Row).ToList(),
                        me = mine < 0 ? null : Row(mine),
                    });
                }
            }));
        }
    }
}
