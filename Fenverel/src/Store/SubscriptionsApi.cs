/*
 * Subscription vocabulary: the perk groups, the wire key of each perk in vipPerks, where the
 * account stands in its subscription window, and the billing periods.
 */
namespace Fenverel.Store
{
    public enum VipGroup { Look, Play, Majalis, Rewards }

    /// <summary>Each perk the server sends in `vipPerks`, keyed by the same wire keys the
    /// Store screen understands. The client maps just the keys it names, not arbitrary
    /// server-added ones.</summary>
    public static class VipPerk
    {
        /// <summary>
        /// Each value must equal the server's key exactly: renaming a constant changes nothing on
        /// the wire, but changing a string breaks the match with the server's key.
        /// </summary>
        public const string Badge = "badge";
        public const string Photo = "photo";
        public const string AvatarsFrames = "avatars_frames";
        public const string TableLook = "table_look";
        public const string Presets = "presets";
        public const string Stats = "stats";
        public const string VoicePacks = "voice_packs";
        public const string Reward = "reward";

        public const string VipGifts = "vip_gifts";
        public const string EntranceEffect = "entrance_effect";
        public const string GoldName = "gold_name";
        public const string ChatBubble = "chat_bubble";
        /// <summary>
        /// Here the constant name and the wire key differ: MajlisPriorityMic carries priority_mic.
        /// </summary>
        public const string MajlisPriorityMic = "priority_mic";
        public const string DoubleXp = "double_xp";
        public const string DailyGems = "daily_gems";
        public const string KickShield = "kick_shield";
        public const string VipSessions = "vip_sessions";
    }

    /// <summary>Whether the signed-in account is inside its subscription window right now, and on
    /// which calendar day: the last day the store's notices (and this screen's status line)
    /// speak about, before the account lapses. Computed locally from the same two timestamps
    /// <see cref="GetVipStatus"/> returns, so this needs no separate server read.</summary>
    public enum SubscriptionDayState
    {
        /// <summary>Not signed in, no active subscription, or the status has not arrived yet.</summary>
        None,
        Active,
        LastDay,
        Expired,
    }

    public enum SubscriptionPeriod { Week, Month, Year }
}
