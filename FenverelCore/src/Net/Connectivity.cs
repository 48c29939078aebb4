/*
 * Tracks whether the server can be reached. Requests and socket frames report what happened to
 * them: an answer of any status means the link works, no answer means it is gone. While offline,
 * Tick probes the API's /health every few seconds (sooner after the player touches the screen) and the first
 * answer restores the link. Simulate forces offline for dev captures. A refused request is kept
 * as a pending refusal that one toast takes, so the player hears "no internet" once.
 */
using System;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;

namespace Fenverel.Core.Net
{
    public static class Connectivity
    {
        /// <summary>The key of the result a request refused while offline carries.</summary>
        public const string NoInternetKey = "NO_INTERNET";

        const float ProbeEverySeconds = 5f;
        const float ProbeAfterInputSeconds = 1f;
        const int ProbeTimeoutSeconds = 5;
        /// <summary>A refusal older than this is no longer news to a toast.</summary>
        const float RefusalFreshSeconds = 2f;

        static bool _down;
        static bool _simulated;
        static bool _refusalPending;
        static float _refusedAt;
        static float _lastProbe;
        static UnityWebRequest _probe;
        /// <summary>Set from the socket's receive thread; read on the main thread in Tick.</summary>
        static int _frameHeard;

        /// <summary>Fires with true when the link comes back and false when it goes.</summary>
        public static event Action<bool> Changed;
        public static event Action Restored;
        /// <summary>Fires each time a request is refused for want of a link.</summary>
        public static event Action Refused;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _down = false; _simulated = false; _refusalPending = false; _refusedAt = 0f; _lastProbe = 0f;
            _probe = null; _frameHeard = 0;
            Changed = null; Restored = null; Refused = null;
        }

        public static bool IsOffline => _down || _simulated;

        public static bool IsSimulatedOffline => _simulated;

        /// <summary>The time the TLS checks are judged against.</summary>
        public static DateTime ClockNow => DateTime.UtcNow;

        public static void Simulate(bool offline)
        {
            var was = IsOffline;
            _simulated = offline;
            Announce(was);
        }

        public static void ReportAnswer() { SetDown(false); }

        public static void ReportNoAnswer() { SetDown(true); }

        /// <summary>Safe from any thread; the main thread takes it on its next Tick.</summary>
        public static void ReportSocketFrame() { Interlocked.Exchange(ref _frameHeard, 1); }

        /// <summary>A request was refused for want of a link: the link is down, and one toast may say so.</summary>
        public static void NoteRefused()
        {
            SetDown(true);
            _refusalPending = true;
            _refusedAt = Time.realtimeSinceStartup;
            Refused?.Invoke();
        }

        /// <summary>True once per fresh refusal; the caller shows "no internet" in its place.</summary>
        public static bool TakeRefusal()
        {
            if (!_refusalPending) return false;
            _refusalPending = false;
            return Time.realtimeSinceStartup - _refusedAt <= RefusalFreshSeconds;
        }

        public static ApiResult RefusedResult()
        {
            return new ApiResult(ApiFailure.Offline, 0, null, NoInternetKey);
        }

        /// <summary>The player touched the screen: while offline, look again soon.</summary>
        public static void NoteUserInput()
        {
            if (!_down) return;
            var soonest = Time.realtimeSinceStartup - ProbeEverySeconds + ProbeAfterInputSeconds;
            if (_lastProbe > soonest) _lastProbe = soonest;
        }

        /// <summary>Probes now, whatever the state (the app came back to the front).</summary>
        public static void CheckNow()
        {
            StartProbe();
        }

        /// <summary>Runs every frame.</summary>
        public static void Tick()
        {
            if (Interlocked.Exchange(ref _frameHeard, 0) == 1) SetDown(false);
            if (_probe != null)
            {
                if (!_probe.isDone) return;
                var answered = _probe.result != UnityWebRequest.Result.ConnectionError && _probe.responseCode != 0;
                _probe.Dispose();
                _probe = null;
                SetDown(!answered);
                return;
            }
            if (_down && !_simulated && Time.realtimeSinceStartup - _lastProbe >= ProbeEverySeconds) StartProbe();
        }

        static void StartProbe()
        {
            // A simulated outage is not probed away; a probe already out is not doubled.
            if (_simulated || _probe != null) return;
            _lastProbe = Time.realtimeSinceStartup;
            try
            {
                _probe = UnityWebRequest.Get(ApiConfig.BaseUrl + "/health");
                _probe.timeout = ProbeTimeoutSeconds;
                _probe.SendWebRequest();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Net] probe: " + e.Message);
                _probe = null;
            }
        }

        static void SetDown(bool down)
        {
            // What fails during a simulated outage says nothing about the real link.
            if (_down == down || (down && _simulated)) return;
            var was = IsOffline;
            _down = down;
            // Restarts the probe clock, so the first probe after a loss waits the full interval.
            if (down) _lastProbe = Time.realtimeSinceStartup;
            Announce(was);
        }

        static void Announce(bool wasOffline)
        {
            var now = IsOffline;
            if (now == wasOffline) return;
            Changed?.Invoke(!now);
            if (!now) Restored?.Invoke();
        }
    }
}
