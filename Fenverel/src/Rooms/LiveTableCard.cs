/*
 * Builds one horizontal row for a live table from a LiveTable model, plus a reusable coral live
 * badge. Build adds children in a fixed order: join button or full label, optional watch pill, the
 * round and seats column, the growing faces strip, then the game column with the badge. That order
 * is what the flex row shows. Callers supply the join and watch actions; the card keeps no state
 * and only reads LiveTable flags to choose widths, colours and which controls exist.
 */
using Fenverel.Core.Audio;
using Fenverel.Core.App;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Online;
using Fenverel.Table;
using UnityEngine;
using UnityEngine.UIElements;
using static Fenverel.Core.UI.Kk;

namespace Fenverel.Rooms
{
    /// <summary>صف واحد لخوانة شغالة: الوجوه والجولة واللعبة وزر الدخول وزر المشاهدة.</summary>
    public static class LiveTableCard
    {
        /// <summary>
        /// Fixed row height; the row also has flexShrink 0, so it keeps this height inside a flex
        /// container.
        /// </summary>
        public const float Height = 56f;
        /// <summary>
        /// Avatar size inside each 32-wide face ring, leaving room for the ring border.
        /// </summary>
        const float FaceSize = 28f;

        public static VisualElement Build(LiveTable t, float width, System.Action onJoin, System.Action onWatch)
        {
            var row = KkUi.Row(0f, Align.Center);
            row.name = "live-" + t.RoomId;
            row.style.width = width;
            row.style.height = Height;
            row.style.flexShrink = 0f;
            row.style.paddingLeft = 10f;
            row.style.paddingRight = 12f;
            row.style.backgroundColor = KkColors.WithAlpha(KkColors.Gold500, 0.08f);
            Kk.Radius(row, 16f);
            Kk.Border(row, KkColors.WithAlpha(KkColors.Gold500, 0.75f), 1.2f);

            // A joinable table gets a join button, 150 wide when the join lands at the next match
            // and 104 otherwise. A full table instead gets a 104 by 32 label in the same slot.
            if (t.Joinable)
            {
                var join = new KkButton(t.JoinText, onJoin, ButtonStyle.Primary,
                    t.JoinsNextMatch ? 150 : 104, 32f, 12f, 13f, KkFont.Amiri, Cue.RoundWin);
                join.name = "live-join";
                row.Add(join);
            }
            else
            {
                var full = Kk.Text(Loc.Tr("live.full"), 11f, KkFont.Amiri, KkColors.TextSecondary, TextAnchor.MiddleCenter);
                full.name = "live-full";
                full.style.width = 104;
                full.style.height = 32f;
                full.style.backgroundColor = KkColors.GlassFill;
                Kk.Radius(full, 12f);
                Kk.Border(full, KkColors.GlassStroke);
                Kk.Fit(full, 8f);
                row.Add(full);
            }

            // The watch pill and its 8-unit gap are added only when CanWatch is true; a full
            // audience still shows the pill, dimmed.
            if (t.CanWatch)
            {
                row.Add(KkUi.Gap(8f, 0f));
                row.Add(WatchPill(t, onWatch));
            }

            row.Add(KkUi.Gap(14f, 0f));

            var meta = KkUi.Column(Align.FlexEnd);
            meta.style.flexShrink = 0f;
            var round = Kk.Text(t.RoundText, 13f, KkFont.Amiri, KkColors.TextPrimary, TextAnchor.MiddleRight);
            round.name = "live-round";
            meta.Add(round);
            // Seats text turns gold when any seat is held by a computer, and is capped at 150 wide
            // and fitted down to 7.
            var seats = Kk.Text(t.SeatsText, 10f, KkFont.Amiri, t.Computers > 0 ? KkColors.Gold300 : KkColors.TextSecondary, TextAnchor.MiddleRight);
            seats.style.maxWidth = 150;
            Kk.Fit(seats, 7f);
            meta.Add(seats);
            row.Add(meta);

            var faces = KkUi.Row(0f, Align.Center);
            // This is the only child set to grow, so it takes the leftover width and centres the
            // faces within it.
            faces.style.flexGrow = 1f;
            faces.style.flexShrink = 1f;
            faces.style.justifyContent = Justify.Center;
            faces.Add(Faces(t));
            row.Add(faces);

            var game = KkUi.Column(Align.FlexEnd);
            game.style.flexShrink = 0f;
            game.Add(LiveBadge());
            game.Add(KkUi.Gap(0f, 4f));
            var gameText = Kk.Text(t.GameText, 11f, KkFont.Amiri, t.IsBint ? KkColors.Gold300 : KkColors.TextPrimary, TextAnchor.MiddleRight);
            gameText.style.maxWidth = 140;
            Kk.Fit(gameText, 8f);
            game.Add(gameText);
            row.Add(game);

            return row;
        }

        public static VisualElement LiveBadge()
        {
            // A pill of fixed height 18 that never shrinks, holding the localized live label, a
            // 5-unit gap and a 7-unit coral dot made round by its 3.5 radius.
            var row = KkUi.Row(0f, Align.Center);
            row.name = "live-badge";
            row.style.height = 18f;
            row.style.paddingLeft = 7f;
            row.style.paddingRight = 7f;
            row.style.flexShrink = 0f;
            row.style.backgroundColor = KkColors.WithAlpha(KkColors.Coral, 0.22f);
            Kk.Radius(row, 9f);
            Kk.Border(row, KkColors.Coral);
            row.Add(Kk.Text(Loc.Tr("live.badge"), 10f, KkFont.Amiri, KkColors.CoralLight,
                TextAnchor.MiddleCenter));
            row.Add(KkUi.Gap(5f, 0f));
            var dot = Kk.Solid(KkColors.Coral, 3.5f);
            dot.style.width = 7f;
            dot.style.height = 7f;
            dot.style.flexShrink = 0f;
            row.Add(dot);
            return row;
        }

        static VisualElement Faces(LiveTable t)
        {
            var row = KkUi.Row(0f, Align.Center);
            row.style.flexShrink = 0f;
            // n counts faces across both loops, so a 3-unit gap comes before every face except the
            // very first, for humans and computers alike.
            int n = 0;
            foreach (LiveTable.Player p in t.Players)
            {
                if (n++ > 0)
                {
                    row.Add(KkUi.Gap(3f, 0f));
                }

                var face = Solid(new Color(0f, 0f, 0f, 0f), 16f, KkColors.StateSuccess, 2f);
                face.style.width = 32;
                face.style.height = 32;
                face.style.alignItems = Align.Center;
                face.style.justifyContent = Justify.Center;
                face.Add(RoomsUi.Face(p.AvatarId, FaceSize));
                row.Add(face);
            }

            // Computer seats come from ComputerNames.For with the table's seats; they get a
            // thinner gold ring and 0.55 opacity, while human faces use a 2-wide success-coloured
            // ring.
            foreach (RoomComputerSeat c in ComputerNames.For(t.Seats, t.ComputerSeats))
            {
                if (n++ > 0)
                {
                    row.Add(KkUi.Gap(3f, 0f));
                }

                var face = Solid(new Color(0f, 0f, 0f, 0f), 16f, KkColors.Gold500, 1.5f);
                face.style.width = 32;
                face.style.height = 32;
                face.style.alignItems = Align.Center;
                face.style.justifyContent = Justify.Center;
                face.style.opacity = 0.55f;
                face.Add(RoomsUi.Face(c.AvatarId, FaceSize));
                row.Add(face);
            }

            return row;
        }

        static VisualElement WatchPill(LiveTable t, System.Action onWatch)
        {
            bool full = t.WatchFull;
            var pill = Solid(full ? KkColors.GlassFill : KkColors.WithAlpha(KkColors.Gold500, 0.14f), 16f,
                full ? KkColors.GlassStroke : KkColors.Gold500);
            pill.name = "live-watch";
            // Direction flips with Loc.IsRtl in the opposite sense to the score cells, so the
            // label and eye icon trade sides between languages.
            pill.style.flexDirection = Loc.IsRtl ? FlexDirection.Row : FlexDirection.RowReverse;
            pill.style.alignItems = Align.Center;
            pill.style.flexShrink = 0f;
            pill.style.height = 32f;
            pill.style.paddingLeft = 10f;
            pill.style.paddingRight = 10f;
            pill.Add(Kk.Text(Loc.Tr("live.watch"), 12f, KkFont.Amiri,
                full ? KkColors.TextSecondary : KkColors.TextPrimary));
            pill.Add(KkUi.Gap(5f, 0f));
            pill.Add(KkUi.Icon("eye", 14f));
            // A full audience dims the whole pill, but the tap is still wired to onWatch; only the
            // cue changes, to Cue.Blocked.
            if (full)
            {
                pill.style.opacity = 0.55f;
            }

            Kk.Tap(pill, onWatch, full ? Cue.Blocked : Cue.RoundWin);
            return pill;
        }
    }
}
