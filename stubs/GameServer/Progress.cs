// Stands in for the game's server: daily tasks and their claims (GET /progress/tasks, POST /progress/tasks/{id}/claim),
// the season pass (GET /progress/season), the honor boards, the points leaderboard and prestige, lifetime and detailed
// match stats with the match history (GET /matches/me/stats, /matches/me/stats/detailed, /matches/me), and the
// subscriber's double xp. Everything is counted from what the other areas hold: rounds and matches reported to /matches,
// gifts sent, and the xp the client works its level from.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Fenverel.GameServer
{
    public sealed class Progress : IArea
    {
        sealed class TaskDef
        {
            public string Key, Metric;
            public int Goal, Points, Coins, Gems;
        }

        /// <summary>The tasks this server can count: rounds reported to /matches, descents at live tables and gifts sent.</summary>
        static readonly TaskDef[] Tasks =
        {
            new TaskDef { Key = "play_rounds", Metric = "roundsPlayed", Goal = 3, Points = 20, Coins = 300 },
            new TaskDef { Key = "descend", Metric = "descents", Goal = 3, Points = 20, Gems = 10 },
            new TaskDef { Key = "gift", Metric = "giftsSent", Goal = 1, Points = 15, Coins = 200 },
        };

        public const int ActivityCapacity = 100, SeasonMaxLevel = 30, SeasonLevelPoints = 1000;
        static readonly int[] ActivityMarks = { 60, 100 };
        static readonly string[] HonorTitles = { "sultan", "sheikh", "knight" };

        sealed class Day
        {
            public DateTime Date;
            public int Rounds, Descents;
            public readonly HashSet<string> Claimed = new HashSet<string>();
            public int Points;
        }

        sealed class Season
        {
            public int Number;
            public long XpBase;
        }

        /// <summary>One finished match as the player's history keeps it.</summary>
        sealed class Played
        {
            public Dictionary<string, object> Match;
            public DateTime At;
            public int Place, Qaid, Rounds, Coins;
            /// <summary>The player's score of each reported round, with its stats key when the player ended it.</summary>
            public List<(string Ending, int Qaid)> Mine;
        }

        /// <summary>A report's ending kinds under the stats keys: the one-colour hand (handLon) is handSuit, the one-suit hand handZat.</summary>
        static readonly Dictionary<string, string> EndingKeys = new Dictionary<string, string>
        {
            ["normal"] = "kan", ["hand"] = "hand", ["handLon"] = "handSuit", ["handZat"] = "handZat",
            ["shofoh"] = "shufuh", ["shofohLon"] = "shufuh", ["shofohZat"] = "shufuh",
        };

        public const int RecentDays = 30, HistoryFree = 10, HistorySubscriber = 100, VipXpMultiplier = 2;

        readonly object _gate = new object();
        readonly Dictionary<string, List<Played>> _played = new Dictionary<string, List<Played>>();
        readonly Dictionary<string, Day> _days = new Dictionary<string, Day>();
        readonly Dictionary<string, Season> _seasons = new Dictionary<string, Season>();
        readonly ServerOptions _options;
        readonly Auth _auth;
        readonly Users _users;
        readonly Wallet _wallet;
        readonly Catalog _catalog;
        readonly Subscriptions _subscriptions;
        Gifts _gifts;

        public Progress(ServerOptions options, Auth auth, Users users, Wallet wallet, Catalog catalog, Subscriptions subscriptions)
        {
            _options = options;
            _auth = auth;
            _users = users;
            _wallet = wallet;
            _catalog = catalog;
            _subscriptions = subscriptions;
            users.Deleted += u => { lock (_gate) { _days.Remove(u.Id); _seasons.Remove(u.Id); _played.Remove(u.Id); } };
        }

        DateTime Today => _options.UtcNow().ToLocalTime().Date;

        /// <summary>Xp as the client counts it (LevelConfig): 20 a round, 100 a match, 150 a win, plus bonus xp.</summary>
        static long Xp(User u) => u.RoundsPlayed * 20L + u.MatchesPlayed * 100L + u.MatchesWon * 150L + u.BonusXp;

        List<User> AllUsers()
        {
            var all = new List<User>();
            _users.Find(u => { all.Add(u); return false; });
            return all;
        }

        // ------------------------------------------------------------------ daily tasks

        /// <summary>Today's record; a new day starts from nothing.</summary>
        Day DayOf(User me)
        {
            if (!_days.TryGetValue(me.Id, out var d) || d.Date != Today)
                _days[me.Id] = d = new Day { Date = Today };
            return d;
        }

        int Count(User me, Day d, TaskDef t)
        {
            if (t.Metric == "roundsPlayed") return d.Rounds;
            if (t.Metric == "descents") return d.Descents;
            return _gifts.Sends().Where(s => s.From == me.Id && s.At.ToLocalTime().Date == d.Date).Select(s => s.At).Distinct().Count();
        }

        static string TaskId(Day d, TaskDef t) => t.Key + "." + d.Date.ToString("yyyyMMdd");

        Dictionary<string, object> TasksOf(User me)
        {
            var d = DayOf(me);
            return new Dictionary<string, object>
            {
                ["day"] = d.Date.ToString("yyyy-MM-dd"), ["activityPoints"] = d.Points, ["activityCapacity"] = ActivityCapacity,
                ["activityMarks"] = ActivityMarks,
                ["tasks"] = Tasks.Select(t =>
                {
                    int progress = Math.Min(t.Goal, Math.Max(0, Count(me, d, t)));
                    bool done = progress >= t.Goal, claimed = d.Claimed.Contains(t.Key);
                    return new Dictionary<string, object>
                    {
                        ["id"] = TaskId(d, t), ["key"] = t.Key, ["metric"] = t.Metric, ["goal"] = t.Goal,
                        ["titleKey"] = "progress.tasks.t_" + t.Key, ["points"] = t.Points, ["rewardCoins"] = t.Coins,
                        ["rewardGems"] = t.Gems, ["rewardChest"] = false, ["progress"] = progress, ["done"] = done,
                        ["claimed"] = claimed, ["claimable"] = done && !claimed,
                    };
                }).ToList(),
            };
        }

        // ------------------------------------------------------------------ boards

        (long sent, long received) GiftGems(string userId)
        {
            long sent = 0, received = 0;
            foreach (var s in _gifts.Sends())
            {
                if (s.From == userId) sent += s.Gems;
                if (s.To == userId) received += s.Gems;
            }
            return (sent, received);
        }

        /// <summary>One generosity level a thousand gems given.</summary>
        static long GenerosityLevel(long gemsSent) => gemsSent / 1000;

        long Prestige(User u) => u.MatchesWon * 100L + GiftGems(u.Id).received;

        long HonorScore(User u, string category) => category switch
        {
            "generosity" => GiftGems(u.Id).sent,
            "prestige" => Prestige(u),
            _ => u.MatchesWon,
        };

        Dictionary<string, object> Entry(User u, int rank, string scoreKey, long score, bool titled) => new Dictionary<string, object>
        {
            ["userId"] = u.Id, ["rank"] = rank, [scoreKey] = score, ["name"] = u.Name, ["avatarId"] = u.AvatarId,
            ["title"] = titled && score > 0 && rank <= HonorTitles.Length ? HonorTitles[rank - 1] : null, ["vip"] = _subscriptions.Active(u.Id),
        };

        /// <summary>Every named player ranked by a score, highest first (ties by earlier account).</summary>
        List<(User u, long score, int rank)> Ranked(Func<User, long> score)
        {
            return AllUsers().Where(u => u.Name != null).Select(u => (u, score: score(u)))
                .OrderByDescending(x => x.score).ThenBy(x => x.u.CreatedAt)
                .Select((x, i) => (x.u, x.score, i + 1)).ToList();
        }

        // ------------------------------------------------------------------ season

        int SeasonNumber => (Today.Year - 2026) * 12 + Today.Month;

        Dictionary<string, object> SeasonOf(User me)
        {
            int number = SeasonNumber;
            long points;
            lock (_gate)
            {
                if (!_seasons.TryGetValue(me.Id, out var s) || s.Number != number)
                    _seasons[me.Id] = s = new Season { Number = number, XpBase = Xp(me) };
                points = Xp(me) - s.XpBase;
            }
            int level = (int)Math.Min(SeasonMaxLevel, 1 + points / SeasonLevelPoints);
            var end = new DateTime(Today.Year, Today.Month, 1).AddMonths(1);
            var ranked = Ranked(u =>
            {
                lock (_gate) return _seasons.TryGetValue(u.Id, out var o) && o.Number == number ? Xp(u) - o.XpBase : 0;
            });
            var tiers = Enumerable.Range(1, SeasonMaxLevel).Select(l => new Dictionary<string, object>
            {
                ["level"] = l,
                ["free"] = new Dictionary<string, object> { ["kind"] = "coins", ["amount"] = 100 * l },
                ["premium"] = l % 5 == 0
                    ? new Dictionary<string, object> { ["kind"] = "sticker", ["amount"] = 1 }
                    : new Dictionary<string, object> { ["kind"] = "gems", ["amount"] = 5 * l },
            }).ToList();
            return new Dictionary<string, object>
            {
                ["id"] = "season_" + number, ["number"] = number, ["name"] = "", ["daysLeft"] = (int)(end - Today).TotalDays,
                ["maxLevel"] = SeasonMaxLevel, ["levelPoints"] = SeasonLevelPoints, ["premiumPriceSar"] = "29.99",
                ["points"] = points, ["level"] = level,
                ["pointsIntoLevel"] = level == SeasonMaxLevel ? SeasonLevelPoints : points % SeasonLevelPoints,
                ["rank"] = points > 0 ? ranked.First(x => x.u.Id == me.Id).rank : null, ["rewardTiers"] = tiers,
            };
        }

        // ------------------------------------------------------------------ match stats

        void Record(User me, Dictionary<string, object> match, List<JsonObject> rounds)
        {
            var players = (List<object>)match["players"];
            var mine = players.Cast<Dictionary<string, object>>().FirstOrDefault(p => (string)p["userId"] == me.Id);
            if (mine == null) return;
            int seat = (int)mine["seatIndex"];
            // Subscribers earn double xp: the match answer says so and the extra goes to the bonus xp.
            if (_subscriptions.Active(me.Id))
            {
                int xp = (int)mine["xpAwarded"];
                mine["xpAwarded"] = xp * VipXpMultiplier;
                mine["xpMultiplier"] = VipXpMultiplier;
                lock (_gate) me.BonusXp += xp * (VipXpMultiplier - 1);
            }
            var played = new Played
            {
                Match = match, At = _options.UtcNow(), Place = (int)mine["placement"], Qaid = (int)mine["finalQaid"],
                Rounds = (int)match["roundsPlayed"], Coins = (int)mine["coinsAwarded"],
                Mine = rounds.Where(r => r["perSeatQaid"]?[seat.ToString()] != null).Select(r => (
                    (int?)r["endedBySeat"] == seat ? EndingKeys.GetValueOrDefault((string)r["endingKind"] ?? "") : null,
                    (int)r["perSeatQaid"][seat.ToString()])).ToList(),
            };
            match["finishedAt"] = Http.Iso(played.At);
            lock (_gate)
            {
                if (!_played.TryGetValue(me.Id, out var list)) _played[me.Id] = list = new List<Played>();
                list.Insert(0, played);
            }
        }

        List<Played> PlayedBy(string userId)
        {
            lock (_gate) return _played.TryGetValue(userId, out var list) ? list.ToList() : new List<Played>();
        }

        static int BestStreak(List<Played> newestFirst)
        {
            int best = 0, run = 0;
            foreach (var p in Enumerable.Reverse(newestFirst))
            {
                run = p.Place == 1 ? run + 1 : 0;
                best = Math.Max(best, run);
            }
            return best;
        }

        static double? Average(IEnumerable<Played> list) => list.Any() ? list.Average(p => (double)p.Qaid) : null;

        Dictionary<string, object> Detailed(List<Played> all)
        {
            var recent = all.Where(p => p.At > _options.UtcNow().AddDays(-RecentDays)).ToList();
            int rounds = all.Sum(p => p.Rounds);
            return new Dictionary<string, object>
            {
                ["recentWindowDays"] = RecentDays, ["recentPlayed"] = recent.Count, ["recentWon"] = recent.Count(p => p.Place == 1),
                ["averageRoundQaid"] = rounds > 0 ? all.Sum(p => p.Qaid) / (double)rounds : null,
                // The lowest total is the best match.
                ["bestMatchQaid"] = all.Count > 0 ? all.Min(p => p.Qaid) : null,
                ["worstMatchQaid"] = all.Count > 0 ? all.Max(p => p.Qaid) : null,
                ["coinsEarned"] = all.Sum(p => p.Coins),
                ["byMode"] = all.GroupBy(p => (string)p.Match["mode"]).Select(g => new Dictionary<string, object>
                {
                    ["mode"] = g.Key, ["played"] = g.Count(), ["won"] = g.Count(p => p.Place == 1), ["averageQaid"] = Average(g),
                }).ToList(),
                ["bySeats"] = all.GroupBy(p => (int)p.Match["seatCount"]).Select(g => new Dictionary<string, object>
                {
                    ["seats"] = g.Key, ["played"] = g.Count(), ["won"] = g.Count(p => p.Place == 1),
                }).ToList(),
                ["placements"] = all.GroupBy(p => p.Place).ToDictionary(g => g.Key.ToString(), g => (object)g.Count()),
            };
        }

        // ------------------------------------------------------------------ paths

        public void Map(WebApplication app)
        {
            _gifts = app.Services.GetRequiredService<Gifts>();
            var matches = app.Services.GetRequiredService<Matches>();
            matches.MatchFinished += Record;
            matches.RoundReported += me => { lock (_gate) DayOf(me).Rounds++; };
            matches.Descended += me => { lock (_gate) DayOf(me).Descents++; };

            app.MapGet("/progress/tasks", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                lock (_gate) return Results.Json(TasksOf(me));
            }));

            app.MapPost("/progress/tasks/{id}/claim", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                TaskDef t;
                lock (_gate)
                {
                    var d = DayOf(me);
                    t = Tasks.FirstOrDefault(x => TaskId(d, x) == id);
                    if (t == null) return Http.Fail(404, "PROGRESS_TASK_NOT_FOUND", "no such task today");
                    if (d.Claimed.Contains(t.Key)) return Http.Fail(409, "PROGRESS_TASK_ALREADY_CLAIMED", "already claimed");
                    if (Count(me, d, t) < t.Goal) return Http.Fail(409, "PROGRESS_TASK_NOT_DONE", "the task is not done yet");
                    d.Claimed.Add(t.Key);
                    d.Points = Math.Min(ActivityCapacity, d.Points + t.Points);
                }
                _wallet.Credit(me.Id, t.Coins, t.Gems);
                _catalog.Record(me.Id, "dailyReward", false, t.Coins, "progress.tasks.t_" + t.Key, t.Goal.ToString());
                _catalog.Record(me.Id, "dailyReward", true, t.Gems, "progress.tasks.t_" + t.Key, t.Goal.ToString());
                var (coins, gems) = _wallet.Balance(me.Id);
                lock (_gate)
                {
                    var answer = TasksOf(me);
                    answer["coins"] = coins;
                    answer["gems"] = gems;
                    return Results.Json(answer);
                }
            }));

            app.MapGet("/progress/season", (HttpContext ctx) => _auth.With(ctx, (me, _) => Results.Json(SeasonOf(me))));

            app.MapGet("/progress/honor", (HttpContext ctx, string category, int? limit, int? offset) => _auth.With(ctx, (me, _) =>
            {
                category = category == "generosity" || category == "prestige" ? category : "council";
                var ranked = Ranked(u => HonorScore(u, category));
                var entries = ranked.Skip(Math.Max(0, offset ?? 0)).Take(Math.Clamp(limit ?? 5, 1, 50))
                    .Select(x => Entry(x.u, x.rank, "score", x.score, true)).ToList();
                var mine = ranked.FirstOrDefault(x => x.u.Id == me.Id);
                return Results.Json(new { entries, me = mine.u == null ? null : Entry(mine.u, mine.rank, "score", mine.score, true) });
            }));

            app.MapGet("/leaderboard", (HttpContext ctx, int? limit, int? offset) => _auth.With(ctx, (me, _) =>
                Results.Json(Ranked(Xp).Skip(Math.Max(0, offset ?? 0)).Take(Math.Clamp(limit ?? 6, 1, 50))
                    .Select(x => Entry(x.u, x.rank, "points", x.score, false)).ToList())));

            app.MapGet("/leaderboard/me", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                var mine = Ranked(Xp).FirstOrDefault(x => x.u.Id == me.Id);
                return mine.u == null
                    ? Http.Fail(404, "LEADERBOARD_UNRANKED", "choose a name to be ranked")
                    : Results.Json(Entry(mine.u, mine.rank, "points", mine.score, false));
            }));

            app.MapGet("/progress/prestige", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                var (sent, received) = GiftGems(me.Id);
                var mine = Ranked(Prestige).FirstOrDefault(x => x.u.Id == me.Id);
                var rank = mine.score > 0 ? mine.rank : 0;
                return Results.Json(new
                {
                    me = new
                    {
                        userId = me.Id, prestigeScore = Prestige(me), giftsReceived = received, generosityLevel = GenerosityLevel(sent),
                        matchesWon = me.MatchesWon,
                        tierLabelKey = rank >= 1 && rank <= HonorTitles.Length ? "progress.honor.title_" + HonorTitles[rank - 1] : null,
                    },
                });
            }));

            app.MapGet("/matches/me/stats", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                var all = PlayedBy(me.Id);
                var rounds = all.SelectMany(p => p.Mine).ToList();
                return Results.Json(new
                {
                    matchesPlayed = me.MatchesPlayed, matchesWon = me.MatchesWon, roundsPlayed = me.RoundsPlayed,
                    averageQaid = Average(all), bestWinStreak = BestStreak(all),
                    bestRoundQaid = rounds.Count > 0 ? rounds.Min(r => r.Qaid) : (int?)null,
                    endings = rounds.Where(r => r.Ending != null).GroupBy(r => r.Ending).ToDictionary(g => g.Key, g => g.Count()),
                });
            }));

            app.MapGet("/matches/me/stats/detailed", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
                _subscriptions.Active(me.Id) ? Results.Json(Detailed(PlayedBy(me.Id)))
                    : Http.Fail(403, "SUBSCRIPTION_REQUIRED", "the detailed stats are for subscribers")));

            app.MapGet("/matches/me", (HttpContext ctx, int? offset, int? limit) => _auth.With(ctx, (me, _) =>
            {
                // Subscribers keep a deeper history.
                int depth = _subscriptions.Active(me.Id) ? HistorySubscriber : HistoryFree;
                var all = PlayedBy(me.Id).Take(depth).ToList();
                int from = Math.Max(0, offset ?? 0), take = Math.Clamp(limit ?? 20, 1, 100);
                return Results.Json(new
                {
                    matches = all.Skip(from).Take(take).Select(p => p.Match).ToList(),
                    total = all.Count, depth, more = from + take < all.Count,
                });
            }));
        }
    }
}
