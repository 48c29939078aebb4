// The GameServer stand-in in-process for the test projects that include tests/Shared.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Fenverel.GameServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using UnityEngine;

namespace Fenverel.Tests
{
    /// <summary>The server in-process on a free loopback port with a clock the tests can move and its console kept;
    /// the client's data in a fresh folder and its address (KK_API) pointed at the server.</summary>
    public class GameServerFixture : IDisposable
    {
        public readonly WebApplication App;
        public readonly string Url;
        public TimeSpan Shift;
        readonly StringWriter _console = new StringWriter();
        readonly TextWriter _stdout = Console.Out;

        public GameServerFixture()
        {
            Console.SetOut(TextWriter.Synchronized(_console));
            App = Program.Build(new[] { "--urls", "http://127.0.0.1:0" }, o => { o.UtcNow = () => DateTime.UtcNow + Shift; Configure(o); });
            App.StartAsync().GetAwaiter().GetResult();
            Url = App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            // In-process the command line is the test host's, so the address goes by the app's KK_API.
            Environment.SetEnvironmentVariable("KK_API", Url);
            StubLoop.DataFolder = Path.Combine(Path.GetTempPath(), "fenverel-tests-" + Guid.NewGuid().ToString("N"));
        }

        protected virtual void Configure(ServerOptions o) { }

        /// <summary>The last code the server texted to <paramref name="phone"/> (its console).</summary>
        public string LastCode(string phone)
        {
            return Regex.Matches(_console.ToString(), Regex.Escape(phone) + ": your Fenverel code is (\\d{6})").Last().Groups[1].Value;
        }

        public virtual void Dispose()
        {
            // Off the caller's thread, whose posts only run in frames; the client's sockets may still be open.
            Task.Run(() => App.StopAsync(new CancellationTokenSource(TimeSpan.FromSeconds(1)).Token)).GetAwaiter().GetResult();
            Console.SetOut(_stdout);
        }
    }
}
