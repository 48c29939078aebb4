/*
 * Shows one room's chat as a panel docked at the right edge, built once in Build and repainted
 * from RoomChatStore whenever the store reports a change for this room. Paint picks between a
 * status message and the message list, reserves a strip for the blocked banner, and sets the
 * composer's state. PaintLines either appends one rising row or rebuilds every row. Tick eases the
 * panel above the on-screen keyboard. Send and Block are async and check _open after each await,
 * so work that finishes after the panel has closed leaves the UI alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Store;
using Fenverel.Tournaments;
using UnityEngine;
using UnityEngine.UIElements;

// The room's chat: one list of the room's messages and one composer, docked at the right edge.
// Long-pressing someone else's line opens their card, a report or a block.
namespace Fenverel.Social.RoomChat
{
    public sealed class RoomChatSheet : Sheet
    {
        /// <summary>
        /// The panel is 420 wide with 14 of padding on each side, so the list and composer are 392
        /// wide (420 - 2 × 14).
        /// </summary>
        private const float PanelX = 424f, PanelW = 420f, Pad = 14f, ListW = PanelW - 2 * Pad;

        /// <summary>
        /// Shorthand for Loc.Tr. It also turns error keys returned by RoomChatStore.Send into text.
        /// </summary>
        private static string T(string key, params object[] args) => Loc.Tr(key, args);
        private readonly string _roomId;
        private readonly Action _openQuick;
        // Taken when the sheet is made: in fixture mode a block skips the server call and a
        // report is opened as a fixture report.
        private readonly bool _fixtureReport;

        private VisualElement _surface, _listBox;
        private ScrollView _list;
        private Label _status;
        private KkButton _retry;
        private VisualElement _banner, _composer;
        private TextField _field;
        private KkButton _send;
        private bool _open = true, _sending;
        /// <summary>
        /// -1 means nothing has been drawn yet, so the next PaintLines cannot count as an append
        /// and rebuilds the list. Block resets it to -1 for the same reason.
        /// </summary>
        private int _shown = -1;
        // The id of the shown bottom line, so a single appended line can be told from a refill.
        private string _lastShownId;
        // The keyboard lift, eased toward its target in Tick.
        private float _lift;
        // The list box's current height, kept so the locked banner can take its strip and return
        // it without re-deriving the row chrome.
        private float _listH;
        // Whether the banner strip is currently taken, so a repaint that did not change the block
        // does not also resize the list.
        private bool? _bannerShown;

        public RoomChatSheet(string roomId, Action openQuick = null)
        {
            _roomId = roomId;
            _openQuick = openQuick;
            _fixtureReport = RoomChatStore.Fixture;
        }

        protected override float ScrimAlpha => 0.35f;

        protected override void Build()
        {
            // A right-docked column with rounded left corners.
            _surface = Kk.Box("room-chat");
            Kk.Abs(_surface, PanelX, 0, PanelW, 390);
            _surface.style.backgroundColor = KkColors.BgSurface;
            _surface.style.borderTopLeftRadius = 24;
            _surface.style.borderBottomLeftRadius = 24;
            Kk.Border(_surface, KkColors.GlassStroke, 1);
            _surface.pickingMode = PickingMode.Position;
            // Stops presses on the panel here so they do not propagate past the panel.
            _surface.RegisterCallback<PointerDownEvent>(ev => ev.StopPropagation());
            Panel.Add(_surface);

            var close = new KkIconButton("close", 16, () => Close(), 32, 10);
            Kk.Abs(close, Pad, 12, 32, 32);
            _surface.Add(close);
            var head = Kk.Box("head");
            Kk.Abs(head, 54, 12, PanelW - 54 - Pad, 32);
            head.style.flexDirection = FlexDirection.Row;
            head.style.alignItems = Align.Center;
            head.style.justifyContent = Justify.FlexEnd;
            if (_openQuick != null)
            {
                head.Add(TabPill(T("room_chat.tab_quick"), false, () => { Close(true); _openQuick(); }));
                head.Add(Gap(6));
                head.Add(TabPill(T("room_chat.tab_chat"), true, null));
            }
            else
            {
                var title = Kk.Text(T("room_chat.title"), 17, KkFont.Title, KkColors.TextPrimary, TextAnchor.MiddleRight);
                title.style.flexGrow = 1;
                head.Add(title);
                head.Add(Gap(8));
                head.Add(KkUi.Icon("chat", 18));
            }
            _surface.Add(head);

            // With the list at y 54, it ends at 324, just above the composer at y 334.
            var listH = 270f;   // PanelH 390, less the head (32), its gap and the composer strip.
            _listH = listH;
            _listBox = Kk.Solid(KkColors.GlassDark, 16, KkColors.GlassStroke);
            Kk.Abs(_listBox, Pad, 54, ListW, listH);
            _list = new ScrollView(ScrollViewMode.Vertical);
            Kk.Abs(_list, 0, 0, ListW, listH);
            _list.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            _list.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            _list.touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped;
            _list.mouseWheelScrollSize = 40;
            var inset = _list.contentContainer;
            inset.style.paddingLeft = 8f;
            inset.style.paddingRight = 8f;
            inset.style.paddingTop = 6f;
            inset.style.paddingBottom = 6f;
            _listBox.Add(_list);
            var status = Kk.Box("status");
            Kk.Abs(status, 0, 0, ListW, listH);
            status.style.alignItems = Align.Center;
            status.style.justifyContent = Justify.Center;
            status.pickingMode = PickingMode.Ignore;
            _status = Kk.Text("", 13, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleCenter, wrap: true);
            _status.style.maxWidth = ListW - 40;
            status.Add(_status);
            // Retry only asks the store to load again. The panel is redrawn when the store raises
            // Changed for this room.
            _retry = new KkButton(T("room_chat.retry"), () => RoomChatStore.Load(_roomId),
                ButtonStyle.Ghost, 140, 36, 12, font: KkFont.Body);
            _retry.style.marginTop = 10;
            status.Add(_retry);
            _listBox.Add(status);
            _surface.Add(_listBox);

            // The banner sits over the bottom of the list's strip; the list gives up that strip
            // while the banner shows.
            _banner = Kk.Solid(KkColors.WithAlpha(KkColors.StateDanger, 0.16f), 12, KkColors.StateDanger);
            _banner.name = "room-chat-locked";
            // The banner runs from y 278 (54 + 270 - 46) to 318, inside the list box's bottom
            // edge.
            Kk.Abs(_banner, Pad, 54 + listH - 46, ListW, 40);
            _banner.style.flexDirection = FlexDirection.Row;
            _banner.style.alignItems = Align.Center;
            _banner.style.justifyContent = Justify.FlexEnd;
            _banner.style.paddingLeft = 10;
            _banner.style.paddingRight = 10;
            var bannerText = Kk.Text(T("room_chat.blocked"), 11, KkFont.Body, KkColors.TextPrimary, TextAnchor.MiddleRight, wrap: true);
            bannerText.style.flexShrink = 1;
            _banner.Add(bannerText);
            _banner.Add(Gap(8));
            _banner.Add(KkUi.Icon("lock", 16));
            _surface.Add(_banner);

            _composer = Kk.Solid(KkColors.GlassFillStrong, Pad, KkColors.GlassStroke);
            Kk.Abs(_composer, Pad, 334, ListW, 44);
            _composer.style.flexDirection = FlexDirection.Row;
            _composer.style.alignItems = Align.Center;
            _composer.style.paddingLeft = 3;
            _composer.style.paddingRight = 10;
            _send = new KkButton(T("room_chat.send"), Send, ButtonStyle.Primary, 78, 36, 12, 13, KkFont.Body);
            _send.name = "room-chat-send";
            _send.Enabled = false;
            _composer.Add(_send);
            _composer.Add(Gap(8));
            // The 300-character cap matches the limit PaintComposer checks, so Send cannot be
            // enabled for text the field would not accept.
            _field = new TextField { maxLength = RoomChatConfig.MaxLength, name = "room-chat-field" };
            _field.textEdition.placeholder = T("room_chat.hint");
            _field.textEdition.hidePlaceholderOnFocus = false;
            _field.style.flexGrow = 1;
            _field.style.height = 40;
            KkTextInput.StyleInput(_field, Pad, ltr: false);
            _field.RegisterValueChangedCallback(_ => PaintComposer());
            // TrickleDown lets the panel see Return or keypad Enter before the multi-line field
            // handles the key, so Enter sends. Send ignores empty or blank text.
            _field.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) Send();
            }, TrickleDown.TrickleDown);
            _composer.Add(_field);
            _surface.Add(_composer);

            // The panel subscribes before asking for a load, so a change raised by Load is not
            // missed. The final Paint shows whatever the store already holds.
            RoomChatStore.Changed += OnChanged;
            RoomChatStore.SetViewing(_roomId, true);
            RoomChatStore.Follow(_roomId, this);
            // Fixture mode never loads from the server, and a closed room is not loaded again.
            if (!RoomChatStore.Fixture && RoomChatStore.Get(_roomId).Status != RoomChatStatus.Gone) RoomChatStore.Load(_roomId);
            Paint();
        }

        protected override void OnEnter()
        {
            // Fades in over 0.14 s while sliding 28 units in from the right over 0.3 s. The scroll
            // to the bottom is deferred, like every ScrollToEnd.
            Tween(_surface);
            ScrollToEnd();
        }

        private static void Tween(VisualElement e)
        {
            KkMotion.Opacity(e, 0f, 1f, 0.14f, 0f);
            KkMotion.Translate(e, new Vector2(28, 0), Vector2.zero, 0.3f);
        }

        protected override void OnClose()
        {
            // _open goes false first so a Send or Block still awaiting its result sees the panel
            // closed and stops before touching the UI.
            _open = false;
            RoomChatStore.Changed -= OnChanged;
            RoomChatStore.SetViewing(_roomId, false);
            RoomChatStore.Unfollow(_roomId, this);
            base.OnClose();
        }

        // Lifts the sheet above the on-screen keyboard while the field has focus, and eases it
        // back to rest once the keyboard is gone.
        public override void Tick(float dt)
        {
            // What the sheet should be lifted by. Zero when no field has focus or the keyboard is
            // gone, so those cases are "animate back to rest" and need no event to unfocus.
            var target = 0f;
            if (_field != null && _field.focusController?.focusedElement == _field && TouchScreenKeyboard.visible)
            {
                var area = TouchScreenKeyboard.area;
                // Screen pixels are divided by the stage's pixels per unit to get panel units. A
                // missing stage or zero scale counts as 1.
                var ppu = Stage != null && Stage.PixelsPerUnit > 0 ? Stage.PixelsPerUnit : 1f;
                if (area.height > 1f)
                {
                    // Example: a 1080-pixel screen, a 480-pixel keyboard and a scale of 2 put the
                    // keyboard top at (1080 - 480) / 2 = 300.
                    var keyboardTop = (Screen.height - area.height) / ppu;
                    var panelTop = Stage != null ? Stage.FrameOrigin.y : 0f;
                    // With the panel top at 0, its bottom is at 390. Continuing the example, the
                    // target is 390 - 12 - 300 + 6 = 84.
                    var bottom = panelTop + 390;
                    // The panel's natural bottom, less the strip above the keyboard, clamped at
                    // where the full lift puts it.
                    target = Mathf.Clamp(bottom - 12f - keyboardTop + 6f, 0f, 270f);
                }
            }
            // Once the lift is within half a unit of the target, no style is written, so a resting
            // panel costs nothing per frame.
            if (Mathf.Abs(target - _lift) < 0.5f) return;
            // Frame-rate independent easing. At 60 fps the step is 1 - e^-0.3 ≈ 0.26 of the
            // remaining gap, so the first frame toward 84 lifts the panel by about 22.
            _lift = Mathf.Lerp(_lift, target, 1f - Mathf.Exp(-18f * dt));
            // Snaps the last half unit so the lift settles exactly on the target instead of
            // approaching it forever.
            if (Mathf.Abs(target - _lift) < 0.5f) _lift = target;
            _surface.style.translate = new Translate(0, -_lift);
        }

        private void OnChanged(string roomId)
        {
            // The store's event is shared by every room, so changes for other rooms and any that
            // arrive after close are ignored.
            if (_open && roomId == _roomId) Paint();
        }

        private void Paint()
        {
            var s = RoomChatStore.Get(_roomId);
            var ready = s.Status == RoomChatStatus.Ready;
            var lines = s.Lines;
            // The list shows only when the room is ready and has lines. Every other case leaves
            // just the status text.
            Kk.Show(_list, ready && lines.Count > 0);
            // A loading failure is not the empty state: an empty list from the server means an
            // empty room, not that the request died.
            string state = null;
            switch (s.Status)
            {
                case RoomChatStatus.Idle:
                case RoomChatStatus.Loading: state = T("room_chat.loading"); break;
                case RoomChatStatus.Unreachable: state = T("room_chat.unreachable"); break;
                case RoomChatStatus.NotMember: state = T("room_chat.not_member"); break;
                case RoomChatStatus.SignedOut: state = T("chat.sign_in"); break;
                // The room has closed.
                case RoomChatStatus.Gone: state = T("join.room_closed"); break;
                default: if (lines.Count == 0) state = T("room_chat.empty"); break;
            }
            _status.text = state ?? "";
            Kk.Show(_status, state != null);
            Kk.Show(_retry, s.Status == RoomChatStatus.Unreachable);
            if (ready) PaintLines(lines);
            // The banner takes the bottom strip of the list. Its strip is returned when the block
            // is undone, so the list takes its height back rather than staying short.
            var blocked = RoomChatStore.Blocked(_roomId) & ready;
            Kk.Show(_banner, blocked);
            // _bannerShown starts null, so the first Paint always sets the heights.
            if (_bannerShown != blocked)
            {
                _bannerShown = blocked;
                // Example: 270 - 48 = 222, so the list ends at y 276, two units above the banner
                // at 278.
                var h = blocked ? _listH - 48 : _listH;
                _listBox.style.height = h;
                _list.style.height = h;
                ScrollToEnd();
            }
            PaintComposer();
        }

        // Blocked changes the placeholder, anything but ready disables the field. Send is enabled
        // only when there is trimmed text within the 300-character limit.
        private void PaintComposer()
        {
            var s = RoomChatStore.Get(_roomId);
            var blocked = RoomChatStore.Blocked(_roomId);
            // The field is disabled while loading, on any error, and while the sender is blocked
            // in this room. Blocked also switches the placeholder text.
            var writable = s.Status == RoomChatStatus.Ready && !blocked;
            _field.SetEnabled(writable);
            _composer.style.opacity = writable ? 1 : 0.45f;
            _field.textEdition.placeholder = blocked ? T("room_chat.blocked_hint") : T("room_chat.hint");
            // Length is checked on the trimmed text, the same text Send sends, so spaces alone
            // never enable Send.
            var len = (_field.value ?? "").Trim().Length;
            _send.Enabled = writable && !_sending && len > 0 && len <= RoomChatConfig.MaxLength;
        }

        // A single appended line rises into place; anything else rebuilds the list.
        private void PaintLines(List<RoomChatLine> lines)
        {
            // Nothing to do when the count and the bottom line are unchanged.
            var tail = lines.Count > 0 ? lines[lines.Count - 1].Id : null;
            // An unchanged count and bottom id are taken as nothing new. A change in the middle of
            // the list with the same count and tail is not redrawn here.
            if (lines.Count == _shown && tail == _lastShownId) return;
            var content = _list.contentContainer;
            // This is measured before any row is added, because adding a row raises the scroller's
            // high value and would make the reader seem far from the end.
            var atEnd = NearEnd();
            // Example: 5 rows shown ending in id "e", and now 6 lines whose second-to-last id is
            // "e": one row is appended. A first line in an empty room (count 1) or any other
            // change rebuilds the list.
            var appended = _shown >= 0 && lines.Count == _shown + 1 && lines.Count >= 2 && lines[lines.Count - 2].Id == _lastShownId;
            if (appended)
            {
                var row = Line(lines[lines.Count - 1]);
                content.Add(row);
                KkMotion.Rise(row, 0, 10, 0.34f);
            }
            else
            {
                content.Clear();
                foreach (var m in lines) content.Add(Line(m));
            }
            var sentByYou = lines.Count > 0 && lines[lines.Count - 1].UserId == RoomChatStore.Me;
            _shown = lines.Count;
            _lastShownId = tail;
            // Your own line and a refill follow to the bottom; someone else's line only when you
            // were already there.
            if (atEnd || sentByYou || !appended) ScrollToEnd();
        }

        private bool NearEnd()
        {
            var high = _list.verticalScroller.highValue;
            // Within 40 units of the bottom counts as being at the end, about one wheel step
            // (mouseWheelScrollSize 40).
            return high - _list.verticalScroller.value < 40;
        }

        // Without the delay the height is 0 on the first pass.
        private void ScrollToEnd()
        {
            // The 50 ms delay lets layout run so the content height is measured. The offset is the
            // full content height, and never below 0.
            _list.schedule.Execute(() => _list.scrollOffset = new Vector2(0, Mathf.Max(0, _list.contentContainer.layout.height))).StartingIn(50); // inner-property-ok: scrollOffset is runtime-only
        }

        // A bubble sized to the text, with the sender's avatar beside it for someone else's line.
        private VisualElement Line(RoomChatLine m)
        {
            // Lines are matched to the local player by user id. Own lines sit at the far end, have
            // no avatar and no long press.
            var self = m.UserId == RoomChatStore.Me;
            var row = Kk.Box("line");
            row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            row.style.justifyContent = self ? Justify.FlexEnd : Justify.FlexStart;
            row.style.alignItems = Align.FlexStart;
            row.style.paddingTop = 3;
            row.style.paddingBottom = 3;
            row.style.flexShrink = 0;
            if (!self)
            {
                row.Add(SocialUi.Avatar(m.AvatarId, 26));
                row.Add(Gap(6));
            }
            var back = Kk.Solid(self ? KkColors.WithAlpha(KkColors.Coral, 0.18f) : KkColors.GlassFill, 12,
                self ? KkColors.Coral : KkColors.GlassStroke);
            back.name = "line-" + m.Id;
            // A bubble is at most 322 wide (392 - 70), leaving room for the 26-wide avatar, its
            // gap and the list padding.
            back.style.maxWidth = ListW - 70;
            back.style.flexShrink = 1;
            back.style.paddingLeft = 9;
            back.style.paddingRight = 9;
            back.style.paddingTop = 4;
            back.style.paddingBottom = 5;
            back.style.alignItems = Loc.IsRtl ? Align.FlexEnd : Align.FlexStart;
            var head = Kk.Box("head");
            head.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            head.style.alignItems = Align.Center;
            head.style.height = 16;
            var who = Kk.Text(self ? T("room_chat.you") : SocialUi.PlayerName(m.Name), 11, KkFont.BodyBold,
                self ? KkColors.Coral : KkColors.Gold300, TextAnchor.MiddleRight);
            who.style.maxWidth = 170;
            head.Add(who);
            if (m.Champion)
            {
                head.Add(Gap(4));
                head.Add(ChampionLook.Badge());
            }
            head.Add(Gap(8));
            // The time is always HH:mm with the invariant culture and laid out left to right, so
            // it reads the same in right-to-left languages.
            var t = Kk.Text(m.CreatedAt.ToString("HH:mm", CultureInfo.InvariantCulture), 9, KkFont.Number,
                KkColors.TextSecondary, TextAnchor.MiddleRight);
            t.languageDirection = LanguageDirection.LTR;
            head.Add(t);
            back.Add(head);
            var body = Kk.Text(m.Text, 13, KkFont.Body, KkColors.TextPrimary,
                Loc.IsRtl ? TextAnchor.UpperRight : TextAnchor.UpperLeft, wrap: true);
            body.style.marginTop = 1;
            body.languageDirection = Loc.IsRtl ? LanguageDirection.RTL : LanguageDirection.LTR;
            back.Add(body);
            // The VIP treatment travels with the line: bubble, name and text colour.
            VipLook.Bubble(back, m.Vip);
            // Your own name keeps its coral "you" colour even on a VIP line. Only other senders'
            // names get the VIP name look.
            VipLook.Name(who, m.Vip && !self);
            if (m.Vip) body.style.color = VipLook.BubbleText(true);
            // Your own line has no card and nobody to report.
            if (!self) SocialUi.LongPress(back, () => Actions(m), 0.45f);
            row.Add(back);
            return row;
        }

        private static VisualElement Gap(float w)
        {
            var g = Kk.Box();
            g.style.width = w;
            g.style.flexShrink = 0;
            return g;
        }

        private static VisualElement TabPill(string label, bool on, Action pick)
        {
            // A radius of 999 makes a full pill at any width. The active tab gets the strong fill
            // and a coral outline.
            var pill = Kk.Solid(on ? KkColors.GlassFillStrong : KkColors.GlassFill, 999, on ? KkColors.Coral : KkColors.GlassStroke);
            pill.style.height = 30;
            pill.style.paddingLeft = Pad;
            pill.style.paddingRight = Pad;
            pill.style.justifyContent = Justify.Center;
            pill.style.flexShrink = 0;
            var text = Kk.Text(label, 12, KkFont.Body, on ? KkColors.TextPrimary : KkColors.TextSecondary,
                TextAnchor.MiddleCenter);
            pill.Add(text);
            // Only the quick tab has an action. The chat tab is the current one and does nothing
            // when tapped.
            if (pick != null)
            {
                pill.name = "tab-quick";
                Kk.Tap(pill, pick, Cue.UiTap);
            }
            else pill.name = "tab-chat";
            return pill;
        }

        private async void Send()
        {
            var text = (_field.value ?? "").Trim();
            // _sending stops a second send while one is in flight, for example Enter pressed right
            // after tapping Send.
            if (_sending || text.Length == 0) return;
            if (RoomChatStore.Blocked(_roomId))
            {
                Feedback.Play(Cue.InvalidInput);
                KkToast.Show(Panel, T("room_chat.blocked"));
                return;
            }
            _sending = true;
            // Repainting with _sending set disables the button for as long as the request runs.
            PaintComposer();
            string issue;
            // Send returns null on success or a localization key naming the problem. A thrown
            // exception is mapped to the generic failure key.
            try { issue = await RoomChatStore.Send(_roomId, text); }
            catch (Exception error)
            {
                Debug.LogWarning("[RoomChat] " + error.Message);
                issue = "room_chat.failed";
            }
            // The flag is cleared before the _open check, so it is never left set.
            _sending = false;
            if (!_open) return;
            if (issue == null)
            {
                // The text is cleared only on success. After a failure the field keeps it so the
                // player can send again.
                _field.value = "";
                Feedback.Play(Cue.UiToggle);
            }
            else
            {
                Feedback.Play(Cue.InvalidInput);
                KkToast.Show(Panel, T(issue));
            }
            PaintComposer();
        }

        // The long-press actions for someone else's line: their card, a report or a block.
        private void Actions(RoomChatLine m)
        {
            // The router is read once so the callbacks run later by the actions sheet use this
            // same router.
            var router = Router;
            // The actions sheet works on a ChatMessage, so the room line's fields are copied into
            // one.
            var context = new ChatMessage { Id = m.Id, UserId = m.UserId, Name = m.Name,
                AvatarId = m.AvatarId, Level = m.Level, Text = m.Text, CreatedAt = m.CreatedAt };
            router.Open(new ChatActionsSheet(context,
                profile: () => { if (!PlayerCardSheet.Show(router, m.UserId)) Feedback.Play(Cue.InvalidInput); },
                report: () => router.Open(new ReportSheet(m.UserId, m.Name, m.AvatarId,
                    ReportSheet.Kind.RoomChatLine, m.Id, _fixtureReport)),
                block: () => Block(m)));
        }

        // Blocks the sender and removes their lines from this room's list. A refused block says
        // so and leaves the list untouched; in fixture mode the server call is skipped.
        private async void Block(RoomChatLine m)
        {
            if (!_fixtureReport)
            {
                Res<bool> result;
                // A thrown exception is only logged. No toast is shown and the list is left
                // unchanged.
                try { result = await SocialApi.Block(m.UserId); }
                catch (Exception error)
                {
                    Debug.LogWarning("[RoomChat] block: " + error.Message);
                    return;
                }
                if (!_open) return;
                if (!result.Ok) { KkToast.Show(Panel, T("room_chat.failed")); return; }
            }
            // The sender's lines are removed straight from the store's list for this room, in
            // place. No Changed event is raised for it, so the panel repaints itself.
            RoomChatStore.Get(_roomId).Lines.RemoveAll(l => l.UserId == m.UserId);
            // Removing lines can leave the count and tail looking like an append or like no
            // change, so a full rebuild is forced.
            _shown = -1;
            Paint();
            KkToast.Show(Panel, T("room_chat.blocked_done"));
        }
    }
}
