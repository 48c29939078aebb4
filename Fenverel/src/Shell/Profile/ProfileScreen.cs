/*
 * Builds and keeps up the player's own profile screen. Build lays out the plan card, the stats
 * row, the trophies and friends strips, then the identity card and the header with its two
 * currency chips. It paints them from the cached profile, wallet and stats, and subscribes to the
 * ProfileStore and WalletStore change events, which OnDispose removes. OnEnter plays a staggered
 * entry and starts Load, which refreshes the profile and stats from the server and checks Alive
 * after each await. PaintIdentity rebuilds the level block on every call but remembers the last
 * reading, so the bar and counter move only when it changes.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.Content;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell.Data;
using Fenverel.Social;
using Fenverel.Store;
using Fenverel.Tournaments;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
using Ease = PrimeTween.Ease;

namespace Fenverel.Shell.Profile
{
    /// `Profile/Profile`.
    ///
    ///   header        Profile, settings, gift wall, wallet      (no hamburger)
    ///   subscription  plan card
    ///   card          avatar . name + champion . player id . level
    ///   stats         matches . wins . win rate . average
    ///   trophies      trophy glyphs
    ///   friends       strip to the Friends list
    public sealed class ProfileScreen : ShellScreen
    {
        /// App wiring - opens the emotes modal so the profile keeps its screen stack.
        public static Action OpenEmotes;

        /// <summary>
        /// Created once in BuildCard. _ringGlow starts at opacity 0 and only becomes visible
        /// through the fade in OnEnter and the loop in StartAmbient.
        /// </summary>
        private VisualElement _card, _ringGlow, _avatar, _frameArt;
        /// The photo size inside a cosmetic frame.
        private const float FramedPhoto = 82;
        /// <summary>
        /// Both are replaced on every PaintIdentity, because the level block is cleared and
        /// rebuilt, so they always point at the current plate's label and bar fill.
        /// </summary>
        private Label _levelLabel;
        private VisualElement _xpFill;
        /// The plate we animate last, so coming back repaints without replaying.
        private int _shownLevel = -1;
        /// <summary>
        /// Together with _shownLevel, -1 means nothing has been painted yet, so the first paint
        /// fills the bar from 0 and counts the level up from Math.Max(0, -1) = 0.
        /// </summary>
        private float _shownFraction = -1f;
        private Label _name;
        private VisualElement _champion;
        private Label _playerId;
        private Label _copy;
        private VisualElement _levelBlock;
        private VisualElement _stats, _trophies, _friends;
        /// <summary>
        /// Index 0 to 3 holds matches, wins, win rate and average, filled by Stat in BuildStats'
        /// order; PaintStats writes by these same indices.
        /// </summary>
        private readonly Label[] _values = new Label[4];
        /// <summary>
        /// Top offsets of the left column; the card reuses SubY so its top lines up with the plan
        /// card.
        /// </summary>
        private const float SubY = 62;
        private const float StatsY = 132;
        private const float TrophiesY = 216;
        private const float FriendsY = 300;
        private KkCurrencyChip _gems, _coins;
        private ProfileSubscriptionCard _subscription;
        /// <summary>
        /// Null when the parameterless constructor is used; it is handed unchanged to
        /// ProfileSubscriptionCard.
        /// </summary>
        private readonly Func<SubscriptionStatus> _devSubscription;

        public ProfileScreen() { }

        /// The showcase drives the plan card from a radio, not from a player.
        public ProfileScreen(Func<SubscriptionStatus> devSubscription)
        {
            _devSubscription = devSubscription;
        }

        /// <summary>
        /// The order matters: BuildStats and BuildCard create the labels that PaintStats and
        /// PaintIdentity write into, so both run before the first paint. The store events are
        /// subscribed only after that paint, so a change during building cannot reach half-made
        /// elements.
        /// </summary>
        public override void Build()
        {
            // Tapping the plan card pushes the subscription plans route onto this screen's router.
            _subscription = new ProfileSubscriptionCard(
                () => Router.Push(Store.StoreRoutes.SubscriptionPlans()), _devSubscription);
            KkUi.Place(_subscription, 44, SubY, 466, 64, 844);
            Root.Add(_subscription);

            BuildStats();

            _trophies = TournamentsRoutes.Trophies();
            KkUi.Place(_trophies, 44, TrophiesY, 466, 78, 844);
            Root.Add(_trophies);

            // Because a content element is passed, Strip hangs it under the title instead of
            // building its empty-state line.
            _friends = Strip(FriendsY, "profile.friends_title", "profile.no_friends", "user",
                () => Router.Push(SocialRoutes.Friends()), SocialRoutes.FriendsStrip(438));

            BuildCard();

            // No hamburger: this is a root tab, the bar is one tap away.
            var heading = Header("profile.title");
            // The trailing slot fills in order: settings button, gift wall entry, a gap, then the
            // wallet pair.
            heading.Trailing.Add(new KkIconButton("settings", 18,
                () => Router.Push(App.AppRoutes.Settings()), cue: Cue.UiTap));
            heading.Trailing.Add(SocialRoutes.GiftWallEntry());
            heading.Trailing.Add(KkUi.Gap(8, 0));
            // Tapping the gem chip opens the diamond store; the coin chip opens the wallet.
            var wallet = Kk.Box("wallet");
            wallet.style.flexDirection = FlexDirection.Row;
            wallet.style.alignItems = Align.Center;
            _gems = new KkCurrencyChip(true,
                () => Router.Push(Store.StoreRoutes.Diamonds()));
            _coins = new KkCurrencyChip(false,
                () => Router.Push(Store.StoreRoutes.Wallet()));
            wallet.Add(_gems);
            wallet.Add(KkUi.Gap(8, 0));
            wallet.Add(_coins);
            heading.Trailing.Add(wallet);
            // The chips are set with false here and with true from OnWallet, on later wallet
            // changes.
            _gems.Set(WalletStore.Gems, false);
            _coins.Set(WalletStore.Coins, false);

            PaintIdentity();
            PaintStats(StatsService.Cached, false);
            // The same method groups are removed in OnDispose, which is what lets the unsubscribe
            // match.
            ProfileStore.Changed += PaintIdentity;
            WalletStore.Changed += OnWallet;
        }

        protected override void OnDispose()
        {
            // Without these removals the stores' events would keep calling into this screen's
            // elements after it is disposed.
            ProfileStore.Changed -= PaintIdentity;
            WalletStore.Changed -= OnWallet;
        }

        /// <summary>
        /// Both balances are re-read on any wallet change, whichever one moved.
        /// </summary>
        private void OnWallet()
        {
            _gems.Set(WalletStore.Gems, true);
            _coins.Set(WalletStore.Coins, true);
        }

        /// <summary>
        /// After a reconnection the screen repaints from the store, refreshes the plan card and
        /// runs the full server Load again.
        /// </summary>
        public override void OnReconnected()
        {
            PaintIdentity();
            _subscription.Refresh();
            Load();
        }

        /// <summary>
        /// The delays stagger the entry. The card rises at 0.05s, the avatar pops at 0.16s, the
        /// name enters at 0.24s and the four stat cells rise at 0.10, 0.16, 0.22 and 0.28s. The
        /// trophies follow at 0.34s and the friends strip at 0.42s.
        /// </summary>
        public override void OnEnter()
        {
            EnterHeader();
            _gems.Intro(WalletStore.Gems, 0.3f);
            _coins.Intro(WalletStore.Coins, 0.35f);
            KkMotion.Rise(_card, 0.05f, 22f, 0.55f);
            KkMotion.Pop(_avatar.parent, 0.16f, 0.5f, 0.6f);
            KkMotion.Opacity(_ringGlow, 0, 1, 0.36f, 0.30f, Ease.OutCubic);
            KkMotion.Enter(_name, delay: 0.24f, rise: 10, duration: 0.24f);
            KkMotion.Rise(_subscription, 0.06f, 18f, 0.34f);
            var i = 0;
            foreach (var child in _stats.Children())
                KkMotion.Rise(child, 0.10f + 0.06f * i++, duration: 0.34f);
            // Only a cached reading is rolled here; with none, the dashes from Build stay until
            // Load returns.
            if (StatsService.Cached != null)
                PaintStats(StatsService.Cached, roll: true, delay: 0.3f);
            KkMotion.Rise(_trophies, 0.34f, duration: 0.34f);
            KkMotion.Rise(_friends, 0.42f, duration: 0.34f);
            Load();
        }

        /// <summary>
        /// Loops a glow on the same ring glow that OnEnter faded in.
        /// </summary>
        protected override void StartAmbient()
            => Loop(KkMotion.Glow(_ringGlow, 0.5f, 1.0f, 0.08f, 3f));

        /// <summary>
        /// Unlike OnReconnected, this does not call Load, so returning to the screen repaints
        /// identity and plan but leaves the stats as last painted.
        /// </summary>
        public override void OnResume()
        {
            PaintIdentity();
            _subscription.Refresh();
        }

        /// <summary>
        /// Being async void, nothing awaits this method, so every failure is caught and logged here
        /// as a warning. The profile refresh is awaited first, and if it throws, the stats fetch is
        /// skipped too. Alive is checked after each await because the screen may have been disposed
        /// while the call was pending.
        /// </summary>
        private async void Load()
        {
            try
            {
                await ProfileStore.RefreshFromServer();
                if (!Alive) return;
                // A fresh fetch: the cache above may already be what the server says,
                // so this is what notices a new record - win, match or streak.
                var stats = await StatsService.Fetch();
                if (!Alive) return;
                // Each successful load rolls the figures up from zero again.
                PaintStats(stats, roll: true);
            }
            catch (Exception error) { Debug.LogWarning($"[Profile] {error.Message}"); }
        }

        /// <summary>
        /// The card is a flex column centred horizontally in the right column. Its children stack
        /// in order, from the badge down to the action row, and a grow spacer pushes the level
        /// block and the buttons to the bottom.
        /// </summary>
        private void BuildCard()
        {
            _card = KkUi.Glass(18);
            KkUi.Place(_card, 530, SubY, 270, 318, 844);
            _card.style.paddingLeft = 18;
            _card.style.paddingRight = 18;
            _card.style.paddingTop = 14;
            _card.style.paddingBottom = 14;
            _card.style.alignItems = Align.Center;

            _ringGlow = KkUi.Glow(KkColors.WithAlpha(KkColors.Gold500, 0.35f));
            Kk.Abs(_ringGlow, 32, -14, 170, 150);
            _ringGlow.style.opacity = 0;
            _card.Add(_ringGlow);

            // A cosmetic frame draws its own border; the wreath is the fallback
            // when there is none.
            bool framed = FrameTextures.Overlay(ProfileStore.FrameId) != null;
            var badge = framed ? Kk.Box("ring")
                               : new KkBox(KkColors.Hex(0xFFF1C7), KkColors.Hex(0xD9A441),
                                           56, 90);
            badge.style.width = 112;
            badge.style.height = 112;
            badge.style.flexShrink = 0;
            badge.style.alignItems = Align.Center;
            badge.style.justifyContent = Justify.Center;
            _avatar = AvatarImages.Face(ProfileStore.AvatarId, framed ? FramedPhoto : 106);
            badge.Add(_avatar);
            // The frame, centred over the badge so its hole catches the photo.
            if (framed)
            {
                _frameArt = FrameTextures.Framed(ProfileStore.FrameId, null,
                    FramedPhoto);
                // The frame is 123 across, inside a 112 badge, so (112 − 123) / 2 = −5.5 shifts it
                // up and left by 5.5 and it overhangs the badge equally on all four sides.
                float side = 123;
                Kk.Abs(_frameArt, (112 - side) / 2, (112 - side) / 2,
                    side, side);
                badge.Add(_frameArt);
            }
            // The badge, the name and the edit button all push the same profile setup route with
            // edit set.
            Kk.Tap(badge, () => Router.Push(App.AppRoutes.ProfileSetup(edit: true)),
                Cue.UiTap);
            _card.Add(badge);

            // Rides above the badge, like an icon installed on it.
            _champion = Kk.Box("champion");
            // Positioned in the card's own coordinates beside the badge. Ignoring picking lets
            // taps fall through to what lies beneath, and it stays hidden until PaintChampion
            // shows it.
            KkUi.Place(_champion, 188, 10, 74, 96, 270);
            _champion.style.alignItems = Align.Center;
            _champion.pickingMode = PickingMode.Ignore;
            Kk.Show(_champion, false);
            _card.Add(_champion);

            // Empty until PaintIdentity writes the display name.
            _name = Kk.Text("", 30, KkFont.Title, KkColors.TextPrimary, TextAnchor.MiddleCenter);
            _name.style.width = 234;
            _name.style.height = 38;
            // Fit, never ellipsis - a name arrives from an OAuth provider.
            Kk.Fit(_name, 14);
            Kk.Tap(_name, () => Router.Push(App.AppRoutes.ProfileSetup(edit: true)), Cue.UiTap);
            _card.Add(_name);

            _card.Add(Kk.Text(T("profile.country"), 10, KkFont.Body,
                KkColors.TextSecondary, TextAnchor.MiddleCenter));
            _card.Add(KkUi.Gap(0, 4));
            _card.Add(PlayerIdRow());
            // The progress behind it lives on this device only until it is linked.
            // Named and muted like the id row, so it reads as going along and not
            // as a fault - tapping it is where the level is protected.
            if (AccountLink.DeviceOnly)
            {
                // AccountLink.DeviceOnly is read only while the card is built, so the nudge
                // appears or not per build, not per paint.
                var nudge = KkUi.Row(0, Align.Center);
                nudge.name = "link-nudge";
                nudge.style.height = 22;
                var words = Kk.Text(T("link.nudge"), 11, KkFont.Body,
                    KkColors.Gold300, TextAnchor.MiddleRight);
                var arrow = KkUi.Icon("link", 16);
                // In right-to-left layouts the words come first and the arrow last, and the other
                // way round in left-to-right, so the arrow always sits on the reading-end side.
                nudge.Add(Loc.IsRtl ? words : arrow);
                nudge.Add(KkUi.Gap(6, 0));
                nudge.Add(Loc.IsRtl ? arrow : words);
                Kk.Tap(nudge, () => Router.Push(App.AppRoutes.Settings(3)),
                    Cue.PanelOpen);
                _card.Add(nudge);
            }

            // Takes whatever height is left inside the card, so the level block and actions sit at
            // its bottom whatever rows appear above them.
            var grow = Kk.Box();
            grow.style.flexGrow = 1;
            _card.Add(grow);

            _levelBlock = Kk.Box("level");
            _levelBlock.style.width = 234;
            _card.Add(_levelBlock);
            _card.Add(KkUi.Gap(0, 10));

            var actions = KkUi.Row(0, Align.Center);
            // RowReverse places the first child at the far end, so the edit button is added first
            // and ends up on the right with the emotes button to its left.
            actions.style.flexDirection = FlexDirection.RowReverse;
            actions.Add(new KkButton(T("profile.edit"), () =>
                Router.Push(App.AppRoutes.ProfileSetup(edit: true)), width: 128,
                fontSize: 13));
            // The emotes view toggle sits behind a remote flag, on by default.
            if (RemoteContent.Flag("emotes", fallback: true))
            {
                actions.Add(KkUi.Gap(8, 0));
                // OpenEmotes is a static hook set from outside; ?.Invoke makes the tap do nothing
                // while it is unset.
                var view = new KkButton(T("emotes.entry"), () => OpenEmotes?.Invoke(),
                    kind: ButtonStyle.Secondary, width: 98,
                    fontSize: 13, cue: Cue.UiTap);
                view.name = "profile-emotes";
                actions.Add(view);
            }
            _card.Add(actions);
            Root.Add(_card);
        }

        /// The number you give to find someone - a numerical code, not a name.
        /// Copy and paste only.
        private VisualElement PlayerIdRow()
        {
            var row = KkUi.Row(0, Align.Center);
            row.style.height = 22;

            // A pill and not a row of words, so it reads as something to touch.
            // Copy then tells the player, instead of copying and saying nothing.
            _copy = Kk.Text(T("profile.player_id_copy"), 10, KkFont.Body,
                KkColors.CoralLight, TextAnchor.MiddleCenter);
            var pill = Kk.Solid(KkColors.GlassFill, 9,
                KkColors.GlassStroke, 1);
            pill.style.paddingLeft = 8;
            pill.style.paddingRight = 8;
            pill.style.height = 18;
            pill.style.justifyContent = Justify.Center;
            pill.Add(_copy);
            Kk.Tap(pill, CopyId, Cue.UiTap);
            row.Add(pill);
            row.Add(KkUi.Gap(6, 0));

            // A digit string reads the same either way, so it sits in a left-to-right
            // box between the label mirroring around it as the mockup has it.
            _playerId = Kk.Text("—", 12, KkFont.Number, KkColors.Gold300, TextAnchor.MiddleCenter);
            _playerId.languageDirection = LanguageDirection.LTR;
            row.Add(_playerId);
            row.Add(KkUi.Gap(6, 0));
            row.Add(Kk.Text(T("profile.player_id"), 10, KkFont.Body,
                KkColors.TextSecondary, TextAnchor.MiddleRight));
            return row;
        }

        /// <summary>
        /// Reads the id at tap time. An empty or null id plays the error cue and copies nothing;
        /// otherwise the raw id, without the "#", goes to the system clipboard. The pill's text
        /// switches to the copied wording and is set back by the element's scheduler after 2000 ms.
        /// </summary>
        private void CopyId()
        {
            var id = ProfileStore.PublicId;
            if (string.IsNullOrEmpty(id)) { Feedback.Play(Cue.InvalidInput); return; }
            GUIUtility.systemCopyBuffer = id;
            _copy.text = T("profile.player_id_copied");
            // Pops the pill, the label's parent, not the label itself.
            KkMotion.Pop(_copy.parent, 0f, 0.8f, 0.26f);
            _copy.schedule.Execute(() => _copy.text = T("profile.player_id_copy"))
                .StartingIn(2000);
        }

        /// The player's own laurel badge, shown only while the account
        /// holds a championship.
        private void PaintChampion()
        {
            // won is read fresh on every call. was records whether the badge was visible before
            // this call, so the pop plays only on a hidden-to-shown change.
            var won = ProfileStore.Champion;
            bool was = _champion.style.display != DisplayStyle.None;
            // Cleared first so repeated calls rebuild the contents instead of stacking a second
            // badge and caption.
            _champion.Clear();
            Kk.Show(_champion, won);
            if (!won) return;

            // Laurel and star coin, both the champion's own asset and size.
            _champion.Add(ChampionLook.Badge(34));
            var of = ProfileStore.ChampionOf;
            // An empty or null ChampionOf uses the plain badge wording; otherwise the title is
            // formatted with it.
            var caption = Kk.Text(string.IsNullOrEmpty(of) ? T("r1203.champion.badge")
                                                            : T("r1203.champion.of", of),
                10, KkFont.BodyBold, ChampionLook.Rim, TextAnchor.UpperCenter, wrap: true);
            caption.name = "champion-of";
            caption.style.width = 74;
            caption.style.height = 58;
            caption.style.marginTop = 3;
            Kk.Fit(caption, 7);
            _champion.Add(caption);

            // Earned rather than always there: only the fresh sit down for it.
            if (!was) KkMotion.Pop(_champion, 0.10f, 0.6f, 0.5f);
        }

        /// <summary>
        /// Runs from Build, ProfileStore.Changed, OnResume and OnReconnected. Name, champion,
        /// avatar and id are rewritten in place, while the level block is torn down and built
        /// again.
        /// </summary>
        private void PaintIdentity()
        {
            _name.text = ProfileStore.DisplayName;
            VipLook.Restyle(_name, Vip.Active, KkColors.TextPrimary);
            PaintChampion();
            AvatarImages.Paint(_avatar, ProfileStore.AvatarId);
            var id = ProfileStore.PublicId;
            // The "#" is added only when an id exists, so an empty id shows the same dash as
            // before the first paint.
            _playerId.text = string.IsNullOrEmpty(id) ? "—" : "#" + id;

            // The server's own numbers: "0 / 1000 XP · Novice", "Level 0", a 0 bar.
            var level = ProfileStore.Level;
            _levelBlock.Clear();
            // The badge, then the counter, one visual direction on both - digits
            // outward and a bar reading into its own end.
            var plate = Kk.Box();
            KkUi.FigmaRow(plate);
            plate.style.justifyContent = Justify.SpaceBetween;
            plate.style.alignItems = Align.Center;
            plate.style.height = 22;
            // Forced left-to-right so the two numbers in the XP text keep their order in
            // right-to-left languages.
            var xp = Kk.Text(T("level.xp", Loc.Number(level.XpIntoLevel), Loc.Number(level.XpForNext)),
                10, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleRight);
            xp.languageDirection = LanguageDirection.LTR;
            plate.Add(xp);
            // Title and level count sit at the end title-first, one visual
            // direction on both languages, like the XP plate.
            var meta = KkUi.Row(0, Align.Center);
            // The rank taps through to the whole ladder.
            var title = ShellArt.TitleBadge(level.Title, 10.5f, maxWidth: 124);
            // The title badge taps through to the titles route.
            Kk.Tap(title, () => Router.Push(Progress.ProgressRoutes.Titles()), Cue.UiTap);
            meta.Add(title);
            meta.Add(KkUi.Gap(6, 0));
            _levelLabel = Kk.Text(T("profile.level", level.Level), 12, KkFont.Body,
                KkColors.Gold300, TextAnchor.MiddleRight);
            meta.Add(_levelLabel);
            plate.Add(meta);
            _levelBlock.Add(plate);
            _levelBlock.Add(KkUi.Gap(0, 4));

            // A bar is a racing lane, not text: it fills front to back in either
            // direction and never mirrors.
            _levelBlock.Add(KkUi.Bar(234, 5, out _xpFill));

            // Bar width in the 234 track, for example a fraction of 0.25 gives 58.5.
            float target = 234 * level.Fraction;
            // Same level and nearly the same fraction means the fresh bar is simply set to its
            // width. Anything else animates from the last shown width: level 3 at 0.4, then level
            // 4 at 0.1, fills from 93.6 to 23.4 and counts 3 up to 4. A first paint fills from 0.
            if (_shownLevel == level.Level && Mathf.Approximately(_shownFraction, level.Fraction))
                _xpFill.style.width = target;
            // Repainting on every visit re-ran the fill and rolled the counter back
            // to zero, so the bar read as empty and reset each time the tab opened.
            // Animates only when the reading moves - a client cache settling
            // the same numbers a second time changes nothing.
            else
            {
                KkMotion.Fill(_xpFill, _shownFraction < 0 ? 0 : 234 * _shownFraction,
                    target, 1.1f, 0.40f);
                // When only the fraction moves, no count runs, and the new label already reads its
                // final level from its construction.
                if (_shownLevel != level.Level)
                    KkMotion.CountUp(_levelLabel, Math.Max(0, _shownLevel), level.Level, 0.8f,
                        v => T("profile.level", v), 0.3f);
            }
            // Stored after painting, so the next call compares against what is now on screen.
            _shownLevel = level.Level;
            _shownFraction = level.Fraction;

            _levelBlock.Add(KkUi.Gap(0, 3));
            // A negative nextRank means no higher title exists and the top-title line is shown.
            // Otherwise nextRank indexes LevelConfig.TitleKeys, and distance and remaining fill
            // the two parts of the tag.
            level.NextTitle(out int nextRank, out int distance, out int remaining);
            var tag = Kk.Text(
                nextRank < 0 ? T("level.top_title")
                             : T("level.tag",
                                 T("level.next_title", T(LevelConfig.TitleKeys[nextRank]), distance),
                                 T("level.next_xp", Loc.Number(remaining))),
                10, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleRight);
            tag.style.height = 16;
            // Fit - a long tag would otherwise ride off the card unseen.
            Kk.Fit(tag, 7);
            _levelBlock.Add(tag);
        }

        /// The four figures: matches, wins, win rate and average. Wins is its own
        /// cell, not nested inside win rate.
        private void BuildStats()
        {
            _stats = Kk.Box("stats");
            KkUi.Place(_stats, 44, StatsY, 466, 78, 844);
            KkUi.FigmaRow(_stats);
            _stats.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse
                                                   : FlexDirection.Row;
            _stats.style.justifyContent = Justify.SpaceBetween;
            _stats.Add(Stat(0, "profile.matches", "profile.since", KkColors.TextPrimary));
            _stats.Add(Stat(1, "profile.wins", "profile.won_matches", KkColors.TextPrimary));
            _stats.Add(Stat(2, "profile.win_rate", "profile.win_rate_sub", KkColors.Gold300));
            _stats.Add(Stat(3, "profile.avg", "profile.avg_sub", KkColors.StateSuccess));
            // The detail behind these four figures, one tap away.
            Kk.Tap(_stats, () => Router.Push(Progress.ProgressRoutes.Stats()),
                Cue.UiTap);
            Root.Add(_stats);
        }

        /// <summary>
        /// Builds one fixed-size glass cell: label, value and subline, aligned to KkUi.End. It
        /// stores the value label at _values[index] for PaintStats. The value is forced
        /// left-to-right so digits and a "%" keep their order.
        /// </summary>
        private VisualElement Stat(int index, string labelKey, string subKey, Color color)
        {
            var cell = KkUi.Glass(16);
            cell.style.width = 110;
            cell.style.height = 78;
            cell.style.paddingLeft = 10;
            cell.style.paddingRight = 10;
            cell.style.paddingTop = 8;
            cell.style.paddingBottom = 8;
            cell.style.alignItems = KkUi.End;
            var label = Kk.Text(T(labelKey), 11, KkFont.BodyLight, KkColors.TextSecondary, TextAnchor.MiddleRight);
            label.style.height = 16;
            cell.Add(label);
            var value = Kk.Text("—", 22, KkFont.BodyBold, color, TextAnchor.MiddleRight);
            value.style.height = 28;
            value.languageDirection = LanguageDirection.LTR;
            cell.Add(value);
            var sub = Kk.Text(T(subKey), 10, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleRight);
            sub.style.height = 15;
            cell.Add(sub);
            _values[index] = value;
            return cell;
        }

        /// Paints each figure, rolling it up from zero when asked; each later cell
        /// starts 0.06s after the one before it. A value unknown yet keeps its dash,
        /// like the level reading.
        private void PaintStats(PlayerStats s, bool roll, float delay = 0f)
        {
            // With no stats, all four cells fall back to the dash.
            if (s == null) { foreach (var l in _values) l.text = "—"; return; }
            Number(_values[0], s.MatchesPlayed, "", roll, delay);
            Number(_values[1], s.MatchesWon, "", roll, delay + 0.06f);
            // Each later cell starts 0.06s after the one before it: 0, 0.06, 0.12 and 0.18 past
            // the given delay.
            if (s.WinRatePercent.HasValue) Number(_values[2], s.WinRatePercent.Value, "%", roll, delay + 0.12f);
            else _values[2].text = "—";
            // Math.Round here rounds halves to even, so an average of 12.5 shows 12, 13.5 shows 14
            // and 12.6 shows 13.
            if (s.AverageQaid.HasValue)
                Number(_values[3], (long)Math.Round(s.AverageQaid.Value), "", roll, delay + 0.18f);
            else _values[3].text = "—";
        }

        /// <summary>
        /// Stops any PrimeTween tweens targeting this label before writing, so a second paint
        /// cannot be overtaken by an earlier count. With roll, the label shows zero at once, so no
        /// dash lingers during the delay, then counts to the value over 1s while scaling in with
        /// the same delay.
        /// </summary>
        private static void Number(Label label, long value, string suffix, bool roll, float delay)
        {
            Tween.StopAll(label);
            if (!roll) { label.text = Loc.Number(value) + suffix; return; }
            label.text = Loc.Number(0) + suffix;
            KkMotion.CountUp(label, 0, value, 1.0f, v => Loc.Number(v) + suffix, delay);
            // The value lands as it settles - a figure just rewriting itself read as
            // arriving with no motion (scale 0.8 up to 1.0 over 0.36s, ease
            // outBack, staggered with the count-up through the same delay).
            KkMotion.ScaleTo(label, 0.8f, 1f, 0.36f, delay, Ease.OutBack);
        }

        /// <summary>
        /// Builds a glass strip at height y with a title across the top. Below the title goes
        /// either the given content or an empty-state line made of the emptyKey text and the faded
        /// icon. The whole strip taps through to onTap, is added to Root and is returned so OnEnter
        /// can animate it.
        /// </summary>
        private VisualElement Strip(float y, string titleKey, string emptyKey, string icon,
                                    Action onTap, VisualElement content = null)
        {
            var row = KkUi.Glass(18);
            KkUi.Place(row, 44, y, 466, 78, 844);
            var title = Kk.Text(T(titleKey), 13, KkFont.Body,
                align: TextAnchor.MiddleRight);
            KkUi.Place(title, 14, 10, 438, 20, 466);
            row.Add(title);
            // A named figure hangs under the title; the figure-less strip is unchanged.
            if (content != null)
            {
                KkUi.PlaceRight(content, 14, 28);
                row.Add(content);
            }
            // The empty line and its icon sit against the strip's right edge, under
            // the title.
            else
            {
                var body = KkUi.Row(0, Align.Center);
                KkUi.PlaceRight(body, 14, 38);
                body.Add(Kk.Text(T(emptyKey), 12, KkFont.BodyLight,
                    KkColors.TextSecondary, TextAnchor.MiddleRight));
                body.Add(KkUi.Gap(8, 0));
                var avatar = KkUi.Icon(icon, 22);
                avatar.style.opacity = 0.7f;
                body.Add(avatar);
                row.Add(body);
            }
            Kk.Tap(row, onTap, Cue.UiTap);
            Root.Add(row);
            return row;
        }
    }
}
