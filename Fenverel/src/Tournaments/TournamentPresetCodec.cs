/*
 * Saves a draft's setup as a dictionary and applies such a dictionary back onto an existing draft.
 * Encode always writes every key. Decode reads each key on its own, keeping the draft's current
 * value when a key is missing, of the wrong type or not on its allowed list, and it ends by
 * normalising. Name, room id, start date and turn seconds are never saved, so a restored setup
 * keeps the draft's own values for these.
 */
using System;
using System.Collections.Generic;

namespace Fenverel.Tournaments
{
    /// <summary>The "remember this setup" payload.</summary>
    public static class TournamentPresetCodec
    {
        /// <summary>Always the full shape, so nothing about it depends on the current format or toggle state.</summary>
        public static Dictionary<string, object> Encode(TournamentDraft d) => new()
        {
            ["format"]         = Wire.Name(d.Format),
            ["capacity"]       = d.Capacity,
            ["entryFee"]       = d.EntryFee,
            ["prizeEnabled"]   = d.PrizeEnabled,
            ["prizeHostAmount"] = d.PrizeHostAmount,
            ["prizeSource"]    = Wire.Name(d.PrizeSource),
            ["scheduleMode"]   = Wire.Name(d.ScheduleMode),
            ["startMode"]      = Wire.Name(d.StartMode),
            ["roundsPerMatch"] = d.RoundsPerMatch,
            ["leagueMatches"]  = d.LeagueMatches,
            ["minTitle"]       = TitleGate.Rank(d.MinTitle),
            ["game"]           = CompWire.Name(d.Settings.Game),
            ["teamMode"]       = CompWire.Name(d.Settings.Team),
            ["tableSize"]      = d.Settings.TableSize,
            ["knockoutPlayers"] = d.Settings.KnockoutPlayers,
            ["partnerMode"]    = CompWire.Name(d.Settings.Partner),
            ["visibility"]     = d.IsPublic ? "public" : "private",
            ["subscribersOnly"] = d.SubscribersOnly,
            ["joinAsPlayer"]   = d.Settings.JoinAsPlayer,
        };

        /// <summary>Apply a saved setup. Each value is checked against its allowed list, and the result is normalised.</summary>
        public static void Decode(Dictionary<string, object> s, TournamentDraft d, Func<DateTime> defaultStart)
        {
            if (s == null) return;
            // Format is read first because the allowed capacity list depends on it.
            if (Str(s, "format") == "knockout") d.Format = TournamentFormat.Knockout;
            if (Str(s, "format") == "league") d.Format = TournamentFormat.League;

            var capacities = d.Format == TournamentFormat.Knockout ? TournamentOptions.KnockoutCapacities : TournamentOptions.LeagueCapacities;
            // Capacity is the saved value if the format allows it, else the current one if
            // allowed, else the first listed. For example, a league draft at 8 with a saved 8
            // falls to 4.
            d.Capacity      = Pick(s, "capacity", capacities) ?? (Array.IndexOf(capacities, d.Capacity) >= 0 ? d.Capacity : capacities[0]);
            if (Str(s, "scheduleMode") == "now") d.ScheduleMode = ScheduleMode.Now;
            if (Str(s, "scheduleMode") == "scheduled") d.ScheduleMode = ScheduleMode.Scheduled;
            // prizeEnabled is read before the amount, because the amount is only kept for an
            // enabled prize.
            if (s.TryGetValue("prizeEnabled", out var pe) && pe is bool prizeEnabled) d.PrizeEnabled = prizeEnabled;
            d.EntryFee      = Pick(s, "entryFee", TournamentOptions.Fees) ?? d.EntryFee;
            // An enabled prize with no valid saved amount gets the first listed prize; a disabled
            // one gets 0.
            d.PrizeHostAmount = d.PrizeEnabled ? Pick(s, "prizeHostAmount", TournamentOptions.Prizes) ?? TournamentOptions.Prizes[0] : 0;
            // The source always comes back as Host. A fee-funded setup is restored with the prize
            // switched off and no amount, not as fee funding.
            d.PrizeSource   = PrizeSource.Host;
            if (Str(s, "prizeSource") == "fees") { d.PrizeEnabled = false; d.PrizeHostAmount = 0; }
            // A scheduled start keeps the current date, or falls back to the default; otherwise there is none.
            d.StartAt       = d.ScheduleMode == ScheduleMode.Scheduled ? (d.StartAt ?? defaultStart()) : null;
            if (Str(s, "startMode") == "manual") d.StartMode = StartMode.Manual;
            if (Str(s, "startMode") == "auto") d.StartMode = StartMode.Auto;
            // This list is wider than TournamentOptions.Rounds; the value is passed through
            // Settings.RoundsFor at the end.
            d.RoundsPerMatch = Pick(s, "roundsPerMatch", new[] { 2, 3, 4, 5, 7 }) ?? d.RoundsPerMatch;
            d.LeagueMatches  = Pick(s, "leagueMatches", TournamentOptions.LeagueMatches) ?? d.LeagueMatches;
            // An unknown rank from OfRank keeps the current title.
            if (s.TryGetValue("minTitle", out var mt)) d.MinTitle = TitleGate.OfRank(mt) ?? d.MinTitle;

            // Game and team are set before the table size, because the allowed table sizes are
            // looked up from them.
            if (Str(s, "game") is { } g) d.Settings.SetGame(CompWire.Game(g));
            if (Str(s, "teamMode") is { } tm) d.Settings.SetTeam(CompWire.Team(tm));
            d.Settings.KnockoutPlayers = Pick(s, "knockoutPlayers", CompOptions.KnockoutPlayers) ?? d.Settings.KnockoutPlayers;
            // The table size is always checked against the knockout list, whatever the draft's
            // format.
            d.Settings.TableSize       = Pick(s, "tableSize", CompOptions.TableSizes(d.Settings.Game, d.Settings.Team, TournamentFormat.Knockout)) ?? d.Settings.TableSize;
            if (CompWire.Partner(Str(s, "partnerMode")) is { } p) d.Settings.Partner = p;

            // Any visibility string other than "private" makes the competition public.
            if (Str(s, "visibility") is { } vis) d.IsPublic = vis != "private";
            if (s.TryGetValue("subscribersOnly", out var subs) && subs is bool subsOnly) d.SubscribersOnly = subsOnly;
            if (s.TryGetValue("joinAsPlayer", out var jp) && jp is bool joinAsPlayer) d.Settings.JoinAsPlayer = joinAsPlayer;
            // These last two steps run after every key is applied, so they see the complete
            // restored state.
            d.RoundsPerMatch = d.Settings.RoundsFor(d.RoundsPerMatch);
            d.Settings.Normalize();
        }

        /// <summary>
        /// Returns null for a missing key or a value that is not a string, so the string
        /// comparisons above simply fail.
        /// </summary>
        private static string Str(Dictionary<string, object> s, string key)
            => s.TryGetValue(key, out var v) ? v as string : null;

        private static int? Pick(Dictionary<string, object> s, string key, int[] allowed)
        {
            if (!s.TryGetValue(key, out var v)) return null;
            // Numbers may arrive as long, double or int; doubles are rounded half to even, so 4.6
            // becomes 5 and 2.5 becomes 2. Any other type gives null.
            var i = v is long l ? (int)l : v is double d ? (int)System.Math.Round(d) : v is int n ? n : (int?)null;
            // Values off the allowed list count as absent, so callers fall back with ??.
            return i != null && Array.IndexOf(allowed, i.Value) >= 0 ? i : null;
        }
    }
}
