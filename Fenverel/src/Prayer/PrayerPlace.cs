/*
 * Describes the place prayer times are computed for, either a tabulated city or a raw coordinate
 * fix, paired with a function that gives the UTC offset at any UTC instant. LocalDate, Day and
 * UtcOf all read that one function. As a result, the place's calendar date, the times computed for
 * it and their conversion back to real instants all agree on the offset.
 */
using System;
using Fenverel.Core.Settings;

namespace Fenverel.Prayer
{
    /// <summary>
    /// Where the times are computed for, and on what date that place's day begins,
    /// which is the one detail everything here gets wrong if left to the device.
    /// 
    /// A city carries its own real offset (Egypt's clock changes twice a year, so a
    /// plain constant there would be wrong for part of every year). A locator fix
    /// carries no zone, so its offset is the device's own and its method comes from
    /// the nearest tabulated city.
    /// </summary>
    public sealed class PrayerPlace
    {
        public readonly double Latitude;
        public readonly double Longitude;
        public readonly PrayerMethod Method;

        /// <summary>Null when the place has no nearby city (an arbitrary fix).</summary>
        public readonly PrayerCity City;

        public readonly bool Automatic;
        private readonly Func<DateTime, double> _offsetAtUtc;

        private PrayerPlace(double lat, double lon, PrayerMethod method, PrayerCity city, bool automatic, Func<DateTime, double> offsetAtUtc)
        {
            Latitude = lat; Longitude = lon; Method = method; City = city;
            Automatic = automatic; _offsetAtUtc = offsetAtUtc;
        }

        public static PrayerPlace ForCity(PrayerCity city, bool automatic = false)
        {
            // For Cairo at 22:30 UTC on the eve of April's last Friday, local standard time is
            // already 00:30 Friday, so OffsetOn returns 3 even though the device may still show
            // Thursday.
            return new PrayerPlace(city.Latitude, city.Longitude, city.Method, city, automatic,
                utc =>
                {
                    // Egypt's daylight-saving date rule uses the local wall-clock date,
                    // not the device's clock — both differ from the UTC instant near midnight.
                    var local = utc.AddHours(city.UtcOffset);
                    return city.OffsetOn(local);
                });
        }

        public static PrayerPlace ForCoordinates(double lat, double lon, Func<DateTime, double> deviceOffsetAtUtc)
        {
            // The nearest city always lends its method, however far away it is. City is kept only
            // within NearbyKm, and the offset is always the device's, never the city's.
            var city = PrayerCities.Nearest(lat, lon, out var km);
            var method = city != null ? city.Method : PrayerMethod.UmmAlQura;
            return new PrayerPlace(lat, lon, method,
                km <= PrayerCities.NearbyKm ? city : null,
                true, deviceOffsetAtUtc);
        }

        /// <summary>Offset in hours at a given UTC instant.</summary>
        public double OffsetAt(DateTime utc) { return _offsetAtUtc(utc); }

        /// <summary>The date the place is currently on, at the place — not the device.</summary>
        public DateTime LocalDate(DateTime utc) { return utc.AddHours(OffsetAt(utc)).Date; }

        // Anchor at the place's noon, so the offset is never read across the edge
        // of the neighbouring day.
        private double OffsetOnDate(DateTime localDate)
        {
            var noon = DateTime.SpecifyKind(localDate.Date.AddHours(12), DateTimeKind.Utc);
            // Local noon read as UTC gives a first offset guess, which turns noon into an
            // approximate UTC instant; the offset read there is the one returned. For Cairo in
            // summer, 12:00 minus 3 gives 09:00 UTC, which is local noon, so the result is 3.
            return OffsetAt(noon.AddHours(-OffsetAt(noon)));
        }

        public PrayerDay Day(DateTime localDate) { return PrayerCalculator.Compute(localDate, Latitude, Longitude, OffsetOnDate(localDate), Method); }

        /// <summary>A prayer time on a local date, as a real UTC instant.</summary>
        public DateTime UtcOf(DateTime localDate, PrayerDay day, PrayerKind kind)
        {
            // day[kind] counts minutes from local midnight, so 720 on a UTC+3 day is 12:00 local
            // and 09:00 UTC.
            var atLocal = localDate.Date.AddMinutes(day[kind]);
            return DateTime.SpecifyKind(atLocal.AddHours(-OffsetOnDate(localDate)), DateTimeKind.Utc);
        }
    }
}
