// The profile, settings and inbox jobs as a player reaches them: the GameServer in-process on a loopback port and the
// player booted in-process (as stubs/Player runs it, with the host's stand-ins), driven by its own typed commands.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using Fenverel.Domain;
using Fenverel.GameServer;
using Fenverel.Notifications;
using Fenverel.PushNotifications;
using Fenverel.Shell.Data;
using Fenverel.Table;
using Fenverel.Tests;
using Microsoft.Extensions.DependencyInjection;
using UnityEngine;
using Xunit;
using PlayerProgram = Fenverel.Player.Program;

namespace Fenverel.Profile.Tests
{
    /// <summary>One server and one player for the class; the player lives on its own thread, as its main thread.</summary>
    public sealed class AppFixture : GameServerFixture
    {
        /// <summary>
        /// The player's one thread takes work from this queue in order; On puts work on it and
        /// blocks until it has run.
        /// </summary>
        readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();

        public AppFixture()
        {
            // The background thread loops over the queue with no end and does not keep the test
            // process alive.
            new Thread(() => { foreach (var a in _work.GetConsumingEnumerable()) a(); }) { IsBackground = true }.Start();
            // The host's stand-ins register themselves at startup once their assembly is loaded.
            _ = typeof(Host.DevicePush).Assembly;
            // Boot runs on the player's thread, like every later call into the player.
            On(() => { PlayerProgram.Boot(); return 0; });

            // Walks the first-run screens as a guest so each test starts signed in at the lobby.
            // Each Until waits for the next screen's text before the following tap or typing.
            Until(Loc.Tr("onboarding.skip"));
            Do("tap skip");
            Until("#login-guest");
            Do("tap login-guest");
            Until(Loc.Tr("onboarding.profile.name_label"));
            Do("type Nasser");
            Do("tap " + Loc.Tr("onboarding.continue"));
            Until(Loc.Tr("onboarding.permissions.title"));
            Do("tap " + Loc.Tr("onboarding.continue"));
            Until("#player-card");
        }

        /// <summary>Runs <paramref name="f"/> on the player's thread.</summary>
        public T On<T>(Func<T> f)
        {
            T result = default;
            Exception error = null;
            using var done = new ManualResetEventSlim();
            // The wrapper always sets the event, even when f throws, so the caller never waits
            // forever. The exception is kept and rethrown on the caller's thread.
            _work.Add(() => { try { result = f(); } catch (Exception e) { error = e; } finally { done.Set(); } });
            // f must not call On itself: the one thread would wait on its own queue.
            done.Wait();
            if (error != null) throw new InvalidOperationException("on the player thread", error);
            return result;
        }

        /// <summary>
        /// Commands are plain text to the player; the out value is discarded and the returned
        /// string is what callers use.
        /// </summary>
        public string Do(string command) => On(() => PlayerProgram.Execute(command, out _));

        public string Screen() => Do("screen");

        /// <summary>Runs frames (with the real time the server needs) until the screen shows the text, then a second more.</summary>
        public string Until(string text, bool shows = true)
        {
            var clock = Stopwatch.StartNew();
            string screen;
            // A frame with a 2 ms sleep is run each time the screen text does not yet match. With
            // shows false it waits for the text to go away. The limit is 30 s of real time.
            while ((screen = Screen()).Contains(text) != shows && clock.Elapsed < TimeSpan.FromSeconds(30))
                On(() => { PlayerProgram.Frame(); Thread.Sleep(2); return 0; });
            // The failure message carries the last screen, so a timeout shows what was shown
            // instead.
            Assert.True(screen.Contains(text) == shows, (shows ? "never showed " : "still shows ") + text + "\n" + screen);
            // One more second of app time after the match lets the new screen finish before the
            // next command.
            On(() => { PlayerProgram.Run(1f); return 0; });
            return screen;
        }

        /// <summary>Runs frames until <paramref name="done"/> holds.</summary>
        public void Until(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed < TimeSpan.FromSeconds(30)) On(() => { PlayerProgram.Frame(); Thread.Sleep(2); return 0; });
            Assert.True(done());
        }

        /// <summary>Back to a fresh lobby, as after a language switch or sign-in.</summary>
        public void Home()
        {
            // The router is reset from the player's thread, then the lobby's player card is
            // awaited.
            On(() => { Fenverel.App.FenverelApp.Instance.Router.Reset(Fenverel.App.AppRoutes.Home()); return 0; });
            Until("#player-card");
        }

        /// <summary>Profile → the link nudge (a guest's way in) → Settings.</summary>
        public void Settings()
        {
            Home();
            // The lobby shows the player's display name, and tapping it opens the profile.
            Do("tap " + On(() => ProfileStore.DisplayName));
            Until("#link-nudge");
            Do("tap link-nudge");
            Until("#nav9");
        }
    }

    public sealed class ProfileTests : IClassFixture<AppFixture>
    {
        readonly AppFixture _app;

        public ProfileTests(AppFixture app) { _app = app; }

        /// <summary>
        /// The server's record of the client's current user, so assertions check what the server
        /// stored and not what the client shows.
        /// </summary>
        User Me => _app.App.Services.GetRequiredService<Users>().ById(_app.On(() => Session.UserId));

        [Fact]
        public void An_edited_name_comes_back_from_the_server_and_an_empty_one_is_refused()
        {
            _app.Home();
            _app.Do("tap " + _app.On(() => ProfileStore.DisplayName));
            _app.Until(Loc.Tr("profile.edit"));
            _app.Do("tap " + Loc.Tr("profile.edit"));
            _app.Until("#photo-strip");
            var before = Me.Name;

            // Types empty text into the name field.
            _app.Do("type ");
            _app.Do("tap " + Loc.Tr("onboarding.save"));
            // One second of app time lets the refused save come back before the screen is checked.
            _app.On(() => { PlayerProgram.Run(1f); return 0; });
            Assert.Contains("#photo-strip", _app.Screen());
            // The edit screen is still open and the server's name is unchanged.
            Assert.Equal(before, Me.Name);

            _app.Do("type Faisal");
            _app.Do("tap " + Loc.Tr("onboarding.save"));
            // The edit screen closes only when the save is accepted.
            _app.Until("#photo-strip", shows: false);
            Assert.Equal("Faisal", Me.Name);
            Assert.Contains("Label \"Faisal\"", _app.Screen());
        }

        [Fact]
        public void A_subscribers_own_photo_goes_up_through_the_picker_and_becomes_the_avatar()
        {
            // The test's own call makes the subscription; the picker's dialog is the file KK_PICK_IMAGE names.
            _app.App.Services.GetRequiredService<Subscriptions>().Extend(Me.Id, "month", sandbox: true);
            var photo = Path.Combine(StubLoop.DataFolder, "me.png");
            // Writes the image the picker hands back for this test.
            File.WriteAllBytes(photo, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGM44KAAAALkASGBJcjIAAAAAElFTkSuQmCC"));
            Environment.SetEnvironmentVariable("KK_PICK_IMAGE", photo);
            _app.Home();
            _app.Do("tap " + _app.On(() => ProfileStore.DisplayName));
            _app.Until(Loc.Tr("profile.edit"));
            _app.Do("tap " + Loc.Tr("profile.edit"));
            _app.Until("#photo-custom");
            _app.Do("tap photo-custom");
            _app.Until(Loc.Tr("profile_photo.gallery"));
            _app.Do("tap " + Loc.Tr("profile_photo.gallery"));

            // The server gives a custom avatar an id with the "custom:" prefix once the upload is
            // saved.
            _app.Until(() => Me.AvatarId.StartsWith("custom:", StringComparison.Ordinal));
            using var http = new HttpClient();
            // The seven-character "custom:" prefix is stripped to get the file name, so
            // "custom:a.jpg" is fetched as /files/avatars/a.jpg.
            var jpeg = http.GetByteArrayAsync(_app.Url + "/files/avatars/" + Me.AvatarId.Substring(7)).Result;
            // FF D8 opens every JPEG file, so the stored avatar is a JPEG though a PNG was picked.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2));
        }

        [Fact]
        public void Offline_a_custom_photo_saved_on_the_device_is_painted_on_its_face()
        {
            // A new GUID keeps the id unique; Substring(7) strips "custom:" to name the file under
            // the device's avatars folder.
            var id = "custom:kept" + Guid.NewGuid().ToString("N") + ".png";
            var (painted, saved) = _app.On(() =>
            {
                var file = Path.Combine(Application.persistentDataPath, "avatars", id.Substring(7));
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(file, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGM44KAAAALkASGBJcjIAAAAAElFTkSuQmCC"));
                Connectivity.Simulate(true);
                // Both values are taken while offline, and the painted texture must be the very
                // object the cache holds for the saved file.
                try { return (AvatarImages.Face(id, 40).style.backgroundImage.value.texture, AvatarImages.Cached(id)); }
                finally { Connectivity.Simulate(false); }
            });
            Assert.NotNull(saved);
            Assert.Same(saved, painted);
        }

        [Fact]
        public void The_stats_show_the_best_reported_round_and_the_rounds_won_by_each_ending()
        {
            var rounds = new List<(int Score, bool Won)>();
            var played = Me.MatchesPlayed;
            var table = _app.On(() =>
            {
                var t = new TableController(5, new GameSetup(BotLevel.Normal, 3).Config) { CuePlayer = _ => { }, Voice = null };
                // A round counts as won for seat 0 when seat 0 is the shofoh seat, or, if there is
                // none, the round winner, and the ending is not Dead.
                t.RoundEnded += s => rounds.Add((s.RoundScores[0], (s.ShofohSeat ?? s.RoundWinner) == 0 && s.Ending != RoundEnding.Dead));
                // The report is what tells the server about the match, which raises MatchesPlayed.
                new MatchReport(false, null, null).Attach(t);
                t.DevAutoPlay();
                return t;
            });
            // Each check advances the table by a quarter second. The On call returns 0, so the
            // wait really ends on the server's count rising above its value before the match.
            _app.Until(() => _app.On(() => { table.Tick(0.25f); return 0; }) == 0 && Me.MatchesPlayed > played);

            _app.Home();
            _app.Do("tap " + _app.On(() => ProfileStore.DisplayName));
            _app.Until(Loc.Tr("profile.edit"));
            _app.Do("tap stats");
            // The lowest seat-0 round score is the one expected on screen.
            var best = rounds.Min(r => r.Score);
            _app.Until(Loc.Tr("profile.stats.endings_total", Loc.Number(rounds.Count(r => r.Won))));
            // Negative scores are shown with U+2212 MINUS SIGN before the localised absolute
            // value. For example, −12 becomes "−" followed by Loc.Number(12), in quotes.
            Assert.Contains("\"" + (best < 0 ? "−" : "") + Loc.Number(Math.Abs(best)) + "\"", _app.Screen());
        }

        [Fact]
        public void A_feedback_message_is_listed_in_my_messages_and_an_empty_one_is_refused()
        {
            _app.Settings();
            _app.Do("tap nav8");
            _app.Until(Loc.Tr("feedback.title"));
            _app.Do("tap " + Loc.Tr("feedback.title"));
            _app.Until(Loc.Tr("feedback.send"));
            _app.Do("tap " + Loc.Tr("feedback.send"));
            // Sending with no text keeps the form and shows the empty-message line.
            _app.Until(Loc.Tr("feedback.empty"));

            _app.Do("type The cards look great");
            _app.Do("tap " + Loc.Tr("feedback.send"));
            // The send button going away means the message was accepted.
            _app.Until(Loc.Tr("feedback.send"), shows: false);
            _app.Do("tap " + Loc.Tr("support.mine_title"));
            _app.Until("The cards look great");
        }

        [Fact]
        public void Reading_a_notification_lowers_the_bell_badge()
        {
            // The notification is added on the server for this user, with "Salem" filling the
            // title.
            _app.App.Services.GetRequiredService<GameServer.Notifications>()
                .Add(Me.Id, "friendRequest", "notifications.friendRequest.title", null, new object[] { "Salem" }, "/friends");
            _app.Home();
            _app.Until("#unread");
            _app.Do("tap unread");
            _app.Until("Salem");
            // The list shows one unread notification before it is read.
            Assert.Equal(1, _app.On(() => NotificationsStore.Unread));

            // Tapping the row reads it; back in the lobby the badge must go away.
            _app.Do("tap Salem");
            _app.Home();
            _app.Until("#unread", shows: false);
            Assert.Equal(0, _app.On(() => NotificationsStore.Unread));
        }

        [Fact]
        public void A_fenverel_link_handed_over_by_a_second_launch_opens_its_screen()
        {
            _app.Home();
            // The launch the registered fenverel:// handler makes: it leaves the link for the running app and exits.
            var launch = new ProcessStartInfo("dotnet") { UseShellExecute = false };
            foreach (var arg in new[] { typeof(PlayerProgram).Assembly.Location, "-kk-link", "fenverel://notifications" })
                launch.ArgumentList.Add(arg);
            launch.Environment["FENVEREL_DATA"] = StubLoop.DataFolder;
            using (var handOff = Process.Start(launch)) Assert.True(handOff.WaitForExit(60000));
            _app.Until(Loc.Tr("notifications.read_all"));
        }

        [Fact]
        public void A_session_the_refresh_cannot_mend_asks_to_sign_in_again_and_leads_to_login()
        {
            // The server ends the session (as a sign-out elsewhere would); the app's next request gets 401.
            using (var http = new HttpClient())
            {
                var logout = new HttpRequestMessage(HttpMethod.Post, _app.Url + "/auth/logout");
                // The app's own access token is used, so this ends the very session the app holds.
                logout.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _app.On(() => Tokens.Access));
                Assert.True(http.Send(logout).IsSuccessStatusCode);
            }
            _app.Home();
            _app.Until(Loc.Tr("session.expired.title"));
            // The app has dropped its tokens before asking the user to sign in.
            Assert.False(_app.On(() => Tokens.SignedIn));

            _app.Do("tap " + Loc.Tr("session.expired.sign_in"));
            _app.Until("#login-guest");
            // Back in as the same device's guest for the other tests.
            _app.Do("tap login-guest");
            _app.Until("#player-card");
        }
    }

    public sealed class PushRegistrarTests
    {
        /// <summary>The device and the server in one: a granted permission, one token, calls and timers kept for the test to answer.</summary>
        sealed class Device : IPushGateway, IPushTokenSource, IPushPermission, IPushScheduler
        {
            /// <summary>
            /// Each Register keeps its callback unanswered, so the test chooses when each call
            /// finishes and with what result.
            /// </summary>
            public readonly List<Action<bool>> Registers = new List<Action<bool>>();
            public readonly List<string> Unregistered = new List<string>();
            public bool Available => true;
            public Core.Platform.PermissionState State => Core.Platform.PermissionState.Granted;
            /// <summary>
            /// Subscribers are ignored: the token never changes during the test.
            /// </summary>
            public event Action<string> Refreshed { add { } remove { } }
            /// <summary>
            /// Fetch answers at once with one fixed token.
            /// </summary>
            public void Fetch(Action<string> done) => done("device-token");
            public void Register(string token, string platform, Action<bool> done) => Registers.Add(done);
            public void Unregister(string token, Action done) { Unregistered.Add(token); done(); }
            /// <summary>
            /// The returned source never runs the action, so a retry scheduled here stays pending
            /// and never fires.
            /// </summary>
            public IDisposable After(float seconds, Action action) => new CancellationTokenSource();
        }

        [Fact]
        public void A_registration_answered_after_signing_out_and_in_again_leaves_the_new_session_alone()
        {
            var device = new Device();
            // One object plays all four roles: gateway, token source, permission and scheduler.
            var push = new PushRegistrar(device, device, device, device, "android", null);
            push.Register();
            push.Forget();
            // The two Register calls leave two callbacks: index 0 for the signed-out session,
            // index 1 for the new one.
            push.Register();
            device.Registers[1](false);   // the new session's own call fails and waits for its retry
            device.Registers[0](true);    // the old session's call comes back late

            Assert.True(push.RetryPending);
            // The old session's late success is not taken as the new session's filed token.
            Assert.Null(push.FiledToken);
            Assert.Empty(device.Unregistered);   // the device's one token is the new session's to file
        }
    }
}
