/*
 * Holds the calculation presets and one day's prayer times. PrayerMethod supplies twilight angles
 * and minute offsets. PrayerDay stores each time as minutes since local midnight and formats them
 * as 24-hour text.
 */
using System.Globalization;

namespace Fenverel.Prayer
{
    // The calculation methods, and one day's prayer times.
    public sealed class PrayerMethod
    {
        public readonly string Id;
        /// <summary>
        /// An IshaAngle of 0 marks the interval presets: UmmAlQura, Qatar and Gulf all use 90
        /// minutes after Maghrib.
        /// </summary>
        public readonly double FajrAngle, IshaAngle;          // degrees below the horizon; 0 where Isha is an interval
        public readonly double IshaMinutes;                   // an Isha interval after Maghrib
        /// <summary>
        /// Only UmmAlQura sets a Ramadan interval, 120 minutes.
        /// </summary>
        public readonly double IshaRamadanMinutes;            // the Isha interval in Ramadan (0: none)
        /// <summary>
        /// Only Uae sets these, 3 minutes each.
        /// </summary>
        public readonly double DhuhrMinutes, MaghribMinutes;  // minutes some methods add to Dhuhr / Maghrib

        /// <summary>
        /// The constructor is private, so the static presets below are the only instances.
        /// </summary>
        PrayerMethod(string id, double fajr, double ishaAngle, double ishaMinutes, double ramadanMinutes, double dhuhrMinutes = 0, double maghribMinutes = 0)
            => (Id, FajrAngle, IshaAngle, IshaMinutes, IshaRamadanMinutes, DhuhrMinutes, MaghribMinutes) = (id, fajr, ishaAngle, ishaMinutes, ramadanMinutes, dhuhrMinutes, maghribMinutes);

        public static readonly PrayerMethod UmmAlQura = new PrayerMethod("umm_al_qura", 18.5, 0, 90, 120);
        public static readonly PrayerMethod Egypt = new PrayerMethod("egypt", 19.5, 17.5, 0, 0);
        public static readonly PrayerMethod Kuwait = new PrayerMethod("kuwait", 18, 17.5, 0, 0);
        public static readonly PrayerMethod Qatar = new PrayerMethod("qatar", 18, 0, 90, 0);
        public static readonly PrayerMethod Uae = new PrayerMethod("uae", 18.2, 18.2, 0, 0, 3, 3);
        public static readonly PrayerMethod Gulf = new PrayerMethod("gulf", 19.5, 0, 90, 0);
    }

    public struct PrayerDay
    {
        public int Fajr, Sunrise, Dhuhr, Asr, Maghrib, Isha;   // minutes of the local day
        public bool Ramadan;

        /// <summary>
        /// Kinds not listed return Isha; Sunrise has no case and is read only through its field.
        /// </summary>
        public int this[PrayerKind kind] => kind switch
        {
            PrayerKind.Fajr => Fajr,
            PrayerKind.Dhuhr => Dhuhr,
            PrayerKind.Asr => Asr,
            PrayerKind.Maghrib => Maghrib,
            _ => Isha,
        };

        public static string Clock(int minutes)
        {
            // Wraps any count into 0 to 1439, negatives included: -30 gives 1410, shown as
            // "23:30", and 1500 gives 60, shown as "01:00"; the invariant culture keeps the format
            // fixed.
            minutes = ((minutes % 1440) + 1440) % 1440;
            return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}", minutes / 60, minutes % 60);
        }
    }
}
