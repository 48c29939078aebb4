/*
 * The results of claiming the VIP gems.
 */
namespace Fenverel.Store
{
    public enum VipGemsClaim { Claimed, NotVip, NotDue, Offline, Failed }
}
