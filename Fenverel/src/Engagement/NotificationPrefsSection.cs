/*
 * Builds the notifications block of a settings page. A note shows while the server's preferences
 * load; then come one switch row per known category in a fixed order, a quiet-hours switch and two
 * hour pickers. Rows are made by the caller's RowBuilder so they match the rest of the page. Each
 * change is sent straight away as a patch holding only the changed field. A failed or refused save
 * shows a toast, and the control keeps its new value either way.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Domain;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Engagement
{
    /// <summary>
    /// قسم «التنبيهات» في صفحة الإعدادات: مفاتيح الفئات وساعات الهدوء.
    /// </summary>
    public static class NotificationPrefsSection
    {
        /// <summary>ترتيب الفئات في الواجهة (الغائب من الخادم يُسقَط).</summary>
        private static readonly string[] Order =
        {
            "gameplay", "social", "rewards", "reengagement", "promo", "store", "system"
        };

        /// <summary>
        /// Caller-supplied row factory; sub may be null, and dim asks for a greyed row.
        /// </summary>
        public delegate VisualElement RowBuilder(VisualElement control, string title, string sub, bool dim);

        public static void Build(VisualElement content, RowBuilder row, Action<string> toast)
        {
            var box = new VisualElement { name = "notif-prefs" };
            // flexShrink 0 keeps the block from being squeezed by the page's layout.
            box.style.flexShrink = 0f;
            content.Add(box);

            // When the API is unavailable, only a note is shown and no request is made.
            if (!EngagementApi.Available)
            {
                box.Add(Note(Loc.Tr("notif.prefs.offline")));
                return;
            }
            box.Add(Note(Loc.Tr("notif.prefs.loading")));
            // Not awaited; the loading note stays until Load clears the box.
            Load(box, row, toast);
        }

        private static Label Note(string text)
        {
            var l = Kk.Text(text, 11, KkFont.Body, KkColors.TextSecondary, UnityEngine.TextAnchor.MiddleRight, wrap: true);
            l.style.marginBottom = 6f;
            return l;
        }

        private static async void Load(VisualElement box, RowBuilder row, Action<string> toast)
        {
            NotificationPrefs prefs = null;
            try { prefs = await EngagementApi.Prefs(); }
            catch (Exception e) { Debug.LogWarning("[Engagement] prefs: " + e.Message); }
            if (box.panel == null) return; // خرجت الورقة خلال الانتظار
            box.Clear();
            // Null here covers both a thrown request and a null result.
            if (prefs == null) { box.Add(Note(Loc.Tr("progress.friends.failed"))); return; }
            Fill(box, prefs, row, toast);
            KkMotion.RiseChildren(box, 0f, 10f, 0.03f);
        }

        private static void Fill(VisualElement box, NotificationPrefs prefs, RowBuilder row, Action<string> toast)
        {
            var by = new Dictionary<string, CategoryPref>();
            // A repeated key keeps its last entry. Keys missing from Order are never shown.
            foreach (var c in prefs.Categories) by[c.Key] = c;

            foreach (var key in Order)
            {
                if (!by.TryGetValue(key, out var cat)) continue;
                var category = key;
                // A locked category shows as on and cannot be toggled, whatever its Enabled value.
                var sw = new KkSwitch(cat.Enabled || cat.Locked, on =>
                    Save(new Dictionary<string, object>
                    {
                        ["categories"] = new Dictionary<string, object> { [category] = on }
                    }, toast)) { Enabled = !cat.Locked };
                box.Add(row(sw, Loc.Tr("notif.prefs." + key), Loc.Tr("notif.prefs." + key + "_sub"), cat.Locked));
            }

            // Declared before the quiet switch so its callback can reach the pickers. They are
            // assigned below before any tap can happen, and Dim ignores null anyway.
            VisualElement fromRow = null, toRow = null;
            var hq = new KkSwitch(prefs.QuietEnabled, on =>
            {
                Dim(fromRow, !on);
                Dim(toRow, !on);
                Save(new Dictionary<string, object> { ["quietEnabled"] = on }, toast);
            });
            box.Add(row(hq, Loc.Tr("notif.prefs.quiet"), Loc.Tr("notif.prefs.quiet_sub"), false));

            // Both pickers start dimmed when quiet hours are off.
            fromRow = row(HourPicker(EngagementConfig.QuietStartHours, prefs.QuietStartMin, "quietStartMin", toast),
                Loc.Tr("notif.prefs.quiet_from"), null, !prefs.QuietEnabled);
            toRow = row(HourPicker(EngagementConfig.QuietEndHours, prefs.QuietEndMin, "quietEndMin", toast),
                Loc.Tr("notif.prefs.quiet_to"), null, !prefs.QuietEnabled);
            box.Add(fromRow);
            box.Add(toRow);
        }

        /// <summary>اختيار ساعة بأزرار مقطّعة مرئية.</summary>
        private static VisualElement HourPicker(int[] hours, int currentMin, string field, Action<string> toast)
        {
            var labels = new string[hours.Length];
            var index = 0;
            for (var i = 0; i < hours.Length; i++)
            {
                // Labels are zero-padded hours, e.g. 7 becomes "07:00".
                labels[i] = hours[i].ToString("00") + ":00";
                // Preferences store minutes, so 22 matches a stored 1320. If nothing matches, the
                // first entry is selected.
                if (hours[i] * 60 == currentMin) index = i;
            }
            // Saves the chosen hour as minutes, e.g. picking 7 sends 420 for the given field.
            var pick = new KkSegmented(labels, index, 240f, 22f, i =>
                Save(new Dictionary<string, object> { [field] = hours[i] * 60 }, toast))
            { languageDirection = UnityEngine.UIElements.LanguageDirection.LTR };
            return pick;
        }

        private static void Dim(VisualElement row, bool dim)
        {
            if (row == null) return;
            // Changes only opacity, 0.5 when dimmed, on every child of the row.
            foreach (var child in row.Children()) child.style.opacity = dim ? 0.5f : 1f;
        }

        /// <summary>
        /// async void, so errors are caught here; a null result and an exception both give the same
        /// failure toast.
        /// </summary>
        private static async void Save(Dictionary<string, object> patch, Action<string> toast)
        {
            try
            {
                var kept = await EngagementApi.SavePrefs(patch);
                if (kept == null) toast?.Invoke(Loc.Tr("notif.prefs.failed"));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Engagement] save prefs: " + e.Message);
                toast?.Invoke(Loc.Tr("notif.prefs.failed"));
            }
        }
    }
}
