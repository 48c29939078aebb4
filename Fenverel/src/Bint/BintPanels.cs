/*
 * Routes each panel request to the builder behind it and returns that builder's element, filling
 * in the defaults its narrower signature leaves out.
 */
using System;
using Fenverel.Core.UI;
using Fenverel.Domain.Bint;
using Fenverel.Table;
using UnityEngine.UIElements;

namespace Fenverel.Bint
{
    // Public entry point for the strict Bint result and rules panels. Each builder returns
    // a fresh overlay the caller adds under its own backdrop and owns the lifetime of.
    public static class BintPanels
    {
        public static VisualElement DealerPick(BintView v, SeatProfile[] cast, Action onDone)
        {
            return BintDealerPick.Build(v, cast, onDone);
        }

        public static VisualElement RoundResult(BintView v, SeatProfile[] cast, int autoSeconds,
            Action onNext, Action onLedger)
        {
            // Opens as the ledger's standing tab with no close action, no detail round and default
            // scroll. A null onNext becomes a no-op so the ledger always has one, and autoSeconds
            // goes through to it.
            return BintLedger.Build(v, cast, null, BintLedger.Tab.Standing, -1, -1f, onNext ?? (() => { }), autoSeconds);
        }

        public static VisualElement GameResult(BintView v, SeatProfile[] cast, MatchRewards rewards,
            Action onAgain, Action onHome, Action onLedger)
        {
            return BintGameResult.Build(v, cast, rewards, onAgain, onHome, onLedger);
        }

        internal static VisualElement Ledger(BintView v, SeatProfile[] cast, Action onClose,
            BintLedger.Tab tab = BintLedger.Tab.Standing, int detailRound = -1, float scroll = -1f)
        {
            // The reverse of RoundResult: onClose is kept while the next action is null and the
            // auto-advance is zero.
            return BintLedger.Build(v, cast, onClose, tab, detailRound, scroll, null, 0);
        }

        public static VisualElement FaslNotice(BintView v, SeatProfile[] cast, Action onDone)
        {
            return BintFaslNotice.Build(v, cast, onDone);
        }

        public static KkScreen RulesScreen(BintOptions options = null, int seats = 0)
        {
            // Null options and zero seats are passed through unchanged to BintRulesScreen.
            return new BintRulesScreen(options, seats);
        }
    }
}
