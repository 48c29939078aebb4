/*
 * Builds the two settings detail pages as UI Toolkit element trees, wraps each in a shell screen,
 * and maps route names to those screens. The prayer page keeps its changing parts (switch, city
 * texts, leading button, time tiles, lit chip) in locals that one Paint closure rewrites. Paint
 * runs once while the page is being built, every 30 seconds, on the next frame after
 * PrayerReminder.Changed while the panel is attached, and around each Locate attempt. The help
 * page is an accordion: one shared open index drives every item's look through ApplyOpen.
 * SettingsPageScreen calls the page factory in Build, positions the result and runs a one-shot
 * AfterEnter hook when the screen is entered.
 */
using System;
using System.Globalization;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.Settings;
using Fenverel.Core.UI;
using Fenverel.Prayer;
using Fenverel.Shell;
using Fenverel.Shell.Settings;
using Fenverel.Table;
using Fenverel.Updates;
using Fenverel.App;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.SettingsPages
{
    // -- the settings detail pages: in the language of the settings screen --
    //
    // A panel on the sheet glass and a back arrow, nothing else pointing anywhere.
    // Two pages: the prayer reminder and its times, and Help & FAQ.

    public static class SettingsPages
    {
        // The panel is one glass sheet, scrollable, sized to sit under the card.
        public const float PanelW = 540f;
        /// <summary>
        /// SettingsPageScreen.Build reuses these two constants when it positions the panel, so the
        /// panel's own size and the space it is placed into stay equal.
        /// </summary>
        public const float PanelH = 318f;

        // One glass panel, scrollable, sized to land under the card.
        private static VisualElement Panel(out VisualElement content)
        {
            // Scrollbars are hidden and touch scrolling is clamped, so the content stops at its
            // edges instead of overshooting, and each wheel notch moves it 40 units.
            ScrollView panel = new ScrollView(ScrollViewMode.Vertical);
            panel.Abs(0, 0, PanelW, PanelH);
            panel.style.backgroundColor = KkColors.GlassFill;
            panel.Radius(18);
            panel.Border(KkColors.GlassStroke);
            panel.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            panel.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            panel.touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped;
            panel.mouseWheelScrollSize = 40;
            // Callers add their rows to the content container rather than to the ScrollView
            // itself, so that everything they add scrolls.
            content = panel.contentContainer;
            content.style.paddingLeft = 16; content.style.paddingRight = 16;
            content.style.paddingTop = 14; content.style.paddingBottom = 14;
            content.style.alignItems = KkUi.End;
            return panel;
        }

        // A row that reads like the settings rows: a leading widget, a Bubble title,
        // a small line under it.
        private static VisualElement Row(VisualElement leading, string title, string sub = null)
        {
            // The child order matters: the leading widget, then a gap, then the text column last.
            // Prayer finds its labels by that position.
            VisualElement row = KkUi.Row(align: Align.Center);
            row.style.alignSelf = Align.Stretch;
            row.style.backgroundColor = new Color(1f, 1f, 1f, 0.04f);
            row.Radius(12);
            row.style.paddingLeft = 12; row.style.paddingRight = 12;
            row.style.paddingTop = 7; row.style.paddingBottom = 7;
            row.Add(leading);
            row.Add(KkUi.Gap(w: 10));

            // The title shrinks rather than pushing the widget past the rounded edge.
            VisualElement words = KkUi.Column(cross: Align.FlexEnd);
            words.style.flexGrow = 1; words.style.flexShrink = 1;
            Label label = Kk.Text(title, 13, KkFont.Bubble, KkColors.TextPrimary);
            label.Fit(minSize: 8);
            words.Add(label);
            // A null sub leaves the column with a single label. Prayer passes an empty string so
            // the second label exists and can be fetched later.
            if (sub != null) words.Add(Kk.Text(sub, 10, KkFont.Bubble, KkColors.TextSecondary));
            row.Add(words);
            return row;
        }

        // -- Prayer reminder and times (settings.prayer_times) -----------------

        // The switch, the place it read the times for, and the five hours it shows
        // today with a lit chip behind the one coming up.
        public static VisualElement Prayer(SettingsPageScreen screen)
        {
            VisualElement panel = Panel(out VisualElement content);
            panel.name = "page-prayer";

            // The switch starts from the stored setting and writes every tap straight back. Paint
            // brings it back in line when the setting changes elsewhere.
            KkSwitch toggle = new KkSwitch(AppSettings.PrayerReminder, on => AppSettings.PrayerReminder = on);
            toggle.name = "prayer-switch";
            content.Add(Row(toggle, Loc.Tr("settings.g2.remind"), Loc.Tr("settings.g2.remind_sub")));
            content.Add(KkUi.Gap(h: 8));

            string status = null;
            VisualElement leading = KkUi.Row(align: Align.Center);
            // The empty title and sub only reserve the two labels. Paint writes the real words
            // into them on its first run.
            VisualElement cityRow = Row(leading, "", "");
            cityRow.name = "prayer-city";
            // The row built its two texts; take them for the words this page changes.
            VisualElement textPair = cityRow.ElementAt(cityRow.childCount - 1);
            Label cityTitle = (Label)textPair.ElementAt(0);
            Label citySub = (Label)textPair.ElementAt(1);
            citySub.Fit(minSize: 7);
            content.Add(cityRow);
            content.Add(KkUi.Gap(h: 8));

            // The five hours today, the one coming up lit.
            Label heading = Kk.Text(Loc.Tr("settings.g2.today"), 11, KkFont.Bubble, KkColors.TextSecondary);
            content.Add(heading);
            content.Add(KkUi.Gap(h: 4));
            // One index i refers to the same prayer in kinds, tiles, lit, times and names, so this
            // order is also the order in which the tiles sit in the row.
            PrayerKind[] kinds =
            {
                PrayerKind.Isha, PrayerKind.Maghrib, PrayerKind.Asr, PrayerKind.Dhuhr, PrayerKind.Fajr,
            };
            VisualElement[] tiles = new VisualElement[kinds.Length];
            VisualElement[] lit = new VisualElement[kinds.Length];
            Label[] times = new Label[kinds.Length];
            Label[] names = new Label[kinds.Length];
            VisualElement row = KkUi.Row(align: Align.Center);
            row.name = "prayer-times";
            for (int i = 0; i < kinds.Length; i++)
            {
                if (i > 0) row.Add(KkUi.Gap(w: 7));
                VisualElement tile = Kk.Solid(KkColors.GlassFill, 14, KkColors.GlassStroke);
                tile.style.width = 96; tile.style.height = 56;
                tile.style.alignItems = Align.Center;
                tile.style.justifyContent = Justify.Center;
                // Each tile has a coral layer filling it behind its texts. Paint shows this layer
                // only on the upcoming prayer, and it ignores picking so it never takes taps.
                KkBox coral = KkUi.Coral(14);
                coral.Fill();
                coral.pickingMode = PickingMode.Ignore;
                tile.Add(coral);
                // The name key is "settings.g2." plus PrayerReminder.Key for the prayer, so each
                // kind needs its own entry in the translations.
                names[i] = Kk.Text(Loc.Tr("settings.g2." + PrayerReminder.Key(kinds[i])), 10, KkFont.Bubble, KkColors.TextSecondary, TextAnchor.MiddleCenter);
                tile.Add(names[i]);
                tile.Add(KkUi.Gap(h: 2));
                times[i] = Kk.Text("", 14, KkFont.Bubble, KkColors.TextPrimary, TextAnchor.MiddleCenter);
                // The numerals always read left to right.
                times[i].languageDirection = LanguageDirection.LTR;
                tile.Add(times[i]);
                tiles[i] = tile;
                lit[i] = coral;
                row.Add(tile);
            }
            content.Add(row);

            // Painting runs cannot look a day up, so the page remembers what is lit.
            int litIndex = -2;

            // Opening the place's own sheet from here, so the change reads the same
            // way it does from the first run.
            Kk.Tap(cityRow, delegate { screen.Router.Open(new PrayerCitySheet(Locate)); }, Cue.UiTap);

            void Paint()
            {
                // After the first paint, a timer tick or a finished Locate that arrives once the
                // page has left its panel returns here without touching anything.
                if (panel.panel == null && litIndex != -2) return;
                bool on = AppSettings.PrayerReminder;
                // The pages change the settings themselves, so the switch the player
                // stands on has to follow a change its own tap did not make.
                if (toggle.Value != on) toggle.Apply(on, false);

                PrayerPlace place = PrayerReminder.Place;
                // The city name follows the text direction, the Arabic name for right-to-left and
                // the English name otherwise. With no city, a generic "here" text is used instead.
                string city = place.City != null
                    ? (Loc.IsRtl ? place.City.NameAr : place.City.NameEn)
                    : Loc.Tr("settings.g2.city_here");
                string method = Loc.Tr("settings.g2.method_" + place.Method.Id);
                string title, sub;
                if (!place.Automatic)
                {
                    title = Loc.Tr("settings.g2.city_manual", city);
                    sub = Loc.Tr("settings.g2.manual_sub", method);
                }
                else
                {
                    title = Loc.Tr("settings.g2.city_auto", city);
                    // In automatic mode without a fix the sub says nothing was found for the city.
                    // Otherwise the sub names the calculation method.
                    sub = PrayerReminder.AutoWithoutFix
                        ? Loc.Tr("settings.g2.auto_none", city) : Loc.Tr("settings.g2.auto_sub", method);
                }
                cityTitle.text = Loc.Tr("settings.g2.city_title", title);
                // While Locate has a status message, that message replaces the usual sub and is
                // shown in the warning colour. A Found result sets it back to null, which brings
                // back the normal line.
                citySub.text = status ?? sub;
                citySub.style.color = status != null ? KkColors.StateWarning : KkColors.TextSecondary;

                // Locating only shows when there is a place to find; changing it is
                // for the one that has one, and opens the same sheet as the row.
                leading.Clear();
                bool busy = PrayerLocation.Busy;
                KkButton action = PrayerReminder.AutoWithoutFix
                    ? new KkButton(Loc.Tr(busy ? "settings.g2.locating" : "settings.g2.locate"),
                        () => Locate(), ButtonStyle.Primary, 104, 30, 10, 11, cue: Cue.UiTap)
                    : new KkButton(Loc.Tr("settings.g2.change"),
                        () => screen.Router.Open(new PrayerCitySheet(Locate)), ButtonStyle.Secondary, 72, 30, 10, 11, cue: Cue.UiTap);
                action.name = "prayer-city-button";
                leading.Add(action);

                // Counting them off the day they stand on, so a device left running
                // across midnight still knows which one is coming up.
                DateTime now = DateTime.UtcNow;
                // UtcNow is turned into the place's own local date before the day is looked up, so
                // the day shown comes from the place rather than from the device clock's date.
                PrayerDay day = place.Day(place.LocalDate(now));
                PrayerKind? next = PrayerSchedule.NextToday(place, now);
                int litNow = -1;
                for (int i = 0; i < kinds.Length; i++)
                {
                    times[i].text = Clock12(day[kinds[i]]);
                    // No tile is lit when the reminder is off or when NextToday gives no value.
                    // For example, once every prayer today has passed, litNow stays at -1.
                    bool isNext = on && next.HasValue && next.Value == kinds[i];
                    if (isNext) litNow = i;
                    Kk.Show(lit[i], isNext);
                    names[i].style.color = isNext ? KkColors.TextPrimary : KkColors.TextSecondary;
                }
                // When the reminder is off, the times stay visible but dimmed to 0.45, and the
                // heading switches to the "off" text.
                row.style.opacity = on ? 1f : 0.45f;
                heading.text = Loc.Tr(on ? "settings.g2.today" : "settings.g2.off");
                // The pop plays only when the lit tile moves to a new one, for example from Asr at
                // index 2 to Maghrib at index 1. Repaints that keep the same tile lit stay still.
                if (litNow != litIndex && litNow >= 0) KkMotion.Pop(tiles[litNow], 0.05f, 0.9f, 0.35f);
                litIndex = litNow;
            }

            // Locate does nothing if a request is already running. Otherwise it shows a "locating"
            // status right away, waits for the request, then turns the result into a status: null
            // for Found, an unavailable message, or the denied message for anything else.
            async void Locate()
            {
                if (PrayerLocation.Busy) return;
                AppSettings.PrayerCity = "";
                status = Loc.Tr("settings.g2.locating");
                Paint();
                PrayerLocationResult found = await PrayerLocation.Request();
                status = found switch
                {
                    PrayerLocationResult.Found => null,
                    PrayerLocationResult.Unavailable => Loc.Tr("settings.g2.unavailable"),
                    _ => Loc.Tr("settings.g2.denied"),
                };
                // Repaint if the page is still up, and say where the times now stand
                // when it did find.
                if (panel.panel == null) return;
                Paint();
                if (found == PrayerLocationResult.Found)
                {
                    // The toast names the place now in effect, chosen the same way as in Paint,
                    // including the "here" fallback when no city is set.
                    PrayerPlace now = PrayerReminder.Place;
                    string city = now.City != null ? (Loc.IsRtl ? now.City.NameAr : now.City.NameEn)
                        : Loc.Tr("settings.g2.city_here");
                    screen.ShowToast(Loc.Tr("settings.g2.located", city));
                }
            }

            // Repaint as the day moves on, and on the next frame after the
            // reminder's settings change.
            panel.schedule.Execute(Paint).Every(30000).StartingIn(30000);
            // Changed does not paint right away; it schedules Paint on the panel's scheduler. The
            // page subscribes only while attached, so the static event drops the page once it
            // leaves the screen.
            Action changed = () => panel.schedule.Execute(Paint);
            void Attached(AttachToPanelEvent e) => PrayerReminder.Changed += changed;
            void Detached(DetachFromPanelEvent e) => PrayerReminder.Changed -= changed;
            panel.RegisterCallback<AttachToPanelEvent>(Attached);
            panel.RegisterCallback<DetachFromPanelEvent>(Detached);
            Paint();
            return panel;
        }

        // 24 -> 12, the way this screen writes an hour.
        private static string Clock12(int minutes)
        {
            // A negative value means the prayer has no time and is shown as a dash. For example,
            // 1095 minutes gives 18 % 12 = 6 and prints "6:15", while 735 gives h = 0, which
            // becomes 12, and prints "12:15". No AM or PM is added.
            if (minutes < 0) return "—";
            int h = minutes / 60 % 12;
            if (h == 0) h = 12;
            return h.ToString(CultureInfo.InvariantCulture) + ":" + (minutes % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        // -- Help & FAQ (settings.help) ----------------------------------------

        private static readonly string[] Faq =
            { "shake", "hand_kan", "reserve", "cash" };

        // Help and support, in the language of the settings screen.
        public static VisualElement Help(Action onUnavailable, Action onFeedback = null, Action onSupport = null)
        {
            VisualElement panel = Panel(out VisualElement content);
            panel.name = "page-help";

            Label header = Kk.Text(Loc.Tr("settings.g4.title"), 20, KkFont.Bubble, KkColors.TextPrimary);
            header.style.height = 28;
            content.Add(header);

            VisualElement[] items = new VisualElement[Faq.Length];
            Label[] answers = new Label[Faq.Length];
            Label[] signs = new Label[Faq.Length];
            // open holds the index of the single open item, or -1 when all are closed. It starts
            // at 0, so the first question is open when the page appears.
            int open = 0;

            void ApplyOpen()
            {
                // Every item is restyled from open alone: a lighter background, a visible answer
                // and a minus sign when open, and the dimmer background, hidden answer and plus
                // sign otherwise.
                for (int j = 0; j < Faq.Length; j++)
                {
                    bool isOpen = open == j;
                    items[j].style.backgroundColor = new Color(1f, 1f, 1f, isOpen ? 0.07f : 0.04f);
                    Kk.Show(answers[j], isOpen);
                    signs[j].text = isOpen ? "−" : "+";
                }
            }

            for (int i = 0; i < Faq.Length; i++)
            {
                // which keeps this pass's index for the tap handler, because the loop variable i
                // has moved on by the time anyone taps.
                int which = i;
                content.Add(KkUi.Gap(h: 6));
                VisualElement item = KkUi.Column(cross: Align.FlexEnd);
                item.style.alignSelf = Align.Stretch;
                item.Radius(12);
                item.style.paddingLeft = 12; item.style.paddingRight = 12;
                item.style.paddingTop = 5; item.style.paddingBottom = 5;

                VisualElement question = KkUi.Row(align: Align.Center);
                question.style.alignSelf = Align.Stretch;
                Label sign = Kk.Text("+", 16, KkFont.Bubble, KkColors.TextPrimary, TextAnchor.MiddleCenter);
                sign.style.width = 14;
                question.Add(sign);
                question.Add(KkUi.Gap(w: 8));
                Label q = Kk.Text(Loc.Tr("settings.g4.q_" + Faq[i]), 13, KkFont.Bubble, KkColors.TextPrimary, TextAnchor.MiddleRight, false);
                q.style.flexGrow = 1; q.style.flexShrink = 1;
                // Where the full line does not fit, it is shrunk to the page.
                q.Fit(minSize: 8);
                question.Add(q);
                item.Add(question);

                // The answer lives with the question.
                Label answer = Kk.Text(Loc.Tr("settings.g4.a_" + Faq[i]), 12, KkFont.BubbleBold, KkColors.TextSecondary, TextAnchor.UpperRight, true);
                answer.style.marginTop = 6;
                answer.style.alignSelf = Align.Stretch;
                item.Add(answer);

                Kk.Tap(item, delegate
                {
                    // Tapping the open item closes everything; tapping any other item opens it and
                    // closes the one before. The enter motion plays only when the item has just
                    // been opened.
                    open = open == which ? -1 : which;
                    ApplyOpen();
                    if (open == which) KkMotion.Enter(answers[which], 0f, 6f, 0.14f);
                }, Cue.UiToggle);
                // The arrays are filled before the first ApplyOpen call below and before any tap
                // can happen, so ApplyOpen always finds every slot set.
                items[i] = item;
                answers[i] = answer;
                signs[i] = sign;
                content.Add(item);
            }
            ApplyOpen();
            content.Add(KkUi.Gap(h: 8));

            VisualElement row = KkUi.Row(align: Align.Center);
            // Without an onSupport action, Support falls back to SupportLink.Open. The Feedback
            // button appears only when an onFeedback action is given.
            row.Add(new KkButton(Loc.Tr("settings.g4.support"),
                onSupport ?? (() => SupportLink.Open()),
                ButtonStyle.Primary, 150, 40, 14, 13, cue: Cue.UiTap));
            if (onFeedback != null)
            {
                row.Add(KkUi.Gap(w: 10));
                row.Add(new KkButton(Loc.Tr("feedback.title"), onFeedback,
                    ButtonStyle.Secondary, 150, 40, 14, 13, cue: Cue.UiTap));
            }
            content.Add(row);
            return panel;
        }

    }

    // -- the two detail pages, as screens ---------------------------------

    public sealed class SettingsPageScreen : ShellScreen
    {
        /// <summary>
        /// The title key is used for the header, and the page factory receives this screen so that
        /// page code can reach Router and ShowToast.
        /// </summary>
        private readonly string _titleKey;
        private readonly Func<SettingsPageScreen, VisualElement> _page;
        private VisualElement _panel;

        // Run once on entering, for the routes that open something on the
        // screen itself (the city sheet).
        public Action<SettingsPageScreen> AfterEnter;

        public SettingsPageScreen(string titleKey, Func<SettingsPageScreen, VisualElement> page)
        {
            _titleKey = titleKey;
            _page = page;
        }

        public override void Build()
        {
            // The page is built first and added to Root before Header is called.
            _panel = _page(this);
            // Under the card, centred: the panel is as wide as the card.
            KkUi.Place(_panel, 152f, 62f, SettingsPages.PanelW, SettingsPages.PanelH, 844f);
            Root.Add(_panel);
            Header(_titleKey);
        }

        public override void OnEnter()
        {
            // The hook runs once and is then cleared, so entering the same screen again does not
            // reopen the city sheet.
            AfterEnter?.Invoke(this);
            AfterEnter = null;
            EnterHeader();
            // The panel lands under the card, then its rows one after another.
            KkMotion.Rise(_panel, 0.08f, 18, 0.5f);
            // Panels built by SettingsPages.Panel are ScrollViews, so their rows rise one after
            // another, each 0.045 later than the one before.
            if (_panel is ScrollView scroll) KkMotion.RiseChildren(scroll.contentContainer, 0.16f, 12, 0.045f);
        }

        /// <summary>
        /// This gives page code and sheets a way to call the screen's Toast.
        /// </summary>
        public void ShowToast(string text) => Toast(text);

        // The Help page's one unfinished line, the same toast the social page shows.
        public void Unavailable()
        {
            // This plays the lock cue and then shows the same toast as the social page.
            Feedback.Play(Cue.Blocked);
            Toast(T("social.demo_toast"));
        }
    }

    // -- the routes --------------------------------------------------------

    public static class SettingsPagesRoutes
    {
        // settings.prayer_times - the switch, and the times with the next one lit.
        public static KkScreen Prayer()
        {
            // The page is built only when the screen runs Build, so each Prayer() call gives a
            // fresh page with its own closures.
            return new SettingsPageScreen("settings.prayer",
                screen => SettingsPages.Prayer(screen));
        }

        // settings.help - four questions that each open and close.
        public static KkScreen Help()
        {
            // Feedback and support open their sheets on this screen's router and report back
            // through its toast.
            return new SettingsPageScreen("settings.help",
                screen => SettingsPages.Help(
                    onUnavailable: screen.Unavailable,
                    onFeedback: () => FeedbackSheet.Open(screen.Router, screen.ShowToast),
                    onSupport: () => SupportSheet.Open(screen.Router, screen.ShowToast)));
        }

        // The dev roster's route, handed back the same dispatch every other
        // detached screen answers to.
        public static KkScreen Named(string name)
        {
            // Any name not listed here returns null.
            switch (name)
            {
                case "settings_prayer":
                    return Prayer();
                case "settings_help":
                    return Help();
                case "settings_prayer_cities":
                {
                    // Prayer() always returns a SettingsPageScreen, so the cast holds. The sheet
                    // opens once the screen is entered, and it is given no Locate callback.
                    SettingsPageScreen pg = (SettingsPageScreen)Prayer();
                    pg.AfterEnter = s =>
                    {
                        s.Router.Open(new PrayerCitySheet(null));
                    };
                    return pg;
                }

                // The prayer reminder shown once over the table.
                case "table_prayer":
                    // Each table or home route first calls PrayerReminder.DevShow with a prayer
                    // and 1d, then returns the screen the reminder appears over.
                    PrayerReminder.DevShow(PrayerKind.Asr, 1d);
                    return TableDevRoutes.Named("table");

                // Maghrib over the seven-player table.
                case "table_prayer7":
                    PrayerReminder.DevShow(PrayerKind.Maghrib, 1d);
                    return TableDevRoutes.Named("table7");

                // The reminder laid over the home screen.
                case "home_prayer":
                    PrayerReminder.DevShow(PrayerKind.Dhuhr, 1d);
                    return AppRoutes.Home();

                default:
                    return null;
            }
        }
    }
}
