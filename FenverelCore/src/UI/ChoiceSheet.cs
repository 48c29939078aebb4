/*
 * Shows a centred card listing equal-weight choices, plus a cancel button. Each tap closes the
 * sheet before running its action. Build works out the card height from the subtitle and the row
 * count, then places every element at an absolute position inside the card.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.Core.Audio;

namespace Fenverel.Core.UI
{
	/// <summary>
	/// A vertical list of actions in a sheet — the other half of the confirm tree
	/// (aesthetics.md §7.3). Where <see cref="Dialog"/> answers ONE consequential question
	/// out of the trap, this offers a short set of choices of equal weight, each keeping
	/// the card's full six-signal face. Typical uses: a unit's abilities (a command card
	/// you called up), a source's creations. Taps close first, then run — the receiving
	/// room is never built over a live sheet.
	/// </summary>
	public sealed class ChoiceSheet : Sheet
	{
		/// <summary>
		/// One row's label, optional icon, action and danger flag; Danger turns the label red and
		/// plays the danger cue.
		/// </summary>
		public readonly struct Choice
		{
			public readonly string Label, Icon;
			public readonly bool Danger;
			public readonly System.Action Run;
			public Choice(string label, string icon, System.Action run, bool danger = false)
			{
				Label = label; Icon = icon; Run = run; Danger = danger;
			}
		}

		private const float W = 360, RowH = 48, RowGap = 8;
		private readonly string _title, _sub, _cancel;
		private readonly System.Collections.Generic.List<Choice> _choices;

		public ChoiceSheet(string title, string sub, string cancel,
			System.Collections.Generic.IEnumerable<Choice> choices)
		{
			_title = title; _sub = sub; _cancel = cancel;
			// The choices are copied, so changing the caller's sequence after construction does
			// not alter the sheet.
			_choices = new System.Collections.Generic.List<Choice>(choices);
		}

		protected override void Build()
		{
			float subH = string.IsNullOrEmpty(_sub) ? 0 : 34;
			// Worked example: three choices with no subtitle give 64 + 0 + 3 × 56 + 52 = 284; y is
			// then (390 − 284) / 2 = 53, never less than 10.
			float h = 64 + subH + _choices.Count * (RowH + RowGap) + 52;
			float x = (Stage.DesignWidth - W) * 0.5f, y = Mathf.Max(10, (Stage.DesignHeight - h) * 0.5f);

			Panel.Add(Kk.Shadow(x, y, W, h, 24, 10, 0.6f));
			var card = new KkBox(KkColors.BgSurface2, KkColors.BgDeep, 22f)
				.Stroke(KkColors.GlassStroke).Highlight(KkColors.Faint(0.12f));
			Kk.Abs(card, x, y, W, h); card.pickingMode = PickingMode.Position; Panel.Add(card);

			var title = Kk.Text(_title, 18, KkFont.TitleHeavy, KkColors.TextPrimary);
			Kk.Abs(title, 20, 16, W - 40, 30); Kk.Fit(title); card.Add(title);

			// Rows start 56 below the card's top and are pushed down by the subtitle's height when
			// there is one.
			float rows = 56;
			if (subH > 0)
			{
				var sub = Kk.Text(_sub, 12, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.MiddleCenter, true);
				Kk.Abs(sub, 20, rows - 6, W - 40, subH); Kk.Fit(sub, 9); card.Add(sub);
				rows += subH;
			}

			for (int i = 0; i < _choices.Count; i++)
			{
				// The copy is local to each pass, so every tap closure runs its own choice rather
				// than the last one.
				var c = _choices[i];
				var row = KkUi.Glass(14);
				Kk.Abs(row, 18, rows + i * (RowH + RowGap), W - 36, RowH);
				KkUi.FigmaRow(row);
				row.style.alignItems = Align.Center; // symmetric wings only grip with this (convictions.md)
				row.style.paddingLeft = row.style.paddingRight = 14;
				// Each row gets a name from its index, so it can be looked up.
				row.name = "choice" + i;

				var label = Kk.Text(c.Label, 15, KkFont.BodyBold, c.Danger ? KkColors.StateDanger : KkColors.TextPrimary, TextAnchor.MiddleRight);
				label.style.flexGrow = 1; label.style.height = 24; Kk.Fit(label, 10); row.Add(label);
				row.Add(KkUi.Gap(12));
				if (c.Icon != null) row.Add(KkUi.Icon(c.Icon, 26));
				// The sheet closes before Run, so whatever the action opens is never built on top
				// of a live sheet.
				Kk.Tap(row, () => { Close(); c.Run?.Invoke(); }, c.Danger ? Cue.Notice : Cue.UiTap);
				card.Add(row);
			}

			var cancel = new KkButton(_cancel, () => Close(), ButtonStyle.Ghost, 140, 36, 14, 13,
				KkFont.BodyBold, Cue.UiBack);
			// Cancel sits 46 above the card's bottom, inside the 52 reserved for the footer,
			// centred across the card's width.
			Kk.Abs(cancel, (W - 140) * 0.5f, h - 46, 140, 36); card.Add(cancel);
		}
	}
}
