/*
 * Turns a card-table state into what one seat sees and may do, and paces changes so each one stays
 * on screen for a while. Offline it holds the BintState itself, checks and applies moves through
 * BintRules, and lets bots act one decision per Tick. Online it forwards moves to IBintOnline and
 * takes views from its Updated event. Every new view goes through Receive, which shows it at once
 * or queues it behind the current hold; Present sets the next hold from the view's events, picks a
 * think delay and restarts the phase clock. Tick must run every frame, and this class only ever
 * sets Dirty, never clears it.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Domain;
using Fenverel.Domain.Bint;
using Fenverel.Table;

namespace Fenverel.Bint
{
    public sealed class BintController
    {
        private readonly IBintOnline _online;
        private readonly BotLevel _level;
        private readonly bool _clockOn;
        /// <summary>
        /// One generator per seat, seeded from the game seed, so each bot's choices repeat for the
        /// same seed; online it stays empty.
        /// </summary>
        private readonly GameRandom[] _rng;
        /// <summary>
        /// A separate generator used only for think delays, so pacing draws never shift the bots'
        /// choices.
        /// </summary>
        private readonly GameRandom _pace;
        /// <summary>
        /// The game state offline; the online constructor leaves it unset.
        /// </summary>
        private BintState _s;

        /// <summary>
        /// Views waiting for the current hold to end, presented oldest first.
        /// </summary>
        private readonly Queue<BintView> _queue = new Queue<BintView>();
        /// <summary>
        /// Seconds before the next queued view may be shown; offline it also pauses the clock.
        /// </summary>
        private float _hold;
        /// <summary>
        /// Seconds before an offline bot may act, counted down in Tick.
        /// </summary>
        private float _think;
        private bool _animateDeal = true;
        /// <summary>
        /// Key of the phase step the clock was last started for; -1 forces the next RestartClock to
        /// reset it.
        /// </summary>
        private long _clockKey = -1;
        /// <summary>
        /// Last whole second that pulsed the warning, so each of the final five seconds sounds
        /// once.
        /// </summary>
        private int _lastWarn = -1;
        /// <summary>
        /// Set once a pass is submitted so PassWaiting is true before a view confirms it; an error
        /// or leaving the Pass phase clears it.
        /// </summary>
        private bool _sentPass;
        private bool _autoOnline;
        /// <summary>
        /// Per-seat flags sent by the server; a seat past the array's end reads as false.
        /// </summary>
        private bool[] _autoSeats = Array.Empty<bool>();
        private bool[] _awaySeats = Array.Empty<bool>();
        public bool Dirty;
        public SeatProfile[] Cast = Array.Empty<SeatProfile>();
        /// <summary>
        /// Cards picked to pass, never more than View.PassCount; Present clears it when the round
        /// changes or the phase leaves Pass.
        /// </summary>
        public readonly List<int> PassSel = new List<int>();

        public BintView View { get; private set; }
        public int Me { get; }
        public int Seats { get; }
        public bool IsOnline => _online != null;
        public IBintOnline Online => _online;
        public bool Spectator => _online != null && Me < 0;
        // The viewpoint seat in render space — your hand keeps the bottom.
        public int Anchor => Me < 0 ? 0 : Me;

        public bool Picking { get; private set; }
        public bool Dealing { get; private set; }
        /// <summary>
        /// Grows on every deal start, so a renderer can tell a new deal from one still running.
        /// </summary>
        public int DealNonce { get; private set; }
        public bool Paused { get; set; }
        /// <summary>
        /// Grows on every refusal, so the same RejectKey twice in a row still registers as a new
        /// rejection.
        /// </summary>
        public int RejectNonce { get; private set; }
        public string RejectKey { get; private set; }
        /// <summary>
        /// -1 means no seat is on the clock.
        /// </summary>
        public int ClockSeat { get; private set; } = -1;
        public float ClockLeft { get; private set; }
        public float ClockTotal { get; private set; }
        /// <summary>
        /// Phase length last reported by the server; -1 until an update arrives.
        /// </summary>
        private float _serverTotal = -1f;
        public Action<Cue> CuePlayer = Feedback.Play;
        public event Action<BintView, BintView> Moved;
        public event Action<BintView> RoundFinished;
        public event Action<BintView> GameFinished;
        /// <summary>
        /// Raised with the Sawa event's seat and its Aux value.
        /// </summary>
        public event Action<int, int> SawaCalled;

        public BintController(int seats, BotLevel level, long seed, int limit, bool dealerPick = true,
            bool clock = true, BintState initial = null, bool animateDeal = true)
            : this(seats, level, seed, BintOptions.WithLimit(limit), dealerPick, clock, initial, animateDeal) { }

        /// <summary>
        /// Offline table: the human always sits at seat 0, and the dealer pick shows only for a new
        /// game whose view has dealer reveals.
        /// </summary>
        public BintController(int seats, BotLevel level, long seed, BintOptions options = null, bool dealerPick = true,
            bool clock = true, BintState initial = null, bool animateDeal = true)
        {
            Seats = seats;
            Me = 0;
            _level = level;
            _clockOn = clock;
            _rng = new GameRandom[seats];
            // For seed 5 the seat-2 generator is seeded with 5 * 31 + 2 = 157.
            for (int a = 0; a < seats; a++) _rng[a] = GameRandom.Seeded(seed * 31L + a);
            _pace = GameRandom.Seeded(seed * 7L + 99);
            _s = initial ?? BintRules.NewGame(new BintConfig(seats, options), seed);
            View = BintView.From(_s, Me);
            Picking = dealerPick && initial == null && View.DealerReveals.Count > 0;
            _animateDeal = animateDeal;
            Begin();
        }

        /// <summary>
        /// Online table: the seat comes from the server's first view and is negative for a
        /// spectator, which is what Spectator checks.
        /// </summary>
        public BintController(IBintOnline online, bool dealerPick = true)
        {
            _online = online;
            BintOnlineUpdate first = online.First;
            View = first.View;
            _lastIn = first.View;
            Seats = View.N;
            Me = View.Me;
            _clockOn = true;
            _level = BotLevel.Normal;
            _pace = GameRandom.Seeded(1);
            _rng = Array.Empty<GameRandom>();
            _autoOnline = first.Auto;
            _autoSeats = first.AutoSeats ?? Array.Empty<bool>();
            _awaySeats = first.AwaySeats ?? Array.Empty<bool>();
            // The dealer pick is shown only in round one, when there are reveals and play has not
            // yet begun.
            Picking = dealerPick && View.Round == 1
                && View.DealerReveals.Count > 0 && View.Phase != BintPhase.Play;
            // Begin sets the clock key from the config totals first; the RestartClock inside
            // SetClockFromServer then finds the same key and returns early, so only the server
            // figures are applied on top.
            Begin();
            // The server's figure is what times the phase.
            _serverTotal = (float)first.TurnSeconds;
            if (first.SecondsLeft >= 0) SetClockFromServer((float)first.SecondsLeft);
            // Subscribed last so no update arrives before the fields above are set; Detach undoes
            // it.
            online.Updated += OnUpdate;
        }

        private void Begin()
        {
            // While the dealer pick is showing, the deal waits for ConfirmDealer.
            if (!Picking) BeginDeal();
            RestartClock(View);
            Dirty = true;
        }

        /// The opening seat has chosen — the deal and the play clock start now.
        public void ConfirmDealer()
        {
            if (!Picking) return;
            Picking = false;
            BeginDeal();
            Dirty = true;
        }

        /// Start the deal animation. Hands past the declare stage never animate.
        private void BeginDeal()
        {
            // Relies on the phase order: any phase after Declare skips the animation.
            if (!_animateDeal || View.Phase > BintPhase.Window) return;
            Dealing = true;
            DealNonce++;
            // Max keeps a longer hold already running from being cut short.
            _hold = Math.Max(_hold, DealTime(View));
            _think = 0.2f;
        }

        /// How long the deal takes on a view: 0.04 per card thrown.
        private static float DealTime(BintView v) { return v.HandSize * v.N * BintTimings.DealStep + BintTimings.DealTail; }

        public void Detach()
        {
            if (_online != null) _online.Updated -= OnUpdate;
        }

        /// <summary>
        /// True while anything is still animating or waiting; the clock, play and queued views all
        /// wait on it.
        /// </summary>
        public bool Busy => _hold > 0 || _queue.Count > 0 || Dealing || Picking;
        public bool IsAuto(int seat)
        {
            // Online, the own seat reads the server's auto flag and other seats read the array;
            // offline only the human seat can be on auto.
            if (_online != null) return seat == Me ? _autoOnline : seat < _autoSeats.Length && _autoSeats[seat];
            return seat == Me && Auto;
        }
        public bool IsAway(int seat) { return _online != null && seat < _awaySeats.Length && _awaySeats[seat]; }
        public bool Auto { get; private set; } // your time expired once; your hand now plays itself
        private bool MeAuto => _online != null ? _autoOnline : Auto;

        public bool CanSelectPass => !Spectator && View.Phase == BintPhase.Pass && !PassWaiting && !MeAuto && !Dealing && !Picking;
        public bool PassReady => CanSelectPass && PassSel.Count == View.PassCount;
        /// <summary>
        /// Either the view already shows the pass confirmed, or it was sent and the view has not
        /// caught up.
        /// </summary>
        public bool PassWaiting => !Spectator && (View.PassConfirmed[Me] || _sentPass);
        public bool CanDeclare => !Spectator && View.Phase == BintPhase.Window && !View.Ready[Me] && !MeAuto && !Dealing && !Picking;
        public bool MyTurn => !Spectator && View.Phase == BintPhase.Play && View.Turn == Me && !Busy && !MeAuto;
        /// <summary>
        /// Empty whenever it is not the human's turn, so a renderer can highlight from it directly.
        /// </summary>
        public List<int> Legal => MyTurn ? View.LegalPlays() : new List<int>();

        // ---- intents: a rejection is kept as state — the key names the cause ----
        public bool TogglePass(int card)
        {
            // A selected card is removed; otherwise it is added while there is room, and a full
            // selection is refused with passFull.
            if (!CanSelectPass || Array.IndexOf(View.Hand, card) < 0) return Refuse("passSelect", Cue.InvalidInput);
            if (PassSel.Remove(card)) Sound(Cue.CardDeselect);
            else if (PassSel.Count < View.PassCount) { PassSel.Add(card); Sound(Cue.CardSelect); }
            else return Refuse("passFull", Cue.InvalidInput);
            Dirty = true;
            return true;
        }

        public bool ConfirmPass()
        {
            // Settle first so offline checks run against the newest state, not a view still
            // waiting in the queue.
            Settle();
            if (!PassReady) return Refuse("passCount", Cue.InvalidInput);
            int[] sel = PassSel.ToArray();
            // If the submit fails, _sentPass stays false and the selection is kept for another
            // try.
            if (!Submit(BintMove.Pass(Me, sel))) return false;
            _sentPass = true;
            Dirty = true;
            return true;
        }

        public bool Reveal(int card)
        {
            Settle();
            if (!CanDeclare || !View.CanReveal(card)) return Refuse("notRevealable", Cue.InvalidInput);
            return Submit(BintMove.Reveal(Me, card));
        }

        public bool Minus()
        {
            Settle();
            if (!CanDeclare || !View.CanMinus) return Refuse("alreadyRequested", Cue.InvalidInput);
            return Submit(BintMove.Minus(Me));
        }

        public bool Ready()
        {
            Settle();
            if (!CanDeclare) return Refuse("alreadyReady", Cue.InvalidInput);
            return Submit(BintMove.Ready(Me));
        }

        /// <summary>
        /// No Settle here: a play while views are queued or held counts as Busy and is refused as
        /// notYourTurn.
        /// </summary>
        public bool Play(int card)
        {
            if (View.Phase != BintPhase.Play || View.Turn != Me || Busy || MeAuto)
                return Refuse("notYourTurn", Cue.Blocked);
            if (!View.LegalPlays().Contains(card)) return Refuse("mustFollow", Cue.InvalidInput);
            return Submit(BintMove.Play(Me, card));
        }

        /// The sawa call — the authority judges it.
        public bool Sawa()
        {
            // Phase and turn are not checked here; View.CanSawa alone decides whether the call is
            // offered.
            if (Busy || MeAuto || !View.CanSawa) return Refuse("notSure", Cue.Blocked);
            return Submit(BintMove.Sawa(Me));
        }

        /// Advance past a round's end.
        public bool Next()
        {
            // Returns false without a rejection sound, because this is a plain advance.
            if (Spectator || View.Phase != BintPhase.RoundOver || Busy)
                return false;
            return Submit(BintMove.Next(Me));
        }

        public void Resume()
        {
            // Online the server owns auto state; the change comes back through OnUpdate.
            if (_online != null) { _online.ResumeControl(); return; }
            if (!Auto) return;
            Auto = false;
            // Clearing the key makes RestartClock give the human a full clock even within the same
            // step.
            _clockKey = -1;
            RestartClock(View);
            Dirty = true;
        }

        // ---- presentation ----
        private void Settle()
        {
            // Offline only, and never during the deal or dealer pick; it presents every queued
            // view at once, so only the last view's hold and think delay remain.
            if (_online == null && !Dealing && !Picking) while (_queue.Count > 0) Present(_queue.Dequeue());
        }

        private bool Refuse(string key, Cue cue = Cue.InvalidInput)
        {
            RejectKey = key;
            RejectNonce++;
            Sound(cue);
            Dirty = true;
            return false;
        }

        /// <summary>
        /// Online this returns true at once; a failure comes later through the callback, which
        /// clears the pending pass and refuses with the server's error key.
        /// </summary>
        private bool Submit(BintMove move)
        {
            if (Spectator) return false;
            if (_online != null)
            {
                _online.Send(move, error => {
                    if (error == null) return;
                    _sentPass = false;
                    Refuse(error);
                });
                return true;
            }
            string reason = BintRules.Check(_s, move);
            if (reason != null) return Refuse(reason);
            ApplyOffline(move);
            // Sawa, Reveal and Minus keep their queued views so their pauses play out; every other
            // move flushes the queue.
            if (move.Kind != BintMoveKind.Sawa && move.Kind != BintMoveKind.Reveal && move.Kind != BintMoveKind.Minus) Settle();
            return true;
        }

        /// <summary>
        /// Last view received from the server, which may differ from View while frames wait in the
        /// queue.
        /// </summary>
        private BintView _lastIn;

        private void OnUpdate(BintOnlineUpdate u)
        {
            _autoOnline = u.Auto;
            _autoSeats = u.AutoSeats ?? Array.Empty<bool>();
            _awaySeats = u.AwaySeats ?? Array.Empty<bool>();
            if (u.View != null)
            {
                // A frame that repeats the state already on screen carries nothing new,
                // so it must not replay its events.
                bool repeat = BintView.Repeats(_lastIn, u.View);
                _lastIn = u.View;
                Receive(repeat ? u.View.WithoutEvents() : u.View);
            }
            // Taken before the clock is set so SetClockFromServer uses this update's phase length.
            _serverTotal = (float)u.TurnSeconds;
            if (u.SecondsLeft >= 0) SetClockFromServer((float)u.SecondsLeft);
            else if (_online != null) ClockSeat = -1;
            Dirty = true;
        }

        /// Take the server's phase clock: a new phase restarts it from the limit, then the
        /// server's time left is applied and the total is raised to cover it.
        private void SetClockFromServer(float seconds)
        {
            // For a server total of 20 and 25 seconds left, ClockTotal becomes 20, then 25, and
            // ClockLeft is 25.
            RestartClock(View);
            if (ClockSeat < 0) return;
            if (_serverTotal > 0) ClockTotal = _serverTotal;
            ClockLeft = seconds;
            if (ClockTotal < seconds) ClockTotal = seconds;
        }

        public void Tick(float dt)
        {
            // Pause freezes only offline games; online the view keeps following the server.
            if (Paused && _online == null) return;
            if (_hold > 0)
            {
                _hold -= dt;
                // The end of a hold also ends the deal animation that set it.
                if (_hold <= 0) { _hold = 0; if (Dealing) Dealing = false; Dirty = true; }
            }
            if (_think > 0) _think -= dt;
            RunClock(dt);
            if (Picking) return;
            // At most one queued view is shown per tick, and nothing else runs in a tick that
            // shows one.
            if (_hold <= 0 && _queue.Count > 0) { Present(_queue.Dequeue()); return; }
            // Online no local bot ever acts.
            if (_online != null || _hold > 0 || _think > 0) return;
            StepOffline();
        }

        private void RunClock(float dt)
        {
            if (ClockSeat < 0 || Dealing || Picking || !_clockOn) return;
            if (_online == null && _hold > 0) return; // server mode keeps counting during the hold — its clock is truth
            float before = ClockLeft;
            ClockLeft = Math.Max(0, ClockLeft - dt);
            // The pulse uses the rounded-up second: at 4.3 left it sounds for 5, at 3.99 for 4;
            // before > ClockLeft keeps a zero-length tick from pulsing.
            if (ClockSeat == Me && !MeAuto)
            {
                int whole = (int)Math.Ceiling(ClockLeft);
                if (whole != _lastWarn && whole <= BintTimings.ClockWarnSeconds && whole > 0 && before > ClockLeft) { _lastWarn = whole; Sound(Cue.ClockWarn); }
            }
            // Online the clock only counts down for display; expiry is left to the server.
            if (ClockLeft > 0 || _online != null) return;
            if (ClockSeat == Me && !Auto) ExpireMe();
            else ClockLeft = 0.001f; // a seat on auto never holds the clock at zero
        }

        /// Views queue behind a running hold so successive decisions play back with pauses.
        public void Receive(BintView v)
        {
            // Any backlog forces queueing, so a view can never overtake one already waiting.
            if (_hold > 0 || _queue.Count > 0 || Picking) _queue.Enqueue(v);
            else Present(v);
        }

        private void Present(BintView v)
        {
            BintView prev = View;
            View = v;
            // Within one round's Pass phase the selection survives new views; anything else clears
            // it.
            if (prev == null || v.Round != prev.Round || v.Phase != BintPhase.Pass) { PassSel.Clear(); if (v.Phase != BintPhase.Pass) _sentPass = false; }
            float hold = 0f;
            bool deal = false;
            // The hold is the longest any event asks for, except Sawa, whose time is added on top.
            foreach (BintEvent e in v.Events)
            {
                switch (e.Kind)
                {
                    case BintEventKind.Dealt:
                        deal = true;
                        hold = Math.Max(hold, DealTime(v));
                        break;
                    case BintEventKind.PassDone:
                        if (e.Seat == Me) Sound(Cue.BintPass);
                        hold = Math.Max(hold, 0.15f); break;
                    // The human's own reveal adds no pause; another seat's reveal holds 0.4
                    // seconds.
                    case BintEventKind.Revealed: Sound(e.Seat == Me ? Cue.BintReveal : Cue.Notice); hold = Math.Max(hold, e.Seat == Me ? 0 : BintTimings.DeclareHold); break;
                    case BintEventKind.MinusRequested: Sound(e.Seat == Me ? Cue.BintMinus : Cue.Notice); hold = Math.Max(hold, e.Seat == Me ? 0 : BintTimings.DeclareHold); break;
                    case BintEventKind.Ready: if (e.Seat == Me) Sound(Cue.BintReady); hold = Math.Max(hold, e.Seat == Me ? 0 : BintTimings.ReadyHold); break;
                    // The taken trick stays on the table to be read before the next lead.
                    case BintEventKind.TrickWon: Sound(e.Seat == Me ? Cue.BintTrickWin : Cue.BintTrickCollect); hold = Math.Max(hold, 1.9f); break;
                    case BintEventKind.Sawa:
                        Sound(Cue.BintCollectAll);
                        hold += BintTimings.SawaShow; // its own reveal + re-score rest, past the shared hold
                        SawaCalled?.Invoke(e.Seat, e.Aux);
                        break;
                    case BintEventKind.RoundEnded: hold = Math.Max(hold, BintTimings.RoundEndHold); RoundFinished?.Invoke(v); break;
                    case BintEventKind.GameEnded: GameFinished?.Invoke(v); break;
                }
            }
            // Dealing stays true until Tick runs this hold out.
            if (deal) { Dealing = true; DealNonce++; }
            _hold = hold;
            _think = ThinkFor(v);
            RestartClock(v);
            Dirty = true;
            Moved?.Invoke(prev, v);
        }

        /// <summary>
        /// Delay before the next offline bot move; a human already ready in Declare gets a short
        /// fixed wait.
        /// </summary>
        private float ThinkFor(BintView v)
        {
            switch (v.Phase)
            {
                case BintPhase.Pass: return Between(BintTimings.PassThinkMin, BintTimings.PassThinkMax);
                case BintPhase.Window: return (Me >= 0 && v.Ready[Me]) ? BintTimings.ReadyHold : Between(BintTimings.WindowThinkMin, BintTimings.WindowThinkMax);
                case BintPhase.Play: return v.Turn == Me && MeAuto ? Between(BintTimings.AutoThinkMin, BintTimings.AutoThinkMax) : Between(BintTimings.PlayThinkMin, BintTimings.PlayThinkMax);
                default: return 0;
            }
        }

        /// <summary>
        /// A draw of 500 out of 1000 gives Between(0.6, 1.5) = 0.6 + 0.9 * 0.5 = 1.05 seconds.
        /// </summary>
        private float Between(float a, float b) { return a + (b - a) * _pace.NextInt(1000) / 1000f; }

        // ---- clock: one key per phase step, so the clock restarts only when the step changes ----
        private long KeyOf(BintView v)
        {
            switch (v.Phase)
            {
                case BintPhase.Pass: return v.Round * 10L + 1;
                case BintPhase.Window: return v.Round * 10L + 2;
                case BintPhase.Play: return ((v.Round * 100L + v.TrickNo) * 10 + v.TrickCards.Length) * 10 + 3;
                default: return -2;
            }
        }

        /// <summary>
        /// In Pass and Declare the clock runs only for the human until they confirm or are ready;
        /// in Play it follows whoever's turn it is.
        /// </summary>
        private void RestartClock(BintView v)
        {
            long key = KeyOf(v);
            if (key == _clockKey)
            {
                // Within the same step, a human who has confirmed the pass or is ready leaves the clock.
                if (Me >= 0 && ((v.Phase == BintPhase.Pass && v.PassConfirmed[Me]) || (v.Phase == BintPhase.Window && v.Ready[Me]))) ClockSeat = -1;
                return;
            }
            _clockKey = key;
            _lastWarn = -1;
            BintConfig cfg = new BintConfig(v.N, v.Options);
            switch (v.Phase)
            {
                case BintPhase.Pass: ClockSeat = Me < 0 || v.PassConfirmed[Me] ? -1 : Me; ClockTotal = cfg.PassSeconds; break;
                case BintPhase.Window: ClockSeat = Me < 0 || v.Ready[Me] ? -1 : Me; ClockTotal = cfg.WindowSeconds; break;
                case BintPhase.Play: ClockSeat = v.Turn; ClockTotal = LiveContent.TurnLength.Seconds; break;
                default: ClockSeat = -1; ClockTotal = 0; break;
            }
            // A human on auto shows no clock for their own seat.
            if (ClockSeat == Me && MeAuto) ClockSeat = -1;
            ClockLeft = ClockTotal;
        }

        // ---- offline stepping: bots act, an idle human freezes the stream ----
        private void ApplyOffline(BintMove move)
        {
            // A null result leaves the state and the view untouched.
            BintState next = BintRules.Apply(_s, move);
            if (next == null) return;
            _s = next;
            Receive(BintView.From(_s, Me));
        }

        /// <summary>
        /// Makes at most one bot move per call, so every bot decision gets its own view and its own
        /// pause.
        /// </summary>
        private void StepOffline()
        {
            if (_s.Phase == BintPhase.RoundOver || _s.Phase == BintPhase.GameOver) return;
            for (int seat = 0; seat < Seats; seat++)
            {
                // In Play the actor is always the seat to move; in Pass and Declare the loop walks
                // the seats in order.
                int actor = _s.Phase == BintPhase.Play ? _s.Turn : seat;
                // The human blocks bots only in Play; in Pass and Declare the loop moves past
                // them.
                if (actor == Me && !Auto) { if (_s.Phase == BintPhase.Play) return; /* the human acts */ }
                else if ((_s.Phase != BintPhase.Pass || _s.PassChoice[actor] == null)
                    && (_s.Phase != BintPhase.Window || !_s.Ready[actor]))
                {
                    BintMove bot = BintBot.Choose(BintView.From(_s, actor), _level, _rng[actor]);
                    if (bot != null) ApplyOffline(bot);
                    return; // every bot decision is its own stream entry
                }
            }
        }

        /// <summary>
        /// Runs offline only, when the human's clock reaches zero: it turns on auto and makes the
        /// overdue move through the bot.
        /// </summary>
        private void ExpireMe()
        {
            Auto = true;
            ClockSeat = -1;
            if (_s.Phase == BintPhase.Pass)
            {
                BintMove move = BintBot.Choose(BintView.From(_s, Me), _level, _rng[Me]);
                if (move != null) ApplyOffline(move);
            }
            else if (_s.Phase == BintPhase.Window)
            {
                // Every seat's bot finishes the declare window, with a bounded number of moves each.
                for (int seat = 0; seat < Seats; seat++)
                    for (int safety = 0; safety < 6 && _s.Phase == BintPhase.Window && !_s.Ready[seat]; safety++)
                    {
                        BintMove bot = BintBot.Choose(BintView.From(_s, seat), _level, _rng[seat]);
                        if (bot == null) break;
                        ApplyOffline(bot);
                    }
            }
            else if (_s.Phase == BintPhase.Play && _s.Turn == Me)
            {
                BintMove move = BintBot.Choose(BintView.From(_s, Me), _level, _rng[Me]);
                if (move != null) ApplyOffline(move);
            }
            Dirty = true;
        }

        /// <summary>
        /// Replaces the state outright; the new view goes through Receive like any other.
        /// </summary>
        internal void DevJump(BintState state)
        {
            _s = state;
            Receive(BintView.From(_s, Me));
        }

        internal void DevAuto()
        {
            Auto = true;
            ClockSeat = -1;
            Dirty = true;
        }

        public void Sound(Cue cue)
        {
            // A failing cue player is ignored, so sound can never break a move.
            try { CuePlayer?.Invoke(cue); } catch (Exception) { }
        }

        /// <summary>
        /// With 4 seats and Anchor 3, relative position 2 is seat (3 + 2) % 4 = 1.
        /// </summary>
        public int SeatAt(int rel) { return (Anchor + rel) % Seats; }
        /// <summary>
        /// The extra + Seats and second modulo turn C#'s negative remainder positive: seat 1 from
        /// anchor 3 gives ((-2 % 4) + 4) % 4 = 2.
        /// </summary>
        public int RelOf(int seat) { return ((seat - Anchor) % Seats + Seats) % Seats; }

        /// Who receives your pass, and whose pass reaches you. Only a client knows its
        /// own seat, so this lives here, not in the view.
        public int PassTo => View.Dir == PassDir.None || Spectator ? -1 : BintRules.PassTarget(Seats, Me, View.Dir);
        /// <summary>
        /// Searches every seat for the one whose pass target is the human; -1 when none matches.
        /// </summary>
        public int PassFrom
        {
            get
            {
                if (View.Dir == PassDir.None || Spectator) return -1;
                for (int seat = 0; seat < Seats; seat++)
                    if (BintRules.PassTarget(Seats, seat, View.Dir) == Me) return seat;
                return -1;
            }
        }

        /// <summary>
        /// Returns null for seats outside Cast, including -1.
        /// </summary>
        public SeatProfile ProfileOf(int seat)
        {
            if (seat < 0 || seat >= Cast.Length) return null;
            return Cast[seat];
        }
    }
}
