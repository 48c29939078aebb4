/*
 * Persists user preferences in PlayerPrefs under versioned keys and raises Changed after every
 * write. Each setter saves to disk at once and then fires Changed, so listeners re-read values
 * that are already stored. Toggles are stored as 1/0 ints with their default given in the getter,
 * volumes as clamped floats, and prayer coordinates as invariant-culture text read back as double.
 * A key that was never written reads as its default, so nothing needs to be seeded at first
 * launch.
 */
using UnityEngine;

// Sound / Haptics / Music — independently-toggleable, each on by default. Volume is separate
// from the on/off switch, so turning music off and on again keeps the level it had.
namespace Fenverel.Core.Settings
{
    public static class AppSettings
    {
        const string KeySound = "settings.sound.v1";
        const string KeyHaptics = "settings.haptics.v1";
        const string KeyMusic = "settings.music.v1";
        const string KeyEffectsVolume = "settings.effectsVolume.v1";
        const string KeyMusicVolume = "settings.musicVolume.v1";
        const string KeyLanguage = "settings.language.v1";
        const string KeyHandStyle = "settings.handStyle.v1";
        const string KeyPrayerReminder = "settings.prayer.reminder.v1";
        const string KeyPrayerCity = "settings.prayer.city.v1";
        const string KeyPrayerLat = "settings.prayer.lat.v1";
        const string KeyPrayerLon = "settings.prayer.lon.v1";
        const string KeyPrayerLocationAsked = "settings.prayer.locationAsked.v1";
        const string KeyPrayerLocationOffered = "settings.prayer.locationOffered.v1";

        /// <summary>
        /// Raised with no argument after any setter writes, so listeners re-read whichever values
        /// they care about. It is static, so a subscriber that is never removed keeps receiving it
        /// for the life of the process.
        /// </summary>
        public static event System.Action Changed;

        public static bool Sound
        {
            get => PlayerPrefs.GetInt(KeySound, 1) == 1;
            set => SetInt(KeySound, value ? 1 : 0);
        }

        public static bool Haptics
        {
            get => PlayerPrefs.GetInt(KeyHaptics, 1) == 1;
            set => SetInt(KeyHaptics, value ? 1 : 0);
        }

        public static bool Music
        {
            get => PlayerPrefs.GetInt(KeyMusic, 1) == 1;
            set => SetInt(KeyMusic, value ? 1 : 0);
        }

        public static float EffectsVolume
        {
            get => PlayerPrefs.GetFloat(KeyEffectsVolume, 1f);
            set => SetFloat(KeyEffectsVolume, Mathf.Clamp01(value));
        }

        public static float MusicVolume
        {
            get => PlayerPrefs.GetFloat(KeyMusicVolume, 0.45f);
            // Either volume setter clamps into [0,1], so 1.3 is stored as 1 and -0.2 as 0. Music
            // defaults to 0.45 while effects default to 1.
            set => SetFloat(KeyMusicVolume, Mathf.Clamp01(value));
        }

        public static Loc.AppLanguage Language
        {
            // Stored as the enum's integer value, and 0 is the default when nothing is stored. An
            // integer with no matching member still casts through unchanged.
            get => (Loc.AppLanguage)PlayerPrefs.GetInt(KeyLanguage, 0);
            set => SetInt(KeyLanguage, (int)value);
        }

        public static int HandStyle
        {
            // Stored as given with no range check, and read as 0 when never set.
            get => PlayerPrefs.GetInt(KeyHandStyle, 0);
            set => SetInt(KeyHandStyle, value);
        }

        // On by default.
        public static bool PrayerReminder
        {
            get => PlayerPrefs.GetInt(KeyPrayerReminder, 1) == 1;
            set => SetInt(KeyPrayerReminder, value ? 1 : 0);
        }

        // The name of the place, for display.
        public static string PrayerCity
        {
            get => PlayerPrefs.GetString(KeyPrayerCity, "");
            // Null is stored as empty, so the getter returns "" and never null. Like the other
            // setters, it saves and then raises Changed.
            set { PlayerPrefs.SetString(KeyPrayerCity, value ?? ""); PlayerPrefs.Save(); Changed?.Invoke(); }
        }

        // Where to compute prayer times, stored on the device.
        public static bool TryPrayerCoordinates(out double lat, out double lon)
        {
            // Both outs are 0 when a key is missing. If the longitude parse fails, lat may hold a
            // parsed value while the method still returns false.
            lat = lon = 0;
            if (!PlayerPrefs.HasKey(KeyPrayerLat) || !PlayerPrefs.HasKey(KeyPrayerLon)) return false;
            // PlayerPrefs.GetFloat is a single-precision read, so coordinates are stored as text,
            // in the invariant culture (a comma-decimal profile would corrupt them on a save/load
            // round-trip), and parsed as double.
            return double.TryParse(PlayerPrefs.GetString(KeyPrayerLat),
                       System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out lat)
                && double.TryParse(PlayerPrefs.GetString(KeyPrayerLon),
                       System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out lon);
        }
        public static void SetPrayerCoordinates(double lat, double lon)
        {
            // "R" keeps enough digits for the double to parse back to the same value, so 24.7136
            // reads back as 24.7136 and is not rounded to float precision.
            PlayerPrefs.SetString(KeyPrayerLat, lat.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            PlayerPrefs.SetString(KeyPrayerLon, lon.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            // One Save and one Changed cover the pair, so a listener is notified only after both
            // latitude and longitude are stored.
            PlayerPrefs.Save(); Changed?.Invoke();
        }
        /// <summary>
        /// Both location flags are false until something sets them. The class never sets them
        /// itself.
        /// </summary>
        public static bool PrayerLocationAsked
        {
            get => PlayerPrefs.GetInt(KeyPrayerLocationAsked, 0) == 1;
            set => SetInt(KeyPrayerLocationAsked, value ? 1 : 0);
        }

        public static bool PrayerLocationOffered
        {
            get => PlayerPrefs.GetInt(KeyPrayerLocationOffered, 0) == 1;
            set => SetInt(KeyPrayerLocationOffered, value ? 1 : 0);
        }

        /// <summary>
        /// Shared write path: store, flush with Save, then notify. Because of this order, a Changed
        /// handler always reads the new value.
        /// </summary>
        static void SetInt(string key, int value)
        {
            PlayerPrefs.SetInt(key, value);
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        static void SetFloat(string key, float value)
        {
            PlayerPrefs.SetFloat(key, value);
            PlayerPrefs.Save();
            Changed?.Invoke();
        }
    }
}
