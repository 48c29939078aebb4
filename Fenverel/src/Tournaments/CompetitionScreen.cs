/*
 * Drives one competition page from first fetch to every action the viewer can take. Build lays out
 * a left column, a right column and a loading message over both. OnEnter calls Load, which fetches
 * the detail from the gateway and either replaces this screen with another route or calls Show.
 * Show stores the detail in _d and its Competition part in _c, which every painter reads, and repaints
 * both columns: the left holds status lines and action buttons, the right a tab strip and the
 * chosen tab's body. Taps go through Act, Do or ImPresent, which share the _busy flag so that one
 * gateway call runs at a time, keep any error key in _problem, and repaint or reload.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Tournaments
{
    /// <summary>The competition screen (§§18, 20; §2.6).
    /// The minimal rewrite of TournamentScreen's left and right panels: the
    /// left panel gains the liga/mean format chips and the official stamp;
    /// the right panel gains the 4-tab strip, where bracket and table
    /// replace the "draw" tab; the bottom bar gains Play, the live-game
    /// strips and Start; host-only seat and partner editing; the empty-state
    /// rules. The header, the mirrored two-column layout, the overlay and the
    /// confirmation are the family's (§18.7, §18.9). A table of
    /// groups and knockout falls through to the legacy screen, which fetched
    /// it first (§13.1).</summary>
    public sealed class CompetitionScreen : ShellScreen
    {
        /// <summary>A development hook that opens one flow once the page has
        /// loaded - the tap-driven check's way in (CONV:Unity.Test-matrix
        /// "every public UI and Setting control" needs each sheet, and no
        /// deep-link entry exists). None is production behaviour.</summary>
        public enum DevOpen
        {
            /// <summary>
            /// The default value; OpenDev does nothing for it.
            /// </summary>
            None,
            /// <summary>The join and rules sheet.</summary>
            Rules,
            /// <summary>The join flow: the rules sheet, then joining.</summary>
            Join,
            /// <summary>The partner choice sheet (§13.4).</summary>
            Partner,
            /// <summary>The host's partner-team editor (§13.4).</summary>
            HostPartners,
            /// <summary>The leave confirmation, before start.</summary>
            Leave,
            /// <summary>The leave confirmation, which withdraws (§24.4).</summary>
            Withdraw,
            /// <summary>The host invite sheet (§25.4).</summary>
            Invite,
            /// <summary>The watcher invite sheet (§25.4).</summary>
            WatchInvite,
            /// <summary>The live games sheet (§13.8).</summary>
            Live,
            /// <summary>A faked turn notice of this competition's own table,
            /// delivered to the overlay (§25.6).</summary>
            Notice,
        }

        /// <summary>
        /// Left column width; full-width action buttons use it too, while two small buttons sharing
        /// a row take 146 each instead.
        /// </summary>
        const float LeftW = 300f;
        /// <summary>
        /// Right column width; tab widths come from it, capped at 96 each, so 5 tabs get min(96,
        /// 444 / 5) = 88.8 each.
        /// </summary>
        const float RightW = 444f;
        /// <summary>
        /// Both columns share this height and the Top offset, and the loading message covers the
        /// same band across both columns.
        /// </summary>
        const float BodyH = 316f;
        const float Top = 62f;

        /// <summary>
        /// May be null: Load then shows the unreachable message, and Act, Do and ImPresent return
        /// at once.
        /// </summary>
        readonly ICompetitionsGateway _g;
        readonly string _id;
        /// <summary>
        /// The viewer's user id, resolved once from the gateway at construction; labels use it to
        /// mark the viewer, and it finds the viewer's entry and partner.
        /// </summary>
        readonly string _me;
        /// <summary>
        /// Chooses the header title key before anything has loaded; after a load, _c.IsLeague
        /// decides every league-or-knockout choice instead.
        /// </summary>
        readonly bool _leagueHint;
        /// <summary>A development hook (§2.6): open a flow once the page has
        /// loaded. <see cref="DevOpen.None"/> is production behaviour.</summary>
        readonly DevOpen _open;
        /// <summary>
        /// _d is the full detail from the last successful fetch or action and _c its Competition part; both
        /// stay null until the first Show, and every painter assumes they are set.
        /// </summary>
        TournamentDetail _d;
        CompetitionDetail _c;
        KkHeader _header;
        VisualElement _left;
        VisualElement _right;
        /// <summary>
        /// Shows loading or unreachable text until the first Show hides it; a later failed load
        /// leaves the painted page as it is.
        /// </summary>
        Label _message;
        /// <summary>
        /// Exists only while the viewer's table is waiting to be played; PaintLeft drops it,
        /// RunningLines may create a new one, and Tick writes its text.
        /// </summary>
        Label _countdown;
        /// <summary>
        /// Key of the selected right-hand tab; it survives repaints and falls back to the first tab
        /// when the current tab list no longer contains it.
        /// </summary>
        string _tab;
        /// <summary>
        /// Set while a gateway call from Act, Do or ImPresent is pending; buttons built in that
        /// time start disabled, and new calls are ignored.
        /// </summary>
        bool _busy;
        /// <summary>
        /// Error key from the last failed action; it shows above the action buttons until a later
        /// success clears it.
        /// </summary>
        string _problem;
        /// <summary>Whether the page has been shown once - only the first
        /// show animates entries, so a refreshed page does not replay them.
        /// </summary>
        bool _shown;
        /// <summary>
        /// User id of the player whose seat the host is editing; a tap on a registration row sets
        /// it, and TableBar reads it.
        /// </summary>
        string _assignFor;
        /// <summary>
        /// Live subscriptions created in Build; OnDispose releases both.
        /// </summary>
        IDisposable _watch;
        IDisposable _presence;
        /// <summary>
        /// Handed unchanged to the bracket view.
        /// </summary>
        readonly int _stage;
        /// <summary>
        /// The last second count written to _countdown; int.MinValue matches no real count, so the
        /// next Tick always writes.
        /// </summary>
        int _shownSeconds = int.MinValue;

        public CompetitionScreen(string id, ICompetitionsGateway gateway,
            bool league, DevOpen open = DevOpen.None, string tab = null,
            int stage = 0)
        {
            _stage = stage;
            _id = id;
            _g = gateway;
            _leagueHint = league;
            _open = open;
            _tab = tab;
            // Resolved here, so the viewer's id stays fixed for the screen's life.
            _me = Competitions.UserIdFor(gateway);
        }

        /// <summary>Whether this viewer is registered (§25.6) - the presence
        /// wire runs only then, so a watcher opens nothing.</summary>
        bool Registered()
        {
            // Before the first load _c is null, which counts as not registered; so do a finished
            // or cancelled page and one the viewer has not joined.
            var c = _c;
            if (c == null || !c.MeBase.Joined || c.Finished || c.Cancelled)
            {
                return false;
            }
            // A joined viewer still counts as not registered when excluded, withdrawn or not
            // seated.
            var s = c.Me.Status;
            return s != EntryStatus.Excluded && s != EntryStatus.Withdrawn
                && s != EntryStatus.NotSeated;
        }

        public override void Build()
        {
            // The header starts with a generic title; Show replaces it with the competition's
            // name.
            _header = Header(_leagueHint ? "leagues.title" : "tournaments.title");
            _left = Kk.Box("left");
            KkUi.Place(_left, 44f, Top, LeftW, BodyH, 844f);
            _left.style.flexDirection = FlexDirection.Column;
            Root.Add(_left);
            _right = Kk.Box("right");
            KkUi.Place(_right, 356f, Top, RightW, BodyH, 844f);
            _right.style.flexDirection = FlexDirection.Column;
            Root.Add(_right);
            // The message covers both columns until the first Show hides it.
            _message = CompUi.Message(T("tournaments.loading"), 13f);
            KkUi.Place(_message, 44f, Top, 756f, BodyH, 844f);
            Root.Add(_message);
            // The live wire for a running page outlives the HTTP overlay
            // (§24.6) - it only reloads, so no route goes with it.
            if (Competitions.IsLive(_g))
            {
                // The callback reloads quietly, so a failed fetch keeps the painted page.
                _watch = CompetitionWatch.Watch(_id, () => Load(true));
            }
            // The presence wire (§25.6) - "I am here" is a register fact,
            // and the overlay's only mount point is a live page.
            _presence = CompetitionPresence.Track(_id, _g, Registered);
        }

        protected override void OnDispose()
        {
            // _watch stays null unless the gateway was live at Build, hence the null checks.
            _watch?.Dispose();
            _presence?.Dispose();
        }

        public override void OnEnter()
        {
            // The header enters at once and the loading message fades in before the first fetch
            // starts.
            EnterHeader(0f);
            KkMotion.Opacity(_message, 0f, 1f, 0.24f, 0.10f);
            Load(false);
        }

        public override void OnReconnected()
        {
            // A reconnect refetches the page so that it catches up with the server state.
            Load(true);
        }

        public override void Tick(float dt)
        {
            // Nothing to update until a page is shown and the viewer's table is waiting.
            if (_c == null || _countdown == null)
            {
                return;
            }
            // Seconds until the viewer's next table is ready, measured against the current UTC
            // time.
            var s = _c.SecondsTo(_c.MyNextReadyUtc, DateTime.UtcNow);
            // Tick runs every frame, so the label is rewritten only when the whole-second count
            // changes.
            if (s == _shownSeconds)
            {
                return;
            }
            _shownSeconds = s;
            // A positive count becomes a clock through CompLabels.Clock, for example 75 seconds
            // inside next_in; zero or below shows the "now" text.
            _countdown.text = s > 0
                ? T("r22comp.run.next_in", CompLabels.Clock(s))
                : T("r22comp.run.next_now");
        }

        async void Load(bool quiet)
        {
            // Without a gateway there is nothing to fetch.
            if (_g == null)
            {
                _message.text = T("tournaments.unreachable");
                return;
            }
            Res<TournamentDetail> r;
            // A thrown exception is logged and turned into a failed result with key FAILED, so a
            // single path handles both kinds of failure.
            try { r = await _g.Detail(_id); }
            catch (Exception e) { Debug.LogWarning("[Competition] " + e.Message); r = new Res<TournamentDetail>("FAILED"); }
            // The screen may have closed while the fetch was awaited; in that case its elements
            // are left alone.
            if (!Alive)
            {
                return;
            }
            if (!r.Ok)
            {
                // A failed fetch shows the unreachable message only while nothing has been
                // painted; later failures keep the last page.
                if (_c == null)
                {
                    _message.text = T("tournaments.unreachable");
                }
                return;
            }
            // A detail with no known Competition part goes to a route picked by its card's format, league
            // or tournament, which replaces this screen.
            if (r.Value.Competition == null || !r.Value.Competition.Known)
            {
                // Rung 0 or a groups-and-knockout table: the legacy screen, which fetched the page
                // first (§13.1, §16.3).
                Router.Replace(r.Value.Card.Format == TournamentFormat.League
                    ? LeaguesRoutes.Legacy(_id, _g)
                    : TournamentsRoutes.Legacy(_id, _g));
                return;
            }
            // Registration is read before and after Show, because Show swaps in a new _c.
            var wasIn = Registered();
            Show(r.Value);
            // Becoming registered starts this viewer's "here" fact (§25.6) -
            // the page reads as opening once, however the page opened.
            if (!wasIn && Registered())
            {
                // Presence is reported only on the change from unregistered to registered, so
                // repeated reloads of a registered viewer send nothing more.
                CompetitionPresence.Now(_id);
            }
        }

        void Show(TournamentDetail d)
        {
            // Both fields are set before anything paints, since every painter reads them.
            _d = d;
            _c = d.Competition;
            // Records this id's name with CompetitionNotices on every show.
            CompetitionNotices.Remember(_id, _c.Name);
            // first is true only on this screen's first Show; it gates the entry animations and
            // the development hook.
            var first = !_shown;
            _shown = true;
            Kk.Show(_message, false);
            // The title is rewritten only when the name differs, so a refresh with the same name
            // leaves it alone.
            if (_header.Title.text != _c.Name)
            {
                _header.Title.text = _c.Name;
                if (first)
                {
                    KkMotion.Enter(_header.Title, 0f, 8f, 0.24f);
                }
            }

            var tabs = Tabs();
            // The tab list depends on state, so the choice is checked again: when an open page
            // starts running, "reg" drops out and the first tab, "table" or "bracket", is
            // selected.
            if (_tab == null || !tabs.Contains(_tab))
            {
                _tab = tabs[0];
            }
            // The left column is painted first, and PaintLeft resets the countdown state.
            PaintLeft(first);
            PaintRight(first);
            if (first)
            {
                // Runs after both columns are painted, so any sheet it opens reads a bound page.
                OpenDev();
            }
        }

        /// <summary>Development hooks (§2.6) - once per page, once the page
        /// is on screen and bound.</summary>
        void OpenDev()
        {
            // Each case calls the same method a tap would, so the flow it opens is the regular
            // one.
            switch (_open)
            {
                case DevOpen.Rules: Router.Open(new CompRulesSheet(_c, null)); break;
                case DevOpen.Join: Join(); break;
                case DevOpen.Partner: ChoosePartner(); break;
                case DevOpen.HostPartners: HostPartners(); break;
                case DevOpen.Leave: Leave(); break;
                case DevOpen.Withdraw: Withdraw(); break;
                case DevOpen.Invite: OpenInvite(); break;
                case DevOpen.WatchInvite: InviteWatcher(); break;
                case DevOpen.Live: Router.Open(new LiveMatchesSheet(Info())); break;
                case DevOpen.Notice:
                    // Builds a notice for the viewer's own table as if the live wire had sent it;
                    // TableId is null when the viewer has no table.
                    CompetitionWatch.Deliver(new CompetitionNotice
                    {
                        TournamentId = _id,
                        Kind = "nextReady",
                        TableId = _c.MeBase.MyTable?.Id,
                        ReadyAtUtc = _c.MyNextReadyUtc,
                    });
                    break;
            }
        }

        /// <summary>The loaded page as the live sheets, overlay and hide
        /// checks read it (§13.8, §25.6).</summary>
        CompetitionTableInfo Info()
        {
            // A new snapshot on every call, holding the id, league flag, gateway and game of the
            // current page.
            return new CompetitionTableInfo(_id, _c.IsLeague, _g)
            {
                Game = _c.Shape.Game,
            };
        }

        List<string> Tabs()
        {
            // Order matters, because the first entry is the fallback tab: an open page starts with
            // "start" for the host, then registration, and "partners" only for pair formats.
            var c = _c;
            var l = new List<string>();
            if (c.Open)
            {
                if (c.MeBase.IsHost)
                {
                    l.Add("start");
                }
                l.Add("reg");
                if (c.Shape.Pairs)
                {
                    l.Add("partners");
                }
                l.Add("rules");
                l.Add("settings");
                return l;
            }
            // A cancelled page shows results but no bracket or table.
            if (c.Cancelled)
            {
                l.Add("results");
                l.Add("rules");
                l.Add("settings");
                return l;
            }
            // A running or finished page starts with its standings, "table" for leagues and
            // "bracket" otherwise; a finished knockout, for example, lists bracket, results,
            // rules, settings.
            l.Add(c.IsLeague ? "table" : "bracket");
            if (c.Finished)
            {
                l.Add("results");
            }
            l.Add("rules");
            l.Add("settings");
            return l;
        }

        void PaintLeft(bool animate)
        {
            // Running animations are stopped before the elements they drive are removed.
            KkMotion.StopTree(_left);
            _left.Clear();
            // The old countdown goes with the cleared tree, and _shownSeconds is reset so that the
            // next Tick writes the new label.
            _countdown = null;
            _shownSeconds = int.MinValue;
            var c = _c;
            var scroll = new KkScroll();
            scroll.style.flexGrow = 1f;
            scroll.style.flexShrink = 1f;
            _left.Add(scroll);
            // The status card sits inside the scroll, while the action buttons stay fixed below
            // it.
            var card = KkUi.Glass(16f, null);
            card.style.paddingLeft = 12f;
            card.style.paddingRight = 12f;
            card.style.paddingTop = 8f;
            card.style.paddingBottom = 8f;
            card.style.flexShrink = 0f;
            scroll.Add(card);
            // Three chips for play mode, format and state; the row wraps when they overflow.
            var chips = CompViews.Row(24f);
            chips.style.flexWrap = Wrap.Wrap;
            chips.Add(CompUi.Badge(CompLabels.Mode(c.Shape), KkColors.Gold300,
                null, null, 10f));
            chips.Add(KkUi.Gap(6f, 0f));
            chips.Add(CompUi.Badge(CompLabels.Format(c.Format), KkColors.TextPrimary,
                null, null, 10f));
            chips.Add(KkUi.Gap(6f, 0f));
            chips.Add(CompViews.StateChip(StateText(c), CompUi.StatusColor(c.Status), 20f));
            card.Add(chips);
            // An official competition adds a badge and an organiser line naming the app.
            if (c.Official)
            {
                var row = CompViews.Row(24f);
                row.style.marginTop = 4f;
                var badge = CompUi.Badge(T("leagues.badge_official"), KkColors.Gold300,
                    null, null, 10f);
                badge.name = "official-badge";
                row.Add(badge);
                row.Add(KkUi.Gap(8f, 0f));
                // §C10: an official League names its organiser, the app.
                var organiser = Kk.Text(
                    T("r1203.official.organiser_line", T("leagues.organiser_app")),
                    11f, KkFont.BodyBold, KkColors.Gold300);
                organiser.name = "organiser";
                organiser.style.height = 18f;
                organiser.style.flexShrink = 1f;
                Kk.Fit(organiser, 7f);
                row.Add(organiser);
                card.Add(row);
            }

            // With stakes off the prize text comes from its own label, otherwise prize and fee are
            // shown together; a null result adds no prize line.
            var prize = StoreEconomy.NoStakes
                ? CompLabels.PrizeTextNoStakes(c)
                : T("r22comp.left.money", CompLabels.PrizeText(c), CompLabels.Fee(c.EntryFee));
            if (prize != null)
            {
                var prizeLine = Kk.Text(prize, 11f, KkFont.BodyBold,
                    KkColors.TextSecondary);
                prizeLine.name = "prize-line";
                prizeLine.style.height = 18f;
                prizeLine.style.marginTop = 4f;
                Kk.Fit(prizeLine, 7f);
                card.Add(prizeLine);
            }
            // The counts line is built in every state but added only while registration is open.
            var counts = Kk.Text(CompLabels.Counts(c.Shape), 11f,
                KkFont.BodyBold, KkColors.TextSecondary);
            counts.style.height = 18f;
            Kk.Fit(counts, 7f);
            if (c.Open)
            {
                card.Add(counts);
            }
            // A null status text means no status line.
            var my = CompLabels.MyStatus(c, _me);
            if (my != null)
            {
                // An excluded, withdrawn or not-seated entry, and a "waiting" role, colour the
                // line as a warning.
                var warn = c.Me.Status == EntryStatus.Excluded
                    || c.Me.Status == EntryStatus.Withdrawn
                    || c.Me.Status == EntryStatus.NotSeated;
                var myl = Kk.Text(my, 12.5f, KkFont.BodyHeavy,
                    warn ? KkColors.StateWarning
                        : c.Me.Role == "waiting" ? KkColors.StateWarning : KkColors.TextPrimary,
                    TextAnchor.MiddleRight, true);
                myl.style.marginTop = 6f;
                myl.name = "my-status";
                card.Add(myl);
            }
            // The presence row appears only to joined viewers of an open page.
            if (c.Open && c.MeBase.Joined)
            {
                card.Add(PresenceRow());
            }
            // The pay warning stays hidden when stakes are off, even if the page sets it.
            if (c.PayWarning && !StoreEconomy.NoStakes)
            {
                var warn = Kk.Text(T("r22comp.reg.cant_pay", CompLabels.Coins(c.EntryFee)),
                    11f, KkFont.BodyBold, KkColors.StateDanger, TextAnchor.MiddleRight, true);
                warn.style.marginTop = 4f;
                warn.name = "pay-warning";
                card.Add(warn);
            }
            // The partner line appears only to joined viewers of an open pair format.
            if (c.Open && c.Shape.Pairs && c.MeBase.Joined)
            {
                card.Add(PartnerLine());
            }
            if (c.Running)
            {
                RunningLines(card);
            }
            if (c.Finished)
            {
                FinishedLines(card);
            }
            if (c.Cancelled)
            {
                var reason = Kk.Text(CompLabels.CancelText(c.CancelReason), 11.5f,
                    KkFont.BodyBold, KkColors.StateDanger, TextAnchor.MiddleRight, true);
                reason.style.marginTop = 6f;
                card.Add(reason);
            }
            // A refusal reason is shown as text; the join button itself is not disabled by it.
            var refusal = Refusal();
            if (refusal != null)
            {
                var why = Kk.Text(refusal, 11f, KkFont.BodyBold, KkColors.StateDanger,
                    TextAnchor.MiddleRight, true);
                why.style.marginTop = 6f;
                card.Add(why);
            }
            // The action column goes below the scroll, outside it, so it stays in view.
            var actions = Actions();
            _left.Add(actions);
            // On first paint the card rises, and each button pops in 0.06 s after the one before
            // it, from 0.22 s; the third starts at 0.34 s.
            if (animate)
            {
                KkMotion.Rise(scroll, 0.06f, 18f, 0.34f);
                var i = 0;
                foreach (var action in actions.Children())
                {
                    KkMotion.PopButton(action, 0.22f + 0.06f * i++);
                }
            }
        }

        static string StateText(CompetitionDetail c)
        {
            // An open page reads as scheduled or open depending on its schedule mode; any status
            // other than the three named reads as cancelled.
            switch (c.Status)
            {
                case TournamentStatus.Open: return T(c.ScheduleMode == ScheduleMode.Scheduled
                    ? "r22comp.state.scheduled" : "r22comp.state.open");
                case TournamentStatus.Running: return T("r22comp.state.running");
                case TournamentStatus.Finished: return T("r22comp.state.finished");
                default: return T("r22comp.state.cancelled");
            }
        }

        /// <summary>Why the viewer cannot join - never a block on the button
        /// (§21.2): tap still opens the rules and the tap refuses.</summary>
        string Refusal()
        {
            // Nothing to explain once the viewer has joined or registration has closed.
            if (_c.MeBase.Joined || !_c.Open)
            {
                return null;
            }
            var e = _d.Card.Eligibility;
            // Missing eligibility counts as eligible.
            if (e == null || e.Eligible)
            {
                return null;
            }
            // Any reason not listed falls back to the level text.
            switch (e.Reason)
            {
                case "title":
                    return CompetitionLabels.TitleRefusal(_c.IsLeague, _d.Card.MinTitle, e.MyTitle);
                case "subscription":
                    return T("r22comp.why.vip");
                case "weeklyLimit":
                    return T("leagues.why_weeklyLimit");
                default:
                    return T("r22comp.why.level");
            }
        }

        /// <summary>The "I am here" fact (§25.3): unsaid by default, an
        /// own action like pressing join, never set for a viewer.</summary>
        VisualElement PresenceRow()
        {
            var row = CompViews.Row(30f);
            row.style.marginTop = 6f;
            row.name = "presence";
            // Once the viewer is present, a success chip and note replace the button.
            if (_c.Me.Present)
            {
                row.Add(CompViews.StateChip(T("r22comp.reg.present"), KkColors.StateSuccess, 22f));
                row.Add(KkUi.Gap(8f, 0f));
                var note = Kk.Text(T("r22comp.reg.present_ok"),
                    10f, KkFont.BodyLight, KkColors.TextSecondary,
                    TextAnchor.MiddleRight, false);
                note.style.flexShrink = 1f;
                Kk.Fit(note, 7f);
                row.Add(note);
                return row;
            }
            // Otherwise a button reports presence through ImPresent, next to a hint in the warning
            // colour.
            var button = new KkButton(T("r22comp.reg.i_am_present"), ImPresent,
                ButtonStyle.Secondary, 110f, 28f, 14f, 12f, KkFont.BodyHeavy, Cue.Confirm);
            button.name = "present-button";
            row.Add(button);
            row.Add(KkUi.Gap(8f, 0f));
            var hint = Kk.Text(T("r22comp.reg.present_hint"),
                10f, KkFont.BodyLight, KkColors.StateWarning,
                TextAnchor.MiddleRight, true);
            hint.style.flexGrow = 1f;
            hint.style.flexShrink = 1f;
            row.Add(hint);
            return row;
        }

        async void ImPresent()
        {
            // Shares the _busy guard with Act and Do, so a tap during any pending call is ignored.
            if (_busy || _g == null)
            {
                return;
            }
            // Unlike Act and Do, this path leaves existing buttons enabled; the reload at the end
            // repaints them.
            _busy = true;
            Res<bool> r;
            try { r = await _g.Present(_id); }
            catch (Exception e) { Debug.LogWarning("[Competition] present: " + e.Message); r = new Res<bool>("FAILED"); }
            // Nothing more is done if the screen closed during the await.
            if (!Alive)
            {
                return;
            }
            _busy = false;
            // A failure without a key still stores FAILED, so the problem line appears.
            _problem = r.Ok ? null : r.Key ?? "FAILED";
            Feedback.Play(r.Ok ? Cue.Confirm : Cue.InvalidInput);
            // The page is refetched either way, so the presence row shows the server's answer.
            Load(true);
        }

        VisualElement PartnerLine()
        {
            var c = _c;
            var box = Kk.Box("partner");
            box.style.marginTop = 6f;
            // PartnerOf returns the partner paired with the viewer, if any, and whether the
            // pairing goes both ways.
            var (other, mutual) = c.PartnerOf(_me);
            string text;
            Color color;
            // Cases are tried in order: drawn partners show the draw note; a mutual pair shows
            // success; a one-sided or host-set pairing shows pending or set by host; otherwise an
            // organiser note or "none".
            if (c.Shape.Partner == PartnerMode.Draw)
            {
                text = T("r22comp.partner.draw_note");
                color = KkColors.TextSecondary;
            }
            else if (other != null && mutual)
            {
                text = T("r22comp.partner.mutual", CompLabels.Name(other.Person, _me));
                color = KkColors.StateSuccess;
            }
            else if (other != null)
            {
                text = T(c.Shape.Partner == PartnerMode.Organiser
                    ? "r22comp.partner.set_by_host"
                    : "r22comp.partner.pending", CompLabels.Name(other.Person, _me));
                // A host-set partner is shown in the success colour, a one-sided choice in the
                // warning colour.
                color = c.Shape.Partner == PartnerMode.Organiser
                    ? KkColors.StateSuccess : KkColors.StateWarning;
            }
            else
            {
                text = T(c.Shape.Partner == PartnerMode.Organiser
                    ? "r22comp.partner.organiser_note" : "r22comp.partner.none");
                color = KkColors.TextSecondary;
            }
            var line = Kk.Text(text, 11.5f, KkFont.BodyBold, color,
                TextAnchor.MiddleRight, true);
            box.Add(line);
            // In choice mode every player who asked the viewer adds a line of their own.
            if (c.Shape.Partner == PartnerMode.Choice)
            {
                foreach (var asker in c.AskedBy(_me))
                {
                    box.Add(Kk.Text(T("r22comp.partner.asked", CompLabels.Name(asker.Person)),
                        10.5f, KkFont.BodyLight, KkColors.Gold300,
                        TextAnchor.MiddleRight, true));
                }
            }
            return box;
        }

        void RunningLines(VisualElement card)
        {
            var c = _c;
            // Without a table there is no stage to describe.
            var t = c.MeBase.MyTable;
            if (t == null)
            {
                return;
            }
            // The full table record supplies kind and table number; when it is missing, a league
            // reads as a normal match and a knockout shows table 1.
            var mine = c.TableById(t.Id);
            var line = Kk.Text(c.IsLeague
                    ? (mine != null && mine.Kind == TableKind.Tiebreak
                        ? T("r22comp.run.my_tiebreak")
                        : T("r22comp.run.my_match", t.Stage, c.LeagueMatches))
                    : T("r22comp.run.my_stage",
                        CompLabels.StageName(c.Bracket, t.Stage), mine != null ? mine.TableNo : 1),
                12f, KkFont.BodyHeavy, KkColors.TextPrimary, TextAnchor.MiddleRight, false);
            line.style.marginTop = 6f;
            line.style.height = 20f;
            Kk.Fit(line, 7f);
            card.Add(line);
            // A table in play shows a "playing" note and no countdown.
            if (t.Status == TableStatus.Playing)
            {
                card.Add(Kk.Text(T("r22comp.run.playing"), 11f, KkFont.BodyBold,
                    KkColors.Gold300, TextAnchor.MiddleRight, false));
                return;
            }
            // Otherwise the countdown label starts empty, and the Tick call just after it fills it
            // at once.
            _countdown = Kk.Text(string.Empty, 13f, KkFont.BodyHeavy, KkColors.Gold300,
                TextAnchor.MiddleRight, false);
            _countdown.style.height = 20f;
            _countdown.name = "next-countdown";
            Kk.Fit(_countdown, 7f);
            card.Add(_countdown);
            Tick(0f);
        }

        void FinishedLines(VisualElement card)
        {
            var c = _c;
            // The champion line uses the champions label when there is one, else the winner's
            // name; with neither, no line is added.
            var win = c.EntryOf(c.WinnerUserId);
            var ch = CompLabels.Champions(c.Champions, _me);
            if (ch != null || win != null)
            {
                var line = Kk.Text(T("r22comp.res.champion",
                        ch ?? CompLabels.Name(win.Person, _me)),
                    12.5f, KkFont.BodyHeavy, KkColors.Gold300, TextAnchor.MiddleRight, false);
                line.name = "champion";
                line.style.marginTop = 6f;
                line.style.height = 20f;
                Kk.Fit(line, 7f);
                card.Add(line);
            }
            var me = c.EntryOf(_me);
            // The viewer's share shows only when it is above zero and stakes are on.
            if (me != null && me.PrizeShare.HasValue && me.PrizeShare.Value > 0 && !StoreEconomy.NoStakes)
            {
                card.Add(Kk.Text(T("r22comp.res.my_share", CompLabels.Coins(me.PrizeShare.Value)),
                    11.5f, KkFont.BodyBold, KkColors.StateSuccess, TextAnchor.MiddleRight, false));
            }
            // Returned prize coins show whenever their amount is above zero.
            if (c.PrizeReturned > 0)
            {
                card.Add(Kk.Text(T("r22comp.res.returned", CompLabels.Coins(c.PrizeReturned)),
                    11f, KkFont.BodyBold, KkColors.TextSecondary, TextAnchor.MiddleRight, true));
            }
        }

        VisualElement Actions()
        {
            var c = _c;
            var me = c.MeBase;
            var col = Kk.Box("actions");
            col.style.flexShrink = 0f;
            // A TITLE_TOO_LOW key is turned back into text from the minimum title and the viewer's
            // title; any other key goes to CompLabels.Problem.
            if (_problem != null)
            {
                var problem = Kk.Text(
                    _problem == "TITLE_TOO_LOW"
                        ? CompetitionLabels.TitleRefusal(c.IsLeague, c.MinTitle, _d.Card.Eligibility?.MyTitle)
                        : CompLabels.Problem(_problem),
                    11f, KkFont.BodyBold, KkColors.StateDanger, TextAnchor.MiddleCenter, true);
                problem.style.marginTop = 4f;
                problem.name = "problem";
                col.Add(problem);
            }
            var t = me.MyTable;
            // Play appears only while the viewer's table is playable.
            if (t != null && t.Playable)
            {
                col.Add(Button(T("r22comp.run.play"), ButtonStyle.Primary, 42f,
                    Play, "play"));
            }
            if (me.CanJoin)
            {
                col.Add(Button(T("r22comp.reg.join"), ButtonStyle.Primary, 42f, Join, "join"));
            }
            // The host of an open page always sees Start, disabled until the server allows it or
            // while busy, with any reason below it.
            if (me.IsHost && c.Open)
            {
                var start = Button(T("r22comp.lobby.start"), ButtonStyle.Secondary, 40f, () =>
                    Act(() => _g.Start(_id)), "start");
                start.Enabled = me.CanStart && !_busy;
                col.Add(start);
                var why = StartReason();
                if (why != null)
                {
                    var hint = CompUi.Line(why, 10.5f, KkFont.BodyBold, KkColors.TextSecondary,
                        16f, TextAnchor.MiddleCenter, 7f);
                    hint.style.marginTop = 3f;
                    col.Add(hint);
                }
            }
            // The spectator strip holds a live button, an invite button, or both; two share the
            // row at 146 each, while one alone takes the full width.
            var watching = WatchOffered();
            if (watching || c.Me.CanInviteSpectators && c.Running)
            {
                var spectate = CompViews.Row(36f);
                spectate.style.marginTop = 6f;
                spectate.style.justifyContent = Justify.SpaceBetween;
                var halfSpectate = watching && c.Me.CanInviteSpectators && c.Running
                    ? 146f : LeftW;
                if (watching)
                {
                    // When live tables exist, the button label includes their count.
                    var live = c.LiveTables().Count;
                    spectate.Add(SmallButton(live > 0
                        ? T("comp_watch.live_button_n", live)
                        : T("comp_watch.live_button"), ButtonStyle.Secondary,
                        () => Router.Open(new LiveMatchesSheet(Info())), halfSpectate));
                }
                if (c.Me.CanInviteSpectators && c.Running)
                {
                    spectate.Add(SmallButton(T("r22comp.watch.invite"), ButtonStyle.Secondary,
                        InviteWatcher, halfSpectate));
                }
                col.Add(spectate);
            }
            // Leave applies while the page is open and withdraw otherwise; both use one label, and
            // only one is shown, leave taking precedence.
            var showLeave = me.CanLeave && c.Open;
            var showWithdraw = c.Me.CanWithdraw;
            var showCancel = me.CanCancel && c.Open;
            if (showLeave || showWithdraw || showCancel)
            {
                var row = CompViews.Row(36f);
                row.style.marginTop = 6f;
                row.style.justifyContent = Justify.SpaceBetween;
                // Two buttons, for example leave and cancel, split the row at 146 each; one alone
                // takes LeftW.
                var half = (showLeave || showWithdraw ? 1 : 0) + (showCancel ? 1 : 0) == 2
                    ? 146f : LeftW;
                if (showLeave)
                {
                    row.Add(SmallButton(T("r22comp.leave.button"), ButtonStyle.Danger,
                        Leave, half));
                }
                else if (showWithdraw)
                {
                    row.Add(SmallButton(T("r22comp.leave.button"), ButtonStyle.Danger,
                        Withdraw, half));
                }
                if (showCancel)
                {
                    row.Add(SmallButton(T("r22comp.cancel_competition"), ButtonStyle.Danger,
                        CancelIt, half));
                }
                col.Add(row);
            }
            return col;
        }

        /// <summary>The spectator strip's buttons (§13.8) - the sheet itself
        /// offers the watch and the invite with their routing, so the strip
        /// is only a way to it. The host watches a running page too, and an
        /// invited viewer (§25.4) - the server decides who enters.</summary>
        bool WatchOffered()
        {
            // Running pages only; the strip shows for public pages, for the host and for viewers
            // allowed to watch.
            return _c.Running && (_c.IsPublic || _c.MeBase.IsHost || _c.Me.CanWatch);
        }

        string StartReason()
        {
            var me = _c.MeBase;
            // A scheduled page shows the auto-start reason even when starting is allowed.
            if (_c.ScheduleMode == ScheduleMode.Scheduled)
            {
                // §2.9: a scheduled lobby starts itself at open_at - the
                // host has no start button to explain, only the "when".
                return T("r22comp.lobby.blocker_auto");
            }
            // Otherwise no reason shows when starting is allowed.
            if (me.CanStart)
            {
                return null;
            }
            switch (me.StartBlocker)
            {
                case StartBlocker.Players:
                    // The player count is MinPlayersToStart when positive, else the rules' minimum
                    // real players per table; values of 0 and 2 give 2.
                    return T("r22comp.lobby.blocker_players",
                        _c.MinPlayersToStart > 0 ? _c.MinPlayersToStart : _c.Rules.MinRealPerTable);
                case StartBlocker.NotYet: return T("start_gate.not_yet");
                case StartBlocker.Auto: return T("r22comp.lobby.blocker_auto");
                // Any other blocker shows no reason.
                default: return null;
            }
        }

        KkButton Button(string text, ButtonStyle style, float h, Action onTap, string name)
        {
            // Full-width button: the primary style plays the confirm cue and the others the tap
            // cue, and it starts disabled while busy.
            var b = new KkButton(text, onTap, style, LeftW, h,
                14f, 14f, KkFont.BodyHeavy,
                style == ButtonStyle.Primary ? Cue.Confirm : Cue.UiTap)
            {
                style = { marginTop = 6f },
                Enabled = !_busy,
                name = name,
            };
            return b;
        }

        KkButton SmallButton(string text, ButtonStyle style, Action onTap, float w)
        {
            // Small buttons are 36 high at the given width, for example 146 when two share a row.
            return new KkButton(text, onTap, style, w, 36f,
                14f, 12.5f, KkFont.BodyBold, Cue.UiTap)
            {
                Enabled = !_busy,
            };
        }

        void Join()
        {
            // Join opens the rules sheet and hands it an action that calls the gateway through
            // Act, so a returned detail repaints without a fetch.
            Router.Open(new CompRulesSheet(_c, () =>
                Act(() => _g.Join(_id))));
        }

        void Play()
        {
            // Checked again at tap time, because the button was built from an earlier state.
            var t = _c.MeBase.MyTable;
            if (t == null || !t.Playable)
            {
                return;
            }
            // A league enters with match number, match count, rounds and game; a knockout enters
            // with match, room and the page info.
            if (_c.IsLeague)
            {
                CompetitionPlay.EnterLeague(new LeagueMatchCall
                {
                    LeagueId = _id,
                    MatchId = t.MatchId,
                    RoomId = t.RoomId,
                    Match = t.Stage,
                    Matches = _c.LeagueMatches,
                    Rounds = _c.RoundsPerMatch,
                    Game = _c.Shape.Game,
                });
            }
            else
            {
                CompetitionPlay.Enter(t.MatchId, t.RoomId, Info());
            }
        }

        void Leave()
        {
            // Leave and Withdraw share title and confirm text but differ in body and the flag
            // passed to the sheet; both go through Do, which reloads afterwards.
            Router.Open(new CompConfirmSheet(T("r22comp.leave.title"), T("r22comp.leave.before"),
                T("r22comp.leave.confirm"), false, () => Do(() => _g.Leave(_id))));
        }

        void Withdraw()
        {
            Router.Open(new CompConfirmSheet(T("r22comp.leave.title"), T("r22comp.leave.after"),
                T("r22comp.leave.confirm"), true, () => Do(() => _g.Withdraw(_id))));
        }

        void CancelIt()
        {
            // Cancel goes through Act, so a returned detail repaints directly.
            Router.Open(new CompConfirmSheet(T("r22comp.cancel_title"), T("r22comp.cancel_body"),
                T("r22comp.cancel_confirm"), true, () => Act(() => _g.Cancel(_id))));
        }

        void ChoosePartner()
        {
            // Gateway and id are copied into locals that the sheet's callbacks capture.
            var g = _g;
            var id = _id;
            // The viewer's own choice passes null as the first id to SetPartner, and the last
            // callback reloads the page quietly.
            Router.Open(new CompPartnerSheet(_c, _me,
                p => g.SetPartner(id, null, p),
                () => Load(true)));
        }

        void HostPartners()
        {
            var g = _g;
            var id = _id;
            // The host sheet passes both ids and a fallback to the same SetPartner call, and
            // reloads the same way.
            Router.Open(new CompHostPartnersSheet(_c,
                (a, b, fallback) => g.SetPartner(id, a, b, fallback),
                () => Load(true)));
        }

        void OpenInvite()
        {
            var g = _g;
            var id = _id;
            // The title key depends on league or knockout, and each chosen friend goes through
            // Invite.
            Router.Open(new InviteFriendsSheet(g,
                _c.IsLeague ? "leagues.invite_title" : "tournaments.invite_title",
                f => g.Invite(id, f), null));
        }

        void InviteWatcher()
        {
            var g = _g;
            var id = _id;
            // Same sheet as the player invite, with its own title and the InviteSpectator call.
            Router.Open(new InviteFriendsSheet(g, "r22comp.watch.invite_title",
                f => g.InviteSpectator(id, f), null));
        }

        async void Act(Func<Awaitable<Res<TournamentDetail>>> call)
        {
            // One call at a time: while Act, Do or ImPresent is pending, this does nothing.
            if (_busy || _g == null)
            {
                return;
            }
            _busy = true;
            // Buttons already on screen are disabled here, because each one read _busy when it was
            // built.
            _left.Query<KkButton>().ForEach(b => b.Enabled = false);
            Res<TournamentDetail> r;
            try { r = await call(); }
            catch (Exception e) { Debug.LogWarning("[Competition] " + e.Message); r = new Res<TournamentDetail>("FAILED"); }
            if (!Alive)
            {
                return;
            }
            _busy = false;
            // A success carrying a known Competition detail is painted straight away, with no second
            // fetch.
            if (r.Ok && r.Value != null && r.Value.Competition != null && r.Value.Competition.Known)
            {
                _problem = null;
                Feedback.Play(Cue.Confirm);
                Show(r.Value);
                return;
            }
            // A success without a usable detail refetches instead.
            if (r.Ok)
            {
                _problem = null;
                Load(true);
                return;
            }
            // On failure the old detail is repainted so that the problem line shows and the
            // buttons come back, then the new action column shakes.
            _problem = r.Key ?? "FAILED";
            Feedback.Play(Cue.InvalidInput);
            Show(_d);
            KkMotion.Shake(_left.Q("actions"));
            // Title errors also refetch, since the minimum title or the viewer's title may have
            // changed on the server.
            if (r.Key == "TITLE_TOO_LOW" || r.Key == "TOURNAMENT_MIN_TITLE_LOCKED")
            {
                Load(true);
            }
        }

        async void Do(Func<Awaitable<Res<bool>>> call)
        {
            if (_busy || _g == null)
            {
                return;
            }
            // Same guard and button disabling as Act.
            _busy = true;
            _left.Query<KkButton>().ForEach(b => b.Enabled = false);
            Res<bool> r;
            try { r = await call(); }
            catch (Exception e) { Debug.LogWarning("[Competition] " + e.Message); r = new Res<bool>("FAILED"); }
            if (!Alive)
            {
                return;
            }
            _busy = false;
            // Do's calls return only success or an error key, so the page reloads afterwards in
            // every case; on failure the old page is repainted first to show the problem and
            // re-enable the buttons.
            _problem = r.Ok ? null : r.Key ?? "FAILED";
            Feedback.Play(r.Ok ? Cue.Confirm : Cue.InvalidInput);
            if (!r.Ok)
            {
                Show(_d);
            }
            Load(true);
        }

        void PaintRight(bool animate)
        {
            KkMotion.StopTree(_right);
            _right.Clear();
            // The tab list is recomputed, and the strip shows only when there is more than one
            // tab.
            var tabs = Tabs();
            if (tabs.Count > 1)
            {
                var labels = new string[tabs.Count];
                for (var i = 0; i < tabs.Count; i++)
                {
                    // Each label key is r22comp.tab. followed by the tab's key.
                    labels[i] = T("r22comp.tab." + tabs[i]);
                }
                // Tapping a tab stores its key and repaints only the right column, with no
                // animation.
                var strip = CompUi.Tabs(labels, tabs.IndexOf(_tab),
                    i =>
                    {
                        _tab = tabs[i];
                        PaintRight(false);
                    }, Mathf.Min(96f, RightW / tabs.Count));
                strip.style.alignSelf = Align.Center;
                strip.style.flexShrink = 0f;
                _right.Add(strip);
                _right.Add(KkUi.Gap(0f, 6f));
            }
            var body = Body(_tab, animate);
            body.style.flexGrow = 1f;
            body.style.flexShrink = 1f;
            _right.Add(body);
            if (animate)
            {
                KkMotion.Rise(body, 0.12f, 16f, 0.34f);
            }
        }

        VisualElement Body(string tab, bool animate)
        {
            var c = _c;
            switch (tab)
            {
                case "start":
                    // The start preview receives Decide as its prize callback, along with the busy
                    // flag.
                    return CompViews.StartPreview(c, RightW, Decide, _busy);
                case "reg":
                    return RegistrationTab();
                case "partners":
                    return PartnersTab();
                case "table":
                    // Standings, bracket, results and rules are drawn 424 wide inside padded
                    // glass; only the league table takes the animate flag.
                    return Glass(CompViews.LeagueTable(c, _me, 424f, animate));
                case "bracket":
                    return Glass(new CompViews.BracketView(c, _me, 424f, _stage));
                case "results":
                    return Glass(CompViews.Results(c, _me, 424f));
                case "rules":
                    return Glass(CompViews.Rules(c, 424f));
                // Any key not listed, "settings" included, gets the settings tab.
                default:
                    return SettingsTab();
            }
        }

        static VisualElement Glass(VisualElement inner)
        {
            // Wraps a view in a glass panel with 10 padding left and right and 8 top and bottom.
            var g = KkUi.Glass(16f, null);
            g.style.paddingLeft = 10f;
            g.style.paddingRight = 10f;
            g.style.paddingTop = 8f;
            g.style.paddingBottom = 8f;
            g.Add(inner);
            return g;
        }

        void Decide(int? amount)
        {
            // The amount, which may be null, is passed through unchanged, and Do reloads
            // afterwards.
            Do(() => _g.DecidePrize(_id, amount));
        }

        VisualElement RegistrationTab()
        {
            var c = _c;
            var col = Kk.Box("reg-tab");
            col.style.flexDirection = FlexDirection.Column;
            if (c.Open)
            {
                // The invite bar shows only while open; the seat bar only for viewers who can
                // assign or choose seats.
                col.Add(InviteBar());
            }
            if (c.MeBase.CanAssignSeats || c.MeBase.CanChooseSeat)
            {
                col.Add(TableBar());
            }
            // Hosts who can assign seats get a row tap that stores the chosen user and repaints
            // the right column; for anyone else the callback is null.
            var list = CompViews.Registration(c, _me, RightW,
                c.MeBase.CanAssignSeats ? id => { _assignFor = id; PaintRight(false); } : (Action<string>)null,
                _assignFor);
            list.style.marginTop = 6f;
            col.Add(list);
            return col;
        }

        VisualElement InviteBar()
        {
            var c = _c;
            var bar = KkUi.Glass(16f, null);
            bar.style.height = 44f;
            bar.style.flexShrink = 0f;
            KkUi.FigmaRow(bar);
            bar.style.alignItems = Align.Center;
            bar.style.paddingLeft = 6f;
            bar.style.paddingRight = 12f;
            // The invite pill needs an open page, a host or joined viewer, and a gateway; share,
            // copy and code are shown in every case.
            if (c.Open && (c.MeBase.IsHost || c.MeBase.Joined) && _g != null)
            {
                bar.Add(CompUi.Pill(T("r22comp.invite"), "user", true, OpenInvite, 32f, 116f,
                    12f));
                bar.Add(KkUi.Gap(6f, 0f));
            }
            bar.Add(CompUi.Pill(T("r22comp.share"), "share", false,
                () => CompetitionShare.Share(Root, ShareText()), 32f, 96f,
                12f));
            var gap = Kk.Box();
            gap.style.flexGrow = 1f;
            bar.Add(gap);
            bar.Add(CompUi.CopyButton(c.Code, "tournaments.copy", "tournaments.copied"));
            bar.Add(KkUi.Gap(8f, 0f));
            var code = Kk.Text(c.Code, 15f, KkFont.BodyMedium,
                KkColors.Gold300, TextAnchor.MiddleCenter);
            // LTR-forced (§2.7.5): the code reads left to right under
            // an Arabic label, with tracking drawn on the glyph advance.
            code.languageDirection = LanguageDirection.LTR;
            code.style.letterSpacing = 2f;
            bar.Add(code);
            bar.Add(KkUi.Gap(8f, 0f));
            // The suffix key differs between league and knockout codes.
            bar.Add(Kk.Text(T(c.IsLeague ? "r22comp.code_league" : "r22comp.code_ko"),
                11f, KkFont.BodyBold, KkColors.TextSecondary));
            return bar;
        }

        string ShareText()
        {
            // The share text is filled with the name, the code and a link built from the code.
            return _c.IsLeague
                ? T("leagues.share_text", _c.Name, _c.Code, CompetitionLabels.ShareLink(_c.Code))
                : T("tournaments.share_text", _c.Name, _c.Code, CompetitionLabels.ShareLink(_c.Code));
        }

        VisualElement TableBar()
        {
            var c = _c;
            // A host edits the player picked in the registration list; anyone else edits their own
            // seat.
            var asking = c.MeBase.CanAssignSeats;
            var uid = asking ? _assignFor : _me;
            // With no player picked, or none found, the bar shows only the pick hint.
            var entry = uid != null ? c.EntryOf(uid) : null;
            var bar = KkUi.Glass(14f, null);
            bar.style.height = 40f;
            bar.style.flexShrink = 0f;
            bar.style.marginTop = 6f;
            // Row order is reversed under right-to-left languages.
            bar.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            bar.style.alignItems = Align.Center;
            bar.style.paddingLeft = 10f;
            bar.style.paddingRight = 10f;
            var note = Kk.Text(entry == null
                    ? T("r22comp.seat.pick_hint")
                    : asking ? T("r22comp.seat.for", CompLabels.Name(entry.Person, _me))
                        : T("r22comp.seat.mine"),
                11.5f, KkFont.BodyBold, KkColors.TextPrimary, TextAnchor.MiddleRight);
            note.style.flexGrow = 1f;
            note.style.flexShrink = 1f;
            Kk.Fit(note, 7f);
            bar.Add(note);
            if (entry == null)
            {
                return bar;
            }
            // The table holding the current seat, or 0 when unseated, which matches no chip
            // because chips start at 1.
            var here = entry.Seat.HasValue ? c.TableOfSeat(entry.Seat.Value) : 0;
            // One chip per table, and at least one even when the count is 0: a TableCount of 3
            // gives chips 1, 2 and 3.
            for (var t = 1; t <= System.Math.Max(1, c.Shape.TableCount); t++)
            {
                // A free seat at that table for this user, or null when there is none.
                var free = c.FreeSeatAt(t, entry.Person.UserId);
                var mine = t == here;
                var chip = Kk.Solid(mine
                        ? KkColors.WithAlpha(KkColors.Coral, 0.30f) : KkColors.GlassFill,
                    12f, mine ? KkColors.Coral : KkColors.GlassStroke, 1f);
                chip.style.height = 26f;
                chip.style.paddingLeft = 9f;
                chip.style.paddingRight = 9f;
                chip.style.marginLeft = 3f;
                chip.style.marginRight = 3f;
                chip.style.justifyContent = Justify.Center;
                // Tables with no free seat are dimmed to 0.4, except the one the player already
                // sits at.
                chip.style.opacity = free != null || mine ? 1f : 0.4f;
                chip.Add(Kk.Text(T("r22comp.seat.table", t), 11f, KkFont.BodyBold,
                    KkColors.TextPrimary, TextAnchor.MiddleCenter));
                // A host sends the player's id; a viewer sends null for their own seat.
                var uid2 = asking ? entry.Person.UserId : null;
                Kk.Tap(chip, () =>
                {
                    // A table with no free seat only plays the invalid cue, even when it is the
                    // current table.
                    if (free == null)
                    {
                        Feedback.Play(Cue.InvalidInput);
                        return;
                    }
                    // The seat found at paint time is sent, and SetSeat's result is reduced to
                    // success or its key so that Do can handle it.
                    var seat = free.Value;
                    Do(async () =>
                    {
                        var r = await _g.SetSeat(_id, seat, uid2);
                        return r.Ok ? new Res<bool>(true) : new Res<bool>(r.Key);
                    });
                });
                bar.Add(chip);
            }
            // §A5.4: a seat may be put back to the draw.
            var draw = Kk.Solid(KkColors.GlassFill, 12f, KkColors.GlassStroke, 1f);
            draw.style.height = 26f;
            draw.style.paddingLeft = 9f;
            draw.style.paddingRight = 9f;
            draw.style.marginLeft = 3f;
            draw.style.justifyContent = Justify.Center;
            draw.Add(Kk.Text(T("r22comp.seat.draw"), 11f, KkFont.BodyBold,
                KkColors.TextSecondary, TextAnchor.MiddleCenter));
            var drawFor = asking ? entry.Person.UserId : null;
            Kk.Tap(draw, () =>
                Do(async () =>
                {
                    // A null seat puts the player back to the draw.
                    var r = await _g.SetSeat(_id, null, drawFor);
                    return r.Ok ? new Res<bool>(true) : new Res<bool>(r.Key);
                }));
            bar.Add(draw);
            return bar;
        }

        VisualElement PartnersTab()
        {
            var c = _c;
            var box = KkUi.Glass(16f, null);
            box.style.paddingLeft = 12f;
            box.style.paddingRight = 12f;
            box.style.paddingTop = 8f;
            box.style.paddingBottom = 8f;
            // An unset partner mode is labelled as the enum's default value.
            box.Add(CompViews.Heading(T("r22comp.partner.mode_line",
                CompLabels.Partner(c.Shape.Partner.GetValueOrDefault()))));
            box.Add(CompViews.Para(T("r22comp.partner.rules"), 10.5f,
                KkColors.TextSecondary, KkFont.BodyLight));
            var row = CompViews.Row(36f);
            row.style.marginBottom = 6f;
            // Choose shows for joined players allowed to set a partner in choice mode, manage for
            // hosts allowed to set partners; the row is added only if one of them exists.
            if (c.Me.CanSetPartner && c.Shape.Partner == PartnerMode.Choice && c.MeBase.Joined)
            {
                var choose = new KkButton(T("r22comp.partner.choose"), ChoosePartner,
                    ButtonStyle.Primary, 150f, 34f, 14f, 13f, KkFont.BodyHeavy, Cue.PanelOpen);
                choose.name = "choose-partner";
                row.Add(choose);
                row.Add(KkUi.Gap(8f, 0f));
            }
            if (c.MeBase.IsHost && c.Me.CanSetPartner)
            {
                var manage = new KkButton(T("r22comp.partner.manage"), HostPartners,
                    ButtonStyle.Secondary, 150f, 34f, 14f, 13f, KkFont.BodyBold, Cue.PanelOpen);
                manage.name = "manage-partners";
                row.Add(manage);
            }
            if (row.childCount > 0)
            {
                box.Add(row);
            }
            var list = new KkScroll();
            list.style.flexGrow = 1f;
            // Each mutual pair is listed once: both ids are marked as shown when the first
            // member's row is made.
            var shown = new HashSet<string>();
            var any = false;
            foreach (var e in c.Entries)
            {
                // Computer players and players already listed are skipped, as are missing or
                // one-sided pairings.
                if (e.Person.IsComputer || shown.Contains(e.Person.UserId))
                {
                    continue;
                }
                var (other, mutual) = c.PartnerOf(e.Person.UserId);
                if (other == null || !mutual)
                {
                    continue;
                }
                shown.Add(e.Person.UserId);
                shown.Add(other.Person.UserId);
                any = true;
                var pair = CompViews.Row(26f);
                pair.style.borderBottomWidth = 1f;
                pair.style.borderBottomColor = KkColors.GlassStroke;
                var who = Kk.Text(CompLabels.Unit(
                        new List<CompPerson> { e.Person, other.Person }, _me),
                    12f, KkFont.BodyBold, KkColors.TextPrimary,
                    TextAnchor.MiddleRight, false);
                who.style.flexGrow = 1f;
                Kk.Fit(who, 7f);
                pair.Add(who);
                pair.Add(CompViews.StateChip(T("r22comp.partner.team"), KkColors.StateSuccess, 18f));
                list.Add(pair);
            }
            // When no mutual pair exists, a no-teams message takes the list's place.
            if (!any)
            {
                list.Add(CompUi.Message(T("r22comp.partner.no_teams"), 11f));
            }
            box.Add(list);
            return box;
        }

        VisualElement SettingsTab()
        {
            var c = _c;
            var col = Kk.Box("settings-tab");
            col.style.flexDirection = FlexDirection.Column;
            // The minimum title bar appears only to viewers who may edit it, and a change goes
            // through Act.
            if (c.MeBase.CanEditMinTitle)
            {
                var bar = CompUi.MinTitleBar(_d.Card.MinTitle, _busy,
                    t => Act(() => _g.SetMinTitle(_id, t)), RightW);
                bar.style.marginBottom = 6f;
                col.Add(bar);
            }
            var list = new KkScroll();
            list.style.flexGrow = 1f;
            // The settings rows are built from the page, its minimum title and its subscriber
            // flag.
            list.Add(CompUi.SettingsView(CompViews.SettingRows(c, c.MinTitle, c.SubscribersOnly),
                RightW, 96f, 20f));
            col.Add(list);
            return col;
        }
    }
}
