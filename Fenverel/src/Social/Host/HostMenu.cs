/*
 * Builds the host-facing pieces of a room. A waiting-room entry row shows itself only while
 * RoomRights marks the local user as host, next to a crown badge, an invite action and a map from
 * failure keys to toast text. HostPlayersSheet lists RoomRights.Guests with mute chips, and
 * tapping a row opens that guest's HostPlayerSheet. The entry row and the sheet both listen to the
 * static RoomRights.Changed event to repaint. Each removes its handler on detach or close, so the
 * event keeps no stale handlers.
 */
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Online;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social.Host
{
    /// <summary>The room host's door onto moderation: <see cref="Entry"/> docks under a waiting room's card, <see cref="Badge"/> marks the host.</summary>
    public static class HostMenu
    {
        static string T(string key, params object[] args) => Loc.Tr(key, args);
        static Router R => Fenverel.App.FenverelApp.Instance.Router;

        /// <summary>Whether the room's rights are currently held.</summary>
        public static bool IsHost() => RoomRights.IsHost;

        /// <summary>The full-width waiting-room row that opens the host menu. Shown only while the room's rights are held; recomputes on attach and on every rights change.</summary>
        public static VisualElement Entry()
        {
            var row = Kk.Solid(KkColors.WithAlpha(KkColors.Gold500, 0.16f), radius: 14f, stroke: KkColors.Gold500, strokeWidth: 1.5f);
            row.name = "host-entry";
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            // A fixed height and zero shrink keep the row from collapsing when the card is short
            // on space.
            row.style.height = 48;
            row.style.flexShrink = 0;
            // Breathes off its module (the waiting card adds no spacing of its own).
            row.style.marginTop = 5;
            row.style.paddingLeft = 10;
            row.style.paddingRight = 10;
            // The chevron leads, the text block runs across and the crown closes the trailing edge.
            row.Add(KkUi.Icon("forward", 18f));
            row.Add(KkUi.Gap(10, 0));
            var text = Kk.Box();
            text.style.flexDirection = FlexDirection.Column;
            // Column alignment flips with Loc.IsRtl, while the labels themselves stay anchored
            // right in either direction.
            text.style.alignItems = Loc.IsRtl ? Align.FlexEnd : Align.FlexStart;
            text.style.flexGrow = 1;
            // The RTL row's wide gap squeezes its stretching text column instead of overflowing the label.
            text.style.flexShrink = 1;
            var title = Kk.Text(T("host.menu_title"), 14, KkFont.BodyBold, KkColors.Gold300, TextAnchor.MiddleRight);
            // Fit lets the title shrink to 9 points, and the subtitle below to 7, instead of
            // clipping long translations.
            Kk.Fit(title, minSize: 9f);
            text.Add(title);
            var sub = Kk.Text(T("host.menu_sub"), 10, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleRight);
            Kk.Fit(sub, minSize: 7f);
            text.Add(sub);
            row.Add(text);
            row.Add(KkUi.Gap(10, 0));
            row.Add(KkUi.Icon("crown", 24f));

            Kk.Tap(row, () => R.Open(new HostMenuSheet()));

            // Visibility and the subtitle both follow RoomRights; a public room swaps in the
            // public subtitle key.
            void OnRights()
            {
                Kk.Show(row, RoomRights.IsHost);
                sub.text = T(RoomRights.IsPrivate ? "host.menu_sub" : "host.menu_sub_public");
            }
            System.Action onChange = OnRights;
            // Removing the handler before adding it means re-attaching never registers it twice.
            // Detach removes it so the static event stops holding the row.
            row.RegisterCallback<AttachToPanelEvent>(_ => { RoomRights.Changed -= onChange; RoomRights.Changed += onChange; OnRights(); });
            row.RegisterCallback<DetachFromPanelEvent>(_ => RoomRights.Changed -= onChange);
            // Also run once at build time, so the row is correct before it is ever attached.
            OnRights();
            // Skipped when no room id is staged.
            if (RoomRights.RoomId != null) Fenverel.Rooms.RoomRightsSync.Refresh();
            return row;
        }

        /// <summary>The thin host pill with its crown.</summary>
        public static VisualElement Badge(float font = 10f)
        {
            // A radius of 999 is more than half of any badge height, which gives fully rounded
            // ends.
            var badge = Kk.Solid(KkColors.WithAlpha(KkColors.Gold500, 0.20f), radius: 999f, stroke: KkColors.Gold500, strokeWidth: 1f);
            badge.name = "host-badge";
            badge.style.flexDirection = FlexDirection.Row;
            badge.style.alignItems = Align.Center;
            badge.style.flexShrink = 0;
            badge.style.paddingLeft = 8;
            badge.style.paddingRight = 8;
            badge.style.paddingTop = 2;
            badge.style.paddingBottom = 3;
            badge.Add(Kk.Text(T("host.badge"), font, KkFont.BodyBold, KkColors.Gold300));
            badge.Add(KkUi.Gap(4, 0));
            // The crown is 4 points larger than the text, so a 10-point badge gets a 14-point
            // crown.
            badge.Add(KkUi.Icon("crown", font + 4f));
            return badge;
        }

        /// <summary>Open the friend invite for the standing room; the dev fixture room only plays the denied cue.</summary>
        public static void Invite()
        {
            // A dev fixture or a missing room id ends with the denied cue and opens no invite.
            if (RoomRights.Dev || string.IsNullOrEmpty(RoomRights.RoomId)) { Feedback.Play(Cue.Blocked); return; }
            SocialRoutes.OpenInviteFriends(RoomRights.RoomId, null, null, null, null);
        }

        /// <summary>Maps a host-side failure key to its toast text.</summary>
        public static string Failure(string key) => key switch
        {
            "ROOM_HOST_ONLY" => T("host.err_host_only"),
            "ROOM_NOT_PRIVATE" => T("host.err_not_private"),
            "ROOM_IN_MATCH" => T("rooms_seating.err.ROOM_IN_MATCH"),
            "ROOM_SEAT_OFFER_PENDING" => T("rooms_seating.err.ROOM_SEAT_OFFER_PENDING"),
            "SPECTATOR_NOT_FOUND" => T("spectate.err_not_found"),
            "ROOM_MEMBER_NOT_FOUND" => T("host.err_gone"),
            "OFFLINE" or "TIMEOUT" => T("social.unreachable"),
            _ => T("host.err_failed"),
        };
    }

    /// <summary>The host's guest list — one row per guest, each opening that guest's pane; the row carries name, avatar, and the current mutes as icon chips.</summary>
    public sealed class HostPlayersSheet : SocialSheet
    {
        /// <summary>
        /// Created in Build and refilled by Paint on every rights change.
        /// </summary>
        UnityEngine.UIElements.ScrollView _list;
        UnityEngine.UIElements.Label _empty;

        protected override void Build()
        {
            MakeCard(420f, 300f);
            Title(T("host.manage_players"), 14f, 22f);
            var badge = HostMenu.Badge(10f);
            // Auto width after Abs lets the badge size itself to its text instead of the fixed
            // 110.
            Kk.Abs(badge, 18, 22, 110, 20);
            badge.style.width = StyleKeyword.Auto;
            Card.Add(badge);

            var close = new KkIconButton("close", 14f, () => Close(), 28f, 9f);
            Kk.Abs(close, 374, 16, 28, 28);
            Card.Add(close);

            _list = SocialUi.List(18, 58, 384, 228, 420);
            Card.Add(_list);
            _empty = SocialUi.Status(T("host.no_guests"), 384f, 60f);
            Kk.Abs(_empty, 18, 120, 384, 60f);
            Card.Add(_empty);

            // Subscribed only after the list and empty label exist, because Paint uses both;
            // OnClose removes the handler.
            RoomRights.Changed += Paint;
            Paint();
        }

        protected override void OnClose()
        {
            RoomRights.Changed -= Paint;
            base.OnClose();
        }

        void Paint()
        {
            // A Changed event can still arrive after the sheet has closed; this guard stops a
            // closed sheet from being rebuilt.
            if (!Open) return;
            var content = _list.contentContainer;
            // Every paint clears and recreates all rows, so no row state carries over between
            // changes.
            content.Clear();
            var guests = RoomRights.Guests();
            Kk.Show(_empty, guests.Count == 0);
            // index names each row and staggers its rise: row 0 starts at once, row 2 after 0.08
            // seconds.
            var index = 0;
            foreach (var g in guests)
            {
                var guest = g;
                var row = SocialUi.Row(48f);
                row.name = "host-guest-" + index;
                row.Add(KkUi.Icon("forward", 16f));
                row.Add(KkUi.Gap(8, 0));
                if (g.MicBlocked) row.Add(StateIcon("mic_off"));
                if (g.ChatBlocked) row.Add(StateIcon("chat"));
                row.Add(SocialUi.Spacer());
                var who = KkUi.Row(0, Align.Center);
                // The name line turns the danger color when either mute is on.
                who.Add(SocialUi.Who(SocialUi.PlayerName(g.Name), Line(g), 220f, g.MicBlocked || g.ChatBlocked ? KkColors.StateDanger : KkColors.TextSecondary));
                who.Add(KkUi.Gap(8, 0));
                who.Add(SocialUi.Avatar(g.AvatarId, 34f));
                row.Add(who);
                Kk.Tap(row, () => Router.Open(new HostPlayerSheet(guest.UserId)));
                content.Add(row);
                // Rows cascade in.
                KkMotion.Rise(row, 0.04f * index++, 10f);
            }
        }

        /// <summary>A tinted round state chip.</summary>
        static VisualElement StateIcon(string icon)
        {
            // A radius of 11 on a 22-point square makes the chip a circle.
            var bg = Kk.Solid(KkColors.StateDanger, 11);
            bg.style.width = 22;
            bg.style.height = 22;
            bg.style.marginLeft = 4;
            bg.style.alignItems = Align.Center;
            bg.style.justifyContent = UnityEngine.UIElements.Justify.Center;
            bg.Add(KkUi.Icon(icon, 13f));
            return bg;
        }

        static string Line(RoomGuest g)
        {
            // The combined case is checked first; otherwise a guest with both mutes would read as
            // only mic-blocked.
            if (g.MicBlocked && g.ChatBlocked) return T("host.line_both");
            if (g.MicBlocked) return T("host.line_mic");
            if (g.ChatBlocked) return T("host.line_chat");
            return T("host.line_free");
        }
    }
}
