/*
 * A League-hosting form built on CompetitionFormScreen, backed by a LeagueDraft. The constructor
 * seeds the draft, and Rows builds one control per setting, each callback writing into the draft
 * and then calling Changed. Shape condenses the settings on which the set of rows or their text
 * depend. Submit validates locally before asking the gateway to create the League, and Created
 * reports whether it was private and routes to its detail screen.
 */
using System;
using Fenverel.Core.App;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Tournaments
{
    /// <summary>Form for hosting a League: the host sets its visibility, game, tables, seats,
    /// matches, fee, prize, schedule and entry rules, then creates it.</summary>
    public sealed class LeagueCreateScreen : CompetitionFormScreen
    {
        private readonly LeagueDraft _d;
        private readonly Action<bool> _onCreated;

        public LeagueCreateScreen(ICompetitionsGateway gateway, Action<bool> onCreated = null,
                                  Action<LeagueDraft> devSetup = null) : base(gateway)
        {
            // Defaults: two tables of four seats, five matches, three rounds per match.
            _d = new LeagueDraft { Name = Loc.Tr("leagues.default_name") };
            _d.Settings.LeagueTables = 2;
            _d.Settings.TableSize = 4;
            _d.Matches = 5;
            _d.RoundsPerMatch = 3;
            // An optional setup hook may change the draft before the form is built.
            devSetup?.Invoke(_d);
            // The hook has already run, so any draft changes it made are what the form shows
            // first.
            _onCreated = onCreated;
        }

        // ---- the visible contract ----
        protected override string TitleKey => "leagues.create_title";
        protected override string NameHintKey => "leagues.form.name_hint";
        protected override string SubmitKey => "leagues.form.submit";
        protected override string CreatingKey => "leagues.form.creating";
        protected override string InitialName => _d.Name;
        protected override void SetName(string name) => _d.Name = name;

        /// <summary>
        /// Booleans print as True or False and the numbers print as-is, so four seats at two tables
        /// adds the segment "4x2".
        /// </summary>
        protected override string Shape() =>
            _d.PrizeEnabled + Wire.Name(_d.PrizeSource) + Wire.Name(_d.ScheduleMode) + "|" +
            CompWire.Name(_d.Settings.Game) + CompWire.Name(_d.Settings.Team) + _d.Settings.TableSize + "x" +
            _d.Settings.LeagueTables + (_d.EntryFee > 0) + _d.Settings.JoinAsPlayer;

        /// <summary>
        /// These keys get League-specific text built from the leagues.form.problem_ prefix; every
        /// other key is worded by CompLabels.
        /// </summary>
        protected override string ProblemText(string key) =>
            key == "name" || key == "prize_amount" || key == "prize_fee" || key == "start_at" || key == "OFFLINE"
                ? CompetitionLabels.Problem("leagues.form.problem_", key)
                : CompLabels.Problem(key);

        protected override void Notes(VisualElement card)
        {
            // The points line is built from the values 3, 2 and 1.
            card.Add(CompForm.Note(CompLabels.PointsLine(new[] { 3, 2, 1 }), KkColors.TextSecondary));
            card.Add(CompForm.Note(ShellScreen.T("r22comp.form.computer_note"), KkColors.TextSecondary));
            var hostingNote = CompUi.Line(ShellScreen.T("leagues.form.hosting_note"), 10, KkFont.BodyBlack, KkColors.Gold300, 16,
                TextAnchor.MiddleCenter, 7);
            hostingNote.style.marginTop = 4;
            hostingNote.style.width = 258;
            card.Add(hostingNote);
        }

        protected override void Rows(VisualElement form)
        {
            var d = _d;
            var r = d.Settings;
            // The table settings are normalised before any control reads them, so the chips and
            // the seat total start from a consistent state.
            r.Normalize();
            var vis = new[] { LeagueVisibility.Public, LeagueVisibility.Private };
            form.Add(Row("r22comp.form.visibility",
                CompUi.Tabs(new[] { ShellScreen.T("r22comp.set.public"), ShellScreen.T("r22comp.set.private") },
                    Array.IndexOf(vis, d.Visibility), i => { d.Visibility = vis[i]; Changed(); }, perTab: 70)));
            form.Add(Row("r22comp.form.game", CompForm.Game(r, () =>
            {
                // A game change recomputes rounds per match from the current value through the
                // game's own rule.
                d.RoundsPerMatch = r.RoundsFor(d.RoundsPerMatch);
                Changed();
            })));
            // The team row exists only for Fenverel.
            if (r.Game == CompGame.Fenverel)
                form.Add(Row("r22comp.form.team", CompForm.Team(r, Changed)));
            form.Add(Row("r22comp.form.tables",
                CompUi.Chips(CompOptions.LeagueTables, r.LeagueTables, n => n.ToString(),
                    n => { r.LeagueTables = n; Changed(); })));
            form.Add(Row("r22comp.form.table_size", CompUi.Chips(
                CompOptions.TableSizes(r.Game, r.Team, TournamentFormat.League), r.TableSize,
                n => CompLabels.TableSize(n, r.Pairs), n => { r.TableSize = n; Changed(); })));
            form.Add(Row("r22comp.form.total_seats",
                CompForm.Value(ShellScreen.T("r22comp.form.total_seats_value",
                    r.Capacity, r.LeagueTables, CompLabels.TableSize(r.TableSize, r.Pairs)))));
            // The partners row appears only when the table plays in pairs.
            if (r.Pairs)
                form.Add(Row("r22comp.form.partners", CompForm.Partners(r, Changed)));
            var seats = new[] { SeatMode.Random, SeatMode.Assigned };
            form.Add(Row("r22comp.form.distribution",
                CompUi.Tabs(new[] { ShellScreen.T("r22comp.form.dist_draw"), ShellScreen.T("r22comp.form.dist_organiser") },
                    Math.Max(0, Array.IndexOf(seats, d.SeatMode)), i => { d.SeatMode = seats[i]; Changed(); }, perTab: 90)));
            form.Add(Row("r22comp.form.matches",
                CompUi.Tabs(CompForm.Numbers(CompOptions.LeagueMatches, null),
                    Array.IndexOf(CompOptions.LeagueMatches, d.Matches),
                    i => { d.Matches = CompOptions.LeagueMatches[i]; Changed(); }, perTab: 52)));
            // The match's own length, read from its game.
            form.Add(Row(MatchLength.FormLabelKey(r.Game),
                CompForm.Length(r, d.RoundsPerMatch, n => { d.RoundsPerMatch = n; Changed(); })));
            // With no stakes the fee and prize are zeroed in the draft itself, so a value set
            // earlier, such as by the setup hook, is never submitted.
            if (StoreEconomy.NoStakes) {
                // No entry fee to collect or prize to distribute - the rows are absent, not
                // disabled.
                d.EntryFee = 0;
                ApplyPrize(0);
            } else {
                form.Add(Row("r22comp.form.fee", CompUi.Chips(LeagueOptions.Fees, d.EntryFee, CompetitionLabels.Fee,
                    n => { d.EntryFee = n; Changed(); })));
                form.Add(Row("r22comp.form.prize", CompForm.Prize(PrizePick.From(d.PrizeEnabled, d.PrizeHostAmount),
                    n => { ApplyPrize(n); Changed(); })));
            }
            form.Add(Row("r22comp.form.schedule", CompForm.Schedule(d.ScheduleMode, m =>
            {
                d.ScheduleMode = m;
                d.StartMode = m == ScheduleMode.Scheduled ? StartMode.Manual : StartMode.Auto;
                // Switching to Scheduled keeps an existing start time or takes the default from
                // now; any other mode clears it.
                d.StartAt = m == ScheduleMode.Scheduled ? d.StartAt ?? CompetitionChecks.DefaultStart(DateTime.Now) : null;
                Changed();
            })));
            if (d.ScheduleMode == ScheduleMode.Scheduled) {
                var picker = CompUi.DayTimeStepper(d.StartAt ?? CompetitionChecks.DefaultStart(DateTime.Now),
                    t => { d.StartAt = t; Changed(); });
                // Clear the 108px label-column offset.
                picker.style.marginBottom = 10;
                // The label-column margin goes on the right in right-to-left layouts and on the
                // left otherwise.
                picker.style.marginRight = Loc.IsRtl ? 108 : 0;
                picker.style.marginLeft = Loc.IsRtl ? 0 : 108;
                form.Add(picker);
            }
            // Title gate: the minimum title a player needs to join.
            form.Add(Row("r22comp.form.min_title", CompUi.MinTitlePicker(d.MinTitle, t => { d.MinTitle = t; Changed(); }, true)));
            // Subscriber-only League.
            form.Add(Row("r22comp.form.vip", CompForm.Switch(d.SubscribersOnly, null, on => { d.SubscribersOnly = on; Changed(); })));
            // Whether the host takes a seat as a player.
            form.Add(Row("r22comp.form.play_myself", CompForm.Switch(r.JoinAsPlayer,
                ShellScreen.T(r.JoinAsPlayer ? "r22comp.form.play_myself_on" : "r22comp.form.play_myself_off"),
                on => { r.JoinAsPlayer = on; Changed(); })));
        }

        /// <summary>
        /// All three prize fields are set together from one amount, so they can never disagree.
        /// </summary>
        private void ApplyPrize(int amount)
        {
            (_d.PrizeEnabled, _d.PrizeSource, _d.PrizeHostAmount) = PrizePick.Of(amount);
        }

        protected override async Awaitable<Res<string>> Submit()
        {
            // Local validation runs first; an invalid draft returns its problem key without any
            // gateway call.
            string bad = _d.Problem(DateTime.Now);
            if (bad != null) return new Res<string>(bad);
            // With no gateway the result is OFFLINE, a key ProblemText words with League-specific
            // text.
            if (G == null) return new Res<string>("OFFLINE");
            var r = await G.CreateLeague(_d);
            // Success carries the new League's id; a failure without a key becomes FAILED.
            return r.Ok ? Res<string>.Success(r.Value.League.Id) : new Res<string>(r.Key ?? "FAILED");
        }

        protected override void Created(string id)
        {
            // The callback receives true for a private League before the route replaces this
            // screen with the League's detail.
            _onCreated?.Invoke(_d.Visibility == LeagueVisibility.Private);
            Router.Replace(LeaguesRoutes.Detail(id, G));
        }
    }
}
