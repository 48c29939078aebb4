/*
 * Store vocabulary: currencies, frame purchase results and attributes, price sources, product
 * kinds, purchase outcomes, badges, tabs, and the reasons a wallet history row can show.
 */
using Fenverel.Themes;
using UnityEngine;

namespace Fenverel.Store
{
    /// <summary>The server's only currencies.</summary>
    public enum Currency { Coins, Gems }

    /// <summary>
    /// The results of buying a frame. Themes has its own PurchaseOutcome, separate from the Store
    /// PurchaseOutcome below.
    /// </summary>
    public enum FrameOutcome
    {
        Bought,
        InsufficientGems,
        UnknownFrame,
        NotHeld,
        NoPrice,
        Refused,
        Offline,
        AlreadyOwned,
    }

    public enum FrameRarity { Common, Rare, Epic, Legendary, Silver, GoldEmerald, Diamond, Seasonal, Gold, Bronze, Uncommon, Plaque, Faz3aivBest, FalconsGolden, Iktashafna }

    /// <summary>How long a bought frame lasts.</summary>
    public enum FrameTerm { SevenDays, ThirtyDays, Permanent }

    /// <summary>
    /// The categories the frame catalogue splits into: the basic store's own tabs.
    /// </summary>
    public enum FrameCategory { Store, Generosity, Season, Rank, Duo }

    public enum BeadShape { Circle, Diamond }

    public enum ProductKind { GemPack, GoldPack, Bundle, Item }

    /// <summary>Every answer a store purchase can end in.</summary>
    public enum PurchaseOutcome
    {
        Done,
        Unavailable,
        DemoDisabled,
        Offline,
        Insufficient,
        Cancelled,
        Pending,
        SignInRequired,
        Unreachable,
        OtherAccount,
        AlreadyOwned,
        DesktopOnly,
    }

    public enum StoreBadge { None, MostBought, BestValue }

    /// <summary>
    /// The store's tabs, in declaration order.
    /// </summary>
    public enum StoreTab { Offers, Diamonds, Gold, Frames, Gifts, Subscriptions, Sessions, Clubs }

    /// <summary>Why the wallet changed, as one history row shows it.</summary>
    public enum WalletTxKind
    {
        /// <summary>
        /// Each tournament money movement has its own kind: entry, refund, prize, escrow and fees.
        /// </summary>
        MatchReward,
        RoomEntry,
        Theme,
        DailyReward,
        Purchase,
        Gift,
        Other,
        TournamentEntry,
        TournamentRefund,
        TournamentPrize,
        TournamentEscrow,
        TournamentFees,
    }
}
