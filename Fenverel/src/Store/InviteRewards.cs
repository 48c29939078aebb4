/*
 * Gives the invite reward amounts, taking each from the cached invite summary and using a fixed
 * fallback when there is no summary or that figure is zero or negative.
 */
namespace Fenverel.Store
{
    /// <summary>Invitation rewards: the server's figures when the invite endpoint has answered,
    /// fixed fallbacks otherwise.</summary>
    public static class InviteRewards
    {
        // Used when the invite endpoint has not answered.
        const int FallbackInvitedCoins = 1000;
        const int FallbackInvitedGems = 20;
        const int FallbackInviterGems = 50;

        static InviteSummary S => StoreService.CachedInvite;

        /// <summary>
        /// For example, a cached summary with InvitedCoins 0 still yields 1000.
        /// </summary>
        public static int InvitedCoins => S == null || S.InvitedCoins <= 0 ? FallbackInvitedCoins : S.InvitedCoins;
        public static int InvitedGems => S == null || S.InvitedGems <= 0 ? FallbackInvitedGems : S.InvitedGems;
        public static int InviterGems => S == null || S.InviterGems <= 0 ? FallbackInviterGems : S.InviterGems;
    }
}
