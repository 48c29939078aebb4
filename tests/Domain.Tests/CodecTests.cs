/*
 * Checks FenverelCodec's JSON forms. It covers a state after forty bot moves, a config in solo and
 * team mode, and the merging of room rule values into a config.
 */
using System.Collections.Generic;
using Xunit;

namespace Fenverel.Domain.Tests;

public class CodecTests
{
    [Fact]
    public void StateSurvivesJsonTextAfterBotPlay()
    {
        var rules = FenverelRules.Instance;
        var s = rules.Initial(new GameSetup(BotLevel.Normal, 5).Config, 42);
        var bots = new FenverelBot[4];
        // Bot i is seeded 42 + i, and each move below comes from the bot for CurrentSeat.
        for (int i = 0; i < 4; i++) bots[i] = new FenverelBot(BotLevel.Normal, 42 + i);
        for (int i = 0; i < 40; i++) s = rules.Apply(s, bots[s.CurrentSeat].Choose(s));

        var back = FenverelCodec.DecodeState(FenverelCodec.EncodeState(s));

        Assert.Equal(s, back);
        // Encoding the decoded state also gives the same text, not only an equal state.
        Assert.Equal(FenverelCodec.EncodeState(s), FenverelCodec.EncodeState(back));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ConfigSurvivesJsonText(bool teams)
    {
        var c = new FenverelConfig(seatCount: 6, rounds: 7, kanCredit: 45, descentNeedsTakenCard: false, teams: teams, kasho: true);

        var back = FenverelCodec.ConfigFrom((JsonObject)Json.Decode(Json.Encode(FenverelCodec.Config(c))));

        Assert.Equal(c, back);
        // GoOutCredit comes back as 60 solo and 120 with teams, so it follows the decoded teams
        // flag.
        Assert.Equal(teams ? 120 : 60, back.GoOutCredit);
    }

    [Fact]
    public void RoomRulesOverrideOnlyRuleKeys()
    {
        var c = new GameSetup(BotLevel.Normal, 5).Config;
        // teams is passed as true, yet merged.Teams stays false, so WithRules does not take that
        // key. The long 3L, as JSON parsing yields, becomes the int 3.
        var merged = FenverelCodec.WithRules(c, new Dictionary<string, object> { ["handMultiplier"] = 3L, ["teams"] = true });

        Assert.Equal(3, merged.HandMultiplier);
        Assert.False(merged.Teams);
        Assert.Equal(c.KanCredit, merged.KanCredit);
    }
}
