/*
 * Builds the league and competition screens, either against the shared Competitions.Gateway or,
 * for named preview routes, against a new FixtureCompetitions instance each time. Public entry
 * points always use the shared gateway, while the internal overloads accept any gateway, and the
 * internal Create also reports its result through a bool callback. Named maps a preview name to a
 * screen, and DevTableWithStandings builds a seven-seat table preview that can open a standings
 * panel after a delay.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.UI;
using Fenverel.App;
using Fenverel.Core.Loc;
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.Table;

namespace Fenverel.Tournaments
{
    
    public static class LeaguesRoutes
    {
        
        /// <summary>
        /// With no arguments this lists public leagues and passes a null code.
        /// </summary>
        public static KkScreen List(string code = null, LeagueScope scope = LeagueScope.Public) =>
            new LeaguesListScreen(Competitions.Gateway, code, scope);
        
        public static KkScreen Create() =>
            new LeagueCreateScreen(Competitions.Gateway);
        
        /// <summary>
        /// Detail always opens the read-only CompetitionScreen, while Legacy opens
        /// LeagueDetailScreen for the same id.
        /// </summary>
        public static KkScreen Detail(string id) =>
            new CompetitionScreen(id, Competitions.Gateway, league: true);
        
        internal static KkScreen Detail(string id, ICompetitionsGateway g) => new CompetitionScreen(id, g, league: true);
        
        internal static KkScreen Legacy(string id, ICompetitionsGateway g) => new LeagueDetailScreen(id, g);
        
        internal static KkScreen Create(ICompetitionsGateway g, Action<bool> onCreated) => new LeagueCreateScreen(g, onCreated);
        
        /// <summary>
        /// The match and round counts pass straight through to LeagueStandingScreen.
        /// </summary>
        public static KkScreen Standing(string id, int finishedMatch, int matches, int rounds) =>
            new LeagueStandingScreen(id, finishedMatch, matches, rounds, Competitions.Gateway);

        
        /// <summary>
        /// Formats the progress chip, so MatchChip(2, 5) gives "2 / 5".
        /// </summary>
        public static string MatchChip(int match, int matches) => $"{match} / {matches}";

        
        /// <summary>
        /// Unknown names return null, so callers must check before opening. "leagues_offline"
        /// passes a null gateway, and every other fixture case builds its own FixtureCompetitions.
        /// </summary>
        public static KkScreen Named(string name) => name switch
        {
            
            "leagues" => new LeaguesListScreen(new FixtureCompetitions()),
            "leagues_private" => new LeaguesListScreen(new FixtureCompetitions(), scope: LeagueScope.Private),
            "leagues_official" => new LeaguesListScreen(new FixtureCompetitions(), scope: LeagueScope.Official),
            "leagues_offline" => new LeaguesListScreen(null),
            "season_board" => new LeaguesListScreen(new FixtureCompetitions(), scope: LeagueScope.Official, openBoard: true),
            "league_create" => new LeagueCreateScreen(new FixtureCompetitions()),
            
            "league_seat" => new LeagueDetailScreen("l-pub", new FixtureCompetitions()),
            "league_host" => new LeagueDetailScreen("l-host", new FixtureCompetitions()),
            "league_running" => new LeagueDetailScreen("l-run", new FixtureCompetitions()),
            "league_gated" => new LeagueDetailScreen("l-gate", new FixtureCompetitions()),
            "league_official" => new LeagueDetailScreen("l-off", new FixtureCompetitions()),
            "league_interim" => new LeagueStandingScreen("l-mid", 1, 2, 5, new FixtureCompetitions(), autoJoin: false),
            "league_final" => new LeagueStandingScreen("l-end", 2, 2, 5, new FixtureCompetitions(), autoJoin: false),
            "league_computing" => new LeagueStandingScreen("l-mid", 2, 2, 5, new FixtureCompetitions(), autoJoin: false),
            
            "league_table" =>
                AppRoutes.Table(new TableArgs {
                    Seats = 7, Seed = 0, DealerPick = false, AnimateDeal = false, Record = false,
                    MatchChip = MatchChip(2, 2), MatchChipLabel = "league_flow.chip_match".Tr() }),
            "league_live_demo" => new LeagueDetailScreen("l-run", new FixtureCompetitions(), LeagueDetailScreen.Open.Live),
            
            "league_table_standings" => DevTableWithStandings(
                new CompetitionTableInfo("l-run", true, new FixtureCompetitions()), 0),
            "league_table_trophy" => DevTableWithStandings(
                new CompetitionTableInfo("l-run", true, new FixtureCompetitions()), -1),
            "league_table_rules" => DevTableWithStandings(
                new CompetitionTableInfo("l-run", true, new FixtureCompetitions()), 1),
            _ => null
        };

        
        /// <summary>
        /// A negative tab only shows the table. With tab 0 or 1, that tab index is passed to
        /// TableStandingsPanel.
        /// </summary>
        internal static KkScreen DevTableWithStandings(CompetitionTableInfo info, int tab)
        {
            var root = AppRoutes.Table(new TableArgs {
                Seats = 7, Seed = 0, DealerPick = false, AnimateDeal = false, Record = false,
                MatchChip = MatchChip(2, 5), MatchChipLabel = "league_flow.chip_match".Tr(),
                Competition = info });
            // Execute(...).StartingIn(1500) uses the table root's scheduler, so the panel is
            // opened through the app router 1500 ms after the table is built, not at once.
            if (tab >= 0)
                root.Root.schedule.Execute(() =>
                    FenverelApp.Instance.Router.Open(new TableStandingsPanel(info, tab))).StartingIn(1500);
            return root;
        }
    }
}
