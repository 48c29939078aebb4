// The start, as stubs/Player runs it: the GameServer in-process on a loopback port, the player booted in-process
// and driven by its own typed commands from the intro to the home screen.
using System;
using System.Diagnostics;
using System.Threading;
using Fenverel.Core.Loc;
using Fenverel.Tests;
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
            var server = new GameServerFixture();
            try
            {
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

                var code = server.LastCode("+966501234567");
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
                server.Dispose();
            }
        }
    }
}
