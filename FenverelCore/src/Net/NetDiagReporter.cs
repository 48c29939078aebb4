/*
 * Sends queued network incidents to the diagnostics endpoint in batches, at most one post per
 * minute. Init hooks Kick to the incident-queued and connectivity-restored events once. Each Kick
 * waits a settle delay and any remaining gap, then posts the whole pending batch if the app is
 * online, signed in and has incidents. A network failure puts the batch back, and a success starts
 * another run if more incidents are pending.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenverel.Core.Net
{
    /// <summary>
    /// POSTs accumulated NetDiag incidents to the backend. Coalesce ≤1 POST/min; best-effort; silent. Call NetDiagReporter.Init() at startup.
    /// </summary>
    public static class NetDiagReporter
    {
        public const string Path = "/diagnostics/net";
        public const float MinGapSeconds = 60f;
        private const float SettleSeconds = 3f;

        private static bool _wired;
        private static bool _sending;
        /// <summary>
        /// Starts far in the past so the first run waits no gap: -1000 + 60 minus the current time
        /// is negative.
        /// </summary>
        private static float _lastSentAt = -1000f;

        /// <summary>
        /// Runs on entering play mode, so these statics reset even when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { _wired = false; _sending = false; _lastSentAt = -1000f; }

        public static void Init()
        {
            if (_wired)
            {
                return;
            }
            _wired = true;
            NetDiag.IncidentQueued += Kick;
            Connectivity.Restored += Kick;
        }

        private static async void Kick()
        {
            // Kicks that arrive during a run return at once; the pending check after a successful
            // run picks up what they queued.
            if (_sending)
            {
                return;
            }
            _sending = true;
            // Success/failure race: debounce so a request that just failed can still requeue before we send.
            var sent = false;
            try
            {
                await Awaitable.WaitForSecondsAsync(SettleSeconds);
                // Example: last sent at 100 s and now 130 s, so gap is 30 s more to wait.
                var gap = _lastSentAt + MinGapSeconds - Time.realtimeSinceStartup;
                if (gap > 0f)
                {
                    await Awaitable.WaitForSecondsAsync(gap);
                }

                if (Connectivity.IsOffline || !Tokens.SignedIn || NetDiag.PendingCount == 0)
                {
                    return;
                }

                var batch = NetDiag.TakePending();
                var arr = new List<object>(batch.Count);
                foreach (var inc in batch)
                {
                    arr.Add(inc.ToJson());
                }

                // Stamped before the post, so a failed attempt still counts toward the one-minute
                // gap.
                _lastSentAt = Time.realtimeSinceStartup;
                var result = await Api.Post(Path, new Dictionary<string, object> { { "incidents", arr } });
                if (!result.Ok && result.IsNetwork) { NetDiag.Requeue(batch); return; } // offline — put them back for a later attempt
                sent = true;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[Net] diagnostics report: {e.Message}");
            }
            finally
            {
                _sending = false;
            }

            if (sent && NetDiag.PendingCount > 0)
            {
                Kick();
            }
        }
    }
}
