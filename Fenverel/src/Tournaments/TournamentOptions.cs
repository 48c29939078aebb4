/*
 * Constants and the choice lists the create form offers; the preset decoder also uses these lists
 * to reject saved values that are not on them.
 */
namespace Fenverel.Tournaments
{
    /// <summary>
    /// One place for the values the create form offers.
    /// </summary>
    public static class TournamentOptions
    {
        /// <summary>Fewest players a tournament can start with.</summary>
        public const int MinPlayersToStart = 2;

        /// <summary>How long the "copied" feedback stays up.</summary>
        public const long CopiedFeedbackMs = 1600;

        /// <summary>
        /// Knockout sizes are powers of two, while leagues run 4 to 6 players.
        /// </summary>
        public static readonly int[] KnockoutCapacities = { 4, 8, 16, 32 };
        public static readonly int[] LeagueCapacities   = { 4, 5, 6 };
        public static readonly int[] Rounds         = { 3, 5, 7 };
        public static readonly int[] LeagueMatches  = { 2, 3, 5, 7, 10 };
        /// <summary>
        /// Fees include 0 so no fee is a valid choice. Prizes have no zero, so an enabled prize
        /// always has an amount.
        /// </summary>
        public static readonly int[] Fees           = { 0, 100, 500, 1000, 5000 };
        public static readonly int[] Prizes         = { 500, 1000, 5000, 10000 };
    }
}
