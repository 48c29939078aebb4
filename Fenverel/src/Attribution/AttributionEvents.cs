/*
 * Turns app events into attribution events. Init starts the Attribution session with the user id
 * when signed in remotely. It attaches the handlers only when the session is enabled, so a build
 * without an SDK subscribes to nothing. The handlers log registration or login, the first finished
 * match on this device, level climbs per account, purchases and subscriptions, and the completed
 * course. They also pass deep links into the app's link handling and ask for tracking consent once
 * when home opens. PlayerPrefs flags keep the one-time events from repeating.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Fenverel.Core.Platform;
using Fenverel.Core.UI;
using Fenverel.Progress;
using Fenverel.Shell.Data;
using Fenverel.Store;
using Fenverel.Tutorial;
using UnityEngine;

namespace Fenverel.Attribution
{
    /// <summary>What a campaign is asking. AppsFlyer names registration
    /// `af_complete_registration` (dev.appsflyer.com .../defs/eventconstants-event_name)
    /// and subscription `af_subscribe` (eventconstants-af_subscribe).</summary>
    public static class AttributionEvents
    {
        public const string Registration = "af_complete_registration";
        public const string Login = "af_login";
        public const string TutorialCompletion = "af_tutorial_completion";
        public const string LevelAchieved = "af_level_achieved";
        public const string Purchase = "af_purchase";
        public const string Subscribe = "af_subscribe";
        public const string FirstMatch = "first_match_finished";

        const string FirstMatchKey = "attribution.first_match.v1";
        /// <summary>
        /// The signed-in user id is appended to this key, so each account on a device keeps its own
        /// highest level.
        /// </summary>
        const string LevelAchievedKey = "attribution.level.v1.";
        const string TrackingAskedKey = "attribution.att_asked.v1";
        const float AskDelaySec = 1.2f;

        public static void Init(Router router)
        {
            Attribution.Start(Session.SignedInRemote ? Session.UserId : null);
            // Handlers are attached on every call past this point, so Init runs once per session.
            if (!Attribution.Enabled) return;

            AuthService.Authenticated += OnAuthenticated;
            TutorialProgress.CourseCompleted += () =>
                Attribution.Log(TutorialCompletion, new Dictionary<string, string> { { "af_success", "true" }, { "af_content_id", "fenverel_course" } });
            ProgressCounterStore.MatchRecorded += OnMatchRecorded;
            ProfileStore.Changed += OnProfileChanged;
            Fenverel.Store.Iap.Purchased += OnPurchased;
            Attribution.DeepLinked += link =>
            {
                if (string.IsNullOrWhiteSpace(link)) return;
                Fenverel.Core.Links.IncomingLinks.Receive(link.Contains("://") ? link : "fenverel://" + link.TrimStart('/'));
            };

            router.Changed += screen =>
            {
                // Every visit to home calls this, and AskTrackingOnce guards itself against asking
                // twice.
                if (screen is Fenverel.Shell.Home.HomeScreen) AskTrackingOnce();
            };
        }

        static void OnAuthenticated(AuthMethod method, bool newAccount)
        {
            // The id is linked before the event is logged, so registration and login are logged
            // with the account's id.
            Attribution.SetCustomerUserId(Session.UserId);
            // The method is logged as its enum name in lower case.
            var how = method.ToString().ToLowerInvariant();
            if (newAccount)
                Attribution.Log(Registration, new Dictionary<string, string> { { "af_registration_method", how } });
            else
                Attribution.Log(Login, new Dictionary<string, string> { { "af_login_method", how } });
        }

        static void OnMatchRecorded(bool won)
        {
            // The flag is set before logging, so only the first match ever recorded on this device
            // is logged, even if that log fails.
            if (PlayerPrefs.GetInt(FirstMatchKey, 0) == 1) return;
            PlayerPrefs.SetInt(FirstMatchKey, 1);
            PlayerPrefs.Save();
            Attribution.Log(FirstMatch, new Dictionary<string, string> { { "won", won ? "true" : "false" } });
        }

        /// <summary>Each level once per account on this device; the first level seen is only
        /// remembered, so it does not read as a climb.</summary>
        static void OnProfileChanged()
        {
            var uid = Session.UserId;
            if (string.IsNullOrEmpty(uid) || !Session.SignedInRemote) return;
            var level = ProfileStore.Level.Level;
            var key = LevelAchievedKey + uid;
            var kept = PlayerPrefs.GetInt(key, 0);
            // When kept is 0 and the level is 3, level 3 is stored and nothing is logged. A later
            // level 4 stores 4 and logs "4", while the same or a lower level does nothing.
            if (level <= kept) return;
            PlayerPrefs.SetInt(key, level);
            PlayerPrefs.Save();
            if (kept == 0) return;
            Attribution.Log(LevelAchieved, new Dictionary<string, string> { { "af_level", level.ToString(CultureInfo.InvariantCulture) } });
        }

        static void OnPurchased(IapPurchase p)
        {
            var values = new Dictionary<string, string>
            {
                { "af_content_id", p.ProductId ?? "" },
                { "af_quantity", "1" },
            };
            // Revenue is sent only with both a price and a currency, and the price is written with
            // invariant formatting.
            if (p.Price.HasValue && !string.IsNullOrEmpty(p.Currency))
            {
                values["af_revenue"] = p.Price.Value.ToString(CultureInfo.InvariantCulture);
                values["af_currency"] = p.Currency;
            }
            if (!string.IsNullOrEmpty(p.TransactionId)) values["af_order_id"] = p.TransactionId;
            // Subscriptions are logged as Subscribe instead of Purchase, with the same values.
            Attribution.Log(p.Subscription ? Subscribe : Purchase, values);
        }

        /// <summary>Asks for tracking consent once from this app, shortly after home opens,
        /// and only while the choice is still undetermined.</summary>
        static async void AskTrackingOnce()
        {
            // Nothing is asked when the platform does not prompt, when this app already asked, or
            // when the user has already decided.
            if (!TrackingConsent.Prompts || PlayerPrefs.GetInt(TrackingAskedKey, 0) == 1) return;
            if (TrackingConsent.Status != TrackingStatus.NotDetermined) return;
            // The flag is saved before the delay, so a second visit to home during the wait does
            // not start another request.
            PlayerPrefs.SetInt(TrackingAskedKey, 1);
            PlayerPrefs.Save();
            await Awaitable.WaitForSecondsAsync(AskDelaySec);
            TrackingConsent.Request();
        }
    }
}
