/*
 * Turns a failed REST call into a localisation key for a short message, sorts a refused room open
 * into one of five outcomes, and decides whether a renew should retry and how long to wait. For
 * checks the server's machine key first and the failure class second, so a known key always wins
 * over the transport category. The other helpers are pure static functions. Their only shared
 * state is the read-only key table, so they can be called in any order.
 */
using System.Collections.Generic;
using Fenverel.Core.Json;
using Fenverel.Core.Net;

namespace Fenverel.Social
{
    /// <summary>
    /// MAJLIS2 — reasons for a REST refusal, translated once for the whole surface.
    /// Short calm notes, never a stack trace; an unknown code falls back to the
    /// generic note rather than showing the raw token.
    /// </summary>
    public static class MajlisErrors
    {
        /// <summary>
        /// Both constants are localisation keys, not displayed text; Generic is also For's default
        /// fallback.
        /// </summary>
        public const string Generic = "social.failed";
        public const string Unreachable = "social.unreachable";

        /// <summary>
        /// Maps a server machine key to a localisation key. Several keys share one message: the two
        /// seat-taken keys share one, and the moderator refusal reuses the owner note. Lookups use
        /// the default case-sensitive comparer, so a key in other casing falls through to the
        /// failure-class checks.
        /// </summary>
        static readonly Dictionary<string, string> ByKey = new Dictionary<string, string>
        {
            { "MAJLIS_CLOSED", "majlis2.errors.closed" },
            { "MAJLIS_FULL", "majlis2.errors.full" },
            { "MAJLIS_NOT_FOUND", "majlis2.errors.not_found" },
            { "MAJLIS_NOT_MEMBER", "majlis2.errors.not_member" },
            { "MAJLIS_NOT_OWNER", "majlis2.errors.not_owner" },
            { "MAJLIS_NOT_MODERATOR", "majlis2.errors.not_owner" },
            { "MAJLIS_MUTED", "majlis2.errors.muted" },
            { "MAJLIS_STAGE_FULL", "majlis2.errors.stage_full" },
            { "MAJLIS_SEAT_TAKEN", "majlis2.errors.seat_taken" },
            { "MAJLIS_SEAT_OCCUPIED", "majlis2.errors.seat_taken" },
            { "MAJLIS_SEAT_LOCKED", "majlis2.seat.locked_toast" },
            { "MAJLIS_SEAT_EMPTY", "majlis2.errors.seat_empty" },
            { "MAJLIS_ALREADY_ON_STAGE", "majlis2.seat.already" },
            { "MAJLIS_MIC_REQUEST_NOT_FOUND", "majlis2.errors.request_gone" },
            { "MAJLIS_MIC_QUEUE_FULL", "majlis2.errors.queue_full" },
            { "MAJLIS_INVITE_NOT_FOUND", "majlis2.errors.invite_gone" },
            { "MAJLIS_CANNOT_MODERATE_HOST", "majlis2.errors.host_protected" },
            { "MAJLIS_CANNOT_MODERATE_MODERATOR", "majlis2.errors.moderator_protected" },
            { "GIFT_RECIPIENT_ABSENT", "majlis2.errors.recipient_absent" },
            { "GIFT_NOT_FOUND", "majlis2.errors.gift_gone" },
            { "GIFT_SELF", "majlis2.errors.gift_self" },
            { "BLOCKED", "majlis2.errors.blocked" },
            { "WALLET_INSUFFICIENT_FUNDS", "majlis2.errors.no_gems" },
            { "FEATURE_DISABLED", "majlis2.errors.feature_disabled" },
            { "RATE_LIMITED", "majlis2.errors.throttled" },
        };

        /// <summary>The machine reasons the surface understands — drift guard.</summary>
        public static IEnumerable<string> AllKeys
        {
            get
            {
                // Yields every table value, then the keys For returns without the table, so a
                // catalogue check covers all of For's outputs except a caller-supplied fallback. A
                // key can appear more than once, so treat the result as a set.
                foreach (var kv in ByKey) yield return kv.Value;
                yield return Generic;
                yield return Unreachable;
                yield return "majlis2.errors.throttled";
                // The 404 a stale room/user reference gets, said plainly.
                yield return "majlis2.errors.not_found";
            }
        }

        public static string For(ApiFailure failure, string key,
                                 string fallback = Generic,
                                 bool notFoundIsMajlis = false)
        {
            // Success yields null, meaning there is no message to show.
            if (failure == ApiFailure.None) return null;
            // A recognised machine key decides first: a RateLimited failure carrying MAJLIS_FULL
            // reads as full, not throttled.
            if (!string.IsNullOrEmpty(key) && ByKey.TryGetValue(key, out var tr)) return tr;
            // Legacy 429 (no machine key) = the API's floor or op throttle.
            if (failure == ApiFailure.RateLimited) return "majlis2.errors.throttled";
            // Offline and Timeout both read as unreachable; a Server failure does not and falls
            // through to the fallback.
            if (failure == ApiFailure.Offline || failure == ApiFailure.Timeout)
                return Unreachable;
            // A bare 404 reads as not found only when the caller says the call targets a room or
            // user. NotFound with notFoundIsMajlis false returns the fallback.
            if (failure == ApiFailure.NotFound && notFoundIsMajlis)
                return "majlis2.errors.not_found";
            // A null fallback still yields Generic, so a real failure never returns null.
            return fallback ?? Generic;
        }

        public static string For<T>(Res<T> r, string fallback = Generic)
        {
            // This overload always passes false, so a bare 404 here never reads as a room miss.
            return For(r.Failure, r.Key, fallback, false);
        }

        public enum Entry { Unreachable, Closed, Full, NotFound, Refused }

        /// <summary>
        /// The distinct card/entry copy for a refused open. Closed
        /// and full are DIFFERENT states with different calm copy; an unreachable
        /// server is not a refused room.
        /// </summary>
        public static Entry EntryFailure(ApiFailure failure, string key)
        {
            // Room keys are checked before the failure class, so a closed or full room is told
            // apart whatever status it arrived with. After that, a NotFound class wins over
            // Server.
            if (key == "MAJLIS_CLOSED") return Entry.Closed;
            if (key == "MAJLIS_FULL") return Entry.Full;
            if (key == "MAJLIS_NOT_FOUND" || failure == ApiFailure.NotFound)
                return Entry.NotFound;
            if (failure == ApiFailure.Offline || failure == ApiFailure.Timeout
                || failure == ApiFailure.Server)
                return Entry.Unreachable;
            // Everything else with no room key, such as Forbidden, Conflict, RateLimited or
            // Generic, is a plain refusal.
            return Entry.Refused;
        }

        /// <summary>
        /// Did the roster confirm I was removed? An absence inside the
        /// first-frame window is NOT evidence. Pure so a Play-mode test can drive
        /// it; the host's timeout decides WHEN it applies.
        /// </summary>
        public static bool RemovedFrom(List<object> seats, string myUserId)
        {
            // A missing roster, an empty roster or no user id proves nothing, so each returns
            // false; only a non-empty roster that lacks my id counts as removal. Example: seats
            // with userIds a and b and myUserId c returns true.
            if (seats == null || seats.Count == 0 || string.IsNullOrEmpty(myUserId))
                return false;
            foreach (var raw in seats)
            {
                if (JsonRead.Str(raw as Dictionary<string, object>, "userId") == myUserId)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Failures a renew must NOT retry. A flaky link retries at a
        /// visible cadence (the host owns the backoff); a definitive refusal
        /// surfaces once and stops, so a denied sender cannot spin against the
        /// throttle.
        /// </summary>
        public static bool IsDefinitive(ApiFailure failure)
        {
            // None also returns true, so a success ends the retry loop as well. Any member not
            // listed, including Offline, Timeout and Server, is retried.
            switch (failure)
            {
                case ApiFailure.None:        // success
                case ApiFailure.Unauthorized:
                case ApiFailure.Forbidden:
                case ApiFailure.NotFound:
                case ApiFailure.Conflict:
                case ApiFailure.Validation:
                case ApiFailure.RateLimited: // the API says how long — the host waits
                    return true;
                default:                     // Offline, Timeout, Server
                    return false;
            }
        }

        /// <summary>The renew cadence: 5s, then up to 1 minute between attempts.</summary>
        public static float RenewBackoff(int attempt)
        {
            // Attempt 0 or below is treated like the first. Example: attempts 1, 2, 3 and 7 wait
            // 5, 15, 60 and 60 seconds.
            if (attempt <= 1) return 5f;
            if (attempt == 2) return 15f;
            return 60f;
        }

        /// <summary>
        /// Read a reconcile-page entry (request or invite). THE
        /// request entry has NO outer `request` object: {id, status, userId,
        /// player}, where `player.userId` is the TARGET for an invite and the
        /// REQUESTER for a request — so userId is taken from the top level FIRST
        /// (a naive `player`-only read would make an invite look declined and be
        /// dropped). JSON decodes an id as double; JsonRead hands it back as a
        /// string.
        /// </summary>
        public static bool TryDecision(object raw, out string requestId,
                                       out string userId, out bool approved)
        {
            var entry = raw as Dictionary<string, object>;
            requestId = JsonRead.Str(entry, "id");
            // The top-level userId wins; the nested player object is read only when that is
            // absent.
            userId = JsonRead.Str(entry, "userId")
                     ?? JsonRead.Str((Dictionary<string, object>)JsonRead.Obj(entry, "player"), "userId");
            var status = JsonRead.Str(entry, "status");
            approved = status == "approved";
            // Only an entry with an id and a status of approved or declined counts as a decision.
            // Example: {id: q7, status: approved, userId: u1} gives requestId q7, userId u1 and
            // approved true, and returns true. A pending entry returns false with approved false.
            return requestId != null && (status == "approved" || status == "declined");
        }
    }
}
