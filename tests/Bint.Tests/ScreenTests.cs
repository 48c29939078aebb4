// The Bint screens as the program joins them: the player booted in-process as stubs/Player does, offline,
// then each job's screen opened on the app's router and run by the player loop.
using System;
using System.IO;
using System.Linq;
using Fenverel.App;
using Fenverel.Bint;
using Fenverel.Core.Loc;
using Fenverel.Domain;
using Fenverel.Domain.Bint;
using Fenverel.Features.Tutorial.Bint;
using Fenverel.Rooms;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using PlayerProgram = Fenverel.Player.Program;

namespace Fenverel.BintTests;

public class ScreenTests
{
    static bool booted;

    static string Screen() => PlayerProgram.Execute("screen", out _);

    /// Boots once, waits for the intro to hand over, then puts the screen on the router.
    static void Open(Core.UI.KkScreen screen, float seconds = 1.5f)
    {
        if (!booted)
        {
            booted = true;
            // No server: the API points at a closed loopback port, so every request comes back offline.
            Environment.SetEnvironmentVariable("KK_API", "http://127.0.0.1:9");
            StubLoop.DataFolder = Path.Combine(Path.GetTempPath(), "fenverel-bint-tests-" + Guid.NewGuid().ToString("N"));
            PlayerProgram.Boot();
            for (int i = 0; i < 3000 && !Screen().Contains("#skip"); i++) PlayerProgram.Run(0.1f);
        }
        FenverelApp.Instance.Router.Reset(screen);
        PlayerProgram.Run(seconds);
    }

    [Fact]
    public void QuickPlayRunsToTheGameResultWithItsLedger()
    {
        // Home ▸ Bint ▸ Play: the setup's start finds no server, so the search falls back to a table against the computer.
        Open(AppRoutes.BintSetup());
        Assert.StartsWith("tapped", PlayerProgram.Execute("tap start", out _));
        PlayerProgram.Run(3f);
        var table = Assert.IsType<BintScreen>(FenverelApp.Instance.Router.Top);
        Assert.Equal(4, table.Controller.Seats);
        // Nobody touches the table: the player's clock runs out and the hand plays itself; round results count down.
        for (int f = 0; f < 60 * 60 * 60 * 3 && table.Controller.View.Phase != BintPhase.GameOver; f++) PlayerProgram.Frame();
        PlayerProgram.Run(3f);

        Assert.Equal(BintPhase.GameOver, table.Controller.View.Phase);
        Assert.Contains("#bint-game-result", Screen());
        Assert.StartsWith("tapped", PlayerProgram.Execute("tap " + Loc.Tr("bint.panels.gr.ledger"), out _));
        PlayerProgram.Run(1f);
        Assert.Contains(Loc.Tr("bint.panels.ledger.title"), Screen());
    }

    [Fact]
    public void ALimitPickedInTheRulesEditorReachesTheRoomsTable()
    {
        BintOptions picked = null;
        Open(BintRoutes.RulesEditor(null, 4, o => picked = o));
        PlayerProgram.Execute("tap 61", out _);
        var room = new Room { Id = "mine.1", Name = "Majlis", Game = RoomsConfig.GameBint, Seats = 4, BintRules = picked };

        var table = (BintScreen)RoomsRoutes.OfflineBintTable(room, BotLevel.Easy);
        Open(table);

        Assert.Equal(61, table.Controller.View.Limit);
        Assert.Equal(61, table.Controller.View.Options.Limit);
    }

    [Fact]
    public void PracticeShowKeepsTheAdvisedCardRinged()
    {
        Open(BintTutorialRoutes.Named("bint_practice_follow"), 3f);
        Assert.StartsWith("tapped", PlayerProgram.Execute("tap " + Loc.Tr("bint_tutorial.coach.show"), out _));
        PlayerProgram.Run(1f);

        Assert.Contains("#coach-help", Screen());
        Assert.NotEqual(0, FenverelApp.Instance.Router.Top.Root.Q("coach-rings").childCount);
    }

    [Fact]
    public void TutorialHomeOpensEveryLessonAndPracticeCoaches()
    {
        Open(BintTutorialRoutes.Home());
        var home = Screen();
        Assert.All(BintLessonCatalog.All, l => Assert.Contains(Loc.Tr(l.TitleKey), home));

        foreach (var l in BintLessonCatalog.All)
        {
            Open(BintTutorialRoutes.Lesson(l.Id));
            Assert.Contains(Loc.Tr("bint_tutorial.lesson.step", 1, l.Steps.Count), Screen());
            Open(new BintLessonScreen(l.Id, 99));
            Assert.Contains(Loc.Tr("bint_tutorial.lesson.complete_title"), Screen());
        }

        Open(BintTutorialRoutes.Practice(3), 3f);
        Assert.Contains(Loc.Tr("bint.table.pass_left"), Screen());
        Assert.Contains("#coach-bubble", Screen());
    }
}
