/*
 * Decides the player's probable city without asking, from the device's time zone and region, and
 * triggers the one-time location request from the lobby. FallbackCity computes its answer once per
 * run and caches it in _fallback. AskOnceOnLobby checks the saved settings, waits a short delay,
 * marks the location as offered and hands over to PrayerLocation.Request. Both statics are cleared
 * at subsystem registration.
 */
using System;
using Fenverel.Core.Platform;
using Fenverel.Core.Settings;
using UnityEngine;

namespace Fenverel.Prayer
{
    /// <summary>
    /// Works out where the player probably is without asking, and asks for the
    /// location service at most once, from the lobby.
    ///
    ///   1. Where they said: the saved city.
    ///   2. Where the clock says they are: time zone, then region, which answers
    ///      first launch and a new device without a fix, a permission prompt or
    ///      a single byte sent.
    ///   3. The location service, when the player allows it.
    /// </summary>
    public static class PrayerRegion
    {
        /// <summary>
        /// How long the lobby waits after coming up before it asks for the location.
        /// </summary>
        private const float LobbyAskDelaySeconds = 2.5f;

        private static PrayerCity _fallback;
        private static bool _asking;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _fallback = null;
            _asking = false;
        }

        /// <summary>
        /// The city the clock says the player is probably in. Decided once per run
        /// and then kept, so it does not drift under a screen already showing it.
        /// </summary>
        public static PrayerCity FallbackCity()
        {
            // Cached after the first call, so a later time zone change on the device is not picked
            // up until the statics are reset.
            if (_fallback != null) return _fallback;

            string zone = null, region = null;
            try
            {
                // If reading the zone throws, both values stay null; if only the region throws,
                // the zone is still used.
                zone = TimeZoneInfo.Local.Id;
                region = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName;
            }
            catch (Exception e) { Debug.LogWarning($"[PrayerRegion] {e.Message}"); }

            // CityFor returns null only when an id is missing from the table, so the default keeps
            // this non-null as long as DefaultId itself exists.
            _fallback = PrayerZones.CityFor(zone, region) ?? PrayerCities.Default;

            // Naming both the identifier and the region lets a report say whether
            // the rule fired where it was meant to.
            Debug.Log($"[PrayerRegion] zone={zone} region={region} → {_fallback.Id}");
            return _fallback;
        }

        /// <summary>
        /// Asked once, in the lobby, for a player with the reminder on who has
        /// neither been offered nor asked for the location, and who has no saved
        /// city or coordinates yet.
        /// </summary>
        public static async void AskOnceOnLobby()
        {
            // _asking stops a second call from starting during the delay, before
            // PrayerLocationOffered has been set.
            if (_asking || AppSettings.PrayerLocationOffered || AppSettings.PrayerLocationAsked
                || !AppSettings.PrayerReminder) return;
            // Something already decided where they are — a saved fix, or a city
            // they chose by hand.
            if (!string.IsNullOrEmpty(AppSettings.PrayerCity)
                || AppSettings.TryPrayerCoordinates(out _, out _)) return;

            if (TrackingConsent.Prompts && TrackingConsent.Status == TrackingStatus.Restricted)
                return;

            if (Application.isEditor) return;

            _asking = true;
            try
            {
                await Awaitable.WaitForSecondsAsync(LobbyAskDelaySeconds);
                // Marked as offered before the request, so even a denied or failed read is never
                // offered again.
                AppSettings.PrayerLocationOffered = true;
                await PrayerLocation.Request();
            }
            catch (Exception e) { Debug.LogWarning($"[PrayerRegion] ask: {e.Message}"); }
            finally { _asking = false; }
        }
    }
}
