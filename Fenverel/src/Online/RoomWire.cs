/*
 * Turns decoded JSON bodies (string-keyed dictionaries) into spectator lists, room summaries and
 * seat offers, and maps server failure codes to locale keys. Parsing is lenient. Entries without
 * an id or a readable shape are skipped, and a missing block yields null so callers leave their
 * state alone. Spectator limits default to DefaultMaxSpectators and are floored at 1. A
 * SeatOffer's server-clock deadline is converted once by Anchor to the shell's monotonic clock,
 * after which SecondsLeft and Expired read only local time.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Json;

namespace Fenverel.Online
{
    /// <summary>One viewer, as the server lists it.</summary>
    public sealed class SpectatorInfo
    {
        public string UserId, Name, AvatarId, JoinedAt;
        public bool MicBlocked, ChatBlocked;
    }

    /// <summary>The list of viewers, with the room's limit on it.</summary>
    public sealed class SpectatorList
    {
        public string RoomId, MatchId;
        public readonly List<SpectatorInfo> Spectators = new List<SpectatorInfo>();
        public int Max = RoomWire.DefaultMaxSpectators;
        /// <summary>
        /// Full when the count reaches the limit, so 5 watchers under a limit of 5 counts as full.
        /// </summary>
        public bool Full => Spectators.Count >= Max;
    }

    /// <summary>A seat the server is holding open for this player in a room already playing,
    /// until <see cref="ExpiresAtMs"/>.</summary>
    public sealed class SeatOffer
    {
        public string RoomId;
        public string Code;
        /// <summary>
        /// -1 when the body carries no seatIndex.
        /// </summary>
        public int SeatIndex;
        /// <summary>Unix ms — the absolute deadline every client counts down to.</summary>
        public long ExpiresAtMs;
        public string DeepLink;      // absent inside reservations.myOffer

        /// <summary>The server's clock, in ms, when the offer was sent. Null where the offer
        /// arrived without one; <see cref="Anchor"/> then uses the wall clock.</summary>
        public long? ServerTimeMs;

        /// <summary>When the offer dies, on the shell clock (<see cref="ServerClock.LocalMs"/>).
        /// Stamped on arrival rather than derived from <see cref="ExpiresAtMs"/>, so a device
        /// clock set off still counts the seconds down correctly.</summary>
        public double EndsAtLocalMs;

        /// <summary>Stamp the local deadline: the server's instant, read off its own clock.</summary>
        public SeatOffer Anchor(double localMs, long wallMs)
        {
            // Measuring from the server's own send time makes the remaining span independent of
            // the device's clock setting. Only when serverTime is absent is the wall clock used as
            // the origin.
            var origin = ServerTimeMs ?? wallMs;
            // For example, ExpiresAtMs 100000, ServerTimeMs 70000 and localMs 5000 give
            // EndsAtLocalMs 35000. A deadline already past clamps to 0, so the offer ends at
            // localMs.
            EndsAtLocalMs = localMs + Math.Max(0, ExpiresAtMs - origin);
            return this;
        }

        /// <summary>Whole seconds left, by this device's clock.</summary>
        public int SecondsLeft(double localMs)
            => (int) Math.Max(0, Math.Ceiling((EndsAtLocalMs - localMs) / 1000 - 1e-6));

        /// <summary>
        /// At the deadline itself Expired is true and SecondsLeft reads 0. SecondsLeft rounds up,
        /// so 1500 ms left shows 2 and exactly 1000 ms shows 1; the tiny subtraction keeps a value
        /// a hair above a whole second from showing one more.
        /// </summary>
        public bool Expired(double localMs) => localMs >= EndsAtLocalMs;
    }

    /// <summary>
    /// The room and spectate wire, as the server writes it. Pure shapes.
    /// </summary>
    public static class RoomWire
    {
        /// <summary>What a missing <c>maxSpectators</c> is taken to mean.</summary>
        public const int DefaultMaxSpectators = 5;

        /// <summary>The kick <c>reason</c> that removes a watcher.</summary>
        public const string SpectatorKickedReason = "spectatorKicked";

        // ---------------------------------------------------------------------------------------
        // Shapes.
        // ---------------------------------------------------------------------------------------

        /// <summary>(userId, name, avatarId, micBlocked, chatBlocked, joinedAt)</summary>
        public static SpectatorInfo Spectator(object raw)
        {
            // A non-object entry yields null, which Spectators skips.
            var o = raw as Dictionary<string, object>;
            if (o == null) return null;
            var id = JsonRead.Str(o, "userId");
            // An entry without a userId is dropped, since every roster lookup keys on it.
            if (string.IsNullOrEmpty(id)) return null;
            // Top-level name and avatarId win; otherwise they are read from the nested player
            // object, and name alone gets a default.
            var p = JsonRead.Obj(o, "player");
            return new SpectatorInfo
            {
                UserId = id,
                Name = JsonRead.Str(o, "name") ?? JsonRead.Str(p, "name", ""),
                AvatarId = JsonRead.Str(o, "avatarId") ?? JsonRead.Str(p, "avatarId"),
                MicBlocked = JsonRead.Bool(o, "micBlocked"),
                ChatBlocked = JsonRead.Bool(o, "chatBlocked"),
                JoinedAt = JsonRead.Str(o, "joinedAt"),
            };
        }

        /// <summary>Tolerant of a missing <c>roomId</c> (keeps the caller's).</summary>
        public static SpectatorList Spectators(Dictionary<string, object> j, string roomId = null)
        {
            var raw = JsonRead.List(j, "spectators");
            if (raw == null) return null;        // no such body: touch nothing
            // The body's roomId wins over the caller's. Max is floored at 1, so a maxSpectators of
            // 0 or less reads as 1.
            var r = new SpectatorList
            {
                RoomId = JsonRead.Str(j, "roomId") ?? roomId,
                Max = Math.Max(1, JsonRead.Int(j, "maxSpectators", DefaultMaxSpectators)),
                MatchId = JsonRead.Str(j, "matchId"),
            };
            // Unreadable entries are skipped one by one instead of failing the whole list.
            foreach (var item in raw) { var s = Spectator(item); if (s != null) r.Spectators.Add(s); }
            return r;
        }

        // ---------------------------------------------------------------------------------------
        // Spectating.
        // ---------------------------------------------------------------------------------------

        /// <summary>The locale key for a spectate failure code; <c>spectate.err_failed</c> for
        /// any other.</summary>
        public static string SpectateError(string key) => key switch
        {
            "ROOM_NOT_PUBLIC" => "spectate.err_private",
            "SPECTATORS_FULL" => "spectate.err_full",
            "ALREADY_SEATED" => "spectate.err_seated",
            "ROOM_KICKED" => "spectate.err_kicked",
            "ROOM_NOT_FOUND" or "NOT_FOUND" => "spectate.err_gone",
            "NO_MATCH" => "spectate.no_match",
            "BINT_UNSUPPORTED" => "spectate.err_bint",
            "CONNECT_FAILED" or "OFFLINE" or "TIMEOUT" => "social.unreachable",
            "NO_SESSION" => "online.need_server",
            _ => "spectate.err_failed",
        };

        /// <summary>True on every snapshot a watcher receives (<c>spectator=true</c>).</summary>
        public static bool IsSpectatorView(Dictionary<string, object> view)
            => view != null && JsonRead.Bool(view, "spectator");

        /// <summary>
        /// Each seat's hand size. Null where the view carries none, or where an entry is not a
        /// number — the viewer then draws no hand rather than guess.
        /// </summary>
        public static List<int> HandCounts(Dictionary<string, object> view)
        {
            // At `view.handCounts`, or under `state`.
            var raw = JsonRead.List(view, "handCounts")
                   ?? JsonRead.List(JsonRead.Obj(view, "state"), "handCounts");
            // Null when neither place holds an array.
            if (raw == null) return null;
            var rows = new List<int>(raw.Count);
            foreach (var item in raw)
            {
                // A number may arrive as long, double or int. A double is truncated, so 3.0
                // becomes 3. Any other entry, such as a string or null, discards the whole list.
                if (item is long l) rows.Add((int)l);
                else if (item is double d) rows.Add((int)d);
                else if (item is int i) rows.Add(i);
                else return null;
            }
            return rows;
        }

        /// <summary>Whether a kick notice removed a watcher rather than a player.</summary>
        public static bool IsSpectatorKick(Dictionary<string, object> kicked)
            => JsonRead.Str(kicked, "reason") == SpectatorKickedReason;

        /// <summary>A room's spectator count, limit and whether a match is running.</summary>
        public readonly struct RoomSpectating
        {
            public readonly int Spectators, Max;
            public readonly bool InMatch, Known;
            /// <summary>Whether <see cref="InMatch"/> came from a field that exists; a client
            /// with no field to read must not infer "no match" from its absence.</summary>
            public readonly bool InMatchKnown;
            /// <summary>
            /// inMatchKnown defaults to true for callers that pass only four arguments.
            /// </summary>
            public RoomSpectating(int spectators, int max, bool inMatch, bool known, bool inMatchKnown = true)
            { Spectators = spectators; Max = max; InMatch = inMatch; Known = known; InMatchKnown = inMatchKnown; }
        }

        public static RoomSpectating Room(Dictionary<string, object> j)
        {
            // Known only when the room carries the fields at all — a missing field is not an
            // empty room.
            bool known = j != null && (j.ContainsKey("maxSpectators") || j.ContainsKey("spectators"));
            // spectators may be an array, which is counted, or a number, taken as the count: two
            // entries give 2, and 3 gives 3.
            int n = 0;
            if (j != null && j.TryGetValue("spectators", out var sv) && sv is List<object> l) n = l.Count;
            else n = JsonRead.Int(j, "spectators", 0);
            // Presence of the fields decides whether the match state is known.
            var status = JsonRead.Str(j, "status");
            // Any one of these signals marks the room as playing.
            bool playing = JsonRead.Bool(j, "inMatch") || JsonRead.Str(j, "matchId") != null
                || JsonRead.Str(j, "activeMatchId") != null
                || status == "inMatch" || status == "playing" || status == "in_match";
            // Known whenever a match field exists, even one saying no match. inMatch false gives
            // playing false with playingKnown true, while a status such as lobby on its own leaves
            // it unknown.
            bool playingKnown = j != null && (j.ContainsKey("inMatch") || j.ContainsKey("matchId")
                || j.ContainsKey("activeMatchId") || status == "inMatch" || status == "playing"
                || status == "in_match");
            // A negative count clamps to 0, and the limit is floored at 1 as in Spectators.
            return new RoomSpectating(Math.Max(0, n),
                Math.Max(1, JsonRead.Int(j, "maxSpectators", DefaultMaxSpectators)), playing, known,
                playingKnown);
        }

        /// <summary>A server instant: unix ms, as a number, or the same instant as a number or
        /// date string.</summary>
        public static long? Millis(Dictionary<string, object> m, string key)
        {
            // A null map, a missing key or a null value all give null, never 0.
            if (m == null || !m.TryGetValue(key, out var v) || v == null) return null;
            switch (v)
            {
                case long l: return l;
                case int i: return i;
                // Fractional milliseconds are truncated.
                case double d: return (long)d;
                case string s:
                    // A string is tried as an integer first, so "12345" gives 12345. Failing that,
                    // it is parsed as a date, read as UTC when it names no offset.
                    if (long.TryParse(s, System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out var ms)) return ms;
                    if (System.DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AssumeUniversal, out var at))
                        return at.ToUnixTimeMilliseconds();
                    // Text that is neither form gives null.
                    return null;
                default: return null;
            }
        }

        /// <summary>
        /// The flat offer block (<c>roomId</c>, <c>code</c>, <c>seatIndex</c>,
        /// <c>expiresAt</c>, <c>serverTime</c>, <c>deepLink</c>). Null where it has no room or
        /// no deadline.
        /// </summary>
        public static SeatOffer Offered(Dictionary<string, object> j)
        {
            var roomId = JsonRead.Str(j, "roomId");
            var expires = Millis(j, "expiresAt");
            // Both roomId and expiresAt are required; with either missing the whole offer is null.
            if (string.IsNullOrEmpty(roomId) || expires == null) return null;
            return new SeatOffer
            {
                RoomId = roomId,
                Code = JsonRead.Str(j, "code"),
                SeatIndex = JsonRead.Int(j, "seatIndex", -1),
                ExpiresAtMs = expires.Value,
                ServerTimeMs = Millis(j, "serverTime"),
                DeepLink = JsonRead.Str(j, "deepLink"),
            };
        }

        /// <summary>
        /// <c>reservations.myOffer</c> off a state response. Null where the object is absent
        /// or has no deadline.
        /// </summary>
        public static SeatOffer MyOffer(Dictionary<string, object> reservations, string roomId,
                                        string code = null)
        {
            // The deadline is read before the null check, so a missing myOffer also gives null
            // here.
            var o = JsonRead.Obj(reservations, "myOffer");
            var local = Millis(o, "expiresAt");
            if (o == null || local == null) return null;
            return new SeatOffer
            {
                RoomId = roomId,                               // not carried inside myOffer
                Code = JsonRead.Str(o, "code") ?? code,        // else the one known at the call site
                SeatIndex = JsonRead.Int(o, "seatIndex", -1),
                ExpiresAtMs = local.Value,
                ServerTimeMs = Millis(reservations, "serverTime")   // the top-level clock first
                             ?? Millis(o, "serverTime"),
            };
        }

        /// <summary>
        /// Whether a reservation-queue row is an invitation: only <c>offered</c> makes it one.
        /// False where the row is not an object at all.
        /// </summary>
        public static bool Offered(object reservationRow)
            => reservationRow is Dictionary<string, object> r && JsonRead.Bool(r, "offered");

        /// <summary>Why an offer died: its room and the <c>reason</c>, <i>expired</i> when
        /// absent.</summary>
        public static (string roomId, string reason) OfferExpired(Dictionary<string, object> j)
            => (JsonRead.Str(j, "roomId"), JsonRead.Str(j, "reason", "expired"));

        /// <summary>
        /// The locale key for a failure on a path that holds a seat offer; anything else reads
        /// <c>online.join_failed</c>.
        /// </summary>
        public static string OfferError(string key) => key switch
        {
            "SEAT_OFFER_NOT_FOUND" or "SEAT_OFFER_EXPIRED" => "seat_offer.err_expired",
            "ROOM_NOT_FOUND" or "NOT_FOUND" => "seat_offer.err_gone",
            "ROOM_PAIRS_UNSUPPORTED" => "online.not_playable",
            "INSUFFICIENT_FUNDS" or "WALLET_INSUFFICIENT_FUNDS" => "seat_offer.err_funds",
            "OFFLINE" or "TIMEOUT" => "social.unreachable",
            _ => "online.join_failed",
        };
    }
}
