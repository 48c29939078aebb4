/*
 * Checks MeldRules.Classify on three-card groups and MeldSolver.Best on a whole hand. Cards turns
 * suit and rank pairs into the ids that Kc.Make builds.
 */
using Xunit;

namespace Fenverel.Domain.Tests;

public class MeldTests
{
    static int[] Cards(params (Suit suit, int rank)[] cards)
    {
        var ids = new int[cards.Length];
        for (int i = 0; i < ids.Length; i++) ids[i] = Kc.Make(cards[i].suit, cards[i].rank);
        return ids;
    }

    [Fact]
    public void ThreeInSuitSequenceIsARun()
    {
        var shape = MeldRules.Classify(Cards((Suit.Heart, 10), (Suit.Heart, 8), (Suit.Heart, 9)));
        Assert.Equal(MeldKind.Run, shape.Kind);
        // Classify returns the cards sorted upward, 8, 9 and 10, whatever order they came in.
        Assert.Equal(Cards((Suit.Heart, 8), (Suit.Heart, 9), (Suit.Heart, 10)), shape.Cards);
    }

    /// <summary>
    /// 9, 10 and 12 of clubs skip rank 11, so Classify returns null.
    /// </summary>
    [Fact]
    public void RunWithAGapIsRefused() =>
        Assert.Null(MeldRules.Classify(Cards((Suit.Club, 9), (Suit.Club, 10), (Suit.Club, 12))));

    [Fact]
    public void AceEndsARunHighOrLowButDoesNotWrap()
    {
        // Rank 1 follows 13 in Q-K-A and precedes 2 in A-2-3, but K-A-2 is refused.
        Assert.Equal(MeldKind.Run, MeldRules.Classify(Cards((Suit.Diamond, 12), (Suit.Diamond, 13), (Suit.Diamond, 1))).Kind);
        Assert.Equal(MeldKind.Run, MeldRules.Classify(Cards((Suit.Diamond, 1), (Suit.Diamond, 2), (Suit.Diamond, 3))).Kind);
        Assert.Null(MeldRules.Classify(Cards((Suit.Club, 13), (Suit.Club, 1), (Suit.Club, 2))));
    }

    [Fact]
    public void DescentNeedsTwoRunsAndEnoughPoints()
    {
        // Fourteen cards: a spade run 1 to 3, three sevens, a heart run 10 to 13, and four loose
        // cards.
        var hand = Cards((Suit.Spade, 1), (Suit.Spade, 2), (Suit.Spade, 3), (Suit.Heart, 7), (Suit.Diamond, 7),
            (Suit.Club, 7), (Suit.Heart, 10), (Suit.Heart, 11), (Suit.Heart, 12), (Suit.Heart, 13),
            (Suit.Diamond, 2), (Suit.Club, 5), (Suit.Club, 9), (Suit.Diamond, 13));

        // The best arrangement with at least two runs is worth 76.
        var best = MeldSolver.Best(hand, minRuns: 2);
        Assert.Equal(76, best.Value);
        Assert.Equal(2, best.Runs);
        // Requiring 85 gives null, because no arrangement with two runs reaches it.
        Assert.Null(MeldSolver.Best(hand, minRuns: 2, minValue: 85));
    }
}
