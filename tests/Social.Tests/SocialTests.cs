// Drives SocialApi, HubApi and the live hub stores (FriendsLive, ChatLive, EmoteStore, table voice) as the program joins
// them, against the GameServer stand-in on a free loopback port; two signed-in players take turns in one process.
using System;
using System.Collections.Generic;
using System.Linq;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using Fenverel.Core.UI;
using Fenverel.Core.Voice;
using Fenverel.Domain;
using Fenverel.Online;
using Fenverel.GameServer;
using Fenverel.Rooms;
using Fenverel.Shell.Data;
using Fenverel.Social.Emotes;
using Fenverel.Social.Hub;
using Fenverel.Social.TableSocial;
using Fenverel.Table;
using Fenverel.Tests;
using Microsoft.Extensions.DependencyInjection;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static Fenverel.Tests.FrameLoop;

namespace Fenverel.Social.Tests
{
    /// <summary>The server in-process and the client pointed at it (KK_API), with the voice engine registered as at start.</summary>
    public sealed class ServerFixture : GameServerFixture
    {
        /// <summary>
        /// Sets up the server, then runs the app's start-up step, as the Server.Tests fixture does.
        /// </summary>
        public ServerFixture()
        {
            // The typeof reference makes the runtime resolve LiveKitVoiceEngine, which loads its
            // assembly. It runs none of the class's code. The start-up step that follows then runs
            // with that assembly present.
            _ = typeof(LiveKitVoiceEngine);
            StubLoop.RunStartupBeforeScene();
        }
    }

    /// <summary>
    /// Two or more signed-in players share one process. The As method switches which of them the
    /// client acts as, and the tests interleave As calls to act for each player in turn.
    /// </summary>
    public sealed class SocialTests : IClassFixture<ServerFixture>
    {
        sealed class Player
        {
            /// <summary>
            /// The user id and the token pair from one guest sign-in. These are enough to make that
            /// player current again later.
            /// </summary>
            public string Id, Access, Refresh;
        }

        readonly ServerFixture _server;
        /// <summary>
        /// Static because xUnit creates a new SocialTests for each test, while FriendsLive.Init is
        /// called with these only once. The stage and router must therefore outlive every instance.
        /// </summary>
        static Stage _stage;
        static Router _router;

        public SocialTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>Frames until <paramref name="seen"/> holds (at most 10 s).</summary>
        static async Awaitable Until(Func<bool> seen)
        {
            // Until never fails by itself: after 10 s it just returns. The asserts that follow are
            // what report a timeout.
            var end = DateTime.UtcNow.AddSeconds(10);
            while (!seen() && DateTime.UtcNow < end) await Awaitable.NextFrameAsync();
        }

        /// <summary>
        /// Each call signs in with a fresh random device id, so each call creates a different guest
        /// user.
        /// </summary>
        static Player Guest()
        {
            return Frames(async () =>
            {
                var r = await Api.Post("/auth/guest", new Dictionary<string, object> { ["deviceId"] = Guid.NewGuid().ToString("N") });
                var p = new Player
                {
                    Id = ((Dictionary<string, object>)r.Map["user"])["id"] as string,
                    Access = r.Map["accessToken"] as string, Refresh = r.Map["refreshToken"] as string,
                };
                // Makes the new player current before the Patch, so the name is set on this
                // player's own profile.
                As(p);
                // The name is "Guest " plus the first four characters of the id. The grand-gift
                // test rebuilds the banner line from this same format.
                await Api.Patch("/users/me", new Dictionary<string, object> { ["name"] = "Guest " + p.Id.Substring(0, 4) });   // the onboarding's name step
                return p;
            });
        }

        /// <summary>Makes <paramref name="p"/> the signed-in player.</summary>
        static void As(Player p)
        {
            // Every Api call from here on goes out as p, until the next call to As.
            Tokens.UseInMemory(p.Access, p.Refresh);
            Session.UseInMemory(p.Id, AuthMethod.Guest, true);
        }

        /// <summary>Two players who are friends: one asked by public number, the other accepted.</summary>
        static (Player a, Player b) Friends()
        {
            // Each Guest call runs its own Frames, so the two players are fully signed in before
            // their friendship is set up.
            var (a, b) = (Guest(), Guest());
            Frames(async () =>
            {
                As(b);
                // b's public number is read while b is current, because Summary answers for
                // whoever is signed in.
                var number = (await HubApi.Summary()).Value.PublicId;
                As(a);
                await SocialApi.RequestByPublicId(number);
                As(b);
                // The Accept result is not checked here. The tests that call Friends fail later if
                // the friendship was not made.
                return await SocialApi.Accept(a.Id);
            });
            return (a, b);
        }

        /// <summary>The app's /social link (FriendsLive, as AppWiring starts it) for <paramref name="p"/>, connected.</summary>
        async Awaitable Live(Player p)
        {
            // The player is made current first, so the socket dialled below uses p's session.
            As(p);
            // Only the first Live call in the class builds the stage and calls FriendsLive.Init.
            // Later calls reuse both.
            if (_stage == null)
            {
                _stage = new Stage(new GameObject("ui").AddComponent<UIDocument>(), ScriptableObject.CreateInstance<PanelSettings>());
                _router = new Router(_stage);
                FriendsLive.Init(_router, _stage);
            }
            FriendsLive.Paused(true);   // as the app does on pause and resume: the socket is redialled with this session
            FriendsLive.Paused(false);
            var io = _server.App.Services.GetRequiredService<SocketIoServer>();
            // Waits until the server lists a /social client for p, so that anything sent after
            // this point can reach p live.
            await Until(() => io.Clients("/social", p.Id).Count > 0);
        }

        [Fact]
        public void A_player_found_by_public_number_is_asked_and_accepts()
        {
            var (a, b) = (Guest(), Guest());
            var (found, asked, incoming, accepted, friends) = Frames(async () =>
            {
                As(b);
                var number = (await HubApi.Summary()).Value.PublicId;
                As(a);
                var found = await SocialApi.Search(number);
                // The request adds a leading "#" to the number, while Friends passes the number
                // bare; both forms are used.
                var asked = await SocialApi.RequestByPublicId("#" + number);
                As(b);
                var incoming = await SocialApi.Requests();
                var accepted = await SocialApi.Accept(a.Id);
                As(a);
                return (found, asked, incoming, accepted, await SocialApi.Friends());
            });

            // Single throws unless exactly one entry came back, so this also checks that nothing
            // extra was listed.
            Assert.Equal(b.Id, found.Value.Single().UserId);
            Assert.True(asked.Ok);
            Assert.Equal(a.Id, incoming.Value.Single().UserId);
            Assert.True(accepted.Ok);
            Assert.Equal(b.Id, friends.Value.Single().UserId);
        }

        [Fact]
        public void A_direct_message_arrives_live_and_is_marked_read()
        {
            var (a, b) = Friends();
            var (arrived, read, thread) = Frames(async () =>
            {
                // b's /social link is live before a sends the message, so the message can arrive
                // as a live event rather than only in a later fetch.
                await Live(b);
                DirectMessage arrived = null;
                FriendsLive.MessageArrived += m => arrived = m;
                As(a);
                await HubApi.Send(b.Id, "salam");
                await Until(() => arrived != null);
                As(b);
                // The mark-read is done as b, for a's thread. A value of 1 means the one message
                // sent was marked.
                var read = await HubApi.MarkRead(a.Id);
                As(a);
                return (arrived, read, await HubApi.Messages(b.Id));
            });

            Assert.Equal("salam", arrived.Text);
            Assert.Equal(a.Id, arrived.SenderId);
            Assert.Equal(1, read.Value);
            // a reads the thread afterwards, so ReadAt shows that the read state reached the
            // sender's view.
            Assert.NotNull(thread.Value.Single().ReadAt);
        }

        [Fact]
        public void A_blank_message_is_not_sent()
        {
            var (a, b) = Friends();
            var (thread, draft) = Frames(async () =>
            {
                // Live(a) also makes sure the stage and router exist before a screen is pushed.
                await Live(a);
                var chat = new DirectChatScreen(b.Id, "B", null);
                _router.Push(chat);
                // Waits until a text field is attached to a panel. The extra second lets the
                // screen finish building before input arrives.
                await Until(() => chat.Root.Query<TextField>().ToList().Any(f => f.panel != null));
                await Awaitable.WaitForSecondsAsync(1f);
                var field = chat.Root.Query<TextField>().First();
                // Three spaces are typed and Return is pressed, as a player would send a line.
                StubInput.TypeText(field, "   ");
                StubInput.Key(KeyCode.Return);
                await Awaitable.WaitForSecondsAsync(1f);
                return (await HubApi.Messages(b.Id), field.value);
            });

            Assert.Empty(thread.Value);
            Assert.Equal("   ", draft);   // a sent line empties the field
        }

        [Fact]
        public void A_room_invite_arrives_and_its_code_opens_the_room()
        {
            var (a, b) = Friends();
            string code = null;
            // The route is replaced, so tapping the banner records the room code instead of
            // opening the room.
            SocialRoutes.JoinRoomByCode = c => code = c;
            var (room, opened) = Frames(async () =>
            {
                await Live(b);
                As(a);
                var (room, _) = await RoomsService.Create(new RoomDraft { Name = "Diwaniya", Privacy = RoomPrivacy.Private, Fee = 0 });
                await SocialApi.Invite(b.Id, room.Id);
                var join = Loc.Tr("friends_hub.banner.join");
                await Until(() => _stage.Toasts.Query<Label>().ToList().Any(l => l.text == join));
                // The stage's toast layer is shared across tests, so the last matching join label
                // is tapped.
                StubInput.Tap(_stage.Toasts.Query<Label>().ToList().Last(l => l.text == join));
                await Until(() => code != null);
                As(b);
                // If no code came, the room lookup is skipped, and the asserts below fail instead.
                return (room, code == null ? default : await RoomsService.ByCode(code));
            });

            Assert.Equal(room.Code, code);
            Assert.Equal(room.Id, opened.room.Id);
        }

        [Fact]
        public void A_blocked_player_can_no_longer_message()
        {
            var (a, b) = Friends();
            var (blocked, sent) = Frames(async () =>
            {
                As(b);
                var blocked = await SocialApi.Block(a.Id);
                As(a);
                // a sends after b has blocked a. The result is returned so the test can check that
                // the send was refused.
                return (blocked, await HubApi.Send(b.Id, "salam"));
            });

            Assert.True(blocked.Ok);
            Assert.False(sent.Ok);
        }

        [Fact]
        public void A_lobby_chat_line_arrives_at_another_player()
        {
            var (a, b) = (Guest(), Guest());
            var heard = Frames(async () =>
            {
                As(b);
                // A ChatLive is started directly for b, on the /chat namespace, instead of through
                // Live.
                var live = new ChatLive();
                ChatMessage heard = null;
                live.Message += m => heard = m;
                live.Start();
                var io = _server.App.Services.GetRequiredService<SocketIoServer>();
                await Until(() => io.Clients("/chat", b.Id).Count > 0);
                As(a);
                await SocialApi.ChatSend("masa al khair");
                await Until(() => heard != null);
                // The chat link is disposed before returning, so it does not stay open after the
                // test.
                live.Dispose();
                return heard;
            });

            // heard?.Text makes a missing line fail this Equal first.
            Assert.Equal("masa al khair", heard?.Text);
            Assert.Equal(a.Id, heard.UserId);
        }

        [Fact]
        public void A_majlis_created_by_one_is_joined_by_another()
        {
            var (a, b) = (Guest(), Guest());
            var (created, joined) = Frames(async () =>
            {
                As(a);
                var created = await SocialApi.CreateMajlis("Diwan", 10);
                As(b);
                // b joins by the room id from a's create answer, so IAmOwner must be false for b
                // and true for a.
                return (created, await SocialApi.JoinMajlis(created.Value.Room.Id));
            });

            Assert.True(created.Value.IAmOwner);
            Assert.True(joined.Value.Joined);
            Assert.False(joined.Value.IAmOwner);
        }

        [Fact]
        public void A_majlis_line_said_before_the_room_opens_shows_in_its_chat()
        {
            var a = Guest();
            var (said, opacity) = Frames(async () =>
            {
                await Live(a);
                var created = await SocialApi.CreateMajlis("Diwan", 10);
                // The line is said before the screen exists, so the screen has to load it rather
                // than receive it live.
                await SocialApi.SayInMajlis(created.Value.Room.Id, "salam");
                var room = new MajlisRoomScreen(created.Value.Room.Id);
                _router.Push(room);
                // Q("chat") can be null while the screen is still building; "== true" treats that
                // as not yet seen.
                await Until(() => room.Root.Q("chat")?.Query<Label>().ToList().Any(l => l.text == "salam") == true);
                // The extra second lets the chat box's fade-in finish before its opacity is read.
                await Awaitable.WaitForSecondsAsync(1f);
                return (room.Root.Q("chat").Query<Label>().ToList().Any(l => l.text == "salam"), room.Root.Q("chat").resolvedStyle.opacity);
            });

            Assert.True(said);
            Assert.Equal(1f, opacity);   // the box's own fade in ran on
        }

        [Fact]
        public void An_emote_bought_with_coins_goes_into_the_loadout()
        {
            var a = Guest();
            var (bought, saved, slots, coins) = Frames(async () =>
            {
                As(a);
                // Both stores are refreshed first, so the coin balance and the slots reflect the
                // server before the purchase.
                await WalletStore.Refresh();
                await EmoteStore.Refresh();
                var before = WalletStore.Coins;
                var bought = await EmoteStore.Buy("k_kafu");
                // Keeps up to the first five current slots and adds the new emote. Take(5) also
                // works if there are fewer than five.
                var saved = await EmoteStore.SaveLoadout(EmoteStore.Slots.Take(5).Append("k_kafu").ToList(), true);
                await EmoteStore.Refresh();
                // The coins spent are the balance before the purchase minus the balance after the
                // final refresh.
                return (bought, saved, EmoteStore.Slots.ToList(), before - WalletStore.Coins);
            });

            Assert.Equal(EmoteBuy.Bought, bought);
            Assert.True(saved);
            Assert.Contains("k_kafu", slots);
            Assert.Equal(EmoteDef.ById("k_kafu").PriceCoins, coins);
        }

        /// <summary>A room of <paramref name="p"/>'s and its table's voice joined through the registered engine.</summary>
        static async Awaitable<TableSocialController> TableVoice(Player p)
        {
            As(p);
            var (room, _) = await RoomsService.Create(new RoomDraft { Name = "Voice", Fee = 0 });
            // The engine comes from TableRoomVoice, as the table would choose it for this room.
            var engine = TableRoomVoice.EngineFor(true, room.Id);
            var table = new TableSocialController(new List<SocialPerson>(), engine);
            // Joins the table's voice through the engine. The Until below waits until its current
            // link reports Connected.
            new TableRoomVoice(table, room.Id, false, false, false, null).Join(engine);
            await Until(() => engine.Current.Connected);
            return table;
        }

        [Fact]
        public void Table_voice_joins_through_livekit_to_a_connected_link()
        {
            var (engine, link) = Frames(async () =>
            {
                // Guest runs its own Frames on another thread, blocking this frame thread until it
                // returns.
                var t = await TableVoice(Guest());
                return (t.Engine, t.Voice.Link);
            });

            Assert.IsType<LiveKitVoiceEngine>(engine);
            Assert.Equal(VoiceLink.Connected, link);
        }

        [Fact]
        public void A_refused_microphone_shows_the_refusal()
        {
            var p = Guest();
            // Set before the table voice starts and reset in the finally block, so the other tests
            // still get a microphone.
            StubLoop.MicrophoneRefused = true;
            try
            {
                var shown = Frames(async () =>
                {
                    var t = await TableVoice(p);
                    string shown = null;
                    t.MicDenied += key => shown = key;   // the table layer toasts it with a way to Settings
                    // Toggling the microphone makes it ask for the refused microphone, which
                    // should raise MicDenied.
                    t.ToggleMic();
                    await Until(() => shown != null);
                    return shown;
                });

                Assert.Equal("social.voice_mic_denied", shown);
            }
            finally { StubLoop.MicrophoneRefused = false; }
        }

        /// <summary>
        /// A live table: <paramref name="a"/>'s room, <paramref name="b"/> sat in, bots in the other seats; opened at
        /// <paramref name="b"/> (who holds the app's /game socket) with its social layer as TableScreen makes it.
        /// </summary>
        static async Awaitable<(string matchId, VisualElement root)> LiveTable(Player a, Player b)
        {
            As(a);
            var (room, _) = await RoomsService.Create(new RoomDraft { Name = "Table", Fee = 0 });
            As(b);
            // b sits in a's room before the match starts, so b has a seat in it.
            await RoomsService.Join(room, true);
            As(a);
            var (matchId, _) = await GameSocket.Start(room.Id, 1, BotLevel.Easy);
            // Called while a is still current, before switching to b. Per this method's summary,
            // the app's /game socket is then held by b.
            GameSocket.SignedOut();
            As(b);
            var (table, _) = await OnlineMatchSession.Join(matchId, room.Id, null);
            var root = new VisualElement();
            // The controller starts from the joined session's latest state and config, with the
            // session as its remote.
            var c = new TableController(1, table.Latest.State.Config, initial: table.Latest.State, remote: table);
            // The social layer is attached to a detached root element, and the tests query that
            // element directly.
            TableSocialLayer.Create(new TableSocialArgs { Controller = c, Root = root, Online = table });
            return (matchId, root);
        }

        [Fact]
        public void A_quick_phrase_and_a_reaction_at_a_live_table_show_at_the_other_seat()
        {
            var (a, b) = (Guest(), Guest());
            var (phrase, reacted) = Frames(async () =>
            {
                var (matchId, root) = await LiveTable(a, b);
                // A's own device: a /game socket of its own, saying what A's table layer says.
                using var io = new SocketIo(ApiConfig.BaseUrl, GameSocket.Namespace,
                    async () => new Dictionary<string, object> { ["token"] = a.Access, ["deviceId"] = "a-" + a.Id });
                io.Connect();
                await Until(() => io.Connected);
                // Takes the last bubble that is still attached, because earlier bubbles may
                // already have been removed.
                VisualElement Bubble() => root.Query<VisualElement>("bubble").ToList().LastOrDefault(e => e.parent != null);
                await io.EmitAck("say", TableSay.Say(matchId, QuickMessage.All[0]));
                await Until(() => Bubble()?.Q<Label>() != null);
                var phrase = Bubble()?.Q<Label>()?.text;
                await io.EmitAck("say", TableSay.Say(matchId, Reaction.Trophy));
                // A reaction's bubble holds no Label, so this waits for a label-less bubble to
                // appear.
                await Until(() => Bubble() != null && Bubble().Q<Label>() == null);
                return (phrase, Bubble()?.childCount == 1 && Bubble().Q<Label>() == null);   // the reaction's sticker
            });

            Assert.Equal(QuickMessage.All[0].Label, phrase);
            Assert.True(reacted);
        }

        [Fact]
        public void A_table_gift_charges_the_sender_and_flies_at_the_other_seat()
        {
            var (a, b) = (Guest(), Guest());
            var (sent, spent, flying) = Frames(async () =>
            {
                var (matchId, root) = await LiveTable(a, b);
                As(a);
                await WalletStore.Refresh();
                var before = WalletStore.Gems;
                // Sends five roses to b at this match with a fresh idempotency key. The asserts
                // expect five gems to be spent.
                var sent = await SocialApi.SendGift("rose", 5, new List<string> { b.Id }, null, matchId, SocialApi.NewIdempotencyKey());
                // The flying gift appears under b's table root, which shows that it reached the
                // other seat.
                await Until(() => root.Query<VisualElement>("gift-fly").ToList().Count > 0);
                var flying = root.Query<VisualElement>("gift-fly").ToList().Count;
                await WalletStore.Refresh();
                return (sent, before - WalletStore.Gems, flying);
            });

            Assert.True(sent.Ok);
            Assert.Equal(5, spent);
            Assert.Equal(1, flying);
        }

        [Fact]
        public void A_grand_gift_shows_the_banner_to_another_player()
        {
            var (a, b) = (Guest(), Guest());
            // Credits a on the server's wallet directly, so a can afford the grand gift.
            _server.App.Services.GetRequiredService<Wallet>().Credit(a.Id, 0, 1000);   // gems bought in the store
            var banner = Frames(async () =>
            {
                await Live(b);
                // The banner host is set up on the shared stage and router before b's /majlis link
                // is awaited.
                GlobalGifts.Init(_router, _stage);
                var io = _server.App.Services.GetRequiredService<SocketIoServer>();
                await Until(() => io.Clients("/majlis", b.Id).Count > 0);
                As(a);
                await SocialApi.SendGift("falcon", 1, new List<string> { b.Id }, null, null, SocialApi.NewIdempotencyKey());
                // Returns null while the stage has no "global-gifts" element. Until treats that as
                // not yet shown.
                List<string> Banner() => _stage.Toasts.Q("global-gifts")?.Query<Label>().ToList().Select(l => l.text).ToList();
                await Until(() => Banner()?.Count > 0);
                return Banner();
            });

            Assert.Contains("×1", banner);
            // The expected line is built from the localized template, using both guests'
            // onboarding names and the gift's name.
            Assert.Contains(Loc.Tr("majlis2.banner.line", "Guest " + a.Id.Substring(0, 4), GiftCatalog.Current.Resolve("falcon", null).Name, "Guest " + b.Id.Substring(0, 4)), banner);
        }

        [Fact]
        public void The_emote_editor_saves_a_slot_taken_out()
        {
            var a = Guest();
            var (removed, saved) = Frames(async () =>
            {
                await Live(a);
                await EmoteStore.Refresh();
                var removed = EmoteStore.Slots[0];   // the editor opens on the first slot
                var screen = new EmotesScreen();
                _router.Push(screen);
                // Taps only once the action button is attached, so the tap lands on a live
                // element.
                await Until(() => screen.Root.Q("emote-action")?.panel != null);
                // The action removes the first slot, and save sends the loadout. The "saved" label
                // confirms the save.
                StubInput.Tap(screen.Root.Q("emote-action"));
                StubInput.Tap(screen.Root.Q("emotes-save"));
                await Until(() => screen.Root.Query<Label>().ToList().Any(l => l.text == Loc.Tr("emotes.saved")));
                await EmoteStore.Refresh();
                return (removed, EmoteStore.Slots.ToList());
            });

            Assert.DoesNotContain(removed, saved);
        }

        [Fact]
        public void A_spectator_can_gift_the_player_in_seat_zero()
        {
            var people = new List<SocialPerson> { new SocialPerson { UserId = "u0", Name = "Nora" }, new SocialPerson { UserId = "u1", Name = "Sara" } };
            // No server is used here; the Recipients list is built only from the people and the
            // seat flag.
            var table = new TableSocialController(people) { SeatZeroIsOther = true };

            // Both seats are offered, including seat zero, when SeatZeroIsOther is set.
            Assert.Equal(new[] { 0, 1 }, table.Recipients().Select(r => r.Slot));
        }

        [Fact]
        public void Letting_go_of_push_to_talk_after_the_voice_dropped_stops_talking()
        {
            var engine = new FixtureVoiceEngine();
            var table = new TableSocialController(new List<SocialPerson>(), engine);
            Frames(async () =>
            {
                // FixtureVoiceEngine runs without a server. The link drops while the talk button
                // is held, and the button is released afterwards.
                await engine.Connect(null, null);
                table.HoldToTalk(true);
                await Awaitable.NextFrameAsync();
                engine.Disconnect();
                table.HoldToTalk(false);
            });

            Assert.False(table.Talking);
        }

        [Fact]
        public void The_followed_list_answering_after_popular_was_picked_leaves_popular_listed()
        {
            var a = Guest();
            // Part of the player's id goes into the name, so the listing shows this test's majlis
            // and not another test's "Diwan".
            var name = "Diwan " + a.Id.Substring(0, 4);
            var listed = Frames(async () =>
            {
                await Live(a);
                await SocialApi.CreateMajlis(name, 10);
                var screen = new MajalisScreen();
                _router.Push(screen);
                bool Listed() => screen.Root.Query<Label>().ToList().Any(l => l.text == name);
                Label Chip(string key) => screen.Root.Query<Label>().ToList().First(l => l.text == Loc.Tr(key));
                await Until(Listed);
                // The two chips are tapped back to back, so popular is picked before the followed
                // list answers.
                StubInput.Tap(Chip("majlis2.filters.following"));
                StubInput.Tap(Chip("social.filters.popular"));   // before the followed list answers
                // The second's wait gives the late answer time to arrive. The majlis must still be
                // listed after it.
                await Awaitable.WaitForSecondsAsync(1f);
                return Listed();
            });

            Assert.True(listed);
        }

        [Fact]
        public void Paging_back_past_four_hundred_messages_shows_the_first_one()
        {
            var (a, b) = Friends();
            // Frames gets 60 s here, because 441 sends and the paging loop take longer than the
            // default 20 s.
            var shown = Frames(async () =>
            {
                As(a);
                // Sends m0 to m440 as a, one at a time, before b opens the chat, so all 441
                // messages have to be paged in.
                for (int i = 0; i <= 440; i++) await HubApi.Send(b.Id, "m" + i);
                await Live(b);
                var chat = new DirectChatScreen(a.Id, "A", null);
                _router.Push(chat);
                bool Shows(string text) => chat.Root.Query<Label>().ToList().Any(l => l.text == text);
                await Until(() => Shows("m440"));
                // Tries up to 12 pages, 0.3 s apart, and stops as soon as m0 is shown.
                for (int page = 0; page < 12 && !Shows("m0"); page++)
                {
                    await Awaitable.WaitForSecondsAsync(0.3f);
                    chat.Root.Q<ScrollView>().scrollOffset = Vector2.zero;   // scrolled to the top: the older page loads
                }
                return Shows("m0");
            }, seconds: 60);

            Assert.True(shown);
        }
    }
}
