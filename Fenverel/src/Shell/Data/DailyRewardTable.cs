/*
 * A fixed seven-day reward schedule (300 coins on ordinary days, 1000 coins and 10 Gems on the
 * last) and the value types the Daily Reward card reads. DailyRewardState holds one moment of the
 * cycle, clamped to valid ranges, and answers per-day payouts from its live values for today and
 * from a seven-entry table for the other days. DailyRewardPayout records what a claim credited.
 */
using UnityEngine;

namespace Fenverel.Shell.Data {
  /// Escalating daily stipend — a 7-day cycle over the gated currencies. The last day may pay Gems.
  public static class DailyRewardTable {
    public const int Days = 7;
    public const int DayCoins = 300;
    public const int LastDayCoins = 1000;
    public const int LastDayGems = 10;

    /// <summary>
    /// Only day 7 is special, and the day is not range-checked, so day 0 or day 8 both pay the
    /// ordinary 300.
    /// </summary>
    public static int Coins(int day) { return day == Days ? LastDayCoins : DayCoins; }
    public static int Gems(int day) { return day == Days ? LastDayGems : 0; }
    /// What one day pays per the table — the honest shape when the server has not reported it.
    public static DailyRewardDay Day(int day) { return new DailyRewardDay(day, Coins(day), Gems(day)); }
    public static DailyRewardDay[] All() {
      var days = new DailyRewardDay[Days];
      // Day n is stored at index n-1, so the result is always exactly seven entries ordered from
      // day 1.
      for (int n = 1; n <= Days; n++) days[n - 1] = Day(n);
      return days;
    }
  }

  /// The Daily-Reward card's state.
  public sealed class DailyRewardState {
    public readonly bool CanClaim;
    public readonly int Day;        // the current day of the cycle (1–7)
    public readonly int TakenDays;  // days already collected in this cycle (0–7)
    public readonly int Amount;     // today's coins
    public readonly int Gems;       // today's Gems — non-zero only on the last day
    readonly DailyRewardDay[] _days; // the whole seven-day table (shape only)
    public DailyRewardState(bool canClaim, int day, int takenDays, int amount, int gems = 0, DailyRewardDay[] days = null) {
      CanClaim = canClaim; Day = Mathf.Clamp(day, 1, DailyRewardTable.Days);
      TakenDays = Mathf.Clamp(takenDays, 0, DailyRewardTable.Days); Amount = amount; Gems = System.Math.Max(0, gems);
      // A supplied table of any length other than seven is ignored in favour of the fixed
      // schedule, so RewardOf can always index 0–6.
      _days = days != null && days.Length == DailyRewardTable.Days ? days : DailyRewardTable.All();
    }
    /// One day's payout — today's is live, the rest are the table's shape.
    public DailyRewardDay RewardOf(int n) {
      n = Mathf.Clamp(n, 1, DailyRewardTable.Days);
      // Today's entry is rebuilt from Amount and Gems, so a server amount overrides the table for
      // the current day only.
      return n == Day ? new DailyRewardDay(n, Amount, Gems) : _days[n - 1];
    }
  }

  /// What a successful claim credited.
  public readonly struct DailyRewardPayout {
    public readonly int Coins;
    public readonly int Gems;
    public DailyRewardPayout(int coins, int gems) { Coins = coins; Gems = gems; }
    /// <summary>
    /// A payout counts as paid if either currency is positive; default(DailyRewardPayout) is
    /// unpaid.
    /// </summary>
    public bool Paid { get { return Coins > 0 || Gems > 0; } }
  }
}
