/*
 * Limits that a subscription sets or raises: presets per kind, the length of a preset name, and
 * how deep history goes.
 */
using Fenverel.Core.UI;
using Fenverel.Core.Loc;

namespace Fenverel.Store
{
    /// <summary>The limits of the subscriber perks: presets per kind, a preset name's length,
    /// and how much history an account holds.</summary>
    public static class SubscriberPerksConfig
    {
        public const int PresetsPerKind = 10;
        public const int PresetNameMax = 30;

        /// <summary>Total history the free account is allowed to hold at once; see
        /// <see cref="FriendPresetsScreen"/>'s own note on why this is the app's own
        /// number and not yet the server's.</summary>
        public const int HistoryDepthFree = 10;

        /// <summary>
        /// A subscriber keeps 100 history entries against a free account's 10; at 20 per page, that
        /// is five pages against one.
        /// </summary>
        public const int HistoryDepthSubscriber = 100;

        /// <summary>One page of the history list.</summary>
        public const int HistoryPage = 20;
    }
}
