/*
 * Fetches one league's detail through the competitions gateway and redraws a two-pane screen from
 * it. Load fetches the detail and Show keeps it in _d, fits the seat draft to it, then rebuilds
 * both panes from scratch. Act and Leave send the caller's actions. They allow one call at a time
 * through _busy, then redraw from the returned detail or, on refusal, from the old detail with
 * _problem shown. When the gateway is live, a watch subscription reloads on every change. _seatFor
 * and _seatDraft carry the host's seat edit between standings taps, the spinbox and the save call.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell;
using Fenverel.Store;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Tournaments
{
    /// <summary>
    /// A league's detail screen in two panes: the phase, eligibility, winner, settings and the actions the
    /// caller can take on the left; the invite/code bar, the seat bar, the minimum-title bar and the
    /// standings on the right. A host taps a standings row to edit that player's seat.
    /// </summary>
    public sealed class LeagueDetailScreen : ShellScreen
    {
        /// <summary>
        /// The left pane starts at x 44 and the right at 354, so 44 + 296 leaves a 14-unit gutter
        /// between them; the loading message spans both, 296 + 14 + 446 = 756.
        /// </summary>
        private const float LeftW = 296, RightW = 446, BodyH = 316;
        /// <summary>
        /// RankW also sets each standings row's height, and the player column gets -1 so it takes
        /// the remaining width.
        /// </summary>
        private const float RankW = 30, PlayedW = 52, WinsW = 52, PointsW = 64;     // league table

        /// <summary>Optional first-open jump straight into the live matches sheet.</summary>
        public enum Open { None, Live }

        private readonly ICompetitionsGateway _g;
        /// <summary>
        /// _me is resolved once from the gateway and is compared with entry ids to highlight the
        /// caller's own row and to name the seat owner for non-hosts.
        /// </summary>
        private readonly string _id, _me;
        private readonly Open _open;
        /// <summary>
        /// _d is null until the first successful load, and Load uses that to decide whether a
        /// failure should replace the screen with the unreachable message.
        /// </summary>
        private LeagueDetail _d;
        private KkHeader _header;
        private VisualElement _left, _right;
        private Label _message;
        /// <summary>
        /// _busy is true while an Act or Leave call is awaiting; it disables every button and turns
        /// away a second call. _shown makes entry animations and the Open.Live jump run on the
        /// first Show only.
        /// </summary>
        private bool _busy, _shown;
        /// <summary>
        /// _problem holds the error key of the last refused action; it stays visible above the
        /// actions until a later action succeeds.
        /// </summary>
        private string _problem;
        /// <summary>
        /// _seatFor stays null until a host taps a standings row, and SaveSeat sends it as the
        /// seat's target.
        /// </summary>
        private string _seatFor;                                 // host editing a seat: whose
        private System.IDisposable _watch;                        // the live subscription, held alive

        public LeagueDetailScreen(string id, ICompetitionsGateway gateway, Open open = Open.None)
        {
            _id = id; _g = gateway; _open = open;
            _me = Competitions.UserIdFor(gateway);
        }

        public override void Build()
        {
            _header = Header("leagues.title");

            _left = Kk.Box("left");
            KkUi.Place(_left, 44, 62, LeftW, BodyH, 844);
            _left.style.flexDirection = FlexDirection.Column;
            Root.Add(_left);

            _right = Kk.Box("right");
            KkUi.Place(_right, 354, 62, RightW, BodyH, 844);
            _right.style.flexDirection = FlexDirection.Column;
            Root.Add(_right);

            // The message covers both panes until the first successful Show hides it.
            _message = CompUi.Message(T("leagues.loading"), 13);
            KkUi.Place(_message, 44, 62, 756, BodyH, 844);
            Root.Add(_message);

            // Re-fetch the detail whenever the watch signals a change.
            if (Competitions.IsLive(_g))
            {
                // The callback reloads on every change signal. The subscription is kept in _watch
                // so OnDispose can release it.
                _watch = CompetitionWatch.Watch(_id, () => Load(true));
            }
        }

        protected override void OnDispose()
        {
            _watch?.Dispose();
        }

        public override void OnEnter()
        {
            EnterHeader();
            KkMotion.Opacity(_message, 0f, 1, 0.24f, 0.1f);
            Load(false);
        }

        /// <summary>
        /// Load is async void, so any exception from the gateway is caught here and turned into a
        /// FAILED result instead of escaping.
        /// </summary>
        private async void Load(bool quiet)
        {
            // Without a gateway no fetch is attempted.
            if (_g == null) { _message.text = T("leagues.unreachable"); return; }
            Res<LeagueDetail> got;
            try { got = await _g.League(_id); }
            catch (Exception e) { Debug.LogWarning("[League] " + e.Message); got = new Res<LeagueDetail>("FAILED"); }
            // The await can complete after the screen has gone, and the Alive check keeps it from
            // drawing then.
            if (!Alive) return;
            // A failed reload after an earlier success leaves the old detail on screen. Only when
            // nothing has loaded yet does the message switch to unreachable.
            if (got.Ok) Show(got.Value);
            else if (_d == null) _message.text = T("leagues.unreachable");
        }

        private void Show(LeagueDetail d)
        {
            _d = d;
            // Start the seat spinbox at the edited (or own) seat.
            LeagueEntry mine = d.EntryOf(_seatFor ?? _me);
            // For example, with capacity 8 and the edited player in seat 5, the draft becomes 5.
            // An entry without a seat keeps the previous draft, clamped to range. Capacity 0 still
            // allows seat 1 through Max(1, 0).
            _seatDraft = Mathf.Clamp(mine?.Seat ?? _seatDraft, 1, Mathf.Max(1, d.League.Capacity));
            bool first = !_shown;
            _shown = true;
            Kk.Show(_message, false);
            // The title is reassigned only when the name changes, so quiet reloads don't rerun its
            // entrance animation.
            if (_header.Title.text != d.League.Name)
            {
                _header.Title.text = d.League.Name;
                if (first) KkMotion.Enter(_header.Title);
            }
            PaintLeft(first);
            PaintRight(first);
            // The live sheet opens once, after the first paint, when the screen was opened with
            // Open.Live.
            if (first && _open == Open.Live)
                Router.Open(new LiveMatchesSheet(new CompetitionTableInfo(_id, true, _g)));
        }

        private void PaintLeft(bool animate)
        {
            // Running tweens on the old children are stopped before they are cleared, because the
            // pane is rebuilt on every Show.
            KkMotion.StopTree(_left);
            _left.Clear();
            LeagueDetail d = _d;
            League lg = d.League;
            var scroll = new KkScroll();
            scroll.style.flexGrow = 1; scroll.style.flexShrink = 1;
            _left.Add(scroll);

            // One row: the phase, then (running only) the day counter after it.
            LeaguePhase phase = lg.PhaseAt(DateTime.Now);
            var head = Kk.Box(null);
            // In right-to-left languages the row is reversed so the phase chip stays at the
            // reading start.
            head.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            head.style.alignItems = Align.Center;
            head.style.height = 24;
            head.Add(CompUi.PhaseChip(phase));
            if (phase == LeaguePhase.Running)
            {
                head.Add(KkUi.Gap());
                head.Add(Kk.Text(T("leagues.day_of", lg.Stage, lg.LeagueMatches), 11, KkFont.Mono, KkColors.TextPrimary,
                                 TextAnchor.MiddleRight));
            }
            scroll.Add(head);

            // Whether the caller may join, in plain words; a subscription block links to the upsell.
            var eligibility = CompetitionLabels.Eligibility(lg);
            // The eligibility line is hidden once the caller has joined. It is red only when
            // Eligibility exists and says not eligible, and green otherwise.
            if (eligibility != null && !d.Me.Joined)
            {
                var blocked = Kk.Text(eligibility, 11, KkFont.Mono,
                    lg.Eligibility != null && !lg.Eligibility.Eligible ? KkColors.StateDanger : KkColors.StateSuccess,
                    TextAnchor.UpperRight, true);
                blocked.style.marginTop = 4;
                if (lg.Eligibility != null && lg.Eligibility.Reason == LeagueIneligibility.Subscription)
                {
                    // Gold = a link to the upsell.
                    blocked.style.color = KkColors.Gold300;
                    // Picking is set to Position so the label receives the tap that opens the
                    // upsell.
                    blocked.pickingMode = PickingMode.Position;
                    Kk.Tap<Label>(blocked, () => Vip.Upsell(Router, "badge"), Cue.UiTap);
                }
                scroll.Add(blocked);
            }
            var winner = d.WinnerName();
            if (winner != null)
            {
                var champ = CompUi.Line(CompetitionLabels.Winner(d, winner), 12, KkFont.Title, KkColors.Gold300, 20, TextAnchor.MiddleRight, 7);
                champ.style.marginTop = 4;
                scroll.Add(champ);
                if (animate) KkMotion.Pop(champ, 0.35f, 0.7f, 0.5f);
            }
            var settings = CompUi.SettingsView(CompetitionLabels.Rows(lg), LeftW, 70, d.ShowsStart ? 17 : 19);
            settings.style.marginTop = 6;
            scroll.Add(settings);

            // The actions sit outside the scroll, so they stay pinned below the settings however
            // long those get.
            var actions = Actions();
            _left.Add(actions);
            if (animate)
            {
                KkMotion.Rise(scroll, 0.06f, 18f);
                int i = 0;
                // Every child of the actions box pops in 0.06 s after the one before it, starting
                // at 0.22 s. That includes the problem and waiting lines, so the third child
                // starts at 0.34 s.
                foreach (VisualElement btn in actions.Children()) KkMotion.PopButton(btn, 0.22f + 0.06f * i++);
            }
        }

        /// <summary>What the caller can do now, as a column of pills, under a line saying why the last
        /// action was refused.</summary>
        private VisualElement Actions()
        {
            LeagueDetail d = _d;
            CompetitionMe me = d.Me;
            var box = Kk.Box("actions");
            box.style.flexShrink = 0;

            // The refusal line is built from the key that Act or Leave stored, and it persists
            // across reloads until cleared.
            if (_problem != null)
            {
                var why = Kk.Text(CompetitionLabels.LeagueProblem(d, _problem), 11, KkFont.Mono, KkColors.StateDanger,
                                  TextAnchor.MiddleCenter, true);
                why.style.marginTop = 4;
                box.Add(why);
            }
            CompetitionTable mineTable = me.MyTable;
            // Play appears only when the caller's table is playable. Otherwise a table with a
            // scheduled next match shows a waiting line instead.
            if (mineTable != null && mineTable.Playable)
            {
                // The call carries the table's stage as the match number, along with the league's
                // total matches and rounds per match.
                box.Add(Button(T("leagues.play"), ButtonStyle.White, 42, () => CompetitionPlay.EnterLeague(new LeagueMatchCall
                {
                    LeagueId = _id, MatchId = mineTable.MatchId, RoomId = mineTable.RoomId,
                    Match = mineTable.Stage, Matches = d.League.LeagueMatches, Rounds = d.League.RoundsPerMatch,
                })));
            }
            else if (mineTable != null && d.NextMatchAtUtc.HasValue)
            {
                // Round closed, next not yet due.
                var wait = CompUi.Line(T("league_flow.next_auto", mineTable.Stage), 11, KkFont.Mono, KkColors.Gold300, 18,
                                       TextAnchor.MiddleCenter, 7);
                wait.style.marginTop = 6;
                box.Add(wait);
            }
            if (d.WatchOffered)
            {
                // "LIVE · n" while matches are playing.
                var live = d.LiveTables();
                string watchLabel = live.Count > 0 ? T("comp_watch.live_button_n", live.Count) : T("comp_watch.live_button");
                box.Add(Button(watchLabel, ButtonStyle.Ghost, 36,
                    () => Router.Open(new LiveMatchesSheet(new CompetitionTableInfo(_id, true, _g)))));
            }
            // Join, Start and Cancel go through Act, whose returned detail replaces the current
            // one.
            if (me.CanJoin) box.Add(Button(T("leagues.join"), ButtonStyle.White, 42, () =>
                Act(() => _g.JoinLeague(_id))));
            if (d.ShowsStart)
            {
                var start = Button(T("leagues.start"), ButtonStyle.Ghost, 42, () => Act(() => _g.StartLeague(_id)));
                // The Start button shows whenever ShowsStart is true but is enabled only when the
                // caller can start and nothing is running.
                start.Enabled = me.CanStart && !_busy;
                box.Add(start);
                // When the caller can start, the blocker is passed as None, so the reason comes
                // from the counts and schedule mode alone.
                string reason = CompetitionLabels.StartReason(me.CanStart ? StartBlocker.None : me.StartBlocker, d.League.Joined,
                                                              d.League.Capacity, d.MinPlayersToStart, d.League.ScheduleMode == ScheduleMode.Scheduled);
                if (reason != null)
                {
                    var why = CompUi.Line(reason, 10.5f, KkFont.Mono, KkColors.TextSecondary, 16, TextAnchor.MiddleCenter, 7);
                    why.style.marginTop = 3;
                    box.Add(why);
                }
            }
            // Leave has its own handler because the gateway returns only a success flag, not a new
            // detail.
            if (me.CanLeave) box.Add(Button(T("leagues.leave"), ButtonStyle.Danger, 36, Leave));
            if (me.CanCancel) box.Add(Button(T("leagues.cancel"), ButtonStyle.Danger, 36, () =>
                Act(() => _g.CancelLeague(_id))));
            return box;
        }

        private KkButton Button(string text, ButtonStyle style, float h, Action onTap)
        {
            // Inverse buttons play the Confirm cue and all others play Tap.
            var b = new KkButton(text, onTap, style, LeftW, h, 14, 14, KkFont.Title,
                                 style == ButtonStyle.White ? Cue.Confirm : Cue.UiTap);
            b.style.marginTop = 6;
            // A button built during a running call starts out disabled.
            b.Enabled = !_busy;
            return b;
        }

        /// <summary>
        /// Act allows one call at a time. On success it clears the problem and shows the returned
        /// detail. On failure it keeps the key and repaints the old detail so the refusal line
        /// appears.
        /// </summary>
        private async void Act(Func<Awaitable<Res<LeagueDetail>>> call)
        {
            if (_busy || _g == null) return;
            _busy = true;
            // The buttons are disabled at once, because the pane is only repainted after the
            // await.
            _left.Query<KkButton>().ForEach(b => b.Enabled = false);
            Res<LeagueDetail> done;
            try { done = await call(); }
            catch (Exception e) { Debug.LogWarning("[League] " + e.Message); done = new Res<LeagueDetail>("FAILED"); }
            if (!Alive) return;
            _busy = false;
            if (done.Ok) { _problem = null; Feedback.Play(Cue.Confirm); Show(done.Value); }
            else
            {
                // A failure without a key is still shown, as FAILED.
                _problem = done.Key ?? "FAILED";
                Feedback.Play(Cue.Blocked);
                // _d is set here: Act is reached only from controls that Show has already drawn
                // from a loaded detail.
                Show(_d);
                // The query runs after Show because Show replaced the actions box; it finds the
                // new one by name.
                KkMotion.Shake(_left.Q("actions"));
                // The minimum title may have changed on the server since this screen was drawn — refresh.
                if (done.Key == "TITLE_TOO_LOW" || done.Key == "TOURNAMENT_MIN_TITLE_LOCKED") Load(true);
            }
        }

        /// <summary>
        /// Leave uses the same _busy guard and button lock as Act.
        /// </summary>
        private async void Leave()
        {
            if (_busy || _g == null) return;
            _busy = true;
            _left.Query<KkButton>().ForEach(b => b.Enabled = false);
            Res<bool> done;
            try { done = await _g.Leave(_id); }
            catch (Exception e) { Debug.LogWarning("[League] " + e.Message); done = new Res<bool>("FAILED"); }
            if (!Alive) return;
            _busy = false;
            _problem = done.Ok ? null : done.Key ?? "FAILED";
            // After a successful leave the detail is fetched again, because the call returns no
            // detail.
            if (done.Ok) Load(true); else { Feedback.Play(Cue.Blocked); Show(_d); }
        }

        private void PaintRight(bool animate)
        {
            KkMotion.StopTree(_right);
            _right.Clear();
            LeagueDetail d = _d;
            // gap starts at 0 so the first bar has no top margin. Add then sets it to 6 for every
            // later bar.
            float gap = 0f;
            // The invite bar is shown only while the league is taking players.
            if (d.TakingPlayers) Add(InviteBar(d), animate, 0.10f, ref gap);
            // The host seats anyone; others choose their own seat.
            if (d.Me.CanChooseSeat || d.Me.CanAssignSeats) Add(SeatBar(d), animate, 0.14f, ref gap);
            if (d.Me.CanEditMinTitle)
                Add(
                    CompUi.MinTitleBar(d.League.MinTitle, _busy, t => Act(() => _g.SetLeagueMinTitle(_id, t)), RightW),
                    animate, 0.18f, ref gap);
            var standings = Standings(d, animate);
            Add(standings, animate, 0.22f, ref gap);
        }

        private void Add(VisualElement e, bool animate, float delay, ref float gap)
        {
            e.style.marginTop = gap;
            gap = 6;
            _right.Add(e);
            // Each section passes a later delay, so the bars rise one after another.
            if (animate) KkMotion.Rise(e, delay, 16f);
        }

        /// <summary>
        /// The waiting-room bar: an invite pill (when allowed), a share pill, then the copy button and the
        /// league code with its label.
        /// </summary>
        private VisualElement InviteBar(LeagueDetail d)
        {
            League lg = d.League;
            VisualElement bar = KkUi.Glass(16, null, 1f);
            bar.style.height = 44;
            bar.style.flexShrink = 0;
            KkUi.FigmaRow(bar);
            bar.style.alignItems = Align.Center;
            bar.style.paddingLeft = 6;
            bar.style.paddingRight = 12;
            // The invite pill needs both permission and a gateway, since OpenInvite sends invites
            // through _g.
            if (d.CanInvite && _g != null)
            {
                bar.Add(CompUi.Pill(T("leagues.invite"), "user", true, OpenInvite, 32, 124, 12));
                bar.Add(KkUi.Gap(6));
            }
            bar.Add(CompUi.Pill(T("leagues.share"), "share", false, () => CompetitionShare.Share(Root, CompetitionLabels.ShareText(lg)), 32, 104, 12));
            // The spring grows to push the copy button and the code to the far end of the bar.
            VisualElement spring = Kk.Box(null);
            spring.style.flexGrow = 1;
            bar.Add(spring);
            bar.Add(CompUi.CopyButton(lg.Code, "leagues.copy", "leagues.copied"));
            bar.Add(KkUi.Gap());
            var code = Kk.Text(lg.Code, 15, KkFont.Mono, KkColors.Gold300, TextAnchor.MiddleCenter);
            code.languageDirection = LanguageDirection.LTR; // the code reads left to right in every language
            code.style.letterSpacing = 2;
            bar.Add(code);
            bar.Add(KkUi.Gap());
            bar.Add(Kk.Text(T("leagues.code_label"), 12, KkFont.Mono, KkColors.TextSecondary, TextAnchor.MiddleRight));
            return bar;
        }

        /// <summary>Invite the caller's friends to this league.</summary>
        private void OpenInvite()
        {
            ICompetitionsGateway g = _g;
            string id = _id;
            // The sheet calls back once per chosen friend f, and each call invites f to this
            // league through the gateway.
            Router.Open(new InviteFriendsSheet(g, "leagues.invite_title", f => g.Invite(id, f)));
        }

        /// <summary>
        /// The seat number being edited in the seat bar, kept within 1 and the league's capacity.
        /// </summary>
        private int _seatDraft = 1;

        /// <summary>
        /// The host edits the seat of whichever row was tapped; anyone else edits their own seat.
        /// </summary>
        private VisualElement SeatBar(LeagueDetail d)
        {
            bool hosting = d.Me.CanAssignSeats;
            string whom = hosting ? _seatFor : _me;
            string whomName = d.EntryOf(whom)?.Person.Name;
            string taken = d.SeatHolder(_seatDraft);
            // A clash means the draft seat is held by someone other than the target. For example,
            // if B holds seat 3 while A is being edited, Save is disabled and the number turns
            // red. Holding the seat yourself is not a clash.
            bool clash = taken != null && taken != whom;
            // A host who hasn't tapped a row has no target, so both Draw and Save stay disabled.
            bool live = !_busy && whom != null;
            string label = hosting
                ? whom == null ? T("leagues.seat_pick_hint") : T("leagues.seat_for", whomName ?? "—")
                : T("leagues.seat_mine");

            VisualElement bar = KkUi.Glass(14, null, 1f);
            bar.style.height = 40;
            bar.style.flexShrink = 0;
            KkUi.FigmaRow(bar);
            bar.style.alignItems = Align.Center;
            bar.style.paddingLeft = 6;
            bar.style.paddingRight = 12;
            // Draw sends no seat number, while Save sends the draft.
            var draw = new KkButton(T("leagues.seat_draw"), () => SaveSeat(true), ButtonStyle.Ghost, PointsW, 28, 14, 11, KkFont.Mono, Cue.UiTap);
            draw.Enabled = live;
            bar.Add(draw);
            bar.Add(KkUi.Gap(6));
            var save = new KkButton(T("leagues.seat_save"), () => SaveSeat(false), ButtonStyle.White, 60, 28, 14, 11, KkFont.Mono, Cue.Confirm);
            save.Enabled = live && !clash;
            bar.Add(save);
            bar.Add(KkUi.Gap(10));
            // The seat spinbox: the number between two arrows, in a fixed width so it stays put.
            var seatNum = Kk.Text(_seatDraft.ToString(), 15, KkFont.Title, clash ? KkColors.StateDanger : KkColors.Gold300, TextAnchor.MiddleCenter);
            seatNum.style.width = 34;
            seatNum.languageDirection = LanguageDirection.LTR;
            // In right-to-left languages the +1 and -1 steppers swap places, and each keeps its
            // own glyph.
            bar.Add(Loc.IsRtl ? Step("‹", -1) : Step("›", 1));
            bar.Add(seatNum);
            bar.Add(Loc.IsRtl ? Step("›", 1) : Step("‹", -1));
            bar.Add(KkUi.Gap());
            var line = CompUi.Line(clash ? T("leagues.seat_taken") : label, 12, KkFont.Mono,
                                   clash ? KkColors.StateDanger : KkColors.TextPrimary, 40, TextAnchor.MiddleRight, 7);
            line.style.flexGrow = 1; line.style.flexShrink = 1;
            bar.Add(line);
            return bar;
        }

        private VisualElement Step(string glyph, int delta)
        {
            var b = Kk.Solid(KkColors.GlassFill, 10, KkColors.GlassStroke, 1);
            b.style.width = 28; b.style.height = 28;
            b.style.justifyContent = Justify.Center;
            b.Add(Kk.Text(glyph, 16, KkFont.Title, KkColors.TextPrimary, TextAnchor.MiddleCenter));
            Kk.Tap(b, () =>
            {
                // For example, with capacity 6 and a draft of 6, +1 clamps back to 6, plays the
                // deny cue and skips the repaint. Only the right pane is redrawn on a change.
                int v = Mathf.Clamp(_seatDraft + delta, 1, Mathf.Max(1, _d.League.Capacity));
                if (v == _seatDraft) { Feedback.Play(Cue.Blocked); return; }
                _seatDraft = v;
                PaintRight(false);
            });
            return b;
        }

        private void SaveSeat(bool toDraw)
        {
            // For a non-host, _seatFor is always null here, because only EditSeatOf sets it and it
            // returns early for non-hosts.
            string whom = _seatFor;
            int? seat = toDraw ? null : (int?)_seatDraft;
            Act(() => _g.SetSeat(_id, seat, whom));
        }

        private void EditSeatOf(string userId)
        {
            // Only hosts can pick a row. The draft starts at that player's seat, or at 1 when they
            // have none.
            if (_d == null || !_d.Me.CanAssignSeats) return;
            _seatFor = userId;
            LeagueEntry e = _d.EntryOf(userId);
            _seatDraft = e?.Seat ?? 1;
            PaintRight(false);
        }

        private VisualElement Standings(LeagueDetail d, bool animate)
        {
            VisualElement box = KkUi.Glass(16, null, 1f);
            box.style.flexGrow = 1;
            box.style.paddingLeft = 10;
            box.style.paddingRight = 10;
            box.style.paddingTop = 8;
            box.style.paddingBottom = 8;

            // Caption: rank / player / played / wins / points.
            var head = Kk.Box(null);
            head.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            head.style.height = 18;
            head.style.flexShrink = 0;
            head.style.marginBottom = 4;
            SeasonBoardSheet.Cell(head, "#", RankW, 10, KkFont.Mono, KkColors.TextSecondary);
            SeasonBoardSheet.Cell(head, T("leagues.col_player"), -1, 10, KkFont.Mono, KkColors.TextSecondary);
            SeasonBoardSheet.Cell(head, T("leagues.col_played"), PlayedW, 10, KkFont.Mono, KkColors.TextSecondary);
            SeasonBoardSheet.Cell(head, T("leagues.col_wins"), WinsW, 10, KkFont.Mono, KkColors.TextSecondary);
            SeasonBoardSheet.Cell(head, T("leagues.col_points"), PointsW, 10, KkFont.Mono, KkColors.TextSecondary);
            box.Add(head);

            List<LeagueEntry> rows = d.Standings();
            // With no entries, the header is followed by a message instead of a scroll.
            if (rows.Count == 0)
            {
                var empty = CompUi.Message(T("leagues.no_entries"), 12);
                empty.style.flexGrow = 1;
                box.Add(empty);
                return box;
            }

            var scroll = new KkScroll();
            scroll.style.flexGrow = 1;
            box.Add(scroll);

            bool hosting = d.Me.CanAssignSeats;
            for (int i = 0; i < rows.Count; i++)
            {
                LeagueEntry e = rows[i];
                VisualElement row = Kk.Box(null);
                row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
                row.style.alignItems = Align.Center;
                row.style.height = RankW;
                row.style.flexShrink = 0;
                row.style.paddingLeft = 2;
                row.style.paddingRight = 2;
                row.style.borderBottomWidth = 1;
                row.style.borderBottomColor = KkColors.GlassStroke;
                Kk.Radius(row, 8);
                // A host sees the row being edited highlighted, and anyone else sees their own
                // row.
                if (e.Person.UserId == _seatFor || (!hosting && e.Person.UserId == _me))
                    row.style.backgroundColor = KkColors.GlassFillStrong;

                // The server's place is used when present; otherwise the rank is the 1-based
                // position in the list.
                SeasonBoardSheet.Cell(row, (e.Place ?? i + 1).ToString(), RankW, 12, KkFont.Title, KkColors.Gold300);
                SeasonBoardSheet.Cell(row, e.Person.Name, -1, 13, KkFont.Mono, KkColors.TextPrimary);
                SeasonBoardSheet.Cell(row, e.Played.ToString(), PlayedW, 12, KkFont.Mono, KkColors.TextSecondary);
                SeasonBoardSheet.Cell(row, e.Wins.ToString(), WinsW, 12, KkFont.Mono, KkColors.TextSecondary);
                Label pts = SeasonBoardSheet.Cell(row, e.Points.ToString(), PointsW, 14, KkFont.Title, KkColors.TextPrimary);
                // Only positive points count up, each row 0.04 s after the one above; zero is
                // shown as it is.
                if (animate && e.Points > 0) KkMotion.CountUp(pts, 0, e.Points, 0.8f, v => v.ToString(), 0.3f + 0.04f * i);

                // A host taps a row to edit that player's seat.
                if (hosting)
                {
                    // The id is copied per row so each tap handler keeps its own player.
                    string uid = e.Person.UserId;
                    Kk.Tap(row, () => EditSeatOf(uid));
                }

                scroll.Add(row);
                // The delay stops growing after the ninth row, so every row from then on enters at
                // 0.56 s.
                if (animate) KkMotion.Enter(row, 0.24f + 0.04f * Mathf.Min(i, 8), 10f);
            }
            return box;
        }
    }
}
