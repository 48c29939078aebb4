/*
 * Displays two trophy strips one above the other for visual checks: the first over the fixture
 * gateway, the second with no gateway for the never-won state.
 */
using UnityEngine.UIElements;
using Fenverel.Core.UI;
using Fenverel.Shell;

namespace Fenverel.Tournaments
{
    /// <summary>
    /// §3.5 - the two trophy-strip states one above the other: won before, and
    /// never won (the empty state must state the condition, not be a void - the
    /// stat-cards rule).
    /// </summary>
    internal sealed class TrophiesPreviewScreen : ShellScreen
    {
        public override void Build()
        {
            Header("profile.trophies_title");
            _a = new TrophiesStrip(new FixtureCompetitions());
            KkUi.Place(_a, 44f, 148f, TrophiesStrip.Width, TrophiesStrip.Height, 844f);
            Root.Add(_a);
            _b = new TrophiesStrip(null);
            KkUi.Place(_b, 44f, 234f, TrophiesStrip.Width, TrophiesStrip.Height, 844f);
            Root.Add(_b);
        }

        public override void OnEnter()
        {
            EnterHeader();
            // Staggered rises, 0.08s apart.
            KkMotion.Rise(_a, 0.1f, 18f);
            KkMotion.Rise(_b, 0.18f, 18f);
        }

        /// <summary>
        /// Assigned in Build and animated in OnEnter, so Build must run first.
        /// </summary>
        private VisualElement _a, _b;
    }
}
