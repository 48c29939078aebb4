/*
 * Sends JSON and multipart requests to the backend through UnityWebRequest and turns each reply
 * into an ApiResult. Every verb goes through Send, which refuses writes while offline. Send then
 * calls SendOnline, which on a 401 renews the session once through RefreshShared and replays the
 * call with the new access token. Raw builds and runs the one request. Get adds a cache path: when
 * offline or when the server is unreachable, a cacheable read is answered from ResponseCache, and
 * a fresh successful body is written back to it. The shared static state is the refresh flag and
 * the UpgradeRequired event, which ResetStatics clears when a new player session starts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Fenverel.Core.App;
using Fenverel.Core.Json;
using Fenverel.Core.Loc;
using UnityEngine;
using UnityEngine.Networking;

namespace Fenverel.Core.Net
{
    /// <summary>HTTPS against <see cref="ApiConfig.BaseUrl"/>, envelope-aware. Nothing here draws;
    /// callers decide how a failure reads. A failed refresh NEVER means "signed out" — only the
    /// server answering 401 to the refresh endpoint does.</summary>
    public static class Api
    {
        /// <summary>A request body sent as-is with its content type — the multipart door.</summary>
        sealed class RawBody
        {
            /// <summary>
            /// Uploads use this timeout in seconds instead of the 12 that Raw gives JSON requests.
            /// </summary>
            public const int TimeoutSeconds = 120;
            public readonly byte[] Bytes;
            public readonly string Type;

            public RawBody(byte[] bytes, string type) { Bytes = bytes; Type = type; }
        }

        /// <summary>Fires when the server answers 426: the client is below the served minimum and
        /// the store page must open.</summary>
        public static event Action<string> UpgradeRequired;

        /// <summary>Drops the one-refresh-at-a-time lock on a new player session: a refresh still
        /// answering for the OLD session must not gate the new one.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            UpgradeRequired = null;
            _refreshRunning = false;
        }

        static Awaitable<bool> _refreshing;

        /// <summary>True only between a refresh POST's start and its finish — the one
        /// "pending" both entry points watch.</summary>
        static bool _refreshRunning;

        /// <summary>The server's error key for a refused upgrade.</summary>
        public const string UpgradeRequiredKey = "UPGRADE_REQUIRED";

        /// <summary>
        /// Raw puts this key on a result when the caller's token cancelled the wait. Send and Get
        /// check for it so that a cancellation is not taken as a lost link or as a reason to serve
        /// the cache.
        /// </summary>
        const string Cancelled = "CANCELLED";

        /// <summary>
        /// This key marks the Timeout result that AfterFailedRefresh returns. It differs from the
        /// null key on the transport timeouts that Raw returns.
        /// </summary>
        public const string RefreshUnansweredKey = "REFRESH_UNANSWERED";

        /// <summary>The answer after a refresh that did not succeed: the refused 401 passes through
        /// only once the session is gone; while a session is still held it reads as "no answer"
        /// (<see cref="Tokens.SignedIn"/>).</summary>
        public static ApiResult AfterFailedRefresh(ApiResult unauthorized, bool stillSignedIn)
        {
            // Example: the refresh POST answers 500 and the tokens are kept, so the caller gets
            // Timeout with status 0 and this key. Once the session is no longer held, the original
            // 401 result is returned unchanged.
            return stillSignedIn ? new ApiResult(ApiFailure.Timeout, 0, null, RefreshUnansweredKey)
                : unauthorized;
        }

        /// <summary>True when the server ANSWERED the refresh POST with 401 — the only code that
        /// ends a session through the lock.</summary>
        public static bool RefreshEndsSession(ApiResult answer) { return answer.Status == 401; }

        /// <summary>True when an answer belongs to the session that asked: a refresh carries the
        /// token it was sent with, and an answer arriving under a different held token is a stale
        /// reply — applied, it would sign out a newer session over an older rejection.</summary>
        public static bool AnswerAppliesTo(string sentRefresh, string heldRefresh)
        {
            // A null or empty sent token never matches, so a refresh sent without a token can
            // never apply.
            return !string.IsNullOrEmpty(sentRefresh) && sentRefresh == heldRefresh;
        }

        /// <summary>One refresh POST at a time: a second caller joins the request already in
        /// flight instead of racing it with the refresh token it saw before.</summary>
        static async Awaitable<bool> RefreshShared(CancellationToken ct)
        {
            // The flag is checked and set with no await between them, so of two callers continuing
            // on the same thread only one sends the POST; the other polls.
            if (_refreshRunning)
                return await WaitForRefresh(ct);
            _refreshRunning = true;
            try
            {
                var sent = Tokens.Refresh;
                // With no refresh token held there is nothing to send, so the answer is false; the
                // finally block still clears the flag.
                if (string.IsNullOrEmpty(sent)) return false;
                var body = new Dictionary<string, object>();
                body["refreshToken"] = sent;
                body["deviceId"] = Tokens.DeviceId;
                // The refresh gets no bearer token and CancellationToken.None, so one caller's
                // cancellation cannot abort a refresh that joined callers are waiting on. Calling
                // Raw directly, not SendOnline, means a 401 here never starts a nested refresh.
                var answer = await Raw("POST", "/auth/refresh", body, null, CancellationToken.None);
                // If the held refresh token changed while the POST was out, the answer belongs to
                // an older session and is dropped. The result then only reports whether a session
                // is still held.
                if (!AnswerAppliesTo(sent, Tokens.Refresh)) return Tokens.SignedIn;
                // Only a 401 clears the tokens. A 5xx, a timeout or a malformed body falls through
                // to the false return below and keeps the session.
                if (RefreshEndsSession(answer))
                {
                    Tokens.Clear();
                    return false;
                }
                var access = JsonRead.Str(answer.Map, "accessToken", null);
                var refresh = JsonRead.Str(answer.Map, "refreshToken", null);
                // Both tokens must be present. A 2xx missing either one counts as a failure and
                // saves nothing, so the held pair is never half replaced.
                if (!answer.Ok || access == null || refresh == null) return false;
                Tokens.Save(access, refresh);
                return true;
            }
            finally { _refreshRunning = false; }
        }

        /// <summary>Waits out the refresh in flight and answers whether a session is still held
        /// after it; a cancelled wait answers false.</summary>
        static async Awaitable<bool> WaitForRefresh(CancellationToken ct)
        {
            // The loop polls once per frame, and the finally in RefreshShared clears the flag
            // however the refresh ends, so the loop always finishes.
            while (_refreshRunning)
            {
                if (ct.IsCancellationRequested) return false;
                await Awaitable.NextFrameAsync(ct);
            }
            // This can be true even when the shared refresh failed, so SendOnline compares access
            // tokens to see whether one really changed.
            return Tokens.SignedIn;
        }

        /// <summary>GET with an optional query string appended.</summary>
        public static async Awaitable<ApiResult> Get(string path, IDictionary<string, object> query = null,
            CancellationToken ct = default)
        {
            // The query is folded into the path before the cache check, so each distinct query
            // string is its own cache key.
            var fullPath = WithQuery(path, query);
            var cacheable = ResponseCache.Cacheable(fullPath);
            // The owner is captured before the request. The write below is skipped if CurrentOwner
            // differs by the time the reply lands, so a reply is never stored under another owner.
            var owner = cacheable ? ResponseCache.CurrentOwner() : null;
            if (Connectivity.IsOffline)
            {
                if (cacheable && TryCached(owner, fullPath, out var onHand))
                    return onHand;
                // When offline with no usable cached copy, the read is refused without sending a
                // request.
                Connectivity.ReportNoAnswer();
                return Connectivity.RefusedResult();
            }
            // The cache generation as it stood before the request is passed to Write along with
            // the body.
            var generation = cacheable ? ResponseCache.Shared.Generation : 0;
            var result = await Send("GET", fullPath, null, ct);
            if (!cacheable) return result;
            if (result.Ok)
            {
                if (result.Text != null && owner == ResponseCache.CurrentOwner())
                    ResponseCache.Shared.Write(owner, fullPath, result.Text, generation);
                return result;
            }
            // Only failures that suggest the server was not reached fall back to the cache:
            // network failures that were not cancelled, and 502, 503 or 504. For example, a 503
            // with a cached entry returns that entry with its FetchedAt, while a 404 or 500 is
            // returned as it came.
            var unreachable = (result.IsNetwork && result.Key != Cancelled)
                || result.Status == 502 || result.Status == 503 || result.Status == 504;
            return unreachable && TryCached(owner, fullPath, out var stale) ? stale : result;
        }

        static bool TryCached(string owner, string pathAndQuery, out ApiResult result)
        {
            // The out value is default on every false path.
            result = default;
            if (!ResponseCache.Shared.TryRead(owner, pathAndQuery, out var entry)) return false;
            object body = null;
            // An empty cached body is served with no parsed map. A body that no longer parses
            // counts as a miss.
            if (!string.IsNullOrEmpty(entry.Body) && !Json.Json.TryParse(entry.Body, out body)) return false;
            // The true flag and the stored FetchedAt mark this result as served from the cache;
            // Raw sets that flag false and stamps DateTime.UtcNow.
            result = new ApiResult(ApiFailure.None, 200, body, null, entry.Body, true, entry.FetchedAt);
            return true;
        }

        public static Awaitable<ApiResult> Post(string path, object body = null, CancellationToken ct = default)
        {
            // Post always sends a JSON body, an empty object when none is given, so Raw sets the
            // JSON content type. Delete sends no body, and Patch and Put send none when given
            // null.
            return Send("POST", path, body ?? new Dictionary<string, object>(), ct);
        }

        public static Awaitable<ApiResult> Patch(string path, object body, CancellationToken ct = default)
        {
            return Send("PATCH", path, body, ct);
        }

        public static Awaitable<ApiResult> Put(string path, object body, CancellationToken ct = default)
        {
            return Send("PUT", path, body, ct);
        }

        public static Awaitable<ApiResult> Delete(string path, CancellationToken ct = default)
        {
            return Send("DELETE", path, null, ct);
        }

        /// <summary>Multipart upload: one file field read from disk, on the 120-second door. The
        /// refresh-once and 426 rules of <see cref="Send"/> apply unchanged.</summary>
        public static async Awaitable<ApiResult> Upload(string path, string field, string filePath,
            string fileName = null, CancellationToken ct = default)
        {
            byte[] bytes;
            // Any read failure becomes Malformed with key FILE_UNREADABLE and status 0, and no
            // request is made. The whole file is held in memory.
            try { bytes = File.ReadAllBytes(filePath); }
            catch (Exception) { return new ApiResult(ApiFailure.Malformed, 0, null, "FILE_UNREADABLE"); }

            var name = string.IsNullOrEmpty(fileName) ? Path.GetFileName(filePath) : fileName;
            var boundary = Multipart.NewBoundary();
            var content = Multipart.Build(boundary, field, name, Multipart.TypeFor(name), bytes);
            // The JSON body is null and the raw body carries the bytes, so Raw takes its raw
            // branch, and a replay after a refresh resends the same bytes.
            return await Send("POST", path, null, ct, new RawBody(content, Multipart.ContentType(boundary)));
        }

        /// <summary>Appends <paramref name="query"/> as an escaped query string (null values
        /// skipped) — shared by the JSON and raw doors so they end up at the same URL.</summary>
        public static string WithQuery(string path, IDictionary<string, object> query)
        {
            if (query == null || query.Count == 0) return path;
            var sb = new StringBuilder(path);
            // A path that already has a query gets '&' separators. Example: "/items?page=2" with
            // q=cats and x=null gives "/items?page=2&q=cats". Invariant culture keeps 1.5 as "1.5"
            // in every locale.
            var first = !path.Contains("?");
            foreach (var pair in query)
            {
                if (pair.Value == null) continue;
                sb.Append(first ? '?' : '&');
                // The flag flips only after a pair is written, so a leading null entry does not
                // use up the '?'.
                first = false;
                sb.Append(UnityWebRequest.EscapeURL(pair.Key)).Append('=')
                  .Append(UnityWebRequest.EscapeURL(Convert.ToString(pair.Value, CultureInfo.InvariantCulture)));
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------------ transport

        static async Awaitable<ApiResult> Send(string method, string path, object body, CancellationToken ct,
            RawBody raw = null)
        {
            // A write refused while offline never travels: it costs no request.
            if (method != "GET" && Connectivity.IsOffline)
            {
                // The refusal is recorded and returned without a request.
                Connectivity.NoteRefused();
                return Connectivity.RefusedResult();
            }
            var result = await SendOnline(method, path, body, ct, raw);
            // A transport failure the sender did not cancel proves the link is gone. GETs are
            // exempt: the app still passively reads while offline, and a reading that died is no proof.
            if (method != "GET" && result.Failure == ApiFailure.Offline && result.Key != Cancelled)
                Connectivity.NoteRefused();
            return result;
        }

        static async Awaitable<ApiResult> SendOnline(string method, string path, object body,
            CancellationToken ct, RawBody raw)
        {
            // The access token is captured before the first attempt so that later checks can tell
            // whether another caller replaced it while this request was out.
            var id = Tokens.Access;
            var first = await Raw(method, path, body, id, ct, raw);
            // The first result is returned unless it is a 401 on a normal endpoint with a session
            // still held. Only then can a refresh help.
            if (first.Status != 401 || path == "/auth/refresh" || !Tokens.SignedIn) return first;
            // A newer refresh already answered for this session: its access token goes to the
            // replay instead of a refresh waited out for no outcome.
            if (Tokens.Access != id) return await Raw(method, path, body, Tokens.Access, ct, raw);
            var refreshed = await RefreshShared(ct);
            // If the refresh failed, or ended true with the access token unchanged, replaying
            // would only repeat the 401. The replay below happens at most once, and a 401 on it is
            // returned as it came.
            if (!refreshed || Tokens.Access == id) return AfterFailedRefresh(first, Tokens.SignedIn);
            return await Raw(method, path, body, Tokens.Access, ct, raw);
        }

        /// <param name="raw">When set, this carries the bytes as-is — the multipart door.</param>
        static async Awaitable<ApiResult> Raw(string method, string path, object body, string token,
            CancellationToken ct, RawBody raw = null)
        {
            // The using block disposes the request on every return, including the cancellation
            // return.
            using (var request = new UnityWebRequest(ApiConfig.BaseUrl + path, method))
            {
                request.downloadHandler = new DownloadHandlerBuffer();
                if (raw != null)
                {
                    request.uploadHandler = new UploadHandlerRaw(raw.Bytes);
                    request.SetRequestHeader("Content-Type", raw.Type);
                }
                else if (body != null)
                {
                    request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(Json.Json.Write(body)));
                    request.SetRequestHeader("Content-Type", "application/json");
                }
                request.SetRequestHeader("Accept", "application/json");
                // The language header follows only the layout direction.
                request.SetRequestHeader("Accept-Language", Loc.Loc.IsRtl ? "ar" : "en");
                // Platform and build ride as headers rather than in the query string, together with
                // the live-seat preference and the bearer token when one is held.
                var platform = FenverelVersion.Platform;
                if (platform != null)
                {
                    request.SetRequestHeader("X-App-Platform", platform);
                    request.SetRequestHeader("X-App-Build", BuildHeader);
                }
                request.SetRequestHeader("X-Live-Seat", "ask");
                if (!string.IsNullOrEmpty(token))
                    request.SetRequestHeader("Authorization", "Bearer " + token);
                // JSON requests time out after 12 seconds; uploads get the longer RawBody timeout.
                request.timeout = raw != null ? RawBody.TimeoutSeconds : 12;
                // A certificate handler is attached only when one is supplied; otherwise the
                // standard TLS validation applies.
                var certificates = HttpBypass.HandlerFor(Connectivity.ClockNow);
                if (certificates != null) request.certificateHandler = certificates;

                try
                {
                    var operation = request.SendWebRequest();
                    // The operation is polled once per frame. On cancellation the request is
                    // aborted and reported as Offline with the CANCELLED key.
                    while (!operation.isDone)
                    {
                        if (ct.IsCancellationRequested)
                        {
                            request.Abort();
                            return new ApiResult(ApiFailure.Offline, 0, null, Cancelled);
                        }
                        // No token is passed here, so only the check at the top of the loop reacts
                        // to cancellation.
                        await Awaitable.NextFrameAsync();
                    }
                }
                catch (Exception)
                {
                    // An exception while sending counts as no answer and is reported like a lost
                    // link.
                    Connectivity.ReportNoAnswer();
                    return new ApiResult(ApiFailure.Offline);
                }

                var status = request.responseCode;
                var text = request.downloadHandler != null ? request.downloadHandler.text : null;

                // Status 0 is treated as no answer even when the result is not a ConnectionError.
                if (request.result == UnityWebRequest.Result.ConnectionError || status == 0)
                {
                    if (certificates != null && IsCertificateError(request.error))
                        HttpBypass.CertificateRefused(request.error);
                    // Timeout or Offline is chosen only by whether the error text contains "timed
                    // out".
                    var timedOut = request.error != null && request.error.IndexOf("timed out",
                        StringComparison.OrdinalIgnoreCase) >= 0;
                    Connectivity.ReportNoAnswer();
                    return new ApiResult(timedOut ? ApiFailure.Timeout : ApiFailure.Offline);
                }
                // Any reply that carries a status counts as an answer, errors included.
                Connectivity.ReportAnswer();

                object parsed = null;
                // If the body does not parse, an error status keeps its status-based failure with
                // no key or map, and any other status becomes Malformed. For example, 200 with
                // HTML gives Malformed, and 500 with HTML gives Server.
                if (!string.IsNullOrEmpty(text) && !Json.Json.TryParse(text, out parsed))
                    return new ApiResult(status >= 400 ? FailureFor(status) : ApiFailure.Malformed, status);

                // Success keeps the raw text as well, which Get needs in order to cache it.
                if (status >= 200 && status < 300)
                    return new ApiResult(ApiFailure.None, status, parsed, null, text, false, DateTime.UtcNow);

                // The error key comes from the body's "key" field when the body is a JSON object.
                var key = JsonRead.Str(parsed as Dictionary<string, object>, "key");
                if (status == 426)
                {
                    // The event fires on every 426 from any request, the refresh POST included,
                    // before the result returns.
                    var details = JsonRead.Obj(parsed as Dictionary<string, object>, "details");
                    UpgradeRequired?.Invoke(JsonRead.Str(details, "storeUrl"));
                }
                return new ApiResult(FailureFor(status), status, parsed, key);
            }
        }

        /// <summary>True for the UnityWebRequest error text that names a certificate or SSL
        /// refusal.</summary>
        static bool IsCertificateError(string error)
        {
            return error != null && (error.IndexOf("certificate", StringComparison.OrdinalIgnoreCase) >= 0
                || error.IndexOf("SSL", StringComparison.Ordinal) >= 0);
        }

        /// <summary>The pinned build number in its <c>X-App-Build</c> shape (see
        /// <see cref="FenverelVersion.Reported"/>).</summary>
        static string BuildHeader
        {
            // Invariant culture keeps the header's digits the same in every locale.
            get { return FenverelVersion.Reported.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Any status not listed, such as 3xx, 405 or 500, maps to Server.
        /// </summary>
        static ApiFailure FailureFor(long status)
        {
            switch (status)
            {
                case 400: case 422: return ApiFailure.Validation;
                case 401: return ApiFailure.Unauthorized;
                case 403: return ApiFailure.Forbidden;
                case 404: case 410: return ApiFailure.NotFound;
                case 409: return ApiFailure.Conflict;
                case 429: return ApiFailure.RateLimited;
                case 426: return ApiFailure.UpgradeRequired;
                default:  return ApiFailure.Server;
            }
        }
    }
}
