/*
 * Builds the menu sheet in its constructor. A scrim covers the table and a sheet is pinned to the
 * right. Tapping the scrim or the close button calls Resume on the controller. The sound,
 * hand-style and haptics rows read their starting values from AppSettings and write changes
 * straight back. On open, the scrim fades in, the sheet slides 300 units in from the right while
 * fading, the rows fade in one after another, and the menu-open cue plays.
 */
namespace Fenverel.Table;

using Fenverel.Core.UI;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>The in-game menu sheet: close, game sounds, the music room (when enabled), hand style,
/// haptics, how to play, reporting players (when available) and leave. Pause itself happens in the
/// controller; this is only the UI.</summary>
public sealed class TableMenu
{
	public readonly VisualElement Root;

	private readonly TableController _c;

	public TableMenu(TableController c, System.Action onRules, System.Action onLeave)
	{
		_c = c;
		Root = Kk.Fill(Kk.Box("table-menu"));
		VisualElement scrim = H.Scrim(new UnityEngine.Color(0.043f, 0.012f, 0.027f, .5f), () => { Fenverel.Core.Audio.Feedback.Play(Fenverel.Core.Audio.Cue.UiTap); _c.Resume(); });
		Root.Add(scrim);
		KkMotion.Opacity(scrim, 0f, 1f, .14f, 0f, Ease.OutCubic);
		VisualElement sheet = Kk.Abs(Kk.Box("sheet"), 544f, 0f, 300f, 390f);
		// Moving the top up by Slack and adding twice Slack to the height makes the sheet reach
		// Slack past both the top and the bottom of the 390 area.
		sheet.style.top = -Stage.Slack; sheet.style.height = 390f + 2f * Stage.Slack;
		sheet.style.backgroundColor = KkColors.BgSurface;
		sheet.style.borderTopLeftRadius = 24f;
		sheet.style.borderBottomLeftRadius = 24f;
		Kk.Border(sheet, KkColors.GlassStroke, 1f);
		// Only the left corners are rounded and the right border is removed, so the sheet sits
		// flush against the right edge.
		sheet.style.borderRightWidth = 0f;
		H.Pad(sheet, 18f, 18f, 22f, 18f);
		sheet.style.flexDirection = FlexDirection.Column;
		sheet.pickingMode = PickingMode.Position;
		// Pointer-downs on the sheet stop here and never reach Root or anything above it.
		sheet.RegisterCallback<PointerDownEvent>(e => e.StopPropagation());
		sheet.Add(Kk.Shadow(-40f, 0f, 300f, 390f, 40f, 0f, .5f, 0f));
		VisualElement head = H.Row(Align.Center);
		head.style.justifyContent = Justify.SpaceBetween;
		head.Add(new KkIconButton("close", 16f, () => _c.Resume(), 32f, 10f, Fenverel.Core.Audio.Cue.UiTap));
		head.Add(H.Text(H.T("game.menu_title"), 26f, KkFont.Title, KkColors.TextPrimary));
		sheet.Add(head);
		sheet.Add(H.Gap(0f, 6f));
		VisualElement col = H.Column(Align.Stretch);
		// The hosted element, when Build returns one, always sits above every built-in row.
		VisualElement hosted = TableHostHook.Build();
		if (hosted != null) { col.Add(hosted); }
		col.Add(RowItem("volume", H.T("settings.game_sounds"),
			new KkSwitch(Fenverel.Core.Settings.AppSettings.Sound, v => { Fenverel.Core.Settings.AppSettings.Sound = v; })));
		// The music row shows when the flag is true or when no value for it exists, since the
		// default is true.
		if (Fenverel.Core.Content.RemoteContent.Flag("roomMusic", true))
		{
			col.Add(RowItem("icon_mic", H.T("music.title"), null, Fenverel.MusicRoom.MusicRoutes.Open));
		}
		string[] labels =
		{
			H.T("settings.hand_straight"), H.T("settings.hand_arc"), H.T("settings.hand_layers"),
		};
		// Clamping matches the stored value to the three labels: a stored 5 selects index 2 and a
		// stored -1 selects index 0.
		col.Add(RowItem("cards", H.T("settings.hand_style_short"),
			new KkSegmented(labels, UnityEngine.Mathf.Clamp(Fenverel.Core.Settings.AppSettings.HandStyle, 0, 2),
				width: 150f, height: 26f,
				changed: i => { Fenverel.Core.Settings.AppSettings.HandStyle = i; },
				fontSize: 11f, readingOrder: true)));
		col.Add(RowItem("icon_phone", H.T("settings.haptics"),
			new KkSwitch(Fenverel.Core.Settings.AppSettings.Haptics, v => { Fenverel.Core.Settings.AppSettings.Haptics = v; })));
		col.Add(RowItem("info", H.T("game.menu_rules"), null, onRules));
		// The report rows appear only while TableSocialHook.Current is set. The picker gets a
		// factory that builds each row with RowItem and no leading control.
		if (TableSocialHook.Current != null)
		{
			col.Add(TableReportPicker.Build(
				_c, (icon, label, tap) => RowItem(icon, label, null, tap)));
		}
		col.Add(RowItem("logout", H.T("game.menu_leave"), null, onLeave, danger: true));
		sheet.Add(col);
		// FitColumn runs after col is added to the sheet and before the warning line is added.
		TableReportPicker.FitColumn(sheet, col);
		// A small warning line under the leave row.
		Label warn = Kk.Text(H.T("game.menu_leave_warning"), 10f, KkFont.BodyLight,
			KkColors.TextSecondary, TextAnchor.UpperRight, true);
		warn.style.marginTop = 6f;
		sheet.Add(warn);
		Root.Add(sheet);
		Sequence seq = Sequence.Create();
		seq = seq.Group(KkMotion.Translate(sheet, new Vector2(300f, 0f), Vector2.zero, .24f, 0f, Ease.OutQuint));
		// Only the combined sequence is passed to TableTweens.Track. The scrim fade and the row
		// stagger are not tracked.
		TableTweens.Track(seq.Group(KkMotion.Opacity(sheet, 0f, 1f, .14f, 0f, Ease.OutCubic)));
		KkMotion.StaggerChildren(col, .08f, 0f);
		Fenverel.Core.Audio.Feedback.Play(Fenverel.Core.Audio.Cue.PanelOpen);
	}

	/// <summary>A menu row: the given control (or a forward chevron) first, then the label, then the
	/// row's icon; tappable when <paramref name="onTap"/> is given.</summary>
	private static VisualElement RowItem(string icon, string label, VisualElement leading,
		System.Action onTap = null, bool danger = false)
	{
		// The border is danger-colored for the leave row and glass-colored for every other row.
		VisualElement row = Kk.Solid(H.RowFill, 14f,
			danger ? KkColors.StateDanger : KkColors.GlassStroke, 1f);
		row.style.flexDirection = FlexDirection.Row;
		row.style.alignItems = Align.Center;
		row.style.height = 38f;
		row.style.marginTop = 5f;
		H.Pad(row, 10f, 0f, 10f, 0f);
		// When no control is given, a forward chevron takes its place, tinted in the danger color
		// for danger rows.
		if (leading == null)
		{
			leading = KkUi.Icon("forward", 18f);
			if (danger) { leading.style.unityBackgroundImageTintColor = KkColors.StateDanger; }
		}
		row.Add(leading);
		row.Add(H.Gap(12f, 0f));
		Label l = Kk.Text(label, 13f, KkFont.BodyBold,
			danger ? KkColors.StateDanger : KkColors.TextPrimary, TextAnchor.MiddleRight, false);
		// The label grows and shrinks to fill the space between the two gaps, so the leading
		// control and the icon stay at the two ends of the row.
		l.style.flexGrow = 1f; l.style.flexShrink = 1f;
		Kk.Fit(l, 8f);
		row.Add(l);
		row.Add(H.Gap(12f, 0f));
		row.Add(KkUi.Icon(icon, 20f));
		// Rows that carry a switch or segmented control get no onTap, so only the control itself
		// reacts to input.
		if (onTap != null) { Kk.Tap(row, onTap, Fenverel.Core.Audio.Cue.UiTap); }
		return row;
	}
}
