/*
 * Leaderboard and achievement calls that have no effect on this build. Authenticated always reads
 * false, and the report methods only test their id for emptiness.
 */
using UnityEngine;

namespace Fenverel.Core.Platform
{
    // Game Center leaderboards and achievements; inactive on this build.
    public static class GameCenter
    {
        public static void Authenticate() { }

        public static bool Authenticated => false;

        public static void ReportScore(string leaderboardId, long score)
        { if (!string.IsNullOrEmpty(leaderboardId)) { } }

        // percent 100 = unconditional unlock.
        public static void ReportAchievement(string achievementId, double percent = 100.0)
        { if (!string.IsNullOrEmpty(achievementId)) { } }
    }
}
