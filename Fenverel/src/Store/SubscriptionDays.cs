/*
 * Turns a subscription's active flag and expiry times into a days-left state with day and hour
 * counts, and maps a count to a plural key form. Compute measures against the now it is given and
 * applies no clock skew itself.
 */
using System;

namespace Fenverel.Store
{
    /// <summary>
    /// Days mean days left, rounding the remaining time up: a trial ending in
    /// twenty hours is "1 day", not "0". The server's clock decides, not the
    /// device's, so a fast device cannot shorten a trial.
    /// </summary>
    public readonly struct SubscriptionDaysLeft
    {
        public readonly SubscriptionDayState State;
        public readonly int Days;
        public readonly int Hours;

        public SubscriptionDaysLeft(SubscriptionDayState state, int days, int hours)
        {
            State = state;
            Days = days;
            Hours = hours;
        }

        /// <summary>
        /// Active and LastDay count as running; Expired and None do not.
        /// </summary>
        public bool Running => State == SubscriptionDayState.Active
            || State == SubscriptionDayState.LastDay;
    }

    public static class SubscriptionDays
    {
        static readonly TimeSpan Day = TimeSpan.FromHours(24);
        static readonly TimeSpan Hour = TimeSpan.FromHours(1);

        public static SubscriptionDaysLeft Compute(
            bool active, DateTime? expiresAt, DateTime? lastExpiredAt, DateTime now)
        {
            // An active status with no expiry falls through to the expired-or-never check below.
            if (active && expiresAt.HasValue)
            {
                TimeSpan left = expiresAt.Value - now;
                if (left > TimeSpan.Zero)
                {
                    // Both counts round up: 20 hours left gives 1 day and 20 hours, and 25 hours
                    // gives 2 days. Exactly 48 hours gives 2 days, which is still Active, because
                    // LastDay needs at most one day.
                    int days = Ceil(left, Day);
                    int hours = Ceil(left, Hour);
                    bool last = days <= 1;
                    return new SubscriptionDaysLeft(
                        last ? SubscriptionDayState.LastDay : SubscriptionDayState.Active,
                        days, hours);
                }
                return new SubscriptionDaysLeft(SubscriptionDayState.Expired, 0, 0);
            }

            // A time the server kept means a trial that has run out. No time
            // at all means no VIP ever, which is not the same screen.
            if (lastExpiredAt.HasValue || expiresAt.HasValue)
                return new SubscriptionDaysLeft(SubscriptionDayState.Expired, 0, 0);

            return new SubscriptionDaysLeft(SubscriptionDayState.None, 0, 0);
        }

        /// <summary>The <c>days.*</c> map key form for a count of days.</summary>
        public static string Form(int n)
        {
            if (n == 1) return "one";
            if (n == 2) return "two";
            // Exact 1 and 2 have their own forms; otherwise the last two digits decide, so 103 is
            // few while 11, 102 and 0 are many.
            int m = n % 100;
            if (m >= 3 && m <= 10) return "few";
            return "many";
        }

        static int Ceil(TimeSpan left, TimeSpan unit)
        {
            // Whole units, plus one for any remainder: 25 hours over 24 gives 1 with a remainder,
            // so the result is 2.
            long units = left.Ticks / unit.Ticks;
            return (int)(left.Ticks % unit.Ticks == 0 ? units : units + 1);
        }
    }
}
