/*
 * Carries a round's per-seat report and turns finishing places into prizes through two lookups
 * over plain lists.
 */
namespace Fenverel.Domain
{
    using System.Collections.Generic;

    /// <summary>
    /// Holds one round's report. PerSeatQaid keeps the list reference it is given, and EndedBySeat
    /// may be null.
    /// </summary>
    public sealed class ReportedRound
    {
        public ReportedRound(
            int roundNumber,
            int dealerSeat,
            ReportedEnding ending,
            IReadOnlyList<int> perSeatQaid,
            int? endedBySeat)
        {
            this.RoundNumber = roundNumber;
            this.DealerSeat = dealerSeat;
            this.Ending = ending;
            this.PerSeatQaid = perSeatQaid;
            this.EndedBySeat = endedBySeat;
        }

        public int RoundNumber { get; }

        public int DealerSeat { get; }

        public ReportedEnding Ending { get; }

        public IReadOnlyList<int> PerSeatQaid { get; }

        public int? EndedBySeat { get; }
    }

    /// <summary>
    /// Prizes by finishing place. A place outside the podium is worth 0.
    /// </summary>
    public static class MatchSettlement
    {
        public static int Reward(int place, IReadOnlyList<int> podium)
        {
            // The place indexes the podium directly. With podium [100, 50], place 1 gives 50,
            // while place 2 or -1 gives 0.
            return place >= 0 && place < podium.Count ? podium[place] : 0;
        }

        /// <summary>
        /// `-1` when the seat isn't ranked.
        /// </summary>
        public static int PlaceOf(int seat, IReadOnlyList<int> ranking)
        {
            // A seat's place is its position in the ranking, so ranking [2, 0, 1] puts seat 0 in
            // place 1.
            return Lists.IndexOf(ranking, seat);
        }
    }
}
