/*
 * Drives one table screen from build to dispose. Build settles the local player, the seed and the
 * settings listener, and for an online room also the cast and lost-room listeners. Start then
 * builds the controller, board, hud and optional layers around one shared TableController. Tick
 * advances the controller, runs scheduled check-tool steps, redraws board and hud only when the
 * controller is dirty, and hands a held result to the owner once. A local rematch is Stop then
 * Start with a fresh seed, while Dispose also releases the room, music, tweens and the static seat
 * state this screen set.
 */
using System;
using Fenverel.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Settings;
using Fenverel.Core.UI;
using Fenverel.Domain.Pairs;
using Fenverel.MusicRoom;
using Fenverel.Online;
using Fenverel.Progress;
using Fenverel.Shell.Data;
using Fenverel.Social;
using Fenverel.Store;
using Fenverel.Tournaments;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Table
{
    /// <summary>The game table: the majlis room, the players around it, the cards, the dealer and the whole hand.</summary>
    public sealed class TableScreen : KkScreen, IOnlineScreen
    {
        private readonly TableArgs _args;
        private TableController _c;
        private TableBoard _board;
        private TableHud _hud;
        private TableLook _look;
        private int _seed;
        private ITableSocial _social;
        /// <summary>
        /// Taken at construction, so every tween tracked from here until a newer screen is made
        /// belongs to this screen and is stopped in Dispose.
        /// </summary>
        private readonly int _tweens = TableTweens.Begin();
        /// <summary>
        /// Set by the match-over override and handed to the owner on the next tick; _matchOverSent
        /// keeps that handover to a single call.
        /// </summary>
        private Fenverel.Domain.FenverelState _matchOver;
        private bool _matchOverSent;
        private OnlineWaitersBanner _waiters;
        private ConnectionPill _pill;
        /// <summary>
        /// Keeps the auto-play toast to one showing per auto-play stretch; HintIfAuto and a resume
        /// reset it.
        /// </summary>
        private bool _hinted;
        /// <summary>
        /// Set in Dispose; guards InMatch, AbandonMatch, SetWorldVisible and the delayed hint from
        /// acting on a closed screen.
        /// </summary>
        private bool _gone;
        private CompetitionMatchLayer _competition;
        private ITableOverlay _overlay;
        private WinStreakPanel _streak;
        private MatchReport _report;
        private SeatProfile _localPlayer;
        /// <summary>
        /// Seconds of ticking so far, compared against each scheduled step's time; _step is the
        /// index of the next step to run.
        /// </summary>
        private float _age;
        private int _step;
        private bool _lastDirty;
        private FrameProbe _probe;
        /// <summary>
        /// True only when this screen attached its own room music, so Dispose detaches only what it
        /// attached.
        /// </summary>
        private bool _ownMusic;

        public TableScreen(TableArgs args) { _args = args ?? new TableArgs(); }

        public override bool UsesWorld => true;
        public override bool KeepsScreenAwake => true;
        bool IOnlineScreen.IsOnline => _args.Online != null;

        /// The player's own running match; a spectator has none.
        public override bool InMatch => !_gone && _c != null && !_args.Spectator
            && _c.Game.Phase != Domain.TurnPhase.MatchOver;

        public override void AbandonMatch()
        {
            if (_gone || _args.Online == null) return;
            try { _args.Online.LeaveRoom(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// Shows or hides the board while another screen covers the table.
        public override void SetWorldVisible(bool on) { if (!_gone && _board != null) _board.SetActive(on); }
        public TableController Controller => _c;

        // ---- lifetime ----

        public override void Build()
        {
            Backdrop.style.backgroundColor = new Color(0.07f, 0.02f, 0.05f, 0);
            CardSprites.Load(FenverelApp.Instance.Assets);
            // who the local player is
            var name = string.IsNullOrEmpty(_args.PlayerName) ? null : _args.PlayerName;
            _localPlayer = name == null ? null : new SeatProfile("players.me",
                string.IsNullOrEmpty(_args.Avatar) ? "abdullah" : _args.Avatar,
                IsFemaleAvatar(_args.Avatar), name, ProfileStore.Level.Level,
                Fenverel.Store.Vip.Active);
            SeatCast.LocalPlayer = _localPlayer;
            // A seed from the args wins; otherwise the tick count masked with 0x7fffffff gives a
            // non-negative time-based seed.
            _seed = _args.Seed ?? (int)(DateTime.UtcNow.Ticks & 0x7fffffff);
            _look = new TableLook();
            AppSettings.Changed += OnSettings;

            var room = _args.Online;
            if (room != null)
            {
                // Set before Start so the first board and hud Start builds can already read the
                // room's cast.
                SeatCast.TableCast = room.Cast;
                room.CastChanged += OnCast;
                if (room is OnlineMatchSession session) session.Lost += OnMatchLost;
                // An online table starts from the room's first state; when that state is non-null,
                // Start does not begin a fresh deal.
                Start(room.FirstState);
            }
            else
            {
                Start(_args.Initial);
                // The room's own tune plays on; this only covers a table with no room music.
                if (RoomMusic.RoomId == null)
                {
                    _ownMusic = true;
                    RoomMusic.Attach("local-table", true, false);
                }
                Music.Play("music_majlis_evening");
            }
        }

        static bool IsFemaleAvatar(string id) => AvatarCatalog.IsFemale(id);

        void Start(Domain.FenverelState initial)
        {
            // A given state carries its own config; only a table with no state falls back to the
            // args' config.
            var cfg = initial?.Config ?? _args.Config;
            _c = new TableController(_seed, cfg, _args.Level, initial, _args.DealerPick, _args.AnimateDeal,
                _args.TurnClock, StyleNow(), _args.Online, _args.Spectator)
            { HoldResult = _args.HoldResult, Waiter = _args.Spectator && _args.Online is OnlineMatchSession w && w.Waiter };
            // Local tables only play the mode that was asked for; online tables play what
            // the room session handed us.
            _c.Teams = TeamsFor(cfg.SeatCount);
            // Play aids are offered only at local tables, whatever the args ask.
            _c.PlayAids = _args.PlayAids && _args.Online == null;
            // Only a fresh, recorded match the player plays gets a report: a resumed state, an
            // auto-played hand or a spectator seat records nothing.
            if (_args.Record && _args.Initial == null && !_args.AutoPlayMe && !_args.Spectator)
            {
                _report = new MatchReport(_args.Online != null, _args.RoomId, _args.RoomName, _c.Teams, cfg.SeatCount,
                    (_args.Online as OnlineMatchSession)?.MatchId);
                _report.Attach(_c);
            }
            // A recorded local match marks the device as playing.
            if (_args.Online == null && !_args.Spectator && _args.Record)
                DeviceGameActivity.Began(PlayingGame.Fenverel, _c.Teams != null);
            TableVoice.PrefetchNames(cfg.SeatCount);
            _board = new TableBoard(_c, TableSprite());
            _hud = new TableHud(_c, _board, Root, Leave, Rules, Again, Lobby, RewardsOf(_report));
            // A table whose owner takes the finished match holds it here and hands it
            // over on the next tick.
            if (_args.MatchOver != null)
                _hud.MatchOverOverride = s => { _matchOver = s; return true; };
            // A match chip rides the table's top row.
            if (_args.MatchChip != null) _hud.AddMatchChip(_args.MatchChip, _args.MatchChipLabel);
            // A competition match gets its standings button.
            if (_args.Competition != null) _hud.AddTopButton(TableStandingsHook.Button(_args.Competition));
            _board.Refresh();
            // The deal starts here only for a table with no dealer pick and no given state; a
            // given state continues as it is.
            if (!_args.DealerPick && initial == null) _c.BeginDeal();
            if (_args.AutoPlayMe) _c.DevAutoPlay();                 // check tool
            // Created at most once per screen and destroyed in Dispose.
            if (_args.PerfLog && _probe == null) _probe = new GameObject("frame-probe").AddComponent<FrameProbe>();
            if (_args.ReplayCall) _c.DevReplayCall();               // check tool
            if (_args.OpenMenu) _c.Pause();                         // check tool
            if (_args.OpenLedger) _c.OpenLedger();                  // check tool
            // The script may change the state, so the board is redrawn right after it.
            if (_args.Script != null) { _args.Script(_c, _board); _board.Refresh(); }   // check tool
            if (_args.OpenFloor) _hud.OpenFloor();                  // check tool
            if (_args.Overlay != null) { _overlay = _args.Overlay(_c); if (_overlay != null) Root.Add(_overlay.Root); }
            if (_args.Online != null)
            {
                _waiters = new OnlineWaitersBanner(_args.Online, cfg.SeatCount);
                Root.Add(_waiters.Root);
                if (_args.Online is OnlineMatchSession sess)
                {
                    _competition = new CompetitionMatchLayer(sess, _c, _args.Competition != null,
                        b => _hud.AddTopButton(b));
                    Root.Add(_competition.Root);
                    // the layer hides the auto bar while it owns the way back
                    var layer = _competition;
                    // The closure reads the layer captured here, not the field, which Stop later
                    // nulls.
                    _hud.HideAutoBar = () => layer.OwnsReturn;
                }
                _args.Online.Attach(_c);
                // the pill watches the player's own match connection, not a fixture's
                var ownLight = !(_args.Online is OnlineMatchSession own) || !own.IsFixture;
                // The null check keeps a single pill for the screen's life; only Dispose disposes
                // it.
                if (_pill == null && (ownLight || ConnectionPill.DevForce.HasValue))
                {
                    _pill = new ConnectionPill();
                    Root.Add(_pill.Root);
                    _pill.Restored += HintIfAuto;
                }
                // Removing before adding keeps one subscription even when Start runs again.
                FenverelApp.Resumed -= OnAppResumed;
                FenverelApp.Resumed += OnAppResumed;
                // A first check 1400 ms in tells the player if the table already plays for them.
                Root.schedule.Execute(HintIfAuto).StartingIn(1400);
            }
            // The social overlay, when one is wired; the hook may build none.
            _social = TableSocialHook.Create?.Invoke(new TableSocialArgs
            {
                Controller = _c, Hud = _hud, Root = Root, Online = _args.Online, DevState = _args.SocialDev,
            });
            // Stop clears this only while it still points at this overlay.
            TableSocialHook.Current = _social;
        }

        TeamLayout TeamsFor(int seats)
        {
            // An online room supplies the layout only when it implements ITeamedTable; otherwise
            // there is none.
            if (_args.Online != null) return (_args.Online as ITeamedTable)?.Teams;
            // Offline, Pairs mode pairs opposite seats and any other mode gets null, which Start
            // reports to DeviceGameActivity as not teamed.
            return _args.Mode == TableMode.Pairs ? TeamLayout.Opposite(seats) : null;
        }

        /// The equipped table photo, or the default room when none is equipped.
        static Sprite TableSprite()
        {
            var assets = FenverelApp.Instance.Assets;
            var own = assets.Sprite(EquippedLook.TablePhoto);
            return own != null ? own : assets.Sprite("majlis");
        }

        /// The rewards the result shows: the caller's own, the match report's, or none.
        Func<Domain.FenverelState, MatchRewards> RewardsOf(MatchReport report)
        {
            // First match wins: explicit rewards, then the report's, then a zero reward marked as
            // watching for spectators or practice for everyone else.
            if (_args.Rewards != null) return _args.Rewards;
            if (report != null) return report.Rewards;
            if (_args.Spectator) return g => MatchRewards.None(MatchRewards.Kind.Watching, g.Config.SeatCount);
            return g => MatchRewards.None(MatchRewards.Kind.Practice, g.Config.SeatCount);
        }

        void OnCast()
        {
            // The cast can arrive after the table has drawn itself.
            SeatCast.TableCast = _args.Online.Cast;
            _hud?.RefreshCast();
            if (_c != null) TableVoice.PrefetchNames(_c.Game.Config.SeatCount);
        }

        HandStyle StyleNow()
        {
            int h = _args.Style ?? AppSettings.HandStyle;
            // Out-of-range values are pinned: a stored 5 becomes 2 and -1 becomes 0.
            return (HandStyle)Mathf.Clamp(h, 0, 2);
        }

        void Stop()
        {
            if (_social != null)
            {
                // A newer table may hold the hook's slot by now; only this screen's own overlay is
                // unset.
                if (ReferenceEquals(TableSocialHook.Current, _social)) TableSocialHook.Current = null;
                _social.Dispose();
                _social = null;
            }
            _waiters?.Dispose(); _waiters = null;
            _competition?.Dispose(); _competition = null;
            _overlay?.Dispose(); _overlay = null;
            _streak = null;
            // The report is detached from the controller before the next Start replaces the
            // controller.
            if (_report != null && _c != null) _report.Detach(_c);
            _report = null;
            _hud?.Dispose();
            _board?.Dispose();
            // Clearing the root also removes the streak panel, the pill and anything else added to
            // it.
            Root.Clear();
            _hud = null; _board = null;
        }

        public override void OnEnter() => KkMotion.Opacity(Root, 0, 1, 0.24f);

        public override void Tick(float dt)
        {
            if (_c == null) return;
            _age += dt;
            TableController.Profile = _args.PerfLog;
            // Runs every step whose time has come, in list order; a step that throws is logged and
            // still passed, so it never runs twice. With steps at 1.0 and 1.5 and a first tick
            // reaching 2.0, both run that frame.
            while (_step < _args.Steps.Count && _args.Steps[_step].at <= _age)
            {
                try { _args.Steps[_step].run(_c, _board); }
                catch (Exception e) { Debug.LogException(e); }
                _step++;
            }
            if (_args.PerfLog && dt > 0.03f)
                Debug.Log($"[TableProfile] slow frame {dt * 1000:0.0} ms after: dirty {_lastDirty} notice {_c.NoticeNonce} moves {_c.Game.MoveIndex} dealing {_c.Dealing} tweens {Tween.GetTweensCount(null)}");
            // Frame accounting for the profile line: the stopwatch starts here and the
            // controller, board and hud are measured against it.
            if (_args.PerfLog) _frame.Restart();
            // The controller never sees more than 0.1 s per tick, so a long stall advances the
            // game at most that much; board and hud still get the raw dt.
            _c.Tick(Mathf.Min(dt, 0.1f));
            double aC = _args.PerfLog ? _frame.Elapsed.TotalMilliseconds : 0;
            double aB = 0, aH = 0;
            // Kept for the next frame's slow-frame line, which reports whether this frame redrew.
            _lastDirty = _c.Dirty;
            if (_c.Dirty)
            {
                // Cleared before the redraw, so anything marking the controller dirty during it is
                // drawn on the next frame.
                _c.Dirty = false;
                _board.Refresh();
                aB = _args.PerfLog ? _frame.Elapsed.TotalMilliseconds : 0;
                _hud.Refresh();
                aH = _args.PerfLog ? _frame.Elapsed.TotalMilliseconds : 0;
            }
            // Returning skips this frame's board, hud and layer ticks once the result has gone to
            // the owner.
            if (_matchOver != null && !_matchOverSent)
            {
                _matchOverSent = true;
                try { _args.MatchOver(_matchOver); }
                catch (Exception e) { Debug.LogException(e); }
                return;
            }
            _board.Update(dt);
            _hud.Tick(dt);
            _waiters?.Tick(dt);
            _competition?.Tick(dt);
            _overlay?.Tick(dt);
            if (_args.PerfLog && _frame.Elapsed.TotalMilliseconds > 6)
                Debug.Log($"[TableProfile] frame {_frame.Elapsed.TotalMilliseconds:0.0} ms: controller {aC:0.0} board {(aB>0?aB-aC:0):0.0} hud {(aH>0?aH-aB:0):0.0}");
            if (_args.PerfLog) Perf(dt);
        }

        float _perfT; int _perfFrames; float _perfWorst; long _perfHeap; int _perfGc = -1;
        void Perf(float dt)
        {
            // -1 means no baseline yet; the first call records the GC count and heap as the
            // starting point.
            if (_perfGc < 0) { _perfGc = GC.CollectionCount(0); _perfHeap = GC.GetTotalMemory(false); }
            _perfT += dt; _perfFrames++; if (dt > _perfWorst) _perfWorst = dt;
            // Reports once per five seconds of accumulated dt: 300 frames over 5.0 s logs fps
            // 60.0, and the heap change is divided by 1024 for kilobytes.
            if (_perfT < 5f) return;
            long h = GC.GetTotalMemory(false);
            Debug.Log($"[TablePerf] fps {_perfFrames / _perfT:0.0} worst {_perfWorst * 1000:0.0} ms gc0 +{GC.CollectionCount(0) - _perfGc} heap {(h - _perfHeap) / 1024} KB move {_c.Game.MoveIndex}");
            // Resets the window and takes the current GC count and heap as the next baseline.
            _perfT = 0; _perfFrames = 0; _perfWorst = 0; _perfGc = GC.CollectionCount(0); _perfHeap = h;
        }

        public override void OnPause() => _c?.Pause();

        /// Tells the player, once, that the table is playing for them.
        void HintIfAuto()
        {
            // Only an online player's own seat is hinted, and never after the player's competition
            // match is lost.
            if (_c == null || _gone || _args.Online == null || _args.Spectator) return;
            if (_competition != null && _competition.MyLost) return;
            // Resetting while auto-play is off lets the toast show again the next time the table
            // takes over.
            if (!_c.AutoPlay || _c.Game.Phase == Domain.TurnPhase.MatchOver)
                { _hinted = false; return; }
            if (_hinted) return;
            _hinted = true;
            KkToast.Show(Root, Core.Loc.Loc.Tr("r42net.auto_return_hint"), 330);
        }

        /// <summary>
        /// A resume re-arms the hint and checks again after 2.5 s.
        /// </summary>
        void OnAppResumed() { _hinted = false; Root.schedule.Execute(HintIfAuto).StartingIn(2500); }

        public override void OnReconnected()
        {
            if (_c != null && _c.Online && !GameSocket.IsConnected) _c.RequestResync();
        }
        public override bool OnBack() => _hud != null && _hud.Back();

        void OnSettings() => _c?.SetHandStyle(StyleNow());

        void Rules() => Router.Push(new RulesScreen("endings"));

        void Leave()
        {
            Feedback.Play(Cue.UiTap);
            if (_args.Online != null)
            {
                try { _args.Online.LeaveRoom(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            // A spectator with a screen below returns to it; everyone else goes to a fresh home
            // stack.
            if (_args.Spectator && Router.Depth > 1) { Router.Pop(); return; }
            Router.Reset(AppRoutes.Home());
        }

        /// The message key for a room the server closed under this player.
        public static string MatchLostKey(string key) => key switch
        {
            "ROOM_KICKED" => "host.kicked_no_return",
            "ROOM_NOT_MEMBER" => "join.left_absent",
            "MATCH_OPENED_ELSEWHERE" => "r42net.opened_elsewhere",
            _ => "game.match_over",
        };

        /// The server said this room is no more.
        void OnMatchLost(string key)
        {
            // A room closing after the match ended is ignored, so the finished table stays.
            if (_c != null && _c.Game.Phase == Domain.TurnPhase.MatchOver) return;
            var r = Router;
            if (_args.Spectator && r.Depth > 1) r.Pop(); else r.Reset(AppRoutes.Home());
            // The toast goes on whichever screen is on top after navigating, not on this closing
            // one.
            var top = r.Top;
            if (top != null) KkToast.Show(top.Root, Core.Loc.Loc.Tr(MatchLostKey(key)), 330);
        }

        void Lobby()
        {
            Feedback.Play(Cue.UiTap);
            Router.Reset(AppRoutes.Home());
        }

        void Again()
        {
            // Online tables go back to the screen they came from.
            if (_args.Online != null)
            {
                // An online table returns to the screen below it, or to home when there is none.
                if (Router.Depth > 1) Router.Pop(); else Router.Reset(AppRoutes.Home());
                return;
            }
            // On a winning run the streak prompt comes first, and the new deal
            // happens when it goes away.
            if (_streak == null && ProgressCounterStore.Current.WinStreak > 0)
            {
                // The panel's callback is NewMatch, so the deal waits until the prompt closes;
                // _streak stays set until Stop, so a second Again meanwhile goes straight to
                // NewMatch.
                _streak = new WinStreakPanel(ProgressCounterStore.Current.WinStreak, NewMatch);
                Root.Add(_streak);
                _streak.Enter();
                return;
            }
            NewMatch();
        }

        void NewMatch()
        {
            // A rematch always takes a time-based seed, even when the args fixed one, and starts
            // from no state so a fresh deal begins.
            Stop();
            _seed = (int)(DateTime.UtcNow.Ticks & 0x7fffffff);
            Start(null);
            KkMotion.Opacity(Root, 0, 1, 0.24f);
        }

        public override void Dispose()
        {
            // Calls still queued are no longer wanted.
            Announcer.Clear();
            if (_ownMusic) RoomMusic.Detach("local-table");
            AppSettings.Changed -= OnSettings;
            Stop();
            TableTweens.StopAll(_tweens);                           // no PrimeTween outlives the screen
            // Set after Stop so hint callbacks that fire later return early.
            _gone = true;
            if (_args.Online == null && !_args.Spectator && _args.Record) DeviceGameActivity.Ended();
            // The app's resume event is static, so this listener would linger past the screen.
            if (_args.Online != null) FenverelApp.Resumed -= OnAppResumed;
            if (_pill != null) { _pill.Dispose(); _pill = null; }
            if (_args.Online != null)
            {
                _args.Online.CastChanged -= OnCast;
                if (_args.Online is OnlineMatchSession s) s.Lost -= OnMatchLost;
                _args.Online.Close();
                // The shared cast is cleared only while it is still this room's, so a newer
                // table's cast survives.
                if (SeatCast.TableCast == _args.Online.Cast) SeatCast.TableCast = null;
            }
            _look?.Dispose();
            // The probe belongs to this screen.
            if (_probe != null) UnityEngine.Object.Destroy(_probe.gameObject);
            // Likewise only this screen's own local player is unset.
            if (SeatCast.LocalPlayer == _localPlayer) SeatCast.LocalPlayer = null;
        }

        // Table-scope frame accounting.
        private readonly System.Diagnostics.Stopwatch _frame = new System.Diagnostics.Stopwatch();
    }
}
