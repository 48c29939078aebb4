/*
 * Builds a settings screen with a ten-row nav column beside a page panel, where the section
 * constants index both Items and the row arrays. Select sends Prayer, Blocked and Help to screens
 * of their own; any other row repaints the nav and hands the section to ShowPage. Sound,
 * Notifications and Language share one scrolling "g1" page, so moving among them only scrolls to a
 * heading. Account, Privacy, About and Delete each get a page built fresh and cross-faded in. One
 * absolutely placed pill glides under the selected row, with _navY as its shared position, and the
 * awaiting account actions check Alive before touching the screen again.
 */
using System;
using Fenverel.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.Settings;
using Fenverel.Core.UI;
using Fenverel.Engagement;
using Fenverel.SettingsPages;
using Fenverel.Shell.Data;
using Fenverel.Social;
using Fenverel.Updates;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Shell.Settings
{
    /// <summary>Settings: its own screen, with a nav column beside a page panel. It opens on
    /// the given section, and switching pages within it doesn't push.</summary>
    public sealed class SettingsScreen : ShellScreen
    {
        /// <summary>
        /// Section indices are also positions in Items, _navRows and _navLabels, so this order must
        /// match Items; Delete = 9 is why the literal 9 below picks the danger colour.
        /// </summary>
        public const int Sound = 0, Notifications = 1, Language = 2, Account = 3, Privacy = 4,
                         Prayer = 5, Blocked = 6, Help = 7, About = 8, Delete = 9;

        /// <summary>
        /// Localization key and icon name per nav row, in section order; its length sizes the row
        /// arrays and bounds the constructor's clamp.
        /// </summary>
        static readonly (string key, string icon)[] Items =
        {
            ("settings.sound_vibration", "volume"), ("settings.notifications", "bell"),
            ("settings.language", "globe"), ("settings.account", "user"),
            ("settings.privacy", "shield"), ("settings.prayer", "clock"), ("settings.blocked", "block"),
            ("settings.help", "headset"),
            ("settings.about_app", "info"), ("settings.delete", "trash"),
        };

        /// <summary>
        /// Every page fills exactly this box, and PanelH is also the nav column's height.
        /// </summary>
        const float PanelW = 540f, PanelH = 318f;

        /// <summary>
        /// After Build this never holds Prayer, Blocked or Help, since Select returns before
        /// assigning those.
        /// </summary>
        int _section;
        VisualElement _nav, _navList;
        KkBox _navPill;
        /// <summary>
        /// Until the pill has a first position, PlaceNavPill snaps it even when asked to animate.
        /// </summary>
        bool _navPlaced;
        /// <summary>
        /// Last unstretched y written by SetNavPill; it is the start of the next glide and lets an
        /// unchanged placement be skipped.
        /// </summary>
        float _navY;
        VisualElement _panel, _page;
        /// <summary>
        /// Set by SharedPage; ScrollSharedTo does nothing while it is null.
        /// </summary>
        ScrollView _sharedScroll;
        VisualElement _notificationsHeading;
        VisualElement _languageHeading;
        /// <summary>
        /// "g1" for the shared page, otherwise the section number as text; ShowPage compares it to
        /// choose between scrolling and rebuilding.
        /// </summary>
        string _pageKind;
        readonly VisualElement[] _navRows = new VisualElement[Items.Length];
        readonly Label[] _navLabels = new Label[Items.Length];

        /// <summary>
        /// Out-of-range sections are clamped, e.g. 12 opens Delete (9) and -1 opens Sound (0).
        /// </summary>
        public SettingsScreen(int section) => _section = Mathf.Clamp(section, 0, Items.Length - 1);

        public override void Build()
        {
            // One coordinate space, both columns: both sit at the same top offset.
            BuildNav();
            _panel = Kk.Box("panel");
            // The panel spans x 44 to 584 and the nav 594 to 800, leaving a 10-unit gutter between
            // them.
            KkUi.Place(_panel, 44f, 62f, PanelW, PanelH, 844f);
            Root.Add(_panel);
            Header("settings.title");
            // Prayer, Blocked and Help open screens of their own; arriving on one falls back to Sound.
            if (_section is Prayer or Blocked or Help) _section = Sound;
            // The page is shown before the nav is painted; at this point rows are usually
            // unmeasured, so the pill placement returns early and the GeometryChanged callback
            // places it later.
            ShowPage(_section, animate: false);
            PaintNav(animate: false);
        }

        public override void OnResume()
        {
            // Returning from another screen after a link shows a confirmation toast.
            if (AccountLink.TakeJustLinked()) Toast(T("link.done"));
        }

        public override void OnEnter()
        {
            EnterHeader();
            KkMotion.Rise(_nav, delay: .06f);
            // Each row's fade and slide start 0.03 s after the previous one, e.g. row 3 at .12 +
            // .09 = .21 s; rows come in from the right in right-to-left layouts and from the left
            // otherwise.
            var i = 0;
            foreach (var r in _navRows)
            {
                KkMotion.Opacity(r, 0f, 1f, .24f, .12f + .03f * i);
                KkMotion.Translate(r, new Vector2(Loc.IsRtl ? 18f : -18f, 0f), Vector2.zero, .45f, .12f + .03f * i, Ease.OutBack);
                i++;
            }
            KkMotion.Rise(_panel, delay: .1f);
            // A scroll page's children live in its contentContainer, so the rise targets those
            // rather than the ScrollView's own parts.
            if (_page != null)
                KkMotion.RiseChildren(_page is ScrollView sv ? sv.contentContainer : _page,
                                      0.18f, 12f, 0.045f);
        }

        void BuildNav()
        {
            _nav = KkUi.Glass(18f);
            KkUi.Place(_nav, 594f, 62f, 206f, PanelH, 844f);
            _nav.style.paddingLeft = _nav.style.paddingRight = _nav.style.paddingTop = _nav.style.paddingBottom = 6f;
            _navList = Kk.Box("list"); _navList.style.flexGrow = 1f; _nav.Add(_navList);

            // One coral pill glides under the current row instead of every row repainting its own background — like the house Tabs.
            _navPill = KkUi.Coral(10f);
            // Absolute, so it takes no room in the list's flow; added before the rows, so it draws
            // beneath them.
            _navPill.style.position = Position.Absolute;
            _navPill.style.left = _navPill.style.right = 0f;
            _navPill.style.height = 29f;
            _navList.Add(_navPill);
            for (var i = 0; i < Items.Length; i++)
            {
                // Copied per iteration so each tap closure selects its own row, not the loop's
                // final index.
                var index = i;
                var row = Kk.Box("nav" + i);
                // Height 29 plus a 1-unit margin gives a 30-unit pitch; the pill's 29 covers
                // exactly one row.
                row.style.height = 29f;
                row.style.marginBottom = 1f;
                row.style.flexShrink = 0f;
                Kk.Radius(row, 10f);
                var line = KkUi.Row(0f); Kk.Fill(line);
                line.style.justifyContent = Justify.FlexEnd;   // both columns sit under the same right edge
                line.style.paddingLeft = 10f; line.style.paddingRight = 10f;
                var label = Kk.Text(T(Items[i].key), 12f, KkFont.Body, i == 9 ? KkColors.StateDanger : KkColors.TextSecondary, TextAnchor.MiddleRight);
                label.style.flexShrink = 1f;
                line.Add(label); line.Add(KkUi.Gap(8f));
                line.Add(KkUi.Icon(Items[i].icon, 16f));

                row.Add(line);
                // Every row, including the three that push other screens, goes through Select.
                Kk.Tap(row, () => Select(index), Cue.UiToggle);
                _navRows[i] = row; _navLabels[i] = label;
                _navList.Add(row);
            }
            // Built in the first frame, before rows are measured — place again once layout runs so the pill starts under the current row.
            _navList.RegisterCallback<GeometryChangedEvent>(_ => PlaceNavPill(false));

            Root.Add(_nav);
        }

        void PaintNav(bool animate)
        {
            for (var i = 0; i < Items.Length; i++)
            {
                // The selected label turns primary; the others return to their resting colour,
                // which keeps Delete in the danger colour.
                var cur = i == _section;
                _navLabels[i].style.color = cur ? KkColors.TextPrimary
                                                : i == 9 ? KkColors.StateDanger : KkColors.TextSecondary;
            }
            PlaceNavPill(animate);
            // Only the newly selected label pulses.
            if (animate) KkMotion.ScaleTo(_navLabels[_section], .85f, 1f, .36f, .06f, Ease.OutBack);
        }

        void PlaceNavPill(bool animate)
        {
            // Row layout is relative to _navList, the pill's parent too, so its y is used directly
            // as the pill's top.
            var r = _navRows[_section].layout;
            if (float.IsNaN(r.y) || r.height <= 0f) return;   // not measured yet — next geometry pass
            // Unanimated or first placements snap, stopping any glide; a snap to the y already
            // held is skipped.
            if (!animate || !_navPlaced)
            {
                if (_navPlaced && Mathf.Approximately(_navY, r.y)) return;
                _navPlaced = true;
                Tween.StopAll(_navPill);
                SetNavPill(r.y, 0f);
                return;
            }
            var from = _navY; var to = r.y;
            // Stretch is 12% of the distance, capped at 14: row 0 to row 3 (y 0 to 90) gives 10.8,
            // any jump of about 117 or more gives 14.
            var stretch = Mathf.Min(14f, Mathf.Abs(to - from) * .12f);
            Tween.StopAll(_navPill);
            // OutBack drives t past 1, and LerpUnclamped lets the pill overshoot the target; the
            // sine of clamped t is 0 at both ends, so the pill stretches most mid-flight and
            // arrives at height 29.
            Tween.Custom(_navPill, 0f, 1f, .42f,
                (e, t) => SetNavPill(Mathf.LerpUnclamped(from, to, t), stretch * Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI)),
                Ease.OutBack);
        }

        void SetNavPill(float y, float stretch)
        {
            _navY = y;
            // Stretch is split evenly above and below y, keeping the pill centred on its lerped
            // position.
            _navPill.style.top = y - stretch * .5f;
            _navPill.style.height = 29f + stretch;
        }

        void Select(int section)
        {
            // These three push their own screens and leave the current section, nav and page
            // unchanged.
            switch (section)
            {
                case Blocked:   Router.Push(SocialRoutes.Blocked()); return;
                case Prayer:    Router.Push(SettingsPagesRoutes.Prayer()); return;
                case Help:      Router.Push(SettingsPagesRoutes.Help()); return;
            }
            // Reselecting the current section does nothing.
            if (section == _section) return;
            _section = section;
            PaintNav(animate: true);
            ShowPage(section, animate: true);
        }

        // ── Pages ────────────────────────────────────────────────────

        static string KindOf(int section) => section <= Language ? "g1" : section.ToString();

        void ShowPage(int section, bool animate)
        {
            // Sound, Notifications and Language map to "g1"; the rest to their index, e.g. Privacy
            // to "4".
            var kind = KindOf(section);
            // Same kind with a live page means a move within g1, which only scrolls.
            if (kind == _pageKind && _page != null) { ScrollSharedTo(section, animate); return; }
            // The old page fades and sinks, the new one rises.
            var old = _page;
            if (old != null)
            {
                // Stops the old page's tweens and makes it ignore input so taps can't land on it
                // during its 0.14 s fade; it leaves the hierarchy when the fade completes.
                KkMotion.StopTree(old);
                old.pickingMode = PickingMode.Ignore;
                KkMotion.Translate(old, Vector2.zero, new Vector2(0f, 12f), .14f, 0f, Ease.InCubic);
                // Starting from the resolved opacity lets a page that was still fading in leave
                // from where it is.
                Tween.Custom(old, old.resolvedStyle.opacity, 0f, .14f,
                             (e, v) => e.style.opacity = v)
                     .OnComplete(old, o => o.RemoveFromHierarchy());
            }
            _pageKind = kind;
            switch (section)
            {
                case Account: _page = AccountPage(); break;
                case Privacy: _page = PrivacyPage(); break;
                case About:   _page = AboutPage(); break;
                case Delete:  _page = DeletePage(); break;
                default:      _page = SharedPage(); break;
            }
            // The new page is added after the old one, so it sits above it while both are in the
            // panel.
            _panel.Add(_page);
            if (animate)
            {
                KkMotion.Opacity(_page, 0f, 1f, .24f, .06f);
                KkMotion.RiseChildren(_page is ScrollView s ? s.contentContainer : _page, 0.1f, 12f, 0.045f);
                PageLoops();
            }
            // Deferred 30 ms so the headings have been laid out before their y is read.
            if (kind == "g1")
                // After layout, so the headings have their positions
                _page.schedule.Execute(() => ScrollSharedTo(section, false)).StartingIn(30);
        }

        protected override void StartAmbient() => PageLoops();

        // The About page's logo floats; started once per page build, after the page's rise.
        void PageLoops()
        {
            // Only the About page has an element named "logo"; its float starts after .8 s and
            // only if the logo is still attached to a panel, otherwise the callback returns
            // default.
            if (_page?.Q("logo") is { } logo) LoopAfter(.8f, () => logo.panel != null ? ShellArt.Float(logo, 0f, 3f, 0f, 3.8f) : default);
        }

        void ScrollSharedTo(int section, bool animate)
        {
            if (_sharedScroll == null) return;
            // Sound has no heading and scrolls to the top.
            var heading = section == Notifications ? _notificationsHeading
                        : section == Language ? _languageHeading : null;
            var y = heading == null ? 0f : heading.layout.y;
            // The scroll limit is content height minus viewport height, floored at 0; content 900
            // in a 318 viewport allows 582, so a heading at y 700 is clamped to 582.
            var max = Mathf.Max(0f, _sharedScroll.contentContainer.layout.height
                                     - _sharedScroll.contentViewport.layout.height);
            // Before layout the heights are NaN and Max passes NaN through; that case is treated
            // as no scroll.
            if (float.IsNaN(max)) max = 0f;
            y = Mathf.Clamp(y, 0f, max);
            if (!animate) { _sharedScroll.scrollOffset = new Vector2(0f, y); return; }
            var from = _sharedScroll.scrollOffset.y;
            // An animated scroll starts from the current offset.
            Tween.Custom(_sharedScroll, from, y, .36f, (s, v) => s.scrollOffset = new Vector2(0f, v), Ease.OutCubic);
        }

        static VisualElement PanelBox(bool scroll, out VisualElement content)
        {
            // Pages that can outgrow the panel scroll; the others are a plain glass.
            if (scroll)
            {
                var sv = new ScrollView(ScrollViewMode.Vertical);
                // Fills the panel exactly; scrollbars are hidden and touch scrolling is clamped,
                // so content can't be dragged past its ends.
                Kk.Abs(sv, 0, 0, PanelW, PanelH);
                sv.style.backgroundColor = KkColors.GlassFill; Kk.Radius(sv, 18f); Kk.Border(sv, KkColors.GlassStroke);
                sv.verticalScrollerVisibility = ScrollerVisibility.Hidden;
                sv.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
                sv.touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped;
                sv.mouseWheelScrollSize = 40f;
                sv.contentContainer.style.paddingLeft = sv.contentContainer.style.paddingRight = 16f;
                sv.contentContainer.style.paddingTop = 10f; sv.contentContainer.style.paddingBottom = 12f;
                content = sv.contentContainer; return sv;
            }
            var box = KkUi.Glass(18f);
            Kk.Abs(box, 0, 0, PanelW, PanelH);
            box.style.paddingLeft = box.style.paddingRight = 16f;
            box.style.paddingTop = box.style.paddingBottom = 12f; box.style.alignItems = KkUi.End;
            content = box; return box;
        }

        /// <summary>A section head: a title line in its own 30px box.</summary>
        static Label Heading(string key, Color? color = null)
        {
            // Headings localize their key here, whereas Row takes strings that are already
            // translated.
            var l = Kk.Text(Loc.Tr(key), 20f, KkFont.Body, color);
            l.style.height = 30f;   // Figma title box: 30 div
            l.style.flexShrink = 0f;
            l.style.marginBottom = 5f;
            return l;
        }

        // One settings row: a rounded box around the control, with the title
        // (and an optional sub line) beside it ([Control] [12] [label; sub]).
        static VisualElement Row(VisualElement control, string title, string sub = null, bool dim = false)
        {
            // The control comes first, then a 12-unit gap, then a text column that grows to fill
            // the rest and aligns its lines to the end.
            var row = Kk.Solid(KkColors.Faint(.04f), 12f);
            KkUi.FigmaRow(row);   // Figma: center/flex-end/100%
            row.style.alignItems = Align.Center;
            row.style.flexShrink = 0f;   // never claim less than the row's height
            row.style.minHeight = 42f;  // measured
            row.style.paddingLeft = row.style.paddingRight = 12f;
            row.style.paddingTop = row.style.paddingBottom = 5f;
            row.style.marginBottom = 5f;
            row.Add(control);
            row.Add(KkUi.Gap(12f));
            var col = KkUi.Column(Align.FlexEnd);
            col.style.flexGrow = 1f; col.style.flexShrink = 1f;
            var titleLabel = Kk.Text(title, 13f, KkFont.Body);
            col.Add(titleLabel);
            if (sub != null) col.Add(Kk.Text(sub, 10f, KkFont.Body, KkColors.TextSecondary));
            row.Add(col);
            // Dim sets each child's opacity rather than the row's, so a later Dim(row, false)
            // restores every child to full.
            if (dim) Dim(row, true);
            return row;
        }

        static void Dim(VisualElement row, bool dim)
        {
            // Direct children only: the control, the gap and the text column.
            foreach (var c in row.Children()) c.style.opacity = dim ? .5f : 1f;
        }

        VisualElement SharedPage()
        {
            // The scroll view and two headings are kept in fields so ScrollSharedTo can find them
            // after the page is built.
            var box = PanelBox(true, out var content); _sharedScroll = box as ScrollView;
            content.Add(Heading("settings.sound_vibration"));

            // Declared before the switch so its callback can reach the slider and row created
            // after it; the callback runs only on toggle, when both are assigned.
            KkSlider effects = null; VisualElement effectsRow = null;
            content.Add(Row(new KkSwitch(AppSettings.Sound, on =>
            {
                // Turning sound off disables and dims the volume row; turning it on plays a tap
                // cue, after Sound has already been set true.
                AppSettings.Sound = on; effects.Enabled = on; Dim(effectsRow, !on)
                ; if (on) Feedback.Play(Cue.UiTap); }),
                T("settings.game_sounds"), T("settings.game_sounds_sub")));
            // Initial Enabled and dim follow the stored setting, so the slider row matches its
            // switch when built.
            effects = new KkSlider(AppSettings.EffectsVolume, 210f, v => AppSettings.EffectsVolume = v) { Enabled = AppSettings.Sound };
            content.Add(effectsRow = Row(effects, T("settings.sound"), dim: !AppSettings.Sound));

            KkSlider music = null; VisualElement musicRow = null;
            content.Add(Row(new KkSwitch(AppSettings.Music, on =>
            {
                // Same pattern as sound; enabling music also starts a named track.
                AppSettings.Music = on; music.Enabled = on; Dim(musicRow, !on)
                ; if (on) Music.Play("music_majlis_evening"); }),
                T("settings.music_on"), T("settings.music_on_sub")));
            music = new KkSlider(AppSettings.MusicVolume, 210f, v => AppSettings.MusicVolume = v) { Enabled = AppSettings.Music };
            content.Add(musicRow = Row(music, T("settings.music"), dim: !AppSettings.Music));

            // Not wired yet: shown dim and disabled rather than left out.
            var duck = new KkSwitch(true, _ => { }) { Enabled = false };
            content.Add(Row(duck, T("settings.duck_music"), T("settings.duck_music_sub"), dim: true));

            content.Add(Row(new KkSwitch(AppSettings.Haptics, on =>
            {
                AppSettings.Haptics = on; if (on) Feedback.Play(Cue.UiTap); }), T("settings.haptics")));

            content.Add(Heading("settings.play"));
            // The segment index is stored directly as HandStyle, so the three labels' order must
            // match the stored values.
            var hand = new KkSegmented(new[] { T("settings.hand_straight"), T("settings.hand_arc"), T("settings.hand_layers") },
                                       AppSettings.HandStyle, 210f, 22f, i => AppSettings.HandStyle = i);
            content.Add(Row(hand, T("settings.hand_style"), T("settings.hand_style_sub")));

            _notificationsHeading = Heading("settings.notifications"); content.Add(_notificationsHeading);
            // Row is passed as the builder so notification rows share this page's look, and Toast
            // for feedback.
            NotificationPrefsSection.Build(content, (control, title, sub, dim) => Row(control, title, sub, dim), Toast);

            _languageHeading = Heading("settings.language"); content.Add(_languageHeading);
            var lang = KkUi.Row(0f);
            lang.Add(KkUi.Icon(Loc.IsRtl ? "forward" : "back", 16f));
            lang.Add(KkUi.Gap(6f));
            lang.Add(Kk.Text(Loc.IsRtl ? "العربيّة" : "English", 12f, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleRight));
            // The whole row is the tap target; there is no picker, and a tap flips to the other
            // language.
            var langRow = Row(lang, T("settings.language"));
            Kk.Tap(langRow, SwitchLanguage, Cue.UiToggle);
            content.Add(langRow);

            return box;
        }

        void SwitchLanguage()
        {
            // After the language changes, the stack is reset to Home with Settings reopened on
            // Language, so each screen on it is rebuilt in the new language and direction.
            var other = Loc.IsRtl ? AppLanguage.English : AppLanguage.Arabic;
            FenverelApp.Instance.ApplyLanguage(other);
            Router.Reset(AppRoutes.Home());
            Router.Push(AppRoutes.Settings(Language));
        }

        VisualElement AccountPage()
        {
            var box = PanelBox(true, out var content);
            var name = KkUi.Row(0f);
            name.Add(Kk.Text(ProfileStore.DisplayName, 20f, KkFont.Body));
            name.Add(KkUi.Gap(10f));
            name.Add(AvatarImages.Face(ProfileStore.AvatarId, 44f));   // the player's chosen face
            name.style.height = 48f;   // Figma title box: 48 div
            content.Add(name);
            // A remote sign-in shows "#" and the public id, or a dash when it is null; otherwise
            // the expired-session title or the guest label.
            var id = Kk.Text(Session.SignedInRemote ? "#" + (ProfileStore.PublicId ?? "—")
                           : Session.NeedsSignIn          ? T("session.expired.title")
                                                          : T("onboarding.login.guest"),
                      11f, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleRight);
            // Forced left-to-right so the "#" stays before the id in right-to-left layouts.
            id.languageDirection = LanguageDirection.LTR;
            content.Add(id);
            content.Add(KkUi.Gap(0, 12));
            // Account linking, for a signed-in player.
            if (Session.SignedInRemote)
            {
                content.Add(LinkAccount.Section(Router, Toast));
                content.Add(KkUi.Gap(0, 14));
            }
            content.Add(new KkButton(T("settings.account_profile"), () => Router.Push(AppRoutes.Profile()),
                ButtonStyle.Ghost, width: 260, height: 44));

            // Sign-out confirms in place: the button gives way to a confirm row.
            content.Add(KkUi.Gap(0, 10));
            // Declared first because signOut's handler captures it before it is assigned below; it
            // is set before the page can be tapped.
            Action ask = null;
            var signOut = new KkButton(T("settings.sign_out"), () => ask(), ButtonStyle.Secondary, width: 260, height: 44);
            var confirm = KkUi.Column(Align.FlexEnd); Kk.Show(confirm, false);
            var lbl = Kk.Text(T("settings.sign_out_confirm"), 12f, KkFont.Body, KkColors.TextPrimary, TextAnchor.UpperRight, wrap: true);
            lbl.style.width = 380; confirm.Add(lbl);
            confirm.Add(KkUi.Gap(0, 8));
            var yesno = KkUi.Row(0f);
            KkButton yes = null;
            // Cancel hides the confirm row and brings the sign-out button back with a pop.
            yesno.Add(new KkButton(T("settings.g5.cancel"), () => { Kk.Show(confirm, false); Kk.Show(signOut, true); KkMotion.Pop(signOut, 0f, .92f, .26f); }, ButtonStyle.Secondary, 120, 44, 14f, 13f, KkFont.Body, Cue.UiBack));
            yesno.Add(KkUi.Gap(10f));
            yes = new KkButton(T("settings.sign_out"), async () =>
            {
                // Disabled so a second tap can't start another sign-out while the first is
                // awaited; a failed SignOut is logged and ShellFlow.SignedOut still runs.
                yes.Enabled = false;
                try { await AuthService.SignOut(); }
                catch (Exception e) { Debug.LogException(e); }
                // Only the scene flow takes over from here.
                ShellFlow.SignedOut();
            }, width: 160, height: 44); yesno.Add(yes);
            confirm.Add(yesno);
            ask = () => { Kk.Show(signOut, false); Kk.Show(confirm, true); KkMotion.Enter(confirm, 0f, 8f, .24f); };
            content.Add(signOut); content.Add(confirm);
            return box;
        }

        VisualElement PrivacyPage()
        {
            var box = PanelBox(true, out var content);
            content.Add(Heading("privacy1123.title"));
            if (Session.SignedInRemote)
            {
                KkSwitch online = null;
                // Declared first so the callback can pass the switch itself; the null marketing
                // argument leaves that preference out of the request.
                online = new KkSwitch(AccountLink.AppearOnline, on => SavePrivacy(online, on, null));
                var onlineRow = Row(online, T("privacy1123.online"), T("privacy1123.online_sub"));
                onlineRow.name = "privacy-online";
                content.Add(onlineRow);
                // Hidden until the account has an e-mail or marketing mails are on.
                if (AccountLink.Email != null || AccountLink.MarketingEmails)
                {
                    KkSwitch mail = null;
                    mail = new KkSwitch(AccountLink.MarketingEmails, on => SavePrivacy(mail, null, on));
                    var mailRow = Row(mail, T("privacy1123.marketing"),
                        T("privacy1123.marketing_sub", AccountLink.Email ?? ""));
                    mailRow.name = "privacy-marketing";
                    content.Add(mailRow);
                }
            }
            else
            {
                var signedOut = Kk.Text(T("privacy1123.signed_out"), 12f, KkFont.Body, KkColors.TextSecondary,
                                        TextAnchor.UpperRight, wrap: true);
                signedOut.style.width = 508; signedOut.style.marginBottom = 8f;
                content.Add(signedOut);
            }

            content.Add(KkUi.Gap(0, 6));
            var terms = Link(T("settings.g7.terms"), "info", () => Router.Push(AppRoutes.Terms()));
            content.Add(terms);
            return box;
        }

        /// <summary>
        /// Called from the switch callbacks with exactly one preference non-null; the switch is
        /// disabled while the request runs, and any exception counts as a failure.
        /// </summary>
        async void SavePrivacy(KkSwitch sw, bool? online, bool? marketing)
        {
            sw.Enabled = false;
            var ok = false;
            try { ok = await AccountLink.SetPrivacy(online, marketing); }
            catch (Exception e) { Debug.LogException(e); }
            // The screen may have closed during the await; nothing on it is touched then.
            if (!Alive) return;
            sw.Enabled = true;
            // A changed online flag picks the on or off message by its new value; a marketing
            // change shows the generic saved message.
            if (ok) { Toast(T(online.HasValue ? (online.Value ? "privacy1123.online_on" : "privacy1123.online_off")
                                              : "privacy1123.saved")); return; }
            // On failure the switch is set back to the value AccountLink now holds for whichever
            // preference was sent.
            sw.Apply(online.HasValue ? AccountLink.AppearOnline : AccountLink.MarketingEmails, animate: true);
            Feedback.Play(Cue.InvalidInput);
            Toast(T("social.unreachable"));
        }

        VisualElement AboutPage()
        {
            // Unlike the other pages, the About column centres its children.
            var box = PanelBox(true, out var c); c.style.alignItems = Align.Center;
            var logo = Kk.Image(KkUi.Tex("logo"), ScaleMode.ScaleToFit);
            logo.style.width = 172f; logo.style.height = 90f;
            // The name is what PageLoops looks up to start the float.
            logo.name = "logo";
            c.Add(logo);
            c.Add(KkUi.Gap(0, 4));
            c.Add(Kk.Text(T("settings.g7.version", Application.version, 65), 12f, KkFont.Body,
                          KkColors.TextSecondary, TextAnchor.MiddleCenter));
            c.Add(KkUi.Gap(0, 8));
            c.Add(Link(T("support.title"), "headset", () => SupportSheet.Open(Router, Toast)));
            c.Add(Link(T("feedback.title"), "chat", () => FeedbackSheet.Open(Router, Toast)));
            if (Session.SignedInRemote)
                c.Add(Link(T("support.mine_title"), "bell", () => Router.Push(new MySupportScreen())));
            c.Add(Link(T("settings.g7.terms"), "info", () => Router.Push(AppRoutes.Terms())));
            c.Add(Link(T("settings.g7.rate"), "star",
                       () => StoreLink.Open(null)));
            // FollowUs.Row may return null; the title and gaps around it are then left out too.
            var follow = FollowUs.Row();
            if (follow != null)
            {
                c.Add(KkUi.Gap(0, 10));
                c.Add(Kk.Text(T("follow.title"), 13f, KkFont.Body, KkColors.TextSecondary,
                              TextAnchor.MiddleCenter));
                c.Add(KkUi.Gap(0, 6));
                c.Add(follow);
            }
            c.Add(KkUi.Gap(0, 6));
            c.Add(Kk.Text(T("settings.g7.copyright"), 10f, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleCenter));
            return box;
        }

        /// <summary>A full-width About action row: label, caret, icon. The whole box is
        /// the tap target.</summary>
        static VisualElement Link(string label, string icon, Action onTap)
        {
            // Row puts the caret as the control and the label in the text column; the icon
            // appended after gives caret, label, icon. Width 508 is the 540 panel minus 16 padding
            // on each side.
            var row = Row(KkUi.Icon(Loc.IsRtl ? "forward" : "back", 16f), label);
            row.style.width = 508;
            row.Add(KkUi.Gap(10f));
            row.Add(KkUi.Icon(icon, 18f));
            Kk.Tap(row, onTap, Cue.UiToggle);
            return row;
        }

        VisualElement DeletePage()
        {
            var box = PanelBox(false, out var content);

            var head = KkUi.Row(0f);
            var badge = Kk.Solid(KkColors.WithAlpha(KkColors.StateDanger, .18f), 12f);
            badge.style.width = badge.style.height = 36f;
            badge.style.alignItems = Align.Center; badge.style.justifyContent = Justify.Center;
            badge.Add(KkUi.Icon("trash", 18f));
            head.Add(Kk.Text(T("settings.g5.title"), 20f, KkFont.Body, KkColors.StateDanger));
            head.Add(KkUi.Gap(10f)); head.Add(badge);
            content.Add(head);

            // Each key completes "settings.g5." and becomes a line followed by a danger-coloured
            // "×".
            foreach (var line in new[] { "coins", "stats", "grace", "store_sub" })
            {
                var p = KkUi.Row(0f);
                p.style.marginTop = 5f;
                p.Add(Kk.Text(T("settings.g5." + line), 12f, KkFont.Body));
                p.Add(KkUi.Gap(8f));
                p.Add(Kk.Text("×", 14f, KkFont.Title, KkColors.StateDanger));
                content.Add(p);
            }

            content.Add(KkUi.Gap(0, 6));
            var field = new KkTextInput(T("settings.g5.confirm_label"), "", "", width: 320);
            content.Add(field);

            var row = KkUi.Row(0f);
            KkButton delete = null;
            delete = new KkButton(T("settings.g5.delete"), async () =>
            {
                // Disabled for the request; a failure or exception re-enables it with an error cue
                // and toast.
                delete.Enabled = false;
                bool ok = false;
                try { ok = await AuthService.DeleteAccount(); }
                catch (Exception e) { Debug.LogException(e); }
                // As in SavePrivacy, a closed screen is left alone after the await.
                if (!Alive) return;
                // The account is gone — over every account-aware screen, back to the splash.
                if (ok) { Router.Reset(AppRoutes.Splash()); return; }
                delete.Enabled = true;
                Feedback.Play(Cue.InvalidInput);
                Toast(T("settings.g5.failed"));
            }, ButtonStyle.Danger, width: 120, height: 40);
            // Starts disabled; only the Changed handler enables it, once the field holds the
            // confirmation word.
            delete.Enabled = false;
            row.Add(delete);
            row.Add(KkUi.Gap(10f));
            // Cancel goes through Select, so it rebuilds the g1 page and glides the pill to Sound.
            row.Add(new KkButton(T("settings.g5.cancel"), () => Select(Sound), ButtonStyle.Ghost, 120, 40, 14f, 13f, KkFont.Body, Cue.UiBack));
            content.Add(row);

            field.Changed += () =>
            {
                // Trimmed input must equal the localized word exactly; the mismatch error appears
                // only once the input is at least the word's length, e.g. for a five-letter word
                // three letters show nothing, five wrong ones show the error, and trimming back to
                // three keeps it until the field is cleared or matches.
                var said = field.Value.Trim();
                var exact = said == T("settings.g5.word");
                delete.Enabled = exact;
                if (said.Length == 0 || exact) field.SetError(false, "");
                else if (said.Length >= T("settings.g5.word").Length) field.SetError(true, T("settings.g5.mismatch"));
            };
            return box;
        }
    }
}
