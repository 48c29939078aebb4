/*
 * Picks the prayer the sheet should name at a UTC instant and tells whether its short display
 * window is open, using only a PrayerPlace's computed days. Current walks from yesterday through
 * the day after tomorrow in prayer order and returns the first prayer not yet more than
 * HoldSeconds past. Showing checks the window around that event, and NextToday looks only at the
 * place's current date.
 */
using System;
using Fenverel.Core.Settings;

namespace Fenverel.Prayer
{
    public struct PrayerEvent
    {
        public PrayerKind Kind;
        public DateTime AtUtc;      // real instant, so it survives sleep and resume
        public bool Friday;
        /// <summary>
        /// An event whose AtUtc is still default(DateTime) means nothing was found.
        /// </summary>
        public bool IsValid => AtUtc != default;
    }

    /// <summary>
    /// Which prayer the sheet is for, as a pure function: it names the prayer and
    /// whether its moment has arrived.
    /// </summary>
    public static class PrayerSchedule
    {
        // The sheet switches at the moment and holds for HoldSeconds.
        public const double LeadSeconds = 0;
        public const double HoldSeconds = 5;

        private static readonly PrayerKind[] Order =
        {
            PrayerKind.Fajr, PrayerKind.Dhuhr, PrayerKind.Asr, PrayerKind.Maghrib, PrayerKind.Isha
        };

        /// <summary>
        /// The prayer the sheet should show at <paramref name="utcNow"/>.
        /// 
        /// Walks a four-day window — yesterday through the day after tomorrow —
        /// so that a moment just before midnight names the next day's Fajr rather
        /// than saying nothing.
        /// </summary>
        public static PrayerEvent Current(PrayerPlace place, DateTime utcNow)
        {
            // Every date is read off the place, not the device's clock.
            var today = place.LocalDate(utcNow);

            for (int dayStep = -1; dayStep <= 2; dayStep++)
            {
                var date = today.AddDays(dayStep);
                var day = place.Day(date);

                for (int k = 0; k < Order.Length; k++)
                {
                    var kind = Order[k];
                    // A negative minute count means the day has no such time, so it is skipped.
                    if (day[kind] < 0) continue;

                    var at = place.UtcOf(date, day, kind);
                    var delta = (at - utcNow).TotalSeconds;

                    // With HoldSeconds at 5, an Isha due 4 seconds ago gives -4 + 5 = 1 and is
                    // still returned. At 5 seconds past the sum is 0, and the walk moves on to the
                    // next prayer.
                    if (delta + HoldSeconds <= 0) continue;   // already past, keep walking

                    return new PrayerEvent
                    {
                        Kind = kind,
                        AtUtc = at,
                        Friday = kind == PrayerKind.Dhuhr && date.DayOfWeek == DayOfWeek.Friday
                    };
                }
            }

            return default;
        }

        /// <summary>True while the event's sheet is being shown.</summary>
        public static bool Showing(PrayerEvent e, DateTime utcNow)
        {
            if (!e.IsValid) return false;
            var offset = (utcNow - e.AtUtc).TotalSeconds;
            // With LeadSeconds at 0, the window opens exactly at the moment and closes 5 seconds
            // later; the start is inclusive and the end exclusive.
            return offset >= -LeadSeconds && offset < HoldSeconds;
        }

        /// <summary>Next prayer still ahead today, for resting states.</summary>
        public static PrayerKind? NextToday(PrayerPlace place, DateTime utcNow)
        {
            var today = place.LocalDate(utcNow);
            var day = place.Day(today);
            for (int k = 0; k < Order.Length; k++)
            {
                if (day[Order[k]] < 0) continue;
                var at = place.UtcOf(today, day, Order[k]);
                // Only prayers strictly after now, and only on the place's current date, count;
                // after Isha this returns null rather than tomorrow's Fajr.
                if (at > utcNow) return Order[k];
            }
            return null;
        }
    }
}
