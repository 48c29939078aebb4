/*
 * Builds the report row for the table menu and the chip picker that the row toggles, and keeps a
 * list scaled to fit inside its sheet. Build wraps a row factory supplied by the caller around a
 * toggle that shows or hides the picker. Tapping a chip resumes the table and asks the current
 * social hook to open a report on that seat. FitColumn registers on both the sheet and the list,
 * so Fit reruns whenever either one changes geometry.
 */
namespace Fenverel.Table
{
    using System;
    using Fenverel.Core.Audio;
    using Fenverel.Core.UI;
    using Fenverel.Domain;
    using UnityEngine;
    using UnityEngine.UIElements;

    // The report flag's picker: one chip per seated opponent, asking the
    // ambient social for a report sheet about that seat.
    public static class TableReportPicker
    {
        public static bool DevOpen;

        public static VisualElement Build(TableController c, Func<string, string, Action, VisualElement> row)
        {
            VisualElement group = Kk.Box("report");
            group.style.flexDirection = FlexDirection.Column;
            group.style.alignItems = Align.Stretch;
            VisualElement picker = Picker(c);
            // DevOpen decides whether the picker starts out shown.
            Kk.Show(picker, DevOpen);
            group.Add(row("flag", H.T("game.menu_report"), () =>
            {
                // The current display decides the direction: hidden means this tap opens the
                // picker, and only opening staggers the chips in.
                bool opening = picker.style.display == DisplayStyle.None;
                Kk.Show(picker, opening);
                if (opening) KkMotion.StaggerChildren(picker, 0f, 6f);
            }));
            group.Add(picker);
            return group;
        }

        static VisualElement Picker(TableController c)
        {
            int n = c.Game.Config.SeatCount;
            SeatProfile[] cast = SeatCast.Seats(n);
            VisualElement picker = Kk.Box("report-picker");
            picker.style.flexDirection = FlexDirection.Row;
            picker.style.flexWrap = Wrap.Wrap;
            picker.style.justifyContent = Justify.FlexEnd;
            picker.style.marginTop = 6f;
            // Each chip shows its seat's avatar and name; they run from the
            // last seat down to seat 1.
            for (int seat = n - 1; seat >= 1; seat--)
            {
                // A for-loop variable is shared across iterations, so each tap closure needs its
                // own copy of the seat.
                int s = seat;
                VisualElement chip = H.Glass(999f);
                chip.style.flexDirection = FlexDirection.Row;
                chip.style.alignItems = Align.Center;
                H.Pad(chip, 4f, 3f, 10f, 3f);
                chip.style.marginLeft = 8f;
                chip.style.marginBottom = 4f;
                chip.Add(H.Avatar(cast[s].Avatar, 24f));
                chip.Add(H.Gap(6f));
                chip.Add(H.Text(cast[s].DisplayName, 12f, KkFont.BodyBold, KkColors.TextPrimary));
                Kk.Tap(chip, () =>
                {
                    ITableSocial soc = TableSocialHook.Current;
                    // With no social hook the tap does nothing, and the table is not resumed.
                    if (soc == null) return;
                    c.Resume();
                    soc.OpenReport(s);
                }, Cue.UiBack);
                picker.Add(chip);
            }
            return picker;
        }

        // Keeps the list inside the sheet: when the sheet's in-flow children
        // need more height than it has, the list is scaled down (no lower than
        // 60%) and a negative bottom margin hands back the height it frees.
        public static void FitColumn(VisualElement sheet, VisualElement list)
        {
            sheet.RegisterCallback<GeometryChangedEvent>(_ => Fit(sheet, list));
            list.RegisterCallback<GeometryChangedEvent>(_ => Fit(sheet, list));
        }

        static void Fit(VisualElement sheet, VisualElement list)
        {
            float cap = sheet.contentRect.height;
            // A sheet with no height yet is skipped, and a later geometry change tries again.
            if (cap <= 0f) return;
            float need = 0f;
            foreach (VisualElement child in sheet.Children())
            {
                if (child.resolvedStyle.position == Position.Absolute) continue;
                if (child.resolvedStyle.display == DisplayStyle.None) continue;
                // The list's own bottom margin is left out because Fit sets it, and counting it
                // would feed the last result back into the next pass.
                need += child.layout.height + child.resolvedStyle.marginTop +
                    (child == list ? 0f : child.resolvedStyle.marginBottom);
            }
            float full = list.layout.height;
            float over = need - cap;
            // Example: cap 500, need 600, full 400 gives over 100, fit (400-100)/400 = 0.75 and
            // margin -100. With over 300 the ratio 0.25 clamps to 0.6 and the margin becomes -160.
            float fit = over <= 0f || full <= 0f ? 1f
                : Mathf.Clamp((full - over) / full, 0.6f, 1f);
            // Margin is BOTTOM only, so the list keeps its top edge.
            float margin = 0f - full * (1f - fit);
            // Values within these tolerances are left alone, so repeated geometry callbacks settle
            // instead of rewriting the same styles.
            if (Mathf.Abs(list.resolvedStyle.scale.value.x - fit) < 0.002f &&
                Mathf.Abs(list.resolvedStyle.marginBottom - margin) < 0.5f) return;
            // With the origin at top centre, scaling shrinks the list toward its top edge, and the
            // negative margin then pulls the content below it up.
            list.style.transformOrigin = new StyleTransformOrigin(
                new TransformOrigin(Length.Percent(50f), 0f));
            list.style.scale = new StyleScale(new Scale(new Vector2(fit, fit)));
            list.style.marginBottom = margin;
        }
    }

}
