/*
 * Supplies the pieces every Bint result panel shares. These are localised text under the
 * bint.panels. key prefix, seat names with a fallback, locale-aware rows, fixed-size cells and
 * chips, and the full-surface overlay root. It also holds the scoring arithmetic the panels read
 * from a BintView: the ranking page order, competition places and tie checks. Last, it replays the
 * history to say which seats each round was scored over and what totals they carried into it.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Domain.Bint;
using Fenverel.Table;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Bint
{
    // Shared geometry, formatting and small builders for the Bint result panels. Layout is
    // expressed in logical 844x390 design units.
    internal static class BintPanelUi
    {
        public static string T(string key, params object[] args)
        {
            return Loc.Tr("bint.panels." + key, args);
        }

        // Profile for a seat, falling back to the table's own naming for the two seats.
        public static SeatProfile Prof(SeatProfile[] cast, int n, int seat)
        {
            // Any gap in the cast falls back to SeatCast.At for that seat of an n-seat table: a
            // null array, a seat outside it, or a null slot.
            if (cast == null || seat < 0 || seat >= cast.Length || cast[seat] == null)
                return SeatCast.At(n, seat);
            return cast[seat];
        }

        public static string Name(SeatProfile[] cast, int n, int seat)
        {
            return Prof(cast, n, seat).DisplayName;
        }

        public static string Names(SeatProfile[] cast, int n, int[] seats)
        {
            // Names come out in seat order, joined with the RTL comma under an RTL locale and a
            // plain comma otherwise; an empty seats array gives an empty string.
            var parts = new string[seats.Length];
            for (var i = 0; i < seats.Length; i++) parts[i] = Name(cast, n, seats[i]);
            return string.Join(Loc.IsRtl ? "، " : ", ", parts);
        }

        // Writing — and every row of figures that reads across it — follows the locale, so an
        // RTL push keeps names, points and totals pairing up under their own capsules.
        public static VisualElement RowRead(Align align = Align.Center)
        {
            var row = Kk.Box();
            row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            row.style.alignItems = align;
            row.style.flexShrink = 0;
            return row;
        }

        public static VisualElement Overlay(string name)
        {
            // Covers the whole 844x390 design surface and takes pointer events itself. When it
            // leaves its panel, KkMotion.StopTree is run over it.
            var root = Kk.Abs(Kk.Box(name), 0, 0, 844, 390);
            root.pickingMode = PickingMode.Position;
            root.RegisterCallback<DetachFromPanelEvent>(_ => KkMotion.StopTree(root));
            return root;
        }

        // A capsule cell emitting the figures already formatted; width is fixed and the font
        // shrinks rather than wrap so every number stays on one line.
        public static Label Cell(string text, float w, float size, KkFont font, Color color,
            TextAnchor align = TextAnchor.MiddleCenter)
        {
            var label = Kk.Text(text, size, font, color, align);
            H.Direction(label, text);
            label.style.width = w;
            // Height is the font size plus 8, so a 14-point cell is 22 units tall; flexShrink 0
            // keeps the fixed width from being squeezed by a crowded row.
            label.style.height = size + 8;
            label.style.flexShrink = 0;
            Kk.Fit(label, 6);
            return label;
        }

        public static VisualElement Chip(string text, Color fill, Color color, float size = 11, Color? stroke = null)
        {
            var chip = H.Capsule(fill, stroke, 1);
            chip.style.flexDirection = FlexDirection.Row;
            chip.style.alignItems = Align.Center;
            H.Pad(chip, 10, 3, 10, 4);
            var label = H.Text(text, size, KkFont.Body, color);
            chip.Add(label);
            return chip;
        }

        // Pushes whatever follows it to the far end of its row, so a figure under a reversed
        // header keeps the same side as the one above it.
        public static VisualElement Spacer()
        {
            var spacer = Kk.Box();
            spacer.style.flexGrow = 1;
            return spacer;
        }

        public static Color Good(int v)
        {
            // Lower totals rank better, so a positive delta takes the danger colour and a negative
            // one the success colour; zero stays in primary text.
            if (v > 0) return KkColors.StateDanger;
            if (v < 0) return KkColors.StateSuccess;
            return KkColors.TextPrimary;
        }

        public static string DirKey(PassDir d)
        {
            // Maps a pass direction to its key for T; any other value, including no pass, gives
            // dir.none.
            switch (d)
            {
                case PassDir.Left: return "dir.left";
                case PassDir.Right: return "dir.right";
                case PassDir.Across: return "dir.across";
                default: return "dir.none";
            }
        }

        // A dim scrim behind the panels.
        public static Color Scrim => new Color(0.043f, 0.012f, 0.027f, 0.9f);

        // The selected set's card face, preserving the art ratio.
        public static VisualElement Face(int id, float width)
        {
            return H.CardFace(id, width, false);
        }

        // Ranking page order: the winner is always first, then the rest by total ascending
        // (lowest to highest), ties broken by seat order.
        public static int[] Ranking(BintView v)
        {
            var order = new int[v.N];
            for (var i = 0; i < v.N; i++) order[i] = i;
            // Example: totals [70, 60, 90, 60] with winner 0 give [0, 1, 3, 2]; the two 60s keep
            // seat order. With Winner below 0 only totals and seats decide.
            Array.Sort(order, (a, b) =>
            {
                if (v.Winner >= 0)
                {
                    if (a == v.Winner && b != v.Winner) return -1;
                    if (b == v.Winner && a != v.Winner) return 1;
                }
                var c = v.Totals[a].CompareTo(v.Totals[b]);
                return c != 0 ? c : a.CompareTo(b);
            });
            return order;
        }

        // Competition ranking over a totals array: lower is better, equal share a place.
        public static int[] Places(int[] totals)
        {
            var n = totals.Length;
            var places = new int[n];
            // Each place is one plus the count of strictly lower totals, so totals [60, 60, 90,
            // 70] give places [1, 1, 4, 3]. The work grows with the square of the seat count.
            for (var i = 0; i < n; i++)
            {
                places[i] = 1;
                for (var j = 0; j < n; j++)
                    if (totals[j] < totals[i]) places[i]++;
            }
            return places;
        }

        public static bool Tied(int[] totals, int seat)
        {
            // True when any other seat has exactly this seat's total; seat must be a valid index
            // into totals.
            for (var i = 0; i < totals.Length; i++)
                if (i != seat && totals[i] == totals[seat]) return true;
            return false;
        }

        // Who a view's rounds are scored over, plus the totals each round was scored against.
        // A fasl round involves only the lowest-scoring seats, and the next round minimises
        // over those same seats — unless the table follows the books ("everyone"), in which
        // case every round involves every seat.
        public static bool[][] Participants(BintView v, out int[][] before)
        {
            var n = v.N;
            var count = v.History.Count;
            var involved = new bool[count][];
            before = new int[count][];
            var totals = new int[n];
            // among is built lazily at the first fasl round from all seats, then only narrowed
            // after each later fasl round; ordinary rounds leave it as it is.
            int[] among = null;
            for (var h = 0; h < count; h++)
            {
                var rr = v.History[h];
                involved[h] = new bool[n];
                // Cloned before this round's deltas are added, so each row keeps the totals going
                // into that round even as totals moves on.
                before[h] = (int[])totals.Clone();
                if (!rr.Fasl)
                {
                    for (var i = 0; i < n; i++) involved[h][i] = true;
                }
                else
                {
                    if (among == null) among = Lowest(totals, null);
                    // With FaslScoresAll every seat is marked, yet among still narrows to the
                    // lowest after the round.
                    if (v.Options.FaslScoresAll)
                        for (var i = 0; i < n; i++) involved[h][i] = true;
                    else
                        foreach (var s in among) involved[h][s] = true;
                }
                // Only involved seats accumulate, and seats past the round's own Seats array are
                // skipped. Example: going in at [60, 60, 100, 151], the first fasl round picks
                // among = [0, 1]. Deltas of 13 and 20 lift those seats to 73 and 80, and among
                // narrows to [0].
                for (var i = 0; i < n && i < rr.Seats.Length; i++)
                    if (involved[h][i]) totals[i] += rr.Seats[i].Delta;
                if (rr.Fasl) among = Lowest(totals, among);
            }
            return involved;
        }

        /// <summary>
        /// With no among, returns every seat at the overall minimum. With among, it returns only
        /// those of its seats tying for the lowest among themselves, so totals [73, 80, 50, 151]
        /// with among [0, 1] give [0] even though seat 2 is lower.
        /// </summary>
        private static int[] Lowest(int[] totals, int[] among)
        {
            var min = int.MaxValue;
            if (among == null)
            {
                foreach (var t in totals) min = Math.Min(min, t);
            }
            else
            {
                foreach (var s in among) min = Math.Min(min, totals[s]);
            }
            var low = new List<int>();
            for (var i = 0; i < totals.Length; i++)
                if ((among == null || Array.IndexOf(among, i) >= 0) && totals[i] == min) low.Add(i);
            return low.ToArray();
        }
    }
}
