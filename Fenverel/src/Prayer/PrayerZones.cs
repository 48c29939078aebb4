/*
 * Maps a time zone identifier, or failing that a two-letter region code, to one of the tabulated
 * cities by id, and falls back to the default city when neither is known.
 */
using System;

namespace Fenverel.Prayer
{
    /// <summary>
    /// Time zone and region to a tabulated city, pure and dependency-free.
    /// 
    /// Both IANA and Windows time zone identifiers are recognised, because
    /// guessing a city is always better than leaving a new device without one.
    /// </summary>
    public static class PrayerZones
    {
        /// <summary>
        /// The time zone wins over the region; with neither recognised the
        /// default city is returned.
        /// </summary>
        public static PrayerCity CityFor(string timeZoneId, string regionCode)
        {
            string city = ZoneCity(timeZoneId);
            // A recognised zone decides alone: zone Asia/Riyadh with region EG still gives Riyadh.
            if (city != null) return PrayerCities.Find(city);

            var found = RegionCity(regionCode);
            // With zone Europe/London and region AE this gives Dubai; with both unknown it gives
            // the default id.
            return PrayerCities.Find(found ?? PrayerCities.DefaultId);
        }

        private static string ZoneCity(string id)
        {
            // Null becomes empty and whitespace is trimmed, but the match stays case-sensitive,
            // unlike the region codes.
            switch ((id ?? "").Trim())
            {
                case "Asia/Riyadh": return "riyadh";
                case "Asia/Kuwait": return "kuwait";
                case "Asia/Qatar": return "doha";
                case "Asia/Bahrain": return "manama";
                case "Asia/Dubai": return "dubai";
                case "Asia/Muscat": return "muscat";
                case "Africa/Cairo":
                case "Egypt":
                case "Egypt Standard Time": return "cairo";

                // Windows identifier for the UTC+4 Gulf zone.
                case "Arabian Standard Time": return "dubai";
            }
            // Unknown or empty zones return null, so CityFor moves on to the region.
            return null;
        }

        private static string RegionCity(string code)
        {
            // Upper-cased first, so sa and SA both give Riyadh.
            switch ((code ?? "").Trim().ToUpperInvariant())
            {
                case "SA": return "riyadh";
                case "KW": return "kuwait";
                case "QA": return "doha";
                case "BH": return "manama";
                case "AE": return "dubai";
                case "OM": return "muscat";
                case "EG": return "cairo";
                default: return null;
            }
        }
    }
}
