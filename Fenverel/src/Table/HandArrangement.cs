/*
 * Keeps the player's hand as rows of card ids and builds new rows after every change instead of
 * editing them in place. Reconcile fits stored rows to the current hand. The Move methods lift
 * cards out and reinsert them at a flat or a row position, and every result passes through Packed,
 * so empty rows sit on top. Groups finds the melds the rows display, and Colours gives each meld a
 * palette index, keeping the one its cards had where it can.
 */
using System.Collections.Generic;
using Fenverel.Domain;
using UnityEngine;

namespace Fenverel.Table {
/// <summary>
/// TABLE.L3 (v2): the hand's arrangement is a placement, not a mode. A card
/// stays in the row it was placed in until placed anywhere else.
/// </summary>
public static class HandArrangement {
    /// <summary>The hand as one cursor's view, top row first.</summary>
    public static List<int> Flat(List<List<int>> rows) {
        var flat = new List<int>();
        foreach (var row in rows) {
            flat.AddRange(row);
        }
        return flat;
    }

    /// <summary>
    /// Populated rows in order, padded to three with empty rows on top.
    /// </summary>
    public static List<List<int>> Packed(List<List<int>> rows) {
        // Rows [[4],[],[7]] give [[],[4],[7]]; with three or more populated rows, nothing is
        // padded.
        var populated = new List<List<int>>();
        foreach (var row in rows) {
            if (row.Count > 0) {
                populated.Add(row);
            }
        }
        var packed = new List<List<int>>();
        for (var r = populated.Count; r < 3; r++) {
            packed.Add(new List<int>());
        }
        packed.AddRange(populated);
        return packed;
    }

    /// <summary>The sorted hand, distributed over rows.</summary>
    public static List<List<int>> Sorted(IReadOnlyList<int> hand) =>
        HandGeometry.Distribute(TableLayout.SortHand(hand));

    /// <summary>
    /// Keep each card still in the hand where it was placed, preserving each
    /// row's order, and append newly drawn cards to the last row.
    /// </summary>
    public static List<List<int>> Reconcile(List<List<int>> rows, IReadOnlyList<int> hand) {
        // present limits the rows to cards still in the hand; seen drops any repeat of an id
        // already placed.
        var present = new HashSet<int>(hand);
        var seen = new HashSet<int>();
        var kept = new List<List<int>>();
        // Always builds exactly three rows; cards held only in rows past the third come back below
        // as strays.
        for (var r = 0; r < 3; r++) {
            var row = new List<int>();
            if (r < rows.Count) {
                foreach (var id in rows[r]) {
                    if (present.Contains(id) && seen.Add(id)) {
                        row.Add(id);
                    }
                }
            }
            kept.Add(row);
        }
        // Cards the rows did not hold, such as a fresh draw, go to the end of the third row in
        // hand order: rows [[1],[2],[3]] with hand 1, 3, 9 give [[],[1],[3,9]].
        var strays = kept[kept.Count - 1];
        foreach (var id in hand) {
            if (!seen.Contains(id)) {
                strays.Add(id);
            }
        }
        return Packed(kept);
    }

    /// <summary>
    /// Empty rows are kept, so row indexes still match the input.
    /// </summary>
    static List<List<int>> Without(List<List<int>> rows, HashSet<int> moving) {
        var kept = new List<List<int>>();
        foreach (var row in rows) {
            var next = new List<int>();
            foreach (var id in row) {
                if (!moving.Contains(id)) {
                    next.Add(id);
                }
            }
            kept.Add(next);
        }
        return kept;
    }

    /// <summary>A band slot of the FLAT reading order: between neighbours, clamped ends.</summary>
    public static List<List<int>> MoveFlat(List<List<int>> rows, IList<int> ids, int index) {
        var moving = new HashSet<int>(ids);
        var kept = Without(rows, moving);
        var flat = Flat(kept);
        var clamped = Mathf.Clamp(index, 0, flat.Count);
        if (flat.Count == 0) {
            kept[kept.Count - 1].AddRange(ids);
            return Packed(kept);
        }
        // Index 0 puts the cards in front of the first populated row.
        if (clamped == 0) {
            var first = kept.FindIndex(row => row.Count > 0);
            kept[first].InsertRange(0, ids);
            return Packed(kept);
        }
        // Otherwise they go right after the card to the slot's left, in whichever row holds it:
        // for [[],[1,2],[3]], moving [2] to index 1 leaves 1, 3, so 2 goes back after 1.
        var left = flat[clamped - 1];
        var target = kept.FindIndex(row => row.Contains(left));
        kept[target].InsertRange(kept[target].IndexOf(left) + 1, ids);
        return Packed(kept);
    }

    /// <summary>A specific row at a specific index, both clamped.</summary>
    public static List<List<int>> MoveTo(
        List<List<int>> rows, IList<int> ids, int row, int index) {
        var moving = new HashSet<int>(ids);
        var kept = Without(rows, moving);
        // A row past the end becomes the last row, and an index past the row's end appends.
        var target = kept[Mathf.Clamp(row, 0, kept.Count - 1)];
        target.InsertRange(Mathf.Clamp(index, 0, target.Count), ids);
        return Packed(kept);
    }

    /// <summary>
    /// The melds the hand's current placement displays. Layers detects each
    /// row on its own, so a set laid across rows is not a meld. Other styles
    /// read the whole hand.
    /// </summary>
    public static List<IReadOnlyList<int>> Groups(
        List<List<int>> rows, HandStyle style) {
        var groups = new List<IReadOnlyList<int>>();
        if (style == HandStyle.Layers) {
            foreach (var row in rows) {
                groups.AddRange(ArrangedMelds.Find(row));
            }
        } else {
            groups.AddRange(ArrangedMelds.Find(Flat(rows)));
        }
        return groups;
    }

    /// <summary>
    /// TABLE.L5 continuity: each group keeps the colour at least half of its
    /// cards were already wearing, when two groups do not ask for the same
    /// one; a group nothing wore takes the first colour the others left.
    /// `palette` is the size of the set the groups draw from.
    /// </summary>
    public static Dictionary<int, int> Colours(
        List<IReadOnlyList<int>> groups,
        Dictionary<int, int> before,
        int palette = GroupPalette.Size) {
        // (group, colour, count, row) for every colour worth keeping: most
        // cards first, the earlier entry breaking a tie.
        var keen = new List<(int g, int c, int n, int row)>();
        // A colour is worth keeping when at least half a group's cards wore it: 2 of 3 gives 4 ≥
        // 3, and in a 4-card group two colours of 2 cards each both qualify.
        for (var g = 0; g < groups.Count; g++) {
            var tally = new Dictionary<int, int>();
            foreach (var card in groups[g]) {
                if (before != null && before.TryGetValue(card, out var was)) {
                    tally[was] = tally.TryGetValue(was, out var n) ? n + 1 : 1;
                }
            }
            foreach (var kv in tally) {
                if (kv.Value * 2 >= groups[g].Count) {
                    // row takes keen.Count, the entry's position in the list, which the sort uses
                    // to break ties.
                    keen.Add((g, kv.Key, kv.Value, keen.Count));
                }
            }
        }
        keen.Sort((a, b) => b.n != a.n ? b.n.CompareTo(a.n) : a.row.CompareTo(b.row));
        var assigned = new int[groups.Count];
        for (var g = 0; g < assigned.Length; g++) {
            assigned[g] = -1;
        }
        var taken = new HashSet<int>();
        // In sorted order, each group takes its first wanted colour that no earlier entry claimed;
        // a group that loses them all waits for the next pass.
        foreach (var (g, c, _, _) in keen) {
            if (assigned[g] < 0 && !taken.Contains(c)) {
                assigned[g] = c;
                taken.Add(c);
            }
        }
        // What is left, unclaimed colours first, sharing only as a last resort.
        for (var g = 0; g < groups.Count; g++) {
            if (assigned[g] < 0) {
                var c = 0;
                // Stops at the last index, so with the default size of six and colours 0 to 5 all
                // taken, each further group shares colour 5.
                while (taken.Contains(c) && c < palette - 1) {
                    c++;
                }
                assigned[g] = c;
                taken.Add(c);
            }
        }
        var colours = new Dictionary<int, int>();
        // A card in two groups ends up with the later group's colour.
        for (var g = 0; g < groups.Count; g++) {
            foreach (var card in groups[g]) {
                colours[card] = assigned[g];
            }
        }
        return colours;
    }
}
}
