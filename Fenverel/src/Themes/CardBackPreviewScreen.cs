/*
 * Builds a preview screen for one card-back design: a staged sample hand on the left, and on the
 * right an information column that ends in a single action. Build creates the stage and the
 * column, fills them once, adds the wallet chips to the header and only then subscribes to the
 * theme and wallet stores. A theme change clears and rebuilds the whole column through PaintInfo,
 * and a wallet change updates only the two chips. OnDispose removes both subscriptions, and the
 * asynchronous Buy checks Alive after its await so it never touches a screen that has closed.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Shell;
using Fenverel.Shell.Data;
using Fenverel.Store;
using Fenverel.Table;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Themes
{
    /// <summary>
    /// The card-back preview: a sample fan of the back with a row of faces, the info stack,
    /// and one action.
    /// <para>
    /// A premium deck shows what it changes as a small checklist right under its name —
    /// one gold mark for the full-size faces, the court and the back — then a small gold
    /// note. The action after it mirrors the inventory's three ways: Owned rows equip here,
    /// Subscriber-only rows invite to the plans screen, Store rows show the cost.
    /// </para>
    /// </summary>
    public sealed class CardBackPreviewScreen : ShellScreen
    {
        /// <summary>
        /// Scales the sample faces only: 64, 88 and 114 become 71.68, 98.56 and 127.68, and the 12
        /// left shift becomes 13.44.
        /// </summary>
        private const float HandScale = 1.12f;

        /// <summary>Faces the sample row shows.</summary>
        private static readonly int[] PreviewFaces = {12, 24, 49, 26, 9, 19};

        private VisualElement _stage;
        private VisualElement _info;
        /// <summary>
        /// Assigned through the out parameters of WalletChips in Build; OnEnter and OnWallet read
        /// them, so Build must run before either.
        /// </summary>
        private KkCurrencyChip _gems, _coins;

        /// <summary>The deck this screen previews.</summary>
        private readonly CardBackDef _def;

        /// <summary>
        /// This definition is a fallback; PaintInfo prefers the catalog's current entry with the
        /// same Id.
        /// </summary>
        public CardBackPreviewScreen(CardBackDef def) { _def = def; }

        /// <summary>
        /// Order matters: _stage and _info must exist before BuildSample and PaintInfo fill them,
        /// and the store events are hooked last, after the chips that OnWallet updates have been
        /// created.
        /// </summary>
        public override void Build()
        {
            Root.Add(Kk.Fill(ThemeUi.Photo(EquippedLook.TablePhoto)));
            Root.Add(ThemeUi.ReadGradient());

            // PREVIEW badge.
            VisualElement badge = ThemeUi.Pill(KkColors.GlassFillStrong, 10, 3, 0, ThemeUi.Text(T("themes.cb_preview_title"), 11, KkFont.BodySemiBold, KkColors.TextPrimary));
            KkUi.PlaceLeft(badge, 44, 62);
            Root.Add(badge);

            _stage = Kk.Box("sample");
            KkUi.Place(_stage, 44, 92, 440, 290);
            Root.Add(_stage);
            BuildSample();

            _info = KkUi.Column(Align.FlexEnd);
            KkUi.Place(_info, 504, 62, 296, 316);
            Root.Add(_info);
            PaintInfo();

            // Currencies in the top bar — they must stay visible next to the Buy button.
            KkHeader hd = Header("themes.tab_card_backs");
            hd.Trailing.Add(ThemeUi.WalletChips(out _gems, out _coins));
            _gems.style.backgroundColor = KkColors.WithAlpha(KkColors.BgDeep, 0.7f);
            _coins.style.backgroundColor = KkColors.WithAlpha(KkColors.BgDeep, 0.7f);

            // Each subscription is paired with a removal in OnDispose, so the static stores never
            // keep calling into a closed screen.
            ThemesStore.Changed += OnChanged;
            WalletStore.Changed += OnWallet;
        }

        protected override void OnDispose()
        {
            ThemesStore.Changed -= OnChanged;
            WalletStore.Changed -= OnWallet;
        }

        private void OnWallet()
        {
            _gems.Set(WalletStore.Gems, true);
            _coins.Set(WalletStore.Coins, true);
        }

        /// <summary>
        /// Store events can still arrive while the screen is not Alive; in that case the column is
        /// not rebuilt.
        /// </summary>
        private void OnChanged() { if (Alive) PaintInfo(); }

        // --- the sample hand -----------------------------------------------------

        private void BuildSample()
        {
            // Three stacked copies of the back, each stepped in position: x grows by 3 and top
            // shrinks by 2 per copy, and the last argument runs -4, 0, 4.
            for (int i = 0; i < 3; i++)
                _stage.Add(ThemeUi.CardImage(_def.Texture, Kk.Dx(120 + i * 3f, 64, 440), 18 - i * 2, 64, -4 + i * 4));
            Label pick = Kk.Abs(ThemeUi.Text(T("themes.cb_preview_stock"), 11, KkFont.BodySemiBold, KkColors.TextPrimary, true), Kk.Dx(112, 80, 440), 116, 80, 18);
            _stage.Add(pick);

            bool premium = _def.PremiumDeck;
            // Six faces, spaced 50 apart from a base of 10, so the last starts at 260 before the
            // shared shift of 12 times HandScale.
            for (int n = 0; n < PreviewFaces.Length; n++)
            {
                VisualElement front = Face(PreviewFaces[n], premium);
                Kk.Abs(front, Kk.Dx(10 + n * 50f, 64 * HandScale, 440) - 12 * HandScale, 136.56f, 88 * HandScale, 114 * HandScale);
                _stage.Add(front);
            }
        }

        /// <summary>One face cropped from its atlas: 308×399 cells, six to a row,
        /// 26 faces per sheet.</summary>
        private static VisualElement Face(int id, bool royal)
        {
            // Faces with an id below 26 come from sheet 0 and the rest from sheet 1; premium decks
            // use the royal sheets. Of the sample faces, 26 and 49 come from sheet 1.
            Texture2D atlas = KkUi.Tex((royal ? "cards_royal_faces_" : "cards_faces_") + (id < 26 ? "0" : "1"));
            VisualElement v = Kk.Box("face");
            // A missing texture yields an empty box, so the row keeps its layout without an image.
            if (atlas == null) return v;
            int i = id % 26;
            // The row is counted up from the bottom edge. For example, id 49 gives cell 23, which
            // is column 5 and row 3, so x is 1540 and y is the atlas height minus 1596.
            var crop = new Rect((i % 6) * 308f, atlas.height - ((i / 6 + 1) * 399f), 308, 399);
            // A new sprite is made on every call, with a centred pivot and 100 pixels per unit.
            var s = Sprite.Create(atlas, crop, new Vector2(0.5f, 0.5f), 100);
            v.style.backgroundImage = new StyleBackground(s);
            v.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100), Length.Percent(100)));
            return v;
        }

        public override void OnEnter()
        {
            EnterHeader();
            _gems.Intro(WalletStore.Gems, 0.30f);
            _coins.Intro(WalletStore.Coins, 0.35f);
            int i = 0;
            // The children rise in insertion order: three backs, the label, then six faces. The
            // tenth child starts at 0.64 seconds.
            foreach (VisualElement c in _stage.Children()) { KkMotion.Rise(c, 0.10f + 0.06f * i, 24, 0.50f); i++; }
            KkMotion.RiseChildren(_info, 0.15f, 14, 0.06f);
        }

        // --- info stack ----------------------------------------------------------

        private void PaintInfo()
        {
            // Every repaint starts from an empty column, so repeated store changes never stack
            // duplicate rows.
            _info.Clear();
            // The catalog entry wins when present, but both this lookup and the status lookup use
            // the Id captured at construction.
            CardBackDef def = ThemesStore.Flow.Catalog.CardBackById(_def.Id) ?? _def;
            ThemeStatus status = ThemesStore.CardBackStatusOf(_def.Id);

            // Premium marker: a small gold chip.
            if (def.PremiumDeck)
            {
                VisualElement dm = Kk.Solid(ThemeUi.GoldChipFill, 10, KkColors.Gold500, 1);
                dm.style.paddingLeft = 10;
                dm.style.paddingRight = 10;
                dm.style.height = 22;
                dm.style.justifyContent = Justify.Center;
                dm.Add(Kk.Text(T("themes.deck_badge"), 11, KkFont.BodySemiBold, KkColors.Gold300, TextAnchor.MiddleCenter));
                _info.Add(dm);
            }
            // This gap is added even without the premium chip, so the name sits at the same offset
            // in both cases.
            _info.Add(KkUi.Gap(0, 6));
            Label name = ThemeUi.Text(T(def.NameKey), 26, KkFont.BodyHeavy, KkColors.TextPrimary, true);
            name.style.unityTextAlign = Kk.Mirror(TextAnchor.MiddleRight);
            name.style.width = 296;
            name.style.height = 34;
            Kk.Fit(name, 14);
            _info.Add(name);
            if (def.DescriptionKey != null)
            {
                _info.Add(KkUi.Gap(0, 4));
                Label desc = Kk.Text(T(def.DescriptionKey), 11.5f, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.UpperRight, true);
                desc.style.width = 296;
                desc.style.maxHeight = 72;
                _info.Add(desc);
            }
            if (def.IsClub)
            {
                _info.Add(KkUi.Gap(0, 6));
                Label note = Kk.Text(T("themes.cb_club_note"), 10, KkFont.BodyMedium, KkColors.Gold300, TextAnchor.UpperRight, true);
                note.style.width = 296;
                note.style.maxHeight = 40;
                _info.Add(note);
            }

            // What a premium deck changes, as a checklist right under its name.
            if (def.PremiumDeck)
            {
                _info.Add(KkUi.Gap(0, 8));
                // Each row is a 280-wide label, a 6-wide gap and a small gold square. Indexing the
                // last child sizes that square right after it is added.
                foreach (string key in new[] { "themes.deck_feature_faces", "themes.deck_feature_court", "themes.deck_feature_back" })
                {
                    VisualElement fr = KkUi.Row(0, Align.Center);
                    fr.style.justifyContent = Justify.FlexEnd;
                    fr.style.marginBottom = 3;
                    Label ft = Kk.Text(T(key), 11.5f, KkFont.BodySemiBold, KkColors.TextPrimary, TextAnchor.MiddleRight);
                    ft.style.width = 280;
                    ft.style.flexShrink = 0;
                    Kk.Fit(ft, 8);
                    fr.Add(ft);
                    fr.Add(KkUi.Gap(6, 0));
                    fr.Add(Kk.Solid(KkColors.Gold500, 3));
                    fr[fr.childCount - 1].style.width = 6;
                    fr[fr.childCount - 1].style.height = 6;
                    _info.Add(fr);
                }
                _info.Add(KkUi.Gap(0, 4));
                Label fair = Kk.Text(T("themes.deck_fair"), 10, KkFont.BodyMedium, KkColors.Gold300, TextAnchor.UpperRight, true);
                fair.style.width = 296;
                _info.Add(fair);
            }

            // The growing spacer pushes the action and its footnote to the bottom of the 316-high
            // column, whatever the text above it takes up.
            VisualElement spring = Kk.Box();
            spring.style.flexGrow = 1;
            _info.Add(spring);

            _info.Add(Action(def, status));
            _info.Add(KkUi.Gap(0, 4));
            // Premium decks get their own footnote key; all other decks share the card-back one.
            Label forever = Kk.Text(T(def.PremiumDeck ? "themes.deck_forever" : "themes.cb_forever"), 10, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.MiddleRight);
            forever.style.width = 296;
            Kk.Fit(forever, 7);
            _info.Add(forever);
        }

        /// <summary>
        /// The deck's one action, inventory-shaped: Owned equips, a Subscriber-only deck
        /// points at the plans, and a Store deck shows its cost.
        /// </summary>
        private VisualElement Action(CardBackDef def, ThemeStatus status)
        {
            // Equipped shows a disabled pill, and Owned or Contentful equip. Every other status falls
            // through to the subscriber check and then to the buy box.
            switch (status)
            {
                case ThemeStatus.Equipped:
                    return new KkButton(T("themes.equipped_pill"), null, ButtonStyle.White, 296, 44, 14, 13, KkFont.BodySemiBold, Cue.UiTap) { Enabled = false };
                case ThemeStatus.Owned:
                case ThemeStatus.Contentful:
                    return new KkButton(T("themes.cb_equip"), () =>
                    {
                        // The button's own cue is None, so the toggle sound plays once, from this
                        // handler.
                        Feedback.Play(Cue.UiToggle);
                        ThemesStore.EquipCardBack(def.Id);
                    }, ButtonStyle.White, 296, 44, 14, 13, KkFont.BodySemiBold, Cue.None);
            }
            // A subscriber-only deck that is not owned never shows a price; it routes to the plans
            // screen instead.
            if (def.SubscriberOnly)
                return new KkButton(T("themes.subscribe_to_wear"), ThemesRoutes.OpenPlans, ButtonStyle.White, 296, 44, 14, 13, KkFont.BodySemiBold, Cue.UiTap);

            var buy = new KkBox(KkColors.Hex(0xF6D79B), KkColors.Hex(0x9C7030), 14, 90);
            buy.style.width = 296;
            buy.style.height = 44;
            buy.style.paddingLeft = 16;
            buy.style.paddingRight = 16;
            buy.style.flexDirection = FlexDirection.Row;
            buy.style.alignItems = Align.Center;
            buy.style.justifyContent = Justify.SpaceBetween;
            // The price comes from the store's offer for this definition; the flag compares the
            // deck's currency with Gold.
            buy.Add(OfferPriceUi.Amount(ThemesStore.CardBackOffer(def), 16, 15, KkColors.PlumDark, def.Currency == CardBackPrice.Gold, true, 5f, KkColors.WithAlpha(KkColors.PlumDark, 0.6f)));
            buy.Add(Kk.Text(T("themes.cb_buy"), 15, KkFont.BodyBold, KkColors.PlumDark, TextAnchor.MiddleRight));
            // The box itself is passed in, so the failure branches can shake the control that was
            // tapped.
            Kk.Tap(buy, () => Buy(def, buy));
            return buy;
        }

        /// <summary>
        /// Async void, so no caller awaits this. Outcomes that are not listed in the switch do
        /// nothing.
        /// </summary>
        private async void Buy(CardBackDef def, VisualElement button)
        {
            PurchaseOutcome outcome = await ThemesStore.PurchaseCardBack(def.Id, true);
            // The purchase can finish after the screen has been closed; past this point every step
            // touches the UI.
            if (!Alive) return;
            switch (outcome)
            {
                case PurchaseOutcome.InsufficientGems:
                    // Not enough gems — the store has them. The button shows the price, so the
                    // screen never reads as a dead end.
                    KkMotion.Shake(button);
                    // After the shake, the store screen opens so the player can get more gems.
                    ThemesRoutes.OpenStore();
                    break;
                case PurchaseOutcome.Purchased:
                    Feedback.Play(Cue.Reward); break;
                case PurchaseOutcome.Offline:
                    KkMotion.Shake(button);               // retriable, room stays open
                    Toast(T("music.error_offline"));
                    break;
                case PurchaseOutcome.UnknownTheme:
                // Both outcomes show the same unavailable toast after the shake.
                case PurchaseOutcome.Refused:
                    KkMotion.Shake(button);
                    Toast(T("themes.cb_unavailable"));
                    break;
            }
        }
    }
}
