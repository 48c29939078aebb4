/*
 * Keeps one online match table in step with the server by listening to the static GameSocket view,
 * match-lost and room events. OnlineView frames pass through filters for role, match id and
 * staleness, then update the seat list, the cast table and the waiters. They are then pushed into
 * the attached TableController, and subscribers are notified. Player sessions forward moves and
 * resume after a drop. Spectator sessions can hand a newer match's view to NextMatch subscribers,
 * who build a fresh session with Follow. Close must be called to detach the static subscriptions
 * the constructor adds.
 */
using System;
using System.Collections.Generic;
using Fenverel.Domain;
using Fenverel.Domain.Pairs;
using Fenverel.Shell;
using Fenverel.Shell.Data;
using Fenverel.Table;
using UnityEngine;

namespace Fenverel.Online
{
    /// <summary>视图里的一个座位。</summary>
    public sealed class OnlineSeat
    {
        public int Seat;
        public string UserId;
        public string Name;
        public string AvatarId;
        public bool IsBot;
        public bool Away;
        public int? Level;
        public bool Vip;
        public int? Title;
        public bool Champion;
        public bool Auto;
        public bool Ready;
        public string Frame;
        public string BotKey;

        /// <summary>
        /// Compares every field except Auto, Ready and Frame, so a change only to those does not
        /// count as a seat change and does not rebuild the cast.
        /// </summary>
        public bool SameAs(OnlineSeat o)
        {
            return o != null && Seat == o.Seat && UserId == o.UserId && Name == o.Name
                && AvatarId == o.AvatarId && IsBot == o.IsBot && Away == o.Away
                && Level == o.Level && Vip == o.Vip
                && Title == o.Title && Champion == o.Champion && BotKey == o.BotKey;
        }
    }

    /// <summary>视图里的一个候补。</summary>
    public sealed class OnlineWaiter
    {
        public int Seat;
        public string UserId;
        public string Name;
        public string AvatarId;
    }

    /// <summary>
    /// 一局线上牌局的会话：接收视图、交给桌子、转发出牌。
    /// 旁观会话可跟到同一房间的下一局。
    /// </summary>
    public sealed class OnlineMatchSession : IOnlineTable, IRemoteTable, ITeamedTable
    {
        /// <summary>这一局的编号。</summary>
        public readonly string MatchId;
        /// <summary>所在房间：续局、改队、回房间、踢人靠它。本地局为空。</summary>
        public readonly string RoomId;
        /// <summary>
        /// The first frame stays available for FirstState and for Attach, which uses
        /// ReferenceEquals against _latest to tell whether newer frames arrived before the table
        /// existed.
        /// </summary>
        private readonly OnlineView _first;
        private readonly Action _leaveRoom;
        /// <summary>
        /// The newest accepted frame; OnView only replaces it with a frame that Older does not rank
        /// behind it.
        /// </summary>
        private OnlineView _latest;
        private Fenverel.Table.TableController _controller;
        private Fenverel.Table.SeatProfile[] _cast;
        private List<OnlineSeat> _seats;
        // 是否已注销实时推送（退出这局时）。
        private bool _closed;
        // 是否已退过房间（或已入座）：旁观的 LeaveRoom 只做一次。
        private bool _left;
        /// <summary>
        /// In seconds of real time, measured with Time.realtimeSinceStartup, so it keeps counting
        /// while the game's time scale is paused.
        /// </summary>
        private const float FirstViewWait = 10f;
        /// <summary>
        /// Set by Follow; after that HandOver ignores every further next-match view.
        /// </summary>
        private bool _handedOver;
        /// <summary>连续这么多次送不进桌子，就请求一次权威重传。</summary>
        private const int FailuresBeforeResync = 3;
        /// <summary>续局最多试几次。</summary>
        private const int ResumeTries = 3;
        /// <summary>续局失败后，下一次尝试前等这么久。</summary>
        private const float ResumeRetryDelay = 1f;
        /// <summary>
        /// Counts consecutive failed pushes into the table; any successful Receive resets it to
        /// zero.
        /// </summary>
        private int _failures;

        /// <summary>可观察：真容表变了（座位上的人变了）。UI 订此事件原地换头像。</summary>
        public event Action CastChanged;

        /// <summary>候补名单变了。</summary>
        public event Action WaitingChanged;

        /// <summary>这一局是否以旁观打开。</summary>
        public bool Spectator { get; }

        /// <summary>是否为旁观中的候补。</summary>
        public bool Waiter { get; }

        /// <summary>可观察：新视图上来了。订阅者自己判定是不是它这边的桌子。</summary>
        public event Action<OnlineView> ViewApplied;

        /// <summary>可观察：续局时服务端告知座位已失；上层处理。</summary>
        public event Action<string> ResumeRefused;

        /// <summary>最近收到的视图。</summary>
        public OnlineView Latest { get { return _latest; } }

        /// <summary>可观察：服务端已经切到下一局。只有旁观会话会收到它。</summary>
        public event Action<OnlineView> NextMatch;

        /// <summary>
        /// Every instance, fixtures included, subscribes to the static GameSocket events here, so
        /// it keeps receiving frames until Close runs.
        /// </summary>
        private OnlineMatchSession(OnlineView first, string roomId, Action leaveRoom,
            bool spectator = false, bool waiter = false)
        {
            MatchId = first.MatchId;
            RoomId = roomId;
            Spectator = spectator;
            // Waiter 只在旁观时有意义；普通玩家进程里这个标志没有语义。
            Waiter = spectator && waiter;
            _first = first;
            _latest = first;
            _leaveRoom = leaveRoom;
            // The session keeps the first frame's list itself, not a copy; later frames swap in
            // their own lists whole.
            _seats = first.Players;
            Teams = TeamLayout.From(first.Teams);
            _cast = CastFrom(first.Players, first.State.Config.SeatCount, spectator);
            // The return value is ignored here, since nobody can be subscribed to WaitingChanged
            // yet.
            WaitersFrom(first.Waiting);
            GameSocket.ViewReceived += OnView;
            GameSocket.MatchLost += OnMatchLost;
            if (spectator)
            {
                // 续局的下一局是另开的局、另有 matchId：订阅时还不知道编号。
                GameSocket.RoomEvent += OnRoomEvent;
                return;
            }
            // 玩家会话建立时登记「已回桌」；不连服务端的测试会话不登记。
            if (roomId != null || leaveRoom != null)
            {
                LiveMatch.NoteSeated(MatchId);
            }
        }

        /// <summary>可观察：服务端明示这一局结束了，这张桌子嵌着的牌局也应一并退场。</summary>
        public event Action<string> Lost;

        private void OnMatchLost(string matchId, string key)
        {
            // Ignores other matches and anything arriving after Close.
            if (_closed || matchId != MatchId) return;
            if (!Spectator) LiveMatch.NoteDone(MatchId);
            if (_controller != null) _controller.MarkServerGone();
            Lost?.Invoke(key);
        }

        /// <summary>
        /// 进一个房间旁观：取第一帧视图。
        /// error 是服务端给的原因；讲人话是呈现层的事。
        /// </summary>
        public static async Awaitable<(OnlineMatchSession session, string error)> Watch(
            string roomId, string matchId, Action leaveRoom, bool waiter = false)
        {
            var view = await FirstSpectatorView(roomId, matchId);
            if (view.Item1 == null) return (null, view.Item2);
            return (new OnlineMatchSession(view.Item1, roomId, leaveRoom, true, waiter), null);
        }

        /// <summary>
        /// Returns either a spectator view or an error key such as the ack's own key,
        /// "BINT_UNSUPPORTED" or "NO_VIEW", never both.
        /// </summary>
        private static async Awaitable<(OnlineView, string)> FirstSpectatorView(
            string roomId, string matchId)
        {

            // Only the first matching pushed frame is kept; later ones are ignored.
            OnlineView pushed = null;
            // 只收旁观视图；指定了 matchId 时只收那一局。
            void keep(OnlineView v) { if (pushed == null && v.Spectator && (matchId == null || v.MatchId == matchId)) pushed = v; }
            // 旁观的是 bint 局时本端不支持，尽早结束等待。
            bool bint = false;
            void keepRaw(System.Collections.Generic.Dictionary<string, object> raw)
            {
                if (RoomWire.IsSpectatorView(raw)
                    && Fenverel.Core.Json.JsonRead.Str(raw, "game") == "bint") bint = true;
            }
            // The handlers are attached before Spectate is sent, so a frame pushed while the ack
            // is still pending is not missed.
            GameSocket.ViewReceived += keep;
            GameSocket.RawViewReceived += keepRaw;
            try
            {
                var ack = await GameSocket.Spectate(roomId);
                if (!ack.Ok) return (null, ack.Key);
                // The ack either nests the frame under "view" or is the frame itself; the fallback
                // covers both shapes.
                var view = Fenverel.Core.Json.JsonRead.Obj(ack.Data, "view") ?? ack.Data;
                var partialSpectators = RoomWire.Spectators(ack.Data, roomId);
                if (partialSpectators != null) RoomSpectators.Apply(roomId, partialSpectators);
                // The ack's own frame is checked for the unsupported game so the wait below can
                // end at once.
                if (view != null) keepRaw(view);

                var ackView = OnlineView.From(view);
                if (ackView != null && ackView.Spectator) return (ackView, null);

                // 确认里没带可用视图时，等推送来的首帧，最多 FirstViewWait 秒。
                var deadline = Time.realtimeSinceStartup + FirstViewWait;
                // Polls once per frame. For example, with a start time of 50.0 the loop gives up
                // after 60.0, unless a pushed frame or the bint flag arrives sooner.
                while (pushed == null && !bint && Time.realtimeSinceStartup < deadline)
                {
                    await Awaitable.NextFrameAsync();
                }
                if (bint) return (null, "BINT_UNSUPPORTED");
                return pushed != null ? (pushed, null) : (null, "NO_VIEW");
            }
            finally
            {
                // Runs on every return path and on exceptions, so the temporary handlers never
                // outlive the call.
                GameSocket.ViewReceived -= keep;
                GameSocket.RawViewReceived -= keepRaw;
            }
        }




        // 服务端切到下一局之后，当前旁观桌要原地跟过去继续看。
        private async void OnRoomEvent(string roomId, string evt, string matchId)
        {
            // Only a "matchStarted" event for this room with a new, non-null match id triggers
            // following.
            if (_closed || roomId != RoomId || evt != "matchStarted"
                || matchId == null || matchId == MatchId) return;
            try
            {
                // This is an async void handler, so anything thrown is caught and logged here
                // rather than left unobserved.
                var (nv, _) = await FirstSpectatorView(RoomId, matchId);
                // Checks _closed again because the session may have closed while the first view
                // was awaited.
                if (!_closed && nv != null && nv.MatchId != MatchId) HandOver(nv);
            }
            catch (Exception e) { Debug.LogWarning("[Spectate] next match: " + e.Message); }
        }

        /// <summary>已交给 NextMatch 订阅者、尚未被接走的下一局视图。</summary>
        public OnlineView PendingNext { get; private set; }
        /// <summary>这张桌子是否已经关闭。</summary>
        public bool IsClosed { get { return _closed; } }

        /// <summary>把下一局的视图交给订阅者。</summary>
        private void HandOver(OnlineView view)
        {
            if (_handedOver || view == null) return;
            // 同一局的视图若比已交付的更旧，就不顶替。
            var pending = PendingNext;
            // Example: with pending round 2, move 7 for the same match, an incoming round 2, move
            // 5 is dropped, but round 3, move 0 replaces it.
            if (pending != null && pending.MatchId == view.MatchId && Older(view.State, pending.State)) return;
            PendingNext = view;
            // NextMatch can fire several times for one next match as fresher frames arrive; a
            // failing subscriber is only logged.
            try { NextMatch?.Invoke(view); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>不再旁观（已入座）：之后 LeaveRoom 不再退房间。</summary>
        public void Seated()
        {
            _left = true; // 禁用会退旁观者等位的 LeaveRoom。
        }

        /// <summary>旁观跟到下一局：本会话停止交接，返回下一局的旁观会话。</summary>
        public OnlineMatchSession Follow(OnlineView view)
        {
            // The new session now owns the room, so marking this one as left stops its later Close
            // or LeaveRoom from leaving the room.
            _handedOver = true;
            PendingNext = null;
            _left = true;
            return new OnlineMatchSession(view, RoomId, _leaveRoom, true, Waiter);
        }

        /// <summary>
        /// 以玩家身份入桌。
        /// </summary>
        public static async Awaitable<(OnlineMatchSession session, string error)> Join(
            string matchId, string roomId, Action leaveRoom)
        {
            var (view, error) = await GameSocket.JoinMatch(matchId);
            // A null view with no error key is reported as "REFUSED".
            if (view == null) return (null, error ?? "REFUSED");
            return (new OnlineMatchSession(view, roomId, leaveRoom), null);
        }

        /// <summary>
        /// 本机离线测试用：只带一帧视图，不连任何线。
        /// 调用方自己建桌子并把它递给 <see cref="Attach"/>。
        /// </summary>
        public static OnlineMatchSession Fixture(OnlineView view)
        {
            return new OnlineMatchSession(view, null, null) { IsFixture = true };
        }

        /// <summary>是否为测试用的伪造会话。</summary>
        public bool IsFixture { get; private set; }

        /// <summary>
        /// 带房间的测试用伪造会话：需要 <see cref="RoomId"/> 非空的流程用它。
        /// </summary>
        public static OnlineMatchSession Fixture(OnlineView view, string roomId)
        {
            return new OnlineMatchSession(view, roomId, null) { IsFixture = true };
        }

        /// <summary>
        /// 本机离线测试用：把一帧视图直接送进会话，走与推送相同的路径。
        /// </summary>
        public void Deliver(OnlineView view)
        {
            // Goes through every OnView filter, so a frame for another match or role, or an older
            // one, is silently dropped.
            OnView(view);
        }

        /// <summary>
        /// 本机离线测试用：伪造一个旁观会话。
        /// </summary>
        public static OnlineMatchSession SpectatorFixture(OnlineView view, string roomId,
            bool waiter = false)
        {
            return new OnlineMatchSession(view, roomId, null, spectator: true, waiter);
        }

        /// <summary>第一帧视图的局面。</summary>
        public FenverelState FirstState { get { return _first.State; } }
        /// <summary>队伍布局。</summary>
        public TeamLayout Teams { get; }

        /// <summary>真容表：某座出牌时用的是真人还是电脑，以这份为准。</summary>
        public SeatProfile[] Cast { get { return _cast; } }

        /// <summary>座位表（看里面谁 Away/IsBot）。</summary>
        public IReadOnlyList<OnlineSeat> Seats { get { return _seats; } }

        /// <summary>当前候补：(座位, 用户编号, 昵称) 的快照。</summary>
        public IReadOnlyList<(int seat, string uid, string name)> Waiting { get { return _waiting; } }
        /// <summary>
        /// A positional snapshot compared and replaced by WaitersFrom.
        /// </summary>
        private readonly List<(int seat, string uid, string name)> _waiting = new List<(int seat, string uid, string name)>();

        /// <summary>把桌子接到这个会话：先放第一帧，之后每帧视图再送进桌子。</summary>
        public void Attach(TableController controller)
        {
            // The ResyncRequested handler is in place before any frame reaches the table.
            _controller = controller;
            // 视图丢了就找服务端补一份权威重传，不在表上编排。
            controller.ResyncRequested += Resync;
            // 世界建桌晚于第一帧时，已经收到的视图要在这里补上。
            if (!ReferenceEquals(_latest, _first)) Push(_latest);
            else controller.Sync(_first.MeAuto, _first.SecondsLeftNow,
                                 _first.TurnSeconds, _first.TurnStage);
        }

        /// <summary>
        /// 桌子请求重传：有测试钩子就交给它，否则向服务端要一份全量视图。
        /// </summary>
        private void Resync()
        {
            if (_closed) return;
            // With a hook installed, nothing is sent to the server.
            if (ResyncHook != null) { ResyncHook(); return; }
            GameSocket.Resync();
        }

        /// <summary>
        /// 测试缝：替换重传请求的发真连接（不连服务器测回退路径）。
        /// 替换后 Resync 不再有任何线上副作用。
        /// </summary>
        public System.Action ResyncHook;

        private void OnView(OnlineView view)
        {
            if (_closed) return;
            // 旁观视图与玩家视图不相互收。
            if (view.Spectator != Spectator) return;
            // A spectator frame carrying a different, non-null match id is treated as the room's
            // next match and is not applied to this table.
            if (Spectator && view.MatchId != MatchId && view.MatchId != null) { HandOver(view); return; }
            if (view.MatchId != MatchId) return;
            // 比已收到的旧就丢弃。
            if (Older(view.State, _latest.State)) return;
            _latest = view;
            // 这局已进入结算：登记为结束。
            if (!Spectator && view.State != null && view.State.Phase == TurnPhase.MatchOver)
                LiveMatch.NoteDone(MatchId);
            // Compared seat by seat in list order, so a reordered list counts as changed even when
            // the same people are seated.
            if (!SameSeats(view.Players, _seats))
            {
                _seats = view.Players;
                // 换人只刷新这一份真容表；座位、状态、手牌都不动。
                _cast = CastFrom(view.Players,
                    view.State != null ? view.State.Config.SeatCount : _cast.Length, Spectator);
                CastChanged?.Invoke();
            }
            if (WaitersFrom(view.Waiting)) WaitingChanged?.Invoke();
            // Frames received before Attach are only stored; Attach pushes the latest one later.
            if (_controller != null) Push(view);
            // 通知订阅者；订阅者出错不影响本会话。
            try { ViewApplied?.Invoke(view); }
            catch (Exception e) { UnityEngine.Debug.LogException(e); }
        }

        private void Push(OnlineView view)
        {
            try
            {
                _controller.Receive(view.State, view.MeAuto, view.SecondsLeftNow, view.TurnSeconds,
                                   view.TurnStage);
                // Reaching this line means the table took the frame, so the failure run ends.
                _failures = 0;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
                // 送不进表说明两边理解已经分叉：连续撞了就请求重传一份。
                if (++_failures >= FailuresBeforeResync && _controller != null
                    && _controller.RequestResync()) _failures = 0;
            }
        }

        /// <summary>先比 round，再比 moveIndex。</summary>
        private static bool Older(FenverelState a, FenverelState b)
        {
            // A null state on either side never counts as older. Example: round 2, move 5 is older
            // than round 2, move 7, while round 3, move 0 is not older than round 2, move 9.
            return a != null && b != null
                && (a.Round < b.Round || (a.Round == b.Round && a.MoveIndex < b.MoveIndex));
        }

        private bool WaitersFrom(List<OnlineWaiter> list)
        {
            // Matches position by position on seat, user id and name; the same people in a
            // different order count as a change.
            bool same = list.Count == _waiting.Count;
            for (int i = 0; same && i < list.Count; i++)
                same = list[i].UserId == _waiting[i].uid && list[i].Seat == _waiting[i].seat
                    && list[i].Name == _waiting[i].name;
            // Returns true only when the snapshot was replaced, which is what raises
            // WaitingChanged.
            if (same) return false;
            _waiting.Clear();
            foreach (var w in list) _waiting.Add((w.Seat, w.UserId, w.Name));
            return true;
        }

        private static bool SameSeats(List<OnlineSeat> a, List<OnlineSeat> b)
        {
            // A different count is a change without checking the seats.
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++) if (!a[i].SameAs(b[i])) return false;
            return true;
        }

        /// <summary>按座位建真容表：电脑用电脑款式，真人用头像与资料。</summary>
        private static SeatProfile[] CastFrom(
            List<OnlineSeat> players, int seatCount, bool spectator)
        {
            // The array always has seatCount entries; seats with no player stay null.
            var cast = new SeatProfile[seatCount];
            foreach (var s in players)
            {
                // Out-of-range seat numbers are skipped. When two entries share a seat, the later
                // one wins.
                if (s.Seat < 0 || s.Seat >= seatCount) continue;
                if (s.IsBot) // 机器人无头像无等级：专属款式
                    cast[s.Seat] = SeatCast.Computer(s.BotKey, s.Name, s.AvatarId);
                else
                {
                    // 头像是短 ID 而不是路径。调度侧可能送出库里没有的 id，
                    // 这里就用一个真实资源，保证牌局不因缺图碎掉。
                    string drawable = AvatarCatalog.IsDrawable(s.AvatarId) ? s.AvatarId : "p_free_01";
                    // 性别按头像判定。
                    bool female = AvatarCatalog.IsFemale(drawable);
                    // 旁观时 0 号座位称呼为玩家，否则为自己。
                    cast[s.Seat] = new SeatProfile(
                        spectator && s.Seat == 0 ? "spectate.player" : "players.me",
                        drawable, female,
                        string.IsNullOrEmpty(s.Name) ? null : s.Name,
                        s.Level, s.Vip,
                        title: s.Title.HasValue && s.Title.Value >= 1 ? s.Title.Value - 1 : (int?)null,
                        champion: s.Champion);
                }
            }
            return cast;
        }

        /// <summary>
        /// 出一步牌：旁观不能出牌。回执 key 交给 done，会话已关则不回。
        /// </summary>
        public async void Send(FenverelMove move, Action<string> done)
        {
            // A spectator's move is refused locally and never sent.
            if (Spectator)
            {
                done?.Invoke("SPECTATOR_CANNOT_PLAY");
                return;
            }
            string key;
            // Any exception from the send becomes the "INTERNAL" key, which Transient treats as
            // retryable.
            try { key = await GameSocket.Move(MatchId, move); }
            catch (Exception e) { UnityEngine.Debug.LogException(e); key = "INTERNAL"; }
            // 提交等回执的后半段：旧牌桌可能已被续局换掉。
            if (_closed) return;
            done?.Invoke(key);
        }

        // 回执失败的 key 里哪几个是网络或时间问题：再试一次可能就好。
        private static bool Transient(string key)
        {
            // Only these keys let ResumeControl try again; any other refusal ends the loop.
            return key == "TIMEOUT" || key == "CONNECT_FAILED"
                || key == "MATCH_NOT_JOINED" || key == "INTERNAL";
        }

        /// <summary>
        /// 断线回到牌局：重新登记连接，再取一帧最新视图放盘并恢复操作。
        /// 暂时性的失败静默重试。
        /// </summary>
        public async void ResumeControl(Action<bool> done)
        {
            // Spectators cannot resume control; done gets false immediately.
            if (Spectator) { done?.Invoke(false); return; }
            bool ok = false;
            try
            {
                // At most three attempts, with a one-second wait before the second and third. For
                // example, TIMEOUT, then TIMEOUT, then success gives done(true) about two seconds
                // in.
                for (int attempt = 0; attempt < ResumeTries && !_closed; attempt++)
                {
                    // 重试前稍等。
                    if (attempt > 0) await Awaitable.WaitForSecondsAsync(ResumeRetryDelay);
                    // _closed is checked after every await, because Close can run while the delay
                    // or the request is pending.
                    if (_closed) break;
                    var ack = await GameSocket.Resume(MatchId);
                    // 等待期间会话已关闭则停止。
                    if (_closed) break;
                    if (ack.Ok)
                    {
                        ok = true;
                        // The frame goes through OnView, so it is subject to the same staleness
                        // and match filters as pushed frames.
                        var view = OnlineView.From(ack.Data);
                        // 没附视图也算成功。
                        if (view == null) break;
                        OnView(view);
                        break;
                    }
                    UnityEngine.Debug.LogWarning("[Online] resume refused: " + ack.Key);
                    // 服务端拒绝回桌时通知桌子。
                    if (ack.Key == "MATCH_RETURN_CLOSED" && _controller != null)
                        _controller.ServerRefusedReturn();
                    // 座位已失：交给上层。
                    if (ack.Key == "COMPETITION_SEAT_LOST") ResumeRefused?.Invoke(ack.Key);
                    // A refusal such as "COMPETITION_SEAT_LOST" is reported and stops retrying at
                    // once.
                    if (!Transient(ack.Key)) break;
                }
            }
            catch (Exception e) { Debug.LogException(e); }
            // A closed session never calls done, even after a successful attempt.
            if (_closed) return;
            done?.Invoke(ok);
        }

        /// <summary>
        /// 退出房间：旁观只退一次；玩家会话先登记本局结束。
        /// </summary>
        public void LeaveRoom()
        {
            // For spectators, _left makes this run once; it is also set by Seated and Follow.
            if (Spectator)
            {
                if (_left) return;
                _left = true;
            }
            else LiveMatch.NoteDone(MatchId);
            _leaveRoom?.Invoke();
        }

        /// <summary>这桌退出实时推送，不等服务端确认。</summary>
        public void Close()
        {
            // Close is idempotent; a second call does nothing.
            if (_closed) return;
            _closed = true;
            GameSocket.ViewReceived -= OnView;
            GameSocket.MatchLost -= OnMatchLost;
            // A spectator session leaves through LeaveRoom, so it does not leave again when _left
            // is already set. A player session tells the server it is leaving the match.
            if (Spectator) { GameSocket.RoomEvent -= OnRoomEvent; LeaveRoom(); }
            else GameSocket.LeaveMatch(MatchId);
            if (_controller != null) _controller.ResyncRequested -= Resync;
            // The table is dropped, so later Push and Resync paths have no table to reach.
            _controller = null;
        }
    }
}
