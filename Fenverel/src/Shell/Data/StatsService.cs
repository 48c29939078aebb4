/*
 * Fetches the signed-in player's match statistics from the server and mirrors them in PlayerPrefs.
 * The mirror is what callers get when offline, signed out or after a failed request. Parse is
 * shared by the cache reader and the fetch, and Fetch writes the cache in the same keys Parse
 * reads, so a stored record reads back whole. Count formats nullable counts for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using UnityEngine;

namespace Fenverel.Shell.Data {
  /// Aggregate match performance for the signed-in player — the Profile Statistics card.
  /// Server of record: GET /matches/me/stats → {matchesPlayed,matchesWon,winRate,averageQaid,roundsPlayed}.
  /// `averageQaid` may be absent or null.
  ///
  /// Every public member is callable without error before a fetch ever ran — values start null and
  /// fill in as the server answers, never as a fabricated default.
  public static class StatsService {
    public const string PrefsKey = "profile.stats.v1";

    /// The last stats the server sent, mirrored so the card has numbers before the fetch lands.
    public static PlayerStats Cached {
      get {
        // The cache is re-read and re-parsed on every access. Nothing stored means null.
        var doc = Session.Parse(PlayerPrefs.GetString(PrefsKey, null));
        return doc == null ? null : Parse(doc);
      }
    }

    static PlayerStats Parse(Dictionary<string, object> j) {
      // A record lacking either match count is rejected as a whole rather than shown with zeros.
      if (!j.ContainsKey("matchesPlayed") || !j.ContainsKey("matchesWon")) return null;
      var s = new PlayerStats {
        MatchesPlayed = JsonRead.Int(j, "matchesPlayed"),
        MatchesWon = JsonRead.Int(j, "matchesWon"),
        WinRate = JsonRead.Num(j, "winRate"),
        RoundsPlayed = JsonRead.Int(j, "roundsPlayed")
      };
      // A JSON null leaves AverageQaid null instead of reading as a number.
      if (j.TryGetValue("averageQaid", out var q) && q != null) s.AverageQaid = JsonRead.Num(j, "averageQaid");
      return s;
    }

    /// Re-asks the server for the signed-in player's performance. While signed out we keep what we
    /// already showed instead of inventing a state.
    public static async Awaitable<PlayerStats> Fetch() {
      if (!Session.SignedInRemote) return Cached;
      var res = await Api.Get("/matches/me/stats");
      // Every failure path returns the last mirrored stats, which may be null, rather than an
      // empty record.
      if (!res.Ok || res.Map == null) return Cached;
      var s = Parse((Dictionary<string, object>)res.Map);
      if (s == null) return Cached;
      var doc = new Dictionary<string, object> {
        { "matchesPlayed", s.MatchesPlayed }, { "matchesWon", s.MatchesWon },
        { "winRate", s.WinRate }, { "roundsPlayed", s.RoundsPlayed }
      };
      // averageQaid is written only when present, so the cached copy keeps it null on the next
      // read.
      if (s.AverageQaid.HasValue) doc["averageQaid"] = s.AverageQaid.Value;
      PlayerPrefs.SetString(PrefsKey, Json.Write(doc)); PlayerPrefs.Save();
      return s;
    }

    /// Counts read with thousands separators (#,0); an em dash when unset, so rows never vanish.
    public static string Count(int? n) {
      // For example, 1234567 becomes "1,234,567". The invariant culture keeps commas on every
      // device locale.
      return n.HasValue ? n.Value.ToString("#,0", CultureInfo.InvariantCulture) : "—";
    }
  }
}
