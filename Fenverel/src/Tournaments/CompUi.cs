/*
 * Builds the small UI Toolkit elements that the competition and tournament screens share, as
 * static factories that each return a freshly made element tree. Every row-like piece picks its
 * flex direction from Loc.IsRtl, so the same call lays out correctly in right-to-left languages.
 * Interactive pieces keep their state in captured locals: the chip array, the picker's title value
 * and the stepper's chosen time. They report changes through the caller's callback only after
 * redrawing themselves. CodeBox is a nested element that keeps its text field limited to at most
 * six upper-case ASCII letters and digits.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using PrimeTween;
using Fenverel.Shell;
using UnityEngine;
using UnityEngine.UIElements;
using Ease = PrimeTween.Ease;

namespace Fenverel.Tournaments
{
    /// <summary>Small UI pieces shared across the competition screens (and the gate sheet).</summary>
    public static class CompUi
    {
        /// <summary>
        /// Forwards the key and arguments to Loc.Tr; CopyButton calls it inside its tap handler, so
        /// the copied and copy captions are looked up again on each tap.
        /// </summary>
        private static string T(string key, params object[] args)
        {
            return Loc.Tr(key, args);
        }

        /// <summary>Gentle twin-light breathing on a LEAGUE ghost slot.</summary>
        public static void Breath(VisualElement ghost, float phase)
        {
            // Tween.Custom runs t from 0 to 1 every 1.2 seconds and loops without end (cycles -1),
            // so opacity swings between 0.2 and 0.7; phase is in whole cycles, e.g. phase 0.25 at
            // t 0 gives sin(π/2) = 1 and opacity 0.7, and two ghosts with phases 0 and 0.5 move in
            // opposition.
            Tween.Custom(ghost, 0f, 1f, 1.2f, (g, t) =>
                g.style.opacity = 0.45f + 0.25f * Mathf.Sin((t + phase) * Mathf.PI * 2f), Ease.Linear, cycles: -1);
        }

        /// <summary>A single fitted line of fixed height that never wraps.</summary>
        public static Label Line(string text, float size, KkFont font, Color color, float height,
                                 TextAnchor align = TextAnchor.MiddleRight, float minSize = 7f)
        {
            // Wrapping is off and flexShrink is 0, so the parent cannot squash the fixed height;
            // minSize is handed to Kk.Fit together with the label.
            var label = Kk.Text(text, size, font, color, align, wrap: false);
            label.style.height = height;
            label.style.flexShrink = 0;
            Kk.Fit(label, minSize);
            return label;
        }

        /// <summary>
        /// Unlike Line, this text may wrap, and it is centred in the secondary colour for notices.
        /// </summary>
        public static Label Message(string text, float size = 13f)
        {
            return Kk.Text(text, size, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.MiddleCenter, wrap: true);
        }

        /// <summary>A pill that holds one line — sized by height and padding, never a fixed width
        /// a translation can outgrow.</summary>
        public static VisualElement Badge(string text, Color color, Color? fill = null, Color? edge = null, float size = 10f)
        {
            // A null fill falls back to GlassFillStrong; size is both the font size and the
            // Kk.Solid rounding value, and the height is twice it, so size 10 gives a 20-high pill
            // that widens only by its 8-point side padding and its text.
            var pill = Kk.Solid(fill ?? KkColors.GlassFillStrong, size, edge, 1f);
            pill.style.flexShrink = 0;
            pill.style.height = size * 2f;
            pill.style.paddingLeft = 8;
            pill.style.paddingRight = 8;
            pill.style.justifyContent = Justify.Center;
            pill.Add(Kk.Text(text, size, KkFont.BodyBold, color, TextAnchor.MiddleCenter, wrap: false));
            return pill;
        }

        /// <summary>A coloured dot and the phase's name in a tinted pill.</summary>
        public static VisualElement PhaseChip(LeaguePhase p)
        {
            // The fill is the phase colour at 16% alpha and the edge the same colour at 60%, so
            // the chip stays tinted to match its dot and text.
            var color = PhaseColor(p);
            var pill = Kk.Solid(KkColors.WithAlpha(color, 0.16f), 10f, KkColors.WithAlpha(color, 0.6f), 1f);
            KkUi.FigmaRow(pill);
            // Set after KkUi.FigmaRow, so the RTL choice is what decides the order of dot, gap and
            // name.
            pill.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            pill.style.alignItems = Align.Center;
            pill.style.flexShrink = 0;
            pill.style.height = 20;
            pill.style.paddingLeft = 8;
            pill.style.paddingRight = 8;
            pill.Add(Kk.Solid(color, 3f));
            // pill[0] is the dot added just above, which holds only while the pill has no earlier
            // children.
            pill[0].style.width = 6;
            pill[0].style.height = 6;
            pill.Add(KkUi.Gap(5));
            pill.Add(Kk.Text(CompetitionLabels.Phase(p), 10f, KkFont.BodyBold, color, TextAnchor.MiddleCenter, wrap: false));
            return pill;
        }

        public static Color PhaseColor(LeaguePhase p)
        {
            // Any phase other than the four tested here, including values added to LeaguePhase
            // later, falls through to the danger colour.
            return p == LeaguePhase.Available ? KkColors.StateSuccess
                : p == LeaguePhase.Scheduled ? KkColors.StateInfo
                : p == LeaguePhase.Running ? KkColors.Gold300
                : p == LeaguePhase.Finished ? KkColors.TextSecondary
                : KkColors.StateDanger;
        }

        public static Color StatusColor(TournamentStatus s)
        {
            // Open, Running and Finished have their own colours; every other status gets the
            // danger colour.
            return s == TournamentStatus.Open ? KkColors.StateSuccess
                : s == TournamentStatus.Running ? KkColors.Gold300
                : s == TournamentStatus.Finished ? KkColors.TextSecondary
                : KkColors.StateDanger;
        }

        /// <summary>A read-only column of <c>key value</c> rows in one glass card.</summary>
        public static VisualElement SettingsView(List<KeyValuePair<string, string>> rows, float width, float labelWidth,
                                                 float rowHeight = 19f)
        {
            // Rows appear in list order, and an empty list still yields a card with only its
            // padding; the card's width is fixed and it will not shrink.
            var card = KkUi.Glass(16f);
            card.style.width = width;
            card.style.flexShrink = 0;
            card.style.paddingLeft = 12;
            card.style.paddingRight = 12;
            card.style.paddingTop = 6;
            card.style.paddingBottom = 6;
            foreach (var row in rows)
            {
                // Each row is exactly rowHeight high; the key takes labelWidth and the value grows
                // into what remains, both fitted down towards 7 points rather than wrapping.
                var r = KkUi.Row(0f, Align.Center);
                r.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
                r.style.height = rowHeight;
                var key = Kk.Text(row.Key, 11f, KkFont.BodyBold, KkColors.TextSecondary, TextAnchor.MiddleRight, wrap: false);
                key.style.width = labelWidth;
                key.style.flexShrink = 0;
                Kk.Fit(key, 7f);
                r.Add(key);
                var value = Kk.Text(row.Value, 12f, KkFont.BodyBold, KkColors.TextPrimary, TextAnchor.MiddleRight, wrap: false);
                value.style.flexGrow = 1;
                value.style.flexShrink = 1;
                value.style.height = rowHeight;
                Kk.Fit(value, 7f);
                r.Add(value);
                card.Add(r);
            }
            return card;
        }

        /// <summary>A fixed-width label cell beside a control cell in one row.</summary>
        public static VisualElement SettingRow(string label, VisualElement control, float width)
        {
            // The name cell is always 96 wide whatever width is given, and a 12-point gap follows
            // it, so at width 300 the control cell gets the remaining 192.
            var row = Kk.Box("setting");
            row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.width = width;
            // minHeight rather than height lets a taller control stretch the row.
            row.style.minHeight = 34;
            row.style.flexShrink = 0;
            row.style.marginBottom = 10;
            var name = Kk.Text(label, 13f, KkFont.BodyBold, KkColors.TextSecondary, TextAnchor.MiddleRight, wrap: false);
            name.style.width = 96;
            name.style.height = 24;
            name.style.flexShrink = 0;
            Kk.Fit(name, 8f);
            row.Add(name);
            row.Add(KkUi.Gap(12));
            var cell = Kk.Box();
            cell.style.flexGrow = 1;
            cell.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            cell.style.alignItems = Align.Center;
            cell.Add(control);
            row.Add(cell);
            return row;
        }

        /// <summary>Value chips, one of them lit. Wraps.</summary>
        public static VisualElement Chips(int[] values, int selected, Func<int, string> label, Action<int> onTap)
        {
            // The row wraps, so a long list of values runs onto further lines instead of
            // overflowing.
            var row = Kk.Box("chips");
            row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.flexWrap = Wrap.Wrap;
            // Every tap handler repaints through this shared array; it is fully filled before any
            // tap can arrive, because taps only happen after construction ends.
            var chips = new VisualElement[values.Length];
            for (var i = 0; i < values.Length; i++)
            {
                // value and index are copied per pass so each closure keeps its own chip rather
                // than the loop's final one.
                var value = values[i];
                var chip = Kk.Solid(KkColors.GlassFill, 14f, KkColors.GlassStroke, 1f);
                chip.style.height = 28;
                chip.style.paddingLeft = 12;
                chip.style.paddingRight = 12;
                chip.style.justifyContent = Justify.Center;
                chip.style.flexShrink = 0;
                chip.style.marginLeft = 3;
                chip.style.marginRight = 3;
                chip.style.marginBottom = 3;
                chip.style.marginTop = 3;
                var text = Kk.Text(label(value), 12f, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.MiddleCenter, wrap: false);
                chip.Add(text);
                chips[i] = chip;
                var index = i;
                Kk.Tap(chip, () =>
                {
                    // After a tap exactly the tapped index is lit, even if the same value appears
                    // twice; before any tap, every chip equal to selected is lit, and none is if
                    // selected is not in values.
                    for (var j = 0; j < chips.Length; j++) PaintChip(chips[j], j == index);
                    KkMotion.Bounce(chips[index], 0.1f, 0.4f);
                    onTap(value);
                }, Cue.PanelOpen);
                PaintChip(chip, value == selected);
                row.Add(chip);
            }
            return row;
        }

        /// <summary>
        /// chip[0] must be the label that Chips adds first, or the cast below fails.
        /// </summary>
        private static void PaintChip(VisualElement chip, bool on)
        {
            // The StyleColor cast gives both branches of the conditional one type.
            chip.style.backgroundColor = on ? new Color(1f, 0.37f, 0.37f, 0.18f) : (StyleColor)KkColors.GlassFill;
            Kk.Border(chip, on ? KkColors.Coral : KkColors.GlassStroke, 1f);
            ((Label) chip[0]).style.color = on ? KkColors.TextPrimary : KkColors.TextSecondary;
        }

        /// <summary>Two or three equal tabs.</summary>
        public static KkSegmented Tabs(string[] labels, int selected, Action<int> changed, float perTab = 70f)
        {
            // The total width is perTab times the number of labels, e.g. three tabs at 70 give a
            // 210-wide, 26-high control.
            return new KkSegmented(labels, selected, perTab * labels.Length, 26f, changed, 11.5f, true);
        }

        /// <summary>The minimum-title picker: a title badge between a lower/higher stepper. The
        /// <see cref="Fenverel.Shell.ShellArt.TitleBadge">badge</see> is the shared look for titles.</summary>
        /// <param name="caption">Whether to show the friendly title name under the stepper.</param>
        public static VisualElement MinTitlePicker(int value, Action<int> onChanged, bool caption = true)
        {
            // value is captured and changed in place by Change; it stays within 0 to 5, and a null
            // onChanged turns the picker into a read-only display.
            var root = Kk.Box("min-title");
            root.style.alignItems = Align.Center;
            var bar = Kk.Box();
            bar.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            bar.style.alignItems = Align.Center;
            root.Add(bar);
            var slot = Kk.Box("badge");
            slot.style.width = 116;
            slot.style.height = 28;
            slot.style.alignItems = Align.Center;
            slot.style.justifyContent = Justify.Center;
            // meaning stays null unless caption is true, which is why Redraw checks it.
            var meaning = (Label) null;
            // Both buttons are declared before the local functions because Redraw reads them; they
            // are assigned before the only early call, Redraw(false), at the end.
            KkIconButton lower = null;
            KkIconButton higher = null;

            void Redraw(bool animate)
            {
                // The badge is rebuilt from scratch on each redraw, and only user changes get the
                // pop animation.
                slot.Clear();
                var badge = ShellArt.TitleBadge(value, 10.5f, 110f);
                slot.Add(badge);
                if (animate) KkMotion.Pop(badge, 0f, 0.7f, 0.36f);
                if (meaning != null) meaning.text = CompetitionLabels.MinTitle(value);
                // An arrow is fully opaque only when the picker is editable and a step that way
                // stays in range, e.g. value 0 dims lower to 0.4 and value 5 dims higher.
                lower.style.opacity = onChanged != null && value > 0 ? 1f : 0.4f;
                higher.style.opacity = onChanged != null && value < 5 ? 1f : 0.4f;
            }

            void Change(int delta)
            {
                var next = value + delta;
                // A read-only picker or an out-of-range step, such as 5 plus 1 giving 6, plays the
                // deny cue and leaves the value and callback untouched.
                if (onChanged == null || next < 0 || next > 5) { Feedback.Play(Cue.Blocked); return; }
                // The value changes before the redraw and the callback comes last, so the listener
                // sees the new badge already drawn.
                value = next;
                Redraw(true);
                onChanged(value);
            }

            // In RTL the title climbs towards the trailing edge, so the "down" arrow sits there.
            lower = new KkIconButton(Loc.IsRtl ? "back" : "forward", 16f, () => Change(-1), 28f, 10f);
            higher = new KkIconButton(Loc.IsRtl ? "forward" : "back", 16f, () => Change(1), 28f, 10f);
            bar.Add(lower);
            bar.Add(slot);
            bar.Add(higher);

            if (caption)
            {
                // Starts empty; the first Redraw fills it with the friendly title name.
                meaning = Kk.Text("", 10f, KkFont.BodyBold, KkColors.TextSecondary, TextAnchor.MiddleCenter, wrap: false);
                meaning.style.width = 172;
                meaning.style.height = 16;
                meaning.style.marginTop = 2;
                Kk.Fit(meaning, 7f);
                root.Add(meaning);
            }

            // Drawn once without animation and without calling onChanged, so the starting value is
            // not reported.
            Redraw(false);
            return root;
        }

        /// <summary>The minimum-title rule as one glass bar: label and hint beside the picker. When
        /// the lobby is busy the arrows do nothing and the same bar is a read-out.</summary>
        public static VisualElement MinTitleBar(int value, bool busy, Action<int> onChanged, float width)
        {
            // A busy lobby passes a null callback, so the same bar shows the picker with dimmed
            // arrows and deny cues; the caption is off to fit the 40-high bar.
            var bar = KkUi.Glass(14f);
            bar.style.width = width;
            bar.style.height = 40;
            bar.style.flexShrink = 0;
            bar.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            bar.style.alignItems = Align.Center;
            bar.style.paddingLeft = 6;
            bar.style.paddingRight = 12;
            var words = Kk.Box();
            // The two-line text column grows and shrinks into the space the fixed-size picker
            // leaves.
            words.style.flexGrow = 1;
            words.style.flexShrink = 1;
            words.Add(Line(T("title_gate.form_label_long"), 11f, KkFont.BodyBold, KkColors.TextPrimary, 15f, TextAnchor.MiddleRight));
            words.Add(Line(T("title_gate.lock_hint"), 9.5f, KkFont.BodyMedium, KkColors.TextSecondary, 13f, TextAnchor.MiddleRight));
            bar.Add(words);
            bar.Add(KkUi.Gap(8));
            bar.Add(MinTitlePicker(value, busy ? null : onChanged, caption: false));
            return bar;
        }

        /// <summary>A day + time stepper that never leaves the future: one pill per day (today,
        /// tomorrow, the day after) and −30/+30 minute steps around the readout.</summary>
        public static VisualElement DayTimeStepper(DateTime value, Action<DateTime> onChanged)
        {
            // current holds the chosen time for all the closures below; the incoming value is
            // shown as it is, and only taps apply the one-minute floor.
            var root = Kk.Box("day-time");
            root.style.alignItems = KkUi.End;
            var current = value;

            // One pill per day this can be: a tap puts the same wall-clock time on that day.
            var days = Kk.Box();
            days.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            root.Add(days);
            // Filled by the loop further down before the first Redraw, which reads each pill's
            // first child as its label.
            var pills = new VisualElement[3];
            var label = Kk.Text("", 12f, KkFont.BodyBold, KkColors.TextPrimary, TextAnchor.MiddleCenter, wrap: false);
            label.style.width = 150;
            label.style.height = 26;
            Kk.Fit(label, 8f);

            int DayOf(DateTime t)
            {
                // Whole days from today to current's date, clamped to 0 through 2, so a date five
                // days ahead lights the third pill and a past date lights today's.
                return Mathf.Clamp((int) (t.Date - DateTime.Now.Date).TotalDays, 0, 2);
            }

            void Redraw()
            {
                label.text = CompetitionLabels.When(current);
                var day = DayOf(current);
                for (var i = 0; i < 3; i++)
                {
                    var lit = i == day;
                    pills[i].style.backgroundColor = lit ? (StyleColor)KkColors.GlassFillStrong : KkColors.GlassFill;
                    Kk.Border(pills[i], lit ? KkColors.Gold300 : KkColors.GlassStroke, 1f);
                    ((Label) pills[i][0]).style.color = lit ? KkColors.TextPrimary : KkColors.TextSecondary;
                }
            }

            // The state is updated, redrawn and bounced before onChanged fires with the new time.
            void Set(DateTime t)
            {
                current = t;
                Redraw();
                KkMotion.Bounce(label, 0.08f, 0.3f);
                onChanged(t);
            }

            VisualElement Step(string text, int minutes)
            {
                var dot = Kk.Solid(KkColors.GlassFillStrong, 13f);
                dot.style.width = 26;
                dot.style.height = 26;
                dot.style.justifyContent = Justify.Center;
                dot.Add(Kk.Text(text, 16f, KkFont.BodyHeavy, KkColors.Gold300, TextAnchor.MiddleCenter, wrap: false));
                Kk.Tap(dot, () =>
                {
                    // A step is floored at one minute from now, e.g. now 14:05 and current 14:10
                    // minus 30 gives 13:40, which is raised to 14:06; plus-steps have no upper
                    // limit, and past day two DayOf keeps the third pill lit.
                    var next = current.AddMinutes(minutes);
                    var floor = DateTime.Now.AddMinutes(1);
                    if (next < floor) next = floor;
                    Set(next);
                }, Cue.PanelOpen);
                return dot;
            }

            for (var i = 0; i < 3; i++)
            {
                // offset is copied so each pill's closure keeps its own day, 0 to 2, which also
                // picks the caption key.
                var offset = i;
                var pill = Kk.Solid(KkColors.GlassFill, 13f, KkColors.GlassStroke, 1f);
                pill.style.height = 26;
                pill.style.paddingLeft = 12;
                pill.style.paddingRight = 12;
                pill.style.marginLeft = 3;
                pill.style.marginRight = 3;
                pill.style.justifyContent = Justify.Center;
                pill.Add(Kk.Text(T("tournaments.day_" + offset), 11f, KkFont.BodyBold, KkColors.TextSecondary, TextAnchor.MiddleCenter, wrap: false));
                Kk.Tap(pill, () =>
                {
                    var now = DateTime.Now;
                    var day = now.Date.AddDays(offset);
                    // Keeps the hour and minute, with seconds zeroed, in local time; e.g. current
                    // tomorrow at 21:30 tapped to today at 22:00 gives 21:30, which is behind the
                    // floor of 22:01.
                    var target = new DateTime(day.Year, day.Month, day.Day, current.Hour, current.Minute, 0, DateTimeKind.Local);
                    // Today at a time already behind us gets the default start instead.
                    if (target < now.AddMinutes(1)) target = CompetitionChecks.DefaultStart(now);
                    Set(target);
                }, Cue.PanelOpen);
                pills[i] = pill;
                days.Add(pill);
            }

            var row = Kk.Box();
            row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.marginTop = 8;
            // Minus and plus steps sit on either side of the readout, and their order flips with
            // the row in RTL.
            row.Add(Step("−", -30));
            row.Add(KkUi.Gap(8));
            row.Add(label);
            row.Add(KkUi.Gap(8));
            row.Add(Step("+", 30));
            root.Add(row);
            // Runs only after the pills exist, and it does not call onChanged.
            Redraw();
            return root;
        }

        /// <summary>A rounded action pill with an optional icon; coral when primary.</summary>
        public static VisualElement Pill(string label, string icon, bool primary, Action onTap, float height = 34f,
                                         float maxWidth = 150f, float fontSize = 13f)
        {
            // The rounding is half the height, so either style gives fully round ends; primary
            // uses KkUi.Coral and the other style a glass fill with a stroke.
            var pill = primary
                ? KkUi.Coral(height / 2f)
                : Kk.Solid(KkColors.GlassFillStrong, height / 2f, KkColors.GlassStroke, 1f);
            pill.style.height = height;
            // maxWidth caps the pill, and the text may shrink and is fitted down to 8 points so a
            // long translation stays inside.
            pill.style.maxWidth = maxWidth;
            pill.style.flexShrink = 0;
            pill.style.paddingLeft = 14;
            pill.style.paddingRight = 14;
            pill.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            pill.style.alignItems = Align.Center;
            pill.style.justifyContent = Justify.Center;
            // With a null icon the icon and its 6-point gap are left out; otherwise the icon is
            // one point larger than the text.
            if (icon != null)
            {
                pill.Add(KkUi.Icon(icon, fontSize + 1f));
                pill.Add(KkUi.Gap(6));
            }
            var text = Kk.Text(label, fontSize, KkFont.BodyHeavy, KkColors.TextPrimary, TextAnchor.MiddleCenter, wrap: false);
            text.style.flexShrink = 1;
            text.style.height = height;
            Kk.Fit(text, 8f);
            pill.Add(text);
            Kk.Tap(pill, onTap, Cue.UiTap);
            return pill;
        }

        /// <summary>Copies a code to the clipboard and briefly confirms it on the button itself.</summary>
        public static KkButton CopyButton(string code, string copyKey, string copiedKey)
        {
            // Declared before construction so the tap handler can reach the button it belongs to.
            KkButton button = null;
            button = new KkButton(T(copyKey), () =>
            {
                // The code is written to the system clipboard, then the button turns to the
                // success style with the copied caption, and after 1600 ms its scheduler restores
                // the secondary style and copy caption.
                GUIUtility.systemCopyBuffer = code;
                button.SetStyle(ButtonStyle.Success);
                button.SetText(T(copiedKey), true);
                KkMotion.Bounce(button, 0.12f, 0.4f);
                button.schedule.Execute(() =>
                {
                    button.SetStyle(ButtonStyle.Secondary);
                    button.SetText(T(copyKey), true);
                }).StartingIn(1600);
            }, ButtonStyle.Secondary, 58f, 28f, 14f, 11f, KkFont.BodyBold, Cue.Confirm);
            return button;
        }

        /// <summary>A six-character code entry: letters and digits only, upper-cased, with a go
        /// button and a "missing" line under it.</summary>
        public sealed class CodeBox : VisualElement
        {
            /// <summary>
            /// Public for callers that need the field itself; Value is the cleaned text to read.
            /// </summary>
            public readonly TextField Field;
            private readonly Label _missing;
            private readonly VisualElement _pill;

            public CodeBox(string initial, string hintKey, string goKey, string missingKey, Action<string> onGo)
            {
                // 280 by 52 in total: the 34-high pill sits at the top, and the missing line sits
                // at y 38 with a height of 14, which fills the rest.
                style.width = 280;
                style.height = 52;
                _pill = KkUi.Glass(17f);
                Kk.Abs(_pill, 0f, 0f, 280f, 34f);
                // The go button is added before the field, so RowReverse in left-to-right puts the
                // field first and the button at the end, and Row does the mirror in RTL.
                _pill.style.flexDirection = Loc.IsRtl ? FlexDirection.Row : FlexDirection.RowReverse;
                _pill.style.alignItems = Align.Center;
                _pill.style.paddingLeft = 4;
                _pill.style.paddingRight = 4;
                Add(_pill);

                // onGo receives the cleaned value, which can be empty or shorter than six; nothing
                // here checks its length or calls ShowMissing(true).
                var go = new KkButton(T(goKey), () => onGo(Value), ButtonStyle.Secondary, 104f, 26f, 13f, 11f,
                                      KkFont.BodyBold, Cue.UiTap);
                _pill.Add(go);
                _pill.Add(KkUi.Gap(8));

                // maxLength caps typing at six, and the initial text is cleaned and set without
                // notify, so the change callback does not run during construction.
                Field = new TextField { maxLength = 6 };
                Field.style.flexGrow = 1;
                Field.style.height = 30;
                Field.style.marginLeft = 0;
                Field.style.marginRight = 0;
                Field.style.marginTop = 0;
                Field.style.marginBottom = 0;
                Field.textEdition.placeholder = T(hintKey);
                Field.textEdition.hidePlaceholderOnFocus = true;
                Field.keyboardType = TouchScreenKeyboardType.ASCIICapable;
                Field.SetValueWithoutNotify(Clean(initial));
                _pill.Add(Field);
                KkTextInput.StyleInput(Field, 13f, true);
                // The inner input element may not be found, in which case its centring, colour and
                // font are skipped.
                var input = Field.Q(className: TextField.inputUssClassName);
                if (input != null)
                {
                    input.style.unityTextAlign = TextAnchor.MiddleCenter;
                    input.style.color = KkColors.Gold300;
                    input.style.unityFontDefinition = KkFonts.Get(KkFont.BodyHeavy);
                }

                Field.RegisterValueChangedCallback(e =>
                {
                    // Typed text is rewritten without notify, so the callback does not fire again,
                    // e.g. "ab-1" becomes "AB1"; any edit also hides the missing line.
                    var clean = Clean(e.newValue);
                    if (clean != e.newValue) Field.SetValueWithoutNotify(clean);
                    ShowMissing(false);
                });
                // Registered in the trickle-down phase so Return or keypad Enter is seen before
                // the field's own key handling, and it submits just like the go button.
                Field.RegisterCallback<KeyDownEvent>(e =>
                {
                    if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) onGo(Value);
                }, TrickleDown.TrickleDown);
                // Focus gives the pill a thicker coral edge, and losing focus restores the plain
                // glass stroke.
                Field.RegisterCallback<FocusInEvent>(_ => Kk.Border(_pill, KkColors.Coral, 1.5f));
                Field.RegisterCallback<FocusOutEvent>(_ => Kk.Border(_pill, KkColors.GlassStroke, 1f));

                _missing = Kk.Text(T(missingKey), 10f, KkFont.BodyBold, KkColors.StateDanger, TextAnchor.MiddleRight, wrap: false);
                KkUi.Place(_missing, 0f, 38f, 276f, 14f, 280f);
                Kk.Fit(_missing, 7f);
                // Hidden at first; ShowMissing compares against Flex, so this starting state
                // counts as off.
                _missing.style.display = DisplayStyle.None;
                Add(_missing);
            }

            public string Value
            {
                // Cleaned again on every read, so a value set on the public Field from outside
                // never reaches callers unfiltered.
                get { return Clean(Field.value); }
            }

            public void ShowMissing(bool on)
            {
                // A request for the state already shown returns early, so repeated
                // ShowMissing(true) calls do not replay the shake.
                if (on == (_missing.style.display == DisplayStyle.Flex)) return;
                Kk.Show(_missing, on);
                if (on)
                {
                    // Showing the line slides it in and shakes the pill; hiding it runs no
                    // animation.
                    KkMotion.Enter(_missing, 0f, 4f, 0.14f);
                    KkMotion.Shake(_pill, 5f, 3, 0.32f);
                }
            }

            private static string Clean(string raw)
            {
                // Null or empty gives "", and the buffer is never longer than six.
                if (string.IsNullOrEmpty(raw)) return "";
                var chars = new char[Math.Min(6, raw.Length)];
                var count = 0;
                foreach (var ch in raw)
                {
                    if (count >= 6) break;
                    // The ch < 128 test drops non-ASCII letters and digits that
                    // char.IsLetterOrDigit would accept; e.g. "ab c-12é34" keeps a, b, c, 1, 2 and
                    // 3, then stops at six and gives "ABC123".
                    if (ch < 128 && char.IsLetterOrDigit(ch)) chars[count++] = char.ToUpperInvariant(ch);
                }
                return new string(chars, 0, count);
            }
        }
    }
}
