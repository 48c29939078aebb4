/*
 * Pure create-form rules: Problem returns the first failing check as a short key, and DefaultStart
 * proposes a start time.
 */
using System;

namespace Fenverel.Tournaments
{
    /// <summary>Create-form rules.</summary>
    public static class CompetitionChecks
    {
        /// <summary>First problem with the current form, or null. A prize needs a host amount (unless fee-funded),
        /// and a fee-funded prize needs a fee.</summary>
        public static string Problem(string name, bool prizeEnabled, PrizeSource source, int hostAmount,
            int fee, ScheduleMode schedule, DateTime? startAt, DateTime now)
        {
            // The checks run in order and the first failure wins, so an empty name hides every
            // prize or start problem.
            if (string.IsNullOrWhiteSpace(name)) return "name";
            if (prizeEnabled)
            {
                // With source Host only the host amount must be positive, and with Fees only the
                // fee; any other source must pass both.
                if (source != PrizeSource.Fees && hostAmount <= 0) return "prize_amount";
                if (source != PrizeSource.Host && fee <= 0)        return "prize_fee";
            }
            // The start must be at least a minute after now: with now 14:00:30, a start of
            // 14:01:00 fails and one of 14:01:30 passes.
            if (schedule == ScheduleMode.Scheduled
                && (startAt == null || startAt.Value < now.AddMinutes(1))) return "start_at";
            return null;
        }

        /// <summary>Next whole local hour.</summary>
        public static DateTime DefaultStart(DateTime now)
        {
            // With 14:20 this gives 15:00, and 23:40 rolls over to 00:00 the next day; the result
            // is marked Local whatever kind now has.
            var t = now.AddHours(1);
            return new DateTime(t.Year, t.Month, t.Day, t.Hour, 0, 0, DateTimeKind.Local);
        }
    }
}
