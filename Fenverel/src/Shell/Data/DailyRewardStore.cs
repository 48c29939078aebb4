/*
 * Tracks the daily-reward streak and turns it into a card state, either from the server's answer
 * or from a local record of the last claim day and streak kept in PlayerPrefs. State is cached in
 * _state and rebuilt lazily. Refresh always publishes the local evaluation first and then, when
 * signed in remotely, replaces it with the server's state if that parses. Claim has three paths: a
 * dev fixture, an offline claim that writes the local record and credits the wallet offline, and a
 * server claim whose response becomes the new state. Every change is announced through Changed.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using UnityEngine;

namespace Fenverel.Shell.Data {
  /// The 7-day streak cycle behind the Daily Reward card.
  /// Server of record: GET /progress/daily-reward → {canClaim, day, takenDays, amount} (idle card)
  ///                   POST /progress/daily-reward/claim → same map with the rollover (coins ride along)
  public static class DailyRewardStore {
    public const string PrefsKey = "progress.daily.v1";
    const int Days = DailyRewardTable.Days;

    static DailyRewardState _state;
    public static event Action Changed;
    /// <summary>
    /// Precedence: the dev fixture wins, then the cached state, and otherwise the local record is
    /// evaluated once and cached.
    /// </summary>
    public static DailyRewardState State { get { return DevFixture ?? _state ?? (_state = Local()); } }
    /// <summary>
    /// Clearing the cache makes the next State read rebuild it from PlayerPrefs.
    /// </summary>
    internal static void Reset() { _state = null; Changed?.Invoke(); }

    /// Dev-pane override — render a canned card state without touching the cycle. null = auto.
    public static DailyRewardState DevFixture;

    /// <summary>
    /// This is a count of whole days since the Unix epoch, taken from the device's local date, so
    /// the day rolls over at local midnight.
    /// </summary>
    static int Today { get { return (int)(DateTime.Now.Date - new DateTime(1970, 1, 1)).TotalDays; } }
    static DailyRewardState Local() {
      var doc = Session.Parse(PlayerPrefs.GetString(PrefsKey, null));
      // A missing or null "last" means no claim was ever recorded, and that always allows a claim.
      int? last = (doc != null && doc.ContainsKey("last") && doc["last"] != null) ? (int?)JsonRead.Int(doc, "last") : null;
      int streak = JsonRead.Int(doc, "streak");
      return Evaluate(last, streak, Today);
    }
    /// One day beyond the streak's last day → continue the cycle; otherwise the week began again.
    static DailyRewardState Evaluate(int? last, int streak, int today) {
      bool canClaim = !last.HasValue || today > last.Value;
      bool continues = last.HasValue && today - last.Value == 1;
      // For example, with last=100 and streak=3: today 101 continues to day 4; today 100 is
      // already claimed and shows day 3; today 103 restarts at day 1. A streak of 7 continued
      // wraps to 7%7+1 = 1. A clock set before last gives canClaim false.
      int day = !canClaim ? Math.Max(1, streak) : (continues ? streak % Days + 1 : 1);
      // An open day counts the earlier days as taken (day-1). A claimed day counts itself as taken
      // (day).
      return new DailyRewardState(canClaim, day, canClaim ? day - 1 : day, DailyRewardTable.Coins(day), DailyRewardTable.Gems(day));
    }

    /// Re-asks the server for the day's card.
    public static async Awaitable Refresh() {
      if (DevFixture != null) { Changed?.Invoke(); return; }
      // The local state is announced before the network call, so the card is never blank while
      // waiting.
      _state = Local(); Changed?.Invoke();
      if (!Session.SignedInRemote) return;
      var res = await Api.Get("/progress/daily-reward");
      // If the response fails or lacks canClaim, the local evaluation stays and no second Changed
      // fires.
      if (res.Ok && Adopt((Dictionary<string, object>)res.Map)) Changed?.Invoke();
    }

    /// Lenient so the TABLE's days always show, even where the server's fields are absent — a missing
    /// amountGems means no Gems that day, never a hidden day. Only top-level canClaim is required.
    public static DailyRewardState Parse(Dictionary<string, object> m) {
      // Without canClaim the map is rejected, and callers keep their existing state.
      if (m == null || !m.ContainsKey("canClaim")) return null;
      // A missing day becomes 1. The amount then defaults to the table's coins for that clamped
      // day.
      int day = Mathf.Clamp(JsonRead.Int(m, "day", 1), 1, DailyRewardTable.Days);
      return new DailyRewardState(
        JsonRead.Bool(m, "canClaim"), day, JsonRead.Int(m, "takenDays"),
        JsonRead.Int(m, "amount", DailyRewardTable.Coins(day)), JsonRead.Int(m, "amountGems"), ParseDays(m));
    }
    /// The server's seven-day "days" list, each entry falling back to the table where absent.
    static DailyRewardDay[] ParseDays(Dictionary<string, object> m) {
      object raw;
      // Returning null makes the DailyRewardState constructor fall back to the fixed table.
      if (!m.TryGetValue("days", out raw) || !(raw is List<object> list) || list.Count == 0) return null;
      var days = DailyRewardTable.All();
      foreach (var entry in list) {
        var d = entry as Dictionary<string, object>;
        if (d == null) continue;
        int n = JsonRead.Int(d, "day");
        // Entries that are not maps or have a day outside 1–7 are skipped. A repeated day
        // overwrites the earlier entry. Missing coins keep the table value.
        if (n >= 1 && n <= DailyRewardTable.Days)
          days[n - 1] = new DailyRewardDay(n, JsonRead.Int(d, "coins", days[n - 1].Coins), JsonRead.Int(d, "gems"));
      }
      return days;
    }
    static bool Adopt(Dictionary<string, object> m) {
      // _state changes only when the map parses, so a bad response never clears the card.
      var s = Parse(m); if (s == null) return false;
      _state = s;
      return true;
    }

    /// Collects today's payout. Returns what was CREDITED (zero when no gate is open / a request failed).
    /// Only an accepted claim ADOPTS the returned rollover; a refused one re-reads the card.
    public static async Awaitable<DailyRewardPayout> Claim() {
      var st = State;
      if (!st.CanClaim) return default(DailyRewardPayout);
      if (DevFixture != null) {
        // The fixture is marked claimed, with takenDays equal to the day. Nothing is persisted and
        // no wallet is credited.
        DevFixture = new DailyRewardState(false, st.Day, st.Day, st.Amount, st.Gems);
        Changed?.Invoke();
        return new DailyRewardPayout(st.Amount, st.Gems);
      }
      if (!Session.SignedInRemote) {
        // The streak is re-evaluated from the stored record, not from State, so the claim follows
        // what PlayerPrefs actually holds.
        var doc = Session.Parse(PlayerPrefs.GetString(PrefsKey, null));
        int? last = (doc != null && doc.ContainsKey("last") && doc["last"] != null) ? (int?)JsonRead.Int(doc, "last") : null;
        var next = Evaluate(last, JsonRead.Int(doc, "streak"), Today);
        PlayerPrefs.SetString(PrefsKey, Json.Write(new Dictionary<string, object>{ { "last", Today }, { "streak", next.Day } }));
        // Evaluate(Today, day, Today) yields a claimed state showing the day just collected, until
        // tomorrow.
        PlayerPrefs.Save(); _state = Evaluate(Today, next.Day, Today);
        Changed?.Invoke();
        WalletStore.CreditOffline(next.Amount, next.Gems);
        return new DailyRewardPayout(next.Amount, next.Gems);
      }
      var res = await Api.Post("/progress/daily-reward/claim");
      if (!res.Ok) {
        Debug.LogWarning("[Daily] claim → " + res.Status + " " + res.Key);
        // A refused claim credits nothing and reloads the card from the local record and then the
        // server.
        await Refresh(); return default(DailyRewardPayout);          // server refused — re-read
      }
      var map = (Dictionary<string, object>)res.Map;
      // Changed fires even if the response fails to parse, leaving the previous state in place.
      Adopt(map);                                                    // → rollover, immediately (no local predict)
      Changed?.Invoke();
      // Wallet totals on the response are adopted directly. A missing gems total keeps the
      // wallet's current Gems.
      if (map != null && map.ContainsKey("coins")) WalletStore.Absorb(JsonRead.Long(map, "coins"), JsonRead.Long(map, "gems", WalletStore.Gems));
      else await WalletStore.Refresh();                              // no wallet on the map
      // When the response omits the amounts, the payout reports what the pre-claim state promised.
      int amount = map != null && map.ContainsKey("amount") ? JsonRead.Int(map, "amount") : st.Amount;
      int gems = map != null && map.ContainsKey("amountGems") ? JsonRead.Int(map, "amountGems") : st.Gems;
      return new DailyRewardPayout(amount, gems);
    }
  }
}
