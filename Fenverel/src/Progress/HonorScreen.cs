/*
 * Builds and drives the weekly leaderboard page inside the shared stage's Root. Build creates the
 * persistent containers once: tabs, weekly note, podium stage, and a list column holding the rows
 * area and prize footer. OnEnter animates those in and calls Load, which a tab selection also
 * triggers. Load takes the fixture or awaits ProgressApi.Honor for the current category, then
 * Paint fills the podium and rows. The shared _request counter lets only the newest load paint,
 * and ClearBoard must run before each repaint so looping tweens on discarded elements are stopped.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Shell;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Progress
{
    /// <summary>Honor — the leaderboard: stage title, a three-way pill toggle
    /// (Prestige / Generosity / Council), the weekly-reset note, a stepped podium
    /// whose #1 column carries a crown above a haloed avatar, then player rows and
    /// the prize footer. Rows open the player's public profile. On failure: an
    /// "unavailable" status line. Tabs swap without a flip.</summary>
    public sealed class HonorScreen : ProgressScreen
    {
        /// <summary>Width shared by the tabs, podium, and rows.</summary>
        private const float ListW = 236f;
        /// <summary>
        /// Maps a tab index to its category, so it must list categories in the same order as the
        /// tab labels in Build; Array.IndexOf on it picks the initially lit tab, e.g. Council gives
        /// index 2.
        /// </summary>
        private static readonly HonorCategory[] Order =
        {
            HonorCategory.Prestige, HonorCategory.Generosity, HonorCategory.Council,
        };

        /// <summary>
        /// When set, Load uses this board directly: no request, no loading line, and no
        /// stale-response check.
        /// </summary>
        private readonly RankBoard _fixture;
        /// <summary>
        /// Ticket counter, incremented by every Load; a finished request whose ticket no longer
        /// matches is discarded.
        /// </summary>
        private int _request;
        /// <summary>
        /// Not reset in OnEnter, so re-entering the page reloads whichever category was last
        /// selected.
        /// </summary>
        private HonorCategory _category = HonorCategory.Council;

        private PillTabs _tabs;
        private VisualElement _weekly;
        private VisualElement _podium;
        private VisualElement _list;
        private VisualElement _rows;
        private VisualElement _prize;
        /// <summary>
        /// At most one status line exists at a time; null when none is shown.
        /// </summary>
        private Label _status;

        /// <summary>fixture = design preview (debug menu only).</summary>
        public HonorScreen(RankBoard fixture = null) { _fixture = fixture; }

        /// <summary>Page-specific UI only — the shared stage is <see cref="ShellScreen"/>'s.</summary>
        public override void Build()
        {
            ProgressHeader(T("progress.honor.title"), true);

            // the category pill toggle
            _tabs = new PillTabs(
                new[] { T("progress.honor.tab_prestige"), T("progress.honor.tab_generosity"), T("progress.honor.tab_council") },
                Array.IndexOf(Order, _category),
                i => Select(Order[i]));
            // non-RTL tabs use the compact pills
            if (!Loc.IsRtl) _tabs.Compact(11f, 10f);
            KkUi.PlaceRight(_tabs, 44f, 58f);
            Root.Add(_tabs);

            // the weekly-reset note under the toggle
            _weekly = PUi.TextPill(T("progress.honor.weekly"), 11, KkColors.TextSecondary, "calendar");
            KkUi.PlaceLeft(_weekly, 44f, 66f);
            Root.Add(_weekly);

            // the podium stage fills the screen; the list column sits beside it
            _podium = Kk.Box("podium");
            Kk.Fill(_podium);
            Root.Add(_podium);

            _list = KkUi.Column(Align.FlexEnd);
            // The alignment set right after replaces the column's FlexEnd, so the rows area and
            // prize footer stretch to the full ListW.
            KkUi.Place(_list, 44f, 100, ListW, 280, 844f);
            _list.style.alignItems = Align.Stretch;

            // the rows area keeps room for a status line while empty
            _rows = Kk.Box("rows");
            // Matches the 40px status line height, so the list does not jump when the loading or
            // unavailable line appears.
            _rows.style.minHeight = 40;
            // Added before the prize so the footer always sits below the rows, however many there
            // are.
            _list.Add(_rows);

            // the prize footer: an honorific that rides on your profile — never a
            // payout. Solid frosted dark, warm border; the wording in the voice bank.
            _prize = Kk.Solid(KkColors.GlassDark, 12, KkColors.GlassStroke);
            _prize.style.paddingLeft = 10;
            _prize.style.paddingRight = 10;
            _prize.style.paddingTop = 8;
            _prize.style.paddingBottom = 8;
            _prize.style.alignItems = KkUi.End;
            _prize.Add(Kk.Text(T("progress.honor.reward_title"), 11, KkFont.Title, KkColors.Gold300, TextAnchor.MiddleRight));
            _prize.Add(KkUi.Gap(0, 4));
            var body = Kk.Text(T("progress.honor.reward_body"), 10, KkFont.Body, KkColors.TextSecondary,
                TextAnchor.UpperRight, wrap: true);
            // 216 is ListW 236 minus the 10px left and right padding, so the wrapped text fills
            // the footer exactly.
            body.style.width = 216;
            _prize.Add(body);
            _list.Add(_prize);

            Root.Add(_list);
        }

        /// <summary>Page-enter: stage title first (ProgressHeader), then the
        /// toggle, the weekly note, the prize, and the board behind it.</summary>
        public override void OnEnter()
        {
            EnterProgressHeader();
            // Delays step 0.1, 0.16, 0.22 so the toggle, note and prize land in sequence; Load is
            // last and repaints the board on every enter.
            KkMotion.Pop(_tabs, delay: 0.1f, from: 0.8f, duration: 0.45f);
            KkMotion.Pop(_weekly, delay: 0.16f, from: 0.7f, duration: 0.45f);
            KkMotion.Rise(_prize, delay: 0.22f, rise: 16f, duration: 0.34f);
            Load();
        }

        private void Select(HonorCategory c)
        {
            // Re-tapping the active tab does nothing, so it never triggers a redundant reload.
            if (c == _category) return;
            _category = c;
            Load();
        }

        private async void Load()
        {
            // Example: entering sets ticket 1; switching tabs before the reply arrives sets
            // _request to 2. When reply 1 lands, 1 != 2, so it returns without painting and only
            // the newer category is shown. The category is copied here so the request uses the
            // value at call time.
            int ticket = ++_request;
            var category = _category;
            // Runs before the await, so the old board vanishes at once instead of lingering during
            // the request.
            ClearBoard();
            RankBoard board;
            if (_fixture != null) board = _fixture;
            else
            {
                Status(T("notifications.loading"), loading: true);
                try { board = await ProgressApi.Honor(category); }
                catch (Exception e) { Debug.LogWarning("[Honor] " + e.Message); board = null; }
                if (!Alive || ticket != _request) return; // superseded by a tab switch
            }
            // Removes the loading line before either the unavailable line or the board goes in.
            ClearStatus();
            if (board == null) { Status(T("notifications.unavailable"), loading: false); return; }
            Paint(board);
        }

        /// <summary>Stops the running tweens of the podium and rows (halo loop,
        /// crown pop, count-ups) before clearing them and the status line.</summary>
        private void ClearBoard()
        {
            KkMotion.StopTree(_podium);
            KkMotion.StopTree(_rows);
            _podium.Clear();
            _rows.Clear();
            // _rows.Clear has already detached the status line, but this still stops its tweens
            // and nulls the field so a later ClearStatus does not act on a detached element.
            ClearStatus();
        }

        /// <summary>Shows a status line in the rows area, laid out in flow
        /// at 40px high.</summary>
        private void Status(string text, bool loading)
        {
            ClearStatus();
            // The line is created inside _rows; relative positioning keeps it in the flow so it
            // fills the reserved 40px.
            _status = PUi.Status(_rows, text, loading, ListW, 40f);
            _status.style.position = Position.Relative;
            _status.style.height = 40;
        }

        private void ClearStatus()
        {
            if (_status == null) return;
            PrimeTween.Tween.StopAll(_status);          // status tweens die WITH the row
            _status.RemoveFromHierarchy();
            _status = null;
        }

        private void Paint(RankBoard b)
        {
            // the podium stage: the three top players standing on block
            // columns, #1 tallest
            if (b.HasPodium)
            {
                // Indexes Entries[0] to [2] directly, so it relies on HasPodium being true only
                // when the first three entries exist and are ranks 1 to 3. The delays make #1 grow
                // first at 0.02s, then #2 at 0.12s and #3 at 0.2s; the x values place them side by
                // side.
                _podium.Add(PodiumColumn(b.Entries[1], 605, 182, 52, 96, 0.12f)); // #2
                _podium.Add(PodiumColumn(b.Entries[0], 450, 38, 64, 128, 0.02f)); // #1
                _podium.Add(PodiumColumn(b.Entries[2], 295, 202, 52, 76, 0.2f));  // #3
            }

            int index = 0;
            // Rows start at entry 3 when the podium took the top three. index counts shown rows,
            // not entries, so the cascade always starts at 0.1s.
            for (int i = b.HasPodium ? 3 : 0; i < b.Entries.Count; i++) AddRow(b.Entries[i], index++);
            if (b.Me != null) AddRow(b.Me, index++); // pinned at the bottom
        }

        private void AddRow(RankEntry e, int index)
        {
            var row = RankRow(e);
            row.style.marginBottom = 6;
            _rows.Add(row);
            // rows cascade in one after another
            KkMotion.Rise(row, delay: 0.1f + 0.06f * index, rise: 14f, duration: 0.34f);
        }

        /// <summary>One podium stack at its absolute position: the crown for #1,
        /// the haloed avatar, the name, the title chip, and the block with the
        /// medal and the counting score. The block grows upward from its base;
        /// the passed delay staggers the columns.</summary>
        private static VisualElement PodiumColumn(RankEntry e, float x, float y,
            float avatar, float block, float delay)
        {
            // Decided by Rank rather than position, so the crown follows rank 1 wherever it
            // appears.
            bool first = e.Rank == 1;
            var col = Kk.Box("column");
            // The column is 150 wide, and the name below uses the same width so it centers under
            // the avatar.
            KkUi.Place(col, x, y, 150f, 340f, 844f);
            col.style.alignItems = Align.Center;

            VisualElement crown = null;
            if (first) // the crown art sits above the ringed avatar
            {
                crown = KkUi.Icon("crown", 34);
                col.Add(crown);
                col.Add(KkUi.Gap(0, 4));
            }

            var ring = Kk.Box(null);
            ring.style.width = avatar;
            ring.style.height = avatar;

            // The halo is stronger for #1 (alpha 0.6 vs 0.25). It is offset by -18 and sized
            // avatar+36, extending 18px past every edge: a 64px avatar gets a 100px halo.
            var halo = KkUi.Glow(KkColors.Hex(0xF2BF59, first ? 0.6f : 0.25f));
            Kk.Abs(halo, -18, -18, avatar + 36, avatar + 36);
            ring.Add(halo);

            ring.Add(PUi.Avatar(e.AvatarId, avatar));
            col.Add(ring);
            col.Add(KkUi.Gap(0, 4));

            var name = Kk.Text(PUi.Name(e), 13, KkFont.Body, KkColors.TextPrimary, TextAnchor.MiddleCenter);
            name.style.width = 150;
            name.style.height = 20;
            Kk.Fit(name, 8);
            col.Add(name);

            if (!string.IsNullOrEmpty(e.Title))
            {
                col.Add(KkUi.Gap(0, 4));
                // The title string becomes part of a localization key; the #1 chip swaps to dark
                // text on a solid gold fill.
                col.Add(PUi.TextPill(Loc.Tr("progress.honor.title_" + e.Title), 11,
                    first ? KkColors.BgDeep : KkColors.Gold300, null,
                    first ? KkColors.Gold500 : PUi.GoldTint));
            }

            col.Add(KkUi.Gap(0, 4));
            var stage = Kk.Solid(PUi.GoldTint, 12, KkColors.Gold500);
            stage.style.width = 132;
            stage.style.height = block;
            stage.style.alignItems = Align.Center;
            stage.style.justifyContent = Justify.Center;
            // Ranks outside 1 to 3 get no medal icon, only the score.
            if (e.Rank >= 1 && e.Rank <= 3) stage.Add(KkUi.Icon("medal" + e.Rank, 30));
            stage.Add(KkUi.Gap(0, 2));
            // Starts at "0"; CountUp later animates it to e.Score, formatted with Loc.Number.
            var score = PUi.Number("0", 14, KkColors.TextPrimary);
            stage.Add(score);
            col.Add(stage);

            // The whole column is tappable, not just the avatar; it opens the same route as a row.
            Kk.Tap(col, () => ProgressRoutes.OpenPlayer(e.UserId, e.Me), Cue.UiTap);
            // the block grows bottom-first (scaleY 0→1) while fading in, then the
            // avatar, name, score, crown and halo follow
            stage.style.transformOrigin = new StyleTransformOrigin(
                new TransformOrigin(Length.Percent(50), Length.Percent(100)));
            KkMotion.Opacity(stage, 0, 1, 0.14f, delay: delay, ease: Ease.OutCubic);
            // OutBack briefly overshoots past 1, so the block stretches slightly taller before
            // settling.
            PrimeTween.Tween.Custom(stage, 0f, 1f, 0.55f,
                (p, t) => p.style.scale = new Scale(new Vector2(1f, t)),
                ease: Ease.OutBack, startDelay: delay);
            KkMotion.Rise(ring, delay: delay + 0.25f, rise: 24f, duration: 0.34f);
            KkMotion.Enter(name, delay: delay + 0.32f, rise: 8f);
            KkMotion.CountUp(score, 0, e.Score, 1f, Loc.Number, delay + 0.30f);
            if (crown != null) KkMotion.Pop(crown, delay: delay + 0.50f, from: 0.3f, duration: 0.6f);
            // Starts with no delay and keeps looping until ClearBoard stops the podium's tweens.
            KkMotion.Glow(halo, low: 0.6f, high: 1f, period: 2.6f, grow: 0.08f);
            return col;
        }

        /// <summary>One leaderboard row: frosted surface with a warm border; your
        /// own row uses the gold palette.</summary>
        private static VisualElement RankRow(RankEntry e)
        {
            // Your own row swaps the dark glass for the gold tint and gold border, and its name
            // turns gold.
            bool me = e.Me;
            var row = Kk.Solid(
                me ? PUi.GoldTint : KkColors.GlassDark,
                radius: 12, me ? KkColors.Gold500 : KkColors.GlassStroke);
            // Set before the alignment lines that follow, which decide the row's own layout.
            KkUi.FigmaRow(row);
            row.style.alignItems = Align.Center;
            // the score and the avatar/name group sit at opposite ends
            row.style.justifyContent = Justify.SpaceBetween;
            row.style.paddingLeft = 10;
            row.style.paddingRight = 10;
            row.style.minHeight = 44;
            row.style.paddingTop = 6;
            row.style.paddingBottom = 6;

            // the score
            row.Add(PUi.Number(Loc.Number(e.Score), 14, KkColors.TextSecondary));

            // the name, avatar and rank group
            var group = KkUi.Row(gap: 0f, align: Align.Center);

            // the name with a smaller title chip when earned
            var left = KkUi.Column(Align.FlexEnd);
            var name = Kk.Text(PUi.Name(e), 13, KkFont.Body,
                me ? KkColors.Gold300 : KkColors.TextPrimary, TextAnchor.MiddleRight);
            // Caps long names at 110px so the avatar and rank stay in the row.
            name.style.maxWidth = 110;
            name.style.height = 18;
            Kk.Fit(name, 8);
            left.Add(name);
            if (!string.IsNullOrEmpty(e.Title))
            {
                left.Add(KkUi.Gap(0, 2));
                left.Add(PUi.TextPill(Loc.Tr("progress.honor.title_" + e.Title), 11,
                    KkColors.Gold300, null, PUi.GoldTint));
            }
            group.Add(left);
            group.Add(KkUi.Gap(8, 0));
            group.Add(PUi.Avatar(e.AvatarId, 32));
            group.Add(KkUi.Gap(8, 0));
            // Shown for every row, so your pinned row shows your true rank, e.g. 12 in the
            // fixture, even though it comes last.
            group.Add(PUi.Number(e.Rank.ToString(), 14, KkColors.TextSecondary));

            row.Add(group);

            // the whole row opens the player's profile; your own row opens your card
            Kk.Tap(row, () => ProgressRoutes.OpenPlayer(e.UserId, e.Me), Cue.UiTap);
            return row;
        }

        // ---- fixture -------------------------------------------------------

        /// <summary>Deterministic design fixture (used only by the debug menu):
        /// five ranked players with titles plus the viewer's own row, so the
        /// whole page is capturable.</summary>
        internal static RankBoard DevFixture()
        {
            // Every board from here is identical: the five arrays are indexed together and must
            // each hold at least five items.
            var board = new RankBoard();
            string[] names = { "سلمان", "نورة", "خالد", "ريم", "فهد" };
            string[] avatars = { "salman", "nora", "khaled", "reem", "fahd" };
            string[] titles = { "sultan", "sheikh", "knight", "genius", "star" };
            for (int i = 0; i < 5; i++)
            {
                // Scores fall by 610 per rank: 4820, 4210, 3600, 2990, 2380. Ranks 1 to 3 fill the
                // podium and ranks 4 and 5 become rows.
                board.Entries.Add(new RankEntry
                {
                    Rank = i + 1,
                    UserId = "dev" + i,
                    Name = names[i],
                    AvatarId = avatars[i],
                    Score = 4820 - 610 * i,
                    Title = titles[i],
                });
            }
            // The pinned row has rank 12, score 1210 and no Title, so it shows no chip; Me = true
            // gives it the gold palette and the third cascade slot at 0.22s.
            board.Me = new RankEntry
            {
                Rank = 12,
                UserId = "me",
                Name = Loc.Tr("progress.you"),
                AvatarId = "abdullah",
                Score = 1210,
                Me = true,
            };
            return board;
        }
    }
}
