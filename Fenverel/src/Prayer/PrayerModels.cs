/*
 * The five daily prayers, and the four ways a device location lookup can end.
 */
using Fenverel.MusicRoom;

namespace Fenverel.Prayer
{
    public enum PrayerKind { Fajr, Dhuhr, Asr, Maghrib, Isha }
    public enum PrayerLocationResult { Found, Denied, Unavailable, TimedOut }
}
