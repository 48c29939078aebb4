/*
 * Holds the host's choices for a new league and writes them as the creation request. LeagueOptions
 * lists the values the form offers. LeagueDraft keeps what was picked and checks it through
 * CompetitionChecks.Problem. ToJson maps each field to its wire value through LeagueWire, Wire and
 * TitleGate, then has the Settings normalize themselves and add their own keys. LeagueWire
 * also reads the league's string values back and sends any unknown value to a fixed default.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Loc;

namespace Fenverel.Tournaments
{
    public static class LeagueOptions
    {
        /// <summary>
        /// Choice lists for the form's pickers; the draft's own defaults, Capacity 7, Matches 3 and
        /// RoundsPerMatch 5, are among them.
        /// </summary>
        public static readonly int[] Capacities = { 4, 6, 7, 14, 21, 28 };
        public static readonly int[] Matches = { 2, 3, 5, 7, 10 };
        public static readonly int[] Rounds = { 3, 5, 7 };
        public static readonly int[] Fees = { 0, 100, 500, 1000 };
        public static readonly int[] Prizes = { 500, 1000, 5000 };
        public static readonly int[] Points = { 5, 3, 2, 1 };
    }

    /// <summary>
    /// The host's answer, held as what the host ticked.
    /// </summary>
    public sealed class LeagueDraft
    {
        public string Name = "";
        public LeagueVisibility Visibility = LeagueVisibility.Private;
        public int Capacity = 7;
        public int Matches = 3;
        public int RoundsPerMatch = 5;
        public int TurnSeconds;
        public int EntryFee;
        public bool PrizeEnabled;
        public PrizeSource PrizeSource;
        public int PrizeHostAmount;
        public ScheduleMode ScheduleMode;
        public DateTime? StartAt;
        public StartMode StartMode;
        public int MinTitle;
        public bool SubscribersOnly;
        public SeatMode SeatMode;

        /// <summary>The game's own shape.</summary>
        public readonly CompSettings Settings;
        /// <summary>
        /// The Settings are created for the league format and are readonly, so ToJson always
        /// writes through this same instance.
        /// </summary>
        public LeagueDraft() { Settings = new CompSettings(TournamentFormat.League); }

        /// <summary>
        /// Passes the fields CompetitionChecks judges, with the caller's now, so a scheduled start
        /// can be checked against the current time.
        /// </summary>
        public string Problem(DateTime now) => CompetitionChecks.Problem(Name, PrizeEnabled,
            PrizeSource, PrizeHostAmount, EntryFee, ScheduleMode, StartAt, now);

        /// <summary>
        /// The request body, with the game's whole shape written in.
        /// </summary>
        public Dictionary<string, object> ToJson()
        {
            // Name is trimmed on the way out. roundsPerMatch goes through MatchLength.WireRounds,
            // so a Bint league sends Bint's default round count instead of RoundsPerMatch.
            // prizeHostAmount is 0 unless the prize is on and its source is not Fees. startMode
            // is always manual: the host or the scheduled time starts a league.
            var b = new Dictionary<string, object>
            {
                { "name", Name.Trim() },
                { "format", "league" },
                { "visibility", LeagueWire.Name(Visibility) },
                { "capacity", Capacity },
                { "leagueMatches", Matches },
                { "roundsPerMatch", MatchLength.WireRounds(Settings.Game, RoundsPerMatch) },
                { "entryFee", EntryFee },
                { "prizeEnabled", PrizeEnabled },
                { "prizeSource", Wire.Name(PrizeSource) },
                { "prizeHostAmount", PrizeEnabled && PrizeSource != PrizeSource.Fees ? PrizeHostAmount : 0 },
                { "scheduleMode", Wire.Name(ScheduleMode) },
                { "startMode", Wire.Name(StartMode.Manual) },
                { "minTitle", TitleGate.Rank(MinTitle) },
                { "subscribersOnly", SubscribersOnly },
                { "seatMode", LeagueWire.Name(SeatMode) },
            };
            // startAt is added only for a scheduled league with a time set; otherwise the key is
            // absent.
            if (ScheduleMode == ScheduleMode.Scheduled && StartAt.HasValue) b["startAt"] = Wire.Iso(StartAt.Value);
            // Normalize runs before Write, so the Settings keys are written from the settled values.
            Settings.Normalize();
            Settings.Write(b);
            return b;
        }
    }

    public static class LeagueWire
    {
        /// <summary>
        /// Any scope other than Official or Private is named public.
        /// </summary>
        public static string Name(LeagueScope scope) => scope switch
        {
            LeagueScope.Official => "official",
            LeagueScope.Private => "private",
            _ => "public",
        };

        public static string Name(LeagueVisibility v) => v == LeagueVisibility.Private ? "private" : "public";

        public static string Name(SeatMode mode) => mode switch
        {
            SeatMode.Choice => "choice",
            SeatMode.Assigned => "assigned",
            _ => "random",
        };

        public static string Name(LeaguePhase phase) => phase switch
        {
            LeaguePhase.Scheduled => "scheduled",
            LeaguePhase.Running => "running",
            LeaguePhase.Finished => "finished",
            LeaguePhase.Cancelled => "cancelled",
            _ => "available",
        };

        public static string Name(LeagueIneligibility r) => r switch
        {
            LeagueIneligibility.Title => "title",
            LeagueIneligibility.Subscription => "subscription",
            LeagueIneligibility.WeeklyLimit => "weeklyLimit",
            _ => "level",
        };

        /// <summary>
        /// Parsers fall back rather than fail: any value other than the known strings, including
        /// null or a non-string, reads as Random here and as Public in Visibility.
        /// </summary>
        public static SeatMode Seat(object raw) =>
            (raw as string) == "assigned" ? SeatMode.Assigned
            : (raw as string) == "choice" ? SeatMode.Choice : SeatMode.Random;

        public static LeagueVisibility Visibility(object raw) =>
            (raw as string) == "private" ? LeagueVisibility.Private : LeagueVisibility.Public;

        /// <summary>
        /// A non-string value becomes null through the cast and so reads as None, while an unknown
        /// string reads as Level.
        /// </summary>
        public static LeagueIneligibility Reason(object raw) => (raw as string) switch
        {
            "title" => LeagueIneligibility.Title,
            "subscription" => LeagueIneligibility.Subscription,
            "weeklyLimit" => LeagueIneligibility.WeeklyLimit,
            null => LeagueIneligibility.None,
            _ => LeagueIneligibility.Level,
        };
    }
}
