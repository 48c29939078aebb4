// The day's prayer times as the strip and the prayer page read them (PrayerPlace.Day → PrayerCalculator), against
// the published methods worked by hand from the NOAA solar formulas: Umm al-Qura (Fajr 18.5°, Isha 90 min after
// Maghrib, 120 in Ramadan) and the Egyptian authority's (Fajr 19.5°, Isha 17.5°), Asr at one shadow length.
using System;
using Fenverel.Prayer;
using Xunit;

namespace Fenverel.Content.Tests
{
    public sealed class PrayerTests
    {
        [Theory]
        [InlineData("makkah", 2026, 12, 16, "05:29 12:16 15:20 17:41 19:11")]
        [InlineData("makkah", 2026, 3, 1, "05:25 12:33 15:54 18:25 20:25")]   // 12 Ramadan 1447
        [InlineData("cairo", 2026, 6, 21, "04:08 12:57 16:32 19:59 21:33")]   // Egypt's summer clock, UTC+3
        public void A_citys_day_matches_the_published_method(string city, int year, int month, int day, string expected)
        {
            var times = PrayerPlace.ForCity(PrayerCities.Find(city)).Day(new DateTime(year, month, day));

            var want = expected.Split(' ');
            var got = new[] { times.Fajr, times.Dhuhr, times.Asr, times.Maghrib, times.Isha };
            for (int i = 0; i < want.Length; i++)
            {
                int minutes = TimeSpan.Parse(want[i]).Hours * 60 + TimeSpan.Parse(want[i]).Minutes;
                Assert.True(Math.Abs(got[i] - minutes) <= 1, $"{city} {year}-{month}-{day}: #{i} is {PrayerDay.Clock(got[i])}, published {want[i]}");
            }
        }
    }
}
