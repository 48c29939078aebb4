/*
 * Keeps one table's game state and derives everything the screen shows from it in one place,
 * Recompute, so hand rows, groups, layable melds, addable cards and the hand plan always match the
 * same state. Player requests are checked against the rules and go through Apply. Offline, Apply
 * builds the next state at once. Online, it sends the move, and the server's answer comes back
 * through Receive. Either way the same chain follows: recompute, hand-over bookkeeping (HandOver),
 * cues and voice, then an announcement or the next bot and the result countdown. Nothing runs by
 * itself: the scene calls Tick, which advances the private timers that drive dealing, bots,
 * clocks, warnings and the waiver window. Emit only raises Dirty, and the scene clears it after
 * drawing.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Domain;
using Fenverel.Domain.Pairs;
using UnityEngine;
using Move = Fenverel.Domain.FenverelMove;
using Rules = Fenverel.Domain.FenverelRules;
using State = Fenverel.Domain.FenverelState;

namespace Fenverel.Table
{
    /// <summary>
    /// Application layer: sits between the immutable rules engine and the view.
    /// Holds the current <see cref="State"/>, validates requests with
    /// <see cref="Rules"/>, asks the opponent bots for their move, and tells
    /// interested observers when something changed.
    /// </summary>
    public sealed class TableController
    {
        /// <summary>
        /// Seat index of the local player. Selection, hand layout, the turn clock and auto-play all
        /// refer to this seat.
        /// </summary>
        public const int Me = 0;

        /// <summary>
        /// Seconds ScheduleBot waits before a bot moves outside Act when the last move
        /// neither took a discard nor made a descent.
        /// </summary>
        const float MeldFlightHold = 0.75f;

        /// <summary>
        /// Every legality check and every offline state transition goes through this one rules
        /// instance.
        /// </summary>
        readonly FenverelRules _rules = FenverelRules.Instance;
        public BotLevel BotLevel { get; }
        public TeamLayout Teams { get; set; }

        /// <summary>Fires with the state before and after every legal move.</summary>
        public event System.Action<State, State> Moved;

        /// <summary>Fires once when a round or the match ends.</summary>
        public event System.Action<State> RoundEnded;
        /// <summary>
        /// One bot per seat, indexed by seat. Slot 0 is never filled, and online no slot is filled
        /// because the server plays the other seats.
        /// </summary>
        readonly FenverelBot[] _bots;
        readonly FenverelBot _stand;

        /// <summary>
        /// When false, StartDeal never enters the Dealing stage and hands straight to the bots.
        /// </summary>
        readonly bool _animateDeal;
        public bool AnimatesDeal => _animateDeal;

        // Whether a dealt hand is played under the timer.
        readonly bool _turnClock;
        /// <summary>
        /// Set only when a remote table is supplied (see the constructor); a spectator's requests
        /// are ignored throughout.
        /// </summary>
        public bool Spectator { get; }
        public bool Waiter { get; set; }
        /// <summary>
        /// Null for an offline table; Online and every server path key off whether this is set.
        /// </summary>
        readonly IRemoteTable _remote;
        public bool Online => _remote != null;

        /// <summary>For the table's few server-only affordances.</summary>
        public IRemoteTable Remote => _remote;

        /// <summary>The server's own clock for the turn in play (real seconds).</summary>
        double? _serverEndsReal;

        /// <summary>Set whenever something shown changes; the scene clears it once it has rendered.</summary>
        public bool Dirty;

        /// <summary>
        /// Replaced in the constructor and afterwards only by Recompute, so a new state never
        /// appears without its derived hand fields.
        /// </summary>
        public State Game { get; private set; }

        /// <summary>Set once the player has asked for the next round online, until a new state lands.</summary>
        public bool Continued { get; private set; }

        /// <summary>How the hand is laid out. Straight keeps it in card order; the rest regroup it.</summary>
        public HandStyle HandStyle { get; private set; }

        // Derived from the hand; the controller never lets the two diverge.
        public List<int> HandOrder { get; private set; } = new List<int>();

        /// <summary>The hand laid out as the player sees it: one list of cards per row.</summary>
        public List<List<int>> HandRows { get; private set; } =
            new List<List<int>> { new List<int>(), new List<int>(), new List<int>() };

        /// <summary>
        /// The colour each run is shown in, by its first card. A group keeps its
        /// colour across every rearrangement and only takes a new one when it is
        /// made. It lives here, not in the view, so that simulating a move can
        /// recompute the list without disturbing it.
        /// </summary>
        public Dictionary<int, int> GroupColors { get; private set; } = new Dictionary<int, int>();

        /// <summary>The runs the current arrangement shows.</summary>
        public List<IReadOnlyList<int>> Groups { get; private set; } = new List<IReadOnlyList<int>>();

        /// <summary>The groups that can actually be laid, possibly with one card shed.</summary>
        public IReadOnlyList<IReadOnlyList<int>> Layable { get; private set; } = new List<IReadOnlyList<int>>();

        /// <summary>Card id -> the ids of the melds it could extend.</summary>
        public Dictionary<int, List<int>> Addable { get; private set; } = new Dictionary<int, List<int>>();

        /// <summary>
        /// Value of Layable as ArrangedMelds scores it; it also covers the shed variant when
        /// ShedOneFor was used.
        /// </summary>
        public int GroupsValue { get; private set; }
        /// <summary>
        /// True when Layable is a legal descent or lay right now, after trying the arrangement as
        /// is and then ShedOneFor.
        /// </summary>
        public bool GroupsReady { get; private set; }
        /// <summary>
        /// Null except on the player's own Act. It comes from the rules' plan for the
        /// arranged groups, or from the cached whole-hand search when that gives nothing.
        /// </summary>
        public HandPlan HandPlan { get; private set; }

        /// <summary>
        /// Recompute copies a new selection into this set instead of replacing it, so outside
        /// holders keep a live reference.
        /// </summary>
        public readonly HashSet<int> Selected = new HashSet<int>();

        /// <summary>Seconds of table time, advanced by <see cref="Tick"/>.</summary>
        public float Now { get; private set; }

        /// <summary>The final-round guide, while it is open.</summary>
        public FinalRoundGuide Guide { get; private set; }

        /// <summary>
        /// For each seat, the hand size at which its remaining-cards call was last made, or -1.
        /// HandOver rebuilds it when the round or the seat count changes.
        /// </summary>
        int[] _said = new int[0];

        /// <summary>
        /// Real seconds used for every server deadline and silence check. It is kept apart from
        /// Now, which only moves when Tick is called.
        /// </summary>
        public System.Func<double> RealTime = () => Time.realtimeSinceStartupAsDouble;

        /// <summary>Plays a feedback cue.</summary>
        public System.Action<Cue> CuePlayer = Feedback.Play;

        /// <summary>
        /// Called with a voice line and the seat count. Speak and SpeakLate read it once per call
        /// and speak nothing when it is null.
        /// </summary>
        public System.Action<VoiceLine, int> Voice = TableVoice.Say;

        /// <summary>
        /// Reused buffer that GameCues.ForEvents fills in SideEffects; it is cleared after every
        /// move.
        /// </summary>
        readonly List<Cue> _cues = new List<Cue>(8);
        /// <summary>
        /// Voice lines held back after a move that ends on a throw. SpeakLate releases them once
        /// the announcement is shown.
        /// </summary>
        readonly List<VoiceLine> _lateCalls = new List<VoiceLine>(2);
        /// <summary>
        /// The remaining-cards line chosen by HandOver. The Speak call for the same move consumes
        /// it, so Apply and Receive must run HandOver before SideEffects.
        /// </summary>
        VoiceLine? _leftCall;

        /// <summary>
        /// Every cue goes through here, so a failing player never interrupts the move that caused
        /// the cue.
        /// </summary>
        void PlayCue(Cue cue)
        {
            try { CuePlayer?.Invoke(cue); } catch { /* feedback is never allowed to break a move */ }
        }

        /// <summary>The dealer selection is being shown.</summary>
        public bool DealerPick { get; private set; }
        /// <summary>
        /// How many dealer redraws have been shown so far. FireDealerStep raises it until it
        /// reaches DealerRedraws.Count.
        /// </summary>
        public int DealerStage { get; private set; }

        public bool Dealing { get; private set; }
        /// <summary>
        /// Goes up once per animated deal, so two successive deals can be told apart.
        /// </summary>
        public int DealNonce { get; private set; }

        /// <summary>A discard waiting for the player's confirmation.</summary>
        public int? PendingDiscard { get; private set; }

        /// <summary>Set when a hand has been declared, until its announcement is done.</summary>
        public HandEnding? Announcing { get; private set; }
        /// <summary>
        /// Goes up each time an announcement moves to its shown stage.
        /// </summary>
        public int AnnounceNonce { get; private set; }
        public bool AnnounceShown { get; private set; }
        public bool Settling { get; private set; }
        /// <summary>
        /// True when no announcement is up and nothing is settling.
        /// </summary>
        public bool EndShown => Announcing == null && !Settling;

        /// <summary>The seat whose discard is in flight.</summary>
        public int? ThrowingSeat { get; private set; }

        /// <summary>
        /// Once set, nothing here clears it, and WatchServer stops asking for resyncs.
        /// </summary>
        public bool ServerGone { get; private set; }

        /// <summary>Goes down the moment an answer from the far end does not match the game as it stands.</summary>
        public void MarkServerGone() => ServerGone = true;

        /// <summary>
        /// True when the move being handled started from Declare. Speak then holds non-hand
        /// lines, and StartAnnouncement waits longer before showing the declaration.
        /// </summary>
        bool _callAfterThrow;

        /// <summary>
        /// When set, Apply and BotMove log timings read from the shared stopwatch.
        /// </summary>
        public static bool Profile;
        readonly System.Diagnostics.Stopwatch _watch = new System.Diagnostics.Stopwatch();

        public bool LedgerOpen { get; private set; }

        /// <summary>
        /// Value of the selection's melds when it partitions into legal melds, otherwise the plain
        /// sum of its card values.
        /// </summary>
        public int SelectionValue { get; private set; }

        /// <summary>True only when the selection can be laid as it stands.</summary>
        public bool SelectionReady { get; private set; }

        /// <summary>
        /// Goes up on every refusal, including repeated identical ones.
        /// </summary>
        public int RejectNonce { get; private set; }

        /// <summary>Whether the last refusal was the rule not accepting the cards.</summary>
        public bool Rejected { get; private set; }

        /// <summary>
        /// Goes up whenever the seat to move or the round changes. Clock keys, grace and warning
        /// bells are all tied to it.
        /// </summary>
        public int TurnNonce { get; private set; }

        /// <summary>A waiver call is on its way to the server.</summary>
        bool _kashoSent;
        public bool Paused { get; private set; }
        public TableNotice Notice { get; private set; }
        /// <summary>
        /// Goes up whenever HandOver finds a notice, even when the notice is the same as the last
        /// one.
        /// </summary>
        public int NoticeNonce { get; private set; }

        /// <summary>The machine is playing the player's hand.</summary>
        public bool AutoPlay { get; private set; }

        /// <summary>A resume request is on its way; the player stays on auto-play until it is answered.</summary>
        public bool ResumePending { get; private set; }

        /// <summary>
        /// Goes up each time the server refuses to hand the seat back.
        /// </summary>
        public int ReturnRefusedNonce { get; private set; }

        /// <summary>Whose move the clock is on and when it hits zero, for the table's timer rings. Null between moves.</summary>
        public TurnClockView? Clock { get; private set; }

        /// <summary>
        /// Seconds left before the next round starts automatically, or 0 when no countdown is
        /// running.
        /// </summary>
        public float NextRoundLeft => _result.On ? _result.Left : 0f;

        public bool KashoOpen => Game.Phase == TurnPhase.Kasho && !Dealing && !DealerPick;

        /// <summary>
        /// Also false while a waiver call is waiting for the server, so the call cannot be sent
        /// twice.
        /// </summary>
        public bool CanCallKasho => !Spectator && KashoOpen && !AutoPlay && !_kashoSent && Game.KashoEligible(Me);

        public float KashoLeft
        {
            // Online, the time comes from the server deadline. Offline, it comes from the local
            // window, which shows its full 10 seconds until ArmKasho starts it.
            get
            {
                if (!KashoOpen) return 0f;
                if (Online)
                    return _serverEndsReal.HasValue ? (float)Math.Max(0d, _serverEndsReal.Value - RealTime()) : 0f;
                return _kasho.On ? Math.Max(0f, _kasho.Left) : 10f;
            }
        }

        /// <summary>
        /// Hidden during the _declareReveal hold, so the declaration offer appears only after the
        /// player's own throw has been shown.
        /// </summary>
        public bool DeclareShown => !Spectator && !AutoPlay && !Paused && Announcing == null
            && Game.Phase == TurnPhase.Declare && Game.CurrentSeat == Me && !_declareReveal.On;

        /// <summary>
        /// Any of these stops player moves and bots. A discard waiting for confirmation counts
        /// here.
        /// </summary>
        public bool Frozen => Paused || DealerPick || Dealing || PendingDiscard.HasValue
            || Announcing.HasValue || Settling || Guide != null;

        /// <summary>
        /// Like Frozen but without PendingDiscard, so the turn clock keeps running while a discard
        /// confirmation is on screen.
        /// </summary>
        bool ClockFrozen => Paused || DealerPick || Dealing
            || Announcing.HasValue || Settling || Guide != null;

        public int SeatCount => Game.Config.SeatCount;

        public bool PlayAids { get; set; }
        public bool WarnBeforeAddableThrow { get; set; }

        /// <summary>Seconds a normal turn lasts.</summary>
        public int TurnSeconds =>
            FenverelConfig.IsTurnSeconds(Game.Config.TurnDurationSeconds)
                ? Game.Config.TurnDurationSeconds
                : LiveContent.TurnLength.Seconds;

        // Local present-moment timers. No coroutines or wall-clock reads: the
        // scene pumps Tick and the controller fires due work exactly once.
        readonly Timer _bot;
        readonly Timer _deal;
        readonly Timer _dealSound;
        readonly Timer _announce;     // ending-declaration voice cadence
        readonly Timer _settle;       // single/double end-result voice
        readonly Timer _guide, _throw, _watchdog, _clock, _warn, _result, _dealer, _kasho, _kashoBots, _declareReveal;
        /// <summary>
        /// The timers Tick advances, in the order they fire within one tick. A timer left out of
        /// this array would never fire. The bot and the watchdog come last, after the stage timers
        /// of the same tick.
        /// </summary>
        readonly Timer[] _timers;

        /// <summary>
        /// Shuffle cues still to play during the deal animation.
        /// </summary>
        int _dealSoundLeft;
        /// <summary>
        /// Counts ticks. Timer.Start stamps it into Born so a timer armed during a tick is not
        /// charged for that tick.
        /// </summary>
        int _tickId;
        /// <summary>
        /// The bot ScheduleBot picked; FireBot plays it when the bot timer runs out.
        /// </summary>
        FenverelBot _botPending;
        /// <summary>
        /// Seconds left on the offline clock when it last stopped. While it runs, the remaining
        /// time is this minus (Now - _clockStartedAt).
        /// </summary>
        float _clockLeft;
        float? _serverTotal;
        string _serverStage;
        float _clockStartedAt;
        bool _clockRunning;
        /// <summary>
        /// The clock key _clockLeft belongs to, or -1. A different key means a fresh clock.
        /// </summary>
        int _clockTurn = -1;
        /// <summary>
        /// The TurnNonce on which ClockOut granted grace. One grace per turn; a second time-out
        /// hands the seat to auto-play.
        /// </summary>
        int _graceTurn = -1;
        int _warnedTurn = -1;
        /// <summary>
        /// The turn and clock key the warning bells are counting for; _lastBell is the lowest
        /// second already rung, int.MaxValue when none has rung.
        /// </summary>
        int _warnTurn = -1;
        int _lastBell = int.MaxValue;
        int _warnKey = -1;
        /// <summary>
        /// Backoff for RequestResync. The gap starts at 5 s, doubles after each granted request up
        /// to 30 s, and drops back to 5 s when a new server state lands.
        /// </summary>
        double _lastResync = double.NegativeInfinity;
        float _resyncGap = 5f;
        /// <summary>
        /// Real time of the last server message. NaN until the first one; WatchServer then seeds it
        /// with the current time.
        /// </summary>
        double _lastViewReal = double.NaN;
        /// <summary>
        /// While true, ArmResult never starts the automatic next-round countdown.
        /// </summary>
        public bool HoldResult;
        /// <summary>
        /// Sets up bots and timers before the first state, because Recompute, the dealer timer and
        /// ScheduleBot below all depend on them.
        /// </summary>
        public TableController(int seed, FenverelConfig config, BotLevel level = BotLevel.Normal,
            State initial = null, bool dealerPick = false, bool animateDeal = false,
            bool turnClock = false, HandStyle handStyle = HandStyle.Straight,
            IRemoteTable remote = null, bool spectator = false)
        {
            _remote = remote;
            // A spectator flag without a remote table is ignored, so an offline table always
            // plays.
            Spectator = spectator && remote != null;
            BotLevel = level;
            _animateDeal = animateDeal;
            _turnClock = turnClock;
            HandStyle = handStyle;
            _stand = new FenverelBot(BotLevel.Hard, seed + 97);
            _bots = new FenverelBot[config.SeatCount];
            // Offline only: seats 1 and up each get their own bot, seeded seed + seat.
            if (remote == null)
                for (int s = 1; s < config.SeatCount; s++)
                    _bots[s] = new FenverelBot(level, seed + s);
            _bot = new Timer(this, FireBot);
            _deal = new Timer(this, FireDealDone);
            _dealSound = new Timer(this, FireDealSound);
            _announce = new Timer(this, FireAnnounceStage);
            _settle = new Timer(this, FireSettled);
            _guide = new Timer(this, DismissGuide);
            _throw = new Timer(this, FireThrowLanded);
            // The watchdog repeats every 2 seconds by its period rather than firing once.
            _watchdog = new Timer(this, Unstick) { Period = 2f };
            _clock = new Timer(this, ClockOut);
            _warn = new Timer(this, FireWarn);
            _result = new Timer(this, FireResultCountdown);
            _dealer = new Timer(this, FireDealerStep);
            _kasho = new Timer(this, FireKashoEnd);
            _kashoBots = new Timer(this, FireKashoBots);
            // The declaration stands alone before the throw; this holds what follows it.
            _declareReveal = new Timer(this, Emit);
            _timers = new[] { _deal, _dealSound, _announce, _settle, _guide, _throw, _declareReveal,
                _clock, _warn, _result, _dealer, _kashoBots, _kasho, _bot, _watchdog };

            // A supplied state is used as is; otherwise the rules deal a new game from the seed.
            var game = initial ?? _rules.Initial(config, seed);
            Game = game;
            // Dealer selection is shown only for the very first move of round one, and only when
            // there are dealer cards.
            DealerPick = dealerPick && OpensOnDealerPick(game);
            // Passing the state explicitly lets Recompute see its deal event and sort the hand
            // fresh.
            Recompute(new HashSet<int>(), game);
            // With redraws, the first step waits 1.6 s; with none, the single draw stays up 2.8 s
            // before the deal.
            if (DealerPick) _dealer.Start(game.DealerRedraws.Count > 0 ? 1.6f : 2.8f);

            // During dealer selection Frozen holds, so this only syncs the clock; the bots start
            // once the deal is done.
            ScheduleBot();
            // The watchdog runs only for an offline timed table.
            if (_turnClock && remote == null) _watchdog.Start(2f);
            // Starts the next-round countdown when the initial state is already a finished round.
            ArmResult();
        }

        /// <summary>
        /// Raised by RequestResync; the host is expected to fetch the server state and pass it to
        /// Receive.
        /// </summary>
        public event System.Action ResyncRequested;

        /// <summary>
        /// True only before any move of round one when dealer cards exist.
        /// </summary>
        public static bool OpensOnDealerPick(State g) => g.DealerCards.Count > 0 && g.Round == 1 && g.MoveIndex == 0;

        /// <summary>
        /// Linear scan, used to check that a card id is in a hand before acting on it.
        /// </summary>
        static bool Contains(IReadOnlyList<int> list, int id)
        {
            for (int i = 0; i < list.Count; i++) if (list[i] == id) return true;
            return false;
        }

        /// <summary>
        /// Advances every built-in table timer exactly once with the supplied
        /// elapsed time. Dirty remains true until the scene renders.
        /// </summary>
        public void Tick(float dt)
        {
            // A zero or negative step is ignored: Now, the tick id and every timer stay as they
            // are.
            if (dt <= 0f) return;
            Now += dt;
            _tickId++;
            for (int i = 0; i < _timers.Length; i++)
            {
                var t = _timers[i];
                // A timer armed during this very tick is skipped until the next one, so it is
                // never charged time that passed before it started.
                if (!t.On || t.Born == _tickId) continue;
                t.Left -= dt;
                // Only a timer that has reached zero or gone below it fires.
                if (t.Left > 0f) continue;
                // A repeating timer rolls on by its own period.
                if (t.Period > 0f)
                {
                    // Overshoot is carried into the next period. If the step spanned more than one
                    // period, the timer restarts at a full period and still fires only once this
                    // tick. With a 0.045 s cadence and a 0.1 s step, Left goes to -0.055, then
                    // -0.01, then resets to 0.045.
                    t.Left += t.Period;
                    if (t.Left <= 0f) t.Left = t.Period;
                }
                else
                {
                    // Switched off before firing, so the callback can restart its own timer.
                    t.On = false;
                }
                // A failing callback is logged and the remaining timers still run this tick.
                try { t.Fire(); }
                catch (System.Exception e) { Debug.LogException(e); }
            }
            // Online, the server deadline is checked after the local timers have run.
            if (Online)
            {
                FollowServerClock();
                WatchServer();
            }
        }

        void Emit() => Dirty = true;

        /// <summary>Ends the dealer selection and starts the deal.</summary>
        public void ConfirmDealer()
        {
            // Ignored unless the dealer selection is showing. The selection timer is cancelled
            // first so it cannot confirm a second time.
            if (!DealerPick) return;
            _dealer.Cancel();
            DealerPick = false;
            Emit();
            StartDeal();
        }

        /// <summary>
        /// With two redraws the steps wait 1.6 s, then 2.8 s on the last one, and the next firing
        /// confirms. With no redraws the first firing confirms at once.
        /// </summary>
        void FireDealerStep()
        {
            if (!DealerPick) return;
            if (DealerStage >= Game.DealerRedraws.Count) { ConfirmDealer(); return; }
            DealerStage++;
            Emit();
            _dealer.Start(DealerStage >= Game.DealerRedraws.Count ? 2.8f : 1.6f);
        }

        /// <summary>Screen seconds given to the dealing animation.</summary>
        public static float DealDuration(State g) => 0.045f *
            (g.Config.HandSize * g.Config.SeatCount + g.Config.DealerExtraCards);

        void StartDeal()
        {
            // Without the animation the bots and clock start at once and Dealing never turns on.
            if (!_animateDeal)
            {
                ScheduleBot();
                return;
            }
            Dealing = true;
            DealNonce++;
            Emit();
            // Dealing is now set, so this takes the clock off screen for the duration of the deal.
            SyncClock();
            // One cue fewer than the cards dealt, because the first cue plays right away below.
            _dealSoundLeft = Game.Config.HandSize * Game.Config.SeatCount + Game.Config.DealerExtraCards - 1;
            PlayCue(Cue.Shuffle);
            // The shuffle cue repeats every 0.045 s, the same pace DealDuration allows per card.
            _dealSound.Period = 0.045f;
            _dealSound.Start(0.045f);
            _deal.Start(DealDuration(Game));
        }

        void FireDealSound()
        {
            // Cancels itself when the count runs out; FireDealDone also cancels it in case the
            // deal ends first.
            if (--_dealSoundLeft < 0) { _dealSound.Cancel(); return; }
            PlayCue(Cue.Shuffle);
        }

        void FireDealDone()
        {
            // Ends the deal stage and starts whoever moves first.
            _dealSound.Cancel();
            Dealing = false;
            Emit();
            ScheduleBot();
        }

        /// <summary>Diagnostic only: hand the player's hand to the machine.</summary>
        public void DevAutoPlay()
        {
            // Turns on auto-play directly, without the clock or the server.
            AutoPlay = true;
            Emit();
            ScheduleBot();
        }

        /// <summary>Diagnostic: put the final-round guide on screen directly.</summary>
        public void DevGuide()
        {
            // Built for the player's seat from the current totals.
            Guide = FinalRoundGuide.Build(Game.Config, Game.Totals, Me);
            Emit();
        }

        /// <summary>Diagnostic: hear a ready hand announce itself, even once it has been heard.</summary>
        public void DevReplayCall()
        {
            // Lines for the current state against itself. Everything except hand lines is held,
            // and the announcement below speaks them only if the current events contain a
            // declaration. Otherwise they wait for the next announcement.
            foreach (VoiceLine l in GameVoice.ForMove(Game, Game))
                if (l.Kind != VoiceLineKind.Hand) _lateCalls.Add(l);
            StartAnnouncement(Game);
        }

        /// <summary>Starting the first hand is the player's own act, like any other deal.</summary>
        public void BeginDeal()
        {
            // Only before the first move, and never during dealer selection or a deal already
            // running.
            if (DealerPick || Dealing || Game.MoveIndex != 0) return;
            StartDeal();
        }

        /// <summary>
        /// Stops the world without changing it: the bots wait and the clock
        /// stops counting, keeping what was left.
        /// </summary>
        public void Pause()
        {
            // Only the bot timer is cancelled. The other timers keep counting, and each checks
            // Paused or Frozen when it fires.
            _bot.Cancel();
            Paused = true;
            Emit();
            SyncClock();
        }

        /// <summary>Starts the world on, exactly where it was left.</summary>
        public void Resume()
        {
            // ScheduleBot restarts the clock through SyncClock, and ArmResult restarts a due
            // countdown.
            if (!Paused) return;
            Paused = false;
            Emit();
            ScheduleBot();
            ArmResult();
        }

        /// <summary>
        /// The player asks for control back. Online the server settles it;
        /// offline it is honoured at once unless it is the player's move, which
        /// the machine finishes first.
        /// </summary>
        public void ResumeControl()
        {
            // Only meaningful while auto-play holds, and never for a spectator.
            if (!AutoPlay || Spectator) return;
            if (Online)
            {
                // Online, the request is sent once and auto-play stays on until the server answers
                // or a state with auto-play off arrives.
                if (ResumePending) return;
                ResumePending = true;
                Emit();
                SafeRemote(() => _remote.ResumeControl(ResumeAnswered));
                return;
            }
            // During the player's own move the machine keeps playing, and HandOver grants the
            // return once that move is over.
            if (MyMove(Game)) { ResumePending = true; Emit(); return; }
            AutoPlay = false;
            ResumePending = false;
            Emit();
            // The player's clock picks up from what was banked when auto-play started.
            SyncClock();
        }

        /// <summary>False means the server did not hand the hand back.</summary>
        void ResumeAnswered(bool accepted)
        {
            // An acceptance changes nothing here; auto-play goes off through ServerAuto when the
            // refreshed state arrives.
            if (accepted) return;                 // the answer arrives with the refreshed state
            if (!ResumePending) return;
            ResumePending = false;
            Emit();
            PlayCue(Cue.InvalidInput);
        }
        public void DrawStock() => Play(new DrawStock(Me));
        public void TakeDiscard() => Play(new TakeDiscard(Me));
        /// <summary>
        /// Online, asks the server for the next round once per finished round. Offline, checks the
        /// move and applies it.
        /// </summary>
        public void NextRound()
        {
            if (Spectator) return;
            if (Online)
            {
                if (Game.Phase != TurnPhase.RoundOver || Continued) return;
                Continued = true;            // only shades Continue until the next state lands
                Emit();
                Send(new NextRound(Me));
                return;
            }
            // An explicit next round lifts a pause first, so the new hand's deal and bots are not
            // held by it.
            if (Paused) { Paused = false; Emit(); }
            var move = new NextRound(Me);
            if (!_rules.IsLegal(Game, move)) { Reject(Cue.InvalidInput); return; }
            Apply(move);
        }
        public void ChargeGreed(int target)
        {
            Play(new ChargeGreed(Me, target));
        }
        public void WaiveGreed()
        {
            Play(new WaiveGreed(Me));
        }

        public void DeclareKan() => Declare(false);
        public void DeclareShofoh() => Declare(true);

        /// <summary>
        /// Both declarations go through Play, so they are checked for Frozen, auto-play and
        /// legality like any move.
        /// </summary>
        void Declare(bool shofoh)
        {
            if (Spectator) return;
            Move move = shofoh ? (Move)new DeclareShofoh(Me) : new DeclareKan(Me);
            Play(move);
        }

        /// <summary>Calls the round waiver for this player.</summary>
        public void CallKasho()
        {
            // Checks both the table's gate and the rules. Offline the call applies at once; online
            // it waits for the server.
            if (Spectator) return;
            if (!CanCallKasho) { Reject(Cue.InvalidInput); return; }
            var move = new CallKasho(Me, Game.KashoDeal);
            if (!_rules.IsLegal(Game, move)) { Reject(Cue.InvalidInput); return; }
            if (Online)
            {
                _kashoSent = true;            // only shades the button until the server answers
                Emit();
                // A refused call frees the button again; an accepted one stays shaded until a deal
                // clears it in HandOver.
                Send(move, ok => { if (!ok) { _kashoSent = false; Emit(); } });
            }
            else Apply(move);
        }

        /// <summary>Sorts the hand again, keeping the selection.</summary>
        public void ToggleSort()
        {
            if (Spectator) return;
            // The sorted rows are passed as the arrangement, and Recompute fits them to the hand.
            // The selection is kept.
            Recompute(new HashSet<int>(Selected), arrangement: HandArrangement.Sorted(Game.Hands[Me]));
        }

        /// <summary>Changes how the hand is arranged; Straight puts it back in card order.</summary>
        public void SetHandStyle(HandStyle style)
        {
            // No change, no recompute. Otherwise the groups are regrouped under the new style and
            // the selection is kept.
            if (style == HandStyle) return;
            HandStyle = style;
            Recompute(new HashSet<int>(Selected));
        }

        /// <summary>Moves a card to a new position, keeping its group and the rest as they are.</summary>
        public void MoveCard(int id, int index, int? row = null) => MoveCards(new[] { id }, index, row);

        /// <summary>Moves a whole group in one go, so its cards stay together in order.</summary>
        public void MoveCards(IList<int> ids, int index, int? row = null)
        {
            // A null row moves the cards by their position in the flat order; a row number places
            // them at that index within that row.
            if (Spectator || Dealing || DealerPick || ids.Count == 0) return;
            var hand = Game.Hands[Me];
            // If any id is not in the player's hand, the whole move is dropped.
            foreach (var id in ids) if (!Contains(hand, id)) return;
            var rows = row is null
                ? HandArrangement.MoveFlat(HandRows, ids, index)
                : HandArrangement.MoveTo(HandRows, ids, (int)row, index);
            if (SameRows(rows, HandRows)) return;    // dropping a group back where it was is not a move
            Recompute(new HashSet<int>(Selected), arrangement: rows);
        }

        /// <summary>True when two arrangements put every card in the same place.</summary>
        static bool SameRows(List<List<int>> a, List<List<int>> b)
        {
            // Compares row by row and card by card; both the order and the row of each card must
            // match.
            if (a.Count != b.Count) return false;
            for (int r = 0; r < a.Count; r++)
            {
                if (a[r].Count != b[r].Count) return false;
                for (int i = 0; i < a[r].Count; i++) if (a[r][i] != b[r][i]) return false;
            }
            return true;
        }

        public void GroupPicked() => PlayCue(Cue.CardSelect);

        /// <summary>Double-tapping a card discards it.</summary>
        public void DoubleTapCard(int id)
        {
            // Toggles the tapped card in a copy of the selection. An illegal throw still shows the
            // toggled selection before the refusal.
            if (Spectator || Frozen || !Contains(Game.Hands[Me], id)) return;
            var pending = new HashSet<int>(Selected);
            if (!pending.Remove(id)) pending.Add(id);
            if (!_rules.IsLegal(Game, new DiscardCard(Me, id)))
            {
                Recompute(pending);
                Reject(Cue.InvalidInput);
                return;
            }
            // A legal throw removes the card from the selection first. Discard may still hold it
            // for confirmation.
            pending.Remove(id);
            Recompute(pending);
            Discard(id);
        }

        /// <summary>Closes the final-round guide.</summary>
        public void DismissGuide()
        {
            // Cancels the auto-close timer. Bots wait for the guide, so they are scheduled once it
            // is gone.
            _guide.Cancel();
            if (Guide == null) return;
            Guide = null;
            Emit();
            ScheduleBot();
        }

        /// <summary>A guide that a move has just opened closes by itself after a while.</summary>
        void ArmGuideTimeout(bool hadGuide)
        {
            // Only a guide the current move has just opened gets the 12 s auto-close. One that was
            // already open is left as it is.
            if (Guide == null || hadGuide) return;
            _guide.Start(12f);
        }

        public void OpenLedger()
        {
            LedgerOpen = true;
            Emit();
        }

        public void CloseLedger()
        {
            LedgerOpen = false;
            Emit();
        }

        public void TapCard(int id)
        {
            if (Frozen || Spectator) return;
            if (!Contains(Game.Hands[Me], id)) return;
            var next = new HashSet<int>(Selected);
            bool selected = !next.Remove(id);
            if (selected) next.Add(id);
            Recompute(next);
            PlayCue(selected ? Cue.CardSelect : Cue.CardDeselect);
        }

        /// <summary>Discards one card, asking first when the card could still be added to a meld.</summary>
        public void Discard(int id)
        {
            if (Spectator) return;
            if (!Contains(Game.Hands[Me], id)) return;
            // Asks only when the rules put a penalty on throwing the card, and only on the
            // player's own Draw or Act while nothing is frozen.
            if (WarnBeforeAddableThrow && _rules.PenaltyFor(Game, Me, id) > 0
                && IsMyTurn && !Frozen)
            {
                PendingDiscard = id;
                Emit();
                // PendingDiscard does not stop the clock (see ClockFrozen); this only refreshes
                // the clock view.
                SyncClock();
                return;
            }
            Play(new DiscardCard(Me, id));
        }

        public void CancelPendingDiscard()
        {
            PendingDiscard = null;
            Emit();
            SyncClock();
        }

        public void ConfirmPendingDiscard()
        {
            // Cleared before Play because Frozen counts a pending discard, and Play would
            // otherwise refuse the throw.
            if (PendingDiscard is not int id) return;
            PendingDiscard = null;
            Emit();
            Play(new DiscardCard(Me, id));
        }

        /// <summary>The cards that fit exactly one meld, with that meld.</summary>
        public List<(int card, int meldId)> AutoAdds()
        {
            // Cards that fit two or more melds are left out, because their target is not settled.
            var adds = new List<(int card, int meldId)>();
            foreach (var pair in Addable)
                if (pair.Value.Count == 1) adds.Add((pair.Key, pair.Value[0]));
            return adds;
        }

        /// <summary>True when the selection is nothing but addable cards, however many are selected.</summary>
        public bool SelectionAdds
        {
            get
            {
                // An empty selection never counts as adds.
                if (Selected.Count == 0) return false;
                foreach (var id in Selected)
                    if (!Addable.TryGetValue(id, out var into) || into.Count != 1) return false;
                return true;
            }
        }

        public bool SelectionPlayable => !Spectator && Selected.Count > 0 && (SelectionReady || SelectionAdds);

        /// <summary>Lit only when there is something to play, so an idle button says so.</summary>
        public bool LayDownLit => !Spectator && (Selected.Count > 0 ? SelectionPlayable : GroupsReady);

        /// <summary>
        /// Needs a plan, which Recompute builds only on the player's own Act.
        /// </summary>
        public bool HandButtonShown => IsMyTurn && Game.Phase == TurnPhase.Act && HandPlan != null;

        public bool CanLayDown
        {
            get
            {
                // The selection decides when there is one. Otherwise ready groups or any
                // single-target card make a lay possible.
                if (Spectator) return false;
                if (Selected.Count > 0) return SelectionReady || SelectionAdds;
                if (GroupsReady) return true;
                foreach (var pair in Addable)
                    if (pair.Value.Count == 1) return true;
                return false;
            }
        }

        /// <summary>
        /// Lays down what the player has built: the selection when there is one,
        /// otherwise the hand's own groups, or the cards that fit a single meld.
        /// </summary>
        public void LayDown()
        {
            if (Spectator) return;
            // Laying is only possible in the player's own Act.
            if (!IsMyTurn || Game.Phase != TurnPhase.Act) { Reject(Cue.InvalidInput); return; }
            // Without play aids, only an explicit selection or the arranged groups are laid, and
            // cards are never added by themselves.
            if (!PlayAids)
            {
                if (Selected.Count > 0) { LaySelection(); return; }
                if (GroupsReady) { LayGroups(Layable); return; }
                Reject(Cue.InvalidInput);
                return;
            }
            if (!CanLayDown)
            {
                // An empty selection is refused as a plain mistake; a selection that does not fit
                // is refused as an invalid meld.
                Reject(Selected.Count == 0 ? Cue.InvalidInput : Cue.RejectDescent);
                return;
            }
            if (Selected.Count == 0)
            {
                // With nothing selected, ready groups go first; otherwise every card that fits
                // exactly one meld is added.
                if (GroupsReady) { LayGroups(Layable); return; }
                AddAll(AutoAdds());
                return;
            }
            // A selection that partitions and is ready is laid as melds. Otherwise only the
            // selected cards with a single target are added.
            var pending = PartitionFor(Game, Selected);
            if (pending != null && SelectionReady) { LayGroups(pending); return; }
            var adds = new List<(int card, int meldId)>();
            foreach (var (card, meldId) in AutoAdds())
                if (Selected.Contains(card)) adds.Add((card, meldId));
            AddAll(adds);
        }

        /// <summary>Lays the selection as melds, or adds each selected card to the one meld it fits.</summary>
        void LaySelection()
        {
            // Tries the selection as melds first: a descent before the seat has descended, later
            // melds. When the rules refuse, it falls through to adds.
            if (Selected.Count == 0) { Reject(Cue.InvalidInput); return; }
            var pending = PartitionFor(Game, Selected);
            if (pending != null)
            {
                Move move = Game.Descended[Me] ? new LayMelds(Me, pending) : (Move)new Descend(Me, pending);
                if (_rules.IsLegal(Game, move)) { Play(move); return; }
            }
            var adds = new List<(int card, int meldId)>();
            foreach (var id in Selected)
            {
                // One selected card without exactly one target refuses the whole selection before
                // anything is added.
                if (!Addable.TryGetValue(id, out var into) || into.Count != 1) { Reject(Cue.RejectDescent); return; }
                adds.Add((id, into[0]));
            }
            AddAll(adds);
        }

        /// <summary>Applies an explicit list of runs, or says why not. Never infers another.</summary>
        void LayGroups(IReadOnlyList<IReadOnlyList<int>> groups)
        {
            // Descend before the seat has descended, LayMelds after. Only the groups passed in are
            // tried.
            Move move = Game.Descended[Me] ? new LayMelds(Me, groups) : (Move)new Descend(Me, groups);
            if (!_rules.IsLegal(Game, move)) { Reject(Cue.RejectDescent); return; }
            Play(move);
        }

        /// <summary>Lays the whole hand as planned and discards the leftover card, if any.</summary>
        public void DeclareHand()
        {
            if (Spectator) return;
            var plan = HandPlan;
            // Needs the player's own turn and a plan from Recompute.
            if (!IsMyTurn || plan == null) { Reject(Cue.InvalidInput); return; }
            var move = new Descend(Me, plan.Groups);
            // Frozen is checked here as well, because the offline path applies moves directly
            // rather than through Play.
            if (Frozen || !_rules.IsLegal(Game, move))
            {
                Reject(Cue.RejectDescent);
                return;
            }
            if (plan.Leftover is int drop)
            {
                // The leftover has to be a legal discard once the hand is down.
                if (!_rules.IsLegal(_rules.Apply(Game, move), new DiscardCard(Me, drop)))
                { Reject(Cue.RejectDescent); return; }
            }
            if (Online)
            {
                // Online, the descent and the discard are sent in order, and the discard only
                // after the server accepts the descent.
                var ms = new List<Move> { move };
                if (plan.Leftover is int d) ms.Add(new DiscardCard(Me, d));
                Run(ms);
            }
            else
            {
                // Offline, the descent is applied first and the discard is checked again against
                // the resulting state.
                Apply(move);
                if (plan.Leftover is int d && _rules.IsLegal(Game, new DiscardCard(Me, d)))
                    Apply(new DiscardCard(Me, d));
            }
        }

        /// <summary>Applies as many adds as the rule accepts; stops at the first that does not.</summary>
        void AddAll(List<(int card, int meldId)> adds)
        {
            // One card must stay behind for the discard, so an addition that would
            // empty the hand is the going-out discard coming early — stop there.
            int mustStay = Game.Hands[Me].Count - 1;
            // For example, with 3 cards in hand and 4 adds, only the first 2 are kept. With 1 card
            // in hand none are kept, and the call ends in a refusal.
            if (adds.Count > mustStay) adds = adds.GetRange(0, Math.Max(0, mustStay));
            if (Online)
            {
                var ms = new List<Move>(adds.Count);
                foreach (var (card, mid) in adds) ms.Add(new ExtendMeld(Me, card, mid));
                // Online, nothing is sent when the list ends up empty.
                if (ms.Count == 0) { Reject(Cue.RejectDescent); return; }
                Run(ms);
                return;
            }
            bool any = false;
            foreach (var (card, mid) in adds)
            {
                // An add can end the turn or start an announcement, so the loop stops as soon as
                // that happens.
                if (Frozen || !IsMyTurn) break;
                var extend = new ExtendMeld(Me, card, mid);
                if (_rules.IsLegal(Game, extend)) { Apply(extend); any = true; }
            }
            // Refuses only when not one add went through; partial success is silent.
            if (!any) Reject(Cue.RejectDescent);
        }

        /// <summary>Adds one card to a meld on the table.</summary>
        public void DropOnMeld(int card, int meldId)
        {
            if (Spectator) return;
            // Checks the turn and Frozen before the rules, so a frozen table is refused as a plain
            // mistake.
            if (!IsMyTurn || Frozen) { Reject(Cue.InvalidInput); return; }
            var move = new ExtendMeld(Me, card, meldId);
            if (!_rules.IsLegal(Game, move)) { Reject(Cue.RejectDescent); return; }
            Play(move);
        }

        /// <summary>Extends an existing meld with the selected card, if that is legal.</summary>
        public bool Extend(int meldId)
        {
            if (!IsMyTurn || Frozen) { Reject(Cue.InvalidInput); return false; }
            // Plays the first selected card the rules accept for this meld.
            foreach (var id in Selected)
            {
                var extend = new ExtendMeld(Me, id, meldId);
                if (_rules.IsLegal(Game, extend)) { Play(extend); return true; }
            }
            Reject(Cue.RejectDescent);
            return false;
        }

        /// <summary>The card that would extend <paramref name="meldId"/>, or -1.</summary>
        public int FitFor(int meldId)
        {
            // Same search as Extend, but nothing is played.
            foreach (var id in Selected)
                if (_rules.IsLegal(Game, new ExtendMeld(Me, id, meldId))) return id;
            return -1;
        }

        /// <summary>
        /// Also needs the rules to allow taking the top discard, and is false under auto-play.
        /// </summary>
        public bool CanTake => !Spectator && Game.CurrentSeat == Me && Game.Phase == TurnPhase.Draw && !AutoPlay &&
                               _rules.CanTakeDiscard(Game, Me);

        // ----- display derivation -------------------------------------------

        /// <summary>Every description of the screen starts here, so they cannot disagree.</summary>
        void Recompute(HashSet<int> selected, State game = null,
            List<List<int>> arrangement = null)
        {
            // An explicit state is the one being adopted; null recomputes against the current
            // state.
            var g = game ?? Game;
            var hand = g.Hands[Me];
            // A fresh deal is sorted anew.
            bool dealt = false;
            // Deal events count only for a state passed in, so a plain refresh never re-sorts the
            // hand.
            if (game != null)
                foreach (var e in game.Events) if (e is DealtEvent) dealt = true;

            // Parsed as dealt || (no order yet && no arrangement). A new deal or a first layout
            // sorts from scratch and ignores any arrangement given. Otherwise the given rows, or
            // the current ones, are fitted to the hand.
            var rows = dealt || HandOrder.Count == 0 && arrangement == null
                ? HandArrangement.Sorted(hand)
                : HandArrangement.Reconcile(arrangement ?? HandRows, hand);
            var order = HandArrangement.Flat(rows);
            var groups = HandArrangement.Groups(rows, HandStyle);
            // After a deal the old colours are dropped, so every group takes a fresh one.
            var colors = HandArrangement.Colours(groups, dealt ? null : GroupColors, palette: 6);

            // Laying is only evaluated on the player's own Act.
            bool myMove = !Spectator && g.CurrentSeat == Me && g.Phase == TurnPhase.Act;
            bool canGroup = false;
            // The groups as arranged are tried as a descent, or as extra melds once the seat has
            // descended.
            if (myMove && groups.Count > 0)
                canGroup = _rules.IsLegal(g, g.Descended[Me]
                    ? new LayMelds(Me, groups) : (Move)new Descend(Me, groups));

            // When the groups as arranged are not a legal descent, try shedding
            // one card from a long meld.
            IReadOnlyList<IReadOnlyList<int>> layable = groups;
            // Shedding is only tried before the seat's descent.
            if (myMove && !canGroup && groups.Count > 0 && !g.Descended[Me])
            {
                var fixedGroups = ShedOneFor(g, groups);
                if (fixedGroups != null) { layable = fixedGroups; canGroup = true; }
            }

            // An empty selection skips the partition search entirely.
            var pending = selected.Count == 0 ? null : PartitionFor(g, selected);
            int selectionValue = 0;
            if (pending != null) selectionValue = ArrangedMelds.Value(pending);
            else foreach (var id in selected) selectionValue += Kc.Value(id);
            // Ready only when the selection partitions and the resulting move is legal now.
            bool selectionReady = pending != null && myMove &&
                _rules.IsLegal(g, g.Descended[Me] ? new LayMelds(Me, pending) : (Move)new Descend(Me, pending));

            // Which melds each card could extend, computed once here rather than
            // by the view every frame.
            var addable = new Dictionary<int, List<int>>();
            // Only after the seat has descended. Every card is tried against every meld on the
            // table, so the cost is hand size times meld count.
            if (myMove && g.Descended[Me])
                foreach (var id in hand)
                {
                    List<int> into = null;
                    foreach (var m in g.Melds)
                        if (_rules.IsLegal(g, new ExtendMeld(Me, id, m.Id)))
                        { into ??= new List<int>(); into.Add(m.Id); }
                    if (into != null) addable[id] = into;
                }

            // All derived fields are replaced together only after everything is computed, so
            // readers never see a mix of old and new.
            Game = g;
            HandOrder = order;
            HandRows = rows;
            GroupColors = colors;
            Addable = addable;
            Groups = groups;
            Layable = layable;
            GroupsValue = ArrangedMelds.Value(layable);
            GroupsReady = canGroup;
            // Takes the rules' plan for the arranged groups when there is one, otherwise the
            // cached whole-hand search.
            HandPlan = myMove
                ? (groups.Count > 0 ? _rules.HandPlan(g, Me, groups) : null) ?? WholeHandPlan(g)
                : null;
            // Copying into the existing set keeps its reference. The check avoids clearing
            // Selected when it is itself the argument.
            if (!ReferenceEquals(selected, Selected))
            {
                Selected.Clear();
                foreach (var id in selected) Selected.Add(id);
            }
            SelectionValue = selectionValue;
            SelectionReady = selectionReady;
            // Any recompute clears the refusal flag, so the next change takes the warning down.
            Rejected = false;
            Emit();
        }

        /// <summary>
        /// Tries dropping one card from each meld of four or more (a run's ends,
        /// any card of a set) and keeps the highest-value grouping that is a
        /// legal descent, or null.
        /// </summary>
        IReadOnlyList<IReadOnlyList<int>> ShedOneFor(State g, IReadOnlyList<IReadOnlyList<int>> groups)
        {
            // When the groups hold fewer cards than the hand, they cannot be a whole-hand descent,
            // so nothing is tried.
            int sum = 0; foreach (var gr in groups) sum += gr.Count;
            if (sum < g.Hands[Me].Count) return null;       // the groups do not cover the hand
            IReadOnlyList<IReadOnlyList<int>> best = null; int bestVal = -1;
            for (int i = 0; i < groups.Count; i++)
            {
                var meld = groups[i];
                // Only melds of four or more can lose a card and still be a meld.
                if (meld.Count < 4) continue;
                var shape = MeldRules.Classify(meld); if (shape == null) continue;
                var cs = shape.Cards;
                // A run can only lose an end card; a set can lose any card.
                var removalIds = shape.Kind == MeldKind.Run
                    ? new[] { cs[0], cs[cs.Count - 1] }      // endpoints of the run
                    : new List<int>(cs).ToArray();          // every unit of a set
                foreach (var rem in removalIds)
                {
                    var weakened = new List<int>();
                    foreach (var id in meld) if (id != rem) weakened.Add(id);
                    // Builds a copy of the grouping with only this meld weakened; the other groups
                    // are shared.
                    var fixedGroups = new IReadOnlyList<int>[groups.Count];
                    for (int j = 0; j < groups.Count; j++) fixedGroups[j] = j == i ? weakened : groups[j];
                    var move = new Descend(Me, fixedGroups);
                    if (!_rules.IsLegal(g, move)) continue;
                    int v = ArrangedMelds.Value(fixedGroups);
                    // Keeps the highest-valued legal grouping; on a tie the first one found stays.
                    // For example, a four-card run beside a set is tried without its low end and
                    // without its high end.
                    if (v > bestVal) { bestVal = v; best = fixedGroups; }
                }
            }
            return best;
        }

        /// <summary>
        /// Cache for WholeHandPlan, keyed by state reference.
        /// </summary>
        State _wholePlanFor; HandPlan _wholePlan;

        /// <summary>The whole-hand plan is a search, so it is asked once per state.</summary>
        HandPlan WholeHandPlan(State g)
        {
            // Keyed by reference, so each new state object triggers one fresh search.
            if (!ReferenceEquals(g, _wholePlanFor))
            {
                _wholePlanFor = g;
                _wholePlan = _rules.HandPlan(g, Me, null);
            }
            return _wholePlan;
        }

        /// <summary>Whether <paramref name="selection"/> partitions into legal melds for this seat.</summary>
        IReadOnlyList<IReadOnlyList<int>> PartitionFor(State g, ICollection<int> selection)
        {
            var list = new List<int>(selection);
            // Before the descent, the selection must hold the configured minimum number of runs;
            // after it, any legal meld will do.
            int min = g.Descended[Me] ? 0 : g.Config.MinDescentRuns;
            var best = MeldSolver.Best(list, null, null, min);
            if (best == null) return null;
            // For example, 7 selected cards of which the best grouping covers 6 give null, not a
            // partial partition.
            int covered = 0; foreach (var gr in best.Groups) covered += gr.Count;
            // If the grouping came short, nothing is partitioned at all.
            return covered == list.Count ? best.Groups : null;
        }

        // ----- helpers -------------------------------------------------------

        void Reject(Cue cue)
        {
            RejectNonce++;
            // Only InvalidMeld marks a rejection of the cards themselves; any other cue leaves the
            // flag false.
            Rejected = cue == Cue.RejectDescent;
            Emit();
            PlayCue(cue);
        }

        void Play(Move move)
        {
            if (Spectator) return;
            // A frozen table plays the cue without counting a refusal.
            if (Frozen) { PlayCue(Cue.InvalidInput); return; }
            // A hand on the machine is the machine's while it is the player's move.
            if (AutoPlay && MyMove(Game)) { Reject(Cue.InvalidInput); return; }
            if (!_rules.IsLegal(Game, move)) { Reject(Cue.InvalidInput); return; }
            Apply(move);
        }

        void SideEffects(State before, State next)
        {
            try
            {
                // Cues come from the new state's events for the player's seat. A spectator hears
                // the spectator version of each cue.
                GameCues.ForEvents(next.Events, Me, next.Config, _cues);
                for (int i = 0; i < _cues.Count; i++)
                    PlayCue(Spectator ? GameCues.ForSpectator(_cues[i]) : _cues[i]);
            }
            catch { /* feedback is never allowed to break a move */ }
            _cues.Clear();

            try { Speak(before, next); } catch { /* the voice is never allowed to gate a move */ }

            // Observers run after cues and voice, and a failing observer is logged without
            // stopping the rest.
            try { Moved?.Invoke(before, next); }
            catch (System.Exception e) { UnityEngine.Debug.LogException(e); }

            try
            {
                bool ended = next.Phase == TurnPhase.RoundOver ||
                             next.Phase == TurnPhase.MatchOver;
                bool endedBefore = before.Phase == TurnPhase.RoundOver ||
                                   before.Phase == TurnPhase.MatchOver;
                // Fires only on the step into an ended phase, not on later states that are still
                // ended.
                if (ended && !endedBefore) RoundEnded?.Invoke(next);
            }
            catch (System.Exception e) { UnityEngine.Debug.LogWarning("[Table] round observer failed: " + e.Message); }
        }

        /// <summary>Speaks the lines this move earned, holding the calls after an ending throw.</summary>
        void Speak(State before, State next)
        {
            // The remaining-cards line is taken and cleared even when there is no voice, so it
            // cannot carry over to a later move.
            var left = _leftCall;             // the remaining-cards call from the hand-over
            _leftCall = null;
            var voice = Voice;
            if (voice == null) return;        // nobody asked, so nothing in the queue can play
            int seats = next.Config.SeatCount;
            // After a throw that ends the hand, the calls wait until the throw was shown.
            bool onThrow = EndsOnAThrow(next) || _callAfterThrow;
            foreach (var line in GameVoice.ForMove(before, next))
            {
                // Hand lines are always spoken at once; only the other lines wait.
                if (onThrow && line.Kind != VoiceLineKind.Hand) _lateCalls.Add(line);
                else voice(line, seats);
            }
            if (left is VoiceLine l) voice(l, seats);
        }

        void Apply(Move move)
        {
            // Online, nothing changes locally; the server's reply arrives through Receive.
            if (Online) { Send(move); return; }
            var before = Game;
            _callAfterThrow = before.Phase == TurnPhase.Declare;
            double prof0 = Profile ? _watch.Elapsed.TotalMilliseconds : 0;
            // Builds the next state; the current one is not changed.
            var next = _rules.Apply(Game, move);
            double prof1 = Profile ? _watch.Elapsed.TotalMilliseconds : 0;
            var carried = new HashSet<int>();
            // Only selected cards still in the player's hand carry over.
            foreach (var id in Selected) if (Contains(next.Hands[Me], id)) carried.Add(id);
            bool hadGuide = Guide != null;
            // Must come first, since HandOver and the rest read the derived fields of the new
            // state.
            Recompute(carried, game: next);
            double prof2 = Profile ? _watch.Elapsed.TotalMilliseconds : 0;
            // HandOver sets _leftCall, which Speak inside SideEffects consumes, so the order here
            // matters.
            HandOver(before, next);
            ArmGuideTimeout(hadGuide);
            SideEffects(before, next);
            if (Profile) UnityEngine.Debug.Log($"[TableProfile]   rules {prof1 - prof0:0.0} recompute {prof2 - prof1:0.0} view {_watch.Elapsed.TotalMilliseconds - prof2:0.0}");
            // A new deal from the next round or a waiver call drops the waiver window and goes
            // through StartDeal, which schedules the bots.
            if ((move is Fenverel.Domain.NextRound || move is Fenverel.Domain.CallKasho) && HasDealt(next))
            {
                // Playing on: the window and its bots must not survive into the next
                // hand, and the next hand must still get its pause to show the deal.
                _kasho.Cancel(); _kashoBots.Cancel();
                StartDeal();
                return;
            }
            if (move is EndKasho) { _kasho.Cancel(); _kashoBots.Cancel(); }
            // An announcement takes over; the bots and the result countdown wait until
            // FireAnnounceDone.
            if (StartAnnouncement(next)) return;
            ScheduleBot();
            ArmResult();
        }

        void HandOver(State before, State next)
        {
            // The turn also counts as changed when the round moves on and the same seat starts it.
            bool turnChanged = next.CurrentSeat != before.CurrentSeat
                               || next.Round != before.Round;
            bool iAmDone = MyMove(before) && !MyMove(next);
            // Offline, a waiting resume is granted once the player's move is over. Online, the
            // server decides.
            bool grantResume = ResumePending && iAmDone && !Online;   // release waits for the server here
            var consider = NoticeFor(before, next);
            // A new round, or a different seat count, resets every seat to having made no call.
            if (next.Round != before.Round || _said.Length != next.Config.SeatCount)
            {
                _said = new int[next.Config.SeatCount];
                for (int i = 0; i < _said.Length; i++) _said[i] = -1;
            }
            VoiceLine? pending = null;
            // Works out which seat, if any, now gets a remaining-cards call; a failure just means
            // no call.
            try { pending = GameVoice.Remaining(before, next, _said); } catch { pending = null; /* audio never ends a hand */ }
            _leftCall = pending;
            if (pending is VoiceLine t)
            {
                int s = t.Seat;
                // Recording the hand size silences that seat until its hand size changes again.
                _said[s] = next.Hands[s].Count;      // quiet until their hand changes again
                // The remaining-cards notice replaces whatever notice the events gave.
                consider = new TableNotice(TableNoticeKind.Remaining, s, -1, next.Hands[s].Count);
            }
            bool dealt = false;
            foreach (var e in next.Events) if (e is DealtEvent) dealt = true;
            bool announced = false;
            foreach (var e in next.Events) if (e is HandDeclaredEvent) announced = true;
            int? cast = null;
            // Only a discard by a seat that no longer holds the turn counts as a throw in flight;
            // the last such discard wins.
            foreach (var e in next.Events) if (e is DiscardedEvent dc && next.CurrentSeat != dc.Seat) cast = dc.Seat;
            bool finalRound = next.Round != before.Round && next.Round == next.Config.Rounds
                              && next.Config.Rounds > 1 && dealt;
            _throw.Cancel();
            // The throw animation is only kept on a timed or online table.
            if (cast.HasValue && !_turnClock && !Online) cast = null;
            if (cast.HasValue) _throw.Start(0.4f);
            ThrowingSeat = cast;
            if (turnChanged) TurnNonce++;
            // The declaration stands alone before the throw; once it is seen, what
            // follows it stays out of the way until something actually lands.
            bool offers = !Spectator && next.Phase == TurnPhase.Declare
                          && next.CurrentSeat == Me
                          && !(before.Phase == TurnPhase.Declare);
            bool discarded = false;
            bool laidFirst = false;
            if (offers) foreach (var e in next.Events)
            {
                if (e is DiscardedEvent d && d.Seat == Me) discarded = true;
                if (e is DescendedEvent || e is LaidEvent || e is ExtendedEvent) laidFirst = true;
            }
            // The reveal waits 1.15 s when the player also laid or extended in this move, 0.4 s
            // for a bare throw, and then only raises Dirty.
            if (discarded) _declareReveal.Start(laidFirst ? 1.15f : 0.4f);
            else if (next.Phase != TurnPhase.Declare) _declareReveal.Cancel();
            // A new deal frees the waiver button after a call.
            if (dealt) _kashoSent = false;
            // A resume that was owed is granted once the player's move is done.
            if (grantResume) { AutoPlay = false; ResumePending = false; }
            // A declaration clears the notice rather than showing one.
            if (announced) Notice = null;
            else if (consider is TableNotice n) Notice = n;
            if (consider != null) NoticeNonce++;
            // The final-round guide opens only on entering the last round of a match of more than
            // one round, with a deal in this move, and never for a spectator.
            if (finalRound && !Spectator)
            {
                try { Guide = FinalRoundGuide.Build(next.Config, next.Totals, Me); }
                catch (System.Exception e) { UnityEngine.Debug.LogException(e); Guide = null; }
            }
            Emit();
        }

        /// <summary>The thrown card has landed.</summary>
        void FireThrowLanded() { ThrowingSeat = null; Emit(); }

        /// <summary>The one line for who just did what, for the notice to show.</summary>
        static TableNotice NoticeFor(State before, State next)
        {
            // When several events qualify, the last one wins.
            TableNotice n = null;
            foreach (var e in next.Events)
            {
                if (e is TookDiscardEvent t) n = new TableNotice(TableNoticeKind.Take, t.Seat, t.Card, 0);
                else if (e is DescendedEvent d)
                    n = new TableNotice(TableNotice.IsHandDescent(next, d.Seat) ? TableNoticeKind.HandDescent : TableNoticeKind.Descent,
                        d.Seat, -1, d.Points);
                else if (e is DiscardedEvent dc && next.DiscardLocked && !before.DiscardLocked)
                    n = new TableNotice(TableNoticeKind.Settle, dc.Seat, dc.Card, 0);
                else if (e is KashoCalledEvent k)
                    n = new TableNotice(TableNoticeKind.Kasho, k.Seat, -1, 0);
            }
            return n;
        }

        void SyncClock()
        {
            // Untimed offline tables have no clock.
            if (!_turnClock && !Online) return;
            var game = Game;
            // Nothing the player can act on: the clock is out of the picture.
            bool frozen = Dealing || DealerPick ||
                          !((game.Phase == TurnPhase.Draw || game.Phase == TurnPhase.Act)
                            || (game.CurrentSeat == Me
                                && (game.Phase == TurnPhase.Declare || game.Phase == TurnPhase.Greed)));
            if (frozen)
            {
                StopClock();
                _clockTurn = -1;
                _warn.Cancel();
                SetClock(null);
                return;
            }
            bool declaring = game.Phase == TurnPhase.Greed;
            bool taking = game.Phase == TurnPhase.Declare;
            // Grace applies in Act after a taken discard went back, or in Draw/Act on
            // a turn that ClockOut already granted grace.
            bool grace = game.Phase == TurnPhase.Act && game.TakeReturned
                         || _graceTurn == TurnNonce && (game.Phase == TurnPhase.Draw || game.Phase == TurnPhase.Act);
            // Online, the server names the stage.
            if (Online && _serverStage != null) grace = _serverStage == "grace";
            // Greed and Declare get 10 s, grace 5 s, and a normal move TurnSeconds.
            float total = declaring ? 10f
                         : taking ? 10f
                         : grace ? 5f : TurnSeconds;
            // The server tells every window how long each clock lasts.
            if (Online && _serverTotal is float st && st > 0f) total = st;
            // The stage is part of the key: the run taken back is on a grace
            // clock while the action is still on the taker's own, under the same
            // turn number.
            int clockKey = TurnNonce * 4 + (declaring ? 1 : taking ? 2 : grace ? 3 : 0);
            if (Online)
            {
                // Online, the view follows the server deadline when there is one and stands still
                // otherwise. Only the player's own running clock gets warning bells.
                bool mine = !Spectator && game.CurrentSeat == Me && !AutoPlay;
                var view = _serverEndsReal != null
                    ? new TurnClockView(game.CurrentSeat, total, true, ServerEndsAt(), 0, grace)
                    : new TurnClockView(game.CurrentSeat, total, false, 0, total, grace);
                SetClock(view);
                ArmWarn(mine ? view : (TurnClockView?)null, clockKey);
                return;
            }
            // A new key banks the full total for the new clock.
            if (_clockTurn != clockKey) { StopClock(); _clockTurn = clockKey; _clockLeft = total; }
            bool mineOffline = MyMove(game) && !AutoPlay;
            // A frozen clock banks what is left. A stopped one restarts from the bank.
            if (ClockFrozen) StopClock();
            else if (!_clockRunning)
            {
                _clockStartedAt = Now;
                _clockRunning = true;
                // Only the player's own clock arms ClockOut; a bot's clock is shown but never
                // times the bot out.
                if (mineOffline) _clock.Start(_clockLeft);
            }
            else if (mineOffline)
            {
                if (!_clock.On)     // restart a cancelled clock with what is left
                {
                    // Restarts a clock whose timer was cancelled, with what it had left, and never
                    // below zero.
                    float rem = _clockLeft - (Now - _clockStartedAt);
                    _clock.Start(rem < 0f ? 0f : rem);
                }
            }
            float left = _clockRunning ? _clockLeft - (Now - _clockStartedAt) : _clockLeft;
            if (left < 0f) left = 0f;
            // The end time is expressed in table time (Now), which is also what the warning bells
            // read.
            var view2 = new TurnClockView(game.CurrentSeat, total, _clockRunning, Now + left, left, grace);
            SetClock(view2);
            ArmWarn(mineOffline ? view2 : (TurnClockView?)null, clockKey);
        }

        /// <summary>
        /// Turns the server's real-time deadline into table time using the current gap between the
        /// two clocks.
        /// </summary>
        float ServerEndsAt() => Now + (float)(_serverEndsReal.Value - RealTime());

        /// <summary>
        /// Keeps the count-down showing the real remaining seconds. Only re-syncs
        /// the timer when lag or drift pulls it away, never the turn itself.
        /// </summary>
        void FollowServerClock()
        {
            // Only a running view with a server deadline is followed.
            if (_serverEndsReal == null || Clock is not TurnClockView c || !c.Running) return;
            // Drift of more than a quarter second rebuilds the view; smaller wobble is ignored.
            if (Math.Abs(c.EndsAt - ServerEndsAt()) > 0.25f) SyncClock();
        }

        /// <summary>
        /// Every clock update goes through here, so a frame where nothing changed
        /// is not a new state.
        /// </summary>
        void SetClock(TurnClockView? view)
        {
            var old = Clock;
            // Running clocks match within 0.25 s of their end time; stopped ones match within
            // 0.001 s of time left.
            bool same = old is TurnClockView a && view is TurnClockView b
                ? a.Seat == b.Seat && a.Running == b.Running
                    && (a.Running ? Math.Abs(a.EndsAt - b.EndsAt) < 0.25f
                                  : Math.Abs(a.Left - b.Left) < 0.001f)
                : old == null && view == null;
            if (same) return;
            Clock = view;
            Emit();
        }
        void ArmWarn(TurnClockView? mine, int clockKey)
        {
            // Any earlier warning is cancelled first, so only one bell timer is ever armed.
            _warn.Cancel();
            if (mine is not TurnClockView c || !c.Running) return;
            float left = c.RemainingAt(Now);
            if (left <= 0f) return;
            // A new turn or clock key resets the bells, so a grace clock rings again from five.
            if (_warnTurn != TurnNonce || _warnKey != clockKey)
            {
                _warnTurn = TurnNonce; _warnKey = clockKey; _warnedTurn = -1; _lastBell = int.MaxValue;
            }
            // The timer is aimed at the next whole second, at most five. For example, 7.3 s left
            // gives second 5, firing after 2.3 s. 4.99 s left also rounds to 5 and fires almost at
            // once.
            int second = Math.Min(5, (int)Math.Floor(left + 0.02f));
            if (second < 1) return;
            _warn.Start(Math.Max(0.001f, left - second));
        }

        /// <summary>Counts the grace clocks whose warning has started.</summary>
        public int GraceStarted { get; private set; }

        void FireWarn()
        {
            // Ignores a timer left over from an earlier turn, and any time the player is not the
            // one playing.
            if (TurnNonce != _warnTurn || AutoPlay || Spectator) return;       // a stale timer, or not this clock / seat
            if (Clock is not TurnClockView c || !c.Running) return;
            float left = c.RemainingAt(Now);
            // Ring each of the last five seconds once; the last one and the start
            // of a grace clock take the longer sting.
            int second = (int)Math.Round(left);
            // Each second from five down rings at most once; _lastBell stops repeats when the
            // timer fires early.
            if (second >= 1 && second <= 5 && second < _lastBell)
            {
                _lastBell = second;
                _warnedTurn = _warnTurn;
                // Five seconds on a grace clock marks its start and takes the long sting, like the
                // last second.
                bool starting = second == 5 && c.Grace;
                PlayCue(second == 1 || starting ? Cue.ClockWarnLast : Cue.ClockWarn);
                if (starting) GraceStarted++;
            }
            // Re-aimed at the next lower whole second, never sooner than 0.05 s.
            if (second > 1) _warn.Start(Math.Max(0.05f, left - (second - 1)));
        }

        void StopClock()
        {
            _clock.Cancel();
            // Time is banked only when the clock was actually running.
            if (!_clockRunning) return;
            _clockRunning = false;
            float left = _clockLeft - (Now - _clockStartedAt);
            _clockLeft = left < 0f ? 0f : left;
        }

        /// <summary>
        /// The player's clock ran out: at an offer or declaration the machine
        /// answers; otherwise what is ready is laid, a taken discard is returned
        /// or the stock drawn under a grace clock, and after that the machine
        /// takes the hand over.
        /// </summary>
        void ClockOut()
        {
            // Only the player's own unautomated move can time out.
            if (!MyMove(Game) || AutoPlay) return;
            _warn.Cancel();
            var g = Game;
            if (g.Phase == TurnPhase.Declare || g.Phase == TurnPhase.Greed)
            {
                if (Frozen) return;
                FenverelMove pick = null;
                try { pick = _stand.Choose(g, null, true); }
                catch (System.Exception e) { Debug.LogException(e); }
                // Whatever move falls out is checked rather than trusted.
                if (pick == null || !_rules.IsLegal(g, pick)) pick = FallbackMove(g);
                if (pick != null) Apply(pick);
                return;
            }
            // A hand that can go out is finished first.
            if (FinishForMe()) return;
            // First time-out this turn: grace is granted and a taken discard goes back, or the
            // stock is drawn. From Draw, the draw leads to Act on the same turn, so the key
            // changes and a 5 s grace clock starts.
            if (!(g.Phase == TurnPhase.Act && g.TakeReturned || _graceTurn == TurnNonce))
            {
                _graceTurn = TurnNonce;
                if (g.Phase == TurnPhase.Act && g.PendingTake.HasValue)
                {
                    var ret = new ReturnTake(Me);
                    if (SafeLegal(g, ret)) { Recompute(new HashSet<int>()); PendingDiscard = null; Apply(ret); FinishForMe(); return; }
                }
                if (g.Phase == TurnPhase.Draw)
                {
                    var skip = new DrawStock(Me);
                    if (SafeLegal(g, skip)) { Apply(skip); FinishForMe(); return; }
                }
                // When neither return nor draw applies, the new grace key alone gives a fresh 5 s
                // clock.
                SyncClock(); Emit(); return;
            }
            // Grace expired: hand the hand over for good.
            Recompute(new HashSet<int>());
            AutoPlay = true;
            ResumePending = false;
            PendingDiscard = null;
            Emit();
            ScheduleBot();
        }

        /// <summary>
        /// Put down whatever this hand makes, on its own, so a walk-away cannot
        /// strand a completed hand.
        /// </summary>
        bool FinishForMe()
        {
            // Offline only, and never while the clock stage is frozen.
            if (Online || Spectator || ClockFrozen) return false;
            IReadOnlyList<Move> plan = null;
            try { plan = FenverelBot.FinishNow(Game, Me, Groups); }
            catch (System.Exception e) { Debug.LogException(e); }
            if (plan == null) return false;
            Recompute(new HashSet<int>());
            PendingDiscard = null;
            // The plan's moves are applied in order and stop at the first one the rules refuse.
            foreach (var m in plan) { if (!SafeLegal(Game, m)) break; Apply(m); }
            return true;
        }

        // ----- announcement --------------------------------------------------

        /// <summary>True when the move both declared the hand and discarded a card.</summary>
        static bool EndsOnAThrow(State next)
        {
            bool ended = false, thrown = false;
            foreach (var e in next.Events)
            {
                if (e is HandDeclaredEvent) ended = true;
                else if (e is DiscardedEvent) thrown = true;
            }
            // Both events must come from the same move.
            return ended && thrown;
        }

        bool StartAnnouncement(State next)
        {
            HandEnding? ending = null;
            foreach (var e in next.Events)
                if (e is HandDeclaredEvent h) ending = h.Ending;
            // Returns false without touching anything when the move declared nothing.
            if (ending == null) return false;
            Announcing = ending;
            AnnounceShown = false;
            Settling = false;
            _settle.Cancel();
            Emit();
            // And the throw, when there is one — one event waits for the other.
            _announce.Start(FinishThrow.Card(next, _callAfterThrow) >= 0 ? FinishThrow.Seconds
                : EndsOnAThrow(next) || _callAfterThrow ? 0.4f : 0.01f);
            // Announcing is now set, so this stops the clock while the call is on.
            SyncClock();
            return true;
        }

        void FireAnnounceStage()
        {
            if (Announcing == null) return;
            // Two stages: first the call is shown and the held lines are spoken, then after
            // HandCallDuration the announcement ends.
            if (!AnnounceShown)
            {
                AnnounceShown = true;
                AnnounceNonce++;
                SpeakLate();
                Emit();
                _announce.Start(HandCallDuration(Announcing.Value));
                return;
            }
            FireAnnounceDone();
        }

        /// <summary>The calls held until the move they belong to was shown.</summary>
        void SpeakLate()
        {
            if (_lateCalls.Count == 0) return;
            // The queue is emptied before speaking, even when there is no voice, so held lines
            // never reach a later announcement.
            var held = _lateCalls.ToArray();
            _lateCalls.Clear();
            var voice = Voice;
            if (voice == null) return;
            foreach (var line in held)
                try { voice(line, Game.Config.SeatCount); } catch { /* the voice is never allowed to gate a move */ }
        }

        void FireAnnounceDone()
        {
            // Releases anything still held, then lets the bots and the result countdown go on.
            Announcing = null;
            AnnounceShown = false;
            SpeakLate();
            Emit();
            ScheduleBot();
            ArmResult();
        }

        void FireSettled()
        {
            // Ignored when nothing is settling.
            if (!Settling) return;
            Settling = false;
            Emit();
            ScheduleBot();
            ArmResult();
        }

        /// <summary>How long to leave a hand's announcement up; every ending takes the same time.</summary>
        public static float HandCallDuration(HandEnding ending) => 3f;

        void ArmResult()
        {
            // Each of these holds the countdown back. A countdown already running is cancelled
            // only once the round is no longer ended.
            if (HoldResult || Paused || Game.Phase != TurnPhase.RoundOver
                || Announcing != null || Settling)
            {
                if (Game.Phase != TurnPhase.RoundOver) _result.Cancel();
                return;
            }
            // A countdown already running is not restarted, so repeated calls never extend it.
            if (_result.On) return;                 // already counting down
            _result.Start(10f);
        }

        void FireResultCountdown()
        {
            // Offline only; a pause holds it, and Unstick re-arms it after Resume. A held result
            // stays even when the constructor armed the countdown before HoldResult was set.
            if (Game.Phase != TurnPhase.RoundOver || Online || HoldResult) return;
            if (Paused) return;
            NextRound();
        }

        void ScheduleBot()
        {
            // Cancels any earlier bot first, and the clock is always brought up to date even when
            // no bot moves.
            _bot.Cancel();
            SyncClock();
            // Online, the server has already decided the machine's move.
            if (Online || Frozen) return;
            var g = Game;
            if (g.Phase == TurnPhase.RoundOver || g.Phase == TurnPhase.MatchOver) return;
            // The waiver phase uses its own window timers instead of a bot turn.
            if (g.Phase == TurnPhase.Kasho)
            {
                ArmKasho();
                return;
            }
            var bot = g.CurrentSeat == Me
                ? (AutoPlay ? _stand : null)
                : _bots[g.CurrentSeat];
            if (bot == null) return;                    // it is the human's move
            // Give the last move's animation time to be seen.
            float pause = g.Phase == TurnPhase.Act ? 0.5f : MeldFlightHold;
            bool tookDiscard = false, ranDescent = false;
            foreach (var e in g.Events)
            {
                if (e is TookDiscardEvent) tookDiscard = true;
                else if (e is DescendedEvent) ranDescent = true;
            }
            // A taken discard holds the next bot for 1.8 s and a descent for 1.5 s; otherwise 0.5
            // s in Act and MeldFlightHold elsewhere.
            if (tookDiscard) pause = 1.8f;
            else if (ranDescent) pause = 1.5f;
            _botPending = bot;
            _bot.Start(pause);
        }

        void ArmKasho()
        {
            // A window already open keeps its deadline.
            if (_kasho.On) return;
            _kasho.Start(10f);
            // The 10 s window closes the waiver; the bots get one look at it after 1.5 s.
            _kashoBots.Start(1.5f);
            Emit();
        }

        void FireKashoBots()
        {
            if (Online || Game.Phase != TurnPhase.Kasho) return;
            // A frozen table retries the bots every half second.
            if (Frozen) { _kashoBots.Start(0.5f); return; }
            var g = Game;
            // Asks the opponent bots in seat order, and the first one that wants the waiver and
            // may legally call it does so. At most one call per firing.
            for (int s = 0; s < g.Config.SeatCount; s++)
            {
                var bot = s == Me ? null : _bots[s];
                if (bot == null) continue;
                bool wants = false;
                try { wants = bot.WantsKasho(g, s); } catch (System.Exception e) { Debug.LogException(e); }
                if (!wants) continue;
                var move = new CallKasho(s, g.KashoDeal);
                if (!SafeLegal(g, move)) continue;
                Apply(move);
                return;
            }
        }

        void FireKashoEnd()
        {
            if (Online || Game.Phase != TurnPhase.Kasho) return;
            // A frozen table pushes the close back by half a second; otherwise the bots stop and
            // the window is closed in the current seat's name.
            if (Frozen) { _kasho.Start(0.5f); return; }
            _kashoBots.Cancel();
            var move = new EndKasho(Game.CurrentSeat);
            if (SafeLegal(Game, move)) Apply(move);
        }

        static bool HasDealt(State g)
        {
            foreach (var e in g.Events) if (e is DealtEvent) return true;
            return false;
        }

        void FireBot()
        {
            // Does nothing while frozen; Unstick or a later ScheduleBot brings the bot back.
            if (Frozen || _botPending == null) return;
            // The player's stand-in only plays while auto-play holds and it is the player's move.
            if (_botPending == _stand && (!AutoPlay || !MyMove(Game))) return;
            BotMove(_botPending);
        }

        void BotMove(FenverelBot bot)
        {
            var g = Game;
            Move move = null;
            if (Profile) _watch.Restart();
            if (bot == _stand && FinishForMe()) return;
            try { move = bot.Choose(g, bot == _stand ? Groups : null, bot == _stand); }
            catch (Exception e) { Debug.LogException(e); }

            // Never let a buggy bot push an illegal move: fall back.
            if (move == null || !SafeLegal(g, move)) move = FallbackMove(g);
            if (move == null) return;       // should not happen; guard
            double chosen = Profile ? _watch.Elapsed.TotalMilliseconds : 0;
            try
            {
                Apply(move);
                if (Profile) UnityEngine.Debug.Log($"[TableProfile] {move.GetType().Name} choose {chosen:0.0} ms, apply+view {(_watch.Elapsed.TotalMilliseconds - chosen):0.0} ms");
            }
            catch (Exception e) { Debug.LogException(e); ScheduleBot(); }
        }

        /// <summary>
        /// A rules check that throws counts as illegal.
        /// </summary>
        bool SafeLegal(State g, Move m) { try { return _rules.IsLegal(g, m); } catch { return false; } }

        /// <summary>The move a failed bot yields: a legal throw, else a laying of the taken discard.</summary>
        Move FallbackMove(State g)
        {
            var legal = _rules.LegalMoves(g);
            if (legal.Count > 0)
            {
                // Prefers the last legal discard in the list, then the first legal move of any
                // kind.
                for (int i = legal.Count - 1; i >= 0; i--) if (legal[i] is DiscardCard) return legal[i];
                return legal[0];
            }
            // With no legal moves listed and a taken discard pending in Act, the best melds
            // that use it are built, counting the twins rule before the seat's descent.
            if (g.PendingTake is int take && g.Phase == TurnPhase.Act)
            {
                int s = g.CurrentSeat;
                var hand = g.Hands[s];
                var plan = MeldSolver.Best(hand, take,
                    g.Descended[s] ? null : FenverelRules.TwinsIn(hand, take),
                    g.Descended[s] ? 0 : g.Config.MinDescentRuns);
                if (plan == null) return null;
                Move m = g.Descended[s] ? new LayMelds(s, plan.Groups) : (Move)new Descend(s, plan.Groups);
                return _rules.IsLegal(g, m) ? m : null;
            }
            return null;
        }

        /// <summary>
        /// The watchdog: clears stages whose timer is gone and asks the bots
        /// again when one should be moving.
        /// </summary>
        void Unstick()
        {
            // Runs every 2 s by period. Dealer selection and pause are left alone.
            if (Paused || DealerPick) return;          // hand idle: nothing to be stuck on
            // A stage whose timer is no longer running is cleared here, and a guide without a
            // running timer gets its 12 s.
            if (Announcing != null && !_announce.On) { Announcing = null; AnnounceShown = false; Emit(); }
            if (Settling && !_settle.On) { Settling = false; Emit(); }
            if (Dealing && !_deal.On) { Dealing = false; Emit(); }
            if (Guide != null && !_guide.On) _guide.Start(12f);
            if (Game.Phase == TurnPhase.RoundOver) ArmResult();
            if (!Online && Game.Phase == TurnPhase.Kasho && !Frozen && !_kasho.On) ArmKasho();
            // No bot is scheduled while something is frozen or a bot is already waiting.
            if (Frozen || _bot.On) return;
            var g = Game;
            if (g.Phase == TurnPhase.RoundOver || g.Phase == TurnPhase.MatchOver) return;
            if (g.CurrentSeat != Me || AutoPlay) ScheduleBot();
        }

        // ---------------------------------------------------------------
        // Online table

        void SafeRemote(System.Action call)
        {
            // A failing remote call is logged and never escapes into the table.
            try { call(); } catch (System.Exception e) { Debug.LogException(e); }
        }

        void Send(Move move, System.Action<bool> done = null)
        {
            // A spectator's send fails at once without reaching the server.
            if (Spectator) { done?.Invoke(false); return; }
            // No state changes here until the server's reply arrives.
            SafeRemote(() => _remote.Send(move, key =>
            {
                // A non-null key is a refusal, shown as an invalid meld; done receives true only
                // for acceptance.
                if (key != null) Reject(Cue.RejectDescent);
                done?.Invoke(key == null);
            }));
        }

        /// <summary>
        /// Plays several of the player's own moves, each only after the last was
        /// accepted.
        /// </summary>
        void Run(List<Move> moves, int index = 0, System.Action finished = null)
        {
            // Each move is checked against the state as it stands and sent only after the previous
            // one was accepted. A refusal stops the chain and calls finished.
            if (index >= moves.Count) { finished?.Invoke(); return; }
            // A move the rules will not have is caught here rather than sent.
            if (!_rules.IsLegal(Game, moves[index]))
            {
                // Only a refusal of the first move is shown; later ones end silently.
                if (index == 0) Reject(Cue.RejectDescent);
                finished?.Invoke(); return;
            }
            Send(moves[index], ok => { if (ok) Run(moves, index + 1, finished); else finished?.Invoke(); });
        }

        /// <summary>
        /// A state from the server. If it is the same move the table already shows,
        /// it is a refresh and moves nothing; anything else runs through the same
        /// surface a local move does.
        /// </summary>
        public void Receive(State next, bool auto, float? secondsLeft,
            float? total = null, string stage = null)
        {
            if (next == null) return;
            _lastViewReal = RealTime();
            _serverTotal = total;
            _serverStage = stage;
            // Same move index, round, phase and seat means a refresh: only the clock, stage and
            // auto-play are taken.
            if (next.MoveIndex == Game.MoveIndex && next.Round == Game.Round
                && next.Phase == Game.Phase && next.CurrentSeat == Game.CurrentSeat)
            { Sync(auto, secondsLeft, total, stage); return; }
            var before = Game;
            // A new state resets the resync backoff to its shortest gap.
            _resyncGap = 5f;                   // it worked: be quick the next time
            _callAfterThrow = before.Phase == TurnPhase.Declare;
            var carried = new HashSet<int>();
            foreach (var id in Selected) if (Contains(next.Hands[Me], id)) carried.Add(id);
            bool hadGuide = Guide != null;
            Recompute(carried, next);
            HandOver(before, next);
            ArmGuideTimeout(hadGuide);
            // The Continue shading lasts only while the round stays ended.
            if (next.Phase != TurnPhase.RoundOver) Continued = false;
            // Auto-play is applied before side effects, so cues and observers see the settled seat
            // ownership.
            ServerAuto(auto);
            _serverEndsReal = ServerEnds(secondsLeft);
            SideEffects(before, next);
            bool dealt = false;
            foreach (var e in next.Events) if (e is DealtEvent) dealt = true;
            bool kasho = false;
            foreach (var e in next.Events) if (e is KashoCalledEvent) kasho = true;
            // A deal that comes with a new round or a waiver call starts the deal animation, which
            // then schedules the rest.
            if (dealt && (next.Round != before.Round || kasho))
            {
                // A new hand was dealt: the result countdown is for a hand that is gone.
                _result.Cancel();
                StartDeal();
                return;
            }
            // The same path as a local move: announcement, result countdown, then the clock
            // against the new deadline.
            StartAnnouncement(next);
            ArmResult();
            SyncClock();
        }

        /// <summary>The server did not hand the hand back.</summary>
        public void ServerRefusedReturn()
        {
            ResumePending = false;
            ReturnRefusedNonce++;
            Emit();
        }

        /// <summary>How many resyncs have been requested.</summary>
        public int Resyncs { get; private set; }

        /// <summary>
        /// Asks for the server's current state again, backing off while the
        /// answers do not bring the table forward.
        /// </summary>
        public bool RequestResync()
        {
            if (!Online) return false;
            double now = RealTime();
            // Refused while the gap since the last request is shorter than the current backoff.
            if (now - _lastResync < _resyncGap) return false;
            // The first request leaves the gap alone; after that it goes 5, 10, 20, then 30 s,
            // until a new state resets it.
            if (!double.IsNegativeInfinity(_lastResync)) _resyncGap = Math.Min(_resyncGap * 2f, 30f);
            _lastResync = now;
            Resyncs++;
            try { ResyncRequested?.Invoke(); }
            catch (System.Exception e) { Debug.LogException(e); }
            return true;
        }

        /// <summary>Asks for a resync when the server has gone quiet or its clock is long past.</summary>
        void WatchServer()
        {
            if (ServerGone) return;
            double now = RealTime();
            if (double.IsNaN(_lastViewReal)) _lastViewReal = now;
            if (_serverEndsReal == null)
            {
                // With no server deadline, 20 s without a message triggers a resync, except after
                // the match has ended.
                if (Game.Phase != TurnPhase.MatchOver && now - _lastViewReal >= 20d) RequestResync();
                return;
            }
            // With a deadline, a resync is asked 4.5 s after the server's clock should have run
            // out.
            if (now < _serverEndsReal.Value + 1.5 + 3d) return;
            RequestResync();
        }

        /// <summary>A refresh of the same move: only the clock and auto-play are updated.</summary>
        public void Sync(bool auto, float? secondsLeft, float? total = null, string stage = null)
        {
            _lastViewReal = RealTime();
            _serverTotal = total;
            _serverStage = stage;
            ServerAuto(auto);
            _serverEndsReal = ServerEnds(secondsLeft);
            SyncClock();
            Emit();
        }

        double? ServerEnds(float? secondsLeft)
        {
            // Converts seconds left into an absolute real-time deadline, never earlier than now.
            if (secondsLeft.HasValue) return RealTime() + Math.Max(0f, secondsLeft.Value);
            return null;
        }

        void ServerAuto(bool auto)
        {
            // A spectator never counts as under auto-play.
            if (Spectator) auto = false;
            if (!auto)
            {
                // Turning auto-play off also drops a waiting resume request.
                if (!AutoPlay && !ResumePending) return;
                AutoPlay = false;
                ResumePending = false;
                Emit();
                return;
            }
            if (AutoPlay) return;
            AutoPlay = true;
            ResumePending = false;
            PendingDiscard = null;
            if (Selected.Count > 0) Recompute(new HashSet<int>());
            Emit();
        }

        /// <summary>
        /// Only the Draw and Act phases count, for the player alone.
        /// </summary>
        public bool IsMyTurn => !Spectator && Game.CurrentSeat == Me && !AutoPlay
            && (Game.Phase == TurnPhase.Draw || Game.Phase == TurnPhase.Act);

        /// <summary>
        /// Also counts Declare and Greed, and ignores auto-play and spectator status.
        /// </summary>
        public static bool MyMove(State g) => g.CurrentSeat == Me
            && (g.Phase == TurnPhase.Draw || g.Phase == TurnPhase.Act
                || g.Phase == TurnPhase.Declare || g.Phase == TurnPhase.Greed);

        /// <summary>
        /// One timer: when it passes zero it fires once and goes silent, unless it
        /// is a cadence, in which case it rolls forward by its own period.
        /// </summary>
        sealed class Timer
        {
            /// <summary>
            /// Seconds until the timer fires; only Tick counts it down.
            /// </summary>
            public float Left;
            public bool On;
            /// <summary>Seconds between firings when set; zero for a one-shot.</summary>
            public float Period;
            /// <summary>The tick this was armed on; it is never charged for that one tick.</summary>
            public int Born;
            /// <summary>
            /// The callback Tick runs when the timer reaches zero.
            /// </summary>
            public readonly System.Action Fire;
            readonly TableController _owner;
            public Timer(TableController owner, System.Action fire) { _owner = owner; Fire = fire; }
            /// <summary>
            /// Restarting a running timer replaces its time left and stamps the current tick.
            /// </summary>
            public void Start(float seconds) { Left = seconds; On = true; Born = _owner._tickId; }
            /// <summary>
            /// Cancelling keeps Left, but only Start can switch the timer back on.
            /// </summary>
            public void Cancel() => On = false;
        }
    }
}
