/*
 * Shows a modal confirmation for buying an emote with coins and leaves the purchase itself to a
 * delegate supplied by the caller. Build lays out the emote, its localized name, the price, the
 * balance after purchase and a cancel/confirm pair. Confirm awaits the delegate and then closes
 * the sheet. A busy flag covers the wait so repeated taps do nothing.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell.Data;
using Fenverel.Themes;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social.Emotes
{
    /// <summary>Purchase confirmation for a coin-priced emote. <c>buy</c> does the IO and reports back.</summary>
    public sealed class EmoteBuySheet : Sheet
    {
        private readonly EmoteDef _def;
        /// <summary>
        /// Awaited by Confirm, which does not read the returned EmoteBuy. Any result handling
        /// therefore has to happen inside the delegate.
        /// </summary>
        private readonly Func<Awaitable<EmoteBuy>> _buy;
        private KkButton _ok;
        /// <summary>
        /// True while a purchase is awaited, so a second tap on confirm returns early instead of
        /// starting another buy.
        /// </summary>
        private bool _busy;

        public EmoteBuySheet(EmoteDef def, Func<Awaitable<EmoteBuy>> buy) { _def = def; _buy = buy; }

        protected override float ScrimAlpha => 0.66f;

        protected override void Build()
        {
            var card = ThemeUi.ModalCard(Panel, 252, 60, 340, 270);
            card.style.alignItems = Align.Center;

            card.Add(EmoteBubble.Still(_def, 76));
            card.Add(KkUi.Gap(0, 8));

            var prompt = Kk.Text(Loc.Tr("emotes.buy_title"), 13, KkFont.RajdhaniMedium, color: KkColors.TextSecondary);
            prompt.style.height = 20;
            card.Add(prompt);

            var name = Kk.Text(Loc.Tr(_def.LabelKey), 20, KkFont.RajdhaniBold, color: KkColors.TextPrimary);
            name.style.height = 30; name.style.width = 300;
            Kk.Fit(name, 11);
            card.Add(name);
            card.Add(KkUi.Gap(0, 6));

            var price = KkUi.Row(0, Align.Center);
            price.Add(ThemeUi.Amount(_def.PriceCoins, 18, 16, KkColors.Gold300, true, 5));
            card.Add(price);
            card.Add(KkUi.Gap(0, 4));

            // Clamped at zero. With 30 coins and a 50-coin price the line shows 0, not -20.
            // WalletStore is read once at build time, so the figure does not change while the
            // sheet is open.
            var after = Kk.Text(Loc.Tr("emotes.balance_after",
                Loc.Number(Math.Max(0, WalletStore.Coins - _def.PriceCoins))), 11, KkFont.RajdhaniMedium,
                color: KkColors.TextSecondary);
            after.style.height = 18;
            card.Add(after);
            card.Add(KkUi.Gap(0, 12));

            var cancel = new KkButton(Loc.Tr("themes.cancel"), () => Close(), ButtonStyle.Ghost, 146, 40, 14, 13,
                KkFont.RajdhaniMedium, Cue.UiBack);
            _ok = new KkButton(Loc.Tr("emotes.confirm"), Confirm, ButtonStyle.Success, 146, 40, 14, 13,
                KkFont.RajdhaniMedium);
            _ok.name = "emote-buy-confirm";
            card.Add(ThemeUi.Pair(cancel, _ok, 8));
        }

        private async void Confirm()
        {
            if (_busy) return;
            // The button stays disabled until the sheet closes. Nothing re-enables it.
            _busy = true; _ok.Enabled = false;
            await _buy();
            _busy = false; Close();
        }
    }
}
