/*
 * Keeps one client-side picture of an online Bint match in step with the server. A session is
 * built from the first view that a join or a watch returns. It then listens to the socket's raw
 * views, drops those for another match or another channel kind, and parses the rest into a
 * BintOnlineUpdate plus seat profiles. Updated is raised only once Attach has been called. Moves,
 * resume and leaving all go through the same socket, and a spectator session parks the room's next
 * match view for the scene, which then calls Follow. ConnectionWatch stands apart: fed each frame
 * with whether the link is up, it picks hidden, reconnecting or a short back notice.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Fenverel.Bint;
using Fenverel.Core.Json;
using Fenverel.Domain.Bint;
using Fenverel.Shell.Data;
using UnityEngine;

namespace Fenverel.Online
{
    /// An online Bint match, for the scene that plays it (§1.17.4 Game III — the same
    /// BintTable/BintHud the local match uses, its @ref LocalBintSession replaced by a
    /// @ref BintOnline of this session). The server deals and resolves every reveal; the
    /// engine only asks (§5.3). Frames arrive the instant the match starts — the one the
    /// deal already rang (§4.6.3) among them — and wait their turn inside the socket: the
    /// scene's session is usually not up yet, so @ref First carries the deal.
    public sealed class BintOnlineSession : IBintOnline
    {
        /// <summary>
        /// Room-leaving callback from the creator; it is null for a fixture, so every call goes
        /// through ?.Invoke.
        /// </summary>
        readonly Action _leaveRoom;
        /// <summary>
        /// Starts as First and is replaced only when a later view parses, so a malformed frame
        /// leaves the last good update in place.
        /// </summary>
        BintOnlineUpdate _latest;
        /// <summary>
        /// Set by Attach; until then OnRaw still parses and stores views but raises Updated for
        /// none of them.
        /// </summary>
        bool _attached;
        /// <summary>
        /// Once Close sets this, every handler returns early and Send drops its callback, so a late
        /// ack or view never reaches the scene.
        /// </summary>
        bool _closed;

        /// <summary>
        /// Indexed by seat number with length view.N; a seat the rail does not list stays null.
        /// </summary>
        Fenverel.Table.SeatProfile[] _cast;

        /// <summary>
        /// Built from every field that shapes a seat's profile and compared in OnRaw, so
        /// CastChanged fires only when one of them really changed, not on every view.
        /// </summary>
        string _castKey;

        /// <summary>
        /// Seconds of real time that FirstSpectatorView waits for a pushed view after an ack that
        /// carried no usable one.
        /// </summary>
        const float FirstViewWait = 10f;

        public string MatchId { get; }
        public string RoomId { get; private set; }
        public BintOnlineUpdate First { get; }

        public Fenverel.Table.SeatProfile[] Cast => _cast;

        public bool Spectator { get; }

        public bool IsClosed => _closed;
        public BintOnlineUpdate Latest => _latest;
        public event Action<BintOnlineUpdate> Updated;

        /// The rail's seats, as the last view listed them.
        public IReadOnlyList<OnlineSeat> Players { get; private set; } = new List<OnlineSeat>();

        public IReadOnlyList<OnlineWaiter> Waiting { get; private set; } = new List<OnlineWaiter>();

        /// <summary>
        /// Parses the first view before anything listens; a malformed view throws out of here, and
        /// Join and Watch turn that into MALFORMED_VIEW. RoomId comes from the caller's object
        /// initializer, after this body runs.
        /// </summary>
        BintOnlineSession(Dictionary<string, object> first, Action leaveRoom, bool spectator = false)
        {
            MatchId = JsonRead.Str(first, "matchId");
            _leaveRoom = leaveRoom;
            Spectator = spectator;
            First = Parse(first, out var cast, out _castKey);
            _latest = First;
            _cast = cast;
            ReadSeats(first);
        }

        /// <summary>
        /// Both lists are replaced wholesale on every view, so a seat missing from a later view
        /// drops off the rail.
        /// </summary>
        void ReadSeats(Dictionary<string, object> raw)
        {
            Players = SeatsFrom(JsonRead.List(raw, "players"));
            Waiting = OnlineView.WaitersFrom(JsonRead.List(raw, "waiting"));
        }

        /// <summary>
        /// Entries that are not objects or carry no seat field are skipped; a missing list gives an
        /// empty rail rather than null.
        /// </summary>
        static List<OnlineSeat> SeatsFrom(List<object> raw)
        {
            var players = new List<OnlineSeat>();
            if (raw == null)
                return players;
            foreach (var e in raw)
            {
                if (!(e is Dictionary<string, object> p) || !p.ContainsKey("seat"))
                    continue;
                players.Add(new OnlineSeat
                {
                    Seat = JsonRead.Int(p, "seat"),
                    UserId = JsonRead.Str(p, "userId"),
                    Name = JsonRead.Str(p, "name", ""),
                    IsBot = JsonRead.Bool(p, "isBot"),
                    Away = JsonRead.Bool(p, "away"),
                });
            }
            return players;
        }

        /// Spectating is the same view channel (§4.6.4) with no rail — and no seat, so no kick
        /// is registered (§2.9): a player's match.lost would drop them back to their own
        /// table, and the watched one has no end key at all but its own first view.
        public static async Awaitable<(BintOnlineSession session, string key)> Watch(
            string roomId, string matchId, Action leaveRoom)
        {
            // A null view means the ack failed or no view came in time, and key then says which.
            var (view, key) = await FirstSpectatorView(roomId, matchId);
            if (view == null)
                return (null, key);
            try
            {
                // Listen runs only after the constructor succeeded, so a malformed view leaves no
                // handler registered on the socket.
                var session = new BintOnlineSession(view, leaveRoom, spectator: true) { RoomId = roomId };
                session.Listen();
                return (session, null);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Bint] first spectator view malformed: {e.Message}");
                return (null, "MALFORMED_VIEW");
            }
        }

        /// <summary>
        /// A view counts only if it is spectator-flagged, for Bint, and carries a state object.
        /// When matchId is given the view must also be for that match; a null matchId accepts any
        /// such view.
        /// </summary>
        static bool IsWatched(Dictionary<string, object> raw, string matchId) =>
            raw != null
            && RoomWire.IsSpectatorView(raw)
            && JsonRead.Str(raw, "game") == "bint"
            && JsonRead.Obj(raw, "state") is Dictionary<string, object>
            && (matchId == null || JsonRead.Str(raw, "matchId") == matchId);

        /// The watch's first view: the spectate ack's own, or the first pushed one for this
        /// match, waited for a while after the ack.
        static async Awaitable<(Dictionary<string, object> view, string key)> FirstSpectatorView(
            string roomId, string matchId)
        {
            // The open ack can lose to the push of its own view (§1.7.3): whichever shows up
            // first is the feed.
            Dictionary<string, object> pushed = null;
            // Registered before the spectate request goes out, so a push that beats the ack is
            // still caught; only the first matching view is kept.
            Action<Dictionary<string, object>> onView = v =>
            {
                if (pushed == null && IsWatched(v, matchId))
                    pushed = v;
            };
            GameSocket.RawViewReceived += onView;
            try
            {
                var ack = await GameSocket.Spectate(roomId);
                if (!ack.Ok)
                    return (null, ack.Key);
                // The ack may carry the view under a view key or be the view itself.
                var raw = JsonRead.Obj(ack.Data, "view") ?? ack.Data;
                // As a side effect of opening the watch, the ack's spectator list, when present,
                // is applied to the room's shared spectator record.
                var spectators = RoomWire.Spectators(ack.Data, roomId);
                if (spectators != null)
                    RoomSpectators.Apply(roomId, spectators);
                if (IsWatched(raw, matchId))
                    return (raw, null);
                // Polls once per frame. For example, an ack at t=3 keeps waiting until t=13 and
                // then gives up with NO_VIEW.
                var until = Time.realtimeSinceStartup + FirstViewWait;
                while (pushed == null && Time.realtimeSinceStartup < until)
                    await Awaitable.NextFrameAsync();
                return pushed != null
                    ? (pushed, null)
                    : (null, "NO_VIEW");
            }
            finally
            {
                // Runs on the early returns and on a throw from Spectate too, so the lambda never
                // outlives this wait.
                GameSocket.RawViewReceived -= onView;
            }
        }

        /// <summary>
        /// A spectator listens for room events and a player for match loss, never both; Close
        /// undoes exactly the pair chosen here.
        /// </summary>
        void Listen()
        {
            GameSocket.RawViewReceived += OnRaw;
            // A spectator follows the room onto its next match (§4.6.3).
            if (Spectator)
            {
                GameSocket.RoomEvent += OnRoomEvent;
                return;
            }
            // Our seat pulled off (§2.9.2).
            GameSocket.MatchLost += OnMatchLost;
        }

        /// The next match's opening view, parked by the OnRoomEvent path for the scene to
        /// pick up (§1.17.4).
        public Dictionary<string, object> PendingNext { get; private set; }

        /// A room starting its next match (§4.6.3): theirs to hand the feed to, with the
        /// next match's opening view.
        public event Action<Dictionary<string, object>> NextMatch;

        /// <summary>
        /// Only a matchStarted for this room with a new, non-null match id goes on. The await can
        /// span many frames, so closed and handed-over are checked again after it, as is the view's
        /// own match id. As an async void, it catches and logs its own exceptions.
        /// </summary>
        async void OnRoomEvent(string roomId, string evt, string matchId)
        {
            if (_closed || roomId != RoomId || evt != "matchStarted"
                || matchId == null || matchId == MatchId)
                return;
            try
            {
                var first = (await FirstSpectatorView(RoomId, matchId)).view;
                if (_closed || _handedOver || first == null
                    || JsonRead.Str(first, "matchId") == MatchId)
                    return;
                PendingNext = first;
                NextMatch?.Invoke(first);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Spectate] next bint match: {e.Message}");
            }
        }

        /// The next match's session, on one of its views (§1.17.4): this slot is handed over
        /// without a close, and the new session listens to its real match.
        bool _handedOver;
        bool _left;

        /// <summary>
        /// Setting _handedOver stops a still-running OnRoomEvent from raising NextMatch again.
        /// Setting _left makes this session's later Close skip the leave-room callback, so the new
        /// session, which shares the callback and room id, keeps the room.
        /// </summary>
        public BintOnlineSession Follow(Dictionary<string, object> raw)
        {
            _handedOver = true;
            PendingNext = null;
            _left = true;                                             // the next open re-armed the seat (§1.18.1)
            var next = new BintOnlineSession(raw, _leaveRoom, spectator: true) { RoomId = RoomId };
            next.Listen();
            return next;
        }

        /// A spectator who just became a player keeps this slot: its own teardown must not
        /// leave the room the match is riding.
        public void Seated() => _left = true;

        /// A fixture session on a recording (§0.3.3): no socket, no slot — just the
        /// spectator view's right to read.
        public static BintOnlineSession SpectatorFixture(Dictionary<string, object> view, string roomId) =>
            new BintOnlineSession(view, null, spectator: true) { RoomId = roomId };

        /// <summary>
        /// Runs a view through the same match, channel and parse filters as a view pushed by the
        /// socket.
        /// </summary>
        public void Deliver(Dictionary<string, object> raw) => OnRaw(raw);

        public static async Awaitable<(BintOnlineSession session, string key)> Join(
            string matchId, string roomId, Action leaveRoom)
        {
            // A null view with no key is still a failure, reported as REFUSED.
            var (raw, key) = await GameSocket.JoinMatchRaw(matchId);
            if (raw == null)
                return (null, key ?? "REFUSED");
            // A malformed view must not bounce the player home as a server error (§2.9.4).
            try
            {
                var session = new BintOnlineSession(raw, leaveRoom) { RoomId = roomId };
                session.Listen();
                // Recorded only after the session is built and listening, so a malformed first
                // view never marks the match as seated.
                LiveMatch.NoteSeated(session.MatchId);
                return (session, null);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Bint] first view malformed: {e.Message}");
                return (null, "MALFORMED_VIEW");
            }
        }

        /// The match was collapsed under the player (§2.9.2); the key says why.
        public event Action<string> Lost;

        /// <summary>
        /// The match is noted done before Lost is raised. A throw from a Lost handler is logged and
        /// never propagates back into the socket's dispatch.
        /// </summary>
        void OnMatchLost(string matchId, string key)
        {
            if (_closed || matchId != MatchId)
                return;
            LiveMatch.NoteDone(MatchId);
            try { Lost?.Invoke(key); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// When _latest is still First, no event is raised, since First is exposed for the scene to
        /// read directly.
        /// </summary>
        public void Attach()
        {
            _attached = true;
            if (!ReferenceEquals(_latest, First))
                Updated?.Invoke(_latest);
        }

        void OnRaw(Dictionary<string, object> raw)
        {
            // Views for any other match are ignored, including ones that arrive after Close.
            if (_closed || JsonRead.Str(raw, "matchId") != MatchId)
                return;
            // Only this session's own kind of channel (§4.6.4): a player's are never
            // flagged, and a spectator must not be handed a player's flavour.
            if (RoomWire.IsSpectatorView(raw) != Spectator)
                return;
            BintOnlineUpdate update;
            Table.SeatProfile[] cast;
            string ck;
            try
            {
                // Parsing comes before any field is written, so a throw leaves _latest, the seats
                // and the cast as they were.
                update = Parse(raw, out cast, out ck);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Bint] view malformed: {e.Message}");
                return;         // keep the last good frame
            }
            _latest = update;
            ReadSeats(raw);
            // Only a player's session marks a finished match as done; a spectator never touches
            // LiveMatch here.
            if (!Spectator && update.View != null && update.View.Phase == BintPhase.GameOver)
                LiveMatch.NoteDone(MatchId);
            // The seat profiles moved (§3.1): the feed is told.
            if (ck != _castKey) { _castKey = ck; _cast = cast; CastChanged?.Invoke(); }
            // Without Attach, the update is stored in _latest and Attach replays it later.
            if (_attached)
                Updated?.Invoke(update);
        }

        /// One view → the wire numbers.
        static BintOnlineUpdate Parse(Dictionary<string, object> raw, out Table.SeatProfile[] cast,
            out string castKey)
        {
            // The state object becomes the domain view, and the rail gives per-seat flags and
            // profiles. PlayerSeats keeps rail order, with -1 for an entry without a seat. A seat
            // outside 0..N-1 is kept in PlayerSeats but sets no flag or profile. With N=4, a rail
            // of [{seat:2}, {name only}, {seat:7}] gives PlayerSeats [2,-1,7] and touches only
            // index 2 of auto, away and cast.
            var stateRaw = JsonRead.Obj(raw, "state");
            var view = BintView.FromJson(OnlineView.ToDomain(stateRaw));
            var rail = JsonRead.List(raw, "players") ?? new List<object>();
            var playerSeats = new int[rail.Count];
            var auto = new bool[view.N];
            var away = new bool[view.N];
            cast = new Table.SeatProfile[view.N];
            var key = new StringBuilder();
            for (var i = 0; i < rail.Count; i++)
            {
                playerSeats[i] = -1;
                if (!(rail[i] is Dictionary<string, object> p) || !p.ContainsKey("seat"))
                    continue;
                var s = JsonRead.Int(p, "seat");
                playerSeats[i] = s;
                if (s < 0 || s >= view.N)
                    continue;
                auto[s] = JsonRead.Bool(p, "auto");
                away[s] = JsonRead.Bool(p, "away");
                // A bot's cast is its key, name and avatar.
                if (JsonRead.Bool(p, "isBot"))
                {
                    var botKey = JsonRead.Str(p, "botKey");
                    cast[s] = Table.SeatCast.Computer(botKey, JsonRead.Str(p, "name", ""),
                        JsonRead.Str(p, "avatarId"));
                    // A bot's key part holds only its seat and bot key, so a change to its name or
                    // avatar alone raises no CastChanged.
                    key.Append(s).Append("|bot|").Append(botKey).Append(';');
                    continue;
                }
                var nm = JsonRead.Str(p, "name", "");
                var av = JsonRead.Str(p, "avatarId");
                // An avatar id the catalog cannot draw is replaced by the fixed id, and the cast
                // key records the replacement, not the wire value.
                var drawable = AvatarCatalog.IsDrawable(av) ? av : "p_free_01";
                var female = AvatarCatalog.IsFemale(drawable);
                // A level that is absent or null stays null rather than becoming 0.
                int? rec = p.TryGetValue("level", out var lv) && lv != null ? JsonRead.Int(p, "level") : null;
                var pro = JsonRead.Bool(p, "vip") || JsonRead.Bool(p, "subscriber");
                // The wire title counts from 1, so a value of 3 becomes 2. A value of 0, a
                // negative value, or an absent or null field gives no title.
                int? title = p.TryGetValue("title", out var tv) && tv != null && JsonRead.Int(p, "title") >= 1
                    ? JsonRead.Int(p, "title") - 1 : null;
                var champ = JsonRead.Bool(p, "champion");
                cast[s] = new Table.SeatProfile("players.me", drawable, female,
                    string.IsNullOrEmpty(nm) ? null : nm, rec, vip: pro, title: title, champion: champ);
                key.Append(s).Append('|').Append(nm).Append('|').Append(drawable).Append('|')
                    .Append(rec).Append('|').Append(title).Append('|').Append(pro).Append('|')
                    .Append(champ).Append(';');
            }
            castKey = key.ToString();
            var secondsLeft = DeadlineLeft(raw);
            return new BintOnlineUpdate
            {
                View = view,
                Auto = view.Me >= 0 && view.Me < auto.Length && auto[view.Me],
                SecondsLeft = secondsLeft,
                TurnSeconds = raw.TryGetValue("turnSeconds", out var tsv) && tsv != null && JsonRead.Int(raw, "turnSeconds", 0) > 0
                    ? JsonRead.Int(raw, "turnSeconds", 0) : -1,
                AutoSeats = auto,
                AwaySeats = away,
                Competition = Tournaments.MatchCompetition.FromView(raw),
                PlayerSeats = playerSeats,
            };
        }

        /// <summary>
        /// Returns -1 when the server clock can give no deadline for this view.
        /// </summary>
        static double DeadlineLeft(Dictionary<string, object> raw)
        {
            var left = ServerClock.Shared.SecondsLeft(raw, ServerClock.LocalMs,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            return left ?? -1;
        }

        /// One of the player's moves (§1.7.3): the wire body goes up, the server's ack
        /// judges; `done(null)` is the ack's "moved", else the stable key (§5.4).
        public async void Send(BintMove move, Action<string> done)
        {
            // A spectator gets a refusal key at once, without touching the socket.
            if (Spectator)
            {
                done?.Invoke("SPECTATOR_CANNOT_PLAY");
                return;
            }
            string key;
            try
            {
                // Any throw from the socket call is reported as INTERNAL, so done always gets a
                // key unless the session closed meanwhile.
                key = await GameSocket.MoveRaw(MatchId, Encode(move));
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                key = "INTERNAL";
            }
            // After Close, the callback is dropped without being invoked.
            if (_closed)
                return;
            done?.Invoke(key);
        }

        public static Dictionary<string, object> Encode(BintMove move)
        {
            // Each kind maps to a type tag plus at most one payload field. Any kind not listed,
            // Next among them, is sent as next.
            switch (move.Kind)
            {
                case BintMoveKind.Pass:
                    // Copies move.Cards one by one into a new List<object> of the same length.
                    var cards = new List<object>(move.Cards.Length);
                    foreach (var c in move.Cards) cards.Add(c);
                    return new Dictionary<string, object> { { "type", "pass" }, { "cards", cards } };
                case BintMoveKind.Reveal:
                    return new Dictionary<string, object> { { "type", "reveal" }, { "card", move.Card } };
                case BintMoveKind.Minus:
                    return new Dictionary<string, object> { { "type", "minus" } };
                case BintMoveKind.Ready:
                    return new Dictionary<string, object> { { "type", "ready" } };
                case BintMoveKind.Play:
                    return new Dictionary<string, object> { { "type", "play" }, { "card", move.Card } };
                case BintMoveKind.Sawa:
                    return new Dictionary<string, object> { { "type", "sawa" } };
                default:
                    return new Dictionary<string, object> { { "type", "next" } };
            }
        }

        /// "Back to playing" (§2.9.7) — the resume ack is the truth; the view rides it.
        public async void ResumeControl()
        {
            if (Spectator)
                return;
            try
            {
                var ack = await GameSocket.Resume(MatchId);
                // Only the COMPETITION_SEAT_LOST refusal is passed on; other refusals end
                // silently. A successful ack with data is then fed through OnRaw, so it passes the
                // same filters as a pushed view.
                if (!_closed && !ack.Ok && ack.Key == "COMPETITION_SEAT_LOST")
                    ResumeRefused?.Invoke(ack.Key);                // §1.18.1.1: the seat is off the air
                if (_closed || !ack.Ok || ack.Data == null)
                    return;
                OnRaw(ack.Data);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return;
            }
        }

        /// The room's collapsed seat is gone (§1.18.1.1): back to the lobby.
        public event Action<string> ResumeRefused;

        /// The seat profiles changed; read @ref Cast again.
        public event Action CastChanged;

        /// Leaves the room: a spectator only once, a player after noting the match done.
        public void LeaveRoom()
        {
            // A spectator invokes the callback at most once. A player notes the match done and
            // invokes the callback on every call.
            if (Spectator)
            {
                if (_left)
                    return;                                            // re-seated: the match owns the slot now
                _left = true;
            }
            else
                LiveMatch.NoteDone(MatchId);
            _leaveRoom?.Invoke();
        }

        /// <summary>
        /// Calling it twice does nothing the second time. _closed is set first so handlers still in
        /// flight stop. A spectator leaves the room through LeaveRoom, which does nothing after
        /// Follow or Seated. A player tells the server it left the match but does not call the
        /// leave-room callback here.
        /// </summary>
        public void Close()
        {
            if (_closed)
                return;
            _closed = true;
            GameSocket.RawViewReceived -= OnRaw;
            if (Spectator)
            {
                GameSocket.RoomEvent -= OnRoomEvent;
                LeaveRoom();
                return;
            }
            GameSocket.MatchLost -= OnMatchLost;
            // Tell the server the player has left the match (§2.9.9).
            GameSocket.LeaveMatch(MatchId);
        }
    }

    /// The link watcher: a grace before the blocking "Reconnecting…" appears, and a short
    /// "back" notice once the link is up again after it was shown.
    public sealed class ConnectionWatch
    {
        public const float ShowAfter = 1.2f;
        public const float BackFor = 1.6f;
        /// <summary>
        /// When the current outage began; null while the link is up.
        /// </summary>
        double? _downSince;
        /// <summary>
        /// Whether Reconnecting was shown during the current outage, which decides if its end
        /// raises the back notice.
        /// </summary>
        bool _shown;
        /// <summary>
        /// Starts at negative infinity so Back is never shown before a first restoration.
        /// </summary>
        double _backUntil = double.NegativeInfinity;

        public enum Look { Hidden, Reconnecting, Back }

        public Look Current { get; private set; } = Look.Hidden;

        /// One step, driven each frame with whether the link is up.
        public Look Step(bool up, double now)
        {
            // Cleared on every call so RestoredNow lasts one step. For example, down at 0.0 and
            // 1.0 stays Hidden, and down at 1.3 shows Reconnecting. Up at 2.0 returns Back until
            // 3.6, then Hidden. An outage under 1.2 s shows nothing and raises no restored edge.
            RestoredNow = false;
            if (!up)
            {
                // Only the first down step of an outage records its start.
                _downSince ??= now;
                // Once shown, Reconnecting holds for the rest of the outage. Before the threshold,
                // Current keeps its previous look, so a Back notice still showing carries on
                // through a brief new drop.
                if (_shown || now - _downSince.Value >= ShowAfter)
                {
                    _shown = true;
                    Current = Look.Reconnecting;
                }
                return Current;
            }
            _downSince = null;
            if (_shown)
            {                                           // the restoration notification
                _shown = false;
                RestoredNow = true;
                _backUntil = now + BackFor;
            }
            Current = now < _backUntil ? Look.Back : Look.Hidden;
            return Current;
        }

        /// The one-frame rising edge of the link coming back.
        public bool RestoredNow { get; private set; }
    }
}
