/*
 * Keeps one process-wide subscription status, tagged with the account it was read for, and fetches
 * the plans and that status from the backend. Load reads the plan list and then the status, and
 * Refresh re-reads the status after dropping any status that belongs to another account or to
 * nobody. Buy goes through the store and then Refresh, or through a demo endpoint when no store is
 * enabled. Every write goes through Set, which stamps the current account and raises Changed, and
 * Mine hides the stored status whenever that stamp no longer matches the signed-in account.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using Fenverel.Shell.Data;
using UnityEngine;

namespace Fenverel.Store
{
    /// <summary>
    /// The truth about the signed-in device, read from
    /// the backend (ADR-063/065): the one the server filters with, the one
    /// the paywall counts.
    ///
    /// Whatever the two tiles say locally is not used here for anything —
    /// a device might as well decide on its own (ADR-057).
    /// </summary>
    public static class SubscriptionService
    {
        /// <summary>An answer from the backend can arrive ~2s after a
        /// purchase; a re-render must not wait for it.</summary>
        public static event Action Changed;

        /// <summary>
        /// Whose the status is. The same memory that judges a pack
        /// (ADR-078) follows an account: one email's renewal never
        /// answers for the next one on the device.
        /// </summary>
        static string _owner;
        /// <summary>
        /// Starts as None rather than null, and every write in this class stores a non-null value,
        /// so a null from Mine only ever means the owner check failed.
        /// </summary>
        static SubscriptionStatus _mine = SubscriptionStatus.None;

        /// <summary>Null while it is not the present account's — it is
        /// asked again then, and nothing is answered meanwhile (ADR-021).</summary>
        public static SubscriptionStatus Mine =>
            _owner != null && _owner == Who ? _mine : null;

        /// <summary>The plans, kept beside the status: the All-levels
        /// modal is sync and must offer them before the round trip
        /// returns; a price the backend changed then waits for the next
        /// answer (ADR-068).</summary>
        public static SubscriptionCatalog Cached { get; private set; }

        /// <summary>Null while nothing is signed in: a subscription lives
        /// on the account (ADR-063), and the gifts do not answer on a
        /// device (ADR-040 — they are a tired player's, not a level's).</summary>
        static string Who => Session.SignedInRemote ? Session.UserId : null;

        /// <summary>
        /// Stamps the owner with whoever is signed in when Set runs, not when the request was sent,
        /// and raises Changed on every call even if the status is unchanged.
        /// </summary>
        static void Set(SubscriptionStatus s)
        {
            _owner = Who;
            _mine = s;
            Changed?.Invoke();
        }

        /// <summary>
        /// The plans and the word, together: the All-levels modal's
        /// screen cannot be drawn without either (ADR-065) — and nothing
        /// here is held: the signed-out answer is not to be remembered
        /// after signing in.
        /// </summary>
        public static async Awaitable<(SubscriptionsLoad load,
            SubscriptionCatalog catalog)> Load()
        {
            // Returns before touching Cached or the status, so nothing read while signed out is
            // kept.
            if (!Session.SignedInRemote)
                return (SubscriptionsLoad.SignedOut, null);
            // Plans are fetched first because the screen cannot be drawn without them; any failure
            // leaves them Unreachable.
            var cat = await Api.Get("/subscriptions/plans");
            if (!cat.Ok || cat.Map == null)
                return (SubscriptionsLoad.Unreachable, null);
            // A failed status read does not fail the load: the plans still come back as Ready and
            // the previous status stays.
            var me = await Api.Get("/subscriptions/me");
            if (me.Ok && me.Map != null) Set(Status(me.Map));
            // Cached is replaced only after a successful plans read, so a failed Load leaves the
            // older catalog in place.
            Cached = Catalog(cat.Map);
            return (SubscriptionsLoad.Ready, Cached);
        }

        public static async Awaitable Refresh()
        {
            // Captures the account before the await so the reply can be matched against it
            // afterwards.
            var asked = Who;
            // When the stored status belongs to another account or to nobody, it is cleared and
            // Changed fires at once, so listeners stop showing the old account's status before the
            // network answers.
            if (_owner != asked) { _owner = null; _mine = SubscriptionStatus.None;
                Changed?.Invoke(); }
            // When signed out, the clear above is all that happens and no request is sent.
            if (asked == null) return;
            var r = await Api.Get("/subscriptions/me");
            // If the account changed while the request was in flight, the reply is dropped rather
            // than stored under the new account.
            if (Who != asked) return;
            // A failed read keeps whatever status is stored; only a successful reply replaces it.
            if (r.Ok && r.Map != null) Set(Status(r.Map));
        }

        /// <summary>
        /// The player's word (ADR-058): their store confirms, and the
        /// server's singular row renews. A button like onboarding's — it
        /// re-sends if it must, and a word after seconds is one more
        /// slow guess.
        /// </summary>
        public static async Awaitable<(SubscribeOutcome, SubscriptionStatus)>
            Buy(SubscriptionPlan plan)
        {
            // With no store enabled, or when the server says demoPurchases, the demo endpoint is
            // used instead, and its outcome is returned unchanged.
            if (!Iap.Enabled || StoreConfig.DemoPurchases) return await BuyDemo(plan.Id);
            var r = await Iap.Buy(IapProducts.ForPlan(plan.Period));
            switch (r.Outcome)
            {
                case IapOutcome.Granted:
                    // The backend is asked first, so a status it already holds (with its real
                    // expiry) wins over the local guess below.
                    await Refresh();       // the word, as this screen believes it
                    var mine = Mine;
                    // A missing or inactive answer is overridden, because the store reported a
                    // grant on this device; the period falls back to the plan's, and ExpiresAt
                    // stays null if the grant carried none.
                    if (mine == null || !mine.Active)
                    {
                        // The answer about it came back empty or older:
                        // this device watched the grant, so it says it.
                        mine = new SubscriptionStatus {
                            Active = true,
                            Period = r.Grant != null ? r.Grant.Period : plan.Period,
                            ExpiresAt = r.Grant?.ExpiresAt,
                        };
                        Set(mine);
                    }
                    return (SubscribeOutcome.Done, mine);
                case IapOutcome.Cancelled:
                    return (SubscribeOutcome.Cancelled, null);
                case IapOutcome.Pending:
                    return (SubscribeOutcome.Pending, null);
                case IapOutcome.Offline:
                    return (SubscribeOutcome.Offline, null);
                case IapOutcome.Unreachable:
                    return (SubscribeOutcome.Unreachable, null);
                case IapOutcome.OtherAccount:
                    return (SubscribeOutcome.OtherAccount, null);
                // Any store outcome not listed above, including a new one, is reported as Failed.
                default:
                    return (SubscribeOutcome.Failed, null);
            }
        }

        /// <summary>
        /// Asks the store to give back the account's purchases, then reads
        /// the status again. Only while signed in and with a store present.
        /// </summary>
        public static async Awaitable<bool> Restore()
        {
            // Returns false without asking the store when there is no store or no signed-in
            // account.
            if (!Iap.Enabled || !Session.SignedInRemote) return false;
            var through = await Iap.Store.Restore();
            // Refresh runs whatever the store returned, and the method reports the store's result,
            // not whether the status changed.
            await Refresh();       // it gave something back
            return through;
        }

        /// <summary>
        /// Buying's reach (ADR-055's dry branch): a world with no store
        /// to confirm in still lets the plans be chosen — the choice is
        /// recorded narrow until the ADR-082 bill exists to pay for a row
        /// that renews anything (ADR-062 set the rule, for gifts).
        /// </summary>
        static async Awaitable<(SubscribeOutcome, SubscriptionStatus)>
            BuyDemo(string planId)
        {
            var r = await Api.Post($"/subscriptions/{planId}/demo-purchase");
            if (r.Ok && r.Map != null)
            {
                var mine = Status(r.Map);
                Set(mine);
                return (SubscribeOutcome.Done, mine);
            }
            // 503 is the whole store off (ADR-055/069): sorry and return —
            // 'failed' says a receipt went wrong, which it did not.
            if (r.Status == 503) return (SubscribeOutcome.Disabled, null);
            return (r.IsNetwork ? SubscribeOutcome.Offline : SubscribeOutcome.Failed,
                null);
        }

        internal static SubscriptionStatus Status(Dictionary<string, object> j)
        {
            // A missing or unreadable active flag counts as inactive.
            bool active = JsonRead.Bool(j, "active", false);
            var now = Date(j, "serverNow");
            return new SubscriptionStatus {
                Active = active,
                Period = Period(JsonRead.Str(j, "period", null)),
                ExpiresAt = Date(j, "expiresAt"),
                LastExpiredAt = active ? null : Date(j, "lastExpiredAt"),
                // Tristate: absent / true / false mean different things
                // (ADR-074) and a failed read is not 'no'. Duck-typed: a
                // JSON boolean is a C# bool, and there is no other bool.
                AutoRenew = j != null && j.TryGetValue("autoRenew", out var flag)
                    && flag is bool yes ? yes : (bool?)null,
                Sandbox = active && JsonRead.Bool(j, "sandbox", false),
                ClockSkew = now.HasValue
                    ? now.Value - DateTime.Now
                    : TimeSpan.Zero,
            };
        }

        static DateTime? Date(Dictionary<string, object> m, string key)
        {
            // Parsing uses the invariant culture with RoundtripKind, so an explicit offset or Z is
            // honoured; ToLocalTime then treats a string with no offset as UTC. Absent or
            // unparsable text yields null.
            var raw = JsonRead.Str(m, key);
            return raw != null
                && DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind, out var d)
                    ? d.ToLocalTime()
                    : null;
        }

        /// <summary>Strict: an unknown string is not "monthly" (ADR-022 —
        /// the client echoes the server's word, it does not translate it).</summary>
        static SubscriptionPeriod? Period(string raw) => raw switch {
            "week" => SubscriptionPeriod.Week,
            "month" => SubscriptionPeriod.Month,
            "year" => SubscriptionPeriod.Year,
            _ => null,
        };

        static SubscriptionCatalog Catalog(Dictionary<string, object> j)
        {
            var list = new SubscriptionCatalog {
                DemoPurchases = JsonRead.Bool(j, "demoPurchases", false),
            };
            // A plan is valid as the whole thing or not at all: the modal
            // must never offer a period without the duration and price it
            // charges and lengthens by (ADR-022/068) — half a plan is a
            // lie told politely.
            var plans = JsonRead.List(j, "plans");
            if (plans != null) foreach (var o in plans)
            {
                // A plan counts only if it is a map with an id, a period this client knows, and
                // both durationDays and priceSar present; any other entry is skipped without
                // error.
                var m = o as Dictionary<string, object>;
                var id = JsonRead.Str(m, "id");
                var per = Period(JsonRead.Str(m, "period"));
                if (m == null || id == null || per == null
                    || !m.ContainsKey("durationDays") || !m.ContainsKey("priceSar"))
                    continue;
                // The two keys are checked only for presence, so a value that is present but not a
                // number gets the default of 0 passed to the reader.
                list.Plans.Add(new SubscriptionPlan {
                    Id = id,
                    Period = per.Value,
                    DurationDays = JsonRead.Int(m, "durationDays", 0),
                    PriceSar = JsonRead.Num(m, "priceSar", 0),
                });
            }
            // The modal lists shortest first: a price that increases with
            // the period is how people decide, so the choice is shown in
            // that order — whatever the response happened to be.
            list.Plans.Sort((a, b) => a.Period.CompareTo(b.Period));
            return list;
        }
    }

    /// <summary>What the server says about the subscriber coin gift.</summary>
    public sealed class SubscriberReward
    {
        public bool Subscriber;
        public bool CanClaim;
        public int Coins;
        /// <summary>The steady offer's length, when the server sent one
        /// — for the dialog's one sentence; the big gift's wording does
        /// not carry a number and does not need one.</summary>
        public int PeriodDays;
        /// <summary>The next moment the gift can be claimed, if any.</summary>
        public DateTime? NextAt;
    }
}
