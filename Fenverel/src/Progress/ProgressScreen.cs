/*
 * Base for the progress screens. It adds a header with a back action and, optionally, a gems/coins
 * wallet whose chips open the store. While the screen lives it listens to wallet changes, so a
 * purchase updates the open screen; OnDispose removes that listener before calling the subclass
 * hook.
 */
using Fenverel.Core.UI;
using Fenverel.Shell;
using UnityEngine.UIElements;
using Fenverel.Shell.Data;

namespace Fenverel.Progress {
    /// <summary>A Progress route — header + wallet subscription, so a purchase lands in the open screen.</summary>
    public abstract class ProgressScreen : ShellScreen {

        KkCurrencyChip _gems, _coins;

        protected KkHeader ProgressHeader(string title, bool wallet = true) {
            var h = new KkHeader(title, Back);
            Root.Add(h);
            if (!wallet) return h;

            var wallet2 = Kk.Box("wallet");
            wallet2.style.flexDirection = FlexDirection.Row;
            wallet2.style.alignItems = Align.Center;
            _gems = new KkCurrencyChip(true, () => ProgressRoutes.OpenStore(), false);
            _coins = new KkCurrencyChip(false, () => ProgressRoutes.OpenStore(), false);
            wallet2.Add(_gems);
            wallet2.Add(KkUi.Gap(8f));
            wallet2.Add(_coins);
            h.Trailing.Add(wallet2);

            // Initial values are set without animation. Later changes go through OnWallet and
            // animate.
            _gems.Set(WalletStore.Gems, false);
            _coins.Set(WalletStore.Coins, false);
            WalletStore.Changed += OnWallet;
            return h;
        }

        protected void EnterProgressHeader() {
            EnterHeader(0f);
            // The chips are null when the header was built without a wallet, so the intro is
            // skipped.
            if (_gems == null) return;
            _gems.Intro(WalletStore.Gems, 0.30f);
            _coins.Intro(WalletStore.Coins, 0.35f);
        }

        void OnWallet() {
            if (!Alive || _gems == null) return;
            _gems.Set(WalletStore.Gems, true);
            _coins.Set(WalletStore.Coins, true);
        }

        /// <summary>
        /// Sealed so subclasses cannot skip the unsubscribe; they override OnProgressDispose
        /// instead.
        /// </summary>
        protected sealed override void OnDispose() {
            WalletStore.Changed -= OnWallet;
            OnProgressDispose();
        }

        protected virtual void OnProgressDispose() { }
    }
}
