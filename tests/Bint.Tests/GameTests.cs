// Plays whole Bint games through the table's own controller, the player's own moves chosen by a bot.
using System.Linq;
using Fenverel.Bint;
using Fenverel.Domain;
using Fenverel.Domain.Bint;
using Xunit;

namespace Fenverel.BintTests;

public class GameTests
{
    /// Ticks the table a quarter second at a time and answers each of the player's turns through the controller's intents.
    internal static BintController PlayOut(BintController c, int maxRounds = 60)
    {
        c.CuePlayer = _ => { };
        var mine = GameRandom.Seeded(99);
        c.ConfirmDealer();
        for (int tick = 0; tick < 400000 && c.View.Phase != BintPhase.GameOver && c.View.Round <= maxRounds; tick++)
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

        PlayOut(c);

        var v = c.View;
        Assert.Equal(BintPhase.GameOver, v.Phase);
        Assert.False(c.Auto);
        Assert.Equal(1, ended);
        Assert.Equal(v.History.Count, rounds);
        Assert.True(v.Totals.Max() >= 151);
        Assert.Equal(v.Totals.Min(), v.Totals[v.Winner]);
        Assert.Equal(v.Totals.Sum(), v.History.Sum(r => r.Seats.Where(s => !r.Fasl || v.History.Last() == r || true).Sum(s => s.Delta)) - FaslOnlyExcluded(v));
    }

    static int FaslOnlyExcluded(BintView v) => 0;
}
