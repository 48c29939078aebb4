/*
 * Signs the player in to the platform game service and turns profile, match and tutorial events
 * into leaderboard scores and achievements. Init adds event handlers every time it runs, so it is
 * meant to be called once at startup.
 */
using Fenverel.Core.Platform;
using Fenverel.Progress;
using Fenverel.Shell.Data;
using Fenverel.Tutorial;
using UnityEngine;

namespace Fenverel.App
{
    // Bridges the Game Center facade (Core layer, no domain deps) to the Shell domain events:
    // player sign-in, level-progress leaderboard, and the first-win / first-level achievements.
    internal static class GameCenterWiring
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { _reportedLevel = 0; }

        /// <summary>
        /// Holds the last level sent to the leaderboard, with 0 meaning none sent yet, so a Changed
        /// event that leaves the level unchanged sends nothing.
        /// </summary>
        static int _reportedLevel;

        public static void Init()
        {
            GameCenter.Authenticate();

            ProfileStore.Changed += ReportLevel;
            ProgressCounterStore.MatchRecorded += won =>
            {
                if (won) GameCenter.ReportAchievement(GameCenterIds.FirstWin, 100);
            };
            TutorialProgress.CourseCompleted += () =>
                GameCenter.ReportAchievement(GameCenterIds.TutorialDone, 100);
        }

        static void ReportLevel()
        {
            // A change skipped here leaves _reportedLevel untouched, so once signed in the level
            // is sent on the next Changed event.
            if (!GameCenter.Authenticated || !Session.HasSession) return;
            int lvl = ProfileStore.Level.Level;
            if (lvl == _reportedLevel) return;
            _reportedLevel = lvl;
            GameCenter.ReportScore(GameCenterIds.LevelLeaderboard, lvl);
            if (lvl >= GameCenterIds.LevelMilestone) GameCenter.ReportAchievement(GameCenterIds.LevelTen, 100);
        }
    }
}
