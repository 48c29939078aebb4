/*
 * Carries one server reply: its failure kind, HTTP status, parsed body and error key, plus raw
 * text, staleness and fetch time, which only the internal constructor sets. Callers test Ok, read
 * Map or List for the body, and use Message and Names to inspect errors.
 */
using System;
using System.Collections.Generic;

namespace Fenverel.Core.Net
{
    public readonly struct ApiResult
    {
        public readonly ApiFailure Failure;
        public readonly long Status;
        public readonly object Body;
        public readonly string Key;
        public readonly bool Stale;
        public readonly DateTime FetchedAt;
        internal readonly string Text;

        /// <summary>
        /// Replies built here carry no raw text, are never stale and have a default fetch time.
        /// </summary>
        public ApiResult(ApiFailure failure, long status = 0, object body = null, string key = null)
            : this(failure, status, body, key, null, false, default) { }

        internal ApiResult(ApiFailure failure, long status, object body, string key, string text, bool stale, DateTime fetchedAt)
        {
            Failure = failure;
            Status = status;
            Body = body;
            Key = key;
            Text = text;
            Stale = stale;
            FetchedAt = fetchedAt;
        }

        /// <summary>
        /// Success depends only on Failure, never on Status.
        /// </summary>
        public bool Ok => Failure == ApiFailure.None;
        /// <summary>The success body, whatever its shape, for callers that have to cast it themselves.</summary>
        public Dictionary<string, object> Map => Body as Dictionary<string, object>;
        public List<object> List => Body as List<object>;

        /// <summary>Nothing left the machine at all, as opposed to something failing on its way.</summary>
        public bool IsNetwork => Failure == ApiFailure.Offline || Failure == ApiFailure.Timeout;
        /// <summary>Said plainly as there being no connection, rather than the server refusing.</summary>
        public bool NoInternet => Failure == ApiFailure.Offline && Key == "NO_INTERNET";

        public string Message
        {
            get
            {
                // Reads the body's message entry. A string is returned as is, a list is joined
                // (["a", "b"] becomes "a; b"), and anything else goes through ToString. The result
                // is null when the body is not a map or the entry is missing or null.
                var m = Map;
                if (m == null || !m.TryGetValue("message", out var raw) || raw == null) return null;
                if (raw is string s) return s;
                if (raw is List<object> list) return string.Join("; ", list);
                return raw.ToString();
            }
        }

        /// <summary>field-error strings repeat their field name ("email already exists"), so matching the bare code is the only reliable comparison</summary>
        public bool Names(string code)
        {
            // Always false on success. Otherwise it matches the key exactly, or finds the code
            // anywhere in Message, case-sensitively.
            return !Ok && (Key == code || (Message != null && Message.IndexOf(code, StringComparison.Ordinal) >= 0));
        }
    }

}
