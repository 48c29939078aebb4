/*
 * Shows a countdown label and a call button driven by polling. A 100 ms scheduled Refresh reads
 * KashoOpen, AutoPlay, KashoLeft and CanCallKasho from the TableController. Tapping the button
 * calls CallKasho on the same controller.
 */
namespace Fenverel.Table;

using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>The kasho call bar: while the kasho window is open it shows the countdown and, when a
/// call is possible, the coral call button. Hidden when the window is closed or in auto-play.</summary>
public sealed class KashoBar
{
	public readonly VisualElement Root;

	private readonly TableController _c;
	private readonly Label _count;
	private readonly VisualElement _button;
	private bool _open;
	/// <summary>
	/// A value of -1 means no second has been written yet. It is reset on every open or close
	/// change, so a reopened window always rewrites the text, even when the second matches the old
	/// one.
	/// </summary>
	private int _shownSecond = -1;

	public KashoBar(TableController c)
	{
		_c = c;
		VisualElement wrap = Kk.Box("kasho");
		wrap.style.flexDirection = FlexDirection.Row;
		wrap.style.alignItems = Align.Center;
		VisualElement bar = H.Glass(999f,
			new Color(0.086f, 0.027f, 0.059f, 0.92f), KkColors.Gold300, 1.5f);
		bar.style.flexDirection = FlexDirection.Row;
		H.Pad(bar, 14f, 5f, 14f, 6f);
		_count = H.Text("", 14f, KkFont.BodyMedium, KkColors.Gold300);
		bar.Add(_count);
		wrap.Add(bar);
		VisualElement button = Kk.Box("kasho-btn");
		button.style.height = 38f;
		button.style.marginLeft = 10f;
		button.style.flexDirection = FlexDirection.Row;
		button.style.alignItems = Align.Center;
		H.Pad(button, 30f, 0f, 30f, 0f);
		KkBox @base = KkUi.Coral(19f).Stroke(KkColors.Gold300, 2f);
		Kk.Fill(@base);
		button.Add(@base);
		button.Add(H.Text(H.T("game.kasho_btn"), 18f, KkFont.BodyMedium, KkColors.TextPrimary));
		Kk.Tap(button, () => { _c.CallKasho(); }, Fenverel.Core.Audio.Cue.HandCall);
		_button = button;
		wrap.Add(button);
		Root = H.CenterAt(232f, wrap);
		H.Display(Root, false);
		// Root starts hidden, and this poll is the only thing that shows it.
		Root.schedule.Execute(Refresh).Every(100);
	}

	/// <summary>Shows the bar while the window is open and keeps the count and the button in step.
	/// Hidden in auto-play and while no window is open.</summary>
	public void Refresh()
	{
		bool open = _c.KashoOpen && !_c.AutoPlay;
		// Display and the pop animation run only on a change of state, not on every 100 ms tick.
		if (open != _open)
		{
			_open = open;
			H.Display(Root, open);
			if (open) { H.Pop(Root, 0f, .9f, .14f); }
			_shownSecond = -1;
		}

		if (!open) { return; }
		// Rounding up turns 2.3 seconds left into 3, and the count reaches 0 only once KashoLeft
		// is 0 or less. The text is rebuilt only when the whole second changes.
		int s = UnityEngine.Mathf.CeilToInt(_c.KashoLeft);
		if (s != _shownSecond)
		{
			_shownSecond = s;
			_count.text = H.T("game.kasho_window", s);
		}

		// Button visibility is set on every tick while the bar is open, so it follows CanCallKasho
		// within 100 ms.
		H.Display(_button, _c.CanCallKasho);
	}
}
