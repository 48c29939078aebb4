/*
 * Plays whole Fenverel matches with seeded bots and asserts that every chosen move is legal. It
 * pins the final totals and rankings for a four-seat solo match and for a six-seat pairs match
 * scored through TeamScoring.
 */
using Fenverel.Domain.Pairs;
using Xunit;

namespace Fenverel.Domain.Tests;

public class FenverelMatchTests
{
    /// Bots seeded seed + seat play every seat, each move for the seat to act, until MatchOver.
    static FenverelState PlayOut(FenverelConfig cfg, BotLevel level, long seed)
    {
        var rules = FenverelRules.Instance;
        var s = rules.Initial(cfg, seed);
        var bots = new FenverelBot[cfg.SeatCount];
        for (int i = 0; i < bots.Length; i++) bots[i] = new FenverelBot(level, seed + i);
        // 20000 moves bound the loop, and the assertion after it fails if MatchOver was not
        // reached.
        for (int guard = 0; guard < 20000 && s.Phase != TurnPhase.MatchOver; guard++)
        {
            var m = bots[s.CurrentSeat].Choose(s);
            Assert.True(rules.IsLegal(s, m), m.ToString());
            s = rules.Apply(s, m);
        }
        Assert.Equal(TurnPhase.MatchOver, s.Phase);
        return s;
    }

    [Fact]
    public void SoloFourSeatsMatchEndsWithLowestTotalFirst()
    {
        var s = PlayOut(new GameSetup(BotLevel.Normal, 5).Config, BotLevel.Normal, 1);

        Assert.Equal(new[] { 154, 825, 441, 160 }, s.Totals);
        Assert.Equal(5, s.RoundEndings.Count);
        var outcome = FenverelRules.Instance.Outcome(s);
        Assert.Equal(GameOutcomeKind.Decided, outcome.Kind);
        // The lowest total ranks first: 154, 160, 441 and 825 give seats 0, 3, 2 and 1.
        Assert.Equal(new[] { 0, 3, 2, 1 }, outcome.Ranking);
        Assert.Equal(0, outcome.Winner);
    }

    [Fact]
    public void PairsSixSeatsRankTeamsOfPartnersAcross()
    {
        var cfg = new GameSetup(BotLevel.Normal, 7, 6, teams: true).Config;
        var s = PlayOut(cfg, BotLevel.Normal, 1);
        // Partners sit across the table: 790 + 532 = 1322 for seats 0 and 3, 720 + 496 = 1216 for
        // seats 1 and 4, and 268 + 690 = 958 for seats 2 and 5.
        var teams = TeamLayout.Opposite(6);

        Assert.Equal(new[] { 790, 720, 268, 532, 496, 690 }, s.Totals);
        Assert.Equal(new[] { 1322, 1216, 958 }, TeamScoring.Totals(teams, s.Totals));
        // The team of seats 2 and 5 has the lowest sum, 958, so team index 2 ranks first.
        Assert.Equal(new[] { 2, 1, 0 }, TeamScoring.Ranking(teams, s.Totals));
        var outcome = FenverelRules.Instance.Outcome(s);
        // Seats are ranked team by team, with the lower total first inside a team: 268 before 690,
        // 496 before 720, then 532 before 790.
        Assert.Equal(new[] { 2, 5, 4, 1, 3, 0 }, outcome.Ranking);
        Assert.Equal(outcome.Ranking, TeamScoring.SeatRanking(teams, s.Totals));
        Assert.Equal(3, teams.PartnerOf(0));
        // Seat 5 belongs to the first-placed team, so its place is 0.
        Assert.Equal(0, TeamScoring.PlaceOfSeat(teams, s.Totals, 5));
    }
}
