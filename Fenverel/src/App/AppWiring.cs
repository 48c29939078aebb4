/*
 * Connects the app's feature modules once at startup by filling their static delegate seams and
 * subscribing to their events, so one module can open another's screens without referencing it.
 * Init runs once before the first screen, and after it the app is driven by events: a restored
 * connection, sign-in, sign-out, arrival at the lobby, resume and route changes. Those events call
 * the private helpers here to reload data or join competition tables. Joining a table ends in a
 * push or replace of the table screen, or in SeatLost when the seat is gone. DeepLinks.Open turns
 * a link string into a screen by asking each feature's link parser in turn, and every navigation
 * goes through the Router held by FenverelApp.Instance.
 */
using System;
using Fenverel.Core.Net;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Progress;
using Fenverel.Rooms;
using Fenverel.Engagement;
using Fenverel.Social;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using static Fenverel.Core.Loc.Loc;
using Fenverel.Shell;
using Fenverel.Shell.Data;
using Fenverel.Shell.Home;
using Fenverel.Shell.Setup;
using Fenverel.Shell.Profile;
using Fenverel.Shell.Settings;
using Fenverel.Social.Host;
using Fenverel.Social.Hub;
using Fenverel.Social.TableSocial;
using Fenverel.Online;
using Fenverel.Bint;
using Fenverel.Store;
using Fenverel.Table;
using Fenverel.Themes;
using Fenverel.Tournaments;
using UnityEngine;
using UnityEngine.UIElements;

// Joins the navigation, the screens and the cross-module seams; the only place
// that knows every feature.
namespace Fenverel.App {

    public static class AppWiring {
        /// <summary>
        /// Read on every use rather than cached, so each lambda below reaches whatever Router
        /// FenverelApp.Instance holds when it runs; Init itself reads it, so FenverelApp.Instance must
        /// exist before Init is called.
        /// </summary>
        static Router R => FenverelApp.Instance.Router;

        // Called once, before the first screen.
        public static void Init() {
            // Assigned as a delegate, so the cache checks the current Session.UserId on each
            // lookup rather than the id at startup.
            ResponseCache.Owner = () => Session.UserId; // don't serve someone else's cached data
            // The returned Awaitable is dropped; BackOnline catches its own reconnect and reload
            // failures and logs them.
            Connectivity.Restored += () => BackOnline();
            NetDiagReporter.Init();

            // Unlike the seam below, this one pushes the screen itself, while RoomsRoutes.Store
            // only gets the StoreRoutes.Offers factory and leaves showing the screen to the Rooms
            // module.
            ProgressRoutes.OpenStore   = () => R.Push(StoreRoutes.Offers());
            RoomsRoutes.Store          = StoreRoutes.Offers;
            // The router argument is ignored; OpenInviteFriends is given only the room id.
            RoomsRoutes.InviteFriends  = (router, roomId) =>
                SocialRoutes.OpenInviteFriends(roomId);
            // The join-code screen is pushed only from inside the callback handed to
            // InviteGate.Guard, never directly.
            SocialRoutes.JoinRoomByCode = code => InviteGate.Guard(R, () => R.Push(RoomsRoutes.JoinCode(code)));
            // Watching needs no invitation.
            SocialRoutes.WatchRoom     = roomId => SpectateFlow.Start(R, roomId);
            // Taking a seat does need an invitation first.
            SocialRoutes.PlayRoom      = roomId => InviteGate.Guard(R,
                () => SpectateFlow.PlayIn(R, roomId));
            SeatOffers.Init(R);

            // In-table chrome taps route back out of the table (Social module).
            SocialRoutes.RechargeGems = () => R.Push(StoreRoutes.Diamonds());
            ProgressRoutes.OpenFriends = () => R.Push(SocialRoutes.Friends());
            // Nothing happens when the player is the signed-in user (me is true); only other
            // players get a player card.
            ProgressRoutes.OpenPlayer = (userId, me) => {
                if (!me) {
                    SocialRoutes.OpenPlayerCard(userId);
                }
            };
            // Tournaments / leagues from the rooms menu.
            RoomsRoutes.Tournaments   = () => TournamentsRoutes.List(null);
            RoomsRoutes.Leagues       = () => Tournaments.LeaguesRoutes.List(null, Tournaments.LeagueScope.Public);
            RoomsRoutes.CreateTournament = roomId => TournamentsRoutes.Create(roomId);
            TournamentsRoutes.OpenFriends = () => R.Push(SocialRoutes.Friends());
            // Competition tables (Tournaments module) — opening the table, and the
            // player-facing notices; both the direct tournament tables and league
            // matches reach the table here.
            CompetitionPlay.Handler = (matchId, roomId) => { EnterCompetitionTable(matchId, roomId); return true; };
            CompetitionPlay.LeagueHandler = call => { EnterLeagueTable(call); return true; };
            CompetitionNotices.Init(R, FenverelApp.Instance.Stage);

            // Appearance — premium themes (Themes/ own the data; this is the seam).
            ThemesRoutes.OpenStore = () => R.Push(StoreRoutes.Diamonds());
            ThemesRoutes.OpenPlans = () => R.Push(StoreRoutes.SubscriptionPlans());
            // The pattern is false when Mine is null, so no subscription record counts as not
            // subscribed.
            ThemesStore.Subscribed = () => SubscriptionService.Mine is { Active: true };
            // Subscribed is pulled on demand, while Changed pushes each change to ThemesStore as
            // it happens.
            SubscriptionService.Changed += ThemesStore.SubscriptionChanged;

            // Notification taps deep-link through the shared table.
            Notifications.NotificationsRoutes.LinkHandler = DeepLinks.Open;

            // Native app wiring and push notifications.
            NativeWiring.Init(R);
            // Push taps, notification taps and lobby messages all share DeepLinks.Open, so a link
            // behaves the same from every entry point.
            Fenverel.PushNotifications.PushModule.OpenLink = DeepLinks.Open;
            AuthService.SignedIn  += Fenverel.PushNotifications.PushModule.RegisterIfSignedIn;
            // Assigned with = rather than +=, so it replaces any earlier BeforeSignOut handler
            // instead of adding to it.
            AuthService.BeforeSignOut = Fenverel.PushNotifications.PushModule.SignedOut;
            Tokens.Cleared        += Fenverel.PushNotifications.PushModule.SessionCleared;
            // Runs on every route change and calls HomeShown only when the new screen is the home
            // screen.
            R.Changed += screen => {
                if (screen is HomeScreen) {
                    Fenverel.PushNotifications.PushModule.HomeShown();
                }
            };
            Fenverel.PushNotifications.PushModule.Init(FenverelApp.Instance.gameObject, R);

            ProgressRoutes.OpenDetailedStats = () => R.Push(StoreRoutes.SubscriberStats());
            // A subscriber's saved setups.
            Rooms.RoomsRoutes.PresetsButton = (kind, cur, apply)
                => SubscriberPresets.Button(PresetKindOf(kind), cur, apply);
            Tournaments.TournamentsRoutes.PresetsButton = (kind, cur, apply)
                => SubscriberPresets.Button(PresetKindOf(kind), cur, apply);
            BintRoutes.PresetsButton = (cur, apply)
                => SubscriberPresets.Button(PresetKind.BintRules, cur, apply);
            // Store purchases, at every sign-in.
            AuthService.SignedIn += Iap.StartIfSignedIn;
            AuthService.SignedIn += IapAccount.Prefetch;

            SessionExpiry.Init(R);

            // Every arrival at the lobby.
            HomeScreen.LobbyShown = (router) => {
                AuthService.Reconnect();
                SessionExpiry.LobbyShown();
                QuickSearch.SettleNow(); // a search timed out while we were away
                LiveMatchFlow.LobbyShown(router);
                Iap.StartIfSignedIn();
                LiveContent.ContentWiring.LobbyShown(router);
                FrameRenewal.MaybeShow(router);
                RefreshStoreReads(router);
                EngagementApi.SyncLocale(); // so server notifications reach this device in the right language
                LobbyMessages.LobbyShown(router);
                Fenverel.Prayer.PrayerRegion.AskOnceOnLobby(); // once
            };
            // Coming back to the app while at the lobby is another natural moment.
            FenverelApp.Resumed += () => {
                LiveMatch.ForegroundVisit();
                if (R.Top is HomeScreen) {
                    LiveMatchFlow.LobbyShown(R);
                }
            };
            // Messages shown at the lobby.
            LobbyMessages.IsLobby = screen => screen is HomeScreen;
            LobbyMessages.OpenLink = DeepLinks.Open;
            LobbyMessages.VipExpiresAt = () => {
                var s = SubscriptionService.Mine;
                // Returns ExpiresAt only for an active subscription whose AutoRenew is anything
                // but true; an auto-renewing or inactive subscription, or a null one, gives null.
                return s is { Active: true, AutoRenew: not true } ? s.ExpiresAt : null; // cancelled, still active
            };
            // On token clear, lobby messages, push registration and emotes are all reset by their
            // own Cleared handlers.
            Tokens.Cleared += LobbyMessages.Forget;

            RoomsRoutes.SummonPlayer = (router, roomId) =>
                router.Open(new SummonSheet(roomId));

            // Cosmetic unlocks live with the store module; the edit screen asks
            // through these seams.
            ProfileStore.Subscribed = () => ThemesStore.Subscribed();
            EditProfileScreen.OpenPlans = () => R.Push(StoreRoutes.SubscriptionPlans());
            EditProfileScreen.OpenStore = () => R.Push(StoreRoutes.Offers());
            EditProfileScreen.Owns = StoreProfile.Owns;

            // The table's social layer and the host's controls live with the
            // Social module.
            TableSocialHook.Create = TableSocialLayer.Create;
            TableHostHook.Entry = () => HostMenu.Entry();
            RoomsRoutes.ManagePlayers = router => router.Open(new HostMenuSheet());
            // Quick phrases at the table are spoken by the shell's announcer.
            TableQuickSpeech.SpeakQuick = Announcer.SayQuick;
            // The profile opens the emote editor.
            ProfileScreen.OpenEmotes = Social.Emotes.EmoteRoutes.OpenEditor;

            // Bint's table gets the same social layer.
            BintSocialHook.Create = BintSocialLayer.Create;
            // Covers a session that is already signed in when Init runs; the SignedIn handler
            // below covers later sign-ins.
            if (Session.SignedInRemote) {
                Social.Emotes.EmoteStore.Refresh(); // signed in from a saved session
            }
            AuthService.SignedIn += () => Social.Emotes.EmoteStore.Refresh();
            Tokens.Cleared += Social.Emotes.EmoteStore.Forget;
            VipFeature.Init();            // subscriber-only features (the VIP page)
            GlobalGifts.Init(R, FenverelApp.Instance.Stage); // one always-mounted overlay
            FriendsLive.Init(R, FenverelApp.Instance.Stage);
            PlayerCardSheet.OpenChat = (userId, name, avatar) =>
                R.Push(HubRoutes.Chat(userId, name, avatar));
        }

        // The app coming back from a dropped connection: renew the token, then
        // refresh the CURRENT screen; a disconnect during the reload just waits
        // for the next restore.
        static async Awaitable BackOnline() {
            // A failed reconnect is only logged; the offline check that follows decides whether to
            // go on.
            try { await AuthService.Reconnect(); }
            catch (Exception e) { Debug.LogWarning("[Net] reconnect: " + e.Message); }
            if (Connectivity.IsOffline) {
                return; // dropped again — the next Restored runs this again
            }
            // Wallet and badge are refreshed even when no screen is on top.
            Iap.StartIfSignedIn(); // a sign-in retry cancelled by the outage
            WalletStore.Refresh();
            Notifications.NotificationsStore.RefreshBadge();
            var top = R.Top;
            if (top == null) {
                return;
            }
            // The reload sits in its own try, so a screen whose OnReconnected throws still gets
            // the home refresh below.
            try {
                top.OnReconnected(); // screens override with their actual reload
            }
            catch (Exception e) {
                Debug.LogWarning($"[Net] {top.GetType().Name} reload: {e.Message}");
            }
            // The lobby's reads are refreshed after a drop too.
            if (top is HomeScreen) {
                // Not awaited; RefreshStoreReads logs its own failures.
                RefreshStoreReads(R);
                LiveMatchFlow.LobbyShown(R);
            }
        }

        // Setup kinds to the store's preset kinds.
        static PresetKind PresetKindOf(string kind) => kind == "tournament"
            ? PresetKind.Tournament : PresetKind.Room;

        // The home screen's store reads: frames, the store, whether this account
        // ever bought; then a lapsed frame's reminder.
        static async Awaitable RefreshStoreReads(Router router) {
            // The steps run in order, and the first that throws skips the rest, including the
            // renewal reminder; only a warning is logged.
            try {
                await FramesStore.Refresh();
                await StoreLive.Refresh();
                await OwnedOnce.Refresh(); // has this account ever bought?
                FrameRenewal.MaybeShow(router); // one reminder the day a frame lapses
            }
            catch (Exception e) {
                Debug.LogWarning("[Store] lobby refresh: " + e.Message);
            }
        }

        // A game starting from a tournament fixture: Bint gets its own table,
        // anything else joins the shared online table.
        static async void EnterCompetitionTable(string matchId, string roomId) {
            // ContextFor may return null; the pattern below is then false, and the match joins the
            // shared online table with a null Competition.
            var context = CompetitionPlay.ContextFor(matchId);
            if (context is { Game: CompGame.Bint }) {
                await EnterBintCompetitionTable(matchId, roomId, context);
                return;
            }
            var (session, joinKey) = await OnlineMatchSession.Join(matchId, roomId, null);
            // SeatLost always plays the losing cue but shows a notice only for the seat-lost key;
            // any other failure key gives just the sound.
            if (session == null) {
                SeatLost(joinKey, roomId, context);
                return;
            }
            R.Push(RoomsRoutes.OnlineTable(session, a => {
                a.Competition = context;
            }));
        }

        // A Bint competition table; a league match that can't be joined reports
        // back through its Failed callback.
        static async Awaitable EnterBintCompetitionTable(string matchId, string roomId,
            CompetitionTableInfo context, LeagueMatchCall league = null) {
            // A join that throws leaves both values null, and a null joinKey is handled like any
            // failure that is not seat-lost.
            BintOnlineSession session = null;
            string joinKey = null;
            try {
                (session, joinKey) = await BintOnlineSession.Join(matchId, roomId, null);
            }
            catch (Exception e) {
                Debug.LogWarning("[Competition] bint join: " + e.Message);
            }
            if (session == null) {
                // In a league, any failure except a lost seat goes to league.Failed; a direct
                // tournament match, where league is null, always goes to SeatLost.
                if (league != null && joinKey != "COMPETITION_SEAT_LOST") {
                    Feedback.Play(Cue.MatchLose);
                    league.Failed?.Invoke();
                    return;
                }
                SeatLost(joinKey, roomId, context);
                return;
            }
            // The seat count is the first view's N, or 4 when First or its View is null.
            var seats = session.First is { View: { } v } ? v.N : 4;
            var screen = BintRoutes.Table(new BintArgs {
                Seats = seats, Online = session, RoomId = roomId,
                PlayerName = ProfileStore.Current?.Name,
                Avatar = ProfileStore.Current?.AvatarId, Competition = context,
                MatchOver = league != null ? () => R.Replace(league.StandingAfter()) : null,
            });
            // Replace only when the league call asks for it; direct tournament matches, where
            // league is null, are always pushed.
            if (league is { Replace: true }) {
                R.Replace(screen);
            } else {
                R.Push(screen);
            }
        }

        /// <summary>
        /// For example, key "COMPETITION_SEAT_LOST" with room "r1" gives the sound, a toast on the
        /// top screen and a spectator view of r1 carrying the competition context; any other key
        /// gives only the sound.
        /// </summary>
        static void SeatLost(string key, string roomId, CompetitionTableInfo context) {
            Feedback.Play(Cue.MatchLose);
            if (key == "COMPETITION_SEAT_LOST") {
                var top = R.Top;
                if (top != null) {
                    KkToast.Show(top.Root,
                        Tournaments.CompLabels.Problem("COMPETITION_SEAT_LOST"), 330f);
                }
                if (!string.IsNullOrEmpty(roomId)) {
                    SpectateFlow.Start(R, roomId, a => a.Competition = context, true);
                }
            }
        }

        // A league match's table: join the shared match; when it ends the
        // league standing replaces the table screen. A match that can't be
        // joined reports back through its Failed callback.
        static async void EnterLeagueTable(LeagueMatchCall call) {
            // Bint league matches go to the Bint path with a new context marked as Bint, passing
            // the call so Failed, Replace and StandingAfter still apply.
            if (call.Game == CompGame.Bint) {
                await EnterBintCompetitionTable(call.MatchId, call.RoomId,
                    new CompetitionTableInfo(call.LeagueId, true) { Game = CompGame.Bint }, call);
                return;
            }
            OnlineMatchSession session = null;
            string joinKey = null;
            try {
                (session, joinKey) = await OnlineMatchSession.Join(call.MatchId, call.RoomId, null);
            }
            catch (Exception e) {
                Debug.LogWarning("[League] join: " + e.Message);
            }
            // Built before the null check so the seat-lost path can pass it to the spectator view.
            var competition = new CompetitionTableInfo(call.LeagueId, true);
            if (session == null) {
                if (joinKey == "COMPETITION_SEAT_LOST") {
                    SeatLost(joinKey, call.RoomId, competition);
                    return;
                }
                Feedback.Play(Cue.MatchLose);
                call.Failed?.Invoke();
                return;
            }
            var screen = RoomsRoutes.OnlineTable(session, a => {
                a.MatchChip = LeaguesRoutes.MatchChip(call.Match, call.Matches);
                a.MatchChipLabel = Tr("league_flow.chip_match"); // the match badge
                // The argument passed to MatchOver is ignored; the standing comes from the call.
                a.MatchOver = _ => R.Replace(call.StandingAfter());
                a.Competition = competition;
            });
            if (call.Replace) {
                R.Replace(screen);
            }
            else {
                R.Push(screen);
            }
        }
    }

    public static class DeepLinks {
        // Opens a link inside the app as a screen; false for a link it doesn't
        // handle.
        public static bool Open(string link) {
            // Null or empty links are reported as not handled.
            if (string.IsNullOrEmpty(link)) {
                return false;
            }
            // The local variable is replaced with Track's result, so every check below uses the
            // returned link.
            link = EngagementLinks.Track(link); // a tracked tap counts
            // The app's own scheme names the area as its host: fenverel://support is /support.
            if (link.StartsWith("fenverel://", StringComparison.OrdinalIgnoreCase)) {
                link = "/" + link.Substring("fenverel://".Length);
            }
            // A home link counts as handled without pushing anything.
            if (EngagementLinks.IsHome(link)) {
                return true; // already here
            }
            // The allow check uses only the path, so the query string never affects it.
            if (!LiveContent.ContentLinks.Allowed(PathOf(link))) {
                return false;
            }
            // The first non-null result wins, so the order matters: a link that Rooms recognises
            // never reaches the Tournaments, Engagement or Progress parsers.
            var screen = RoomsRoutes.DeepLink(link)
                ?? Tournaments.TournamentsRoutes.FromLink(link)
                ?? EngagementLinks.Screen(link)
                ?? Progress.ProgressRoutes.ForPath(PathOf(link));
            // These fallbacks match exact paths only, after PathOf has dropped the query and
            // trailing slashes.
            if (screen == null && PathOf(link) == "/notifications") {
                screen = Notifications.NotificationsRoutes.Inbox();
            }
            if (screen == null && PathOf(link) == "/support") {
                screen = new MySupportScreen();
            }
            if (screen == null) {
                return false;
            }
            var router = FenverelApp.Instance.Router;
            // The gate check uses the full link, query included, unlike the allow check above.
            if (InviteGate.Gated(link)) {
                InviteGate.Guard(router, () => router.Push(screen));
            }
            else {
                router.Push(screen);
            }
            // True even when the push waits inside InviteGate.Guard and may not have happened yet.
            return true;
        }

        static string PathOf(string link) {
            // For example, "/support/?x=1" cuts at '?' to "/support/" and trims to "/support"; a
            // link with no '?' is only trimmed, and "/" becomes an empty string.
            var q = link.IndexOf('?');
            return (q < 0 ? link : link[..q]).TrimEnd('/');
        }
    }
}
