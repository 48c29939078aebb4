/*
 * Keeps one process-wide inbox in Items, Unread and Status. Load fills it with parsed server
 * notifications, and Parse drops malformed or unknown-kind entries. Every state change raises
 * Changed, so listeners re-read the shared state instead of receiving data. MarkRead and
 * MarkAllRead both fall back to a full Load when the server reply fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using Fenverel.Shell.Data;
using UnityEngine;

namespace Fenverel.Notifications
{
    public static class NotificationsStore
    {
        public static readonly List<AppNotification> Items = new List<AppNotification>();

        public static InboxStatus Status { get; private set; } = InboxStatus.Idle;
        public static int Unread { get; private set; }
        public static bool HasUnread { get { return Unread > 0; } }
        public const int PageLimit = 30;

        /// <summary>
        /// Raised with no arguments after state changes; handlers are copied to a local first, so
        /// an unsubscribe between the null check and the call cannot null it.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// Allow-list of kinds Parse accepts; any other kind is dropped, so a new server kind stays
        /// hidden until it is added here.
        /// </summary>
        public static readonly HashSet<string> Kinds = new HashSet<string>
        {
            "friendRequest", "friendAccepted", "giftReceived", "friendRemind", "friendChallenge",
            "roomInvite", "roomSeatAvailable", "matchResult", "dailyTaskReady", "seasonEnding",
            "moderation", "system", "tournamentMatch", "tournamentResult", "tournamentInvite",
            "reengage", "vipRenewal", "storeOffer", "promo", "roomReturn", "roomCall",
            "roomSummon", "majlisLive", "majlisGift", "yourTurn", "competitionSoon", "titleEarned",
            "rewardReady", "competitionOpen"
        };

        public static AppNotification Parse(Dictionary<string, object> j)
        {
            if (j == null) return null;
            var id = JsonRead.Str(j, "id");
            var title = JsonRead.Str(j, "titleKey");
            var kind = JsonRead.Str(j, "kind");
            if (id == null || title == null || kind == null) return null;
            if (!Kinds.Contains(kind)) return null;

            DateTime created;
            // A missing or unparsable createdAt rejects the item; RoundtripKind keeps a trailing Z
            // or offset, so ToLocalTime below converts from the right zone.
            if (!DateTime.TryParse(JsonRead.Str(j, "createdAt"), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out created)) return null;

            var args = new List<string>();
            var raw = JsonRead.List(j, "args");
            if (raw != null)
            {
                // Null args become empty strings and numbers use invariant culture, so 3.5 becomes
                // "3.5" on any device locale.
                foreach (var a in raw) args.Add(a == null ? "" : Convert.ToString(a, CultureInfo.InvariantCulture));
            }

            return new AppNotification
            {
                Id = id, Kind = kind, TitleKey = title,
                BodyKey = JsonRead.Str(j, "bodyKey"), Args = args.ToArray(),
                DeepLink = JsonRead.Str(j, "deepLink"), Read = JsonRead.Bool(j, "read"),
                CreatedAt = created.ToLocalTime()
            };
        }

        /// <summary>
        /// Fires Changed only when the count actually differs, so repeated badge refreshes with the
        /// same value cause no redraws.
        /// </summary>
        static void SetUnread(int n)
        {
            if (n == Unread) return;
            Unread = n;
            var h = Changed;
            if (h != null) h();
        }

        public static async Awaitable RefreshBadge()
        {
            if (!Session.SignedInRemote) { SetUnread(0); return; }
            var res = await Api.Get("/notifications/unread-count");
            if (!res.Ok || res.Map == null) return;
            SetUnread(JsonRead.Int(res.Map, "unread"));
        }

        public static async Awaitable Load()
        {
            Status = InboxStatus.Loading;
            var h = Changed;
            if (h != null) h();
            if (!Session.SignedInRemote)
            {
                Status = InboxStatus.Unavailable;
                h = Changed;
                if (h != null) h();
                return;
            }
            var res = await Api.Get("/notifications", new Dictionary<string, object>
            {
                { "limit", PageLimit }, { "offset", 0 }
            });
            if (!res.Ok || res.Map == null)
            {
                Status = InboxStatus.Unavailable;
                h = Changed;
                if (h != null) h();
                return;
            }
            // Items is cleared only after a good response, so a failed reload keeps the old list
            // while Status turns Unavailable.
            Items.Clear();
            var raw = JsonRead.List(res.Map, "notifications");
            if (raw != null)
            {
                foreach (var o in raw)
                {
                    // Non-object entries reach Parse as null and are skipped with rejected ones,
                    // so Items can hold fewer than the server sent.
                    var n = Parse(o as Dictionary<string, object>);
                    if (n != null) Items.Add(n);
                }
            }
            Unread = JsonRead.Int(res.Map, "unread");
            Status = InboxStatus.Ready;
            h = Changed;
            if (h != null) h();
        }

        /// <summary>
        /// Optimistic: the item and count change locally and Changed fires before any network call.
        /// The server's unread count then replaces the local guess, and a failed reply reloads
        /// everything. An already-read item does nothing.
        /// </summary>
        public static async Awaitable MarkRead(AppNotification n)
        {
            if (!n.Read)
            {
                n.Read = true;
                Unread = Math.Max(0, Unread - 1);
                var h = Changed;
                if (h != null) h();
                if (Session.SignedInRemote)
                {
                    Api.Post("/notifications/opened",
                        new Dictionary<string, object> { { "notificationId", n.Id } });
                    var res = await Api.Post("/notifications/read", new Dictionary<string, object>
                    {
                        { "ids", new List<object> { n.Id } }
                    });
                    if (res.Ok && res.Map != null)
                    {
                        SetUnread(JsonRead.Int(res.Map, "unread"));
                    }
                    else
                    {
                        await Load();
                    }
                }
            }
        }

        /// <summary>
        /// Unlike MarkRead, nothing changes locally until the server confirms; a failed reply
        /// reloads the inbox instead. It is skipped when nothing is unread or when signed out.
        /// </summary>
        public static async Awaitable MarkAllRead()
        {
            if (Unread == 0) return;
            if (!Session.SignedInRemote) return;
            var res = await Api.Post("/notifications/read-all");
            if (res.Ok && res.Map != null)
            {
                foreach (var n in Items) n.Read = true;
                Unread = JsonRead.Int(res.Map, "unread");
                var h = Changed;
                if (h != null) h();
                return;
            }
            await Load();
        }

        /// <summary>
        /// Returns to the empty Idle state seen before any Load, then notifies listeners.
        /// </summary>
        public static void Forget()
        {
            Items.Clear();
            Unread = 0;
            Status = InboxStatus.Idle;
            var h = Changed;
            if (h != null) h();
        }

        /// <summary>
        /// Fills the inbox with local sample items without touching the network. With competition, an
        /// extra unread competitionOpen item goes first, so Unread is 3 instead of 2.
        /// </summary>
        public static void DevFixture(bool competition = false)
        {
            Items.Clear();
            if (competition)
            {
                Items.Add(new AppNotification
                {
                    Id = "dev-open", Kind = "competitionOpen",
                    TitleKey = "notifications.competitionOpen.title",
                    BodyKey = "notifications.competitionOpen.body",
                    Args = new[] { Tournaments.FixtureOfficial.CupName }, Read = false,
                    CreatedAt = DateTime.Now,
                    DeepLink = "/tournaments/0b7e5c1e-1203-4c0f-9a11-0000000c0001"
                });
            }
            Add("friendRequest", "notifications.friendRequest.title", null, false, new[] { "نورة" });
            Add("tournamentInvite", "notifications.tournamentInvite.title", null, false,
                new[] { "خالد", "كأس المجلس" });
            Add("giftReceived", "notifications.giftReceived.title", null, true, new[] { "سلمان" });
            Add("matchResult", "notifications.matchResult.win", null, true, new string[0]);
            Add("moderation", "notifications.moderation.muted", "notifications.moderation.body_hours",
                true, new[] { "24" });
            Unread = competition ? 3 : 2;
            Status = InboxStatus.Ready;
        }

        /// <summary>
        /// Ids come from the list size at insert time, so the first sample is dev1 with competition and
        /// dev0 without. Only tournamentInvite gets a deep link.
        /// </summary>
        internal static void Add(string kind, string title, string body, bool read, string[] args)
        {
            Items.Add(new AppNotification
            {
                Id = "dev" + Items.Count, Kind = kind, TitleKey = title, BodyKey = body,
                Args = args, Read = read, CreatedAt = DateTime.Now,
                DeepLink = kind == "tournamentInvite" ? "/tournaments/dev" : null
            });
        }
    }
}
