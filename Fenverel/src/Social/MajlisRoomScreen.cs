/*
 * Runs one live voice room screen. Build lays out the chrome and either loads a fixture or leaves
 * the status view loading; in server mode OnEnter calls Open, which joins over the API and then
 * starts the chat history, the listener list, voice authorization and the socket feed. Everything
 * drawn comes from the shared _snap snapshot and the _chat list: socket events and API replies
 * patch them and call the matching Paint method, while Refresh replaces the snapshot after actions
 * or connection gaps. Alive, _ending, _left and _deleting are checked after every await, so late
 * replies never act on a closed room. OnDispose hands the socket and any unsent hearts to the
 * static Depart.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using Fenverel.Core.UI;
using Fenverel.Shell;
using Fenverel.Shell.Data;
using Fenverel.Core.Json;
using PrimeTween;
using Fenverel.Core.Voice;
using Fenverel.Store;
using Fenverel.Core.Platform;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social
{
    public sealed class MajlisRoomScreen : ShellScreen
    {
        /// <summary>
        /// Paint switches every panel on this value: Loading shows the loading text, Failed shows
        /// the stored error key and perhaps a retry button, and Ready shows the room itself.
        /// </summary>
        enum Status { Loading, Ready, Failed }

        // Stage and chat geometry, in design pixels of an 844-wide screen.
        const float StageLeft = 404f;
        const float StageTop = 98f;
        const float StageW = 396f;
        const float Seat = 58f;
        const float RowPitch = 102f;
        const float ChatX = 44f;
        const float ChatY = 96f;
        const float ChatW = 344f;
        const float ChatH = 230f;
        /// <summary>
        /// Centre of the dock's gift button in right-to-left layout. MyOrigin mirrors x to 844 − 68
        /// = 776 for left-to-right layout, so a gift sent by someone without a seat starts its
        /// animation here.
        /// </summary>
        static readonly Vector2 DockGift = new Vector2(68f, 358f);

        // The speaking ring sits on the avatar itself, around the face rather than a border.
        readonly Dictionary<string, VisualElement> _speakRings = new Dictionary<string, VisualElement>();

        // One looping pulse per speaking seat; it keeps looping until speaking actually stops.
        readonly Dictionary<string, Tween> _speakPulses = new Dictionary<string, Tween>();
        /// <summary>
        /// Maps a user id to a seat index and is rebuilt on every PaintStage. Reactions and gift
        /// animations use it to start from, or land on, a seated person.
        /// </summary>
        readonly Dictionary<string, int> _seatOf = new Dictionary<string, int>();

        readonly string _id;
        readonly SocialFixture _fixture;
        Status _status = Status.Loading;
        string _statusKey = "social.loading";
        /// <summary>
        /// The snapshot that every Paint method reads. It stays null until a join or a fixture
        /// supplies one, and most handlers return early while it is null.
        /// </summary>
        MajlisSnapshot _snap;
        /// <summary>
        /// Chat lines in arrival order. AddLine keeps only the newest 60, and PaintChat draws only
        /// the last 8.
        /// </summary>
        readonly List<MajlisLine> _chat = new List<MajlisLine>();
        MajlisChatRemovals _removals;
        List<MajlisListener> _listeners;
        SocketIo _socket;
        /// <summary>
        /// Counter behind the "local:", "sys:" and "gift:" ids of locally made lines, so each one
        /// gets a distinct id for the duplicate checks on chat lines.
        /// </summary>
        int _serial;

        // Tapping the screen floats a heart. Hearts are batched into one emit at most every
        // 1.2 s, twenty at a time.
        int _pendingLikes;
        /// <summary>
        /// Taps already added to the local like count but not yet answered by a likesChanged event.
        /// That handler subtracts them from its difference and then resets this to zero.
        /// </summary>
        int _likesInFlight;
        /// <summary>
        /// Handle of the scheduled flush. It is null whenever no flush is pending, so TapHeart can
        /// tell whether to schedule one.
        /// </summary>
        IVisualElementScheduledItem _likeFlush;

        // Reactions are limited to one per second.
        float _lastReaction = -99f;

        // In-room chrome.
        VisualElement _header;
        Label _title;
        Label _meta;
        VisualElement _ownerFace;
        VisualElement _follow;
        Label _followLabel;
        VisualElement _people;
        VisualElement _strip;
        Label _stripText;
        VisualElement _shortcuts;
        VisualElement _stage;
        VisualElement _likes;
        Label _likesLabel;
        VisualElement _chatBox;

        // The dock along the bottom.
        VisualElement _dock;
        TextField _field;
        VisualElement _mic;
        VisualElement _speaker;
        VisualElement _emoji;
        VisualElement _reactions;
        KkIconButton _queueButton;
        /// <summary>
        /// Blocks a second open attempt while ToggleMic is still inside its wait-and-retry loop.
        /// </summary>
        bool _micOpening;

        // A departure is a request, not a socket message, so it still leaves after the
        // socket is gone.
        bool _left;
        /// <summary>
        /// Set only after JoinMajlis succeeds. OnDispose sends the farewell leave only for a room
        /// that was actually joined.
        /// </summary>
        bool _joined;
        /// <summary>
        /// Set once by Ended. After that, handlers, retries and renewals all return early, so an
        /// ended room does no further work.
        /// </summary>
        bool _ending;
        // Set while our own close request is in flight, so its seat and close events read
        // as a deletion.
        bool _deleting;
        /// <summary>
        /// Toast key of an exit that was requested while another screen was on top. OnResume
        /// replays it, and Exit clears it once it runs.
        /// </summary>
        string _pendingExit;

        // Only a failure that a retry can cure shows the retry button.
        bool _canRetry;

        // Socket renewals are capped: past the cap the room backs off and refreshes instead.
        int _socketRefusals;
        /// <summary>
        /// True after the first socket connect, so every later connect counts as a gap that calls
        /// Refresh.
        /// </summary>
        bool _socketWasUp;
        /// <summary>
        /// Set when renewals pass the cap and the live-lost toast is shown. The next successful
        /// connect clears it and shows the live-back toast, so each toast appears once per outage.
        /// </summary>
        bool _liveLost;
        const int MaxSocketRenewals = 3;

        // The room's own backdrop; its bed breathes while the screen is shown.
        VisualElement _bg;
        Label _statusText;
        KkButton _retry;
        VisualElement _statusView;
        GiftFx _fx;
        VisualElement _overlay;

        // Speaking and voice, fed by the voice engine.
        IVoiceEngine _voice;
        bool _deafened;
        /// <summary>
        /// Position on the voice retry ladder. RetryVoice raises it before each wait, and a
        /// connected snapshot or a reconnect sets it back to zero.
        /// </summary>
        int _voiceAttempt;
        bool _voiceRetrying;

        // A final refusal of the voice token stops the retries.
        bool _voiceRefused;

        /// <summary>
        /// Line id and delay in milliseconds for a synthetic message removal that OnEnter
        /// schedules. They are set through DevRemoveAfter.
        /// </summary>
        string _devRemove;
        long _devRemoveMs;

        /// <summary>
        /// A fixture puts the screen offline. A voice engine passed in is subscribed here, and
        /// StopVoice is the only place that unsubscribes it.
        /// </summary>
        public MajlisRoomScreen(string majlisId, SocialFixture fixture = null, IVoiceEngine voice = null)
        {
            _id = majlisId;
            _fixture = fixture;
            _voice = voice;
            if (voice != null) voice.Changed += OnVoice;
        }

        /// <summary>
        /// Server mode means no fixture was given. Only in this mode are the API, the socket and
        /// the voice token used; fixture mode applies actions locally.
        /// </summary>
        bool Server => _fixture == null;

        internal MajlisSnapshot Snapshot => _snap;
        internal string MajlisId => _id;
        internal bool IsServer => Server;
        internal List<MajlisListener> CachedListeners => _listeners;
        internal SocialFixture Fixture => _fixture;
        /// <summary>
        /// Reports false when there is no voice engine, instead of reading a missing snapshot.
        /// </summary>
        internal bool MicOn => _voice != null && _voice.Current.MicOn;

        /// <summary>
        /// Created on first use for this room id. That lets removals which arrive before the chat
        /// history is loaded still filter it later.
        /// </summary>
        MajlisChatRemovals Removals => _removals ?? (_removals = new MajlisChatRemovals(_id));

        /// <summary>
        /// The order of Add calls sets stacking. The tap catcher goes into Root first, so the
        /// header, stage, chat and dock added after it sit above it, and only taps that miss them
        /// reach the catcher.
        /// </summary>
        public override void Build()
        {
            BuildBackground();
            BuildCatcher();
            BuildHeader();
            BuildStrip();
            BuildStage();
            BuildChat();
            BuildDock();
            _fx = new GiftFx(Root);

            // Reaction floats and the entrance banner land above everything.
            _overlay = Kk.Fill(Kk.Box("majlis-overlay"));
            // The overlay ignores picking, so floating reactions and banners never swallow taps
            // meant for the room beneath them.
            _overlay.pickingMode = PickingMode.Ignore;
            Root.Add(_overlay);

            _statusView = Kk.Box("status");
            // The status view covers the chat and stage area, where Paint shows it in place of the
            // hidden room panels while loading or failed.
            KkUi.Place(_statusView, ChatX, 100f, 756f, 200f);
            _statusView.style.alignItems = Align.Center;
            _statusView.style.justifyContent = Justify.Center;
            _statusText = SocialUi.Status("");
            _statusView.Add(_statusText);
            _retry = new KkButton(T("majlis2.room.retry"), Retry, ButtonStyle.Secondary, 160f, 40f, 14f, 13f, KkFont.BodySemiBold);
            _retry.style.marginTop = 10f;
            _statusView.Add(_retry);
            Root.Add(_statusView);

            // A fixture fills the snapshot, chat and listeners at once and goes straight to Ready.
            // Server mode stays Loading for OnEnter to open, unless there is no id or the API is
            // unavailable, in which case it fails without a retry.
            if (_fixture != null)
            {
                _snap = _fixture.Majlis;
                _chat.AddRange(_fixture.MajlisChat);
                _listeners = _fixture.Listeners;
                _status = Status.Ready;
            }
            else if (string.IsNullOrEmpty(_id))
            {
                // No id never opens the API or the socket.
                Fail("majlis2.errors.not_found", retry: false);
            }
            else if (!SocialApi.Available)
            {
                Fail("social.unreachable", false);
            }
            // Paints once now, so the status view or the fixture room is in place before OnEnter
            // animates anything.
            Paint();
        }

        /// <summary>
        /// Entry animations are staggered by delay. The join starts only in server mode while still
        /// Loading, so a screen that already failed during Build never opens. Fixture scenes start
        /// after 600 ms.
        /// </summary>
        public override void OnEnter()
        {
            KkMotion.Drop(_header, 0f);
            KkMotion.Drop(_people, 0.06f);
            KkMotion.Enter(_strip, 0.12f, 6f, 0.24f);
            KkMotion.Enter(_shortcuts, 0.14f, 6f, 0.24f);
            SeatsIn(0.12f);
            KkMotion.Rise(_dock, 0.2f, 18f, 0.34f);
            KkMotion.Enter(_statusView, 0.1f, 8f, 0.24f);
            KkMotion.Enter(_chatBox, 0.24f, 10f, 0.24f);
            if (Server && _status == Status.Loading) Open();
            if (_fixture != null) _stage.schedule.Execute(RunFixture).StartingIn(600);
            if (_devRemove != null) _stage.schedule.Execute(() =>
                OnMessageRemoved(new Dictionary<string, object> { { "majlisId", _id }, { "id", _devRemove } })).StartingIn(_devRemoveMs);
        }

        // The backdrop bed breathes instead of holding still.
        protected override void StartAmbient()
        {
            // The loop is handed to the base class through Loop and is only started when the
            // backdrop exists.
            if (_bg != null) Loop(KkMotion.Breathe(_bg, 0.02f, 14f));
        }

        // Hearts still waiting in the coalescing buffer at close are sent with the
        // farewell, best effort.
        protected override void OnDispose()
        {
            // The pending flush is paused first so it cannot fire after disposal. The hearts, the
            // socket and the voice engine are then detached from the screen before anything is
            // sent.
            _likeFlush?.Pause();
            _likeFlush = null;
            int freeLikes = _pendingLikes;
            _pendingLikes = 0;
            StopVoice();
            var socket = _socket;
            _socket = null;
            _fx?.Dispose();
            // The farewell needs server mode, a successful join and no earlier departure. A
            // fixture room, a failed join, or a room that Ended already left passes zero hearts
            // and sends no leave request.
            bool farewell = Server && _joined && !_left;
            _left = true;
            Depart(_id, socket, farewell ? freeLikes : 0, farewell);
        }

        void StopVoice()
        {
            if (_voice == null) return;
            _voice.Changed -= OnVoice;
            _voice.Disconnect();
            _voice = null;
        }

        // Static, so nothing here touches the disposed screen.
        static async void Depart(string majlisId, SocketIo socket, int likes, bool leave)
        {
            // BeginLeave and EndLeave bracket the whole departure, and the finally block makes
            // sure EndLeave runs even when an emit or the leave request throws.
            if (leave) SocialApi.BeginLeave(majlisId);
            try
            {
                if (socket != null)
                {
                    // Unsent hearts go out first, capped at 20 like a normal batch. The
                    // acknowledged emit is awaited so they are sent before the socket is disposed.
                    if (likes > 0 && socket.Connected)
                        await socket.EmitAck("majlisLike",
                            new Dictionary<string, object> { { "majlisId", majlisId }, { "count", Mathf.Min(likes, MajlisConfig.LikeBatchMax) } }, 2f);
                    if (socket.Connected)
                        socket.Emit("unwatchMajlis", new Dictionary<string, object> { { "majlisId", majlisId } });
                    // The socket is disposed whether or not it is still connected. The leave
                    // request is then a separate API call, so it does not depend on the socket.
                    socket.Dispose();
                }
                if (leave) await SocialApi.LeaveMajlis(majlisId);
            }
            catch (Exception e) { Debug.LogWarning("[Majlis] leave: " + e.Message); }
            finally { if (leave) SocialApi.EndLeave(majlisId); }
        }

        public override bool OnBack()
        {
            // Back is always consumed. Leave simply calls Back, so the router pops this screen and
            // OnDispose performs the departure.
            Leave();
            return true;
        }

        // An exit deferred while another screen was on top runs once we are back on top.
        public override void OnResume()
        {
            if (_pendingExit != null) Exit(_pendingExit);
        }

        public override bool KeepsScreenAwake => true;

        /// <summary>
        /// A failed join that a retry can cure is simply reopened. Otherwise a live room whose
        /// voice was lost, and not finally refused, restarts the voice ladder from attempt zero.
        /// </summary>
        public override void OnReconnected()
        {
            if (_status == Status.Failed && _canRetry) { Open(); return; }

            // Lost voice is authorized again, with a fresh attempt ladder.
            if (_status == Status.Ready && !_ending && !_voiceRefused && _voice != null && VoiceRetry.Lost(_voice.Current))
            {
                _voiceAttempt = 0;
                AuthorizeVoice();
            }
        }

        /// <summary>
        /// Joins the room and builds it. The status is reset to Loading and painted first, so a
        /// retry visibly replaces the old error.
        /// </summary>
        async void Open()
        {
            _status = Status.Loading;
            _statusKey = "social.loading";
            _canRetry = false;
            Paint();
            try
            {
                var r = await SocialApi.JoinMajlis(_id);
                // If the screen closed during the join, a successful join is left at once, so the
                // membership does not outlive the screen.
                if (!Alive) { if (r.Ok) SocialApi.LeaveMajlis(_id); return; }
                if (!r.Ok)
                {
                    Feedback.Play(Cue.InvalidInput);
                    // Each known entry failure maps to its own message. Only Unreachable passes
                    // retry: true, so closed, full or missing rooms never offer a retry button.
                    switch (MajlisErrors.EntryFailure(r.Failure, r.Key))
                    {
                        case MajlisErrors.Entry.Closed: Fail("majlis2.errors.closed"); break;
                        case MajlisErrors.Entry.Full: Fail("majlis2.errors.full"); break;
                        case MajlisErrors.Entry.NotFound: Fail("majlis2.errors.not_found"); break;
                        case MajlisErrors.Entry.Unreachable: Fail("social.unreachable", true); break;
                        default: Fail(MajlisErrors.For(r.Failure, r.Key, "social.failed")); break;
                    }
                    Paint();
                    return;
                }

                // _joined is set before anything else can fail, so a later disposal still sends
                // the farewell leave.
                _joined = true;
                _snap = r.Value;
                _status = Status.Ready;
                Paint();
                // Paint rebuilt the seats without animation, so SeatsIn pops them in now.
                SeatsIn(0f);
                KkMotion.Enter(_chatBox, 0.1f, 10f, 0.24f);

                if (!string.IsNullOrEmpty(_snap.Room.Announcement))
                    AddSystem(T("majlis2.chat.announcement", _snap.Room.Announcement), false);

                // Chat is history, the stage is not: the room opens before these land, and a
                // failed chat load leaves the announcement above it.
                LoadChat();
                // These run concurrently as async void calls, and each one checks Alive after its
                // own await.
                LoadListeners();
                AuthorizeVoice();
                Listen();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Majlis] " + e.Message);
                // An exception after the room reached Ready leaves the room up. Only a join that
                // was still loading turns into a retryable failure.
                if (!Alive || _status == Status.Ready) return;
                Fail("social.unreachable", retry: true);
                Paint();
            }
        }

        /// <summary>
        /// Records the failure without painting; callers paint afterwards. A retry is offered only
        /// in server mode with a non-empty id, so a retry: true from any other state still hides
        /// the button.
        /// </summary>
        void Fail(string key, bool retry = false)
        {
            _status = Status.Failed;
            _statusKey = key;
            _canRetry = retry && Server && !string.IsNullOrEmpty(_id);
        }

        void Retry()
        {
            // Only a Failed room can retry. Taps while loading or ready are ignored, so two joins
            // never run at once.
            if (!Alive || _status == Status.Loading || _status == Status.Ready) return;
            Open();
        }

        /// <summary>
        /// Replaces the chat with server history. On a failed request or a closed screen it returns
        /// and keeps whatever is shown.
        /// </summary>
        async void LoadChat()
        {
            var r = await SocialApi.MajlisMessages(_id);
            if (!Alive || !r.Ok) return;
            // Removals can arrive before the chat request this races.
            var local = _chat.FindAll(l => l.Kind == MajlisLineKind.System);
            Removals.Filter(r.Value);
            _chat.Clear();
            _chat.AddRange(r.Value);
            _chat.AddRange(local);
            PaintChat(true);
        }

        /// <summary>
        /// Listener loading exists only in server mode. Exceptions are logged and leave the row as
        /// it is.
        /// </summary>
        async void LoadListeners()
        {
            if (!Server) return;
            try
            {
                var r = await MajlisApi.Listeners(_id);
                if (!Alive || !r.Ok) return;
                _listeners = r.Value;
                PaintPeople();
            }
            catch (Exception e) { Debug.LogWarning("[Majlis] listeners: " + e.Message); }
        }

        /// <summary>
        /// Lets another component hand over a listener list it already has. The people row is
        /// repainted straight away.
        /// </summary>
        internal void ListenersLoaded(List<MajlisListener> list)
        {
            _listeners = list;
            PaintPeople();
        }

        // One snapshot feeds every refreshed panel.
        async void Refresh()
        {
            // Fixture rooms never refresh, because their snapshot is the fixture itself.
            if (!Server) return;
            try
            {
                var r = await SocialApi.Majlis(_id);
                if (!Alive || _ending) return;
                if (!r.Ok)
                {
                    // Only these two keys end the room. Any other failure keeps the current
                    // snapshot and waits for the next event or action.
                    if (r.Key == "MAJLIS_CLOSED") Ended("majlis2.room.closed");
                    else if (r.Key == "MAJLIS_NOT_MEMBER") Ended("majlis2.errors.not_member");
                    return;
                }

                // A successful snapshot can still say the room is no longer live.
                if (r.Value.Room.Status != null && r.Value.Room.Status != "live") { Ended("majlis2.room.closed"); return; }
                // A live room that no longer lists us as joined is treated like a removal.
                if (!r.Value.Joined) { Ended("majlis2.errors.not_member"); return; }

                _snap = r.Value;
                Paint();
                // After a new snapshot arrives, the mic is rechecked so a lost or muted seat
                // closes it.
                EnforceMic();
            }
            catch (Exception e) { Debug.LogWarning("[Majlis] refresh: " + e.Message); }
        }

        async void AuthorizeVoice()
        {
            // Voice needs an engine before a token is worth fetching. Without one, PaintVoice
            // shows the dim mic and nothing else happens.
            if (_voice == null)
            {
                // A screen given no engine creates one; where none is available, voice
                // reports off.
                _voice = VoiceModule.Create();
                if (_voice == null) { PaintVoice(); return; }
                _voice.Changed += OnVoice;
            }
            try
            {
                var r = await Api.Get("/majalis/" + _id + "/voice-token");
                // The engine is checked again after the await because Ended or OnDispose may have
                // called StopVoice in the meantime.
                if (!Alive || _voice == null) return;
                var creds = r.Ok ? VoiceCredentials.From(r.Map) : null;
                if (creds == null)
                {
                    Debug.LogWarning("[Majlis] voice token: " + r.Failure + " " + r.Key);
                    PaintVoice();
                    // A status that VoiceRetry.Final accepts stops retries for good; RetryVoice
                    // and OnReconnected both check _voiceRefused. Any other failure climbs the
                    // ladder.
                    if (VoiceRetry.Final(r.Status)) { _voiceRefused = true; return; }
                    RetryVoice();
                    return;
                }
                // An exception thrown by Connect lands in the catch below and starts a retry, the
                // same as a bad token.
                await _voice.Connect(creds.Url, creds.Token);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Majlis] voice: " + e.Message);
                RetryVoice();
            }
        }

        async void RetryVoice()
        {
            // One backoff sequence at a time, whichever cause started it.
            if (_voiceRetrying || _voiceRefused || !Alive || _ending || !VoiceRetry.Allowed(_voiceAttempt + 1)) return;
            // The attempt number rises before the wait, so the first retry waits
            // VoiceRetry.Delay(1). The up-front check of Allowed(attempt + 1) ends the ladder once
            // the next rung is not allowed.
            _voiceRetrying = true;
            try { await Awaitable.WaitForSecondsAsync(VoiceRetry.Delay(++_voiceAttempt)); }
            catch (Exception e) { Debug.LogWarning("[Majlis] voice retry: " + e.Message); }
            // The flag is cleared even if the wait threw. Every condition is then checked again,
            // because the room may have ended or voice may have come back during the wait.
            _voiceRetrying = false;
            if (!Alive || _ending || _status != Status.Ready || _voice == null || !VoiceRetry.Lost(_voice.Current)) return;
            AuthorizeVoice();
        }

        /// <summary>
        /// Each voice change is handled in order: a connection resets the ladder, a loss climbs it,
        /// the mic is re-enforced, deafening is reapplied, and then the dock and speaking rings are
        /// repainted.
        /// </summary>
        void OnVoice(VoiceSnapshot v)
        {
            if (!Alive) return;
            // A connection resets the attempt ladder; a lost one climbs it.
            if (v.Connected) _voiceAttempt = 0;
            else if (VoiceRetry.Lost(v) && _status == Status.Ready && !_ending) RetryVoice();
            EnforceMic();
            // Reapplying deafening on every change gives volume zero to peers who joined after the
            // speaker was turned off.
            if (_deafened) ApplyDeafen();
            PaintVoice();
        }

        // Closes the microphone the instant the local seat stops allowing it.
        void EnforceMic()
        {
            // This only acts when the mic is on or about to open. It closes the mic when we hold
            // no seat or our seat is muted.
            if (_voice == null || (!_voice.Current.MicOn && !_voice.MicWanted) || _snap == null) return;
            var seat = _snap.MySeat;
            if (seat == null || seat.Muted) _voice.SetMicrophone(false);
        }

        /// <summary>
        /// Creates the room socket, wires all event handlers, and only then calls Connect. Without
        /// a socket the room still works through requests, but with no live events.
        /// </summary>
        void Listen()
        {
            var s = SocialApi.Socket("/majlis");
            _socket = s;
            if (s == null) return;

            s.OnConnected += () =>
            {
                // The refusal count resets on any successful connect, before the Alive check, so a
                // later outage starts its renewals from zero.
                _socketRefusals = 0;
                if (!Alive || _ending) return;
                // The watch is emitted on every connect, including reconnects, and never after the
                // room has ended.
                s.Emit("watchMajlis", new Dictionary<string, object> { { "majlisId", _id } });

                // A second connect is a gap, and a gap means messages were missed.
                if (_socketWasUp) Refresh();
                _socketWasUp = true;
                if (_liveLost)
                {
                    _liveLost = false;
                    MajlisToast(T("majlis2.room.live_back"));
                }
            };

            s.OnRefused += reason => RenewSocket(s, reason);

            s.On("majlisClosed", raw =>
            {
                if (!Alive || _ending || !Mine(SocialJson.Map(raw))) return;
                // Our own deletion is being answered here: say so, not just "closed".
                Ended(_deleting ? "majlis2.delete.done" : "majlis2.room.closed");
            });
            s.On("seatChanged", raw =>
            {
                var j = SocialJson.Map(raw);
                if (!Alive || _ending || _snap == null || !Mine(j)) return;

                // Removal by any means (kick, ban, owner reset) is not a seat change: the
                // room ends for us shortly after.
                if (MajlisErrors.RemovedFrom(JsonRead.List(j, "seats"), Session.UserId))
                {
                    // A deletion's seat events land before the close event.
                    if (_deleting) return;
                    // _left stops OnDispose from sending a farewell leave for a room we were
                    // removed from. The end waits 800 ms and checks _ending again in case a close
                    // event ended the room first.
                    _left = true;
                    Root.schedule.Execute(() => { if (Alive && !_ending) Ended("majlis2.errors.not_member"); }).StartingIn(800);
                    return;
                }

                // The stage size comes from the event when present and otherwise keeps the current
                // size. The seats are then rebuilt from the event's list.
                int size = JsonRead.Int(j, "stageSize", _snap.Room.StageSize);
                // The old stage is kept only to compare against, so Arrival can name someone who
                // just sat down.
                var before = _snap.Stage;
                _snap.Stage = SocialJson.Stage(JsonRead.List(j, "seats"), size);

                // EnforceMic reads _snap.MySeat, so the new seats are in place before audio
                // drops from them.
                EnforceMic();

                PaintStage(false);

                // Arrival ignores our own seat and people who only moved between seats, so only a
                // newcomer gets the took-mic line and cue.
                var arrived = Arrival(before, _snap.Stage);
                if (arrived != null) SeatArrival(arrived);
            });
            s.On("micRequested", raw =>
            {
                // Only moderators keep the request queue. Requests are matched by id so a repeated
                // event does not add a second entry.
                if (!Alive || _snap == null || !_snap.CanModerate) return;
                var m = SocialJson.MicRequest(raw);
                if (m == null || _snap.MicRequests.Exists(x => x.Id == m.Id)) return;
                _snap.MicRequests.Add(m);
                // After sorting, PaintTools redraws the count badge on the queue button.
                _snap.SortRequests();
                PaintTools();
                Feedback.Play(Cue.MicRequest);
            });
            s.On("micDecided", raw =>
            {
                // Every viewer drops the decided request from the queue. Only the requester gets
                // the approved or declined toast and cue.
                string micId = SocialJson.Text(SocialJson.Map(raw), "id");
                if (!Alive || _snap == null || micId == null) return;
                _snap.MicRequests.RemoveAll(x => x.Id == micId);
                PaintTools();

                string who; bool granted;
                if (MajlisErrors.TryDecision(raw, out _, out who, out granted) && who != null && who == Session.UserId)
                {
                    Feedback.Play(granted ? Cue.MicGranted : Cue.MicRequest);
                    MajlisToast(T(granted ? "majlis2.mic.approved" : "majlis2.mic.declined"));
                }
            });
            s.On("message", raw =>
            {
                if (!Alive) return;
                var line = SocialJson.Line(raw);
                // A line is dropped if it is already shown, for example when Say added it from the
                // reply first, or if it was removed before it arrived.
                if (line == null || _chat.Exists(x => x.Id == line.Id) || Removals.IsRemoved(line.Id)) return;
                AddLine(line);
            });
            s.On("messageRemoved", OnMessageRemoved);
            s.On("giftSent", raw =>
            {
                if (!Alive || _snap == null) return;
                var g = MajlisJson.GiftSent(raw);
                // Events for another room are dropped. An event with no room id is accepted.
                if (g == null || (g.MajlisId != null && g.MajlisId != _id)) return;

                // The sender animates on its own send; every other viewer gets the event.
                if (g.Sender != null && g.Sender.IsMe) return;
                ShowGiftEvent(g);
            });
            s.On("listenerCountChanged", raw =>
            {
                var j = SocialJson.Map(raw);
                if (!Alive || _snap == null || !Mine(j)) return;
                // The count only changes when the event carries one; otherwise the current value
                // stays.
                _snap.Room.Listeners = JsonRead.Int(j, "listenerCount", _snap.Room.Listeners);
                PaintPeople();
            });
            s.On("majlisUpdated", raw =>
            {
                var j = SocialJson.Map(raw);
                if (!Alive || _snap == null || !Mine(j)) return;
                ApplyUpdate(j);
            });
            s.On("reaction", raw =>
            {
                var j = SocialJson.Map(raw);
                if (!Alive || _snap == null || !Mine(j)) return;
                // Our own reaction already animated the instant we sent it.
                string who = JsonRead.Str(j, "userId");
                if (who != null && who == Session.UserId) return;
                FloatReaction(who, JsonRead.Str(j, "emoji"));
            });
            s.On("likesChanged", raw =>
            {
                var j = SocialJson.Map(raw);
                if (!Alive || _snap == null || !Mine(j)) return;
                // Hearts float for the part of the new total that our local count and in-flight
                // taps do not explain.
                int total = JsonRead.Int(j, "likeCount", _snap.Room.LikeCount);
                // Hearts we sent already floated locally; remote ones add floats.
                int remote = total - _snap.Room.LikeCount - _likesInFlight;
                _likesInFlight = 0;
                // Max keeps the displayed count from ever going down, even when the server total
                // is behind the local taps.
                _snap.Room.LikeCount = Mathf.Max(_snap.Room.LikeCount, total);
                PaintHeader();
                // At most four hearts float per event. A zero or negative difference floats none.
                for (int i = 0; i < Mathf.Min(remote, 4); i++) RemoteHeart();
            });
            s.On("memberJoined", raw =>
            {
                var j = SocialJson.Map(raw);
                if (!Alive || _snap == null || !Mine(j)) return;
                var who = SocialJson.Person(JsonRead.Obj(j, "user"));
                if (who == null || who.IsMe) return;
                Joined(who);
            });
            s.On("micInvited", raw =>
            {
                var j = SocialJson.Map(raw);
                if (!Alive || _snap == null || !Mine(j)) return;
                // A missing seat index reaches the invite sheet as -1. Accepting the invite calls
                // AcceptInvite.
                Router.Open(new MicInviteSheet(JsonRead.Str(j, "byName"), JsonRead.Int(j, "seatIndex", -1),
                    AcceptInvite));
                Feedback.Play(Cue.MicRequest);
            });

            s.Connect();
        }

        /// <summary>
        /// Disposes a refused socket and, unless the room has ended, renews the token and
        /// reconnects with a fresh socket.
        /// </summary>
        async void RenewSocket(SocketIo refused, string reason)
        {
            Debug.LogWarning("[Majlis] socket refused: " + reason);
            // The current socket is cleared only if it is the refused one, so a newer socket that
            // is already running is kept.
            if (_socket == refused) _socket = null;
            refused.Dispose();
            if (!Alive || _ending) return;

            // The first three refusals renew straight away. From the fourth on, the live-lost
            // toast shows once and the wait uses RenewBackoff(1), then RenewBackoff(2) for the
            // fifth, and so on.
            if (++_socketRefusals > MaxSocketRenewals)
            {
                if (!_liveLost)
                {
                    _liveLost = true;
                    MajlisToast(T("majlis2.room.live_lost"));
                }
                await Awaitable.WaitForSecondsAsync(MajlisErrors.RenewBackoff(_socketRefusals - MaxSocketRenewals));
                // A newer socket already reconnected and snapshotted: stacking ours on top
                // would double the event feed.
                if (!Alive || _ending || _socket != null) return;
                // After the backoff, a Refresh catches up on missed state. The method then still
                // falls through to renew the token and listen again.
                Refresh();
            }

            try { await SocialApi.RenewToken(); }
            catch (Exception e) { Debug.LogWarning("[Majlis] renew: " + e.Message); }
            // A socket created during the renewal wins, and this call does not open a second one.
            if (!Alive || _ending || _socket != null) return;
            Listen();
        }

        void OnMessageRemoved(object raw)
        {
            if (!Alive) return;
            // Removals.Apply reports whether the chat changed, and only then is it repainted,
            // without animation.
            if (Removals.Apply(_chat, raw)) PaintChat(false);
        }

        /// <summary>
        /// Returns the screen so it can be chained after the constructor. OnEnter then replays a
        /// messageRemoved event for this line after the given delay.
        /// </summary>
        public MajlisRoomScreen DevRemoveAfter(string lineId, long ms)
        {
            _devRemove = lineId;
            _devRemoveMs = ms;
            return this;
        }

        /// <summary>
        /// An event with no majlisId is treated as this room's, and only a different id rejects it.
        /// </summary>
        bool Mine(Dictionary<string, object> j)
        {
            var id = JsonRead.Str(j, "majlisId");
            return j != null && (id == null || id == _id);
        }

        /// <summary>
        /// Only the fields present in the payload overwrite the room, so an update carrying just a
        /// topic leaves the announcement and background unchanged.
        /// </summary>
        void ApplyUpdate(Dictionary<string, object> j)
        {
            var room = _snap.Room;
            if (j.ContainsKey("topic")) room.Topic = SocialJson.Text(j, "topic");
            string oldNotice = room.Announcement;
            if (j.ContainsKey("announcement")) room.Announcement = SocialJson.Text(j, "announcement");
            string oldBg = room.Background;
            if (j.ContainsKey("background")) room.Background = SocialJson.Text(j, "background");

            PaintHeader();
            PaintStrip();
            // The background is repainted, with a fade, only when its value actually changed.
            if (room.Background != oldBg) PaintBackground(true);

            // A new announcement is announced once in the chat, where history shows it again.
            if (!string.IsNullOrEmpty(room.Announcement) && room.Announcement != oldNotice)
                AddSystem(T("majlis2.chat.announcement", room.Announcement), true);
        }

        /// <summary>
        /// Looks a person up on the stage first and then in the listener list. An unknown id gets a
        /// bare person carrying only the id, and an empty id gives null.
        /// </summary>
        SocialPerson PersonById(string userId)
        {
            if (_snap != null)
                foreach (var s in _snap.Stage)
                    if (s.Taken && s.Person.UserId == userId) return s.Person;
            if (_listeners != null)
                foreach (var l in _listeners)
                    if (l.Person.UserId == userId) return l.Person;
            return string.IsNullOrEmpty(userId) ? null : new SocialPerson { UserId = userId };
        }

        // Who arrived = present after, absent before.
        static SocialPerson Arrival(List<MicSeat> before, List<MicSeat> after)
        {
            // For example, before holds A on seat 1 and after holds A on seat 2 and B on seat 3: A
            // was already present, so B is returned. Only the first newcomer is reported.
            var was = new HashSet<string>();
            foreach (var s in before) if (s.Taken) was.Add(s.Person.UserId);
            foreach (var s in after) if (s.Taken && !s.Person.IsMe && !was.Contains(s.Person.UserId)) return s.Person;
            return null;
        }

        // ---- Dock ----

        void BuildDock()
        {
            // The dock row sits 44 px from the left and 334 px down, with a fixed height of 48.
            _dock = KkUi.Row(0f, Align.Center);
            KkUi.PlaceLeft(_dock, ChatX, 334f);
            _dock.style.height = 48f;

            var gift = new KkBox(KkColors.Gold300, KkColors.Gold700, 24f, 120f, false).Stroke(KkColors.Gold300, 1f);
            gift.style.width = 48f;
            gift.style.height = 48f;
            gift.style.alignItems = Align.Center;
            gift.style.justifyContent = Justify.Center;
            gift.Add(KkUi.Icon("gift", 32f));
            Kk.Tap(gift, () => OpenGifts(null), Cue.UiTap);
            _dock.Add(gift);
            _dock.Add(KkUi.Gap(8f, 0f));

            _emoji = DockButton("emoji", ToggleReactions);
            _dock.Add(_emoji);
            _dock.Add(KkUi.Gap(8f, 0f));

            // share is declared first so the tap closure can pass the button itself to ShareRoom
            // as the anchor.
            VisualElement share = null;
            share = DockButton("share", () => ShareRoom(share));
            _dock.Add(share);
            _dock.Add(KkUi.Gap(8f, 0f));

            var input = Kk.Solid(KkColors.WithAlpha(KkColors.BgDeep, 0.7f), 20f, KkColors.GlassStroke, 1f);
            KkUi.FigmaRow(input);
            input.style.width = 400f;
            input.style.height = 40f;
            input.style.alignItems = Align.Center;
            input.style.paddingLeft = 4f;
            input.style.paddingRight = 12f;
            // The send arrow's icon is picked by text direction, so it points the same way in
            // either layout.
            var send = KkUi.Disc(32f, true, KkUi.Icon(Loc.IsRtl ? "forward" : "back", 16f));
            Kk.Tap(send, Say, Cue.UiTap);
            input.Add(send);
            input.Add(KkUi.Gap(6f, 0f));
            // The 80-character limit matches Say, which also cuts text at 80 in case a longer
            // value is set another way.
            _field = new TextField { maxLength = 80 };
            _field.textEdition.placeholder = T("social.chat_hint");
            _field.textEdition.hidePlaceholderOnFocus = false;
            _field.style.flexGrow = 1f;
            _field.style.height = 38f;
            KkTextInput.StyleInput(_field, 13f, false);
            // Registered on the trickle-down phase so Return reaches this handler on the way down,
            // before the field's own handling, and the line is sent.
            _field.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) Say();
            }, TrickleDown.TrickleDown);
            input.Add(_field);
            _dock.Add(input);
            _dock.Add(KkUi.Gap(8f, 0f));

            _speaker = DockButton("volume", ToggleSpeaker);
            _dock.Add(_speaker);
            _dock.Add(KkUi.Gap(8f, 0f));
            _mic = DockButton("mic_off", ToggleMic);
            _dock.Add(_mic);
            Root.Add(_dock);
        }

        /// <summary>
        /// The glyph is named "icon" so PaintVoice can find it and swap the mic image.
        /// </summary>
        static VisualElement DockButton(string icon, Action tap)
        {
            var button = Kk.Solid(KkColors.GlassFill, 20f, KkColors.GlassStroke, 1f);
            button.style.width = 40f;
            button.style.height = 40f;
            button.style.alignItems = Align.Center;
            button.style.justifyContent = Justify.Center;
            var glyph = KkUi.Icon(icon, 20f);
            glyph.name = "icon";
            button.Add(glyph);
            Kk.Tap(button, tap, Cue.UiTap);
            return button;
        }

        /// <summary>
        /// The old count badge is found by name and removed on every call, and a fresh one is added
        /// only when requests are waiting. The badge bounces on each repaint.
        /// </summary>
        void PaintTools()
        {
            if (_snap == null || _queueButton == null) return;
            _queueButton.Q("count")?.RemoveFromHierarchy();
            if (_snap.MicRequests.Count == 0) return;
            var badge = KkUi.Coral(8f);
            badge.name = "count";
            Kk.Abs(badge, 22f, -6f, 18f, 18f);
            badge.Add(Kk.Fill(Kk.Text(_snap.MicRequests.Count.ToString(), 10f, KkFont.NumberBold, KkColors.TextPrimary, TextAnchor.MiddleCenter, false)));
            _queueButton.Add(badge);
            KkMotion.Bounce(badge, 0.3f, 0.4f);
        }

        /// <summary>
        /// Turns the mic off if it is on or opening. Otherwise it opens the mic only when connected
        /// and holding an unmuted seat, and makes a few more attempts if the first is refused.
        /// </summary>
        internal async void ToggleMic()
        {
            if (_voice == null || !_voice.Current.Connected)
            {
                MajlisToast(T("social.voice_offline"));
                return;
            }
            // The closing path needs no seat check, so someone who lost their seat can still close
            // the mic.
            if (_voice.Current.MicOn || _voice.MicWanted)
            {
                await _voice.SetMicrophone(false);
                return;
            }
            var seat = _snap != null ? _snap.MySeat : null;
            if (seat == null) { MajlisToast(T("social.voice_take_seat")); return; }
            if (seat.Muted) { MajlisToast(T("social.voice_muted")); return; }
            // A tap during an open attempt does nothing, and the finally block below always clears
            // the guard.
            if (_micOpening) return;

            _micOpening = true;
            try
            {
                if (await OpenMic()) return;
                if (!Alive) return;
                // A disconnect or a cancelled request ends quietly, because the voice state
                // already tells the user.
                if (_voice == null || _voice.LastMicFailure == MicFailure.NotConnected || _voice.LastMicFailure == MicFailure.Cancelled) return;
                // A missing platform permission, or a denial from the engine, gets the denied
                // toast instead of retries.
                if (!AppPermissions.Microphone || _voice.LastMicFailure == MicFailure.Denied)
                {
                    MajlisToast(T("social.voice_mic_denied"));
                    return;
                }

                // The seat may not have reached the voice server yet: try a few more times.
                MajlisToast(T("majlis2.mic.waiting"));
                // Up to four more tries 0.75 s apart, about 3 s in all. Each one stops if the room
                // ended, voice dropped, or the seat was lost or muted.
                for (int i = 0; i < MajlisConfig.MicRetries; i++)
                {
                    await Awaitable.WaitForSecondsAsync(MajlisConfig.MicRetryGap);
                    if (!Alive || _ending || _voice == null || !_voice.Current.Connected) return;
                    var now = _snap != null ? _snap.MySeat : null;
                    if (now == null || now.Muted) return;
                    if (await OpenMic()) return;
                }
                if (Alive) MajlisToast(T("majlis2.mic.not_allowed"));
            }
            finally { _micOpening = false; }
        }

        /// <summary>
        /// Any exception from the engine counts as a refusal, so ToggleMic's retry logic sees a
        /// plain false.
        /// </summary>
        async Awaitable<bool> OpenMic()
        {
            try
            {
                return _voice != null && await _voice.SetMicrophone(true);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Majlis] mic: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Deafening is local only: ApplyDeafen sets every peer's volume, and OnVoice repeats it
        /// for peers who join later.
        /// </summary>
        void ToggleSpeaker()
        {
            _deafened = !_deafened;
            ApplyDeafen();
            MajlisToast(T(_deafened ? "majlis2.speaker_off" : "majlis2.speaker_on"));
            PaintVoice();
        }

        /// <summary>
        /// Sets volume 0 for every current peer while deafened and 1 otherwise. Without an engine
        /// it does nothing.
        /// </summary>
        void ApplyDeafen()
        {
            if (_voice == null) return;
            var peers = _voice.Current.Peers;
            for (int i = 0; i < peers.Count; i++) _voice.SetPeerVolume(peers[i], _deafened ? 0f : 1f);
        }

        void ShareRoom(VisualElement anchor)
        {
            // A missing room or name gives an empty string in the share text.
            string name = _snap != null && _snap.Room != null ? _snap.Room.Name : "";
            NativeShare.TextOrCopy(T("social.share_text", name ?? ""), anchor, Root, T("tournaments.copied"), 290f);
        }

        /// <summary>
        /// Sends the trimmed field text. An empty message, or one sent before a snapshot exists, is
        /// ignored and leaves the field as it was.
        /// </summary>
        async void Say()
        {
            string text = (_field.value ?? "").Trim();
            if (text.Length == 0 || _snap == null) return;
            if (text.Length > 80) text = text.Substring(0, 80);
            // The field is cleared before the request, so a failed send loses the text and only
            // shows the error toast.
            _field.value = "";

            if (!Server)
            {
                // Fixture rooms post the line locally with a "local:" id and send nothing.
                AddLine(new MajlisLine { Id = "local:" + ++_serial, Person = Me(), Text = text });
                return;
            }
            try
            {
                var r = await SocialApi.SayInMajlis(_id, text);
                if (!Alive) return;
                if (!r.Ok)
                {
                    Feedback.Play(Cue.InvalidInput);
                    MajlisToast(T(MajlisErrors.For(r, "social.failed")));
                    return;
                }
                // The socket may have delivered our own line first.
                if (_chat.Exists(x => x.Id == r.Value.Id)) return;
                // Our own returned line is marked VIP from the local VIP state, so the bubble
                // looks right even if the reply did not say so.
                if (r.Value.Person != null && r.Value.Person.IsMe && Vip.Active) r.Value.Person.Vip = true;
                AddLine(r.Value);
            }
            catch (Exception e) { Debug.LogWarning("[Majlis] say: " + e.Message); }
        }

        /// <summary>
        /// Builds our own person from the session and profile. The user id falls back to "me" when
        /// the session has none.
        /// </summary>
        static SocialPerson Me() => new SocialPerson
        {
            UserId = Session.UserId ?? "me",
            Name = ProfileStore.DisplayName,
            AvatarId = ProfileStore.AvatarId,
            Vip = Vip.Active,
        };

        // ---- Reactions and hearts ----

        void ToggleReactions()
        {
            // A second tap closes the open panel, so the emoji button works as a toggle.
            if (_reactions != null) { CloseReactions(); return; }

            _reactions = new KkBox(KkColors.WithAlpha(KkColors.BgDeep, 0.92f), KkColors.WithAlpha(KkColors.Plum, 0.92f), 24f, 90f, false)
                .Stroke(KkColors.WithAlpha(KkColors.Gold500, 0.5f), 1f);
            KkUi.FigmaRow(_reactions);
            _reactions.style.alignItems = Align.Center;
            _reactions.style.paddingLeft = 8f;
            _reactions.style.paddingRight = 8f;
            // The panel ignores nothing beneath it: position picking makes it catch its own taps,
            // so they do not fall through to the heart catcher.
            KkUi.Place(_reactions, 60f, 282f, 352f, 48f, 844f);
            _reactions.pickingMode = PickingMode.Position;
            // The cells are added in reverse order of MajlisReactions.Ids.
            for (int i = MajlisReactions.Ids.Length - 1; i >= 0; i--)
            {
                string id = MajlisReactions.Ids[i];
                var cell = Kk.Box("react");
                cell.style.width = 42f;
                cell.style.height = 42f;
                cell.style.alignItems = Align.Center;
                cell.style.justifyContent = Justify.Center;
                cell.Add(KkUi.Icon(MajlisReactions.Art(id), 32f));
                Kk.Tap(cell, () => React(id), Cue.UiTap);
                _reactions.Add(cell);
            }
            Root.Add(_reactions);
            KkMotion.Pop(_reactions, 0f, 0.85f, 0.3f);
            // Each cell pops after the panel, staggered: cell n starts at 0.04 + 0.025 × n
            // seconds, so the fifth cell (n = 4) starts at 0.14 s.
            int n = 0;
            foreach (var cell in _reactions.Children())
                KkMotion.Pop(cell, 0.04f + 0.025f * n++, 0.4f, 0.35f);
        }

        /// <summary>
        /// The field is cleared before the panel animates out, so a new tap builds a fresh panel
        /// while the old one is still fading.
        /// </summary>
        void CloseReactions()
        {
            if (_reactions == null) return;
            var panel = _reactions;
            _reactions = null;
            KkMotion.StopTree(panel);
            KkMotion.PopOut(panel, 0.14f).OnComplete(panel, x => x.RemoveFromHierarchy());
        }

        /// <summary>
        /// The panel closes even when the reaction is refused.
        /// </summary>
        void React(string id)
        {
            CloseReactions();
            float now = Time.realtimeSinceStartup;
            // With the last reaction at 10.0 s, a tap at 10.6 s is refused with the error cue and
            // 11.0 s is accepted. Starting from −99 means the first reaction is always accepted.
            if (now - _lastReaction < 1f)
            {
                Feedback.Play(Cue.InvalidInput);
                return;
            }
            _lastReaction = now;
            // The reaction floats locally at once; it is emitted only when the socket is
            // connected, so an offline reaction shows here only.
            FloatReaction(Session.UserId, id);
            if (_socket != null && _socket.Connected)
                _socket.Emit("majlisReaction", new Dictionary<string, object> { { "majlisId", _id }, { "emoji", id } });
        }

        /// <summary>
        /// Reactions not known to MajlisReactions are ignored, so a remote event never draws
        /// unknown art.
        /// </summary>
        void FloatReaction(string userId, string emoji)
        {
            if (!MajlisReactions.Known(emoji)) return;

            Vector2 at;
            // A seated reactor's float starts 30 px above their seat centre.
            if (userId != null && _seatOf.TryGetValue(userId, out int seat))
                at = SeatCentre(seat) + new Vector2(0f, -30f);
            else
            {
                // Someone without a seat gets a fixed spot 216 px in from the side, at x 216 in
                // right-to-left layout and x 628 otherwise, with y 296.
                const float inset = 216f;
                at = new Vector2(Loc.IsRtl ? inset : 844f - inset, 296f);
            }

            var icon = KkUi.Icon(MajlisReactions.Art(emoji), 40f);
            Kk.Abs(icon, at.x - 20f, at.y - 20f, 40f, 40f);
            icon.style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(50f));
            _overlay.Add(icon);
            Tween.Custom(icon, 0f, 1f, KkMotion.Reduced ? 0.6f : 1.6f, (e, t) =>
            {
                // Over the first 18% of the run the icon grows from 0.3 to 1.25, then settles back
                // to 1 by t = 0.38.
                float scale = t < 0.18f
                    ? Mathf.SmoothStep(0.3f, 1.25f, t / 0.18f)
                    : Mathf.Lerp(1.25f, 1f, Mathf.Min(1f, (t - 0.18f) / 0.2f));
                e.style.scale = new Scale(new Vector2(scale, scale));
                // The icon rises 46 px over the run with a sideways wobble of ±4 px, and fades out
                // over the last 30%.
                e.style.translate = new Translate(Mathf.Sin(t * 9f) * 4f, -46f * t);
                e.style.opacity = t < 0.7f ? 1f : 1f - (t - 0.7f) / 0.3f;
            }, Ease.Linear).OnComplete(icon, x => x.RemoveFromHierarchy());
            _fx.Particles.Burst(at, 5, 90f, false);
        }

        /// <summary>
        /// Each heart floats and counts locally at once. The emit waits for a batch.
        /// </summary>
        void TapHeart(Vector2 at)
        {
            _fx.Particles.Float(at, KkColors.Coral, "gfx_heart", 28f);
            Feedback.Play(Cue.UiTap);
            _pendingLikes++;
            if (_snap != null)
            {
                _snap.Room.LikeCount++;
                _likesInFlight++;
                if (_likesLabel != null)
                {
                    _likesLabel.text = SocialUi.Compact(_snap.Room.LikeCount);
                    KkMotion.Bounce(_likes, 0.12f, 0.3f);
                }
            }
            // Twenty taps are sent straight away instead of waiting for the timer.
            if (_pendingLikes >= MajlisConfig.LikeBatchMax) { FlushLikes(); return; }
            // Only the first tap in a batch schedules the 1.2 s flush; later taps join that batch.
            if (_likeFlush == null) _likeFlush = Root.schedule.Execute(FlushLikes).StartingIn(1200);
        }

        /// <summary>
        /// Sends at most 20 hearts. If any remain, another flush is scheduled 1.2 s later. Without
        /// a connected socket the counted hearts are dropped from the buffer and not sent.
        /// </summary>
        void FlushLikes()
        {
            _likeFlush?.Pause();
            _likeFlush = null;
            if (_pendingLikes <= 0) return;
            int count = Mathf.Min(_pendingLikes, MajlisConfig.LikeBatchMax);
            _pendingLikes -= count;
            if (_socket != null && _socket.Connected)
                _socket.Emit("majlisLike", new Dictionary<string, object> { { "majlisId", _id }, { "count", count } });
            if (_pendingLikes > 0 && Alive)
                _likeFlush = Root.schedule.Execute(FlushLikes).StartingIn(1200);
        }

        /// <summary>
        /// x is drawn from 424 to 780 across the stage in right-to-left layout and mirrored to 64
        /// to 420 otherwise. y is fixed at 298.
        /// </summary>
        void RemoteHeart()
        {
            float x = StageLeft + UnityEngine.Random.Range(20f, 376f);
            if (!Loc.IsRtl) x = 844f - x;
            var colors = new[] { KkColors.Coral, KkColors.Gold300, KkColors.CoralLight, KkColors.Hex(0xB86BD9, 1f) };
            _fx.Particles.Float(new Vector2(x, 298f), colors[UnityEngine.Random.Range(0, colors.Length)], "gfx_heart", 22f);
        }

        // ---- Arrivals ----

        void Joined(SocialPerson who)
        {
            // Every arrival gets a joined line. Only VIP arrivals get an entrance banner, and an
            // installed VipLook handler replaces the built-in one.
            AddSystem(T("majlis2.chat.joined", SocialUi.PlayerName(who.Name)), true);
            if (!who.Vip) return;
            if (VipLook.EntranceHandler != null)
            {
                VipLook.Entrance(_overlay, SocialUi.PlayerName(who.Name), true);
                return;
            }
            Entrance(who);
        }

        void SeatArrival(SocialPerson who)
        {
            Feedback.Play(Cue.MicRequest);
            AddSystem(T("majlis2.chat.took_mic", SocialUi.PlayerName(who.Name)), true);
        }

        /// <summary>
        /// Builds a banner that slides in from 520 px off the leading side, bursts particles, and
        /// fades out after 2.8 s. It is removed from the overlay when the fade completes.
        /// </summary>
        void Entrance(SocialPerson who)
        {
            var band = new KkBox(KkColors.Gold500, KkColors.Gold700, 22f, 90f, false).Stroke(KkColors.Gold300, 1.5f);
            KkUi.FigmaRow(band);
            band.style.alignItems = Align.Center;
            band.style.paddingLeft = 16f;
            band.style.paddingRight = 6f;
            Kk.Abs(band, 242f, 250f, 360f, 44f);
            band.Add(KkUi.Icon("gfx_spark", 20f));
            band.Add(SocialUi.Spacer());
            var text = Kk.Text(T("majlis2.entrance", SocialUi.PlayerName(who.Name)), 14f, KkFont.BodyBold, KkColors.TextInverse, TextAnchor.MiddleRight, false);
            text.style.maxWidth = 260f;
            Kk.Fit(text, 8f);
            band.Add(text);
            band.Add(KkUi.Gap(8f, 0f));
            band.Add(VipLook.Badge(14f));
            band.Add(KkUi.Gap(6f, 0f));
            band.Add(SocialUi.Avatar(who.AvatarId, 34f, null, 1f));
            _overlay.Add(band);

            KkMotion.Translate(band, new Vector2(Loc.IsRtl ? 520f : -520f, 0f), Vector2.zero, 0.6f, 0f, Ease.OutBack);
            _fx.Particles.Burst(new Vector2(422f, 272f), 14, 220f, true);
            Feedback.Play(Cue.Reward);
            band.schedule.Execute(() =>
                KkMotion.Opacity(band, 1f, 0f, 0.24f, 0f, Ease.OutCubic).OnComplete(band, b => b.RemoveFromHierarchy()))
                .StartingIn(2800);
        }

        // ---- Seats and moderation ----

        void TapEmptySeat(MicSeat seat)
        {
            // Owners and moderators open the seat sheet even on locked seats. Other users get a
            // toast for a locked seat or send a mic request.
            if (_snap == null) return;
            if (_snap.IAmOwner || _snap.CanModerate)
            {
                Router.Open(new MajlisSeatSheet(this, seat));
                return;
            }
            if (seat.Locked)
            {
                MajlisToast(T("majlis2.seat.locked_toast"));
                return;
            }
            RequestMic(seat.Index);
        }

        void TapTakenSeat(MicSeat seat)
        {
            // Every taken seat opens the same sheet, which takes this screen and decides what to
            // offer for that seat.
            Router.Open(new MajlisSeatSheet(this, seat));
        }

        /// <summary>
        /// A user already seated, or one with a pending request, only gets a toast. Fixture rooms
        /// show the requested toast without sending anything.
        /// </summary>
        async void RequestMic(int seatIndex)
        {
            if (_snap == null) return;
            if (_snap.MySeat != null)
            {
                MajlisToast(T("majlis2.seat.already"));
                return;
            }
            if (_snap.MicRequests.Exists(x => x.Person.IsMe) || !Server)
            {
                MajlisToast(T("social.majlis.requested"));
                return;
            }
            try
            {
                var r = await SocialApi.RequestMic(_id, seatIndex);
                if (!Alive) return;
                if (!r.Ok)
                {
                    Feedback.Play(Cue.InvalidInput);
                    MajlisToast(T(MajlisErrors.For(r, "social.failed")));
                    // These three refusals mean our stage is out of date, so the snapshot is
                    // refreshed.
                    if (r.Key == "MAJLIS_SEAT_LOCKED" || r.Key == "MAJLIS_SEAT_TAKEN" || r.Key == "MAJLIS_STAGE_FULL") Refresh();
                    return;
                }
                MajlisToast(T(Vip.Active ? "majlis2.seat.requested_vip" : "social.majlis.requested"));
                // A successful request also refreshes, so the queue and stage match the server.
                Refresh();
            }
            catch (Exception e) { Debug.LogWarning("[Majlis] mic: " + e.Message); }
        }

        /// <summary>
        /// Fixture rooms only confirm with a toast. In server mode a successful accept refreshes so
        /// the new seat appears.
        /// </summary>
        async void AcceptInvite()
        {
            if (!Server)
            {
                MajlisToast(T("majlis2.invite.accepted"));
                return;
            }
            var r = await MajlisApi.AcceptMicInvite(_id);
            if (!Alive) return;
            if (!r.Ok) Feedback.Play(Cue.InvalidInput);
            MajlisToast(T(r.Ok ? "majlis2.invite.accepted" : MajlisErrors.For(r, "social.failed")));
            if (r.Ok) Refresh();
        }

        /// <summary>
        /// Fixture rooms change the seat in place through ApplyLocal. In server mode both outcomes
        /// refresh, so the stage shows what the server actually applied.
        /// </summary>
        internal async void Moderate(MicSeat seat, string action)
        {
            if (!Server)
            {
                ApplyLocal(seat, action);
                return;
            }
            var r = await MajlisApi.Moderate(_id, seat.Index, action);
            if (!Alive) return;
            if (!r.Ok)
            {
                Feedback.Play(Cue.InvalidInput);
                // NOT_IMPLEMENTED and not-found failures fall back to the unsupported message;
                // everything else falls back to the generic failure.
                MajlisToast(T(MajlisErrors.For(r, r.Key == "NOT_IMPLEMENTED" || r.Failure == ApiFailure.NotFound
                    ? "majlis2.unsupported" : "social.failed")));
                Refresh();
                return;
            }
            Feedback.Play(Cue.MicGranted);
            Refresh();
        }

        /// <summary>
        /// Gives up our seat. Fixture rooms clear it in place; in server mode the reply's snapshot
        /// replaces ours before the mic is closed.
        /// </summary>
        internal async void StepDown()
        {
            if (_snap == null || _ending) return;
            if (!Server)
            {
                var mine = _snap.MySeat;
                if (mine != null)
                {
                    mine.Person = null;
                    mine.Muted = false;
                }
                Feedback.Play(Cue.MicGranted);
                PaintStage(false);
                MajlisToast(T("majlis2.mic.stepped_down"));
                return;
            }

            Res<MajlisSnapshot> r;
            try { r = await SocialApi.StepDown(_id); }
            catch (Exception e)
            {
                Debug.LogWarning("[Majlis] step down: " + e.Message);
                return;
            }
            if (!Alive || _ending) return;
            if (!r.Ok)
            {
                Feedback.Play(Cue.InvalidInput);
                MajlisToast(T(MajlisErrors.For(r, "social.failed")));
                return;
            }
            _snap = r.Value;
            Feedback.Play(Cue.MicGranted);
            // The snapshot is painted before the mic is closed, so the stage no longer shows us
            // seated while the close is awaited.
            Paint();
            MajlisToast(T("majlis2.mic.stepped_down"));
            try
            {
                if (_voice != null && (_voice.Current.MicOn || _voice.MicWanted))
                    await _voice.SetMicrophone(false);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Majlis] mic close: " + e.Message);
                if (Alive) MajlisToast(T("majlis2.mic.failed"));
            }
        }

        /// <summary>
        /// Only the real owner of a live room gets the confirm sheet, and confirming runs
        /// DeleteMajlis.
        /// </summary>
        void ConfirmDelete()
        {
            if (_snap == null || !_snap.IAmRealOwner || _ending) return;
            Router.Open(new MajlisConfirmSheet(T("majlis2.delete.title"), T("majlis2.delete.body"),
                T("majlis2.delete.confirm"), T("social.create.cancel"), DeleteMajlis));
        }

        /// <summary>
        /// _deleting is set before the close request, so the seat events that arrive during it are
        /// not taken as our own removal.
        /// </summary>
        async void DeleteMajlis()
        {
            if (_deleting || _ending) return;
            if (!Server)
            {
                Ended("majlis2.delete.done");
                return;
            }
            _deleting = true;
            try
            {
                var r = await SocialApi.CloseMajlis(_id);
                if (!Alive || _ending) return;
                // A reply saying the room is already closed counts as success, the same as an Ok
                // reply.
                if (!r.Ok && r.Key != "MAJLIS_CLOSED")
                {
                    // On failure the flag is cleared, so later seat changes are read normally
                    // again.
                    _deleting = false;
                    Feedback.Play(Cue.InvalidInput);
                    MajlisToast(T(MajlisErrors.For(r, "social.failed")));
                    return;
                }
                Ended("majlis2.delete.done");
            }
            catch (Exception e)
            {
                _deleting = false;
                Debug.LogWarning("[Majlis] delete: " + e.Message);
            }
        }

        /// <summary>
        /// Unknown actions change nothing but still play the cue and repaint.
        /// </summary>
        void ApplyLocal(MicSeat seat, string action)
        {
            switch (action)
            {
                case "mute": seat.Muted = true; break;
                case "unmute": seat.Muted = false; break;
                case "kick": seat.Person = null; seat.Muted = false; break;
                case "lock": seat.Locked = true; break;
                case "unlock": seat.Locked = false; break;
            }
            Feedback.Play(Cue.MicGranted);
            PaintStage(false);
        }

        /// <summary>
        /// Fixture rooms only show the sent toast. In server mode the toast names the person on
        /// success and shows the error key otherwise.
        /// </summary>
        internal async void InviteToMic(SocialPerson person)
        {
            if (!Server)
            {
                MajlisToast(T("majlis2.invite.sent", SocialUi.PlayerName(person.Name)));
                return;
            }
            var r = await MajlisApi.InviteToMic(_id, person.UserId);
            if (!Alive) return;
            if (!r.Ok) Feedback.Play(Cue.InvalidInput);
            MajlisToast(r.Ok
                ? T("majlis2.invite.sent", SocialUi.PlayerName(person.Name))
                : T(MajlisErrors.For(r, "social.failed")));
        }

        internal void OpenInvitePicker()
        {
            Router.Open(new MajlisListenersSheet(this, true));
        }

        /// <summary>
        /// Follows or unfollows optimistically: the header and toast update first, and the change
        /// is undone only if the request fails. The follower count never drops below zero.
        /// </summary>
        async void ToggleFollow()
        {
            if (_snap == null) return;
            var room = _snap.Room;
            bool want = !room.Following;
            room.Following = want;
            room.Followers = Mathf.Max(0, room.Followers + (want ? 1 : -1));
            PaintHeader();
            KkMotion.Bounce(_follow, 0.12f, 0.3f);
            if (want) MajlisToast(T("majlis2.followed_toast"));
            if (!Server) return;

            var r = await MajlisApi.Follow(_id, want);
            if (!Alive || r.Ok) return;
            // The undo mirrors the optimistic step: one follower is removed again after a failed
            // follow, or added back after a failed unfollow.
            room.Following = !want;
            room.Followers = Mathf.Max(0, room.Followers + (want ? -1 : 1));
            PaintHeader();
            MajlisToast(T(MajlisErrors.For(r, r.Key == "NOT_IMPLEMENTED" ? "majlis2.unsupported" : "social.failed")));
        }

        // ---- Sheets ----

        void OpenListeners()
        {
            Router.Open(new MajlisListenersSheet(this, false));
        }

        void OpenQueue()
        {
            // Only moderators open the queue. A null id puts the sheet in local mode for fixtures,
            // and its callback refreshes the room if it is still open.
            if (_snap == null || !_snap.CanModerate) return;
            Router.Open(new MajlisQueueSheet(_snap, Server ? _id : null, () => { if (Alive) Refresh(); }));
        }

        void OpenRankings()
        {
            // Passes no room id in fixture mode, so the sheet uses the fixture instead.
            Router.Open(new MajlisRankingsSheet(Server ? _id : null, _fixture));
        }

        void OpenSettings()
        {
            // Only the real owner opens settings. The callback repaints the header, strip and
            // background, and the delete action is passed along.
            if (_snap == null || !_snap.IAmRealOwner) return;
            Router.Open(new MajlisSettingsSheet(_snap.Room, Server ? _id : null, () =>
            {
                if (!Alive) return;
                PaintHeader();
                PaintStrip();
                PaintBackground(true);
            }, _snap.IAmRealOwner ? (Action)ConfirmDelete : null));
        }

        void OpenOwnerWall()
        {
            // The owner's gift wall is pushed as a full screen; the last argument tells it whether
            // this is a fixture room.
            var host = _snap != null ? _snap.Room.Host : null;
            Router.Push(new GiftWallScreen(host != null ? host.UserId : null, host != null ? host.Name : null, _fixture != null));
        }

        internal void OpenProfile(SocialPerson p)
        {
            // Fixture rooms and non-remote people get a card built from what is known locally.
            // Remote people in server mode get the full card, with an error cue when it cannot be
            // shown.
            if (!Server || !p.IsRemote)
            {
                Router.Open(new PlayerCardSheet(p.UserId,
                    new PlayerCard { UserId = p.UserId, Name = p.Name, AvatarId = p.AvatarId, PublicId = p.PublicId }, null, true));
                return;
            }
            if (!PlayerCardSheet.Show(Router, p.UserId, null, null)) Feedback.Play(Cue.InvalidInput);
        }

        // ---- Gifts ----

        List<GiftRecipient> Recipients()
        {
            // Only seated remote people other than ourselves can receive gifts, each tagged with
            // their seat index.
            var list = new List<GiftRecipient>();
            foreach (var seat in _snap.Stage)
                if (seat.Taken && !seat.Person.IsMe && seat.Person.IsRemote)
                    list.Add(new GiftRecipient { Person = seat.Person, Slot = seat.Index });
            return list;
        }

        internal void OpenGifts(SocialPerson to)
        {
            if (_snap == null) return;
            var recipients = Recipients();
            if (recipients.Count == 0)
            {
                Feedback.Play(Cue.InvalidInput);
                MajlisToast(T("majlis2.gift.nobody"));
                return;
            }
            // No target selects the first recipient. A target who is not a recipient gives
            // FindIndex's −1.
            int selected = to == null ? 0 : recipients.FindIndex(r => r.Person.UserId == to.UserId);
            // After a send, the sheet's callback posts a local gift line, plays the effect from
            // our seat or the dock, and refreshes the stage's star counts.
            Router.Open(new GiftSheet(recipients, selected, Server ? _id : null, g =>
            {
                if (!Alive) return;
                AddLine(new MajlisLine
                {
                    Id = "local:" + ++_serial,
                    Kind = MajlisLineKind.Gift,
                    Person = Me(),
                    Gift = g.Gift.Id,
                    Quantity = g.Quantity,
                    GiftTo = g.To.Count == 1 ? g.To[0].Person : null,
                    Recipients = g.To.Count,
                });
                _fx.Play(g, ProfileStore.DisplayName, MyOrigin(), SeatCentre);
                Refresh();
            }, SocialRoutes.Recharge, !Server));
        }

        Vector2 MyOrigin()
        {
            var seat = _snap != null ? _snap.MySeat : null;
            // Without a seat, the dock's gift button is the origin, mirrored for left-to-right
            // layout.
            if (seat == null) return new Vector2(Loc.IsRtl ? DockGift.x : 844f - DockGift.x, DockGift.y);
            return SeatCentre(seat.Index);
        }

        /// <summary>
        /// Plays another viewer's gift and adds its chat line. The names sent with the event win
        /// over catalog names, and targets come from the event's seat index or our seat map.
        /// </summary>
        void ShowGiftEvent(GiftEvent e)
        {
            var gift = GiftCatalog.Current.Resolve(e.GiftId, e.Tier);
            if (!string.IsNullOrEmpty(e.NameAr) || !string.IsNullOrEmpty(e.NameEn))
            {
                gift = new GiftDef
                {
                    Id = gift.Id,
                    NameAr = e.NameAr ?? gift.NameAr,
                    NameEn = e.NameEn ?? gift.NameEn,
                    PriceGems = gift.PriceGems,
                    Category = gift.Category,
                    Tier = e.Tier != null ? Gifts.ParseTier(e.Tier, gift.PriceGems) : gift.Tier,
                    VipOnly = gift.VipOnly,
                };
            }

            // A known person from the stage or listeners is preferred over the event's sender, so
            // the animation can start from their seat. Any missing name and VIP flag are merged in
            // from the event.
            var sender = e.Sender == null ? null : PersonById(e.Sender.UserId) ?? e.Sender;
            if (sender != null && e.Sender != null)
            {
                if (string.IsNullOrEmpty(sender.Name)) sender.Name = e.Sender.Name;
                sender.Vip |= e.Sender.Vip;
            }

            var show = new GiftShow { Gift = gift, Quantity = e.Quantity, Sender = sender, Sequence = e.Sequence };
            SocialPerson firstTo = null;
            foreach (var r in e.Recipients)
            {
                var known = PersonById(r.UserId);
                string name = !string.IsNullOrEmpty(r.Name) ? r.Name : known != null ? known.Name : null;
                show.RecipientNames.Add(SocialUi.PlayerName(name));
                // A recipient with no seat index who is not in the seat map gets no target, but
                // their name is still listed.
                if (r.SeatIndex.HasValue) show.Targets.Add(SeatCentre(r.SeatIndex.Value));
                else if (_seatOf.TryGetValue(r.UserId, out int seat)) show.Targets.Add(SeatCentre(seat));
                if (firstTo == null) firstTo = known ?? new SocialPerson { UserId = r.UserId, Name = name };
            }
            // A sender without a seat starts from the stage's lower middle, at (422, 326).
            show.Origin = sender != null && _seatOf.TryGetValue(sender.UserId ?? "", out int from)
                ? SeatCentre(from)
                : new Vector2(422f, 326f);

            AddLine(new MajlisLine
            {
                Id = "gift:" + ++_serial,
                Kind = MajlisLineKind.Gift,
                Person = sender,
                Gift = gift.Id,
                Quantity = e.Quantity,
                GiftTo = e.Recipients.Count == 1 ? firstTo : null,
                Recipients = Mathf.Max(1, e.Recipients.Count),
            });
            _fx.Play(show);
        }

        // ---- Fixture scenes ----

        void RunFixture()
        {
            // Plays the fixture's scripted scene once, then opens any sheet the fixture asks for.
            if (!Alive || _fixture == null) return;

            switch (_fixture.Scene)
            {
                case "fx_grand":
                case "fx_medium":
                case "fx_combo":
                {
                    bool grand = _fixture.Scene == "fx_grand";
                    bool combo = _fixture.Scene == "fx_combo";
                    // The scenes use fixed stage seats: the person on seat 2 sends to the person
                    // on seat 0.
                    var gift = new GiftEvent
                    {
                        Sender = _snap.Stage[2].Person,
                        GiftId = grand ? "vip_golden_falcon" : combo ? "rose" : "mabkhara",
                        Quantity = grand ? 1 : combo ? 5 : 10,
                        Sequence = 1L,
                    };
                    gift.Recipients.Add(new GiftEventRecipient { UserId = _snap.Stage[0].Person.UserId, SeatIndex = 0 });
                    ShowGiftEvent(gift);
                    // The combo scene replays the same event three more times, 350 ms apart.
                    if (combo)
                        for (int i = 1; i <= 3; i++)
                            _stage.schedule.Execute(() => ShowGiftEvent(gift)).StartingIn(350 * i);
                    break;
                }
                case "reactions":
                    FloatReaction("u-nora", "fire");
                    _stage.schedule.Execute(() => FloatReaction("u-khaled", "laugh")).StartingIn(250);
                    _stage.schedule.Execute(() => FloatReaction("u-sara", "heart")).StartingIn(500);
                    ToggleReactions();
                    for (int i = 0; i < 6; i++) RemoteHeart();
                    break;
                case "entrance":
                    Joined(new SocialPerson { UserId = "u-vip", Name = Loc.Tr("players.nora"), AvatarId = "nora", Vip = true });
                    break;
                default:
                    if (_fixture.OpenGifts) OpenGifts(null);
                    break;
            }

            switch (_fixture.OpenSheet)
            {
                case "gifts_vip":
                    // The VIP gift sheet opens in local mode, preset with fixed values; sending
                    // only plays the effect.
                    Router.Open(new GiftSheet(Recipients(), -1, null, g =>
                    {
                        if (Alive) _fx.Play(g, ProfileStore.DisplayName, MyOrigin(), SeatCentre);
                    }, null, true).Preset(4, "vip_golden_falcon", 1));
                    break;
                case "rankings": OpenRankings(); break;
                case "listeners": OpenListeners(); break;
                case "settings": OpenSettings(); break;
                case "queue": OpenQueue(); break;
                case "seat": Router.Open(new MajlisSeatSheet(this, _snap.Stage[1])); break;
                case "seat_empty": Router.Open(new MajlisSeatSheet(this, _snap.Stage[4])); break;
                case "invite": Router.Open(new MicInviteSheet(Loc.Tr("players.right"), 4, AcceptInvite)); break;
            }
        }

        // ---- Backdrop and header ----

        void BuildBackground()
        {
            // The backdrop stacks three layers: the room image scaled to cover, a darkening shade,
            // and a soft glow. The image is centred so breathing scales it in place.
            _bg = Kk.Fill(Kk.Image(KkUi.Tex("majlis"), ScaleMode.ScaleAndCrop));
            _bg.style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(50f));
            Backdrop.Add(_bg);
            var shade = Kk.Fill(new KkBox(KkColors.WithAlpha(KkColors.BgDeep, 0.55f), KkColors.WithAlpha(KkColors.BgDeep, 0.88f), 0f, 180f, false));
            Backdrop.Add(shade);
            var glow = KkUi.Glow(KkColors.WithAlpha(KkColors.Gold500, 0.16f));
            glow.style.position = Position.Absolute;
            glow.style.left = Length.Percent(40f);
            glow.style.top = Length.Percent(10f);
            glow.style.width = Length.Percent(60f);
            glow.style.height = Length.Percent(70f);
            Backdrop.Add(glow);
        }

        void PaintBackground(bool animate)
        {
            var tex = KkUi.Tex(MajlisBackgrounds.Texture(_snap != null ? _snap.Room.Background : null));
            // An unknown background keeps the current image rather than clearing it.
            if (tex == null) return;
            _bg.style.backgroundImage = new StyleBackground(tex);
            if (animate) KkMotion.Opacity(_bg, 0.2f, 1f, 0.36f, 0f, Ease.OutCubic);
        }

        // Taps on the bare floor float hearts.
        void BuildCatcher()
        {
            // The catcher covers the whole screen under the room panels and turns bare taps into
            // hearts.
            var catcher = Kk.Fill(Kk.Box("tap-catcher"));
            catcher.pickingMode = PickingMode.Position;
            catcher.RegisterCallback<PointerDownEvent>(e =>
            {
                // Only pointer downs aimed at the catcher itself count, and only in a ready room.
                // A tap also closes the reaction panel.
                if (e.target != catcher || _status != Status.Ready) return;
                CloseReactions();
                TapHeart(catcher.WorldToLocal((Vector2)e.position));
            });
            Root.Add(catcher);
        }

        void BuildHeader()
        {
            _header = KkUi.Row(0f, Align.Center);
            KkUi.PlaceRight(_header, ChatX, 8f);
            _header.style.height = 44f;

            var pill = new KkBox(KkColors.WithAlpha(KkColors.BgDeep, 0.72f), KkColors.WithAlpha(KkColors.Plum, 0.72f), 22f, 0f, false)
                .Stroke(KkColors.GlassStroke, 1f);
            KkUi.FigmaRow(pill);
            pill.style.alignItems = Align.Center;
            pill.style.height = 44f;
            pill.style.paddingLeft = 5f;
            pill.style.paddingRight = 4f;

            _follow = new KkBox(KkColors.CoralTop, KkColors.CoralDark, 15f, 55f, false);
            KkUi.FigmaRow(_follow);
            _follow.style.alignItems = Align.Center;
            _follow.style.justifyContent = Justify.Center;
            _follow.style.height = 30f;
            _follow.style.paddingLeft = 10f;
            _follow.style.paddingRight = 10f;
            _followLabel = Kk.Text("", 12f, KkFont.BodyBold, KkColors.TextPrimary, TextAnchor.MiddleCenter, false);
            _follow.Add(_followLabel);
            Kk.Tap(_follow, ToggleFollow, Cue.UiTap);
            pill.Add(_follow);
            pill.Add(KkUi.Gap(8f, 0f));

            var texts = KkUi.Column(Align.FlexEnd);
            _title = Kk.Text("", 15f, KkFont.BodyBold, null, TextAnchor.MiddleRight, false);
            _title.style.maxWidth = 200f;
            _title.style.height = 21f;
            Kk.Fit(_title, 9f);
            texts.Add(_title);
            _meta = Kk.Text("", 10f, KkFont.BodySemiBold, KkColors.TextSecondary, TextAnchor.MiddleRight, false);
            _meta.style.maxWidth = 200f;
            _meta.style.height = 15f;
            Kk.Fit(_meta, 7f);
            texts.Add(_meta);
            pill.Add(texts);
            pill.Add(KkUi.Gap(8f, 0f));

            _ownerFace = Kk.Box("owner");
            _ownerFace.style.width = 36f;
            _ownerFace.style.height = 36f;
            pill.Add(_ownerFace);
            _header.Add(pill);
            _header.Add(KkUi.Gap(8f, 0f));
            // The back button's arrow direction follows the text direction, and it leaves through
            // Leave like the system back.
            _header.Add(new KkIconButton(Loc.IsRtl ? "back" : "forward", 18f, Leave, 36f, 12f, Cue.UiBack));
            Root.Add(_header);

            // The people row on the opposite side holds owner and moderator tools and the listener
            // faces; PaintPeople rebuilds it.
            _people = KkUi.Row(0f, Align.Center);
            KkUi.PlaceLeft(_people, ChatX, 12f);
            _people.style.height = 36f;
            Root.Add(_people);
        }

        void PaintHeader()
        {
            if (_snap == null) return;
            var room = _snap.Room;
            _title.text = room.Name;
            Kk.FitWidth(_title, 200f);

            // The room number is used when present; otherwise the host's public id.
            string number = !string.IsNullOrEmpty(room.Number) ? room.Number : room.Host != null ? room.Host.PublicId : null;
            var parts = new List<string>();
            // The id is wrapped in Unicode left-to-right isolate marks, so "ID" and the number
            // keep their order inside right-to-left text.
            if (!string.IsNullOrEmpty(number)) parts.Add("\u2066ID " + number + "\u2069");
            if (!string.IsNullOrEmpty(room.Topic)) parts.Add(room.Topic);
            _meta.text = string.Join(" · ", parts);
            Kk.FitWidth(_meta, 200f);

            _ownerFace.Clear();
            var ring = new KkBox(KkColors.Gold300, KkColors.Gold700, 18f, 90f, false);
            Kk.Abs(ring, 0f, 0f, 36f, 36f);
            var face = AvatarImages.Face(room.Host != null ? room.Host.AvatarId : null, 32f);
            Kk.Abs(face, 2f, 2f, 32f, 32f);
            ring.Add(face);
            _ownerFace.Add(ring);
            if (room.Host != null && room.Host.Vip)
            {
                var badge = VipLook.Badge(11f);
                badge.style.position = Position.Absolute;
                badge.style.bottom = -4f;
                badge.style.left = 4f;
                _ownerFace.Add(badge);
            }

            // The owner never sees the follow button. Its colours fade when already following.
            Kk.Show(_follow, !_snap.IAmRealOwner);
            _followLabel.text = room.Following ? T("majlis2.followed") : T("majlis2.follow");
            if (_follow is KkBox follow)
                follow.SetColors(room.Following ? KkColors.Faint(0.18f) : KkColors.CoralTop,
                    room.Following ? KkColors.Faint(0.1f) : KkColors.CoralDark);
            if (_likesLabel != null) _likesLabel.text = SocialUi.Compact(room.LikeCount);
        }

        /// <summary>
        /// Rebuilds the whole row. Owners get settings, moderators get the queue button with its
        /// badge, and everyone gets up to three faces and the listener count.
        /// </summary>
        void PaintPeople()
        {
            if (_snap == null) return;
            _people.Clear();
            if (_snap.IAmRealOwner)
            {
                _people.Add(new KkIconButton("settings", 17f, OpenSettings, 34f, 12f, Cue.UiTap));
                _people.Add(KkUi.Gap(6f, 0f));
            }
            if (_snap.CanModerate)
            {
                _queueButton = new KkIconButton("hand", 18f, OpenQueue, 34f, 12f, Cue.UiTap);
                _people.Add(_queueButton);
                _people.Add(KkUi.Gap(8f, 0f));
                PaintTools();
            }

            var row = KkUi.Row(0f, Align.Center);
            var faces = new List<SocialPerson>();
            // Up to three listeners other than ourselves are shown. If there are none, up to three
            // seated people are shown instead.
            if (_listeners != null)
                foreach (var l in _listeners)
                    if (faces.Count < 3 && !l.Person.IsMe) faces.Add(l.Person);
            if (faces.Count == 0)
                foreach (var seat in _snap.Stage)
                    if (faces.Count < 3 && seat.Taken) faces.Add(seat.Person);
            // Faces are added last-first with −7 px margins so they overlap; the gold border marks
            // the first one.
            for (int i = faces.Count - 1; i >= 0; i--)
            {
                var disc = Kk.Solid(KkColors.BgDeep, 14f, i == 0 ? KkColors.Gold500 : KkColors.GlassStroke, 1.5f);
                disc.style.width = 28f;
                disc.style.height = 28f;
                disc.style.marginLeft = -7f;
                disc.style.alignItems = Align.Center;
                disc.style.justifyContent = Justify.Center;
                disc.Add(SocialUi.Avatar(faces[i].AvatarId, 24f, null, 1f));
                row.Add(disc);
            }

            var count = Kk.Solid(KkColors.WithAlpha(KkColors.BgDeep, 0.7f), 14f, KkColors.GlassStroke, 1f);
            KkUi.FigmaRow(count);
            count.style.alignItems = Align.Center;
            count.style.height = 28f;
            count.style.paddingLeft = 8f;
            count.style.paddingRight = 8f;
            count.style.marginLeft = 4f;
            // The larger of the room's count and the loaded list's size is shown, so a stale count
            // never shows fewer people than the list holds.
            var number = Kk.Text(SocialUi.Compact(Mathf.Max(_snap.Room.Listeners, _listeners != null ? _listeners.Count : 0)),
                12f, KkFont.Number, KkColors.TextPrimary, TextAnchor.MiddleCenter, false);
            number.languageDirection = LanguageDirection.LTR;
            count.Add(number);
            count.Add(KkUi.Gap(4f, 0f));
            count.Add(KkUi.Icon("people", 15f));
            row.Add(count);
            Kk.Tap(row, OpenListeners, Cue.UiTap);
            _people.Add(row);
        }

        // ---- Announcement strip and shortcuts ----

        void BuildStrip()
        {
            // The announcement strip spans the stage width at the top, 60 px down, beside the
            // shortcuts row.
            _strip = new KkBox(KkColors.WithAlpha(KkColors.Gold700, 0.35f), KkColors.WithAlpha(KkColors.BgDeep, 0.6f), 13f, 0f, false)
                .Stroke(KkColors.WithAlpha(KkColors.Gold500, 0.45f), 1f);
            KkUi.FigmaRow(_strip);
            _strip.style.alignItems = Align.Center;
            _strip.style.height = 28f;
            _strip.style.maxWidth = StageW;
            _strip.style.paddingLeft = 10f;
            _strip.style.paddingRight = 6f;
            KkUi.PlaceRight(_strip, ChatX, 60f);
            _stripText = Kk.Text("", 11f, KkFont.BodySemiBold, KkColors.Gold300, TextAnchor.MiddleRight, false);
            _stripText.style.maxWidth = 350f;
            _stripText.style.height = 18f;
            Kk.Fit(_stripText, 8f);
            _strip.Add(_stripText);
            _strip.Add(KkUi.Gap(6f, 0f));
            _strip.Add(KkUi.Disc(20f, false, KkUi.Icon("bell", 12f)));
            Kk.Tap(_strip, TapAnnouncement, Cue.UiTap);
            Root.Add(_strip);

            _shortcuts = KkUi.Row(0f, Align.Center);
            KkUi.PlaceLeft(_shortcuts, ChatX, 60f);
            _shortcuts.style.height = 28f;
            Root.Add(_shortcuts);
        }

        void PaintStrip()
        {
            if (_snap == null) return;
            string notice = _snap.Room.Announcement;
            bool has = !string.IsNullOrEmpty(notice);
            // The strip is shown when there is an announcement. The owner always sees it, with a
            // prompt to add one when it is empty.
            Kk.Show(_strip, has || _snap.IAmRealOwner);
            _stripText.text = has ? notice : T("majlis2.announcement.add");
            _stripText.style.color = has ? KkColors.Gold300 : KkColors.TextSecondary;
        }

        void TapAnnouncement()
        {
            if (_snap == null) return;
            // The owner edits the announcement in settings. Other users open it in a sheet, and
            // tapping an empty strip does nothing.
            if (_snap.IAmRealOwner)
            {
                OpenSettings();
                return;
            }
            if (!string.IsNullOrEmpty(_snap.Room.Announcement))
                Router.Open(new MajlisNoticeSheet(_snap.Room.Announcement));
        }

        /// <summary>
        /// Rebuilds the rankings and gift-wall shortcuts from the snapshot's top supporters.
        /// </summary>
        void PaintShortcuts()
        {
            _shortcuts.Clear();

            var rankings = Kk.Solid(KkColors.WithAlpha(KkColors.BgDeep, 0.7f), 14f, KkColors.WithAlpha(KkColors.Gold500, 0.5f), 1f);
            KkUi.FigmaRow(rankings);
            rankings.style.alignItems = Align.Center;
            rankings.style.height = 28f;
            rankings.style.paddingLeft = 6f;
            rankings.style.paddingRight = 8f;
            var top = _snap.TopSupporters;
            var medals = new[] { KkColors.Gold500, KkColors.Hex(0xDCE6F0, 1f), KkColors.Hex(0xF0B27A, 1f) };
            // Up to three supporters are drawn in reverse order with overlapping margins. Index 0
            // gets the first medal colour.
            for (int i = Mathf.Min(3, top.Count) - 1; i >= 0; i--)
            {
                var disc = Kk.Solid(KkColors.BgDeep, 11f, medals[i], 1.5f);
                disc.style.width = 22f;
                disc.style.height = 22f;
                disc.style.marginLeft = -5f;
                disc.style.alignItems = Align.Center;
                disc.style.justifyContent = Justify.Center;
                disc.Add(SocialUi.Avatar(top[i].AvatarId, 18f, null, 1f));
                rankings.Add(disc);
            }
            rankings.Add(KkUi.Gap(6f, 0f));
            rankings.Add(Kk.Text(T("majlis2.rankings.short"), 11f, KkFont.BodySemiBold, KkColors.Gold300, TextAnchor.MiddleRight, false));
            rankings.Add(KkUi.Gap(4f, 0f));
            rankings.Add(KkUi.Icon("trophy", 16f));
            Kk.Tap(rankings, OpenRankings, Cue.UiTap);
            _shortcuts.Add(rankings);
            _shortcuts.Add(KkUi.Gap(6f, 0f));

            var wall = Kk.Solid(KkColors.WithAlpha(KkColors.BgDeep, 0.7f), 14f, KkColors.GlassStroke, 1f);
            KkUi.FigmaRow(wall);
            wall.style.alignItems = Align.Center;
            wall.style.height = 28f;
            wall.style.paddingLeft = 8f;
            wall.style.paddingRight = 8f;
            wall.Add(Kk.Text(T("majlis2.wall.short"), 11f, KkFont.BodySemiBold, KkColors.TextPrimary, TextAnchor.MiddleRight, false));
            wall.Add(KkUi.Gap(4f, 0f));
            wall.Add(KkUi.Icon("gift", 16f));
            Kk.Tap(wall, OpenOwnerWall, Cue.UiTap);
            _shortcuts.Add(wall);
        }

        // ---- Stage ----

        void BuildStage()
        {
            // The stage box is 396 × 210 at (404, 98) in design pixels, which leaves room for two
            // rows of 100-px seats.
            _stage = Kk.Box("stage");
            KkUi.Place(_stage, StageLeft, StageTop, StageW, 210f, 844f);
            Root.Add(_stage);

            _likes = Kk.Solid(KkColors.WithAlpha(KkColors.BgDeep, 0.7f), 13f, KkColors.WithAlpha(KkColors.Coral, 0.5f), 1f);
            KkUi.FigmaRow(_likes);
            _likes.style.alignItems = Align.Center;
            _likes.style.height = 26f;
            _likes.style.paddingLeft = 8f;
            _likes.style.paddingRight = 8f;
            KkUi.PlaceRight(_likes, ChatX, 302f);
            _likesLabel = Kk.Text("0", 12f, KkFont.Number, KkColors.TextPrimary, TextAnchor.MiddleCenter, false);
            _likesLabel.languageDirection = LanguageDirection.LTR;
            _likes.Add(_likesLabel);
            _likes.Add(KkUi.Gap(5f, 0f));
            var heart = KkUi.Icon("gfx_heart", 15f);
            heart.style.unityBackgroundImageTintColor = KkColors.Coral;
            _likes.Add(heart);
            // The like counter ignores picking so taps fall through it to the heart catcher.
            _likes.pickingMode = PickingMode.Ignore;
            Root.Add(_likes);
        }

        /// <summary>
        /// Pops every seat view in order, 35 ms apart after the given delay.
        /// </summary>
        void SeatsIn(float delay)
        {
            int i = 0;
            foreach (var seat in _stage.Children())
                KkMotion.Pop(seat, delay + 0.035f * i++, 0.6f, 0.45f);
        }

        /// <summary>
        /// Stages with fewer than 10 seats use rows of four; larger ones use rows of five.
        /// </summary>
        int PerRow => _snap.Stage.Count < 10 ? 4 : 5;

        /// <summary>
        /// Spreads the columns over 320 px: 106.7 px apart for four per row, 80 px apart for five.
        /// </summary>
        float Pitch => 320f / (PerRow - 1);

        /// <summary>
        /// Turns a seat index into the centre of its face in screen pixels. With four per row, seat
        /// 5 sits in column 1, row 1: x = 404 + 213.3 + 38 = 655.3 and y = 98 + 102 + 29 = 229;
        /// left-to-right layout mirrors x to 188.7.
        /// </summary>
        Vector2 SeatCentre(int i)
        {
            // Before a snapshot exists there is no geometry, so a fixed point is returned.
            if (_snap == null) return new Vector2(602f, 138f);
            float x = StageLeft + SeatLeft(i % PerRow) + 38f;
            if (!Loc.IsRtl) x = 844f - x;
            return new Vector2(x, StageTop + i / PerRow * RowPitch + 29f);
        }

        /// <summary>
        /// Column 0 sits at 320 and the last column at 0, so with a 76-px seat the row fills
        /// exactly the 396-px stage.
        /// </summary>
        float SeatLeft(int col) => 320f - col * Pitch;

        /// <summary>
        /// Rebuilds every seat from the snapshot. Running pulses are stopped and their maps cleared
        /// first, so no tween keeps animating a removed ring.
        /// </summary>
        void PaintStage(bool animate)
        {
            foreach (var pulse in _speakPulses.Values)
                if (pulse.isAlive) pulse.Stop();
            _speakPulses.Clear();
            KkMotion.StopTree(_stage);
            _stage.Clear();
            _speakRings.Clear();
            _seatOf.Clear();
            foreach (var seat in _snap.Stage)
            {
                var view = SeatView(seat);
                // Each view is 76 × 100, placed at its column and row within the stage width.
                KkUi.Place(view, SeatLeft(seat.Index % PerRow), seat.Index / PerRow * RowPitch, 76f, 100f, StageW);
                _stage.Add(view);
                // Only taken seats with a user id enter the seat map, so empty seats never become
                // reaction or gift targets.
                if (seat.Taken && seat.Person.UserId != null) _seatOf[seat.Person.UserId] = seat.Index;
                if (animate) KkMotion.Pop(view, 0.03f * seat.Index, 0.7f, 0.26f);
            }
            // Mic enforcement and the voice paint run after the rebuild, because the new rings and
            // seats exist only now.
            EnforceMic();
            PaintVoice();
        }

        /// <summary>
        /// Empty seats show a mic or lock glyph and a number or locked label. Taken seats show the
        /// framed face, a role mark, the speaking ring, a muted badge, the name and stars.
        /// </summary>
        VisualElement SeatView(MicSeat s)
        {
            var view = Kk.Box("seat");
            view.style.alignItems = Align.Center;
            var face = Kk.Box("seat-face");
            face.style.width = Seat;
            face.style.height = Seat;
            face.style.flexShrink = 0f;
            view.Add(face);

            if (!s.Taken)
            {
                var empty = new KkBox(KkColors.Faint(0.14f), KkColors.Faint(0.04f), 29f, 135f, false)
                    .Stroke(s.Locked ? KkColors.WithAlpha(KkColors.StateLocked, 0.6f) : KkColors.WithAlpha(KkColors.Gold500, 0.35f), 1.5f);
                Kk.Abs(empty, 4f, 4f, 50f, 50f);
                empty.style.alignItems = Align.Center;
                empty.style.justifyContent = Justify.Center;
                var glyph = KkUi.Icon(s.Locked ? "lock" : "mic", s.Locked ? 20f : 22f);
                glyph.style.opacity = s.Locked ? 0.9f : 0.7f;
                empty.Add(glyph);
                face.Add(empty);
                var label = Kk.Text(s.Locked ? T("social.seat_locked") : (s.Index + 1).ToString(), 11f, KkFont.BodySemiBold,
                    KkColors.TextSecondary, TextAnchor.MiddleCenter, false);
                label.style.marginTop = 3f;
                label.style.height = 16f;
                view.Add(label);
                // A locked seat plays the error cue for anyone but the owner, though moderators
                // still reach the seat sheet through TapEmptySeat.
                Kk.Tap(view, () => TapEmptySeat(s), s.Locked && (_snap == null || !_snap.IAmOwner) ? Cue.InvalidInput : Cue.UiTap);
                return view;
            }

            bool host = s.Role == MajlisRole.Host;
            face.Add(Framed(s.Person, Seat, host));
            if (host)
            {
                var crown = KkUi.Icon("crown", 18f);
                Kk.Abs(crown, 20f, -11f, 18f, 18f);
                face.Add(crown);
            }
            else if (s.Role == MajlisRole.Moderator)
            {
                var shield = KkUi.Icon("shield", 15f);
                Kk.Abs(shield, 21.5f, -9f, 15f, 15f);
                face.Add(shield);
            }

            // The speaking ring starts hidden; PaintVoice shows and pulses it. It is centred so
            // the pulse scales around the face.
            var ring = Kk.Solid(Color.clear, 31f, KkColors.VoiceSpeaking, 2.5f);
            ring.name = "speaking";
            Kk.Abs(ring, 2f, 2f, 54f, 54f);
            ring.style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(50f));
            Kk.Show(ring, false);
            face.Add(ring);
            // Rings are stored by user id, and a seat with no id simply never lights up.
            if (!string.IsNullOrEmpty(s.Person.UserId)) _speakRings[s.Person.UserId] = ring;

            if (s.Muted)
            {
                var muted = Kk.Solid(KkColors.StateDanger, 9f, KkColors.BgDeep, 2f);
                // The muted badge sits on the face's bottom corner and changes sides with the text
                // direction.
                Kk.Abs(muted, Loc.IsRtl ? 2f : 38f, 38f, 18f, 18f);
                muted.style.alignItems = Align.Center;
                muted.style.justifyContent = Justify.Center;
                muted.Add(KkUi.Icon("mic_off", 11f));
                face.Add(muted);
            }

            var nameRow = KkUi.Row(0f, Align.Center);
            nameRow.style.justifyContent = Justify.Center;
            nameRow.style.marginTop = 3f;
            nameRow.style.height = 16f;
            nameRow.style.width = 76f;
            var name = Kk.Text(SocialUi.PlayerName(s.Person.Name), 11f, KkFont.BodySemiBold,
                s.Person.IsMe ? KkColors.CoralLight : KkColors.TextPrimary, TextAnchor.MiddleCenter, false);
            // A VIP name is narrowed to 52 px to leave room for the badge beside it.
            name.style.maxWidth = s.Person.Vip ? 52f : 74f;
            name.style.height = 16f;
            Kk.Fit(name, 7f);
            VipLook.Name(name, s.Person.Vip);
            if (s.Person.Vip)
            {
                nameRow.Add(VipLook.Badge(11f));
                nameRow.Add(KkUi.Gap(3f, 0f));
            }
            nameRow.Add(name);
            view.Add(nameRow);

            var starRow = KkUi.Row(0f, Align.Center);
            starRow.style.justifyContent = Justify.Center;
            var stars = Kk.Text(SocialUi.Compact(s.Stars), 10f, KkFont.Number, KkColors.Gold300, TextAnchor.MiddleRight, false);
            stars.languageDirection = LanguageDirection.LTR;
            starRow.Add(stars);
            starRow.Add(KkUi.Gap(2f, 0f));
            starRow.Add(KkUi.Icon("star", 10f));
            view.Add(starRow);

            Kk.Tap(view, () => TapTakenSeat(s), Cue.UiTap);
            SocialUi.LongPress(view, () => OpenProfile(s.Person), 0.45f);
            return view;
        }

        /// <summary>
        /// Draws an avatar inside the person's equipped frame, or inside a plain ring when no frame
        /// is found. For ourselves the locally equipped frame is used.
        /// </summary>
        internal static VisualElement Framed(SocialPerson p, float size, bool host)
        {
            var box = Kk.Box("framed");
            box.style.width = size;
            box.style.height = size;

            string frameId = p.IsMe ? FramesStore.Equipped : p.FrameId;
            FrameDef frame = null;
            if (!string.IsNullOrEmpty(frameId))
            {
                string local = FrameWire.LocalId(frameId);
                // The catalog is searched by the local id; if several match, the last one wins.
                foreach (var def in FramesConfig.Catalog)
                    if (def.Id == local) frame = def;
            }

            if (frame != null)
            {
                // The face fills 71.875% of the frame and is centred: for 58 px it is 41.69 px
                // with an 8.16-px margin.
                float inner = size * 0.71875f;
                float pad = (size - inner) / 2f;
                var inside = AvatarImages.Face(p.AvatarId, inner);
                Kk.Abs(inside, pad, pad, inner, inner);
                box.Add(inside);
                var frameView = new AvatarFrameView(frame, size, false, null);
                Kk.Abs(frameView, 0f, 0f, size, size);
                box.Add(frameView);
                return box;
            }

            // Without a frame, the host gets a pale gold ring, VIP people a gold ring, and
            // everyone else a glass ring. The face is inset 3 px on each side.
            VisualElement ring = host
                ? new KkBox(KkColors.Hex(0xFFF1C7, 1f), KkColors.Hex(0xD9A441, 1f), size / 2f, 90f, false)
                : p.Vip
                    ? new KkBox(KkColors.Gold300, KkColors.Gold700, size / 2f, 135f, false)
                    : Kk.Solid(KkColors.GlassFillStrong, size / 2f, KkColors.GlassStroke, 1f);
            Kk.Abs(ring, 0f, 0f, size, size);
            var face = AvatarImages.Face(p.AvatarId, size - 6f);
            Kk.Abs(face, 3f, 3f, size - 6f, size - 6f);
            ring.Add(face);
            box.Add(ring);
            return box;
        }

        /// <summary>
        /// Shows the mic and speaker state in the dock, and shows and pulses the speaking ring of
        /// each seated speaker. With no engine it paints as VoiceSnapshot.Off.
        /// </summary>
        void PaintVoice()
        {
            var v = _voice != null ? _voice.Current : VoiceSnapshot.Off;
            if (_mic != null)
            {
                var icon = _mic.Q("icon");
                if (icon != null) icon.style.backgroundImage = new StyleBackground(KkUi.Tex(v.MicOn ? "mic" : "mic_off"));
                _mic.style.backgroundColor = v.MicOn ? KkColors.WithAlpha(KkColors.VoiceSpeaking, 0.35f) : KkColors.GlassFill;
                // The mic button is drawn at half opacity when there is no voice engine.
                _mic.style.opacity = _voice != null ? 1f : 0.5f;
            }
            if (_speaker != null)
            {
                _speaker.style.opacity = _deafened ? 0.55f : 1f;
                _speaker.style.backgroundColor = _deafened ? KkColors.WithAlpha(KkColors.StateDanger, 0.3f) : KkColors.GlassFill;
            }

            foreach (var pair in _speakRings)
            {
                bool speaking = v.IsSpeaking(pair.Key);
                Kk.Show(pair.Value, speaking);
                // A missing entry leaves the default tween, which is not alive, so a new speaker
                // starts a pulse and a silent one needs nothing stopped.
                _speakPulses.TryGetValue(pair.Key, out var pulse);
                if (speaking && !pulse.isAlive)
                {
                    // Each pulse loops forever: the ring grows 16% and fades to 30% opacity over
                    // 1.1 s, until speaking stops or PaintStage clears it.
                    _speakPulses[pair.Key] = Tween.Custom(pair.Value, 0f, 1f, 1.1f, (el, t) =>
                    {
                        float scale = 1f + 0.16f * t;
                        el.style.scale = new Scale(new Vector2(scale, scale));
                        el.style.opacity = 1f - 0.7f * t;
                    }, Ease.OutCubic, -1);
                }
                else if (!speaking && pulse.isAlive)
                {
                    pulse.Stop();
                }
            }
        }

        // ---- Chat ----

        void BuildChat()
        {
            // Lines stack from the bottom and hug the reading-start side. Overflow is hidden, so
            // older lines above the box are cut off.
            _chatBox = Kk.Box("chat");
            KkUi.Place(_chatBox, ChatX, ChatY, ChatW, ChatH, 844f);
            _chatBox.style.justifyContent = Justify.FlexEnd;
            _chatBox.style.alignItems = Loc.IsRtl ? Align.FlexEnd : Align.FlexStart;
            _chatBox.style.overflow = Overflow.Hidden;
            Root.Add(_chatBox);
        }

        void AddLine(MajlisLine line)
        {
            _chat.Add(line);
            // Keeps only the newest 60 lines: at 61, the first line is dropped.
            if (_chat.Count > 60) _chat.RemoveRange(0, _chat.Count - 60);
            PaintChat(true);
        }

        /// <summary>
        /// System lines get "sys:" ids so LoadChat can keep them across a history reload.
        /// </summary>
        void AddSystem(string text, bool animate)
        {
            _chat.Add(new MajlisLine { Id = "sys:" + ++_serial, Kind = MajlisLineKind.System, Text = text });
            PaintChat(animate);
        }

        /// <summary>
        /// Rebuilds the box from the last 8 lines. Only the newest line animates in.
        /// </summary>
        void PaintChat(bool animate)
        {
            // Stops the lines' own animations only; the box's entrance fade runs on.
            foreach (var line in _chatBox.Children()) KkMotion.StopTree(line);
            _chatBox.Clear();
            int first = Mathf.Max(0, _chat.Count - 8);
            for (int i = first; i < _chat.Count; i++)
            {
                var view = LineView(_chat[i]);
                // Older lines fade toward the top.
                if (i < _chat.Count - 5) view.style.opacity = 0.55f + 0.1f * (i - first);
                _chatBox.Add(view);
                if (animate && i == _chat.Count - 1) KkMotion.Rise(view, 0f, 10f, 0.34f);
            }
        }

        /// <summary>
        /// System lines become a centred gold pill. Other lines become a bubble with a header row
        /// and either a gift row or the message text.
        /// </summary>
        VisualElement LineView(MajlisLine l)
        {
            if (l.Kind == MajlisLineKind.System)
            {
                var pill = Kk.Solid(KkColors.Faint(0.08f), 10f, null, 1f);
                pill.style.alignSelf = Align.Center;
                pill.style.maxWidth = 324f;
                pill.style.paddingLeft = 10f;
                pill.style.paddingRight = 10f;
                pill.style.paddingTop = 3f;
                pill.style.paddingBottom = 3f;
                pill.style.marginTop = 4f;
                pill.style.flexShrink = 0f;
                pill.Add(Kk.Text(l.Text, 10f, KkFont.BodySemiBold, KkColors.Gold300, TextAnchor.MiddleCenter, true));
                return pill;
            }

            bool vip = l.Person != null && l.Person.Vip;
            bool isGift = l.Kind == MajlisLineKind.Gift;
            // The bubble style is chosen in order: VIP first, then gift, then plain.
            VisualElement bubble = vip
                ? new KkBox(KkColors.Hex(0x5A2A12, 0.85f), KkColors.WithAlpha(KkColors.Plum, 0.85f), 12f, 0f, false).Stroke(KkColors.Gold500, 1.2f)
                : isGift
                    ? Kk.Solid(KkColors.WithAlpha(KkColors.Gold500, 0.14f), 12f, KkColors.WithAlpha(KkColors.Gold500, 0.5f), 1f)
                    : Kk.Solid(KkColors.WithAlpha(KkColors.BgDeep, 0.6f), 12f, KkColors.GlassStroke, 1f);
            bubble.style.maxWidth = ChatW;
            bubble.style.paddingLeft = 8f;
            bubble.style.paddingRight = 8f;
            bubble.style.paddingTop = 4f;
            bubble.style.paddingBottom = 5f;
            bubble.style.marginTop = 4f;
            bubble.style.flexShrink = 0f;

            var head = KkUi.Row(0f, Align.Center);
            head.style.justifyContent = Loc.IsRtl ? Justify.FlexEnd : Justify.FlexStart;
            // A line with no person is drawn as ours, using the local profile's name and avatar.
            var name = Kk.Text(l.Person != null ? SocialUi.PlayerName(l.Person.Name) : ProfileStore.DisplayName, 11f, KkFont.BodyBold,
                l.Person != null && l.Person.IsMe ? KkColors.CoralLight : KkColors.TextSecondary, TextAnchor.MiddleRight, false);
            name.style.maxWidth = 200f;
            VipLook.Name(name, vip);
            if (vip)
            {
                head.Add(VipLook.Badge(11f));
                head.Add(KkUi.Gap(4f, 0f));
            }
            head.Add(name);
            head.Add(KkUi.Gap(5f, 0f));
            head.Add(SocialUi.Avatar(l.Person != null ? l.Person.AvatarId : ProfileStore.AvatarId, 18f, null, 1f));
            bubble.Add(head);

            if (isGift)
            {
                var gift = GiftCatalog.Current.Resolve(l.Gift, null);
                // A single recipient is named. Otherwise the text gives the recipient count, the
                // gift name and the quantity.
                string text = l.GiftTo != null
                    ? T("majlis2.chat.gift_one", SocialUi.PlayerName(l.GiftTo.Name), gift.Name, l.Quantity)
                    : T("majlis2.chat.gift_many", l.Recipients, gift.Name, l.Quantity);
                var row = KkUi.Row(0f, Align.Center);
                row.style.justifyContent = Loc.IsRtl ? Justify.FlexEnd : Justify.FlexStart;
                row.Add(KkUi.Icon(Gifts.Art(gift.Id), 22f));
                row.Add(KkUi.Gap(5f, 0f));
                var giftText = Kk.Text(text, 12f, KkFont.BodySemiBold, KkColors.Gold300, TextAnchor.MiddleRight, true);
                giftText.style.maxWidth = 294f;
                row.Add(giftText);
                bubble.Add(row);
                return bubble;
            }

            var body = Kk.Text(l.Text, 12f, KkFont.Body, vip ? KkColors.Hex(0xFFF1C7, 1f) : KkColors.TextPrimary, TextAnchor.MiddleRight, true);
            body.style.maxWidth = 328f;
            bubble.Add(body);
            return bubble;
        }

        // ---- Status ----

        void Paint()
        {
            // Switches every room panel on the status, then repaints them all from the snapshot
            // when ready.
            bool ready = _status == Status.Ready;
            foreach (var v in new VisualElement[] { _people, _strip, _shortcuts, _stage, _chatBox, _dock, _likes })
                Kk.Show(v, ready);
            Kk.Show(_statusView, !ready);
            _statusText.text = T(_status == Status.Loading ? "social.loading" : _statusKey);
            Kk.Show(_retry, _status == Status.Failed && _canRetry);

            // When not ready, the header shows the generic title, no meta line and no follow
            // button, because there is no snapshot to paint.
            if (!ready)
            {
                _title.text = T("social.title");
                _meta.text = "";
                Kk.Show(_follow, false);
                return;
            }

            PaintBackground(false);
            PaintHeader();
            PaintPeople();
            PaintStrip();
            PaintShortcuts();
            PaintStage(false);
            PaintChat(false);
            PaintTools();
        }

        /// <summary>
        /// Leaving is just popping the screen; the actual departure happens in OnDispose.
        /// </summary>
        void Leave() => Back();

        // The server ended the room: say so and return without asking.
        void Ended(string toastKey)
        {
            // Runs once. Setting _left stops OnDispose from sending a leave for a room the server
            // already ended. Voice stops before the exit.
            if (_ending) return;
            _ending = true;
            _left = true;
            StopVoice();
            Exit(toastKey);
        }

        // Leaving a room that is no longer there says so on the screen underneath. While
        // another screen is on top, the exit waits until we are back on top.
        void Exit(string toastKey)
        {
            if (!Alive) return;
            var router = Router;
            if (router == null) return;
            // While another screen is on top the exit is only recorded, and OnResume replays it.
            if (router.Top != this) { _pendingExit = toastKey; return; }
            _pendingExit = null;

            Feedback.Play(Cue.MicRequest);
            // The router's top after Back is the screen underneath, and it gets the toast unless
            // it is this screen again.
            Back();

            // Only a screen that is still reachable may show the news.
            var under = router.Top;
            if (under != null && under != this)
                KkToast.Show(under.Root, T(toastKey), 290f);
        }

        void MajlisToast(string text)
        {
            KkToast.Show(Root, text, 290f);
        }
    }
}
