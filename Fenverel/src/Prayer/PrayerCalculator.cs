/*
 * One day's prayer times from the sun's position. Dhuhr is solar noon; Sunrise and Maghrib are
 * the sun's upper limb on the horizon (0.833° below, refraction included); Fajr and Isha are the
 * method's twilight angles, or for the interval methods Isha is a fixed time after Maghrib (the
 * Ramadan interval in the Umm al-Qura month of Ramadan); Asr is when a shadow equals its object
 * plus the noon shadow. The sun's declination and equation of time come from the usual low-precision
 * solar formulas, taken again at each time's first estimate. Times are minutes from local midnight.
 */
using System;
using System.Globalization;

namespace Fenverel.Prayer
{
    public static class PrayerCalculator
    {
        private const double HorizonAngle = 0.833;

        public static PrayerDay Compute(DateTime localDate, double latitude, double longitude, double utcOffsetHours, PrayerMethod method)
        {
            double jd = JulianDay(localDate.Year, localDate.Month, localDate.Day) - longitude / 360.0;
            // Worked in the place's solar hours; the clock offset is added at the end.
            double adjust = utcOffsetHours - longitude / 15.0;
            // Each time is found from its first estimate, then once more from the sun at that time.
            double before(double angle, double estimate) => Noon(jd, estimate) - HourAngle(angle, jd, estimate, latitude);
            double after(double angle, double estimate) => Noon(jd, estimate) + HourAngle(angle, jd, estimate, latitude);
            double dhuhr = Noon(jd, 12);
            double fajr = before(method.FajrAngle, before(method.FajrAngle, 5));
            double sunrise = before(HorizonAngle, before(HorizonAngle, 6));
            double sunset = after(HorizonAngle, after(HorizonAngle, 18));
            double asr = AsrTime(jd, latitude, AsrTime(jd, latitude, 13));

            bool ramadan = IsRamadan(localDate);
            double maghrib = sunset + method.MaghribMinutes / 60.0;
            double isha = method.IshaAngle > 0
                ? after(method.IshaAngle, after(method.IshaAngle, 18))
                : maghrib + (ramadan && method.IshaRamadanMinutes > 0 ? method.IshaRamadanMinutes : method.IshaMinutes) / 60.0;

            return new PrayerDay
            {
                Fajr = Minutes(fajr + adjust),
                Sunrise = Minutes(sunrise + adjust),
                Dhuhr = Minutes(dhuhr + adjust + method.DhuhrMinutes / 60.0),
                Asr = Minutes(asr + adjust),
                Maghrib = Minutes(maghrib + adjust),
                Isha = Minutes(isha + adjust),
                Ramadan = ramadan,
            };
        }

        private static int Minutes(double hours) => (int)Math.Round(hours * 60.0);

        private static bool IsRamadan(DateTime date)
        {
            var hijri = new UmAlQuraCalendar();
            if (date < hijri.MinSupportedDateTime || date > hijri.MaxSupportedDateTime) return false;
            return hijri.GetMonth(date) == 9;
        }

        /// Julian day at 0h UT of a Gregorian date.
        private static double JulianDay(int year, int month, int day)
        {
            if (month <= 2) { year -= 1; month += 12; }
            double a = Math.Floor(year / 100.0);
            double b = 2 - a + Math.Floor(a / 4.0);
            return Math.Floor(365.25 * (year + 4716)) + Math.Floor(30.6001 * (month + 1)) + day + b - 1524.5;
        }

        /// The sun's declination (degrees) and equation of time (hours) at a Julian day.
        private static (double declination, double equation) Sun(double jd)
        {
            double d = jd - 2451545.0;
            double g = Fix(357.529 + 0.98560028 * d, 360);
            double q = Fix(280.459 + 0.98564736 * d, 360);
            double l = Fix(q + 1.915 * Sin(g) + 0.020 * Sin(2 * g), 360);
            double e = 23.439 - 0.00000036 * d;
            double ra = Fix(ArcTan2(Cos(e) * Sin(l), Cos(l)) / 15.0, 24);
            return (ArcSin(Sin(e) * Sin(l)), q / 15.0 - ra);
        }

        /// Solar noon in the place's solar hours, with the sun taken at the estimated hour.
        private static double Noon(double jd, double estimate) => Fix(12 - Sun(jd + estimate / 24.0).equation, 24);

        /// Hours between noon and the sun standing the given angle below the horizon.
        private static double HourAngle(double angle, double jd, double estimate, double latitude)
        {
            double decl = Sun(jd + estimate / 24.0).declination;
            double cos = (-Sin(angle) - Sin(decl) * Sin(latitude)) / (Cos(decl) * Cos(latitude));
            return ArcCos(Math.Clamp(cos, -1, 1)) / 15.0;
        }

        /// Asr by the shadow-factor-one rule: the sun's altitude is acot(1 + tan|lat − decl|).
        private static double AsrTime(double jd, double latitude, double estimate)
        {
            double decl = Sun(jd + estimate / 24.0).declination;
            double altitude = -ArcCot(1 + Tan(Math.Abs(latitude - decl)));
            return Noon(jd, estimate) + HourAngle(altitude, jd, estimate, latitude);
        }

        private static double Fix(double a, double b) { a -= b * Math.Floor(a / b); return a < 0 ? a + b : a; }
        private static double Rad(double d) => d * Math.PI / 180.0;
        private static double Deg(double r) => r * 180.0 / Math.PI;
        private static double Sin(double d) => Math.Sin(Rad(d));
        private static double Cos(double d) => Math.Cos(Rad(d));
        private static double Tan(double d) => Math.Tan(Rad(d));
        private static double ArcSin(double x) => Deg(Math.Asin(x));
        private static double ArcCos(double x) => Deg(Math.Acos(x));
        private static double ArcTan2(double y, double x) => Deg(Math.Atan2(y, x));
        private static double ArcCot(double x) => Deg(Math.Atan(1 / x));
    }
}
