/*
 * Stages host and guest room screens from a preview route name, with no server behind them. Named
 * picks a builder. Each builder first seeds RoomRights with a fixed three-person roster, and some
 * routes also stage seating, public mode or spectators. The builder then returns either a table
 * from AppRoutes.Table, fed a canned OnlineMatchSession, or a WaitingRoomScreen over a hand-built
 * Room. RoomRights is written before the screen is created, so the screen finds the staged roster
 * already in place. An optional follow-up, usually opening a sheet, runs about 0.8 seconds later,
 * either as a table step or through After.
 */
using System.Collections.Generic;
using Fenverel.App;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Domain.Pairs;
using Fenverel.Online;
using Fenverel.Rooms;
using Fenverel.Shell.Data;
using Fenverel.Table;

namespace Fenverel.Social.Host
{
    /// <summary>Open the room host's table and its moderation with no server and no second client. The scripted guests are dev-flagged fixtures, so a real connection never uses them.</summary>
    public static class HostDevRoutes
    {
        /// <summary>
        /// Returns null for any name it does not know, so a caller can try these routes and fall
        /// through to others. Each case chooses the viewer, whether the second guest starts
        /// mic-blocked, and which sheet, if any, opens afterwards.
        /// </summary>
        public static KkScreen Named(string name)
        {
            switch (name)
            {
                case "host_menu": return HostTable(khaledMicBlocked: false, null);
                // The lambda only builds its sheet when the delayed step fires, not when the route
                // is resolved.
                case "table_host_menu": return HostTable(khaledMicBlocked: true, () => R.Open(new HostMenuSheet()));
                case "host_waiting": return HostWaiting(null);
                case "host_waiting_menu": return HostWaiting(() => R.Open(new HostMenuSheet()));
                case "host_players": return HostTable(khaledMicBlocked: false, () => R.Open(new HostPlayersSheet()));
                case "host_player": return HostTable(khaledMicBlocked: true, () => R.Open(new HostPlayerSheet(Khaled)));
                case "host_kick": return HostTable(khaledMicBlocked: true, () => R.Open(new KickConfirmSheet(Khaled, Loc.Tr("rooms.people.khaled"), null)));
                case "host_guest_menu": return GuestTable(null, true);
                case "host_guest_voice": return GuestTable("voice", false);
                case "host_guest_chat": return GuestTable("chat", false);
                case "rooms_waiting_private_host": return PrivateWaiting(true, false, null);
                case "rooms_waiting_private_host_seats": return PrivateWaiting(true, false, () => R.Open(new RoomSeatsSheet(2)));
                case "rooms_waiting_private_host_ready": return PrivateWaiting(true, true, null);
                case "rooms_waiting_private_host_menu": return PrivateWaiting(true, true, () => R.Open(new HostMenuSheet()));
                case "rooms_waiting_private_guest": return PrivateWaiting(false, true, null);
                case "host_waiting_public_menu": return PublicWaiting(() => R.Open(new HostMenuSheet()), false);
                case "host_spectators": return PublicWaiting(() => R.Open(new HostMenuSheet()), true);
                case "host_spectator_kick": return PublicWaiting(() => R.Open(new KickConfirmSheet("dev-sara", Loc.Tr("rooms.people.reem"), null, true)), true);
                default: return null;
            }
        }

        /// <summary>
        /// These ids fill the roster and are also the keys HostPlayerSheet and KickConfirmSheet are
        /// opened with, so a sheet looks up the same guest the roster lists.
        /// </summary>
        const string Host = "dev-host";
        const string Khaled = "dev-khaled";
        const string Reem = "dev-reem";
        /// <summary>
        /// Resolved on each use, so the app instance only has to exist when a route runs or a
        /// delayed step fires.
        /// </summary>
        static Router R => FenverelApp.Instance.Router;

        /// <summary>
        /// Builds a fresh list on every call: the host from the current profile first, then the two
        /// scripted guests. reemBlocked sets the third guest's mic and chat mutes together.
        /// </summary>
        static List<RoomGuest> Guests(bool khaledMicBlocked, bool reemBlocked) => new()
        {
            new RoomGuest { UserId = Host, Name = ProfileStore.DisplayName, AvatarId = ProfileStore.AvatarId, IsHost = true },
            new RoomGuest { UserId = Khaled, Name = Loc.Tr("rooms.people.khaled"), AvatarId = "khaled", MicBlocked = khaledMicBlocked },
            new RoomGuest { UserId = Reem, Name = Loc.Tr("rooms.people.reem"), AvatarId = "reem", MicBlocked = reemBlocked, ChatBlocked = reemBlocked },
        };

        /// <summary>An over-the-table moderation route's host world. <paramref name="then"/> is a post-mount step run 0.8s in.</summary>
        static KkScreen HostTable(bool khaledMicBlocked, System.Action then)
        {
            // DevFixture gets the viewer id first and the host id second. Passing Host for both
            // makes the viewer the host.
            RoomRights.DevFixture(Host, Host, "K7Q2M9", Loc.Tr("rooms.default_name"), Guests(khaledMicBlocked, false));
            var args = Args(null, true);
            // The step's two parameters are ignored; the table's step list is used only for its
            // timing.
            if (then != null) args.Steps.Add((0.8f, (c, b) => then()));
            return AppRoutes.Table(args);
        }

        /// <summary>A round's own waiting room over the host's world, its pill lit by the screen's dev pill flag.</summary>
        /// <param name="then">A post-mount step, ~0.8s in.</param>
        static KkScreen HostWaiting(System.Action then)
        {
            // Same roster as the table routes, with the second guest mic-blocked.
            RoomRights.DevFixture(Host, Host, "K7Q2M9", Loc.Tr("rooms.default_name"), Guests(khaledMicBlocked: true, reemBlocked: false));
            // Three of four seats occupied lines up with the three fixture guests; the trailing 0
            // is passed to the screen unchanged.
            var screen = new WaitingRoomScreen(new Room { Game = "fenverel", Id = "dev.room", Name = Loc.Tr("rooms.default_name"), HostedByMe = true, Seats = 4, Occupied = 3, Fee = 500, Privacy = RoomPrivacy.Private, TurnSeconds = RoomsConfig.DefaultTurnSeconds, Code = "K7Q2M9" }, 0);
            screen.DevHostPill = true;
            // A waiting screen has no step list, so the follow-up goes through After and fires on
            // its timer whether or not the screen has mounted.
            if (then != null) After(0.8f, then);
            return screen;
        }

        /// <summary>A private round over its host's own waiting room — Khaled in beside the host, computer seats filling the rest. <paramref name="asHost"/> false shows the same world from Khaled's seat; <paramref name="arranged"/> seats him at two.</summary>
        /// <param name="then">A post-mount step, ~0.8s in.</param>
        static KkScreen PrivateWaiting(bool asHost, bool arranged, System.Action then)
        {
            // Worked case: arranged true puts the guest at seat 2 and hands seats 1 and 3 to
            // ComputerNames.For. Arranged false puts him at seat 1 and hands over only seat 3, so
            // seat 2 stays empty.
            var seat = arranged ? 2 : 1;
            int[] offered = arranged ? new[] { 1, 3 } : new[] { 3 };
            var guests = new List<RoomGuest>
            {
                new() { UserId = Host, Name = asHost ? ProfileStore.DisplayName : Loc.Tr("players.me"), AvatarId = asHost ? ProfileStore.AvatarId : "abdullah", IsHost = true, SeatIndex = 0 },
                new() { UserId = Khaled, Name = Loc.Tr("rooms.people.khaled"), AvatarId = "khaled", SeatIndex = seat },
            };
            // The viewer id switches with asHost while the host id stays Host, so one room can be
            // shown from either side.
            RoomRights.DevFixture(asHost ? Host : Khaled, Host, "K7Q2M9", Loc.Tr("rooms.default_name"), guests);
            var computers = ComputerNames.For(4, offered);
            RoomRights.DevSeating(4, true, computers, true);
            // Unlike the other waiting routes, this room is free, in Friends mode and names its
            // host. Occupied counts only the two humans.
            var room = new Room { Game = "fenverel", Mode = TableMode.Solo, Id = "dev.room", Name = Loc.Tr("rooms.default_name"), HostUserId = Host, HostedByMe = asHost, Seats = 4, Occupied = 2, Fee = 0, Privacy = RoomPrivacy.Private, TurnSeconds = RoomsConfig.DefaultTurnSeconds, Code = "K7Q2M9" };
            // IsMe compares against the same viewer id given to DevFixture, so exactly one of the
            // two members is marked as the local player.
            foreach (var g in guests)
                room.Members.Add(new RoomMember { UserId = g.UserId, SeatIndex = g.SeatIndex, Name = g.Name, AvatarId = g.AvatarId, IsHost = g.IsHost, IsMe = g.UserId == (asHost ? Host : Khaled) });
            // The computers staged on RoomRights are copied onto the Room too, so both hold the
            // same seats.
            foreach (var c in computers)
                room.Computers.Add(new RoomComputer { SeatIndex = c.SeatIndex, BotKey = c.BotKey, Name = c.Name, AvatarId = c.AvatarId });
            var screen = new WaitingRoomScreen(room, 0);
            screen.DevHostPill = true;
            if (then != null) After(0.8f, then);
            return screen;
        }

        /// <summary>A public round filling over its host's own waiting room — three in, one seat free. <paramref name="spectators"/> seeds two scripted watchers (one unmuted, one mic-blocked).</summary>
        static KkScreen PublicWaiting(System.Action then, bool spectators = false)
        {
            // DevPublic runs after DevFixture, acting on the room just staged.
            RoomRights.DevFixture(Host, Host, "K7Q2M9", Loc.Tr("rooms.default_name"), Guests(khaledMicBlocked: false, reemBlocked: false));
            RoomRights.DevPublic();
            // RoomRights.RoomId is read after DevFixture has run, so the spectators attach to the
            // staged room.
            if (spectators)
                RoomSpectators.DevFixture(RoomRights.RoomId, Host, new[]
                {
                    new SpectatorInfo { UserId = "dev-sara", Name = Loc.Tr("rooms.people.reem"), AvatarId = "reem" },
                    new SpectatorInfo { UserId = "dev-fahd", Name = "Fahd", AvatarId = "fahd", MicBlocked = true },
                });
            var screen = new WaitingRoomScreen(new Room { Game = "fenverel", Id = "dev.room", Name = Loc.Tr("rooms.default_name"), HostedByMe = true, Seats = 4, Occupied = 3, Fee = 500, Privacy = RoomPrivacy.Public, TurnSeconds = RoomsConfig.DefaultTurnSeconds, Code = "K7Q2M9" }, 0);
            screen.DevHostPill = true;
            if (then != null) After(0.8f, then);
            return screen;
        }

        /// <summary>Run <paramref name="then"/> after <paramref name="seconds"/>.</summary>
        static async void After(float seconds, System.Action then)
        {
            // There is no cancellation: once scheduled, then always runs after the wait, even if
            // another screen has replaced this one.
            await UnityEngine.Awaitable.WaitForSecondsAsync(seconds);
            then();
        }

        /// <summary>A guest's own-seat game world over the host's roster. <paramref name="social"/> is handed to the table as its social dev step; <paramref name="menu"/> opens the menu sheet as well.</summary>
        static KkScreen GuestTable(string social, bool menu)
        {
            // The viewer is the third guest rather than the host, no room code is given, and that
            // guest is staged with mic and chat both blocked.
            RoomRights.DevFixture(Reem, Host, null, Loc.Tr("rooms.default_name"), Guests(khaledMicBlocked: false, reemBlocked: true));
            return AppRoutes.Table(Args(social, menu));
        }

        /// <summary>
        /// Recording is off. Name and avatar are read null-conditionally, so they stay null when no
        /// profile is loaded.
        /// </summary>
        static TableArgs Args(string social, bool menu) => new()
        {
            Online = Session(seats: 4),
            Seats = 4,
            OpenMenu = menu,
            SocialDev = social,
            Record = false,
            PlayerName = ProfileStore.Current?.Name,
            Avatar = ProfileStore.Current?.AvatarId,
        };

        /// <summary>Host at seat 0 with Khaled and Reem at 1-2 and a Mashael bot at 3. A view of the state as seat 0 sees it, stamped now so the menu's timer bar is full.</summary>
        static OnlineMatchSession Session(int seats)
        {
            // Only the seat count varies; every other setup value is fixed. The initial state is
            // then cut down to seat 0's view.
            FenverelConfig config = new GameSetup(BotLevel.Normal, 5, seats, null, null, 0, 0, false, true).Config;
            var view = FenverelView.ForSeat(FenverelRules.Instance.Initial(config, 7), 0);
            var players = new System.Collections.Generic.List<OnlineSeat>();
            // Worked for seats = 4: seat 0 is the local player, seats 1 and 2 are the guests at
            // levels 12 and 9, and seat 3 is the only bot. Any seat past 3 would get no user id, a
            // blank name and IsBot false.
            for (var s = 0; s < seats; s++)
                players.Add(new OnlineSeat
                {
                    Seat = s,
                    UserId = s == 0 ? "me" : s == 1 ? Khaled : s == 2 ? Reem : null,
                    Name = s == 0 ? ProfileStore.DisplayName : s == 1 ? Loc.Tr("rooms.people.khaled") : s == 2 ? Loc.Tr("rooms.people.reem") : "",
                    AvatarId = s == 0 ? ProfileStore.AvatarId : s == 1 ? "khaled" : s == 2 ? "reem" : null,
                    IsBot = s == 3,
                    BotKey = s == 3 ? "mashael" : null,
                    Level = s == 1 ? 12 : s == 2 ? 9 : null,
                });
            // Waiting is empty and SecondsLeft equals TurnSeconds. ReceivedAt is taken when
            // Session runs, not when the table mounts.
            return OnlineMatchSession.Fixture(new OnlineView
            {
                MatchId = "dev.match", Players = players, Waiting = new(), State = view,
                TurnSeconds = 15, SecondsLeft = 15f, ReceivedAt = UnityEngine.Time.realtimeSinceStartup,
            });
        }
    }
}
