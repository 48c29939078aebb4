/*
 * Fetches and claims a subscriber's periodic coin reward from the server and lists the perks a
 * membership tier offers. Load and Claim both pass the server's reply through Parse, which builds
 * a SubscriberReward and keeps the last positive coin amount in static state that Coins reads, so
 * Coins has a value before any request returns. Claim also pushes reported balances into the
 * wallet and maps each refusal to a RewardClaim, which NoteKey turns into a localisation key.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using Fenverel.Shell.Data;
using UnityEngine;
using Loc = Fenverel.Core.Loc;

namespace Fenverel.Store
{
    /// <summary>
    /// The periodic coin reward a tier grants its subscriber. Amounts and timing are the server's;
    /// an account that is not signed in gets no status at all.
    /// </summary>
    public static class SubscriberRewardService
    {
        /// <summary>
        /// Falls back to 1500 until a reply with a positive coin count has been parsed. A later
        /// amount of 0 or less never replaces the last good one.
        /// </summary>
        public static int Coins => _lastCoins <= 0 ? FallbackCoins : _lastCoins;

        private const int FallbackCoins = 1500;
        private const int FallbackDays = 7;

        /// <summary>
        /// Zero until Parse sees a positive amount, and shared across all calls for the life of the
        /// process.
        /// </summary>
        static int _lastCoins;

        /// <summary>
        /// The account's live status, or null off a signed-in account or when the request fails.
        /// </summary>
        public static async Awaitable<SubscriberReward> Load()
        {
            // Returns before any request, so an account that is not signed in never reaches the
            // endpoint.
            if (!Session.SignedInRemote) return null;
            var res = await Api.Get("/subscriptions/reward");
            return res.Ok && res.Map != null ? Parse(res.Map) : null;
        }

        static SubscriberReward Parse(Dictionary<string, object> j)
        {
            DateTime? nextAt = null;
            // An absent or unparsable nextAt leaves NextAt null. RoundtripKind keeps a trailing
            // UTC or offset marker, so ToLocalTime converts from the right zone.
            var raw = JsonRead.Str(j, "nextAt");
            if (raw != null
                && DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var at))
                nextAt = at.ToLocalTime();

            var reward = new SubscriberReward
            {
                Subscriber = JsonRead.Bool(j, "subscriber"),
                CanClaim = JsonRead.Bool(j, "canClaim"),
                Coins = JsonRead.Int(j, "coins", FallbackCoins),
                PeriodDays = JsonRead.Int(j, "periodDays", FallbackDays),
                NextAt = nextAt,
            };
            // Kept for markup off launch: the wallet can be opened before the first load lands.
            if (reward.Coins > 0) _lastCoins = reward.Coins;
            return reward;
        }

        /// <summary>
        /// Claims the account's pending reward. A refusal comes back as a <see cref="RewardClaim"/>
        /// reason the screen words; on success the updated status comes with it, and the balances the
        /// server reports are taken straight into <see cref="WalletStore"/>.
        /// </summary>
        public static async Awaitable<(RewardClaim Claim, SubscriberReward Reward)> Claim()
        {
            var res = await Api.Post("/subscriptions/reward/claim");
            if (res.Ok && res.Map != null)
            {
                // Balances are taken only when both keys are present, so a reply carrying just one
                // of them leaves the wallet untouched.
                if (res.Map.ContainsKey("balanceCoins") && res.Map.ContainsKey("balanceGems"))
                    WalletStore.Absorb(JsonRead.Long(res.Map, "balanceCoins", 0L),
                                       JsonRead.Long(res.Map, "balanceGems", 0L));
                // Runs on every successful reply, whether or not balances were absorbed.
                WalletLedger.Refresh();
                return (RewardClaim.Claimed, Parse(res.Map));
            }
            // Failures are checked in order: not subscribed, then not yet due, then network
            // against any other error. Every refusal returns a null status.
            if (Vip.IsVipError(res.Key)) return (RewardClaim.SubscribeFirst, null);
            if (res.Failure == ApiFailure.Conflict) return (RewardClaim.NotDue, null);
            return (res.IsNetwork ? RewardClaim.Offline : RewardClaim.Failed, null);
        }

        /// <summary>
        /// Any value not listed here, including Failed, maps to the failed note.
        /// </summary>
        public static string NoteKey(RewardClaim c) => c switch
        {
            RewardClaim.Claimed => "subscriptions.reward.note_claimed",
            RewardClaim.SubscribeFirst => "subscriptions.reward.note_subscribe_first",
            RewardClaim.NotDue => "subscriptions.reward.note_not_due",
            RewardClaim.Offline => "subscriptions.reward.note_offline",
            _ => "subscriptions.reward.note_failed",
        };
    }

    /// <summary>
    /// The perks a tier buys, each with the group it is listed under. Title, place and effect
    /// come from the localisation table.
    /// </summary>
    public static class SubscriptionPerks
    {
        /// <summary>
        /// Entries are offered in this order, and every one takes the default Available of true.
        /// </summary>
        public static readonly Perk[] Catalogue =
        {
            new("badge", "look"),
            new("photo", "look"),
            new("avatars_frames", "look"),
            new("table_look", "customisation"),
            new("presets", "convenience"),
            new("stats", "stats"),
            new("voice_packs", "communication"),
            new("reward", "rewards"),
        };

        public readonly struct Perk
        {
            public readonly string Id, Group;
            public readonly bool Available;
            public Perk(string id, string group, bool available = true)
            {
                Id = id;
                Group = group;
                Available = available;
            }
            /// <summary>
            /// Each text is looked up on every read, so it follows a language change without
            /// rebuilding the catalogue. An Id of "badge" reads subscriptions.perk.badge.title.
            /// </summary>
            public string Title => Loc.Loc.Tr("subscriptions.perk." + Id + ".title");
            public string Where => Loc.Loc.Tr("subscriptions.perk." + Id + ".where");
            public string After => Loc.Loc.Tr("subscriptions.perk." + Id + ".after");
            public string GroupName => Loc.Loc.Tr("subscriptions.group." + Group);
        }
    }
}
