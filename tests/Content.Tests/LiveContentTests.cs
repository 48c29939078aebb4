// Live content through the project's own RemoteContent against the GameServer stand-in in-process: the manifest it
// serves from its content folder, and the files there with their real sha256.
using System;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using Fenverel.Core.Content;
using Fenverel.Core.Loc;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using UnityEngine;
using Xunit;

namespace Fenverel.Content.Tests
{
    /// <summary>The server in-process on a free port, its content folder a fresh temp folder.</summary>
    public sealed class ContentServer : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "fenverel-content-" + Guid.NewGuid().ToString("N"));
        public readonly WebApplication App;
        public readonly string Url;

        public ContentServer()
        {
            Directory.CreateDirectory(Path.Combine(Root, "files"));
            App = GameServer.Program.Build(new[] { "--urls", "http://127.0.0.1:0" }, o => o.ContentRoot = Root);
            App.StartAsync().GetAwaiter().GetResult();
            Url = App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            StubLoop.DataFolder = Path.Combine(Path.GetTempPath(), "fenverel-content-tests-" + Guid.NewGuid().ToString("N"));
        }

        public void Manifest(string json) => File.WriteAllText(Path.Combine(Root, "manifest.json"), json);

        public void Dispose() => App.StopAsync().GetAwaiter().GetResult();
    }

    public sealed class LiveContentTests : IClassFixture<ContentServer>
    {
        readonly ContentServer _server;
        readonly string _device = Path.Combine(Path.GetTempPath(), "fenverel-device-" + Guid.NewGuid().ToString("N"));

        public LiveContentTests(ContentServer server)
        {
            _server = server;
        }

        /// <summary>Runs <paramref name="body"/> on a stand-in main thread, one frame after another, until it ends.</summary>
        static void Frames(Func<Awaitable> body)
        {
            Exception error = null;
            var done = false;
            var thread = new Thread(() =>
            {
                StubLoop.Install();
                Start();
                var until = DateTime.UtcNow.AddSeconds(30);
                while (!done && DateTime.UtcNow < until) StubLoop.RunFrame();
                async void Start()
                {
                    try { await body(); }
                    catch (Exception e) { error = e; }
                    finally { done = true; }
                }
            });
            thread.Start();
            thread.Join();
            if (error != null) ExceptionDispatchInfo.Throw(error);
            Assert.True(done, "not done within 30 s");
        }

        static async Awaitable Settled()
        {
            do await Awaitable.NextFrameAsync(); while (RemoteContent.Checking);
        }

        [Fact]
        public void A_changed_flag_and_text_apply_when_the_lobby_is_back_after_the_poll_time()
        {
            _server.Manifest("{\"flags\":{\"majalis\":true},\"values\":{\"content.pollSeconds\":30},\"texts\":{\"ar\":{},\"en\":{}}}");
            bool before = false;
            Frames(async () =>
            {
                RemoteContent.BaseUrl = _server.Url;
                RemoteContent.InitForTests(_device);
                await RemoteContent.CheckNow();
                before = RemoteContent.Flag("majalis");

                _server.Manifest("{\"flags\":{\"majalis\":false},\"values\":{\"content.pollSeconds\":30},"
                    + "\"texts\":{\"ar\":{\"home.majalis_title\":\"مجالسنا\"},\"en\":{\"home.majalis_title\":\"مجالسنا\"}}}");
                var back = Time.realtimeSinceStartup + RemoteContent.PollSeconds;
                while (Time.realtimeSinceStartup < back) await Awaitable.NextFrameAsync();
                RemoteContent.LobbyShown(int.MinValue);
                await Settled();
            });

            Assert.True(before);
            Assert.False(RemoteContent.Flag("majalis"));
            Assert.Equal("مجالسنا", Loc.Tr("home.majalis_title"));
        }

        [Fact]
        public void A_file_whose_sha256_is_not_the_manifests_is_not_kept()
        {
            var png = new Texture2D(4, 4).EncodeToPNG();
            File.WriteAllBytes(Path.Combine(_server.Root, "files", "good_art.png"), png);
            var otherSha = Convert.ToHexString(SHA256.HashData(new byte[] { 1, 2, 3 })).ToLowerInvariant();
            // The same file, listed under another key with a hash that is not its own.
            _server.Manifest("{\"flags\":{},\"assets\":[{\"key\":\"bad_art\",\"kind\":\"image\",\"ext\":\"png\","
                + "\"url\":\"/files/content/good_art.png\",\"sha256\":\"" + otherSha + "\",\"bytes\":" + png.Length + "}]}");
            Frames(async () =>
            {
                RemoteContent.BaseUrl = _server.Url;
                RemoteContent.InitForTests(_device);
                await RemoteContent.CheckNow();
                await Settled();
            });

            Assert.True(RemoteAssets.Has("good_art"));
            Assert.False(RemoteAssets.Has("bad_art"));
            Assert.False(RemoteContent.Complete);
            Assert.DoesNotContain(Directory.GetFiles(Path.Combine(_device, "files")), f => Path.GetFileName(f).StartsWith("bad_art", StringComparison.Ordinal));
        }
    }
}
