/*
 * Shows the terms and privacy text in a scrollable reader with two tabs. Build creates the
 * segmented control and the scroll view, then fills tab 0. The tab control calls Show, which
 * rebuilds the reader content through Fill, scrolls back to the top and replays the rise
 * animation. OnEnter only animates elements that Build has already created.
 */
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Shell.Settings
{
    /// <summary>Terms & privacy reader — segmented Terms/Privacy tabs over one scrollable read.</summary>
    public sealed class TermsScreen : ShellScreen
    {
        ScrollView _reader;
        KkSegmented _tabs;

        public override void Build()
        {
            // Tab 0 is selected at the start, matching the Fill(0) call at the end of Build. Show
            // receives the index of the tab that was picked.
            _tabs = new KkSegmented(new[] { T("settings.g3.tab_terms"), T("settings.g3.tab_privacy") }, 0, 220, 30, Show);
            KkUi.PlaceRight(_tabs, 44, 60);
            Root.Add(_tabs);

            _reader = new ScrollView(ScrollViewMode.Vertical);
            KkUi.Place(_reader, 44, 104, 756, 270, 844);
            _reader.style.backgroundColor = KkColors.GlassFill;
            Kk.Radius(_reader, 18f); Kk.Border(_reader, KkColors.GlassStroke);
            // Both scrollbars are hidden, so dragging and the mouse wheel are the only ways to
            // scroll.
            _reader.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            _reader.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            // Clamped: drag scrolls without bouncing. The wheel gets a generous step so a long document isn't a hundred notches.
            _reader.touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped;
            _reader.mouseWheelScrollSize = 40f;
            var pad = _reader.contentContainer;
            pad.style.paddingLeft = 20; pad.style.paddingRight = 20;
            pad.style.paddingTop = 14; pad.style.paddingBottom = 14;
            Root.Add(_reader);

            Header("settings.g3.title");
            Fill(0);
        }

        void Fill(int tab)
        {
            var pad = _reader.contentContainer;
            // The content is cleared first, so switching tabs replaces the text instead of adding
            // to it.
            pad.Clear();
            pad.Add(Kk.Text(T("settings.g3.updated"), 10, KkFont.BodyBold, KkColors.TextSecondary, align: TextAnchor.MiddleRight));
            // Tab 0 builds the sections with suffixes 1, 2 and 3, and any other tab builds only
            // section 3. Each section is a heading key "settings.g3.h"+i followed by a wrapped
            // paragraph key "settings.g3.p"+i.
            foreach (int i in tab == 0 ? new[] { 1, 2, 3 } : new[] { 3 })
            {
                var h = Kk.Text(T("settings.g3.h" + i), 13, KkFont.BodyBold, align: TextAnchor.MiddleRight);
                h.style.marginTop = 10;
                pad.Add(h);
                var p = Kk.Text(T("settings.g3.p" + i), 14, KkFont.Body, KkColors.TextSecondary, align: TextAnchor.UpperRight, wrap: true);
                p.style.marginTop = 6;
                pad.Add(p);
            }
            // The subscription terms links under either tab.
            var links = Store.SubscriptionLegal.Links();
            links.style.marginTop = 10; links.style.alignSelf = KkUi.End;
            pad.Add(links);
        }

        /// <summary>
        /// The scroll offset is reset after refilling, so a new tab always opens at the top instead
        /// of at the old tab's position.
        /// </summary>
        void Show(int tab) { Fill(tab); _reader.scrollOffset = Vector2.zero; KkMotion.RiseChildren(_reader.contentContainer); }

        public override void OnEnter()
        {
            EnterHeader(0f);
            KkMotion.Pop(_tabs);
            KkMotion.Rise(_reader);
            KkMotion.RiseChildren(_reader.contentContainer, 0.22f);
        }
    }
}
