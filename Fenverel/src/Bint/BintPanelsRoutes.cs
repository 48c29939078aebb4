/*
 * Resolves a dev route name to the screen that shows it. Panel routes wrap a fixture-built panel
 * in PanelHost, which applies the backdrop, loads card sprites and only then builds the panel.
 * Rules routes return their screens directly. Session routes publish a table skin and open the
 * live table route. Callbacks and most casts are passed as null, so the hosted panels have no game
 * behind them.
 */
using System;
using Fenverel.Table;
using Fenverel.Themes;
using UnityEngine.UIElements;
using Fenverel.App;
using Fenverel.Core.UI;

namespace Fenverel.Bint
{
    // The panels' own dev routes and the manual-look gallery.
    public static class BintPanelsRoutes
    {
        public static KkScreen Named(string name)
        {
            // Unknown names give null.
            switch (name)
            {
                case "bint_dealer_pick": return Host(() => BintPanels.DealerPick(BintPanelsFixtures.Dealer(false), null, null));
                case "bint_dealer_pick_tie": return Host(() => BintPanels.DealerPick(BintPanelsFixtures.Dealer(true), null, null));
                // Round-result looks pass 8 seconds of auto-advance, except the Minus and standing
                // looks, which pass 0.
                case "bint_round_result": return Host(() => BintPanels.RoundResult(BintPanelsFixtures.Normal(), null, BintTimings.NextRoundSeconds, null, null));
                case "bint_round_result_collect": return Host(() => BintPanels.RoundResult(BintPanelsFixtures.Collection(), null, BintTimings.NextRoundSeconds, null, null));
                case "bint_round_result_minus": return Host(() => BintPanels.RoundResult(BintPanelsFixtures.Minus(), null, 0, null, null));
                case "bint_round_result_fasl": return Host(() => BintPanels.RoundResult(BintPanelsFixtures.FaslRound(), null, BintTimings.NextRoundSeconds, null, null));
                case "bint_game_result": return Host(() => BintPanels.GameResult(BintPanelsFixtures.Game(false), null, null, null, null, null));
                case "bint_game_result_fasl": return Host(() => BintPanels.GameResult(BintPanelsFixtures.Game(true), null, null, null, null, null));
                case "bint_game_ledger": return Host(() => BintPanels.Ledger(BintPanelsFixtures.Game(true), null, null));
                case "bint_standing": return Host(() => BintPanels.Ledger(BintPanelsFixtures.Standing(false), BintPanelsFixtures.StandingCast(), null));
                case "bint_standing_tie": return Host(() => BintPanels.Ledger(BintPanelsFixtures.Standing(true), BintPanelsFixtures.StandingCast(), null));
                // The history tab opens scrolled to 60, while the _top variant opens at scroll 0
                // with detail round 1 on the tie fixture.
                case "bint_standing_history": return Host(() => BintPanels.Ledger(BintPanelsFixtures.Standing(false), BintPanelsFixtures.StandingCast(), null, BintLedger.Tab.History, -1, 60f));
                case "bint_standing_history_top": return Host(() => BintPanels.Ledger(BintPanelsFixtures.Standing(true), BintPanelsFixtures.StandingCast(), null, BintLedger.Tab.History, 1, 0f));
                // Detail 7 is the freshly scored seventh round; detail 6 is the round Kinds
                // rebuilt with seat 1's failed Minus.
                case "bint_standing_detail": return Host(() => BintPanels.Ledger(BintPanelsFixtures.Standing(false), BintPanelsFixtures.StandingCast(), null, BintLedger.Tab.Detail, 7));
                case "bint_standing_detail6": return Host(() => BintPanels.Ledger(BintPanelsFixtures.Standing(false), BintPanelsFixtures.StandingCast(), null, BintLedger.Tab.Detail, 6));
                case "bint_round_result_standing": return Host(() => BintPanels.RoundResult(BintPanelsFixtures.Standing(false), BintPanelsFixtures.StandingCast(), 0, null, null));
                case "bint_round_result_standing_tie": return Host(() => BintPanels.RoundResult(BintPanelsFixtures.Standing(true), BintPanelsFixtures.StandingCast(), 0, null, null));
                // The fasl notice uses the pending game, stopped at round 5 with seats 0 and 1
                // tied at 60.
                case "bint_fasl_notice": return Host(() => BintPanels.FaslNotice(BintPanelsFixtures.Game(true, pending: true), null, null));
                case "bint_rules": return BintPanels.RulesScreen(null, 0);
                case "bint_rules_custom": return BintPanels.RulesScreen(BintPanelsFixtures.CustomRules(), 4);
                case "bint_rules_editor": return BintRoutes.RulesEditor(BintPanelsFixtures.CustomRules(), 4, null);
                case "bint_rules_editor_book": return BintRoutes.RulesEditor(null, 5, null);
                case "bint_sessions": return ThemesRoutes.Gallery(ThemeTab.Sessions, ThemeGame.Bint);
                // The session looks differ only in the skin id handed to Dressed.
                case "bint_session_default": return Dressed("bint_default");
                case "bint_session_qahwa": return Dressed("bint_qahwa");
                case "bint_session_bahar": return Dressed("bint_bahar");
                case "bint_session_nakheel": return Dressed("bint_nakheel");
                case "bint_session_vip": return Dressed("bint_vip_layl");
                default: return null;
            }
        }

        // Publishes the chosen table skin, then opens the live table route on it.
        private static KkScreen Dressed(string photo)
        {
            // Publishing comes first so the live table route opens on the new skin.
            EquippedLook.PublishBint(photo);
            return BintDevRoutes.Named("bint_play");
        }

        // Panel routes: the overlay alone on a dressed backdrop, no game behind it.
        private sealed class PanelHost : KkScreen
        {
            private readonly Func<VisualElement> _make;
            public PanelHost(Func<VisualElement> make) { _make = make; }
            /// <summary>
            /// The factory runs here rather than in the constructor, so each build makes a fresh
            /// fixture and panel, and only after the card sprites have loaded.
            /// </summary>
            public override void Build()
            {
                KkBackground.Apply(Backdrop);
                CardSprites.Load(FenverelApp.Instance.Assets);
                Root.Add(_make());
            }
            /// <summary>
            /// Nothing happens on entry; the panel is fully built in Build.
            /// </summary>
            public override void OnEnter() { }
        }

        private static KkScreen Host(Func<VisualElement> make) { return new PanelHost(make); }
    }
}
