/*
 * Shows a league's standings after one match and moves the player into the next match. OnEnter,
 * every 2 seconds of Tick, and live watch events all call Load, which asks the gateway for the
 * league detail. Show keeps a "computing" message until the detail counts the finished match, then
 * stores it and repaints only when a change key differs. Paint builds a summary row, the table,
 * and either a countdown bar or a final bar. Tick refreshes the countdown when the whole seconds
 * change, and TryJoin hands off to the league match handler once the countdown reaches zero,
 * waiting 4 seconds after a failure.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
using static Fenverel.Core.Loc.Loc;

namespace Fenverel.Tournaments
{
    /// <summary>
    /// "الدور الدوري": standings for a league after each match. Right after a match the player
    /// waits until the standings count it, then sees the countdown to the next match and is moved
    /// into it automatically; after the last match the champion is announced.
    /// </summary>
    public sealed class LeagueStandingScreen : ShellScreen
    {
        /// <summary>
        /// The body and the waiting message are both placed at x 44, y 56, 756 by 326, so they
        /// overlap; the message is hidden once standings are shown.
        /// </summary>
        const float X = 44f, W = 756f;

        readonly ICompetitionsGateway _g;
        readonly string _id;
        /// <summary>
        /// Number of the match just played; it is the stage threshold for Recorded and TryJoin, and
        /// the next match is shown as this plus one.
        /// </summary>
        readonly int _finished;
        /// <summary>
        /// Used for the match and round counts only when the loaded detail reports zero or less.
        /// </summary>
        readonly int _matches;
        readonly int _rounds;
        readonly bool _autoJoin;
        /// <summary>
        /// User id computed once from the gateway; it highlights the player's row and finds the
        /// player's own sheet entry.
        /// </summary>
        readonly string _me;

        LeagueDetail _d;
        KkHeader _header;
        VisualElement _body;
        Label _message;
        Label _count, _countLine;
        /// <summary>
        /// Stays null unless the gateway is live.
        /// </summary>
        IDisposable _watch;
        /// <summary>
        /// _poll accumulates frame time toward the 2-second reload; _retry counts down after a
        /// failed join, and TryJoin does nothing while it is above zero.
        /// </summary>
        float _poll, _retry;
        /// <summary>
        /// _loading drops overlapping Load calls from the poll, the watch and OnEnter; _joining
        /// stops a second join from starting while one is in progress.
        /// </summary>
        bool _joining, _loading;
        /// <summary>
        /// Change key of the last painted state; null means nothing has been painted yet, which is
        /// what makes the first paint animate.
        /// </summary>
        string _painted;
        IDisposable _presence;
        /// <summary>
        /// int.MinValue never matches a real second count, so the next Tick always paints the
        /// countdown.
        /// </summary>
        int _shownSeconds = int.MinValue;

        public LeagueStandingScreen(string id, int finishedMatch, int matches, int rounds,
            ICompetitionsGateway gateway, bool autoJoin = true)
        {
            _id = id;
            _finished = finishedMatch;
            _matches = matches;
            _rounds = rounds;
            _g = gateway;
            _autoJoin = autoJoin;
            _me = Competitions.UserIdFor(gateway);
        }

        public override void Build()
        {
            // The final title appears only when the finished match is the last and the count is
            // positive; for example 5 of 5 gives the final title, while a count of 0 keeps the
            // regular one.
            _header = Header(_finished >= _matches && _matches > 0 ? "league_flow.final_title" : "league_flow.title");

            _body = Kk.Box("body");
            KkUi.Place(_body, X, 56, W, 326);
            _body.style.flexDirection = FlexDirection.Column;
            Root.Add(_body);

            // This message stays up until Show accepts a detail that counts the finished match.
            _message = CompUi.Message(T("league_flow.computing"));
            KkUi.Place(_message, X, 56, W, 326);
            Root.Add(_message);

            if (Competitions.IsLive(_g))
                _watch = CompetitionWatch.Watch(_id, () => Load());
            // The predicate is evaluated later, so it is false until a detail is stored and then
            // follows whether the player joined and the league is still running.
            _presence = CompetitionPresence.Track(_id, _g, () => _d != null && _d.Me.Joined && !_d.Finished);
        }

        protected override void OnDispose()
        {
            // _watch is null when the gateway isn't live.
            _watch?.Dispose();
            _presence?.Dispose();
        }

        /// <summary>
        /// Counts seconds until the player's next match. The sheet clock is used when it is known,
        /// otherwise the detail's own count. Both the countdown label and the join check use it.
        /// </summary>
        static int SecondsToNext(LeagueDetail d, DateTime utcNow)
        {
            // The sheet publishes the player's clock itself -- use it first.
            if (d.Competition != null && d.Competition.Known)
                return d.Competition.SecondsTo(d.Competition.MyNextReadyUtc, utcNow);
            return d.SecondsToNext(utcNow);
        }

        public override void OnEnter()
        {
            EnterHeader();
            KkMotion.Opacity(_message, 0f, 1f, 0.24f, 0.1f, Ease.OutCubic);
            Feedback.Play(Cue.SceneWhoosh);
            // Loads at once instead of waiting for the first 2-second poll.
            Load();
        }

        public override void Tick(float dt)
        {
            // Once a finished detail is stored, polling, the countdown and joining all stop.
            if (_d is { Finished: true })
                return;

            _poll += dt;
            if (_poll >= 2f)
            {
                // The timer resets to zero instead of subtracting 2, so any leftover time is
                // dropped.
                _poll = 0f;
                Load();
            }
            if (_retry > 0f)
                _retry -= dt;
            if (_d == null)
                return;

            var s = SecondsToNext(_d, DateTime.UtcNow);
            // Repaints only when the whole-second value changes, not every frame.
            if (s != _shownSeconds)
            {
                _shownSeconds = s;
                PaintCount(s);
            }
            TryJoin();
        }

        /// <summary>
        /// Fetches the league detail and passes a successful result to Show. It is async void, so
        /// any exception is caught here and turned into a failed result.
        /// </summary>
        async void Load()
        {
            if (_g == null)
            {
                _message.text = T("leagues.unreachable");
                return;
            }
            if (_loading)
                return;
            _loading = true;
            Res<LeagueDetail> r;
            try
            {
                r = await _g.League(_id);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[LeagueStanding] {e.Message}");
                r = new Res<LeagueDetail>("FAILED");
            }
            // Cleared before the Alive check, so the flag never stays set after a failed call.
            _loading = false;
            // The screen may have been disposed while the request was pending.
            if (!Alive)
                return;
            // A failure after a board has been shown keeps that board; the unreachable message
            // appears only when nothing has loaded.
            if (r.Ok)
                Show(r.Value);
            else if (_d == null)
                _message.text = T("leagues.unreachable");
        }

        /// <summary>
        /// Whether this match's own winner is in the standings: the server has recorded it, this
        /// player's sheet has it, or the league area already moved past the match.
        /// </summary>
        bool Recorded(LeagueDetail d)
        {
            // Counts the match as recorded when the league is no longer running, its stage is past
            // the finished match, or enough matches are done. For example, with match 3 finished,
            // 2 done and stage 3 running, the player's table and sheet entry are checked next.
            if (d.League.Status != TournamentStatus.Running || d.League.Stage > _finished
                || d.MatchesDone >= _finished)
                return true;
            if (d.Me.MyTable is { Stage: var stage } && stage > _finished)
                return true;
            // Any stage of the player's own sheet entry at or past the finished match also counts.
            var own = d.Competition?.EntryOf(_me);
            if (own != null)
                foreach (var s in own.Stages)
                    if (s.Stage >= _finished)
                        return true;
            return false;
        }

        void Show(LeagueDetail d)
        {
            // Until the finished match is counted, _d stays as it was, so Tick keeps counting from
            // the earlier detail or does nothing.
            if (!Recorded(d))
            {
                // The match was played; the standings haven't counted it yet. Keep the waiting
                // state instead of an empty board.
                if (_d == null)
                    _message.text = T("league_flow.computing");
                return;
            }

            _d = d;
            // Status, stage, matches done and every entry's points and place make up the key, so
            // an identical poll result only retries the join.
            var key = d.League.Status + "|" + d.League.Stage + "|" + d.MatchesDone + "|" + Points(d);
            if (key == _painted)
            {
                TryJoin();
                return;
            }
            // Only the first paint animates, so later repaints don't replay the reveal.
            var animate = _painted == null;
            _painted = key;

            Kk.Show(_message, false);
            _header.Title.text = T(d.Finished ? "league_flow.final_title" : "league_flow.title");
            Paint(animate);
            // Paint made new countdown labels that are empty, so the next Tick must fill them.
            _shownSeconds = int.MinValue;
            // The victory cue plays only when the first painted state is already finished.
            if (animate && d.Finished)
                Feedback.Play(Cue.MatchWin);
            TryJoin();
        }

        /// <summary>
        /// Builds a change key from each entry's user id, points and place, plus each sheet board
        /// row. With no entries and no sheet it returns "".
        /// </summary>
        static string Points(LeagueDetail d)
        {
            var s = "";
            foreach (var e in d.Entries)
                s += e.Person.UserId + ":" + e.Points + ":" + e.Place + ",";
            if (d.Competition is { League: { } board })
                foreach (var row in board.Rows)
                    s += row.Key + ":" + row.Points + ":" + row.Rank + ",";
            return s;
        }

        /// <summary>
        /// Prefers the league's own match count when positive; Rounds below applies the same rule
        /// to rounds per match.
        /// </summary>
        int Matches => _d is { } d && d.League.LeagueMatches > 0 ? d.League.LeagueMatches : _matches;

        int Rounds => _d is { } d && d.League.RoundsPerMatch > 0 ? d.League.RoundsPerMatch : _rounds;

        void Paint(bool animate)
        {
            // Running animations in the old tree are stopped before its elements are removed.
            KkMotion.StopTree(_body);
            _body.Clear();
            // Clearing these makes PaintCount do nothing when the final bar is built instead of
            // the countdown bar.
            _count = null;
            _countLine = null;
            var d = _d;
            // While running, the just-played match counts even if the server lags: 2 done with
            // match 3 finished shows 3.
            var done = d.Finished ? Matches : Mathf.Max(d.MatchesDone, _finished);

            var summary = Kk.Box("summary");
            KkUi.FigmaRow(summary);
            summary.style.alignItems = Align.Center;
            summary.style.height = 30;
            summary.style.flexShrink = 0;
            // The subtitle reads ended with the league name, cancelled, or the finished match out
            // of the total.
            var sub = Kk.Text(d.Finished
                    ? T("league_flow.ended", d.League.Name)
                    : d.League.Status == TournamentStatus.Cancelled
                        ? T("league_flow.cancelled")
                        : T("league_flow.subtitle", _finished, Matches),
                14, KkFont.BodyBold, d.Finished ? KkColors.Gold300 : KkColors.TextPrimary,
                TextAnchor.MiddleRight);
            sub.style.flexGrow = 1;
            sub.style.flexShrink = 1;
            Kk.Fit(sub, 9f);
            summary.Add(sub);
            summary.Add(CompUi.Badge(T("league_flow.chip_done", done, Matches), KkColors.Gold300));
            summary.Add(KkUi.Gap(8, 0));
            summary.Add(CompUi.Badge(MatchLength.StandingChip(d.League.Shape, Rounds), KkColors.TextPrimary));
            _body.Add(summary);

            var table = Table(d, animate);
            table.style.marginTop = 6;
            _body.Add(table);

            // Cancelled leagues get the final bar as well, so no countdown is shown for them.
            var bar = d.Finished || d.League.Status == TournamentStatus.Cancelled
                ? FinalBar(d) : NextBar(d);
            bar.style.marginTop = 6;
            _body.Add(bar);

            if (animate)
            {
                KkMotion.Rise(summary, 0.04f, 12f);
                KkMotion.Rise(table, 0.10f, 16f);
                KkMotion.Rise(bar, 0.18f, 16f);
            }
        }

        VisualElement Table(LeagueDetail d, bool animate)
        {
            // The sheet board is used only when the sheet is known and has a league board.
            if (d.Competition != null && d.Competition.Known && d.Competition.League != null)
            {
                var tableR = KkUi.Glass();
                tableR.style.flexGrow = 1;
                tableR.style.flexShrink = 1;
                tableR.style.paddingLeft = 12;
                tableR.style.paddingRight = 12;
                tableR.style.paddingTop = 6;
                tableR.style.paddingBottom = 6;
                // 732 is the body width 756 minus the 12-pixel left and right padding.
                tableR.Add(CompViews.LeagueTable(d.Competition, _me, 732, animate));
                return tableR;
            }
            var table = KkUi.Glass();
            table.style.flexGrow = 1;
            table.style.flexShrink = 1;
            table.style.paddingLeft = 12;
            table.style.paddingRight = 12;
            table.style.paddingTop = 6;
            table.style.paddingBottom = 6;

            var head = Kk.Box();
            // Right-to-left languages reverse the column order.
            head.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            head.style.height = 18;
            head.style.flexShrink = 0;
            // The header uses the same widths as the rows (64, -1, 60, 96), so the columns line
            // up.
            SeasonBoardSheet.Cell(head, T("league_flow.col_place"), 64, 10, KkFont.BodySemiBold, KkColors.TextSecondary);
            SeasonBoardSheet.Cell(head, T("league_flow.col_player"), -1, 10, KkFont.BodySemiBold, KkColors.TextSecondary);
            SeasonBoardSheet.Cell(head, T("league_flow.col_wins"), 60, 10, KkFont.BodySemiBold, KkColors.TextSecondary);
            SeasonBoardSheet.Cell(head, T("league_flow.col_points"), 96, 10, KkFont.BodySemiBold, KkColors.TextSecondary);
            table.Add(head);

            var list = new KkScroll();
            list.style.flexGrow = 1;
            table.Add(list);

            var standings = d.Standings();
            for (var i = 0; i < standings.Count; i++)
            {
                var e = standings[i];
                var mine = e.Person.UserId == _me;

                var row = Kk.Box();
                row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
                row.style.alignItems = Align.Center;
                row.style.height = 26f;
                row.style.flexShrink = 0;
                row.style.borderBottomWidth = 1;
                row.style.borderBottomColor = KkColors.GlassStroke;
                Kk.Radius(row, 8f);
                if (mine)
                    row.style.backgroundColor = KkColors.GlassFillStrong;

                // Falls back to the list position when the entry has no place.
                var place = e.Place ?? i + 1;
                SeasonBoardSheet.Cell(row, place.ToString(), 64, 13,
                    KkFont.BodyBold, place == 1 ? KkColors.Gold300 : KkColors.TextPrimary);
                var youName = Loc.Tr("league_flow.you");
                // Adds the "you" label to the player's row unless the name already equals it.
                var who = mine && e.Person.Name != youName ? e.Person.Name + " · " + youName : e.Person.Name;
                SeasonBoardSheet.Cell(row, who, -1, 13, KkFont.BodySemiBold,
                    mine ? KkColors.Gold300 : KkColors.TextPrimary);
                SeasonBoardSheet.Cell(row, e.Wins.ToString(), 60, 12, KkFont.BodySemiBold, KkColors.TextSecondary);
                // On reveal the points count up.
                var ptsCell = SeasonBoardSheet.Cell(row, e.Points.ToString(), 96, 14, KkFont.BodyBold, KkColors.Gold300);
                // Points count up with a 0.04-second stagger per row: row 0 starts at 0.30 seconds
                // and row 5 at 0.50.
                if (animate && e.Points > 0)
                    KkMotion.CountUp(ptsCell, 0, e.Points, 0.8f, v => v.ToString(), 0.30f + 0.04f * i);

                list.Add(row);
                if (animate)
                    KkMotion.Enter(row, 0.20f + 0.04f * Mathf.Min(i, 8), 8f);
            }
            return table;
        }

        /// <summary>The countdown bar: seconds left, the next match, its round format.</summary>
        VisualElement NextBar(LeagueDetail d)
        {
            var bar = KkUi.Glass();
            bar.style.height = 54;
            bar.style.flexShrink = 0;
            KkUi.FigmaRow(bar);
            bar.style.alignItems = Align.Center;
            bar.style.paddingLeft = 12;
            bar.style.paddingRight = 12;

            var count = Kk.Solid(KkColors.GlassFillStrong, 20f, KkColors.Gold300, 1.5f);
            count.style.width = 40;
            count.style.height = 40;
            count.style.flexShrink = 0;
            count.style.justifyContent = Justify.Center;
            // Stored so PaintCount can update it; it stays empty until the next Tick.
            _count = Kk.Text("", 17, KkFont.BodyBlack, KkColors.Gold300, TextAnchor.MiddleCenter);
            // Kept left-to-right so the digits render normally in right-to-left languages.
            _count.languageDirection = LanguageDirection.LTR;
            count.Add(_count);
            bar.Add(count);

            bar.Add(KkUi.Gap(12, 0));

            var column = Kk.Box();
            column.style.flexGrow = 1;
            column.style.flexShrink = 1;
            _countLine = Kk.Text(T("league_flow.next_auto", _finished + 1), 13, KkFont.BodyBold,
                KkColors.TextPrimary, TextAnchor.MiddleRight);
            _countLine.style.height = 22;
            Kk.Fit(_countLine, 8f);
            column.Add(_countLine);
            var format = Kk.Text(MatchLength.StandingNext(d.League.Shape, 1, Rounds), 11,
                KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleRight);
            format.style.height = 18;
            Kk.Fit(format, 7f);
            column.Add(format);
            bar.Add(column);
            return bar;
        }

        /// <summary>
        /// Fills the countdown. A positive value shows the seconds and pops the number during the
        /// last 3; zero or below shows an ellipsis and the starting text. It returns early when the
        /// final bar is showing.
        /// </summary>
        void PaintCount(int left)
        {
            if (_count == null || _countLine == null)
                return;
            if (left > 0)
            {
                _count.text = left.ToString();
                _countLine.text = T("league_flow.next_auto", _finished + 1);
                if (left <= 3)
                    KkMotion.Pop(_count, 0f, 0.8f, 0.20f);
            }
            else
            {
                _count.text = "…";
                _countLine.text = T("league_flow.starting", _finished + 1);
            }
        }

        /// <summary>After the last match: the champion plus "view league" and "home".</summary>
        VisualElement FinalBar(LeagueDetail d)
        {
            var bar = KkUi.Glass();
            bar.style.height = 54;
            bar.style.flexShrink = 0;
            KkUi.FigmaRow(bar);
            bar.style.alignItems = Align.Center;
            bar.style.paddingLeft = 8;
            bar.style.paddingRight = 12;
            var winner = d.WinnerName();
            // When WinnerName returns null, a generic ended line is shown instead of a champion.
            var line = Kk.Text(winner != null ? T("league_flow.champion", winner) : T("league_flow.ended_short"),
                14, KkFont.BodyBold, KkColors.Gold300, TextAnchor.MiddleRight);
            line.style.flexGrow = 1;
            line.style.flexShrink = 1;
            Kk.Fit(line, 8f);
            bar.Add(line);
            bar.Add(new KkButton(T("league_flow.view_league"), OpenLeague, ButtonStyle.Primary,
                128, 38, 14, 13f));
            bar.Add(KkUi.Gap(8, 0));
            bar.Add(new KkButton(T("league_flow.home"), () => ShellFlow.GoHome(), ButtonStyle.Ghost,
                112, 38, 14, 13f, KkFont.BodySemiBold, Cue.MatchWin));
            return bar;
        }

        /// <summary>
        /// Goes back when there is a screen below this one; otherwise this screen is replaced with
        /// the league's detail route.
        /// </summary>
        void OpenLeague()
        {
            if (Router.Depth > 1)
            {
                Router.Pop();
                return;
            }
            Router.Replace(LeaguesRoutes.Detail(_id));
        }

        void TryJoin()
        {
            // Joining needs auto-join on, no join in progress, no retry wait, a loaded detail and
            // a league that isn't finished.
            if (!_autoJoin || _joining || _retry > 0f || _d == null || _d.Finished)
                return;
            var m = _d.Me.MyTable;
            // The player's table must be playable and past the finished match. For example, with
            // match 2 finished, a playable table at stage 3 qualifies once the countdown reaches
            // zero.
            if (m is not { Playable: true } || m.Stage <= _finished)
                return;
            if (SecondsToNext(_d, DateTime.UtcNow) > 0)
                return;

            // Set before the handler runs so later Ticks can't start a second join. After a
            // successful start it stays set, so this screen makes no further join attempts.
            _joining = true;
            var handler = CompetitionPlay.LeagueHandler;
            var started = handler != null && handler(new LeagueMatchCall
            {
                LeagueId = _id,
                MatchId = m.MatchId,
                RoomId = m.RoomId,
                Match = m.Stage,
                Matches = Matches,
                Rounds = Rounds,
                Game = _d.Competition != null ? _d.Competition.Shape.Game : CompGame.Fenverel,
                Replace = true,
                Failed = () =>
                {
                    // A failure reported later by the handler clears the flag and waits 4 seconds
                    // before TryJoin runs again.
                    _joining = false;
                    _retry = 4f;
                },
            });
            // A missing handler or a refused start gets the same 4-second wait.
            if (!started)
            {
                _joining = false;
                _retry = 4f;
            }
        }
    }
}
