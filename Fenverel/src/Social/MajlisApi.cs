/*
 * Thin static wrappers over the shared Api client for voice-room endpoints under M and gift
 * endpoints under G. Each call awaits one HTTP request. A non-Ok result is passed straight back
 * through From, keeping the original failure. Otherwise the body is parsed by SocialJson or
 * MajlisJson, and a null parse becomes ApiFailure.Malformed. Calls that only change state
 * collapse their result to Res<bool> through Done, so callers check success the same way
 * everywhere.
 */
using System.Collections.Generic;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using UnityEngine;

namespace Fenverel.Social
{
    /// <summary>الواجهة البرمجية للمجالس الصوتية والهدايا.</summary>
    public static class MajlisApi
    {
        private const string M = "/majalis";
        private const string G = "/gifts";

        /// <summary>
        /// Success becomes Res&lt;bool&gt;(true), and any failure keeps its original error through
        /// From instead of becoming a plain false.
        /// </summary>
        private static Res<bool> Done(ApiResult r) => r.Ok ? new Res<bool>(true) : Res<bool>.From(r);

        /* ---------- public ---------- */

        public static async Awaitable<Res<List<VoiceRoom>>> Majalis(bool followed)
        {
            // Only the first page of 30 rooms is ever requested, since the offset is fixed at 0.
            var q = new Dictionary<string, object> { ["limit"] = 30, ["offset"] = 0 };
            // The flag is added only when set, so an unfiltered request omits the key entirely.
            if (followed) q["followed"] = "true";
            var r = await Api.Get(M, q);
            if (!r.Ok) return Res<List<VoiceRoom>>.From(r);
            // Accepts either an object holding a "majalis" array or a bare top-level array, trying
            // the object form first.
            var list = (JsonRead.List(r.Map, "majalis") ?? r.List);
            if (list == null) return new Res<List<VoiceRoom>>(ApiFailure.Malformed, null);
            var rooms = new List<VoiceRoom>(list.Count);
            // Entries that SocialJson.Room returns null for are skipped, so the result can be
            // shorter than the response, or empty, and still succeed.
            foreach (var it in list) { var rm = SocialJson.Room(it); if (rm != null) rooms.Add(rm); }
            return new Res<List<VoiceRoom>>(rooms);
        }

        /// <summary>تحديث إعدادات القاعة.</summary>
        public static async Awaitable<Res<bool>> Update(
            string id, string topic = null, string announcement = null,
            bool clearAnnouncement = false, string background = null)
        {
            var body = new Dictionary<string, object>();
            if (topic != null) body["topic"] = topic;
            // The clear flag beats a supplied text: Update(id, announcement: "x",
            // clearAnnouncement: true) sends announcement as an explicit null. Omitting the key
            // instead leaves the announcement unchanged.
            if (clearAnnouncement) body["announcement"] = null;
            else if (announcement != null) body["announcement"] = announcement;
            if (background != null) body["background"] = background;
            return Done(await Api.Patch($"{M}/{id}", body));
        }

        /// <summary>
        /// Passes straight through to SocialApi.Moderate.
        /// </summary>
        public static Awaitable<Res<bool>> Moderate(string id, int seat, string action) =>
            SocialApi.Moderate(id, seat, action);

        /// <summary>دعوة مستخدم لشغل المقعد.</summary>
        public static async Awaitable<Res<bool>> InviteToMic(string id, string userId) =>
            Done(await Api.Post($"{M}/{id}/seats/invite", new Dictionary<string, object> { ["userId"] = userId }));

        /// <summary>قبول دعوة المقعد.</summary>
        public static async Awaitable<Res<bool>> AcceptMicInvite(string id) =>
            Done(await Api.Post($"{M}/{id}/seats/invite/accept", null));

        /// <summary>لائحة الترتيب.</summary>
        public static async Awaitable<Res<List<RankingRow>>> Rankings(string id, bool charm)
        {
            // charm true requests "charm", false requests "contribution".
            var r = await Api.Get($"{M}/{id}/rankings",
                new Dictionary<string, object> { ["type"] = charm ? "charm" : "contribution" });
            if (!r.Ok) return Res<List<RankingRow>>.From(r);
            // Parses the raw Body, not Map, and an empty list still counts as success.
            var list = MajlisJson.Rankings(r.Body);
            return list == null ? new Res<List<RankingRow>>(ApiFailure.Malformed, null) : new Res<List<RankingRow>>(list);
        }

        public static async Awaitable<Res<List<MajlisListener>>> Listeners(string id)
        {
            var r = await Api.Get($"{M}/{id}/listeners", null);
            if (!r.Ok) return Res<List<MajlisListener>>.From(r);
            var list = MajlisJson.Listeners(r.Body);
            return list == null ? new Res<List<MajlisListener>>(ApiFailure.Malformed, null) : new Res<List<MajlisListener>>(list);
        }

        /// <summary>
        /// The same path is used both ways: POST follows and DELETE unfollows.
        /// </summary>
        public static async Awaitable<Res<bool>> Follow(string id, bool follow) => Done(follow
            ? await Api.Post($"{M}/{id}/follow", null)
            : await Api.Delete($"{M}/{id}/follow"));

        /// <summary>جدار الهدايا.</summary>
        public static async Awaitable<Res<GiftWall>> Wall(string userId)
        {
            var r = await Api.Get($"{G}/wall/{userId}", null);
            if (!r.Ok) return Res<GiftWall>.From(r);
            var w = MajlisJson.Wall(r.Map);
            return w == null ? new Res<GiftWall>(ApiFailure.Malformed, null) : new Res<GiftWall>(w);
        }

        public static async Awaitable<Res<List<GiftHistoryRow>>> History(bool sent)
        {
            // direction is "sent" or "received", and at most 30 rows are requested.
            var r = await Api.Get($"{G}/history", new Dictionary<string, object>
            {
                ["direction"] = sent ? "sent" : "received",
                ["limit"] = MajlisConfig.HistoryLimit,
            });
            if (!r.Ok) return Res<List<GiftHistoryRow>>.From(r);
            var list = MajlisJson.History(r.Body);
            return list == null ? new Res<List<GiftHistoryRow>>(ApiFailure.Malformed, null) : new Res<List<GiftHistoryRow>>(list);
        }
    }
}
