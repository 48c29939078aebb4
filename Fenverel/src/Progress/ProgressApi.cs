/*
 * Fetches progression data from the server and turns loose JSON maps into typed view models: daily
 * tasks with their activity meter, the season pass, honor and points boards, prestige standing and
 * all-time match stats. Each read checks Session.SignedInRemote first and, when it is false,
 * returns without any request. Each public read issues one GET through Api, or two for the points
 * leaderboard, and hands nested rows to the private builders Task, Reward and Entry. Those
 * builders reject a row that lacks the fields the views bind by instead of filling in defaults.
 * The shared Rows iterator skips list items that are not JSON objects, so malformed entries drop
 * out instead of failing the whole read.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using Fenverel.Shell.Data;
using UnityEngine;

namespace Fenverel.Progress
{
    /// <summary>
    /// The client for the progress service (daily tasks, season pass). Server-only: with no live session the reads
    /// resolve empty, so the views fall back to their idle state.
    /// </summary>
    public static class ProgressApi
    {
        /// <summary>The server's wire code for a task already turned in.</summary>
        public const string TaskAlreadyClaimed = "PROGRESS_TASK_ALREADY_CLAIMED";

        /// <summary>The caller's daily task list, or null offline (or when the request fails).</summary>
        public static async Awaitable<ServerTasks> Tasks()
        {
            if (!Session.SignedInRemote) return null;
            ApiResult result = await Api.Get("/progress/tasks");
            // A failed request and a body that is not a JSON object both give null, so callers
            // cannot tell them apart.
            if (!result.Ok || result.Map == null) return null;
            // Day falls back to an empty string, and ActivityMarks can be null.
            ServerTasks tasks = new ServerTasks
            {
                Day = JsonRead.Str(result.Map, "day", ""),
                ActivityPoints = JsonRead.Int(result.Map, "activityPoints"),
                ActivityCapacity = JsonRead.Int(result.Map, "activityCapacity"),
                ActivityMarks = Marks(JsonRead.List(result.Map, "activityMarks")),
            };
            // A row that fails Task's checks is dropped and the rest are still returned, so a
            // partial list is possible.
            foreach (Dictionary<string, object> row in Rows(result.Map, "tasks"))
            {
                ServerTask task = Task(row);
                if (task != null) tasks.Tasks.Add(task);
            }
            return tasks;
        }

        /// <summary>The activity meter's daily targets: whole numbers, taken up to 100000.</summary>
        private static int[] Marks(List<object> raw)
        {
            // A missing list gives null, the same as a list with no valid entries.
            if (raw == null) return null;
            List<int> marks = new List<int>();
            foreach (object item in raw)
            {
                // JSON numbers arrive as long or double, and values outside 1..100000 are skipped.
                // The range check before the cast keeps the int conversion from overflowing: raw
                // [250, 500.4, -3, 200000] gives [250, 500].
                if (item is long l && l > 0 && l <= 100000) { marks.Add((int)l); continue; }
                // Math.Round rounds a midpoint to the even neighbour, so 2.5 becomes 2 and 3.5
                // becomes 4.
                if (item is double d && d > 0 && d <= 100000) { marks.Add((int)Math.Round(d)); }
            }
            // An empty result maps to null, so callers need only one check.
            return marks.Count > 0 ? marks.ToArray() : null;
        }

        /// <summary>
        /// Turns a done task in for its reward. Returns the server's verdict (the new balances land in the next
        /// wallet summary).
        /// </summary>
        public static async Awaitable<ApiResult> ClaimTask(string id)
        {
            // Uri.EscapeDataString keeps characters such as '/' or '?' in the id inside a single
            // path segment.
            return await Api.Post("/progress/tasks/" + Uri.EscapeDataString(id) + "/claim");
        }

        /// <summary>One task row, or null without the id + key + goal the view binds by.</summary>
        private static ServerTask Task(Dictionary<string, object> j)
        {
            string id = JsonRead.Str(j, "id");
            string key = JsonRead.Str(j, "key");
            string metric = JsonRead.Str(j, "metric");
            // goal is checked by key presence rather than by value, so a goal of 0 is still
            // accepted.
            if (id == null || key == null || metric == null || !j.ContainsKey("goal")) return null;
            // When titleKey is absent the localization key is built from the task key, so key
            // "win3" gives "progress.tasks.t_win3".
            return new ServerTask
            {
                Id = id, Key = key, Metric = metric,
                Goal = JsonRead.Int(j, "goal"),
                TitleKey = JsonRead.Str(j, "titleKey", "progress.tasks.t_" + key),
                Points = JsonRead.Int(j, "points"),
                RewardCoins = JsonRead.Int(j, "rewardCoins"),
                RewardGems = JsonRead.Int(j, "rewardGems"),
                RewardChest = JsonRead.Bool(j, "rewardChest"),
                Progress = JsonRead.Int(j, "progress"),
                Done = JsonRead.Bool(j, "done"),
                Claimed = JsonRead.Bool(j, "claimed"),
                Claimable = JsonRead.Bool(j, "claimable"),
            };
        }

        /// <summary>The caller's season and its published rewards, or null offline (or when the request fails).</summary>
        public static async Awaitable<(Answer, SeasonInfo)> Season()
        {
            // Season reports through Answer rather than null alone. It gives Failed when offline,
            // on a failed request or on a malformed body, None on success with no body, and Ok
            // with the parsed season.
            if (!Session.SignedInRemote) return (Answer.Failed, null);
            ApiResult result = await Api.Get("/progress/season");
            if (!result.Ok) return (Answer.Failed, null);
            // A successful response with no body is reported as None, which keeps it apart from
            // Failed for the view.
            if (result.Body == null) return (Answer.None, null);
            Dictionary<string, object> map = result.Map;
            string id = JsonRead.Str(map, "id");
            // A body without id or the number key, or one that is not an object, counts as Failed.
            if (map == null || id == null || !map.ContainsKey("number")) return (Answer.Failed, null);

            // Level defaults to 1. Rank stays null both when the key is absent and when it holds
            // JSON null, which keeps "unranked" apart from rank 0.
            SeasonInfo season = new SeasonInfo
            {
                Id = id,
                Number = JsonRead.Int(map, "number"),
                Name = JsonRead.Str(map, "name", ""),
                DaysLeft = JsonRead.Int(map, "daysLeft"),
                MaxLevel = JsonRead.Int(map, "maxLevel"),
                LevelPoints = JsonRead.Int(map, "levelPoints"),
                PremiumPriceSar = JsonRead.Str(map, "premiumPriceSar", ""),
                Points = JsonRead.Int(map, "points"),
                Level = JsonRead.Int(map, "level", 1),
                PointsIntoLevel = JsonRead.Int(map, "pointsIntoLevel"),
                Rank = map.TryGetValue("rank", out object rank) && rank != null ? JsonRead.Int(map, "rank") : (int?)null,
            };
            // A tier is kept only when it has a level key and both its premium and free leaves
            // parse, so one bad side drops the whole tier.
            foreach (Dictionary<string, object> row in Rows(map, "rewardTiers"))
            {
                SeasonReward premium = Reward(JsonRead.Obj(row, "premium"));
                SeasonReward free = Reward(JsonRead.Obj(row, "free"));
                if (row.ContainsKey("level") && premium != null && free != null)
                    season.Levels.Add(new SeasonLevel { Level = JsonRead.Int(row, "level"), Premium = premium, Free = free });
            }
            return (Answer.Ok, season);
        }

        /// <summary>A reward leaf with a kind we know, or null.</summary>
        private static SeasonReward Reward(Dictionary<string, object> j)
        {
            string kind = JsonRead.Str(j, "kind");
            // Enum.TryParse with ignoreCase true accepts any casing of a member name, and also
            // numeric strings. An unrecognised kind returns null, which removes the tier in
            // Season.
            if (kind == null || !Enum.TryParse(kind, true, out SeasonRewardKind parsed)) return null;
            return new SeasonReward { Kind = parsed, Amount = JsonRead.Int(j, "amount") };
        }

        /// <summary>
        /// Lazily yields the object rows under key, stopping at once when the list is absent. The
        /// rows are produced again on each enumeration.
        /// </summary>
        private static IEnumerable<Dictionary<string, object>> Rows(Dictionary<string, object> m, string key)
        {
            List<object> list = JsonRead.List(m, key);
            if (list == null) yield break;
            foreach (object item in list)
                if (item is Dictionary<string, object> row) yield return row;
        }

        /// <summary>A board's top five plus the caller's standing in it, or null offline (or when the request fails).</summary>
        public static async Awaitable<RankBoard> Honor(HonorCategory category)
        {
            if (!Session.SignedInRemote) return null;
            // The query always asks for the first five entries of the chosen category.
            ApiResult result = await Api.Get("/progress/honor", new Dictionary<string, object>
            {
                { "category", Wire(category) }, { "limit", ProgressConfig.HonorBoardLimit }, { "offset", 0 },
            });
            if (!result.Ok || result.Map == null) return null;
            RankBoard board = new RankBoard();
            foreach (Dictionary<string, object> row in Rows(result.Map, "entries"))
            {
                RankEntry entry = Entry(row, "score");
                if (entry != null) board.Entries.Add(entry);
            }
            // The caller's own row is flagged Me whatever its userId, and a missing or incomplete
            // me object leaves Me null.
            board.Me = Entry(JsonRead.Obj(result.Map, "me"), "score", true);
            return board;
        }

        /// <summary>A category's wire key for the honor query string.</summary>
        public static string Wire(HonorCategory c) => c switch
        {
            HonorCategory.Generosity => "generosity",
            HonorCategory.Prestige => "prestige",
            _ => "council",
        };

        /// <summary>Top six points earners plus the caller, or null offline (or when the request fails).</summary>
        public static async Awaitable<RankBoard> Leaderboard()
        {
            if (!Session.SignedInRemote) return null;
            // This endpoint's body is read as a bare JSON array through result.List, not as a map.
            ApiResult result = await Api.Get("/leaderboard", new Dictionary<string, object> { { "limit", ProgressConfig.LeaderboardLimit }, { "offset", 0 } });
            if (!result.Ok || result.List == null) return null;
            RankBoard board = new RankBoard();
            foreach (object item in result.List)
            {
                // A non-object item becomes a null map, which Entry rejects.
                RankEntry entry = Entry(item as Dictionary<string, object>, "points");
                if (entry != null) board.Entries.Add(entry);
            }
            // The caller's standing is a second request made after the first. If it fails, the
            // board is still returned with Me left null.
            ApiResult me = await Api.Get("/leaderboard/me");
            if (me.Ok) board.Me = Entry(me.Map, "points", true);
            return board;
        }

        /// <summary>One ranking row (the caller joined in via userId), or null without the columns the view reads.</summary>
        private static RankEntry Entry(Dictionary<string, object> j, string scoreKey, bool me = false)
        {
            if (j == null) return null;
            string userId = JsonRead.Str(j, "userId");
            // Rank and score are required by key presence, so zero values are kept. The score
            // column is "score" for honor boards and "points" for the leaderboard.
            if (userId == null || !j.ContainsKey("rank") || !j.ContainsKey(scoreKey)) return null;
            // A row is flagged Me when it is passed in as the caller's own or when its userId
            // equals Session.UserId, so the caller is also highlighted inside the top list. Vip is
            // set by either the vip or the subscriber flag.
            return new RankEntry
            {
                Rank = JsonRead.Int(j, "rank"),
                UserId = userId,
                Name = JsonRead.Str(j, "name"),
                AvatarId = JsonRead.Str(j, "avatarId"),
                Score = JsonRead.Long(j, scoreKey),
                Title = JsonRead.Str(j, "title"),
                Me = me || userId == Session.UserId,
                Vip = JsonRead.Bool(j, "vip") || JsonRead.Bool(j, "subscriber"),
            };
        }

        /// <summary>The caller's prestige standing, or null offline (or when the request fails).</summary>
        public static async Awaitable<PrestigeStanding> Prestige()
        {
            if (!Session.SignedInRemote) return null;
            ApiResult result = await Api.Get("/progress/prestige");
            // The standing sits under a me object and needs a userId and a prestigeScore key;
            // without them the result is null.
            Dictionary<string, object> me = JsonRead.Obj(result.Map, "me");
            if (!result.Ok || me == null || JsonRead.Str(me, "userId") == null || !me.ContainsKey("prestigeScore")) return null;
            return new PrestigeStanding
            {
                PrestigeScore = JsonRead.Long(me, "prestigeScore"),
                GiftsReceived = JsonRead.Long(me, "giftsReceived"),
                GenerosityLevel = JsonRead.Long(me, "generosityLevel"),
                MatchesWon = JsonRead.Long(me, "matchesWon"),
                TierLabelKey = JsonRead.Str(me, "tierLabelKey"),
            };
        }

        /// <summary>The caller's detailed record, or null offline (or when the request fails).</summary>
        public static async Awaitable<DetailedStats> MyStats()
        {
            if (!Session.SignedInRemote) return null;
            ApiResult result = await Api.Get("/matches/me/stats");
            Dictionary<string, object> map = result.Map;
            // Only matchesPlayed and matchesWon are required; the other counters are read without
            // a presence check.
            if (!result.Ok || map == null || !map.ContainsKey("matchesPlayed")
                || !map.ContainsKey("matchesWon")) return null;
            // BestRoundQaid stays null when absent or JSON null, which keeps "none yet" apart from
            // 0.
            DetailedStats stats = new DetailedStats
            {
                MatchesPlayed = JsonRead.Int(map, "matchesPlayed"),
                MatchesWon = JsonRead.Int(map, "matchesWon"),
                RoundsPlayed = JsonRead.Int(map, "roundsPlayed"),
                BestWinStreak = JsonRead.Int(map, "bestWinStreak"),
                BestRoundQaid = map.TryGetValue("bestRoundQaid", out object bRound) && bRound != null ? JsonRead.Int(map, "bestRoundQaid") : (int?)null,
            };
            Dictionary<string, object> endings = JsonRead.Obj(map, "endings");
            if (endings != null)
            {
                stats.Endings = new Dictionary<string, int>();
                // Only numeric values are copied, so a string or object entry is skipped. An
                // endings object with no numeric entries still yields an empty dictionary, not
                // null.
                foreach (KeyValuePair<string, object> pair in endings)
                    if (pair.Value is long || pair.Value is double || pair.Value is int)
                        stats.Endings[pair.Key] = JsonRead.Int(endings, pair.Key);
            }
            return stats;
        }
    }
}
