using System;
using System.Linq;
using Fenverel.Features.Tutorial.Bint;
using Fenverel.Tutorial;
using Fenverel.Domain;
using Xunit;
using Xunit.Abstractions;

namespace Fenverel.BintTests;

public class ProbeTests
{
    readonly ITestOutputHelper _out;
    public ProbeTests(ITestOutputHelper o) { _out = o; }
    static string N(int c) => Kc.RankLabel(c) + "SHDC"[(int)Kc.Suit(c)];
    static string A(TutorialArg a) => a switch { NumArg n => n.Value.ToString(), CardArg c => N(c.Card), SeatArg s => "seat" + s.Seat, CardsArg cs => string.Join(" ", cs.Cards.Select(N)), KeyArg k => k.Key, _ => a?.ToString() };
    static string T(TutorialText t) => t == null ? "-" : t.Key.Replace("bint_tutorial.lessons.", "") + "(" + string.Join(", ", t.Args.Select(A)) + ")";

    [Fact]
    public void Dump()
    {
        foreach (var l in BintLessonCatalog.All)
        {
            var s = BintLessonSession.Start(l);
            for (int i = 0; i < 60 && !s.Finished; i++)
            {
                _out.WriteLine("  " + T(s.Instruction) + (s.Step is BintQuizStep q ? " options=" + string.Join("|", q.Options.Select(T)) + " answer=" + q.Answer() : ""));
                if (!s.CanAdvance) { s = BintTutorialDev.Solve(s); _out.WriteLine("    -> " + string.Join(" / ", s.Feedback?.Lines.Select(T) ?? new string[0])); }
                s = s.Next();
            }
        }
    }
}
