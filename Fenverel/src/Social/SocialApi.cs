/*
 * How this account stands with another player, the reasons a player can be reported for, and
 * SocialApi: the friends, block and report, lobby chat, gift and majlis endpoints, plus the
 * /social, /chat and /majlis sockets. Each call sends one request through Api and hands a failure
 * back unchanged through Res.From; a reply that does not parse becomes Malformed.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using Fenverel.Rooms;
using Fenverel.Shell.Data;
using UnityEngine;

namespace Fenverel.Social
{
    /// <summary>
    /// Where this account stands with another player.</summary>
    public enum Relation { None, Friend, Requested, Incoming }

    public enum ReportReason { Abuse, Cheating, BadProfile, VoiceAbuse, Other }

    /// <summary>The social service: friends, blocks and reports, lobby chat, gifts and majalis.</summary>
    public static class SocialApi
    {
        private const string F = "/friends";
        private const string U = "/users";
        private const string M = "/majalis";

        /// <summary>True while the player is signed in remotely; no socket is opened otherwise.</summary>
        public static bool Available => Session.SignedInRemote;

        /// <summary>A socket on the namespace, not yet connected; null while not Available.</summary>
        public static SocketIo Socket(string ns) =>
            Available ? new SocketIo(ApiConfig.BaseUrl, ns, Auth) : null;

        static async Awaitable<Dictionary<string, object>> Auth() =>
            new Dictionary<string, object> { ["token"] = Tokens.Access ?? "" };

        /// <summary>Any authorised call refreshes a stale access token; /users/me is the cheapest.</summary>
        public static async Awaitable RenewToken() { await Api.Get(U + "/me"); }

        public static string NewIdempotencyKey() => Guid.NewGuid().ToString("N");

        static Res<bool> Done(ApiResult r) => r.Ok ? new Res<bool>(true) : Res<bool>.From(r);

        static Res<T> One<T>(ApiResult r, T value) where T : class =>
            !r.Ok ? Res<T>.From(r) : value == null ? new Res<T>(ApiFailure.Malformed, null) : new Res<T>(value);

        static Dictionary<string, object> Body(string key, object value) =>
            new Dictionary<string, object> { [key] = value };

        /* ---------- friends ---------- */

        public static async Awaitable<Res<List<FriendEntry>>> Friends()
        {
            var r = await Api.Get(F);
            return Hub.HubApi.Rows(r, r.List, SocialJson.Friend);
        }

        /// <summary>Requests sent to me.</summary>
        public static async Awaitable<Res<List<FriendRequestRow>>> Requests()
        {
            var r = await Api.Get(F + "/requests/incoming");
            return Hub.HubApi.Rows(r, r.List, SocialJson.Request);
        }

        /// <summary>Daily gifts from friends waiting to be collected.</summary>
        public static async Awaitable<Res<FriendGifts>> FriendGifts()
        {
            var r = await Api.Get(F + "/gifts");
            if (!r.Ok) return Res<FriendGifts>.From(r);
            return new Res<FriendGifts>(new FriendGifts(JsonRead.Int(r.Map, "count"), JsonRead.Int(r.Map, "coinsEach")));
        }

        /// <summary>Collects every waiting gift; the value is the coins paid out.</summary>
        public static async Awaitable<Res<int>> CollectGifts()
        {
            var r = await Api.Post(F + "/gifts/collect");
            return r.Ok ? new Res<int>(JsonRead.Int(r.Map, "coins")) : Res<int>.From(r);
        }

        public static async Awaitable<Res<bool>> SendDailyGift(string userId) =>
            Done(await Api.Post($"{F}/{userId}/gift"));

        public static async Awaitable<Res<bool>> Nudge(string userId, FriendNudge kind) =>
            Done(await Api.Post($"{F}/{userId}/nudge", Body("kind", kind == FriendNudge.Challenge ? "challenge" : "remind")));

        /// <summary>Invites a friend into a room; INVITE_ALREADY_SENT when one is still open.</summary>
        public static async Awaitable<Res<bool>> Invite(string userId, string roomId) =>
            Done(await Api.Post($"{F}/{userId}/invite", Body("roomId", roomId)));

        public static async Awaitable<Res<bool>> Unfriend(string userId) =>
            Done(await Api.Delete($"{F}/{userId}"));

        /// <summary>Players whose public number or name matches.</summary>
        public static async Awaitable<Res<List<PlayerCard>>> Search(string query)
        {
            var r = await Api.Get(F + "/search", Body("q", query));
            return Hub.HubApi.Rows(r, r.List, SocialJson.Card);
        }

        public static async Awaitable<Res<bool>> RequestByPublicId(string publicId) =>
            Done(await Api.Post(F + "/requests", Body("publicId", publicId?.Replace("#", "").Trim())));

        public static async Awaitable<Res<bool>> RequestByUserId(string userId) =>
            Done(await Api.Post(F + "/requests", Body("userId", userId)));

        public static async Awaitable<Res<bool>> Accept(string userId) =>
            Done(await Api.Post($"{F}/requests/{userId}/accept"));

        public static async Awaitable<Res<bool>> Decline(string userId) =>
            Done(await Api.Post($"{F}/requests/{userId}/decline"));

        /// <summary>Withdraws my own request.</summary>
        public static async Awaitable<Res<bool>> CancelRequest(string userId) =>
            Done(await Api.Delete($"{F}/requests/{userId}"));

        /* ---------- players ---------- */

        public static async Awaitable<Res<PlayerCard>> Card(string userId)
        {
            var r = await Api.Get($"{U}/{userId}/card");
            return One(r, SocialJson.Card(r.Map));
        }

        public static async Awaitable<Res<bool>> Block(string userId) =>
            Done(await Api.Post($"{U}/{userId}/block"));

        public static async Awaitable<Res<bool>> Unblock(string userId) =>
            Done(await Api.Delete($"{U}/{userId}/block"));

        public static async Awaitable<Res<List<BlockedPlayer>>> Blocked()
        {
            var r = await Api.Get(U + "/me/blocked");
            return Hub.HubApi.Rows(r, r.List, SocialJson.Blocked);
        }

        /// <summary>At most one message id names the line being reported.</summary>
        public static async Awaitable<Res<bool>> Report(string userId, string reason, string details,
            string chatMessageId = null, string directMessageId = null, string roomChatMessageId = null)
        {
            var body = Body("reason", reason);
            if (!string.IsNullOrEmpty(details)) body["details"] = details;
            if (chatMessageId != null) body["chatMessageId"] = chatMessageId;
            if (directMessageId != null) body["directMessageId"] = directMessageId;
            if (roomChatMessageId != null) body["roomChatMessageId"] = roomChatMessageId;
            return Done(await Api.Post($"{U}/{userId}/report", body));
        }

        /* ---------- lobby chat ---------- */

        /// <summary>The newest page, or the page just before <paramref name="beforeId"/>.</summary>
        public static async Awaitable<Res<List<ChatMessage>>> ChatPage(string beforeId)
        {
            var q = Body("limit", ChatConfig.PageSize);
            if (beforeId != null) q["before"] = beforeId;
            var r = await Api.Get("/chat/messages", q);
            return One(r, SocialJson.ChatPage(r.Body));
        }

        public static async Awaitable<Res<ChatMessage>> ChatSend(string text)
        {
            var r = await Api.Post("/chat/messages", Body("text", text));
            return One(r, SocialJson.Chat(r.Map));
        }

        /* ---------- gifts ---------- */

        /// <summary>The server's catalogue, which also becomes GiftCatalog.Current.</summary>
        public static async Awaitable<Res<GiftCatalog>> GiftCatalog()
        {
            var r = await Api.Get("/gifts/catalog");
            var c = One(r, MajlisJson.Catalog(r.Body));
            if (c.Ok) Social.GiftCatalog.Current = c.Value;
            return c;
        }

        /// <summary>One paid send; a retry of the same order carries the same key.</summary>
        public static async Awaitable<Res<GiftSendResult>> SendGift(string giftId, int quantity,
            List<string> recipientIds, string majlisId, string matchId, string idempotencyKey)
        {
            var body = new Dictionary<string, object>
            {
                ["giftId"] = giftId, ["quantity"] = quantity, ["recipientIds"] = recipientIds,
                ["idempotencyKey"] = idempotencyKey,
            };
            if (majlisId != null) body["majlisId"] = majlisId;
            if (matchId != null) body["matchId"] = matchId;
            var r = await Api.Post("/gifts/send", body);
            if (!r.Ok) return Res<GiftSendResult>.From(r);
            var sent = MajlisJson.Sent(r.Map);
            // The purse after the gift, as the emote and frame purchases take it.
            WalletStore.Absorb(JsonRead.Long(r.Map, "coins", WalletStore.Coins), JsonRead.Long(r.Map, "gems", WalletStore.Gems));
            sent.VipRequired = JsonRead.Bool(r.Map, "vipRequired");
            return new Res<GiftSendResult>(sent);
        }

        /* ---------- majalis ---------- */

        /// <summary>Majalis whose leave request is still out; joining one waits for it.</summary>
        static readonly HashSet<string> Leaving = new HashSet<string>();

        public static void BeginLeave(string majlisId) => Leaving.Add(majlisId);
        public static void EndLeave(string majlisId) => Leaving.Remove(majlisId);

        public static async Awaitable<Res<MajlisSnapshot>> CreateMajlis(string name, int stageSize)
        {
            var body = Body("name", name);
            body["stageSize"] = stageSize;
            var r = await Api.Post(M, body);
            return One(r, SocialJson.Snapshot(r.Map));
        }

        public static async Awaitable<Res<MajlisSnapshot>> Majlis(string majlisId)
        {
            var r = await Api.Get($"{M}/{majlisId}");
            return One(r, SocialJson.Snapshot(r.Map));
        }

        public static async Awaitable<Res<MajlisSnapshot>> JoinMajlis(string majlisId)
        {
            // A leave still in flight would land after this join and undo it.
            var deadline = Time.realtimeSinceStartup + 5f;
            while (Leaving.Contains(majlisId) && Time.realtimeSinceStartup < deadline)
                await Awaitable.NextFrameAsync();
            var r = await Api.Post($"{M}/{majlisId}/join");
            return One(r, SocialJson.Snapshot(r.Map));
        }

        public static async Awaitable<Res<bool>> LeaveMajlis(string majlisId) =>
            Done(await Api.Delete($"{M}/{majlisId}/leave"));

        /// <summary>The owner closes the room for everyone.</summary>
        public static async Awaitable<Res<bool>> CloseMajlis(string majlisId) =>
            Done(await Api.Delete($"{M}/{majlisId}"));

        public static async Awaitable<Res<List<MajlisLine>>> MajlisMessages(string majlisId)
        {
            var r = await Api.Get($"{M}/{majlisId}/messages");
            return Hub.HubApi.Rows(r, JsonRead.List(r.Map, "items") ?? r.List, SocialJson.Line);
        }

        public static async Awaitable<Res<MajlisLine>> SayInMajlis(string majlisId, string text)
        {
            var r = await Api.Post($"{M}/{majlisId}/messages", Body("body", text));
            return One(r, SocialJson.Line(r.Map));
        }

        public static async Awaitable<Res<bool>> RequestMic(string majlisId, int seatIndex) =>
            Done(await Api.Post($"{M}/{majlisId}/seats/request", Body("seatIndex", seatIndex)));

        /// <summary>Leaves my mic seat; the reply is the room as it now stands.</summary>
        public static async Awaitable<Res<MajlisSnapshot>> StepDown(string majlisId)
        {
            var r = await Api.Post($"{M}/{majlisId}/seats/leave");
            return One(r, SocialJson.Snapshot(r.Map));
        }

        public static async Awaitable<Res<bool>> DecideMic(string majlisId, string requestId, bool approve) =>
            Done(await Api.Post($"{M}/{majlisId}/seats/requests/{requestId}/" + (approve ? "approve" : "decline")));

        /// <summary>A moderator's action on one seat (kick, mute, lock ...).</summary>
        public static async Awaitable<Res<bool>> Moderate(string majlisId, int seatIndex, string action) =>
            Done(await Api.Post($"{M}/{majlisId}/seats/{seatIndex}/{action}"));
    }
}
