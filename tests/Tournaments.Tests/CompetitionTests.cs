// Drives the project's own ApiCompetitionsGateway, as Competitions.Gateway hands it to the screens, against the
// GameServer stand-in on a free loopback port; several signed-in players take turns in one process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using Fenverel.Core.UI;
using Fenverel.GameServer;
using Fenverel.Shell.Data;
using Fenverel.Tests;
using Microsoft.Extensions.DependencyInjection;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static Fenverel.Tests.FrameLoop;

namespace Fenverel.Tournaments.Tests
{
    /// <summary>The server in-process and the client pointed at it (KK_API).</summary>
    public sealed class ServerFixture : GameServerFixture
    {
        /// <summary>
        /// The base constructor runs before this body, so the startup already finds the server
        /// running, KK_API pointed at it and a fresh data folder.
        /// </summary>
        public ServerFixture() => StubLoop.RunStartupBeforeScene();
    }

    /// <summary>
    /// xUnit builds one ServerFixture for the whole class, so every test here shares one server,
    /// its accounts and its options; each test therefore makes its own fresh guests.
    /// </summary>
    public sealed class CompetitionTests : IClassFixture<ServerFixture>
    {
        sealed class Player
        {
            /// <summary>
            /// The id and the two tokens the guest sign-in answered; As puts them in place before
            /// the player's calls.
            /// </summary>
            public string Id, Access, Refresh;
        }

        /// <summary>
        /// Used to reach the server's own services directly: recording match results, finding live
        /// tables and moving its clock.
        /// </summary>
        readonly ServerFixture _server;

        public CompetitionTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>A new guest account, signed in through the Api as the onboarding does.</summary>
        static Player Guest()
        {
            return Frames(async () =>
            {
                var r = await Api.Post("/auth/guest", new Dictionary<string, object> { ["deviceId"] = Guid.NewGuid().ToString("N") });
                return new Player
                {
                    Id = ((Dictionary<string, object>)r.Map["user"])["id"] as string,
                    Access = r.Map["accessToken"] as string, Refresh = r.Map["refreshToken"] as string,
                };
            });
        }

        /// <summary>Makes <paramref name="p"/> the signed-in player and answers the gateway the program would use.</summary>
        static ICompetitionsGateway As(Player p)
        {
            // The signed-in player is held in Tokens and Session, not in the returned gateway, so
            // bodies that switch players call As again before each player's request.
            Tokens.UseInMemory(p.Access, p.Refresh);
            Session.UseInMemory(p.Id, AuthMethod.Guest, true);
            return Competitions.Gateway;
        }

        /// <summary>A knockout by <paramref name="host"/> that <paramref name="others"/> join by its code.</summary>
        static Res<TournamentDetail> Created(Player host, params Player[] others)
        {
            return Frames(async () =>
            {
                // The name is sent padded with spaces; the creation test expects it back as "Cup".
                var created = await As(host).Create(new TournamentDraft { Name = " Cup " });
                foreach (var p in others)
                {
                    // The code is lower-cased before the lookup, so the join also checks that the
                    // code is not matched case by case.
                    var found = await As(p).ByCode(created.Value.Card.Code.ToLowerInvariant());
                    await As(p).Join(found.Value.Card.Id);
                }
                // Read as the host after every join has been answered, so the detail counts all of
                // them.
                return await As(host).Detail(created.Value.Card.Id);
            });
        }

        static Res<TournamentDetail> Started(Player host, params Player[] others)
        {
            // Created runs its own frame loop to the end; the start then goes out in a second,
            // separate loop.
            var id = Created(host, others).Value.Card.Id;
            return Frames(() => As(host).Start(id));
        }

        static Res<TournamentDetail> Detail(Player p, string id) => Frames(() => As(p).Detail(id));

        /// <summary>What the live table reports when a match ends: seats best first and their totals.</summary>
        void Result(CompTable t, params int[] ranking)
        {
            // Skips play and records the outcome on the server; the totals are ten times each seat
            // number in ranking order, e.g. ranking 2,0,3,1 sends totals 20,0,30,10. The assert
            // requires the server to accept the result.
            Assert.True(_server.App.Services.GetRequiredService<GameServer.Tournaments>().Result(t.MatchId, ranking, ranking.Select(s => 10 * s).ToArray()));
        }

        /// <summary>The program's gateway, except that once a leave was sent its detail reloads ask for a tournament the server does not know.</summary>
        public class ReloadFails : DispatchProxy
        {
            /// <summary>
            /// Must be set before the screen makes its first call; every call is forwarded to it.
            /// </summary>
            public ICompetitionsGateway Real;
            bool _left;

            /// <summary>
            /// Every interface call on the proxy lands here. Once a Leave has passed through, _left
            /// stays set, and each later Detail is sent the single argument "gone" in place of its
            /// own; all other calls keep their arguments.
            /// </summary>
            protected override object Invoke(MethodInfo m, object[] args)
            {
                _left |= m.Name == nameof(ICompetitionsGateway.Leave);
                return m.Invoke(Real, _left && m.Name == nameof(ICompetitionsGateway.Detail) ? new object[] { "gone" } : args);
            }
        }

        [Fact]
        public void A_leave_whose_detail_reload_fails_leaves_the_page_usable()
        {
            // Only the joiner is kept; the host is an anonymous fresh guest whose only role is to
            // create the tournament.
            var joiner = Guest();
            var id = Created(Guest(), joiner).Value.Card.Id;

            var enabled = Frames(async () =>
            {
                // Create returns an object that implements the interface and derives from
                // ReloadFails, which is why the next line casts through object to set Real.
                var g = DispatchProxy.Create<ICompetitionsGateway, ReloadFails>();
                ((ReloadFails)(object)g).Real = As(joiner);
                var screen = new TournamentDetailScreen(id, g);
                // A router of its own on a fresh stage, so the screen runs without the app's boot.
                new Router(new Stage(new GameObject("ui").AddComponent<UIDocument>(), ScriptableObject.CreateInstance<PanelSettings>())).Push(screen);
                // Queried again on each use, since the page can rebuild its buttons as answers
                // arrive.
                List<KkButton> Buttons() => screen.Root.Query<KkButton>().ToList();
                // Waits up to 500 frames for the leave button, found by its translated label.
                for (var i = 0; i < 500 && !Buttons().Any(b => b.Label.text == Loc.Tr("tournaments.leave")); i++) await Awaitable.NextFrameAsync();
                // Single fails the test unless there is exactly one leave button.
                StubInput.Tap(Buttons().Single(b => b.Label.text == Loc.Tr("tournaments.leave")));
                // The leave and the failing reload both answer within this real second.
                for (var until = DateTime.UtcNow.AddSeconds(1); DateTime.UtcNow < until;) await Awaitable.NextFrameAsync();
                return Buttons().Select(b => b.Enabled).ToList();
            });

            // The server shows the leave took effect even though the page's reload was refused.
            Assert.False(Detail(joiner, id).Value.Me.Joined);
            // Without this, an empty button list would let the next assert pass with nothing
            // checked.
            Assert.NotEmpty(enabled);
            Assert.All(enabled, Assert.True);
        }

        [Fact]
        public void A_tournament_is_created_and_others_join_it_by_its_code()
        {
            var host = Guest();
            // The host and two guests, so three entries in all.
            var d = Created(host, Guest(), Guest());

            Assert.True(d.Ok);
            Assert.Equal("Cup", d.Value.Card.Name);
            Assert.True(d.Value.Me.IsHost);
            Assert.Equal(3, d.Value.Card.Joined);
            Assert.Equal(3, d.Value.Competition.MainList().Count);
        }

        [Fact]
        public void A_join_with_a_wrong_code_is_refused()
        {
            // Sent as a fresh guest; no tournament in this run was created with this code, so the
            // server answers not found.
            var r = Frames(() => As(Guest()).ByCode("Q0Q0Q0"));

            Assert.False(r.Ok);
            Assert.Equal("TOURNAMENT_NOT_FOUND", r.Key);
        }

        [Fact]
        public void The_host_cannot_start_alone()
        {
            var host = Guest();
            // No others are passed, so the host is the only entry when asking to start.
            var id = Created(host).Value.Card.Id;

            var r = Frames(() => As(host).Start(id));

            Assert.Equal("TOURNAMENT_NOT_ENOUGH_PLAYERS", r.Key);
        }

        [Fact]
        public void A_title_below_the_minimum_is_refused()
        {
            var host = Guest();
            // MinTitle 2 on the draft; the fresh guest who then tries to join is refused with the
            // title gate's key.
            var id = Frames(async () => (await As(host).Create(new TournamentDraft { Name = "Gold", MinTitle = 2 })).Value.Card.Id);

            var r = Frames(() => As(Guest()).Join(id));

            Assert.Equal(TitleGate.RefusalKey, r.Key);
        }

        [Fact]
        public void The_host_starts_it_and_the_first_round_opens_for_the_seated_players()
        {
            var host = Guest();
            var others = new[] { Guest(), Guest(), Guest(), Guest() };
            // Five entries in all: the start splits them over two first-stage tables, and the
            // final is stage 2 with four slots.
            var d = Started(host, others);

            Assert.True(d.Ok);
            Assert.Equal(TournamentStatus.Running, d.Value.Card.Status);
            Assert.Equal(2, d.Value.Competition.StageTables(1).Count);
            Assert.Equal(2, d.Value.Competition.Bracket.FinalStage);
            Assert.Equal(4, d.Value.Competition.StageTables(2).Single().Slots.Count);
            // Appending the host last leaves the host signed in after this loop, so the socket
            // join below goes out as the host, whose table mine is.
            foreach (var p in others.Append(host))
                Assert.True(Detail(p, d.Value.Card.Id).Value.Me.MyTable.Playable);
            var mine = d.Value.Me.MyTable;
            // The device's one /game socket changes hands with the signed-in player, as at sign-out.
            var (session, failure) = Frames(() => { Online.GameSocket.SignedOut(); return Online.OnlineMatchSession.Join(mine.MatchId, mine.RoomId, null); });
            Assert.Null(failure);
            Assert.Equal(mine.MatchId, session.MatchId);
        }

        [Fact]
        public void First_round_results_advance_the_bracket_to_the_final()
        {
            var host = Guest();
            // The same five-player start, so stage 1 has two tables to report.
            var d = Started(host, Guest(), Guest(), Guest(), Guest()).Value.Competition;
            var first = d.StageTables(1);

            // On table one seat 2 wins and seat 0 comes second; these two go through, best first,
            // and seat 3, placed third, is out at stage 1.
            Result(first[0], 2, 0, 3, 1);
            var after = Detail(host, d.Id).Value.Competition;
            var final = after.StageTables(2).Single();
            var through = new[] { first[0].Players[2].EntryId, first[0].Players[0].EntryId };
            Assert.Equal(through, after.Bracket.Stages[0].Tables[0].Through);
            // The final's slots fed by table 1 must hold the same two entries in the same order.
            Assert.Equal(through, final.Slots.Where(s => s.Table == 1).Select(s => s.Players.Single().EntryId));
            Assert.Equal(1, after.EntryOf(first[0].Players[3].EntryId).EliminatedAtStage);
            // The final waits while table two has no result; once it reports, the final is pending
            // with all four players.
            Assert.Equal(TableStatus.Waiting, final.Status);

            Result(first[1], 0, 1, 2, 3);
            final = Detail(host, d.Id).Value.Competition.StageTables(2).Single();
            Assert.Equal(TableStatus.Pending, final.Status);
            Assert.Equal(4, final.Players.Count);
        }

        [Fact]
        public void The_final_crowns_a_champion_shown_on_home_and_in_the_trophies()
        {
            var host = Guest();
            // Two players give a single stage whose one table is the final.
            var d = Started(host, Guest()).Value.Competition;
            var final = d.StageTables(1).Single();
            int mine = final.Players.FindIndex(p => p.UserId == host.Id);

            // The host's seat first, then the other seats of four in order; e.g. with mine = 2 the
            // ranking is 2,0,1,3.
            Result(final, new[] { mine }.Concat(Enumerable.Range(0, 4).Where(s => s != mine)).ToArray());
            // Both reads happen in one frame loop, after the host was signed in last by the start.
            var (champions, won) = Frames(async () => (await ChampionsFeed.Load(), (await As(host).Won(host.Id)).Value));

            Assert.Contains(champions, c => c.TournamentId == d.Id && c.Players.Single().UserId == host.Id);
            Assert.Equal(d.Id, won.Single().Id);
        }

        [Fact]
        public void A_friend_invited_to_watch_a_private_tournament_finds_it_in_the_inbox_and_its_link_opens_it()
        {
            var (host, friend) = (Guest(), Guest());
            var (id, opened) = Frames(async () =>
            {
                As(friend);
                // The order of switches matters: the friend reads its public number, the host asks
                // by it, and the friend accepts.
                var number = (await Social.Hub.HubApi.Summary()).Value.PublicId;
                As(host);
                await Social.SocialApi.RequestByPublicId(number);
                As(friend);
                await Social.SocialApi.Accept(host.Id);
                var c = (await As(host).Create(new TournamentDraft { Name = "Family", IsPublic = false })).Value.Card;
                // Single holds because the host's only friend is the one just accepted.
                await As(host).InviteSpectator(c.Id, (await As(host).Friends()).Value.Single().UserId);
                As(friend);
                await Notifications.NotificationsStore.Load();
                // The invite is picked out by its title key from whatever the friend's inbox
                // holds.
                var invite = Notifications.NotificationsStore.Items.Single(n => n.TitleKey == "notifications.tournamentInvite.title");
                // Tapping it opens the list on the link's code, which looks the tournament up (TournamentsRoutes.FromLink).
                return (c.Id, await As(friend).ByCode(CompetitionLinks.Parse(invite.DeepLink).Value.Code));
            });

            Assert.Equal(id, opened.Value.Card.Id);
        }

        [Fact]
        public void A_spectator_invited_to_a_running_private_tournament_is_let_watch_its_table()
        {
            var (host, joiner, watcher, stranger) = (Guest(), Guest(), Guest(), Guest());
            var (table, admitted, refused) = Frames(async () =>
            {
                var c = (await As(host).Create(new TournamentDraft { Name = "Family", IsPublic = false })).Value.Card;
                // The joiner finds the private tournament by its code, then joins it by the id
                // that lookup returns.
                await As(joiner).Join((await As(joiner).ByCode(c.Code)).Value.Card.Id);
                await As(host).Start(c.Id);
                // Invited by id; the watcher is never made a friend here.
                await As(host).InviteSpectator(c.Id, watcher.Id);
                // The live matches sheet's row; its watch (CompetitionSpectate → SpectateFlow) asks RoomsService for the slot first.
                var t = CompetitionWire.Live((await As(watcher).Detail(c.Id)).Value.Tables).Single();
                // Still signed in as the watcher, set by As(watcher) two lines up.
                var admitted = await Rooms.RoomsService.Spectate(t.RoomId);
                As(stranger);
                // The same room asked for again, now as a stranger who was never invited.
                return (t, admitted, await Rooms.RoomsService.Spectate(t.RoomId));
            });

            // With no admission the list is null and the match id compares as null, so the assert
            // fails.
            Assert.Equal(table.MatchId, admitted.list?.MatchId);
            Assert.Equal("ROOM_NOT_PUBLIC", refused.error);
        }

        [Fact]
        public void A_watching_page_hears_that_someone_joined()
        {
            var host = Guest();
            var joiner = Guest();
            var id = Created(host).Value.Card.Id;

            var heard = Frames(async () =>
            {
                // The watch runs as the host, signed in before it opens.
                As(host);
                var changes = 0;
                // Disposing the handle at the end of the block ends the watch before the count is
                // returned.
                using (CompetitionWatch.Watch(id, () => changes++))
                {
                    // Its socket connects and sends the watch meanwhile (real time: the stand-in clock runs by frames).
                    for (var until = DateTime.UtcNow.AddSeconds(0.5); DateTime.UtcNow < until;) await Awaitable.NextFrameAsync();
                    // Switches the signed-in player while the host's watch socket stays open.
                    await As(joiner).Join(id);
                    // Up to 200 frames for the change to arrive over the socket.
                    for (var i = 0; i < 200 && changes == 0; i++) await Awaitable.NextFrameAsync();
                }
                return changes;
            });

            Assert.True(heard > 0);
        }

        [Fact]
        public void A_league_shows_its_table_after_a_match()
        {
            var host = Guest();
            var others = new[] { Guest(), Guest() };
            var league = Frames(async () =>
            {
                // Two rounds of matches on one table; the board is checked after the first round
                // only.
                var draft = new LeagueDraft { Name = "Family", Matches = 2 };
                draft.Settings.LeagueTables = 1;
                var created = await As(host).CreateLeague(draft);
                foreach (var p in others) await As(p).JoinLeague((await As(p).LeagueByCode(created.Value.League.Code)).Value.Id);
                return await As(host).StartLeague(created.Value.League.Id);
            }).Value;
            var table = league.Competition.StageTables(1).Single();

            Result(table, 1, 0, 2, 3);
            var board = Frames(() => As(host).League(league.League.Id)).Value.Competition;

            // The table's four rows score 3, 2, 1 and 0 points, in rank order.
            Assert.Equal(new[] { 3, 2, 1, 0 }, board.League.Rows.Select(r => r.Points));
            // Seat 1 ranked first, so the top row holds that seat's player.
            Assert.True(board.League.Rows[0].Has(table.Players[1].UserId));
            // The second round's table is only pending until the first round is recorded.
            Assert.Equal(TableStatus.Pending, board.StageTables(2).Single().Status);
        }

        [Fact]
        public void A_finished_league_tied_on_points_names_its_champion_as_the_one_leader()
        {
            var host = Guest();
            var others = new[] { Guest(), Guest(), Guest(), Guest() };
            var league = Frames(async () =>
            {
                var draft = new LeagueDraft { Name = "Tie", Matches = 1 };
                // Five players on two tables with one match each, so recording both tables
                // finishes the league.
                draft.Settings.LeagueTables = 2;
                var created = await As(host).CreateLeague(draft);
                foreach (var p in others)
                    await As(p).JoinLeague((await As(p).LeagueByCode(created.Value.League.Code)).Value.Id);
                return await As(host).StartLeague(created.Value.League.Id);
            }).Value;

            // Both tables' winners take the same points.
            foreach (var table in league.Competition.StageTables(1)) Result(table, 0, 1, 2, 3);
            var board = Frames(() => As(host).League(league.League.Id)).Value.Competition;

            Assert.Equal(TournamentStatus.Finished, board.Status);
            // With equal top points the board still reports no tie for the lead.
            Assert.False(board.League.LeadTie);
        }

        [Fact]
        public void A_match_view_carries_the_competition_and_a_seat_left_to_the_computer_past_the_return_window_is_lost()
        {
            var host = Guest();
            var absent = Guest();
            var d = Started(host, absent).Value;
            var live = _server.App.Services.GetRequiredService<GameServer.LiveTables>().SeatedAt(absent.Id);
            // The absent player's seat counted round from the host's seat; e.g. with N = 4, absent
            // at 1 and host at 3 gives (1 - 3 + 4) % 4 = 2.
            int rel = (live.Seated(absent.Id) - live.Seated(host.Id) + live.N) % live.N;
            var options = _server.App.Services.GetRequiredService<GameServer.ServerOptions>();
            var ahead = 0;
            // ahead moves the server's clock forward without waiting; BotMoveMs 20 makes the
            // computer's moves quick.
            options.UtcNow = () => DateTime.UtcNow.AddSeconds(ahead);
            options.BotMoveMs = 20;
            try
            {
                var (session, first) = Frames(async () =>
                {
                    // The /game socket is the signed-in account's: it goes with a switch, as at sign-out.
                    Online.GameSocket.SignedOut();
                    As(host);
                    // The join's failure result is dropped; the session's latest view is used
                    // instead.
                    var (s, _) = await Online.OnlineMatchSession.Join(d.Me.MyTable.MatchId, d.Me.MyTable.RoomId, null);
                    // Taken at the join, before any clock jump, to check the view as first
                    // received.
                    var seen = s.Latest.Competition;
                    // The absent player's turns run out, so the computer plays the seat and its return countdown starts.
                    for (var i = 0; i < 20 && s.Latest.Competition.ReturnAt(rel) == null; i++)
                    {
                        // Each pass skips one turn and a second, then lets a quarter of a real
                        // second of frames run so the server and the socket catch up; at most 20
                        // turns.
                        ahead += live.TurnSeconds + 1;
                        for (var until = DateTime.UtcNow.AddSeconds(0.25); DateTime.UtcNow < until;) await Awaitable.NextFrameAsync();
                    }
                    Assert.NotNull(s.Latest.Competition.ReturnAt(rel));
                    // Skips past the return window, so the computer's hold on the seat turns into
                    // a loss.
                    ahead += GameServer.Tournaments.ReturnSeconds + 1;
                    for (var i = 0; i < 500 && !s.Latest.Competition.LostAt(rel); i++) await Awaitable.NextFrameAsync();
                    return (s, seen);
                });
                // The socket is signed out before switching to the absent player; only the join's
                // failure key is kept.
                var (_, key) = Frames(() => { Online.GameSocket.SignedOut(); As(absent); return Online.OnlineMatchSession.Join(d.Me.MyTable.MatchId, d.Me.MyTable.RoomId, null); });

                Assert.Equal(d.Card.Id, first.TournamentId);
                Assert.Equal("qualify", first.Goal);
                Assert.False(first.LostAt(rel));
                Assert.True(session.Latest.Competition.LostAt(rel));
                Assert.Equal("COMPETITION_SEAT_LOST", key);
            }
            finally
            {
                // Restores the shared options and the socket, so later tests on the same fixture
                // run with a real clock and 900 ms bot moves.
                Online.GameSocket.SignedOut();
                options.UtcNow = () => DateTime.UtcNow;
                options.BotMoveMs = 900;
            }
        }
    }
}
