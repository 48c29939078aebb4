/*
 * Builds the form for a knockout tournament on top of CompetitionFormScreen, keeping every choice
 * in one TournamentDraft that the row callbacks change in place. The constructor seeds defaults,
 * Rows lays out controls from the draft's current state, and each callback calls Changed after
 * writing to it. Shape returns a string built from the format, prize, schedule and Settings choices.
 * Presets in the header can overwrite the draft and rebuild it through Refill. Submit checks for
 * pending options and draft problems before calling the gateway, and Created reports success and
 * then switches to the new event's detail route.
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
    /// <summary>
    /// Create a knockout tournament and submit it through the competitions gateway.
    /// </summary>
    public sealed class TournamentCreateScreen : CompetitionFormScreen
    {
        /// <summary>
        /// The single draft shared by the rows, the preset codec and Submit; it is never replaced,
        /// only mutated, so every callback closure sees the same object.
        /// </summary>
        readonly TournamentDraft _d;
        readonly Action _onCreated;

        /// <summary><paramref name="roomId"/> is stored on the draft; <paramref name="devSetup"/>,
        /// when given, adjusts the draft before the form is built.</summary>
        public TournamentCreateScreen(ICompetitionsGateway gateway, string roomId = null,
                                      Action onCreated = null, Action<TournamentDraft> devSetup = null)
            : base(gateway)
        {
            // Defaults are a localized name, the room id as given (null allowed), an 8-player
            // bracket and the default rounds for Fenverel; devSetup runs after them, so it can
            // override any of these.
            _d = new TournamentDraft { Name = Loc.Tr("tournaments.default_name"), RoomId = roomId };
            _d.Settings.KnockoutPlayers = 8;
            _d.RoundsPerMatch = CompOptions.DefaultRounds(CompGame.Fenverel);
            devSetup?.Invoke(_d);
            _onCreated = onCreated;
        }

        protected override string TitleKey => "tournaments.create_title";
        protected override string NameHintKey => "tournaments.form.name_hint";
        protected override string SubmitKey => "tournaments.form.submit";
        protected override string CreatingKey => "tournaments.form.creating";
        protected override string InitialName => _d.Name;
        protected override void SetName(string name) => _d.Name = name;

        /// <summary>
        /// Fields are joined with no separators except one "|" between the draft-level part and the
        /// Settings part; booleans print as True or False, so a free event with the host playing ends in
        /// "FalseTrue".
        /// </summary>
        protected override string Shape()
        {
            var r = _d.Settings;
            return Wire.Name(_d.Format) + _d.PrizeEnabled + Wire.Name(_d.PrizeSource) + Wire.Name(_d.ScheduleMode)
                + "|" + CompWire.Name(r.Game) + CompWire.Name(r.Team) + r.TableSize + r.KnockoutPlayers
                + (_d.EntryFee > 0) + r.JoinAsPlayer;
        }

        /// <summary>
        /// Only the name, prize and start-time keys get tournament wording; every other key falls
        /// through to CompLabels.Problem.
        /// </summary>
        protected override string ProblemText(string key) => key switch
        {
            "name" => ShellScreen.T("tournaments.form.problem_name"),
            "prize_amount" => ShellScreen.T("tournaments.form.problem_prize_amount"),
            "prize_fee" => ShellScreen.T("tournaments.form.problem_prize_fee"),
            "start_at" => ShellScreen.T("tournaments.form.problem_start_at"),
            _ => CompLabels.Problem(key)
        };

        protected override void Notes(VisualElement card)
        {
            card.Add(CompForm.Note(ShellScreen.T("r22comp.form.computer_note"), KkColors.TextSecondary, 10f));
            card.Add(CompForm.Note(ShellScreen.T("r22comp.form.ko_note"), KkColors.Gold300, 10f));
        }

        protected override void Rows(VisualElement form)
        {
            // Format is forced to Knockout every time the rows are built, so a league format set
            // by devSetup or a preset is overwritten here; Normalize then runs with the knockout
            // format already in place.
            var d = _d; var r = d.Settings;
            // Tournaments own the cup; the league form owns the table. Opening this
            // screen makes the event a cup.
            d.Format = TournamentFormat.Knockout;
            r.Format = TournamentFormat.Knockout;
            r.Normalize();

            // Tab 0 is always selected; picking League replaces this route with the league create
            // screen, passing only the gateway, so this draft's choices do not carry over.
            form.Add(Row("r22comp.form.format", CompUi.Tabs(
                new[] { CompLabels.Format(TournamentFormat.Knockout), CompLabels.Format(TournamentFormat.League) }, 0,
                i => { if (i == 1) Router.Replace(LeaguesRoutes.Create(G, null)); }, 110f)));
            form.Add(Row("r22comp.form.visibility", CompUi.Tabs(
                new[] { ShellScreen.T("r22comp.set.public"), ShellScreen.T("r22comp.set.private") },
                d.IsPublic ? 0 : 1, i => { d.IsPublic = i == 0; Changed(); }, 70f)));

            // Changing the game recomputes RoundsPerMatch from its current value through
            // r.RoundsFor.
            form.Add(Row("r22comp.form.game", CompForm.Game(r, () => { d.RoundsPerMatch = r.RoundsFor(d.RoundsPerMatch); Changed(); })));
            if (r.Game == CompGame.Fenverel) form.Add(Row("r22comp.form.team", CompForm.Team(r, Changed)));
            form.Add(Row("r22comp.form.ko_size", CompUi.Chips(CompOptions.KnockoutPlayers, r.KnockoutPlayers,
                n => CompLabels.KnockoutSize(n, r.Pairs), n => { r.KnockoutPlayers = n; Changed(); })));
            // With pairs, the face-off size can be picked from the sizes allowed for this game and
            // team in knockout; without pairs it is shown read-only.
            if (r.Pairs)
            {
                var sizes = CompOptions.TableSizes(r.Game, r.Team, TournamentFormat.Knockout);
                form.Add(Row("r22comp.form.faceoff", CompUi.Chips(sizes, r.TableSize, n => CompLabels.TableSize(n, true),
                    n => { r.TableSize = n; Changed(); })));
                // While Pending is set, Submit returns TOURNAMENT_OPTION_PENDING before any other
                // check.
                if (r.Pending) form.Add(CompForm.Pending());
                form.Add(Row("r22comp.form.partners", CompForm.Partners(r, Changed)));
            }
            else
            {
                form.Add(Row("r22comp.form.faceoff", CompForm.Value(CompLabels.TableSize(r.TableSize, false))));
            }
            form.Add(Row(MatchLength.FormLabelKey(r.Game), CompForm.Length(r, d.RoundsPerMatch, n => { d.RoundsPerMatch = n; Changed(); })));
            // Under NoStakes, no fee or prize rows are shown and both values are reset on every
            // rebuild, so values from a preset cannot survive.
            if (StoreEconomy.NoStakes)
            {
                // Cosmetic-only: no fee, no prize pool.
                d.EntryFee = 0; ApplyPrize(0);
            }
            else
            {
                form.Add(Row("r22comp.form.fee", CompUi.Chips(TournamentOptions.Fees, d.EntryFee, CompetitionLabels.Fee,
                    n => { d.EntryFee = n; Changed(); })));
                form.Add(Row("r22comp.form.prize", CompForm.Prize(PrizePick.From(d.PrizeEnabled, d.PrizeHostAmount),
                    n => { ApplyPrize(n); Changed(); })));
            }
            // Keeps ScheduleMode, StartMode and StartAt consistent: Scheduled keeps an existing
            // StartAt or fills in the default from now, and any other mode clears StartAt to null.
            form.Add(Row("r22comp.form.schedule", CompForm.Schedule(d.ScheduleMode, (ScheduleMode m) =>
            {
                d.ScheduleMode = m;
                d.StartMode = m == ScheduleMode.Scheduled ? StartMode.Manual : StartMode.Auto;
                d.StartAt = m != ScheduleMode.Scheduled ? null : d.StartAt ?? CompetitionChecks.DefaultStart(DateTime.Now);
                Changed();
            })));
            // The day-time stepper sits at the end edge with a 108 inset on the left, which moves
            // to the right in right-to-left layouts.
            if (d.ScheduleMode == ScheduleMode.Scheduled)
            {
                var when = CompUi.DayTimeStepper(d.StartAt ?? CompetitionChecks.DefaultStart(DateTime.Now),
                    t => { d.StartAt = t; Changed(); });
                when.style.marginBottom = 10; when.style.alignSelf = KkUi.End;
                when.style.marginRight = Loc.IsRtl ? 108 : 0;
                when.style.marginLeft = Loc.IsRtl ? 0 : 108;
                form.Add(when);
            }
            form.Add(Row("r22comp.form.min_title", CompUi.MinTitlePicker(d.MinTitle, t => { d.MinTitle = t; Changed(); }, true)));
            form.Add(Row("r22comp.form.vip", CompForm.Switch(d.SubscribersOnly, null, on => { d.SubscribersOnly = on; Changed(); })));
            form.Add(Row("r22comp.form.play_myself", CompForm.Switch(r.JoinAsPlayer, ShellScreen.T(r.JoinAsPlayer
                ? "r22comp.form.play_myself_on" : "r22comp.form.play_myself_off"),
                on => { r.JoinAsPlayer = on; Changed(); })));
        }

        /// <summary>
        /// PrizePick.Of turns one amount into the enabled flag, source and host amount, and all
        /// three are written together so they stay in step; 0 is used for no prize.
        /// </summary>
        void ApplyPrize(int amount)
        {
            var (en, src, host) = PrizePick.Of(amount);
            _d.PrizeEnabled = en; _d.PrizeSource = src; _d.PrizeHostAmount = host;
        }

        protected override void HeaderExtras(KkHeader header)
        {
            // When PresetsButton is null, no button is added; Encode snapshots the current draft,
            // and Decode writes into it, taking a default start for dates, before Refill rebuilds
            // the form.
            var presets = TournamentsRoutes.PresetsButton?.Invoke("tournament", () => TournamentPresetCodec.Encode(_d),
                settings =>
                {
                    TournamentPresetCodec.Decode(settings, _d, () => CompetitionChecks.DefaultStart(DateTime.Now));
                    Refill();
                    KkToast.Show(Root, ShellScreen.T("subscriptions.presets.note_applied"), 330);
                });
            if (presets != null) header.Trailing.Add(presets);
        }

        void SetFormat(TournamentFormat f)
        {
            var caps = f == TournamentFormat.Knockout ? TournamentOptions.KnockoutCapacities : TournamentOptions.LeagueCapacities;
            _d.Format = f;
            if (Array.IndexOf(caps, _d.Capacity) < 0) _d.Capacity = caps[0];
            Changed();
        }

        /// <summary>
        /// Checks run in order: pending options, the draft's own problems at the current time, a
        /// missing gateway, then Create; success returns the new card's id, and failure returns the
        /// gateway's key or "FAILED".
        /// </summary>
        protected override async Awaitable<Res<string>> Submit()
        {
            if (_d.Settings.Pending) return new Res<string>("TOURNAMENT_OPTION_PENDING");
            if (_d.Problem(DateTime.Now) is { } problem) return new Res<string>(problem);
            if (G == null) return new Res<string>("OFFLINE");
            var r = await G.Create(_d);
            return r.Ok ? Res<string>.Success(r.Value.Card.Id) : new Res<string>(r.Key ?? "FAILED");
        }

        /// <summary>
        /// The creation callback runs before the route is replaced with the new event's detail
        /// view.
        /// </summary>
        protected override void Created(string id)
        {
            _onCreated?.Invoke();
            Router.Replace(TournamentsRoutes.Detail(id, G));
        }
    }
}
