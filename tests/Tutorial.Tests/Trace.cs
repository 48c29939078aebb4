using System;
using System.Linq;
using Fenverel.Domain;
using Fenverel.Tutorial;
using Xunit;
using Xunit.Abstractions;

public class Trace
{
    readonly ITestOutputHelper o;
    public Trace(ITestOutputHelper o) { this.o = o; }
    string Args(TutorialText t) => string.Join(",", t.Args.Select(a => a switch { NumArg n => n.Value.ToString(), CardArg c => TutorialCards.Label(c.Card), CardsArg cs => TutorialCards.Labels(cs.Cards), SeatArg s => "seat" + s.Seat, _ => "?" }));

    [Fact]
    public void Run()
    {
        foreach (var l in LessonCatalog.All)
        {
            o.WriteLine("== " + l.Id);
            var s = LessonSession.Start(l);
            for (int i = 0; i < 80 && !s.Finished; i++)
            {
                if (s.CanAdvance) { s = s.Next(); continue; }
                var h = s.Hint();
                o.WriteLine($"  [{s.StepIndex} {s.Step.Id}] hint cards={TutorialCards.Labels(h.Marks.GoodCards)} spots={string.Join(",", h.Marks.GoodSpots)} melds={string.Join(",", h.Marks.GoodMelds)}");
                var n = TutorialDev.Solve(s);
                if (n == s) break;
                s = n;
                var g = s.Game;
                o.WriteLine($"    -> {s.Feedback?.Tone} {string.Join(" / ", s.Feedback?.Lines.Select(x => x.Key + "(" + Args(x) + ")") ?? new string[0])}" +
                    (g == null ? "" : $" phase={g.Phase} hand={TutorialCards.Labels(g.Hands[0])} melds={string.Join(" ; ", g.Melds.Select(m => m.Id + ":" + m.Owner + ":" + TutorialCards.Labels(m.Cards)))} totals={string.Join(",", g.Totals)}"));
            }
            o.WriteLine("  finished=" + s.Finished);
        }
        var lg = LessonCatalog.LedgerScene();
        o.WriteLine("ledger history " + string.Join(" / ", lg.RoundHistory.Select(r => string.Join(",", r))) + " totals " + string.Join(",", lg.Totals) + " places " + string.Join(",", lg.Places));
    }
}
