/*
 * Game Center leaderboard and achievement identifiers kept in one place for the achievement table
 * and the reporter, plus the level that unlocks LevelTen.
 */
namespace Fenverel.App
{
    /// <summary>
    /// The identifiers the achievements flow reports by, so they sit anywhere a
    /// caller can reach without owning it.
    ///
    /// Every value is "" until the matching leaderboard or achievement exists
    /// in App Store Connect; a report or submit with the empty identifier is
    /// skipped outright.
    ///
    /// Never a hard-coded literal at a call site: this is where the created
    /// strings belong once they exist, so
    /// <see cref="Fenverel.Progress.Achieve"/>'s table and the Game Center
    /// reporter read one place instead of agreeing by coincidence.
    /// </summary>
    public static class GameCenterIds
    {
        /// <summary>
        /// These are const, so their values are compiled into every caller; changing one means
        /// rebuilding each assembly that reads it.
        /// </summary>
        public const string LevelLeaderboard = "";
        public const string FirstWin = "";
        public const string TutorialDone = "";
        public const string LevelTen = "";

        /// <summary>The level at which <see cref="LevelTen"/> unlocks.</summary>
        public const int LevelMilestone = 10;
    }
}
