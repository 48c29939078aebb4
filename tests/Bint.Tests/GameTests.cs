// Plays Bint games through the table's own controller, the player's moves chosen by a bot and made through the player's intents.
using System.Linq;
using Fenverel.Bint;
using Fenverel.Domain;
using Fenverel.Domain.Bint;
using Fenverel.Features.Tutorial.Bint;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fenverel.BintTests;

public class GameTests
{
    /// Ticks the table a quarter second at a time; whenever the player is asked, the Normal bot's choice is tapped in.
    static BintController PlayOut(BintController c)
    {
        c.CuePlayer = _ => { };
        var mine = GameRandom.Seeded(99);
        c.ConfirmDealer();
        for (int tick = 0; tick < 400000 && c.View.Phase != BintPhase.GameOver; tick++)
        {
            c.Tick(0.25f);
            if (c.Busy) continue;
            if (c.View.Phase == BintPhase.RoundOver) { Assert.True(c.Next()); continue; }
            if (!c.CanSelectPass && !c.CanDeclare && !c.MyTurn) continue;
            var m = BintBot.Choose(c.View, BotLevel.Normal, mine);
            bool ok = m.Kind switch
            {
                BintMoveKind.Pass => m.Cards.All(c.TogglePass) && c.ConfirmPass(),
                BintMoveKind.Reveal => c.Reveal(m.Card),
                BintMoveKind.Minus => c.Minus(),
                BintMoveKind.Ready => c.Ready(),
                BintMoveKind.Sawa => c.Sawa(),
                _ => c.Play(m.Card),
            };
            Assert.True(ok, m.Kind + " refused: " + c.RejectKey);
        }
        Assert.Equal(BintPhase.GameOver, c.View.Phase);
        return c;
    }

    [Fact]
    public void FourSeatsAgainstBotsPlaysToTheLimit()
    {
        int rounds = 0, ended = 0;
        var c = new BintController(4, BotLevel.Normal, 3);
        c.RoundFinished += _ => rounds++;
        c.GameFinished += _ => ended++;
        Assert.True(c.Picking);

        var v = PlayOut(c).View;

        Assert.False(c.Auto);
        Assert.Equal(1, ended);
        Assert.Equal(v.History.Count, rounds);
        Assert.True(v.Totals.Max() >= v.Limit);
        Assert.Equal(v.Totals.Min(), v.Totals[v.Winner]);
    }

    [Fact]
    public void ConfirmingThePassTakesTheClockOffThePlayersSeat()
    {
        var c = new BintController(4, BotLevel.Normal, 3, dealerPick: false);
        c.CuePlayer = _ => { };
        for (int tick = 0; tick < 400 && !c.CanSelectPass; tick++) c.Tick(0.25f);
        Assert.Equal(0, c.ClockSeat);

        var m = BintBot.Choose(c.View, BotLevel.Normal, GameRandom.Seeded(99));
        Assert.True(m.Cards.All(c.TogglePass) && c.ConfirmPass());

        // The bots are still choosing, so the step and its clock key stay the same.
        Assert.Equal(BintPhase.Pass, c.View.Phase);
        Assert.Equal(-1, c.ClockSeat);
    }

    [Fact]
    public void TiedLowestTotalsPlayADecidingRoundOnlyAmongThemselves()
    {
        // The end lesson's last trick from 102, 141, 96, 105: seat 1 passes 151 while seats 0 and 2 tie at 106.
        var c = new BintController(4, BotLevel.Normal, 5, initial: BintLessonCatalog.EndScene(new[] { 102, 141, 96, 105 }));

        var v = PlayOut(c).View;

        Assert.False(v.History[0].Fasl);
        Assert.All(v.History.Skip(1), r => Assert.True(r.Fasl));
        Assert.Equal(new[] { 157, 111 }, new[] { v.Totals[1], v.Totals[3] });
        Assert.Contains(v.Winner, new[] { 0, 2 });
    }
}
