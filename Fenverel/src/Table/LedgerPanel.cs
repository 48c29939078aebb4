/*
 * Builds a ranked scoreboard as a UI Toolkit element tree. The constructor lays out a dimming
 * backdrop, a header with a close button and an optional round tag, and a row of column headings.
 * It then adds one row per seat, or one row per team through TeamRows when a team layout is given.
 * Both paths use the same column order and widths: total, rounds from last to first, name, then
 * placing. This keeps every cell under its heading. Center and Stack build the fixed-width cells,
 * and EndingName supplies each round's caption. Nothing here detaches Root; both close paths only
 * call onClose.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Domain.Pairs;
using UnityEngine;
using UnityEngine.UIElements;
using static Fenverel.Core.UI.KkColors;

namespace Fenverel.Table
{
    /// <summary>
    /// The running scoreboard: one row per seat with the settled rounds as columns and the total
    /// first, the local seat's row outlined in gold. A round's ending is named under its header.
    /// </summary>
    public sealed class LedgerPanel
    {
        /// <summary>
        /// Root is the only handle the caller receives; the scrim and the card are both added
        /// beneath it.
        /// </summary>
        public readonly VisualElement Root;

        /// <summary>
        /// The game ledger, or — when <paramref name="teams"/> is given — the 2v2 team table:
        /// each team totalled per round, listed winner first, the mates' portraits overlapping in
        /// the name cell. The same rows and columns either way.
        /// </summary>
        public LedgerPanel(FenverelState g, Action onClose, TeamLayout teams = null)
        {
            Root = Kk.Fill(Kk.Box("ledger"));
            // Tapping the backdrop plays Cue.UiBack itself before calling onClose, while the close
            // button at the header hands Cue.UiBack to KkIconButton, so both exits use the same cue.
            var scrim = H.Scrim(H.ScrimColor, () => { Feedback.Play(Cue.UiBack); onClose(); });
            Root.Add(scrim);
            KkMotion.Opacity(scrim, 0f, 1f, 0.14f);

            int rounds = g.Config.Rounds;
            // live holds in every phase except RoundOver and MatchOver, and only then does the header
            // carry the tag showing the current round.
            bool live = g.Phase != TurnPhase.RoundOver && g.Phase != TurnPhase.MatchOver;

            VisualElement panel = H.Panel(68, 27, 708, 336);
            VisualElement inner = H.Surface(panel);
            H.Pad(inner, 22, 18, 22, 18);
            inner.style.alignItems = Align.Stretch;

            VisualElement header = H.Row(Align.Center);
            header.style.justifyContent = Justify.SpaceBetween;
            header.Add(new KkIconButton("close", 16, () => onClose(), 32, 10, Cue.UiBack));
            VisualElement titleRow = H.Row(Align.Center);
            if (live)
            {
                VisualElement tag = H.Glass(999);
                H.Pad(tag, 10, 2, 10, 3);
                tag.Add(H.Text(H.T("game.ledger_live", g.Round), 12, KkFont.Mane, TextSecondary));
                titleRow.Add(tag);
                titleRow.Add(H.Gap(10, 0));
            }
            titleRow.Add(H.Text(H.T(teams != null ? "pairs.ledger_title" : "game.ledger_title"), 26, KkFont.Title, TextPrimary));
            header.Add(titleRow);
            inner.Add(header);
            inner.Add(H.Gap(0, 10));

            // Column widths share the 708px card: name 150, total 84, trailing 44 — rounds split the rest.
            float roundW = 358f / rounds;

            // The heading row must list its cells in the same order as the data rows: total,
            // rounds descending, player, rank.
            VisualElement top = H.Row(Align.FlexStart);
            H.Pad(top, 14, 0, 14, 0);
            top.Add(Center(H.T("game.ledger_total"), 84, 10, KkFont.Number, TextSecondary));
            // Rounds run from last to first so the newest round sits beside the total; the row
            // loops for seats and for teams iterate the same way and must stay in step with this
            // one.
            for (int r = rounds; r >= 1; r--)
            {
                VisualElement cell = H.Column(Align.Center);
                cell.style.width = roundW;
                cell.Add(Center(H.T("game.ledger_round", r), roundW, 10, KkFont.Number, TextSecondary));
                // RoundEndings can be shorter than the configured rounds; unplayed rounds get a
                // heading with no caption, and round r reads index r - 1.
                if (r <= g.RoundEndings.Count)
                {
                    string ending = EndingName(g.RoundEndings[r - 1]);
                    // EndingName returns null for a Cash ending, in which case no caption line is
                    // added.
                    if (ending != null)
                        cell.Add(Center(ending, roundW, 9, KkFont.Number, Gold300));
                }
                top.Add(cell);
            }
            // Right-anchored so the heading lines up with the name cells, which justify their
            // content to the end.
            var playerHead = Kk.Text(H.T("game.ledger_player"), 10, KkFont.Number, TextSecondary, TextAnchor.MiddleRight, wrap: false);
            playerHead.style.width = 150;
            top.Add(playerHead);
            top.Add(Center(H.T("game.ledger_rank"), 44, 10, KkFont.Number, TextSecondary));
            inner.Add(top);
            inner.Add(H.Gap(0, 4));

            // The team branch finishes the card and returns early, so the empty-history note
            // further down appears only in the per-seat table.
            if (teams != null)
            {
                var teamStack = TeamRows(g, teams, rounds, roundW, colRank: 44, colPlayer: 150, colTotal: 84, rowPad: 13);
                inner.Add(teamStack);
                KkMotion.StaggerChildren(teamStack);
                Root.Add(panel);
                KkMotion.Pop(panel, from: 0.96f);
                Feedback.Play(Cue.PanelOpen);
                return;
            }

            var order = new List<int>();
            for (int s = 0; s < g.Config.SeatCount; s++) order.Add(s);
            // Ascending by total, so the lowest total takes first place, consistent with negative
            // totals drawn in the success colour. Ties fall back to seat index, which keeps the
            // order fixed; totals {5, -3, 5} give order 1, 0, 2.
            order.Sort((a, b) =>
            {
                int first = g.Totals[a].CompareTo(g.Totals[b]);
                return first != 0 ? first : a.CompareTo(b);
            });

            VisualElement stack = H.Column(Align.Stretch);
            for (int rank = 0; rank < order.Count; rank++)
            {
                int seat = order[rank];
                var profile = SeatCast.At(g.Config.SeatCount, seat);
                int total = g.Totals[seat];
                // Seat 0 is treated as the local player and is the only row outlined in Gold300.
                VisualElement row = Kk.Solid(H.RowFill, 14, seat == 0 ? Gold300 : GlassStroke);
                row.style.flexDirection = FlexDirection.Row;
                row.style.alignItems = Align.Center;
                // Rows are 40 tall for up to five seats and shrink to 32 beyond that, so larger
                // tables still fit the card.
                row.style.height = g.Config.SeatCount <= 5 ? 40 : 32;
                row.style.marginBottom = 4;
                H.Pad(row, 13, 0, 13, 0);

                var totalLabel = Center(H.Signed(total), 84, 18, KkFont.NumberBold, total < 0 ? StateSuccess : total > 0 ? StateDanger : TextPrimary);
                // The total animates from 0 up to its final value over 0.70 s, each step cast to
                // int and formatted the same way as the static text.
                KkMotion.CountUp(totalLabel, 0, total, 0.70f, v => H.Signed((int)v));
                row.Add(totalLabel);
                for (int r = rounds; r >= 1; r--)
                {
                    // RoundHistory[r - 1][seat] is this seat's result for round r; rounds not yet
                    // in the history show a dash instead.
                    if (r <= g.RoundHistory.Count)
                    {
                        int delta = g.RoundHistory[r - 1][seat];
                        // Unlike the total, a round result is coloured only when negative;
                        // positive results stay in the primary text colour.
                        row.Add(Center(H.Signed(delta), roundW, 12, KkFont.Number, delta < 0 ? StateSuccess : TextPrimary));
                    }
                    else
                        row.Add(Center("—", roundW, 12, KkFont.Mane, TextSecondary));
                }

                VisualElement nameCell = H.Row(Align.Center);
                nameCell.style.width = 150;
                nameCell.style.justifyContent = Justify.FlexEnd;
                var name = H.Text(profile.DisplayName, 13, KkFont.Number, TextPrimary);
                name.style.flexShrink = 1;
                Kk.Fit(name, 7);
                nameCell.Add(name);
                nameCell.Add(H.Gap(8, 0));
                nameCell.Add(H.Avatar(profile.Avatar, 24));
                row.Add(nameCell);
                // Placing is 1-based, and only first place is drawn in gold.
                row.Add(Center((rank + 1).ToString(), 44, 15, KkFont.NumberBold, rank == 0 ? Gold300 : TextSecondary));

                stack.Add(row);
            }
            inner.Add(stack);
            KkMotion.StaggerChildren(stack);
            // Shown only when no round has been recorded yet; the seat rows are still listed, with
            // dashes in every round column.
            if (g.RoundHistory.Count == 0)
            {
                var none = Kk.Text(H.T("game.ledger_empty"), 12, KkFont.Mane, TextSecondary, TextAnchor.MiddleCenter, wrap: false);
                none.style.marginTop = 6;
                inner.Add(none);
            }

            Root.Add(panel);
            KkMotion.Pop(panel, from: 0.96f);
            Feedback.Play(Cue.PanelOpen);
        }

        /// <summary>
        /// The 2v2 table: winner's team first, each player's own column replaced by the pair —
        /// both names over both cuts, the mates' tiny portraits lapping off the name block's
        /// corner — each team's total built from its members'.
        /// </summary>
        private static VisualElement TeamRows(FenverelState g, TeamLayout teams, int rounds,
            float roundW, float colRank, float colPlayer, float colTotal, float rowPad)
        {
            // Team totals and ranking come from TeamScoring; order holds team indices in placing
            // order, and totals is indexed by team.
            int n = g.Config.SeatCount;
            int[] totals = TeamScoring.Totals(teams, g.Totals);
            int[] order = TeamScoring.Ranking(teams, g.Totals);
            // The local team is whichever one contains seat 0, matching the per-seat table's
            // choice of highlight.
            int mine = teams.TeamOf(0);
            var stack = H.Column(Align.Stretch);
            for (int placed = 0; placed < order.Length; placed++)
            {
                int team = order[placed];
                var members = teams.Members(team);
                VisualElement row = Kk.Solid(H.RowFill, 14, team == mine ? Gold300 : GlassStroke);
                row.style.flexDirection = FlexDirection.Row;
                row.style.alignItems = Align.Center;
                // Team rows are taller than seat rows because each cell stacks two lines: 60 with
                // more than four seats, 72 otherwise.
                row.style.height = n > 4 ? 60 : 72;
                row.style.marginBottom = 4;
                // A 4-wide right border in the team's colour marks the team beside its name cell.
                row.style.borderRightColor = TeamLook.Color(team);
                row.style.borderRightWidth = 4;
                H.Pad(row, rowPad, 0, rowPad, 0);

                // Only members[0] and members[1] are read, so each team is treated as a pair. The
                // team total is drawn large, with each mate's own total beneath it in member
                // order.
                row.Add(Stack(H.Signed(totals[team]), H.Num(g.Totals[members[0]]) + " · " + H.Num(g.Totals[members[1]]), colTotal, 18,
                    totals[team] < 0 ? StateSuccess : totals[team] > 0 ? StateDanger : TextPrimary));
                for (int r = rounds; r >= 1; r--)
                {
                    if (r <= g.RoundHistory.Count)
                    {
                        var hand = g.RoundHistory[r - 1];
                        // A team's round result is the sum of both mates' results; for example, -4
                        // and 1 give -3, drawn in the success colour with both parts beneath.
                        int delta = hand[members[0]] + hand[members[1]];
                        row.Add(Stack(H.Signed(delta), H.Num(hand[members[0]]) + " · " + H.Num(hand[members[1]]), roundW, 12,
                            delta < 0 ? StateSuccess : TextPrimary));
                    }
                    else
                        row.Add(Center("—", roundW, 12, KkFont.Mane, TextSecondary));
                }

                VisualElement nameCell = H.Row(Align.Center);
                nameCell.style.width = colPlayer;
                nameCell.style.justifyContent = Justify.FlexEnd;
                var idCol = H.Column(Align.FlexEnd);
                idCol.style.flexShrink = 1;
                var name = H.Text(TeamLook.Name(team), 12, KkFont.NumberBold, TeamLook.Color(team));
                idCol.Add(name);
                var partners = H.Text(TeamLook.Partners(teams, team, n), 10, KkFont.Number, TextPrimary);
                partners.style.flexShrink = 1;
                Kk.Fit(partners, 6);
                idCol.Add(partners);
                nameCell.Add(idCol);
                nameCell.Add(H.Gap(6, 0));
                nameCell.Add(TeamLook.Faces(teams, team, n, 20));
                row.Add(nameCell);
                row.Add(Center((placed + 1).ToString(), colRank, 15, KkFont.NumberBold, placed == 0 ? Gold300 : TextSecondary));

                stack.Add(row);
            }
            return stack;
        }

        /// <summary>
        /// Two-line cell at fixed width w: the large line at the given size and colour, the small
        /// line at 9 in the secondary colour.
        /// </summary>
        private static VisualElement Stack(string big, string small, float w, float size, Color color)
        {
            var stack = H.Column(Align.Center);
            stack.style.width = w;
            stack.style.flexShrink = 0;
            stack.Add(Center(big, w, size, KkFont.NumberBold, color));
            stack.Add(Center(small, w, 9, KkFont.Mane, TextSecondary));
            return stack;
        }

        /// <summary>
        /// Every data and heading cell uses this so that columns keep exact widths; flexShrink 0
        /// stops the row from squeezing them.
        /// </summary>
        private static Label Center(string text, float w, float size, KkFont font, Color color)
        {
            var label = Kk.Text(text, size, font, color, TextAnchor.MiddleCenter, wrap: false);
            label.style.width = w;
            label.style.flexShrink = 0;
            // The text direction is forced left-to-right so that signs and digits keep their order
            // even under a right-to-left UI language.
            label.languageDirection = LanguageDirection.LTR;
            Kk.Fit(label, 6);
            return label;
        }

        /// <summary>
        /// Color and Plain each map to their own key suffix; every other tier shares a third one.
        /// </summary>
        private static string Suffix(HandTier t) => t switch { HandTier.Color => "_lon", HandTier.Plain => "", _ => "_zat" };

        /// <summary>
        /// Dead endings yield null (no caption); Kan yields a fixed name; Hand yields the hand
        /// name; any other ending joins a tiered name to the hand name with " · ".
        /// </summary>
        public static string EndingName(RoundSummary r)
        {
            // The Plain case gives the bare key; since Suffix returns an empty string for Plain,
            // both branches agree.
            string hand = r.Tier == HandTier.Plain ? "game.status_hand" : "game.status_hand" + Suffix(r.Tier);
            switch (r.Ending)
            {
                case RoundEnding.Dead: return null;
                case RoundEnding.Kan: return H.T("game.status_kan");
                case RoundEnding.Hand: return H.T(hand);
                // A missing ShofohTier is treated as Plain, so that key gets no suffix.
                default: return H.T("game.status_shofoh" + Suffix(r.ShofohTier ?? HandTier.Plain)) + " · " + H.T(hand);
            }
        }
    }
}
