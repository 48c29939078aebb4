/*
 * Maps developer route names to screens, each built over its own new FixtureCompetitions instance;
 * an unknown name yields null.
 */
using Fenverel.Core.UI;

namespace Fenverel.Tournaments
{
    /// <summary>
    /// Dev routes: named screens over the fixture gateway - the competition
    /// browsers, competition details (optionally on a given tab) and the create flows
    /// preset to Bint.
    /// </summary>
    public static class OfficialDevRoutes
    {
        /// <summary>
        /// The league flag chooses between league and knockout, and tab optionally names the tab to
        /// open, such as "settings" or "rules".
        /// </summary>
        static CompetitionScreen Comp(string id, bool league, string tab = null) =>
            new CompetitionScreen(id, new FixtureCompetitions(), league, CompetitionScreen.DevOpen.None, tab);

        /// <summary>
        /// Several names share one competition id and differ only by the tab they open.
        /// </summary>
        public static KkScreen Named(string name) => name switch
        {
            "r1203_official" => new LeaguesListScreen(new FixtureCompetitions(), null, LeagueScope.Official),
            "r1203_tournaments" => new TournamentsListScreen(new FixtureCompetitions()),

            "r1203_ko_open" => Comp("0b7e5c1e-1203-4c0f-9a11-0000000c0001", false),
            "r1203_ko_open_settings" => Comp("0b7e5c1e-1203-4c0f-9a11-0000000c0001", false, "settings"),
            "r1203_ko_done" => Comp("0b7e5c1e-1203-4c0f-9a11-0000000c0002", false),
            "r1203_ko_done_settings" => Comp("0b7e5c1e-1203-4c0f-9a11-0000000c0002", false, "settings"),
            "r1203_league_open" => Comp("0b7e5c1e-1203-4c0f-9a11-0000000c0003", true),
            "r1203_league_done" => Comp("0b7e5c1e-1203-4c0f-9a11-0000000c0004", true),
            "r1205_bint_league_settings" => Comp("0b7e5c1e-1203-4c0f-9a11-0000000c0004", true, "settings"),
            "r1205_bint_league_rules" => Comp("0b7e5c1e-1203-4c0f-9a11-0000000c0004", true, "rules"),
            "r1205_bint_league_create" => new LeagueCreateScreen(new FixtureCompetitions(), null,
                d => d.Settings.SetGame(CompGame.Bint)),
            "r1205_bint_ko_create" => new TournamentCreateScreen(new FixtureCompetitions(), null,
                null, d => d.Settings.SetGame(CompGame.Bint)),

            _ => null,
        };
    }
}
