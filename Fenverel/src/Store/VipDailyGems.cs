/*
 * Holds the server's reading of the daily gem claim for one user and raises Changed whenever it is
 * set. Refresh fetches the reading or clears it, Claim posts the claim, updates the wallet and
 * then fetches a new reading. Ready combines membership with the server's CanClaim and drives the
 * pill's dot. Each reading is tagged with the user id when stored, and State hides it once the
 * current user differs.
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
    /// The daily gems reading, taken from the server: the client never
    /// computes eligibility locally, and the red dot is only ever true while
    /// <see cref="Vip.Active"/> says so.
    /// </summary>
    public sealed class VipDailyGemsState
    {
        public bool CanClaim;
        public int Gems;
        public DateTime? NextAt;
    }

    public static class VipDailyGems
    {
        /// <summary>The default grant, for a reading that does not report
        /// the amount.</summary>
        public const int FallbackGems = 20;

        /// <summary>The last server reading, valid only for the user it was
        /// read for — a sign-out or a switch cannot leave someone else's
        /// reading on screen.</summary>
        static VipDailyGemsState _state;
        /// <summary>
        /// Null when the reading was stored without a remote sign-in, which makes State return
        /// null.
        /// </summary>
        static string _owner;

        public static event Action Changed;

        /// <summary>The reading for the current user, or null when there is
        /// none worth showing.</summary>
        public static VipDailyGemsState State
            => _owner != null && _owner == Session.UserId ? _state : null;

        /// <summary>The amount the next claim will credit.</summary>
        public static int Gems
        {
            // Falls back to 20 when there is no reading or it reports zero or less.
            get { var s = State; return s != null && s.Gems > 0 ? s.Gems : FallbackGems; }
        }

        /// <summary>The red dot: an active member may claim right now.</summary>
        public static bool Ready
            => Vip.Active && State != null && State.CanClaim;

        static void Set(VipDailyGemsState s)
        {
            // The owner is captured at storage time; a later sign-out or user switch makes State
            // return null without a new event.
            _owner = Session.SignedInRemote ? Session.UserId : null;
            _state = s;
            Changed?.Invoke();
        }

        /// <summary>
        /// Reads the server's eligibility. Without a signed-in active
        /// membership any earlier reading is forgotten instead.
        /// </summary>
        public static async Awaitable Refresh()
        {
            if (!Session.SignedInRemote || !Vip.Active)
            {
                // Clears only when there is something to clear, so repeated calls by a non-member
                // raise no event.
                if (_state != null) Set(null);
                return;
            }
            try
            {
                var r = await Api.Get("/subscriptions/daily-gems");
                // Unauthorized or a VIP refusal clears the reading; any other failure, such as a
                // network error, keeps the previous one.
                if (r.Ok && r.Map != null) Set(Parse(r.Map, null));
                else if (r.Failure == ApiFailure.Unauthorized
                         || Vip.IsVipError(r.Key))
                    Set(null);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[VipDailyGems] " + e.Message);
            }
        }

        static VipDailyGemsState Parse(Dictionary<string, object> j, VipDailyGemsState before)
        {
            DateTime? next = null;
            string raw = JsonRead.Str(j, "nextAt");
            // nextAt is read as a round-trip timestamp and shown in local time; a missing or
            // unparsable value leaves it unset.
            if (raw != null
                && DateTime.TryParse(raw, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var u))
                next = u.ToLocalTime();
            return new VipDailyGemsState
            {
                CanClaim = JsonRead.Bool(j, "canClaim", before != null && before.CanClaim),
                Gems = JsonRead.Int(j, "gems", before != null ? before.Gems : FallbackGems),
                NextAt = next ?? (before != null ? before.NextAt : null),
            };
        }

        /// <summary>
        /// The claim itself — the credit is server-side and the wallet balance
        /// is taken from the response or refreshed, instead of being
        /// incremented here.
        /// </summary>
        public static async Awaitable<(VipGemsClaim Outcome, int Gems)> Claim()
        {
            var before = State;
            ApiResult r;
            // A thrown call is reported as Failed, with nothing credited.
            try { r = await Api.Post("/subscriptions/daily-gems/claim"); }
            catch (Exception) { return (VipGemsClaim.Failed, 0); }
            if (r.Ok && r.Map != null)
            {
                // The reported amount comes from the reading taken before the claim, not from the
                // response; e.g. a reading of 0 or none reports 20.
                int credited = before != null && before.Gems > 0 ? before.Gems : FallbackGems;
                // When the response carries balanceGems that value goes to WalletStore.Absorb;
                // otherwise the wallet is reloaded from the server.
                if (r.Map.ContainsKey("balanceGems"))
                    Fenverel.Shell.Data.WalletStore.Absorb(Fenverel.Shell.Data.WalletStore.Coins,
                        JsonRead.Long(r.Map, "balanceGems"));
                else
                    Fenverel.Shell.Data.WalletStore.Refresh();
                var ns = Parse(r.Map, before);
                // CanClaim is forced false whatever the response says, so the dot clears at once.
                ns.CanClaim = false;
                Set(ns);
                // Not awaited; the follow-up reading replaces this one when it arrives.
                Refresh();
                return (VipGemsClaim.Claimed, credited);
            }
//@cover:off defensive-fallbacks
            if (Vip.IsVipError(r.Key))
                return (VipGemsClaim.NotVip, 0);
//@cover:on
            if (r.Failure == ApiFailure.Conflict)
            {
                // The device thought it was due; the server's reading knows
                // the honest answer.
                Refresh();
                // NotDue is returned without waiting for that refresh.
                return (VipGemsClaim.NotDue, 0);
            }
//@cover:off defensive-fallbacks
            return (r.IsNetwork ? VipGemsClaim.Offline : VipGemsClaim.Failed, 0);
//@cover:on
        }

        /// <summary>QA: shows a prepared reading.</summary>
        internal static void DevSet(VipDailyGemsState s)
        {
            // Binds the reading to the current user id even without a remote sign-in, unlike Set.
            _owner = Session.UserId;
            _state = s;
            Changed?.Invoke();
        }
    }
}
