/*
 * Shows a leaderboard as a three-place podium, a column of ranked rows and, last, the player's own
 * row. Build creates the empty podium and row containers once; OnEnter and OnReconnected both call
 * Load, which either takes the fixture given to the constructor or fetches the board, then hands
 * it to Paint. Paint clears both containers before refilling them, so reloading never duplicates
 * content. Every podium column and row starts its own staggered entrance animation as it is
 * created.
 */
using System;
using System.Linq;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell;
using Fenverel.Shell.Data;
using Fenverel.Store;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Progress {
    /// <summary>كشف الترتيب.</summary>
    public sealed class LeaderboardScreen : ProgressScreen {

        const float RowW = 400f;
        /// <summary>
        /// When set, Load paints this board straight away and never shows the loading status or
        /// makes the request.
        /// </summary>
        readonly RankBoard _fixture;

        VisualElement _podium, _rows;
        /// <summary>
        /// Holds the loading or "unavailable" label placed inside the rows column, so Load can stop
        /// its tweens and remove it once the request ends.
        /// </summary>
        Label _status;

        public LeaderboardScreen(RankBoard fixture = null) { _fixture = fixture; }

        public override void Build() {
            ProgressHeader(T("progress.leaderboard.title"));

            _podium = KkUi.Row(0f, Align.FlexEnd).Place(44f, 70f, 330f, 300f, 844f);
            _podium.style.justifyContent = Justify.Center;
            Root.Add(_podium);

            _rows = KkUi.Column(Align.FlexEnd).Place(RowW, 104f, RowW, 280f, 844f);
            Root.Add(_rows);
        }

        public override void OnReconnected() => Load();

        public override void OnEnter() {
            EnterProgressHeader();
            Load();
        }

        /// <summary>
        /// Exceptions are logged and treated as a null board, so a failed request shows the
        /// "unavailable" status instead of escaping the async void method.
        /// </summary>
        async void Load() {
            RankBoard b;
            if (_fixture != null) { b = _fixture; }
            else {
                // A status line left by an earlier load (a failure, or a load still pending on a
                // reconnect) is taken down first, so it never stays over the rows.
                if (_status != null) { Tween.StopAll(_status); _status.RemoveFromHierarchy(); }
                _status = PUi.Status(_rows, T("notifications.loading"), true, RowW);
                try { b = await ProgressApi.Leaderboard(); }
                catch (Exception e) { Debug.LogWarning("[Leaderboard] " + e.Message); b = null; }
                // The screen may have been closed while the request was awaited; returning here
                // avoids touching elements that are no longer shown.
                if (!Alive) return;
                // Tweens on the status label are stopped before it is detached so they do not keep
                // running on a removed element.
                Tween.StopAll(_status);
                _status.RemoveFromHierarchy();
            }
            if (b == null) { _status = PUi.Status(_rows, T("notifications.unavailable"), false, RowW); return; }
            Paint(b);
        }

        void Paint(RankBoard b) {
            _podium.Clear();
            _rows.Clear();
            // Entries[0] to Entries[2] are read directly, so this branch needs at least three
            // entries. They are added third, first, second, which puts the winner in the middle.
            // The winner also gets the largest avatar and plinth (62 and 70) and the shortest
            // delay (0.05), so the podium rises first, then second place (0.14), then third
            // (0.22).
            if (b.HasPodium) {
                _podium.Add(Column(b.Entries[2], 48f, 36f, KkColors.Hex(0xE0A36A), KkColors.Hex(0x8A5A2B), false, 0.22f));
                _podium.Add(KkUi.Gap(8f));
                _podium.Add(Column(b.Entries[0], 62f, 70f, KkColors.Hex(0xFFF1C7), KkColors.Hex(0xD9A441), true, 0.05f));
                _podium.Add(KkUi.Gap(8f));
                _podium.Add(Column(b.Entries[1], 52f, 50f, KkColors.Hex(0xF2F2F2), KkColors.Hex(0x8E8E9A), false, 0.14f));
            }

            int row = 0;
            // When there is a podium, the loop starts at index 3 to skip the three podium entries.
            // The row counter drives only the animation stagger.
            for (int i = b.HasPodium ? 3 : 0; i < b.Entries.Count; i++) AddRow(Row(b.Entries[i]), row++);
            if (b.Me != null) {
                // The dot separator appears only when ranked rows sit above the player's row. With
                // six podium entries, rows 0 to 2 hold entries 3 to 5, the dots are row 3, and the
                // player's row is row 4.
                if (row > 0) AddRow(Gap(), row++);
                AddRow(Row(b.Me), row);
            }
        }

        void AddRow(VisualElement row, int index) {
            row.style.marginBottom = 6f;
            _rows.Add(row);
            // Each row rises 0.06 s after the one before it: row 0 at 0.12 s, row 4 at 0.36 s.
            KkMotion.Rise(row, 0.12f + 0.06f * index);
        }

        /// <summary>
        /// A podium column: crown for the winner, the avatar inside a ring in the medal colours, name, score and plinth.
        /// </summary>
        static VisualElement Column(RankEntry e, float avatar, float bar, Color ringTop, Color ringBottom, bool winner, float delay) {
            // The ring is 10 px wider than the avatar, leaving a 5 px band on each side. For
            // example, a 62 px avatar sits in a 72 px ring, and ring/2 gives it a 36 px corner
            // radius.
            float ring = avatar + 10f;

            var col = Kk.Box("column");
            col.style.alignItems = Align.Center;
            col.style.width = 100f;

            VisualElement crown = null;
            if (winner) {
                crown = KkUi.Icon("crown", 24f);
                col.Add(crown);
                col.Add(KkUi.Gap(0f, 4f));
            }

            var halo = new KkBox(ringTop, ringBottom, ring / 2f, winner ? 90f : 70f, false);
            halo.style.width = ring; halo.style.height = ring;
            halo.style.alignItems = Align.Center; halo.style.justifyContent = Justify.Center;
            halo.Add(PUi.Avatar(e.AvatarId, avatar));
            col.Add(halo);
            col.Add(KkUi.Gap(0f, 4f));

            var name = Kk.Text(PUi.Name(e), 13f, KkFont.Body, KkColors.TextPrimary, TextAnchor.MiddleCenter);
            name.style.width = 100f; name.style.height = 20f;
            Kk.Fit(name);
            VipLook.Name(name, e.Vip);
            col.Add(name);
            col.Add(KkUi.Gap(0f, 4f));

            // The score label starts at "0" and CountUp below animates it to the entry's score.
            var score = PUi.Number("0", 14f, KkColors.Gold300, KkFont.Body);
            col.Add(score);
            col.Add(KkUi.Gap(0f, 4f));

            VisualElement plinth;
            if (winner) plinth = KkUi.Coral(12f);
            else {
                plinth = Kk.Solid(KkColors.GlassFillStrong, 0f);
                plinth.style.borderTopLeftRadius = 12f; plinth.style.borderTopRightRadius = 12f;
            }
            plinth.style.width = 86f; plinth.style.height = bar;
            col.Add(plinth);

            // A podium is a leaderboard — these avatars ARE rows, so they're as tappable as the rows.
            Kk.Tap(col, () => ProgressRoutes.OpenPlayer(e.UserId, e.Me), Cue.UiTap);

            // Anchoring the transform at bottom centre makes the Y scale grow the plinth upward
            // from its base. Scaling goes from 0 to 1, and OutBack overshoots briefly.
            plinth.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(100));
            Tween.Custom(plinth, 0f, 1f, 0.55f, (p, t) => p.style.scale = new StyleScale(new Scale(new Vector2(1f, t))),
                Ease.OutBack, startDelay: delay);
            // All offsets are relative to the column's delay: plinth at 0, ring at +0.25, score at
            // +0.3, name at +0.32, crown at +0.55, so the crown lands last.
            KkMotion.Rise(halo, delay + 0.25f, 22f);
            KkMotion.Enter(name, delay + 0.32f, 8f);
            KkMotion.CountUp(score, 0, e.Score, 1f, Loc.Number, delay + 0.3f);
            if (crown != null) KkMotion.Pop(crown, delay + 0.55f, 0.3f, 0.6f);
            return col;
        }

        static VisualElement Row(RankEntry e) {
            bool me = e.Me;
            // The player's own row gets a coral tint at 0.14 alpha and a thicker 1.5 coral stroke;
            // other rows use the glass fill and stroke.
            var row = Kk.Solid(me ? KkColors.WithAlpha(KkColors.Coral, 0.14f) : KkColors.GlassFill, 14f,
                me ? KkColors.Coral : KkColors.GlassStroke, me ? 1.5f : 1f);
            KkUi.FigmaRow(row);
            row.style.alignItems = Align.Center;
            row.style.width = RowW; row.style.height = 44f;
            row.style.paddingLeft = 12f; row.style.paddingRight = 12f;
            // flexShrink 0 keeps each row at its full 44 px height inside the rows column.
            row.style.flexShrink = 0f;

            // Children are added in this order: score, spacer, optional VIP badge, name, avatar,
            // rank. The spacer takes up the free width between the score and the name.
            row.Add(PUi.Number(Loc.Number(e.Score), 14f, KkColors.Gold300, KkFont.Body));
            row.Add(PUi.Spacer());

            // JSX: <div className="min-w-0 flex-1"><div className="truncate text-sm font-semibold text-white">
            //      truncate, shrinkable and right-aligned so the avatar that follows keeps its spot.
            var name = Kk.Text(PUi.Name(e), 13f, KkFont.Body, null, TextAnchor.MiddleRight);
            name.style.maxWidth = 220f;
            name.style.height = 20f;
            Kk.Fit(name);
            VipLook.Name(name, e.Vip);
            if (e.Vip) { row.Add(VipLook.Badge(14f)); row.Add(KkUi.Gap(6f)); }
            row.Add(name);
            row.Add(KkUi.Gap(10f));
            row.Add(PUi.Avatar(e.AvatarId, 28f));
            row.Add(KkUi.Gap(10f));
            row.Add(PUi.Number(e.Rank.ToString(), 14f, me ? KkColors.CoralLight : KkColors.TextSecondary, KkFont.Body));

            Kk.Tap(row, () => ProgressRoutes.OpenPlayer(e.UserId, e.Me), Cue.UiTap);
            return row;
        }

        /// <summary>The three small dots that separate the ranked rows from "my row".</summary>
        static VisualElement Gap() {
            var gap = KkUi.Row(0f, Align.Center);
            gap.style.width = RowW; gap.style.height = 26f;
            gap.style.paddingLeft = 8f; gap.style.paddingRight = 8f;
            // Three 3×3 dots with 4 px gaps between them. The 1.5 radius, half the size, makes
            // each dot round.
            for (int i = 0; i < 3; i++) {
                if (i > 0) gap.Add(KkUi.Gap(4f));
                var dot = Kk.Solid(KkColors.TextSecondary, 1.5f);
                dot.style.width = 3f; dot.style.height = 3f;
                gap.Add(dot);
            }
            return gap;
        }

        /// <summary>
        /// Builds a six-entry sample board with ranks 1 to 6. Scores are 9840 - 1130·i, so they run
        /// from 9840 down to 4190 at i = 5. The player's row is set separately at rank 41 with Me =
        /// true, so it shows below the separator dots.
        /// </summary>
        internal static RankBoard DevFixture() {
            var b = new RankBoard();
            string[] names = { "سلمان", "نورة", "خالد", "ريم", "فهد", "سارة" };
            string[] ava = { "salman", "nora", "khaled", "reem", "fahd", "sara" };
            for (int i = 0; i < 6; i++)
                b.Entries.Add(new RankEntry {
                    Rank = i + 1, UserId = "dev" + i, Name = names[i], AvatarId = ava[i], Score = 9840 - 1130 * i
                });
            b.Me = new RankEntry { Rank = 41, UserId = "me", Name = Loc.Tr("progress.you"), AvatarId = "abdullah", Score = 1260, Me = true };
            return b;
        }
    }
}
