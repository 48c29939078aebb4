/*
 * Wraps one attribution SDK instance, created through Factory, behind static calls that do nothing
 * until Start succeeds. Start needs a Factory and a dev key from native config, and runs only
 * once. After that, Enabled is true, and SetCustomerUserId and Log go through Safe, which turns
 * exceptions into warnings.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Platform;
using Fenverel.Shell.Data;
using UnityEngine;

namespace Fenverel.Attribution
{
    /// <summary>Install attribution through a pluggable SDK. Without an SDK or a dev key
    /// every call does nothing.</summary>
    public static class Attribution
    {
        /// <summary>Which SDK, so nothing in this namespace names one.</summary>
        public static Func<IAttributionSdk> Factory;

        /// <summary>
        /// Stays null until Start has finished without throwing. ResetStatics clears it on
        /// subsystem registration, so a play session in the editor does not reuse the previous one.
        /// </summary>
        static IAttributionSdk _sdk;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => _sdk = null;

        /// <summary>True once the SDK started, so callers log without asking about the build.</summary>
        public static bool Enabled => _sdk != null;

        /// <summary>
        /// Raised with each link the SDK reports, forwarded through the handler attached in Start.
        /// </summary>
        public static event Action<string> DeepLinked;

        /// <summary>Start the session once; later calls do nothing.</summary>
        public static void Start(string customerUserId)
        {
            // This is the one-time guard: once an SDK is stored, and while no Factory is set,
            // later calls return here.
            if (_sdk != null || Factory == null) return;
            var key = NativeConfig.Get("FenverelAppsFlyerDevKey", "kk_appsflyer_dev_key");
            if (string.IsNullOrEmpty(key))
            {
                Debug.Log("[Attribution] no dev key in this build: off");
                return;
            }
            try
            {
                var sdk = Factory();
                if (sdk == null) return;
                // The handler is attached before Start, so a link the SDK reports while starting
                // is still forwarded.
                sdk.DeepLinked += link => DeepLinked?.Invoke(link);
                sdk.Start(key, AttributionConfig.AppleAppId, AttributionConfig.AttWaitSeconds, customerUserId);
                // The SDK is stored only after Start returned, so Enabled never reports an SDK
                // whose start threw.
                _sdk = sdk;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Attribution] start failed: " + e.Message);
                _sdk = null;
            }
        }

        /// <summary>Link, before the first event that needs it.</summary>
        public static void SetCustomerUserId(string userId)
        {
            // Empty ids are ignored, so an existing link is not overwritten with nothing.
            if (_sdk == null || string.IsNullOrEmpty(userId)) return;
            Safe(() => _sdk.SetCustomerUserId(userId));
        }

        public static void Log(string name, Dictionary<string, string> values = null)
        {
            if (_sdk == null) return;
            // A null values map is replaced by an empty one, so the SDK always receives a
            // dictionary.
            Safe(() => _sdk.LogEvent(name, values ?? new Dictionary<string, string>()));
        }

        /// <summary>Attribution reports, it owes no one a good session.</summary>
        static void Safe(Action call)
        {
            try { call(); }
            catch (Exception e) { Debug.LogWarning("[Attribution] " + e.Message); }
        }
    }
}
