/*
 * Sorts a failed server call into kinds a caller can act on, with None as the zero value when
 * there was no failure.
 */
namespace Fenverel.Core.Net
{
    // This is deliberately narrower than HTTP status ranges. HTTP tells you whether the exchange was malformed; this tells you what a product decision can still do with it.
    public enum ApiFailure
    {
        None = 0,
        Offline,        // nothing came back: radio, DNS, no route, or the connection was cut
        Timeout,        // our own deadline, not the platform's
        Validation,     // 400
        Unauthorized,   // 401; the session is gone and (for room calls) the seat is not yours
        Forbidden,      // 403; authenticated, but wrong id, wrong role, or not a member
        NotFound,       // 404, or 410 on an invite; the thing is gone
        Conflict,       // 409; the state has moved on since the caller looked
        RateLimited,    // 429
        Server,         // 5xx
        Malformed,      // 2xx but not the documented shape for that endpoint
        /// <summary>
        /// Numeric values follow declaration order, not status codes, so UpgradeRequired (426)
        /// comes after Server (5xx), and range checks on these numbers do not match HTTP ranges.
        /// </summary>
        UpgradeRequired,// 426
    }
}
