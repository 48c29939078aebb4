/*
 * Shows the player's lifetime stats as five ending-method bars plus four record cards, built once
 * by Build and animated by OnEnter. Build lays out the bars panel and record column, keeping the
 * labels and fill elements that later change in fields, then shows the locally stored best win
 * streak right away. OnEnter paints from the constructor's fixture if one was given, otherwise
 * from an awaited API call. Paint is the only place that writes server figures into those kept
 * labels and fills.
 */
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.LiveContent;
using Fenverel.Shell;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Progress
{
    /// <summary>
    /// The stats drill-down: lifetime counts per ending method as bars, plus four record cards.
    /// </summary>
    public sealed class StatsScreen : ProgressScreen
    {
        /// <summary>
        /// When set, OnEnter paints these figures and never calls the API.
        /// </summary>
        private readonly DetailedStats _fixture;

        private KkButton _detailed;
        private VisualElement _bars;

        private Label _total;
        private VisualElement _records;

        private Label _best;
        private Label _streak;
        /// <summary>
        /// Indexed in step with Wire and Keys; BuildBars fills slots 0 to 4.
        /// </summary>
        private readonly Label[] _counts = new Label[5];
        private readonly VisualElement[] _fills = new VisualElement[5];

        private const float BarsW = 470f, BarsH = 316f;
        private const float Track = 300f;
        private const float BarH = 14f;
        private const float LabelW = 78f;

        /// <summary>
        /// Keys looked up in DetailedStats.Endings, in the same order as Keys, _counts and _fills.
        /// </summary>
        private static readonly string[] Wire =
            { "kan", "hand", "shufuh", "handSuit", "handZat" };

        private static readonly string[] Keys =
            { "profile.stats.ending.kan", "profile.stats.ending.hand",
              "profile.stats.ending.shufuh", "profile.stats.ending.hand_suit",
              "profile.stats.ending.hand_zat" };

        public StatsScreen(DetailedStats fixture = null) => _fixture = fixture;

        public override void Build()
        {
            // The button goes to index 0 and the gap to index 1, so both sit ahead of whatever the
            // header already holds in Trailing.
            var header = ProgressHeader(ShellScreen.T("profile.stats.title"), true);
            _detailed = new KkButton(ShellScreen.T("profile.stats.detailed"),
                () => ProgressRoutes.OpenDetailedStats(), ButtonStyle.Secondary, 150f, 34f,
                12f, 11.5f, KkFont.Body, Cue.SceneWhoosh);
            header.Trailing.Insert(0, _detailed);
            header.Trailing.Insert(1, KkUi.Gap(8f, 0));

            BuildBars();
            BuildRecords();

            // _streak is only assigned by BuildRecords through its out parameter, so this line
            // must stay after that call.
            _streak.text = Loc.Number(ProgressCounterStore.Current.BestWinStreak);
        }

        public override void OnEnter()
        {
            EnterProgressHeader();
            KkMotion.Rise(_bars, 0.06f, 22f, 0.55f);
            KkMotion.RiseChildren(_records, 0.10f, 18f, 0.06f);

            // A fixture skips the network, so the bars fill at once on entry.
            if (_fixture != null) { Paint(_fixture); return; }
            Load();
        }

        private async void Load()
        {
            try
            {
                var stats = await ProgressApi.MyStats();
                // After the await the screen may already be gone, so nothing is touched unless it
                // is still alive.
                if (!Alive) return;
                // With no stats returned, only the streak card animates, using the locally stored
                // value; the other cards and bars keep their "—" placeholders. An exception is
                // only logged, which leaves every placeholder in place.
                if (stats != null) Paint(stats);
                else Roll(_streak, ProgressCounterStore.Current.BestWinStreak, 0.10f);
            }
            catch (System.Exception e) { Debug.LogWarning("[Stats] " + e.Message); }
        }

        private void Paint(DetailedStats s)
        {
            Roll(_streak, s.BestWinStreak, 0.15f);
            // A null best round leaves _best showing "—".
            if (s.BestRoundQaid is int q)
            {
                // The count runs from 0 to the absolute value and a minus sign is added to each
                // frame. For example, -240 counts up to 240 and is shown with a minus in front.
                var shown = q;
                KkMotion.CountUp(_best, 0, Mathf.Abs(shown), 1f,
                    n => (shown < 0 ? "−" : "") + Loc.Number(n), 0.10f);
                KkMotion.ScaleTo(_best, 0.8f, 1f, 0.36f, 0.10f, Ease.OutBack);
            }
            // Without an Endings map the bars and total are left unpainted, but the records above
            // are already animating.
            if (s.Endings == null) return;

            var total = 0;
            var counts = new int[5];
            var peak = 0;
            for (var i = 0; i < 5; i++)
            {
                // A key missing from the map counts as 0.
                counts[i] = s.Endings.TryGetValue(Wire[i], out var v) ? v : 0;
                peak = Mathf.Max(peak, counts[i]);
                total += counts[i];
            }

            for (var i = 0; i < 5; i++)
            {
                KkMotion.CountUp(_counts[i], 0, counts[i], 0.9f, Loc.Number, 0.20f + 0.06f * i);

                // Bars scale against the largest count, not the total, so the leader always fills
                // the 300 track. Any nonzero count is raised to at least BarH so it stays visible.
                // With the dev fixture, peak 212 gives kan 300, hand 300*64/212 ≈ 90.6, and
                // handZat ≈ 4.2, raised to 14. A peak of 0 gives every bar width 0 and avoids
                // dividing by zero.
                var w = peak <= 0 ? 0f : Mathf.Clamp(Track * counts[i] / peak,
                    counts[i] > 0 ? BarH : 0f, Track);
                // Each row starts 0.06s after the one before it, from 0.20s for the first row to
                // 0.44s for the last.
                KkMotion.Fill(_fills[i], 0, w, 0.9f, 0.20f + 0.06f * i);
            }

            KkMotion.CountUp(_total, 0, total, 0.9f, n => ShellScreen.T(
                "profile.stats.endings_total", Loc.Number(n)), 0.3f);
        }

        /// <summary>
        /// Counts the value up from 0 while scaling the label from 0.8 to 1, both with the same
        /// delay.
        /// </summary>
        private static void Roll(Label l, long value, float delay)
        {
            KkMotion.CountUp(l, 0, value, 0.9f, Loc.Number, delay);
            KkMotion.ScaleTo(l, 0.8f, 1f, 0.36f, delay, Ease.OutBack);
        }

        private void BuildBars()
        {
            _bars = KkUi.Glass(20f);
            KkUi.Place(_bars, 330f, 62f, BarsW, BarsH, 844f);
            _bars.style.paddingLeft = _bars.style.paddingRight = 16f;
            _bars.style.paddingTop = _bars.style.paddingBottom = 16f;
            _bars.style.alignItems = KkUi.End;

            var head = Kk.Text(ShellScreen.T("profile.stats.endings_title"), 20f, KkFont.Body,
                null, TextAnchor.MiddleRight);
            head.style.height = 28f;
            _bars.Add(head);

            for (var i = 0; i < 5; i++)
            {
                _bars.Add(KkUi.Gap(0, 10f));
                var row = KkUi.Row(0, Align.Center);
                row.style.height = 17f;

                var count = PUi.Number("—", 14f, Fenverel.Core.UI.KkColors.TextPrimary, KkFont.Body);
                count.style.minWidth = 24f;
                row.Add(count);
                row.Add(KkUi.Gap(10, 0));

                var track = Kk.Solid(Fenverel.Core.UI.KkColors.GlassFill, 7f);
                track.style.width = Track;
                track.style.height = BarH;
                // Clipping keeps the square-edged growth of the fill inside the track's rounded
                // 7-radius corners.
                track.style.overflow = Overflow.Hidden;

                var fill = KkUi.Coral(7f);
                fill.style.position = Position.Absolute;
                fill.style.top = fill.style.bottom = 0;
                // In right-to-left locales the fill is anchored to the right edge, so it grows
                // from the reading start.
                if (Loc.IsRtl) fill.style.right = 0; else fill.style.left = 0;
                fill.style.width = 0;
                track.Add(fill);
                row.Add(track);

                row.Add(KkUi.Gap(10, 0));
                var label = Kk.Text(ShellScreen.T(Keys[i]), 12f, KkFont.Number, Fenverel.Core.UI.KkColors.TextSecondary,
                    TextAnchor.MiddleRight);
                label.style.width = LabelW;
                label.style.height = 17f;
                Kk.Fit(label, 7f);
                row.Add(label);

                _bars.Add(row);
                // These references are the only way Paint reaches each row.
                _counts[i] = count;
                _fills[i] = fill;
            }

            _bars.Add(KkUi.Gap(0, 10f));
            _total = Kk.Text(ShellScreen.T("profile.stats.endings_total", "—"), 10f,
                KkFont.Body, Fenverel.Core.UI.KkColors.TextSecondary, TextAnchor.MiddleRight);
            _bars.Add(_total);

            Root.Add(_bars);
        }

        private void BuildRecords()
        {
            _records = KkUi.Column(Align.FlexEnd);
            // The column height matches four 72-high cards plus three 8-gaps: 4*72 + 3*8 = 312.
            KkUi.Place(_records, 44f, 62f, 272f, 312f, 844f);
            _records.Add(Record("profile.stats.best_round",
                ShellScreen.T("profile.stats.best_round_sub"), Fenverel.Core.UI.KkColors.StateSuccess, out _best));
            _records.Add(KkUi.Gap(0, 8f));
            _records.Add(Record("profile.stats.streak",
                ShellScreen.T("profile.stats.streak_sub"), Fenverel.Core.UI.KkColors.Gold300, out _streak));
            _records.Add(KkUi.Gap(0, 8f));
            // The descent card's sub-line shows the configured MinDescentPoints. Its value label
            // is discarded, as is the penalties card's, so both always show "—".
            _records.Add(Record("profile.stats.avg_descent",
                ShellScreen.T("profile.stats.descent_limit", RuleNumbers.Config.MinDescentPoints),
                Fenverel.Core.UI.KkColors.TextPrimary, out _));
            _records.Add(KkUi.Gap(0, 8f));
            _records.Add(Record("profile.stats.penalties",
                ShellScreen.T("profile.stats.penalties_sub"), Fenverel.Core.UI.KkColors.StateWarning, out _));
            Root.Add(_records);
        }

        /// <summary>
        /// One 272×72 glass card. <paramref name="labelKey"/> is translated through
        /// <c>RuleNumbers</c>; the value label is LTR so its digits stay in order in
        /// right-to-left locales. <paramref name="sub"/> is already-localised display text.
        /// </summary>
        private static VisualElement Record(string labelKey, string sub, Color color, out Label value)
        {
            var box = KkUi.Glass(16f);
            box.style.width = 272f;
            box.style.height = 72f;
            // Without this the fixed 312-high column could squeeze the cards below 72.
            box.style.flexShrink = 0;
            box.style.paddingLeft = box.style.paddingRight = 12f;
            box.style.paddingTop = box.style.paddingBottom = 7f;
            box.style.alignItems = KkUi.End;

            var label = Kk.Text(RuleNumbers.Tr(labelKey), 12f, KkFont.Number,
                Fenverel.Core.UI.KkColors.TextSecondary, TextAnchor.MiddleRight);
            label.style.height = 17f;
            box.Add(label);

            value = Kk.Text("—", 22f, KkFont.Body, color, TextAnchor.MiddleRight);
            // Needed because Paint prefixes the minus sign to the number as a string.
            value.languageDirection = LanguageDirection.LTR;
            value.style.height = 26f;
            box.Add(value);

            var note = Kk.Text(sub, 10f, KkFont.Body, Fenverel.Core.UI.KkColors.TextSecondary,
                TextAnchor.MiddleRight);
            note.style.height = 14f;
            box.Add(note);
            return box;
        }

        /// <summary>Sample figures for development.</summary>
        internal static DetailedStats DevFixture() => new()
        {
            MatchesPlayed = 342, MatchesWon = 127, RoundsPlayed = 1611,
            BestWinStreak = 9, BestRoundQaid = -240,
            Endings = new Dictionary<string, int>
            {
                ["kan"] = 212, ["hand"] = 64, ["shufuh"] = 9,
                ["handSuit"] = 14, ["handZat"] = 3,
            },
        };
    }
}
