/*
 * Plain data holders for setting presets, match statistics and paged match history. PerkResult
 * wraps a perk call as either a value or a failure taken from an ApiResult. Only WinRate and the
 * PerkResult members compute anything; the rest are fields set by callers.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Net;

namespace Fenverel.Store
{
  /// <summary>A saved setting set.</summary>
  public sealed class SettingPreset
  {
    public string Id;

    public PresetKind Kind;

    public string Name;

    /// <summary>
    /// Values are typed as object, so readers must cast each entry.
    /// </summary>
    public Dictionary<string, object> Settings;
  }

  /// <summary>A kind's saved presets.</summary>
  public sealed class PresetList
  {
    public readonly List<SettingPreset> Presets = new List<SettingPreset>();

    /// <summary>Slots this kind holds.</summary>
    public int MaxPerKind = 10;

    public bool CanSave;
  }

  /// <summary>The displayed match totals.</summary>
  public sealed class BasicMatchStats
  {
    public int MatchesPlayed;

    public int MatchesWon;

    public int RoundsPlayed;

    public int BestWinStreak;

    /// <summary>
    /// Nullable, so a missing average stays distinct from 0, unlike the int counters.
    /// </summary>
    public double? AverageQaid;

    /// <summary>Matches won over matches played; 0 before a first match.</summary>
    public double WinRate => MatchesPlayed == 0 ? 0 : (double)MatchesWon / MatchesPlayed;
  }

  /// <summary>Totals within one mode.</summary>
  public sealed class ModeStats
  {
    public string Mode;

    public int Played;

    public int Won;

    public double? AverageQaid;
  }

  /// <summary>Totals per seating.</summary>
  public sealed class SeatStats
  {
    public int Seats;

    public int Played;

    public int Won;
  }

  /// <summary>Per-mode, per-seating and placement breakdowns.</summary>
  public sealed class DetailedMatchStats
  {
    public readonly List<ModeStats> ByMode = new List<ModeStats>();

    public readonly List<SeatStats> BySeats = new List<SeatStats>();

    /// <summary>
    /// Sorted by its int key, so enumeration always visits keys in ascending order.
    /// </summary>
    public readonly SortedDictionary<int, int> Placements = new SortedDictionary<int, int>();

    /// <summary>Matches inside the recent window, kept apart from the lifetime counts.</summary>
    public int RecentPlayed;

    public int RecentWon;

    public int RecentWindowDays = 30;

    public int CoinsEarned;

    public double? AverageRoundQaid;

    public int? BestMatchQaid;

    public int? WorstMatchQaid;
  }

  /// <summary>One match from the paged history.</summary>
  public sealed class HistoryMatch
  {
    public string Id;

    public string Mode;

    public int Seats;

    public int Qaid;

    /// <summary>
    /// Nullable place and finish time let a match be held without either.
    /// </summary>
    public int? Place;

    public DateTime? FinishedAt;
  }

  public sealed class HistoryPage
  {
    public readonly List<HistoryMatch> Matches = new List<HistoryMatch>();

    public int Total;

    public bool More;

    public int Depth = 10;
  }

  /// <summary>
  /// The outcome of a perk call: either a value, or the failure that
  /// prevented one.
  /// </summary>
  public readonly struct PerkResult<T>
  {
    public readonly T Value;

    public readonly bool Ok;

    public readonly ApiFailure Failure;

    public readonly bool Offline;

    /// <summary>
    /// Success sets Ok to true but leaves Failure at None, so callers should check Ok before
    /// reading Failure.
    /// </summary>
    public PerkResult(T value)
    {
      Value = value;
      Ok = true;
      Failure = ApiFailure.None;
      Offline = false;
    }

    /// <summary>
    /// Value is always default here. An ApiResult that itself reports Ok still yields a failed
    /// result marked Malformed, since no value came with it. Offline copies IsNetwork.
    /// </summary>
    public PerkResult(ApiResult r)
    {
      Value = default;
      Ok = false;
      Failure = r.Ok ? ApiFailure.Malformed : r.Failure;
      Offline = r.IsNetwork;
    }

    /// <summary>
    /// Both checks read only Failure. After a success Failure is None, so both are false.
    /// </summary>
    public bool Forbidden => Failure == ApiFailure.Forbidden;

    public bool Conflict => Failure == ApiFailure.Conflict;
  }
}
