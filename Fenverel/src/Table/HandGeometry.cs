/*
 * Works out screen positions for a hand in each HandStyle: card size, each row's height, slot
 * centres and the slot under a point, the arc's tilt and drop, and the split of a sorted hand into
 * stacked rows. Slots feeds both SlotX and SlotAt, so placing a card and picking the slot under a
 * point always agree. Y grows downward: a drop lowers a card, and row 0 sits highest.
 */
using System.Collections.Generic;
using Fenverel.Domain;
using UnityEngine;

namespace Fenverel.Table
{
	/// <summary>
	/// Where the cards of the hand are drawn, for every <see cref="HandStyle"/>. <see cref="HandStyle.Layers"/>
	/// stacks the hand in <see cref="Rows"/> rows, <see cref="RowStep"/> apart, each card at <see cref="LayerScale"/>;
	/// the other styles lay it out in one row at <see cref="RowScale"/>. <see cref="Distribute"/> splits a sorted
	/// hand into those rows by suit.
	/// </summary>
	public static class HandGeometry
	{
		public const float CardW = 64f, CardH = 90f;
		public const float Left = 130f, Width = 572f;      // the strip the cards sit in
		public const float Rest = 555f;                    // the width a hand is centred in
		public const float Step = 40f;
		public const float RowScale = 1.14f;               // a card in a single-row hand
		public const float LayerScale = 0.8f;              // a <see cref="HandStyle.Layers"/> card
		public const float RowStep = 32f;
		public const int Rows = 3;
		public const float ArcAngle = 8f * Mathf.Deg2Rad;
		public const float ArcDrop = 10f;                  // at each end
		public const float BottomMargin = 7f;

		/// <summary>The card's size in the hand for the given style.</summary>
		public static float Scale(HandStyle s) { return s == HandStyle.Layers ? LayerScale : RowScale; }
		public static float W(HandStyle s) { return CardW * Scale(s); }
		public static float H(HandStyle s) { return CardH * Scale(s); }

		/// <summary>Where the middle of the front row hangs.</summary>
		public static float FrontY(HandStyle s)
		{
			// For Layers the front row hangs at 390 − 72/2 − 3 = 351.
			if (s == HandStyle.Layers) return 390f - H(s) / 2f - 3f;
			if (s == HandStyle.Straight) return 383f - H(s) / 2f;
			// An arced hand is raised so that its lowest, most rotated corner stays on screen.
			return 383f - LowestBelowCentre(ArcAngle, ArcDrop, W(s), H(s));
		}

		/// <summary>
		/// How far below a rotated card's middle its lowest corner sits: the drop, half its height's cosine
		/// and half its width's sine.
		/// </summary>
		public static float LowestBelowCentre(float angle, float drop, float w, float h)
		{
			return drop + Mathf.Cos(angle) * h / 2f + Mathf.Sin(angle) * w / 2f;
		}

		/// <summary>
		/// Layers rows 0, 1 and 2 hang at 287, 319 and 351, with the front row last; the other
		/// styles keep every row at FrontY.
		/// </summary>
		public static float RowY(HandStyle s, int r) { return s == HandStyle.Layers ? FrontY(s) - (Rows - 1 - r) * RowStep : FrontY(s); }

		/// <summary>The highest edge any card has.</summary>
		public static float Top(HandStyle s) { return RowY(s, 0) - H(s) / 2f; }

		/// <summary>How high a card has to be lifted to count as thrown.</summary>
		public static float ThrowLine(HandStyle s) { return s == HandStyle.Layers ? Top(s) - 12f : FrontY(s) - 84f; }

		/// <summary>Where the first of <c>n</c> slots starts and how far apart they sit: at most <see cref="Step"/>, closer once the hand would overflow the strip.</summary>
		public static void Slots(HandStyle s, int n, out float left, out float step)
		{
			float w = W(s);
			// A crowded hand is squeezed so its span is exactly Width: 20 row cards 72.96 wide
			// give a step of (572 − 72.96)/19 ≈ 26.27. With 10 cards the limit would be 55.4, so
			// the step stays 40.
			step = n <= 1 ? 0f : Mathf.Min(Step, (Width - w) / (n - 1));
			float span = n <= 1 ? w : w + step * (n - 1);
			// The 10 cards span 432.96 and start at 130 + 61.02; a span wider than Rest starts at
			// Left instead of being centred.
			left = Left + Mathf.Max(0f, (Rest - span) / 2f);
		}

		public static float SlotX(HandStyle s, int i, int n) { Slots(s, n, out float _left, out float step); return _left + W(s) / 2f + step * i; }

		/// <summary>The slot nearest horizontal position <paramref name="x"/>, clamped to the hand's ends.</summary>
		public static int SlotAt(HandStyle s, float x, int n)
		{
			// This also avoids dividing by the zero step of a single slot.
			if (n <= 1) return 0;
			Slots(s, n, out float left, out float step);
			return Mathf.Clamp(Mathf.RoundToInt((x - left - W(s) / 2f) / step), 0, n - 1);
		}

		/// <summary>The row nearest height <paramref name="y"/>: always 0 outside <see cref="HandStyle.Layers"/>.</summary>
		public static int RowAt(HandStyle s, float y)
		{
			if (s != HandStyle.Layers) return 0;
			int best = 0;
			float d = float.PositiveInfinity;
			for (int r = 0; r < Rows; r++)
			{
				float e = Mathf.Abs(y - RowY(s, r));
				// On a tie the lower index, which is the higher row, is kept.
				if (e < d) { d = e; best = r; }
			}
			return best;
		}

		/// <summary>How far round the arc a card sits, and how far down: a parabola across the hand.</summary>
		public static void ArcAt(float x, out float angle, out float drop)
		{
			// u runs from −1 at Left to 1 at Left + Rest and is clamped beyond that range; at x =
			// 130 the card tilts by −8° and drops 10, and at 407.5 it stands upright with no drop.
			float u = Mathf.Clamp((x - (Left + Rest / 2f)) / (Rest / 2f), -1f, 1f);
			angle = ArcAngle * u;
			drop = ArcDrop * u * u;
		}

		/// <summary>
		/// Splits a sorted hand into <see cref="Rows"/> rows: runs of one suit are kept whole and go into
		/// the current row until it would exceed its share of the hand, or until the remaining runs are
		/// needed to fill the remaining rows. Empty rows end up at the top.
		/// </summary>
		public static List<List<int>> Distribute(List<int> sorted)
		{
			// Adjacent cards with equal Kc.Suit form a run, so in an unsorted hand one suit splits
			// into several runs.
			var runs = new List<List<int>>();
			foreach (var c in sorted)
				if (runs.Count == 0 || Kc.Suit(runs[runs.Count - 1][runs[runs.Count - 1].Count - 1]) != Kc.Suit(c))
					runs.Add(new List<int> { c });
				else runs[runs.Count - 1].Add(c);
			int cap = Mathf.CeilToInt(sorted.Count / (float)Rows);
			var rows = new List<List<int>>();
			for (int r = 0; r < Rows; r++) rows.Add(new List<int>());
			int row = 0;
			for (int i = 0; i < runs.Count; i++)
			{
				var run = runs[i];
				int left = runs.Count - i, empty = Rows - row;
				bool full = rows[row].Count > 0 && rows[row].Count + run.Count > cap;
				// A non-empty row closes when the run would overflow cap, or when fewer runs
				// remain than rows. Runs are never split, and the last row takes the rest. With 7
				// cards, cap is 3, and runs of 3, 2 and 2 give rows of 3, 2 and 2.
				if (row < Rows - 1 && (full || left < empty && rows[row].Count > 0)) row++;
				rows[row].AddRange(run);
			}
			var placed = new List<List<int>>();
			foreach (var r in rows) if (r.Count > 0) placed.Add(r);
			// Empty rows go first, so two runs give [], [run0], [run1], and an empty hand gives
			// three empty rows.
			var shifted = new List<List<int>>();
			for (int r = 0; r < Rows - placed.Count; r++) shifted.Add(new List<int>());
			shifted.AddRange(placed);
			return shifted;
		}
	}
}
