/*
 * Owns the single set of push objects and the hooks the rest of the app calls. Init builds the
 * native bridge, scheduler, tap router and registrar once, subscribes to bridge events and adds
 * the pump that drives Tick each frame. Sign-in, resume and Home visibility all lead to
 * RegisterIfSignedIn, while SignedOut and SessionCleared stop the registrar and drop pending taps.
 * The other entry points do nothing until Init has run.
 */
using System;
using Fenverel.Notifications;
using Fenverel.Shell.Data;
using UnityEngine;

namespace Fenverel.PushNotifications
{
    /// <summary>
    /// Composition of push notifications: wires the native bridge, the
    /// registrar, the tap router and the scheduler together. See
    /// <see cref="PushRegistrar"/>.
    /// </summary>
    public static class PushModule
    {
        static NativePush _native;
        static FrameScheduler _scheduler;
        static PushRegistrar _registrar;
        static PushTapRouter _taps;
        static Core.UI.Router _router;

        /// <summary>
        /// Opens an in-app link. Set by the Home flow, which knows its own nav;
        /// push only delivers the link. Returns whether the link was handled.
        /// </summary>
        public static Func<string, bool> OpenLink;

        /// <summary>The device's push service where the host has one; the native bridge otherwise.</summary>
        public static Func<IPushTokenSource> Factory;

        public static bool Started => _registrar != null;

        /// <summary>
        /// Runs at each play start before scenes load, so statics left from an earlier Editor play
        /// session without a domain reload do not make Init skip.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _native = null;
            _scheduler = null;
            _registrar = null;
            _taps = null;
            _router = null;
            OpenLink = null;
        }

        /// <summary>Idempotent: startup and later sign-ins both call it.</summary>
        public static void Init(GameObject host, Core.UI.Router router)
        {
            // Returning here keeps one registrar and one pump; a later call's host and router are
            // ignored.
            if (_registrar != null) return;
            _router = router;

            _native = new NativePush();
            _scheduler = new FrameScheduler();
            _taps = new PushTapRouter(Open);
            var gateway = new ApiPushGateway();

            // Off Android and iPhone the platform string falls back to "ios"; the session check is
            // read live at each registrar step, so a sign-out elsewhere stops it.
            _registrar = new PushRegistrar(gateway, Factory?.Invoke() ?? _native,
                new OsPushPermission(), _scheduler, NativePush.Platform ?? "ios",
                session: () => Session.SignedInRemote);

            _native.Message += OnForegroundMessage;
            _native.Tapped += link => _taps.Tapped(link);

            // The pump calls Tick each frame once Started is true, and calls Resumed when the app
            // unpauses.
            host.AddComponent<PushPump>();

            _native.Start();
            RegisterIfSignedIn();
        }

        /// <summary>Starts registration when a remote session exists.</summary>
        public static void RegisterIfSignedIn()
        {
            if (_registrar == null || !Session.SignedInRemote) return;
            _registrar.Register();
        }

        /// <summary>
        /// Called when the app returns to the foreground: checks for a pending
        /// tap and registers again if signed in.
        /// </summary>
        internal static void Resumed()
        {
            if (_native == null) return;
            _native.CheckTap();
            RegisterIfSignedIn();
        }

        /// <summary>
        /// Unregisters this install's token when its session ends and drops
        /// any pending tap. Completes once the server call has finished.
        /// </summary>
        public static Awaitable SignedOut()
        {
            var done = new AwaitableCompletionSource();
            // Before Init there is nothing to remove, so the task completes at once.
            if (_registrar == null) { done.SetResult(); return done.Awaitable; }
            _taps.SignedOut();
            _registrar.Unregister(() => done.TrySetResult());
            return done.Awaitable;
        }

        /// <summary>
        /// For clears that are not sign-outs: drops local state and leaves the
        /// server untouched.
        /// </summary>
        public static void SessionCleared()
        {
            if (_registrar == null) return;
            _taps.SignedOut();
            _registrar.Forget();
        }

        /// <summary>
        /// Called when Home becomes visible. Registers again if no token is on
        /// file yet, and opens a notification tap that landed before Home was
        /// ready.
        /// </summary>
        public static void HomeShown()
        {
            if (_taps == null) return;
            // A missing filed token means registration has not succeeded yet, so Home showing is
            // another chance; this call also restarts the backoff.
            if (_registrar.FiledToken == null) RegisterIfSignedIn();

            // HomeReady stays false until the deferred call runs, so a tap in between replaces the
            // pending link and the newer one opens.
            if (_taps.PendingLink != null)
            {
                // Opened on the next tick, after Home has finished showing.
                _scheduler.After(0f, _taps.HomeShown);
                return;
            }
            _taps.HomeShown();
        }

        static void Open(string link)
        {
            // A null OpenLink, or one returning false, counts as unhandled.
            if (OpenLink?.Invoke(link) == true) return;
            Debug.Log("[Push] tapped link not handled");
        }

        /// <summary>
        /// Message contents are ignored; any foreground push only refreshes the badge.
        /// </summary>
        static void OnForegroundMessage(string title, string body, string link)
            => RefreshBadge();

        /// <summary>
        /// The catch keeps a failed refresh from escaping this async void method as an unhandled
        /// exception.
        /// </summary>
        static async void RefreshBadge()
        {
            try { await NotificationsStore.RefreshBadge(); }
            catch (Exception e) { Debug.LogWarning($"[Push] badge refresh failed: {e.Message}"); }
        }

        internal static void Tick()
        {
            // Native events drain first, so a token dispatched this frame can cancel its timeout
            // before the scheduler checks it.
            _native.Drain();
            _scheduler.Tick(Time.realtimeSinceStartup);
        }
    }
}
