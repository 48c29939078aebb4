/*
 * Builds the progress screens by deep-link path or by name and holds hooks for opening related
 * sheets. The hooks are public assignable delegates, so other code can replace them. Names ending
 * in _dev build the same screens from fixture data. RecordRound and RecordMatch pass game results
 * to the counter store that offline task progress is measured from.
 */
using System;
using Fenverel.Core.UI;
using Fenverel.Shell;
using Fenverel.Shell.Data;
using UnityEngine.UIElements;

namespace Fenverel.Progress
{
    // 对外成长路由：深链 + dev 截图。
    public static class ProgressRoutes
    {
        /// <summary>
        /// The router is looked up through the app instance on each use, not cached.
        /// </summary>
        private static Router R => App.FenverelApp.Instance.Router;

        public static KkScreen DailyTasks() => new DailyTasksScreen();
        public static KkScreen Season() => new SeasonScreen();
        public static KkScreen Honor() => new HonorScreen();
        public static KkScreen Leaderboard() => new LeaderboardScreen();
        public static KkScreen Prestige() => new PrestigeScreen();
        public static KkScreen Stats() => new StatsScreen();
        public static KkScreen Titles() => new TitlesScreen(null);

        /// <summary>
        /// Maps a deep-link path to a new screen instance. Unknown paths return null, so callers
        /// can fall through to other route tables.
        /// </summary>
        public static KkScreen? ForPath(string path) => path switch
        {
            "/daily-tasks" => DailyTasks(),
            "/season" => Season(),
            "/honor" => Honor(),
            "/leaderboard" => Leaderboard(),
            "/prestige" => Prestige(),
            "/titles" => Titles(),
            "/stats" => Stats(),
            _ => null,
        };

        /// <summary>
        /// Each call builds a new screen. The _dev variants take fixtures instead of live data.
        /// Unknown names return null.
        /// </summary>
        public static KkScreen? Named(string name) => name switch
        {
            "daily_tasks" => DailyTasks(),
            "daily_tasks_dev" => new DailyTasksScreen(fixture: true),
            "season" => Season(),
            "season_dev" => new SeasonScreen(SeasonScreen.DevFixture()),
            "honor" => Honor(),
            "honor_dev" => new HonorScreen(HonorScreen.DevFixture()),
            "leaderboard" => Leaderboard(),
            "leaderboard_dev" => new LeaderboardScreen(LeaderboardScreen.DevFixture()),
            "prestige" => Prestige(),
            "prestige_dev" => new PrestigeScreen(PrestigeScreen.DevFixture()),
            "stats" => Stats(),
            "stats_dev" => new StatsScreen(StatsScreen.DevFixture()),
            // 连胜徽标 dev
            "win_streak" => new WinStreakDevScreen(streak: 5),
            "win_streak_3" => new WinStreakDevScreen(streak: 3),
            "titles" => Titles(),
            "titles_dev" => new TitlesScreen(PlayerLevel.FromXp(PlayerLevel.XpToReach(12) + 900)),
            _ => null,
        };

        /// <summary>
        /// Assignable at runtime. By default it only opens a placeholder sheet.
        /// </summary>
        public static Action OpenStore
            = () => R.Open(new SoonSheet("home.nav_store"));

        public static Action OpenFriends
            = () => R.Open(new SoonSheet("progress.friends.title"));

        public static Action OpenDetailedStats
            = () => R.Open(new SoonSheet("profile.stats.detailed"));

        /// <summary>
        /// Counts recorded here raise the current counters, and the gap above the day's baseline is
        /// daily task progress when no server entry exists.
        /// </summary>
        public static void RecordRound(bool won, bool descended)
            => ProgressCounterStore.RecordRound(won, descended);

        public static void RecordMatch(bool won)
            => ProgressCounterStore.RecordMatch(won);

        /// <summary>玩家资料页（me=true 为"我"，不打开）。其他玩家暂为 Soon 提示。</summary>
        public static Action<string, bool> OpenPlayer
            = (userId, me) =>
            {
                // Opening your own profile does nothing. Any other player gets a placeholder
                // sheet, and the userId is not used.
                if (!me) R.Open(new SoonSheet("progress.player"));
            };
    }
}
