/*
 * Gets one city-scale coordinate fix from Unity's location service and stores it through
 * AppSettings.SetPrayerCoordinates. Request is the explicit entry point and marks the location as
 * asked. RefreshIfAllowed repeats the read silently, but only after that flag is set and while no
 * city is saved. Both go through Read, which starts the service, polls it, saves a non-zero fix,
 * raises Updated and always stops the service; _busy is true only while Read has it running.
 */
using System;
using Fenverel.Core.Settings;
using UnityEngine;

namespace Fenverel.Prayer
{
    /// <summary>
    /// Reads a coordinate fix from the device and hands over to the single agreed
    /// path (<see cref="AppSettings.SetPrayerCoordinates"/>), so this class stays
    /// an OS adapter.
    /// </summary>
    public static class PrayerLocation
    {
        // City-scale accuracy, never down to the building: this only decides
        // which table of times applies.
        private const float AccuracyMeters = 1000f;
        /// <summary>
        /// Polled every half second, so a fix gets at most 40 polls before its status is judged.
        /// </summary>
        private const float TimeoutSeconds = 20f;

        private static bool _busy;
        public static bool Busy => _busy;

        /// <summary>Marks the location as asked for and reads a fix.</summary>
        public static async Awaitable<PrayerLocationResult> Request()
        {
            // A second request while a read is running gets Unavailable rather than starting the
            // service twice.
            if (_busy) return PrayerLocationResult.Unavailable;
            AppSettings.PrayerLocationAsked = true;
            return await Read();
        }

        /// <summary>Fires after a settled fix so a screen already on screen refreshes.</summary>
        public static event Action Updated;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _busy = false;
            // Clears the subscribers and the flag before the scene loads, so they don't carry into
            // the next play session when domain reload is skipped.
            Updated = null;
        }

        /// <summary>Silent startup refresh. Stays silent once a city is chosen.</summary>
        public static async void RefreshIfAllowed()
        {
            if (!AppSettings.PrayerLocationAsked || !string.IsNullOrEmpty(AppSettings.PrayerCity)) return;
            try { await Read(); }
            catch (Exception e) { Debug.LogWarning($"[PrayerLocation] {e.Message}"); }
        }

        private static async Awaitable<PrayerLocationResult> Read()
        {
            var service = Input.location;

            // No location service (Editor/WebGL/permission denied) → fall back.
            if (!service.isEnabledByUser) return PrayerLocationResult.Unavailable;

            _busy = true;
            try
            {
                service.Start(AccuracyMeters, AccuracyMeters);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[PrayerLocation] {e.Message}");
                _busy = false;
                return PrayerLocationResult.Unavailable;
            }

            try
            {
                float elapsed = 0f;

                while (service.status == LocationServiceStatus.Initializing && elapsed < TimeoutSeconds)
                {
                    await Awaitable.WaitForSecondsAsync(0.5f);
                    elapsed += 0.5f;
                }

                switch (service.status)
                {
                    case LocationServiceStatus.Running:
                        var fix = service.lastData;
                        // A fix at exactly 0,0 is treated as no fix and reported as TimedOut, so
                        // it is never stored.
                        if (System.Math.Abs(fix.latitude) < 0.0001 && System.Math.Abs(fix.longitude) < 0.0001)
                            return PrayerLocationResult.TimedOut;
                        AppSettings.SetPrayerCoordinates(fix.latitude, fix.longitude);
                        Updated?.Invoke();
                        return PrayerLocationResult.Found;
                    case LocationServiceStatus.Failed:
                        return PrayerLocationResult.Denied;
                    default:
                        return PrayerLocationResult.TimedOut;
                }
            }
            finally
            {
                // Runs on every exit from the try, including the returns inside the switch, so the
                // service is stopped and _busy cleared whatever the outcome.
                try { service.Stop(); }
                catch (Exception) { }
                _busy = false;
            }
        }
    }
}
