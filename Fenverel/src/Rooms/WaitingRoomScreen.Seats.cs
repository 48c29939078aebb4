/*
 * Draws the seats around the table photo and wires their taps. PaintSeats compares each seat's key
 * with the one it was last drawn from and rebuilds only those that differ. A room read that
 * changes one seat therefore leaves the others and their animations alone. SeatView decides both
 * the look and the tap from the room's state. Host-seated tables send taps to the chair sheet,
 * open pairs seats to a team move, and other open seats to copying the code.
 */
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Online;
using Fenverel.Social.RoomChat;
using Fenverel.Shell;
using Fenverel.Shell.Data;
using Fenverel.Table;

namespace Fenverel.Rooms
{
    // ───────────────────────────────────────────────────────────────────────
    // The seats: how each one is drawn and what a tap on it does — a free
    // seat copies the code, moves a player to another team, or opens the
    // host's chair sheet.
    // ───────────────────────────────────────────────────────────────────────
    public sealed partial class WaitingRoomScreen
    {
        // Repaints only the seats whose content changed.
        private void PaintSeats(bool animate)
        {
            foreach (var s in _roster)
            {
                // The key captures everything the view depends on, so equal keys mean the existing
                // view is kept.
                var key = SeatKey(s);
                if (!_seatKeys.TryGetValue(s.Slot, out var old) || old != key)
                {
                    // The old view's tweens are stopped before it is removed, so nothing animates
                    // a detached element.
                    if (_seatViews.TryGetValue(s.Slot, out var stale)) { KkMotion.StopTree(stale); stale.RemoveFromHierarchy(); }
                    var view = SeatView(s);
                    var team = TeamOf(s);
                    if (team >= 0)
                    {
                        // The team mark at the seat's corner.
                        var mark = TeamLook.Disc(team, 18);
                        mark.style.position = Position.Absolute;
                        mark.style.left = 18; mark.style.top = -4;
                        mark.pickingMode = PickingMode.Ignore;
                        view.Add(mark);
                    }
                    // Anchors give the seat's centre on x and its top on y; the view is 96 wide,
                    // so it starts 48 to the left.
                    var at = Anchors[s.Slot];
                    KkUi.Place(view, at.x - 48, at.y, Column, 80);
                    _seatLayer.Add(view);
                    _seatViews[s.Slot] = view;
                    _seatKeys[s.Slot] = key;
                    // Only other players' arrivals make a sound. The first paint from Build passes
                    // false, because OnEnter animates the seats itself.
                    if (animate)
                    {
                        KkMotion.Pop(view, 0f, 0.6f, 0.45f);
                        if (s.Occupant != null && !s.Occupant.IsMe)
                            Feedback.Play(Cue.Notice);
                    }
                }
            }
        }

        /// <summary>
        /// Example: seat 2, empty, seen by the owner of a host-seated table gives 2a-. A computer
        /// puts a c before the name, avatar and host fields, and a ready member ends in |r.
        /// Including CanArrange rebuilds the views when arranging opens or closes, since their tap
        /// handlers depend on it.
        /// </summary>
        private string SeatKey(WaitingSeat s)
            => s.SeatIndex + (CanArrange ? "a" : "") + (s.Occupant == null ? "-"
            : (s.Occupant.IsComputer ? "c" : "") + (s.Occupant.IsMe ? "me" : "")
            + "|" + s.Occupant.Name + "|" + s.Occupant.AvatarId + "|" + s.Occupant.IsHost + (s.Occupant.Pending ? "|p" : "") + (s.Occupant.Ready ? "|r" : ""));

        // The quick room's mark that this player has pressed play.
        private static VisualElement ReadyBadge()
        {
            var badge = Fenverel.Core.UI.Kk.Solid(KkColors.StateSuccess, 10, KkColors.BgDeep, 2);
            badge.name = "quick-ready";
            badge.style.position = Position.Absolute;
            badge.style.width = 20; badge.style.height = 20;
            // Sits over the upper right of the 52-wide face; ignoring picks lets the seat's tap
            // pass through it.
            badge.style.left = 58; badge.style.top = -3;
            badge.style.alignItems = Align.Center; badge.style.justifyContent = Justify.Center;
            badge.pickingMode = PickingMode.Ignore;
            badge.Add(KkUi.Icon("check_white", 12));
            return badge;
        }

        private VisualElement SeatView(WaitingSeat seat)
        {
            var view = Fenverel.Core.UI.Kk.Box("seat");
            view.style.flexDirection = FlexDirection.Column; view.style.alignItems = Align.Center;
            var o = seat.Occupant;
            var team = TeamOf(seat);                           // the side the rules give this seat
            if (o == null)
            {
                var disc = Fenverel.Core.UI.Kk.Box(null);
                disc.style.width = Avatar; disc.style.height = Avatar; disc.style.alignItems = Align.Center; disc.style.justifyContent = Justify.Center;
                var dashes = Fenverel.Core.UI.Kk.Fill(new RoomsUi.DashedCircle(Avatar));
                disc.Add(dashes); disc.Add(KkUi.Icon("plus_dim", 22));
                view.Add(disc);
                view.Add(KkUi.Gap(0, 4));
                // On a pairs room the tap moves the player to this team, so
                // the label says so.
                var tappable = team >= 0 && _online && !HostSeats;
                // Label order: quick rooms first, then a team move, then host-seated chairs by
                // owner or guest, and an invite for everything else.
                var word = Fenverel.Core.UI.Kk.Text(T(Quick ? "quick.seat_open" : tappable ? "pairs.move_here"
                    : HostSeats ? (_room.IsMine ? "rooms_seating.chair_tap" : "rooms_seating.empty")
                    : "rooms.invite_player"),
                    10, KkFont.Body,
                    (HostSeats && _room.IsMine) ? KkColors.Gold300 : KkColors.TextPrimary);
                word.style.height = 18; word.style.maxWidth = Column;
                word.style.paddingLeft = 8; word.style.paddingRight = 8;
                word.style.backgroundColor = KkColors.Translucent(KkColors.GlassDark);
                Fenverel.Core.UI.Kk.Radius(word, 9); Fenverel.Core.UI.Kk.Fit(word, 7);
                view.Add(word);
                var index = seat.SeatIndex;
                // The index is copied into a local so each closure keeps its own seat.
                if (HostSeats) Fenverel.Core.UI.Kk.Tap(view, () => OnChair(index));
                else if (tappable) Fenverel.Core.UI.Kk.Tap(view, () => MoveTo(index));
                else Fenverel.Core.UI.Kk.Tap(view, CopyCode);       // code copy
                return view;
            }
            // The ring's colour follows the team first, then a computer, me, and other players.
            var ring = team >= 0 ? TeamLook.Color(team) : o.IsComputer ? KkColors.Gold500 : o.IsMe ? KkColors.GlassStroke : KkColors.StateSuccess;
            var face = Fenverel.Core.UI.Kk.Solid(new Color(0, 0, 0, 0), 26, ring, 2.5f);
            face.style.width = Avatar; face.style.height = Avatar; face.style.alignItems = Align.Center; face.style.justifyContent = Justify.Center;
            face.Add(RoomsUi.Face(o.AvatarId, 44f));
            view.Add(face);
            if (Quick && o.Ready && !o.IsComputer) view.Add(ReadyBadge());
            view.Add(KkUi.Gap(0, 4));
            var pill = KkUi.Row(0, Align.Center);
            pill.style.backgroundColor = KkColors.GlassDark; Fenverel.Core.UI.Kk.Radius(pill, 999);
            pill.style.paddingLeft = 8; pill.style.paddingRight = 8; pill.style.height = 20; pill.style.maxWidth = 106;
            // Other human players get a check mark, except in quick rooms.
            if (!o.IsMe && !o.IsComputer && !Quick)
            {
                pill.Add(KkUi.Icon("check", 12));
                pill.Add(KkUi.Gap(4, 0));
            }
            // A member with no name falls back to the unknown-host text.
            var name = o.IsMe ? T("rooms.you") : (string.IsNullOrEmpty(o.Name) ? T("rooms.host_unknown") : o.Name);
            // Computers carry the computer tag; quick rooms drop the host tag.
            var label = o.IsComputer ? T("rooms_seating.computer_tag", name) : (o.IsHost && !Quick ? T("rooms.host_tag", name) : name);
            // A seat still deciding on a rematch is held, not taken: faded,
            // with a badge under the name.
            var deciding = Quick && o.Pending && !o.IsMe;
            // Only the face's contents are faded; the ring keeps its full colour.
            if (deciding)
                foreach (var child in face.Children()) child.style.opacity = 0.45f;
            var l = Fenverel.Core.UI.Kk.Text(label, 11, KkFont.Body, o.IsComputer ? KkColors.Gold300 : KkColors.TextPrimary);
            l.style.flexShrink = 1; l.style.maxWidth = 82;
            Fenverel.Core.UI.Kk.Fit(l, 7); pill.Add(l);
            view.Add(pill);
            if (deciding)
            {
                var badge = Fenverel.Core.UI.Kk.Text(T("live.deciding"), 9, KkFont.Body, KkColors.Gold300);
                badge.name = "quick-deciding";
                badge.style.height = 16;
                // A breath between the pill and the badge under it.
                badge.style.marginTop = 2;
                badge.style.paddingLeft = 6; badge.style.paddingRight = 6;
                badge.style.maxWidth = Column;
                badge.style.backgroundColor = KkColors.Translucent(KkColors.GlassDark);
                Fenverel.Core.UI.Kk.Radius(badge, 8); Fenverel.Core.UI.Kk.Fit(badge, 7);
                view.Add(badge);
            }
            // On a host-seated table every chair opens the chair sheet.
            if (HostSeats)
            {
                var index = seat.SeatIndex;
                Fenverel.Core.UI.Kk.Tap(view, () => OnChair(index));      // every chair speaks for itself
            }
            return view;
        }
    }
}
