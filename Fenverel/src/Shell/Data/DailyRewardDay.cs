/*
 * Holds one day of the daily reward, with the amounts never below zero.
 */
using System;

namespace Fenverel.Shell.Data
{
    /// <summary>One day of the daily reward: the day number and the coins and gems it grants.</summary>
    public readonly struct DailyRewardDay
    {
        public readonly int Day;
        public readonly int Coins;
        public readonly int Gems;

        public DailyRewardDay(int day, int coins, int gems)
        {
            Day = day;
            // Negative amounts become 0, so -5 coins reads as 0; Day is kept as given.
            Coins = Math.Max(0, coins);
            Gems = Math.Max(0, gems);
        }
    }
}
