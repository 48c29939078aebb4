/*
 * Builds three theme shop screens that share state through ThemesStore. PurchaseConfirmSheet reads
 * the store's offer and the wallet to show the charge, then awaits ThemesStore.Purchase and raises
 * Purchased with the equip toggle. EquippedCelebrationSheet lays its content over the theme's
 * photo in Build, animates it in OnEnter, and can close itself and push a quick table for the
 * theme's game. ThemeTrial pushes a one-round table with a banner on top. When that round ends it
 * records the trial round and may overlay the retention offer. Both trial buy paths leave the
 * theme id in ThemesStore.ConfirmRequest and pop the table route.
 */
using System;
using Fenverel.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.Platform;
using Fenverel.Core.UI;
using Fenverel.Shell.Data;
using Fenverel.Store;
using Fenverel.Table;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Themes
{
    /// <summary>
    /// The purchase confirmation. Title, price, wallet balance after the charge, and what the
    /// purchase includes. The equip toggle defaults on, and Confirm shimmers once on appear.
    /// </summary>
    public sealed class PurchaseConfirmSheet : Sheet
    {
        readonly ThemeDef _def;
        readonly ThemeGame _game;
        /// <summary>
        /// Set while a purchase is awaited, so a second tap on Confirm returns early instead of
        /// starting another purchase.
        /// </summary>
        bool _busy;
        /// <summary>
        /// Kept so OnEnter can shimmer it and Confirm can disable, re-enable and shake it.
        /// </summary>
        KkButton _ok;

        /// <summary>The purchase landed; <paramref name="equip"/> carries the equip toggle.</summary>
        public event Action<bool> Purchased;

        /// <summary>The equip toggle's state; on by default.</summary>
        bool _equipNow = true;

        public PurchaseConfirmSheet(ThemeDef def, ThemeGame game)
        {
            _def = def;
            // The game is passed through ThemeGames.Slot once here, and that result is the value
            // later handed to ThemesStore.Purchase.
            _game = ThemeGames.Slot(game);
        }

        protected override float ScrimAlpha => 0.66f;

        protected override void Build()
        {
            var card = ThemeUi.ModalCard(Panel, 222, 50, 400, 290);

            string name = Loc.Tr(_def.NameKey);
            // The charged price can differ from the catalogue price: a trial offer or a founders' price.
            OfferPrice offer = ThemesStore.OfferOf(_def.Id);
            // Every displayed amount and the balance math use the charged price, not
            // _def.PriceGems.
            int price = offer.Charged;
            // Founders is read from the catalogue gem price, independent of the store offer.
            bool founders = OfferPrices.Gems(_def.Id, _def.PriceGems).Discounted;
            // A discounted offer counts as a trial offer only when it is not a founders' price. So
            // a founders' discount never shows the after-trial tag, even though offer.Discounted
            // is also true.
            bool trialOffer = offer.Discounted && !founders;

            var title = Kk.Text(Loc.Tr("themes.confirm_title", name), 26, KkFont.Title, KkColors.TextPrimary);
            title.style.height = 34;
            Kk.Fit(title);
            card.Add(title);
            card.Add(KkUi.Gap(0, 10));

            var rows = Kk.Glass(14, 0.55f);
            rows.style.paddingLeft = 14; rows.style.paddingRight = 14;
            rows.style.paddingTop = 10; rows.style.paddingBottom = 10;

            // A trial offer tags the price row.
            var priceValue = KkUi.Row(align: Align.Center);
            if (trialOffer)
            {
                priceValue.Add(Kk.Text(Loc.Tr("themes.row_after_trial"), 10, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleRight));
                priceValue.Add(KkUi.Gap(4, 0));
            }
            // Named so the price element can be found with a Q("confirm-price") query.
            priceValue.name = "confirm-price";
            // A founders' price strikes the whole amount.
            priceValue.Add(founders ? OfferPriceUi.Amount(offer, 16, 14, KkColors.Gold300, badge: true) : ThemeUi.Amount(price, 16, 14, KkColors.Gold300));
            rows.Add(DetailRow(Loc.Tr("themes.row_price"), priceValue));
            rows.Add(KkUi.Gap(0, 8));

            long balance = WalletStore.Gems;
            // Balance after the charge, then the current balance.
            var afterValue = KkUi.Row(align: Align.Center);
            // Clamped at zero so an unaffordable charge never shows a negative balance: with 150
            // gems and a price of 300 this shows 0, not -150. The sheet still lets Confirm run,
            // and the store answers with InsufficientGems.
            var afterCoins = Kk.Text(Loc.Number(Math.Max(0, balance - price)), 14, KkFont.Body, KkColors.TextPrimary, TextAnchor.MiddleRight);
            // Forced left-to-right so the digits keep their order under a right-to-left locale.
            afterCoins.languageDirection = LanguageDirection.LTR;
            afterValue.Add(afterCoins);
            afterValue.Add(KkUi.Gap(4, 0));
            afterValue.Add(Kk.Text("←", 14, KkFont.Title, KkColors.TextSecondary, TextAnchor.MiddleRight));
            afterValue.Add(KkUi.Gap(4, 0));
            afterValue.Add(ThemeUi.Amount((int)balance, 16, 14, KkColors.TextSecondary));
            rows.Add(DetailRow(Loc.Tr("themes.row_balance"), afterValue));
            rows.Add(KkUi.Gap(0, 8));

            // Starts empty, so a theme with no includes shows an empty value next to the label.
            string includes = "";
            for (int i = 0; i < _def.Includes.Length; i++)
            {
                // Items are joined with a middle dot. Stickers use a shorter label key, and every
                // other include uses the key ThemePreviewScreen.IncludeKey gives it.
                includes += (i > 0 ? " · " : "")
                    + (_def.Includes[i] == ThemeInclude.Sticker ? Loc.Tr("themes.include_sticker_short") : Loc.Tr(ThemePreviewScreen.IncludeKey(_def.Includes[i])));
            }
            var incl = Kk.Text(includes, 12, KkFont.Body, KkColors.TextPrimary, TextAnchor.MiddleRight);
            incl.style.maxWidth = 240;
            Kk.Fit(incl, 8);
            rows.Add(DetailRow(Loc.Tr("themes.row_includes"), incl));
            card.Add(rows);

            card.Add(KkUi.Gap(0, 10));
            // The switch writes straight into _equipNow, which Confirm reads when the purchase
            // starts and again when raising Purchased.
            var equip = new KkSwitch(_equipNow, v => _equipNow = v);
            card.Add(DetailRow(Loc.Tr("themes.equip_after"), equip, 13, KkColors.TextPrimary));
            card.Add(KkUi.Gap(0, 10));

            // Cancel closes without touching the store or raising Purchased.
            var cancel = new KkButton(Loc.Tr("themes.cancel"), () => Close(false), ButtonStyle.Ghost, 179, 40, 14, 13, KkFont.Body, Cue.UiBack);
            _ok = new KkButton(Loc.Tr("themes.confirm_buy"), Confirm, ButtonStyle.Primary, 179, 40, 14, 13, KkFont.Body, Cue.Confirm);
            card.Add(ThemeUi.Pair(cancel, _ok));
            card.Add(KkUi.Gap(0, 10));
            card.Add(Kk.Text(Loc.Tr("themes.final_note"), 10, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleCenter));
        }

        /// <summary>A value and its label on one row, spread to both edges.</summary>
        static VisualElement DetailRow(string label, VisualElement value, float size = 12, Color? color = null)
        {
            var row = KkUi.Row(align: Align.Center);
            row.style.justifyContent = Justify.SpaceBetween;
            // The value is added before the label, so with SpaceBetween the value sits at the left
            // edge and the label at the right. Sizes above 12 switch the label from the body font
            // to the label font.
            row.Add(value);
            row.Add(Kk.Text(label, size, size > 12 ? KkFont.Body : KkFont.Body, color ?? KkColors.TextSecondary, TextAnchor.MiddleRight));
            return row;
        }

        protected override void OnEnter()
        {
            base.OnEnter();
            // Runs on every entry, after the base sheet's own enter handling.
            _ok.Shimmer(2.6f, 0.5f);
        }

        async void Confirm()
        {
            // Only one purchase may be in flight per sheet.
            if (_busy) return;
            _busy = true;
            _ok.Enabled = false;
            var outcome = await ThemesStore.Purchase(_def.Id, _equipNow, _game);
            // The button is re-enabled before the outcome is handled, so on the outcomes that keep
            // the sheet open the user can tap again.
            _busy = false;
            _ok.Enabled = true;
            switch (outcome)
            {
                case PurchaseOutcome.Purchased:
                    Feedback.Play(Cue.Reward);
                    // The sheet closes before Purchased fires, so listeners act after it is gone;
                    // they get the toggle state the purchase was made with.
                    Close(false);
                    Purchased?.Invoke(_equipNow);
                    break;
                // On insufficient gems the sheet stays open and the gem store is opened on top of
                // it.
                case PurchaseOutcome.InsufficientGems:
                    Feedback.Play(Cue.Blocked);
                    KkMotion.Shake(_ok);
                    ThemesRoutes.OpenStore();
                    break;
                // On offline the sheet stays open and only a toast explains, so a retry is one tap
                // away.
                case PurchaseOutcome.Offline:
                    KkMotion.Shake(_ok);
                    KkToast.Show(Panel, Loc.Tr("music.error_offline"));
                    break;
                // Any other outcome closes quietly and never raises Purchased.
                default:
                    Close(false);
                    break;
            }
        }
    }

    /// <summary>
    /// The equip celebration and its one-shot visual effect.
    /// </summary>
    public sealed class EquippedCelebrationSheet : Sheet
    {
        readonly ThemeDef _def;
        readonly ThemeGame _game;
        VisualElement _glow, _check, _block;
        KkButton _play, _shareButton;
        /// <summary>
        /// Fixed at fourteen slots. Build fills every slot and OnEnter animates every slot, so
        /// OnEnter depends on Build having run first.
        /// </summary>
        readonly VisualElement[] _sparkles = new VisualElement[14];

        public EquippedCelebrationSheet(ThemeDef def, ThemeGame game)
        {
            _def = def;
            _game = ThemeGames.Slot(game);
        }

        // The photo carries the moment; the sheet draws its own scrim.
        protected override float ScrimAlpha => 0f;

        protected override void Build()
        {
            // The backdrop is the theme itself, so the shopper sees the game they just bought into.
            var photo = ThemeUi.Photo(_def.Photo);
            Kk.Fill(photo);
            Panel.Add(photo);
            var scrim = Kk.Fill(Kk.Box("dim"));
            scrim.style.backgroundColor = ThemeUi.CelebrationScrim;
            Panel.Add(scrim);

            _glow = KkUi.Glow(KkColors.WithAlpha(KkColors.Gold300, 0.35f));
            Kk.Abs(_glow, 102, -125, 640, 640);
            Panel.Add(_glow);

            // Sparkles scattered the same way each time for a given theme.
            var rng = new System.Random(_def.Id.GetHashCode());
            for (int i = 0; i < _sparkles.Length; i++)
            {
                var sp = KkUi.Icon("sparkle", 10 + (float)rng.NextDouble() * 14);
                Kk.At(sp, 40 + (float)rng.NextDouble() * 760, 20 + (float)rng.NextDouble() * 340);
                Panel.Add(sp);
                _sparkles[i] = sp;
            }

            Panel.Add(ThemeUi.NavyBack(58, 110, 1.15f, -18));
            Panel.Add(ThemeUi.NavyBack(724, 118, 1.15f, 16));

            _block = KkUi.Column(Align.Center);
            Kk.Abs(_block, 182, 97, 480, 260);
            _check = KkUi.Icon("check_large", 60);
            _block.Add(_check);
            _block.Add(KkUi.Gap(0, 10));
            var title = ThemeUi.Text(Loc.Tr("themes.equipped_title"), 34, KkFont.Title, KkColors.TextPrimary, true);
            _block.Add(title);
            _block.Add(KkUi.Gap(0, 10));
            var body = ThemeUi.Text(Loc.Tr("themes.equipped_body", Loc.Tr(_def.NameKey)), 16, KkFont.Body, KkColors.TextPrimary, true);
            body.style.whiteSpace = WhiteSpace.Normal;
            body.style.maxWidth = 480;
            _block.Add(body);
            _block.Add(KkUi.Gap(0, 10));
            _block.Add(ThemeUi.Pill(null, 10, 4, 6,
                ThemeUi.Text(Loc.Tr("themes.entry_effect"), 11, KkFont.Mono, KkColors.Gold300),
                KkUi.Icon("sparkle", 16)));
            _block.Add(KkUi.Gap(0, 10));
            _shareButton = new KkButton(Loc.Tr("themes.share"), Share, ButtonStyle.Secondary, 156, 40, 14, 13, KkFont.Body, Cue.UiTap);
            _play = new KkButton(Loc.Tr("themes.play_now"), Play, ButtonStyle.Primary, 156, 40, 14, 13, KkFont.Body, Cue.UiTap);
            _block.Add(ThemeUi.Pair(_shareButton, _play));
            // The block picks by position, so taps on it or its buttons target them and fall
            // outside the dismiss check below.
            _block.pickingMode = PickingMode.Position;
            Panel.Add(_block);

            // Tapping the backdrop dismisses.
            Panel.pickingMode = PickingMode.Position;
            Panel.RegisterCallback<PointerUpEvent>(e =>
            {
                // Only taps whose target is the bare panel, the dim layer or the photo close the
                // sheet. Taps on sparkles, the glow or the content block do nothing here.
                if (e.target == Panel || e.target == scrim || e.target == photo) Close(false);
            });
        }

        protected override void OnEnter()
        {
            // The sheet fades in as soon as it is active (the celebration is a beat, not a wait).
            Feedback.Play(Cue.Confirm);
            // The panel fades from 0 to 1 over 0.36s, while the glow, check, block and sparkles
            // run their own tweens in parallel.
            KkMotion.Opacity(Panel, 0, 1, 0.36f);
            KkMotion.Glow(_glow, 0.6f, 1f, 0.06f);
            KkMotion.Pop(_check, 0.2f, 0.3f, 0.6f);
            KkMotion.Rise(_block, 0.16f, 14f, 0.6f);
            for (int i = 0; i < _sparkles.Length; i++)
                KkMotion.Twinkle(_sparkles[i], 1.4f + ((i % 5) * 0.3f), i * 0.13f);
            _play.Shimmer(2.6f, 0.9f);
        }

        /// <summary>Shares a line naming the theme, or copies it where sharing is unavailable.</summary>
        void Share()
        {
            // The copied-confirmation text reuses the profile.player_id_copied key.
            NativeShare.TextOrCopy(Loc.Tr("themes.share_text", Loc.Tr(_def.NameKey)), _shareButton, Panel,
                Loc.Tr("profile.player_id_copied"));
        }

        void Play()
        {
            // Close, then start a quick table in the theme's game.
            Close(false);
            // Bint themes open a four-seat Bint quick play against easy bots. All other themes
            // open a four-player competitive quick play.
            App.FenverelApp.Instance.Router.Push(_game == ThemeGame.Bint
                ? Fenverel.Bint.BintRoutes.QuickPlay(4, Domain.BotLevel.Easy, null)
                : AppRoutes.QuickPlay(seats: 4, level: (int)Domain.BotLevel.Easy, rounds: 5, mode: Domain.Pairs.TableMode.Solo));
        }
    }

    /// <summary>
    /// The one-round trial: a table for one dealt round with a banner on top; when the round
    /// ends, the retention offer shows.
    /// </summary>
    public static class ThemeTrial
    {
        public static void Open(Router router, ThemeDef def)
        {
            // Rounds = 1 makes the trial exactly one dealt round against easy bots.
            var args = new TableArgs { Level = Domain.BotLevel.Easy, Rounds = 1 };
            // Captured by the round-end handler and assigned only after the screen is pushed. If a
            // round ended while it was still null, the offer would be skipped.
            VisualElement root = null;
            args.Script = (ctrl, board) =>
            {
                ctrl.RoundEnded += _ =>
                {
                    // The trial round is recorded whether or not the offer can be shown.
                    ThemesStore.FinishTrialRound();
                    if (root != null) ShowOffer(root, def);
                };
            };
            var screen = AppRoutes.Table(args);
            // Pushed before reading screen.Root, so the banner is added to the screen the router
            // now shows.
            router.Push(screen);
            root = screen.Root;
            // Added last, so the banner draws above the table content.
            root.Add(Banner(def));
        }

        static VisualElement Banner(ThemeDef def)
        {
            var progress = ThemesStore.Progress;
            // Which trial round this one is.
            int roundNo = 1 - progress.TrialRoundsLeft + 1;

            var row = KkUi.Row(align: Align.Center);
            row.name = "trial-banner";
            row.style.position = Position.Absolute;
            row.style.top = 10;
            row.style.left = 0;
            row.style.right = 0;
            row.style.justifyContent = Justify.Center;
            // The full-width row ignores picks so taps beside the capsule reach the table, while
            // the buy pill keeps its own tap.
            row.pickingMode = PickingMode.Ignore;
            var capsule = KkUi.Row(align: Align.Center);
            capsule.style.backgroundColor = KkColors.GlassDark;
            // A radius far above the capsule's height rounds both ends into a pill.
            Kk.Radius(capsule, 999);
            Kk.Border(capsule, KkColors.Gold500, 1);
            capsule.style.paddingLeft = capsule.style.paddingRight = 6;
            capsule.style.paddingTop = capsule.style.paddingBottom = 4;
            var buyPill = ThemeUi.Pill(KkColors.Coral, 10, 4, 4,
                ThemeUi.Text(Loc.Number(ThemesStore.PriceFor(def.Id)), 11, KkFont.Mono, KkColors.TextPrimary),
                KkUi.Icon("gem", 14),
                ThemeUi.Text(Loc.Tr("themes.trial_buy"), 11, KkFont.Mono, KkColors.TextPrimary));
            // Leaves the theme id in ConfirmRequest and pops the table, ending the trial early.
            Kk.Tap(buyPill, () => { ThemesStore.ConfirmRequest = def.Id; FenverelApp.Instance.Router.Pop(); });
            capsule.Add(buyPill);
            capsule.Add(KkUi.Gap(8, 0));
            // Formatted with the computed round number and a total of one.
            capsule.Add(ThemeUi.Text(Loc.Tr("themes.trial_banner", roundNo, 1), 13, KkFont.Body, KkColors.TextPrimary));
            capsule.Add(KkUi.Gap(8, 0));
            var spark = KkUi.Icon("sparkle", 18);
            capsule.Add(spark);
            row.Add(capsule);

            KkMotion.Drop(capsule, 0.6f);
            KkMotion.Pop(spark, 0.9f, 0.4f, 0.5f);
            return row;
        }

        /// <summary>The retention offer — the trial round's outcome, decided once.</summary>
        static void ShowOffer(VisualElement root, ThemeDef def)
        {
            // Shown only when the store holds an unseen offer for this same theme. Otherwise
            // nothing appears and the banner stays.
            var offer = ThemesStore.UnseenOffer;
            if (offer == null || offer.ThemeId != def.Id) return;
            // The banner is removed by name so its buy pill no longer overlaps the offer.
            root.Q("trial-banner")?.RemoveFromHierarchy();

            var scrim = Kk.Fill(Kk.Box("retention"));
            scrim.style.backgroundColor = ThemeUi.Scrim;
            // The full-screen scrim takes pointer input, so the table below cannot be touched
            // while the offer is up.
            scrim.pickingMode = PickingMode.Position;
            var card = ThemeUi.ModalCard(scrim, 202, 37, 440, 316);
            var thumb = Kk.Box("thumb");
            thumb.style.height = 104;
            // The clipped 104-high box shows a band of the taller photo, which is shifted up by
            // 42.
            thumb.style.overflow = Overflow.Hidden;
            Kk.Radius(thumb, 14);
            var photo = ThemeUi.Photo(def.Photo);
            Kk.Abs(photo, 0, -42, 408, 188.531f);
            thumb.Add(photo);
            card.Add(thumb);
            card.Add(KkUi.Gap(0, 10));
            var title = Kk.Text(Loc.Tr("themes.retention_title", Loc.Tr(def.NameKey)), 26, KkFont.Title, KkColors.TextPrimary);
            title.style.height = 32;
            Kk.Fit(title);
            card.Add(title);
            card.Add(KkUi.Gap(0, 6));
            var countdown = Kk.Text("", 14, KkFont.Body, KkColors.TextSecondary);
            countdown.style.height = 22;
            Kk.Fit(countdown, 9);
            card.Add(countdown);
            void UpdateCountdown()
                => countdown.text = Loc.Tr("themes.retention_body", ThemeFlow.Countdown(offer.ExpiresAtMillis - ThemesStore.Flow.Now));
            UpdateCountdown();
            // Reruns every second on the countdown element's scheduler.
            countdown.schedule.Execute(UpdateCountdown).Every(1000);
            card.Add(KkUi.Gap(0, 8));
            var cue = KkUi.Row(align: Align.Center);
            cue.style.justifyContent = Justify.Center;
            cue.Add(ThemeUi.Pill(ThemeUi.CoralChipFill, 8, 2, 0,
                ThemeUi.Text(Loc.Tr("themes.retention_off", 10), 11, KkFont.Mono, KkColors.CoralLight)));
            cue.Add(KkUi.Gap(8, 0));
            // The catalogue gem price is shown beside the price ThemesStore.PriceFor returns,
            // which is also the price named on the keep button.
            cue.Add(Kk.Text(Loc.Number(def.PriceGems), 14, KkFont.Body, KkColors.TextSecondary));
            cue.Add(KkUi.Gap(8, 0));
            int price = ThemesStore.PriceFor(def.Id);
            cue.Add(ThemeUi.Amount(price, 22, 22, KkColors.Gold300));
            card.Add(cue);
            card.Add(KkUi.Gap(0, 10));

            var notNow = new KkButton(Loc.Tr("themes.not_now"), () =>
            {
                // Marking the offer shown first means UnseenOffer no longer holds it for a later
                // round end.
                ThemesStore.MarkOfferShown();
                FenverelApp.Instance.Router.Pop();
            }, ButtonStyle.Ghost, 199, 40, 14, 13, KkFont.Body, Cue.UiBack);
            // Does what Not now does, but also leaves the theme id in ConfirmRequest before
            // popping the table.
            void Keep()
            {
                ThemesStore.MarkOfferShown();
                ThemesStore.ConfirmRequest = def.Id;
                FenverelApp.Instance.Router.Pop();
            }
            var keep = new KkButton(Loc.Tr("themes.keep_for", price), Keep, ButtonStyle.Primary, 199, 40, 14, 13, KkFont.Body, Cue.UiTap);
            card.Add(ThemeUi.Pair(notNow, keep));
            card.Add(KkUi.Gap(0, 8));
            card.Add(Kk.Text(Loc.Tr("themes.retention_note"), 10, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleCenter));

            root.Add(scrim);
            Feedback.Play(Cue.BintReveal);
            // The fade waits 1.2s after the round ends, then runs 0.14s.
            KkMotion.Opacity(scrim, 0, 1, 0.14f, 1.2f);
            KkMotion.Pop(card, 1.25f, 0.96f, 0.5f);
            keep.Shimmer(2.6f, 1.8f);
        }
    }
}
