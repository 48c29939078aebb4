/*
 * Tracks running and settled online matches for this device and decides which card to show for
 * them. Read fetches GET /game/active once, and Parse turns its map into a LiveMatchInfo and an
 * EndedMatchInfo. Decide then combines those with the seat receipt from Seated, the dismissal and
 * the at-table flag. NoteSeated and NoteDone keep the receipt in PlayerPrefs across launches, tied
 * to the signed-in account, and Leave clears it once the server agrees. LiveSeatPost wraps
 * seat-taking POSTs so that a refusal naming a match live elsewhere is resolved through
 * LiveMatchFlow before a single retry, and LiveMatchDevRoutes opens the related screens with
 * sample data after short delays.
 */
using System.Collections.Generic;
using Fenverel.App;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using Fenverel.Core.UI;
using Fenverel.Rooms;
using Fenverel.Shell.Data;
using Fenverel.Table;
using UnityEngine;

namespace Fenverel.Online
{
    // ------------------------------------------------------------------ live matches

    /// <summary>A running match as the server describes it.</summary>
    public sealed class LiveMatchInfo
    {
        public string MatchId;
        public string RoomId;
        public int Round;
        public int? Rounds;
        public bool Auto;
        public string Game = "fenverel";
        public string Mode = "room";

        public bool IsBint => Game == "bint";
        public bool IsCompetition => Mode == "tournament";

        /// <summary>Reads the wire object; null when it names no match. A missing, null or
        /// non-positive round count means the match has no fixed length.</summary>
        public static LiveMatchInfo From(Dictionary<string, object> j)
        {
            // A missing or empty matchId rejects the whole object, so callers can read null as no
            // match.
            var id = Fenverel.Core.Json.JsonRead.Str(j, "matchId", null);
            if (string.IsNullOrEmpty(id)) return null;
            var info = new LiveMatchInfo
            {
                MatchId = id,
                RoomId = Fenverel.Core.Json.JsonRead.Str(j, "roomId", null),
                Game = Fenverel.Core.Json.JsonRead.Str(j, "game", "fenverel"),
                Mode = Fenverel.Core.Json.JsonRead.Str(j, "mode", "room"),
                Round = Fenverel.Core.Json.JsonRead.Int(j, "round", 0),
            };
            // Rounds is set only when the key exists, is not null and reads above zero. For
            // example, rounds 5 gives 5, while 0, -1, null or a missing key all give null, which
            // means an open-ended match.
            info.Rounds = j.TryGetValue("rounds", out var raw) && raw != null && Fenverel.Core.Json.JsonRead.Int(j, "rounds", 0) > 0
                ? Fenverel.Core.Json.JsonRead.Int(j, "rounds", 0)
                : (int?)null;
            info.Auto = Fenverel.Core.Json.JsonRead.Bool(j, "auto", false);
            return info;
        }
    }

    /// <summary>A settled match as the server describes it.</summary>
    public sealed class EndedMatchInfo
    {
        public string MatchId;
        public int? Placement;
        public int FinalQaid;
        public int SeatCount;
        public string Game = "fenverel";

        /// <summary>Reads the wire object; null when it names no match.</summary>
        public static EndedMatchInfo From(Dictionary<string, object> j)
        {
            var id = Fenverel.Core.Json.JsonRead.Str(j, "matchId", null);
            if (string.IsNullOrEmpty(id)) return null;
            var info = new EndedMatchInfo
            {
                MatchId = id,
                Game = Fenverel.Core.Json.JsonRead.Str(j, "game", "fenverel"),
            };
            // Unlike Rounds, any placement that is present and not null is kept, even 0, so null
            // means only that the server sent none.
            info.Placement = j.TryGetValue("placement", out var raw) && raw != null
                ? Fenverel.Core.Json.JsonRead.Int(j, "placement", 0)
                : (int?)null;
            // A missing final score or seat count reads as 0 rather than null.
            info.FinalQaid = Fenverel.Core.Json.JsonRead.Int(j, "finalQaid", 0);
            info.SeatCount = Fenverel.Core.Json.JsonRead.Int(j, "seatCount", 0);
            return info;
        }
    }

    // The device's resume card for a running match, and the notice of a match this device sat at
    // that has since settled. GET /game/active answers both, so neither needs a room to be opened.
    public static class LiveMatch
    {
        public const string Path = "/game/active";

        // The refusal and resolution keys the server and the resolution flow use.
        public const string ElsewhereKey = "MATCH_LIVE_ELSEWHERE";
        public const string OpenedElsewhereKey = "MATCH_OPENED_ELSEWHERE";
        public const string ReturnedKey = "LIVE_RETURNED";
        public const string CancelledKey = "LIVE_CANCELLED";

        // PlayerPrefs keys of the seat receipt and of the stored dismissal.
        const string PrefsSeated = "live.seated.v1";
        const string PrefsDismissed = "live.dismissed.v1";

        // The match the player dismissed during this launch; cleared when the app returns to the
        // foreground.
        public static string DismissedThisLaunch;

        /// <summary>The match THIS device was seated at and never settled, or null. Kept in
        /// PlayerPrefs, so it survives the app being closed.</summary>
        public static string Seated
        {
            get
            {
                // The receipt is stored as account id, a bar, then match id; the empty default has
                // no bar and so reads as null.
                var pair = PlayerPrefs.GetString(PrefsSeated, "");
                int cut = pair.IndexOf('|');
                if (cut < 0) return null;
                // The account is part of the key: the same device changing hands must not inherit
                // the previous account's receipt — that would show account A's `ended` card to B.
                return pair.Substring(0, cut) != (Session.UserId ?? "") ? null : pair.Substring(cut + 1);
            }
        }

        /// <summary>This device sat at <paramref name="matchId"/>. A NEW match clears the old
        /// dismissal, so a dismissal never mutes a later match.</summary>
        public static void NoteSeated(string matchId)
        {
            if (string.IsNullOrEmpty(matchId)) return;
            // A null user id writes an empty account part, which matches the empty fallback Seated
            // compares against. For example, user u7 seated at m3 stores "u7|m3".
            PlayerPrefs.SetString(PrefsSeated, Session.UserId + "|" + matchId);
            PlayerPrefs.DeleteKey(PrefsDismissed);
            // Save writes both the new receipt and the removed dismissal to disk together.
            PlayerPrefs.Save();
        }

        /// <summary>The match settled (or this account left it): stop remembering its result. Only for
        /// the match actually remembered — a passing read of some OTHER match's id changes nothing.</summary>
        public static void NoteDone(string matchId)
        {
            // Comparing through Seated also checks the account, so a receipt written under another
            // account is left in place.
            if (matchId == null || Seated != matchId) return;
            PlayerPrefs.DeleteKey(PrefsSeated);
            PlayerPrefs.Save();
        }

        // Statics survive a play session started without a domain reload, so they are reset here.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => DismissedThisLaunch = null;

        /// <summary>The app has just been brought to the foreground: only this launch's dismissal
        /// is forgotten.</summary>
        public static void ForegroundVisit() => DismissedThisLaunch = null;

        /// <summary>The device's card this moment — PURE. A running match shows the resume card
        /// unless it was dismissed or the player is already at the table; otherwise a settled match
        /// shows the ended card only when it is the one this device was seated at.</summary>
        public static LiveMatchCard Decide(
            LiveMatchInfo live, EndedMatchInfo ended, string seated, string dismissed, bool atTable)
        {
            // A running match always takes precedence over an ended one, even when the running one
            // is muted. With live "m1" and dismissed "m1" the result is None, not the ended card.
            if (live != null)
                return live.MatchId != dismissed && !atTable ? LiveMatchCard.Resume : LiveMatchCard.None;
            // The ended card needs an exact match with the receipt. With seated "m1" and ended
            // "m2" nothing is shown, so a result this device never sat at never appears.
            if (ended != null && seated != null && ended.MatchId == seated)
                return LiveMatchCard.Ended;
            return LiveMatchCard.None;
        }

        /// <summary>The running match and the settled match, from ONE read. <c>Ok</c> is false when
        /// the device could not ask (no socket, offline, request failed, stale or empty reply), so a
        /// caller can tell "no running match" from "no answer".</summary>
        public static async Awaitable<(LiveMatchInfo Live, EndedMatchInfo Ended, bool Ok)> Read()
        {
            // Both checks run before any request, so an offline device or a missing socket returns
            // Ok false without touching the network.
            if (!GameSocket.Available || Connectivity.IsOffline)
                return (null, null, false);
            ApiResult r;
            // An exception from the request is logged and reported as no answer instead of
            // reaching the caller.
            try { r = await Api.Get(Path); }
            catch (System.Exception e)
            {
                Debug.LogWarning("[Live] read: " + e.Message);
                return (null, null, false);
            }
            // A stale reply is not the server saying there is nothing.
            if (!r.Ok || r.Stale || r.Map == null) return (null, null, false);
            // Once past the checks, Parse always reports Ok true, whatever the map holds.
            return Parse(r.Map);
        }

        /// <summary>The wire answer into the two reads, nulls meaning absent — no network, no engine.
        /// ANSWERED nothing is therefore a parsed `{match: null, ended: null}`.</summary>
        public static (LiveMatchInfo Live, EndedMatchInfo Ended, bool Ok) Parse(Dictionary<string, object> map)
        {
            // A missing or null match or ended key becomes a null read, and an object without a
            // matchId also becomes null through From.
            var m = Fenverel.Core.Json.JsonRead.Obj(map, "match");
            var e = Fenverel.Core.Json.JsonRead.Obj(map, "ended");
            return (m == null ? null : LiveMatchInfo.From(m), e == null ? null : EndedMatchInfo.From(e), true);
        }

        /// <summary>Asks the server to take this account out of <paramref name="matchId"/> and, when it
        /// agrees, forgets the seat receipt. Returns whether the request succeeded; no match id is a
        /// plain false.</summary>
        public static async Awaitable<bool> Leave(string matchId)
        {
            if (string.IsNullOrEmpty(matchId)) return false;
            var r = await Api.Post($"/game/matches/{matchId}/leave");
            // On failure the receipt is kept and the status, failure and key are logged, so the
            // card can still appear on the next read.
            if (r.Ok) NoteDone(matchId);
            else Debug.LogWarning($"[Live] leave → {r.Status} {r.Failure} {r.Key}");
            return r.Ok;
        }

        /// <summary>The running match a <see cref="ElsewhereKey"/> refusal names. Null for every other
        /// result.</summary>
        public static LiveMatchInfo FromRefusal(ApiResult r)
        {
            // A success or a refusal with any other key gives null, which Send treats as nothing
            // to resolve.
            if (r.Ok || r.Key != ElsewhereKey) return null;
            // The conflicting match is read from the details object inside the refusal's map.
            return LiveMatchInfo.From(Fenverel.Core.Json.JsonRead.Obj(r.Map, "details"));
        }
    }

    /// <summary>
    /// A seat-taking POST. When the server refuses because a match is live elsewhere, the player
    /// resolves that first; a resolution that answers with a key ends the request with that key,
    /// otherwise the POST is sent again.
    /// </summary>
    public static class LiveSeatPost
    {
        /// <summary>
        /// The result is one of three things: the first reply, a built refusal carrying the
        /// resolution's answer, or the retry's reply.
        /// </summary>
        public static async Awaitable<ApiResult> Send(string path, object body)
        {
            var r = await Api.Post(path, body);
            // Anything other than a live-elsewhere refusal, including a success, is returned
            // unchanged.
            var fresh = LiveMatch.FromRefusal(r);
            if (fresh == null) return r;
            // The player's resolution runs before any retry; a null answer means the seat can be
            // asked for again.
            string answer = await LiveMatchFlow.Resolve(fresh);
            // A non-null answer ends the request as a failed result whose key is that answer,
            // which callers can pass to Silent to decide whether a message is needed.
            if (answer != null) return new ApiResult(ApiFailure.Conflict, 409, null, answer);
            // The POST is retried only once, and its result is returned as is even if the server
            // refuses again.
            return await Api.Post(path, body);
        }

        /// <summary>The two resolution answers that need no further message:
        ///
        ///   LIVE_RETURNED  — this device is now seated at the conflicted match.
        ///   LIVE_CANCELLED — there is nothing left to resolve.
        /// </summary>
        public static bool Silent(string key) =>
            key == LiveMatch.ReturnedKey || key == LiveMatch.CancelledKey;
    }

    // ------------------------------------------------------------------ dev routes --

    /// <summary>Developer routes that open the live-match screens directly, with sample data.
    /// An unknown name answers null.</summary>
    public static class LiveMatchDevRoutes
    {
        /// <summary>
        /// The running app's router, looked up on every use.
        /// </summary>
        private static Router R => FenverelApp.Instance.Router;

        /// <summary>A sample running match.</summary>
        private static LiveMatchInfo Sample(bool bint = false) => new LiveMatchInfo
        {
            MatchId = "dev.match", RoomId = "dev.room",
            Game = bint ? "bint" : "fenverel", Mode = "room",
            Round = bint ? 3 : 2,
            Rounds = bint ? (int?)null : 5, Auto = true,
        };

        /// <summary>
        /// Each case builds and returns its base screen at once and schedules any overlay through
        /// Later, so the overlay opens a moment afterwards on whatever is then the top screen.
        /// </summary>
        public static KkScreen Named(string name)
        {
            switch (name)
            {
                // The false argument opens the plain resume sheet, while r42_conflict passes true
                // for the live-elsewhere variant; the empty callback ignores the sheet's answer.
                case "r42_resume":
                    // The live card's sheet, opened over the Home screen.
                    return Home(() => R.Open(new LiveMatchSheet(Sample(), false, _ => { })));
                case "r42_resume_bint":
                    return Home(() => R.Open(new LiveMatchSheet(Sample(bint: true), false, _ => { })));
                case "r42_conflict":
                    // The sheet shown for a match live elsewhere, over the setup screen.
                    var setup = Fenverel.App.AppRoutes.SetupFenverel();
                    // The 0.6 second delay lets the setup screen come up before the sheet is
                    // opened over it.
                    Later(0.6f, () => R.Open(new LiveMatchSheet(Sample(), true, _ => { })));
                    return setup;
                case "r42_offline_search":
                    return OfflineSearch("fenverel");
                case "r42_offline_search_bint":
                    return OfflineSearch("bint");
                case "r42_offline_offer":
                    // The offline offer sheet, over the quick-match waiting screen.
                    var waiting = RoomsRoutes.Named("quick_waiting");
                    // The offer's callback does nothing, so the sheet is only shown.
                    Later(0.8f, () => R.Open(new OfflineOfferSheet(() => { })));
                    return waiting;
                // The pill's look is forced through a static before the table is returned; the
                // reconnected case does the same with Back.
                case "r42_reconnecting":
                    // The pill's own copy, held over a real table.
                    ConnectionPill.DevForce = ConnectionWatch.Look.Reconnecting;
                    return Table(false);
                case "r42_reconnected":
                    ConnectionPill.DevForce = ConnectionWatch.Look.Back;
                    return Table(false);
                // The same fixture table, but auto-hosted.
                case "r42_auto_return":
                    return Table(true);
                // The notice text comes from LiveMatchFlow.EndedText for a sample with Placement
                // 2, SeatCount 4 and FinalQaid 120.
                case "r42_ended":
                    // The result notice, forced over Home.
                    return Home(() => KkToast.Show(FenverelApp.Instance.Router.Top.Root,
                        LiveMatchFlow.EndedText(new EndedMatchInfo { MatchId = "dev.match", Placement = 2, SeatCount = 4, FinalQaid = 120 }), 330f));
                // The toast text goes through the table screen's match-lost key lookup with the
                // opened-elsewhere key, then through Loc.
                case "r42_elsewhere":
                    // The match-lost toast for a match opened on another device, over Home.
                    return Home(() => KkToast.Show(FenverelApp.Instance.Router.Top.Root,
                        Loc.Tr(TableScreen.MatchLostKey("MATCH_OPENED_ELSEWHERE")), 330f));
                // An unknown name returns null and schedules nothing.
                default:
                    return null;
            }
        }

        private static KkScreen Home(System.Action then)
        {
            // The home screen is created and returned here, and the action runs 0.7 seconds later.
            var r = new Fenverel.Shell.Home.HomeScreen();
            Later(0.7f, then);
            return r;
        }

        private static KkScreen OfflineSearch(string game)
        {
            // Bint opens its own setup screen; every other game opens the fenverel setup.
            var s = game == "bint" ? AppRoutes.BintSetup() : AppRoutes.SetupFenverel();
            Later(1f, () =>
            {
                // A fresh button with an empty label is passed in, and any text the search reports
                // is shown as a toast over the current top screen.
                var button = new KkButton("");
                Fenverel.Shell.Setup.QuickSearch.Go(R, button,
                    t => KkToast.Show(R.Top.Root, t, 330f),
                    game, default(Fenverel.Domain.Pairs.TableMode), 4,
                    game == "bint" ? (int?)null : 5, 1);
            });
            return s;
        }

        /// <summary>An ONLINE table on the shared fixture, normal or auto-hosted.</summary>
        private static KkScreen Table(bool auto)
        {
            // The fixture view has four seats, with auto passed through and the other flags false.
            return RoomsRoutes.OnlineTable(OnlineMatchSession.Fixture(RoomsRoutes.OnlineFixtureView(4, false, false, auto, false)));
        }

        /// <summary>
        /// This is async void, so callers do not wait for it: the delay and the action run after
        /// the caller has returned.
        /// </summary>
        private static async void Later(float seconds, System.Action run)
        {
            await Awaitable.WaitForSecondsAsync(seconds);
            // A failing action is caught and logged as an exception, so it does not escape the
            // async void method.
            try { run(); } catch (System.Exception e) { Debug.LogException(e); }
        }
    }
}
