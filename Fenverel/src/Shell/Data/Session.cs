/*
 * Holds the device's signed-in identity in static properties, loaded lazily from PlayerPrefs on
 * the first HasSession or SignedInRemote read. Save writes it and UseInMemory sets it for this run
 * only. Forget wipes it along with per-player data in several stores. Each writer sets _loaded
 * first, so a later lazy Load never overwrites what was set in memory.
 */
using System.Collections.Generic;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using UnityEngine;

namespace Fenverel.Shell.Data
{
    /// <summary>
    /// Who this device is signed in as: the user id, the sign-in method and whether the
    /// identity came from the server.
    /// </summary>
    public static class Session
    {
        const string Key = "onboarding.session.v1";
        const string Done = "onboarding.done";

        static bool _loaded;

        public static string UserId { get; private set; }
        public static AuthMethod Method { get; private set; }

        /// <summary>
        /// True when the identity was provided by the server.
        /// </summary>
        public static bool Remote { get; private set; }

        static void Load()
        {
            if (_loaded) return;
            _loaded = true;

            var o = Parse(PlayerPrefs.GetString(Key, null));
            // Missing, empty or unparseable data leaves UserId null, so HasSession is false.
            if (o == null) return; // no session: guest mode

            UserId = JsonRead.Str(o, "userId", null);
            // Stored as the enum's integer value; 0 when absent.
            Method = (AuthMethod)JsonRead.Int(o, "method", 0);
            Remote = JsonRead.Bool(o, "remote", false);
        }

        public static bool HasSession { get { Load(); return !string.IsNullOrEmpty(UserId); } }
        // Has a session with a sign-in method but no live remote sign-in.
        public static bool NeedsSignIn => HasSession && Method != AuthMethod.None && !SignedInRemote;

        /// <summary>
        /// Needs both the stored remote flag and live tokens; remote = true with no tokens reads
        /// false.
        /// </summary>
        public static bool SignedInRemote { get { Load(); return Remote && Tokens.SignedIn; } }

        /// <summary>
        /// Stored as 1 or 0 and saved immediately; Forget deletes it, so onboarding reads as not
        /// done afterwards.
        /// </summary>
        public static bool OnboardingDone { get => PlayerPrefs.GetInt(Done, 0) == 1; set { PlayerPrefs.SetInt(Done, value ? 1 : 0); PlayerPrefs.Save(); } }

        public static void Save(string userId, AuthMethod method, bool remote)
        {
            _loaded = true;
            UserId = userId;
            Method = method;
            Remote = remote;
            PlayerPrefs.SetString(Key, Json.Write(new Dictionary<string, object>
            {
                ["userId"] = userId,
                ["method"] = (int)method,
                ["remote"] = remote
            }));
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Adopt the identity in memory without writing it to PlayerPrefs.
        /// </summary>
        public static void UseInMemory(string userId, AuthMethod method, bool remote)
        {
            // PlayerPrefs keep whatever was saved before, but this run never reads it back because
            // _loaded is already true.
            _loaded = true;
            UserId = userId;
            Method = method;
            Remote = remote;
        }

        /// <summary>
        /// Sign out: clears the identity, its tokens, the per-player saved data and stores.
        /// </summary>
        public static void Forget()
        {
            _loaded = true;
            UserId = null;
            Remote = false;
            Tokens.Clear();
            // The deleted keys are the session itself, onboarding profile and flag, counters,
            // wallet, daily progress, stats and pending push data.
            foreach (var key in new[] { Key, "onboarding.profile.v1", Done, "profile.counters.v1", "wallet.v1",
                "progress.daily.v1", "profile.stats.v1", "profile.pushPending.v1" })
                PlayerPrefs.DeleteKey(key);
            PlayerPrefs.Save();
            Fenverel.Progress.ProgressCounterStore.Forget();
            AccountLink.Forget();
            Fenverel.Notifications.NotificationsStore.Forget();
            Fenverel.Online.GameSocket.SignedOut();
            Fenverel.Store.IapAccount.Forget();
            Fenverel.Store.OwnedOnce.Forget();
            ProfileStore.Reset();
            WalletStore.Reset();
            DailyRewardStore.Reset();
        }

        /// <summary>
        /// Returns null for empty input, invalid JSON or JSON whose top level is not an object.
        /// </summary>
        internal static Dictionary<string, object> Parse(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            return Json.TryParse(json, out var o) ? o as Dictionary<string, object> : null;
        }
    }
}
