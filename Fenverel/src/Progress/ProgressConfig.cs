/*
 * Defines daily task data and folds the server's version over the bundled list. TaskDef is an
 * immutable task; ProgressConfig holds, all as static state, the bundled DailyTasks, a cached
 * trackable subset, and the activity capacity and marks. Absorb rebuilds the subset from server
 * tasks matched by key, updates the activity track, and bumps Version when anything differs;
 * ResetToBundled returns everything to the bundled values. The remaining classes are plain shapes
 * for server answers about tasks, seasons, rankings, prestige and stats.
 */
using System;
using System.Collections.Generic;

namespace Fenverel.Progress
{
    /// <summary>
    /// One daily task's definition — what the player must do, its goal, and the activity points it earns once it is done.
    /// A data class, like the tier ladder: changing a goal is an edit here, not in the panel.
    /// </summary>
    public sealed class TaskDef
    {
        /// <summary>
        /// Id is the key Absorb matches against a server task's Key.
        /// </summary>
        public readonly string Id;
        public readonly TaskMetric Metric;
        public readonly int Target;
        public readonly int Points;
        public readonly RewardKind Reward;
        public readonly int Amount;

        /// <summary>
        /// Amount defaults to 0, which is what chest rewards use.
        /// </summary>
        public TaskDef(string id, TaskMetric metric, int target, int points, RewardKind reward, int amount = 0)
        { Id = id; Metric = metric; Target = target; Points = points; Reward = reward; Amount = amount; }

        /// <summary>Counted during play. Pair and ad tasks are not tracked here.</summary>
        public bool Tracked => Metric != TaskMetric.PairWins && Metric != TaskMetric.AdsWatched;
    }

    /// <summary>
    /// The daily task list and the activity track — the bundled defaults, with the server's answer folded over them.
    /// </summary>
    public static class ProgressConfig
    {
        /// <summary>The tasks as implemented — the fallback, and the list the server's answer is resolved against.</summary>
        public static readonly TaskDef[] DailyTasks =
        {
            new TaskDef("play_rounds", TaskMetric.RoundsPlayed, 3, 20, RewardKind.Coins, 300),
            new TaskDef("descend",     TaskMetric.Descents,     3, 20, RewardKind.Gems,  10),
            new TaskDef("gift",        TaskMetric.GiftsSent,    1, 15, RewardKind.Coins, 200),
            new TaskDef("pair_win",    TaskMetric.PairWins,     1, 25, RewardKind.Chest),
            new TaskDef("ad",          TaskMetric.AdsWatched,   1, 10, RewardKind.Coins, 150),
        };

        /// <summary>
        /// The trackable subset — each goal, its points and its reward, as the server last resolved them, else the bundled ones.
        /// </summary>
        static TaskDef[] _tracked;
        /// <summary>
        /// Built on first read from DailyTasks with the untracked tasks left out, which gives
        /// play_rounds, descend and gift. Absorb replaces this cache, and ResetToBundled clears it
        /// so it is rebuilt.
        /// </summary>
        public static TaskDef[] TrackedDailyTasks
        {
            get
            {
                if (_tracked != null) return _tracked;
                List<TaskDef> l = new List<TaskDef>();
                foreach (TaskDef d in DailyTasks) if (d.Tracked) l.Add(d);
                return _tracked = l.ToArray();
            }
        }

        /// <summary>
        /// Bumped whenever <see cref="Absorb"/> or <see cref="ResetToBundled"/> changes the definitions. Absorb folds the
        /// server's definitions over the bundled ones: a task the server does not word runs on what the app ships; one the
        /// server added without the app shipping it is neither counted nor shown. Absorb returns whether anything changed.
        /// </summary>
        public static int Version { get; private set; }

        public static bool Absorb(ServerTasks server)
        {
            if (server == null) return false;
            // A later server task with a repeated key overwrites an earlier one; null tasks and
            // null keys are skipped.
            Dictionary<string, ServerTask> byKey = new Dictionary<string, ServerTask>();
            foreach (ServerTask t in server.Tasks) if (t != null && t.Key != null) byKey[t.Key] = t;
            bool changed = false;
            List<TaskDef> next = new List<TaskDef>();
            // The loop runs over the bundled list, so the result always holds the bundled tasks in
            // bundled order, and server-only keys never get in.
            foreach (TaskDef b in DailyTasks)
            {
                // Untracked tasks stay out even when the server words them.
                if (!b.Tracked) continue;
                TaskDef merged = b;
                // A goal of zero or less is treated as no server answer, and the bundled task
                // stands.
                if (byKey.TryGetValue(b.Id, out ServerTask st) && st.Goal > 0)
                {
                    // Chest takes priority over gems, and gems over coins. Example: no chest, 0
                    // gems and 250 coins gives Coins 250; no chest, 5 gems and 250 coins gives
                    // Gems 5.
                    RewardKind kind = st.RewardChest ? RewardKind.Chest : st.RewardGems > 0 ? RewardKind.Gems : RewardKind.Coins;
                    // A chest carries no amount; negative points or amounts are raised to 0.
                    int amount = kind == RewardKind.Gems ? st.RewardGems : kind == RewardKind.Coins ? st.RewardCoins : 0;
                    merged = new TaskDef(b.Id, b.Metric, st.Goal, Math.Max(0, st.Points), kind, Math.Max(0, amount));
                }
                // The comparison is against the list in force before this call, so a task the
                // server stops wording, which falls back to its bundled values, also counts as a
                // change.
                TaskDef existing = Find(TrackedDailyTasks, b.Id);
                if (existing == null || existing.Target != merged.Target || existing.Points != merged.Points ||
                    existing.Reward != merged.Reward || existing.Amount != merged.Amount) changed = true;
                next.Add(merged);
            }
            // A capacity of zero or less keeps the current one.
            if (server.ActivityCapacity > 0 && server.ActivityCapacity != ActivityCapacity) { ActivityCapacity = server.ActivityCapacity; changed = true; }
            // Null or empty marks keep the current ones; the server's array is stored by
            // reference.
            if (server.ActivityMarks != null && server.ActivityMarks.Length > 0 && !Same(server.ActivityMarks, ActivityMarks))
            { ActivityMarks = server.ActivityMarks; changed = true; }
            // _tracked is replaced even when nothing changed, with equal values.
            _tracked = next.ToArray();
            // Version moves only when some value differed, so a reader holding an earlier Version
            // can tell whether the definitions are new.
            if (changed) Version++;
            return changed;
        }

        /// <summary>Drop an absorbed list, so a new account starts from the bundled definitions.</summary>
        public static void ResetToBundled()
        {
            // These values repeat the property initialisers below; Version is bumped every time,
            // whether or not anything differed.
            _tracked = null;
            ActivityCapacity = 100;
            ActivityMarks = new[] { 60, 100 };
            Version++;
        }

        static TaskDef Find(TaskDef[] list, string id)
        {
            foreach (TaskDef d in list) if (d.Id == id) return d;
            return null;
        }

        static bool Same(int[] a, int[] b)
        {
            // Arrays of different length are never the same; neither argument may be null.
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>The day's total and the two breakpoints that unlock the trophies, in activity points; the server overrides both.</summary>
        public static int ActivityCapacity { get; private set; } = 100;
        public static int[] ActivityMarks { get; private set; } = { 60, 100 };

        public const int HonorBoardLimit = 5;
        public const int LeaderboardLimit = 6;
        /// <summary>The score threshold for a round to count as a Descent on the daily line.</summary>
        public const int DescentThreshold = 85;
    }

    /// <summary>A task as the server words it — the key, its goal, points, reward and the player's state on it.</summary>
    public sealed class ServerTask
    {
        public string Id;
        /// <summary>
        /// Absorb reads only Key, Goal, Points and the three reward fields.
        /// </summary>
        public string Key;
        public string TitleKey;
        public string Metric;
        public int Goal;
        public int Points;
        public int RewardCoins;
        public int RewardGems;
        public int Progress;
        public bool RewardChest;
        public bool Done;
        public bool Claimed;
        public bool Claimable;
    }

    /// <summary>The server's answer about today — the tasks in the server's order, the activity total and track.</summary>
    public sealed class ServerTasks
    {
        /// <summary>
        /// The list is created empty and never replaced, so Absorb iterates it without a null
        /// check.
        /// </summary>
        public readonly System.Collections.Generic.List<ServerTask> Tasks = new System.Collections.Generic.List<ServerTask>();
        public string Day;
        public int ActivityPoints;
        /// <summary>
        /// Absorb ignores a capacity of zero or less and marks that are null or empty.
        /// </summary>
        public int ActivityCapacity;
        public int[] ActivityMarks;
    }

    /// <summary>One end of a track row: a kind of reward and its amount.</summary>
    public sealed class SeasonReward
    {
        public SeasonRewardKind Kind;
        public int Amount;
    }

    /// <summary>One step of the season track as the server words it — its level and both ends.</summary>
    public sealed class SeasonLevel
    {
        public int Level;
        public SeasonReward Premium;
        public SeasonReward Free;
    }

    /// <summary>The server's answer about the season — identity, the player's own row and the track.</summary>
    public sealed class SeasonInfo
    {
        public string Id;
        public string Name;
        public string PremiumPriceSar;
        public int Number;
        public int DaysLeft;
        public int MaxLevel;
        public int LevelPoints;
        public int Points;
        public int Level;
        public int PointsIntoLevel;
        /// <summary>
        /// Nullable, so having no place is distinct from any number.
        /// </summary>
        public int? Rank;
        public readonly List<SeasonLevel> Levels = new List<SeasonLevel>();
    }

    /// <summary>One ranked player — 1-based place, the name the server joined for it, and the score.</summary>
    public sealed class RankEntry
    {
        public int Rank;
        public string UserId;
        /// <summary>
        /// PUi.Name shows a localised fallback when this is null or empty.
        /// </summary>
        public string Name;
        public string AvatarId;
        public long Score;
        public string Title;
        public bool Me;
        public bool Vip;
    }

    /// <summary>One board from the server — the places in order and the signed-in player's own row.</summary>
    public sealed class RankBoard
    {
        public readonly List<RankEntry> Entries = new List<RankEntry>();
        /// <summary>
        /// A separate reference from Entries, so the player's own row is available apart from the
        /// listed places.
        /// </summary>
        public RankEntry Me;
        /// <summary>Whether there are enough places for a podium of three.</summary>
        public bool HasPodium => Entries.Count >= 3;
    }

    /// <summary>The settled standing of karma and generosity, for the leaderboard's right column.</summary>
    public sealed class PrestigeStanding
    {
        public long PrestigeScore;
        public long GiftsReceived;
        public long GenerosityLevel;
        public long MatchesWon;
        public string TierLabelKey;
    }

    /// <summary>A player's own record in full. An ending's count is zero when it never happened; the best round is null before any win.</summary>
    public sealed class DetailedStats
    {
        public int MatchesPlayed, MatchesWon, RoundsPlayed, BestWinStreak;
        /// <summary>
        /// May be null; nothing here creates it.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, int> Endings;
        public int? BestRoundQaid;
    }
}
