// The start, as stubs/Player runs it: the GameServer in-process on a loopback port, the player booted in-process
// and driven by its own typed commands from the intro to the home screen.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Fenverel.Core.Loc;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using UnityEngine;
using Xunit;
using PlayerProgram = Fenverel.Player.Program;

namespace Fenverel.App.Tests
{
    public sealed class StartTests
    {
        static string Do(string command) => PlayerProgram.Execute(command, out _);

        /// <summary>Runs frames (with the real time the server needs to answer) until the screen shows the text, then a second more.</summary>
        static void Until(string text)
        {
            var clock = Stopwatch.StartNew();
            string screen;
            while (!(screen = Do("screen")).Contains(text) && clock.Elapsed < TimeSpan.FromSeconds(30))
            {
                PlayerProgram.Frame();
                Thread.Sleep(2);
            }
            Assert.Contains(text, screen);
            PlayerProgram.Run(1f); // as a player's eye would, lets the screen settle before the next touch
        }

        [Fact]
        public void Phone_sign_in_from_the_intro_reaches_home_with_the_players_name()
        {
            var console = new StringWriter();
            var stdout = Console.Out;
            Console.SetOut(TextWriter.Synchronized(console));
            var server = GameServer.Program.Build(new[] { "--urls", "http://127.0.0.1:0" });
            server.StartAsync().GetAwaiter().GetResult();
            try
            {
                // In-process the command line is the test host's, so the address goes by the app's KK_API.
                Environment.SetEnvironmentVariable("KK_API", server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First());
                StubLoop.DataFolder = Path.Combine(Path.GetTempPath(), "fenverel-app-tests-" + Guid.NewGuid().ToString("N"));
                PlayerProgram.Boot();

                Until(Loc.Tr("onboarding.skip"));
                Do("tap " + Loc.Tr("onboarding.skip"));
                Until("#login-more");
                Do("tap login-more");
                Until(Loc.Tr("onboarding.login.phone"));
                Do("tap " + Loc.Tr("onboarding.login.phone"));
                Until(Loc.Tr("onboarding.login.phone_label"));
                Do("type 0501234567");
                Do("tap " + Loc.Tr("onboarding.continue"));
                Until(Loc.Tr("onboarding.otp.title"));

                var code = Regex.Matches(console.ToString(), @"\+966501234567: your Fenverel code is (\d{6})").Last().Groups[1].Value;
                Do("tap boxes");
                Do("type " + code.Substring(0, 5) + (char)('0' + (code[5] - '0' + 1) % 10));
                Do("tap " + Loc.Tr("onboarding.otp.confirm"));
                Until(Loc.Tr("onboarding.otp.invalid"));
                Do("tap boxes");
                Do("type " + code);
                Do("tap " + Loc.Tr("onboarding.otp.confirm"));
                Until(Loc.Tr("onboarding.profile.name_label"));

                Do("type Nasser");
                Do("tap " + Loc.Tr("onboarding.continue"));
                Until(Loc.Tr("onboarding.permissions.title"));
                Do("tap " + Loc.Tr("onboarding.continue"));
                Until("#player-card");
                var home = Do("screen");
                Assert.Contains("Label \"Nasser\"", home);
                Assert.Contains("#wallet", home);
            }
            finally
            {
                // Off the player's main thread, whose posts only run in frames; the app's sockets are still open.
                System.Threading.Tasks.Task.Run(() => server.StopAsync(new CancellationTokenSource(TimeSpan.FromSeconds(1)).Token)).GetAwaiter().GetResult();
                Console.SetOut(stdout);
            }
        }
    }
}
