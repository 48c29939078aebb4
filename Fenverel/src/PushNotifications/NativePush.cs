/*
 * Bridges native push callbacks to main-thread C# events. Enqueue may run on any thread;
 * PushPump's Tick calls Drain, which dispatches queued events in order and answers the outstanding
 * Fetch request with the next token or token error. Tokens with no request waiting, and refresh
 * events, go out through Refreshed; messages and taps go to Message and Tapped.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;

namespace Fenverel.PushNotifications
{
    /// <summary>
    /// The native push bridge.
    /// <para>
    /// Native callbacks may arrive off the main thread, so every one is queued
    /// and dispatched by <see cref="Drain"/> on the main thread.
    /// </para>
    /// </summary>
    internal sealed class NativePush : IPushTokenSource
    {
        /// <summary>
        /// Kind selects how Dispatch reads the three strings: A is the token, error text or tap
        /// link, and a message uses A, B and C as title, body and link.
        /// </summary>
        const int KindToken = 0, KindTokenError = 1, KindMessage = 2, KindTap = 3, KindRefresh = 4;

        readonly struct NativeEvent
        {
            public readonly int Kind;
            public readonly string A, B, C;
            public NativeEvent(int kind, string a, string b, string c)
            {
                Kind = kind; A = a; B = b; C = c;
            }
        }

        /// <summary>
        /// Static, so events queued from any thread land in one queue whatever the instance.
        /// </summary>
        static readonly ConcurrentQueue<NativeEvent> Queue = new();
        /// <summary>
        /// The counter lets Drain skip the queue cheaply on frames with nothing pending.
        /// </summary>
        static int _pending;

        public bool Available { get; private set; }
        public event Action<string> Refreshed;
        public event Action<string, string, string> Message;
        public event Action<string> Tapped;

        /// <summary>
        /// One request slot: a second Fetch before an answer replaces the first callback, which is
        /// then never called.
        /// </summary>
        Action<string> _fetch;

        public static string Platform
            => Application.platform == RuntimePlatform.Android ? "android"
             : Application.platform == RuntimePlatform.IPhonePlayer ? "ios" : null;

        static void Enqueue(int kind, string a, string b, string c)
        {
            Queue.Enqueue(new NativeEvent(kind, a, b, c));
            Interlocked.Increment(ref _pending);
        }

        public void Start()
        {
            Debug.Log("[Push] " + (Available ? "firebase ready" : "off (no Firebase on this build)"));
        }

        public void Fetch(Action<string> done)
        {
            // The enqueued token-error event makes the next Drain answer this request with null.
            _fetch = done;
            Enqueue(KindTokenError, null, null, null);
        }

        public void CheckTap() { }

        public void Drain()
        {
            if (Volatile.Read(ref _pending) == 0) return;
            while (Queue.TryDequeue(out NativeEvent e))
            {
                Interlocked.Decrement(ref _pending);
                // Each event is guarded alone, so one throwing handler does not strand the rest of
                // the queue.
                try { Dispatch(e); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        void Dispatch(NativeEvent e)
        {
            switch (e.Kind)
            {
                // Both kinds answer a pending request, so an error never
                // leaves it open.
                case KindToken:
                case KindTokenError:
                    string token = e.Kind == KindToken ? e.A : null;
                    if (e.Kind == KindTokenError) Debug.Log($"[Push] no token yet: {e.A}");
                    var request = _fetch;
                    _fetch = null;
                    // A token with no waiting request is treated as a refresh; a token error at
                    // that point is only logged.
                    if (request != null) request(token);
                    else if (token != null) Refreshed?.Invoke(token);
                    break;
                case KindRefresh:
                    if (!string.IsNullOrEmpty(e.A)) Refreshed?.Invoke(e.A);
                    break;
                case KindMessage:
                    Message?.Invoke(e.A, e.B, e.C);
                    break;
                case KindTap:
                    // A null link becomes empty, which the tap router then discards.
                    Tapped?.Invoke(e.A ?? "");
                    break;
            }
        }
    }
}
