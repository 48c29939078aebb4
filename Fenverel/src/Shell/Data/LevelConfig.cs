/*
 * Works out a player's level, progress and title from experience. FromCounters turns rounds,
 * matches and wins into total xp. FromXp walks the growing steps to a level and its remainder, and
 * PlayerLevel picks the title from fixed level thresholds, never lower than a title already held.
 */
using System;

namespace Fenverel.Shell.Data
{
    /// <summary>The numbers the player's level is worked out from: xp per round, match and win, the step between levels, and the titles.</summary>
    public static class LevelConfig
    {
        /// <summary>
        /// Per round played, per match played and per win; a won match earns both XpPerMatch and
        /// XpPerWin.
        /// </summary>
        public const int XpPerRound = 20;
        public const int XpPerMatch = 100;
        public const int XpPerWin = 150;
        /// <summary>Xp between level x and x+1 is <c>XpStep * x</c>: 1000 for the second level, 2000 for the third.</summary>
        public const int XpStep = 1000;

        /// <summary>The lowest level each title starts at.</summary>
        public static readonly int[] TitleFromLevel = { 1, 10, 25, 55, 80, 100 };
        /// <summary>
        /// Same order and length as TitleFromLevel: index i of one pairs with index i of the other.
        /// </summary>
        public static readonly string[] TitleKeys =
            { "level.title.beginner", "level.title.skilled", "level.title.sly", "level.title.godfather", "level.title.sheikh", "level.title.legend" };
    }

    /// <summary>A level worked out from xp.</summary>
    public readonly struct PlayerLevel
    {
        public readonly int Level;
        public readonly int XpIntoLevel;
        public readonly int XpForNext;
        /// <summary>Index into <see cref="LevelConfig.TitleKeys"/>. A held title never drops: it is kept.</summary>
        public readonly int Title;

        public PlayerLevel(int level, int xpInto, int xpForNext, int heldTitle = 0)
        {
            // Levels below 1 are raised to 1.
            Level = Math.Max(1, level);
            XpIntoLevel = xpInto;
            XpForNext = xpForNext;
            // Example: a level-12 player who holds title 3 keeps 3, though level 12 alone gives 1.
            Title = Math.Max(TitleFor(Level), heldTitle);
        }

        /// <summary>
        /// Zero when there is no next step; capped at 1 so overfull progress never draws past the
        /// end.
        /// </summary>
        public float Fraction => XpForNext > 0 ? Math.Min(1f, (float)XpIntoLevel / XpForNext) : 0f;
        public string TitleKey => LevelConfig.TitleKeys[Title];

        public static int TitleFor(int level)
        {
            var i = 0;
            // Thresholds ascend, so the last one reached wins. Example: level 30 passes 1, 10 and
            // 25, giving 2.
            for (var t = 0; t < LevelConfig.TitleFromLevel.Length; t++)
                if (level >= LevelConfig.TitleFromLevel[t]) i = t;
            return i;
        }

        /// <summary>Total xp at the start of <paramref name="level"/>: the sum of the steps before it.</summary>
        public static int XpToReach(int level)
        {
            var l = Math.Max(1, level);
            // Sum of XpStep·1 through XpStep·(l−1). Example: level 4 gives 1000·3·4/2 = 6000 =
            // 1000 + 2000 + 3000.
            return LevelConfig.XpStep * (l - 1) * l / 2;
        }

        public int TotalXp => XpToReach(Level) + XpIntoLevel;

        /// <summary>The next title, the level it starts at and the xp still needed. -1 once the top one is reached.</summary>
        public void NextTitle(out int next, out int nextLevel, out int xpToNext)
        {
            next = Title + 1 < LevelConfig.TitleKeys.Length ? Title + 1 : -1;
            // At the top title both outputs are zero.
            if (next < 0) { nextLevel = 0; xpToNext = 0; return; }
            nextLevel = LevelConfig.TitleFromLevel[next];
            // Zero when total xp is already past the level the title starts at. Example: 3500 xp
            // at level 3 against level 10 (45000 xp) leaves 41500.
            xpToNext = Math.Max(0, XpToReach(nextLevel) - TotalXp);
        }

        /// <summary>The level a total xp number is inside: steps of 1000 widen by 1000 with every level gained.</summary>
        public static PlayerLevel FromXp(int xp, int heldTitle = 0)
        {
            var level = 1;
            var rest = Math.Max(0, xp);
            // Example: 3500 xp takes 1000 (level 2), then 2000 (level 3), and leaves 500, below
            // the 3000 step: level 3, 500 into it, 3000 for the next. Negative xp counts as 0.
            for (; rest >= LevelConfig.XpStep * level; level++) rest -= LevelConfig.XpStep * level;
            return new PlayerLevel(level, rest, LevelConfig.XpStep * level, heldTitle);
        }

        /// <summary>From the rounds, matches and wins played, plus any bonus xp.</summary>
        public static PlayerLevel FromCounters(int roundsPlayed, int matchesPlayed, int matchesWon, int heldTitle = 0, int bonusXp = 0) =>
            FromXp(roundsPlayed * LevelConfig.XpPerRound + matchesPlayed * LevelConfig.XpPerMatch + matchesWon * LevelConfig.XpPerWin + Math.Max(0, bonusXp), heldTitle);
    }
}
