/*
 * Runs one private conversation screen: it loads the newest page of messages, pages older ones in
 * as the list nears its top, and merges pushed arrivals, presence, activity and read receipts into
 * the same state. All message data lives in the sorted _messages list, with _ids guarding against
 * duplicates by server id, and every visual change goes through Rebuild (bubbles) or PaintState
 * (which panels show). Sending adds a pending bubble at once, then Deliver swaps it for the server
 * copy or marks it failed so a tap can retry. When a fixture is supplied, the whole flow runs from
 * its data and never calls HubApi or SocialApi. Build must run before OnEnter, because OnEnter and
 * every later handler use the elements it creates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using Fenverel.Core.UI;
using Fenverel.Shell.Data;
using Fenverel.Social;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social.Hub
{
    /// <summary>One thread (Figma 1113:8175). Live link while open: sends, arrivals and read receipts
    /// ride the push channel. Preview rooms render from the fixture without touching HTTP.</summary>
    public sealed class DirectChatScreen : Shell.ShellScreen
    {
        /// <summary>
        /// Shared left edge and width for the status panel, list, chips and composer, so all four
        /// line up.
        /// </summary>
        private const float X = 44f, W = 756f;
        /// <summary>
        /// Vertical layout of the body: the list box spans 62 to 276, chips sit at 282 and the
        /// composer at 320.
        /// </summary>
        private const float ListY = 62f, ListH = 214f, ChipsY = 282f, ComposerY = 320f, ComposerH = 52f;

        /// <summary>
        /// Nothing sets _state before Build, so it starts as Loading, the first member.
        /// </summary>
        private enum Load { Loading, Ready, SignedOut, Unreachable }
        private readonly string _peerId;
        private readonly DmFixture _fixture;

        private string _name, _avatar;
        /// <summary>
        /// Null means presence is unknown and leaves the header presence label blank; true or false
        /// picks the online or offline text.
        /// </summary>
        private bool? _online;
        private PlayingGame _playing;
        private string _playingKey;
        private Load _state;
        /// <summary>
        /// Starts true so the composer shows until a load, the peer card, a send error or Block
        /// says otherwise; false swaps the composer for the add-back bar.
        /// </summary>
        private bool _friend = true;
        /// <summary>
        /// True only when the last page came back full, which means older messages may still exist.
        /// </summary>
        private bool _hasMore;
        private bool _loadingOlder;
        /// <summary>
        /// Stays false until the first ScrollToEnd runs, so the scroller's starting value of 0
        /// cannot trigger paging before the list reaches the bottom.
        /// </summary>
        private bool _settled;

        /// <summary>
        /// Kept sorted by CreatedAt, oldest first, and capped at 400 entries by Adopt except while
        /// an older page is being adopted.
        /// </summary>
        private readonly List<DirectMessage> _messages = new List<DirectMessage>();
        /// <summary>
        /// Holds server ids only; pending local messages have a null Id and are never entered here.
        /// </summary>
        private readonly HashSet<string> _ids = new HashSet<string>(StringComparer.Ordinal);
        private string _me;
        /// <summary>
        /// Counts sends so preview deliveries can get distinct local ids.
        /// </summary>
        private int _localIds;

        private Label _title;
        private Label _presence;
        private VisualElement _face;

        private VisualElement _listBox;
        private ScrollView _list;
        private Label _empty;
        private Label _older;
        private VisualElement _statusView;
        private Label _statusText;
        private KkButton _retry;
        private ScrollView _chips;
        private VisualElement _composer;
        private VisualElement _locked;
        private TextField _field;
        private Label _counter;
        private KkButton _send;

        /// <summary>
        /// A null fixture means live mode; online may be null when presence is not yet known.
        /// </summary>
        public DirectChatScreen(string peerId, string name, string avatarId, DmFixture fixture = null, bool? online = null)
        {
            _peerId = peerId;
            _name = name;
            _avatar = avatarId;
            _fixture = fixture;
            _online = online;
        }

        /// <summary>
        /// Fluent setters for the caller to run before Build; a PlayingKey takes precedence over
        /// the game when the presence label is painted.
        /// </summary>
        public DirectChatScreen Playing(PlayingGame game) { _playing = game; return this; }
        public DirectChatScreen PlayingKey(string key) { _playingKey = key; return this; }

        public override void Build()
        {
            var header = Header("friends_hub.title");
            BuildHeader(header);

            // The status panel shares the list's top edge but is taller, covering the list, chips
            // and composer while not Ready.
            _statusView = KkUi.Glass(18f) as VisualElement;
            KkUi.Place(_statusView, X, ListY, W, 310f, 844f);
            _statusView.style.alignItems = Align.Center;
            _statusView.style.justifyContent = Justify.Center;
            _statusText = SocialUi.Status("", 600f, 60f);
            _statusText.style.fontSize = 15f;
            _statusView.Add(_statusText);
            // Retry reloads the first page; PaintState shows this button only in the Unreachable
            // state.
            _retry = new KkButton(T("friends_hub.dm.retry"), () => LoadPage(), kind: ButtonStyle.Success,
                width: 160f, height: 40f, radius: 14f, fontSize: 13f, font: KkFont.BodyBold);
            _retry.style.marginTop = 12f;
            _statusView.Add(_retry);
            Root.Add(_statusView);

            _listBox = Kk.Solid(KkColors.GlassDark, 18f, KkColors.GlassStroke);
            KkUi.Place(_listBox, X, ListY, W, ListH, 844f);
            _list = SocialUi.List(0f, 0f, W, ListH, W);
            var content = _list.contentContainer;
            content.style.paddingLeft = 12f;
            content.style.paddingRight = 12f;
            content.style.paddingTop = 8f;
            content.style.paddingBottom = 8f;
            // Every scroll movement goes to OnScroll, which decides when to fetch older messages.
            _list.verticalScroller.valueChanged += OnScroll;
            _listBox.Add(_list);
            // The empty label and the "older" label are siblings of the scroll view, so they
            // overlay the list instead of scrolling with it.
            _empty = SocialUi.Status(T("friends_hub.dm.empty"), W, ListH);
            _empty.style.fontSize = 14f;
            Kk.Abs(_empty, 0f, 0f, W, ListH);
            _listBox.Add(_empty);
            _older = Kk.Text(T("friends_hub.dm.older"), 11f, KkFont.BodyBold, KkColors.TextSecondary);
            Kk.Abs(_older, 0f, 4f, W, 18f);
            _listBox.Add(_older);
            Root.Add(_listBox);

            BuildChips();
            BuildComposer();

            // The local user's id decides which bubbles count as mine, so it must be set before
            // any message is adopted or drawn.
            _me = _fixture != null ? _fixture.Me : Session.UserId;
            // Preview data is adopted synchronously and marked Ready. Without the API the state is
            // SignedOut. Otherwise it stays Loading until OnEnter starts LoadPage.
            if (_fixture != null)
            {
                _friend = _fixture.Friend;
                foreach (var message in _fixture.Messages) Adopt(message);
                _state = Load.Ready;
            }
            else if (!SocialApi.Available)
            {
                _state = Load.SignedOut;
            }

            PaintState();
            Rebuild();
            // Live subscriptions stay active until OnDispose removes exactly these four handlers.
            FriendsLive.MessageArrived += OnLive;
            FriendsLive.PresenceChanged += OnPresence;
            FriendsLive.ActivityChanged += OnActivity;
            FriendsLive.ReadUpTo += OnRead;
        }

        protected override void OnDispose()
        {
            FriendsLive.MessageArrived -= OnLive;
            FriendsLive.PresenceChanged -= OnPresence;
            FriendsLive.ActivityChanged -= OnActivity;
            FriendsLive.ReadUpTo -= OnRead;
            // Clears the open conversation only if it still points at this peer, so a value set by
            // another screen is not erased.
            if (FriendsLive.OpenConversation == _peerId) FriendsLive.OpenConversation = null;
        }

        public override void OnReconnected()
        {
            // After a reconnect the first page is fetched again, so messages pushed while offline
            // are picked up.
            if (_fixture == null && SocialApi.Available) LoadPage();
        }

        public override void OnEnter()
        {
            EnterHeader(0f);
            // Animates whichever panel PaintState made visible: the list when Ready, the status
            // panel otherwise.
            KkMotion.Rise(_state == Load.Ready ? _listBox : _statusView, 0.08f);
            KkMotion.Rise(_chips, 0.14f, rise: 12f);
            KkMotion.Rise(_composer, 0.18f, rise: 12f);
            // Marks this peer's conversation as the open one in FriendsLive while the screen is in
            // front.
            FriendsLive.OpenConversation = _peerId;
            if (_fixture == null && SocialApi.Available)
            {
                LoadPage();
                LoadPeer();
            }
            else
            {
                // Preview and signed-out screens have nothing to fetch, so they only scroll the
                // already-built list to its end.
                ScrollToEnd();
            }
        }

        public override void OnResume() => FriendsLive.OpenConversation = _peerId;
        /// <summary>
        /// Same guard as OnDispose: only clears the value if it still names this peer.
        /// </summary>
        public override void OnPause() { if (FriendsLive.OpenConversation == _peerId) FriendsLive.OpenConversation = null; }

        // ----- header --------------------------------------------------- //

        private void BuildHeader(KkHeader header)
        {
            _title = header.Title;
            _title.text = SocialUi.PlayerName(_name);
            header.TitleBox(660f, 0f);
            _title.style.fontSize = 20f;
            // The title box is limited to 660 wide, and long names are fitted down from the 20
            // size toward 11.
            Kk.Fit(_title, 11f);
            _presence = Kk.Text("", 11f, KkFont.BodyBold, KkColors.TextSecondary, TextAnchor.MiddleRight);
            KkUi.Place(_presence, 300f, 27f, 360f, 16f, W);
            header.Add(_presence);

            // The avatar gets the initial online flag; OnPresence and OnLive later recolor its
            // second child directly.
            _face = SocialUi.Avatar(_avatar, 38f, _online);
            KkUi.Place(_face, 668f, 3f, 38f, 38f, W);
            Kk.Tap(_face, OpenCard);
            header.Add(_face);
            PaintPresence();

            header.Trailing.Add(new KkIconButton("menu", 18f, OpenMenu));
            header.Trailing.Add(KkUi.Gap(8f));
            var invite = HubLook.Pill(T("friends_hub.dm.invite"), "cards", Invite);
            invite.style.marginTop = 4f;
            header.Trailing.Add(invite);
        }

        private void PaintPresence()
        {
            // Unknown presence shows nothing rather than guessing offline.
            if (_online == null) { _presence.text = ""; return; }
            // Only an online peer can show an activity key. An explicit _playingKey wins over one
            // derived from _playing, and a null from both falls back to the plain online text.
            var key = _online.Value ? (_playingKey ?? FriendPlaying.ChatHeaderKey(_playing)) : null;
            _presence.text = T(key ?? (_online.Value ? "friends_hub.dm.online" : "friends_hub.dm.offline"));
            _presence.style.color = _online.Value ? (StyleColor)HubLook.Mint : (StyleColor)KkColors.TextSecondary;
        }

        // ----- chips & composer ------------------------------------------ //

        private void BuildChips()
        {
            _chips = new ScrollView(ScrollViewMode.Horizontal);
            KkUi.Place(_chips, X, ChipsY, W, 32f, 844f);
            _chips.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            _chips.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            _chips.touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped;
            var content = _chips.contentContainer;
            // Right-to-left languages reverse the chip row, so the first quick key stays at the
            // reading start.
            content.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            foreach (var key in HubConfig.QuickKeys)
            {
                var reply = T("friends_hub.quick." + key);
                var chip = Kk.Solid(KkColors.WithAlpha(HubLook.Emerald, 0.16f), 14f, KkColors.WithAlpha(HubLook.Online, 0.4f));
                chip.style.height = 28f;
                chip.style.paddingLeft = 12f;
                chip.style.paddingRight = 12f;
                chip.style.marginLeft = 3f;
                chip.style.marginRight = 3f;
                chip.style.justifyContent = Justify.Center;
                chip.style.flexShrink = 0f;
                chip.Add(Kk.Text(reply, 12f, KkFont.BodyBold, HubLook.Mint));
                // The chip sends its own reply text directly, bypassing the composer field, so
                // anything typed in the field is kept.
                Kk.Tap(chip, () => Send(reply), Cue.Confirm);
                content.Add(chip);
            }
            Root.Add(_chips);
        }

        private void BuildComposer()
        {
            _composer = Kk.Solid(KkColors.GlassFillStrong, 16f, KkColors.GlassStroke);
            // The composer and the locked bar occupy the same rectangle; PaintState shows exactly
            // one of them once Ready.
            KkUi.Place(_composer, X, ComposerY, W, 48f, 844f);
            KkUi.FigmaRow(_composer);
            _composer.style.alignItems = Align.Center;
            _composer.style.paddingLeft = 4f;
            _composer.style.paddingRight = 14f;

            _send = new KkButton(T("friends_hub.dm.send"), () => Send(_field.value), kind: ButtonStyle.Primary,
                width: 96f, height: 38f, radius: 13f, fontSize: 13f, font: KkFont.BodyBlack);
            // Disabled until Changed sees non-blank text.
            _send.Enabled = false;
            _composer.Add(_send);
            _composer.Add(KkUi.Gap(8f));
            _counter = Kk.Text(T("friends_hub.dm.counter", 0, ChatConfig.MaxLength), 11f, KkFont.BodyBold, KkColors.TextSecondary);
            // Forced left-to-right so the numeric counter reads the same in right-to-left
            // languages.
            _counter.languageDirection = LanguageDirection.LTR;
            _counter.style.width = 56f;
            _composer.Add(_counter);
            _composer.Add(KkUi.Gap(10f));
            // Same 300-character limit that Changed colors against and Send enforces.
            _field = new TextField { maxLength = ChatConfig.MaxLength };
            _field.textEdition.placeholder = T("friends_hub.dm.hint");
            _field.textEdition.hidePlaceholderOnFocus = false;
            _field.style.flexGrow = 1f;
            _field.style.height = 44f;
            KkTextInput.StyleInput(_field, 14f, ltr: false);
            _field.RegisterValueChangedCallback(_ => Changed());
            // Registered in the trickle-down phase so the handler sees Return before the field
            // itself handles the key; Send then clears the field if its text was sent.
            _field.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) Send(_field.value);
            }, TrickleDown.TrickleDown);
            _composer.Add(_field);
            Root.Add(_composer);

            _locked = Kk.Solid(KkColors.GlassFill, 16f, KkColors.GlassStroke);
            KkUi.Place(_locked, X, ComposerY, W, 48f, 844f);
            KkUi.FigmaRow(_locked);
            _locked.style.alignItems = Align.Center;
            _locked.style.justifyContent = Justify.SpaceBetween;
            _locked.style.paddingLeft = 6f;
            _locked.style.paddingRight = 16f;
            _locked.Add(new KkButton(T("friends_hub.dm.add_back"), AddBack, kind: ButtonStyle.Primary,
                width: 110f, height: 36f, radius: 12f, fontSize: 13f, font: KkFont.BodyBlack));
            _locked.Add(Kk.Text(T("friends_hub.dm.ex_friend"), 13f, KkFont.BodyBold, KkColors.TextSecondary, TextAnchor.MiddleRight));
            Root.Add(_locked);
        }

        /// <summary>
        /// Recomputes the counter and send button on every edit. For example, 300 characters turn
        /// the counter coral, and text of only spaces gives length 3 but a trimmed length of 0, so
        /// sending stays disabled.
        /// </summary>
        private void Changed()
        {
            var length = (_field.value ?? "").Length;
            _counter.text = T("friends_hub.dm.counter", length, ChatConfig.MaxLength);
            _counter.style.color = length >= ChatConfig.MaxLength ? (StyleColor)KkColors.Coral : (StyleColor)KkColors.TextSecondary;
            _send.Enabled = length > 0 && (_field.value ?? "").Trim().Length > 0;
        }

        // ----- loading & reading state ------------------------------------ //

        private async void LoadPage()
        {
            if (_fixture != null) return;
            if (!SocialApi.Available) { _state = Load.SignedOut; PaintState(); return; }
            _state = Load.Loading;
            PaintState();
            try
            {
                var page = await HubApi.Messages(_peerId);
                // The screen may have closed during the await, and its elements must not be
                // touched after that.
                if (!Alive) return;
                if (!page.Ok)
                {
                    // A BLOCKED reply is still treated as Ready, with the locked bar in place of
                    // the composer. Any other failure stops here on the sign-in or unreachable
                    // status, and the retry button shows only for unreachable.
                    if (page.Key == "BLOCKED") { _state = Load.Ready; _friend = false; }
                    else { _state = page.Failure == ApiFailure.Unauthorized ? Load.SignedOut : Load.Unreachable; PaintState(); return; }
                }
                else
                {
                    // Both collections are cleared together so _ids keeps matching _messages; a
                    // reload after a reconnect therefore drops local pending bubbles too.
                    _messages.Clear();
                    _ids.Clear();
                    foreach (var message in page.Value) Adopt(message);
                    // A page of 40 or more is taken as full. For example, 40 sets _hasMore true
                    // and 39 sets it false, which stops OnScroll from paging.
                    _hasMore = page.Value.Count >= 40;
                    _state = Load.Ready;
                }
                PaintState();
                Rebuild();
                KkMotion.Rise(_listBox, 0f, rise: 12f);
                ScrollToEnd();
                MarkRead();
            }
            catch (Exception ex) { Debug.LogWarning("[DM] " + ex.Message); }
        }

        /// <summary>
        /// Refreshes relation, name and avatar from the player card. The relation can lock or
        /// unlock the composer through PaintState, while the avatar is only filled in when none was
        /// given.
        /// </summary>
        private async void LoadPeer()
        {
            try
            {
                var card = await SocialApi.Card(_peerId);
                if (!Alive || !card.Ok) return;
                _friend = card.Value.Relation == Relation.Friend;
                if (string.IsNullOrEmpty(_name) || _name != card.Value.Name)
                {
                    _name = card.Value.Name;
                    _title.text = SocialUi.PlayerName(_name);
                }
                if (string.IsNullOrEmpty(_avatar) && !string.IsNullOrEmpty(card.Value.AvatarId))
                {
                    _avatar = card.Value.AvatarId;
                    // Paints the first child of the avatar element, leaving the presence dot at
                    // index 1 untouched.
                    AvatarImages.Paint(_face[0], _avatar);
                }
                PaintState();
            }
            catch (Exception ex) { Debug.LogWarning("[DM] card: " + ex.Message); }
        }

        /// <summary>
        /// Counts unread peer messages first so a conversation with nothing unread makes no calls.
        /// It then stamps them read locally, reports the count to FriendsLive, and only then asks
        /// the server.
        /// </summary>
        private async void MarkRead()
        {
            if (_fixture != null) return;
            var unread = 0;
            foreach (var message in _messages)
                if (message.SenderId == _peerId && message.ReadAt == null) unread++;
            if (unread == 0) return;
            foreach (var message in _messages)
                if (message.SenderId == _peerId && message.ReadAt == null) message.ReadAt = DateTime.Now;
            FriendsLive.ReadConversation(unread);
            try { await HubApi.MarkRead(_peerId); }
            catch (Exception ex) { Debug.LogWarning("[DM] read: " + ex.Message); }
        }

        // ----- paging ------------------------------------------------------ //

        private void OnScroll(float value)
        {
            // Paging starts only after the first scroll to the end, when within 30 of the top,
            // while more pages may exist and no older load is running. It also needs live data
            // with at least one message, because the oldest message anchors the next request.
            if (!_settled || value >= 30f || !_hasMore || _loadingOlder) return;
            if (_state != Load.Ready || _messages.Count == 0 || _fixture != null) return;
            LoadOlder();
        }

        /// <summary>
        /// Fetches the page before the oldest confirmed message and keeps the view still while rows
        /// are inserted above it.
        /// </summary>
        private async void LoadOlder()
        {
            _loadingOlder = true;
            Kk.Show(_older, true);
            try
            {
                string before = null;
                // The list is oldest first, so the first message that is neither pending nor
                // failed is the oldest one with a server id; its id marks where the older page
                // should end.
                foreach (var message in _messages)
                    if (!message.Pending && !message.Failed) { before = message.Id; break; }
                // Returning here still runs the finally block, which resets the loading flag and
                // the label.
                if (before == null) return;
                var page = await HubApi.Messages(_peerId, before);
                if (!Alive) return;
                // NotFound ends paging for good. Other failures keep _hasMore, so the next scroll
                // near the top tries again.
                if (!page.Ok) { if (page.Failure == ApiFailure.NotFound) _hasMore = false; return; }
                _hasMore = page.Value.Count >= 40;
                // Height and offset are captured before Rebuild so the growth can be measured once
                // layout runs.
                var heightBefore = _list.contentContainer.layout.height;
                var offsetBefore = _list.scrollOffset;
                foreach (var message in page.Value) Adopt(message);
                Rebuild();
                // The handler removes itself on the first geometry change and shifts the offset by
                // the added height. For example, a height of 1000 and offset 20 that grow to 1600
                // give a new offset of 620, keeping the same message in view.
                _list.contentContainer.RegisterCallback<GeometryChangedEvent>(OnGrow);
                void OnGrow(GeometryChangedEvent _)
                {
                    _list.contentContainer.UnregisterCallback<GeometryChangedEvent>(OnGrow);
                    _list.scrollOffset = new Vector2(0f, offsetBefore.y + (_list.contentContainer.layout.height - heightBefore));
                }
            }
            catch (Exception ex) { Debug.LogWarning("[DM] older: " + ex.Message); }
            finally { _loadingOlder = false; Kk.Show(_older, false); }
        }

        // ----- live -------------------------------------------------------- //

        private void OnPresence(string userId, bool online, DateTime? _)
        {
            // Repeats of the current state are ignored, and going offline also clears any activity
            // so the header falls back to the offline text.
            if (!Alive || userId != _peerId || _online == online) return;
            _online = online;
            if (!online) { _playing = PlayingGame.Unknown; _playingKey = null; }
            PaintPresence();
            // The second child of the avatar is recolored only when it exists.
            if (_face != null && _face.childCount > 1)
                _face[1].style.backgroundColor = online ? (StyleColor)KkColors.StateSuccess : (StyleColor)KkColors.TextSecondary;
        }

        /// <summary>
        /// Activity pushes carry only a user id, so the friend list is fetched again to find this
        /// peer's current activity key.
        /// </summary>
        private async void OnActivity(string userId)
        {
            if (!Alive || userId != _peerId || _fixture != null || !SocialApi.Available) return;
            try
            {
                var list = await SocialApi.Friends();
                if (!Alive || !list.Ok) return;
                var friend = list.Value.Find(entry => entry.UserId == _peerId);
                if (friend == null) return;
                _online = friend.Online;
                // The fetched key replaces the game, so PaintPresence uses _playingKey from here
                // on.
                _playing = PlayingGame.Unknown;
                _playingKey = FriendPlaying.ChatHeaderKeyOf(friend);
                PaintPresence();
            }
            catch (Exception ex) { Debug.LogWarning("[DM] activity: " + ex.Message); }
        }

        private void OnLive(DirectMessage m)
        {
            // Ignores messages whose peer, seen from the local user, is not this screen's peer.
            if (!Alive || m.PeerOf(_me) != _peerId) return;
            // A message from the peer proves they are online, even if no presence event has
            // arrived yet.
            if (m.SenderId == _peerId && _online != true)
            {
                _online = true;
                PaintPresence();
                if (_face.childCount > 1) _face[1].style.backgroundColor = KkColors.StateSuccess;
            }
            // Messages already adopted by id, such as one Deliver already placed, are dropped
            // here, but the presence update above still applies.
            if (_ids.Contains(m.Id)) return;
            if (m.SenderId == _me)
            {
                // The push echo of the local user's own send replaces the first pending bubble
                // with the same text, so the message does not appear twice.
                var echoed = _messages.Find(x => x.Pending && x.Text == m.Text);
                if (echoed != null) _messages.Remove(echoed);
            }
            // Read before Adopt and Rebuild grow the content, so it reflects where the reader was.
            // Only readers near the bottom, or the sender themselves, are scrolled down.
            var nearEnd = NearEnd();
            Adopt(m);
            Rebuild();
            if (m.SenderId == _peerId)
            {
                Feedback.Play(Cue.Notice);
                MarkRead();
            }
            if (nearEnd || m.SenderId == _me) ScrollToEnd();
        }

        private void OnRead(string reader, DateTime until)
        {
            // Applies the peer's read receipt to the local user's unread messages created up to
            // two seconds after the receipt time. For example, a receipt at 12:00:00 also covers a
            // message stamped 12:00:01.
            if (!Alive || reader != _peerId) return;
            var changed = false;
            foreach (var message in _messages)
                if (message.SenderId == _me && message.ReadAt == null && message.CreatedAt <= until.AddSeconds(2))
                { message.ReadAt = until; changed = true; }
            if (changed) Rebuild();
        }

        // ----- rendering --------------------------------------------------- //

        private void Adopt(DirectMessage m)
        {
            // A duplicate server id is skipped, while pending messages with a null Id are always
            // added.
            if (m.Id != null && !_ids.Add(m.Id)) return;
            _messages.Add(m);
            // The whole list is sorted again on every adopt, so adoption order never affects
            // display order.
            _messages.Sort((a, b) => a.CreatedAt.CompareTo(b.CreatedAt));
            // Outside older paging, trims from the oldest end down to 400, freeing each dropped id
            // so it could be adopted again. For example, the 401st message drops index 0.
            while (_messages.Count > 400 && !_loadingOlder)
            {
                var dropped = _messages[0];
                if (dropped.Id != null) _ids.Remove(dropped.Id);
                _messages.RemoveAt(0);
            }
        }

        private bool NearEnd()
        {
            var scroller = _list.verticalScroller;
            // True when within 40 of the bottom of the scroll range.
            return scroller.highValue - scroller.value < 40f;
        }

        private void ScrollToEnd()
        {
            // Deferred by 60 ms so layout has measured the new content height; setting _settled
            // here is what first allows paging in OnScroll.
            _list.schedule.Execute(() =>
            {
                _list.scrollOffset = new Vector2(0f, Mathf.Max(0f, _list.contentContainer.layout.height));
                _settled = true;
            }).StartingIn(60);
        }

        /// <summary>
        /// The list box and the status panel get opposite flags. Chips and composer need Ready and
        /// a friend, the locked bar needs Ready and a non-friend, and only Unreachable gets the
        /// retry button.
        /// </summary>
        private void PaintState()
        {
            var ready = _state == Load.Ready;
            Kk.Show(_statusView, !ready);
            Kk.Show(_listBox, ready);
            Kk.Show(_chips, ready && _friend);
            Kk.Show(_composer, ready && _friend);
            Kk.Show(_locked, ready && !_friend);
            // The older-messages label is reset on every repaint; LoadOlder turns it on again
            // while a fetch is running.
            Kk.Show(_older, false);
            _statusText.text = T(_state == Load.SignedOut ? "friends_hub.dm.sign_in"
                : (_state == Load.Unreachable ? "friends_hub.dm.unreachable" : "friends_hub.dm.loading"));
            Kk.Show(_retry, _state == Load.Unreachable);
        }

        /// <summary>
        /// Rebuilds every row from scratch, inserting a day separator whenever the calendar date
        /// changes between neighbouring messages.
        /// </summary>
        private void Rebuild()
        {
            var content = _list.contentContainer;
            content.Clear();
            DateTime? day = null;
            DirectMessage lastMine = null;
            // Because the list is oldest first, the last match is the newest confirmed own
            // message, and only that bubble gets the sent or read receipt.
            foreach (var message in _messages)
                if (message.SenderId == _me && !message.Pending && !message.Failed) lastMine = message;
            foreach (var message in _messages)
            {
                if (day == null || day.Value != message.CreatedAt.Date)
                {
                    day = message.CreatedAt.Date;
                    content.Add(DayLine(message.CreatedAt));
                }
                content.Add(Bubble(message, ReferenceEquals(message, lastMine)));
            }
            Kk.Show(_empty, _messages.Count == 0);
        }

        private VisualElement DayLine(DateTime at)
        {
            var today = DateTime.Now.Date;
            // Today and yesterday get named labels; older days use day/month/year without zero
            // padding, whatever the culture.
            var label = at.Date == today ? T("friends_hub.dm.today")
                : (at.Date == today.AddDays(-1) ? T("friends_hub.dm.yesterday") : at.ToString("d/M/yyyy", CultureInfo.InvariantCulture));
            var wrap = Kk.Box("day");
            wrap.style.flexShrink = 0f;
            wrap.style.alignItems = Align.Center;
            wrap.style.marginTop = 4f;
            wrap.style.marginBottom = 4f;
            var pill = Kk.Solid(KkColors.GlassFill, 10f, KkColors.GlassStroke);
            pill.style.height = 20f;
            pill.style.paddingLeft = 10f;
            pill.style.paddingRight = 10f;
            pill.style.justifyContent = Justify.Center;
            var text = Kk.Text(label, 10f, KkFont.BodyBold, KkColors.TextSecondary);
            text.languageDirection = LanguageDirection.LTR;
            pill.Add(text);
            wrap.Add(pill);
            return wrap;
        }

        private VisualElement Bubble(DirectMessage m, bool lastMine)
        {
            var mine = m.SenderId == _me;
            var line = Kk.Box("line");
            line.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            // Own messages align to the end of the row and the peer's to the start, while the row
            // direction itself follows the language direction.
            line.style.justifyContent = mine ? Justify.FlexEnd : Justify.FlexStart;
            line.style.alignItems = Align.FlexEnd;
            line.style.paddingTop = 3f;
            line.style.paddingBottom = 3f;
            line.style.flexShrink = 0f;

            // Own messages are coral, or danger red once failed; the peer's are emerald.
            var fill = mine
                ? (m.Failed ? KkColors.WithAlpha(KkColors.StateDanger, 0.18f) : KkColors.WithAlpha(KkColors.Coral, 0.2f))
                : KkColors.WithAlpha(HubLook.Emerald, 0.18f);
            var stroke = mine
                ? (m.Failed ? KkColors.StateDanger : KkColors.WithAlpha(KkColors.Coral, 0.7f))
                : KkColors.WithAlpha(HubLook.Online, 0.35f);
            var bubble = Kk.Solid(fill, 14f, stroke);
            bubble.style.maxWidth = 500f;
            bubble.style.flexShrink = 1f;
            bubble.style.paddingLeft = 11f;
            bubble.style.paddingRight = 11f;
            bubble.style.paddingTop = 6f;
            bubble.style.paddingBottom = 5f;
            bubble.style.alignItems = Loc.IsRtl ? Align.FlexEnd : Align.FlexStart;
            // Pending bubbles are dimmed until Deliver confirms or fails them.
            if (m.Pending) bubble.style.opacity = 0.6f;
            var text = Kk.Text(m.Text, 14f, KkFont.BodyMedium, KkColors.TextPrimary, TextAnchor.UpperRight, wrap: true);
            text.languageDirection = Loc.IsRtl ? LanguageDirection.RTL : LanguageDirection.LTR;
            bubble.Add(text);

            var meta = Kk.Box("meta");
            meta.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            meta.style.alignItems = Align.Center;
            meta.style.marginTop = 2f;
            var stamp = Kk.Text(m.CreatedAt.ToString("HH:mm", CultureInfo.InvariantCulture), 9.5f, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.MiddleRight);
            stamp.languageDirection = LanguageDirection.LTR;
            meta.Add(stamp);
            if (mine)
            {
                string receipt = null;
                Color receiptColor = KkColors.TextSecondary;
                // Receipt priority is failed, then sending, then read or sent; the read or sent
                // marker shows only on the newest confirmed own bubble.
                if (m.Failed) { receipt = T("friends_hub.dm.failed"); receiptColor = KkColors.CoralLight; }
                else if (m.Pending) receipt = T("friends_hub.dm.sending");
                else if (lastMine)
                {
                    var seen = m.ReadAt != null;
                    receipt = (seen ? "✓✓ " : "✓ ") + T(seen ? "friends_hub.dm.read" : "friends_hub.dm.sent");
                    receiptColor = seen ? HubLook.Mint : KkColors.TextSecondary;
                }
                if (receipt != null)
                {
                    meta.Add(KkUi.Gap(6f));
                    meta.Add(Kk.Text(receipt, 9.5f, KkFont.BodyBold, receiptColor, TextAnchor.MiddleRight));
                }
            }
            bubble.Add(meta);
            // Only failed own bubbles take a tap, which resends them; only the peer's bubbles open
            // the long-press actions.
            if (mine && m.Failed) Kk.Tap(bubble, () => Retry(m));
            if (!mine) SocialUi.LongPress(bubble, () => OpenLine(m));
            line.Add(bubble);
            return line;
        }

        // ----- send -------------------------------------------------------- //

        private void Send(string raw)
        {
            // Trimmed text must be non-empty and at most 300 characters, and sending needs a
            // Ready, friended screen.
            var text = (raw ?? "").Trim();
            if (_state != Load.Ready || !_friend || text.Length == 0 || text.Length > ChatConfig.MaxLength) return;
            // The field is cleared only when the text came from it, so a chip reply leaves any
            // typed draft in place.
            if (raw == _field.value) _field.value = "";
            // The pending copy has no Id, so Adopt does not track it in _ids until Deliver
            // replaces it with the server message.
            var m = new DirectMessage
            {
                Id = null,
                SenderId = _me,
                RecipientId = _peerId,
                Text = text,
                CreatedAt = DateTime.Now,
                Pending = true,
            };
            _localIds++;
            Adopt(m);
            Rebuild();
            ScrollToEnd();
            Deliver(m);
        }

        private void Retry(DirectMessage m)
        {
            if (!m.Failed) return;
            m.Failed = false;
            m.Pending = true;
            // The fresh timestamp does not reorder the bubble by itself, because Rebuild does not
            // sort; the order changes at the next Adopt.
            m.CreatedAt = DateTime.Now;
            Rebuild();
            Deliver(m);
        }

        private async void Deliver(DirectMessage m)
        {
            // Preview delivery succeeds at once with a local id built from the send counter.
            if (_fixture != null)
            {
                m.Pending = false;
                m.Id = "local-" + _localIds;
                _ids.Add(m.Id);
                Feedback.Play(Cue.Confirm);
                Rebuild();
                return;
            }
            try
            {
                var result = await HubApi.Send(_peerId, m.Text);
                if (!Alive) return;
                if (result.Ok)
                {
                    Feedback.Play(Cue.Confirm);
                    // The pending copy is swapped for the server message, unless that id was
                    // already adopted from a push echo.
                    _messages.Remove(m);
                    if (!_ids.Contains(result.Value.Id)) Adopt(result.Value);
                    Rebuild();
                    return;
                }
                m.Pending = false;
                m.Failed = true;
                Feedback.Play(Cue.InvalidInput);
                // These keys mean the friendship is gone, so the composer is replaced with the
                // add-back bar as well as the toast.
                if (result.Key == "NOT_FRIENDS" || result.Key == "BLOCKED") { _friend = false; PaintState(); }
                KkToast.Show(Root, T(SendError(result)), 270f);
                Rebuild();
            }
            catch (Exception ex)
            {
                // Thrown sends are marked failed without a toast or sound, so the bubble can still
                // be tapped to retry.
                m.Pending = false;
                m.Failed = true;
                Debug.LogWarning("[DM] send: " + ex.Message);
                if (Alive) Rebuild();
            }
        }

        /// <summary>
        /// Specific server keys take precedence over the general failure category, and anything
        /// unmatched maps to the generic failure text.
        /// </summary>
        private static string SendError(Res<DirectMessage> r)
        {
            if (r.Key == "TEXT_OFFENSIVE") return "r22chat.offensive";
            if (r.Key == "NOT_FRIENDS") return "friends_hub.dm.ex_friend";
            if (r.Key == "BLOCKED") return "friends_hub.dm.blocked";
            switch (r.Failure)
            {
                case ApiFailure.RateLimited: return "friends_hub.dm.rate_limited";
                case ApiFailure.Validation: return "friends_hub.dm.text_invalid";
                case ApiFailure.Forbidden: return "friends_hub.dm.forbidden";
                case ApiFailure.Unauthorized: return "friends_hub.dm.sign_in";
                case ApiFailure.Offline:
                case ApiFailure.Server: return "friends_hub.dm.unreachable";
            }
            return "friends_hub.failed";
        }

        // ----- actions ----------------------------------------------------- //

        private void Invite() => Router.Open(new InvitePlaySheet(_peerId, _name, _avatar, _fixture?.Room, _fixture != null));

        private void OpenCard()
        {
            // Preview builds a card from local fields and opens it in preview mode without any
            // request.
            if (_fixture != null)
            {
                Router.Open(new PlayerCardSheet(_peerId,
                    new PlayerCard { UserId = _peerId, Name = _name, AvatarId = _avatar, Level = 9, Relation = _friend ? Relation.Friend : Relation.None },
                    changed: null, fixture: true));
                return;
            }
            // In live mode, changes made on the card reload the peer, and a failed open only plays
            // the error cue.
            if (!PlayerCardSheet.Show(Router, _peerId, changed: () => LoadPeer())) Feedback.Play(Cue.InvalidInput);
        }

        private void OpenMenu()
        {
            Router.Open(new DmActionsSheet(_name, null, OpenCard, () => Report(null), Block, false));
        }

        private void OpenLine(DirectMessage m)
        {
            // The per-message menu's first action copies the text to the clipboard, where the
            // header menu's first action opens the player card.
            Router.Open(new DmActionsSheet(_name, m.Text,
                () => { GUIUtility.systemCopyBuffer = m.Text; Toast(T("friends_hub.dm.copied")); },
                () => Report(m), Block, true));
        }

        private void Report(DirectMessage m)
        {
            // A message report carries that message's id; the header menu passes null, which files
            // a profile report instead.
            Router.Open(new ReportSheet(_peerId, _name, _avatar,
                m != null ? ReportSheet.Kind.DirectMessage : ReportSheet.Kind.Player,
                chatMessageId: m?.Id, fixture: _fixture != null));
        }

        private async void Block()
        {
            // Preview skips the request. In live mode any failure returns early and leaves the
            // friend state unchanged.
            if (_fixture == null)
            {
                try
                {
                    var result = await SocialApi.Block(_peerId);
                    if (!Alive) return;
                    if (!result.Ok) { Toast(T("friends_hub.failed")); return; }
                }
                catch (Exception ex) { Debug.LogWarning("[DM] block: " + ex.Message); return; }
            }
            // Locks the composer locally without waiting for a push, then asks FriendsLive to
            // refresh.
            _friend = false;
            PaintState();
            Toast(T("friends_hub.dm.blocked_done"));
            FriendsLive.Refresh(true);
        }

        private async void AddBack()
        {
            // Preview only shows the sent toast. The live request does not change _friend, so the
            // locked bar stays until a later load or card refresh.
            if (_fixture != null) { Toast(T("progress.friends.request_sent")); return; }
            try
            {
                var result = await SocialApi.RequestByUserId(_peerId);
                if (!Alive) return;
                Feedback.Play(result.Ok ? Cue.Confirm : Cue.InvalidInput);
                Toast(T(result.Ok ? "progress.friends.request_sent" : "friends_hub.failed"));
            }
            catch (Exception ex) { Debug.LogWarning("[DM] add: " + ex.Message); }
        }
    }
}
