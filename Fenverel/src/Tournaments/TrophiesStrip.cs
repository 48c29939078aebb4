/*
 * Builds a fixed-size panel that fetches the tournaments the current user has won and paints up to
 * three crown chips, or a message when there are none. The constructor lays out the title and row
 * and starts Load at once. A missing gateway, a missing user id, a failed fetch and an empty list
 * all end in the same empty-state message. A detach callback clears a flag so that a reply
 * arriving after the strip has left its panel is ignored.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;

namespace Fenverel.Tournaments
{
    /// <summary>
    /// §3.5 - the trophies strip under Profile's identity card: up to three
    /// chips and an empty state that states the condition instead of a blank void
    /// (the stat-cards rule). Fetched via the shared <see cref="ICompetitionsGateway"/>.
    /// </summary>
    public sealed class TrophiesStrip : VisualElement
    {
        /// <summary>
        /// Public so callers can place the strip at exactly its own size.
        /// </summary>
        public const float Width = 466;
        public const float Height = 78;
        private const int MaxShown = 3;

        private readonly ICompetitionsGateway _g;
        private readonly VisualElement _row;
        /// <summary>
        /// Starts true because Load begins inside the constructor; only the detach callback sets it
        /// false.
        /// </summary>
        private bool _attached = true;

        public TrophiesStrip(ICompetitionsGateway gateway)
        {
            _g = gateway;
            style.width = Width;
            style.height = Height;
            style.backgroundColor = KkColors.GlassFill;
            Kk.Radius(this, 16);
            Kk.Border(this, KkColors.GlassStroke);
            style.paddingLeft = 14;
            style.paddingRight = 14;
            style.paddingTop = 10;
            style.paddingBottom = 10;
            // The panel itself ignores pointer events.
            pickingMode = PickingMode.Ignore;

            Add(CompUi.Line(Loc.Tr("profile.trophies_title"), 11, KkFont.Cairo, KkColors.TextSecondary, 16,
                TextAnchor.MiddleRight, 7));

            _row = Kk.Box("trophies");
            // Reversed in right-to-left layouts so the first chip sits at the reading start.
            _row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            _row.style.alignItems = Align.Center;
            _row.style.flexGrow = 1;
            _row.style.marginTop = 6;
            Add(_row);

            RegisterCallback<DetachFromPanelEvent>(_ => _attached = false);
            Load();
        }

        private async void Load()
        {
            var me = Competitions.UserIdFor(_g);
            // With no gateway or no user id, the empty state is painted without a request.
            if (_g == null || string.IsNullOrEmpty(me)) { Paint(null); return; }
            Res<List<WonTournament>> r;
            try { r = await _g.Won(me); }
            catch (System.Exception ex) { Debug.LogWarning("[Trophies] " + ex.Message); r = new Res<List<WonTournament>>("FAILED"); }
            if (!_attached) return;
            Paint(r.Ok ? r.Value : null);
        }

        private void Paint(List<WonTournament> won)
        {
            // Stops the running animations on the old chips before they are removed.
            KkMotion.StopTree(_row);
            _row.Clear();
            if (won == null || won.Count == 0)
            {
                var empty = Kk.Text(Loc.Tr("profile.no_trophies"), 11, KkFont.Cairo, KkColors.TextSecondary,
                    TextAnchor.MiddleRight);
                _row.Add(empty);
                KkMotion.Enter(empty, 0.05f, 6);
                return;
            }

            // At most MaxShown chips, taken in list order. Three chips of 132 plus two gaps of 8
            // make 412, which fits the 438 inner width (466 - 2 * 14).
            for (var i = 0; i < won.Count && i < MaxShown; i++)
            {
                var chip = Trophy(won[i]);
                // Only chips after the first get an 8 gap, on the side facing the previous chip:
                // the right in right-to-left layouts, the left otherwise.
                if (i > 0) chip.style.marginRight = Loc.IsRtl ? 8 : 0;
                if (i > 0) chip.style.marginLeft = Loc.IsRtl ? 0 : 8;
                _row.Add(chip);
                // Pop delays of 0.10s, 0.18s and 0.26s.
                KkMotion.Pop(chip, 0.1f + 0.08f * i);
            }
        }

        /// <summary>
        /// A fixed 132 by 36 chip that will not shrink, holding a crown, the tournament name and
        /// its format.
        /// </summary>
        private static VisualElement Trophy(WonTournament t)
        {
            var chip = Kk.Solid(KkColors.GlassFillStrong, 12, KkColors.Gold300);
            chip.style.width = 132;
            chip.style.height = 36;
            chip.style.flexShrink = 0;
            chip.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            chip.style.alignItems = Align.Center;
            chip.style.paddingLeft = 8;
            chip.style.paddingRight = 8;

            chip.Add(KkUi.Icon("crown", 16f));
            chip.Add(KkUi.Gap(6));
            var copy = Kk.Box(null);
            copy.style.flexGrow = 1;
            copy.style.flexShrink = 1;
            copy.Add(CompUi.Line(t.Name, 11, KkFont.Cairo, KkColors.TextPrimary, 16, TextAnchor.MiddleRight, 7));
            copy.Add(CompUi.Line(CompetitionLabels.Format(t.Format), 9, KkFont.Cairo, KkColors.TextSecondary,
                12, TextAnchor.MiddleRight, 7));
            chip.Add(copy);
            return chip;
        }
    }
}
