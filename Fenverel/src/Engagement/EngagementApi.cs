/*
 * Wraps the engagement endpoints in static calls that all return early when the player is not
 * signed in remotely, so callers need no check of their own. Each reply map is turned into plain
 * objects by hand. Rows that are not maps, or that lack a required field, are skipped instead of
 * failing the whole list. Reads return null or an empty list on failure. The fire-and-forget calls
 * (locale sync, open reports and lobby marks) catch and log their own exceptions. The only shared
 * state is the last locale the server accepted, which is cleared at subsystem registration.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using Fenverel.Shell.Data;
using UnityEngine;

namespace Fenverel.Engagement
{
    /// <summary>Client for the engagement endpoints.</summary>
    public static class EngagementApi
    {
        /// <summary>True while the player is signed in remotely; every call is a no-op otherwise.</summary>
        public static bool Available => Session.SignedInRemote;

        /// <summary>GET /notifications/preferences, or null (not Available, or the request failed).</summary>
        public static async Awaitable<NotificationPrefs> Prefs()
        {
            if (!Available) return null;
            var r = await Api.Get(EngagementConfig.PathPrefs);
            return r.Ok ? ParsePrefs(r.Map) : null;
        }

        /// <summary>PATCH /notifications/preferences with only the changed fields; returns
        /// the merged preferences, or null (not Available, or the request failed).</summary>
        public static async Awaitable<NotificationPrefs> SavePrefs(Dictionary<string, object> patch)
        {
            if (!Available) return null;
            var r = await Api.Patch(EngagementConfig.PathPrefs, patch);
            return r.Ok ? ParsePrefs(r.Map) : null;
        }

        /// <summary>
        /// The last locale the server accepted; null means none yet, so the next SyncLocale always
        /// sends one.
        /// </summary>
        private static string _sentLocale;

        /// <summary>
        /// Re-sync the notification locale when the player switches language (deduped per locale).
        /// </summary>
        public static async void SyncLocale()
        {
            try
            {
                if (!Available) return;
                // Only two locales are ever sent: a right-to-left UI maps to ar, anything else to
                // en.
                var locale = Fenverel.Core.Loc.Loc.IsRtl ? "ar" : "en";
                // The dedupe key is set only after an Ok reply, so a failed PATCH is retried on
                // the next call, while a repeat of an accepted locale costs no request.
                if (_sentLocale == locale) return;
                var r = await Api.Patch(EngagementConfig.PathPrefs, new Dictionary<string, object> { { "locale", locale } });
                if (r.Ok) _sentLocale = locale;
            }
            catch (Exception ex) { Debug.LogWarning("[Engagement] locale: " + ex.Message); }
        }

        // A Unity domain reload keeps statics alive, so reset them to re-sync the locale.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => _sentLocale = null;

        /// <summary>
        /// Builds NotificationPrefs from a reply map with a default for each missing field (quiet
        /// on, 60, 540, locale ar), so a partial reply still gives a complete object; a null map
        /// gives null, which Prefs and SavePrefs pass on.
        /// </summary>
        private static NotificationPrefs ParsePrefs(Dictionary<string, object> m)
        {
            if (m == null) return null;
            var p = new NotificationPrefs
            {
                QuietEnabled = JsonRead.Bool(m, "quietEnabled", true),
                QuietStartMin = JsonRead.Int(m, "quietStartMin", 60),
                QuietEndMin = JsonRead.Int(m, "quietEndMin", 540),
                Locale = JsonRead.Str(m, "locale", "ar"),
            };
            // Categories are optional; entries that are not maps or have no key are dropped, and
            // an entry without enabled counts as enabled.
            var cats = JsonRead.List(m, "categories");
            if (cats != null)
            {
                foreach (var raw in cats)
                {
                    var d = raw as Dictionary<string, object>;
                    var key = d == null ? null : JsonRead.Str(d, "key");
                    if (key == null) continue;
                    p.Categories.Add(new CategoryPref
                    {
                        Key = key,
                        Enabled = JsonRead.Bool(d, "enabled", true),
                        Locked = JsonRead.Bool(d, "locked"),
                    });
                }
            }
            return p;
        }

        /// <summary>
        /// POST /notifications/opened. Prefers the send id; falls back to the notification id.
        /// Fire-and-forget.
        /// </summary>
        public static async void ReportOpened(string sendId, string notificationId)
        {
            try
            {
                // There is nothing to report when both ids are empty.
                if (!Available || (string.IsNullOrEmpty(sendId) && string.IsNullOrEmpty(notificationId))) return;
                var body = new Dictionary<string, object>();
                // Only one id is ever sent: with sendId abc and notificationId x, the body is just
                // sendId abc.
                if (!string.IsNullOrEmpty(sendId)) body["sendId"] = sendId;
                else body["notificationId"] = notificationId;
                await Api.Post(EngagementConfig.PathOpened, body);
            }
            catch (Exception ex) { Debug.LogWarning("[Engagement] opened: " + ex.Message); }
        }

        // ---------- lobby message ----------

        /// <summary>
        /// The in-app messages newer than `since` (null = no filter). Empty when not
        /// Available or the request failed.
        /// </summary>
        public static async Awaitable<List<LobbyMessage>> LobbyMessages(DateTime? since)
        {
            // The list is created first so that every early exit returns an empty, non-null list.
            var list = new List<LobbyMessage>();
            if (!Available) return list;
            Dictionary<string, object> p = null;
            // The timestamp is converted to UTC and formatted with the invariant culture, so the
            // text does not depend on the device's time zone or culture; with no since, no query
            // parameters are passed.
            if (since.HasValue)
                p = new Dictionary<string, object>
                    { { "since", since.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ",
                        System.Globalization.CultureInfo.InvariantCulture) } };
            var r = await Api.Get(EngagementConfig.PathInApp, p);
            // A failed request and a reply without messages both end as an empty list.
            var rows = r.Ok ? JsonRead.List(r.Map, "messages") : null;
            if (rows == null) return list;
            foreach (var raw in rows)
            {
                var d = raw as Dictionary<string, object>;
                var id = d == null ? null : JsonRead.Str(d, "id");
                var body = d == null ? null : JsonRead.Str(d, "body");
                // Id and body are required; the title falls back to empty, while the image, button
                // and deep link may stay null.
                if (id == null || body == null) continue;
                list.Add(new LobbyMessage
                {
                    Id = id,
                    Title = JsonRead.Str(d, "title", ""),
                    Body = body,
                    ImageUrl = JsonRead.Str(d, "imageUrl"),
                    Button = JsonRead.Str(d, "button"),
                    DeepLink = JsonRead.Str(d, "deepLink"),
                });
            }
            return list;
        }
        /// <summary>
        /// Fire-and-forget wrappers; Mark catches and logs its own errors.
        /// </summary>
        public static async void LobbySeen(LobbyMessage m) => await Mark(m, "seen");
        public static async void LobbyClicked(LobbyMessage m) => await Mark(m, "clicked");

        /// <summary>
        /// Posts to PathInApp/{id}/{what}, e.g. id 42 with clicked gives
        /// /engagement/in-app/42/clicked; messages flagged Local are never posted, so the locally
        /// built dev message causes no server call.
        /// </summary>
        private static async Awaitable Mark(LobbyMessage m, string what)
        {
            try
            {
                if (!Available || m == null || m.Local) return;
                await Api.Post(EngagementConfig.PathInApp + "/" + m.Id + "/" + what, null);
            }
            catch (Exception ex) { Debug.LogWarning("[Engagement] lobby " + what + ": " + ex.Message); }
        }

        // ---------- summon ----------

        /// <summary>
        /// The candidate lists for the summon sheet, or null (not Available, or the request failed).
        /// </summary>
        public static async Awaitable<SummonCandidates> Candidates(string roomId)
        {
            if (!Available) return null;
            var r = await Api.Get(EngagementConfig.PathSummonCandidates(roomId));
            if (!r.Ok || r.Map == null) return null;
            var c = new SummonCandidates();
            // Appends valid rows to one of the three lists; a missing list leaves its target
            // empty, and rows without userId are skipped.
            void Fill(List<SummonCandidate> into, List<object> rows)
            {
                if (rows == null) return;
                foreach (var raw in rows)
                {
                    var d = raw as Dictionary<string, object>;
                    if (d == null) continue;
                    var uid = JsonRead.Str(d, "userId");
                    if (uid == null) continue;
                    into.Add(new SummonCandidate
                    {
                        UserId = uid, Name = JsonRead.Str(d, "name", ""),
                        AvatarId = JsonRead.Str(d, "avatarId"),
                        PublicId = JsonRead.Str(d, "publicId"),
                        Online = JsonRead.Bool(d, "online"),
                    });
                }
            }
            Fill(c.Recent, JsonRead.List(r.Map, "recent"));
            Fill(c.Friends, JsonRead.List(r.Map, "friends"));
            Fill(c.Majlis, JsonRead.List(r.Map, "majlis"));
            return c;
        }

        /// <summary>(ok, display name, errorKey). errorKey: the server's key, else OFFLINE | FAILED.</summary>
        public static async Awaitable<(bool ok, string name, string error)> Summon(string roomId, string userId, string publicId)
        {
            if (!Available) return (false, null, "OFFLINE");
            var body = new Dictionary<string, object>();
            // userId wins when both are given; publicId is sent only when userId is null, even if
            // publicId is null too.
            if (userId != null) body["userId"] = userId; else body["publicId"] = publicId;
            var r = await Api.Post(EngagementConfig.PathSummon(roomId), body);
            // OFFLINE is chosen only when the server sent no key and IsNetwork is set, so callers
            // can tell a connection problem from a rejected request.
            if (!r.Ok) return (false, null, r.Key ?? (r.IsNetwork ? "OFFLINE" : "FAILED"));
            // On success the name may still be null if the reply lacks it.
            return (true, JsonRead.Str(r.Map, "name"), null);
        }
    }
}
