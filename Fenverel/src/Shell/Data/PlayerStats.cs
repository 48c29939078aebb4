/*
 * A plain data holder for one player's aggregate match results, with a whole-number win percentage
 * computed from the two match counts.
 */
using System;
using Fenverel.Core.Json;

namespace Fenverel.Shell.Data {
  /// Aggregate match performance for one player — the Profile "Statistics" card.
  /// Server of record: GET /matches/me/stats → {matchesPlayed,matchesWon,winRate,averageQaid,roundsPlayed}.
  ///
  /// Nullable values mean a number our data cannot honestly provide — show "—", never a guess.
  public sealed class PlayerStats {
    /// How many this player finished.
    public int MatchesPlayed;

    /// How many of them they won.
    public int MatchesWon;

    /// 0–1, as the server reports it.
    public double WinRate;

    /// Mean qaid as the server reports it. Null when the server sent none.
    public double? AverageQaid;

    /// Rounds actually played.
    public int RoundsPlayed;

    /// Win rate as a whole percentage (0–100), or null when nothing has been played.
    public int? WinRatePercent {
      // Computed from the counts, not from WinRate: 7 of 9 gives 77.8, shown as 78. Math.Round
      // rounds halves to even, so 1 of 8 gives 12.5, shown as 12.
      get { return MatchesPlayed <= 0 ? (int?)null : (int)Math.Round(MatchesWon * 100.0 / MatchesPlayed); }
    }
  }
}
