/*
 * Builds every rooms screen and routes players between them. Hook delegates are assigned from
 * outside so this class can reach the store, tournaments and invite flows without constructing
 * those screens itself. Deep links are broken into a path and a query by Split and QueryValue,
 * then mapped to a screen; seat-offer links open the list first and show the offer sheet on a
 * short timer. Join results go through JoinRefusalKey, which picks a toast key or null, and
 * AfterJoin, which picks the navigation; the late-join confirm calls both again after its own
 * server join. Named maps preview names to screens built from fixture rooms, live tables,
 * late-join previews and offline match sessions, and some preview cases change global state before
 * building.
 */
using System;
using System.Collections.Generic;
using Fenverel.App;
using Fenverel.Bint;
using Fenverel.Core;
using Fenverel.Core.Audio;
using Fenverel.Core.Content;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Domain.Pairs;
using Fenverel.Online;
using Fenverel.Shell;
using Fenverel.Shell.Data;
using Fenverel.Table;
using Fenverel.Tournaments;
using UnityEngine;

namespace Fenverel.Rooms
{
    // مدخل شاشات الغرف.
    public static class RoomsRoutes
    {
        // يُربط عند تشغيل اللعبة (App) — وإلا فالمتجر "قريباً".
        public static Func<KkScreen> Store;
        /// <summary>
        /// Like Store, these stay null until something outside assigns them, and nothing in this
        /// class invokes them.
        /// </summary>
        public static Func<KkScreen> Tournaments, Leagues;
        public static Action<Router, string> InviteFriends;
        public static Action<Router> ManagePlayers;
        public static Action<Router, string> SummonPlayer;
        public static Func<string, KkScreen> CreateTournament;

        // زر الترتيبات الجاهزة في شاشة الإنشاء.
        public static Func<string, Func<Dictionary<string, object>>, Action<Dictionary<string, object>>,
                           UnityEngine.UIElements.VisualElement> PresetsButton;

        /// <summary>
        /// Each call returns a new screen instance; no screen is cached here.
        /// </summary>
        public static KkScreen List() => new RoomsListScreen();

        /// <summary>
        /// Always starts on the fenverel game; the bint create screen is only built directly in
        /// Named.
        /// </summary>
        public static KkScreen Create() => new CreateRoomScreen("fenverel");

        // الدخول بكود، وقد يُملأ الكود سلفاً من رابط.
        public static KkScreen JoinCode(string code = null) => new JoinCodeScreen(code);
        /// <summary>
        /// feePaid defaults to 0; AfterJoin passes the fee the join result reports.
        /// </summary>
        public static KkScreen Waiting(Room room, int feePaid = 0) =>
            new WaitingRoomScreen(room, feePaid);

        // جولة سريعة بحالة جاهزية لكل لاعب، ولاعب ثالث اختياري.
        static Room QuickReadyFixture(Room room, bool me, bool other, bool third = false)
        {
            // QuickFixture adds the player at index 0 and one other member at index 1, so
            // Members[0] and Members[1] only refer to them if the room arrives with an empty
            // member list, as it does from Fixture.
            var r = QuickFixture(room);
            r.Members[0].QuickReady = me;
            r.Members[1].QuickReady = other;
            // The optional third member takes seat 1, and Occupied goes from the 2 set by
            // QuickFixture to 3.
            if (third)
            {
                r.Members.Add(new RoomMember {
                    UserId = "u3", SeatIndex = 1, Name = "نورة السبيعي", AvatarId = "p_free_08",
                });
                r.Occupied = 3;
            }
            return r;
        }

        // إعادة جولة سريعة: عدد الحاضرين ومن لم يؤكّد بعد منهم.
        static Room AgainFixture(int people, int pending, string game = "fenverel")
        {
            // QuickFixture's two members are cleared here, so only its timing, fee and code
            // settings carry over.
            var m = QuickFixture(Fixture(4, false, game));
            m.Members.Clear();
            // ServerNow was just set by QuickFixture, so the null-forgiving access holds; the
            // start is 37 s away, inside the 45 s wait window.
            m.QuickStartsAt = m.ServerNow!.Value.AddSeconds(37);
            m.QuickWaitSeconds = 45;
            // Only the fenverel game gets a round count; every other game id leaves it null.
            m.QuickRounds = game == "fenverel" ? 5 : (int?)null;
            var names = new[] { "فهد العتيبي", "نورة السبيعي", "سلمان الحربي" };
            var faces = new[] { "p_free_03", "p_free_08", "p_free_02" };
            // Three seat and name slots mean people can range from 1 to 4; at 5 or more the loop
            // indexes past the arrays and throws.
            int[] seats = { 2, 1, 3 };
            // The player is always added first, so the others follow in array order.
            m.Members.Add(new RoomMember { UserId = "me", SeatIndex = 0, IsMe = true });
            // المنتظرون آخر القائمة
            for (int i = 0; i < people - 1; i++)
                m.Members.Add(new RoomMember {
                    UserId = "u" + (i + 2), SeatIndex = seats[i],
                    Name = names[i], AvatarId = faces[i],
                    QuickPending = i >= people - 1 - pending,
                });
            // Occupied counts the player plus the people - 1 others, e.g. people 2 gives 2.
            m.Occupied = people;
            return m;
        }

        // غرف حيّة بحالات مختلفة للمعاينة.
        internal static List<LiveTable> LiveFixture()
        {
            // Local helper so each table's player list reads as one short call per seat.
            LiveTable.Player P(int seat, string id, string name, string face) =>
                new LiveTable.Player { SeatIndex = seat, UserId = id, Name = name, AvatarId = face };

            // Four tables cover a joinable solo game with room for spectators, a pairs game where
            // a joiner waits for the next match, a bint game with no round limit, and a full game
            // that can't be joined and whose spectator count equals its maximum.
            return new()
            {
                new LiveTable
                {
                    RoomId = "live1", MatchId = "m1", Game = "fenverel", Seats = 4,
                    Level = "normal", Rounds = 5, Round = 3, Joinable = true,
                    Spectators = 1, MaxSpectators = 5, ComputerSeats = { 1, 2, 3 },
                    Players = { P(0, "a", "أبو ريان", "p_free_05") },
                },
                new LiveTable
                {
                    RoomId = "live2", MatchId = "m2", Game = "fenverel", Mode = TableMode.Pairs, Seats = 4,
                    Level = "hard", Rounds = 5, Round = 5, Joinable = true, JoinsNextMatch = true,
                    Players = { P(0, "b", "فهد", "p_free_03"), P(2, "c", "نورة", "p_free_08") },
                    ComputerSeats = { 1, 3 },
                },
                new LiveTable
                {
                    RoomId = "live3", MatchId = "m3", Game = "bint", Seats = 4,
                    Level = "normal", Rounds = null, Round = 8, Joinable = true,
                    Players = { P(1, "d", "سلمان", "p_free_02"), P(3, "e", "ريم", "p_free_07") },
                    ComputerSeats = { 0, 2 },
                },
                new LiveTable
                {
                    RoomId = "live4", MatchId = "m4", Game = "fenverel", Seats = 4,
                    Level = "normal", Rounds = 5, Round = 2, Joinable = false,
                    Spectators = 5, MaxSpectators = 5,
                    Players = { P(0, "f", "خالد", "p_free_04"), P(1, "g", "سارة", "p_free_06"),
                                P(2, "h", "عبدالله", "p_free_01"), P(3, "i", "مشاعل", "p_free_09") },
                },
            };
        }

        /// <summary>
        /// Mutates and returns the same room instance and appends members, so running it twice on
        /// one room would add the members twice.
        /// </summary>
        static Room QuickFixture(Room room)
        {
            room.Quick = true;
            room.HostedByMe = false;
            // Setting Code to null also overrides the code Fixture gives the room.
            room.Code = null;                  // لا كود لجولة سريعة
            // The countdown is based on the local UTC clock when the fixture is built, so it
            // starts 42 s from that moment.
            room.ServerNow = DateTime.UtcNow;
            room.QuickStartsAt = room.ServerNow.Value.AddSeconds(42);
            room.QuickWaitSeconds = 60;
            room.Occupied = 2;
            // Fee 0 replaces Fixture's 500, so quick previews show a free room.
            room.Fee = 0;                     // مجانية
            room.Members.Add(new RoomMember { UserId = "me", SeatIndex = 0, IsMe = true, IsHost = true });
            room.Members.Add(new RoomMember { UserId = "u2", SeatIndex = 2, Name = "فهد العتيبي",
                                              AvatarId = "p_free_03" });
            return room;
        }

        /// <summary>
        /// code defaults to null; AfterJoin forwards the code carried on the join result.
        /// </summary>
        public static KkScreen Reserve(Room room, string code = null) => new ReserveScreen(room, code);

        /// <summary>
        /// Builds an offline fenverel table seeded from the room's settings plus the chosen bot level
        /// and round count.
        /// </summary>
        public static KkScreen OfflineTable(Room room, BotLevel level, int rounds)
        {
            return AppRoutes.Table(new TableArgs
            {
                Mode = room.Mode,
                Seats = room.Seats,
                Level = level,
                Rounds = rounds,
                RoomId = room.IsRemote ? room.Id : null,
                RoomName = room.Name,
                PlayerName = ProfileStore.Current?.Name,
                Avatar = ProfileStore.Current?.AvatarId,
            });
        }

        /// <summary>
        /// The bint variant takes the room's bint rule options and entry fee instead of a round
        /// count.
        /// </summary>
        public static KkScreen OfflineBintTable(Room room, BotLevel level)
        {
            return BintRoutes.Table(new BintArgs
            {
                Seats = room.Seats,
                Level = level,
                Options = room.BintRules,
                RoomId = room.IsRemote ? room.Id : null,
                RoomName = room.Name,
                EntryFee = room.Fee,
                PlayerName = ProfileStore.Current?.Name,
                Avatar = ProfileStore.Current?.AvatarId,
            });
        }

        /// <summary>
        /// Online bint always passes the room id and carries no bot level, since the session
        /// supplies play.
        /// </summary>
        public static KkScreen OnlineBintTable(IBintOnline session, Room room)
        {
            return BintRoutes.Table(new BintArgs
            {
                Seats = room.Seats,
                Online = session,
                RoomId = room.Id,
                RoomName = room.Name,
                EntryFee = room.Fee,
                PlayerName = ProfileStore.Current?.Name,
                Avatar = ProfileStore.Current?.AvatarId,
            });
        }

        /// <summary>
        /// Shortcut for opening an online table with no extra settings.
        /// </summary>
        public static KkScreen OnlineTable(IOnlineTable session)
            => OnlineTable(session, null);

        // edit يُطبَّق على الضبط المشترك قبل فتح الطاولة
        public static KkScreen OnlineTable(IOnlineTable session, Action<TableArgs> edit)
        {
            var args = new TableArgs
            {
                Online = session,
                Seats = session.FirstState.Config.SeatCount,
                PlayerName = ProfileStore.Current?.Name,
                Avatar = ProfileStore.Current?.AvatarId,
            };
            // edit runs after the defaults, so it can override them; the cast-change preview uses
            // it to turn off DealerPick and attach a Script.
            edit?.Invoke(args);
            return AppRoutes.Table(args);
        }

        // فتح رابط خارجي مثل fenverel://rooms/join?code=ABC123.
        public static KkScreen DeepLink(string link)
        {
            // Returns null for empty or unrecognised links so the caller decides what to do.
            // Example: the link in the comment above splits to path "/rooms/join" and query
            // "code=ABC123", which opens JoinCode("ABC123").
            if (string.IsNullOrEmpty(link)) return null;
            var (path, query) = Split(link);
            // A join link with no code parameter still opens the join screen, just with an empty
            // field; path matching is exact and case-sensitive.
            if (path == "/rooms/join") return JoinCode(QueryValue(query, "code"));
            if (path == "/rooms/offer") return OfferLink(QueryValue(query, "roomId"));
            if (path == "/rooms") return List();
            return null;
        }

        // رابط دعوة مقعد: تُفتح القائمة ثم عرض المقعد لتلك الغرفة.
        static KkScreen OfferLink(string roomId)
        {
            // The list is returned at once and becomes the visible screen; the seat-offer sheet is
            // opened 300 ms later on the list root's scheduler, so it opens above the list.
            var home = List();
            home.Root.schedule.Execute(() =>
            {
                var app = FenverelApp.Instance;
                // Without a running app instance, only the list appears and the offer is dropped.
                if (app != null) SeatOffers.OpenForRoom(app.Router, roomId);
            }).StartingIn(300);
            return home;
        }

        // معرف الغرفة إن كان الرابط رابط دعوة مقعد، وإلا null.
        public static string OfferRoomOf(string link)
        {
            // Same parse as DeepLink, so callers can tell an offer link apart and get its room id
            // without building any screen.
            if (string.IsNullOrEmpty(link)) return null;
            var (path, query) = Split(link);
            return path == "/rooms/offer" ? QueryValue(query, "roomId") : null;
        }

        // يفكّ الرابط إلى مسار ومعامِلات. يحتمل "fenverel://rooms/join" (المضيف جزء من المسار)
        // والروابط ذات المضيف الحقيقي (يُسقَط المضيف ويبقى المسار).
        public static (string path, string query) Split(string link)
        {
            // The query is everything after the first '?'; a link without one gets a null query. A
            // null link throws here, since only the public callers check for empty input.
            var path = link;
            string query = null;
            var i = link.IndexOf('?');
            if (i >= 0) { path = link.Substring(0, i); query = link.Substring(i + 1); }

            var scheme = path.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0)
            {
                var head = path.Substring(0, scheme);
                path = path.Substring(scheme + 3);
                // مع مخطط fenverel يكون المضيف أوّل المسار؛ ما عداه مضيف يُسقَط
                if (string.Equals(head, "fenverel", StringComparison.OrdinalIgnoreCase)) path = "/" + path;
                else { var s = path.IndexOf('/'); path = s >= 0 ? path.Substring(s) : "/"; }
            }
            // Trailing slashes are trimmed, so "/rooms/" matches "/rooms", and a bare "/" becomes
            // an empty string that matches no route.
            return (path.TrimEnd('/'), query);
        }

        /// <summary>
        /// Looks up one key in an '&amp;'-separated query and returns its percent-decoded value;
        /// the first match wins and keys compare case-sensitively.
        /// </summary>
        static string QueryValue(string query, string key)
        {
            if (string.IsNullOrEmpty(query)) return null;
            foreach (var pair in query.Split('&'))
            {
                var j = pair.IndexOf('=');
                // j > 0 skips pairs with no '=' and pairs that start with '=', so a pair with an
                // empty key never matches.
                if (j > 0 && pair.Substring(0, j) == key) return Uri.UnescapeDataString(pair.Substring(j + 1));
            }
            return null;
        }

        // مفتاح التوست لرفض الانضمام — مشترك بين الشاشة والانضمام المتأخّر
        public static string JoinRefusalKey(JoinResult result)
        {
            // A null return means no toast. Ok, Insufficient, Reserve, LateConfirm and NeedsCode
            // all fall to the default and get their handling from AfterJoin instead.
            switch (result.Check)
            {
                case JoinCheck.NotPlayable: return "join.not_playable";
                case JoinCheck.Kicked: return "host.kicked_no_return";
                case JoinCheck.Unavailable: return "social.unreachable";
                // The message depends on whether the session needs a sign-in or the server is
                // unreachable.
                case JoinCheck.NoSession: return NoSessionKey();
                case JoinCheck.Failed:
                    // Failure keys that LiveSeatPost treats as silent get no toast; AfterJoin
                    // checks the same test so those failures also make no sound.
                    if (LiveSeatPost.Silent(result.Key)) return null;
                    switch (result.Key)
                    {
                        // Both keys share the room-gone message.
                        case "ROOM_NOT_FOUND":
                        // انتهى عرض المقعد
                        case "SEAT_OFFER_NOT_FOUND": return "join.room_gone";
                        case "ROOM_QUICK": return "join.room_quick";
                        case "ROOM_PAID_UNAVAILABLE": return "join.paid_unavailable";
                        case "ROOM_SEAT_TAKEN": return "spectate.seat_taken";
                        case "RATE_LIMITED": return "rooms.start_error.busy";
                        case "PREVIEW_SERVER_ERROR": return "online.server_error";
                        // Any unknown server key falls back to the generic join-failed message.
                        default: return "online.join_failed";
                    }
                default: return null;
            }
        }

        /// <summary>
        /// Picks a sign-in message when the session needs a login, and a server-needed message
        /// otherwise.
        /// </summary>
        public static string NoSessionKey()
            => Session.NeedsSignIn ? "rooms.start_error.session"
                                   : "online.need_server";

        /// <summary>
        /// True only for two failure keys; SEAT_OFFER_NOT_FOUND shares the room-gone toast but
        /// doesn't count here. The late-join flow uses this to decide whether the list needs a
        /// refresh.
        /// </summary>
        public static bool RoomGone(JoinResult result)
            => result.Check == JoinCheck.Failed
               && (result.Key == "ROOM_NOT_FOUND" || result.Key == "ROOM_QUICK");

        // توجيه ما بعد الانضمام، مشترك بين الشاشة والانضمام المتأخّر
        public static void AfterJoin(Router router, JoinResult result)
        {
            // Silent failures leave before the switch so they play no error cue.
            if (result.Check == JoinCheck.Failed && LiveSeatPost.Silent(result.Key)) return;
            switch (result.Check)
            {
                case JoinCheck.Ok:
                    // On success, the waiting screen is built here and handed to
                    // SpectateFlow.Seated together with the room id.
                    SpectateFlow.Seated(router, result.Room.Id, Waiting(result.Room, result.FeePaid));
                    break;
                case JoinCheck.Insufficient:
                    // Not enough funds sends the player to the store, or to the coming-soon sheet
                    // if no store hook is set.
                    OpenStore(router);
                    break;
                case JoinCheck.Reserve:
                    // A reserve screen is pushed only for remote rooms; local rooms just play the
                    // error cue.
                    if (result.Room.IsRemote) router.Push(Reserve(result.Room, result.Code));
                    else Feedback.Play(Cue.InvalidInput);
                    break;
                case JoinCheck.LateConfirm:
                    // A match already in progress first asks the player to confirm joining late.
                    OpenLateJoin(router, result);
                    break;
                // NeedsCode causes no navigation and no sound here.
                case JoinCheck.NeedsCode:
                    break;
                case JoinCheck.NotPlayable:
                default:
                    // Covers NotPlayable and any other result; its toast, if any, comes from
                    // JoinRefusalKey.
                    Feedback.Play(Cue.InvalidInput);
                    break;
            }
        }

        // تأكيد الانضمام إلى مباراة جارية قبل الجلوس.
        static void OpenLateJoin(Router router, JoinResult result)
        {
            // Room and code are captured from the first result, so the confirm callback joins the
            // same room whatever happens later.
            var room = result.Room;
            var code = result.Code;
            router.Open(new LateJoinSheet(result.Preview, room.Name, async () =>
            {
                try
                {
                    // Re-issues the join for the same room, code and seat that the first result
                    // carried.
                    var r = await RoomsService.Join(room, true, code, true, false, result.Seat);
                    // When the session has expired and the expiry UI is shown, the callback stops
                    // here with no toast.
                    if (r.Check == JoinCheck.NoSession && SessionExpiry.ShowIfNeeded()) return;
                    var key = JoinRefusalKey(r);
                    if (key != null)
                    {
                        // The toast lands on whatever screen is on top when the call finishes,
                        // which may not be the one the sheet opened from; with no top screen only
                        // the cue plays.
                        var screen = router.Top;
                        if (screen != null) KkToast.Show(screen.Root, Loc.Tr(key), 330f);
                        Feedback.Play(Cue.InvalidInput);
                        // Refreshes the list only when the room is gone and the list is the top
                        // screen.
                        if (RoomGone(r) && screen is RoomsListScreen list) list.OnResume();
                        return;
                    }
                    // Otherwise the normal routing runs, which can open another late-join sheet if
                    // the server asks for confirmation again.
                    AfterJoin(router, r);
                }
                catch (Exception e) { Debug.LogWarning($"[Rooms] late join: {e.Message}"); }
            }, room.Game));
        }

        public static void OpenStore(Router router)
        {
            // If the Store hook is unset or returns null, a coming-soon sheet is opened instead of
            // pushing a screen.
            var store = Store?.Invoke();
            if (store != null) { router.Push(store); return; }
            router.Open(new Shell.SoonSheet("home.nav_store"));
        }

        // معاينة بأسماء عربية وغرف وهمية.
        public static KkScreen Named(string name)
        {
            // Unknown names return null. Some cases change global state before building, such as
            // the turn-time manifest and the table auto-pick flag, and nothing here resets it.
            switch (name)
            {
                case "rooms": return List();
                case "rooms_live": return new RoomsListScreen(LiveFixture());
                // إعادة الجولة السريعة: وحده، كاملة، ناقصة
                case "quick_again_alone": return Waiting(AgainFixture(1, 0));
                case "quick_again_full": return Waiting(AgainFixture(4, 1));
                // (2, 1) gives one other member, who is pending because i >= 0.
                case "quick_again_some": return Waiting(AgainFixture(2, 1));
                case "quick_again_bint": return Waiting(AgainFixture(2, 1, "bint"));
                // ضياع المقعد عند الإعادة
                case "quick_again_lost": return WaitingRoomScreen.SeatLostCapture(AgainFixture(4, 0));
                case "quick_again_lost_bint": return WaitingRoomScreen.SeatLostCapture(AgainFixture(4, 0, "bint"));
                case "rooms_create": return Create();
                case "rooms_create_bint": return new CreateRoomScreen("bint");
                case "rooms_waiting_bint": return Waiting(Fixture(5, false, "bint"));
                case "rooms_waiting_bint4": return Waiting(Fixture(4, false, "bint"));
                case "rooms_join": return JoinCode();
                case "rooms_join_code": return JoinCode("K7Q2M9");
                case "rooms_waiting": return Waiting(Fixture(4, false));
                case "rooms_waiting_turn30":
                    // The manifest is set before the screen is built so the waiting screen reads
                    // the 30 s turn time.
                    UseTurnManifest(30);
                    return Waiting(Fixture(4, false));
                case "quick_waiting_turn30":
                    UseTurnManifest(30);
                    // QuickFixture overrides Fixture's host flag, code and fee, turning the hosted
                    // room into a quick one.
                    return Waiting(QuickFixture(Fixture(4, false)));
                case "rooms_waiting_turn_default":
                    // null loads a manifest with no turn value, so the default turn time applies
                    // again.
                    UseTurnManifest(null);
                    return Waiting(Fixture(4, false));
                case "quick_waiting":
                    return Waiting(QuickFixture(Fixture(4, false)));
                case "quick_waiting_bint":
                    return Waiting(QuickFixture(Fixture(4, false, "bint")));
                // حالات الجاهزية في الجولة السريعة
                case "quick_ready_me":
                    return Waiting(QuickReadyFixture(Fixture(4, false), me: true, other: false));
                case "quick_ready_other":
                    return Waiting(QuickReadyFixture(Fixture(4, false), me: false, other: true));
                case "quick_ready_three":
                    return Waiting(QuickReadyFixture(Fixture(4, false), me: true, other: true, third: true));
                case "quick_ready_all":
                    return Waiting(QuickReadyFixture(Fixture(4, false), me: true, other: true));
                case "quick_waiting_pairs":
                    return Waiting(QuickFixture(Fixture(4, false, mode: TableMode.Pairs)));
                case "quick_ready_pairs":
                    return Waiting(QuickReadyFixture(Fixture(4, false, mode: TableMode.Pairs),
                        me: true, other: false));
                case "quick_ready_bint":
                    return Waiting(QuickReadyFixture(Fixture(4, false, "bint"), me: false, other: true));
                case "rooms_waiting5": return Waiting(Fixture(5, false));
                case "rooms_waiting7": return Waiting(Fixture(7, true));
                case "rooms_reserve": return Reserve(Fixture(4, false));
                // طاولة أونلاين بلا اتصال
                case "table_online": return OnlineTable(OnlineFixture(4, false));
                case "table_online_waiters": return OnlineTable(OnlineFixture(5, true));
                // StartInPairs is called after construction, before the screen is returned.
                case "rooms_create_pairs": { var c = new CreateRoomScreen("fenverel"); c.StartInPairs(); return c; }
                case "rooms_waiting_pairs": return Waiting(Fixture(4, false, mode: TableMode.Pairs));
                case "rooms_waiting_pairs6": return Waiting(Fixture(6, true, mode: TableMode.Pairs));
                case "table_online_pairs": return OnlineTable(OnlineFixture(4, false, true));
                case "rooms_late_join": return LateJoinDemo(LateJoinFixture(false));
                case "rooms_late_join_pairs": return LateJoinDemo(LateJoinFixture(true));
                case "rooms_late_join_last": return LateJoinDemo(LateJoinFixture(false, true));
                case "rooms_late_join_fenverel": return LateJoinDemo(LateJoinFixture(false), "fenverel");
                case "rooms_late_join_bint": return LateJoinDemo(LateJoinFixture(false, false, true), "bint");
                case "rooms_late_join_bint_cap": return LateJoinDemo(BintLateJoinFixture(cap: true), "bint");
                case "rooms_late_join_bint_end": return LateJoinDemo(BintLateJoinFixture(ending: true), "bint");
                // تتغيّر تشكيلة المقاعد بعد فتح الطاولة
                case "table_online_cast_change":
                {
                    // The session opens on the usual view; the next view fills seat 1 with a
                    // player, and the table script delivers it later.
                    var session = OnlineFixture(4, false, true);
                    var next = OnlineFixtureView(4, false, true, false, true);
                    return OnlineTable(session, a =>
                    {
                        // The dealer pick is turned off so the table goes straight to play, where
                        // the seat change can be seen.
                        a.DealerPick = false;
                        a.Script = (_, _) => session.Deliver(next);
                    });
                }
                case "r1203_seat": return OnlineTable(OnlineFixture(4, false));
                // Both names build the same last-round view, in which seat 0 is on auto play.
                case "table_online_return_closed": case "table_online_last_round": return OnlineTable(OnlineFixture(4, false, false, true));
                // المتفرّج
                case "table_spectator": return SpectatorDemo(4);
                case "table_spectator6": return SpectatorDemo(6);
                // Sets the auto-pick flag globally before building; nothing in this class clears
                // it.
                case "table_spectator_pick": TableHud.DevAutoPick = true; return SpectatorDemo(6);
                case "table_spectator_talk": return SpectatorDemo(4, false, "spectator_talk");
                case "table_spectator_voice": return SpectatorDemo(4, false, "spectator_voice");
                case "table_spectator_chat": return SpectatorDemo(4, false, "spectator_chat");
                case "table_waiter": return SpectatorDemo(4, true);
                case "table_spectated": return SpectatedDemo();
                // عرض المقعد بمهلة عادية وأخرى موشكة على الانتهاء
                case "rooms_seat_offer": return SeatOfferDemo(42);
                case "rooms_seat_offer_urgent": return SeatOfferDemo(7);
            }
            return null;
        }

        // متفرّجان على غرفة المعاينة، أحدهما اللاعب نفسه عند الطلب
        static void DevSpectators(bool withMe) =>
            RoomSpectators.DevFixture("dev.room", "me", new[]
            {
                new SpectatorInfo { UserId = "dev-sara", Name = Loc.Tr("rooms.people.reem"), AvatarId = "reem" },
                new SpectatorInfo { UserId = withMe ? "me" : "dev-fahd", Name = withMe ? ProfileStore.DisplayName : "Fahd", AvatarId = "fahd" },
            });

        // طاولة يشاهدها اللاعب متفرّجاً، والمقاعد بلا اسم للبوتات.
        static KkScreen SpectatorDemo(int seats, bool waiter = false, string social = "spectators")
        {
            // The spectator list for the shared preview room includes the player, who is watching
            // here.
            DevSpectators(true);
            var config = new GameSetup(BotLevel.Hard, 5, seats, null, null).Config;
            // A fixed seed of 7 makes the deal repeat, and the state is hidden to what a spectator
            // may see.
            var state = SpectatorView.Hide(FenverelRules.Instance.Initial(config, 7L));
            var people = new List<OnlineSeat>();
            // The arrays have seven slots, so seats can go up to 7; an empty name marks a bot with
            // no user id and no level.
            var names = new[] { "Khaled", "Faisal", "", "Noura", "", "Saad", "" };
            var faces = new[] { "khaled", "cartoon_02", null, "nora", null, "fahd", null };
            for (var i = 0; i < seats; i++)
            {
                people.Add(new OnlineSeat { Seat = i, UserId = names[i] == "" ? null : $"dev-{i}",
                    Name = names[i], AvatarId = faces[i],
                    IsBot = names[i] == "", Level = names[i] == "" ? null : 8 + i });
            }
            // Both timers start at 10 s while dealing and 15 s in any other phase.
            var view = new OnlineView { MatchId = "dev.match", Spectator = true, Players = people,
                Waiting = new(), State = state, TurnSeconds = state.Phase == TurnPhase.Kasho ? 10 : 15,
                SecondsLeft = state.Phase == TurnPhase.Kasho ? 10 : 15, ReceivedAt = Time.realtimeSinceStartup };
            // waiter makes the viewer a spectator who is queued for a seat; social picks which
            // social panel the table shows.
            return SpectateFlow.Table(OnlineMatchSession.SpectatorFixture(view, "dev.room", waiter),
                a => a.SocialDev = social);
        }

        // طاولة يجلس فيها اللاعب ويشاهدها آخرون
        static KkScreen SpectatedDemo()
        {
            // The spectator list leaves the player out, since here the player is seated and being
            // watched.
            DevSpectators(false);
            var seated = OnlineFixture(4, false);
            // The seated fixture is rebuilt with the preview room id attached; OnlineFixture alone
            // passes none. Its seats are copied into a new list.
            var joined = OnlineMatchSession.Fixture(new OnlineView
            {
                MatchId = seated.MatchId,
                Players = new(seated.Seats), Waiting = new(),
                State = seated.FirstState,
                TurnSeconds = seated.FirstState.Phase == TurnPhase.Kasho ? 10 : 15,
                SecondsLeft = seated.FirstState.Phase == TurnPhase.Kasho ? 10 : 15,
                ReceivedAt = Time.realtimeSinceStartup,
            }, "dev.room");
            return OnlineTable(joined, a => a.SocialDev = "spectators");
        }

        // بطاقة عرض المقعد بوقت مثبّت: تبقى secondsLeft ثانية.
        static KkScreen SeatOfferDemo(int secondsLeft)
        {
            // The offer expires at 60 000 ms on a server clock anchored at 0, and Now is pinned so
            // time doesn't run.
            var home = List();
            home.Root.schedule.Execute(() =>
            {
                var app = FenverelApp.Instance;
                if (app == null) return;
                var offer = new Fenverel.Online.SeatOffer
                {
                    RoomId = "dev.room", Code = "K7Q2M9", SeatIndex = 2,
                    ExpiresAtMs = 60_000, ServerTimeMs = 0,
                }.Anchor(0d, 0L);
                app.Router.Open(new SeatOfferSheet(
                    offer, Loc.Tr("rooms.default_name"), 500) { Now = () => 60_000 - secondsLeft * 1000d + 1 });
            }).StartingIn(400);
            return home;
        }

        // معاينة الانضمام المتأخّر في البنت.
        public static JoinPreview BintLateJoinFixture(bool cap = false, bool ending = false) => new JoinPreview
        {
            InMatch = true, Round = 7, Rounds = 5, Game = "bint",
            When = ending ? JoinPreview.JoinsAt.NextRound : JoinPreview.JoinsAt.NextMatch,
            Fee = 500, Seat = 1,
            Participants =
            {
                new JoinPreview.Participant { Seat = 0, Name = "أحمد", Total = cap ? 150 : 88 },
                new JoinPreview.Participant { Seat = 1, Name = "", IsBot = true, Total = cap ? 131 : 140 },
                new JoinPreview.Participant { Seat = 2, Name = "ريم", Total = -6 },
                new JoinPreview.Participant { Seat = 3, Name = "فيصل", Away = true, Total = 47 },
            },
            EntryKind = ending ? null : "solo",
            EntryQaid = ending ? null : (cap ? 150 : 89),
        };

        // مهلة الدور من محتوى بعيد للاختبار؛ null = القيمة الافتراضية
        static void UseTurnManifest(int? seconds) =>
            RemoteContent.UseForTests(ContentManifest.TryParse(
                    seconds == null
                        ? "{\"rev\":\"devturn0\"}"
                        : $"{{\"rev\":\"devturn{seconds.Value}\",\"values\":{{\"match.turnSeconds\":{seconds.Value}}}}}",
                    out var manifest) ? manifest : null, null);

        // game اختياري: يمرَّر إلى بطاقة الانضمام المتأخّر.
        static KkScreen LateJoinDemo(JoinPreview preview, string game = null)
        {
            // The confirm callback does nothing, so confirming the preview sheet never joins
            // anything.
            var home = List();
            home.Root.schedule.Execute(() =>
            {
                var app = FenverelApp.Instance;
                if (app != null)
                    app.Router.Open(new LateJoinSheet(preview, Loc.Tr("rooms.default_name"), () => { }, game));
            }).StartingIn(400);
            return home;
        }

        /// <summary>
        /// last sets round 5 of 5, so the joiner comes in at round end; otherwise round 3 joins at
        /// the next match.
        /// </summary>
        static JoinPreview LateJoinFixture(bool pairs, bool last = false, bool bint = false)
        {
            var pv = new JoinPreview
            {
                InMatch = true,
                Round = last ? 5 : 3,
                Rounds = 5,
                When = last ? JoinPreview.JoinsAt.NextRound : JoinPreview.JoinsAt.NextMatch,
                Pairs = pairs, Fee = 500, Seat = 1, Team = pairs ? 1 : null,
            };
            // Team totals match the per-team sums: team 0 is 140 + 110 = 250, and team 1 is 210 +
            // 190 = 400.
            if (pairs)
            {
                pv.Participants.Add(new JoinPreview.Participant { Seat = 0, Name = "أحمد", Total = 140, Team = 0 });
                pv.Participants.Add(new JoinPreview.Participant { Seat = 1, Name = "", IsBot = true, Total = 210, Team = 1 });
                pv.Participants.Add(new JoinPreview.Participant { Seat = 2, Name = "ريم", Total = 110, Team = 0 });
                pv.Participants.Add(new JoinPreview.Participant { Seat = 3, Name = "", IsBot = true, Total = 190, Team = 1 });
                pv.TeamTotals = new List<int> { 250, 400 };
                // Entry values are only set when the join is for the next match; at round end none
                // are given.
                if (!last) { pv.EntryKind = "newTeam"; pv.EntryTeamQaid = 270; pv.EntryQaid = 135; }
            }
            else
            {
                // The bint flag is only checked outside pairs mode and returns the bint preview,
                // ignoring last.
                if (bint) return BintLateJoinFixture();
                pv.Participants.Add(new JoinPreview.Participant { Seat = 0, Name = "أحمد", Total = 250 });
                pv.Participants.Add(new JoinPreview.Participant { Seat = 1, Name = "", IsBot = true, Total = 310 });
                pv.Participants.Add(new JoinPreview.Participant { Seat = 2, Name = "ريم", Total = -60 });
                pv.Participants.Add(new JoinPreview.Participant { Seat = 3, Name = "فيصل", Away = true, Total = 125 });
                if (!last) { pv.EntryKind = "solo"; pv.EntryQaid = 251; }
            }
            return pv;
        }

        /// <summary>
        /// Every fixture room uses the same id, which is also used by the spectator list and the
        /// seat-offer preview, so those previews refer to the same room.
        /// </summary>
        static Room Fixture(int seats, bool isPrivate, string game = "fenverel", TableMode mode = TableMode.Solo) => new Room
        {
            Game = game, Mode = mode,
            Id = "dev.room", Name = Loc.Tr("rooms.default_name"),
            HostedByMe = true, Seats = seats, Occupied = 1,
            Fee = 500,
            Privacy = isPrivate ? RoomPrivacy.Private : RoomPrivacy.Public,
            TurnSeconds = RoomsConfig.DefaultTurnSeconds,
            Code = "K7Q2M9",
        };

        /// <summary>
        /// Wraps the view in an offline session so table screens can open without a server.
        /// </summary>
        static OnlineMatchSession OnlineFixture(int seats, bool waiters, bool pairs = false, bool lastRoundAuto = false)
            => OnlineMatchSession.Fixture(OnlineFixtureView(seats, waiters, pairs, lastRoundAuto));

        // seatOneTaken: المقعد ١ يجلس فيه لاعب بدل البوت
        internal static OnlineView OnlineFixtureView(int seats, bool waiters, bool pairs = false,
                                                     bool lastRoundAuto = false, bool seatOneTaken = false)
        {
        // The seed of 7 and the hard bot level match the spectator demo, so both previews deal the
        // same hands for the same seat count.
        var config = new GameSetup(BotLevel.Hard, 5, seats).Config;
            // العارض جالس في المقعد ٠
            var state = FenverelView.ForSeat(FenverelRules.Instance.Initial(config, 7L), 0);
            if (lastRoundAuto)
                state = state.With(b => b.Round = config.Rounds); // الجولة الأخيرة
            var people = new List<OnlineSeat>();
            for (var i = 0; i < seats; i++)
            {
                // Seat 0 is the player, seat 2 is a guest, seat 1 is a person only when
                // seatOneTaken, and every other seat is a bot.
                var mine = seatOneTaken && i == 1;
                people.Add(new OnlineSeat
                {
                    Seat = i, UserId = i == 0 ? "me" : i == 2 ? "guest" : mine ? "dev-hard" : null,
                    Name  = i == 0 ? ProfileStore.DisplayName : i == 2 ? "Faisal" : mine ? "الحل الصعب" : "",
                    AvatarId = i == 0 ? ProfileStore.AvatarId : i == 2 ? "cartoon_02" : mine ? "cartoon_05" : null,
                    IsBot = i != 0 && i != 2 && !mine,
                    Level = i == 2 ? 14 : mine ? 9 : (int?)null,
                    Auto = lastRoundAuto && i == 0,
                    Vip = ChampionDev.Champions && i == 2, Champion = ChampionDev.Champions && (i == 2 || i == 0),
                });
            }
            var view = new OnlineView
            {
                MatchId = "dev.match", Players = people, Waiting = new(), State = state,
                TurnSeconds = state.Phase == TurnPhase.Kasho ? 10 : 15,
                SecondsLeft = state.Phase == TurnPhase.Kasho ? 10 : 15,
                ReceivedAt = Time.realtimeSinceStartup,
            };
            if (pairs)
            {
                view.Teams = new List<int>();
                // Each seat gets team (i + 1) modulo the team count; if TeamCount returns 2 for 4
                // seats, seats 0 to 3 get teams 1, 0, 1, 0.
                for (var i = 0; i < seats; i++) view.Teams.Add((i + 1) % PairRules.TeamCount(seats));
            }
            // A single waiter is queued for seat 1.
            if (waiters) view.Waiting.Add(new OnlineWaiter { Seat = 1, UserId = "w1", Name = "Reem" });
            return view;
        }
    }
}
