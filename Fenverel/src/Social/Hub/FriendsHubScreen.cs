/*
 * Runs the friends hub: one body under a four-tab segmented control, painted from in-memory lists
 * of friends, chat threads, incoming and outgoing requests, and search results. Build either
 * copies those lists from a supplied fixture or leaves the screen Loading until Reload fetches
 * them. Every later change goes through PaintTabs, PaintHeader and Paint, which rebuild only what
 * their state needs. While the screen lives, FriendsLive events patch presence and messages in
 * place, fold activity bursts into debounced friend re-reads, or trigger full reloads, with a
 * 30-second timer as a backstop. Row actions call SocialApi, update the local lists on success and
 * repaint.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.Platform;
using Fenverel.Core.UI;
using Fenverel.Shell;
using Fenverel.Shell.Data;
using Fenverel.Store;
using Fenverel.Tournaments;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social.Hub
{
    /// <summary>
    /// The friends hub. Four tabs over one body: Friends, Chats, Requests, Add.
    ///
    /// <para>
    /// Loads on entry, and the socket refreshes the lists while the hub is open, with a slow poll
    /// as a backstop. A friend's name opens the <see cref="PlayerCardSheet"/>, and the invite is
    /// the <see cref="InvitePlaySheet"/>.
    /// </para>
    /// </summary>
    public sealed class FriendsHubScreen : ShellScreen
    {
        // Artboard layout of the hub: tabs, then the body under them.
        const float X = 44f, W = 756f, TabsY = 58f, BodyY = 104f, BodyH = 278f;

        /// <summary>
        /// When non-null, every list comes from this fixture and no server call is made. Server is
        /// its negation and gates every SocialApi path below.
        /// </summary>
        readonly HubFixture _fixture;
        /// <summary>
        /// Current tab. Its integer value doubles as the segmented control's index, so the HubTab
        /// order must match the label order built in PaintTabs: Friends, Chats, Requests, Add.
        /// </summary>
        HubTab _tab;
        /// <summary>
        /// Starts as Loading, the enum's first value, and stays there until Reload finishes. The
        /// exceptions are Build finding a fixture (Ready) or no SocialApi (SignedOut). Paint shows
        /// tab content only in Ready.
        /// </summary>
        Load _state;
        /// <summary>
        /// Guards Reload against overlap. A second call while one is awaiting is dropped, not
        /// queued. The flag is cleared in finally, so a thrown request never locks reloading out.
        /// </summary>
        bool _loadingNow;

        // ── Real-time list refresh is debounced, not per-event ──────────────────────────────
        // Presence flips a row in place (PresenceChanged). Activity bursts are coalesced into
        // one read of the friend list, and one read under way takes one more.
        bool _friendsReading, _friendsAgain;
        /// <summary>
        /// Repeating timer that calls OnActivity(null). It is created only on the server path and
        /// paused in OnDispose.
        /// </summary>
        UnityEngine.UIElements.IVisualElementScheduledItem _activityPoll;
        const long ActivityPollMs = 30_000;  // backstop only — the event path refreshes in real time

        /// <summary>
        /// Number of friend gifts waiting, shown on the header badge. Reload sets it to 0 when the
        /// gifts call fails.
        /// </summary>
        int _giftsWaiting;
        /// <summary>
        /// True from a keystroke that will search until its reply lands. PaintResults shows the
        /// animated dots status while it is set.
        /// </summary>
        bool _searching;
        /// <summary>
        /// The debounced search scheduled by QueryChanged. Each keystroke pauses the previous one,
        /// so only text left untouched for 350 ms is searched.
        /// </summary>
        IVisualElementScheduledItem _pendingSearch;
        /// <summary>
        /// Loading-dots tween on a status label. It is stopped before the body or result list is
        /// cleared, and again on dispose, so it never keeps animating a removed label.
        /// </summary>
        Tween _dots;

        VisualElement _tabsSlot;
        KkSegmented _tabs;
        /// <summary>
        /// Joined tab labels from the last build. PaintTabs rebuilds the segmented control only
        /// when this string changes.
        /// </summary>
        string _tabsSignature;
        VisualElement _body;
        VisualElement _giftsButton;
        Label _giftsBadge;
        VisualElement _numberChip;
        Label _onlineLine;
        VisualElement _onlineDot;
        KkDust _dust;

        /// <summary>
        /// Reassigned each time the Add tab is painted. PaintResults returns early while _addList
        /// is still null, before the Add tab has ever been shown.
        /// </summary>
        Label _addStatus;
        ScrollView _addList;

        /// <summary>
        /// Kept in Ordered order (online first) by Reload, OnActivity and OnPresence. Presence,
        /// message and gift handlers mutate the FriendEntry objects in place.
        /// </summary>
        List<FriendEntry> _friends = new();
        List<DmThread> _threads = new();
        List<FriendRequestRow> _incoming = new();
        List<FriendRequestRow> _outgoing = new();

        /// <summary>
        /// Trimmed Friends-tab filter. It survives repaints, so the field is rebuilt already
        /// holding it.
        /// </summary>
        string _filter = "";
        /// <summary>
        /// Trimmed Add-tab query. RunSearch compares its own argument with this after the await, to
        /// drop replies for text that has since changed.
        /// </summary>
        string _query = "";
        List<PlayerCard> _results = new();

        /// <summary>
        /// Opens on the given tab, Friends by default. With no fixture, everything is read from the
        /// server.
        /// </summary>
        public FriendsHubScreen(HubTab tab = HubTab.Friends, HubFixture fixture = null)
        {
            _tab = tab;
            _fixture = fixture;
        }

        /// <summary>
        /// True when no fixture is supplied. Every network call, reload and the backstop timer hang
        /// on it.
        /// </summary>
        bool Server => _fixture == null;

        // ════════════════════════════════════════════════════════════ build

        public override void Build()
        {
            // Builds the fixed frame once: header with the gift and number controls, tab slot,
            // live online line, and the body that Paint refills.
            var header = Header("friends_hub.title");
            BuildHeaderTrailing(header);

            _dust = new KkDust(12, 0, 7);
            Backdrop.Add(_dust);

            _tabsSlot = Kk.Box("tabs");
            KkUi.Place(_tabsSlot, 330, TabsY, 470, 40, 844);
            Root.Add(_tabsSlot);

            // The online counter line and its pulsing dot. It is named "live" so OnEnter can find
            // it with Root.Q for its entry motion.
            var live = KkUi.Row(0, Align.Center);
            KkUi.PlaceLeft(live, 48, 66);
            live.style.height = 24;
            _onlineLine = Kk.Text("", 12, KkFont.BodyMedium, HubLook.Mint, TextAnchor.MiddleRight);
            live.Add(_onlineLine);
            live.Add(KkUi.Gap(6));
            _onlineDot = HubLook.Dot();
            live.Add(_onlineDot);
            live.name = "live";
            Root.Add(live);

            _body = Kk.Box("body");
            KkUi.Place(_body, X, BodyY, W, BodyH, 844);
            Root.Add(_body);

            // With a fixture, the lists are taken as they are and the state is Ready at once. With
            // no SocialApi the screen is SignedOut. Otherwise _state stays Loading, and the first
            // paint shows the loading status until OnEnter's Reload completes.
            if (_fixture != null)
            {
                _state = Load.Ready;
                _friends = _fixture.Friends;
                _threads = _fixture.Threads;
                _incoming = _fixture.Incoming;
                _outgoing = _fixture.Outgoing;
                _giftsWaiting = _fixture.GiftsWaiting;
                _query = _fixture.Query ?? "";
                if (_fixture.Results != null) _results = _fixture.Results;
            }
            else if (!SocialApi.Available)
            {
                _state = Load.SignedOut;
            }

            // Tabs and header are painted before the body so all three read the same counts. The
            // body paints without motion here because OnEnter plays the entry animation.
            PaintTabs();
            PaintHeader();
            Paint(animate: false);

            // Each of these five subscriptions has a matching removal in OnDispose.
            FriendsLive.Changed += OnSummary;
            FriendsLive.MessageArrived += OnMessage;
            FriendsLive.FriendsChanged += OnFriendsChanged;
            FriendsLive.PresenceChanged += OnPresence;
            FriendsLive.ActivityChanged += OnActivity;

            // A long backstop behind the event path: on the server build the debounced activity
            // reader also runs on this slow timer.
            if (Server)
                _activityPoll = Root.schedule.Execute(() => OnActivity(null))
                    .Every(ActivityPollMs).StartingIn(ActivityPollMs);
        }

        /// <summary>
        /// Mirrors Build: drops the five FriendsLive handlers, pauses the backstop timer and stops
        /// any running loading dots.
        /// </summary>
        protected override void OnDispose()
        {
            FriendsLive.Changed -= OnSummary;
            FriendsLive.MessageArrived -= OnMessage;
            FriendsLive.FriendsChanged -= OnFriendsChanged;
            FriendsLive.PresenceChanged -= OnPresence;
            FriendsLive.ActivityChanged -= OnActivity;
            _activityPoll?.Pause();
            _activityPoll = null;
            if (_dots.isAlive) _dots.Stop();
        }

        // ════════════════════════════════════════════════════════════ lifecycle

        public override void OnReconnected()
        {
            // After a socket reconnect, the server path re-reads every list rather than trusting
            // what was pushed before the drop.
            if (Server && SocialApi.Available) Reload();
        }

        public override void OnEnter()
        {
            // Staggered entry of header, tabs and online line. The body rows rise from a 0.18 s
            // delay, and only then does the server load begin.
            EnterHeader(0f);
            KkMotion.Pop(_tabsSlot, 0.10f, 0.85f, 0.26f);
            KkMotion.Enter(Root.Q("live"), 0.16f, 8f, 0.24f);
            RiseBody(0.18f);
            if (Server && SocialApi.Available) Reload();
        }

        public override void OnResume()
        {
            // Coming back to this screen re-reads everything on the server path, so answers given
            // on pushed screens show here.
            if (Server && SocialApi.Available) Reload();
        }

        protected override void StartAmbient()
        {
            _dust.Start(Loop);
            // Pulse of the online dot. k runs 0 to 1 and yoyos, and sin(k·π) goes 0→1→0, so scale
            // swings 1→1.35→1 and opacity 0.55→1→0.55. A cycle count of -1 repeats it without end.
            Loop(Tween.Custom(_onlineDot, 0f, 1f, 1.4f, (e, k) =>
            {
                var s = 1f + 0.35f * Mathf.Sin(k * Mathf.PI);
                e.style.scale = new Scale(new Vector2(s, s));
                e.style.opacity = 0.55f + 0.45f * Mathf.Sin(k * Mathf.PI);
            }, Ease.InOutSine, -1, CycleMode.Yoyo));

            // The gift button breathes only if gifts were already waiting when ambience started. A
            // later Reload that finds gifts does not start it.
            if (_giftsWaiting > 0) Loop(KkMotion.Breathe(_giftsButton, 0.07f, 1.6f));
        }

        /// <summary>One tab switch, the segmented control's own motion. Exposed for the tests.</summary>
        public void ShowTab(HubTab tab)
        {
            // Asking for the current tab does nothing, so the body is not rebuilt. Otherwise the
            // control moves without its own animation and the body repaints with the row rise.
            if (_tab == tab) return;
            _tab = tab;
            _tabs?.Select((int)tab, notify: false);
            Paint(animate: true);
        }

        // ════════════════════════════════════════════════════════════ header

        void BuildHeaderTrailing(KkHeader header)
        {
            // Back, title and subtitle, then just these two controls — gift button with its
            // notification counter, my-number chip with the person icon.
            _giftsButton = Kk.Box("gifts");
            // A 40×40 holder lets the badge sit at (26, -4), overhanging the icon's top-right
            // corner. The badge ignores picking so taps reach the button beneath.
            _giftsButton.style.width = 40;
            _giftsButton.style.height = 40;
            var gifts = new KkIconButton("gift", 20, () => Router.Push(SocialRoutes.FriendsGifts()),
                                         40, radius: 14);
            Kk.Abs(gifts, 0, 0, 40, 40);
            _giftsButton.Add(gifts);
            _giftsBadge = HubLook.Badge(0, size: 16, onCoral: false);
            Kk.Abs(_giftsBadge, 26, -4, 16, 16);
            _giftsBadge.pickingMode = PickingMode.Ignore;
            _giftsButton.Add(_giftsBadge);
            header.Trailing.Add(_giftsButton);
            header.Trailing.Add(KkUi.Gap(8));

            // Figma: a minty pill chip quoting the player's own number with a person glyph.
            // Tapping it opens the Add tab.
            _numberChip = Kk.Solid(KkColors.WithAlpha(HubLook.Emerald, 0.22f),
                                   15, KkColors.WithAlpha(HubLook.Online, 0.5f));
            KkUi.FigmaRow(_numberChip);
            _numberChip.style.alignItems = Align.Center;
            _numberChip.style.height = 30;
            _numberChip.style.paddingLeft = 10;
            _numberChip.style.paddingRight = 10;
            _numberChip.style.marginTop = 5;
            // Going through ShowTabByHand adds the commit cue that a plain ShowTab does not play.
            Kk.Tap(_numberChip, () => ShowTabByHand(HubTab.Add));
            header.Trailing.Add(_numberChip);
        }

        void PaintHeader()
        {
            // The chip is rebuilt on every call. With no known number, it shows the add
            // call-to-action instead of the number.
            var me = MyNumber;
            _numberChip.Clear();
            var label = Kk.Text(me == null ? T("friends_hub.add_cta") : T("friends_hub.my_number", me),
                                12, KkFont.Body, HubLook.Mint, TextAnchor.MiddleRight);
            _numberChip.Add(label);
            _numberChip.Add(KkUi.Gap(5));
            _numberChip.Add(KkUi.Icon("user", 14));

            _giftsBadge.text = _giftsWaiting.ToString();
            Kk.Show(_giftsBadge, _giftsWaiting > 0);
            // The gift entry shows only in Ready, so signed-out or unreachable screens offer none.
            Kk.Show(_giftsButton, _state == Load.Ready);

            // Two live counters ride under the title. They change in between refreshes, so the
            // socket pushes each one and this recount is all the screen has to do.
            var online = 0;
            // Counts online friends. With 5 friends, 0 online gives online_none, 1 gives
            // online_one, and 3 gives online with "3". No friends gives no_friends. Outside Ready
            // the line is blank and the dot hidden.
            foreach (var f in _friends) if (f.Online) online++;
            _onlineLine.text = _state != Load.Ready ? "" :
                               _friends.Count == 0 ? T("friends_hub.home.no_friends") :
                               online == 0 ? T("friends_hub.home.online_none") :
                               online == 1 ? T("friends_hub.home.online_one") :
                                             T("friends_hub.home.online", Loc.Number(online));
            Kk.Show(_onlineDot, _state == Load.Ready && online > 0);
        }

        /// <summary>
        /// Own public number: the fixture's value, else the live summary's, else the profile
        /// store's. An empty string counts as missing, so callers get null rather than "".
        /// </summary>
        string MyNumber
        {
            get
            {
                if (_fixture != null) return _fixture.MyNumber;
                var s = FriendsLive.Summary;
                if (s != null && !string.IsNullOrEmpty(s.PublicId)) return s.PublicId;
                return string.IsNullOrEmpty(ProfileStore.PublicId) ? null : ProfileStore.PublicId;
            }
        }

        // ════════════════════════════════════════════════════════════ tabs

        void PaintTabs()
        {
            // Unread is summed over all threads. For example, threads with 2 and 3 unread label
            // the Chats tab with 5.
            var unread = 0;
            foreach (var t in _threads) unread += t.Unread;

            string[] labels =
            {
                _friends.Count > 0 ? T("friends_hub.tabs.friends_n", Loc.Number(_friends.Count))
                                   : T("friends_hub.tabs.friends"),
                unread > 0 ? T("friends_hub.tabs.chats_n", Loc.Number(unread))
                           : T("friends_hub.tabs.chats"),
                _incoming.Count > 0 ? T("friends_hub.tabs.requests_n", Loc.Number(_incoming.Count))
                                    : T("friends_hub.tabs.requests"),
                T("friends_hub.tabs.add"),
            };

            // The labels carry every count the tabs show, so equal labels mean nothing on the tabs
            // moved. The existing control, with its selection and state, is then left alone.
            var sig = string.Join("|", labels);
            if (sig == _tabsSignature && _tabs != null) return;
            _tabsSignature = sig;

            _tabsSlot.Clear();
            // A tap on the control sets _tab directly and repaints with motion. The initial
            // selection is the current tab's enum value.
            _tabs = new KkSegmented(labels, IndexOf(_tab), width: 470, height: 32, changed: i =>
            {
                _tab = (HubTab)i;
                Paint(animate: true);
            });
            _tabsSlot.Add(_tabs);
        }

        /// <summary>
        /// The tab index equals the HubTab value. Paint's switch sends any value other than the
        /// first three to the Add tab.
        /// </summary>
        static int IndexOf(HubTab t) => (int)t;

        void ShowTabByHand(HubTab tab)
        {
            Feedback.Play(Cue.Confirm);
            ShowTab(tab);
        }

        // ════════════════════════════════════════════════════════════ loading

        async void Reload()
        {
            // Full refresh. Friends are read first, and only that call decides the state:
            // SignedOut for a signed-out failure, Unreachable for any other. Threads, incoming,
            // outgoing and gifts are then read one after another.
            if (_loadingNow) return;
            _loadingNow = true;
            try
            {
                var reply = await SocialApi.Friends();
                // Alive is checked after every await, so a screen closed mid-load never writes
                // into or paints a disposed view.
                if (!Alive) return;
                if (!reply.Ok)
                {
                    _state = reply.Failure == Fenverel.Core.Net.ApiFailure.Unauthorized ? Load.SignedOut : Load.Unreachable;
                    PaintAll(animate: true);
                    return;
                }

                var threads = await HubApi.Threads();
                if (!Alive) return;
                var incoming = await SocialApi.Requests();
                if (!Alive) return;
                var outgoing = await HubApi.Outgoing();
                if (!Alive) return;
                var gifts = await SocialApi.FriendGifts();
                if (!Alive) return;

                // Animate only when leaving Loading, SignedOut or Unreachable. Later refreshes
                // repaint in place without moving rows.
                var wasFirst = _state != Load.Ready;
                _state = Load.Ready;
                _friends = Ordered(reply.Value);
                // A failed secondary read keeps the list already held rather than emptying it.
                // Gifts are the exception and fall to 0.
                if (threads.Ok) _threads = threads.Value;
                if (incoming.Ok) _incoming = incoming.Value;
                if (outgoing.Ok) _outgoing = outgoing.Value;
                _giftsWaiting = gifts.Ok ? gifts.Value.Count : 0;

                // Hands the fresh incoming count to FriendsLive, so it holds the same number the
                // Requests tab shows.
                FriendsLive.RequestsChanged(_incoming.Count);
                PaintAll(animate: wasFirst);
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed. State and lists stay as they were, and
                // finally still releases the guard.
                Debug.LogWarning("[Hub] " + e.Message);
            }
            finally
            {
                _loadingNow = false;
            }
        }

        // ── Change detection, so a refresh repaints nothing it does not have to ─────────────

        static string Signature(List<FriendEntry> list)
        {
            // Presence, the action and its content, the unread badge. A status or counter that
            // moves repaints; an identical refresh does not, so the list under a thumb never
            // rebuilds.
            var b = new StringBuilder(list.Count * 48);
            // Each friend contributes id, online flag, presence and action as integers, status
            // text, room code, free chairs, unread count and gift flag. Both lists pass through
            // Ordered first, so order changes also differ. The builder is presized at 48
            // characters per friend.
            foreach (var f in list)
                b.Append(f.UserId).Append('|')
                 .Append(f.Online ? '1' : '0').Append((int)f.Presence).Append((int)f.Action)
                 .Append(HubLook.Status(f)).Append('|')
                 .Append(f.RoomCode).Append(f.RoomChairsFree).Append('|')
                 .Append(f.Unread).Append(f.GiftSent ? '1' : '0')
                 .Append(';');
            return b.ToString();
        }

        /// <summary>
        /// Sorts a copy and leaves the caller's list untouched. Online comes before offline, then
        /// more unread first, then the latest LastSeenAt first, with a missing LastSeenAt treated
        /// as oldest. Example: offline A with 0 unread, offline B with 2, online C gives C, B, A.
        /// </summary>
        static List<FriendEntry> Ordered(List<FriendEntry> list)
        {
            var ordered = new List<FriendEntry>(list);
            ordered.Sort((a, b) =>
            {
                if (a.Online != b.Online) return a.Online ? -1 : 1;
                if (a.Unread != b.Unread) return b.Unread.CompareTo(a.Unread);
                var sa = a.LastSeenAt ?? DateTime.MinValue;
                var sb = b.LastSeenAt ?? DateTime.MinValue;
                return sb.CompareTo(sa);
            });
            return ordered;
        }

        /// <summary>
        /// Shared repaint for any list change. PaintTabs may still skip its rebuild when the labels
        /// come out unchanged.
        /// </summary>
        void PaintAll(bool animate)
        {
            PaintTabs();
            PaintHeader();
            Paint(animate);
        }

        void OnSummary()
        {
            // Summary changes touch only the header (own number, counters), never the lists.
            if (Alive) PaintHeader();
        }

        // ── Real-time refresh, plus the online dot the socket alone can keep current ────────

        void OnFriendsChanged()
        {
            // A friendship change takes the full Reload, which also refreshes threads, requests
            // and gifts.
            if (Alive && Server) Reload();   // mutual friendship is persistent — re-read for truth
        }

        /// <summary>
        /// Patches one friend without a server read, and only on a real flip; a friend already in
        /// that state is left alone. Going offline stores the given last-seen time, sets
        /// SeenHoursAgo, and turns a Join or Watch action into Challenge. The list is then
        /// re-sorted, so the friend moves between the Online and Others groups.
        /// </summary>
        void OnPresence(string userId, bool online, DateTime? lastSeenAt)
        {
            if (!Alive || _state != Load.Ready) return;
            var dirty = false;
            var f = _friends.Find(x => x.UserId == userId);
            if (f != null && f.Online != online)
            {
                f.LiveOnline = online;
                if (online) f.Presence = Presence.Online;
                else
                {
                    if (lastSeenAt.HasValue) f.LastSeenAt = lastSeenAt;
                    f.Presence = Presence.SeenHoursAgo;
                    if (f.Action is FriendAction.Join or FriendAction.Watch) f.Action = FriendAction.Challenge;
                }
                _friends = Ordered(_friends);
                dirty = true;
            }
            // The same user's thread peer gets the new flag too, so the Chats avatars agree with
            // the friend rows. Both updates share one repaint.
            foreach (var t in _threads)
                if (t.Peer != null && t.Peer.UserId == userId && t.Peer.Online != online)
                {
                    t.Peer.Online = online;
                    dirty = true;
                }
            if (dirty) PaintAll(animate: false);
        }

        /// <summary>
        /// Room started, seat taken, game over, reservation changed — someone's line moved, re-read
        /// for the truth. Coalesced: a burst becomes one read, and one under way takes one more.
        /// </summary>
        async void OnActivity(string userId)
        {
            // Runs only in Ready on the server path. A userId for someone outside the friend list
            // is ignored. Null, as sent by the backstop timer, always passes.
            if (!Alive || !Server || _state != Load.Ready || !SocialApi.Available) return;
            if (userId != null && _friends.Find(x => x.UserId == userId) == null) return;
            // A read already in flight takes this event as one more round instead of starting a
            // parallel read. For example, five events during one read cause exactly one extra
            // read.
            if (_friendsReading) { _friendsAgain = true; return; }
            _friendsReading = true;
            try
            {
                do
                {
                    // Cleared before the request, so any event arriving while it awaits sets the
                    // flag again and earns another round.
                    _friendsAgain = false;
                    var reply = await SocialApi.Friends();
                    // Rechecked after the await. If a Reload failed meanwhile, the screen is no
                    // longer Ready and this reply must not repaint it.
                    if (!Alive || _state != Load.Ready) return;
                    if (!reply.Ok) return;
                    var fresh = Ordered(reply.Value);
                    // continue jumps to the while test, so a flagged extra round still runs even
                    // when this round changed nothing.
                    if (Signature(fresh) == Signature(_friends)) continue;   // nothing on screen moved
                    _friends = fresh;
                    PaintAll(animate: false);                                // rows keep their place
                }
                while (_friendsAgain && Alive);
            }
            catch (Exception e) { Debug.LogWarning("[Hub] activity: " + e.Message); }
            finally { _friendsReading = false; }
        }

        /// <summary>
        /// A message over the socket. The row surfaces the instant a message lands, and the unread
        /// count is not touched when the conversation with that person is already open.
        /// </summary>
        void OnMessage(DirectMessage m)
        {
            // The peer is derived from the signed-in user, so my own echoed messages land in the
            // same thread as theirs.
            if (!Alive || _state != Load.Ready) return;
            var me = Session.UserId;
            var peer = m.PeerOf(me);
            var mine = m.SenderId == me;

            // A first message from someone creates a thread. It borrows name, avatar, online and
            // VIP from the friend list when the peer is a friend, else the message's sender
            // fields. An existing thread is removed here to be reinserted at the top.
            var thread = _threads.Find(t => t.Peer.UserId == peer);
            if (thread == null)
            {
                var known = _friends.Find(x => x.UserId == peer);
                thread = new DmThread
                {
                    Friend = true,
                    Peer = new DmPeer
                    {
                        UserId = peer,
                        Name = known != null ? known.Name : m.SenderName,
                        AvatarId = known != null ? known.AvatarId : m.SenderAvatar,
                        Online = known != null && known.Online,
                        Vip = known != null && known.Vip,
                    },
                };
            }
            else _threads.Remove(thread);

            thread.Last = m;
            // Unread rises only for the other side's message, and not while FriendsLive reports
            // that conversation open. Then the thread becomes first in the list.
            if (!mine && FriendsLive.OpenConversation != peer) thread.Unread++;
            _threads.Insert(0, thread);

            var friend = _friends.Find(x => x.UserId == peer);
            // The friend row's badge counts every incoming message from that peer.
            if (friend != null && !mine) friend.Unread++;

            // Tabs always refresh their unread total. The body repaints only on the two tabs that
            // show messages or unread badges.
            PaintTabs();
            if (_tab == HubTab.Chats || _tab == HubTab.Friends) Paint(animate: false);
        }

        // ════════════════════════════════════════════════════════════ paint

        void RiseBody(float delay)
        {
            // Staggers the body's children 0.04 s apart from the given delay, with one counter
            // shared across everything. Inside a scroll view, rows rise only while the counter is
            // below 7. Example: with a field box and a pill first, five list rows rise and the
            // rest appear still.
            var i = 0;
            foreach (var child in _body.Children())
            {
                if (child is ScrollView list)
                {
                    foreach (var row in list.contentContainer.Children())
                        if (i < 7) KkMotion.Rise(row, delay + 0.04f * i++, 12);
                    continue;
                }
                KkMotion.Rise(child, delay + 0.04f * i++, 12);
            }
        }

        void Paint(bool animate)
        {
            // Stopped first, because the label it animates is about to be cleared.
            if (_dots.isAlive) _dots.Stop();
            _body.Clear();

            // Any state other than Ready replaces the whole body with one status panel and never
            // reaches the tab content.
            switch (_state)
            {
                case Load.Loading:
                    PaintStatus(T("friends_hub.loading"));
                    return;
                case Load.SignedOut:
                    PaintStatus(T("friends_hub.sign_in"));
                    return;
                case Load.Unreachable:
                    // Retry shows Loading at once, then reloads. The Reload result repaints as
                    // Ready, or back to a status.
                    PaintStatus(T("friends_hub.unreachable"), retry: () =>
                    {
                        _state = Load.Loading;
                        Paint(animate: false);
                        Reload();
                    });
                    return;
            }

            switch (_tab)
            {
                case HubTab.Friends: PaintFriends(); break;
                case HubTab.Chats: PaintChats(); break;
                case HubTab.Requests: PaintRequests(); break;
                default: PaintAdd(); break;
            }

            // Rows rise only on tab switches and first loads. Live refreshes pass false so rows
            // stay put under the player's thumb.
            if (animate) RiseBody(0f);
        }

        void PaintStatus(string text, Action retry = null)
        {
            // Loading animates dots on the word; every status waits inside a glass panel behind
            // the section.
            var frame = KkUi.Glass(18);
            Kk.Fill(frame);
            frame.style.alignItems = Align.Center;
            frame.style.justifyContent = Justify.Center;
            var label = SocialUi.Status(text, 600, 60);
            frame.Add(label);
            // Dots animate only for Loading. A retry button is added only when an action is given,
            // as for Unreachable.
            if (_state == Load.Loading) _dots = SocialMotion.Dots(label);
            if (retry != null)
            {
                var again = new KkButton(T("friends_hub.retry"), retry, ButtonStyle.Secondary, 160, 40, 14, 13);
                again.style.marginTop = 12;
                frame.Add(again);
            }
            _body.Add(frame);
        }

        // ── Friends: Online first, with the online count; then Others with its count ─────────
        //    The filter searches both groups by name or number.

        void PaintFriends()
        {
            // No friends at all: an empty card whose call-to-action jumps to the Add tab, instead
            // of a search field with nothing to search.
            if (_friends.Count == 0)
            {
                var empty = HubLook.Empty("user", T("friends_hub.empty_friends.title"),
                                          T("friends_hub.empty_friends.body"),
                                          T("friends_hub.empty_friends.cta"),
                                          () => ShowTab(HubTab.Add), W);
                KkUi.Place(empty, 0, 40, W, 220, W);
                _body.Add(empty);
                return;
            }

            // A 320px search field on the right, the "Add" pill on the left, the list under them.
            var box = Kk.Solid(KkColors.GlassFillStrong, 14,
                               KkColors.GlassStroke, 1);
            KkUi.Place(box, 436, 0, 320, 36, W);
            // Rebuilt on each paint holding the current _filter, so live refreshes keep the typed
            // filter.
            var focus = new TextField { maxLength = 24, value = _filter };
            KkUi.Place(focus, 34, 0, 280, 36, 320);
            KkTextInput.StyleInput(focus, 13f, false);
            focus.textEdition.placeholder = T("friends_hub.filter_hint");
            focus.textEdition.hidePlaceholderOnFocus = false;
            box.Add(focus);
            var glass = KkUi.Icon("user", 16);
            KkUi.Place(glass, 10, 10, 16, 16, 320);
            glass.style.opacity = 0.6f;
            box.Add(glass);
            _body.Add(box);

            var add = HubLook.Pill(T("friends_hub.add_cta"), "plus",
                                   () => ShowTab(HubTab.Add), filled: true, height: 34, fontSize: 12);
            KkUi.PlaceLeft(add, 0, 1);
            _body.Add(add);

            // The list starts 46 px down, under the 36-px field row, and takes the rest of the
            // body height.
            var list = SocialUi.List(0, 46, W, BodyH - 46, W);
            _body.Add(list);
            // Typing refills only the list, not the whole body, so the field itself survives and
            // keeps focus.
            focus.RegisterValueChangedCallback(e =>
            {
                _filter = (e.newValue ?? "").Trim();
                FillFriends(list);
            });
            // The first fill uses whatever filter survived from earlier paints.
            FillFriends(list);
        }

        void FillFriends(ScrollView list)
        {
            var content = list.contentContainer;
            content.Clear();

            var shown = new List<FriendEntry>();
            foreach (var f in _friends)
            {
                // A friend is kept when the name contains the filter ignoring case, or the public
                // number contains it exactly. For example, filter "12" keeps number 51203. Null
                // names and numbers count as empty, and an empty filter keeps everyone.
                if (_filter.Length > 0
                    && (f.Name ?? "").IndexOf(_filter, StringComparison.OrdinalIgnoreCase) < 0
                    && !(f.PublicId ?? "").Contains(_filter))
                    continue;
                shown.Add(f);
            }

            // Nothing matched, so one status line replaces both groups.
            if (shown.Count == 0)
            {
                var none = SocialUi.Status(T("friends_hub.filter_none"), W, 60);
                none.style.fontSize = 13;
                content.Add(none);
                return;
            }

            // Splitting keeps Ordered's order within each group. Each group is skipped entirely
            // when empty.
            var online = shown.FindAll(f => f.Online);
            var others = shown.FindAll(f => !f.Online);

            if (online.Count > 0)
            {
                content.Add(Section(T("friends_hub.section_online", Loc.Number(online.Count)),
                                    online: true));
                foreach (var f in online) content.Add(FriendRow(f));
            }
            if (others.Count > 0)
            {
                content.Add(Section(T("friends_hub.section_others", Loc.Number(others.Count)), online: false));
                foreach (var f in others) content.Add(FriendRow(f));
            }
        }

        /// <summary>
        /// A 24-px end-aligned header line that does not shrink inside the scroll view. The online
        /// form is mint with a dot, the other grey. Request sections reuse the grey form.
        /// </summary>
        static VisualElement Section(string text, bool online)
        {
            // Figma 33:3/33:19/33:36: 24px tall and end-anchored like the rows. Plain text with a
            // dot — not a tinted pill.
            var strip = KkUi.Row(0, Align.Center);
            strip.style.height = 24;
            strip.style.flexShrink = 0;
            strip.style.justifyContent = Justify.FlexEnd;
            strip.style.paddingRight = 6;
            strip.style.paddingLeft = 6;
            strip.Add(Kk.Text(text, 11.5f, KkFont.Body,
                              online ? HubLook.Mint : KkColors.TextSecondary, TextAnchor.MiddleRight));
            if (online)
            {
                strip.Add(KkUi.Gap(6));
                strip.Add(HubLook.Dot(7));
            }
            return strip;
        }

        /// <summary>
        /// A friend's row, action-first: a trailing more button, the action pills and the chat
        /// button; the name + avatar open this friend's own card.
        /// </summary>
        VisualElement FriendRow(FriendEntry f)
        {
            // Figma 33:6 / 291:20: 56px rows MINTED BY PRESENCE. Online friends sit on the
            // teal glass with a cyan stroke (33:43); everyone else on the neutral glass.
            var row = SocialUi.Row(56, f.Online ? KkColors.WithAlpha(HubLook.Emerald, 0.10f) : null,
                                   f.Online ? KkColors.WithAlpha(HubLook.Online, 0.28f) : null);
            // Names each friend row by user id, so a given friend's row can be located by name.
            row.name = "friend-" + f.UserId;

            // The trailing more button sits at the row's very end, then the buttons.
            var more = new KkIconButton("menu", 16, () => OpenMore(f), 32, radius: 12);
            row.Add(more);
            row.Add(KkUi.Gap(6));

            // Join shows only with a room code. A Watch action can add two pills: watching, when
            // SocialRoutes allows it, and a seat pill. The seat pill takes a seat now (Take) or
            // reserves the next one, whenever the room offers either.
            if (f.Action == FriendAction.Join && f.RoomCode != null)
            {
                row.Add(HubLook.Pill(T("friends_hub.act.join"), "cards", () => JoinRoom(f),
                                     height: 32, fontSize: 12, border: KkColors.Gold500));
                row.Add(KkUi.Gap(6));
            }
            else if (f.Action == FriendAction.Watch)
            {
                if (SocialRoutes.CanWatch(f))
                {
                    var watch = HubLook.Pill(T("spectate.watch"), "eye",
                                             () => SocialRoutes.Watch(f, Toast),
                                             height: 32, fontSize: 12, border: KkColors.Gold500);
                    watch.name = "friend-watch";
                    row.Add(watch);
                    row.Add(KkUi.Gap(6));
                }

                // A seat to take now, or the next one to reserve, when the room offers one.
                var offer = SocialRoutes.SeatOfferOf(f);
                if (offer != SocialRoutes.SeatOffer.None)
                {
                    var live = offer == SocialRoutes.SeatOffer.Take;
                    var seat = HubLook.Pill(T(live ? "spectate.take_seat" : "spectate.reserve_next"),
                                            live ? "cards" : "clock",
                                            () => SocialRoutes.Play(f, Toast),
                                            height: 32, fontSize: 12, border: KkColors.Coral);
                    seat.name = live ? "friend-take-seat" : "friend-reserve";
                    row.Add(seat);
                    row.Add(KkUi.Gap(6));
                }
            }

            // Invite and Chat appear on every row. The chat pill carries the friend's unread count
            // as its badge.
            row.Add(HubLook.Pill(T("friends_hub.act.invite"), "cards", () => Invite(f),
                                 height: 32, fontSize: 12));
            row.Add(KkUi.Gap(6));
            row.Add(HubLook.Pill(T("friends_hub.act.chat"), "chat",
                                 () => OpenChat(f.UserId, f.Name, f.AvatarId),
                                 filled: true, count: f.Unread, height: 32, fontSize: 12));

            row.Add(SocialUi.Spacer());

            // Name + avatar — the row's identity. Tap them for this friend's full card.
            var identity = KkUi.Row(0, Align.Center);
            // The VIP badge, if any, is wrapped by ChampionLook with the champion flag into the
            // ornament shown beside the name.
            var badge = f.Vip ? VipLook.Badge(15) : null;
            var crown = ChampionLook.With(badge, f.Champion, 16);
            identity.Add(SocialUi.Who(SocialUi.PlayerName(f.Name), HubLook.Status(f),
                                      240, f.Online ? HubLook.Mint : KkColors.TextSecondary,
                                      crown, vip: f.Vip));
            identity.Add(KkUi.Gap(10));
            // Figma 33:41: 40px avatar with the status dot; the row's minted tint says the rest.
            var avatar = SocialUi.Avatar(f.AvatarId, 40, f.Online, 1f);
            identity.Add(avatar);
            // Only the name and avatar open the player card. The pills keep their own actions.
            Kk.Tap(identity, () => OpenCard(f.UserId), Cue.UiTap);
            row.Add(identity);
            return row;
        }

        // ── Chats: the conversation list ─────────────────────────────────────────────────────

        void PaintChats()
        {
            // Empty chats point to the Friends tab when there is someone to message, else to Add.
            if (_threads.Count == 0)
            {
                var empty = HubLook.Empty("chat", T("friends_hub.empty_chats.title"),
                                          T("friends_hub.empty_chats.body"),
                                          _friends.Count > 0 ? T("friends_hub.empty_chats.cta")
                                                             : T("friends_hub.empty_friends.cta"),
                                          () => ShowTab(_friends.Count > 0 ? HubTab.Friends : HubTab.Add), W);
                KkUi.Place(empty, 0, 40, W, 220, W);
                _body.Add(empty);
                return;
            }

            var list = SocialUi.List(0, 0, W, BodyH, W);
            foreach (var t in _threads) list.contentContainer.Add(ThreadRow(t));
            _body.Add(list);
        }

        VisualElement ThreadRow(DmThread t)
        {
            // Unread rows get the coral tint, stroke and time colour.
            var unread = t.Unread > 0;
            const float rowH = 60;
            // Figma 34:12: unread rows lift onto a coral-tinted glass with a stronger coral
            // stroke — the thread needing attention is brighter than its neighbours. Read rows
            // stay plain glass.
            var row = SocialUi.Row(rowH,
                unread ? KkColors.WithAlpha(KkColors.Coral, 0.08f) : null,
                unread ? KkColors.WithAlpha(KkColors.Coral, 0.35f) : null);

            var stamp = KkUi.Column(Align.Center);
            stamp.style.width = 54;
            stamp.style.alignItems = Align.Center;
            var when = Kk.Text(HubLook.When(t.Last.CreatedAt), 10.5f, KkFont.BodyMedium,
                               unread ? KkColors.CoralLight : KkColors.TextSecondary, TextAnchor.MiddleCenter);
            // The timestamp is forced left-to-right so it reads the same inside the right-to-left
            // layout.
            when.languageDirection = LanguageDirection.LTR;
            stamp.Add(when);
            stamp.Add(KkUi.Gap(0, 4));
            stamp.Add(HubLook.Badge(t.Unread, onCoral: false));
            row.Add(stamp);

            row.Add(SocialUi.Spacer());

            var identity = KkUi.Row(0, Align.Center);

            // Name, then the last message — brighter while the thread is unread.
            var mine = t.Last.SenderId == (_fixture != null ? _fixture.Me : Session.UserId);
            var preview = mine ? T("friends_hub.chat_you", Flat(t.Last.Text)) : Flat(t.Last.Text);
            if (!t.Friend) preview = T("friends_hub.chat_ex_friend");

            // Figma 34:17/34:16: a 520px block with the name on top and the message under it,
            // end-aligned.
            var meta = KkUi.Column(Align.FlexEnd);
            meta.style.width = 520;
            var line = Kk.Text(SocialUi.PlayerName(t.Peer.Name), 14, KkFont.Body, null,
                               TextAnchor.MiddleRight);
            line.style.height = 21;
            line.style.maxWidth = 520;
            Kk.Fit(line, 9);
            VipLook.Name(line, t.Peer.Vip);
            meta.Add(line);
            var sub = Kk.Text(preview, 12,
                              unread ? KkFont.BodyMedium : KkFont.Body,
                              unread ? KkColors.TextPrimary : KkColors.TextSecondary,
                              TextAnchor.MiddleRight);
            sub.style.width = 520;
            sub.style.height = 18;
            Kk.Fit(sub, 9);
            meta.Add(sub);
            identity.Add(meta);
            identity.Add(KkUi.Gap(10));

            identity.Add(SocialUi.Avatar(t.Peer.AvatarId, X, t.Peer.Online));
            row.Add(identity);

            // The whole row, not just the name, opens the conversation.
            Kk.Tap(row, () => OpenChat(t.Peer.UserId, t.Peer.Name, t.Peer.AvatarId), Cue.UiTap);
            return row;
        }

        /// <summary>
        /// Collapses newlines to spaces and cuts at 64 characters. A 100-character message becomes
        /// its first 64 plus "…"; null or empty gives "".
        /// </summary>
        static string Flat(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var one = text.Replace('\n', ' ');
            return one.Length <= 64 ? one : one.Substring(0, 64) + "…";
        }

        // ── Requests: incoming to answer, outgoing to wait on ────────────────────────────────

        void PaintRequests()
        {
            // Both lists empty gives one empty card that leads to Add. Otherwise incoming requests
            // are listed before outgoing, each under its own counted header.
            if (_incoming.Count == 0 && _outgoing.Count == 0)
            {
                var empty = HubLook.Empty("user", T("friends_hub.requests.empty"),
                                          T("friends_hub.requests.empty_sub"),
                                          T("friends_hub.add_cta"), () => ShowTab(HubTab.Add), W);
                KkUi.Place(empty, 0, 40, W, 220, W);
                _body.Add(empty);
                return;
            }

            var list = SocialUi.List(0, 0, W, BodyH, W);
            var content = list.contentContainer;

            if (_incoming.Count > 0)
            {
                content.Add(Section(T("friends_hub.requests.incoming", Loc.Number(_incoming.Count)),
                                    online: false));
                foreach (var r in _incoming) content.Add(IncomingRow(r));
            }
            if (_outgoing.Count > 0)
            {
                content.Add(Section(T("friends_hub.requests.outgoing", Loc.Number(_outgoing.Count)),
                                    online: false));
                foreach (var r in _outgoing) content.Add(OutgoingRow(r));
            }
            _body.Add(list);
        }

        /// <summary>
        /// Block, decline and accept lead the row and the identity closes it, like the friend rows.
        /// Accept carries the PartyJoin cue.
        /// </summary>
        VisualElement IncomingRow(FriendRequestRow r)
        {
            // A whole request row is 54px, background included: the buttons and the name share
            // one line.
            var row = SocialUi.Row(54, KkColors.WithAlpha(KkColors.Gold500, 0.08f),
                                   KkColors.WithAlpha(KkColors.Gold500, 0.35f));

            row.Add(new KkButton(T("friends_hub.requests.block"), () => BlockRequest(r),
                                 ButtonStyle.Danger, 64, 32, 12, 12));
            row.Add(KkUi.Gap(6));
            row.Add(new KkButton(T("friends_hub.requests.decline"), () => Answer(r, false),
                                 ButtonStyle.Secondary, 76, 32, 12, 12));
            row.Add(KkUi.Gap(6));
            row.Add(new KkButton(T("friends_hub.requests.accept"), () => Answer(r, true),
                                 ButtonStyle.Primary, 96, 32, 12, 13, KkFont.Body, Cue.Confirm));
            row.Add(SocialUi.Spacer());

            var whoRow = KkUi.Row(0, Align.Center);
            whoRow.Add(SocialUi.Who(SocialUi.PlayerName(r.Name),
                                    string.IsNullOrEmpty(r.PublicId) ? null : "#" + r.PublicId, 260));
            whoRow.Add(KkUi.Gap(10));
            whoRow.Add(SocialUi.Avatar(r.AvatarId, 38));
            Kk.Tap(whoRow, () => OpenCard(r.UserId));
            row.Add(whoRow);
            return row;
        }

        /// <summary>
        /// Sent and waiting. Cancel is withdraw-mode: the peer may have accepted an instant before
        /// this tap, and DELETE never creates the relation — truth arrives over the socket right
        /// behind either answer.
        /// </summary>
        VisualElement OutgoingRow(FriendRequestRow r)
        {
            // A withdraw button plus a muted waiting tag. The requester's avatar is drawn at 0.85
            // alpha.
            var row = SocialUi.Row(50);

            row.Add(new KkButton(T("friends_hub.requests.cancel"), () => CancelRequest(r),
                                 ButtonStyle.Danger, 80, 30, 12, 12, KkFont.BodyMedium, Cue.UiBack));
            row.Add(KkUi.Gap(8));
            var pending = Kk.Solid(KkColors.GlassFill, 11, KkColors.GlassStroke);
            pending.style.height = 22;
            pending.style.paddingLeft = 8;
            pending.style.paddingRight = 8;
            pending.style.justifyContent = Justify.Center;
            pending.Add(Kk.Text(T("friends_hub.requests.waiting"), 11, KkFont.BodyMedium,
                                KkColors.TextSecondary, TextAnchor.MiddleCenter));
            row.Add(pending);
            row.Add(SocialUi.Spacer());

            var whoRow = KkUi.Row(0, Align.Center);
            whoRow.Add(SocialUi.Who(SocialUi.PlayerName(r.Name),
                                    string.IsNullOrEmpty(r.PublicId) ? null : "#" + r.PublicId, 260));
            whoRow.Add(KkUi.Gap(10));
            whoRow.Add(SocialUi.Avatar(r.AvatarId, 34, opacity: 0.85f));
            Kk.Tap(whoRow, () => OpenCard(r.UserId));
            row.Add(whoRow);
            return row;
        }

        // ── Add: search by number or name, and the player's own number to share ─────────────

        void PaintAdd()
        {
            // Search column on the right, at x 276 and 480 wide. The own-number card sits at x 0
            // and is 256 wide, both starting 26 px down.
            var title = Kk.Text(T("friends_hub.add.title"), 15, KkFont.Body, null, TextAnchor.MiddleRight);
            KkUi.Place(title, 276, 0, 480, 22, W);
            _body.Add(title);

            var box = Kk.Solid(KkColors.GlassFillStrong, 14, KkColors.WithAlpha(HubLook.Online, 0.45f), 1.2f);
            KkUi.Place(box, 276, 26, 480, 42, W);
            var field = new TextField { maxLength = 24, value = _query };
            KkUi.Place(field, 36, 0, 434, 42, 480);
            KkTextInput.StyleInput(field, 15f, false);
            field.textEdition.placeholder = T("friends_hub.add.hint");
            field.textEdition.hidePlaceholderOnFocus = false;
            box.Add(field);
            var glass = KkUi.Icon("user", 18);
            KkUi.Place(glass, 12, 12, 18, 18, 480);
            box.Add(glass);
            _body.Add(box);

            // Keystrokes go through the debounce. Return or keypad Enter searches at once; the
            // handler is registered for the trickle-down phase.
            field.RegisterValueChangedCallback(e => QueryChanged(e.newValue));
            field.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                    RunSearch(_query);
            }, TrickleDown.TrickleDown);

            // The status label overlays the result list, y 110 inside the list's 76–278 band, and
            // shows only when there is a status to say.
            _addList = SocialUi.List(276, 76, 480, 202, W);
            _body.Add(_addList);

            _addStatus = SocialUi.Status("", 480, 60);
            _addStatus.style.fontSize = 12.5f;
            KkUi.Place(_addStatus, 276, 110, 480, 60, W);
            _body.Add(_addStatus);

            // Paints results kept from earlier, so returning to Add shows the last query and its
            // list.
            PaintResults(animate: false);

            // Arrival opens with the cursor already in the field.
            if (_fixture == null && _query.Length == 0)
                field.schedule.Execute(() => field.Focus()).StartingIn(350);

            _body.Add(MyNumberCard(256));
        }

        /// <summary>
        /// The player's own number — the thing a friend is told to type into their Add tab to
        /// find them. Sits beside the search.
        /// </summary>
        VisualElement MyNumberCard(float w)
        {
            // Overflow is hidden so the glow placed inside stays clipped to the card's rounded
            // shape.
            var card = HubLook.Card(20, 115);
            KkUi.Place(card, 0, 26, w, 196, W);
            card.style.overflow = Overflow.Hidden;

            var glow = KkUi.Glow(KkColors.WithAlpha(HubLook.Online, 0.35f));
            Kk.Abs(glow, w / 2f - 110, 20, 220, 120);
            card.Add(glow);

            var kicker = Kk.Text(T("friends_hub.add.my_number"), 13, KkFont.Body, HubLook.Mint,
                                 TextAnchor.MiddleCenter);
            Kk.Abs(kicker, 12, 16, w - 24, 20);
            card.Add(kicker);

            var me = MyNumber;
            // Shown with a leading # and forced left-to-right. A dash and the number_none note
            // replace it when no number is known.
            var number = Kk.Text(me == null ? "—" : "#" + me, 34, KkFont.Number, KkColors.Gold300,
                                 TextAnchor.MiddleCenter);
            number.languageDirection = LanguageDirection.LTR;
            Kk.Abs(number, 12, 42, w - 24, 48);
            Kk.Fit(number, 18f);
            number.style.letterSpacing = 2;
            card.Add(number);

            var note = Kk.Text(me == null ? T("friends_hub.add.number_none") : T("friends_hub.add.my_number_sub"),
                               11, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.MiddleCenter, wrap: true);
            Kk.Abs(note, 16, 94, w - 32, 34);
            card.Add(note);

            // Share and copy exist only when there is a number to hand out.
            if (me != null)
            {
                var actions = KkUi.Row(0, Align.Center);
                Kk.Abs(actions, 14, 142, w - 28, 38);
                actions.style.justifyContent = Justify.SpaceBetween;

                // For w = 256, each button is (256 - 28 - 10) / 2 = 109 px. Space-between pushes
                // the two to the card's edges with 10 px between them.
                var third = (w - 28 - 10) / 2f;
                // Declared before assignment so the click handler can pass the button itself to
                // NativeShare.
                KkButton share = null;
                share = new KkButton(T("friends_hub.add.share"), () =>
                {
                    NativeShare.TextOrCopy(T("friends_hub.add.share_text", me), share, Root,
                                           T("friends_hub.add.copied"), toastY: 330f);
                }, ButtonStyle.Gold, third, 38, 14, 13, KkFont.Body, Cue.Confirm);
                var copy = new KkButton(T("friends_hub.add.copy"), () =>
                {
                    // Copy puts the bare number, without "#", on the clipboard.
                    GUIUtility.systemCopyBuffer = me;
                    Toast(T("friends_hub.add.copied"));
                }, ButtonStyle.Secondary, third, 38, 14, 13);

                actions.Add(share);
                actions.Add(copy);
                card.Add(actions);
            }
            return card;
        }

        // ── Search ───────────────────────────────────────────────────────────────────────────

        void QueryChanged(string text)
        {
            // Pauses the previous pending search first. "#" is ignored when measuring: "#7" (one
            // character) clears results and shows the idle hint, while "#72" schedules a search
            // 350 ms later.
            _pendingSearch?.Pause();
            _query = (text ?? "").Trim();
            if (_query.Replace("#", "").Length < 2)
            {
                _results.Clear();
                _searching = false;
                PaintResults(animate: false);
                return;
            }
            _searching = true;
            PaintResults(animate: false);
            _pendingSearch = _body.schedule.Execute(() => RunSearch(_query)).StartingIn(350);
        }

        async void RunSearch(string q)
        {
            // Same two-character rule as QueryChanged, since Enter can call this directly.
            if (q.Replace("#", "").Length < 2) return;

            if (_fixture != null)
            {
                _searching = false;
                // With a fixture, the fixture's results appear at once, or an empty list when it
                // has none.
                _results = _fixture.Results ?? new List<PlayerCard>();
                PaintResults(animate: true);
                return;
            }

            try
            {
                var reply = await SocialApi.Search(q);
                // A reply for a query that has since changed is dropped. _searching stays true for
                // the newer search still pending.
                if (!Alive || q != _query) return;
                _searching = false;
                _results = reply.Ok ? reply.Value : new List<PlayerCard>();
                // A failed search ends as an empty list plus a failure toast, so the none status
                // also shows.
                if (!reply.Ok) Toast(T("friends_hub.failed"));
                PaintResults(animate: true);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Hub] search: " + e.Message);
            }
        }

        void PaintResults(bool animate)
        {
            if (_addList == null) return;
            if (_dots.isAlive) _dots.Stop();

            var content = _addList.contentContainer;
            content.Clear();

            // Status priority: dots while searching, then the idle hint under two characters, then
            // "none" for an empty result. Results themselves carry no status.
            string status = null;
            if (_searching) status = "…";
            else if (_query.Replace("#", "").Length < 2) status = T("friends_hub.add.idle");
            else if (_results.Count == 0) status = T("friends_hub.add.none");

            _addStatus.text = status ?? "";
            // The dots text is drawn at 22 px, the sentences at 12.5 px.
            _addStatus.style.fontSize = _searching ? 22f : 12.5f;
            Kk.Show(_addStatus, status != null);
            if (_searching) _dots = SocialMotion.Dots(_addStatus);

            // A result whose number is exactly the typed query is marked as the number hit.
            var asNumber = _query.Replace("#", "");
            var i = 0;
            foreach (var p in _results)
            {
                var row = ResultRow(p, !string.IsNullOrEmpty(p.PublicId) && p.PublicId == asNumber);
                content.Add(row);
                if (animate) KkMotion.Rise(row, 0.04f * i++, 10);
            }
        }

        VisualElement ResultRow(PlayerCard p, bool numberHit)
        {
            const float rowH = 52;
            // Figma 35:29: "Exact number match" rides a mint wash and stroke
            var row = SocialUi.Row(rowH, numberHit ? KkColors.WithAlpha(HubLook.Emerald, 0.14f) : null,
                                   numberHit ? KkColors.WithAlpha(HubLook.Online, 0.50f) : null);

            // Friend rows offer chat, sent requests show an inert tag, incoming ones an accept
            // pill, and anyone else an add pill. The last two both go through RequestPlayer.
            switch (p.Relation)
            {
                case Relation.Friend:
                    row.Add(HubLook.Pill(T("friends_hub.add.rel_friend"), "chat",
                                         () => OpenChat(p.UserId, p.Name, p.AvatarId),
                                         filled: true, height: 32, fontSize: 12));
                    break;
                case Relation.Requested:
                    // "تم الإرسال" — a muted state, not actionable
                    var sent = Kk.Solid(KkColors.GlassFill, 15, KkColors.GlassStroke);
                    sent.style.height = 30;
                    sent.style.paddingLeft = 12;
                    sent.style.paddingRight = 12;
                    sent.style.justifyContent = Justify.Center;
                    sent.Add(Kk.Text(T("friends_hub.add.rel_sent"), 12, KkFont.BodyMedium,
                                     KkColors.TextSecondary, TextAnchor.MiddleCenter));
                    row.Add(sent);
                    break;
                case Relation.Incoming:
                    row.Add(HubLook.Pill(T("friends_hub.add.rel_accept"), "user", () => RequestPlayer(p),
                                         filled: true, height: 32, fontSize: 12));
                    break;
                default:
                    row.Add(HubLook.Pill(T("friends_hub.add.rel_add"), "plus", () => RequestPlayer(p),
                                         filled: true, height: 32, fontSize: 12));
                    break;
            }

            if (numberHit)
            {
                row.Add(KkUi.Gap(8));
                var tag = Kk.Text(T("friends_hub.add.number_hit"), 10, KkFont.Body, HubLook.Mint,
                                  TextAnchor.MiddleRight);
                row.Add(tag);
            }
            row.Add(SocialUi.Spacer());

            // Figma 35:8: search results are written RTL like the rest of the screen
            var identity = KkUi.Row(0, Align.Center);
            identity.Add(SocialUi.Who(SocialUi.PlayerName(p.Name), SocialUi.LevelLine(p), 250, null,
                                      p.Subscriber ? SocialUi.SubscriberBadge(9) : null, p.Subscriber));
            identity.Add(KkUi.Gap(10));
            identity.Add(SocialUi.Avatar(p.AvatarId, 38));
            // The search card is handed to OpenCard, so the card opens with what the search
            // already knows.
            Kk.Tap(identity, () => OpenCard(p.UserId, p), Cue.UiTap);
            row.Add(identity);
            return row;
        }

        /// <summary>
        /// Ask, or accept when the other player has already asked.
        /// </summary>
        async void RequestPlayer(PlayerCard p)
        {
            // Accept when the other side already asked, else send a request. The result row's
            // relation moves to Friend or Requested accordingly.
            var accept = p.Relation == Relation.Incoming;
            var to = accept ? Relation.Friend : Relation.Requested;

            if (Server)
            {
                try
                {
                    var reply = accept ? await SocialApi.Accept(p.UserId)
                                       : await SocialApi.RequestByUserId(p.UserId);
                    if (!Alive) return;
                    if (!reply.Ok)
                    {
                        Feedback.Play(Cue.InvalidInput);
                        // A BLOCKED error key gets its own message. Any other failure gets the
                        // generic one, and the row is left unchanged.
                        Toast(T(reply.Key == "BLOCKED" ? "friends_hub.dm.blocked" : "friends_hub.failed"));
                        return;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[Hub] request: " + e.Message);
                    return;
                }
            }

            // When the card is still in the results, it is replaced by a copy with the new
            // relation so its pill changes on repaint. Without a server, this same outcome is
            // shown directly.
            var i = _results.IndexOf(p);
            if (i >= 0) _results[i] = p.With(to);
            Feedback.Play(Cue.Confirm);
            Toast(T(accept ? "progress.friends.now_friends" : "progress.friends.request_sent"));
            PaintResults(animate: false);
            // Reload then brings friends and requests in line with the server.
            if (Server) Reload();
        }

        // ── Shared live surfaces ─────────────────────────────────────────────────────────────

        void OpenChat(string userId, string name, string avatar)
        {
            // Presence rides the row, so the conversation opens already knowing.
            var known = _friends.Find(x => x.UserId == userId);
            // Online stays null when the user is not in the friend list. The playing key comes
            // from the friend entry, or from null for a non-friend.
            bool? online = known == null ? null : known.Online;
            var playingKey = FriendPlaying.ChatHeaderKeyOf(known);

            // `.PlayingKey` sets the line BEFORE Build runs, so the first frame of the chat
            // already shows it.
            if (_fixture != null)
                Router.Push(new DirectChatScreen(userId, name, avatar, DmFixture.Sample(userId, name, avatar),
                                                 online: online).PlayingKey(playingKey));
            else
                Router.Push(new DirectChatScreen(userId, name, avatar, online: online).PlayingKey(playingKey));
        }

        void Invite(FriendEntry f)
        {
            // Passes the fixture's room when there is one, and whether a fixture is in use.
            Router.Open(new InvitePlaySheet(f.UserId, f.Name, f.AvatarId, _fixture?.Room, _fixture != null));
        }

        /// <summary>
        /// Take a friend's "Join" offer straight into their open lobby — the same server room record
        /// an invitation resolves to, so a code that has gone stale is refused by the room screen's
        /// own <c>NOT_FOUND</c> rather than by guesswork here.
        /// </summary>
        void JoinRoom(FriendEntry f)
        {
            // Does nothing without a room code, or when no JoinRoomByCode handler has been set.
            if (f.RoomCode == null) return;
            if (SocialRoutes.JoinRoomByCode != null) SocialRoutes.JoinRoomByCode(f.RoomCode);
        }

        void OpenCard(string userId, PlayerCard known = null)
        {
            // With a fixture, a card is built locally from the friend entry unless a search card
            // was given, and opened as editable.
            if (_fixture != null)
            {
                var friend = _friends.Find(x => x.UserId == userId);
                var card = known ?? new PlayerCard
                {
                    UserId = userId,
                    Name = friend != null ? friend.Name : "",
                    AvatarId = friend != null ? friend.AvatarId : null,
                    Level = 9,
                    Relation = Relation.Friend,
                    PublicId = friend != null ? friend.PublicId : null,
                };
                Router.Open(new PlayerCardSheet(userId, card, null, fixture: true));
                return;
            }

            // A false return from Show plays the error cue. Its callback reloads the hub, but only
            // while this screen is still alive.
            if (!PlayerCardSheet.Show(Router, userId, known, () => { if (Alive) Reload(); }))
                Feedback.Play(Cue.InvalidInput);
        }

        void OpenMore(FriendEntry f)
        {
            // The join entry is null when the friend has no room code. The other entries are
            // always passed.
            Router.Open(new FriendMoreSheet(f,
                                            card: () => OpenCard(f.UserId),
                                            gift: () => SendGift(f),
                                            join: f.RoomCode != null ? () => JoinRoom(f) : null,
                                            remove: () => Unfriend(f)));
        }

        async void SendGift(FriendEntry f)
        {
            // GiftSent blocks a second send. Without a server, the gift is simply marked and
            // announced.
            if (f.GiftSent) return;
            if (!Server)
            {
                f.GiftSent = true;
                Feedback.Play(Cue.Coins);
                Toast(T("friends_hub.more.gift_sent"));
                return;
            }
            try
            {
                var reply = await SocialApi.SendDailyGift(f.UserId);
                if (!Alive) return;
                // A Conflict reply is treated like success and marks the friend as sent, the same
                // as an Ok reply.
                if (reply.Ok || reply.Failure == Fenverel.Core.Net.ApiFailure.Conflict)
                {
                    f.GiftSent = true;
                    Feedback.Play(Cue.Coins);
                    Toast(T("friends_hub.more.gift_sent"));
                }
                else
                {
                    Feedback.Play(Cue.InvalidInput);
                    Toast(T("friends_hub.failed"));
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Hub] gift: " + e.Message);
            }
        }

        /// <summary>
        /// Removes the friend locally only after the server agrees, then asks FriendsLive to
        /// refresh. A failure leaves the row in place with an error toast.
        /// </summary>
        async void Unfriend(FriendEntry f)
        {
            if (!Server)
            {
                _friends.Remove(f);
                Toast(T("friends_hub.more.removed"));
                PaintAll(animate: false);
                return;
            }
            try
            {
                var reply = await SocialApi.Unfriend(f.UserId);
                if (!Alive) return;
                if (!reply.Ok)
                {
                    Feedback.Play(Cue.InvalidInput);
                    Toast(T("friends_hub.failed"));
                    return;
                }
                _friends.Remove(f);
                Toast(T("friends_hub.more.removed"));
                PaintAll(animate: false);
                FriendsLive.Refresh(true);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Hub] unfriend: " + e.Message);
            }
        }

        async void Answer(FriendRequestRow r, bool accept)
        {
            // Without a server, the row just disappears. Only an accept gets the now-friends
            // toast.
            if (!Server)
            {
                _incoming.Remove(r);
                if (accept) Toast(T("progress.friends.now_friends"));
                PaintAll(animate: false);
                return;
            }
            try
            {
                var reply = accept ? await SocialApi.Accept(r.UserId) : await SocialApi.Decline(r.UserId);
                if (!Alive) return;
                if (!reply.Ok) Toast(T("friends_hub.failed"));
                else if (accept)
                {
                    Feedback.Play(Cue.Confirm);
                    Toast(T("progress.friends.now_friends"));
                }
                // The row is removed and the count pushed whether or not the call succeeded. The
                // Reload that follows brings back whatever the server still holds.
                _incoming.Remove(r);
                FriendsLive.RequestsChanged(_incoming.Count);
                PaintAll(animate: false);
                Reload();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Hub] answer: " + e.Message);
            }
        }

        /// <summary>
        /// Withdraw my own request. Paints the withdrawal from the response; NOT_FOUND (declined
        /// before the cancel) is treated as "gone" too.
        /// </summary>
        async void CancelRequest(FriendRequestRow r)
        {
            // Without a server, the outgoing row is simply dropped and repainted.
            if (!Server)
            {
                _outgoing.Remove(r);
                PaintAll(animate: false);
                return;
            }
            try
            {
                var reply = await SocialApi.CancelRequest(r.UserId);
                if (!Alive) return;
                // Ok or NotFound both remove the row: either way, no request of mine is still
                // pending. Any other failure keeps it and toasts.
                if (reply.Ok || reply.Failure == Fenverel.Core.Net.ApiFailure.NotFound)
                {
                    _outgoing.Remove(r);
                    Toast(T("friends_hub.requests.cancelled"));
                    PaintAll(animate: false);
                    return;
                }
                Toast(T("friends_hub.failed"));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Hub] cancel: " + e.Message);
            }
        }

        /// <summary>Block an incoming requester. Paints the block once the server confirms it.</summary>
        async void BlockRequest(FriendRequestRow r)
        {
            // Without a server, the row is dropped with the blocked toast.
            if (!Server)
            {
                _incoming.Remove(r);
                Toast(T("progress.friends.blocked"));
                PaintAll(animate: false);
                return;
            }
            try
            {
                var reply = await SocialApi.Block(r.UserId);
                if (!Alive) return;
                Toast(T(reply.Ok ? "progress.friends.blocked" : "friends_hub.failed"));
                // Only a confirmed block removes the row and updates the shared incoming count.
                if (reply.Ok)
                {
                    _incoming.Remove(r);
                    FriendsLive.RequestsChanged(_incoming.Count);
                    PaintAll(animate: false);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Hub] block: " + e.Message);
            }
        }

        /// <summary>
        /// Loading is first, so it is the default value _state starts with.
        /// </summary>
        enum Load { Loading, Ready, SignedOut, Unreachable }
    }
}
