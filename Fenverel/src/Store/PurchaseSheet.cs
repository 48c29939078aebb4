/*
 * Runs a single purchase as one card whose body is swapped in place. The constructor takes the
 * product and wallet chips, and Build draws either the confirmation or, when startSuccess is set,
 * the success view. Confirm holds the chips, awaits StoreService.Buy, and either restores the
 * buttons and reports the failure, or fades the content out and rebuilds it as success before
 * Celebrate. Celebrate runs once, sends coins toward the chips when asked to fly, and releases the
 * chips. OnClose sets _closed so that late awaits and tween callbacks do nothing, releases the
 * chips and invokes the finished callback.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell;
using Fenverel.Shell.Data;
using Fenverel.Table;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

// Buying a pack, from "are you sure?" to the thing arriving. The confirmation names the charge and what the balance reads after it; the button breathes while the payment runs, and cancelling returns exactly what was on screen. Success replaces the card's body with a check that settles, a line that says what it bought, and Continue — the chips then fly in from the purchase as the payment lands, which is the reward made literal rather than a number quietly rising.

namespace Fenverel.Store
{
    public sealed class PurchaseSheet : Sheet
    {
        /// <summary>
        /// Card size and its top-left corner in panel coordinates. The horizontal centre is 232 +
        /// 380/2 = 422, which Celebrate uses as the point coins fly from.
        /// </summary>
        const float W = 380f, H = 262f;
        const float X = 232f, Y = 69f;

        readonly StoreProduct _product; readonly StoreWalletChips _chips; readonly bool _startSuccess;
        readonly Action _finished;
        VisualElement _card, _content;
        KkButton _ok, _cancel;
        /// <summary>
        /// _working is true while Buy is awaited, _closed is set once in OnClose, and _celebrated
        /// makes Celebrate run at most once.
        /// </summary>
        bool _working, _closed, _celebrated;
        VisualElement _check, _checkGlow;
        /// <summary>
        /// Tweens kept by Loop; only those still alive when handed over are added.
        /// </summary>
        readonly List<Tween> _loops = new List<Tween>();
        /// <summary>
        /// (x, y, s) triples in panel coordinates passed to StoreFx.Sparkles.
        /// </summary>
        static readonly (float x, float y, float s)[] SparkleSpots =
        {
            (230, 70, 22), (600, 90, 16), (260, 300, 14), (580, 290, 22),
        };

        public PurchaseSheet(StoreProduct product, StoreWalletChips chips, Action finished = null,
            bool startSuccess = false)
        {
            _product = product; _chips = chips; _finished = finished; _startSuccess = startSuccess;
        }

        /// <summary>
        /// The sheet reports it cannot be dismissed while the payment is in flight.
        /// </summary>
        public override bool Dismissible => !_working;

        protected override void Build()
        {
            Panel.Add(Kk.Shadow(X, Y, W, H, 26f, 20f, 0.6f));
            _card = Kk.Solid(KkColors.BgSurface, 24f, KkColors.GlassStroke).Abs(X, Y, W, H);
            _card.pickingMode = PickingMode.Position;
            Panel.Add(_card);

            _content = Kk.Box("content").Fill();
            StoreUi.Pad(_content, 26f, 20f);
            _content.style.alignItems = Align.Center;
            _content.style.justifyContent = Justify.Center;
            _card.Add(_content);
            // _content fills the card, so either view centres itself inside the same 380x262 box.
            if (_startSuccess) BuildSuccess(); else BuildConfirm();
        }

        protected override void OnEnter()
        {
            base.OnEnter();
            // When the sheet opens straight into success, Celebrate(fly: false) plays the effects,
            // releases the chips and skips the coin flight.
            if (_startSuccess) Celebrate(fly: false);
        }

        protected override void OnClose()
        {
            _closed = true;
            // This release pairs with the Hold in Confirm, so closing mid-payment does not leave
            // the chips held.
            _chips?.Release();
            _finished?.Invoke();
        }

        // --- the question -------------------------------------------------------

        void BuildConfirm()
        {
            var title = Kk.Text(Loc.Tr("store.confirm.title"), 26f, KkFont.Title, KkColors.TextPrimary);
            title.style.height = 32f; title.style.width = W - 52f;
            Kk.Fit(title, 14f);
            _content.Add(title);
            _content.Add(KkUi.Gap(0f, 12f));

            // Every figure is the one the receipt will print — the same rounding the same
            // payment settles at — so this table and the card an hour later cannot disagree.
            var plan = PurchasePlan.For(_product);
            var box = Kk.Solid(KkColors.GlassFill, 16f, KkColors.GlassStroke);
            box.style.width = W - 52f;
            StoreUi.Pad(box, 14f, 10f);
            box.Add(Row("store.confirm.item", Value(_product.Name, KkColors.TextPrimary)));
            box.Add(KkUi.Gap(0f, 6f));
            // Gem-priced products show the gem charge and the gem balance afterwards. Other
            // products show a refreshing real-money price and the plan's headline currency
            // balance.
            if (_product.PaysInGems)
            {
                var gemPrice = StoreService.GemPrice(_product);
                var charged = OfferPriceUi.Amount(gemPrice, 14f, 14f, KkColors.TextPrimary);
                charged.name = "confirm-price";
                box.Add(Row("store.confirm.price", charged));
                box.Add(KkUi.Gap(0f, 6f));
                // The balance is clamped at zero. With 50 gems and a charge of 80 it reads 0, not
                // -30.
                box.Add(Row("store.confirm.after",
                    Amount(Math.Max(0L, WalletStore.Gems - gemPrice.Charged), Currency.Gems,
                        KkColors.Gold300)));
            }
            else
            {
                var chargedAt = _product;
                // A second listing can settle faster than the store lets you decide, and the
                // figure off a closure this opening captured is the first listing forever after.
                box.Add(Row("store.confirm.price",
                    StoreUi.LivePrice(Value(StoreFormat.Price(_product), KkColors.TextPrimary),
                        () => StoreFormat.Price(chargedAt))));
                box.Add(KkUi.Gap(0f, 6f));
                var headline = plan.HeadlineCurrency;
                box.Add(Row("store.confirm.after",
                    Amount(plan.BalanceAfter(headline), headline, KkColors.Gold300)));
            }
            _content.Add(box);
            _content.Add(KkUi.Gap(0f, 12f));

            var row = StoreUi.ReadingRow();
            _ok = new KkButton(Loc.Tr("store.confirm.ok"), Confirm, width: 120f);
            _cancel = new KkButton(Loc.Tr("store.confirm.cancel"), () => Close(), ButtonStyle.Ghost,
                width: 120f, cue: Cue.UiBack);
            row.Add(_ok);
            row.Add(KkUi.Gap(10f, 0f));
            row.Add(_cancel);
            _content.Add(row);

            // The demo caption appears only for simulated real-money purchases, and never on the
            // desktop player.
            if (StoreConfig.DemoPurchases && !_product.PaysInGems && !StoreConfig.DesktopPlayer)
            {
                _content.Add(KkUi.Gap(0f, 10f));
                var caption = Kk.Text(Loc.Tr("store.confirm.demo"), 10f, KkFont.Body,
                    KkColors.TextSecondary);
                caption.style.width = W - 52f;
                Kk.Fit(caption, 7f);
                _content.Add(caption);
            }
        }

        /// <summary>
        /// A label on the left and a right-aligned value, pushed apart by SpaceBetween across the
        /// 14px-padded box.
        /// </summary>
        static VisualElement Row(string labelKey, VisualElement value)
        {
            var row = StoreUi.ReadingRow(20f);
            row.style.justifyContent = Justify.SpaceBetween;
            row.Add(Kk.Text(Loc.Tr(labelKey), 12f, KkFont.BodyBold, KkColors.TextSecondary,
                TextAnchor.MiddleRight));
            row.Add(value);
            return row;
        }

        static VisualElement Value(string text, Color color)
        {
            var l = Kk.Text(text, 14f, KkFont.Body, color, TextAnchor.MiddleRight);
            // Long product names are capped at 200px wide and may shrink as small as 9pt to fit.
            l.style.maxWidth = 200f;
            Kk.Fit(l, 9f);
            return l;
        }

        static VisualElement Amount(long value, Currency c, Color color)
        {
            var row = StoreUi.ReadingRow();
            // Anything that is not gems uses the gold icon.
            row.Add(KkUi.Icon(c == Currency.Gems ? "gem" : "gold", 14f));
            row.Add(KkUi.Gap(4f));
            row.Add(StoreUi.Ltr(StoreFormat.Amount(value), 14f, KkFont.Body, color));
            return row;
        }

        // --- the transaction ----------------------------------------------------

        async void Confirm()
        {
            // Both the _working flag and the disabled buttons stop a second tap from starting a
            // second Buy.
            if (_working) return;
            _working = true;
            _ok.Enabled = false; _cancel.Enabled = false;
            // The button breathes while the payment runs.
            Loop(KkMotion.Breathe(_ok, 0.04f, 0.9f));
            // The chips stay ahead of the number until the money has actually arrived.
            _chips?.Hold();

            PurchaseOutcome result;
            // Any exception from Buy becomes Unavailable. That value has no case of its own below,
            // so it shows the generic failure toast.
            try { result = await StoreService.Buy(_product); }
            catch (Exception e) { Debug.LogWarning($"[Store] purchase: {e.Message}"); result = PurchaseOutcome.Unavailable; }
            _working = false;
            // If the sheet closed during the await, OnClose has already released the chips, so
            // nothing more is touched.
            if (_closed) return;

            if (result != PurchaseOutcome.Done)
            {
                _chips?.Release();
                // Stopping the breathing can leave the button part-way scaled, so the scale is
                // reset to 1.
                Tween.StopAll(_ok);
                _ok.style.scale = new Scale(Vector2.one);
                _ok.Enabled = true; _cancel.Enabled = true;
                // A user cancel is silent. Pending only shows a toast, without the deny cue or the
                // shake.
                if (result == PurchaseOutcome.Cancelled) return;
                if (result == PurchaseOutcome.Pending)
                {
                    KkToast.Show(Panel, Loc.Tr("store.iap.pending"), W - 50f);
                    return;
                }
                Feedback.Play(Cue.Blocked);
                KkMotion.Shake(_card);
                // Running short of currency closes the sheet and opens the diamonds store instead
                // of showing a toast.
                if (result == PurchaseOutcome.Insufficient)
                {
                    Close();
                    Router.Push(StoreRoutes.Diamonds());
                    return;
                }
                KkToast.Show(Panel, Loc.Tr(result switch
                {
                    PurchaseOutcome.DesktopOnly => "store.iap.desktop",
                    PurchaseOutcome.SignInRequired => "store.iap.sign_in",
                    PurchaseOutcome.DemoDisabled => "subscriptions.disabled",
                    PurchaseOutcome.AlreadyOwned => "store.iap.already_owned",
                    PurchaseOutcome.OtherAccount => "store.iap.other_account",
                    PurchaseOutcome.Unreachable => "subscriptions.unreachable",
                    PurchaseOutcome.Offline => StoreConfig.DemoPurchases
                        ? "subscriptions.unreachable" : "store.iap.offline",
                    _ => "subscriptions.failed",
                }), W - 50f);
                return;
            }

            // The question becomes the answer: the content fades, then the success lands
            // where the details were.
            KkMotion.StopTree(_content);
            // Fades opacity from 1 to 0 over 0.14s. Only then is the content cleared, restored to
            // opacity 1, rebuilt as success and celebrated with flying coins. The _closed check
            // skips this if the sheet closed during the fade.
            Tween.Custom(_content, 1f, 0f, 0.14f, (e, v) => e.style.opacity = v,
                ease: Ease.InQuad)
                .OnComplete(_content, c =>
                {
                    if (_closed) return;
                    c.Clear();
                    c.style.opacity = 1f;
                    BuildSuccess();
                    Celebrate(fly: true);
                });
        }

        /// <summary>
        /// Skipping dead tweens keeps _loops to motion that can still be running.
        /// </summary>
        void Loop(Tween t) { if (t.isAlive) _loops.Add(t); }

        void BuildSuccess()
        {
            var check = Kk.Box("check");
            check.style.width = 64f; check.style.height = 64f; check.style.flexShrink = 0f;
            _checkGlow = KkUi.Glow(KkColors.WithAlpha(KkColors.StateSuccess, 0.7f));
            // The glow extends 24px past each side of the 64px check, giving 64 + 48 = 112.
            _checkGlow.Abs(-24f, -24f, 112f, 112f);
            check.Add(_checkGlow);
            var mark = Kk.Solid(KkColors.StateSuccess, 32f).Fill();
            mark.style.alignItems = Align.Center; mark.style.justifyContent = Justify.Center;
            mark.Add(KkUi.Icon("check_white", 34f));
            check.Add(mark);
            _check = check;
            _content.Add(check);
            _content.Add(KkUi.Gap(0f, 10f));

            var title = Kk.Text(Loc.Tr("store.success.title"), 34f, KkFont.Title, KkColors.TextPrimary);
            title.style.height = 40f; title.style.width = W - 52f;
            Kk.Fit(title, 16f);
            _content.Add(title);
            _content.Add(KkUi.Gap(0f, 6f));
            // Items get an owned-item line from the key "store.item.<Id>.owned" and an Equip
            // button beside a ghost Continue. Packs get a gradient Continue and a line naming the
            // pack.
            var isItem = _product.Kind == ProductKind.Item;
            var body = Kk.Text(isItem ? Loc.Tr("store.item." + _product.Id + ".owned")
                : Loc.Tr("store.success.pack", _product.Name), 14f, KkFont.BodyMedium, KkColors.TextSecondary,
                TextAnchor.MiddleCenter, wrap: true);
            body.style.width = W - 52f;
            _content.Add(body);
            _content.Add(KkUi.Gap(0f, 14f));

            var done = new KkButton(Loc.Tr("store.success.continue"), () => Close(),
                isItem ? ButtonStyle.Ghost : ButtonStyle.Primary, width: 150f, cue: Cue.Confirm);
            if (isItem)
            {
                // Owning is half of the feature; equipping it is the other half and the one a
                // button should make one tap away rather than sending you looking for.
                var row = StoreUi.ReadingRow();
                row.Add(new KkButton(Loc.Tr("store.success.equip"), () =>
                {
                    // Equips the first item id if the product has any, and closes either way.
                    if (_product.ItemIds.Length > 0) FramesStore.Equip(_product.ItemIds[0]);
                    Close();
                }, width: 120f));
                row.Add(KkUi.Gap(10f, 0f));
                row.Add(done);
                _content.Add(row);
            }
            else
            {
                _content.Add(done);
            }
            var rise = 0;
            // Every child except the check rises in order, including the gaps, with delays of
            // 0.18s, 0.25s, 0.32s and so on, while the check pops at once.
            foreach (var step in _content.Children())
                if (step != check) KkMotion.Rise(step, 0.18f + 0.07f * rise++, 14f, 0.34f);
            KkMotion.Pop(check, 0f, 0.3f, 0.6f);
            Loop(done.Shimmer(2.8f, 1.2f));
        }

        void Celebrate(bool fly)
        {
            // Both the startSuccess path and the post-fade path call Celebrate, so this guard
            // keeps the effects from stacking.
            if (_celebrated) return;
            _celebrated = true;
            Feedback.Play(Cue.RoundWin);
            Loop(KkMotion.Glow(_checkGlow, 0.5f, 1f, 0.12f, 1.8f));
            StoreFx.Sparkles(Panel, SparkleSpots);
            var j = 0;
            // Sparkles are found by the name "sparkle" among the panel's children. Each gets a
            // period and delay offset by its index: the first 1.6s and 0s, the second 1.8s and
            // 0.25s.
            foreach (var m in Panel.Children())
                if (m.name == "sparkle") Loop(KkMotion.Twinkle(m, 1.6f + 0.2f * j, 0.25f * j++));
            UiConfetti.Burst(Panel, 70);

            // Without a flight or without chips there is nothing to land, so any hold is released
            // right away.
            if (!fly || _chips == null) { _chips?.Release(); return; }
            var plan = PurchasePlan.For(_product);
            // Coins start near the top of the card, at (422, 117).
            var origin = new Vector2(X + W / 2f, Y + 48f);
            int flights = 0;
            // Each burst is given Settled as its onEach callback. Each call decrements flights,
            // and once the count is no longer positive the chips are released and each balance the
            // product pays into is bumped.
            void Settled()
            {
                if (--flights > 0) return;
                _chips.Release();
                // Whatever is still short when the last coin lands keeps the seam honest.
                if (_product.TotalGems > 0) _chips.Gems.Bump();
                if (_product.Coins > 0) _chips.Coins.Bump();
            }
            // A burst is started only for a currency the plan gains: 14 gems with 0.25, and 12
            // gold with 0.4.
            if (plan.Gained(Currency.Gems) > 0)
            {
                flights++;
                StoreFx.Burst(Panel, origin, Centre(_chips.Gems.IconElement), "gem", 14, 0.25f,
                    landed: Settled);
            }
            if (plan.Gained(Currency.Coins) > 0)
            {
                flights++;
                StoreFx.Burst(Panel, origin, Centre(_chips.Coins.IconElement), "gold", 12, 0.4f,
                    landed: Settled);
            }
            // A balance the pack did not move must not be left holding its wink forever.
            if (flights == 0) _chips.Release();
        }

        Vector2 Centre(VisualElement e)
        {
            var r = KkUi.RectIn(e, Panel);
            // An element with zero laid-out width has no usable rect, so the fixed point (120, 30)
            // is used instead.
            return r.width > 0f ? r.center : new Vector2(120f, 30f);
        }
    }
}
