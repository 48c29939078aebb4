// Live content through the project's own RemoteContent against the GameServer stand-in in-process: the manifest it
// serves from its content folder, and the files there with their real sha256.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Fenverel.Core.Content;
using Fenverel.Core.Loc;
using Fenverel.Tests;
using UnityEngine;
using Xunit;

namespace Fenverel.Content.Tests
{
    /// <summary>The server in-process on a free port, its content folder a fresh temp folder.</summary>
    public sealed class ContentServer : GameServerFixture
    {
        /// <summary>
        /// A fresh temp folder for each fixture instance; Configure points the server's ContentRoot
        /// at it and Manifest writes manifest.json at its top.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "fenverel-content-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Creates the files subfolder first, so the tests can write served files such as
        /// good_art.png into Root/files without a missing-folder error.
        /// </summary>
        protected override void Configure(GameServer.ServerOptions o)
        {
            Directory.CreateDirectory(Path.Combine(Root, "files"));
            o.ContentRoot = Root;
        }

        /// <summary>
        /// Overwrites the whole manifest each call, so a test can swap what the server serves
        /// between two checks.
        /// </summary>
        public void Manifest(string json) => File.WriteAllText(Path.Combine(Root, "manifest.json"), json);
    }

    /// <summary>
    /// xUnit shares one ContentServer across all three tests, so each test writes its own manifest
    /// before it checks.
    /// </summary>
    public sealed class LiveContentTests : IClassFixture<ContentServer>
    {
        readonly ContentServer _server;
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test hands InitForTests its own
        /// empty device folder.
        /// </summary>
        readonly string _device = Path.Combine(Path.GetTempPath(), "fenverel-device-" + Guid.NewGuid().ToString("N"));

        public LiveContentTests(ContentServer server)
        {
            _server = server;
        }

        /// <summary>
        /// Runs the async body through FrameLoop, so awaits on the next frame advance.
        /// </summary>
        static void Frames(Func<Awaitable> body) => FrameLoop.Frames(body, 30);

        static async Awaitable Settled()
        {
            // Waits at least one frame and then as long as RemoteContent.Checking stays true, so a
            // check started just before has finished when the asserts run.
            do await Awaitable.NextFrameAsync(); while (RemoteContent.Checking);
        }

        [Fact]
        public void A_changed_flag_and_text_apply_when_the_lobby_is_back_after_the_poll_time()
        {
            // The first manifest turns majalis on and sets a 30 second poll time.
            _server.Manifest("{\"flags\":{\"majalis\":true},\"values\":{\"content.pollSeconds\":30},\"texts\":{\"ar\":{},\"en\":{}}}");
            bool before = false;
            Frames(async () =>
            {
                RemoteContent.BaseUrl = _server.Url;
                RemoteContent.InitForTests(_device);
                await RemoteContent.CheckNow();
                before = RemoteContent.Flag("majalis");

                // The replacement turns majalis off and adds a title text; the app sees it only
                // after another check.
                _server.Manifest("{\"flags\":{\"majalis\":false},\"values\":{\"content.pollSeconds\":30},"
                    + "\"texts\":{\"ar\":{\"home.majalis_title\":\"مجالسنا\"},\"en\":{\"home.majalis_title\":\"مجالسنا\"}}}");
                // Waits the real PollSeconds (30 here) so that the lobby's return counts as coming
                // after the poll time.
                var back = Time.realtimeSinceStartup + RemoteContent.PollSeconds;
                while (Time.realtimeSinceStartup < back) await Awaitable.NextFrameAsync();
                // Coming back to the lobby after that wait starts a new check, and Settled waits
                // for it to end.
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
            // Encodes a real 4x4 PNG, so the file served as good_art.png has a known byte length.
            var png = new Texture2D(4, 4).EncodeToPNG();
            File.WriteAllBytes(Path.Combine(_server.Root, "files", "good_art.png"), png);
            // The hash of three unrelated bytes, which cannot match the PNG's own hash.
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

            // Only the entry whose hash does not match is dropped: Complete stays false and no
            // bad_art file is left in the device's files folder.
            Assert.True(RemoteAssets.Has("good_art"));
            Assert.False(RemoteAssets.Has("bad_art"));
            Assert.False(RemoteContent.Complete);
            Assert.DoesNotContain(Directory.GetFiles(Path.Combine(_device, "files")), f => Path.GetFileName(f).StartsWith("bad_art", StringComparison.Ordinal));
        }

        [Fact]
        public void The_served_catalogs_give_the_emotes_phrases_and_avatars_the_app_ships()
        {
            // Serves the manifest shipped next to the test binaries.
            _server.Manifest(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "content", "manifest.json")));
            Frames(async () =>
            {
                RemoteContent.BaseUrl = _server.Url;
                RemoteContent.InitForTests(_device);
                await RemoteContent.CheckNow();
                await Settled();
            });
            // Joins each catalog's entries into one string, so two catalog states compare as plain
            // strings.
            static string Lists() => string.Join(",", Social.Emotes.EmoteDef.All.Select(e => e.Id + e.PriceCoins + e.Game))
                + string.Join(",", Social.TableSocial.QuickMessage.All.Select(q => q.Wire + q.Pack))
                + string.Join(",", Shell.Data.AvatarCatalog.PickerShelves.SelectMany(s => s.ids.Select(id => id + Shell.Data.AvatarCatalog.IsSubscriberOnly(id))));
            LiveContent.ContentCatalogs.Apply();
            var served = Lists();
            // Clears the remote catalogs after the snapshot, so the later Lists() call shows the
            // state without them.
            Social.Emotes.EmoteDef.ApplyRemote(null);
            Social.TableSocial.QuickMessage.ApplyRemote(null);
            Shell.Data.AvatarCatalog.ApplyRemote(null);

            // The shipped manifest lists 16 emotes, 48 avatars and 18 quick phrases.
            Assert.Equal(new[] { 16, 48, 18 }, new[] { "emotes", "avatars", "quickPhrases" }.Select(n => RemoteContent.Catalog(n).Count));
            Assert.Equal(Lists(), served);
        }
    }
}
