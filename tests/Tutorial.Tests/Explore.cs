using System;
using System.Linq;
using Fenverel.Tutorial;
using Xunit;
using Xunit.Abstractions;

public class Explore
{
    readonly ITestOutputHelper o;
    public Explore(ITestOutputHelper o) { this.o = o; }

    [Fact]
    public void Walk()
    {
        foreach (var l in LessonCatalog.All)
        {
            string msg;
            try
            {
                var s = LessonSession.Start(l);
                for (int i = 0; i < 80 && !s.Finished; i++)
                {
                    var n = s.CanAdvance ? s.Next() : TutorialDev.Solve(s);
                    if (n == s) break;
                    s = n;
                }
                msg = s.Finished ? "finished" : $"stuck at {s.StepIndex} {s.Step?.Id} fb={string.Join("|", s.Feedback?.Lines.Select(x => x.Key) ?? new string[0])} phase={s.Game?.Phase}";
            }
            catch (Exception e) { msg = "throws " + e.GetType().Name + ": " + e.Message; }
            o.WriteLine(l.Id + ": " + msg);
        }
    }
}
