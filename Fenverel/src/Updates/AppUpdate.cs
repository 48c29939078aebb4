/*
 * Applies the server's version policy for the life of the session. Init stores the router, blocks
 * on any API upgrade demand and starts Check. Check fetches the policy into _policy while _state
 * goes from Checking to Done. AfterLaunchCheck waits for that, then either blocks by pinning
 * UpdateRequiredScreen or calls proceed and offers the update sheet. ApplicationPaused fetches
 * again after a long pause. Init must run first, because Block and OfferSoft do nothing without a
 * router.
 */
using System;
using Fenverel.Core.App;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using Fenverel.Core.Platform;
using Fenverel.Core.UI;
using UnityEngine;

namespace Fenverel.Updates
{
    /// <summary>The app's own version rule: checked at launch and again after a long pause.
    /// Builds below the server's floor are blocked; a recommended build is offered once.</summary>
    public static class AppUpdate
    {
        static Router _router;
        static State _state = State.Idle;
        static AppVersionPolicy _policy;
        static bool _blocked;
        /// <summary>
        /// Set when the app pauses and cleared on resume, so each pause is measured once.
        /// </summary>
        static DateTime? _pausedAtUtc;

        const float CheckTimeoutSec = 3f;
        const double RecheckAfterMin = 30d;
        const float SoftAfterSec = 0.8f;
        /// <summary>
        /// Holds the highest recommended build already offered on this device.
        /// </summary>
        const string SoftShownKey = "update.soft_shown_build.v1";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _router = null;
            _state = State.Idle;
            _policy = null;
            _blocked = false;
            _pausedAtUtc = null;
        }

        /// <summary>True once the build is below the server's floor: nothing may open above this screen.</summary>
        public static bool Blocked => _blocked;

        /// <summary>Blocks when the server demands an upgrade, and starts the version check.</summary>
        public static void Init(Router router)
        {
            _router = router;
            // Any API call can report that an upgrade is required, and that blocks with the given
            // URL and no policy message.
            Api.UpgradeRequired += url => Block(url, null);
            Check();
        }

        /// <summary>Waits briefly for the check, then blocks or goes on and offers a newer build.</summary>
        public static async void AfterLaunchCheck(Action proceed)
        {
            // Unscaled time keeps a zero timescale from stretching the wait. The loop ends when
            // _state leaves Checking, including when Init never ran, or after 3 seconds, and goes
            // on with whatever policy is known by then, possibly none.
            for (var waited = 0f; _state == State.Checking && waited < CheckTimeoutSec; waited += Time.unscaledDeltaTime)
                await Awaitable.NextFrameAsync();

            // If an upgrade demand already blocked the app, proceed is never called.
            if (_blocked) return;
            if (_policy != null && _policy.Required(FenverelVersion.Reported))
            {
                Block(_policy.StoreUrl, _policy);
                return;
            }
            proceed();
            OfferSoft();
        }

        /// <summary>A long enough pause earns one more check on resume.</summary>
        public static void ApplicationPaused(bool paused)
        {
            if (paused)
            {
                _pausedAtUtc = DateTime.UtcNow;
                return;
            }
            if (_pausedAtUtc == null) return;
            // If the app paused at 10:00 and resumed at 10:45, 45 minutes is at least 30, so it
            // checks again. A resume at 10:20 does nothing.
            var away = DateTime.UtcNow - _pausedAtUtc.Value;
            _pausedAtUtc = null;
            if (away.TotalMinutes >= RecheckAfterMin && !_blocked)
                RecheckOnResume();
        }

        static async void RecheckOnResume()
        {
            await Fetch();
            // Fetch replaces _policy only when it gets one, so a failed fetch is judged against
            // the policy already held.
            if (_blocked || _policy == null) return;
            if (_policy.Required(FenverelVersion.Reported))
                Block(_policy.StoreUrl, _policy);
            else
                OfferSoft();
        }

        static async void Check()
        {
            try
            {
                await Fetch();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Update] check: " + e.Message);
                // Marking Done after a failure lets AfterLaunchCheck stop waiting instead of
                // running out its timeout.
                _state = State.Done;
            }
        }

        static async Awaitable Fetch()
        {
            var platform = FenverelVersion.Platform;
            // Without a platform no request is made, and the check counts as done.
            if (platform == null)
            {
                _state = State.Done;
                return;
            }
            _state = State.Checking;
            var policy = await AppVersionPolicy.Fetch(platform);
            if (policy != null) _policy = policy;
            _state = State.Done;
        }

        public static void Block(string storeUrl, AppVersionPolicy policy)
        {
            // The block happens at most once per session. With no router it returns before setting
            // _blocked, so a later call can still block.
            if (_blocked) return;
            if (_router == null) return;
            _blocked = true;
            var message = policy != null ? policy.Message(Loc.IsRtl) : null;
            // A URL passed in wins, and otherwise the policy's URL is used. A block from an API
            // upgrade demand has no policy, so it uses its own URL only.
            var url = !string.IsNullOrWhiteSpace(storeUrl) ? storeUrl : policy != null ? policy.StoreUrl : null;
            Debug.Log("[Update] build " + FenverelVersion.Reported + " is no longer supported");
            _router.Pin(new UpdateRequiredScreen(url, message));
        }

        static async void OfferSoft()
        {
            if (_blocked || _router == null || _policy == null) return;
            if (!_policy.Recommended(FenverelVersion.Reported)) return;
            await Awaitable.WaitForSecondsAsync(SoftAfterSec);
            // Everything is checked again after the delay, because a block or a new policy can
            // arrive while waiting.
            if (_blocked || _router == null || _policy == null) return;
            var build = FenverelVersion.Reported;
            if (!_policy.Recommended(build)) return;
            // If the recommended build is 120 and 120 is already stored, nothing is shown. When
            // the server raises it to 125, the sheet appears once more and 125 is stored.
            if (PlayerPrefs.GetInt(SoftShownKey, 0) >= _policy.RecommendedBuild) return;

            PlayerPrefs.SetInt(SoftShownKey, _policy.RecommendedBuild);
            PlayerPrefs.Save();
            _router.Open(new UpdateAvailableSheet(_policy.StoreUrl, _policy.Message(Loc.IsRtl)));
        }

        enum State { Idle, Checking, Done }
    }
}
