/*
 * Builds the lobby surface once in Build, absolutely placing each block on a fixed grid, paints it
 * from the profile, wallet, daily-reward and VIP stores, and repaints whenever they raise Changed
 * until OnDispose unhooks them. OnEnter plays a staggered entrance, starts the chat feed and
 * begins a server refresh whose completion schedules AfterEntrance. AfterEntrance may open the
 * daily-reward sheet once per process, then raises LobbyShown. A daily claim runs through
 * ClaimFrom, which holds wallet repaints while coin and gem icons fly from the sheet into the
 * wallet chips and releases them when the last one lands. The champions feed is fetched on enter,
 * resume and reconnect; a request counter lets only the newest reply switch the bottom row between
 * a full-width chat strip and a champion card beside a narrower chat.
 */
using System;
using System.Collections.Generic;
using Fenverel.App;
using Fenverel.Bint;
using Fenverel.Core.Audio;
using Fenverel.Core.Content;
using Fenverel.Core.UI;
using Fenverel.Features.Tutorial.Bint;
using Fenverel.Notifications;
using Fenverel.Progress;
using Fenverel.Rooms;
using Fenverel.Shell.Data;
using Fenverel.Social;
using Fenverel.Social.Hub;
using Fenverel.Store;
using Fenverel.Themes;
using Fenverel.Tournaments;
using Fenverel.Tutorial;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
using Loc = Fenverel.Core.Loc.Loc;

namespace Fenverel.Shell.Home
{
    /// <summary>Home: one player card (avatar + name + title, level and XP) top-right, bell, gift and wallet in the top bar, the VIP pill beside it; the Fenverel and Bint boards in the middle, the online friends, room tiles and the live Majalis on the left column, the public chat (or the newest champions) along the bottom and the navigation rail on the right edge.</summary>
    public sealed class HomeScreen : ShellScreen
    {
        /// <summary>
        /// Played on OnEnter and again on OnResume, so returning from another screen brings the
        /// lobby music back.
        /// </summary>
        private const string MenuTrack = "music_majlis_evening";

        /// <summary>
        /// The layout is a fixed grid, and the edges line up exactly. The column runs 12 to 238,
        /// the Bint board 246 to 505, the Fenverel board 513 to 772 (Right) and the rail starts at
        /// 780. That leaves an 8px gutter everywhere; changing one width means shifting its
        /// neighbours.
        /// </summary>
        private const float RailX = 780f, RailW = 56f;
        private const float RailY = 8f, RailH = 374f;
        private const float Right = 772f;
        private const float TopY = 8f, TopH = 42f;
        /// <summary>
        /// ContentY + ContentH = 342 is also the bottom edge BuildMajalis uses, and ChatY sits 8px
        /// below it.
        /// </summary>
        private const float ContentY = 58f, ContentH = 284f;
        private const float GameW = 259f;
        private const float FenverelX = 513f;
        private const float BintX = 246f;
        private const float ColX = 12f;
        private const float ColW = 226f;
        private const float ChatY = 350f, ChatH = 32f;
        private const float ChipW = 214f;
        private const float VipW = 104f;
        private const float XpW = 92f;
        private const float FriendsCardH = 120f;
        private const float TileH = 60f;
        private const float TileGap = 6f;
        private const float ChampionGap = 8f;

        /// <summary>
        /// One entry per board in build order: Fenverel is index 0 and Bint, when enabled, is index
        /// 1. That index drives the entrance and ambient staggers.
        /// </summary>
        private readonly List<GameCard> _games = new List<GameCard>();

        // Nested rings → animated while the screen is up.
        private readonly List<VisualElement> _micRings = new List<VisualElement>();

        /// <summary>
        /// Filled by BuildStars and read by StartAmbient, which gives each star its own twinkle
        /// timing.
        /// </summary>
        private readonly List<VisualElement> _stars = new List<VisualElement>();

        /// <summary>
        /// Handles to one board's animated parts, kept so OnEnter and StartAmbient can reach them
        /// after BuildGame returns. Art and Tagline may stay null.
        /// </summary>
        private sealed class GameCard
        {
            public VisualElement Card;
            public VisualElement Art;
            public VisualElement Title, Tagline, Tags, Players, Learn, Rules;
            public HomePlayPill Play;
            /// <summary>
            /// Holds the left flanker, then the right flanker, then the centre card, in the order
            /// BuildGame adds them.
            /// </summary>
            public readonly List<VisualElement> Cards = new List<VisualElement>();
        }

        /// <summary>
        /// Everything that differs between the two boards. BuildGame expects three Fallback colours
        /// and three Cards entries, and a null TaglineKey means no tagline row.
        /// </summary>
        private sealed class GameSpec
        {
            public float X;
            public string Id, Art, TitleKey, TaglineKey, TagsKey, PlayersKey, LearnKey, LearnIcon;
            public Color[] Fallback;
            public Color Edge;
            public (string rank, string slot)[] Cards;
            public Action Learn, Rules, Play;
        }

        // The player card, top-right. Built once, painted on ProfileStore.Changed.
        // refs for repaint
        private VisualElement _chip;
        private Label _name;
        private VisualElement _avatar, _titleSlot;
        private Label _level;
        private VisualElement _xpFill;
        /// <summary>
        /// Holds the last target width, not the drawn width, so a repaint that interrupts an ease
        /// starts the next ease from that target.
        /// </summary>
        private float _xp;                       // last fill width, for the ease on change

        // The top bar: bell → notifications, gift → daily reward, then the two currency chips.
        private VisualElement _topBar;
        /// <summary>
        /// The detach action returned by NotificationsRoutes.AttachBadge, invoked in OnDispose.
        /// </summary>
        private Action _bellBadgeOff;

        private KkCurrencyChip _gems, _coins;
        /// <summary>
        /// Shown only while the daily reward can be claimed (PaintDaily). StartAmbient breathes its
        /// parent, which is the gift button.
        /// </summary>
        private VisualElement _giftDot;

        /// <summary>The VIP subscription pill beside the player card.</summary>
        private VisualElement _subscription;

        private VisualElement _tiles;        // join code · create room · open rooms, under the friends card
        private HomeFriendsCard _friendsCard;    // the online-friends card, top of the column
        private VisualElement _majalis;      // live majlis row, under the tiles
        private VisualElement _micDisc;      // live majlis mic
        private VisualElement _liveDot;      // live dot blink

        private VisualElement _rail;         // for the enter slide
        private VisualElement _railBar;      // items pop over it
        private HomeChatStrip _chat;         // the open-chat entry along the bottom
        private HomeChampionCard _champion;  // newest tournament champion, shown while there is one
        private bool _championShown;         // for the layout switch
        private int _championAsk;            // stale refresh loses to the newest

        // True between tapping Claim and the coins landing, so a concurrent refresh can't roll the wallet ahead of the flying coins.
        private bool _holdWallet;
        private bool _claiming;              // once per claim
        private static bool _dailyShown;     // the gift-box popup shows once per process — the screen is rebuilt on every return.
        /// <summary>
        /// These flags are fixed at construction. The last three feed AfterEntrance's decision to
        /// open the daily sheet, and _previewSoon only triggers the store Soon notice.
        /// </summary>
        private readonly bool _previewSoon, _autoClaim, _dailyPopup, _forceDaily;

        /// <summary>The home surface is up (entrance and returns) — raised once the daily popup, if any, has closed.</summary>
        public static Action<Router> LobbyShown;

        /// <summary>
        /// All flags default to the plain lobby. autoClaim and forceDaily force the daily sheet
        /// open, and autoClaim also holds back the tutorial offer.
        /// </summary>
        public HomeScreen(bool previewSoon = false, bool autoClaim = false, bool dailyPopup = true, bool forceDaily = false)
        {
            _forceDaily = forceDaily;

            _previewSoon = previewSoon;
            _autoClaim = autoClaim;
            _dailyPopup = dailyPopup;
        }

        /// <summary>
        /// Root.Add runs in this order, so later blocks are drawn over earlier ones. The champion
        /// card is added after the chat strip, and the rail is added last.
        /// </summary>
        public override void Build()
        {
            HomeNight.Apply(Backdrop);
            BuildStars();
            BuildPlayerCard();
            BuildTopBar();
            BuildSubscriptionPill();
            BuildGames();
            BuildColumn();
            BuildMajalis();
            BuildChat();
            BuildChampion();
            BuildRail();

            // The first paint happens before the store subscriptions and passes roll: false, so
            // the chips show the current values without counting.
            PaintProfile(); PaintWallet(roll: false); PaintDaily();
            // Each handler hooked here is unhooked in OnDispose. A handler left hooked would keep
            // painting a disposed screen. Vip.Changed reuses OnProfile because the name's VIP
            // styling is painted there.
            ProfileStore.Changed += OnProfile; WalletStore.Changed += OnWallet; DailyRewardStore.Changed += PaintDaily;
            Vip.Changed += OnProfile;
        }

        protected override void OnDispose()
        {
            ProfileStore.Changed -= OnProfile; WalletStore.Changed -= OnWallet; DailyRewardStore.Changed -= PaintDaily;
            Vip.Changed -= OnProfile;
            // Detaches the bell's unread badge. The null check covers a dispose that happens
            // before BuildTopBar ran.
            _bellBadgeOff?.Invoke();
            _chat.Dispose();
        }

        /// <summary>
        /// After a reconnect the stores are re-fetched and repainted, but the entrance and the
        /// daily popup are not replayed; entering is false.
        /// </summary>
        public override void OnReconnected()
        {
            PaintProfile();
            Refresh(false);
            LoadChampions(false);
        }

        public override void OnEnter()
        {
            KkMotion.Drop(_chip, 0.02f);
            KkMotion.Pop(_avatar, 0.14f, 0.5f, 0.5f);
            // Counts the level label up from 0 to the current level, formatting each step with the
            // home.level text, so it matches what PaintProfile writes.
            KkMotion.CountUp(_level, 0L, ProfileStore.Level.Level, 0.7f, v => T("home.level", v), 0.25f);

            KkMotion.Drop(_topBar, 0.06f);
            int barIndex = 0;
            foreach (VisualElement child in _topBar.Children())
            {
                // Only elements that hold children pop, and only they advance the stagger index.
                // The bell, gift and wallet therefore start 0.05s apart, at 0.12, 0.17 and 0.22.
                if (child.childCount != 0) KkMotion.Pop(child, 0.12f + 0.05f * barIndex++, 0.6f, 0.45f);
            }
            KkMotion.Drop(_subscription, 0.08f);
            KkMotion.Pop(_subscription, 0.2f, 0.6f, 0.45f);
            // While a claim's coins are in the air, the chips must not be re-introduced with the
            // new totals before the flight lands.
            if (!_holdWallet)
            {
                _gems.Intro(WalletStore.Gems, 0.3f);
                _coins.Intro(WalletStore.Coins, 0.35f);
            }

            // The rail slides in from the outer edge: from 40px right in right-to-left layouts,
            // otherwise from 40px left.
            float slide = Loc.IsRtl ? 40f : -40f;
            KkMotion.Opacity(_rail, 0f, 1f, 0.24f, 0.05f, Ease.OutCubic);
            KkMotion.Translate(_rail, new Vector2(slide, 0f), Vector2.zero, 0.55f, 0.05f, Ease.OutBack);
            int railIndex = 0;
            foreach (VisualElement item in _railBar.Children())
                KkMotion.Pop(item, 0.16f + 0.04f * railIndex++, 0.5f, 0.4f);

            for (int g = 0; g < _games.Count; g++)
            {
                GameCard game = _games[g];
                // Board g starts at 0.08 + 0.1·g, so Fenverel starts at 0.08s and Bint at 0.18s. All
                // of the board's pieces are offset from this.
                float delay = 0.08f + 0.1f * g;
                KkMotion.Pop(game.Card, delay, 0.92f, 0.6f);
                KkMotion.Translate(game.Card, new Vector2(0f, 24f), Vector2.zero, 0.6f, delay, Ease.OutBack);
                if (game.Art != null) KkMotion.ScaleTo(game.Art, 1.08f, 1f, 1.1f, delay, Ease.OutCubic);
                KkMotion.Enter(game.Title, delay + 0.14f, 12f, 0.24f);
                if (game.Tagline != null) KkMotion.Enter(game.Tagline, delay + 0.18f, 10f, 0.24f);
                KkMotion.Pop(game.Tags, delay + 0.22f, 0.6f, 0.4f);
                KkMotion.Pop(game.Players, delay + 0.26f, 0.6f, 0.4f);
                // The cards deal up from below the board and swing into their fan.
                for (int c = 0; c < game.Cards.Count; c++)
                {
                    VisualElement card = game.Cards[c];
                    float cardDelay = delay + 0.22f + 0.08f * c;
                    // Pivoting at the bottom centre makes the rotation below swing each card about
                    // its base.
                    card.style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(100f));
                    KkMotion.Translate(card, new Vector2(0f, 90f), Vector2.zero, 0.7f, cardDelay, Ease.OutBack);
                    KkMotion.Opacity(card, 0f, 1f, 0.14f, cardDelay, Ease.OutCubic);
                    // The starting angle comes from the index, not the card's place in the fan. c
                    // = 0, 1, 2 start at −16°, 0° and +16° and all ease to 0°, which is the outer
                    // box's rotate. The flankers' 14° tilt is drawn inside that box.
                    float swing = (c - 1) * 16f;
                    Tween.Custom(card, swing, 0f, 0.7f, (e, v) => e.style.rotate = new Rotate(new Angle(v, AngleUnit.Degree)), Ease.OutBack, startDelay: cardDelay);
                }
                KkMotion.PopButton(game.Play, delay + 0.5f);
                KkMotion.Pop(game.Learn, delay + 0.56f, 0.5f, 0.4f);
                // The rules chip pops at +0.3s, before the Play pill (+0.5s) and the learn chip
                // (+0.56s).
                KkMotion.Pop(game.Rules, delay + 0.3f, 0.5f, 0.4f);
            }

            KkMotion.Rise(_friendsCard, 0.14f, 18f, 0.34f);
            KkMotion.Pop(_friendsCard, 0.14f, 0.92f, 0.4f);
            // The friends card runs its own inner entrance on the same 0.14s beat as the rise and
            // pop applied to it from outside.
            _friendsCard.Enter(0.14f);
            int tileIndex = 0;
            foreach (VisualElement tile in _tiles.Children())
            {
                KkMotion.Rise(tile, 0.24f + 0.06f * tileIndex, 18f, 0.34f);
                // Finds the child named "icon" that TileIcon and PlusDisc set, so each tile's
                // glyph pops after its tile rises.
                VisualElement icon = tile.Q("icon");
                if (icon != null) KkMotion.Pop(icon, 0.3f + 0.06f * tileIndex, 0.3f, 0.5f);
                tileIndex++;
            }
            KkMotion.Rise(_majalis, 0.36f, 18f, 0.34f);
            KkMotion.Pop(_micDisc, 0.5f, 0.3f, 0.5f);
            KkMotion.Opacity(_chat, 0f, 1f, 0.24f, 0.4f, Ease.OutCubic);
            KkMotion.Translate(_chat, new Vector2(0f, 30f), Vector2.zero, 0.55f, 0.4f, Ease.OutBack);

            Music.Play(MenuTrack);
            // The chat feed starts only when the same remote flag that decides in BuildChat
            // whether the strip is visible is on.
            if (RemoteContent.Flag("publicChat", true)) _chat.Start();
            Refresh(true);
            LoadChampions(true);
            if (_previewSoon) Soon("home.nav_store");
            // With autoClaim the tutorial offer is skipped here, and AfterEntrance also holds back
            // on it.
            if (TutorialProgress.OfferPending && !_autoClaim)
            {
                // After 900ms both the screen and the offer are checked again. The player may have
                // left, or the offer may have been taken, during the wait.
                Root.schedule.Execute(() =>
                {
                    if (Alive && TutorialProgress.OfferPending) Router.Open(TutorialRoutes.Offer());
                }).StartingIn(900);
            }
        }

        /// <summary>
        /// Starts the looping motion; every tween goes through Loop. The stagger values differ per
        /// element so nothing pulses in step.
        /// </summary>
        protected override void StartAmbient()
        {
            // Star i twinkles with period 2.4 + 0.37·(i mod 5) and starts i·0.23s late. Star 7
            // runs 3.14s, starting at 1.61s.
            for (int i = 0; i < _stars.Count; i++)
                Loop(KkMotion.Twinkle(_stars[i], 2.4f + 0.37f * (i % 5), i * 0.23f));

            for (int g = 0; g < _games.Count; g++)
            {
                GameCard game = _games[g];
                // Only the first child of each card box floats. The box's rotate, set by the
                // entrance, and the inner float stay on separate elements.
                for (int c = 0; c < game.Cards.Count; c++)
                    Loop(ShellArt.Float(game.Cards[c][0], c * 0.27f + g * 0.4f, 3.5f, 1.6f, 3.4f + 0.3f * c));
                // The Fenverel pill shimmers every 2.8s after 1.1s, and the Bint pill every 4.2s
                // after 2.0s.
                Loop(game.Play.Shimmer(2.8f + g * 1.4f, 1.1f + g * 0.9f));
            }

            // Two pulsing rings behind the live mic, staggered — read as a room whose mic is open.
            for (int r = 0; r < _micRings.Count; r++)
            {
                VisualElement ring = _micRings[r];
                ring.style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(50f));
                // With cycles −1 the tween repeats without end. Each cycle grows the ring from
                // scale 1 to 1.6 while its opacity falls from 0.7 to 0, and the second ring lags
                // 0.7s.
                Loop(Tween.Custom(ring, 0f, 1f, 2.1f, (e, k) =>
                {
                    float scale = 1f + 0.6f * k;
                    e.style.scale = new Scale(new Vector2(scale, scale));
                    e.style.opacity = 0.7f * (1f - k);
                }, Ease.OutSine, cycles: -1, startDelay: 0.7f * r));
            }

            // The opacity follows 0.35 + 0.65·|cos(kπ)|: full at k = 0 and 1, and down to 0.35 at
            // k = 0.5. That gives one dip per 1.1s.
            Loop(Tween.Custom(_liveDot, 0f, 1f, 1.1f,
                (e, k) => e.style.opacity = 0.35f + 0.65f * Mathf.Abs(Mathf.Cos(k * Mathf.PI)), Ease.Linear, cycles: -1));

            // The claim state is read once, when the loops start. The breathing goes on the gift
            // button, the dot's parent.
            if (DailyRewardStore.State.CanClaim) Loop(KkMotion.Breathe(_giftDot.parent, 0.08f, 1.3f));
            _friendsCard.Ambient(Loop);
        }

        public override void OnResume()
        {
            // Returning to the lobby repaints and re-fetches without replaying the entrance or the
            // daily popup. LobbyShown is raised right away instead of waiting for AfterEntrance.
            PaintProfile();
            Music.Play(MenuTrack);
            Refresh(false);
            LoadChampions(false);
            LobbyShown?.Invoke(Router);
        }

        /// <summary>
        /// Fire-and-forget refresh of the three stores. Failures are only logged, and the entrance
        /// follow-up is still scheduled after a failure.
        /// </summary>
        private async void Refresh(bool entering)
        {
            try
            {
                // The daily refresh starts first and is awaited last, so it runs alongside the
                // profile and wallet calls, which run one after the other.
                Awaitable daily = DailyRewardStore.Refresh();
                await ProfileStore.RefreshFromServer();
                if (!Alive) return;
                await WalletStore.Refresh();
                if (!Alive) return;
                await daily;
            }
            catch (Exception e) { Debug.LogWarning("[Home] refresh: " + e.Message); }
            // AfterEntrance runs 500ms after the refresh settles, whether it succeeded or not, and
            // only on entry.
            if (entering && Alive) Root.schedule.Execute(AfterEntrance).StartingIn(500);
        }

        /// <summary>
        /// Decides whether the lobby opens with the daily-reward sheet and raises LobbyShown when
        /// the lobby is truly free.
        /// </summary>
        private void AfterEntrance()
        {
            // Bails out if another screen was pushed during the wait. The object cast makes this a
            // plain reference comparison.
            if (!Alive || (object)Router.Top != this) return;
            // While a tutorial offer is pending, neither the daily sheet nor LobbyShown fires.
            if (TutorialProgress.OfferPending && !_autoClaim) return;
            // autoClaim and forceDaily open the sheet unconditionally. Otherwise the sheet opens
            // only if popups are allowed, it has not shown this process, a claim is available and
            // no other sheet is open.
            bool showDaily = _autoClaim || _forceDaily
                || (_dailyPopup && !_dailyShown && DailyRewardStore.State.CanClaim && !Router.HasSheet);
            if (!showDaily)
            {
                LobbyShown?.Invoke(Router);
                return;
            }
            // The flag is set before opening, so a rebuilt HomeScreen in the same process will not
            // show the popup again.
            _dailyShown = true;
            OpenDaily(_autoClaim).Closed += () =>
            {
                if (Alive) LobbyShown?.Invoke(Router);
            };
        }

        /// <summary>
        /// The sheet receives ClaimFrom as its claim action, so claiming from the popup or from the
        /// gift button takes the same animated path. The second action opens the daily tasks.
        /// </summary>
        private Sheet OpenDaily(bool autoClaim = false)
        {
            return Router.Open(new DailyRewardSheet(ClaimFrom, () => Router.Push(ProgressRoutes.DailyTasks()), autoClaim));
        }

        // The navy night behind the lobby — a scatter of faint stars.
        private void BuildStars()
        {
            // The fixed seed places the same 16 stars every time the screen is rebuilt.
            var rnd = new System.Random(22);
            for (int i = 0; i < 16; i++)
            {
                float d = 2f + (float)rnd.NextDouble() * 3.5f;
                var star = KkUi.Glow(new Color(0.75f, 0.88f, 1f, 1f));
                star.pickingMode = PickingMode.Ignore;
                star.style.position = Position.Absolute;
                star.style.left = Length.Percent((float)rnd.NextDouble() * 100f);
                star.style.top = Length.Percent((float)rnd.NextDouble() * 70f);
                // d is drawn from [2, 5.5), so star sizes run from 4.8px to just under 13.2px.
                // Their tops stay in the upper 70% of the backdrop.
                star.style.width = d * 2.4f; star.style.height = d * 2.4f;
                star.style.opacity = 0.4f;
                Backdrop.Add(star); _stars.Add(star);
            }
        }

        // ── player card ──────────────────────────────────────────────

        /// <summary>The player pill: glass with a 40px avatar well on the trailing side; title badge and name on top, the XP track with the level beneath.</summary>
        private void BuildPlayerCard()
        {
            // The chip is tappable as a whole to open the profile. The title slot inside it has
            // its own tap to the titles screen.
            _chip = HomeNight.Glass(21f);
            _chip.name = "player-card";
            KkUi.Place(_chip, 558f, TopY, ChipW, TopH, 844f);
            Kk.Tap(_chip, () => Router.Push(AppRoutes.Profile()), Cue.UiTap);

            var faceWrap = Kk.Solid(KkColors.Hex(0x0B1428), 20f, KkColors.Faint(0.5f), 1.2f);
            // The 40px avatar well starts at x 171 of the 214px chip, leaving 3px at the trailing
            // edge.
            KkUi.Place(faceWrap, 171f, 1f, 40f, 40f, ChipW);
            faceWrap.style.alignItems = Align.Center; faceWrap.style.justifyContent = Justify.Center;
            _avatar = AvatarImages.Face(ProfileStore.AvatarId, 36f);
            faceWrap.Add(_avatar);
            _chip.Add(faceWrap);

            // The text rows are right-anchored 52px in, to clear the avatar well. That limits the
            // header to 214 − 52 − 10 = 152px.
            float textRight = 52f;
            var head = KkUi.Row(5f, Align.Center);
            KkUi.PlaceRight(head, textRight, 4f);
            head.style.height = 19f;
            head.style.maxWidth = ChipW - textRight - 10f;
            _titleSlot = Kk.Box("title");
            Kk.Tap(_titleSlot, () => Router.Push(ProgressRoutes.Titles()), Cue.UiTap);
            head.Add(_titleSlot);
            head.Add(KkUi.Gap(5f, 0f));
            _name = Kk.Text("", 13.5f, KkFont.BodyBold, null, TextAnchor.MiddleRight, false);
            // The name may shrink and is clipped at 104px, so a long name cannot push the title
            // badge out of the header.
            _name.style.flexShrink = 1;
            _name.style.maxWidth = 104f;
            _name.style.overflow = Overflow.Hidden;
            head.Add(_name);
            _chip.Add(head);

            var xpRow = KkUi.Row(0f, Align.Center);
            KkUi.PlaceRight(xpRow, textRight, 24f);
            xpRow.style.height = 14f;
            var track = Kk.Solid(KkColors.Faint(0.14f), 3f, null, 1f);
            track.style.width = XpW; track.style.height = 6f;
            track.style.overflow = Overflow.Hidden;
            _xpFill = new KkBox(HomeNight.CyanDeep, HomeNight.Cyan, 3f, 0f, false);
            _xpFill.style.position = Position.Absolute;
            _xpFill.style.top = 0; _xpFill.style.bottom = 0;
            // The fill is pinned to the reading-start edge, so the bar grows from the right in
            // right-to-left layouts.
            if (Loc.IsRtl) { _xpFill.style.right = 0; }
            else { _xpFill.style.left = 0; }
            _xpFill.style.width = 0;
            track.Add(_xpFill);
            xpRow.Add(track);
            xpRow.Add(KkUi.Gap(7f, 0f));
            _level = Kk.Text("", 10.5f, KkFont.Body, HomeNight.Gold, TextAnchor.MiddleRight, false);
            xpRow.Add(_level);
            _chip.Add(xpRow);
            Root.Add(_chip);
        }

        private void OnProfile() => PaintProfile();

        /// <summary>
        /// Repaints everything in the player card from ProfileStore and Vip. It runs on Build, on
        /// each Changed, and on resume and reconnect.
        /// </summary>
        private void PaintProfile()
        {
            _name.text = ProfileStore.DisplayName;
            VipLook.Restyle(_name, Vip.Active, KkColors.TextPrimary);
            AvatarImages.Paint(_avatar, ProfileStore.AvatarId);
            PlayerLevel lv = ProfileStore.Level;
            _level.text = T("home.level", lv.Level);
            // The badge is rebuilt on every paint, so a title change replaces the old badge
            // instead of adding a second one.
            _titleSlot.Clear(); _titleSlot.Add(ShellArt.TitleBadge(lv.Title, 8f, 64f));
            // The fill eases between values.
            float targetW = XpW * Mathf.Clamp01(lv.Fraction);
            // A running ease is stopped first so two tweens never write the width at once. A
            // fraction of 0.5 targets 92 · 0.5 = 46px, reached 0.3s after the paint.
            Tween.StopAll(_xpFill);
            Tween.Custom(_xpFill, _xp, targetW, 0.8f, (e, v) => e.style.width = v, Ease.OutCubic, startDelay: 0.3f); _xp = targetW;
        }

        // ── top bar ──────────────────────────────────────────────────

        private void BuildTopBar()
        {
            _topBar = KkUi.Row(0f, Align.Center);
            KkUi.PlaceLeft(_topBar, ColX, 9f);
            _topBar.style.height = 40f;

            // Row order inside the bar: bell, gap, gift, gap, wallet. OnEnter's pop stagger
            // follows that order.
            var bell = new KkIconButton("bell", 22f, () => Router.Push(NotificationsRoutes.Inbox()), 40f, 13f, Cue.UiTap);
            NightButton(bell);
            _topBar.Add(bell);
            // Unread dot driven by the notifications inbox.
            _bellBadgeOff = NotificationsRoutes.AttachBadge(bell);
            _topBar.Add(KkUi.Gap(8f, 0f));

            // The gift opens the same daily sheet as the entrance popup, with no auto-claim.
            var gift = new KkIconButton("gift", 24f, () => OpenDaily(), 40f, 13f, Cue.UiTap);
            NightButton(gift);
            _giftDot = Kk.Solid(KkColors.Coral, 5f, HomeNight.Sky, 1.5f);
            Kk.Abs(_giftDot, 28f, 2f, 10f, 10f);
            _giftDot.pickingMode = PickingMode.Ignore; // clicks reach the button
            gift.Add(_giftDot);
            _topBar.Add(gift);
            _topBar.Add(KkUi.Gap(8f, 0f));

            // The first argument picks the gem chip (true) or the coin chip (false). The taps lead
            // to the diamonds store and the wallet store respectively.
            _gems = new KkCurrencyChip(true, () => Router.Push(StoreRoutes.Diamonds()), true);
            _coins = new KkCurrencyChip(false, () => Router.Push(StoreRoutes.Wallet()), true);
            var wallet = Kk.Box("wallet");
            wallet.style.flexDirection = FlexDirection.Row;
            wallet.Add(_gems);
            wallet.Add(KkUi.Gap(8f, 0f));
            wallet.Add(_coins);
            _topBar.Add(wallet);
            Root.Add(_topBar);
        }

        // The dark pill chrome behind the bell and gift.
        private static void NightButton(VisualElement button)
        {
            // Shared by the bell and the gift, so both sit on the same dark plate and hairline
            // border.
            button.style.backgroundColor = HomeNight.Panel;
            Kk.Border(button, HomeNight.Hairline, 1f);
        }

        /// <summary>The VIP subscription pill beside the player card.</summary>
        private void BuildSubscriptionPill()
        {
            // The pill sits at x 444, and its 104px width ends at 548, just short of the player
            // card at 558.
            _subscription = VipLook.Pill(VipW, 36f);
            KkUi.Place(_subscription, 444f, 11f, VipW, 36f, 844f);
            Kk.Tap(_subscription, () => VipPill.Open(Router), Cue.UiTap);
            Root.Add(_subscription);
        }

        /// <summary>
        /// While a claim holds the wallet, store changes are ignored. The release in ClaimFrom does
        /// its own repaint.
        /// </summary>
        private void OnWallet() { if (!_holdWallet) PaintWallet(roll: true); }

        /// <summary>
        /// roll: true lets the chips animate toward the new totals; roll: false sets them straight.
        /// </summary>
        private void PaintWallet(bool roll) { _gems.Set(WalletStore.Gems, roll); _coins.Set(WalletStore.Coins, roll); }

        /// <summary>
        /// Re-run on DailyRewardStore.Changed, so the dot clears as soon as the store reports the
        /// claim spent.
        /// </summary>
        private void PaintDaily() => Kk.Show(_giftDot, DailyRewardStore.State.CanClaim);

        /// <summary>The daily claim, animated: the reward is claimed, then coins fly from the sheet into the wallet chips.</summary>
        private async Awaitable<DailyRewardPayout> ClaimFrom(Vector2 from)
        {
            // A second tap while a claim is running, or a tap with nothing to claim, returns the
            // default payout without touching the wallet hold.
            if (_claiming || !DailyRewardStore.State.CanClaim) return default;
            // The hold is raised before the server call. A wallet refresh that lands mid-claim
            // then cannot show the new total early.
            _claiming = true; _holdWallet = true;
            try
            {
                // _claiming is released in finally as soon as this call returns. The wallet hold
                // outlasts it until the coins land.
                DailyRewardPayout paid = await DailyRewardStore.Claim();
                if (!Alive) return paid;
                // On a refused claim the hold is dropped at once and the chips repaint with
                // whatever the store now holds.
                if (!paid.Paid) { _holdWallet = false; PaintWallet(roll: true); Feedback.Play(Cue.InvalidInput); return default; }
                Feedback.Play(Cue.Reward);
                // The wallet catches up when the last flight lands — not at claim time, when the coins are still in the air.
                Root.schedule.Execute(() =>
                {
                    if (!Alive) return;
                    // One flight each for coins and gems when paid. A payout with both makes land
                    // run twice, and only the second call releases the hold and rolls the chips.
                    int flights = (paid.Coins > 0 ? 1 : 0) + (paid.Gems > 0 ? 1 : 0);
                    Action land = () =>
                    {
                        flights--;
                        if (flights > 0) return;
                        _holdWallet = false;
                        PaintWallet(roll: true);
                    };
                    // Targets are measured in Root's space, the same space the flying icons are
                    // absolutely placed in. The from point is expected there too.
                    if (paid.Coins > 0) FlyCoins(from, KkUi.RectIn(_coins.IconElement, Root).center, land, gems: false);
                    if (paid.Gems > 0) FlyCoins(from, KkUi.RectIn(_gems.IconElement, Root).center, land, gems: true);
                }).StartingIn(800);
                // The payout is returned straight away. The flights are only scheduled, starting
                // 800ms later.
                return paid;
            }
            catch (Exception e) { Debug.LogException(e); _holdWallet = false; return default; }
            finally { _claiming = false; }
        }

        /// <summary>A handful of coins scattering from the source, arcing into the chip; <paramref name="landed"/> runs once the last one lands.</summary>
        private void FlyCoins(Vector2 from, Vector2 to, Action landed, bool gems = false)
        {
            // Nine coins or six gems. Each coin starts 0.05s after the previous one, so the last
            // coin of nine starts at 0.4s.
            int count = gems ? 6 : 9;
            var rnd = new System.Random();
            // Counts completions, not indices. Durations are random, so the landed callback fires
            // on whichever icon arrives last.
            int done = 0;
            for (int i = 0; i < count; i++)
            {
                var coin = KkUi.Icon(gems ? "gem" : "gold", 20f);
                coin.pickingMode = PickingMode.Ignore;
                Kk.Abs(coin, from.x - 10f, from.y - 10f, 20f, 20f);
                coin.style.opacity = 0f;
                Root.Add(coin);
                // Each icon gets a random kick: up to 46px sideways and 30 to 80px upward. That
                // sets the bend of its arc.
                var scatter = new Vector2((float)(rnd.NextDouble() * 2d - 1d) * 46f, -30f - (float)rnd.NextDouble() * 50f);
                Vector2 mid = from + scatter;
                float delay = 0.05f * i;
                // Durations range from 0.62 to 0.74s, so icons that start together still land
                // apart.
                float duration = 0.62f + (float)rnd.NextDouble() * 0.12f;
                Tween flight = Tween.Custom(coin, 0f, 1f, duration, (e, t) =>
                {
                    float u = 1f - t;
                    // A quadratic Bézier from the source to the chip. The control point is the
                    // scatter point raised a further 40px, so each icon first bows up, 70 to 120px
                    // above the source, then falls into the chip.
                    Vector2 p = u * u * from + 2f * u * t * (mid + new Vector2(0f, -40f)) + t * t * to;
                    e.style.left = p.x - 10f;
                    e.style.top = p.y - 10f;
                    // Icons fade in over the first sixth of the path. Over the full path they
                    // shrink from scale 1.15 to 0.7 and make one turn.
                    e.style.opacity = Mathf.Clamp01(t * 6f);
                    float scale = 1.15f - 0.45f * t;
                    e.style.scale = new Scale(new Vector2(scale, scale));
                    e.style.rotate = new Rotate(new Angle(t * 360f, AngleUnit.Degree));
                }, Ease.InOutQuad, startDelay: delay);
                // On landing each icon removes itself, plays the coin cue and bumps its chip, so
                // the chip reacts per coin before the final wallet roll.
                flight.OnComplete(coin, e =>
                {
                    e.RemoveFromHierarchy();
                    Feedback.Play(Cue.Coins);
                    if (gems) _gems.Bump();
                    else _coins.Bump();
                    done++;
                    if (done == count) landed();
                });
            }
        }

        // ── Fenverel / Bint cards ──────────────────────────────────────

        private void BuildGames()
        {
            // When the Bint flag is off, the Bint board is never built and _games holds only
            // Fenverel.
            bool bintOn = RemoteContent.Flag("bint", true);
            // Fenverel is built first, which makes it index 0 in every stagger.
            _games.Add(BuildGame(new GameSpec
            {
                // Without Bint the Fenverel board centres in the space both boards share.
                X = bintOn ? FenverelX : 379.5f,
                Id = "fenverel",
                Art = "home_fenverel",
                Fallback = new[] { KkColors.Hex(0xC98A3E), KkColors.Hex(0x7A4A1E), KkColors.Hex(0x2A1A10) },
                Edge = HomeNight.FenverelEdge,
                TitleKey = "bint.picker.fenverel",
                TaglineKey = "r22home.fenverel_tagline",
                TagsKey = "home.fenverel_sub",
                PlayersKey = "bintlook.home.players_fenverel",
                Cards = new[] { ("A", "spade"), ("K", "heart"), ("Q", "diamond") },
                LearnKey = "tutorial.entry",
                LearnIcon = "info",
                Learn = () => Router.Push(TutorialRoutes.Home()),
                Rules = () => Router.Push(new Table.RulesScreen("setup")),
                Play = () => Choose("fenverel", AppRoutes.SetupFenverel),
            }));
            // Without Bint the method stops after the Fenverel board.
            if (!bintOn) return;

            // This spec has no TaglineKey, so BuildGame skips the tagline row and the chips below
            // move up 21px.
            _games.Add(BuildGame(new GameSpec
            {
                X = BintX,
                Id = "bint",
                Art = "home_bint",
                Fallback = BintPalette.CardStops,
                Edge = HomeNight.BintEdge,
                TitleKey = "bint.picker.bint",
                TagsKey = "home.bint_sub",
                PlayersKey = "bintlook.home.players_bint",
                Cards = new[] { ("J", "heart"), ("Q", "spade"), ("K", "club") },
                LearnKey = "r22home.learn_bint",
                LearnIcon = "palette",
                Learn = BintTutorialRoutes.Open,
                Rules = () => Router.Push(BintPanels.RulesScreen(null, 0)),
                Play = () => Choose("bint", AppRoutes.BintSetup),
            }));
        }

        /// <summary>
        /// Stacks one board inside a clipped rounded card. In draw order: art or fallback gradient,
        /// two scrims, rules chip, title, tagline, tags and players chips, the three-card fan, the
        /// Play pill, the learn chip, and the edge stroke on top.
        /// </summary>
        private GameCard BuildGame(GameSpec s)
        {
            var gc = new GameCard();

            var card = Kk.Box(s.Id);
            KkUi.Place(card, s.X, ContentY, GameW, ContentH, 844f);
            Kk.Radius(card, 18f);
            card.style.overflow = Overflow.Hidden;
            // The darkest fallback stop is painted under everything, so the card never shows
            // through while the art loads or when it is missing.
            card.style.backgroundColor = s.Fallback[2];
            Kk.Tap(card, s.Play, Cue.Confirm);
            Root.Add(card);
            gc.Card = card;

            // With no texture, a three-stop gradient stands in and gc.Art stays null. OnEnter
            // checks for that before scaling the art.
            Texture2D art = KkUi.Tex(s.Art);
            if (art != null)
            {
                var visual = Kk.Image(art, ScaleMode.ScaleAndCrop);
                Kk.Fill(visual);
                visual.pickingMode = PickingMode.Ignore;
                // The 1.08-to-1 settle in OnEnter pivots 40% down the art, just above centre.
                visual.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(40));
                card.Add(visual); gc.Art = visual;
            }
            else
            {
                // The gradient angle is mirrored in right-to-left layouts: 61° there, 119°
                // otherwise, which add up to 180°.
                var fallback = new KkBox(s.Fallback[0], s.Fallback[2], 0f, Loc.IsRtl ? 61f : 119f, false)
                    .Stops(s.Fallback, new[] { 0.1f, 0.55f, 0.95f });
                Kk.Fill(fallback);
                fallback.pickingMode = PickingMode.Ignore;
                card.Add(fallback);
            }

            // Two scrims: the dark above carries the rules chip and title, the dark below the tags, players chip and Play pill.
            var veil = new KkBox(KkColors.Hex(0x050B18, 0.55f), KkColors.Hex(0x050B18, 0f), 0f, 90f, false);
            // The top scrim covers y 0 to 120 and fades out downward. The bottom one covers y 142
            // to 284, the full remaining height of the 284px card, and darkens toward the bottom.
            KkUi.Place(veil, 0f, 0f, GameW, 120f, GameW);
            veil.pickingMode = PickingMode.Ignore;
            card.Add(veil);

            var rule = new KkBox(KkColors.Hex(0x050B18, 0f), KkColors.Hex(0x050B18, 0.92f), 0f, 90f, false)
                .Stops(new[] { KkColors.Hex(0x050B18, 0f), KkColors.Hex(0x060C1A, 0.55f), KkColors.Hex(0x050B18, 0.94f) },
                    new[] { 0f, 0.45f, 1f });
            KkUi.Place(rule, 0f, 142f, GameW, 142f, GameW);
            rule.pickingMode = PickingMode.Ignore;
            card.Add(rule);

            var rules = HomeNight.Chip(26f, 0.6f);
            rules.name = s.Id + "-rules"; rules.style.paddingLeft = 8f; rules.style.paddingRight = 8f;
            rules.Add(KkUi.Icon("hm_book", 15f));
            rules.Add(KkUi.Gap(5f, 0f));
            var rt = Kk.Text(T("r22home.game_rules"), 10.5f, KkFont.Body, KkColors.TextPrimary, TextAnchor.MiddleCenter, false);
            rt.style.maxWidth = 70f; Kk.Fit(rt, 7f);
            rules.Add(rt);
            rules.style.width = 98f;
            // Width is set both in the style and in Place so the chip stays 98px whatever its
            // label fits to.
            KkUi.Place(rules, 10f, 13f, 98f, 26f, GameW);
            Kk.Tap(rules, s.Rules, Cue.UiTap);
            card.Add(rules);
            gc.Rules = rules;

            // The title takes x 116 to 247 beside the rules chip and fits its text down to 16pt.
            var title = Kk.Text(T(s.TitleKey), 30f, KkFont.Title, KkColors.TextPrimary, TextAnchor.MiddleLeft, false);
            title.style.textShadow = new TextShadow { offset = new Vector2(0f, 2f), blurRadius = 6f, color = new Color(0f, 0f, 0f, 0.6f) };
            KkUi.Place(title, 116f, 4f, 131f, 44f, GameW);
            Kk.Fit(title, 16f);
            card.Add(title);
            gc.Title = title;

            // The Fenverel board carries a tagline between two hairlines; the Bint board has none.
            float y = 50f;
            // y tracks the next row's top: 50 for the tagline, then 71 for the tags if there is
            // one, or 50 if not. The players chip follows 30px below the tags.
            if (s.TaglineKey != null)
            {
                var tagWrap = Kk.Box("tagline");
                KkUi.Place(tagWrap, 16f, y, 227f, 18f, GameW);
                var line = Kk.Text(T(s.TaglineKey), 11.5f, KkFont.Body, KkColors.TextPrimary, TextAnchor.MiddleCenter, false);
                line.style.textShadow = new TextShadow { offset = new Vector2(0f, 1f), blurRadius = 3f, color = new Color(0f, 0f, 0f, 0.7f) };
                KkUi.Place(line, 44f, 0f, 139f, 18f, 227f);
                Kk.Fit(line, 8f); tagWrap.Add(line);
                for (int i = 0; i < 2; i++)
                {
                    var wing = Kk.Solid(KkColors.Faint(0.45f), 0f, null, 1f);
                    KkUi.Place(wing, i == 0 ? 6f : 187f, 9f, 34f, 1f, 227f);
                    tagWrap.Add(wing);
                }
                card.Add(tagWrap); gc.Tagline = tagWrap;
                // The tagline row is 18px high, and this step adds 3px of space before the tags.
                y += 21f;
            }

            var tags = HomeNight.Chip(24f, 0.62f);
            // The tags read in the layout direction, with the chip's children reversed for
            // right-to-left.
            tags.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            tags.style.paddingLeft = 12f; tags.style.paddingRight = 12f;
            // The localised tag string is split on either bullet character, and empty parts are
            // dropped. "A • B" becomes two tags with one dot between them.
            string[] tagParts = T(s.TagsKey).Split(new[] { '•', '·' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < tagParts.Length; i++)
            {
                if (i > 0)
                {
                    tags.Add(KkUi.Gap(8f, 0f));
                    tags.Add(HomeNight.Dot(HomeNight.Cyan, 5f));
                    tags.Add(KkUi.Gap(8f, 0f));
                }
                tags.Add(Kk.Text(tagParts[i].Trim(), 12f, KkFont.Body, KkColors.TextPrimary, TextAnchor.MiddleCenter, false));
            }
            // The chip is wrapped in a full-width, click-through row so it centres on the card
            // whatever its text length.
            card.Add(Centred(tags, GameW, y, 24f));
            gc.Tags = tags;
            y += 30f;

            var players = HomeNight.Chip(22f, 0.62f);
            players.Add(Kk.Text(T(s.PlayersKey), 10.5f, KkFont.Body, KkColors.TextPrimary, TextAnchor.MiddleCenter, false));
            players.Add(KkUi.Gap(5f, 0f));
            players.Add(KkUi.Icon("hm_person", 12f));
            card.Add(Centred(players, GameW, y, 22f));
            gc.Players = players;

            // A fan of three cards: the flankers tilt 14°, their boxes sized to the rotated card.
            const float cardW = 54f, cardH = 75.9375f;
            // 0.2443461 radians is 14°. The flanker boxes use the rotated card's bounding size.
            const float tilt = 0.2443461f;
            // With cardW 54 and cardH 75.94 these come to about 70.8 by 86.7px.
            float boxW = cardW * Mathf.Cos(tilt) + cardH * Mathf.Sin(tilt);
            float boxH = cardW * Mathf.Sin(tilt) + cardH * Mathf.Cos(tilt);
            const float midX = 102.5f;
            // Puts the centre card's bottom 6px above y 216, at about y 134.1. The flankers sit
            // 12px lower.
            float cardY = 216f - cardH - 6f;
            // The left flanker's box spans about x 53.7 to 124.5, overlapping the centre card's
            // 102.5 to 156.5. It tilts +14° and shows the spec's first card.
            gc.Cards.Add(ShellArt.TiltedCard(card, midX - boxW + 22f, cardY + 12f, boxW, boxH, s.Cards[0].rank, s.Cards[0].slot, cardW, 14f, GameW));
            // The right flanker starts at 134.5 and tilts −14°, showing the spec's third card.
            gc.Cards.Add(ShellArt.TiltedCard(card, midX + cardW - 22f, cardY + 12f, boxW, boxH, s.Cards[2].rank, s.Cards[2].slot, cardW, -14f, GameW));
            // The upright centre card is added last so it is drawn over both flankers.
            gc.Cards.Add(ShellArt.TiltedCard(card, midX, cardY, cardW, cardH, s.Cards[1].rank, s.Cards[1].slot, cardW, 0f, GameW));

            // The pill runs the same Play action as the card tap, at x 109 to 249 and y 232 to
            // 274, clear of the learn chip on the left.
            var play = new HomePlayPill(T("r22home.play_now"), s.Play, 140f, 42f);
            KkUi.Place(play, 109f, 232f, 140f, 42f, GameW);
            card.Add(play); gc.Play = play;

            var learn = HomeNight.Chip(30f, 0.7f);
            learn.style.paddingLeft = 7f; learn.style.paddingRight = 10f;
            learn.Add(KkUi.Icon(s.LearnIcon, 18f));
            learn.Add(KkUi.Gap(5f, 0f));
            var lt = Kk.Text(T(s.LearnKey), 10.5f, KkFont.Body, KkColors.TextPrimary, TextAnchor.MiddleCenter, false);
            lt.style.maxWidth = 51f; Kk.Fit(lt, 7f);
            learn.Add(lt);
            KkUi.PlaceLeft(learn, 10f, 238f);
            Kk.Tap(learn, s.Learn, Cue.UiTap);
            card.Add(learn);
            gc.Learn = learn;

            // Added last so the 1.5px edge is drawn over the art, scrims and chips.
            var edge = Kk.Solid(new Color(0f, 0f, 0f, 0f), 18f, s.Edge, 1.5f);
            Kk.Fill(edge);
            edge.pickingMode = PickingMode.Ignore;   // decorative; the card's own tap is kept
            card.Add(edge);
            return gc;
        }

        /// <summary>A full-width row centring the chip on the card, the chip capped to the card's width less a margin.</summary>
        private static VisualElement Centred(VisualElement chip, float parentW, float y, float h)
        {
            // The row is full width and absolutely placed, and it ignores picking so taps around
            // the chip fall through to the card.
            var row = Kk.Box("centre");
            Kk.Abs(row, 0f, y, parentW, h);
            row.style.flexDirection = FlexDirection.Row;
            row.style.justifyContent = Justify.Center;
            row.style.alignItems = Align.Center;
            row.pickingMode = PickingMode.Ignore;
            // On a 259px board the chip is capped at 235px, so a long translation cannot reach the
            // rounded edges.
            chip.style.maxWidth = parentW - 24f;
            row.Add(chip);
            return row;
        }

        /// <summary>
        /// Remembers the chosen game under "game.last.v1" and saves it before navigating. The route
        /// is a factory, so the setup screen is only built when the board is tapped.
        /// </summary>
        private void Choose(string id, Func<KkScreen> route)
        {
            PlayerPrefs.SetString("game.last.v1", id);
            PlayerPrefs.Save();
            Router.Push(route());
        }

        // ── the left column: friends, join · create · rooms, then the Majalis row ──

        private void BuildColumn()
        {
            // Tapping the friends card opens the social hub on whatever tab the card passes up.
            _friendsCard = new HomeFriendsCard(ColW, FriendsCardH, tab => Router.Push(HubRoutes.Hub(tab)));
            KkUi.Place(_friendsCard, ColX, ContentY, ColW, FriendsCardH, 844f);
            Root.Add(_friendsCard);

            _tiles = Kk.Box("tiles");
            // The tiles sit at y 186, 8px under the friends card's bottom at 58 + 120 = 178.
            KkUi.Place(_tiles, ColX, 186f, ColW, TileH, 844f);
            // Three tiles with two 6px gaps share the 226px column: each tile is (226 − 12) / 3 ≈
            // 71.3px wide, at x 0, 77.3 and 154.7.
            float tileW = (ColW - 2f * TileGap) / 3f;
            _tiles.Add(Tile(0f, tileW, TileIcon("lock", 24f), "home.join_code", () => Router.Push(RoomsRoutes.JoinCode(null))));
            _tiles.Add(Tile(tileW + TileGap, tileW, PlusDisc(), "home.create_room", () => Router.Push(RoomsRoutes.Create())));
            _tiles.Add(Tile(2f * (tileW + TileGap), tileW, TileIcon("hm_people", 28f), "home.rooms", () => Router.Push(RoomsRoutes.List())));
            Root.Add(_tiles);
        }

        /// <summary>
        /// Named "icon" so OnEnter can find and pop the glyph inside each tile.
        /// </summary>
        private static VisualElement TileIcon(string icon, float size)
        {
            var mark = KkUi.Icon(icon, size);
            mark.name = "icon";
            return mark;
        }

        /// <summary>
        /// Gets the same "icon" name as TileIcon so the create tile's disc pops with the others.
        /// </summary>
        private static VisualElement PlusDisc()
        {
            var disc = HomeNight.Disc(28f, KkColors.Hex(0x27324C), KkColors.Faint(0.25f), "hm_plus", 13f);
            disc.name = "icon";
            return disc;
        }

        /// <summary>
        /// A glass tile with a 30px icon well centred at the top and a label fitted to the width
        /// minus 6px. A 71.3px tile puts the well at x ≈ 20.7.
        /// </summary>
        private VisualElement Tile(float x, float w, VisualElement icon, string titleKey, Action onTap)
        {
            var tile = HomeNight.Glass(14f, HomeNight.PanelRaised);
            KkUi.Place(tile, x, 0f, w, TileH, ColW);
            var holder = Kk.Box("icon-holder");
            KkUi.Place(holder, (w - 30f) / 2f, 6f, 30f, 30f, w);
            holder.style.alignItems = Align.Center;
            holder.style.justifyContent = Justify.Center;
            holder.Add(icon);
            tile.Add(holder);
            var label = Kk.Text(T(titleKey), 11f, KkFont.Body, KkColors.TextPrimary, TextAnchor.MiddleCenter, false);
            KkUi.Place(label, 3f, 38f, w - 6f, 17f, w);
            Kk.Fit(label, 7f);
            tile.Add(label);
            Kk.Tap(tile, onTap, Cue.UiTap);
            return tile;
        }

        /// <summary>The live Majalis row: a mic disc with pulsing rings, title and subtitle beside it, a chevron and a LIVE pill.</summary>
        private void BuildMajalis()
        {
            // The row starts 8px below the tiles' bottom at 246.
            float top = 254f;
            float w = ColW;
            // The row ends at 342, the same bottom as the game boards, which gives a height of
            // 88px.
            float h = 342f - top;
            _majalis = new KkBox(HomeNight.Navy[0], HomeNight.Navy[2], 18f, 70f, false)
                .Stops(HomeNight.Navy, new[] { 0f, 0.55f, 1f }).Stroke(HomeNight.NavyEdge, 1.2f);
            _majalis.name = "majalis";
            KkUi.Place(_majalis, ColX, top, w, h, 844f);
            _majalis.style.overflow = Overflow.Hidden;

            var slabGlow = KkUi.Glow(KkColors.Hex(0x4B8BFF, 0.35f));
            KkUi.Place(slabGlow, -20f, -10f, 120f, h + 20f, w);
            slabGlow.pickingMode = PickingMode.Ignore;
            _majalis.Add(slabGlow);

            // Centres the 48px disc vertically: (88 − 48) / 2 = 20.
            float discY = (h - 48f) / 2f;
            // Two rings share the disc's rectangle and are added before it, so they expand from
            // behind it. They stay invisible until StartAmbient animates them.
            for (int i = 0; i < 2; i++)
            {
                var ring = Kk.Solid(new Color(0f, 0f, 0f, 0f), 24f, KkColors.Hex(0x6FA0FF, 0.9f), 2f);
                KkUi.Place(ring, 14f, discY, 48f, 48f, w);
                ring.style.opacity = 0; ring.pickingMode = PickingMode.Ignore;
                _majalis.Add(ring); _micRings.Add(ring);
            }

            // The rings, disc, text and LIVE pill are all children of the row, and the row is
            // clipped. Rings scaling to 1.6× are cut at its edges.
            _micDisc = HomeNight.Disc(48f, KkColors.Hex(0x0E2766), KkColors.Hex(0x5B8CFF), "hm_mic", 22f);
            Kk.Border(_micDisc, KkColors.Hex(0x5B8CFF), 2f);
            KkUi.Place(_micDisc, 14f, discY, 48f, 48f, w);
            _majalis.Add(_micDisc);

            var t = Kk.Text(T("home.majalis_title"), 18f, KkFont.Title, null, TextAnchor.MiddleRight, false);
            // The text starts at x 72, after the disc, and is 126px wide, leaving room for the
            // chevron at the far edge.
            KkUi.Place(t, 72f, h / 2f - 20f, w - 72f - 12f - 12f - 4f, 26f, w);
            Kk.Fit(t, 11f); _majalis.Add(t);
            var sub = Kk.Text(T("home.majalis_sub"), 11f, KkFont.Body, HomeNight.Muted, TextAnchor.MiddleRight, false);
            KkUi.Place(sub, 72f, h / 2f + 7f, w - 72f - 12f - 12f - 4f, 17f, w);
            Kk.Fit(sub, 7.5f); _majalis.Add(sub);

            var chev = KkUi.Icon("hm_chevron", 12f);
            KkUi.Place(chev, w - 10f - 12f, h / 2f - 14f, 12f, 12f, w);
            // The chevron icon is turned 180° in left-to-right layouts and drawn unrotated in
            // right-to-left ones.
            if (!Loc.IsRtl) KkUi.Rotate(chev, 180f);
            chev.style.opacity = 0.85f; _majalis.Add(chev);

            var pill = Kk.Solid(KkColors.Hex(0xE53935), 8f, KkColors.Faint(0.35f), 1f);
            KkUi.FigmaRow(pill);
            pill.style.alignItems = Align.Center; pill.style.height = 16f; pill.style.paddingLeft = 6f; pill.style.paddingRight = 6f;
            pill.Add(Kk.Text(T("social.live"), 9f, KkFont.Body, KkColors.TextPrimary, TextAnchor.MiddleCenter, false));
            pill.Add(KkUi.Gap(4f, 0f));
            _liveDot = HomeNight.Dot(Color.white, 6f);
            pill.Add(_liveDot);
            // The LIVE pill sits 10px from the top, above the title.
            KkUi.PlaceLeft(pill, 72f, h / 2f - 34f);
            _majalis.Add(pill);
            Kk.Tap(_majalis, () => Router.Push(SocialRoutes.Majalis()), Cue.UiTap);
            Root.Add(_majalis);
            // With the majalis flag off the row is still built and animated, only hidden.
            if (!RemoteContent.Flag("majalis", true)) Kk.Show(_majalis, false);
        }

        private void BuildChat()
        {
            // 760 is the full bottom span from ColX 12 to Right 772. ShowChampions narrows it when
            // a champion is shown.
            float w = 760f;
            _chat = new HomeChatStrip(w, ChatH, () => Router.Push(SocialRoutes.Chat()));
            KkUi.Place(_chat, ColX, ChatY, w, ChatH, 844f);
            Root.Add(_chat);
            if (!RemoteContent.Flag("publicChat", true)) Kk.Show(_chat, false);
        }

        // Hidden until there is a champion to show.
        private void BuildChampion()
        {
            // The first callback handles a tap on a champion; the second handles a tap on their
            // tournament or league entry.
            _champion = new HomeChampionCard(ColW, ChatH,
                p =>
                {
                    // Tapping your own champion entry opens your profile screen instead of the
                    // player-card sheet.
                    if (HomeChampionCard.OpensMyProfile(p.UserId, Session.UserId))
                    {
                        Router.Push(AppRoutes.Profile());
                        return;
                    }
                    PlayerCardSheet.Show(Router, p.UserId, null, null);
                },
                s => Router.Push(s.IsLeague ? LeaguesRoutes.Detail(s.TournamentId) : TournamentsRoutes.Detail(s.TournamentId)));
            // Takes the column's slot on the bottom row, x 12 to 238, where ShowChampions moves
            // the chat away from.
            KkUi.Place(_champion, ColX, ChatY, ColW, ChatH, 844f);
            Kk.Show(_champion, false);
            Root.Add(_champion);
        }

        /// <summary>
        /// Fetches the newest champions. Called on enter, resume and reconnect, so replies can
        /// overlap.
        /// </summary>
        private async void LoadChampions(bool entering)
        {
            // With both tournaments and leagues switched off, nothing is fetched and the chat
            // keeps the full row.
            if (!RemoteContent.Flag("tournaments", true) && !RemoteContent.Flag("leagues", true)) return;
            // Each call takes a ticket. If a resume (ticket 1) and a reconnect (ticket 2) overlap
            // and the first reply arrives last, 1 ≠ 2 and that reply is dropped.
            int ask = ++_championAsk;
            var rows = await ChampionsFeed.Load();
            if (!Alive || ask != _championAsk) return;
            ShowChampions(rows, entering);
        }

        /// <summary>With champions the chat strip shrinks to the right and the champion card takes the column's slot; without, the chat spans the whole row.</summary>
        private void ShowChampions(List<ChampionShowcase> rows, bool entering)
        {
            // A null or empty list counts as no champion.
            bool shown = rows != null && rows.Count > 0;
            // Content is refreshed on every reply with rows, even when the layout does not change.
            if (shown) _champion.Set(rows);
            // The layout is moved only when the shown state flips.
            if (shown == _championShown) return;

            _championShown = shown;
            // With a champion the chat spans 246 to 772 (526px), in line with the Bint board.
            // Without one it spans 12 to 772 (760px).
            float x = shown ? BintX : ColX, w = Right - x;
            // The strip re-lays its contents for the new width before it is moved.
            _chat.Relayout(w);
            KkUi.Place(_chat, x, ChatY, w, ChatH, 844f);
            if (!shown) { _champion.Set(null); Kk.Show(_champion, false); return; }
            Kk.Show(_champion, true);
            // On entry the card appears 0.45s in, alongside the chat strip's 0.4s entrance. On
            // later refreshes it appears at once.
            float delay = entering ? 0.45f : 0f;
            KkMotion.Opacity(_champion, 0f, 1f, 0.24f, delay, Ease.OutCubic);
            KkMotion.Translate(_champion, new Vector2(0f, 30f), Vector2.zero, 0.55f, delay, Ease.OutBack);
        }

        /// <summary>
        /// The glass bar fills a fixed 56 by 374px wrapper. OnEnter slides and fades the wrapper
        /// while each item in the bar pops separately.
        /// </summary>
        private void BuildRail()
        {
            _railBar = HomeNight.Glass(20f, HomeNight.PanelDeep);
            _railBar.style.flexDirection = FlexDirection.Column;
            _railBar.style.alignItems = Align.Center;
            _railBar.style.justifyContent = Justify.SpaceAround;
            _railBar.style.paddingTop = 4f; _railBar.style.paddingBottom = 4f;
            Kk.Fill(_railBar);

            // Home is the active item and has no navigation action.
            _railBar.Add(RailItem("home.nav_home", "hm_home", null, true));
            // The leagues and tournaments entries follow the same remote flags that gate the
            // champions feed.
            if (RemoteContent.Flag("leagues", true))
                _railBar.Add(RailItem("leagues.entry", "trophy", () => Router.Push(LeaguesRoutes.List(null, LeagueScope.Public))));
            if (RemoteContent.Flag("tournaments", true))
                _railBar.Add(RailItem("home.nav_tournaments", "crown", () => Router.Push(TournamentsRoutes.List(null))));
            _railBar.Add(RailItem("home.nav_store", "store", () => Router.Push(StoreRoutes.Offers())));
            _railBar.Add(RailItem("home.nav_themes", "palette", () => Router.Push(ThemesRoutes.Gallery(ThemeTab.Sessions))));

            _rail = Kk.Box("rail");
            KkUi.Place(_rail, RailX, RailY, RailW, RailH, 844f);
            _rail.Add(_railBar);
            Root.Add(_rail);
        }

        // The rail's nav item: a glyph over its label. The active item sits on a cyan plate.
        private static VisualElement RailItem(string key, string icon, Action onTap, bool active = false)
        {
            // The active item is a cyan gradient plate with a stroke; the others are plain boxes.
            VisualElement item;
            if (active)
                item = new KkBox(KkColors.Hex(0x5FE6FF), HomeNight.CyanDeep, 14f, 90f, false).Stroke(KkColors.Faint(0.5f), 1f);
            else
                item = Kk.Box("item");
            // The active item is 2px shorter and carries a smaller 24px icon with a bold label,
            // against 28px icons on the rest.
            item.style.width = 48f; item.style.height = active ? 58f : 60f;
            item.style.alignItems = Align.Center;
            item.style.justifyContent = Justify.Center;
            Kk.Radius(item, 14f);
            item.Add(KkUi.Icon(icon, active ? 24f : 28f));
            item.Add(KkUi.Gap(0f, 3f));
            var text = Kk.Text(Loc.Tr(key), 10.5f, active ? KkFont.BodyBold : KkFont.Body, KkColors.TextPrimary, TextAnchor.MiddleCenter, false);
            text.style.width = 48f; text.style.height = 15f;
            Kk.Fit(text, 7.5f);
            item.Add(text);
            // Items without an action still get a tap handler, but it does nothing and plays no
            // cue.
            if (onTap != null) Kk.Tap(item, onTap, Cue.UiTap);
            else Kk.Tap(item, () => { }, Cue.None);
            return item;
        }
    }
}
