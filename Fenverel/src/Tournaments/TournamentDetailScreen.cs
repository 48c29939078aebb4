/*
 * Fetches one tournament's detail through an ICompetitionsGateway and paints it as two columns of
 * a screen. Build places the empty left and right columns with a loading message. OnEnter calls
 * Load, which awaits Detail and hands a successful result to Show. Show stores the detail in _d
 * and rebuilds both columns from scratch, animating only on the first call. Act and Leave run one
 * gateway call at a time under _busy, keep any failure key in _problem, and repaint from the
 * returned detail or from the last one. When Competitions.IsLive accepts the gateway, a watch
 * reloads the detail, and OnDispose releases that subscription.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Tournaments
{
    /// <summary>
    /// The detail page of a created tournament: the settings card and the actions on the LEFT,
    /// the invite card, the minimum-title bar and the standings on the RIGHT.
    /// </summary>
    public sealed class TournamentDetailScreen : ShellScreen
    {
        /// <summary>
        /// Column widths and the shared body height; RightW also sets the width of the invite and
        /// standings cards, and LeftW the width of the settings view.
        /// </summary>
        private const float LeftW = 300f, RightW = 440f, BodyH = 300f;
        private readonly ICompetitionsGateway _g;
        private readonly string _id;
        /// <summary>
        /// Last successful detail, null until the first Load succeeds; Load reads it to decide
        /// whether a failure replaces the loading text.
        /// </summary>
        private TournamentDetail _d;
        private KkHeader _header;
        private VisualElement _left, _right;
        private Label _message;
        /// <summary>
        /// True from SetBusy(true) until the awaited gateway call returns; Button reads it, so any
        /// repaint during that wait builds disabled buttons.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set by Act and Leave and read by Actions on every repaint, so a failure line survives
        /// quiet reloads until the next successful action clears it.
        /// </summary>
        private string _problem; // the last action's failure, for the Action plane
        /// <summary>
        /// False until Show first runs; that first run animates and may open the invite picker or
        /// the live sheet.
        /// </summary>
        private bool _shown;
        /// <summary>
        /// Subscription created in Build only for a live gateway; it stays null otherwise, hence
        /// the null-conditional dispose.
        /// </summary>
        private IDisposable _watch;
        /// <summary>
        /// These two flags are read only on the first Show, so later reloads never reopen either
        /// sheet.
        /// </summary>
        private readonly bool _openInvite;
        private readonly bool _openLive;

        public TournamentDetailScreen(string id, ICompetitionsGateway gateway, bool openInvite = false, bool openLive = false)
        {
            _id = id;
            _g = gateway;
            _openInvite = openInvite;
            _openLive = openLive;
        }

        /// <summary>
        /// Only builds the empty layout; content arrives later through OnEnter → Load → Show.
        /// </summary>
        public override void Build()
        {
            _header = Header("tournaments.title");
            _left = Kk.Box("left");
            KkUi.Place<VisualElement>(_left, 44f, 62f, LeftW, BodyH, 844f);
            _left.style.flexDirection = FlexDirection.Column;
            Root.Add(_left);
            _right = Kk.Box("right");
            KkUi.Place<VisualElement>(_right, 360f, 62f, RightW, BodyH, 844f);
            _right.style.flexDirection = FlexDirection.Column;
            Root.Add(_right);
            _message = CompUi.Message(T("tournaments.loading"), 13f);
            // With the same argument order as the columns, the message's width of 756 equals 360 +
            // 440 − 44, so it covers both columns until Show hides it.
            KkUi.Place<Label>(_message, 44f, 62f, 756f, BodyH, 844f);
            Root.Add(_message);

            // Each watch notification calls Load(true), which repaints through Show on success and
            // leaves the page unchanged on failure.
            if (Competitions.IsLive(_g))
                _watch = CompetitionWatch.Watch(_id, () => Load(true));
        }

        protected override void OnDispose() => _watch?.Dispose();

        /// <summary>
        /// Starts the header and message fades before the fetch, so the loading text shows while
        /// Detail is awaited.
        /// </summary>
        public override void OnEnter()
        {
            EnterHeader(0f);
            KkMotion.Opacity(_message, 0f, 1f, 0.24f, 0.1f);
            Load(false);
        }

        /// <summary>
        /// As an async void method, it turns any exception from Detail into a failed Res, so
        /// nothing is thrown to the caller.
        /// </summary>
        private async void Load(bool quiet)
        {
            // Without a gateway the page can never load, so the message shows the unreachable text
            // permanently.
            if (_g == null) { _message.text = T("tournaments.unreachable"); return; }
            Res<TournamentDetail> r;
            try { r = await _g.Detail(_id); }
            catch (Exception e) { Debug.LogWarning("[Tournament] " + e.Message); r = new Res<TournamentDetail>("FAILED"); }
            // The screen may have been torn down during the await; touching its elements
            // afterwards is skipped.
            if (!Alive) return;
            // A failed reload after an earlier success leaves the stale page in place; only a
            // failure with no detail yet shows the unreachable text.
            if (r.Ok) Show(r.Value);
            else if (_d == null) _message.text = T("tournaments.unreachable");
        }

        private void Show(TournamentDetail d)
        {
            _d = d;
            // Read before _shown is set, so first is true exactly once per screen instance.
            bool first = !_shown;
            _shown = true;
            Kk.Show(_message, false);
            // The title is rewritten only when the name changed, and it slides in only on the
            // first show.
            if (_header.Title.text != d.Card.Name)
            {
                _header.Title.text = d.Card.Name;
                if (first) KkMotion.Enter(_header.Title, 0f, 8f, 0.24f);
            }
            PaintLeft(first);
            PaintRight(first);
            if (first && _openInvite) OpenInvite();
            // The league flag comes from the card's format; the sheet gets the live gateway so it
            // can fetch tables itself.
            if (first && _openLive)
                Router.Open(new LiveMatchesSheet(new CompetitionTableInfo(_id, d.Card.Format == TournamentFormat.League, _g)));
        }

        // ── left: settings (+ winner receipt) and the Action plane ──────────────────────────────
        private void PaintLeft(bool animate)
        {
            // Tweens on the old children are stopped before Clear, so no animation keeps running
            // on elements that were removed.
            KkMotion.StopTree(_left);
            _left.Clear();
            TournamentDetail d = _d;
            // The settings scroll grows and shrinks to fill what the actions box, which never
            // shrinks, leaves free.
            var card = new KkScroll();
            card.style.flexGrow = 1;
            card.style.flexShrink = 1;
            _left.Add(card);
            card.Add(CompUi.SettingsView(CompetitionLabels.Rows(d.Card), LeftW, 78f, d.ShowsStart ? 18 : 19));
            var e = d.Card.Eligibility;
            // The refusal note appears only for a player who has not joined and whose eligibility
            // says the title is too low; a null eligibility shows nothing.
            if (!d.Me.Joined && e != null && e.TitleTooLow)
            {
                var note = Kk.Text(CompetitionLabels.TitleRefusal(false, d.Card.MinTitle, e.MyTitle), 11f, KkFont.BodyMedium, KkColors.StateDanger, TextAnchor.UpperRight, wrap: true);
                note.style.marginTop = 6f;
                card.Add(note);
            }
            // The winner strip needs both a finished status and a non-null WinnerName; a prize
            // above zero picks the text that also names the coins.
            if (d.Card.Status == TournamentStatus.Finished)
            {
                string winner = d.WinnerName();
                if (winner != null)
                {
                    string receipt = d.PrizeAwarded > 0
                        ? T("tournaments.winner_prize", winner, CompetitionLabels.Coins(d.PrizeAwarded))
                        : T("tournaments.winner", winner);
                    var win = Kk.Solid(KkColors.GlassFillStrong, 14f, KkColors.Gold300, 1f);
                    win.style.marginTop = 10f;
                    win.style.height = 34f;
                    win.style.flexShrink = 0;
                    win.style.paddingLeft = win.style.paddingRight = 12f;
                    // The icon and text order flips for right-to-left languages, so the trophy
                    // stays on the leading side.
                    win.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
                    win.style.alignItems = Align.Center;
                    win.Add(KkUi.Icon("trophy", 18f));
                    win.Add(KkUi.Gap(8f, 0f));
                    Label ln = CompUi.Line(receipt, 12f, KkFont.BodyBold, KkColors.Gold300, 34f, TextAnchor.MiddleCenter);
                    ln.style.flexGrow = 1;
                    win.Add(ln);
                    card.Add(win);
                    if (animate) KkMotion.Pop(win);
                }
            }
            // The actions sit outside the scroll, below it, so they stay visible however long the
            // settings are.
            VisualElement actions = Actions();
            _left.Add(actions);
            if (animate)
            {
                KkMotion.Rise(card, 0.06f, 18f);
                int i = 0;
                // Buttons pop in staggered by 0.06 s: the third child starts at 0.22 + 0.06 × 2 =
                // 0.34 s.
                foreach (VisualElement child in actions.Children()) KkMotion.PopButton(child, 0.22f + 0.06f * i++);
            }
        }

        /// <summary>
        /// Builds the box named "actions", which Act later finds by that name to shake; each call
        /// rebuilds it from _d, _problem and _busy.
        /// </summary>
        private VisualElement Actions()
        {
            TournamentDetail d = _d;
            CompetitionMe me = d.Me;
            var box = Kk.Box("actions");
            box.style.flexShrink = 0;
            // A failure from the last action goes first, above every button.
            if (_problem != null)
            {
                var why = Kk.Text(CompetitionLabels.TournamentProblem(d, _problem), 11f, KkFont.BodyMedium, KkColors.StateDanger, TextAnchor.MiddleCenter, wrap: true);
                why.style.marginBottom = 6f;
                box.Add(why);
            }
            CompetitionTable table = me.MyTable;
            // Play needs my table to be playing with a match id; this info gets a null gateway,
            // unlike the watch sheet.
            if (table != null && table.Status == TableStatus.Playing && table.MatchId != null)
                box.Add(Button(T("tournaments.play"), ButtonStyle.Primary, 44f,
                    () => CompetitionPlay.Enter(table.MatchId, table.RoomId,
                        new CompetitionTableInfo(_id, d.Card.Format == TournamentFormat.League, null))));
            if (d.WatchOffered)
            {
                // The watch button's label includes the live table count only when at least one is
                // live.
                int live = d.LiveTables().Count;
                KkButton watch = Button(live > 0 ? T("comp_watch.live_button_n", live) : T("comp_watch.live_button"), ButtonStyle.Secondary, 38f,
                    () => Router.Open(new LiveMatchesSheet(new CompetitionTableInfo(_id, d.Card.Format == TournamentFormat.League, _g))));
                watch.style.marginTop = 6f;
                box.Add(watch);
            }
            if (me.CanJoin)
                box.Add(Button(T("tournaments.join"), ButtonStyle.Primary, 44f, () => Act(() => _g.Join(_id))));
            if (d.ShowsStart)
            {
                KkButton start = Button(T("tournaments.start"), ButtonStyle.Secondary, 42f, () => Act(() => _g.Start(_id)));
                start.style.marginTop = 6f;
                // Start is shown whenever ShowsStart holds, but it is enabled only when the player
                // may start and no call is in flight.
                start.Enabled = me.CanStart && !_busy;
                box.Add(start);
                // When starting is allowed the blocker is passed as None; a null reason adds no
                // line.
                string reason = CompetitionLabels.StartReason(me.CanStart ? StartBlocker.None : me.StartBlocker, d.Card.Joined,
                                                              d.Card.Capacity, d.MinPlayersToStart,
                                                              d.Card.ScheduleMode == ScheduleMode.Scheduled);
                if (reason != null)
                {
                    Label why = CompUi.Line(reason, 10.5f, KkFont.BodyMedium, KkColors.TextSecondary, 16f, TextAnchor.MiddleCenter, 7f);
                    why.style.marginTop = 3f;
                    box.Add(why);
                }
            }
            if (me.CanLeave || me.CanCancel)
            {
                // With both buttons each gets 146, so 2 × 146 = 292 and SpaceBetween leaves an 8
                // gap inside the 300 form.
                var row = Kk.Box(null);
                row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
                row.style.marginTop = 6f;
                row.style.justifyContent = Justify.SpaceBetween;
                // One button spans the form; two share it.
                float w = me.CanLeave && me.CanCancel ? 146f : 300f;
                if (me.CanLeave)
                    row.Add(Button(T("tournaments.leave"), ButtonStyle.Ghost, 36f, Leave, w));
                if (me.CanCancel)
                    row.Add(Button(T("tournaments.cancel"), ButtonStyle.Ghost, 36f, () => Act(() => _g.Cancel(_id)), w));
                box.Add(row);
            }
            return box;
        }

        /// <summary>
        /// Enabled starts as !_busy, so buttons rebuilt while a call is in flight cannot start a
        /// second one.
        /// </summary>
        private KkButton Button(string text, ButtonStyle style, float h, Action onTap, float w = 300f)
        {
            // Coin cue for the primary buttons, Tap for the rest.
            var b = new KkButton(text, onTap, style, w, h, radius: 14f, fontSize: 14f, font: KkFont.BodyBold,
                cue: style == ButtonStyle.Primary ? Cue.Coins : Cue.UiTap) { Enabled = !_busy };
            if (style == ButtonStyle.Primary) b.style.marginTop = 6f;
            return b;
        }

        /// <summary>
        /// Runs one detail-returning gateway call; the early return on _busy blocks overlapping
        /// taps even if a button was still enabled.
        /// </summary>
        private async void Act(Func<Awaitable<Res<TournamentDetail>>> call)
        {
            if (_busy || _g == null) return;
            SetBusy(true);
            Res<TournamentDetail> r;
            try { r = await call(); }
            catch (Exception e) { Debug.LogWarning("[Tournament] " + e.Message); r = new Res<TournamentDetail>("FAILED"); }
            if (!Alive) return;
            // _busy is cleared directly; the repaint from Show rebuilds every button with Enabled
            // true, so no re-enable pass is needed.
            _busy = false;
            // On success the returned detail replaces _d, so the page reflects the action without
            // another fetch.
            if (r.Ok) { _problem = null; Feedback.Play(Cue.Coins); Show(r.Value); }
            else
            {
                // A missing key still counts as a failure, under "FAILED", so the problem line
                // always appears.
                _problem = r.Key ?? "FAILED";
                Feedback.Play(Cue.InvalidInput);
                // Repainting from the last detail is what shows the new problem line and
                // re-enables the buttons.
                Show(_d);
                // The query runs after the repaint, so it finds the freshly built actions box
                // rather than the removed one.
                KkMotion.Shake(_left.Q("actions"));
                // These two keys also trigger a fresh Load, so the eligibility note and the
                // minimum-title bar are redrawn from current data.
                if (r.Key == "TITLE_TOO_LOW" || r.Key == "TOURNAMENT_MIN_TITLE_LOCKED") Load(true);
            }
        }

        private async void Leave()
        {
            if (_busy || _g == null) return;
            SetBusy(true);
            Res<bool> r;
            try { r = await _g.Leave(_id); }
            catch (Exception e) { Debug.LogWarning("[Tournament] " + e.Message); r = new Res<bool>("FAILED"); }
            if (!Alive) return;
            _busy = false;
            // Leave keeps the same problem rules as Act, but on success it reloads, because its
            // result carries no detail to show; it first repaints from the last detail, so the
            // buttons come back enabled even when that quiet reload fails and keeps the page.
            _problem = r.Ok ? null : (r.Key ?? "FAILED");
            if (r.Ok) { Show(_d); Load(true); } else { Feedback.Play(Cue.InvalidInput); Show(_d); }
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            // Only disables; nothing here enables buttons again, since every finished call
            // repaints and rebuilds them.
            if (busy) _left.Query<KkButton>().ForEach(b => b.Enabled = false); // the actions live in the left form
        }

        // ── right: invite + standings ───────────────────────────────────────────────────────────
        private void PaintRight(bool animate)
        {
            // gap counts the cards already added, so only a card that follows another gets the 8px
            // top margin; the cards rise at 0.1, 0.16 and 0.2 s.
            KkMotion.StopTree(_right);
            _right.Clear();
            TournamentDetail d = _d;
            int gap = 0;
            // The invite card appears only while the tournament is taking players.
            if (d.TakingPlayers)
            {
                VisualElement bar = InviteBar(d);
                _right.Add(bar);
                if (animate) KkMotion.Rise(bar, 0.1f, 18f);
                gap++;
            }
            if (d.Me.CanEditMinTitle)
            {
                VisualElement bar = CompUi.MinTitleBar(d.Card.MinTitle, _busy, t => Act(() => _g.SetMinTitle(_id, t)), RightW);
                // Picking a title runs through Act, so it shares the busy guard, the problem line
                // and the reload on title errors.
                bar.style.marginTop = gap > 0 ? 8 : 0;
                _right.Add(bar);
                if (animate) KkMotion.Rise(bar, 0.16f, 18f);
                gap++;
            }
            VisualElement card = Standings(d, animate);
            card.style.marginTop = gap > 0 ? 8 : 0;
            _right.Add(card);
            if (animate) KkMotion.Rise(card, 0.2f, 18f);
        }

        // The invite card: the code row with its heading, the seats left, and the Share / Invite actions.
        private VisualElement InviteBar(TournamentDetail d)
        {
            // Builds a fixed 116px card; the code row and the seats line sit at the top, and the
            // Share and Invite pills sit at the bottom.
            TournamentCard c = d.Card;
            var card = KkUi.Glass(16f);
            card.style.height = 116f;
            card.style.width = RightW;
            card.style.flexShrink = 0;
            card.style.paddingLeft = 10f;
            card.style.paddingRight = 12f;
            card.style.paddingTop = 8f;
            card.style.paddingBottom = 10f;

            var codeRow = KkUi.Row(0f, Align.Center);
            codeRow.style.height = 30f;
            codeRow.Add(CopyButton(c.Code));
            codeRow.Add(KkUi.Gap(8f, 0f));
            Label code = Kk.Text(c.Code, 18, KkFont.Mono, KkColors.Gold300, TextAnchor.MiddleCenter);
            // The code is forced left-to-right, so its characters keep their order in
            // right-to-left languages.
            code.languageDirection = LanguageDirection.LTR;
            code.style.letterSpacing = 2f;
            codeRow.Add(code);
            codeRow.Add(KkUi.Gap(6f, 0f));
            codeRow.Add(Kk.Text(T("tournaments.code_label"), 11, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.MiddleRight));
            codeRow.Add(KkUi.Gap(10f, 0f));
            // Inviting hosts with at most one player joined get the new-tournament heading, other
            // inviters the invite heading, and everyone else the share heading.
            Label head = CompUi.Line(d.CanInvite ? (d.Me.IsHost && c.Joined <= 1 ? T("tournaments.invite_heading_new") : T("tournaments.invite_heading"))
                                                 : T("tournaments.share_heading"),
                14f, KkFont.BodyBold, KkColors.TextPrimary, 30f, TextAnchor.MiddleRight, 7f);
            head.style.flexGrow = 1;
            head.style.flexShrink = 1;
            codeRow.Add(head);
            card.Add(codeRow);
            // The seats line gets joined, capacity and the difference: 3 joined of 8 gives 5 seats
            // left.
            Label seats = CompUi.Line(T("tournaments.seats_left", c.Joined, c.Capacity, c.Capacity - c.Joined),
                11f, KkFont.BodyMedium, KkColors.Gold300, 18f, TextAnchor.MiddleRight, 7f);
            card.Add(seats);

            // Filler pushes the actions to the bottom while the content stays at the top.
            var spacer = Kk.Box(null);
            spacer.style.flexGrow = 1;
            card.Add(spacer);

            var acts = KkUi.Row(0f, Align.Center);
            acts.style.height = 40f;
            acts.style.justifyContent = Justify.SpaceBetween;
            // The card's inner width is 440 − 10 − 12 = 418, so one pill takes 418 and two pills
            // of 205 leave an 8 gap.
            bool twin = d.CanInvite && _g != null;          // two actions → each takes half the width
            float pillW = twin ? 205f : 418f;
            VisualElement leftPill = CompUi.Pill(T("tournaments.share"), "share", false, () => CompetitionShare.Share(Root, CompetitionLabels.ShareText(c)), maxWidth: pillW);
            leftPill.style.width = pillW;
            acts.Add(leftPill);
            if (twin)
            {
                VisualElement rightPill = CompUi.Pill(T("tournaments.invite"), "user", true, OpenInvite, maxWidth: pillW);
                rightPill.style.width = pillW;
                acts.Add(rightPill);
            }
            card.Add(acts);
            return card;
        }

        private static KkButton CopyButton(string code) => CompUi.CopyButton(code, "tournaments.copy", "tournaments.copied");

        // The host's friend picker (InviteFriendsSheet, shared with the lobby).
        private void OpenInvite()
        {
            // The gateway and id are copied into locals, so the sheet's callbacks hold fixed
            // values; the sheet sends its picked previews to Invite.
            ICompetitionsGateway g = _g;
            string id = _id;
            Router.Open(new InviteFriendsSheet(g, "tournaments.invite_title", previews => g.Invite(id, previews),
                (sheet, failed) => NoFriends(sheet, failed)));
        }

        // The picker's empty state, drawn where the rows go: Add friends closes the picker and opens the friends page.
        private VisualElement NoFriends(InviteFriendsSheet sheet, bool failed)
        {
            // Built by the picker when it has no rows; failed chooses the failure hint over the
            // plain no-friends hint.
            var empty = Kk.Box("no-friends");
            empty.style.height = 220f;
            empty.style.alignItems = Align.Center;
            empty.style.justifyContent = Justify.Center;
            Label hint = Kk.Text(T(failed ? "tournaments.no_friends_failed" : "tournaments.no_friends"),
                                 13f, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.MiddleCenter, wrap: true);
            hint.style.maxWidth = 360f;
            empty.Add(hint);
            var row = Kk.Box(null);
            row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            row.style.marginTop = 16f;
            // Add friends closes the picker before invoking OpenFriends, and does nothing more if
            // no handler is set.
            row.Add(CompUi.Pill(T("tournaments.add_friends"), null, false,
                                () => { sheet.Close(false); TournamentsRoutes.OpenFriends?.Invoke(); }, fontSize: 14f));
            row.Add(KkUi.Gap(10f, 0f));
            // The Share pill needs a loaded card, so before any detail arrives only Add friends is
            // offered.
            TournamentCard c = _d != null ? _d.Card : null;
            if (c != null)
                row.Add(CompUi.Pill(T("tournaments.share"), null, true, () => CompetitionShare.Share(Root, CompetitionLabels.ShareText(c)), fontSize: 14f));
            empty.Add(row);
            return empty;
        }

        // The standings fill the card's height; KkScroll stacks the rows and scrolls a long field.
        private VisualElement Standings(TournamentDetail d, bool animate)
        {
            // The card fills whatever height the invite and minimum-title cards leave; with no
            // entries it shows a message instead of a list.
            var card = KkUi.Glass(16f);
            card.style.flexGrow = 1;
            card.style.width = RightW;
            card.style.paddingLeft = 10f;
            card.style.paddingRight = 10f;
            card.style.paddingTop = 8f;
            card.style.paddingBottom = 8f;
            List<TournamentEntry> rows = d.Standings();
            if (rows.Count == 0)
            {
                Label empty = CompUi.Message(T("tournaments.no_entries"), 12f);
                empty.style.flexGrow = 1;
                card.Add(empty);
                return card;
            }
            KkScroll list = new KkScroll();
            list.style.flexGrow = 1;
            card.Add(list);
            // The current user's id marks their own row with a tint and rounded corners.
            string me = Competitions.UserIdFor(_g);
            for (int i = 0; i < rows.Count; i++)
            {
                TournamentEntry e = rows[i];
                var row = KkUi.Row(0f, Align.Center);
                // A 32px row, divider on all but the last row.
                row.style.height = 32f;
                row.style.flexShrink = 0;
                // Every row but the last gets a 1px divider, so the list never ends in a loose
                // line.
                row.style.borderBottomWidth = i < rows.Count - 1 ? 1 : 0;
                row.style.borderBottomColor = KkColors.GlassStroke;
                if (e.Person.UserId == me)
                {
                    row.style.backgroundColor = KkColors.GlassFill; // the quiet tint — "your row", without loudness
                    Kk.Radius(row, 8f);
                }
                // Ranks share a gold column; an eliminated player gets a red ✕.
                Label rk = Kk.Text((e.Place ?? i + 1).ToString(), 12, KkFont.BodyBold, KkColors.Gold300, TextAnchor.MiddleRight);
                rk.style.width = 24f;          // digits stay put whatever the glyph widths
                rk.languageDirection = LanguageDirection.LTR;
                row.Add(rk);
                if (e.EliminatedAtStage != null)
                {
                    Label cut = Kk.Text("✕", 11, KkFont.BodyMedium, KkColors.StateDanger, TextAnchor.MiddleRight);
                    cut.style.marginLeft = cut.style.marginRight = 6f;
                    row.Add(cut);
                }
                Label name = CompUi.Line(e.Person.Name, 13, KkFont.BodyMedium, e.EliminatedAtStage != null ? KkColors.TextSecondary : KkColors.TextPrimary,
                                         32f, TextAnchor.MiddleRight, 7f);
                name.style.flexGrow = 1;
                name.style.flexShrink = 1;
                row.Add(name);
                row.Add(KkUi.Gap(10f, 0f));
                row.Add(Kk.Text(e.Wins.ToString(), 11, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.MiddleRight));
                row.Add(KkUi.Gap(4f, 0f));
                row.Add(Kk.Text(T("tournaments.wins_short"), 10, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleRight));
                row.Add(KkUi.Gap(10f, 0f));
                Label total = Kk.Text(e.Total.ToString(), 13, KkFont.BodyBold, KkColors.TextPrimary, TextAnchor.MiddleRight);
                total.style.minWidth = 30f;
                total.languageDirection = LanguageDirection.LTR;
                row.Add(total);
                // Totals count up from 0 over 0.8 s, each row starting 0.04 s after the one above.
                if (animate) KkMotion.CountUp(total, 0, e.Total, 0.8f, v => v.ToString(), 0.3f + 0.04f * i);
                list.Add(row);
                // The row entrance delay stops growing after the ninth row: index 12 waits 0.24 +
                // 0.04 × 8 = 0.56 s.
                if (animate) KkMotion.Enter(row, 0.24f + 0.04f * Mathf.Min(i, 8), 10f);
            }
            return card;
        }
    }
}
