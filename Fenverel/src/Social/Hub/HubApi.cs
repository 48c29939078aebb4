/*
 * Wraps the friends hub and direct-message endpoints. Each method sends one GET or POST through
 * Api and passes a failed request back unchanged through Res.From. A successful JSON payload is
 * turned into typed results by HubJson or SocialJson. Single-object replies become a Malformed failure
 * when the parser yields null, and list replies go through Rows. The methods share no state and
 * can be awaited in any order.
 */
using System.Collections.Generic;
using System.Threading;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using UnityEngine;

namespace Fenverel.Social.Hub
{
    /// <summary>
    /// مركز الصداقة والـDM: طلبات الخادم وتحويل ردوده إلى نتائج.
    /// </summary>
    public static class HubApi
    {
        private const string PathDm = "/dm";

        /// <summary>القائمة وشارات التبويبات.</summary>
        public static async Awaitable<Res<HubSummary>> Summary()
        {
            var r = await Api.Get("/friends/hub");
            // Because a failed request is returned as is, callers see the original transport or
            // server failure instead of Malformed.
            if (!r.Ok) return Res<HubSummary>.From(r);
            var s = HubJson.Summary(r.Map);
            return s == null ? new Res<HubSummary>(ApiFailure.Malformed, null) : new Res<HubSummary>(s);
        }

        public static async Awaitable<Res<List<FriendRequestRow>>> Outgoing()
        {
            var r = await Api.Get("/friends/requests/outgoing");
            return Rows(r, r.List, SocialJson.Request);
        }

        /// <summary>المحادثات المفتوحة.</summary>
        public static async Awaitable<Res<List<DmThread>>> Threads()
        {
            var r = await Api.Get(PathDm + "/threads");
            return Rows(r, r.List, HubJson.Thread);
        }

        /// <summary>
        /// رسائل محادثة. <paramref name="before"/> للترقيم.
        /// </summary>
        public static async Awaitable<Res<List<DirectMessage>>> Messages(string userId, string before = null)
        {
            // A page holds at most 40 messages. The first call leaves out before, and later calls
            // pass a cursor to get the next page.
            var q = new Dictionary<string, object> { { "limit", 40 } };
            if (before != null) q["before"] = before;
            var r = await Api.Get(PathDm + "/with/" + userId, q);
            // Messages come under an "items" key of an object, while threads and outgoing requests
            // use the list payload directly.
            return Rows(r, JsonRead.List(r.Map, "items"), HubJson.Message);
        }

        public static async Awaitable<Res<DirectMessage>> Send(string userId, string text)
        {
            var r = await Api.Post(PathDm + "/with/" + userId, new Dictionary<string, object> { { "text", text } });
            if (!r.Ok) return Res<DirectMessage>.From(r);
            var m = HubJson.Message(r.Map);
            return m == null ? new Res<DirectMessage>(ApiFailure.Malformed, null) : new Res<DirectMessage>(m);
        }

        public static async Awaitable<Res<int>> MarkRead(string userId)
        {
            var r = await Api.Post(PathDm + "/with/" + userId + "/read");
            // Yields the server's "read" count, with 0 as the fallback when that field is missing.
            return r.Ok ? new Res<int>(JsonRead.Int(r.Map, "read", 0)) : Res<int>.From(r);
        }

        /// <summary>
        /// الصف الفاسد يُسقَط لا تُسقَط القائمة — وحمولة ليست قائمة
        /// تُرفَض ولا تُعامَل قائمة فارغة.
        /// </summary>
        internal static Res<List<T>> Rows<T>(ApiResult r, System.Collections.Generic.List<object> rows, System.Func<object, T> parse)
            where T : class
        {
            if (!r.Ok) return Res<List<T>>.From(r);
            if (rows == null) return new Res<List<T>>(ApiFailure.Malformed, null);
            var list = new List<T>(rows.Count);
            foreach (var o in rows)
            {
                // Example: if there are three rows and the parser returns null for one, the result
                // is a successful two-item list. An empty list is still a success, just with no
                // items.
                var dm = parse(o);
                if (dm != null) list.Add(dm);
            }
            return new Res<List<T>>(list);
        }
    }
}
