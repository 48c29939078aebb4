// Stands in for the game's server: socket.io (Engine.IO v4 over WebSocket) with namespaces and events that areas register.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Fenverel.GameServer
{
    /// <summary>One client joined to one namespace.</summary>
    public sealed class SocketClient
    {
        internal SocketIoServer.Connection Connection;
        public string Sid, Namespace, UserId;
        public JsonObject Auth;

        public Task Emit(string evt, object data) => Connection.Send(SocketIoServer.EventPacket(Namespace, null, evt, data));

        /// <summary>Emits and waits for the client's ack (its first argument; null after the timeout). Do not await it
        /// from inside a handler of the same client: its ack arrives behind that handler.</summary>
        public Task<JsonNode> EmitWithAck(string evt, object data, TimeSpan timeout) => Connection.EmitWithAck(this, evt, data, timeout);
    }

    public sealed class SocketIoServer : IArea
    {
        /// <summary>Handles an event; what it returns is the ack's argument when the client asked for one.</summary>
        public delegate Task<object> Handler(SocketClient client, JsonNode data);

        sealed class Space
        {
            public Func<JsonObject, string> Authorize;
            public readonly Dictionary<string, Handler> Events = new Dictionary<string, Handler>();
            public Action<SocketClient> Connected, Disconnected;
        }

        public const int PingIntervalMs = 25000, PingTimeoutMs = 20000;
        static readonly JsonSerializerOptions Web = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        readonly object _gate = new object();
        readonly Dictionary<string, Space> _spaces = new Dictionary<string, Space>();
        readonly List<SocketClient> _clients = new List<SocketClient>();
        readonly Auth _auth;

        public SocketIoServer(Auth auth)
        {
            _auth = auth;
            // The namespaces the client opens, each joined with {token}.
            foreach (var ns in new[] { "/game", "/social", "/chat", "/majlis" }) Namespace(ns);
        }

        // ------------------------------------------------------------------ registry

        /// <summary>Opens a namespace. <paramref name="authorize"/> turns the handshake's auth object into a user id
        /// (null refuses); by default it is the access token in <c>auth.token</c>.</summary>
        public void Namespace(string ns, Func<JsonObject, string> authorize = null)
        {
            lock (_gate)
            {
                if (!_spaces.TryGetValue(ns, out var s)) _spaces[ns] = s = new Space();
                s.Authorize = authorize ?? (a => _auth.UserOfToken(Http.Str(a, "token"))?.Id);
            }
        }

        Space SpaceOf(string ns)
        {
            lock (_gate)
            {
                if (!_spaces.ContainsKey(ns)) Namespace(ns);
                return _spaces[ns];
            }
        }

        public void On(string ns, string evt, Handler handler)
        {
            var s = SpaceOf(ns);
            lock (_gate) s.Events[evt] = handler;
        }

        public void OnConnect(string ns, Action<SocketClient> handler)
        {
            var s = SpaceOf(ns);
            lock (_gate) s.Connected += handler;
        }

        public void OnDisconnect(string ns, Action<SocketClient> handler)
        {
            var s = SpaceOf(ns);
            lock (_gate) s.Disconnected += handler;
        }

        /// <summary>The clients joined to <paramref name="ns"/>, only <paramref name="userId"/>'s when given.</summary>
        public List<SocketClient> Clients(string ns, string userId = null)
        {
            lock (_gate) return _clients.Where(c => c.Namespace == ns && (userId == null || c.UserId == userId)).ToList();
        }

        /// <summary>Emits to every socket the user has open on the namespace; answers how many there were.</summary>
        public int EmitToUser(string userId, string ns, string evt, object data)
        {
            var to = Clients(ns, userId);
            foreach (var c in to) _ = c.Emit(evt, data);
            return to.Count;
        }

        // ------------------------------------------------------------------ wire

        static string Prefix(string ns) => ns == "/" ? "" : ns + ",";

        internal static string EventPacket(string ns, int? ackId, string evt, object data)
        {
            return "42" + Prefix(ns) + ackId + JsonSerializer.Serialize(new object[] { evt, data }, Web);
        }

        public void Map(WebApplication app)
        {
            app.Map("/socket.io/", async (HttpContext ctx) =>
            {
                // Only Engine.IO v4 over WebSocket is accepted here, and any other request gets a
                // 400 with code 0; a socket.io server by default also serves HTTP long-polling and
                // lets it upgrade to WebSocket.
                if (!ctx.WebSockets.IsWebSocketRequest || ctx.Request.Query["EIO"] != "4" || ctx.Request.Query["transport"] != "websocket")
                {
                    ctx.Response.StatusCode = 400;
                    await ctx.Response.WriteAsJsonAsync(new { code = 0, message = "Transport unknown" });
                    return;
                }
                using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
                await new Connection(this, ws).Run(ctx.RequestAborted);
            });
        }

        /// <summary>One WebSocket: Engine.IO framing and pings, socket.io packets for any number of namespaces.</summary>
        internal sealed class Connection
        {
            readonly SocketIoServer _server;
            readonly WebSocket _ws;
            readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
            readonly Dictionary<string, SocketClient> _joined = new Dictionary<string, SocketClient>();
            readonly Dictionary<int, TaskCompletionSource<JsonNode>> _acks = new Dictionary<int, TaskCompletionSource<JsonNode>>();
            readonly Channel<(Space space, SocketClient client, int? ackId, string evt, JsonNode data)> _events =
                Channel.CreateUnbounded<(Space, SocketClient, int?, string, JsonNode)>();
            int _nextAck;
            long _lastPong;

            public Connection(SocketIoServer server, WebSocket ws)
            {
                _server = server;
                _ws = ws;
            }

            public async Task Send(string text)
            {
                await _sendLock.WaitAsync();
                try
                {
                    if (_ws.State == WebSocketState.Open)
                        await _ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException) { }
                finally { _sendLock.Release(); }
            }

            public async Task<JsonNode> EmitWithAck(SocketClient client, string evt, object data, TimeSpan timeout)
            {
                var done = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
                int id;
                lock (_acks) { id = _nextAck++; _acks[id] = done; }
                await Send(EventPacket(client.Namespace, id, evt, data));
                var first = await Task.WhenAny(done.Task, Task.Delay(timeout));
                lock (_acks) _acks.Remove(id);
                return first == done.Task ? done.Task.Result : null;
            }

            public async Task Run(CancellationToken aborted)
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(aborted);
                await Send("0" + JsonSerializer.Serialize(new
                {
                    sid = Http.NewId(10), upgrades = Array.Empty<string>(), pingInterval = PingIntervalMs,
                    pingTimeout = PingTimeoutMs, maxPayload = 1000000,
                }));
                var pinger = Ping(cts.Token);
                var worker = Work();
                try { await Receive(cts.Token); }
                catch (Exception e) when (e is WebSocketException || e is OperationCanceledException) { }
                finally
                {
                    cts.Cancel();
                    _events.Writer.TryComplete();
                    foreach (var c in _joined.Values.ToList()) Leave(c);
                    lock (_acks) foreach (var a in _acks.Values) a.TrySetResult(null);
                }
                await Task.WhenAll(pinger, worker);
            }

            /// <summary>Pings every interval; a ping the client has not answered by the next one ends the link.</summary>
            async Task Ping(CancellationToken ct)
            {
                long sent = 0;
                try
                {
                    while (true)
                    {
                        await Task.Delay(PingIntervalMs, ct);
                        // A missing pong is noticed only at the next tick, a full ping interval
                        // (25 s) after the ping was sent, whereas Engine.IO closes the link once
                        // pingTimeout (20 s) passes without a pong.
                        if (sent != 0 && Interlocked.Read(ref _lastPong) < sent)
                        {
                            _ws.Abort();
                            return;
                        }
                        sent = DateTime.UtcNow.Ticks;
                        await Send("2");
                    }
                }
                catch (OperationCanceledException) { }
            }

            async Task Receive(CancellationToken ct)
            {
                var buffer = new byte[16384];
                var message = new MemoryStream();
                while (_ws.State == WebSocketState.Open)
                {
                    message.SetLength(0);
                    WebSocketReceiveResult r;
                    do
                    {
                        r = await _ws.ReceiveAsync(buffer, ct);
                        if (r.MessageType == WebSocketMessageType.Close)
                        {
                            await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                            return;
                        }
                        message.Write(buffer, 0, r.Count);
                    } while (!r.EndOfMessage);
                    var frame = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    if (frame.Length == 0) continue;
                    switch (frame[0])
                    {
                        case '1': return;
                        case '2': await Send("3"); break;
                        case '3': Interlocked.Exchange(ref _lastPong, DateTime.UtcNow.Ticks); break;
                        case '4': await Packet(frame.Substring(1)); break;
                    }
                }
            }

            /// <summary>A socket.io packet: type, optional "/ns,", optional ack id, JSON.</summary>
            async Task Packet(string p)
            {
                if (p.Length == 0) return;
                char type = p[0];
                int i = 1;
                string ns = "/";
                if (i < p.Length && p[i] == '/')
                {
                    int comma = p.IndexOf(',', i);
                    ns = comma < 0 ? p.Substring(i) : p.Substring(i, comma - i);
                    i = comma < 0 ? p.Length : comma + 1;
                }
                int start = i;
                while (i < p.Length && char.IsDigit(p[i])) i++;
                int? ackId = i > start ? int.Parse(p.Substring(start, i - start)) : null;
                JsonNode json = null;
                if (i < p.Length)
                {
                    try { json = JsonNode.Parse(p.Substring(i)); }
                    catch (JsonException) { return; }
                }

                // Only connect, disconnect, event and ack packets are handled here; binary event
                // and binary ack packets (types 5 and 6) are dropped, unlike socket.io, which
                // reassembles their attachments.
                switch (type)
                {
                    case '0': await Join(ns, json as JsonObject ?? new JsonObject()); break;
                    case '1':
                        if (_joined.TryGetValue(ns, out var leaving)) Leave(leaving);
                        break;
                    case '2':
                        if (_joined.TryGetValue(ns, out var client) && json is JsonArray arr && arr.Count > 0)
                        {
                            Space space;
                            lock (_server._gate) space = _server._spaces[ns];
                            await _events.Writer.WriteAsync((space, client, ackId, arr[0]?.ToString(), arr.Count > 1 ? arr[1] : null));
                        }
                        break;
                    case '3':
                        TaskCompletionSource<JsonNode> waiting = null;
                        lock (_acks)
                            if (ackId.HasValue && _acks.Remove(ackId.Value, out waiting)) { }
                        waiting?.TrySetResult(json is JsonArray a && a.Count > 0 ? a[0] : null);
                        break;
                }
            }

            async Task Join(string ns, JsonObject auth)
            {
                Space space;
                lock (_server._gate) _server._spaces.TryGetValue(ns, out space);
                if (space == null)
                {
                    await Send("44" + Prefix(ns) + "{\"message\":\"Invalid namespace\"}");
                    return;
                }
                var userId = space.Authorize(auth);
                if (userId == null)
                {
                    await Send("44" + Prefix(ns) + "{\"message\":\"invalidToken\"}");
                    return;
                }
                if (_joined.TryGetValue(ns, out var old)) Leave(old);
                var client = new SocketClient { Connection = this, Sid = Http.NewId(10), Namespace = ns, UserId = userId, Auth = auth };
                _joined[ns] = client;
                lock (_server._gate) _server._clients.Add(client);
                await Send("40" + Prefix(ns) + JsonSerializer.Serialize(new { sid = client.Sid }));
                space.Connected?.Invoke(client);
            }

            void Leave(SocketClient client)
            {
                _joined.Remove(client.Namespace);
                Space space;
                lock (_server._gate)
                {
                    _server._clients.Remove(client);
                    space = _server._spaces[client.Namespace];
                }
                space.Disconnected?.Invoke(client);
            }

            /// <summary>Runs events one after another in arrival order and answers their acks.</summary>
            async Task Work()
            {
                // Events from one connection wait for the previous handler to finish, unlike
                // socket.io, which starts each listener as its event arrives so that async
                // handlers can overlap.
                await foreach (var (space, client, ackId, evt, data) in _events.Reader.ReadAllAsync())
                {
                    Handler handler;
                    lock (_server._gate) space.Events.TryGetValue(evt ?? "", out handler);
                    object answer;
                    if (handler == null)
                    {
                        Console.WriteLine("[socket] " + client.Namespace + " has no handler for " + evt);
                        // An event with no handler still gets an ack carrying a NOT_IMPLEMENTED
                        // answer when one was asked for; in socket.io an event nobody listens to
                        // is ignored and its ack is never sent.
                        answer = new { success = false, key = "NOT_IMPLEMENTED", message = evt + " is not served" };
                    }
                    else
                    {
                        try { answer = await handler(client, data); }
                        catch (Exception e)
                        {
                            Console.WriteLine("[socket] " + client.Namespace + " " + evt + ": " + e);
                            answer = new { success = false, key = "SERVER_ERROR", message = e.Message };
                        }
                    }
                    if (ackId.HasValue)
                        await Send("43" + Prefix(client.Namespace) + ackId + (answer == null ? "[]" : JsonSerializer.Serialize(new[] { answer }, Web)));
                }
            }
        }
    }
}
