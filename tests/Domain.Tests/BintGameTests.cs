/*
 * Plays Bint games with Normal bots in every seat through BintRules, checking each move with Check
 * before Apply. One fact plays a four-seat game to the 151 limit and pins its seeded result. The
 * other stops partway through a game and checks that a seat's view survives encoding to JSON text
 * and back.
 */
using Fenverel.Domain.Bint;
using Xunit;

namespace Fenverel.Domain.Tests;

public class BintGameTests
{
    /// One bot move: Next at round end, the seat on turn in Play, else the first seat yet to act.
    static BintState Step(BintState s, GameRandom[] rng)
    {
        BintMove m = null;
        if (s.Phase == BintPhase.RoundOver) m = BintMove.Next(0);
        else
            for (int k = 0; k < s.Seats && m == null; k++)
            {
                // In Play only the seat on turn may move, so every pass of k picks that same seat.
                // In the other phases k walks the seats in order.
                int seat = s.Phase == BintPhase.Play ? s.Turn : k;
                // Seats that already chose their pass, or are already marked ready in the window,
                // are skipped.
                if (s.Phase == BintPhase.Pass && s.PassChoice[seat] != null) continue;
                if (s.Phase == BintPhase.Window && s.Ready[seat]) continue;
                m = BintBot.Choose(BintView.From(s, seat), BotLevel.Normal, rng[seat]);
            }
        // Check returns null for a legal move, and any other result fails the fact.
        Assert.Null(BintRules.Check(s, m));
        return BintRules.Apply(s, m);
    }

    /// Normal bots seeded seed * 31 + seat, as the table's fixtures play them.
    static GameRandom[] Bots(int seats, long seed)
    {
        var rng = new GameRandom[seats];
        // Seed 0 gives seat 2 the seed 2, and seed 1 would give it 33.
        for (int i = 0; i < seats; i++) rng[i] = GameRandom.Seeded(seed * 31 + i);
        return rng;
    }

    [Fact]
    public void FourSeatGameWithBotsRunsToTheLimit()
    {
        var s = BintRules.NewGame(new BintConfig(4, 151), 0);
        var rng = Bots(4, 0);
        // 5000 steps bound the loop, and the phase assertion that follows fails if GameOver was
        // never reached.
        for (int guard = 0; guard < 5000 && s.Phase != BintPhase.GameOver; guard++) s = Step(s, rng);

        Assert.Equal(BintPhase.GameOver, s.Phase);
        Assert.Equal(11, s.History.Count);
        // Seat 3's 152 is over the 151 limit, making it the only loser. Seat 0's 63 is the lowest
        // total, and it wins and ranks first.
        Assert.Equal(new[] { 63, 109, 101, 152 }, s.Totals);
        Assert.Equal(0, s.Winner);
        Assert.Equal(new[] { 3 }, s.Losers);
        Assert.Equal(0, BintRules.Ranking(s)[0]);
    }

    [Fact]
    public void SeatViewSurvivesJsonText()
    {
        var s = BintRules.NewGame(new BintConfig(5, 151), 0);
        var rng = Bots(5, 0);
        while (s.Round < 2 || s.Phase != BintPhase.Play || s.TrickNo < 3) s = Step(s, rng);
        // By this point round 2 is in its play phase at trick 3 or later, so seat 2's view holds a
        // partly played hand.
        string text = Json.Encode(BintView.From(s, 2).ToJson());

        var back = BintView.FromJson(Json.Decode(text));

        // Re-encoding the decoded view gives identical text, so no field is lost or reordered.
        Assert.Equal(text, Json.Encode(back.ToJson()));
        Assert.Equal(s.Hands[2].Count, back.Hand.Length);
        Assert.Equal(s.Totals, back.Totals);
    }
}
