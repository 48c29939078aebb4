/*
 * Keeps one socket.io namespace connection over a WebSocket per instance, with every instance
 * registered in a shared static list that the static sweep methods walk. The receive loop runs on
 * a background thread and parses frames, but it never runs user code: it queues actions into an
 * inbox that PumpAll drains on the main thread once per frame. Pump also starts scheduled retries
 * and drops connections that have gone silent. RunOnce owns one attempt from start to finish: it
 * fetches auth, connects, receives until the socket closes, then cleans up, schedules a back-off
 * retry while a connection is still wanted, and answers every pending ack with null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Fenverel.Core.Json;
using UnityEngine;

namespace Fenverel.Core.Net
{
    /// <summary>
    /// socket.io client over a WebSocket: Engine.IO open, ping/pong, one namespace, event
    /// name + args, acks in both directions.
    ///
    /// When the socket drops while a connection is still wanted, a reconnect is scheduled
    /// with a randomised, growing back-off; a namespace refusal stops it for good.
    /// </summary>
    public sealed class SocketIo : IDisposable
    {
        /// <summary>
        /// Away at least this long and every open or connecting socket is dropped on resume
        /// so it reconnects, rather than being discovered dead a while later.
        /// </summary>
        public const float ResumeReconnectSeconds = 10f;

        /// <summary>
        /// A connect handshake that has not finished after 15 s is cancelled and counts as a failed
        /// attempt.
        /// </summary>
        const int ConnectTimeoutMs = 15000;

        /// <summary>
        /// Holds every instance from construction until Dispose, so PumpAll, AnyHeardWithin,
        /// ApplicationResumed and NetworkRestored can reach them all.
        /// </summary>
        static readonly List<SocketIo> Live = new List<SocketIo>();

        /// <summary>
        /// Proactive recovery toggle. Guards the silence check, the resume sweep, the
        /// missing-ack drop and the abort after a failed send.
        /// </summary>
        public static bool Resilient = true;

        /// <summary>
        /// Ids for our own acks grow by one per acked emit and are never reused within an instance,
        /// so a late answer cannot match a newer request.
        /// </summary>
        int _nextAck;
        bool _wantConnected;
        /// <summary>
        /// Set once by Dispose; RunOnce, EmitAck and NetworkRestored check it so a disposed
        /// instance never reconnects.
        /// </summary>
        bool _disposed;
        /// <summary>
        /// True while Run has an attempt in flight; Connect, Pump and NetworkRestored check it so
        /// only one attempt runs at a time.
        /// </summary>
        bool _running;
        int _attempt;                 // consecutive failed tries, for the back-off
        float _retryAt = -1f;         // realtime to retry at once a back-off is pending, else -1

        // UTC ticks of the last frame received, read and written through Interlocked.
        long _lastFrameTicks;

        // Engine.IO ping settings; the server's values from its open packet replace these.
        int _pingIntervalMs = 25000;
        int _pingTimeoutMs = 20000;
        /// <summary>
        /// The only channel from the background receive task to the main thread; Pump drains it in
        /// arrival order.
        /// </summary>
        readonly ConcurrentQueue<Action> _inbox = new ConcurrentQueue<Action>();
        readonly Dictionary<string, List<Action<object>>> _handlers = new Dictionary<string, List<Action<object>>>();
        /// <summary>
        /// Filled by SendEvent and emptied either by a matching ack packet or by FailPendingAcks,
        /// so each callback is called at most once.
        /// </summary>
        readonly Dictionary<int, Action<object>> _acks = new Dictionary<int, Action<object>>();
        readonly string _url, _namespace;
        readonly Func<Awaitable<Dictionary<string, object>>> _auth;

        public SocketIo(string baseUrl, string ns, Func<Awaitable<Dictionary<string, object>>> auth)
        {
            string scheme = baseUrl.StartsWith("https", StringComparison.Ordinal) ? "wss" + baseUrl.Substring(5) : "ws" + baseUrl.Substring(4);
            _url = scheme.TrimEnd('/') + "/socket.io/?EIO=4&transport=websocket";
            _namespace = ns;
            _auth = auth;
            // Registration here is what makes the instance visible to PumpAll, which means no
            // handler or retry of this instance runs until it is registered.
            Live.Add(this);
        }

        // A ClientWebSocket is not thread safe; sends are serialised with a lock, the
        // receive loop is the only reader.
        ClientWebSocket _ws;
        CancellationTokenSource _cts;
        public bool Connected { get; private set; }

        public event Action OnConnected, OnDisconnected;
        /// <summary>Server refused the namespace (so a screen can show it rather than spin).</summary>
        public event Action<string> OnRefused;

        readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Handlers run on the game's main thread. The receive task only parses and queues.
        /// </summary>
        public static void PumpAll()
        {
            // Walked backwards so an entry removed during the walk does not skip another.
            for (int i = Live.Count - 1; i >= 0; i--) Live[i].Pump();
        }

        /// <summary>
        /// Handlers for one event run in the order they were added; adding the same delegate twice
        /// makes it run twice.
        /// </summary>
        public void On(string evt, Action<object> handler)
        {
            List<Action<object>> list;
            if (!_handlers.TryGetValue(evt, out list)) _handlers[evt] = list = new List<Action<object>>();
            list.Add(handler);
        }

        /// <summary>
        /// Removes every handler for the event at once; there is no removal of a single handler.
        /// </summary>
        public void Off(string evt)
        {
            _handlers.Remove(evt);
        }

        public void Connect()
        {
            _wantConnected = true;
            // When a socket or attempt already exists, only the wish flag is set, and the live
            // attempt or its back-off carries on. Run is not awaited.
            if (_ws == null && !_running) Run();
        }

        public void Disconnect()
        {
            _wantConnected = false;
            _retryAt = -1f;
            // The namespace leave is sent without awaiting, and Close then cancels the receive
            // loop; RunOnce clears up and, since the wish flag is now false, schedules no retry.
            if (Connected) SendRaw("41" + _namespace + ",");   // socket.io "disconnect"
            Close();
        }

        /// <summary>Fire and forget, the server sends nothing back.</summary>
        public void Emit(string evt, object data) { _ = SendEvent(evt, data, null); }

        /// <summary>Emit and have <paramref name="ack"/> called with the server's answer (null if it never comes).</summary>
        public void Emit(string evt, object data, Action<object> ack) { _ = SendEvent(evt, data, ack); }

        /// <summary>The awaitable variant. Gives up after `timeout` and returns null.</summary>
        public async Awaitable<object> EmitAck(string evt, object data, float timeoutSeconds = 10f)
        {
            object answer = null;
            bool done = false;
            // While disconnected, SendEvent calls the ack at once with null, so the loop below
            // exits on its first check.
            Emit(evt, data, a => { answer = a; done = true; });
            float deadline = Time.realtimeSinceStartup + timeoutSeconds;
            while (!done && Time.realtimeSinceStartup < deadline && !_disposed) await Awaitable.NextFrameAsync();
            // No answer within the deadline on a socket that claims to be connected: note it
            // and drop the socket so it reconnects.
            if (!done && Resilient && Connected)
            {
                NetDiag.Note("socket", _namespace + " no ack for " + evt + " in " + timeoutSeconds +
                                       " s: reconnecting");
                // The unanswered ack stays in _acks until the dropped run calls FailPendingAcks;
                // by then this method has already returned null.
                Drop();
            }
            return answer;
        }

        // ---- loop -----------------------------------------------------

        void Pump()
        {
            // Each queued action is isolated: an exception is logged and the rest of the queue
            // still runs.
            while (_inbox.TryDequeue(out Action a))
            {
                try { a(); }
                catch (Exception e) { Debug.LogWarning("[SocketIo] handler: " + e); }
            }
            // A retry only starts when its time has come, a connection is still wanted, no socket
            // or attempt exists, and connectivity is not simulated offline; otherwise _retryAt
            // stays set and the check repeats on the next pump.
            if (_retryAt > 0f && Time.realtimeSinceStartup >= _retryAt && _wantConnected && _ws == null && !_running
                && !Connectivity.IsSimulatedOffline)
            {
                _retryAt = -1f;
                Run();
            }

            // Socket.IO's own liveness. The server pings on a timer of its own; a connection quiet
            // longer than that plus its promised wait has stopped telling the truth: the network
            // moved on and this end never learned. Reconnect rather than keep writing into it.
            if (Resilient && Connected && _ws != null)
            {
                long ms = (DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastFrameTicks)) / TimeSpan.TicksPerMillisecond;
                // With the default settings the threshold is 25000 + 20000 + 5000 = 50000 ms,
                // which means 50 s without any frame; server values from the open packet change
                // it.
                if (ms > _pingIntervalMs + _pingTimeoutMs + 5000)
                {
                    Debug.LogWarning("[SocketIo] " + _namespace + " silent for " + ms + " ms: reconnecting");
                    NetDiag.Report(new NetDiag.Incident
                    {
                        Kind = "socketSilent",
                        Reason = _namespace,
                        Seconds = ms / 1000.0,
                        SocketAlive = AnyHeardWithin(30f),
                        Detail = "offline=" + Connectivity.IsOffline,
                    });
                    Drop();
                }
            }
        }

        /// <summary>
        /// Drop this connection now so it reconnects straight away rather than waiting out its back-off.
        /// </summary>
        public void Drop()
        {
            // With no socket there is nothing to drop, and a pending back-off is left as it
            // stands.
            if (_ws == null) return;
            // Resetting the count means the retry after this drop waits only the first step of 0.4
            // to 1.2 s.
            _attempt = 0;
            var ws = _ws;
            // Abort makes the pending receive throw at once; Close then cancels the token, and
            // RunOnce on its way out does the clean-up and schedules the retry.
            try { ws.Abort(); } catch (Exception) { }
            Close();
        }

        /// <summary>
        /// Whether a frame arrived on any connected socket within <paramref name="seconds"/>:
        /// evidence that the network is alive.
        /// </summary>
        public static bool AnyHeardWithin(float seconds)
        {
            long now = DateTime.UtcNow.Ticks;
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                var s = Live[i];
                if (!s.Connected || s._ws == null) continue;
                long age = (now - Interlocked.Read(ref s._lastFrameTicks)) / TimeSpan.TicksPerMillisecond;
                // The age is compared in milliseconds, so 30 seconds means a frame within the last
                // 30000 ms. Sockets that are not connected are skipped even when they have heard
                // frames.
                if (age <= seconds * 1000f) return true;
            }
            return false;
        }

        /// <summary>How many connection attempts ended without ever connecting.</summary>
        public int FailedAttempts { get; private set; }

        /// <summary>A connection attempt is in flight right now.</summary>
        public bool Connecting { get { return _running; } }

        /// <summary>
        /// The app paused and came back. After a long enough absence every socket that exists
        /// is dropped so it reconnects; across quick switches <c>awaySeconds</c> is too small
        /// to reconnect on.
        /// </summary>
        public static void ApplicationResumed(float awaySeconds)
        {
            // For example, an absence of 9 s changes nothing, while an absence of 10 s drops every
            // socket.
            if (!Resilient || awaySeconds < ResumeReconnectSeconds) return;
            // Only sockets that exist are dropped; `_ws != null` covers both "open" and "connecting".
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                var s = Live[i];
                if (s._ws == null) continue;
                Debug.Log("[SocketIo] " + s._namespace + " back after " +
                          awaySeconds.ToString("0", CultureInfo.InvariantCulture) + " s: reconnecting");
                s.Drop();
            }
        }

        /// <summary>
        /// The network has come back. A socket with none left schedules a retry now; an
        /// established one survives a short outage, while one that was gone for
        /// <paramref name="offlineSeconds"/> of 3 s or more, or never finished connecting,
        /// is dropped so it reconnects.
        /// </summary>
        public static void NetworkRestored(float offlineSeconds)
        {
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                var s = Live[i];
                if (!s._wantConnected || s._disposed) continue;
                // Resetting here happens for every wanted instance, so the next back-off starts at
                // its first step even when the socket is kept.
                s._attempt = 0;   // a returning network should not start the climb at its peak
                if (s._ws == null)
                {
                    // Only start an attempt where none is in flight.
                    if (!s._running) s._retryAt = Time.realtimeSinceStartup;
                    continue;
                }
                // An established socket survives an outage of 2 s but is dropped after 3 s; a
                // socket still handshaking is always dropped.
                if (offlineSeconds >= 3f || !s.Connected)
                {
                    Debug.Log("[SocketIo] " + s._namespace + " network back: reconnecting");
                    s.Drop();
                }
            }
        }

        /// <summary>
        /// Clearing _retryAt before the attempt stops Pump from starting a second run while this
        /// one is in flight.
        /// </summary>
        async Awaitable Run()
        {
            _running = true;
            _retryAt = -1f;
            // The finally block ensures _running clears even when RunOnce throws, so later retries
            // are not blocked forever.
            try { await RunOnce(); }
            finally { _running = false; }
        }

        async Awaitable RunOnce()
        {
            Dictionary<string, object> auth;
            // A failing auth source does not stop the attempt; it connects with an empty auth
            // object instead.
            try { auth = await _auth(); }
            catch (Exception) { auth = new Dictionary<string, object>(); }
            // The auth wait can span frames, so a Disconnect or Dispose during it ends the attempt
            // before any socket is made.
            if (!_wantConnected || _disposed) return;

            _ws = new ClientWebSocket();
            _cts = new CancellationTokenSource();
            var ws = _ws;
            var cts = _cts;
            string authJson = Json.Json.Write(auth);
            Exception error = null;

            // The connect and the whole receive loop run off the main thread; the line that
            // returns to the main thread below is what makes it safe to touch state and raise
            // events afterwards.
            await Awaitable.BackgroundThreadAsync();
            try
            {
                using (var to = CancellationTokenSource.CreateLinkedTokenSource(cts.Token))
                {
                    to.CancelAfter(ConnectTimeoutMs);
                    await ws.ConnectAsync(new Uri(_url), to.Token);
                }
                // The liveness clock starts at connect, so the silence check measures from here
                // until the first frame.
                Interlocked.Exchange(ref _lastFrameTicks, DateTime.UtcNow.Ticks);
                await Receive(ws, cts.Token, authJson);
            }
            catch (Exception e) { error = e; }
            await Awaitable.MainThreadAsync();
            // A cancellation from Close or Drop is expected and is not noted.
            if (error != null && !(error is OperationCanceledException))
                NetDiag.Note("socket", _namespace + " dropped: " + error.GetType().Name + ": " + error.Message);

            // Only attempts that never connected count as failures.
            if (!Connected) FailedAttempts++;

            // Only this attempt's own socket is cleared and disposed, and only while the field
            // still points at it.
            if (_ws == ws) { _ws = null; ws.Dispose(); }
            // FailedAttempts is counted before Connected is reset, so an attempt that reached the
            // namespace is not counted as a failure.
            bool wasConnected = Connected;
            Connected = false;
            if (wasConnected) OnDisconnected?.Invoke();

            if (_wantConnected && !_disposed)
            {
                // Back off rather than hammer a server that has just refused or dropped us. 0.8 s,
                // 1.6, 3.2, 6.4, 12.8 and then 25.6 (capped at 30 s), times a random factor of
                // 0.5 to 1.5 so devices that fail together do not reconnect in lockstep.
                _attempt = Math.Min(_attempt + 1, 6);
                // The 30 s cap applies before the jitter, so the step after 25.6 s can wait up to
                // 25.6 × 1.5 = 38.4 s.
                _retryAt = Time.realtimeSinceStartup
                         + Mathf.Min(30f, 0.8f * Mathf.Pow(2f, _attempt - 1)) * Jitter();
            }
            // Every outstanding emit waiting for an ack is answered with null, because no reply
            // can arrive on a socket that is gone.
            FailPendingAcks();
        }

        // Jitter spreads reconnection waves. Random is not thread safe, so the shared
        // source is used behind a lock.
        static readonly System.Random JitterSource = new System.Random();
        static float Jitter()
        {
            // NextDouble lies in [0, 1), so the factor lies in [0.5, 1.5).
            lock (JitterSource) return 0.5f + (float)JitterSource.NextDouble();
        }

        async Task Receive(ClientWebSocket ws, CancellationToken ct, string authJson)
        {
            var buffer = new byte[16384];
            var message = new MemoryStream(32768);
            // The loop ends on a close frame, on cancellation, or when ReceiveAsync throws; the
            // exception then carries up to RunOnce.
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                // One stream is reused for every message; resetting the length here drops the
                // previous message before the next one is put together.
                message.SetLength(0);
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    // Fragments are appended until EndOfMessage, so a message larger than the 16
                    // KB buffer arrives as one whole frame.
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                Interlocked.Exchange(ref _lastFrameTicks, DateTime.UtcNow.Ticks);
                Connectivity.ReportSocketFrame();
                string frame = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                // Only FormatException is logged and skipped; any other exception ends the receive
                // loop and with it the connection.
                try { await Handle(frame, authJson); }
                catch (FormatException e) { Debug.LogWarning("[SocketIo] " + _namespace + " unreadable packet: " + e.Message); }
            }
        }

        async Task Handle(string frame, string authJson)
        {
            if (frame.Length == 0) return;
            // The first character is the Engine.IO packet type; types other than open, ping and
            // message are ignored.
            char engine = frame[0];
            switch (engine)
            {
                case '0':   // open: send connect-to-namespace with our auth
                    {
                        // The server's own ping settings replace ours from here on; a missing or
                        // ill-typed value leaves what we had in place.
                        object opento;
                        if (Json.Json.TryParse(frame.Substring(1), out opento))
                        {
                            var m = opento as Dictionary<string, object>;
                            if (m != null)
                            {
                                _pingIntervalMs = (int)JsonRead.Long(m, "pingInterval", _pingIntervalMs);
                                _pingTimeoutMs = (int)JsonRead.Long(m, "pingTimeout", _pingTimeoutMs);
                            }
                        }
                        // The namespace connect carries the auth JSON, written on the main thread
                        // before the receive loop started.
                        await SendRaw("40" + _namespace + "," + authJson);
                        break;
                    }
                case '2':   // engine ping
                    // Engine.IO "3" is the pong; the server's ping and this reply both count as
                    // received frames for the silence check.
                    await SendRaw("3");
                    break;
                case '4':   // socket.io packet
                    HandleSocketIo(frame.Substring(1));
                    break;
            }
        }

        void HandleSocketIo(string packet)
        {
            if (packet.Length == 0) return;
            char type = packet[0];
            // Example: "2/x,5[\"e\",1]" gives type '2', and after the namespace and comma are
            // stripped, rest becomes "5[\"e\",1]".
            string rest = packet.Substring(1);

            // Strip the namespace prefix and its comma before reading the rest of the packet.
            if (rest.StartsWith(_namespace, StringComparison.Ordinal))
            {
                rest = rest.Substring(_namespace.Length);
                if (rest.StartsWith(",", StringComparison.Ordinal)) rest = rest.Substring(1);
            }

            int ackId = -1;
            int digits = 0;
            while (digits < rest.Length && char.IsDigit(rest[digits])) digits++;
            // Leading digits are read as an ack id only for event and ack packets; any other type
            // keeps them as part of its payload.
            if (digits > 0 && (type == '2' || type == '3'))
            {
                // In the example above, ackId becomes 5 and rest becomes "[\"e\",1]".
                ackId = int.Parse(rest.Substring(0, digits));
                rest = rest.Substring(digits);
            }

            switch (type)
            {
                case '0':   // connect ack
                    // Resetting the attempt count on a confirmed connect means the next drop's
                    // back-off starts at its first step.
                    _inbox.Enqueue(() => { Connected = true; _attempt = 0; OnConnected?.Invoke(); });
                    break;
                case '1':   // disconnect
                    _inbox.Enqueue(() => { Connected = false; OnDisconnected?.Invoke(); });
                    break;
                case '4':   // connect error: namespace refused (bad token, etc.)
                    {
                        var message = rest;
                        _inbox.Enqueue(() => OnRefused?.Invoke(message));
                        // Clearing the wish before Close runs means RunOnce schedules no back-off,
                        // so no further attempt is made until Connect is called again.
                        _wantConnected = false;   // a refusal will not fix itself, do not loop
                        Close();
                        break;
                    }
                case '2':   // event
                    {
                        object node = Json.Json.Parse(rest);
                        var arr = node as List<object>;
                        // A payload that is not a non-empty array is ignored, and so is its ack
                        // id.
                        if (arr == null || arr.Count == 0) return;
                        string evt = arr[0] as string;
                        // Only the first argument after the event name reaches the handlers; any
                        // others are ignored.
                        object data = arr.Count > 1 ? arr[1] : null;
                        int id = ackId;
                        _inbox.Enqueue(() => Dispatch(evt, data, id));
                        break;
                    }
                case '3':   // ack for our own emit
                    {
                        object node = Json.Json.Parse(rest);
                        var arr = node as List<object>;
                        object data = arr != null && arr.Count > 0 ? arr[0] : null;
                        int id = ackId;
                        _inbox.Enqueue(() =>
                        {
                            Action<object> cb;
                            // An unknown id, or one already failed by FailPendingAcks, is ignored,
                            // so a late answer never calls a callback twice.
                            if (!_acks.TryGetValue(id, out cb)) return;
                            _acks.Remove(id);
                            cb(data);
                        });
                        break;
                    }
            }
        }

        void Dispatch(string evt, object data, int ackId)
        {
            if (ackId >= 0)
                SendRaw("43" + _namespace + "," + ackId + "[]");   // clients ack empty
            List<Action<object>> list;
            if (evt == null || !_handlers.TryGetValue(evt, out list)) return;
            for (int i = 0; i < list.Count; i++) list[i](data);
        }

        async Task SendEvent(string evt, object data, Action<object> ack)
        {
            // While disconnected, nothing is sent and the ack is called at once with null.
            if (!Connected) { ack?.Invoke(null); return; }
            var sb = new StringBuilder("42").Append(_namespace).Append(',');
            // The id comes right after the namespace comma, as in "42/x,7[\"e\",{}]".
            if (ack != null) { int id = _nextAck++; _acks[id] = ack; sb.Append(id); }
            sb.Append(Json.Json.Write(new List<object> { evt, data }));
            await SendRaw(sb.ToString());
        }

        async Task SendRaw(string text)
        {
            // The socket is captured once, so a later Close or a new attempt cannot change which
            // socket this send targets.
            var ws = _ws;
            // A send on a socket that is not open is dropped silently; an ack registered for it
            // waits until FailPendingAcks or the EmitAck deadline.
            if (ws == null || ws.State != WebSocketState.Open) return;
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            // Only one SendAsync can run at a time on a ClientWebSocket, so sends from the receive
            // thread and the main thread take turns here.
            await _sendLock.WaitAsync();
            bool failed = false;
            try { await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (Exception) { failed = true; }   // the receive loop notices the close and reconnects
            finally { _sendLock.Release(); }
            // Aborting makes the pending receive fail, which ends RunOnce and sets off the usual
            // clean-up and retry.
            if (failed && Resilient)
            {
                // Recover immediately instead of waiting for another receive iteration or health tick.
                try { ws.Abort(); } catch (Exception) { }
            }
        }

        void FailPendingAcks()
        {
            if (_acks.Count == 0) return;
            // The callbacks are copied and the table cleared before any is called, so a callback
            // that emits again registers a fresh id without changing the table being walked.
            var pending = new List<Action<object>>(_acks.Values);
            _acks.Clear();
            foreach (var cb in pending) cb(null);
        }

        void Close()
        {
            // Cancelling only stops the attempt in flight; RunOnce does the clean-up on its way
            // out.
            try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            // A second Dispose does nothing.
            if (_disposed) return;
            _disposed = true;
            Disconnect();
            // Once removed from the list, the instance is no longer pumped, so any actions still
            // queued in its inbox never run.
            Live.Remove(this);
        }
    }
}
