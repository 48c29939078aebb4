// Plays whole matches through the table's own controller, the seat of the player handed to the machine.
using Fenverel.Domain;
using Fenverel.Domain.Pairs;
using Fenverel.Table;
using Xunit;

namespace Fenverel.TableTests;

public class TableMatchTests
{
    /// Ticks the table a quarter second at a time until the match is over; the result countdown moves each round on.
    static TableController PlayOut(FenverelConfig cfg, TeamLayout teams)
    {
        var c = new TableController(5, cfg) { Teams = teams, CuePlayer = _ => { }, Voice = null };
        c.DevAutoPlay();
        for (int tick = 0; tick < 200000 && c.Game.Phase != TurnPhase.MatchOver; tick++) c.Tick(0.25f);
        Assert.Equal(TurnPhase.MatchOver, c.Game.Phase);
        return c;
    }

    [Fact]
    public void SoloFourSeatsPlaysEveryRoundToTheEnd()
    {
        var c = PlayOut(new GameSetup(BotLevel.Normal, 2).Config, null);

        Assert.Equal(2, c.Game.RoundEndings.Count);
        var outcome = FenverelRules.Instance.Outcome(c.Game);
        Assert.Equal(c.Game.Totals[outcome.Ranking[0]], System.Linq.Enumerable.Min(c.Game.Totals));
    }

    [Fact]
    public void PairsSeatsPartnersAcrossAndRanksByTeamTotal()
    {
        var c = PlayOut(new GameSetup(BotLevel.Normal, 2, 4, teams: true).Config, TeamLayout.Opposite(4));

        Assert.Equal(2, c.Teams.PartnerOf(0));
        var outcome = FenverelRules.Instance.Outcome(c.Game);
        Assert.Equal(outcome.Ranking, TeamScoring.SeatRanking(c.Teams, c.Game.Totals));
        int[] team = TeamScoring.Totals(c.Teams, c.Game.Totals);
        Assert.True(team[c.Teams.TeamOf(outcome.Ranking[0])] <= team[1 - c.Teams.TeamOf(outcome.Ranking[0])]);
    }

    [Fact]
    public void SoakFinishesEverySession()
    {
        var result = TableSoak.Run(new[] { 4 }, 2, rounds: 2);

        Assert.True(result.Finished == result.Matches, result.ToString());
    }
}
