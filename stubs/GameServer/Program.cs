// Stands in for the game's server: builds the ASP.NET Core app on 127.0.0.1 from every area file (IArea) in this assembly.
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Fenverel.GameServer
{
    /// <summary>One area of the server (a file): it maps its own paths and socket events.</summary>
    public interface IArea
    {
        void Map(WebApplication app);
    }

    /// <summary>Settings a run (or a test) may change; the command line fills them through configuration.</summary>
    public sealed class ServerOptions
    {
        /// <summary>Lifetime of an access token (config <c>Auth:AccessSeconds</c>).</summary>
        public int AccessSeconds = 900;
        /// <summary>Builds below this are answered 426 (config <c>App:MinBuild</c>).</summary>
        public int MinBuild;
        public int RecommendedBuild;
        public string StoreUrl;
        /// <summary>Days between two name changes.</summary>
        public int NameChangeDays = 30;
        /// <summary>Folder holding manifest.json and files/ (config <c>Content:Root</c>).</summary>
        public string ContentRoot;
        /// <summary>How long the server waits before a bot (or a seat it plays) moves, in ms.</summary>
        public int BotMoveMs = 900;
        /// <summary>How long a finished round shows before the next one, once every person at the table continued, in ms.</summary>
        public int RoundContinueMs = 3000;
        /// <summary>How long a kasho window stays open while a person sits at the table, in ms.</summary>
        public int KashoWindowMs = 10000;
        /// <summary>The server's clock; a test may move it.</summary>
        public Func<DateTime> UtcNow = () => DateTime.UtcNow;
    }

    public static class Program
    {
        public static Task Main(string[] args)
        {
            return Build(args).RunAsync();
        }

        /// <summary>Builds the app; <paramref name="configure"/> lets a test change the options. Start it with
        /// <c>StartAsync</c> on <c>--urls http://127.0.0.1:0</c> for a free port.</summary>
        public static WebApplication Build(string[] args, Action<ServerOptions> configure = null)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var config = builder.Configuration;
            var options = new ServerOptions
            {
                AccessSeconds = config.GetValue("Auth:AccessSeconds", 900),
                MinBuild = config.GetValue("App:MinBuild", 0),
                RecommendedBuild = config.GetValue("App:RecommendedBuild", 0),
                StoreUrl = config["App:StoreUrl"],
                ContentRoot = config["Content:Root"] ?? System.IO.Path.Combine(AppContext.BaseDirectory, "content"),
            };
            configure?.Invoke(options);
            builder.Services.AddSingleton(options);
            var areas = typeof(Program).Assembly.GetTypes()
                .Where(t => typeof(IArea).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract).ToList();
            foreach (var t in areas) builder.Services.AddSingleton(t);

            var app = builder.Build();
            app.UseWebSockets();
            foreach (var t in areas) ((IArea)app.Services.GetRequiredService(t)).Map(app);
            return app;
        }
    }
}
