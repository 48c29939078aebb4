/*
 * Shows a preview screen for one table theme: a draggable backdrop photo, decorative cards, a
 * live-preview pill, and an info column with what the theme includes, its price and an action that
 * depends on the theme's store status. Drag events on the photo layer build up a clamped offset,
 * and PanPhoto turns it into a shift plus a matching zoom. PaintInfo rebuilds the whole info
 * column from ThemesStore whenever the store changes, the screen resumes or a purchase completes.
 * Build creates every element and the wallet chips that OnEnter, StartAmbient and OnWallet then
 * use, so it must run before them.
 */
using System;
using Fenverel.Core;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Shell;
using Fenverel.Shell.Data;
using Fenverel.Store;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
using static Fenverel.Core.UI.Kk;
using static Fenverel.Core.UI.KkUi;

namespace Fenverel.Themes
{
    public sealed class ThemePreviewScreen : ShellScreen
    {
        /// <summary>
        /// Width of the info column, shared by the name, the blurb and the full-width action
        /// buttons.
        /// </summary>
        private const float InfoW = 290;

        private readonly ThemeDef _def;
        /// <summary>
        /// Holds the game after ThemeGames.Slot; the decor, the header label and the store calls
        /// all branch on this value.
        /// </summary>
        private readonly ThemeGame _game;

        //dev-only
        private readonly int _devSheet;

        private VisualElement _photo, _info, _decor, _live;
        private KkCurrencyChip _gems, _coins;

        /// <summary>
        /// Horizontal pan offset in pixels, kept within -28..28 by the move handler and not reset
        /// on release.
        /// </summary>
        private float _dx;
        private KkButton _buy;
        /// <summary>
        /// Id of the pointer driving the drag, or -1 when none; move and up events from any other
        /// pointer are ignored.
        /// </summary>
        private int _pointer = -1;
        private float _lastX;

        public ThemePreviewScreen(ThemeDef def, ThemeGame game, int devSheet = 0)
        {
            _def = def;
            _game = ThemeGames.Slot(game);
            _devSheet = devSheet;
        }

        public override void Build()
        {
            var layer = Box("photo-layer");
            layer.Fill();
            // Position picking lets the layer itself receive the pointer events registered below.
            layer.pickingMode = PickingMode.Position;
            _photo = ThemeUi.Photo(_def.Photo);
            _photo.Fill();
            layer.Add(_photo);
            layer.Add(ThemeUi.ReadGradient());
            layer.RegisterCallback<PointerDownEvent>(e =>
            {
                _pointer = e.pointerId;
                _lastX = e.localPosition.x;
                // Capturing keeps move and up events coming to this layer even after the pointer
                // leaves its bounds.
                layer.CapturePointer(_pointer);
            });
            layer.RegisterCallback<PointerMoveEvent>(e =>
            {
                if (e.pointerId != _pointer) return;
                // Each move adds its delta from the last position, so the pan builds up across
                // drags: at 20, a move of +15 gives 35, which clamps to 28.
                _dx = Mathf.Clamp(_dx + e.localPosition.x - _lastX, -28, 28);
                _lastX = e.localPosition.x;
                PanPhoto();
            });
            layer.RegisterCallback<PointerUpEvent>(e =>
            {
                if (e.pointerId != _pointer) return;
                layer.ReleasePointer(_pointer);
                _pointer = -1;
            });
            Root.Add(layer);

            _decor = Box("decor");
            _decor.Fill();
            // Bint tables show the fanned card trick; every other game shows two navy card backs.
            if (_game == ThemeGame.Bint) BintTrick(_decor);
            else
            {
                _decor.Add(ThemeUi.NavyBack(Dx(70, 64, 844), 254, 1, -12));
                _decor.Add(ThemeUi.NavyBack(Dx(116, 64, 844), 238, 1, 5));
            }
            Root.Add(_decor);

            _live = ThemeUi.Pill(null, 14, 5, 6,
                ThemeUi.Text(T("themes.live_preview"), 11, KkFont.BodySemiBold, KkColors.TextPrimary),
                Icon("eye", 16));
            PlaceLeft(_live, 44, 352);
            Root.Add(_live);

            _info = Column(Align.FlexEnd);
            KkUi.Place(_info, 510, 64, InfoW, 316, 844);
            Root.Add(_info);
            PaintInfo();

            // The wallet chips come back through out parameters into _gems and _coins, which
            // OnWallet and OnEnter rely on.
            Header(_game == ThemeGame.Bint ? "r22home.tab_tables" : "themes.tab_sessions").Trailing
                .Add(ThemeUi.WalletChips(out _gems, out _coins));

            // Both handlers are removed again in OnDispose.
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
            _gems.Set(WalletStore.Gems);
            _coins.Set(WalletStore.Coins);
        }

        private static void BintTrick(VisualElement into)
        {
            // Each tuple is rank, suit, x, y and tilt; the tilt is negated unless the layout is
            // right-to-left, so "K" at 8 turns by -8 in left-to-right.
            foreach (var (rank, suit, sx, sy, tilt) in new[]
            {
                ("10", "diamond", 236f, 150f, -14f), ("K", "heart", 330f, 132f, 8f),
                ("7", "heart", 276f, 196f, -4f), ("Q", "spade", 304f, 164f, 12f),
            })
            {
                var card = Box("trick-card");
                Kk.Abs(card, Dx(sx, 64, 844), sy, 64, 90);
                card.Add(Shadow(0, 0, 64, 90, 12, 5, 0.45f, 8));
                var face = new KkCardFace(rank, suit, 64);
                Kk.Abs(face, 0, 0, 64, 90);
                card.Add(face);
                KkUi.Rotate(card, Fenverel.Core.Loc.Loc.IsRtl ? tilt : -tilt);
                into.Add(card);
            }
        }

        private void OnChanged()
        {
            // Store events can arrive after the screen is gone, so the repaint runs only while it
            // is alive.
            if (Alive) PaintInfo();
        }

        private void PanPhoto()
        {
            // Zoom grows in step with the pan distance: at 0 the scale is 1, at 14 about 1.0332,
            // at the 28 limit about 1.0664.
            float scale = 1 + Mathf.Abs(_dx) / 28f * 0.06635071f;
            _photo.style.translate = new Translate(_dx, 0);
            _photo.style.scale = new Scale(new Vector2(scale, scale));
        }

        public override void OnEnter()
        {
            EnterHeader();
            _gems.Intro(WalletStore.Gems, 0.3f);
            _coins.Intro(WalletStore.Coins, 0.35f);
            KkMotion.ScaleTo(_photo, 1.06f, 1f, 1.2f, 0, Ease.OutCubic);
            KkMotion.RiseChildren(_info, 0.12f);

            int i = 0;
            // Each decor piece pops 0.08 s after the one before it, starting at 0.3 s.
            foreach (var child in _decor.Children()) KkMotion.Pop(child, 0.3f + 0.08f * i++);
            KkMotion.Enter(_live, 0.5f, 14, 0.24f);

            // A nonzero dev value opens a sheet right away: 1 the purchase confirm, 2 the equipped
            // celebration; 0 opens nothing.
            if (_devSheet == 1) OpenConfirm();
            else if (_devSheet == 2)
                Router.Open(new EquippedCelebrationSheet(_def, _game));
        }

        protected override void StartAmbient()
        {
            int i = 0;
            foreach (var child in _decor.Children()) Loop(ShellArt.Float(child, i++ * 0.37f, 3, 1.4f, 3.6f));
            // Copied into a local so the loop keeps the button that exists now; it stays null when
            // the status shows no buy button.
            var buy = _buy;
            if (buy != null) LoopAfter(0.8f, () => buy.Shimmer());
        }

        public override void OnResume()
        {
            // Coming back to this screen ends an active trial of this theme before the repaint, so
            // the status shown no longer counts it as trialing.
            if (ThemesStore.Progress.TrialThemeId == _def.Id) ThemesStore.CancelTrial();
            PaintInfo();
            // The request is cleared before the sheet opens, so a later resume does not open it a
            // second time.
            if (ThemesStore.ConfirmRequest == _def.Id)
            {
                ThemesStore.ConfirmRequest = null;
                OpenConfirm();
            }
        }

        private void PaintInfo()
        {
            _info.Clear();
            _buy = null;
            // Status is read once here and decides both whether the price row appears and which
            // actions are built.
            var status = ThemesStore.StatusOf(_def.Id, _game);

            var tag = Row(align: Align.Center);
            tag.style.justifyContent = Justify.FlexEnd;
            tag.Add(ThemeUi.GameTag(ThemeGame.Both));
            _info.Add(tag);
            _info.Add(Gap(0, 6));

            if (_def.KindKey != null)
            {
                _info.Add(ThemeUi.Pill(ThemeUi.GoldChipFill, 10, 4, 6,
                    ThemeUi.Text(T(_def.KindKey), 11, KkFont.BodySemiBold, KkColors.Gold300),
                    Icon("palette", 16)));
                _info.Add(Gap(0, 9));
            }

            var name = ThemeUi.Text(T(_def.NameKey), 34, KkFont.Title, KkColors.TextPrimary, true);
            name.style.unityTextAlign = Kk.Mirror(TextAnchor.MiddleRight);
            name.style.width = InfoW;
            name.style.height = 42;
            Kk.Fit(name, 16);
            _info.Add(name);
            _info.Add(Gap(0, 9));

            // Text falls back from the description to the subtitle and then to the name key.
            var blurb = Kk.Text(T(_def.DescriptionKey ?? _def.SubtitleKey ?? _def.NameKey), 14,
                KkFont.Body, KkColors.TextSecondary, align: TextAnchor.UpperRight, wrap: true);
            blurb.style.width = InfoW;
            _info.Add(blurb);
            _info.Add(Gap(0, 9));

            var chips = Row(align: Align.Center);
            chips.style.justifyContent = Justify.FlexEnd;
            // Tiles are added from the last include to the first, with a gap before each tile but
            // the first added: [Session, CardBack] gives CardBack, gap, Session.
            for (int i = _def.Includes.Length - 1; i >= 0; i--) //reverse-ordered
            {
                if (i < _def.Includes.Length - 1) chips.Add(Gap(6, 0));
                chips.Add(IncludeTile(_def.Includes[i]));
            }
            _info.Add(chips);

            //a subscriber gift does not sell, so it has no price
            if (!_def.SubscriberOnly && (status == ThemeStatus.Available || status == ThemeStatus.Trialing))
            {
                // Price shows only while the theme can still be bought, that is Available or
                // Trialing.
                _info.Add(Gap(0, 9));
                _info.Add(PriceRow(ThemesStore.OfferOf(_def.Id)));
            }
            _info.Add(Gap(0, 9));
            _info.Add(Actions(status));
        }

        /// <summary>
        /// Any include other than the first three maps to the sticker key.
        /// </summary>
        public static string IncludeKey(ThemeInclude i) => i switch
        {
            ThemeInclude.Session => "themes.include_session",
            ThemeInclude.CardBack => "themes.include_card_back",
            ThemeInclude.EntryEffect => "themes.include_entry_effect",
            _ => "themes.include_sticker",
        };

        private static VisualElement IncludeTile(ThemeInclude include)
        {
            var tile = Kk.Glass(12, 0.55f);
            tile.style.width = 68;
            tile.style.paddingTop = tile.style.paddingBottom = 8;
            tile.style.paddingLeft = tile.style.paddingRight = 4;
            tile.style.alignItems = Align.Center;
            // Uses the same fallback as IncludeKey, so an unlisted include gets the emoji icon
            // with the sticker label.
            string icon = include switch
            {
                ThemeInclude.Session => "palette",  //the surface you play on
                ThemeInclude.CardBack => "cards",
                ThemeInclude.EntryEffect => "sparkle",
                _ => "emoji",
            };
            tile.Add(Icon(icon, 24));
            tile.Add(Gap(0, 4));
            var label = Kk.Text(Fenverel.Core.Loc.Loc.Tr(IncludeKey(include)), 10, KkFont.BodyBold,
                KkColors.TextSecondary, TextAnchor.MiddleCenter);
            // The label fills the tile's 68 width less its 4 padding on each side.
            label.style.width = 60;
            label.style.height = 14;
            Kk.Fit(label, 6);
            tile.Add(label);
            return tile;
        }

        private static VisualElement PriceRow(OfferPrice price)
        {
            var row = Row(align: Align.Center);
            row.name = "theme-price";
            row.style.justifyContent = Justify.FlexEnd;
            row.Add(OfferPriceUi.Amount(price, 20, 22, KkColors.Gold300, gap: 8));
            row.Add(Gap(6, 0));
            row.Add(Kk.Text("·", 12, KkFont.BodyMedium, KkColors.TextSecondary));
            row.Add(Gap(6, 0));
            row.Add(Kk.Text(Fenverel.Core.Loc.Loc.Tr("themes.forever"), 12, KkFont.BodyMedium, KkColors.TextSecondary));
            return row;
        }

        private VisualElement Actions(ThemeStatus status)
        {
            // Equipped gives a disabled button with no action, shown only as a status pill.
            if (status == ThemeStatus.Equipped)
                return new KkButton(T("themes.equipped_pill"), null, ButtonStyle.Primary,
                    InfoW, 40, 14, 13, KkFont.BodyBold, Cue.PanelOpen) { Enabled = false };

            if (status == ThemeStatus.Owned)
                return new KkButton(T("themes.equip"),
                    () => { ThemesStore.Equip(_def.Id, _game); Feedback.Play(Cue.CardSelect); },
                    ButtonStyle.Primary, InfoW, 40, 14, 13, KkFont.BodyBold, Cue.UiTap);

            //A subscriber gift never sells, so there is no price.
            if (_def.SubscriberOnly)
                return new KkButton(T("themes.subscribe_to_wear"), Upsell,
                    ButtonStyle.Primary, InfoW, 40, 14, 13, KkFont.BodyBold, Cue.PanelOpen);

            // When a trial is allowed, buy shrinks to 141 and is paired with a try button of equal
            // width; otherwise it spans the full InfoW.
            bool canTry = ThemesStore.CanTry(_def.Id, _game);
            var buy = new KkButton(T("themes.buy_now"), OpenConfirm, ButtonStyle.Primary,
                canTry ? 141 : InfoW, 40, 14, 13, KkFont.BodyBold, Cue.PanelOpen);
            // Only the buy button is kept, so StartAmbient can shimmer it.
            _buy = buy;
            if (!canTry) return buy;
            return ThemeUi.Pair(new KkButton(T("themes.try_free"), StartTrial, ButtonStyle.Secondary,
                141, 40, 14, 13, KkFont.BodyBold, Cue.PanelOpen), buy);
        }

        private void Upsell()
        {
            // Upsell goes to the theme's perk when it names one, else to the general plans screen.
            if (_def.UpsellPerk != null) Vip.Upsell(Router, _def.UpsellPerk);
            else ThemesRoutes.OpenPlans.Invoke();
        }

        private async void StartTrial()
        {
            // Leaves if the trial failed to start or the screen died during the await, so the
            // trial screen opens only from a live screen.
            if (!await ThemesStore.StartTrial(_def.Id, _game) || !Alive) return;
            ThemeTrial.Open(Router, _def);
        }

        private void OpenConfirm()
        {
            var confirm = new PurchaseConfirmSheet(_def, _game);
            // The flag tells whether the purchase also equipped the theme; the info column is
            // repainted either way, and the celebration opens only when it was equipped.
            confirm.Purchased += equipped =>
            {
                if (!Alive) return;
                PaintInfo();
                if (equipped) Router.Open(new EquippedCelebrationSheet(_def, _game));
            };
            Router.Open(confirm);
        }
    }
}
