/*
 * Holds the fixed table of supported cities and answers lookups against it; each entry has
 * coordinates, a standard UTC offset, a calculation method and an optional Egyptian summer-time
 * rule. PrayerCity.OffsetOn turns a city's standard offset into the offset in force on a local
 * date. PrayerCities looks a city up by id, names the default, and finds the entry closest to a
 * coordinate using a haversine distance. PrayerPlace compares that distance against NearbyKm to
 * decide whether a fix counts as being at a tabulated city.
 */
using System;
using UnityEngine;

namespace Fenverel.Prayer
{
    /// <summary>
    /// One table, read by the offline city list and the automatic locator, with
    /// native Arabic names beside the English ones.
    /// 
    /// Times are local wall-clock at the city itself, not the device clock, so
    /// wherever the player happens to be the prayer still reads against the place
    /// they selected.
    /// </summary>
    public sealed class PrayerCity
    {
        /// <summary>Stable id. Once shipped it is never renamed, only added to.</summary>
        public readonly string Id;
        public readonly string NameAr;
        public readonly string NameEn;
        public readonly double Latitude;
        public readonly double Longitude;
        /// <summary>Standard offset in hours. Egypt observes DST, see OffsetOn.</summary>
        public readonly double UtcOffset;
        public readonly PrayerMethod Method;
        /// <summary>Egypt's daylight-saving date rule between UTC+2 and UTC+3.</summary>
        public readonly bool EgyptSummerTime;

        /// <summary>
        /// egyptSummerTime defaults to false, so only an entry that passes true gets the
        /// April-to-October shift; every other city's offset is constant.
        /// </summary>
        public PrayerCity(string id, string ar, string en, double lat, double lon,
                          double offset, PrayerMethod method, bool egyptSummerTime = false)
        {
            Id = id; NameAr = ar; NameEn = en; Latitude = lat; Longitude = lon;
            UtcOffset = offset; Method = method; EgyptSummerTime = egyptSummerTime;
        }

        /// <summary>
        /// The offset actually in force at the city on a given date: Egypt uses the
        /// last Friday of April through the last Thursday of October at UTC+3 and
        /// the rest of the year at UTC+2.
        /// 
        /// Takes the local wall-clock date, never the device clock.
        /// </summary>
        public double OffsetOn(DateTime localDate)
        {
            if (!EgyptSummerTime) return UtcOffset;
            var date = localDate.Date;
            var begin = LastWeekday(date.Year, 4, DayOfWeek.Friday);
            var end = LastWeekday(date.Year, 10, DayOfWeek.Thursday);
            // Both ends are inclusive and compared as whole dates, so all of the last Friday of
            // April and all of the last Thursday of October read UtcOffset + 1; for Cairo, 2
            // becomes 3.
            return (date >= begin && date <= end) ? UtcOffset + 1 : UtcOffset;
        }

        private static DateTime LastWeekday(int year, int month, DayOfWeek day)
        {
            // Starts from the month's last day and steps back until the weekday matches. If that
            // last day is a Tuesday and Friday is wanted, it steps back four days, and it never
            // leaves the month because any seven-day run contains every weekday.
            var date = new DateTime(year, month, DateTime.DaysInMonth(year, month));
            while (date.DayOfWeek != day) date = date.AddDays(-1);
            return date;
        }
    }

    public static class PrayerCities
    {
        /// <summary>
        /// Must match an Id in All, otherwise Default and every fallback through it return null.
        /// </summary>
        public const string DefaultId = "riyadh";

        /// <summary>Beyond this the list or a choice is better than a fix.</summary>
        public const double NearbyKm = 120;

        /// <summary>
        /// Order matters only for ties: Nearest keeps the earlier of two equally distant cities,
        /// and Find returns the first matching id.
        /// </summary>
        public static readonly PrayerCity[] All =
        {
            new PrayerCity("riyadh", "الرياض", "Riyadh", 24.7136, 46.6753, 3, PrayerMethod.UmmAlQura),
            new PrayerCity("makkah", "مكة المكرمة", "Makkah", 21.4225, 39.8262, 3, PrayerMethod.UmmAlQura),
            new PrayerCity("madinah", "المدينة المنورة", "Madinah", 24.4672, 39.6111, 3, PrayerMethod.UmmAlQura),
            new PrayerCity("jeddah", "جدة", "Jeddah", 21.4858, 39.1925, 3, PrayerMethod.UmmAlQura),
            new PrayerCity("dammam", "الدمام", "Dammam", 26.4207, 50.0888, 3, PrayerMethod.UmmAlQura),
            new PrayerCity("khobar", "الخبر", "Al Khobar", 26.2172, 50.1971, 3, PrayerMethod.UmmAlQura),
            new PrayerCity("ahsa", "الأحساء (الهفوف)", "Al-Ahsa (Hofuf)", 25.3833, 49.5864, 3, PrayerMethod.UmmAlQura),
            new PrayerCity("taif", "الطائف", "Taif", 21.2703, 40.4158, 3, PrayerMethod.UmmAlQura),
            new PrayerCity("tabuk", "تبوك", "Tabuk", 28.3835, 36.5662, 3, PrayerMethod.UmmAlQura),
            new PrayerCity("abha", "أبها", "Abha", 18.2164, 42.5053, 3, PrayerMethod.UmmAlQura),
            new PrayerCity("khamis", "خميس مشيط", "Khamis Mushait", 18.3000, 42.7333, 3, PrayerMethod.UmmAlQura),
            new PrayerCity("hail", "حائل", "Hail", 27.5114, 41.7208, 3, PrayerMethod.UmmAlQura),
            new PrayerCity("buraydah", "بريدة", "Buraydah", 26.3260, 43.9750, 3, PrayerMethod.UmmAlQura),
            new PrayerCity("jazan", "جازان", "Jazan", 16.8892, 42.5511, 3, PrayerMethod.UmmAlQura),
            new PrayerCity("najran", "نجران", "Najran", 17.4924, 44.1277, 3, PrayerMethod.UmmAlQura),
            new PrayerCity("yanbu", "ينبع", "Yanbu", 24.0895, 38.0618, 3, PrayerMethod.UmmAlQura),
            new PrayerCity("baha", "الباحة", "Al Bahah", 20.0129, 41.4677, 3, PrayerMethod.UmmAlQura),
            new PrayerCity("arar", "عرعر", "Arar", 30.9753, 41.0381, 3, PrayerMethod.UmmAlQura),
            new PrayerCity("sakaka", "سكاكا", "Sakaka", 29.9697, 40.2064, 3, PrayerMethod.UmmAlQura),

            new PrayerCity("kuwait", "الكويت", "Kuwait City", 29.3759, 47.9774, 3, PrayerMethod.Kuwait),
            new PrayerCity("doha", "الدوحة", "Doha", 25.2854, 51.5310, 3, PrayerMethod.Qatar),
            new PrayerCity("manama", "المنامة", "Manama", 26.2285, 50.5860, 3, PrayerMethod.Gulf),
            new PrayerCity("abu_dhabi", "أبوظبي", "Abu Dhabi", 24.4539, 54.3773, 4, PrayerMethod.Uae),
            new PrayerCity("dubai", "دبي", "Dubai", 25.2048, 55.2708, 4, PrayerMethod.Uae),
            new PrayerCity("muscat", "مسقط", "Muscat", 23.5880, 58.3829, 4, PrayerMethod.Gulf),

            new PrayerCity("cairo", "القاهرة", "Cairo", 30.0444, 31.2357, 2, PrayerMethod.Egypt, egyptSummerTime: true),
        };

        public static PrayerCity Find(string id)
        {
            // Null or empty ids return null without scanning; otherwise the match is exact and
            // case-sensitive.
            if (string.IsNullOrEmpty(id)) return null;
            for (int i = 0; i < All.Length; i++)
                if (All[i].Id == id) return All[i];
            return null;
        }

        /// <summary>
        /// Looked up afresh on every read, not cached.
        /// </summary>
        public static PrayerCity Default => Find(DefaultId);

        /// <summary>Closest tabulated city to a coordinate, and how far away it is.</summary>
        public static PrayerCity Nearest(double lat, double lon, out double km)
        {
            PrayerCity best = null;
            // Starting at double.MaxValue makes the first city always win the first comparison;
            // with an empty table the method returns null and km stays MaxValue.
            km = double.MaxValue;
            for (int i = 0; i < All.Length; i++)
            {
                var d = DistanceKm(lat, lon, All[i].Latitude, All[i].Longitude);
                if (d < km) { km = d; best = All[i]; }
            }
            return best;
        }

        /// <summary>
        /// Great-circle distance (haversine). It only ever decides which tabulated
        /// city lends its times, so a spherical earth is precise enough.
        /// </summary>
        public static double DistanceKm(double lat1, double lon1, double lat2, double lon2)
        {
            const double earth = 6371.0;
            double dLat = (lat2 - lat1) * Deg2Rad;
            double dLon = (lon2 - lon1) * Deg2Rad;
            // a is the haversine of the central angle. For two points one degree of latitude apart
            // on the same meridian, dLat is about 0.01745 rad and a is about 0.0000762.
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                       Math.Cos(lat1 * Deg2Rad) * Math.Cos(lat2 * Deg2Rad) *
                       Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // Min clamps rounding that could push the square root slightly above 1, where Asin
            // would give NaN. Continuing the example, asin(0.00873) times 2 × 6371 gives about
            // 111.2 km.
            return 2 * earth * Math.Asin(Math.Min(1, Math.Sqrt(a)));
        }

        private const double Deg2Rad = Math.PI / 180.0;
    }
}
