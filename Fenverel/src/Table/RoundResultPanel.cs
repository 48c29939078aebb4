/*
 * Builds the end-of-round overlay as one UI Toolkit tree inside the constructor. It lays out a
 * scrim, a header stamped with the winner, a column heading, one animated row per seat in the
 * order `Order` gives, and a footer with buttons and a countdown bar. After construction, the
 * owner must call `Tick` repeatedly: it drains the bar from `_c.NextRoundLeft` and, online, swaps
 * the footer label to a waiting message once. The heading and `Row` share the `Col*` widths so
 * their columns line up. The ledger is stacked on `Root` and cleared through its own close
 * callback.
 */
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Domain.Pairs;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Table
{
    /// <summary>
    /// The hand result is a full-screen stage rather than a small modal: a generous glass surface holds the
    /// round header, a wide responsive score board, actions, and the next-round countdown. Rows enter one by
    /// one so the result reads as an event instead of a layout swap.
    /// </summary>
    public sealed class RoundResultPanel
    {
        /// <summary>
        /// Column widths shared by heading cells and row cells; changing one side only would
        /// misalign the columns. `ColPlayer` is used by the heading alone, while rows use a 130
        /// name cell, a 12 margin and the avatar instead.
        /// </summary>
        const float ColTotal = 84f, ColSharra = 66f, ColPenalties = 76f, ColMultiplier = 70f, ColCards = 74f, ColStatus = 96f, ColPlayer = 170f;

        public readonly VisualElement Root;
        readonly TableController _c;
        readonly VisualElement _bar;
        /// <summary>
        /// Starts as the next-dealer line and is later overwritten by `Tick` with the waiting text.
        /// </summary>
        Label _next;
        /// <summary>
        /// Latches so the waiting text and its pop animation run only once per panel.
        /// </summary>
        bool _waitingShown;
        /// <summary>
        /// Non-null while a ledger is open; `OpenLedger` uses it to refuse a second copy.
        /// </summary>
        LedgerPanel _ledger;

        public RoundResultPanel(TableController c)
        {
            _c = c;
            FenverelState g = c.Game;
            // Indexed by seat number; the stamp and the next-dealer line both read names from this
            // array.
            SeatProfile[] seats = SeatCast.Seats(g.Config.SeatCount);
            Root = Kk.Fill(Kk.Box("round-result"));

            VisualElement scrim = H.Scrim(H.ScrimColor);
            Root.Add(scrim);
            KkMotion.Opacity(scrim, 0f, 1f, .14f, 0f, Ease.OutCubic);

            VisualElement panel = H.Panel(68f, 27f, 708f, 336f);
            VisualElement container = H.Surface(panel);
            H.Pad(container, 22f, 18f, 22f, 0f);
            container.style.alignItems = Align.FlexEnd;

            // A Shofoh seat outranks the round winner for the stamp; when both are null no stamp
            // is built and the title stands alone.
            int? displayWinner = g.ShofohSeat ?? g.RoundWinner;
            VisualElement header = H.Row(Align.Center);
            if (displayWinner is int stampSeat)
            {
                VisualElement stamp = Kk.Box();
                stamp.style.flexDirection = FlexDirection.Row;
                H.Pad(stamp, 10f, 2f, 10f, 3f);
                KkBox dot = KkUi.Coral(999f);
                Kk.Fill(dot);
                stamp.Add(dot);
                stamp.Add(H.Text(H.T(StatusKey(g, stampSeat)) + " · " + seats[stampSeat].DisplayName, 13, KkFont.BodyMedium, KkColors.TextPrimary));
                header.Add(stamp);
                header.Add(H.Gap(10f, 0f));
                KkMotion.Pop(stamp, .30f, .6f, .24f);
            }
            header.Add(H.Text(H.T("game.round_result", g.Round), 26, KkFont.Serif, KkColors.TextPrimary));
            // The team strip is inserted at index 0, ahead of the stamp, and `SpaceBetween` on the
            // stretched header pushes it away from the stamp and title.
            if (c.Teams != null)
            {
                header.style.alignSelf = Align.Stretch;
                header.style.justifyContent = Justify.SpaceBetween;
                VisualElement tag = TeamLook.RoundStrip(c.Teams, g);
                header.Insert(0, tag);
                KkMotion.Enter(tag, .35f, 6f, .24f);
            }
            container.Add(header);
            // More than five seats switches to tighter spacing, the same threshold that sets
            // `spreadsheet` below.
            container.Add(H.Gap(0f, g.Config.SeatCount > 5 ? 4 : 10));

            VisualElement heading = H.Row(Align.Center);
            H.Pad(heading, 12f, 4f, 12f, 6f);
            // Heading cells are added in the same order `Row` adds its cells, so each label sits
            // over its column.
            heading.Add(Cell(H.T("game.col_total"), ColTotal, 10f, KkFont.BodyMedium));
            heading.Add(Cell(H.T("game.col_sharra"), ColSharra, 10f, KkFont.BodyMedium));
            heading.Add(Cell(H.T("game.col_penalties"), ColPenalties, 10f, KkFont.BodyMedium));
            heading.Add(Cell(H.T("game.col_multiplier"), ColMultiplier, 10f, KkFont.BodyMedium));
            heading.Add(Cell(H.T("game.col_cards"), ColCards, 10f, KkFont.BodyMedium));
            heading.Add(Cell(H.T("game.col_status"), ColStatus, 10f, KkFont.BodyMedium));
            heading.Add(Cell(H.T("game.col_player"), ColPlayer, 10f, KkFont.BodyMedium));
            container.Add(heading);
            container.Add(H.Gap(0f, 4f));

            VisualElement rows = H.Column(Align.Stretch);
            rows.style.alignSelf = Align.Stretch;
            List<int> order = Order(g);
            bool spreadsheet = g.Config.SeatCount > 5;

            for (int i = 0; i < order.Count; i++)
            {
                int seat = order[i];
                // Both the round winner and the Shofoh seat are treated as winners here, so up to
                // two rows can get the success border and a winner status.
                VisualElement row = Row(g, seat, seat == g.RoundWinner || seat == g.ShofohSeat, spreadsheet, .25f + .07f * i, c.Teams);
                rows.Add(row);
                // Entries are staggered 0.07s apart: row 0 starts at 0.18s, row 3 at 0.39s.
                KkMotion.Enter(row, .18f + .07f * i, 8f, .24f);
            }

            container.Add(rows);
            VisualElement spacer = Kk.Box();
            spacer.style.flexGrow = 1f;
            container.Add(spacer);

            VisualElement footer = H.Row(Align.Center);
            footer.style.alignSelf = Align.Stretch;
            footer.style.height = 40f;
            footer.style.marginBottom = spreadsheet ? 12f : 19f;
            // Spectators get no Continue button; the ledger button is always present.
            if (!c.Spectator)
            {
                footer.Add(new KkButton(H.T("game.continue"), Continue, ButtonStyle.Primary, 120f, 40f, 14f, 14f, KkFont.BodyMedium, Cue.Confirm));
                footer.Add(H.Gap(10f, 0f));
            }
            footer.Add(new KkButton(H.T("game.ledger"), OpenLedger, ButtonStyle.Ghost, 130f, 40f, 14f, 13f, KkFont.BodyMedium, Cue.UiTap));
            footer.Add(H.Gap(10f, 0f));
            VisualElement progress = Kk.Solid(KkColors.GlassFillStrong, 2f, null);
            progress.style.width = 162f;
            progress.style.height = 4f;
            _bar = KkUi.Coral(2f);
            _bar.style.position = Position.Absolute;              // fills its track and drains from the right as the countdown runs
            _bar.style.left = 0f; _bar.style.top = 0f; _bar.style.bottom = 0f;
            _bar.style.width = Length.Percent(100f);
            progress.Add(_bar);
            // Hidden when the result is held, though `Tick` still resizes the bar underneath.
            Kk.Show(progress, !c.HoldResult);
            footer.Add(progress);

            footer.Add(H.Gap(10f, 0f));
            // Seeded with 10 to match the divisor in `Tick`; the named seat comes from
            // `NextDealer`.
            _next = Kk.Text(H.T("game.next_in", 10, seats[NextDealer(g)].DisplayName), 12, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleRight);
            _next.style.flexGrow = 1; _next.style.flexShrink = 1;
            Kk.Fit(_next, 7f);
            footer.Add(_next);

            container.Add(footer);
            Root.Add(panel);

            // The three grouped tweens run together over 0.24s, fading, lifting 18 units and
            // scaling the panel in.
            TableTweens.Track(Sequence.Create()
                .Group(KkMotion.Opacity(panel, 0f, 1f, .24f, 0f, Ease.OutCubic))
                .Group(KkMotion.Translate(panel, new Vector2(0f, 18f), Vector2.zero, .24f, 0f, Ease.OutQuint))
                .Group(KkMotion.ScaleTo(panel, .98f, 1f, .24f, 0f, Ease.OutCubic)));
        }

        public void Tick()
        {
            // The countdown is read against a 10-second span: 7.5 left gives 0.75 and a 75% bar.
            // Values above 10 clamp to full and negatives to empty.
            float left = Mathf.Clamp01(_c.NextRoundLeft / 10f);
            _bar.style.width = Length.Percent(left * 100f);
            // Only online and after this player has continued; offline the label keeps showing the
            // next dealer.
            if (_c.Online && _c.Continued && !_waitingShown)
            {
                _waitingShown = true;
                ((TextElement)_next).text = H.T("game.waiting_others");
                KkMotion.Pop(_next, 0f, .9f, .14f);
            }
        }

        void Continue()
        {
            // Only delegates to the controller; this panel does not remove itself here.
            _c.NextRound();
        }

        void OpenLedger()
        {
            // A second click while the ledger is open does nothing.
            if (_ledger != null)
            {
                return;
            }

            // The close callback detaches the ledger and clears the field, so the button can open
            // a fresh one afterwards.
            _ledger = new LedgerPanel(_c.Game, delegate
            {
                _ledger?.Root.RemoveFromHierarchy();
                _ledger = null;
            }, _c.Teams);
            Root.Add(_ledger.Root);
        }

        /// <summary>
        /// Sorts seat indices with the round winner first, then the Shofoh seat, then descending
        /// round score, with ties broken by lower seat index. Example: scores [5, -3, 5] with
        /// winner 1 give [1, 0, 2].
        /// </summary>
        static List<int> Order(FenverelState g)
        {
            List<int> ids = new List<int>();
            for (int i = 0; i < g.Config.SeatCount; i++)
            {
                ids.Add(i);
            }
            ids.Sort(delegate (int a, int b)
            {
                if (a == b)
                {
                    return 0;
                }
                if (a == g.RoundWinner)
                {
                    return -1;
                }
                if (b == g.RoundWinner)
                {
                    return 1;
                }
                if (a == g.ShofohSeat)
                {
                    return -1;
                }
                if (b == g.ShofohSeat)
                {
                    return 1;
                }
                // Comparing b to a makes the order descending, so higher round scores come first.
                int score = g.RoundScores[b].CompareTo(g.RoundScores[a]);
                return score == 0 ? a.CompareTo(b) : score;
            });
            return ids;
        }

        /// <summary>
        /// Picks the seat with the highest running total. The strict `&gt;` keeps the lower index
        /// on ties, so totals [40, 55, 55] give seat 1.
        /// </summary>
        static int NextDealer(FenverelState g)
        {
            int dealer = 0;
            for (int i = 1; i < g.Config.SeatCount; i++)
            {
                if (g.Totals[i] > g.Totals[dealer])
                {
                    dealer = i;
                }
            }
            return dealer;
        }

        /// <summary>
        /// Maps `Color` to "_lon", `Plain` to no suffix, and every other tier to "_zat".
        /// </summary>
        static string Suffix(HandTier t)
        {
            switch (t)
            {
                case HandTier.Color:
                    return "_lon";
                case HandTier.Plain:
                    return "";
                default:
                    return "_zat";
            }
        }

        /// <summary>
        /// The Shofoh seat on a Shofoh ending gets the shofoh key with the `ShofohTier` suffix; a
        /// null tier falls back to the enum's default value. Any other seat on a Shofoh or Hand
        /// ending gets the hand key with the `EndingTier` suffix. Every other ending gives the kan
        /// key.
        /// </summary>
        public static string StatusKey(FenverelState g, int seat)
        {
            string tier = Suffix(g.EndingTier);
            if (g.Ending == RoundEnding.Shofoh && g.ShofohSeat == seat)
            {
                return "game.status_shofoh" + Suffix(g.ShofohTier.GetValueOrDefault());
            }
            if (g.Ending == RoundEnding.Shofoh || g.Ending == RoundEnding.Hand)
            {
                return tier.Length == 0 ? "game.status_hand" : "game.status_hand" + tier;
            }

            return "game.status_kan";
        }

        /// <summary>
        /// Fixed-width, right-aligned label whose height tracks the font size: size 12 gives 22.
        /// </summary>
        static Label Cell(string text, float w, float size = 10, KkFont font = KkFont.BodyMedium, Color? color = null)
        {
            Label label = Kk.Text(text, size, font, color ?? KkColors.TextSecondary, TextAnchor.MiddleRight);
            H.Direction(label, text);
            label.style.unityTextAlign = TextAnchor.MiddleRight;
            label.style.width = w;
            label.style.height = size + 10f;
            label.style.flexShrink = 0f;   /* a fixed reel never folds into its neighbour */
            Kk.Fit(label, 6f);
            return label;
        }

        static VisualElement Row(FenverelState g, int seat, bool isWinner, bool compact, float delay, TeamLayout teams = null)
        {
            SeatProfile p = SeatCast.At(g.Config.SeatCount, seat);
            bool descended = g.Descended[seat];
            int total = g.RoundScores[seat];
            IReadOnlyList<int> hand = g.Hands[seat];
            // Winners reuse `StatusKey`. Descended players get a key chosen by `p.Female`, and
            // everyone else gets the not-descended key.
            string status = isWinner ? StatusKey(g, seat) : (descended ? (p.Female ? "game.status_descended" : "game.status_descended_m") : "game.status_not_descended");
            // A winner always shows "0". A descended seat shows its card count, then "=" and
            // `Kc.Total` of the hand; other seats show the count alone.
            string cards = isWinner ? "0" : (descended ? hand.Count + " = " + Kc.Total(hand) : hand.Count.ToString());
            int n = g.Config.HandLeftoverMultiplier(g.EndingTier);
            // The multiplier is marked only on a hand win, for a descended non-winner, and only
            // when it exceeds 1; n = 2 shows "×2".
            bool marked = g.HandWin && !isWinner && descended && n > 1;
            int penalty = g.Penalties[seat];
            // Only the seat named as `GreedTarget` carries `GreedAmount`; all others show a dash.
            int greed = seat == g.GreedTarget ? g.GreedAmount : 0;

            VisualElement row = Kk.Solid(H.RowFill, 14f, isWinner ? KkColors.StateSuccess : KkColors.GlassStroke);
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.height = compact ? 26f : 42f;
            row.style.marginBottom = compact ? 2f : 4f;
            H.Pad(row, 13f, 0f, 13f, 0f);
            if (teams != null)
            {
                row.style.borderRightColor = TeamLook.Color(teams.TeamOf(seat));
                row.style.borderRightWidth = 4f;
            }

            // Negative totals take the success colour, while zero and positive totals take the
            // danger colour.
            Label centi = Cell(H.Signed(total), ColTotal, compact ? 15f : 20f, KkFont.BodyBold, total < 0 ? KkColors.StateSuccess : KkColors.StateDanger);
            // Forced left-to-right so the sign stays in front of the digits.
            centi.languageDirection = LanguageDirection.LTR;
            centi.style.unityTextAlign = TextAnchor.MiddleRight;
            // Counts from 0 up to the final total over 0.9s, reformatting with `H.Signed` on every
            // step.
            KkMotion.CountUp(centi, 0, total, .9f, v => H.Signed((int)v));
            row.Add(centi);
            row.Add(Cell(greed == 0 ? "—" : H.Signed(greed), ColSharra, 12f, greed == 0 ? KkFont.Body : KkFont.BodyMedium, greed == 0 ? KkColors.TextSecondary : KkColors.StateDanger));
            row.Add(Cell(penalty == 0 ? "—" : H.Signed(penalty), ColPenalties, 12f, penalty == 0 ? KkFont.Body : KkFont.BodyMedium, penalty == 0 ? KkColors.TextSecondary : KkColors.StateDanger));
            row.Add(Cell(marked ? "×" + n : "—", ColMultiplier, 12f, marked ? KkFont.BodyMedium : KkFont.Body, marked ? KkColors.Gold300 : KkColors.TextSecondary));
            row.Add(Cell(cards, ColCards, 12f, KkFont.BodyMedium, KkColors.TextPrimary));
            row.Add(Cell(H.T(status), ColStatus, 12f, KkFont.Body, KkColors.TextSecondary));

            // Narrower than `ColPlayer` because the avatar and a 12 margin follow it in the same
            // row.
            Label name = Cell(p.DisplayName, 130f, 13f, KkFont.BodyMedium, KkColors.TextPrimary);
            name.style.marginRight = 12f;
            row.Add(name);
            row.Add(H.Avatar(p.Avatar, compact ? 24 : 28));
            return row;
        }
    }
}
