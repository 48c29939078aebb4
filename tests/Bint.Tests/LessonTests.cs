// Walks every Bint lesson's scene to its end through the lesson session, as the tutorial's own solver plays it.
using System.Collections.Generic;
using System.Linq;
using Fenverel.Domain.Bint;
using Fenverel.Features.Tutorial.Bint;
using Xunit;

namespace Fenverel.BintTests;

public class LessonTests
{
    public static IEnumerable<object[]> Lessons => BintLessonCatalog.All.Select(l => new object[] { l.Id });

    [Theory]
    [MemberData(nameof(Lessons))]
    public void EachLessonWalksToItsEndWithoutAMistake(string id)
    {
        var s = BintTutorialDev.Advance(BintLessonSession.Start(BintLessonCatalog.ById(id)));

        Assert.True(s.Finished, id + " stopped at step " + s.StepIndex);
        Assert.Equal(0, s.Mistakes);
    }

    [Fact]
    public void ComputedAnswersAgreeWithTheLessonTexts()
    {
        var book = new BintOptions();
        // "Whoever takes the card pays": seat 2 took the queen the student showed.
        Assert.Equal(2, BintLessonCatalog.QueenPaidBy());
        // "3 hearts with minus": the three points plus the penalty.
        Assert.Equal(3 + book.MinusPenalty, BintLessonCatalog.MinusFailScore());
        // "The lowest total wins" once seat 1 passes the limit.
        var end = BintLessonCatalog.EndAfter();
        Assert.True(end.Totals[1] > book.Limit);
        Assert.Equal(end.Totals.Min(), end.Totals[end.Winner]);
        // "If they tie, they play a deciding round."
        var fasl = BintLessonCatalog.FaslExample();
        Assert.Equal(fasl.Totals[fasl.FaslSeats[0]], fasl.Totals[fasl.FaslSeats[1]]);
    }
}
