/*
 * Drives one device registration per signed-in session. Register resets counters and calls Try,
 * which reads the permission: undecided states poll every second, Denied stops, and Authorized
 * requests a token under a timeout, files it through the gateway and schedules backoff retries on
 * failure. Every timer and callback goes through the injected scheduler and checks _generation or
 * Active, so anything left from an earlier attempt or after Stop does nothing. Unregister and
 * Forget both end the session through Stop; only Unregister calls the server.
 */
using System;
using Fenverel.Core.Platform;
using UnityEngine;

namespace Fenverel.PushNotifications
{
    /// <summary>
    /// The whole registration decision, with no platform in it, so it can be
    /// tested without a device: waiting while the permission is undecided,
    /// the token request with its timeout, retries with backoff, late tokens
    /// and unregistering when the session ends.
    /// </summary>
    public sealed class PushRegistrar
    {
        readonly IPushGateway _gateway;
        readonly IPushTokenSource _source;
        readonly IPushPermission _permission;
        readonly IPushScheduler _scheduler;
        readonly string _platform;
        readonly Func<bool> _session;

        /// <summary>
        /// Handles from the scheduler; Cancel disposes and nulls them so a newer step replaces an
        /// older one.
        /// </summary>
        IDisposable _retry, _timeout, _poll;
        /// <summary>
        /// _generation counts token requests and stops, _sessions counts stops only, _attempt
        /// indexes RetryBackoff, and _polls counts permission checks.
        /// </summary>
        int _attempt, _polls, _generation, _sessions;
        bool _signedIn, _listening;

        /// <summary>
        /// The token the server has accepted for this session, or null when
        /// none is on file.
        /// </summary>
        public string FiledToken { get; private set; }

        public bool RetryPending => _retry != null;
        public bool SignedIn => _signedIn;

        public PushRegistrar(IPushGateway gateway, IPushTokenSource source, IPushPermission permission,
            IPushScheduler scheduler, string platform, Func<bool> session)
        {
            _gateway = gateway;
            _source = source;
            _permission = permission;
            _scheduler = scheduler;
            _platform = platform;
            _session = session ?? (() => true);
        }

        /// <summary>Signed in <b>and</b> still the session this began in.</summary>
        bool Active => _signedIn && _session();

        /// <summary>
        /// Called on sign-in and whenever registration should be attempted
        /// again. Safe to keep calling.
        /// </summary>
        public void Register()
        {
            // On a build without the bridge, Register leaves _signedIn false, so nothing later
            // runs.
            if (!_source.Available) return;
            _signedIn = true;
            // Resetting here restarts the backoff at its first delay and restores the full poll
            // budget on every call.
            _attempt = 0;
            _polls = 0;
            Cancel(ref _retry);
            Cancel(ref _poll);
            Try();
        }

        void Try()
        {
            if (!Active) return;
            switch (_permission.State)
            {
                case PermissionState.NotAsked:
                case PermissionState.Asking:
                    // Undecided: keep watching until the user answers.
                    WaitForAnswer();
                    break;
                // No new poll or retry is scheduled; only another Register call checks the
                // permission again.
                case PermissionState.Denied:
                    // Declined: nothing to send.
                    break;
                case PermissionState.Granted:
                    // Subscribed once for the registrar's lifetime; Stop does not unsubscribe, and
                    // OnRefresh checks Active instead.
                    if (!_listening)
                    {
                        _listening = true;
                        _source.Refreshed += OnRefresh;
                    }

                    // A fresh generation makes callbacks from earlier requests return early.
                    int generation = ++_generation;
                    // settled is shared by the timeout and the fetch callback, so whichever comes
                    // first decides on the retry.
                    bool settled = false;
                    Cancel(ref _timeout);
                    _timeout = _scheduler.After(PushConfig.TokenTimeout, () =>
                    {
                        _timeout = null;
                        if (settled || generation != _generation) return;
                        // The runtime has not answered in time: retry.
                        settled = true;
                        ScheduleRetry();
                    });

                    try
                    {
                        _source.Fetch(token =>
                        {
                            if (generation != _generation || !Active) return;
                            // first is false when the timeout already scheduled a retry; a late
                            // token is still filed, but no second retry is queued.
                            bool first = !settled;
                            settled = true;
                            Cancel(ref _timeout);
                            if (string.IsNullOrEmpty(token))
                            {
                                if (first) ScheduleRetry();
                                return;
                            }
                            File(token, ok =>
                            {
                                // Success clears the backoff, including a retry the timeout
                                // scheduled before this late token arrived.
                                if (ok) { _attempt = 0; Cancel(ref _retry); }
                                else if (first) ScheduleRetry();
                            });
                        });
                    }
                    catch (Exception e)
                    {
                        // Covers a Fetch that throws synchronously, before any callback could
                        // settle the request.
                        Debug.LogWarning($"[Push] token request failed: {e.Message}");
                        settled = true;
                        Cancel(ref _timeout);
                        ScheduleRetry();
                    }
                    break;
            }
        }

        /// <summary>
        /// Undecided: check the permission again shortly, up to
        /// <see cref="PushConfig.PermissionPolls"/> times.
        /// </summary>
        void WaitForAnswer()
        {
            // Postfix increment: calls with _polls 0 through 119 schedule a check, so at most 120
            // checks, about two minutes at one second each, before polling stops until the next
            // Register.
            if (_polls++ >= PushConfig.PermissionPolls) return;
            Cancel(ref _poll);
            _poll = _scheduler.After(PushConfig.PermissionPoll, () => { _poll = null; Try(); });
        }

        void OnRefresh(string token)
        {
            if (!Active || string.IsNullOrEmpty(token)) return;
            // No done callback, so a refresh the server rejects is not retried.
            File(token, null);
        }

        /// <summary>
        /// Sends the token to the server and retains it only once the server
        /// has accepted it.
        /// </summary>
        void File(string token, Action<bool> done)
        {
            // done still runs with false, so the caller's retry logic sees a failure.
            if (!Active || string.IsNullOrEmpty(token)) { done?.Invoke(false); return; }
            int session = _sessions;
            try
            {
                _gateway.Register(token, _platform, ok =>
                {
                    // A later session has begun: its own registration files this device's token
                    // (a removal now would take that one out), so its state is left alone.
                    if (session != _sessions && _signedIn) return;
                    // The session ended while the call was in flight: take the
                    // token back out rather than leave it registered.
                    if (ok && !_signedIn)
                    {
                        // Only _signedIn is checked here, which Stop clears; the removal's result
                        // is ignored and done reports false.
                        _gateway.Unregister(token, () => { });
                        done?.Invoke(false);
                        return;
                    }
                    // FiledToken changes only on acceptance, so a rejected refresh leaves the
                    // earlier token on file.
                    if (ok) FiledToken = token;
                    done?.Invoke(ok);
                });
            }
            catch (Exception e) { Debug.LogWarning($"[Push] token not filed: {e.Message}"); done?.Invoke(false); }
        }

        void ScheduleRetry()
        {
            // With delays of 15, 60 and 300 seconds, _attempt goes from 0 to 3 over three retries;
            // the next failure finds _attempt equal to the length and stops.
            if (!Active || _attempt >= PushConfig.RetryBackoff.Length) return;
            Cancel(ref _retry);
            float delay = PushConfig.RetryBackoff[_attempt++];
            // The retry runs Try, not Register, so _attempt keeps counting.
            _retry = _scheduler.After(delay, () => { _retry = null; Try(); });
        }

        /// <summary>
        /// Ends the session and removes the filed token from the server.
        /// No server call when nothing was ever filed.
        /// </summary>
        public void Unregister(Action done)
        {
            // Stop runs first, so in-flight callbacks see a new generation and _signedIn false,
            // and do nothing further.
            string token = Stop();
            if (token == null) { done?.Invoke(); return; }
            // done is reached through the gateway's callback or, if the gateway throws, directly.
            try { _gateway.Unregister(token, () => done?.Invoke()); }
            catch (Exception e) { Debug.LogWarning($"[Push] unregister failed: {e.Message}"); done?.Invoke(); }
        }

        /// <summary>
        /// Ends the session and drops the filed token WITHOUT a server call.
        /// </summary>
        public void Forget() => Stop();

        /// <summary>
        /// Ends interest in this session and returns the token that was on
        /// file, cancelling anything outstanding.
        /// </summary>
        string Stop()
        {
            _signedIn = false;
            _attempt = 0;
            _generation++;
            _sessions++;
            Cancel(ref _retry);
            Cancel(ref _timeout);
            Cancel(ref _poll);
            string token = FiledToken;
            FiledToken = null;
            return token;
        }

        /// <summary>
        /// Taken by ref, so the caller's field is nulled along with the disposal.
        /// </summary>
        static void Cancel(ref IDisposable handle)
        {
            if (handle == null) return;
            handle.Dispose();
            handle = null;
        }
    }
}
