/*
 * Builds preview screens for named competition states, each backed by fixture data rather than a
 * live gateway. Named returns null for unknown names, which lets the caller's chain move on to the
 * next route table. Most entries go through Comp, which opens a CompetitionScreen on a fixture id
 * with an optional sheet, tab or bracket stage. The table helpers build a fake online Fenverel or
 * Bint match carrying competition data: return windows, lost seats and goal. Some of them then
 * schedule a standings panel or a notice to arrive shortly after the screen is built.
 */
using System;
using System.Collections.Generic;
using Fenverel.App;
using Fenverel.Bint;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Domain.Bint;
using Fenverel.Online;
using Fenverel.Rooms;
using Fenverel.Shell.Data;
using UnityEngine;

namespace Fenverel.Tournaments
{
    public static class CompDevRoutes
    {
        /// <summary>
        /// Each call makes its own FixtureCompetitions. The league flag picks the league or
        /// knockout layout, and tab and stage are optional.
        /// </summary>
        static CompetitionScreen Comp(string id, bool league, CompetitionScreen.DevOpen open = CompetitionScreen.DevOpen.None, string tab = null, int stage = 0)
            => new CompetitionScreen(id, new FixtureCompetitions(), league, open, tab, stage);

        public static KkScreen Named(string name)
        {
            switch (name)
            {
                case "r22_league_create": return new LeagueCreateScreen(new FixtureCompetitions(), null, null);
                // The lambda receives the form's data object d and presets its fields before the
                // screen shows them.
                case "r22_league_create_pairs":
                    return new LeagueCreateScreen(new FixtureCompetitions(), null, d =>
                    {
                        d.Settings.SetTeam(TeamMode.Pairs);
                        d.Settings.TableSize = 6;
                        d.Settings.Partner = PartnerMode.Choice;
                        d.EntryFee = 500;
                        d.PrizeEnabled = true;
                        d.PrizeHostAmount = 1000;
                    });
                case "r22_league_create_bint":
                    return new LeagueCreateScreen(new FixtureCompetitions(), null, d =>
                    {
                        d.Settings.SetGame(CompGame.Bint);
                        d.Settings.TableSize = 5;
                        d.Settings.LeagueTables = 3;
                        d.RoundsPerMatch = 4;
                        d.ScheduleMode = ScheduleMode.Scheduled;
                        // DefaultStart is given the local clock, so the preset start depends on
                        // when the preview is opened.
                        d.StartAt = CompetitionChecks.DefaultStart(DateTime.Now);
                        d.Settings.JoinAsPlayer = false;
                    });
                // The last argument is null here, so the knockout form opens without presets.
                case "r22_ko_create": return new TournamentCreateScreen(new FixtureCompetitions(), null, null, null);
                case "r22_ko_create_pending":
                    return new TournamentCreateScreen(new FixtureCompetitions(), null, null, d =>
                    {
                        d.Settings.SetTeam(TeamMode.Pairs);
                        d.Settings.TableSize = 6;
                        d.Settings.KnockoutPlayers = 16;
                        d.Settings.Partner = PartnerMode.Organiser;
                    });
                case "r22_league_guest": return Comp("r22-l-guest", true);
                case "r22_league_rules_sheet": return Comp("r22-l-guest", true, CompetitionScreen.DevOpen.Join);
                case "r22_league_open": return Comp("r22-l-open", true);
                case "r22_league_rules": return Comp("r22-l-open", true, tab: "rules");
                case "r22_league_settings": return Comp("r22-l-open", true, tab: "settings");
                case "r22_league_leave": return Comp("r22-l-open", true, CompetitionScreen.DevOpen.Leave);
                case "r22_league_host": return Comp("r22-l-host", true);
                case "r22_league_host_reg": return Comp("r22-l-host", true, tab: "reg");
                case "r22_ko_pairs": return Comp("r22-k-pairs", false);
                case "r22_ko_pairs_tab": return Comp("r22-k-pairs", false, tab: "partners");
                case "r22_ko_partner_sheet": return Comp("r22-k-pairs", false, CompetitionScreen.DevOpen.Partner, "partners");
                case "r22_ko_partner_host": return Comp("r22-k-pairs-host", false, CompetitionScreen.DevOpen.HostPartners, "partners");
                case "r22_ko_pairs_host": return Comp("r22-k-pairs-host", false);
                case "r22_league_running": return Comp("r22-l-run", true);
                case "r22_league_tie": return Comp("r22-l-tie", true);
                // Opens the standing screen directly on the running league fixture rather than
                // through a CompetitionScreen.
                case "r22_league_interim": return new LeagueStandingScreen("r22-l-run", 2, 5, 3, new FixtureCompetitions(), false);
                case "r22_ko_bracket": return Comp("r22-k-run", false);
                // Stage 1 and stage 3 open the bracket tab on different rounds of the same running
                // knockout.
                case "r22_ko_bracket_s1": return Comp("r22-k-run", false, tab: "bracket", stage: 1);
                case "r22_ko_bracket_final": return Comp("r22-k-run", false, tab: "bracket", stage: 3);
                case "r22_ko_withdraw": return Comp("r22-k-run", false, CompetitionScreen.DevOpen.Withdraw);
                case "r22_ko_excluded": return Comp("r22-k-out", false);
                case "r22_ko_private": return Comp("r22-k-private", false);
                case "r22_watch_invite": return Comp("r22-k-private", false, CompetitionScreen.DevOpen.WatchInvite);
                case "r22_notice": return Comp("r22-l-run", true, CompetitionScreen.DevOpen.Notice);
                case "r22_league_done": return Comp("r22-l-done", true);
                case "r22_league_done_results": return Comp("r22-l-done", true, tab: "results");
                case "r22_league_cancelled": return Comp("r22-l-cancel", true);
                case "r22_ko_done": return Comp("r22-k-done", false);
                case "r22_ko_done_results": return Comp("r22-k-done", false, tab: "results");
                // The arguments are lost, panel and league, plus myWindow, which is true when
                // omitted. A panel of -1 schedules no standings panel.
                case "r22_table_return": return Table(false, -1, true);
                case "r22_table_lost": return Table(true, -1, true);
                case "r22_table_auto": return Table(false, -1, true, false);
                case "r22_table_league_panel": return Table(false, 0, true);
                case "r22_table_bracket_panel": return Table(false, 0, false);
                case "r22_table_rules_panel": return Table(false, 1, false);
                case "r22_table_notice": return TableNotice();
                case "r22_bint_table_return": return BintTable(false, -1, true);
                case "r22_bint_table_lost": return BintTable(true, -1, true);
                case "r22_bint_table_bracket_panel": return BintTable(false, 0, false);
                case "r22_bint_league_end": return BintLeagueEnd();
                default: return null;
            }
        }

        // An online table inside a competition: three players away and one bot, with return
        // windows running for the first two seats.
        static KkScreen Table(bool lost, int panel, bool league, bool myWindow = true)
        {
            // Builds a four-seat Fenverel state from seed 7L, seen from seat 0, with Round moved to
            // 4.
            var config = new GameSetup(BotLevel.Normal, 4, 4, null, null, 0, 0, false, true).Config;
            var state = FenverelView.ForSeat(FenverelRules.Instance.Initial(config, 7L), 0).With(b => b.Round = 4);
            // Seat 0 is the local profile, and seat 3 is the bot with an empty name and no avatar.
            var names = new[] { ProfileStore.DisplayName, "ريم", "فهد", "" };
            var avatars = new[] { ProfileStore.AvatarId, "reem", "fahd", null };
            var seats = new List<OnlineSeat>();
            for (int k = 0; k < 4; k++)
            {
                // UserId is "me" for seat 0, "p1" and "p2" for the others, and null for the bot.
                // Levels run 12, 13, 14 for seats 0-2 and are null for the bot. Seats 0-2 are
                // marked Auto.
                seats.Add(new OnlineSeat
                {
                    Seat = k,
                    UserId = k == 3 ? null : k == 0 ? "me" : "p" + k,
                    Name = names[k],
                    AvatarId = avatars[k],
                    IsBot = k == 3,
                    Level = k != 3 ? 12 + k : (int?)null,
                    Auto = k == 0 || k == 1 || k == 2,
                });
            }
            // Return deadlines are absolute Unix milliseconds, so they are taken from the clock
            // when the preview is built.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Seat 0 gets a 42-second window only when not lost and myWindow is true, and seat 1
            // always gets 30 seconds. Seat 2 is always lost. GoalCount is set to 2 only for the
            // knockout "qualify" goal.
            var view = new OnlineView
            {
                MatchId = "dev.match",
                Players = seats,
                Waiting = new List<OnlineWaiter>(),
                State = state,
                TurnSeconds = 15,
                SecondsLeft = 15f,
                ReceivedAt = Time.realtimeSinceStartup,
                Competition = new MatchCompetition
                {
                    TournamentId = league ? "r22-l-run" : "r22-k-run",
                    Rounds = 3,
                    ExtraRounds = 1,
                    Goal = league ? "league" : "qualify",
                    GoalCount = league ? (int?)null : 2,
                    ReturnBy = new long?[] { !lost && myWindow ? now + 42000L : (long?)null, now + 30000L, null, null },
                    Lost = new[] { lost, false, true, false },
                },
            };
            var info = new CompetitionTableInfo(league ? "r22-l-run" : "r22-k-run", league, new FixtureCompetitions());
            // The table is built around a fixture session, with the competition info attached and
            // recording turned off.
            var screen = RoomsRoutes.OnlineTable(OnlineMatchSession.Fixture(view), a =>
            {
                a.Competition = info;
                a.Record = false;
            });
            // The panel is opened through the router 1500 ms after the screen is built, so it
            // appears over the table rather than before it.
            if (panel >= 0)
                screen.Root.schedule.Execute(() => FenverelApp.Instance.Router.Open(new TableStandingsPanel(info, panel))).StartingIn(1500L);
            return screen;
        }

        static KkScreen BintTable(bool lost, int panel, bool league)
        {
            // Mirrors Table for Bint, but leaves out myWindow and GoalCount. Seat 0's 42-second
            // window depends only on lost, and SecondsLeft is -1.
            var state = BintFixtures.Play(4, 3L, 2, 1, true, 2);
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var online = new DevBintOnline
            {
                First = new BintOnlineUpdate
                {
                    View = BintView.From(state, 0),
                    Auto = true,
                    SecondsLeft = -1d,
                    AutoSeats = new[] { true, true, true, false },
                    AwaySeats = new bool[4],
                    PlayerSeats = new[] { 0, 1, 2, 3 },
                    Competition = new MatchCompetition
                    {
                        TournamentId = league ? "r22-l-run" : "r22-k-run",
                        Rounds = 2,
                        ExtraRounds = 1,
                        Goal = league ? "league" : "qualify",
                        ReturnBy = new long?[] { lost ? (long?)null : now + 42000L, now + 30000L, null, null },
                        Lost = new[] { lost, false, true, false },
                    },
                },
            };
            // Game is set to Bint so the table info and standings panel treat the competition as a
            // Bint one.
            var info = new CompetitionTableInfo(league ? "r22-l-run" : "r22-k-run", league, new FixtureCompetitions()) { Game = CompGame.Bint };
            var screen = BintRoutes.Table(new BintArgs { Seats = 4, Online = online, Competition = info, RecordMatch = false });
            if (panel >= 0)
                screen.Root.schedule.Execute(() => FenverelApp.Instance.Router.Open(new TableStandingsPanel(info, panel))).StartingIn(1500L);
            return screen;
        }

        // A finished Bint league game; when the match is over the league standing replaces it.
        static KkScreen BintLeagueEnd()
        {
            // The match state is already at game end. Rounds copies its round, so the competition
            // reports the round the game finished on.
            var state = BintFixtures.GameEnd(4, 5L);
            var online = new DevBintOnline
            {
                First = new BintOnlineUpdate
                {
                    View = BintView.From(state, 0),
                    SecondsLeft = -1d,
                    AutoSeats = new bool[4],
                    AwaySeats = new bool[4],
                    PlayerSeats = new[] { 0, 1, 2, 3 },
                    Competition = new MatchCompetition { TournamentId = "r22-l-run", Rounds = state.Round, Goal = "league" },
                },
            };
            // One fixtures instance is shared by the table's competition info and the standing
            // screen that replaces it.
            var fixtures = new FixtureCompetitions();
            return BintRoutes.Table(new BintArgs
            {
                Seats = 4,
                Online = online,
                RecordMatch = false,
                Competition = new CompetitionTableInfo("r22-l-run", true, fixtures) { Game = CompGame.Bint },
                MatchOver = () => FenverelApp.Instance.Router.Replace(new LeagueStandingScreen("r22-l-run", 2, 5, 3, fixtures, false)),
            });
        }

        /// <summary>
        /// The notice is delivered 1200 ms after the table is built, and it targets the same
        /// running league id the table uses. The name for that id is remembered first, before the
        /// notice arrives.
        /// </summary>
        static KkScreen TableNotice()
        {
            var screen = Table(false, -1, true);
            CompetitionNotices.Remember("r22-l-run", "دوري الربع");
            screen.Root.schedule.Execute(() => CompetitionWatch.Deliver(new CompetitionNotice
            {
                TournamentId = "r22-l-run",
                Kind = "seatComputer",
                Name = "ريم",
                Reason = "excluded",
            })).StartingIn(1200L);
            return screen;
        }
    }
}
