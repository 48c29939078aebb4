/*
 * The results of claiming the VIP gems.
 */
using Fenverel.Membership;

namespace Fenverel.Store
{
    public enum VipGemsClaim { Claimed, NotVip, NotDue, Offline, Failed }
}
