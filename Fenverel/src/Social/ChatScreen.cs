/*
 * Runs the social hub's chat channel as a small state machine in which `_status` decides whether
 * the status panel or the list and composer are shown. `Build` lays out the views; in sample mode
 * it fills the feed from the fixture and goes straight to Ready. Otherwise `OnEnter` and
 * `OnReconnected` call `Load`, which fetches the newest page and the block list, rebuilds the rows
 * and only then starts the live socket. Socket events drive `Arrived`, `RemoveLine` and `Resync`,
 * which all change the shared `_feed` and `_tiles`. Scrolling near the top calls `LoadOlder`, but
 * only after `ScrollToEnd` has first set `_settled`, and `Send` routes the server's echo through
 * `Arrived` like any live line.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using Fenverel.Core.UI;
using Fenverel.Shell;
using Fenverel.Shell.Data;
using Fenverel.Store;
using Fenverel.Tournaments;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social
{
    /// <summary>
    /// The social hub's live text channel. The visible history loads once
    /// over REST and later lines arrive on the chat socket; a resync signal
    /// reconciles the visible state against one REST page. Scrolling up
    /// pages older lines in. Blocked players' lines are hidden on the device.
    /// </summary>
    public sealed class ChatScreen : ShellScreen
    {
        /// <summary>
        /// `PaintStatus` maps each state to a panel; only Ready reveals the list and composer, the
        /// other three show the status text.
        /// </summary>
        private enum Status { Loading, Ready, SignedOut, Unreachable }

        /// <summary>
        /// When set, every network path is skipped, the fixture's lines stand in for the channel
        /// and the local user id becomes "me".
        /// </summary>
        private readonly SocialFixture _fixture;

        private ChatScreen.Status _status = Status.Loading;
        /// <summary>
        /// The ordered source of every rendered row; `Rebuild` regenerates the list from it, and
        /// blocked authors' lines stay in it but are filtered out when drawn.
        /// </summary>
        private readonly ChatFeed _feed = new ChatFeed(ChatConfig.KeepAtMost);
        /// <summary>
        /// Author ids whose lines `Rebuild` and `Arrived` skip; filled on `Load` from the server
        /// and by `Block`, and never emptied here.
        /// </summary>
        private readonly HashSet<string> _blocked = new HashSet<string>();
        /// <summary>
        /// True when the last page came back full at 50 lines, so older ones may exist; a shorter
        /// page or a NotFound cursor turns it off.
        /// </summary>
        private bool _hasMore;
        /// <summary>
        /// Keeps `OnScroll` from starting a second older-page request while one is in flight.
        /// </summary>
        private bool _loadingOlder;
        private bool _sending;
        /// <summary>
        /// Stays false until the first delayed `ScrollToEnd` runs, so the list sitting at the top
        /// right after a load cannot trigger paging; once set it stays true.
        /// </summary>
        private bool _settled;
        /// <summary>
        /// Created once by `Listen` and kept across reloads; only `OnDispose` releases it.
        /// </summary>
        private ChatLive _live;
        /// <summary>
        /// Session user id, or "me" in sample mode; when null, `Mine` treats no line as the
        /// player's own.
        /// </summary>
        private string _me;

        private VisualElement _body;
        private VisualElement _statusView;
        private Label _statusText;
        private KkButton _retry;
        private VisualElement _listBox;
        private ScrollView _list;
        private Label _empty;
        private Label _older;
        /// <summary>
        /// Message id to rendered row, so `RemoveLine` can animate one row out without a rebuild;
        /// `Rebuild` clears it and `Tile` refills it.
        /// </summary>
        private readonly Dictionary<string, VisualElement> _tiles = new Dictionary<string, VisualElement>();

        private VisualElement _composer;
        private TextField _field;
        private Label _counter;
        private KkButton _send;

        public ChatScreen(SocialFixture fixture = null) { _fixture = fixture; }

        public override void Build()
        {
            Header("chat.title");

            _body = Kk.Box("body");
            KkUi.Place(_body, 44f, 62f, 756f, 318f, 844f);
            Root.Add(_body);

            _statusView = KkUi.Glass(18f, null, 1f);
            Kk.Fill(_statusView);
            _statusView.style.alignItems = Align.Center;
            _statusView.style.justifyContent = Justify.Center;
            _statusText = SocialUi.Status("", 600f, 60f);
            _statusText.style.fontSize = 15f;
            _statusView.Add(_statusText);
            // The retry button is shown only in the Unreachable state and simply reruns `Load`.
            _retry = new KkButton(T("chat.retry"), () => Load(), ButtonStyle.Secondary, 150f, 40f, 14f, 13f);
            _retry.style.marginTop = 14f;
            _statusView.Add(_retry);
            _body.Add(_statusView);

            _listBox = Kk.Solid(KkColors.GlassDark, 18f, KkColors.GlassStroke, 1f);
            Kk.Abs(_listBox, 0, 0, 756f, 262f);
            _list = SocialUi.List(0, 0, 756f, 262f, 756f);
            var content = _list.contentContainer;
            content.style.paddingLeft = 12f;
            content.style.paddingRight = 12f;
            content.style.paddingTop = 8f;
            content.style.paddingBottom = 8f;
            // Every scroll movement goes to `OnScroll`, which decides whether to page older lines
            // in.
            _list.verticalScroller.valueChanged += OnScroll;
            _listBox.Add(_list);
            // Overlays the list at the same rect; `Rebuild` shows it when no line is visible,
            // including when every held line is from a blocked author.
            _empty = SocialUi.Status(T("chat.empty"), 756f, 262f);
            _empty.style.fontSize = 13f;
            Kk.Abs(_empty, 0, 0, 756f, 262f);
            _listBox.Add(_empty);
            // The older page's loading hint sits at the top of the list.
            _older = Kk.Text(T("chat.older"), 11f, KkFont.BodyHeavy, KkColors.TextSecondary, align: TextAnchor.MiddleCenter);
            Kk.Abs(_older, 0, 4f, 756f, 18f);
            _listBox.Add(_older);
            _body.Add(_listBox);

            BuildComposer();
            _body.Add(_composer);

            _me = Session.UserId;
            // Sample mode never calls `Load`, so it marks itself Ready here; the real channel
            // stays Loading until `OnEnter` loads it.
            if (_fixture != null)
            {
                _me = "me";
                _feed.Adopt(_fixture.Chat, false);
                _status = Status.Ready;
            }
            else if (!SocialApi.Available) _status = Status.SignedOut;

            // The status panel is painted and the list is built even before any data arrives, so
            // both views start in a consistent state.
            PaintStatus();
            Rebuild();
        }

        private void BuildComposer()
        {
            _composer = Kk.Solid(KkColors.GlassFillStrong, 16f, KkColors.GlassStroke, 1f);
            Kk.Abs(_composer, 0, 270f, 756f, 48f);
            KkUi.FigmaRow(_composer);
            _composer.style.alignItems = Align.Center;
            _composer.style.paddingLeft = 4f;
            _composer.style.paddingRight = 14f;
            _send = new KkButton(T("chat.send"), () => Send(), ButtonStyle.Primary, 96f, 38f, 13f, 13f);
            // Stays disabled until `Changed` sees at least one character.
            _send.Enabled = false;
            _composer.Add(_send);
            _composer.Add(KkUi.Gap(8f, 0f));
            _counter = Kk.Text(T("chat.counter", 0, ChatConfig.MaxLength), 11f, KkFont.BodyHeavy, KkColors.TextSecondary, align: TextAnchor.MiddleCenter);
            // Keeps the count's digits in left-to-right order even under a right-to-left locale.
            _counter.languageDirection = LanguageDirection.LTR;
            _counter.style.width = 56f;
            _composer.Add(_counter);
            _composer.Add(KkUi.Gap(10f, 0f));
            // The 300 cap is shared with the counter in `Changed` and the length check in `Send`.
            _field = new TextField { maxLength = ChatConfig.MaxLength };
            _field.textEdition.placeholder = T("chat.hint");
            _field.textEdition.hidePlaceholderOnFocus = false;
            _field.style.flexGrow = 1f;
            _field.style.height = 44f;
            KkTextInput.StyleInput(_field, 14f);
            _field.RegisterValueChangedCallback(e => Changed());
            // Enter sends.
            _field.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) Send();
            }, TrickleDown.TrickleDown);
            _composer.Add(_field);
        }

        public override void OnReconnected()
        {
            // Reload the feed and the live scope — but never a fixture: a
            // sample channel must not be replaced by real, empty reality.
            if (_fixture == null && SocialApi.Available) Load();
        }

        public override void OnEnter()
        {
            EnterHeader();
            // Animates whichever of the list and the status panel `PaintStatus` left visible.
            KkMotion.Rise(_status == Status.Ready ? _listBox : (VisualElement)_statusView, 0.08f, 18f, 0.34f);
            KkMotion.Rise(_composer, 0.16f, 14f, 0.34f);
            // The real channel reloads on every entry; returning skips the scroll here because a
            // successful `Load` scrolls on its own.
            if (_fixture == null && SocialApi.Available) { Load(); return; }
            ScrollToEnd();
        }

        protected override void OnDispose()
        {
            // After disposal no new socket events are raised; the `Alive` checks in the handlers
            // cover the rest.
            if (_live != null) { _live.Dispose(); _live = null; }
        }

        private async void Load()
        {
            if (_fixture != null) return;
            // Sign-in can lapse between screens, so availability is checked again on each load.
            if (!SocialApi.Available) { _status = Status.SignedOut; PaintStatus(); return; }
            _status = Status.Loading;
            PaintStatus();
            try
            {
                // A null cursor asks for the newest page.
                var page = await SocialApi.ChatPage(null);
                // Each await is followed by an `Alive` check because the screen can be disposed
                // while a request is pending, and its views must not be touched after that.
                if (!Alive) return;
                var blocked = await SocialApi.Blocked();
                if (!Alive) return;
                if (!page.Ok)
                {
                    // 401 is the expected state before the player signs in.
                    _status = page.Failure == ApiFailure.Unauthorized ? Status.SignedOut : Status.Unreachable;
                    PaintStatus();
                    return;
                }
                // A failed block-list fetch is not fatal; those authors' lines simply show.
                if (blocked.Ok) foreach (var b in blocked.Value) _blocked.Add(b.UserId);
                // Clearing before adopting makes a reload replace the feed rather than merge into
                // it.
                _feed.Clear();
                _feed.Adopt(page.Value, false);
                // For example, a full page of 50 keeps paging possible, while a page of 12 means
                // the whole history is already shown.
                _hasMore = page.Value.Count >= ChatConfig.PageSize;
                _status = Status.Ready;
                PaintStatus();
                Rebuild();
                KkMotion.Rise(_listBox, 0f, 12f, 0.34f);
                ScrollToEnd();
                // The socket starts only after the first successful page, and later reloads reuse
                // it because `Listen` returns early when `_live` exists.
                Listen();
            }
            catch (Exception e) { Debug.LogWarning("[Chat] " + e.Message); }
        }

        private void Listen()
        {
            if (_live != null) return;
            _live = new ChatLive();
            _live.Message += m => { if (Alive) Arrived(m); };
            _live.Removed += id => { if (Alive) RemoveLine(id); };
            _live.Resync += () => { if (Alive) Resync(); };
            _live.Start();
        }

        /// <summary>
        /// Live moderation: a line the backend removed leaves the visible feed.
        /// </summary>
        private void RemoveLine(string id)
        {
            // An id the feed does not hold is ignored; a held line from a blocked author has no
            // row, so only the feed changes.
            if (!_feed.Remove(id)) return;
            if (_tiles.TryGetValue(id, out var tile))
            {
                // The row leaves `_tiles` at once but leaves the hierarchy only when the pop-out
                // tween ends, and a `Rebuild` in between clears it either way.
                var close = KkMotion.PopOut(tile, 0.14f);
                close.OnComplete(tile, t => t.RemoveFromHierarchy());
                _tiles.Remove(id);
            }
        }

        /// <summary>
        /// Backend truth over whatever the socket last delivered, after the
        /// socket delivered an invalidation with no concrete messages.
        /// </summary>
        private async void Resync()
        {
            // The channel has to be loaded and real, or there is nothing to reconcile.
            if (_status != Status.Ready || _fixture != null) return;
            try
            {
                var page = await SocialApi.ChatPage(null);
                // Status is checked again because the screen may have left Ready during the
                // request.
                if (!Alive || !page.Ok || _status != Status.Ready) return;
                // Read before `Rebuild`, which changes the content height and would distort the
                // measurement.
                var wasNearEnd = NearEnd();
                // Reconcile, never just Adopt: a line deleted on the first
                // page since the signal must leave the screen, not linger next
                // to newly adopted ones.
                var change = _feed.Reconcile(page.Value, ChatConfig.PageSize);
                if (!change.Any) return;
                // A reset replaces the feed with the fresh page, so paging older lines must be
                // possible again.
                if (change.Reset) _hasMore = true;
                Rebuild();
                var heard = false;
                // The receive cue plays once, and only if at least one added line is from someone
                // else who is not blocked.
                foreach (var m in change.Added)
                {
                    if (!Mine(m) && !_blocked.Contains(m.UserId)) { heard = true; break; }
                }
                if (heard) Feedback.Play(Cue.Notice);
                if (wasNearEnd) ScrollToEnd();
            }
            catch (Exception e) { Debug.LogWarning("[Chat] resync: " + e.Message); }
        }

        /// <summary>
        /// One arriving line, appended at the bottom. A line older than the
        /// newest one shown rebuilds the list rather than land out of order.
        /// </summary>
        private void Arrived(ChatMessage m)
        {
            // The echo from `Send` and the socket's copy of the same line share an id, so
            // whichever comes second is dropped here.
            if (_feed.Contains(m.Id)) return;
            // The previous newest line is taken before adopting, since adopting may replace it.
            var prior = _feed.Newest;
            var wasNearEnd = NearEnd();
            _feed.Adopt(new List<ChatMessage> { m }, false);
            // For example, a line stamped 10:03 arriving after one from 10:05 triggers a full
            // rebuild so it lands in order; that path plays no cue.
            if (prior != null && m.CreatedAt < prior.CreatedAt) Rebuild();
            else if (!_blocked.Contains(m.UserId))
            {
                var line = Tile(m);
                _list.contentContainer.Add(line);
                KkMotion.Rise(line, 0f, 12f, 0.34f);
                Kk.Show(_empty, false);
                if (!Mine(m)) Feedback.Play(Cue.Notice);
            }
            // The player's own lines always scroll to the end; others do only if the reader was
            // already near the bottom.
            if (wasNearEnd || Mine(m)) ScrollToEnd();
        }

        private bool NearEnd()
        {
            var s = _list.verticalScroller;
            // For example, with `highValue` 1200 and `value` 1170 the gap is 30, which counts as
            // near the end.
            return s.highValue - s.value < 40f;
        }

        private void OnScroll(float value)
        {
            // Only a player already reading the feed pages older lines in —
            // never while the screen settles after a load — and only once a
            // real channel has confirmed it has more.
            if (_settled && value < ChatConfig.LoadOlderEdge && _hasMore && !_loadingOlder && _status == Status.Ready
                && _feed.Count > 0 && _fixture == null) LoadOlder();
        }

        private async void LoadOlder()
        {
            _loadingOlder = true;
            Kk.Show(_older, true);
            try
            {
                // The oldest line held is the cursor, so each request fetches the page just before
                // it.
                var page = await SocialApi.ChatPage(_feed.Oldest.Id);
                if (!Alive) return;
                // Reset only after the `Alive` check, or in the catch block, so no second request
                // can overlap this one.
                _loadingOlder = false;
                Kk.Show(_older, false);
                if (!page.Ok)
                {
                    // A stale cursor ends paging older.
                    if (page.Failure == ApiFailure.NotFound) _hasMore = false;
                    return;
                }
                _hasMore = page.Value.Count >= ChatConfig.PageSize;
                // Keep what the player is reading in place: every height added
                // at the top pushes the scroll down by exactly that much,
                // measured once the rebuilt rows have been laid out.
                var before = _list.contentContainer.layout.height;
                var offset = _list.scrollOffset;
                _feed.Adopt(page.Value, true);
                Rebuild();
                // This one-shot handler unregisters itself on the first layout pass. For example,
                // from height 800 and offset 40 to a new height of 1400, the offset becomes 40 +
                // 600 = 640.
                EventCallback<GeometryChangedEvent> restore = null;
                restore = e =>
                {
                    _list.contentContainer.UnregisterCallback(restore, TrickleDown.NoTrickleDown);
                    _list.scrollOffset = new Vector2(0f, offset.y + (_list.contentContainer.layout.height - before));
                };
                _list.contentContainer.RegisterCallback(restore, TrickleDown.NoTrickleDown);
            }
            catch (Exception e)
            {
                _loadingOlder = false;
                Debug.LogWarning("[Chat] older: " + e.Message);
            }
        }

        private void ScrollToEnd()
        {
            // Later, after the rows are laid out — a synchronous scroll
            // happens before height is known and never moves.
            _list.schedule.Execute(() =>
            {
                // The target is the full content height, which is zero before layout; `Max` keeps
                // it non-negative.
                _list.scrollOffset = new Vector2(0f, Mathf.Max(0f, _list.contentContainer.layout.height));
                // This is the only place paging becomes possible, after the first end scroll has
                // landed.
                _settled = true;
            }).StartingIn(60);
        }

        private void PaintStatus()
        {
            var ready = _status == Status.Ready;
            Kk.Show(_statusView, !ready);
            Kk.Show(_listBox, ready);
            Kk.Show(_composer, ready);
            // The older-page hint is hidden on every repaint, so a state change never leaves it
            // showing.
            Kk.Show(_older, false);
            // Ready falls through to the loading text, but the panel is hidden in that state
            // anyway.
            _statusText.text = T(_status == Status.SignedOut ? "chat.sign_in"
                : _status == Status.Unreachable ? "chat.unreachable" : "chat.loading");
            Kk.Show(_retry, _status == Status.Unreachable);
        }

        private bool Mine(ChatMessage m) { return _me != null && m.UserId == _me; }

        private void Rebuild()
        {
            var content = _list.contentContainer;
            // Rows and the id map are cleared together so `_tiles` never points at detached rows.
            content.Clear();
            _tiles.Clear();
            var any = false;
            foreach (var m in _feed.Lines)
            {
                if (_blocked.Contains(m.UserId)) continue;
                content.Add(Tile(m));
                any = true;
            }
            Kk.Show(_empty, !any);
        }

        /// <summary>
        /// One line: the author's avatar, then a bubble with the name, badges,
        /// level and time above the text. Tapping the avatar or the name opens
        /// the card; a long press opens the actions menu. The player's own
        /// lines carry neither.
        /// </summary>
        private VisualElement Tile(ChatMessage m)
        {
            var mine = Mine(m);
            var line = Kk.Box("line");
            // Right-to-left locales flip the row so the avatar sits on the reading side.
            line.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            // The player's own lines are pushed to the far end of the row.
            line.style.justifyContent = mine ? Justify.FlexEnd : Justify.FlexStart;
            line.style.alignItems = Align.FlexStart;
            line.style.paddingTop = 4f;
            line.style.paddingBottom = 4f;
            line.style.flexShrink = 0; // without this the column squeezes rows
            // These are the bubble's maximum width and its horizontal padding.
            const float bubb = 520f;
            const float att = 10f;
            // Only other people's lines get an avatar, which opens their card when tapped.
            if (!mine)
            {
                var frame = SocialUi.Avatar(m.AvatarId, 32f);
                Kk.Tap(frame, () => OpenProfile(m));
                line.Add(frame);
                line.Add(KkUi.Gap(8f, 0f));
            }
            var body = Kk.Solid(
                mine ? KkColors.WithAlpha(KkColors.Coral, 0.18f) : KkColors.GlassFill, 14f,
                mine ? KkColors.Coral : KkColors.GlassStroke, 1f);
            body.style.maxWidth = bubb;
            body.style.flexShrink = 1;
            body.style.paddingLeft = att;
            body.style.paddingRight = att;
            body.style.paddingTop = 5f;
            body.style.paddingBottom = 6f;
            body.style.alignItems = Loc.IsRtl ? Align.FlexEnd : Align.FlexStart;

            // The author and their time share one head row above the text.
            var head = Kk.Box("head");
            head.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            head.style.alignItems = Align.Center;
            head.style.height = 18f;
            var name = Kk.Text(SocialUi.PlayerName(m.Name), 12f, KkFont.BodyBlack,
                mine ? KkColors.Coral : KkColors.Gold300, align: TextAnchor.MiddleRight);
            name.style.maxWidth = 220f; // a long name never crowds the line out
            if (!mine) Kk.Tap(name, () => OpenProfile(m));
            head.Add(name);
            if (m.Subscriber)
            {
                head.Add(KkUi.Gap(5f, 0f));
                head.Add(SocialUi.SubscriberBadge(8f));
            }
            if (m.Champion)
            {
                head.Add(KkUi.Gap(5f, 0f));
                head.Add(ChampionLook.Badge(14f));
            }
            head.Add(KkUi.Gap(6f, 0f));
            head.Add(Kk.Text(T("home.level", m.Level), 10f, KkFont.BodyHeavy, KkColors.TextSecondary,
                align: TextAnchor.MiddleRight));
            head.Add(KkUi.Gap(8f, 0f));
            var when = Kk.Text(Time(m.CreatedAt), 10f, KkFont.Number, KkColors.TextSecondary,
                align: TextAnchor.MiddleRight);
            // Times keep left-to-right digit order in every locale.
            when.languageDirection = LanguageDirection.LTR;
            head.Add(when);
            body.Add(head);

            var text = Kk.Text(m.Text, 13f, KkFont.Body, KkColors.TextPrimary,
                align: TextAnchor.UpperRight, wrap: true);
            text.style.marginTop = 2f;
            text.languageDirection = Loc.IsRtl ? LanguageDirection.RTL : LanguageDirection.LTR;
            body.Add(text);
            // Subscriber styling is applied after the bubble is built, so it overrides the default
            // bubble look and the text colour set above.
            VipLook.Bubble(body, m.Subscriber);
            VipLook.Name(name, m.Subscriber);
            if (m.Subscriber) text.style.color = VipLook.BubbleText(true);

            // The actions menu can be reached only from other people's lines.
            if (!mine) SocialUi.LongPress(body, () => OpenActions(m));
            line.Add(body);
            // A re-rendered line overwrites its previous entry under the same id.
            _tiles[m.Id] = line;
            return line;
        }

        private static string Time(DateTime at)
        {
            var now = DateTime.Now;
            // For example, a line from today shows "14:07", one from an earlier day "3/7 14:07";
            // the invariant culture keeps the digits unlocalized.
            return at.ToString(at.Date == now.Date ? "HH:mm" : "d/M HH:mm",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        private void Changed()
        {
            // The count uses the untrimmed value while `Send` trims, so "  hi  " shows 6 but sends
            // "hi".
            var n = (_field.value ?? "").Length;
            _counter.text = T("chat.counter", n, ChatConfig.MaxLength);
            // Turns coral once the 300 cap is reached.
            _counter.style.color = n >= ChatConfig.MaxLength ? KkColors.Coral : (StyleColor)KkColors.TextSecondary;
            // Sending is allowed only with text present and no send in flight.
            _send.Enabled = n > 0 && !_sending;
        }

        private async void Send()
        {
            // Trim exactly what goes out, so padding never counts against
            // the length cap.
            var text = (_field.value ?? "").Trim();
            // Trimming only shortens text and the field already caps it at 300, so the last check
            // covers text set from elsewhere.
            if (_status != Status.Ready || _sending || text.Length == 0 || text.Length > ChatConfig.MaxLength) return;

            if (_fixture != null)
            {
                // Clearing the value raises a change event, so `Changed` resets the counter and
                // the send button.
                _field.value = "";
                Arrived(new ChatMessage
                {
                    // The index keeps both sent lines distinct in the feed.
                    Id = "local-" + _feed.Count, UserId = _me,
                    Name = ProfileStore.DisplayName, AvatarId = ProfileStore.AvatarId,
                    Level = ProfileStore.Level.Level, Text = text, CreatedAt = DateTime.Now
                });
                Feedback.Play(Cue.UiTap);
                return;
            }

            // This blocks both the Enter key and the button until the request settles.
            _sending = true;
            _send.Enabled = false;
            try
            {
                var sent = await SocialApi.ChatSend(text);
                if (!Alive) return;
                // The flag is released before branching; `Changed` at the end then recomputes
                // whether sending is possible.
                _sending = false;
                if (sent.Ok)
                {
                    _field.value = "";
                    Feedback.Play(Cue.UiTap);
                    // The echo is authoritative and does not wait on the
                    // socket — the socket may be down.
                    Arrived(sent.Value);
                }
                else
                {
                    Feedback.Play(Cue.Blocked);
                    // `SendError` turns the failure into a localized message key for the toast.
                    KkToast.Show(Root, T(SendError(sent)));
                }
                Changed();
            }
            catch (Exception e) { _sending = false; Debug.LogWarning("[Chat] send: " + e.Message); }
        }

        private static string SendError(Res<ChatMessage> r)
        {
            // This response key is checked before the failure kind.
            if (r.Key == "TEXT_OFFENSIVE") return "r22chat.offensive";
            switch (r.Failure)
            {
                case ApiFailure.RateLimited: return "chat.rate_limited";
                case ApiFailure.Validation: return "chat.text_invalid";
                case ApiFailure.Forbidden: return "chat.forbidden";
                case ApiFailure.Unauthorized: return "chat.sign_in";
                // A transport failure gets the unreachable message.
                case ApiFailure.Offline: return "chat.unreachable";
                default: return "chat.failed";
            }
        }

        private void OpenProfile(ChatMessage m)
        {
            if (_fixture != null)
            {
                // Sample mode builds the card from the line's own fields without any request.
                Router.Open(new PlayerCardSheet(m.UserId, new PlayerCard
                {
                    UserId = m.UserId, Name = m.Name, AvatarId = m.AvatarId,
                    Level = m.Level, PublicId = m.PublicNumber
                }, null, true));
                return;
            }
            // When the sheet cannot open for this user, the denied cue plays.
            if (!PlayerCardSheet.Show(Router, m.UserId)) Feedback.Play(Cue.Blocked);
        }

        /// <summary>
        /// The one menu chat offers on other people's lines: their card, a
        /// report, their block.
        /// </summary>
        private void OpenActions(ChatMessage m)
        {
            if (Mine(m)) return; // a player does not report or block themselves
            // The sheet receives three callbacks, for the card, the report and the block; the
            // report is told whether it runs in sample mode.
            Router.Open(new ChatActionsSheet(m,
                () => OpenProfile(m),
                () => Router.Open(new ReportSheet(m.UserId, m.Name, m.AvatarId,
                    ReportSheet.Kind.ChatLine, m.Id, _fixture != null)),
                () => Block(m)));
        }

        private async void Block(ChatMessage m)
        {
            // On the real channel the server block must succeed before the author is hidden here;
            // sample mode hides them directly.
            if (_fixture == null)
            {
                try
                {
                    var blocked = await SocialApi.Block(m.UserId);
                    if (!Alive) return;
                    if (!blocked.Ok)
                    {
                        KkToast.Show(Root, T("chat.failed"));
                        return;
                    }
                }
                catch (Exception e) { Debug.LogWarning("[Chat] block: " + e.Message); return; }
            }
            // Adding the author and rebuilding hides all of their held lines, and `Arrived`
            // filters any later ones.
            _blocked.Add(m.UserId);
            Rebuild();
            KkToast.Show(Root, T("chat.blocked"));
        }
    }
}
