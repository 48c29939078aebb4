/*
 * Progress vocabulary: the dash shown for missing data, whether an answer is complete, verified
 * empty or failed, and the kinds of honours, rewards, season rewards and counted tasks.
 */
using System;

namespace Fenverel.Progress
{
    public static class NoData
    {
        /// <summary>The dash shown where there is no data.</summary>
        public const string Dash = "—";
    }
    public enum Answer
    {
        /// <summary>A complete account for the player actually signed in.</summary>
        Ok,
        /// <summary>Verified empty: this player earned nothing, or no such player exists.</summary>
        None,
        /// <summary>No account, no connection, or an answer that could not be read. Nothing shows.</summary>
        Failed,
    }


    public enum HonorCategory { Prestige, Generosity, Council }

    public enum RewardKind { Coins, Gems, Chest }

    public enum SeasonRewardKind { Coins, Gems, CardBack, EntryEffect, GreenFrame, ThemeDiscount, AnimatedSticker, Sticker, SeasonChest }

    /// <summary>What a task counts.</summary>
    public enum TaskMetric { RoundsPlayed, Descents, GiftsSent, PairWins, AdsWatched }
}
