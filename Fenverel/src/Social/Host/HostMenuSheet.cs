/*
 * Builds a fixed-size host card once, then repaints it each time RoomRights or RoomSpectators
 * raise Changed. Build subscribes those handlers and OnClose removes them. Paint picks one mode
 * per call: with host controls it lists guests, and without them it lists the room's spectators.
 * Each list is rebuilt only when its roster key changes; otherwise the switches are corrected in
 * place. Switch taps go through Set or SetWatcher. Each one marks the user in the shared busy set
 * for the awaited server call, then sets the switches back to the stored state.
 */
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Online;
using UnityEngine;
using UnityEngine.UIElements;
using static Fenverel.Core.UI.KkUi;

namespace Fenverel.Social.Host
{
    /// <summary>
    /// The host's lobby menu: the room code to share, start and seats controls, and one pair of block
    /// switches per guest.
    ///
    /// Only the host keeps it open; losing host closes it.
    ///
    /// A switch shows what the server recorded, not the host's wish: after every rights call the
    /// switches are resynced, so a failed request puts the switch back instead of leaving the UI
    /// lying about who is blocked.
    /// </summary>
    public sealed class HostMenuSheet : SocialSheet
    {
        /// <summary>
        /// Card size in layout units. W is also passed to Place and List as the reference width,
        /// and H sizes each list as H - 200.
        /// </summary>
        private const float W = 580f;
        private const float H = 380f;
        private const float RowH = 62f;

        private ScrollView _list;
        private Label _empty;
        private Label _code;
        private Label _sub;
        private Label _section;
        private Label _publicNote;
        private VisualElement _seatsPill;
        private VisualElement _startPill;
        private VisualElement _copyIcon;

        /// <summary>
        /// Maps a guest's user id to that guest's mic and chat switches. Every guest rebuild clears
        /// and refills it, so it only holds rows that are on screen.
        /// </summary>
        private readonly Dictionary<string, (KkSwitch mic, KkSwitch chat)> _switches = new();
        /// <summary>
        /// User ids with a rights call in flight. Guests and spectators share this set, and Paint,
        /// Set and SetWatcher all read it.
        /// </summary>
        private readonly HashSet<string> _busy = new();
        /// <summary>
        /// Joined id:name:avatar string of the last built guest list. It stays null until the first
        /// build, which is how Paint knows to animate only that first build.
        /// </summary>
        private string _rosterKey;

        // Spectator moderation block — shown when the room has no host controls. Stored separately
        // from `_switches` because the guest and spectator lists are always rendered apart.
        private readonly Dictionary<string, KkSwitch> _watcherMics = new();
        private readonly Dictionary<string, KkSwitch> _watcherChats = new();
        private ScrollView _watchers;
        /// <summary>
        /// Plays the same role for the spectator list as _rosterKey does for guests.
        /// </summary>
        private string _watchersKey;

        /// <summary>
        /// Lays out every element at absolute positions in the W×H card. Subscribing and the first
        /// Paint come last because Paint writes to labels and lists created above.
        /// </summary>
        protected override void Build()
        {
            MakeCard(W, H, y: null);
            Card.name = "host-menu-sheet";

            var head = Row(0f);
            head.style.justifyContent = Justify.Center;
            // The title spans x 60 to 520, so it clears the 28-wide close button placed at x 534.
            Kk.Abs(head, 60f, 14f, 460f, 32f);
            var title = Kk.Text(T("host.menu_title"), 22f, KkFont.Norse, KkColors.TextPrimary);
            head.Add(title);
            head.Add(Gap(8f));
            head.Add(Icon("crown", 28f));
            Card.Add(head);

            _sub = Kk.Text(T("host.menu_sub"), 11f, KkFont.NunitoSans, KkColors.Gold300);
            Kk.Abs(_sub, 60f, 46f, 460f, 16f);
            Kk.Fit(_sub);
            Card.Add(_sub);

            // The close button ends at 534 + 28 = 562, which leaves an 18-unit margin in the
            // 580-wide card.
            var back = new KkIconButton("close", 14f, () => Close());
            Kk.Abs(back, 534f, 16f, 28f, 28f);
            Card.Add(back);

            // One row: invite on the start side, then copy and the room code in an inset well at the
            // far end — so the code and the button that works on it read as one control.
            var share = Row(0f);
            KkUi.FigmaRow(share);
            share.style.alignItems = Align.Center;
            // The share row spans x 20 to 560, giving equal 20-unit margins in the card.
            KkUi.Place(share, 20f, 72f, 540f, 40f, W);
            share.Add(SocialUi.Pill(T("host.invite_friends"), HostMenu.Invite,
                filled: true, icon: "people", cue: Cue.PanelOpen));
            share.Add(SocialUi.Spacer());

            var copy = SocialUi.Pill(T("host.copy"), Copy, false, KkColors.Gold500, 36f, 12f,
                KkColors.Gold300, "copy", Cue.UiTap);
            copy.name = "host-copy";
            // Holds the whole copy pill, which is the element Copy pops.
            _copyIcon = copy;
            share.Add(copy);

            share.Add(Gap(8f));
            var well = Kk.Solid(KkColors.GlassDark, 12f, KkColors.WithAlpha(KkColors.Gold500, 0.7f));
            well.style.height = 36f;
            well.style.justifyContent = Justify.Center;
            well.style.paddingLeft = 12f;
            well.style.paddingRight = 12f;
            // Starts from the code held now; Paint rewrites it on every change, because the code
            // may arrive after Build.
            _code = Kk.Text(CodeText(), 14f, KkFont.Nunito, KkColors.TextPrimary, TextAnchor.MiddleCenter);
            _code.name = "host-code";
            well.Add(_code);
            share.Add(well);
            Card.Add(share);

            // Start + seats: Paint shows seats only when a seat count is known, and start only while
            // the room is still in the lobby with a start action to call.
            var control = Row(0f);
            KkUi.FigmaRow(control);
            control.style.alignItems = Align.Center;
            KkUi.Place(control, 20f, 118f, 540f, 38f, W);
            _startPill = SocialUi.Pill(T("rooms_seating.start"), StartMatch,
                filled: true, icon: "play", cue: Cue.UiTap);
            _startPill.name = "host-start";
            control.Add(_startPill);
            control.Add(SocialUi.Spacer());
            _seatsPill = SocialUi.Pill(T("rooms_seating.title"), () => Router.Open(new Rooms.RoomSeatsSheet()),
                false, KkColors.Gold500, 36f, 13f, KkColors.Gold300, "people", Cue.PanelOpen);
            _seatsPill.name = "host-seats";
            control.Add(_seatsPill);
            Card.Add(control);

            var list = Kk.Text(T("host.manage_players"), 14f, KkFont.Nunito, KkColors.TextPrimary,
                Loc.IsRtl ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft);
            KkUi.Place(list, 20f, 164f, W - 40f, 22f, W);
            _section = list;
            Card.Add(_section);

            // The list starts at y 190 and is H - 200 = 180 tall, so it ends at 370, 10 above the
            // card's bottom edge.
            _list = SocialUi.List(16f, 190f, W - 32f, H - 200f, W);
            Card.Add(_list);

            _empty = SocialUi.Status(T("host.no_guests"), W - 40f, 60f);
            // The empty-state text sits inside the list area. Paint swaps its wording between
            // guest and spectator mode.
            Kk.Abs(_empty, 20f, 236f, W - 40f, 60f);
            Card.Add(_empty);

            _publicNote = SocialUi.Status(T("host.public_note"), W - 60f, 70f);
            Kk.Abs(_publicNote, 30f, 200f, W - 60f, 70f);
            Card.Add(_publicNote);

            // Spectator moderation section — takes the guest list's place (rather than stacking with
            // it), and reuses the same row builder shape so the visual voice is one.
            _watchers = SocialUi.List(16f, H - H + 190f, W - 32f, H - 200f, W);
            _watchers.name = "host-spectators";
            Card.Add(_watchers);

            RoomRights.Changed += Paint;
            RoomSpectators.Changed += Paint;
            // Spectators are followed only once a room id is known and RoomSpectators.Dev is not
            // set. Without following, PaintWatchers sees Tracks as false and shows an empty list.
            if (RoomRights.RoomId != null && !RoomSpectators.Dev)
                RoomSpectators.Follow(RoomRights.RoomId);

            // The first paint uses the rights held locally; the result of the Refresh below comes
            // back through Changed and paints again.
            Paint();
            // Ask for fresh rights in case the ones held locally are stale.
            Rooms.RoomRightsSync.Refresh();
        }

        protected override void OnClose()
        {
            // Removes the handlers added in Build, so a closed sheet is no longer called by these
            // events or kept alive by them.
            RoomRights.Changed -= Paint;
            RoomSpectators.Changed -= Paint;
            base.OnClose();
        }

        private void StartMatch()
        {
            // Checks the same conditions again that Paint uses to show the pill, because a tap can
            // land after the state changed but before the next repaint.
            var go = RoomRights.StartMatch;
            if (go == null || !RoomRights.InLobby) { Feedback.Play(Cue.InvalidInput); return; }
            // The sheet closes before the start action runs.
            Close();
            go();
        }

        private static string CodeText()
        {
            var code = RoomRights.Code;
            // A null or empty code shows a dash in the formatted text instead of a blank.
            return T("host.room_code", string.IsNullOrEmpty(code) ? "—" : code);
        }

        private void Copy()
        {
            var code = RoomRights.Code;
            // With no code there is nothing to copy, so the tap only plays the invalid cue.
            if (string.IsNullOrEmpty(code)) { Feedback.Play(Cue.InvalidInput); return; }
            GUIUtility.systemCopyBuffer = code;
            // A pop on the copy pill confirms the write (the toast then says so in words).
            KkMotion.Pop(_copyIcon, 0f, 0.8f, 0.3f);
            Toast(T("rooms.copied"));
        }

        private void Paint()
        {
            // Ignores calls that arrive while the sheet is not open.
            if (!Open) return;
            // Host loss closes the menu, exactly as it does the badge: there is no menu to keep open
            // once the rights request will be refused.
            if (!RoomRights.IsHost) { Close(); return; }

            _code.text = CodeText();
            // This one flag chooses the mode for the whole paint: guest controls when true,
            // spectator moderation when false.
            var controls = RoomRights.HostControls;
            _sub.text = T(controls ? "host.menu_sub" : "host.menu_sub_public");
            Kk.Show(_section, true);
            Kk.Show(_list, controls);
            Kk.Show(_watchers, !controls);
            Kk.Show(_publicNote, false);
            // Seats and Start are guest controls, so they show only with host controls.
            Kk.Show(_seatsPill, controls && RoomRights.SeatCount > 0);
            Kk.Show(_startPill, controls && RoomRights.InLobby && RoomRights.StartMatch != null);

            // Without host controls the sheet moderates the room's spectators instead of its guests;
            // only one of the two lists is built.
            if (!controls)
            {
                PaintWatchers();
                return;
            }

            _section.text = T("host.manage_players");
            _empty.text = T("host.no_guests");
            var guests = RoomRights.Guests();
            // Only identity fields go into the key. For example, one guest gives "u1:x:7"; a push
            // that changes only MicBlocked keeps that key and takes the in-place path below.
            var key = string.Join("|", guests.ConvertAll(g => $"{g.UserId}:{g.Name}:{g.AvatarId}"));
            Kk.Show(_empty, guests.Count == 0);

            // A model change rebuilds the list; a status push for the same roster only correcting the
            // switches is applied in place — the host can be mid-tap on another row.
            if (key == _rosterKey)
            {
                foreach (var g in guests)
                    if (_switches.TryGetValue(g.UserId, out var pair) && !_busy.Contains(g.UserId))
                    {
                        if (pair.mic.Value != g.MicBlocked) pair.mic.Apply(g.MicBlocked);
                        if (pair.chat.Value != g.ChatBlocked) pair.chat.Apply(g.ChatBlocked);
                    }
                return;
            }
            // Only the very first build rises into view; later rebuilds appear at once.
            var animate = _rosterKey == null;
            _rosterKey = key;

            // Cleared together with the rows, so no entries remain for guests who left.
            _switches.Clear();
            var content = _list.contentContainer;
            content.Clear();
            var i = 0;
            foreach (var g in guests)
            {
                var row = GuestRow(g);
                row.name = $"host-guest-{i}";
                content.Add(row);
                // Rows are staggered by 0.05 s each, so the fourth row (i = 3) starts 0.15 s after
                // the first.
                if (animate) KkMotion.Rise(row, 0.05f * i);
                i++;
            }
        }

        /// <summary>
        /// Rebuild the spectator moderation list. UID-keyed like the guest list above but a separate
        /// roster, with the same `_rosterKey` pattern: same key → in-place update so a status push
        /// does not reset a switch mid tap; new key → rebuild, rising only on the first build.
        /// </summary>
        private void PaintWatchers()
        {
            // When this room is not tracked, the list stays empty even if RoomSpectators.List
            // holds entries.
            var tracking = RoomSpectators.Tracks(RoomRights.RoomId);
            var list = new List<SpectatorInfo>();
            if (tracking) list.AddRange(RoomSpectators.List);

            // The caption is formatted with the current spectator count and RoomSpectators.Max.
            _section.text = T("spectate.host_section", list.Count, RoomSpectators.Max);
            _empty.text = T("spectate.host_none");
            Kk.Show(_empty, list.Count == 0);

            // Uses the same key shape as the guest list, so a change to block flags alone never
            // rebuilds the rows.
            var key = string.Join("|", list.ConvertAll(s => $"{s.UserId}:{s.Name}:{s.AvatarId}"));

            if (key == _watchersKey)
            {
                foreach (var s in list)
                {
                    // A busy spectator is left alone here; the pending SetWatcher reapplies the
                    // stored state when it finishes.
                    if (_busy.Contains(s.UserId)) continue;
                    if (_watcherMics.TryGetValue(s.UserId, out var mic) && mic.Value != s.MicBlocked) mic.Apply(s.MicBlocked);
                    if (_watcherChats.TryGetValue(s.UserId, out var chat) && chat.Value != s.ChatBlocked) chat.Apply(s.ChatBlocked);
                }
                return;
            }
            var animate = _watchersKey == null;
            _watchersKey = key;

            // Both maps are cleared with the rows and refilled by WatcherRow, so they match the
            // visible list.
            _watcherMics.Clear();
            _watcherChats.Clear();
            var content = _watchers.contentContainer;
            content.Clear();
            var i = 0;
            foreach (var s in list)
            {
                var row = WatcherRow(s);
                row.name = $"host-spectator-{i}";
                content.Add(row);
                if (animate) KkMotion.Rise(row, 0.05f * i);
                i++;
            }
        }

        private VisualElement WatcherRow(SpectatorInfo s)
        {
            // The id and display name are captured by the kick and switch callbacks; a rebuild
            // discards the row along with them.
            var uid = s.UserId;
            var name = SocialUi.PlayerName(s.Name);
            var row = SocialUi.Row(RowH);

            // Opens the same confirmation sheet as a guest kick, with two more arguments that the
            // guest row leaves at their defaults.
            var kick = SocialUi.Pill(T("spectate.kick"), () =>
                Router.Open(new KickConfirmSheet(uid, name, null, true)),
                false, KkColors.StateDanger, 32f, 12f, KkColors.StateDanger, "logout", Cue.PanelOpen);
            kick.name = "host-spectator-kick";
            row.Add(kick);
            row.Add(Gap(10f));

            // The second argument false sends the chat call and true sends the mic call. The chat
            // switch comes before the mic switch, the same order as in a guest row.
            var chatSw = new KkSwitch(s.ChatBlocked, v => SetWatcher(uid, false, v));
            chatSw.name = "host-spectator-chat";
            row.Add(Toggle(T("host.block_chat"), "chat", chatSw));
            // Registered so that PaintWatchers and SetWatcher can correct this switch later.
            _watcherChats[uid] = chatSw;
            row.Add(Gap(8f));

            var micSw = new KkSwitch(s.MicBlocked, v => SetWatcher(uid, true, v));
            micSw.name = "host-spectator-mic";
            row.Add(Toggle(T("spectate.mute"), "mic_off", micSw));
            _watcherMics[uid] = micSw;
            row.Add(SocialUi.Spacer());

            row.Add(SocialUi.Who(name, T("spectate.role"), 130f));
            row.Add(Gap(10f));
            row.Add(SocialUi.Avatar(s.AvatarId, 42f));

            return row;
        }

        /// <summary>
        /// Flip one watcher's mic or chat block. The wire call returns an error or null; afterwards
        /// the switches are set to what `RoomSpectators` holds, so the Switch ends where the server says.
        /// </summary>
        private async void SetWatcher(string userId, bool mic, bool blocked)
        {
            // A second tap for a busy spectator is dropped; the pending call's finally block then
            // puts the switch back to the stored value.
            if (_busy.Contains(userId)) return;
            _busy.Add(userId);
            try
            {
                var error = mic ? await RoomSpectators.SetMic(userId, blocked)
                                : await RoomSpectators.SetChat(userId, blocked);
                // If the sheet closed during the await, no cue or toast is given; the finally
                // block still clears the busy mark.
                if (!Open) return;
                if (error == null) { Feedback.Play(Cue.UiTap); return; }
                Feedback.Play(Cue.InvalidInput);
                Toast(HostMenu.Failure(error));
            }
            catch (System.Exception ex) { Debug.LogWarning($"[Host] spectator {(mic ? "mic" : "chat")}: {ex.Message}"); }
            finally
            {
                _busy.Remove(userId);
                if (Open)
                {
                    // If the spectator is no longer found, the switches are left as they are.
                    var s = RoomSpectators.Find(userId);
                    if (s != null)
                    {
                        if (_watcherMics.TryGetValue(userId, out var mic2) && mic2.Value != s.MicBlocked) mic2.Apply(s.MicBlocked);
                        if (_watcherChats.TryGetValue(userId, out var chat)  && chat.Value != s.ChatBlocked) chat.Apply(s.ChatBlocked);
                    }
                }
            }
        }

        private VisualElement GuestRow(RoomGuest g)
        {
            var uid = g.UserId;
            var name = SocialUi.PlayerName(g.Name);
            var row = SocialUi.Row(RowH);

            // Remove first — so Chat and Voice sit together as one control.
            var kick = SocialUi.Pill(T("host.kick_player"), () => Router.Open(new KickConfirmSheet(uid, name, null)),
                false, KkColors.StateDanger, 32f, 12f, KkColors.StateDanger, "logout", Cue.PanelOpen);
            kick.name = "host-kick";
            row.Add(kick);
            row.Add(Gap(10f));

            // The named argument sends only the chat value; mic stays null, so the call leaves it
            // unchanged.
            var chatSw = new KkSwitch(g.ChatBlocked, v => Set(uid, chat: v));
            chatSw.name = "host-block-chat";
            row.Add(Toggle(T("host.block_chat"), "chat", chatSw));
            row.Add(Gap(8f));

            var micSw = new KkSwitch(g.MicBlocked, v => Set(uid, mic: v));
            micSw.name = "host-block-mic";
            row.Add(Toggle(T("host.block_mic"), "mic_off", micSw));
            // Stored as (mic, chat), the order that Paint and Resync read.
            _switches[uid] = (micSw, chatSw);

            row.Add(SocialUi.Spacer());
            row.Add(SocialUi.Who(name, T("host.role_guest"), 130f));
            row.Add(Gap(10f));
            row.Add(SocialUi.Avatar(g.AvatarId, 42f));
            return row;
        }

        /// <summary>One on/off control: a small glyph above its switch, so what it governs reads at a glance.</summary>
        private static VisualElement Toggle(string label, string icon, KkSwitch sw)
        {
            var block = Column();
            block.style.alignItems = Align.Center;
            // A fixed width that cannot shrink keeps both toggle columns the same size in every
            // row, whatever the caption length.
            block.style.width = 88f;
            block.style.flexShrink = 0f;
            var caption = Row(0f);
            caption.style.justifyContent = Justify.Center;
            // Fitted so a long translation stays on one line and the column keeps its fixed width.
            var name = Kk.Text(label, 10f, KkFont.NunitoSans, KkColors.TextSecondary,
                TextAnchor.MiddleCenter);
            Kk.Fit(name, 7f);
            caption.Add(name);
            caption.Add(Gap(3f));
            caption.Add(Icon(icon, 12f));
            block.Add(caption);
            block.Add(Gap(0f, 4f));
            block.Add(sw);
            return block;
        }

        /// <summary>
        /// Update a guest's rights, then show what the server recorded. `mic` and `chat` name which
        /// thing changed; `null` leaves it as is. A refused request puts the guest's switch back —
        /// the switch shows the *server's* idea of the world, not the host's wish.
        /// </summary>
        private async void Set(string userId, bool? mic = null, bool? chat = null)
        {
            // One request per guest at a time: the wire call is what the switch waits on, and a second
            // tap while it is out cannot be ordered against the first.
            if (_busy.Contains(userId)) { Resync(userId); return; }
            _busy.Add(userId);
            try
            {
                // A null result means success. Any other value is an error that HostMenu.Failure
                // turns into toast text.
                var error = await RoomRights.SetRights(userId, mic, chat);
                if (!Open) return;
                if (error == null) { Feedback.Play(Cue.UiTap); return; }
                Feedback.Play(Cue.InvalidInput);
                Toast(HostMenu.Failure(error));
            }
            catch (System.Exception ex) { Debug.LogWarning($"[Host] rights: {ex.Message}"); }
            finally
            {
                _busy.Remove(userId);
                // Runs after success, refusal and exception alike, which is how a refused request
                // reverts its switch.
                if (Open) Resync(userId);
            }
        }

        private void Resync(string userId)
        {
            // Does nothing if the guest is gone or has no switch. Otherwise it applies only values
            // that differ; for example, a switch showing blocked while MicBlocked is false gets
            // Apply(false).
            var g = RoomRights.Find(userId);
            if (g == null || !_switches.TryGetValue(userId, out var pair)) return;
            if (pair.mic.Value != g.MicBlocked) pair.mic.Apply(g.MicBlocked);
            if (pair.chat.Value != g.ChatBlocked) pair.chat.Apply(g.ChatBlocked);
        }
    }
}
