/*
 * Builds a season-pass screen once: an info row, a horizontally scrolling track of level columns
 * with premium and free lanes, and a call-to-action row. On entry it animates those parts in, then
 * shows a supplied fixture or fetches the season from ProgressApi. Show stores the result in
 * _season, and PaintInfo and PaintLevels both read that field and redraw their parts from scratch.
 * Build must run before OnEnter, Load or Show, because those methods use the elements it creates.
 * Until data arrives, the info row shows dash placeholders and the level list stays empty.
 */
using System;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.Core;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Shell;

namespace Fenverel.Progress
{
    public sealed class SeasonScreen : ProgressScreen
    {
        /// <summary>
        /// W is the width of the info, track and CTA blocks, TrackH is the track height, and ListW
        /// is the scroll area inside the track; the lanes sit to its right at ListW + 8 with width
        /// 64, ending at 747, inside W.
        /// </summary>
        const float W = 756f, TrackH = 214f, ListW = 675f;

        /// <summary>
        /// A non-null _fixture replaces network loading entirely, while _season holds whatever is
        /// currently painted.
        /// </summary>
        readonly SeasonInfo _fixture;
        VisualElement _info, _track, _cta;
        ScrollView _levels;
        KkButton _unlock;
        Label _status;
        SeasonInfo _season;

        public SeasonScreen(SeasonInfo fixture = null) => _fixture = fixture;

        public override void Build()
        {
            ProgressHeader(T("progress.season.title"), wallet: true);

            _info = Kk.Box("info");
            KkUi.Place(_info, 44, 60, W, 30, 844);
            Root.Add(_info);

            BuildTrack();
            BuildCta();
            PaintInfo(animate: false);
        }

        /// <summary>
        /// Refetches only when no fixture was given, so fixture data is never overwritten by a
        /// network result.
        /// </summary>
        public override void OnReconnected() { if (_fixture == null) Load(); }

        public override void OnEnter()
        {
            EnterProgressHeader();
            KkMotion.Enter(_info, 0.08f, 12f, 0.24f);
            KkMotion.Rise(_track, 0.14f, 22f, 0.55f);
            KkMotion.Rise(_cta, 0.24f, 16f, 0.34f);
            KkMotion.PopButton(_unlock, 0.34f);
            // Without a fixture, Load runs on every entry, so the data is refreshed each time the
            // screen opens.
            if (_fixture != null) Show(_fixture);
            else Load();
        }

        protected override void StartAmbient() => Loop(_unlock.Shimmer(2.8f, 0.9f));

        /// <summary>
        /// The whole body sits inside a try/catch because an async void method cannot pass
        /// exceptions to a caller; failures are only logged.
        /// </summary>
        async void Load()
        {
            // The loading status is added to the list's parent box (ListW by TrackH), so it covers
            // the scroll area.
            ClearStatus();
            _status = PUi.Status(_levels.parent, T("notifications.loading"), true, ListW, TrackH);
            try
            {
                var (a, season) = await ProgressApi.Season();
                // Stops if the screen is no longer alive after the await, so elements of a closed
                // screen are never touched.
                if (!Alive) return;
                ClearStatus();
                // An answer that is neither Ok nor Failed only clears the status and shows
                // nothing.
                if (a == Answer.Ok) Show(season);
                else if (a == Answer.Failed)
                    _status = PUi.Status(_levels.parent, T("notifications.unavailable"), false, ListW, TrackH);
            }
            catch (Exception e) { Debug.LogWarning("[Season] " + e.Message); }
        }

        /// <summary>
        /// Tweens are stopped before removal so no animation keeps running on a detached element;
        /// the null check lets this be called repeatedly.
        /// </summary>
        void ClearStatus()
        {
            if (_status == null) return;
            Tween.StopAll(_status);
            _status.RemoveFromHierarchy();
            _status = null;
        }

        void Show(SeasonInfo s)
        {
            _season = s;
            PaintInfo(animate: true);
            _unlock.SetText(T("price.season_unlock"), true);
            PaintLevels();
        }

        void PaintInfo(bool animate)
        {
            _info.Clear();
            var s = _season;
            var row = KkUi.Row();
            row.Fill();
            row.style.justifyContent = Justify.SpaceBetween;

            var left = KkUi.Row();
            // The U+2066 and U+2069 marks isolate the "420 / 1000" pair as left-to-right text, so
            // it keeps its order inside right-to-left translations.
            left.Add(Kk.Text(T("progress.points", s == null ? "—/—" : $"\u2066{Loc.Number(s.PointsIntoLevel)} / {Loc.Number(s.LevelPoints)}\u2069"),
                12f, KkFont.Body, KkColors.TextSecondary, wrap: false));
            left.Add(KkUi.Gap(8f));

            var gold = PUi.Bar(180f, 8f, KkColors.Gold500, out var bar);
            left.Add(gold);
            // The LevelPoints check avoids dividing by zero; with 420 of 1000 points, pct is 0.42,
            // so the static bar width is max(8, 75.6) = 75.6 and an empty level still shows 8.
            var pct = s == null || s.LevelPoints <= 0 ? 0f : (float)s.PointsIntoLevel / s.LevelPoints;
            if (s == null) bar.style.width = 0;
            else if (animate) PUi.FillTo(bar, 180f, 8f, pct, 0.1f);
            else bar.style.width = Mathf.Max(8, 180 * pct);
            left.Add(KkUi.Gap(8f));
            var level = PUi.TextPill(T("progress.season.level", s == null ? "—" : s.Level.ToString(), s == null ? "—" : s.MaxLevel.ToString()),
                13f, KkColors.TextPrimary, fill: PUi.GoldTint);
            left.Add(level);
            row.Add(left);

            var right = KkUi.Row();
            var days = PUi.TextPill(T("progress.season.ends", s == null ? "—" : s.DaysLeft.ToString()),
                11f, KkColors.CoralLight, "clock", KkColors.WithAlpha(KkColors.Coral, 0.2f));
            right.Add(days);
            right.Add(KkUi.Gap(8f));
            var title = Kk.Text(T("progress.season.name", s == null ? "—" : s.Number.ToString()),
                20f, KkFont.Title, wrap: false);
            // Caps the season title at 300 wide before Kk.Fit runs with 11, so a long translation
            // does not push the days pill out of the row.
            title.style.maxWidth = 300;
            Kk.Fit(title, 11f);
            right.Add(title);
            row.Add(right);

            _info.Add(row);
            // The pills pop only when real data is painted, not during the placeholder paint in
            // Build.
            if (animate) { KkMotion.Pop(level, 0.2f, 0.7f, 0.45f); KkMotion.Pop(days, 0.1f, 0.7f, 0.45f); }
        }

        void BuildTrack()
        {
            _track = Kk.Solid(KkColors.GlassDark, 16f, KkColors.GlassStroke);
            KkUi.Place(_track, 44, 96, W, TrackH, 844);

            // The lane tops line up with the cells in LevelColumn: the premium lane spans 27 to 77
            // beside premium cells at 9 to 89, and the free lane spans 135 to 185 beside free
            // cells at 123 to 203.
            _track.Add(Lane(27, "crown", "progress.season.lane_premium", KkColors.Gold300));
            _track.Add(Lane(135, "gift", "progress.season.lane_free", KkColors.TextPrimary));

            var divider = Kk.Solid(KkColors.Faint(0.08f));
            // A 1-wide, 190-tall line at x = ListW separates the scrolling columns from the fixed
            // lane labels.
            KkUi.Place(divider, ListW, 11, 1, 190, W);
            _track.Add(divider);

            var list = Kk.Box("levels");
            KkUi.Place(list, 0, 0, ListW, TrackH, W);

            _levels = new ScrollView(ScrollViewMode.Horizontal);
            _levels.Fill();
            _levels.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            _levels.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            _levels.touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped;
            _levels.mouseWheelScrollSize = 40f;
            // The content container is set to a row so that the level columns line up horizontally
            // inside the horizontal ScrollView.
            _levels.contentContainer.style.flexDirection = FlexDirection.Row;
            _levels.contentContainer.style.paddingLeft = 5;
            _levels.contentContainer.style.paddingRight = 5;
            list.Add(_levels);

            _track.Add(list);
            Root.Add(_track);
        }

        static VisualElement Lane(float top, string icon, string key, Color color)
        {
            var lane = Kk.Box();
            KkUi.Place(lane, ListW + 8f, top, 64, 50, W);
            lane.style.alignItems = Align.Center;
            lane.Add(KkUi.Icon(icon, 28));
            lane.Add(KkUi.Gap(0, 4));
            var t = Kk.Text(Loc.Tr(key), 11f, KkFont.BodyBold, color, TextAnchor.MiddleCenter, false);
            t.style.width = 64; t.style.height = 16;
            Kk.Fit(t, 7f);
            lane.Add(t);
            return lane;
        }

        void PaintLevels()
        {
            _levels.Clear();
            var s = _season;
            if (s == null || s.Levels.Count == 0) return;

            int n = s.Levels.Count;
            VisualElement current = null;
            for (var i = 0; i < n; i++)
            {
                // In right-to-left layouts the list is drawn reversed; with 9 levels, i = 0 draws
                // Levels[8]. Reached and current are judged by level number, not by position.
                var lv = s.Levels[Loc.IsRtl ? n - 1 - i : i];
                var reached = lv.Level <= s.Level;
                var cur = lv.Level == s.Level;
                var col = LevelColumn(lv, reached, cur);
                if (i > 0) col.style.marginLeft = 8;                // FlexDirection has no `gap` in UIElements
                if (cur) current = col;
                _levels.Add(col);
                // idx is the data index, so the rise stagger follows data order in both
                // directions; it is capped at 10, so the longest delay is 0.05 + 0.4 = 0.45 s.
                int idx = Loc.IsRtl ? n - 1 - i : i;
                KkMotion.Rise(col, 0.05f + 0.04f * Mathf.Min(idx, 10), 16f, 0.34f);
            }

            // Scroll to the current level as soon as the ScrollView has laid out.
            var target = current;
            // The 30 ms delay lets layout produce sizes before scrolling. When no column matches
            // the player's level and the layout is right-to-left, the offset is pushed to the far
            // end, where the first data levels sit.
            _levels.schedule.Execute(() =>
            {
                if (target != null) _levels.ScrollTo(target);
                else if (Loc.IsRtl) _levels.scrollOffset = new Vector2(float.MaxValue, 0);
            }).StartingIn(30);
        }

        /// <summary>
        /// Columns are 86 wide with flexShrink 0, so they overflow into the scroll area instead of
        /// being squeezed; vertically, premium spans 9 to 89, the node 93 to 119, and free 123 to
        /// 203.
        /// </summary>
        static VisualElement LevelColumn(SeasonLevel lv, bool reached, bool current)
        {
            var col = Kk.Box("level");
            col.style.width = 86;
            col.style.height = TrackH;
            col.style.flexShrink = 0;

            // premium above, free below
            var prem = Cell(lv.Premium, premium: true); Kk.Abs(prem, 0, 9, 86, 80); col.Add(prem);
            // The lock icon is added to every column's premium cell, whatever the reached state.
            var lock1 = KkUi.Icon("lock", 16); Kk.Abs(lock1, 64, 15, 16, 16); col.Add(lock1);

            var node = Kk.Solid(current ? KkColors.Gold500 : KkColors.GlassDark, radius: 13,
                                stroke: current ? KkColors.Gold500 : KkColors.GlassStroke);
            Kk.Abs(node, 28, 93, 30, 26);
            // Digits, never translated
            var num = PUi.Number(lv.Level.ToString(), 11, current ? KkColors.BgDeep : KkColors.TextPrimary);
            num.Fill();
            node.Add(num);
            col.Add(node);

            // Reached free rewards are dimmed to 0.55 and get a check at x 62 to 80, inside the
            // 86-wide column.
            var free = Cell(lv.Free, premium: false); Kk.Abs(free, 0, 123, 86, 80); if (reached) free.style.opacity = 0.55f; col.Add(free);
            if (reached)
            {
                var check = PUi.Check(KkColors.StateSuccess, 18); Kk.Abs(check, 62, 129, 18, 18); col.Add(check);
            }
            if (current)
            {
                // The current level's node pops after a 0.5 s delay, once the column stagger is
                // mostly done.
                KkMotion.Pop(node, delay: 0.5f, from: 0.5f, duration: 0.5f);
            }
            return col;
        }

        static VisualElement Cell(SeasonReward r, bool premium)
        {
            var cell = Kk.Solid(premium ? PUi.GoldTint : KkColors.GlassDark, radius: 12,
                premium ? KkColors.Gold500 : KkColors.GlassStroke);
            cell.style.alignItems = Align.Center;
            cell.style.justifyContent = Justify.Center;
            // Unlisted reward kinds fall back to the "package" icon in RewardIcon.
            cell.Add(KkUi.Icon(RewardIcon(r.Kind), 32));
            cell.Add(KkUi.Gap(0, 4));
            // wire id → localized name
            var t = Kk.Text(r.Kind == SeasonRewardKind.Coins || r.Kind == SeasonRewardKind.Gems
                ? Loc.Number(r.Amount) : Loc.Tr("progress.season.r_" + Wire(r.Kind)), 10f, KkFont.Title,
                KkColors.TextPrimary, TextAnchor.MiddleCenter, false);
            t.style.width = 80; t.style.height = 16;
            Kk.Fit(t, 6f);
            cell.Add(t);
            return cell;
        }

        static string RewardIcon(SeasonRewardKind k)
        {
            switch (k)
            {
                case SeasonRewardKind.Coins: return "gold";
                case SeasonRewardKind.Gems: return "gem";
                case SeasonRewardKind.CardBack: return "art_card";
                case SeasonRewardKind.EntryEffect: return "sparkler";
                case SeasonRewardKind.GreenFrame: return "ribbon";
                case SeasonRewardKind.ThemeDiscount: return "ticket";
                case SeasonRewardKind.AnimatedSticker: return "confetti";
                case SeasonRewardKind.Sticker: return "party";
                default: return "package";
            }
        }

        /// <summary>
        /// Only the first character is lowercased, so AnimatedSticker becomes animatedSticker and
        /// the rest of the name is kept.
        /// </summary>
        static string Wire(SeasonRewardKind k)
        {
            var n = k.ToString();
            return char.ToLowerInvariant(n[0]) + n.Substring(1);
        }

        void BuildCta()
        {
            _cta = KkUi.Row();
            KkUi.Place(_cta, 44, 320, W, 50, 844);

            _unlock = new KkButton(T("price.season_unlock"), () => Feedback.Play(Cue.UiTap),
                ButtonStyle.Gold, 230f, 44, 14, 14);
            _cta.Add(_unlock);
            _cta.Add(KkUi.Gap(16));

            var notes = KkUi.Column(Align.FlexEnd);
            notes.style.flexGrow = 1; notes.style.flexShrink = 1;
            var missed = Kk.Text(T("progress.season.missed"), 13f, KkFont.Title, KkColors.Gold300, wrap: false);
            // Both notes get a fixed 510 width and height so Kk.Fit can shrink them to fit on a
            // single line.
            missed.style.height = 20; missed.style.width = 510;
            Kk.Fit(missed, 8f);
            notes.Add(missed);
            notes.Add(KkUi.Gap(0, 2));
            var free = Kk.Text(T("progress.season.free_note"), 10f, KkFont.Title, KkColors.TextSecondary, wrap: false);
            free.style.height = 16; free.style.width = 510;
            Kk.Fit(free, 7f);
            notes.Add(free);
            _cta.Add(notes);

            // The CTA row is built and added with Kk.Show set to false, although OnEnter still
            // runs its rise animation.
            Kk.Show(_cta, false);
            Root.Add(_cta);
        }

        /// <summary>
        /// Levels 15 to 23 with the player on 18, so the current column is index 3. Premium rewards
        /// are 50 gems where i % 3 == 0 (levels 15, 18, 21) and otherwise kinds[i % 7]; free
        /// rewards are 500 + 100 * i coins, from 500 to 1300. With 420 of 1000 points, the bar
        /// fills to 42%.
        /// </summary>
        internal static SeasonInfo DevFixture()
        {
            var s = new SeasonInfo
            {
                Id = "dev", Number = 3, Name = "dev", DaysLeft = 11, MaxLevel = 50,
                LevelPoints = 1000, Points = 17420, Level = 18, PointsIntoLevel = 420, PremiumPriceSar = "39.99",
            };
            var kinds = new[]
            {
                SeasonRewardKind.CardBack, SeasonRewardKind.EntryEffect, SeasonRewardKind.GreenFrame,
                SeasonRewardKind.ThemeDiscount, SeasonRewardKind.AnimatedSticker, SeasonRewardKind.Sticker,
                SeasonRewardKind.SeasonChest,
            };
            for (var i = 0; i < 9; i++)
            {
                s.Levels.Add(new SeasonLevel
                {
                    Level = 15 + i,
                    Premium = i % 3 == 0
                        ? new SeasonReward { Kind = SeasonRewardKind.Gems, Amount = 50 }
                        : new SeasonReward { Kind = kinds[i % kinds.Length] },
                    Free = new SeasonReward { Kind = SeasonRewardKind.Coins, Amount = 500 + 100 * i },
                });
            }
            return s;
        }
    }
}
