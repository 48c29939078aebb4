/*
 * Shows the host a chair-by-chair editor built from RoomRights. It repaints on every
 * RoomRights.Changed event until the sheet closes. Each paint first closes the sheet if the host
 * has lost control, updates the note line, and then rebuilds the chair rows only when their
 * fingerprint changes. Moving a player takes two taps: Pick arms a user id, and MoveTo sends that
 * player to the chosen chair. SetComputer adds or removes a computer player. Both mark the sheet
 * busy while the request runs, then hand the result key to Done, which plays a cue, shows any
 * error and asks RoomRightsSync for a fresh read.
 */
using System;
using System.Text;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Domain.Pairs;
using Fenverel.Online;
using Fenverel.Social;
using Fenverel.Table;
using UnityEngine;
using UnityEngine.UIElements;
using static Fenverel.Core.UI.Kk;

namespace Fenverel.Rooms
{
    // The host's chair editor. Each occupied chair carries a Move button; tapping it arms that
    // person, and the button on a chair they are not in then places them there, or swaps them
    // with whoever sits there. Empty chairs can take a computer, and a computer can be removed.
    //
    // The sheet closes itself whenever the host is not in control.
    public sealed class RoomSeatsSheet : SocialSheet
    {
        /// <summary>
        /// Card width, card height and the height of each chair row.
        /// </summary>
        const float W = 600f, H = 352f, RowH = 50f;

        /// <summary>
        /// The chair to highlight; the default of -1 matches no chair.
        /// </summary>
        readonly int _focus;

        ScrollView _list;
        Label _note;
        /// <summary>
        /// User id of the armed player, or null when no one is being moved.
        /// </summary>
        string _moving;
        /// <summary>
        /// True while a request is running; while set, rows are drawn without action buttons.
        /// </summary>
        bool _busy;

        // What the rows below were last drawn from. The list only rebuilds when something it
        // draws has actually changed, which is also why a repaint does not reset the scroll.
        string _paintedKey;

        public RoomSeatsSheet(int focus = -1) { _focus = focus; }

        protected override void Build()
        {
            MakeCard(W, H);
            Card.name = "room-seats-sheet";
            var head = KkUi.Row(0, Align.Center);
            head.style.justifyContent = Justify.Center;
            Kk.Abs(head, 60, 14, 480, 30);
            head.Add(Text(T("rooms_seating.title"), 21, KkFont.BodyBold, KkColors.TextPrimary));
            head.Add(KkUi.Gap(8));
            head.Add(KkUi.Icon("crown", 24));
            Card.Add(head);
            var close = new KkIconButton("close", 14f, () => Close(), 28f, 9f, Cue.UiBack);
            Kk.Abs(close, W - 46, 16, 28f, 28f);
            Card.Add(close);

            _note = Text("", 11, KkFont.BodyMedium, KkColors.Gold300, TextAnchor.MiddleCenter, wrap: true);
            Kk.Abs(_note, 24, 46, W - 48, 30);
            Kk.Fit(_note, 8);
            Card.Add(_note);

            // The scroll list sits below the note and fills the rest of the card.
            _list = SocialUi.List(16, 80, W - 32, 260, W);
            Card.Add(_list);

            // Subscribed before the first paint and removed in OnClose, so a closed sheet no
            // longer repaints.
            RoomRights.Changed += Paint;
            Paint();
            // A silent background reconcile: the sheet reads the cache itself, so it asks for
            // a fresh read of the current room on open.
            RoomRightsSync.Refresh();
        }

        protected override void OnClose()
        {
            RoomRights.Changed -= Paint;
            base.OnClose();
        }

        // A chair only moves while the host is in control and the room is still in its lobby.
        bool Editable => RoomRights.HostControls && RoomRights.InLobby;

        /// <summary>
        /// Returns -1 unless the room plays in pairs and PairRules supports the seat count. A value
        /// of -1 means the row gets no team colour or badge.
        /// </summary>
        static int TeamOf(int seat) =>
            RoomRights.IsPairs && PairRules.Supports(RoomRights.SeatCount) ? PairRules.TeamOf(seat, RoomRights.SeatCount) : -1;

        void Paint()
        {
            if (!Open) return;
            // Paint runs on every cache change, so losing host control closes the sheet at once.
            if (!RoomRights.HostControls) { Close(); return; }
            var armed = _moving != null ? RoomRights.Find(_moving) : null;
            // If the armed player is no longer in the room, they are disarmed before anything is
            // drawn.
            if (armed == null) _moving = null;

            // A room out of its lobby shows the locked line first; otherwise an armed player gets
            // the pick-a-chair prompt, and the empty-chair count is shown last.
            _note.text = !RoomRights.InLobby ? T("rooms_seating.locked")
                : armed != null ? T("rooms_seating.pick_chair", SocialUi.PlayerName(armed.Name))
                : NoteText();

            // The note above is cheap and always current; the rows below are only rebuilt when
            // something they draw has changed. The rows rise in only on the first paint.
            var entering = _paintedKey == null;
            var key = Key();
            // Same fingerprint as the last rebuild: the rows stay as they are, and so does the
            // scroll position.
            if (key == _paintedKey) return;
            _paintedKey = key;

            var list = _list.contentContainer;
            list.Clear();
            for (int i = 0; i < RoomRights.SeatCount; i++)
            {
                var row = SeatRow(i);
                row.name = $"seat-row-{i}";
                list.Add(row);
                // The rise is staggered by row, so chair 4 starts 0.14 seconds after chair 0.
                if (entering) KkMotion.Rise(row, 0.035f * i);
            }

        }

        // The note names how many chairs are still empty; a full table gets the ready line.
        string NoteText()
        {
            // Counts chairs with neither a member nor a computer. For example, 4 chairs with 2
            // players and 1 computer give 1.
            int empty = 0;
            for (int i = 0; i < RoomRights.SeatCount; i++)
                if (RoomRights.MemberAt(i) == null && RoomRights.ComputerAt(i) == null) empty++;
            return empty > 0 ? T("rooms_seating.note", empty) : T("rooms_seating.note_ready");
        }

        string Key()
        {
            var b = new StringBuilder();
            // Editable, _moving and _busy are part of the fingerprint because they change which
            // buttons a row shows. Anything left out, such as avatars, never causes a rebuild.
            b.Append(RoomRights.SeatCount).Append(RoomRights.IsPairs).Append(Editable).Append(_moving).Append(_busy).Append(';');
            for (int i = 0; i < RoomRights.SeatCount; i++)
            {
                var m = RoomRights.MemberAt(i);
                var c = RoomRights.ComputerAt(i);
                // Each chair adds member id plus name, "c" plus the bot key, or "-". Four chairs
                // with one player give a key like "4TrueTrueFalse;0:u1Ann;1:-;2:-;3:-;", where a
                // null _moving adds nothing.
                b.Append(i).Append(':').Append(m != null ? m.UserId + m.Name : c != null ? "c" + c.BotKey : "-").Append(';');
            }
            return b.ToString();
        }

        VisualElement SeatRow(int seat)
        {
            var member = RoomRights.MemberAt(seat);
            // Only read when nobody human sits there.
            var computer = member == null ? RoomRights.ComputerAt(seat) : null;
            int team = TeamOf(seat);
            // Placing means a player is armed and this chair is not theirs; it may be empty, a
            // computer's chair or another player's.
            bool placing = _moving != null && (member == null || member.UserId != _moving);
            bool moving = member != null && member.UserId == _moving;
            // Edge colour in order of priority: the armed player's chair, then the focused chair,
            // then the team colour, then the plain stroke.
            Color edge = moving ? KkColors.Gold500 : seat == _focus ? KkColors.WithAlpha(KkColors.Gold500, 0.70f)
                       : team >= 0 ? KkColors.WithAlpha(TeamLook.Color(team), 0.60f) : KkColors.GlassStroke;
            float rowH = RowH;

            var r = SocialUi.Row(rowH, placing ? KkColors.WithAlpha(KkColors.Gold500, 0.12f) : null, edge);
            // Chairs can be changed only when the room is editable and no request is running;
            // otherwise rows show no buttons.
            if (Editable && !_busy)
            {
                if (placing)
                {
                    // Label depends on whether the chair is occupied: an occupied chair says swap,
                    // an empty one says put here.
                    r.Add(SocialUi.Pill(T(member != null || computer != null ? "rooms_seating.swap_here" : "rooms_seating.put_here"), () => MoveTo(seat), true, icon: "check", fontSize: 12, cue: Cue.UiTap));
                }
                else if (moving)
                {
                    r.Add(SocialUi.Pill(T("host.cancel"), () => Pick(null), false, fontSize: 12));
                }
                else if (member != null)
                {
                    var move = SocialUi.Pill(T("rooms_seating.move"), () => Pick(member.UserId), false, KkColors.Gold500, fontSize: 12,
                        text: KkColors.Gold300, icon: "forward", cue: Cue.Confirm);
                    move.name = $"seat-move-{seat}";
                    r.Add(move);
                }
                else if (computer != null)
                {
                    var take = SocialUi.Pill(T("rooms_seating.remove_computer"), () => SetComputer(seat, false), false, KkColors.StateDanger, fontSize: 12,
                        text: KkColors.CoralLight);
                    take.name = $"seat-remove-computer-{seat}";
                    r.Add(take);
                }
                else
                {
                    var put = SocialUi.Pill(T("rooms_seating.add_computer"), () => SetComputer(seat, true), true, fontSize: 12,
                        icon: "plus", cue: Cue.PanelOpen);
                    put.name = $"seat-add-computer-{seat}";
                    r.Add(put);
                }
            }
            r.Add(SocialUi.Spacer());

            string name; string role; Color roleColor = KkColors.TextSecondary;
            if (member != null)
            {
                name = SocialUi.PlayerName(member.Name);
                // The host label comes from comparing with HostUserId, not from the member's own
                // IsHost flag.
                role = member.UserId == RoomRights.HostUserId ? T("rooms_seating.line_host") : T("host.role_guest");
            }
            else if (computer != null)
            {
                var profile = SeatCast.Computer(computer.BotKey, computer.Name, computer.AvatarId);
                // Prefers the SeatCast profile's display name and falls back to the stored name
                // when no profile is found.
                name = profile != null ? profile.DisplayName : SocialUi.PlayerName(computer.Name);
                role = T("rooms_seating.line_computer");
            }
            else
            {
                name = T("rooms_seating.empty");
                role = T("rooms_seating.line_waiting");
                roleColor = KkColors.Gold300;
            }
            r.Add(SocialUi.Who(name, role, 170f, roleColor));
            r.Add(KkUi.Gap(8));

            // A dashed circle with a plus, so an empty chair reads as a door and is not the same
            // object as a still face.
            if (member != null)
                r.Add(SocialUi.Avatar(member.AvatarId, 36));
            else if (computer != null)
                r.Add(SocialUi.Avatar(computer.AvatarId, 36));
            else
            {
                var mark = Box();
                mark.style.width = 36; mark.style.height = 36; mark.style.flexShrink = 0;
                mark.style.alignItems = Align.Center; mark.style.justifyContent = Justify.Center;
                mark.Add(Kk.Fill<RoomsUi.DashedCircle>(new RoomsUi.DashedCircle(36)));
                mark.Add(KkUi.Icon("plus_dim", 16));
                r.Add(mark);
            }
            r.Add(KkUi.Gap(10));

            var id = KkUi.Column(Align.FlexEnd);
            id.style.width = 64; id.style.alignItems = Align.Center; id.style.flexShrink = 0;
            if (team >= 0)
            {
                // Word on the left of the disc rather than a stacked caption, so team and chair
                // still read as one line.
                var teamRow = KkUi.Row(0, Align.Center);
                teamRow.style.justifyContent = Justify.Center;
                var badgeName = Text(TeamLook.Name(team), 10, KkFont.BodyBold, TeamLook.Color(team));
                Kk.Fit(badgeName, 7);
                teamRow.Add(badgeName);
                teamRow.Add(KkUi.Gap(4));
                teamRow.Add(TeamLook.Disc(team, 16));
                id.Add(teamRow);
            }
            // Chairs are shown numbered from 1, so seat 0 reads as chair 1.
            var number = Text(T("rooms_seating.chair", seat + 1), 11, KkFont.BodySemiBold, KkColors.TextPrimary);
            Kk.Fit(number, 7);
            id.Add(number);
            r.Add(id);

            // While a player is armed, tapping anywhere on a target row places them, not only the
            // pill.
            if (placing) Kk.Tap(r, () => MoveTo(seat), Cue.UiTap);
            return r;
        }

        /// <summary>
        /// Pick(null) is the cancel action; either way the change of _moving forces a rebuild.
        /// </summary>
        void Pick(string userId) { _moving = userId; Paint(); }

        // The person being moved is captured before the armed state is cleared.
        async void MoveTo(int seat)
        {
            var who = _moving;
            // Ignores a tap while a request is running, when nothing is armed, or when chairs are
            // locked.
            if (_busy || who == null || !Editable) return;
            // Clears the arm and paints at once, so the buttons vanish before the request is sent.
            _busy = true; _moving = null; Paint();
            try
            {
                string key;
                // In Dev mode the seat change is applied locally and treated as a success.
                if (RoomRights.Dev) { RoomRights.DevSeat(who, seat); key = null; }
                else key = await RoomsService.SeatMember(RoomRights.RoomId, who, seat);
                // A null key means success; any other key names a server error.
                Done(key);
            }
            catch (Exception e) { Debug.LogWarning($"[Seats] move: {e.Message}"); }
            finally { _busy = false; if (Open) Paint(); }
        }

        // Puts a computer into an empty chair, or takes one out.
        async void SetComputer(int seat, bool computer)
        {
            if (_busy || !Editable) return;
            // Paints right away so every row loses its buttons while the request runs.
            _busy = true; Paint();
            try
            {
                string key;
                if (RoomRights.Dev) { RoomRights.DevComputer(seat, computer); key = null; }
                else key = await RoomsService.SetComputer(RoomRights.RoomId, seat, computer);
                Done(key);
            }
            catch (Exception e) { Debug.LogWarning($"[Seats] computer: {e.Message}"); }
            finally { _busy = false; if (Open) Paint(); }
        }

        void Done(string key)
        {
            // The sheet closed during the request, so no sound or toast is given.
            if (!Open) return;
            // Success plays the navigate cue. Outside Dev mode a fresh read is requested either
            // way, so the chairs match the server after a success or a refusal.
            if (key == null) { Feedback.Play(Cue.UiTap); if (!RoomRights.Dev) RoomRightsSync.Refresh(); return; }
            Feedback.Play(Cue.InvalidInput);
            Toast(ErrorText(key));
            if (!RoomRights.Dev) RoomRightsSync.Refresh();
        }

        // Maps a server error key to its localized text, falling back to a generic line.
        public static string ErrorText(string key)
        {
            // A key k is looked up as rooms_seating.err.k, and a key with no translation falls
            // back to the generic line.
            var loc = "rooms_seating.err." + key;
            return Fenverel.Core.Loc.Loc.Has(loc) ? Fenverel.Core.Loc.Loc.Tr(loc) : Fenverel.Core.Loc.Loc.Tr("rooms_seating.err.other");
        }
    }
}
