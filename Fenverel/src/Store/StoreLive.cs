/*
 * Keeps a local copy of the server's active time-limited store offers and events and the gift
 * generosity in gems, so screens can check them without asking the server again. Refresh fetches
 * both answers, and Read rebuilds each list from raw JSON rows, dropping rows without an id or
 * readable times. OfferFor and HasEvent then check the cached windows against the device clock.
 * Listeners subscribe to Changed to re-read the lists after each completed refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using Fenverel.Shell.Data;
using UnityEngine;

namespace Fenverel.Store
{
    /// <summary>
    /// WHAT: a time-limited store window — an offer (Offers shelf) or an
    /// event (Events panel). Times are epoch-ms so whether it is running is
    /// judged on the device clock without re-asking the server.
    /// </summary>
    public sealed class LiveWindow
    {
        public string Id;
        public string TitleAr;
        /// <summary>
        /// Null marks a blanket offer, which OfferFor uses for any item that has no running offer
        /// of its own.
        /// </summary>
        public string ItemId;
        public string Kind;
        public int DiscountPercent;
        public long StartsAtMillis;
        public long EndsAtMillis;

        /// <summary>
        /// Start is inclusive and end exclusive: with StartsAtMillis 1000 and EndsAtMillis 2000,
        /// now 1999 is running but now 2000 is not.
        /// </summary>
        public bool IsRunning(long now) => now >= StartsAtMillis && now < EndsAtMillis;
    }

    /// <summary>
    /// WHAT: cache of active store offers and events, plus the gift generosity
    /// setting, fetched from the server.
    /// </summary>
    public static class StoreLive
    {
        public static readonly List<LiveWindow> Offers = new List<LiveWindow>();
        public static readonly List<LiveWindow> Events = new List<LiveWindow>();

        public static event Action Changed;

        /// <summary>
        /// Stops a second Refresh from starting while one is in flight, so two refreshes never
        /// rebuild the lists at the same time.
        /// </summary>
        static bool _loading;

        /// <summary>
        /// The gift generosity in gems as last reported by the server. Null until
        /// a readable answer has arrived.
        /// </summary>
        public static int? GenerosityGems { get; private set; }

        /// <summary>
        /// WHAT: fetch the active offers and events and the generosity; notify Changed.
        /// A signed-out client, or one already loading, does nothing.
        /// </summary>
        public static async Awaitable Refresh()
        {
            if (!Session.SignedInRemote || _loading)
            {
                return;
            }

            _loading = true;
            try
            {
                // Both requests are started before either is awaited, so they run at the same time
                // rather than one after the other.
                Awaitable<ApiResult> live = Api.Get("/live-ops/active");
                Awaitable<ApiResult> gifts = Api.Get("/gifts/generosity");
                ApiResult r = await live;
                ApiResult g = await gifts;
                // When this answer fails, the previously cached Offers and Events stay as they
                // were.
                if (r.Ok && r.Map != null)
                {
                    Read(JsonRead.List(r.Map, "offers"), Offers);
                    Read(JsonRead.List(r.Map, "events"), Events);
                }
                // A JSON number may arrive as long or double, so either is accepted and a value of
                // any other type leaves GenerosityGems unchanged.
                if (g.Ok && g.Map != null && g.Map.TryGetValue("generosityGems", out object gems)
                    && (gems is long || gems is double))
                {
                    // Math.Round on a double rounds halves to even: 12.5 becomes 12 and 13.5
                    // becomes 14.
                    GenerosityGems = (int)Math.Round(
                        Convert.ToDouble(gems, CultureInfo.InvariantCulture));
                }
                // Fires after both requests complete, even if neither answer was readable.
                Changed?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[StoreLive] " + e.Message);
            }
            finally
            {
                // Cleared in finally so that a thrown request never leaves later Refresh calls
                // returning early.
                _loading = false;
            }
        }

        static void Read(System.Collections.IList rows, List<LiveWindow> into)
        {
            // Clearing first means a successful answer replaces the whole list, and a missing
            // array leaves it empty.
            into.Clear();
            if (rows == null)
            {
                return;
            }
            foreach (object o in rows)
            {
                Dictionary<string, object> m = JsonRead.Obj(o);
                string id = JsonRead.Str(m, "id");
                long? starts = Ms(JsonRead.Str(m, "startsAt"));
                long? ends = Ms(JsonRead.Str(m, "endsAt"));
                // Rows without an id or with an unparseable start or end are skipped instead of
                // failing the whole list.
                if (id == null || starts == null || ends == null)
                {
                    continue;
                }
                into.Add(new LiveWindow
                {
                    Id = id,
                    TitleAr = JsonRead.Str(m, "titleAr") ?? "",
                    ItemId = JsonRead.Str(m, "itemId"),
                    DiscountPercent = JsonRead.Int(m, "discountPercent", 0),
                    StartsAtMillis = starts.Value,
                    EndsAtMillis = ends.Value,
                    Kind = JsonRead.Str(m, "kind"),
                });
            }
        }

        /// <summary>
        /// AssumeUniversal reads a time with no offset as UTC, and an unparseable or null string
        /// gives null.
        /// </summary>
        static long? Ms(string s) =>
            DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset d)
                ? d.ToUnixTimeMilliseconds()
                : (long?)null;

        static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>
        /// The running offer for this item, else the running blanket (null itemId)
        /// one. Null when no window is open right now.
        /// </summary>
        public static LiveWindow OfferFor(string itemId)
        {
            LiveWindow blanket = null;
            foreach (LiveWindow w in Offers)
            {
                if (!w.IsRunning(Now))
                {
                    continue;
                }
                // An exact item match is returned at once, even when a running blanket offer
                // appears earlier in the list.
                if (w.ItemId == itemId)
                {
                    return w;
                }
                // Only the first running blanket in list order is kept as the fallback.
                if (blanket == null && w.ItemId == null)
                {
                    blanket = w;
                }
            }
            return blanket;
        }

        /// <summary>True when an event of this kind is currently running.</summary>
        public static bool HasEvent(string kind)
        {
            foreach (LiveWindow w in Events)
            {
                if (w.Kind == kind && w.IsRunning(Now))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
