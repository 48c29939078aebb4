// Online play through the client's own RoomsService, GameSocket and match sessions against the GameServer stand-in,
// in-process on a loopback port. Two users share the process: Tokens and Session are static, so REST calls go as
// whoever As() made current; the client's one /game socket belongs to whoever Become() gave it to; another device of
// a user is a second SocketIo of the project's own, opened with that user's token (Phone).
using System;
using System.Collections.Generic;
using System.Linq;
using Fenverel.Core.Net;
using Fenverel.Domain;
using Fenverel.Domain.Bint;
using Fenverel.Domain.Pairs;
using Fenverel.Online;
using Fenverel.Rooms;
using Fenverel.Shell.Data;
using Fenverel.Social.RoomChat;
using Fenverel.Store;
using Fenverel.Table;
using Fenverel.Tests;
using Microsoft.Extensions.DependencyInjection;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using Server = Fenverel.GameServer;

namespace Fenverel.Online.Tests
{
    /// <summary>The server in-process with fast bots, and the client pointed at it (KK_API).</summary>
    public sealed class ServerFixture : GameServerFixture
    {
        public ServerFixture() => StubLoop.RunStartupBeforeScene();

        protected override void Configure(Server.ServerOptions o) { o.BotMoveMs = 20; o.RoundContinueMs = 200; o.KashoWindowMs = 300; }

        /// <summary>
        /// The base class's Dispose runs only after the client's socket is closed.
        /// </summary>
        public override void Dispose()
        {
            // The client's socket goes first, or the server's stop waits out its open connection.
            GameSocket.SignedOut();
            base.Dispose();
        }
    }

    /// <summary>
    /// Every test shares one server through the class fixture. Each test signs up its own guests
    /// with fresh device ids, so no test sees another's users. The room list is server-wide, so
    /// tests pick their own room from it by id with Single.
    /// </summary>
    public sealed class OnlineTests : IClassFixture<ServerFixture>
    {
        readonly ServerFixture _server;

        public OnlineTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Holds what a guest sign-up returns: the server's user id and the access and refresh
        /// tokens that As hands to the client.
        /// </summary>
        sealed class User
        {
            public string Id, Access, Refresh;
        }

        /// <summary>Another device of a user: its own /game socket, keeping every push it hears.</summary>
        sealed class Phone : IDisposable
        {
            public readonly SocketIo Io;
            /// <summary>
            /// Filled from the socket's handlers in arrival order and read by Has from the test's
            /// frame loop; a payload that is not a map is kept as null data.
            /// </summary>
            public readonly List<(string evt, Dictionary<string, object> data)> Heard = new List<(string, Dictionary<string, object>)>();

            public Phone(User u, params string[] events)
            {
                // The socket authenticates with the user's own access token and a device id of its
                // own, so the server sees this user on a device other than the client's.
                Io = new SocketIo(ApiConfig.BaseUrl, GameSocket.Namespace,
                    async () => new Dictionary<string, object> { ["token"] = u.Access, ["deviceId"] = "phone-" + u.Id });
                // Each listed event gets a handler that captures its own name, so Heard records
                // which push each payload came with.
                foreach (var e in events) Io.On(e, raw => Heard.Add((e, raw as Dictionary<string, object>)));
                // Connect does not wait here; tests that need the device on the socket before
                // something happens poll Io.Connected first.
                Io.Connect();
            }

            /// <summary>
            /// Matches a push by event name and one string field of its payload; a null payload
            /// yields null, which never equals a non-null value.
            /// </summary>
            public bool Has(string evt, string key, string value) => Heard.Any(h => h.evt == evt && h.data?[key] as string == value);

            public void Dispose() => Io.Dispose();
        }

        static void Frames(Func<Awaitable> body) => FrameLoop.Frames(body, 60);

        /// <summary>
        /// Checks the condition before the deadline and then waits one frame per failed check, so a
        /// condition that already holds returns at once. One that never holds throws
        /// TimeoutException carrying the description once the wall clock passes the limit. The
        /// default is 20 s, measured in real time, not frames.
        /// </summary>
        static async Awaitable Until(Func<bool> condition, string what, double seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until) throw new TimeoutException(what);
                await Awaitable.NextFrameAsync();
            }
        }

        static async Awaitable<User> SignUp(string device)
        {
            // A new "N"-format GUID (32 hex digits) follows the prefix, so each call creates a new
            // guest even when tests reuse a prefix. The user id and both tokens are then read from
            // the response map.
            var r = await Api.Post("/auth/guest", new Dictionary<string, object> { ["deviceId"] = device + Guid.NewGuid().ToString("N") });
            return new User
            {
                Id = ((Dictionary<string, object>)r.Map["user"])["id"] as string,
                Access = r.Map["accessToken"] as string, Refresh = r.Map["refreshToken"] as string,
            };
        }

        /// <summary>The client's REST calls go as <paramref name="u"/>; the /game socket stays whose it was.</summary>
        static void As(User u)
        {
            // Tokens and Session are both static and both must change: the first decides the
            // credentials of every later REST call, the second the user id the client thinks it
            // is.
            Tokens.UseInMemory(u.Access, u.Refresh);
            Session.UseInMemory(u.Id, AuthMethod.Guest, true);
        }

        /// <summary>The device changes hands: the last user's /game socket and marks go.</summary>
        static void Become(User u)
        {
            // The socket is dropped before the tokens change, so whatever opens it next does so as
            // u and not as the previous user.
            GameSocket.SignedOut();
            As(u);
        }

        static async Awaitable<string> Send(OnlineMatchSession s, FenverelMove move)
        {
            // The sentinel tells "no ack yet" apart from a null ack, which the tests read as
            // accepted, while a refusal arrives as a key such as NOT_YOUR_TURN.
            string key = "PENDING";
            s.Send(move, k => key = k);
            await Until(() => key != "PENDING", "the move's ack");
            return key;
        }

        /// <summary>
        /// Same sentinel-and-poll wait as the overload above, for the bint session's moves.
        /// </summary>
        static async Awaitable<string> Send(BintOnlineSession s, BintMove move)
        {
            string key = "PENDING";
            s.Send(move, k => key = k);
            await Until(() => key != "PENDING", "the move's ack");
            return key;
        }

        /// <summary>Plays the seat at 0 until <paramref name="done"/>: the player's moves are the bot's choices on the player's own view.</summary>
        static async Awaitable Play(OnlineMatchSession table, Func<FenverelState, bool> done)
        {
            // A fixed level and seed make the player's choices repeat from run to run for the same
            // views.
            var bot = new FenverelBot(BotLevel.Easy, 11);
            while (!done(table.Latest.State))
            {
                var before = table.Latest;
                var s = before.State;
                // Worked cases: with Phase RoundOver the move is NextRound(0) whoever's turn it
                // is. With CurrentSeat 0 in Draw the bot picks a move for seat 0. With CurrentSeat
                // 2, or during the Kasho window, there is nothing to send and the loop waits a
                // frame.
                var move = s.Phase == TurnPhase.RoundOver ? new NextRound(0)
                    : s.CurrentSeat == 0 && s.Phase != TurnPhase.Kasho ? bot.Choose(s, null, forPerson: true) : null;
                if (move == null) { await Awaitable.NextFrameAsync(); continue; }
                Assert.Null(await Send(table, move));
                // The next choice is made only once Latest is no longer the view the move came
                // from, so it never acts twice on the same stale view.
                await Until(() => table.Latest != before, "the view after " + move.GetType().Name);
            }
        }

        static async Awaitable<Room> NewRoom(string game, RoomPrivacy privacy)
        {
            // The fee is 0 and the asserted null error lets each test build on a room that really
            // exists.
            var (room, error) = await RoomsService.Create(new RoomDraft { Name = "Family", Game = game, Fee = 0, Privacy = privacy });
            Assert.Null(error);
            return room;
        }

        [Fact]
        public void A_private_room_is_joined_by_its_code_not_a_wrong_one_and_the_start_opens_the_table_for_both()
        {
            Frames(async () =>
            {
                var host = await SignUp("host");
                var guest = await SignUp("guest");
                Become(host);
                var room = await NewRoom("fenverel", RoomPrivacy.Private);
                // Every room event the client's one socket hears lands here as (room, event,
                // match); the handler is removed in finally so later tests in the class don't keep
                // feeding this list.
                var heard = new List<(string room, string evt, string match)>();
                void hear(string r, string e, string m) => heard.Add((r, e, m));
                GameSocket.RoomEvent += hear;
                try
                {
                    // Watching the room on the host's socket is what lets roomChanged and
                    // matchStarted for it reach hear.
                    Assert.True((await GameSocket.WatchRoomAck(room.Id)).ok);
                    // The guest's own device listens for the same pushes, showing they reach a
                    // member over a socket other than the client's.
                    using var guestPhone = new Phone(guest, "roomChanged", "matchStarted");

                    As(guest);
                    // Keeps the first five characters and sets the sixth to a letter that differs
                    // from the real one. For example, a code ending in 'A' gets 'B' and any other
                    // ending gets 'A'. This needs a code of at least six characters.
                    var wrong = room.Code.Substring(0, 5) + (room.Code[5] == 'A' ? 'B' : 'A');
                    Assert.Equal(CodeLookup.NotFound, (await RoomsService.ByCode(wrong)).outcome);
                    // The private room is in the list (Single would throw otherwise), but joining
                    // it from its row still needs the code.
                    var row = (await RoomsService.All()).rooms.Single(r => r.Id == room.Id);
                    // The screen shows rooms.code_wrong for NeedsCode.
                    Assert.Equal(JoinCheck.NeedsCode, (await RoomsService.Join(row, true, code: wrong)).Check);
                    var (found, lookup) = await RoomsService.ByCode(room.Code);
                    Assert.Equal(CodeLookup.Found, lookup);
                    Assert.Equal(JoinCheck.Ok, (await RoomsService.Join(found, true, code: room.Code)).Check);
                    // As(guest) did not move the socket, so it is still the host's and hears the
                    // guest take a seat.
                    await Until(() => heard.Any(h => h.room == room.Id && h.evt == "roomChanged"), "the host hears the guest sit");

                    As(host);
                    var seen = await RoomsService.Detail(room);
                    // Both sides are sorted, so the check ignores the order in which the server
                    // lists members.
                    Assert.Equal(new[] { host.Id, guest.Id }.OrderBy(x => x), seen.Members.Select(m => m.UserId).OrderBy(x => x));
                    var (matchId, failure) = await GameSocket.Start(room.Id, 1, BotLevel.Easy);
                    Assert.Null(failure);
                    // Both listeners must report the same matchId the host's Start returned, not
                    // just any match start.
                    await Until(() => heard.Contains((room.Id, "matchStarted", matchId)) && guestPhone.Has("matchStarted", "matchId", matchId),
                        "both hear the match start");

                    // Each sees the table from its own seat, the other at the table with it (closed before the
                    // device changes hands, as this process's sessions hear every view its one socket gets).
                    var (hostTable, hostError) = await OnlineMatchSession.Join(matchId, room.Id, null);
                    Assert.Null(hostError);
                    Assert.Equal(host.Id, hostTable.Seats[0].UserId);
                    Assert.Contains(hostTable.Seats, s => s.UserId == guest.Id);
                    hostTable.Close();
                    Become(guest);
                    var (guestTable, guestError) = await OnlineMatchSession.Join(matchId, room.Id, null);
                    Assert.Null(guestError);
                    // Each session puts its viewer at index 0, so the guest's own view has the
                    // guest, not the host, in Seats[0].
                    Assert.Equal(guest.Id, guestTable.Seats[0].UserId);
                    guestTable.Close();
                }
                finally { GameSocket.RoomEvent -= hear; }
            });
        }

        [Fact]
        public void In_the_waiting_room_a_guests_chat_line_reaches_the_host_who_then_kicks_the_guest()
        {
            Frames(async () =>
            {
                var host = await SignUp("chat-host");
                var guest = await SignUp("chat-guest");
                Become(host);
                var room = await NewRoom("fenverel", RoomPrivacy.Public);
                // This is done as the host, on the socket Become gave the host, so the kick later
                // reaches memberKicked.
                Assert.True((await GameSocket.WatchRoomAck(room.Id)).ok);
                As(guest);
                var row = (await RoomsService.All()).rooms.Single(r => r.Id == room.Id);
                Assert.Equal(JoinCheck.Ok, (await RoomsService.Join(row)).Check);
                using var guestPhone = new Phone(guest, "kicked");
                // The kick is sent later, so the guest's device must be on the socket before it or
                // the kicked push would be missed.
                await Until(() => guestPhone.Io.Connected, "the guest's socket");

                As(host);
                // A private object marks this follower; the same object is passed to Unfollow in
                // finally so only this follow is undone.
                var owner = new object();
                RoomChatStore.Follow(room.Id, owner);
                string kicked = null;
                void memberKicked(string r, string u) { if (r == room.Id) kicked = u; }
                GameSocket.MemberKickedReceived += memberKicked;
                try
                {
                    // The guest's line is written on its own device; the host's store gets it from the push.
                    As(guest);
                    // The guest posts straight through Api while the client's socket and store
                    // belong to the host, so the line can reach the host's store only as a push.
                    Assert.True((await Api.Post("/rooms/" + room.Id + "/chat", new Dictionary<string, object> { ["text"] = "salam" })).Ok);
                    As(host);
                    await Until(() => RoomChatStore.Get(room.Id).Lines.Any(l => l.UserId == guest.Id && l.Text == "salam"), "the line at the host");

                    // Opening the waiting room with the host's detail is what gives RoomRights the
                    // room's members for Kick and Find to act on; WaitingClosed in finally clears
                    // it.
                    RoomRightsSync.WaitingOpened(await RoomsService.Detail(room));
                    Assert.Null(await RoomRights.Kick(guest.Id));
                    await Until(() => kicked == guest.Id && guestPhone.Has("kicked", "reason", "adminKicked"), "both hear the kick");
                    // Once the kick is heard, the guest is no longer among the members RoomRights
                    // knows.
                    Assert.Null(RoomRights.Find(guest.Id));
                    As(guest);
                    // The same row the guest joined with before is now refused as Kicked, not Ok.
                    Assert.Equal(JoinCheck.Kicked, (await RoomsService.Join(row)).Check);
                }
                finally
                {
                    GameSocket.MemberKickedReceived -= memberKicked;
                    RoomChatStore.Unfollow(room.Id, owner);
                    RoomRightsSync.WaitingClosed(room.Id);
                }
            });
        }

        [Fact]
        public void A_player_who_declines_a_seat_offer_keeps_the_reservation_and_gets_the_next_free_seat()
        {
            Frames(async () =>
            {
                var host = await SignUp("full-host");
                var guest = await SignUp("full-guest");
                Become(host);
                var room = await NewRoom("fenverel", RoomPrivacy.Public);
                // With the host at seat 0 and seats 1 to 3 given to the computer, no seat is free,
                // so the guest can only reserve.
                for (int s = 1; s < 4; s++) Assert.Null(await RoomsService.SetComputer(room.Id, s, true));
                As(guest);
                Assert.True((await RoomsService.Reserve(room)).ok);

                As(host);
                // Freeing a seat is what gives the first reserver in the queue an offer.
                Assert.Null(await RoomsService.SetComputer(room.Id, 1, false));
                As(guest);
                Assert.NotNull((await RoomsService.Queue(room)).MyOffer);
                Assert.Null(await RoomsService.DeclineOffer(room.Id));

                As(host);
                // A second seat freed after the decline brings the same guest another offer, which
                // shows the decline did not drop the reservation.
                Assert.Null(await RoomsService.SetComputer(room.Id, 2, false));
                As(guest);
                Assert.NotNull((await RoomsService.Queue(room)).MyOffer);
            });
        }

        [Fact]
        public void In_a_quick_waiting_room_a_player_who_turns_to_deciding_on_a_rematch_shows_as_deciding()
        {
            Frames(async () =>
            {
                var other = await SignUp("decides");
                var me = await SignUp("waits");
                Become(other);
                // Both Quick calls pass the same game, mode, 5, rounds and level, and the second
                // is asserted to land in the room the first opened.
                var (room, error) = await RoomsService.Quick("fenverel", TableMode.Solo, 5, rounds: 3, level: 2);
                Assert.Null(error);
                Become(me);
                var (same, _) = await RoomsService.Quick("fenverel", TableMode.Solo, 5, rounds: 3, level: 2);
                Assert.Equal(room.Id, same.Id);
                // A real UI stack: a UIDocument on a new GameObject and fresh PanelSettings, so
                // the waiting screen builds its elements for Query.
                var router = new Core.UI.Router(new Core.UI.Stage(new GameObject("ui").AddComponent<UIDocument>(), ScriptableObject.CreateInstance<PanelSettings>()));
                var waiting = RoomsRoutes.Waiting(same, 0);
                router.Push(waiting);
                // The screen is ready once it shows five seat elements.
                await Until(() => waiting.Root.Query("seat").ToList().Count == 5, "the seats");

                // As a finished match leaves the room: the other player has not yet said whether to play again.
                var rooms = _server.App.Services.GetRequiredService<Server.Rooms>();
                // The change is made under the server's own Gate lock, so it cannot interleave
                // with the server's updates to the room. The Changed call is what the badge below
                // waits on.
                lock (Server.Rooms.Gate) { var r = rooms.All[room.Id]; r.Member(other.Id).QuickPending = true; rooms.Changed(r); }
                await Until(() => waiting.Root.Q("quick-deciding") != null, "the deciding badge");
                router.Pop();
            });
        }

        [Fact]
        public void A_reservation_queue_read_once_the_link_is_back_shows_its_rows_without_the_unreachable_line()
        {
            Frames(async () =>
            {
                var host = await SignUp("line-host");
                var first = await SignUp("line-first");
                Become(host);
                var room = await NewRoom("fenverel", RoomPrivacy.Public);
                // Seats 1 to 3 go to the computer so the room is full and first can only join the
                // queue.
                for (int s = 1; s < 4; s++) Assert.Null(await RoomsService.SetComputer(room.Id, s, true));
                As(first);
                Assert.True((await RoomsService.Reserve(room)).ok);

                // A third guest, not in the queue, becomes the client and opens the queue screen.
                Become(await SignUp("line-me"));
                var router = new Core.UI.Router(new Core.UI.Stage(new GameObject("ui").AddComponent<UIDocument>(), ScriptableObject.CreateInstance<PanelSettings>()));
                var reserve = RoomsRoutes.Reserve(room);
                // While the simulation is on, the screen's first read fails and shows the
                // unreachable line; finally turns it off even if the wait times out.
                Connectivity.Simulate(true);
                router.Push(reserve);
                var unreachable = Core.Loc.Loc.Tr("social.unreachable");
                try { await Until(() => reserve.Root.Query<Label>().ToList().Any(l => l.text == unreachable), "the first read fails"); }
                finally { Connectivity.Simulate(false); }
                // The app's frames tick the screen, which reads the queue again every 5 seconds.
                await Until(() => { router.Tick(1f); return reserve.Root.Query<Label>().ToList().Any(l => l.text == "1"); }, "the queue's first row");
                // The unreachable label is still in the tree, but its parent is hidden once a read
                // succeeds.
                Assert.Equal(DisplayStyle.None, reserve.Root.Query<Label>().ToList().Single(l => l.text == unreachable).parent.style.display.value);
                router.Pop();
            });
        }

        [Fact]
        public void Quick_play_meets_two_players_and_the_live_table_acks_refuses_resyncs_and_loses_to_another_device()
        {
            Frames(async () =>
            {
                var a = await SignUp("quick-a");
                var b = await SignUp("quick-b");
                Become(a);
                // Both guests ask for quick play with the same arguments; the second must be
                // matched into the first's room.
                var (room, error) = await RoomsService.Quick("fenverel", TableMode.Solo, 4, rounds: 1, level: 0);
                Assert.Null(error);
                As(b);
                var (same, _) = await RoomsService.Quick("fenverel", TableMode.Solo, 4, rounds: 1, level: 0);
                Assert.Equal(room.Id, same.Id);

                As(a);
                string matchId = null;
                void started(string r, string e, string m) { if (r == room.Id && e == "matchStarted") matchId = m; }
                GameSocket.RoomEvent += started;
                try
                {
                    // A's socket watches the room before anyone is ready, so the matchStarted
                    // event can't come before the handler can hear it.
                    Assert.True((await GameSocket.WatchRoomAck(room.Id)).ok);
                    Assert.Null((await RoomsService.QuickReady(room.Id)).error);
                    As(b);
                    // The match starts only after both players have sent QuickReady.
                    Assert.Null((await RoomsService.QuickReady(room.Id)).error);
                    await Until(() => matchId != null, "the quick match starts once both are ready");
                }
                finally { GameSocket.RoomEvent -= started; }

                // B gives the seat up: the server plays it, and B has no live match to return to.
                Assert.True(await LiveMatch.Leave(matchId));
                var left = await LiveMatch.Read();
                Assert.True(left.Ok);
                Assert.Null(left.Live);

                As(a);
                Assert.Equal(matchId, (await LiveMatch.Read()).Live.MatchId);
                var (table, joinError) = await OnlineMatchSession.Join(matchId, room.Id, null);
                Assert.Null(joinError);
                // The local function reads Latest on each call, so every check sees the newest
                // view.
                FenverelState state() => table.Latest.State;
                // The session is joined while bots may still be moving, so the test waits until
                // seat 0 is in Draw or Act.
                await Until(() => state().CurrentSeat == 0 && (state().Phase == TurnPhase.Draw || state().Phase == TurnPhase.Act), "A's turn");

                // While the table waits on A: a resync and a resume each bring the current view.
                int applied = 0;
                table.ViewApplied += _ => applied++;
                // ViewApplied counts views, so a view arriving after the resync is the proof that
                // it took effect.
                GameSocket.Resync();
                await Until(() => applied > 0, "the resynced view");
                bool? resumed = null;
                table.ResumeControl(ok => resumed = ok);
                await Until(() => resumed != null, "the resume");
                Assert.True(resumed);

                // The bots hold their turns long enough for the out-of-turn move to land while they do.
                var options = _server.App.Services.GetRequiredService<Server.ServerOptions>();
                options.BotMoveMs = 1500;
                // A plays the turn out (the dealer's owed throw keeps it): draw when due, then throw a card.
                do
                {
                    var before = table.Latest;
                    // In Draw the player takes from the stock. Otherwise the first legal discard
                    // for seat 0 is thrown; First would throw if none were legal.
                    var move = state().Phase == TurnPhase.Draw ? new DrawStock(0)
                        : (FenverelMove)FenverelRules.Instance.LegalMoves(state()).OfType<DiscardCard>().First(m => m.Seat == 0);
                    Assert.Null(await Send(table, move));
                    await Until(() => table.Latest != before, "the view after the move");
                } while (state().CurrentSeat == 0);
                // With the bots held at 1500 ms, the turn is still someone else's when this lands,
                // so the server refuses it.
                Assert.Equal("NOT_YOUR_TURN", await Send(table, new DrawStock(0)));
                options.BotMoveMs = 20;

                string lost = null;
                table.Lost += key => lost = key;
                // No events are listed: this device is used only to take the match over through
                // joinMatch.
                using var phone = new Phone(a);
                await Until(() => phone.Io.Connected, "the second device connects");
                var taken = await phone.Io.EmitAck("joinMatch", new Dictionary<string, object> { ["matchId"] = matchId });
                // The ack payload is a map whose success field is true when the second device took
                // the match.
                Assert.Equal(true, ((Dictionary<string, object>)taken)["success"]);
                await Until(() => lost != null, "the first device loses the match");
                // The first device's session is told why it lost the match.
                Assert.Equal("MATCH_OPENED_ELSEWHERE", lost);
                table.Close();
            });
        }

        [Fact]
        public void A_whole_live_match_is_played_to_its_end_and_then_reads_as_ended_and_in_the_players_history()
        {
            Frames(async () =>
            {
                var me = await SignUp("whole");
                Become(me);
                var room = await NewRoom("fenverel", RoomPrivacy.Public);
                // The host is the room's only player, so the seats Start fills are played by the
                // server's bots.
                var (matchId, failure) = await GameSocket.Start(room.Id, 1, BotLevel.Easy);
                Assert.Null(failure);
                var (table, error) = await OnlineMatchSession.Join(matchId, room.Id, null);
                Assert.Null(error);

                await Play(table, s => s.Phase == TurnPhase.MatchOver);
                table.Close();

                // Once the match is over, no live match is left and the ended slot names this
                // match.
                var (live, ended, ok) = await LiveMatch.Read();
                Assert.True(ok);
                Assert.Null(live);
                Assert.Equal(matchId, ended.MatchId);
                // The finished match is kept, so its rewards settle (GET /matches/{id}), and recorded: the history lists it
                // and the profile's average shows.
                Assert.True((await Api.Get("/matches/" + matchId)).Ok);
                // The guest was created for this test and played only this match, so the history
                // holds exactly one entry.
                Assert.Equal(matchId, (await SubscriberPerksApi.History(0, 10)).Value.Matches.Single().Id);
                Assert.NotNull((await StatsService.Fetch()).AverageQaid);
            });
        }

        [Fact]
        public void At_a_live_tables_round_end_the_view_shows_the_real_leftover_hands_hidden_during_play()
        {
            Frames(async () =>
            {
                var me = await SignUp("reveal");
                Become(me);
                var room = await NewRoom("fenverel", RoomPrivacy.Public);
                var (matchId, failure) = await GameSocket.Start(room.Id, 2, BotLevel.Easy);
                Assert.Null(failure);
                var (table, error) = await OnlineMatchSession.Join(matchId, room.Id, null);
                Assert.Null(error);
                // Reads the server's hands on each call, so each assertion compares against the
                // state at that moment.
                IReadOnlyList<IReadOnlyList<int>> real() => _server.App.Services.GetRequiredService<Server.Rooms>().All[room.Id].Table.F.Hands;
                // During play the client's view of seat 1's hand differs from the server's real
                // one.
                Assert.NotEqual(real()[1], table.Latest.State.Hands[1]);

                // The round's result counts each seat's leftover cards (RoundResultPanel: Kc.Total of the hand).
                await Play(table, s => s.Phase == TurnPhase.RoundOver);
                // At RoundOver every seat's hand in the view equals the server's, element by
                // element.
                Assert.Equal(real(), table.Latest.State.Hands);
                table.Close();
            });
        }

        [Fact]
        public void A_partner_who_leaves_a_live_pairs_match_has_lost_it_and_gets_no_place_reward()
        {
            Frames(async () =>
            {
                var host = await SignUp("stays");
                var partner = await SignUp("leaves");
                Become(host);
                // Four seats in Pairs mode with a free entry.
                var (room, error) = await RoomsService.Create(new RoomDraft
                    { Name = "Pairs", Mode = TableMode.Pairs, Seats = 4, Fee = 0, Privacy = RoomPrivacy.Public });
                Assert.Null(error);
                As(partner);
                var row = (await RoomsService.All()).rooms.Single(r => r.Id == room.Id);
                // Seat 2 sits across from the host: one team.
                Assert.Equal(JoinCheck.Ok, (await RoomsService.Join(row, seatIndex: 2)).Check);
                As(host);
                var (matchId, failure) = await GameSocket.Start(room.Id, 1, BotLevel.Easy);
                Assert.Null(failure);
                As(partner);
                // The partner leaves before the host joins the table, so the server plays the
                // partner's seat for the whole match.
                Assert.True(await LiveMatch.Leave(matchId));

                As(host);
                var (table, joinError) = await OnlineMatchSession.Join(matchId, room.Id, null);
                Assert.Null(joinError);
                await Play(table, s => s.Phase == TurnPhase.MatchOver);
                table.Close();

                As(partner);
                // The leaver is placed fourth, whatever the team's result.
                Assert.Equal(4, (await LiveMatch.Read()).Ended.Placement);
                // The asserts read Coins by seat: index 2, the seat the partner took, is zero, and
                // index 0, the host's, is positive.
                var rewards = MatchRewards.Server(MatchRewards.Kind.Room, 4);
                Assert.True(rewards.Settle((Dictionary<string, object>)(await Api.Get("/matches/" + matchId)).Map, partner.Id, -1));
                Assert.Equal(0, rewards.Coins[2]);
                Assert.True(rewards.Coins[0] > 0);
            });
        }

        [Fact]
        public void A_player_joining_a_running_table_with_rounds_left_is_seated_from_the_next_round()
        {
            Frames(async () =>
            {
                var host = await SignUp("running");
                var late = await SignUp("late");
                Become(host);
                var room = await NewRoom("fenverel", RoomPrivacy.Public);
                // The match runs before the late player arrives, so the later Join is a join into
                // a running table.
                var (matchId, failure) = await GameSocket.Start(room.Id, 2, BotLevel.Easy);
                Assert.Null(failure);

                Become(late);
                var row = (await RoomsService.All()).rooms.Single(r => r.Id == room.Id);
                var asked = await RoomsService.Join(row);
                // A first Join without confirmation is answered with a preview saying the seat
                // starts from the next round.
                Assert.Equal(JoinCheck.LateConfirm, asked.Check);
                Assert.Equal(JoinPreview.JoinsAt.NextRound, asked.Preview.When);
                Assert.Equal(JoinCheck.Ok, (await RoomsService.Join(row, lateConfirmed: true)).Check);

                // The host gives the seat up, so the server plays the first round out; the joiner then holds a seat.
                As(host);
                // The host's seat is then played by the server, so the first round finishes
                // without anyone at the table.
                Assert.True(await LiveMatch.Leave(matchId));
                As(late);
                // The loop polls the REST endpoint back to back and yields only on each request's
                // await. It gives up after 20 s if the late player never gets a live seat in this
                // match.
                var until = DateTime.UtcNow.AddSeconds(20);
                while ((await LiveMatch.Read()).Live?.MatchId != matchId)
                    if (DateTime.UtcNow > until) throw new TimeoutException("the joiner's seat");
                var (table, error) = await OnlineMatchSession.Join(matchId, room.Id, null);
                Assert.Null(error);
                // The late player sits at index 0 of their own view, which shows they hold a seat
                // and are not watching.
                Assert.Equal(late.Id, table.Seats[0].UserId);
                table.Close();
            });
        }

        [Fact]
        public void A_live_bint_match_takes_the_players_moves_against_the_servers_bots()
        {
            Frames(async () =>
            {
                var me = await SignUp("bint");
                Become(me);
                var room = await NewRoom("bint", RoomPrivacy.Public);
                var (matchId, failure) = await GameSocket.StartBint(room.Id, BotLevel.Easy);
                Assert.Null(failure);
                var (table, key) = await BintOnlineSession.Join(matchId, room.Id, null);
                Assert.Null(key);
                table.Attach();

                // Pass, then the window, then cards in turn: each acked, each followed by a view.
                var rng = GameRandom.Seeded(7);
                var phases = new HashSet<BintPhase>();
                // The loop ends once a move has been chosen on a Play-phase view. Each sent move's
                // phase is recorded from the view it was chosen on.
                while (!phases.Contains(BintPhase.Play))
                {
                    var before = table.Latest;
                    var move = BintBot.Choose(before.View, BotLevel.Easy, rng);
                    // A null choice means the view has nothing for this player to do yet, such as
                    // a bot's turn.
                    if (move == null) { await Awaitable.NextFrameAsync(); continue; }
                    Assert.Null(await Send(table, move));
                    phases.Add(before.View.Phase);
                    await Until(() => table.Latest != before, "the view after the move");
                }
                // Reaching Play is not enough: the run must also have gone through Pass.
                Assert.Contains(BintPhase.Pass, phases);
                table.Close();
            });
        }

        [Fact]
        public void A_spectator_watches_a_public_match_without_seeing_the_hands()
        {
            Frames(async () =>
            {
                var host = await SignUp("watched");
                var watcher = await SignUp("watcher");
                Become(host);
                var room = await NewRoom("fenverel", RoomPrivacy.Public);
                var (matchId, failure) = await GameSocket.Start(room.Id, 1, BotLevel.Easy);
                Assert.Null(failure);

                Become(watcher);
                // The watcher is not in the room and joins by room id only; the session reports it
                // is a spectator of the match Start opened.
                var (table, error) = await OnlineMatchSession.Watch(room.Id, null, null);
                Assert.Null(error);
                Assert.True(table.Spectator);
                Assert.Equal(matchId, table.MatchId);
                // Every hand and the stock are refilled in card order from the cards nobody placed.
                var seen = table.Latest.State.Hands.SelectMany(h => h).Concat(table.Latest.State.Stock).ToList();
                // The sequence is equal to itself sorted only if hands then stock run in card
                // order from start to end.
                Assert.Equal(seen.OrderBy(c => c), seen);
                var real = _server.App.Services.GetRequiredService<Server.Rooms>().All[room.Id].Table.F.Hands[0];
                // Both sides are sorted, so the check shows the spectator's seat 0 holds different
                // cards, not the same cards in another order.
                Assert.NotEqual(real.OrderBy(c => c), table.Latest.State.Hands[0].OrderBy(c => c));
                table.Close();
            });
        }
    }
}
