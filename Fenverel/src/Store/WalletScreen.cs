/*
 * Builds the wallet page: a panel on the left that shows recent transactions, the full scrolling
 * history or ways to earn, and gold and gem cards on the right with buttons to buy more or switch
 * the panel. Build subscribes to WalletStore.Changed and WalletLedger.Changed, and OnDispose
 * removes both handlers. Those events, OnEnter, OnResume and Load all end in PaintAmounts or
 * PaintList, which redraw from the stores' current values. _mode decides what PaintList shows, and
 * _loading and _failed choose the placeholder text when the ledger is empty. _shownCoins and
 * _shownGems remember what the labels display, so Roll only animates real changes and only
 * celebrates gains.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Core.Loc;
using PrimeTween;

namespace Fenverel.Store
{
    public sealed class WalletScreen : StorePage
    {
        // Recent, until the player asks for the rest.
        private enum Mode { Recent, All, Earn }

        /// <summary>
        /// Starts as Recent, the enum's first member. Only SetMode changes it, and the value
        /// carries over when the page is resumed.
        /// </summary>
        private Mode _mode;

        private VisualElement _panel;
        private Label _panelTitle, _link;
        private VisualElement _list;
        private VisualElement _gold, _gems;
        private Label _goldAmount, _gemAmount;
        /// <summary>
        /// _loading is true only while an empty ledger waits for its first fetch. _failed records
        /// whether the last fetch failed. PaintList reads them only when there are no rows.
        /// </summary>
        private bool _loading, _failed;

        // No balance is ever -1, so the first paint counts up from zero
        // without reading as a gain.
        private long _shownCoins = -1;
        private long _shownGems = -1;

        /// <summary>
        /// Each helper adds its element to Root itself, so this call order is also the order in the
        /// tree. CurrencyCard also fills _goldAmount and _gemAmount, and PaintAmounts needs both,
        /// so Build must run before OnEnter.
        /// </summary>
        public override void Build()
        {
            BuildPanel();
            // The cards are 150 high and sit at y 62 and 222. The first ends at 212, which leaves
            // a 10 gap before the second.
            _gold = CurrencyCard(62f, false);
            _gems = CurrencyCard(222f, true);
            StoreHeader("wallet.title");

            Shell.Data.WalletStore.Changed += OnWallet;
            WalletLedger.Changed += OnLedger;
        }

        protected override void OnDispose()
        {
            Shell.Data.WalletStore.Changed -= OnWallet;
            WalletLedger.Changed -= OnLedger;
        }

        // Once the connection is back, pull balance and rows again.
        public override void OnReconnected() => Load();

        /// <summary>
        /// Paints from the cached stores first, so the page is not blank while Load waits. The gems
        /// roll starts at 0.41 because Roll adds 0.06 to the gold delay.
        /// </summary>
        public override void OnEnter()
        {
            EnterStoreHeader();
            KkMotion.Rise(_panel, 0.08f);
            KkMotion.Rise(_gold, 0.14f);
            KkMotion.Rise(_gems, 0.20f);
            PaintAmounts(0.35f);
            PaintList(0.25f);
            Load();
        }

        public override void OnResume()
        {
            // A purchase pops this page, so the new balance is already at
            // ours. Show it as it is, not as a fresh arrival.
            PaintAmounts(0f);
            PaintList(0f);
        }

        /// <summary>
        /// Returns without doing anything when not signed in remotely, so the list shows whatever
        /// the ledger already holds. The loading text appears only if the ledger is empty. Existing
        /// rows stay on screen during the refresh. The ledger refresh runs after the balance
        /// refresh, and an exception from either counts as a failed fetch.
        /// </summary>
        private async void Load()
        {
            if (!Shell.Data.Session.SignedInRemote) return;

            var first = WalletLedger.Rows.Count == 0;
            _loading = first;
            if (first) PaintList(0f);

            bool fetched;
            try
            {
                await Shell.Data.WalletStore.Refresh();
                fetched = await WalletLedger.Refresh();
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[Wallet] {e.Message}");
                fetched = false;
            }
            // Stops here when Alive is false after the awaits, so a page left during the fetch is
            // not repainted.
            if (!Alive) return;

            _loading = false;
            // _failed only changes the empty-list text. A failed refresh over existing rows keeps
            // them showing.
            _failed = !fetched;
            PaintList(0f);
        }

        private void OnWallet() => PaintAmounts(0f);

        private void OnLedger()
        {
            // Ledger updates repaint the list only while Alive is true.
            if (Alive) PaintList(0f);
        }

        // A balance card and the ways to add more stand together.
        private VisualElement CurrencyCard(float y, bool gems)
        {
            var card = gems
                ? StoreUi.Gradient(157.8f, 22f, KkColors.Hex(0x3A2E7A), KkColors.Hex(0x16123A))
                    .Stroke(KkColors.Hex(0x9B8CFF, 0.50f))
                : StoreUi.Gradient(157.8f, 22f, KkColors.Hex(0x6B4A1C), KkColors.Hex(0x2A1A0A))
                    .Stroke(KkColors.Hex(0xE9BE6E, 0.50f));
            KkUi.Place(card, 524f, y, 276f, 150f);
            StoreUi.Pad(card, 18f, 12f);
            card.style.alignItems = KkUi.End;

            var head = StoreUi.ReadingRow(30f);
            var icon = KkUi.Icon(gems ? "gem" : "gold", 28f);
            // Named so Roll can find it through card.Q("icon") and pulse it on a gain.
            icon.name = "icon";
            head.Add(icon);
            head.Add(KkUi.Gap(10f, 0f));
            head.Add(Kk.Text(Loc.Tr(gems ? "wallet.gems" : "wallet.gold"), 13f, KkFont.BodyBold,
                KkColors.TextSecondary, TextAnchor.MiddleRight));
            card.Add(head);
            card.Add(KkUi.Gap(0f, 4f));

            // Starts at "0". The first PaintAmounts counts up from zero because the shown values
            // begin at -1.
            var amount = StoreUi.Ltr("0", 28f, KkFont.Title,
                gems ? KkColors.TextPrimary : KkColors.Gold300);
            amount.style.height = 38f;
            card.Add(amount);
            if (gems) _gemAmount = amount;
            else _goldAmount = amount;
            card.Add(KkUi.Gap(0f, 6f));

            var row = StoreUi.ReadingRow(0f);
            row.Add(new KkButton(Loc.Tr(gems ? "wallet.buy_gems" : "wallet.buy_gold"),
                () => Router.Push(gems ? StoreRoutes.Diamonds() : StoreRoutes.Gold()),
                ButtonStyle.Primary, 116f, 36f, 14f, 13f));
            row.Add(KkUi.Gap(6f, 0f));
            row.Add(new KkButton(Loc.Tr(gems ? "wallet.history" : "wallet.how_to_earn"),
                () => SetMode(gems ? Mode.All : Mode.Earn),
                ButtonStyle.Secondary, 116f, 36f, 14f, 13f));
            card.Add(row);

            Root.Add(card);
            return card;
        }

        private void PaintAmounts(float delay)
        {
            Roll(_goldAmount, ref _shownCoins, Shell.Data.WalletStore.Coins, delay, _gold);
            Roll(_gemAmount, ref _shownGems, Shell.Data.WalletStore.Gems, delay + 0.06f, _gems);
        }

        // Counts from what the label already shows.
        private static void Roll(Label label, ref long shown, long value, float delay,
            VisualElement card)
        {
            // Worked example: shown -1 and value 250 animates 0 to 250 with gained false, so there
            // is no cue. Shown 250 and value 300 animates 250 to 300 with gained true, so the icon
            // pulses and Award plays. A drop to 200 animates from 300 with no cue. An equal value
            // does nothing at all.
            if (shown == value) return;
            var from = shown < 0 ? 0 : shown;
            var gained = shown >= 0 && value > shown;
            shown = value;

            // Stops any tween still running on the label, so two counts never race over its text.
            Tween.StopAll(label);
            KkMotion.CountUp(label, from, value, 1f, StoreFormat.Amount, delay);

            // Earning is the thing worth feeling; a recount is not.
            if (gained)
            {
                var icon = card.Q("icon");
                if (icon != null) KkMotion.ScaleTo(icon, 1.35f, 1f, 0.40f);
                Feedback.Play(Cue.Reward);
            }
        }

        // --- the card becomes a list or an explanation ---------------------

        private void BuildPanel()
        {
            _panel = KkUi.Glass(22f);
            // The panel spans y 62 to 372, the same vertical span as the two cards together (222 +
            // 150 = 372).
            KkUi.Place(_panel, 44f, 62f, 468f, 310f);

            var head = StoreUi.ReadingRow(28f);
            Kk.Abs(head, 14f, 10f, 440f, 28f);
            head.style.justifyContent = Justify.SpaceBetween;
            _panelTitle = Kk.Text("", 20f, KkFont.BodyBold, null, TextAnchor.MiddleRight);
            head.Add(_panelTitle);
            _link = Kk.Text("", 12f, KkFont.Body, KkColors.CoralLight, TextAnchor.MiddleRight);
            Kk.Tap(_link, OnLink);
            head.Add(_link);
            _panel.Add(head);

            _list = Kk.Box("list");
            // The list area ends at y 280, just above the footer row at 284.
            Kk.Abs(_list, 14f, 44f, 440f, 236f);
            _panel.Add(_list);

            var foot = StoreUi.ReadingRow(18f);
            Kk.Abs(foot, 14f, 284f, 440f, 18f);
            foot.Add(KkUi.Icon("shield", 14f));
            foot.Add(KkUi.Gap(6f, 0f));
            var note = Kk.Text(Loc.Tr("wallet.footnote"), 10f, KkFont.BodyBold,
                KkColors.TextSecondary, TextAnchor.MiddleRight);
            note.style.width = 420f;
            Kk.Fit(note, 6f);
            foot.Add(note);
            _panel.Add(foot);

            Root.Add(_panel);
        }

        private void SetMode(Mode mode)
        {
            // Choosing the current mode again, such as a second tap on History, skips the repaint.
            if (_mode == mode) return;
            _mode = mode;
            PaintList(0f);
        }

        // Away from the recent rows the link leads back to them; on them it
        // opens the rest, when there is more.
        private void OnLink()
        {
            // With five rows or fewer there is nothing more to open, so a tap on Recent does
            // nothing.
            if (_mode != Mode.Recent) SetMode(Mode.Recent);
            else if (WalletLedger.Rows.Count > 5) SetMode(Mode.All);
        }

        /// <summary>
        /// Rebuilds the panel from WalletLedger.Rows on every call and keeps nothing between
        /// paints. The title reads "recent" in both Recent and All. The link shows "show recent" in
        /// All, "recent" in Earn, "show all" in Recent with more than five rows, and is otherwise
        /// empty.
        /// </summary>
        private void PaintList(float delay)
        {
            var rows = WalletLedger.Rows;
            _panelTitle.text = Loc.Tr(_mode == Mode.Earn ? "wallet.how_to_earn" : "wallet.recent");
            var action = _mode == Mode.All ? "wallet.show_recent"
                : _mode == Mode.Earn ? "wallet.recent"
                : rows.Count > 5 ? "wallet.show_all" : null;
            _link.text = action == null ? "" : Loc.Tr(action);
            // Ignoring pointer picks while the link is empty stops invisible text from catching
            // taps.
            _link.pickingMode = action == null ? PickingMode.Ignore : PickingMode.Position;

            // Stop whatever the previous paint still animates before its
            // rows go.
            KkMotion.StopTree(_list);
            _list.Clear();

            // Earn mode ignores the rows and the loading state completely.
            if (_mode == Mode.Earn)
            {
                var box = Kk.Box();
                box.style.alignItems = Align.Stretch;
                Kk.Fill(box);
                box.Add(EarnRow("wallet.earn.rooms", "trophy"));
                box.Add(EarnRow("wallet.earn.daily", "gift"));
                _list.Add(box);
                KkMotion.RiseChildren(box, delay, 12f, 0.035f);
                return;
            }

            // The placeholder text is chosen in priority order: loading first, then failed, then
            // empty.
            if (rows.Count == 0)
            {
                var filler = Kk.Text(Loc.Tr(
                        _loading ? "subscriptions.loading"
                        : _failed ? "subscriptions.unreachable"
                        : "wallet.empty"), 13f, KkFont.Body,
                    KkColors.TextSecondary, TextAnchor.MiddleCenter);
                Kk.Fill(filler);
                _list.Add(filler);
                KkMotion.Enter(filler, delay, 14f, 0.24f);
                return;
            }

            // The full list scrolls; the peek only ever shows its five most
            // recent rows.
            var content = (VisualElement)_list;
            if (_mode == Mode.All)
            {
                var scroll = new ScrollView(ScrollViewMode.Vertical);
                Kk.Fill(scroll);
                scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
                scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
                scroll.touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped;
                scroll.mouseWheelScrollSize = 40f;
                _list.Add(scroll);
                content = scroll.contentContainer;
            }
            else
            {
                content = Kk.Fill(Kk.Box());
                _list.Add(content);
            }

            // One clock for the whole list.
            var now = DateTime.Now;
            // Recent shows at most five rows. A ledger of 3 shows 3, and a ledger of 12 shows 5.
            var count = _mode == Mode.All ? rows.Count
                : Math.Min(rows.Count, 5);
            for (var i = 0; i < count; i++) content.Add(TxRow(rows[i], now));
            KkMotion.RiseChildren(content, delay, 10f, 0.04f);
        }

        /// <summary>
        /// The row uses RowReverse when Loc.IsRtl, so the chip, text and amount follow the reading
        /// direction. flexShrink 0 keeps each row at 42 inside the scroll content. Zero and
        /// positive amounts use the success colour, and negative amounts use the danger colour.
        /// </summary>
        private static VisualElement TxRow(WalletTx tx, DateTime now)
        {
            var row = Kk.Solid(KkColors.Faint(0.04f), 12f, null, 1f);
            row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.height = 42f;
            row.style.marginBottom = 5f;
            row.style.flexShrink = 0f;
            StoreUi.Pad(row, 10f, 0f);

            var chip = Kk.Solid(KkColors.GlassFillStrong, 9f,
                KkColors.GlassStroke, 1f);
            chip.style.width = 28f;
            chip.style.height = 28f;
            chip.style.flexShrink = 0f;
            chip.style.alignItems = Align.Center;
            chip.style.justifyContent = Justify.Center;
            chip.Add(KkUi.Icon(tx.Icon, 16f));
            row.Add(chip);
            row.Add(KkUi.Gap(10f, 0f));

            // The body grows and shrinks to fill the space between the chip and the amount.
            var body = KkUi.Column(Align.FlexEnd);
            body.style.flexGrow = 1f;
            body.style.flexShrink = 1f;
            var title = Kk.Text(tx.Title, 12f, KkFont.Body,
                null, TextAnchor.MiddleRight);
            title.style.height = 17f;
            title.style.width = 300f;
            Kk.Fit(title, 8f);
            body.Add(title);
            body.Add(Kk.Text(WalletLedger.Stamp(tx.At, now),
                10f, KkFont.BodyBold, KkColors.TextSecondary, TextAnchor.MiddleRight));
            row.Add(body);

            var amount = StoreUi.ReadingRow(0f);
            amount.Add(KkUi.Icon(tx.Currency == Currency.Gems ? "gem" : "gold", 14f));
            amount.Add(KkUi.Gap(4f, 0f));
            amount.Add(StoreUi.Ltr(StoreFormat.Signed(tx.Amount), 14f, KkFont.BodyBold,
                tx.Amount >= 0 ? KkColors.StateSuccess : KkColors.StateDanger));
            row.Add(amount);
            return row;
        }

        /// <summary>
        /// Built like TxRow but 48 high and with a localized label in place of the title, stamp and
        /// amount.
        /// </summary>
        private static VisualElement EarnRow(string key, string icon)
        {
            var row = Kk.Solid(KkColors.Faint(0.04f), 12f, null, 1f);
            row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.height = 48f;
            row.style.marginBottom = 6f;
            StoreUi.Pad(row, 10f, 0f);

            var chip = Kk.Solid(KkColors.GlassFillStrong, 9f,
                KkColors.GlassStroke, 1f);
            chip.style.width = 28f;
            chip.style.height = 28f;
            chip.style.alignItems = Align.Center;
            chip.style.justifyContent = Justify.Center;
            chip.Add(KkUi.Icon(icon, 16f));
            row.Add(chip);
            row.Add(KkUi.Gap(10f, 0f));
            row.Add(Kk.Text(Loc.Tr(key), 13f, KkFont.BodyBold, null, TextAnchor.MiddleRight));
            return row;
        }
    }
}
