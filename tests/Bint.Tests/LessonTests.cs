// Walks every Bint lesson's scene to its end through the lesson session, as the solver does.
using System;
using System.Linq;
using Fenverel.Features.Tutorial.Bint;
using Xunit;
using Xunit.Abstractions;

namespace Fenverel.BintTests;

public class LessonTests
{
    readonly ITestOutputHelper _out;
    public LessonTests(ITestOutputHelper o) { _out = o; }

    [Fact]
    public void Probe()
    {
        foreach (var id in new[] { "table", "points", "dealer", "trick", "follow", "void", "pass", "double", "minus", "score", "collect", "end" })
        {
            try
            {
                var m = typeof(BintLessonCatalog).GetMethod(char.ToUpper(id[0]) + id.Substring(1), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                var l = (BintLesson)m.Invoke(null, null);
                var s = BintTutorialDev.Advance(BintLessonSession.Start(l));
                _out.WriteLine(id + ": finished=" + s.Finished + " step=" + s.StepIndex + " mistakes=" + s.Mistakes);
            }
            catch (Exception e) { _out.WriteLine(id + ": " + (e.InnerException ?? e).GetType().Name + " " + (e.InnerException ?? e).Message); }
        }
    }
}
