/*
 * Builds the end-of-match results overlay as a tree of UI Toolkit elements and returns it for the
 * caller to attach. Build computes the ranking once, puts the top three on a podium with the
 * winner in the middle, and puts places four onward in a row beneath. It then adds the payout
 * reason line, the XP and VIP strip and the buttons. Place and Rest each create one RewardPill per
 * seat and store it in a shared array indexed by seat. The local Paint function repaints every
 * pill, the reason line and the XP chip from that array, both at build time and whenever the
 * rewards change.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using PrimeTween;
using Fenverel.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Domain.Bint;
using Fenverel.Store;
using Fenverel.Table;
namespace Fenverel.Bint
{
    /// <summary>The final standings.</summary>
    internal sealed class BintGameResult
    {
        /// <summary>
        /// Vertical positions of the stacked sections, from the podium down to the buttons.
        /// </summary>
        internal const float PodiumTop = 22;
        internal const float RestTop = 258;
        internal const float NoteTop = 291;
        internal const float VipTop = 309;
        internal const float ButtonsTop = 342;

        /// <summary>
        /// The three callbacks are invoked with ?. so a null one makes its button do nothing;
        /// rewards may be null, in which case Paint shows an XP of -1 and no change subscription is
        /// made.
        /// </summary>
        public static VisualElement Build(
            BintView v,
            SeatProfile[] cast,
            MatchRewards rewards,
            Action onAgain,
            Action onHome,
            Action onLedger)
        {
            var panel = BintPanelUi.Overlay("bint-game-result");

            // The scrim overhangs the panel by 400 on each side and 300 above and below;
            // PickingMode.Position lets pointer events land on it rather than on whatever lies
            // behind.
            var scrim = Kk.Fill(Kk.Box(null));
            scrim.style.left = -400;
            scrim.style.right = -400;
            scrim.style.top = -300;
            scrim.style.bottom = -300;
            scrim.style.backgroundColor = KkColors.BgDeep;
            scrim.pickingMode = PickingMode.Position;
            panel.Add(scrim);
            KkMotion.Opacity(scrim, 0, 1, 0.36f, 0, Ease.OutCubic);

            var glow = KkUi.Glow(KkColors.WithAlpha(KkColors.Gold300, 0.35f));
            glow.Abs(212, 14, 420, 260);
            panel.Add(glow);
            KkMotion.Opacity(glow, 0, 1, 0.36f, 0, Ease.OutCubic);

            var rank = BintPanelUi.Ranking(v);

            // True if any round in the history was flagged Fasl; an empty history leaves it false.
            // The flag is computed once and shared by the note and the winner's badge.
            bool fasl = false;
            foreach (var r in v.History) fasl |= r.Fasl;

            var note = Kk.Text(Note(v, cast, fasl), 12, KkFont.Body, KkColors.TextSecondary)
                .Abs(172, 4, 500, 18);
            note.Fit(8);
            panel.Add(note);

            // Indexed by seat, not by place, so slots for seats missing from the ranking stay
            // null, and Paint skips them with ?..
            var pills = new RewardPill[v.N];

            var podium = H.Row(Align.FlexEnd);
            panel.Add(H.CenterAt(PodiumTop, podium));

            // Places are built third, first, second and added in that order, so the winner sits in
            // the middle; rank[0] is read without a check, so the ranking must not be empty. With
            // two players only first and second appear, with no leading gap.
            var third = rank.Length > 2 ? Place(v, cast, rewards, rank[2], 3, fasl, pills) : null;
            var first = Place(v, cast, rewards, rank[0], 1, fasl, pills);
            var second = rank.Length > 1 ? Place(v, cast, rewards, rank[1], 2, fasl, pills) : null;
            if (third != null) { podium.Add(third); podium.Add(H.Gap(34)); }
            podium.Add(first);
            if (second != null) { podium.Add(H.Gap(34)); podium.Add(second); }

            // Orders 0, 1 and 2 give delays of 0.25, 0.34 and 0.43 s, so the winner appears last.
            if (third != null) Reveal(third, 0);
            if (second != null) Reveal(second, 1);
            Reveal(first, 2);

            // Places four and up rise one after another; rank index 5 (place 6) starts at 0.7 +
            // 0.08 × 2 = 0.86 s.
            if (rank.Length > 3)
            {
                var rest = H.Row(Align.Center);
                for (var i = 3; i < rank.Length; i++)
                {
                    if (i > 3) rest.Add(H.Gap(10));
                    var at = i;
                    var row = Rest(v, cast, rewards, rank[at], at + 1, pills);
                    rest.Add(row);
                    KkMotion.Rise(row, 0.7f + 0.08f * (at - 3), 10, 0.4f);
                }

                panel.Add(H.CenterAt(RestTop, rest));
            }

            // Starts empty; Paint fills it in, or hides it when there is no reason line.
            var why = Kk.Text("", 11, KkFont.Body, KkColors.TextSecondary).Abs(122, NoteTop, 600, 16);
            panel.Add(why);

            var coins = H.Row(Align.Center);
            var xpChip = new XpChip();
            var xp = xpChip.Root;
            coins.Add(xp);
            var xpGap = H.Gap(8);
            coins.Add(xpGap);
            coins.Add(new VipXpLine(() => FenverelApp.Instance.Router));
            panel.Add(H.CenterAt(VipTop, coins));

            // Reads rewards afresh on each call, so it can run again after a change. The XP gap is
            // hidden unless the amount is positive, so no stray spacing shows beside an empty
            // chip.
            void Paint()
            {
                foreach (var p in pills) p?.Paint(rewards);
                var line = WhyLine(rewards, v);
                why.text = line ?? "";
                H.Display(why, line != null);
                var xpAmount = rewards != null ? rewards.MyXp : -1;
                xpChip.Set(xpAmount);
                H.Display(xpGap, xpAmount > 0);
            }

            Paint();

            if (rewards != null)
            {
                // The delegate is kept in a variable so that the exact same instance can be
                // removed on detach. Otherwise the rewards object would keep calling Paint on a
                // panel that is no longer shown.
                Action changed = () => Paint();
                rewards.Changed += changed;
                panel.RegisterCallback<DetachFromPanelEvent>(_ => rewards.Changed -= changed);
            }

            var buttons = H.Row(Align.Center);
            buttons.Add(new KkButton(BintPanelUi.T("gr.ledger"), () => onLedger?.Invoke(), ButtonStyle.Ghost, 120, 40, font: KkFont.BodyBold, cue: Cue.UiTap));
            buttons.Add(H.Gap(10));
            buttons.Add(new KkButton(BintPanelUi.T("gr.home"), () => onHome?.Invoke(), ButtonStyle.Secondary, 120, 40, font: KkFont.BodyBold, cue: Cue.UiTap));
            buttons.Add(H.Gap(10));
            var again = new KkButton(BintPanelUi.T("gr.again"), () => onAgain?.Invoke(), ButtonStyle.Primary, 120, 40, font: KkFont.BodyBold, cue: Cue.UiTap);
            buttons.Add(again);
            var buttonsPlace = H.CenterAt(ButtonsTop, buttons);
            panel.Add(buttonsPlace);
            // The buttons come in at 0.87 s, after the last podium reveal has started at 0.43 s.
            KkMotion.Enter(buttonsPlace, 0.87f, 10, 0.24f);

            again.Shimmer(2.8f, 1.2f);
            // Confetti plays only when the local seat is the winner.
            if (v.Winner == v.Me) UiConfetti.Burst(panel, 90, 0.25f);

            return panel;
        }

        /// <summary>
        /// Chooses the Fasl wording when any round was flagged. Both templates receive the loser
        /// names, the limit and the winner's name, in that order.
        /// </summary>
        static string Note(BintView v, SeatProfile[] cast, bool fasl)
        {
            var losers = BintPanelUi.Names(cast, v.N, v.Losers);
            var winner = BintPanelUi.Name(cast, v.N, v.Winner);
            return fasl ? BintPanelUi.T("gr.note_fasl", losers, v.Limit, winner)
                        : BintPanelUi.T("gr.note", losers, v.Limit, winner);
        }

        /// <summary>The commended ranks, for the payout reason line.</summary>
        internal static string WhyLine(MatchRewards rewards, BintView v)
        {
            // Takes at most the first three seats of the ranking; a two-player ranking gives a
            // two-element array. A null result from MatchRewards.WhyLine hides the line in Paint.
            var rank = BintPanelUi.Ranking(v);
            var top = new int[Math.Min(3, rank.Length)];
            Array.Copy(rank, top, top.Length);
            return MatchRewards.WhyLine(rewards, top);
        }

        /// <summary>Staggered entrance of a podium place, rising from below.</summary>
        static void Reveal(VisualElement place, int order)
        {
            // Works out to 0.09 × order + 0.25 s; only order 2, the winner, gets the overshooting
            // OutBack ease on both movement and scale.
            var delay = 0.03f * order * 3 + 0.25f;
            var seq = Sequence.Create()
                .Group(KkMotion.Opacity(place, 0, 1, 0.36f, delay, Ease.OutCubic))
                .Group(KkMotion.Translate(place, new Vector2(0, 22), Vector2.zero, 0.36f, delay, order == 2 ? Ease.OutBack : Ease.OutQuint))
                .Group(KkMotion.ScaleTo(place, 0.94f, 1, 0.36f, delay, order == 2 ? Ease.OutBack : Ease.OutCubic));
            TableTweens.Track(seq);
        }

        /// <summary>
        /// The disc is 80 for first place, 64 for second and 58 for third. The non-winner discs get
        /// a gold stroke only for the local seat. The pill is stored in pills[seat] so Paint can
        /// reach it.
        /// </summary>
        static VisualElement Place(BintView v, SeatProfile[] cast, MatchRewards rewards, int seat, int place, bool fasl, RewardPill[] pills)
        {
            var prof = BintPanelUi.Prof(cast, v.N, seat);
            var first = place == 1;
            var size = first ? 80f : place == 2 ? 64f : 58f;

            var col = H.Column(Align.Center);
            col.name = "bint-place-" + place;

            if (first)
            {
                var crown = KkUi.Icon("crown", 24);
                col.Add(crown);
                col.Add(H.Gap(0, 4));
                // Sways the crown between -4 and 4 degrees, 1.4 s each way, repeating forever (-1
                // cycles) in yoyo mode.
                H.Loop(crown, Tween.Custom(crown, -4f, 4f, 1.4f, (e, x) =>
                    e.style.rotate = new Rotate(new Angle(x, AngleUnit.Degree)), Ease.InOutSine, -1, CycleMode.Yoyo));
            }

            VisualElement disc;
            if (first)
                disc = new KkBox(new Color32(255, 241, 199, 255), new Color32(217, 164, 65, 255), size / 2, 90, false);
            else
                disc = Kk.Solid(KkColors.GlassFillStrong, size / 2, seat == v.Me ? KkColors.WithAlpha(KkColors.Gold300, 0.6f) : null, 1.5f);
            disc.style.width = size;
            disc.style.height = size;
            disc.style.alignItems = Align.Center;
            disc.style.justifyContent = Justify.Center;
            // The avatar is 10 smaller than the disc, leaving a 5-unit rim on every side.
            disc.Add(H.Avatar(prof.Avatar, size - 10));
            col.Add(disc);

            col.Add(H.Gap(0, 5));

            var badgeRow = H.Row(Align.Center);
            // The first-place badge has a transparent capsule, with a gold KkBox filling it behind
            // the number.
            var badge = H.Capsule(first ? new Color(0, 0, 0, 0) : KkColors.GlassFillStrong);
            badge.style.flexDirection = FlexDirection.Row;
            if (first)
            {
                var bg = new KkBox(new Color32(255, 241, 199, 255), new Color32(217, 164, 65, 255), 999, 90, false).Fill();
                badge.Add(bg);
            }
            H.Pad(badge, 8, 1, 8, 2);
            badge.Add(H.Text(place.ToString(), 11, KkFont.Title, first ? KkColors.TextInverse : KkColors.TextPrimary));
            badgeRow.Add(badge);
            if (first && fasl)
            {
                badgeRow.Add(H.Gap(5));
                badgeRow.Add(SmallChip(BintPanelUi.T("gr.by_fasl"), KkColors.GlassFill, KkColors.Gold300, KkColors.Gold500));
            }
            // The loser tag shows for seats listed in Losers, but never on the winner's seat.
            if (Array.IndexOf(v.Losers, seat) >= 0 && seat != v.Winner)
            {
                badgeRow.Add(H.Gap(5));
                badgeRow.Add(SmallChip(BintPanelUi.T("gr.loser"), KkColors.WithAlpha(KkColors.StateDanger, 0.25f), KkColors.StateDanger, KkColors.StateDanger));
            }
            col.Add(badgeRow);

            col.Add(H.Gap(0, 4));

            var name = H.Text(prof.DisplayName, first ? 18 : 13, KkFont.BodyBold, KkColors.TextPrimary);
            name.style.maxWidth = first ? 170 : 130;
            name.Fit(8);
            col.Add(name);
            col.Add(H.Gap(0, 2));
            // Totals is indexed by seat number, just like pills.
            col.Add(H.Text(H.T("game.match_points", H.Num(v.Totals[seat])), 12, KkFont.Body, KkColors.TextSecondary));

            col.Add(H.Gap(0, 5));
            var reward = new RewardPill(RewardPill.Seat(seat), true);
            pills[seat] = reward;
            col.Add(reward.Root);

            return col;
        }

        /// <summary>
        /// A compact row, 30 high, for places four onward. Its direction flips in right-to-left
        /// locales so the place number stays on the leading side. It tints the stroke gold for the
        /// local seat and registers its pill in pills[seat] just as Place does.
        /// </summary>
        static VisualElement Rest(BintView v, SeatProfile[] cast, MatchRewards rewards, int seat, int place, RewardPill[] pills)
        {
            var prof = BintPanelUi.Prof(cast, v.N, seat);
            var row = Kk.Solid(H.RowFill, 15, seat == v.Me ? KkColors.WithAlpha(KkColors.Gold300, 0.5f) : KkColors.GlassStroke);
            row.name = "bint-place-" + place;
            row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.height = 30;
            row.style.flexShrink = 0;
            H.Pad(row, 6, 0, 10, 0);

            var numberBox = H.Capsule(KkColors.GlassFillStrong);
            H.Pad(numberBox, 7, 1, 7, 2);
            numberBox.Add(H.Text(place.ToString(), 11, KkFont.Title, KkColors.TextPrimary));
            row.Add(numberBox);
            row.Add(H.Gap(6, 0));
            row.Add(H.Avatar(prof.Avatar, 24));
            row.Add(H.Gap(6, 0));
            var name = H.Text(prof.DisplayName, 13, KkFont.BodyBold, KkColors.TextPrimary);
            name.style.maxWidth = 110;
            name.Fit(8);
            row.Add(name);

            row.Add(H.Gap(8, 0));
            row.Add(H.Text(H.T("game.match_points", H.Num(v.Totals[seat])), 12, KkFont.Body, KkColors.TextSecondary));
            if (Array.IndexOf(v.Losers, seat) >= 0 && seat != v.Winner)
            {
                row.Add(H.Gap(8, 0));
                row.Add(SmallChip(BintPanelUi.T("gr.loser"), KkColors.WithAlpha(KkColors.StateDanger, 0.25f), KkColors.StateDanger, KkColors.StateDanger));
            }
            var reward = new RewardPill(RewardPill.Seat(seat), false, 12);
            pills[seat] = reward;
            // The pill's own Gap element is added before its Root, so the spacing belongs to the
            // pill.
            row.Add(reward.Gap);
            row.Add(reward.Root);

            return row;
        }

        /// <summary>
        /// A small capsule label with separate fill, text colour and stroke, used for the Fasl and
        /// loser tags.
        /// </summary>
        static VisualElement SmallChip(string text, Color fill, Color color, Color stroke)
        {
            var box = H.Capsule(fill, stroke);
            box.style.flexDirection = FlexDirection.Row;
            box.style.alignItems = Align.Center;
            H.Pad(box, 7, 1, 7, 2);
            box.Add(H.Text(text, 10, KkFont.BodyBold, color));
            return box;
        }
    }
}
