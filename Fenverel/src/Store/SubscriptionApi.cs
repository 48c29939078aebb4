/*
 * The load states of the subscriptions screen, and the answers to claiming a subscriber reward.
 */
using Fenverel.Core.UI;
using UnityEngine;

namespace Fenverel.Store
{
    public enum SubscriptionsLoad { Loading, Ready, SignedOut, Unreachable }

    /// <summary>The answer to claiming a subscriber reward.</summary>
    public enum RewardClaim
    {
        Claimed,
        SubscribeFirst,
        NotDue,
        Offline,
        Failed,
    }
}
