/*
 * Shares one server subscription per tournament among all screens open on it and passes its events
 * on. Watch records a handler and emits the watch event for a tournament's first handler; Stop
 * emits the unwatch when its last handler leaves. Server events reach that tournament's handlers
 * through OnChanged and the Notice event through OnNotice, and both ignore tournaments nobody
 * watches.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using UnityEngine;

namespace Fenverel.Tournaments
{
    // One subscription per tournament, shared by every screen that is open on it.
    //
    // Unless a shared socket is set, an own socket is opened with the first watcher and closed
    // after the last one leaves. Every watch is sent again when the socket reconnects.
    public static class CompetitionWatch
    {
        public const string EvtWatch    = "watchTournament";
        public const string EvtUnwatch  = "unwatchTournament";
        public const string EvtChanged  = "tournamentChanged";
        public const string EvtNotice   = "competitionNotice";
        static SocketIo _own;
        public static SocketIo Shared;
        /// <summary>
        /// Once Shared is set, it is used in place of the own socket.
        /// </summary>
        static SocketIo Socket => Shared ?? _own;
        static readonly Dictionary<string, List<Action>> Watchers = new();
        public static event Action<CompetitionNotice> Notice;

        public static IDisposable Watch(string id, Action onChanged)
        {
            if (string.IsNullOrEmpty(id) || onChanged == null) return new Ticket(null, null);
            if (!Watchers.TryGetValue(id, out var list)) Watchers[id] = list = new List<Action>();
            list.Add(onChanged);
            Ensure();
            // When the own socket isn't connected yet, Rewatch sends this on connect instead.
            if (list.Count == 1 && Socket.Connected) Socket.Emit(EvtWatch, Body(id));
            return new Ticket(id, onChanged);
        }

        static Dictionary<string, object> Body(string id) => new() { ["tournamentId"] = id };
        static void Ensure()
        {
            // This reconnects the own socket after Stop disconnected it; a Shared socket is never
            // connected or disconnected here.
            if (Socket != null) { if (Socket == _own) _own.Connect(); return; }
            _own = new SocketIo(ApiConfig.BaseUrl, "/game", Auth);
            _own.On(EvtChanged, OnChanged);
            _own.On(EvtNotice, OnNotice);
            // Only the own socket gets these handlers. On every connect, Rewatch resends each
            // tournament still in Watchers.
            _own.OnConnected += Rewatch;
            _own.Connect();
        }
        static async Awaitable<Dictionary<string, object>> Auth() =>
            new() { ["token"] = Tokens.Access ?? "" };
        static void Rewatch()
        {
            foreach (var id in Watchers.Keys) Socket.Emit(EvtWatch, Body(id));
        }

        public static void OnChanged(object payload)
        {
            var id = JsonRead.Str(payload as Dictionary<string, object>, "tournamentId");
            if (id == null || !Watchers.TryGetValue(id, out var list)) return;
            // Handlers run from a copy so one can dispose its ticket mid-loop, and a handler that
            // throws is logged without stopping the rest.
            foreach (var a in list.ToArray())
                try   { a(); }
                catch (Exception e) { Debug.LogWarning($"[CompetitionWatch] {e.Message}"); }
        }
        public static void OnNotice(object payload)
        {
            var n = CompetitionNotice.FromJson(payload);
            if (n == null || !Watchers.ContainsKey(n.TournamentId)) return;
            try   { Notice?.Invoke(n); }
            catch (Exception e) { Debug.LogWarning($"[CompetitionWatch] notice: {e.Message}"); }
        }
        /// <summary>
        /// Unlike OnNotice, this raises Notice whether or not the tournament is watched.
        /// </summary>
        public static void Deliver(CompetitionNotice n) { if (n != null) Notice?.Invoke(n); }
        public static bool Watching(string id) => id != null && Watchers.ContainsKey(id);

        static void Stop(string id, Action onChanged)
        {
            if (!Watchers.TryGetValue(id, out var list)) return;
            list.Remove(onChanged);
            if (list.Count > 0) return;
            Watchers.Remove(id);
            var sock = Socket;
            // Only the last handler for a tournament triggers the unwatch, and it is skipped while
            // offline.
            if (sock != null && sock.Connected) sock.Emit(EvtUnwatch, Body(id));
            // Example: two tournaments are watched on the own socket. Disposing the first leaves
            // the socket open, and disposing the second disconnects it.
            if (Watchers.Count == 0 && _own != null && sock == _own) _own.Disconnect();
        }

        sealed class Ticket : IDisposable
        {
            string _id; Action _action;
            public Ticket(string id, Action action) { _id = id; _action = action; }
            public void Dispose()
            {
                // A second Dispose, or one on a ticket for an empty id, returns here.
                if (_id == null) return;
                Stop(_id, _action);
                _id = null; _action = null;
            }
        }
    }
}
