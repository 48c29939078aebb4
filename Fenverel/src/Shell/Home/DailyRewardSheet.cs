/*
 * Shows the daily reward sheet: seven day tiles, a claim button, a later link and a VIP gems chip
 * on a card, with a gift disc above it. Build lays out the tiles once, and Paint refreshes their
 * highlight, stamps and amounts and the button text from DailyRewardStore.State. Paint runs once
 * in Build and again on every Changed event until OnClose unsubscribes it. OnEnter plays the entry
 * animation and can schedule an automatic claim. OnButton either claims through the supplied
 * callback, stamps the day's tile and closes, or, when nothing is claimable, closes and opens the
 * daily tasks.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Shell.Data;
using Loc = Fenverel.Core.Loc.Loc;

namespace Fenverel.Shell.Home {
    /// The welcome-back sheet: a horizontal strip of the scheduled days with today's
    /// reward lit up, and one button that claims it.
    public sealed class DailyRewardSheet : Sheet {
        const float W = 560, H = 300;
        const float TileW = 64, TileH = 86, BigW = 96, TileGap = 8, TileY = 112;

        /// <summary>
        /// _claim receives the button's centre in panel coordinates and resolves to a payout whose
        /// Paid flag decides success.
        /// </summary>
        readonly Func<Vector2, Awaitable<DailyRewardPayout>> _claim;
        readonly Action _tasks;
        readonly bool _autoClaim;

        VisualElement _card, _gift, _glow;
        KkButton _button;
        readonly VisualElement[] _tiles = new VisualElement[7];
        readonly VisualElement[] _stamps = new VisualElement[7];
        /// <summary>
        /// _busy blocks re-entry while a claim awaits. It is cleared only when a claim fails, so
        /// after a success further taps are ignored until the sheet closes.
        /// </summary>
        bool _busy;
        /// <summary>
        /// These are the card's origin in panel coordinates, kept for placing the gift disc and for
        /// computing the claim origin.
        /// </summary>
        float _x, _y;

        public DailyRewardSheet(Func<Vector2, Awaitable<DailyRewardPayout>> claim, Action tasks, bool autoClaim = false) {
            _claim = claim;
            _tasks = tasks;
            _autoClaim = autoClaim;
        }

        static string T(string key, params object[] args) => Loc.Tr(key, args);

        protected override void Build() {
            _x = (Stage.DesignWidth - W) / 2f;
            _y = 53;

            Panel.Add(Kk.Shadow(_x, _y, W, H, 26, 12, 0.7f));
            _card = new KkBox(KkColors.Hex(0x3A1230), KkColors.BgDeep, 24, 90)
                .Stroke(KkColors.WithAlpha(KkColors.Gold500, 0.55f), 1.2f)
                .Highlight(KkColors.Faint(0.12f));
            Kk.Abs(_card, _x, _y, W, H);
            _card.pickingMode = PickingMode.Position;
            Panel.Add(_card);

            _glow = KkUi.Glow(KkColors.WithAlpha(KkColors.Gold500, 0.45f));
            Kk.Abs(_glow, 170, -40, 220, 150);
            _card.Add(_glow);

            var close = new KkIconButton("close", 14, () => Close(), 30, 15, Cue.PanelClose);
            KkUi.PlaceLeft(close, 12, 12);
            _card.Add(close);

            var title = Kk.Text(T("home.daily"), 22, KkFont.Title, KkColors.Gold300);
            Kk.Abs(title, 60, 40, 440, 32);
            Kk.Fit(title, 12);
            _card.Add(title);

            var sub = Kk.Text(T("home.daily_sub"), 12, KkFont.BodyMedium, KkColors.TextSecondary);
            Kk.Abs(sub, 40, 72, 480, 22);
            Kk.Fit(sub, 8);
            _card.Add(sub);

            var s = DailyRewardStore.State;
            for (int n = 1; n <= 7; n++) BuildTile(n, s);

            _button = new KkButton("", OnButton, ButtonStyle.Gold, 200, 44, 16, 15, KkFont.BodyBlack, Cue.Coins);
            Kk.Abs(_button, 180, 218, 200, 44);
            _card.Add(_button);

            var later = Kk.Text(T("home.daily_later"), 11, KkFont.BodyBold, KkColors.TextSecondary);
            Kk.Abs(later, 220, 266, 120, 24);
            later.pickingMode = PickingMode.Position;
            Kk.Tap(later, () => Close(), Cue.UiBack);
            _card.Add(later);

            // A chip that leads to the VIP upsell for daily gems.
            var upsell = new Store.VipDailyGemsChip(190, 26, () => {
                // The router is read before Close runs, and that value is the one the upsell
                // receives.
                var r = Router;
                Close();
                Store.Vip.Upsell(r, "daily_gems");
            });
            KkUi.Place(upsell, 352, 266, 190, 26, W);
            _card.Add(upsell);

            // A gift disc hangs above the card.
            _gift = KkUi.Disc(TileW, true, KkUi.Icon("gift", 36));
            // The gift is added to Panel rather than the card so it can sit 30 pixels above the
            // card's top edge, which is why _x and _y are added here.
            Kk.Abs(_gift, _x + W / 2f - TileW / 2f, _y - 30, TileW, TileW);
            Panel.Add(_gift);

            Paint();
            // Paint needs every tile and the button to exist, so it runs last. The Changed handler
            // is removed again in OnClose.
            DailyRewardStore.Changed += Paint;
        }

        void BuildTile(int n, DailyRewardState s) {
            // Day 7 is drawn as the wide gold tile; the other six are small glass cells.
            bool today = n == 7;
            float w = today ? BigW : TileW;
            // Six small cells and the wide one, a gap between each, centred on the card.
            const float gap = 8;
            float row = 6 * TileW + BigW + 6 * gap;            // 528
            float left0 = (W - row) / 2f;
            // With W at 560, the 528-wide row gives left0 = 16. Day 7 starts at 16, day 6 at 120
            // and day 1 at 480, so in these coordinates the days run from day 7 on the left to day
            // 1 on the right.
            float left = today ? left0 : left0 + BigW + gap + (6 - n) * (TileW + gap);
            var tile = today
                ? new KkBox(KkColors.Gold300, KkColors.Gold700, 14, 120).Stroke(KkColors.Gold300)
                : Kk.Solid(KkColors.GlassFill, 14, KkColors.GlassStroke);
            KkUi.Place(tile, left, TileY, w, TileH, W);
            // Paint finds children by the names set in this method (today, label, amount, gems,
            // gems-row). Renaming any of them makes its Q lookup return null.
            tile.name = "day" + n;

            var aura = KkUi.Coral(14);
            Kk.Fill(aura);
            aura.name = "today";
            aura.style.opacity = 0;
            tile.Add(aura);

            var stamp = Kk.Solid(KkColors.WithAlpha(KkColors.StateSuccess, 0.82f), 14);
            Kk.Fill(stamp);
            stamp.style.alignItems = Align.Center;
            stamp.style.justifyContent = Justify.Center;
            stamp.Add(KkUi.Icon("check_white", 26));
            stamp.style.opacity = 0;
            tile.Add(stamp);

            var day = Kk.Text(T("home.daily_day", n), 10, KkFont.BodyBold, today ? KkColors.TextInverse : KkColors.TextSecondary);
            day.name = "label";
            Kk.Abs(day, 2, 6, w - 4, 16);
            Kk.Fit(day, 7);
            tile.Add(day);

            var def = s.RewardOf(n);
            bool hasGems = def.Gems > 0;
            // The icon shrinks when a gems row is present, to leave room below it: 28 instead of
            // 38 on day 7, and 22 instead of 28 on the other days.
            float icon = today ? (hasGems ? 28 : 38) : (hasGems ? 22 : 28);
            var coin = KkUi.Icon(today ? "gift" : "gold", icon);
            Kk.Abs(coin, (w - icon) / 2, today ? 22 : (hasGems ? 22 : 28), icon, icon);
            tile.Add(coin);

            var ink = today ? KkColors.TextInverse : KkColors.TextPrimary;
            var num = AmountRow(def.Coins.ToString("N0"), "gold", 13, ink, "amount");
            Kk.Abs(num, 2, hasGems ? 50 : 62, w - 4, 18);
            tile.Add(num);
            var gems = AmountRow(T("home.daily_gems", def.Gems), "gem", 12,
                today ? KkColors.Hex(0x3A1230) : KkColors.Gold300, "gems");
            Kk.Abs(gems, 2, 67, w - 4, 16);
            gems.name = "gems-row";
            Kk.Show(gems, hasGems);
            tile.Add(gems);

            _tiles[n - 1] = tile;
            _stamps[n - 1] = stamp;
            _card.Add(tile);
        }

        /// Number + icon, kept left-to-right: the icon follows the number like a price tag.
        static VisualElement AmountRow(string text, string icon, float size, Color ink, string name) {
            var row = Kk.Box();
            row.style.flexDirection = FlexDirection.Row;
            row.style.justifyContent = Justify.Center;
            row.style.alignItems = Align.Center;
            var num = Kk.Text(text, size, KkFont.Mono, ink);
            num.name = name;
            // Forcing left-to-right keeps the digits, and the icon after them, in the same order
            // in right-to-left languages. The number may shrink, but the icon keeps its size.
            num.languageDirection = LanguageDirection.LTR;
            num.style.flexShrink = 1;
            row.Add(num);
            var ic = KkUi.Icon(icon, size - 1f);
            ic.style.marginLeft = 3;
            ic.style.flexShrink = 0;
            row.Add(ic);
            return row;
        }

        void Paint() {
            var s = DailyRewardStore.State;
            for (int n = 1; n <= 7; n++) {
                var tile = _tiles[n - 1];
                // For example, with TakenDays at 3, Day at 4 and CanClaim set, days 1 to 3 show
                // the stamp and day 4 shows the coral aura.
                bool taken = n <= s.TakenDays;
                bool live = s.CanClaim && n == s.Day;
                var aura = tile.Q("today");
                aura.style.opacity = live ? 1 : 0;
                _stamps[n - 1].style.opacity = taken ? 1 : 0;
                var day = tile.Q<Label>("label");
                // Day 7 keeps its inverse label colour on the gold fill.
                if (n != 7) day.style.color = live ? KkColors.TextPrimary : KkColors.TextSecondary;
                // Amounts are rewritten on each Paint, so a change to the schedule in the store
                // shows without a rebuild.
                var def = s.RewardOf(n);
                tile.Q<Label>("amount").text = def.Coins.ToString("N0");
                tile.Q<Label>("gems").text = T("home.daily_gems", def.Gems);
                Kk.Show(tile.Q("gems-row"), def.Gems > 0);
            }
            // Once today's reward is taken, the button leads to the daily tasks instead.
            string claimed = s.Gems > 0 ? T("home.claim_gems", s.Amount.ToString("N0"), s.Gems) : T("home.claim", s.Amount);
            _button.SetText(s.CanClaim ? claimed : T("home.daily_tasks"), true);
        }

        protected override void OnEnter() {
            base.OnEnter();
            KkMotion.Pop(_gift, 0.12f, 0.30f, 0.55f);
            // The gift swings upright as it lands.
            PrimeTween.Tween.Custom(_gift, -30f, 0f, 0.6f, (e, r) => KkUi.Rotate(e, r), PrimeTween.Ease.OutBack, startDelay: 0.12f);
            KkMotion.Glow(_glow, 0.55f, 1f, 0.10f, period: 2.4f);
            // Tiles pop in 45 ms apart: index 0 at 0.18 s, index 6 at 0.45 s.
            for (int n = 0; n < 7; n++) KkMotion.Pop(_tiles[n], 0.18f + 0.045f * n, 0.5f, 0.42f);
            KkMotion.PopButton(_button, 0.5f);
            _button.Shimmer(2.2f, 0.9f);

            var s = DailyRewardStore.State;
            if (s.CanClaim) {
                // Day - 1 is clamped to 0..6, so a Day outside 1..7 still picks an existing tile.
                var today = _tiles[Mathf.Clamp(s.Day - 1, 0, 6)];
                today.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(50));
                // The centred origin makes the breathing pulse scale about the tile's middle, and
                // the pulse starts only after the entry pops.
                PrimeTween.Tween.Delay(today, 0.7f, d => KkMotion.Breathe(d, 0.07f, 1.3f));
            }
            // With auto-claim on, the reward is claimed shortly after the sheet opens.
            if (_autoClaim) PrimeTween.Tween.Delay(_card, 1.1f, _ => OnButton());
        }

        protected override void OnClose() => DailyRewardStore.Changed -= Paint;

        async void OnButton() {
            if (_busy) return;
            var s = DailyRewardStore.State;
            // With nothing to claim, the button acts as a link: the sheet closes first, then the
            // tasks callback runs.
            if (!s.CanClaim) { Close(); _tasks?.Invoke(); return; }
            _busy = true;
            // This point is the button's centre in panel coordinates: its top at 218 plus half of
            // its 44 height gives _y + 240.
            var origin = new Vector2(_x + W / 2f, _y + 218 + 22);
            var pay = await _claim(origin);
            if (!pay.Paid) {
                _busy = false;
                KkMotion.Shake(_button, 6, 3, 0.36f);
                return;
            }
            // s was read before the await, so the tile that gets stamped is the day that was
            // claimable when the tap came.
            var today = _tiles[Mathf.Clamp(s.Day - 1, 0, 6)];
            var stamp = _stamps[Mathf.Clamp(s.Day - 1, 0, 6)];
            // Stopping the breathing pulse and resetting the scale to 1 keeps the stamp from
            // landing on a tile mid-pulse.
            KkMotion.StopAll(today);
            today.style.scale = new Scale(Vector2.one);
            KkMotion.ScaleTo(stamp, 1.6f, 1f, 0.35f, 0, PrimeTween.Ease.OutBack);
            KkMotion.Opacity(stamp, 0, 1f, 0.20f, 0, PrimeTween.Ease.OutCubic);
            // The delay lets the stamp animation finish before the sheet closes.
            PrimeTween.Tween.Delay(_card, 0.75f, _ => Close());
        }
    }
}
