/*
 * Builds a themes gallery whose visible content is always rebuilt from ThemesStore state. A tab
 * segment chooses between a two-column grid of table themes and a horizontal row of card-back
 * tiles. A game switch applies on the themes tab and a collection filter on the card backs tab.
 * The segments only call ThemesStore selectors; repainting happens when ThemesStore.Changed
 * reaches OnChanged, which calls Paint to copy the store's tab, game and collection into the
 * _shown fields, sync the segments, clear the area and rebuild it. Build must run before OnEnter,
 * and wallet chips follow WalletStore.Changed without touching the content.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Shell;
using Fenverel.Shell.Data;
using Fenverel.Store;
using UnityEngine;
using UnityEngine.UIElements;
using Random = UnityEngine.Random;

namespace Fenverel.Themes
{
    /// <summary>
    /// Экран тем: две вкладки — «Сессии» (для Бинт — «Столы», с переключателем игры)
    /// и «Рубашки» (с фильтром коллекции). Всё товарное поведение — через `ThemesStore`.
    /// </summary>
    public sealed class ThemesGalleryScreen : ShellScreen
    {
        /// <summary>
        /// Top segment: index 0 is the sessions (or tables) tab and index 1 the card backs tab,
        /// matching TabIndex.
        /// </summary>
        private KkSegmented _tabs;
        /// <summary>
        /// Game switch: index 1 is Bint and index 0 is Fenverel.
        /// </summary>
        private KkSegmented _games;
        /// <summary>
        /// Card back collection filter: index 1 selects "clubs" and index 0 selects null, which
        /// this screen treats as the "all" choice.
        /// </summary>
        private KkSegmented _backFilter;
        /// <summary>
        /// Fixed host below the header. Paint clears it and then adds either a scroll view or the
        /// empty-state column.
        /// </summary>
        private VisualElement _area;
        /// <summary>
        /// Element whose children Stagger animates. Every rebuild points it at the new scroll
        /// content container or the empty-state column, so it is set from Build's first Paint
        /// onward.
        /// </summary>
        private VisualElement _content;
        private KkCurrencyChip _gems;
        private KkCurrencyChip _coins;

        /// <summary>
        /// Cast to a value that no declared tab has, so any tab read from the store differs from it
        /// before the first Paint.
        /// </summary>
        private ThemeTab _shownTab = (ThemeTab)(-1);
        private ThemeGame _shownGame = ThemeGame.Both;
        /// <summary>
        /// Null stands for the "all" filter, as written by the back filter callback.
        /// </summary>
        private string _shownCollection;

        public override void Build()
        {
            // Added to Root before the header and segments, so those controls, added later, draw
            // above the content.
            _area = Kk.Box("area");
            Kk.Abs(_area, 0f, 104f, 844f, 286f);
            Root.Add(_area);

            Header("themes.title").Trailing.Add(ThemeUi.WalletChips(out _gems, out _coins));

            // Only Sessions and CardBacks have a segment here, so a stored Seasons tab is
            // rewritten to Sessions before the tab segment reads it.
            if (ThemesStore.Tab == ThemeTab.Seasons)
            {
                ThemesStore.Tab = ThemeTab.Sessions;
            }

            // The callback only informs the store. The segment's visible selection is set again by
            // Paint from store state, which keeps both in step.
            _tabs = new KkSegmented(new[] { T("themes.tab_sessions"), T("themes.tab_card_backs") },
                TabIndex(ThemesStore.Tab), 240f, 32f, i =>
                    ThemesStore.SelectTab(i == 1 ? ThemeTab.CardBacks : ThemeTab.Sessions), readingOrder: true);
            KkUi.PlaceRight(_tabs, ColumnLeft, 60f);
            Root.Add(_tabs);

            // Переключатель игры — только вне вкладки «Рубашки».
            _games = new KkSegmented(new[] { T("bint.game.fenverel"), T("bint.game.bint") },
                ThemesStore.Game == ThemeGame.Bint ? 1 : 0, 230f, 32f, i =>
                    ThemesStore.SelectGame(i == 1 ? ThemeGame.Bint : ThemeGame.Fenverel),
                readingOrder: true);
            _games.name = "game-switch";
            KkUi.PlaceLeft(_games, ColumnLeft, 60f);
            Root.Add(_games);

            // The game switch and this filter are placed at the same spot; Paint shows exactly one
            // of them, depending on the tab.
            _backFilter = new KkSegmented(new[]
                {
                    T("themes.cb_filter_all"),
                    T("themes.cb_clubs_title"),
                }, ThemesStore.BackCollection == "clubs" ? 1 : 0, 230f, 32f,
                i => ThemesStore.SelectBackCollection(i == 1 ? "clubs" : null),
                readingOrder: true);
            _backFilter.name = "back-filter";
            KkUi.PlaceLeft(_backFilter, ColumnLeft, 60f);
            Root.Add(_backFilter);

            // First fill happens without motion, because OnEnter runs the entrance Stagger itself.
            // Subscriptions are taken only after the controls exist, so no handler can run before
            // then.
            Paint(animate: false);

            ThemesStore.Changed += OnChanged;
            WalletStore.Changed += OnWallet;
        }

        /// <summary>
        /// Drops both subscriptions taken in Build, so the stores stop calling into this screen
        /// once it is disposed.
        /// </summary>
        protected override void OnDispose()
        {
            ThemesStore.Changed -= OnChanged;
            WalletStore.Changed -= OnWallet;
        }

        /// <summary>
        /// After a reconnect, the catalogue and statuses are fetched again through the same path
        /// used on entering.
        /// </summary>
        public override void OnReconnected() => Load();

        /// <summary>
        /// Header and wallet chips come first, then the segments with slightly offset pop delays,
        /// then the rows from Build's paint rise. Load then refreshes the store and repaints
        /// without motion.
        /// </summary>
        public override void OnEnter()
        {
            EnterHeader();
            _gems.Intro(WalletStore.Gems);
            _coins.Intro(WalletStore.Coins, 0.35f);
            KkMotion.Pop(_tabs, 0.08f);
            KkMotion.Pop(_games, 0.12f);
            KkMotion.Pop(_backFilter, 0.12f);
            Stagger();
            Load();
        }

        /// <summary>
        /// Repaints from the current store state without entrance motion when the screen returns to
        /// the top.
        /// </summary>
        public override void OnResume() => Paint(animate: false);

        /// <summary>
        /// The Alive check after the await keeps Paint from touching elements of a screen that was
        /// disposed while Refresh was pending.
        /// </summary>
        private async void Load()
        {
            await ThemesStore.Refresh();
            if (!Alive) return;
            Paint(animate: false);
        }

        /// <summary>
        /// Updates only the two chips and leaves the grid as it is. It keeps running until
        /// OnDispose unsubscribes.
        /// </summary>
        private void OnWallet()
        {
            _gems.Set(WalletStore.Gems);
            _coins.Set(WalletStore.Coins);
        }

        /// <summary>
        /// turned is true only when tab, game or collection differs from what was last painted.
        /// Example: switching Fenverel to Bint finds _shownGame Fenverel against store Bint, so the
        /// rows rise again. A status change alone, such as after an equip, repaints in place
        /// without Stagger.
        /// </summary>
        private void OnChanged()
        {
            if (!Alive) return;
            bool turned = _shownTab != ThemesStore.Tab || _shownGame != ThemesStore.Game
                || _shownCollection != ThemesStore.BackCollection;
            Paint(animate: turned);
        }

        /// <summary>
        /// Store state is copied into the _shown fields first, so the next OnChanged compares
        /// against this paint. Segments are selected without animation because they only mirror the
        /// store.
        /// </summary>
        private void Paint(bool animate)
        {
            _shownTab = ThemesStore.Tab;
            _shownGame = ThemesStore.Game;
            _shownCollection = ThemesStore.BackCollection;
            _tabs.Select(TabIndex(_shownTab), notify: false);
            // The label of tab 0 follows the game: the tables key for Bint, the sessions key
            // otherwise.
            _tabs.SetLabel(0, T(_shownGame == ThemeGame.Bint ? "r22home.tab_tables" : "themes.tab_sessions"));
            _games.Select(_shownGame == ThemeGame.Bint ? 1 : 0, notify: false);
            _backFilter.Select(_shownCollection == "clubs" ? 1 : 0, notify: false);
            Kk.Show(_games, _shownTab != ThemeTab.CardBacks);
            Kk.Show(_backFilter, _shownTab == ThemeTab.CardBacks);

            // Анимации прежнего содержимого останавливаются до его очистки.
            KkMotion.StopTree(_area);
            _area.Clear();
            if (_shownTab == ThemeTab.CardBacks)
            {
                BuildBacks();
            }
            else
            {
                // An empty list shows the empty-state column instead of a grid.
                List<ThemeDef> items = ThemesStore.Flow.Catalog.InTab(_shownTab, _shownGame);
                if (items.Count == 0) BuildEmpty();
                else BuildGrid(items);
            }
            if (animate) Stagger();
        }

        /// <summary>
        /// Every tab other than CardBacks maps to segment 0.
        /// </summary>
        private static int TabIndex(ThemeTab tab) => tab == ThemeTab.CardBacks ? 1 : 0;

        /// <summary>Появление строк — поочерёдный вход.</summary>
        private void Stagger()
        {
            // Each child's delay grows by 0.05 s from a 0.10 s base, so the fourth child (i = 3)
            // starts at 0.25 s. In the grid the children are the cards in catalogue order; in the
            // empty state they are the icon, the gap and the label.
            int i = 0;
            foreach (VisualElement child in _content.Children())
            {
                KkMotion.Rise(child, 0.10f + 0.05f * i);
                i++;
            }
        }

        // ---------------- карточки тем ----------------

        private const float ColumnRight = 428f;
        private const float ColumnLeft = 44f;
        private const float RowStep = 144f;
        private const float CardW = 372f;
        private const float CardH = 134f;

        /// <summary>
        /// Shared scroll view covering the whole 844 x 286 area, with both scrollbars hidden,
        /// elastic touch scrolling and 40 px per wheel step.
        /// </summary>
        private static ScrollView Scroll(ScrollViewMode mode)
        {
            var scroll = new ScrollView(mode);
            Kk.Abs(scroll, 0f, 0f, 844f, 286f);
            scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            scroll.touchScrollBehavior = ScrollView.TouchScrollBehavior.Elastic;
            scroll.mouseWheelScrollSize = 40f;
            return scroll;
        }

        private void BuildGrid(List<ThemeDef> themes)
        {
            ScrollView scroll = Scroll(ScrollViewMode.Vertical);
            _content = scroll.contentContainer;
            // Rounds up so an odd count still gets its last row. For example, 5 themes give 3 rows
            // and a content height of 3 * 144 - 10 + 8 = 430. Card i sits in row i / 2, so index 3
            // lands at y 144 in the left column, and even indices start each row at x 428.
            int rows = (themes.Count + 1) / 2;
            _content.style.height = rows * RowStep - BackGap + 8f;
            _content.style.width = 844f;
            for (int i = 0; i < themes.Count; i++)
            {
                VisualElement card = ThemeCard(themes[i]);
                KkUi.Place(card, i % 2 == 0 ? ColumnRight : ColumnLeft, (i / 2) * RowStep, CardW, CardH, 844f);
                _content.Add(card);
            }
            _area.Add(scroll);
        }

        private VisualElement ThemeCard(ThemeDef def)
        {
            // Status is looked up per game, so the same theme can read differently under Fenverel
            // and under Bint.
            ThemeStatus status = ThemesStore.StatusOf(def.Id, _shownGame);
            bool equipped = status == ThemeStatus.Equipped;
            // Equipped counts as owned, so an equipped theme gets neither a price nor a NEW badge.
            bool owned = equipped || status == ThemeStatus.Owned;

            var card = Kk.Box("theme-" + def.Id);
            // overflow hidden: фото обрезается скруглённой карточкой.
            card.style.overflow = Overflow.Hidden;
            card.style.backgroundColor = KkColors.BgDeep;
            Kk.Radius(card, 16f);

            // Фото шире карточки: видимый прямоугольник 372x134 из обёртки 379.4x175.3.
            VisualElement photo = ThemeUi.Photo(def.Photo);
            Kk.Abs(photo, -4f, -21f, 379.44f, 175.334f);
            card.Add(photo);

            // Виньетка — вертикальное затемнение к низу карточки.
            VisualElement fade = ThemeUi.VFade(
                new[]
                {
                    new Color(0.03f, 0.01f, 0.02f, 0f),
                    new Color(0.03f, 0.01f, 0.02f, 0f),
                    new Color(0.03f, 0.01f, 0.02f, 0.9f),
                },
                new[] { 0f, 0.45f, 1f });
            // The gradient stays fully transparent down to 45% of the card height and then darkens
            // to 0.9 alpha at the bottom, behind the name and subtitle.
            card.Add(Kk.Fill(fade));

            // Название и подпись — 20/12, выравнивание по правому краю через Kk.Mirror.
            Label name = ThemeUi.Text(T(def.NameKey), 20f, KkFont.BodyBold, KkColors.TextPrimary, shadow: true);
            KkUi.Place(name, 160f, 78f, 200f, 28f, CardW);
            name.style.unityTextAlign = Kk.Mirror(TextAnchor.MiddleRight);
            Kk.Fit(name, BackGap);
            card.Add(name);

            // Subtitle priority is the equipped text first, then the theme's own subtitle, falling
            // back to the generic owned text when the theme has none.
            Label sub = ThemeUi.Text(equipped ? T("themes.equipped_sub")
                    : def.SubtitleKey == null ? T("themes.owned") : T(def.SubtitleKey),
                12f, KkFont.Body, KkColors.TextSecondary, shadow: true);
            KkUi.Place(sub, 120f, 106f, 240f, 20f, CardW);
            sub.style.unityTextAlign = Kk.Mirror(TextAnchor.MiddleRight);
            Kk.Fit(sub, 8f);
            card.Add(sub);

            // Бедж статуса: «Выбрано», цена или «Только подписчикам»; у купленной — ничего.
            VisualElement badge = null;
            // The checks run in order, so equipped wins over everything. A currency theme shows
            // its offer price, a subscriber-only theme shows the subscriber pill, and an owned but
            // unequipped theme shows no badge.
            if (equipped)
            {
                badge = ThemeUi.Pill(null, BackGap, 4f, 6f, new VisualElement[]
                {
                    ThemeUi.Text(T("themes.equipped_pill"), 13f, KkFont.BodyBold, KkColors.StateSuccess, shadow: false),
                    KkUi.Icon("check", 14f),
                });
            }
            else if (!owned && !def.SubscriberOnly)
            {
                badge = ThemeUi.Pill(null, BackGap, 4f, 6f, new VisualElement[]
                {
                    OfferPriceUi.Amount(ThemesStore.OfferOf(def.Id), 14f, 14f, KkColors.TextPrimary,
                        false, true, 5f, null),
                });
            }
            else if (!owned)
            {
                badge = ThemeUi.SubscriberPill(12f);
            }
            if (badge != null)
            {
                KkUi.PlaceLeft(badge, BackGap, 92f);
                card.Add(badge);
            }

            // The try pill is added only when the store allows a try for this theme in the shown
            // game. The pill sets no tap handler of its own.
            if (ThemesStore.CanTry(def.Id, _shownGame))
            {
                VisualElement action = ThemeUi.Pill(null, BackGap, 4f, 6f, new VisualElement[]
                {
                    ThemeUi.Text(T("themes.try_free"), 11f, KkFont.BodyBlack, KkColors.Gold300, shadow: false),
                    KkUi.Icon("play", 14f),
                });
                KkUi.PlaceRight(action, 20f, BackGap);
                card.Add(action);
            }

            // Тег игры — в углу карточки.
            VisualElement gameTag = ThemeUi.GameTag(ThemeGame.Both, BackGap);
            // The tag is built for ThemeGame.Both whatever game is shown.
            KkUi.PlaceLeft(gameTag, BackGap, BackGap);
            card.Add(gameTag);

            // Бейдж «NEW» — только у некупленных новинок.
            if (def.IsNew && !owned)
            {
                VisualElement newTag = ThemeUi.Pill(KkColors.Coral, BackGap, 4f, 6f,
                    ThemeUi.Text(T("themes.new_badge"), 11f, KkFont.BodyBlack, KkColors.TextPrimary, shadow: false));
                KkUi.PlaceRight(newTag, BackGap, BackGap);
                card.Add(newTag);
                // Мерцание бейджа со случайной фазой.
                KkMotion.Twinkle(newTag, 2.2f, Random.value);
            }

            // Контур карточки: зелёный у выбранной темы.
            VisualElement frame = Kk.Solid(Color.clear, 16f,
                equipped ? KkColors.StateSuccess : KkColors.GlassStroke, equipped ? 2f : 1f);
            // Added last, so the outline draws over the photo, the fade and the badges.
            card.Add(Kk.Fill(frame));

            // The game is copied into a local, so the tap opens the preview for the game this card
            // was built under.
            ThemeGame game = _shownGame;
            Kk.Tap(card, () => Router.Push(ThemesRoutes.Preview(def.Id, game)));
            return card;
        }

        /// <summary>
        /// Empty state is a centred column with a dimmed sparkle and a message. It becomes
        /// _content, so Stagger animates its three children.
        /// </summary>
        private void BuildEmpty()
        {
            _content = KkUi.Column(Align.Center);
            Kk.Fill(_content);
            _content.style.justifyContent = Justify.Center;
            VisualElement spark = KkUi.Icon("sparkle", 40f);
            spark.style.opacity = 0.7f;
            _content.Add(spark);
            _content.Add(KkUi.Gap(0f, BackGap));
            _content.Add(ThemeUi.Text(T("themes.tab_empty"), 14f, KkFont.BodyBold, KkColors.TextSecondary, shadow: false));
            _area.Add(_content);
        }

        // ---------------- рубашки (#6) ----------------

        private const float BackLeft = 54f;
        private const float BackTop = 8f;
        private const float BackGap = 10f;
        private const float BackW = 116f;
        private const float BackH = 236f;

        private void BuildBacks()
        {
            // _shownCollection is passed as is, which is null for the "all" filter.
            List<CardBackDef> backs = ThemesStore.Flow.Catalog.BacksFor(_shownCollection);
            ScrollView scroll = Scroll(ScrollViewMode.Horizontal);
            _content = scroll.contentContainer;
            // Ширина ряда — по числу рубашек, с полями по обоим краям.
            _content.style.width = BackLeft * 2f + backs.Count * BackW
                + Mathf.Max(0, backs.Count - 1) * BackGap;
            // Height is 8 top + 236 tile + 8 bottom = 252.
            _content.style.height = BackTop + BackH + 8f;
            // With 4 backs the width is 54 * 2 + 4 * 116 + 3 * 10 = 602, and tile i starts at x 54
            // + i * 126, so tile 2 sits at 306. Max keeps an empty list at width 108 instead of
            // subtracting a gap.
            for (int i = 0; i < backs.Count; i++)
            {
                VisualElement tile = BackTile(backs[i]);
                Kk.Abs(tile, BackLeft + i * (BackW + BackGap), BackTop, BackW, BackH);
                _content.Add(tile);
            }
            _area.Add(scroll);
        }

        /// <summary>Плитка рубашки: превью колоды, название, игра и статус или цена.</summary>
        private VisualElement BackTile(CardBackDef def)
        {
            // Unlike theme status, card back status takes no game argument.
            ThemeStatus status = ThemesStore.CardBackStatusOf(def.Id);
            bool equipped = status == ThemeStatus.Equipped;
            // Every status other than Available counts as owned here, including Locked. This flag
            // picks the status pill branch and skips the corner sticker.
            bool owned = status != ThemeStatus.Available;
            // Premium decks get the KkBox panel with a gold outline and others get the glass
            // panel. In both cases the outline takes the success colour when the back is equipped.
            VisualElement card = def.PremiumDeck
                ? new KkBox(KkColors.Hex(0xE9BE6E, 0.33f), KkColors.Hex(0x104A3E, 0.13f), 18f, 90f, false)
                    .Stroke(equipped ? KkColors.StateSuccess : KkColors.Gold500, 1.5f)
                : Kk.Solid(KkColors.GlassFill, 18f,
                    equipped ? KkColors.StateSuccess : KkColors.GlassStroke, equipped ? 1.5f : 1f);
            card.name = "back-" + def.Id;
            VisualElement art = Kk.Box("art");
            Kk.Abs(art, BackGap, 14f, 96f, 120f);
            // Premium art uses the image named from the id plus the rotated king face. Other backs
            // stack two copies of def.Texture at slightly different offsets.
            if (def.PremiumDeck)
            {
                // Премиум-колода: рубашка и повёрнутая над ней карта «♠ K».
                art.Add(ThemeUi.CardImage("card_back_" + def.Id, 6f, 0f, 71.68f, -8f));
                var face = new KkCardFace("K", "spade", 64f);
                Kk.Abs(face, 30f, 4f, 64f, 90f);
                KkUi.Rotate(face, 9f);
                art.Add(face);
            }
            else
            {
                art.Add(ThemeUi.CardImage(def.Texture, 6f, 0f, 71.68f, -8f));
                art.Add(ThemeUi.CardImage(def.Texture, 9.46f, 4f, 71.68f, 6f));
            }

            // Глаз — превью этой рубашки за столом.
            VisualElement eye = Kk.Solid(KkColors.Hex(0x170912, 0.70f), 14f, KkColors.GlassStroke);
            // Negative offsets push the eye button past the art's top-left corner.
            Kk.Abs(eye, -6f, -8f, 28f, 28f);
            eye.style.alignItems = Align.Center;
            eye.style.justifyContent = Justify.Center;
            eye.Add(KkUi.Icon("eye", 16f));
            Kk.Tap(eye, () => Router.Push(ThemesRoutes.CardBackPreview(def.Id)));
            art.Add(eye);

            // Бейдж: премиум-колода — золотой, новинка — коралловый «NEW».
            if (def.PremiumDeck || def.IsNew)
            {
                // A premium deck that is also new shows only the deck badge, because PremiumDeck
                // is checked first for both colour and label.
                VisualElement tag = Kk.Solid(def.PremiumDeck ? KkColors.Gold500 : KkColors.Coral, 8f);
                tag.style.position = Position.Absolute;
                tag.style.right = -6f;
                tag.style.top = -8f;
                tag.style.maxWidth = 70f;
                tag.style.height = 17f;
                tag.style.paddingLeft = 6f;
                tag.style.paddingRight = 6f;
                tag.style.justifyContent = Justify.Center;
                Label tagLabel = Kk.Text(T(def.PremiumDeck ? "themes.deck_badge" : "themes.new_badge"),
                    10f, KkFont.BodyBlack, def.PremiumDeck ? KkColors.PlumDark : KkColors.TextPrimary, TextAnchor.MiddleCenter, false);
                Kk.Fit(tagLabel, 7f);
                tag.Add(tagLabel);
                art.Add(tag);
            }
            card.Add(art);

            Label name = Kk.Text(T(def.NameKey), 13f, KkFont.BodyBold, KkColors.TextPrimary, TextAnchor.MiddleCenter, false);
            Kk.Abs(name, 8f, 144f, 100f, 22f);
            Kk.Fit(name, 8f);
            card.Add(name);

            // Пилюля игры по центру.
            VisualElement game = ThemeUi.Center(ThemeUi.GameTag(def.Game, 9f));
            Kk.Abs(game, 8f, 168f, 100f, 18f);
            card.Add(game);

            // Exactly one branch below assigns status_pill. status_fill is set only for equipped,
            // and that single value later chooses both the fill and the absence of a stroke.
            VisualElement status_pill;
            Color? status_fill = null;
            if (equipped)
            {
                status_fill = KkColors.Hex(4177791, 0.18f);
                status_pill = KkUi.Row(gap: 0f, align: Align.Center);
                status_pill.Add(Kk.Text(T("themes.equipped_pill"), 13f, KkFont.BodyBold, KkColors.StateSuccess,
                    TextAnchor.MiddleCenter, false));
                status_pill.Add(KkUi.Gap(4f, 0f));
                status_pill.Add(KkUi.Icon("check", 14f));
            }
            else if (owned)
            {
                status_pill = Kk.Text(T("themes.cb_equip"), 13f, KkFont.BodyBold, KkColors.TextPrimary,
                    TextAnchor.MiddleCenter, false);
            }
            else if (def.SubscriberOnly)
            {
                status_pill = ThemeUi.SubscriberPill(11f);
            }
            else
            {
                // The flag passed to Amount is whether the back's currency is CardBackPrice.Gold.
                status_pill = OfferPriceUi.Amount(ThemesStore.CardBackOffer(def), 13f, 12f, KkColors.TextPrimary,
                    def.Currency == CardBackPrice.Gold, false, 3f, null);
            }
            // Заливка плашки: зелёная у выбранной рубашки, иначе нейтральная.
            Color targetStatus = status_fill ?? KkColors.GlassFillStrong;
            // Обводка — только у невыбранной рубашки.
            var statusTile = Kk.Solid(targetStatus, 12f, status_fill.HasValue ? (Color?)null : KkColors.GlassStroke);
            Kk.Abs(statusTile, BackGap, 194f, 96f, 30f);
            statusTile.style.alignItems = Align.Center;
            statusTile.style.justifyContent = Justify.Center;
            statusTile.Add(status_pill);
            card.Add(statusTile);
            // Уголок предложения — только у непокупанных рубашек, продающихся за валюту.
            if (!owned && !def.SubscriberOnly)
            {
                // Only backs that are not owned and not subscriber-only get a sticker, and it is
                // added only when CornerBadge returns one.
                VisualElement sticker = OfferPriceUi.CornerBadge(ThemesStore.CardBackOffer(def),
                    right: 4f, top: 185f, fontSize: 9f);
                if (sticker != null) card.Add(sticker);
            }

            // A tap anywhere on the tile goes through TapBack, while the eye button carries its
            // own preview route.
            Kk.Tap(card, () => TapBack(def));
            return card;
        }

        private async void TapBack(CardBackDef def)
        {
            // Status is read again at tap time rather than taken from the value the tile was built
            // with.
            ThemeStatus status = ThemesStore.CardBackStatusOf(def.Id);
            // An unbought premium deck goes to its preview before the switch, so its purchase
            // never starts from the tile itself.
            if (def.PremiumDeck && status == ThemeStatus.Available)
            {
                // Премиум-колода — сначала экран предпросмотра с покупкой.
                Router.Push(ThemesRoutes.CardBackPreview(def.Id));
                return;
            }
            switch (status)
            {
                // A locked back ignores the tap.
                case ThemeStatus.Locked: return;
                case ThemeStatus.Owned:
                case ThemeStatus.Equipped:
                    // Both owned and already equipped backs call EquipCardBack and play the equip
                    // cue.
                    ThemesStore.EquipCardBack(def.Id);
                    Feedback.Play(Cue.Confirm);
                    return;
                // Reached for Available and any other status not listed above.
                default:
                    // Рубашка для подписчиков — ведём к планам подписки.
                    if (def.SubscriberOnly)
                    {
                        ThemesRoutes.OpenPlans();
                        return;
                    }
                    // The Alive check after the await keeps toasts and routes off a disposed
                    // screen. Outcomes not listed in the switch give no feedback.
                    PurchaseOutcome purchased = await ThemesStore.PurchaseCardBack(def.Id, true);
                    if (!Alive) return;
                    switch (purchased)
                    {
                        // Too few gems opens the currency store; offline and refused purchases
                        // show their own toasts.
                        case PurchaseOutcome.InsufficientGems: ThemesRoutes.OpenStore(); break;
                        case PurchaseOutcome.Purchased: Feedback.Play(Cue.Reward); break;
                        case PurchaseOutcome.Offline: Toast(T("music.error_offline")); break;
                        case PurchaseOutcome.UnknownTheme:
                        case PurchaseOutcome.Refused: Toast(T("themes.cb_unavailable")); break;
                    }
                    break;
            }
        }
    }
}
