/*
 * Holds the creator's choices as plain public fields, checks them through
 * CompetitionChecks.Problem and turns them into the create-request dictionary. ToJson derives some
 * values instead of copying fields: prize amount, start mode and the league-only key depend on
 * other choices. Settings is a shared object that ToJson updates and normalises before it writes its
 * own keys into the same dictionary.
 */
using System;
using System.Collections.Generic;

namespace Fenverel.Tournaments
{
    /// <summary>Everything the creator chose, in one bag.</summary>
    public sealed class TournamentDraft
    {
        public string Name = "";
        public TournamentFormat Format = TournamentFormat.Knockout;
        public int Capacity = 8;
        public int EntryFee;
        public bool PrizeEnabled;
        public int PrizeHostAmount;
        public PrizeSource PrizeSource = PrizeSource.Host;
        public ScheduleMode ScheduleMode = ScheduleMode.Now;
        public DateTime? StartAt;
        public StartMode StartMode = StartMode.Auto;
        public int TurnSeconds;
        public int RoundsPerMatch = 5;
        public int LeagueMatches = 3;
        public int MinTitle;
        public bool SubscribersOnly;
        public string RoomId;
        /// <summary>
        /// The caller passes the clock, so the start-time rule is checked against that moment. The
        /// result is the first problem key, or null when the form is fine.
        /// </summary>
        public string Problem(DateTime now) =>
            CompetitionChecks.Problem(Name, PrizeEnabled, PrizeSource, PrizeHostAmount,
                EntryFee, ScheduleMode, StartAt, now);

        public readonly CompSettings Settings = new CompSettings(TournamentFormat.Knockout);
        public bool IsPublic = true;

        /// <summary>Wire-name body for the create request.</summary>
        public Dictionary<string, object> ToJson()
        {
            // prizeHostAmount is sent as 0 when the prize is off or fee-funded. startMode ignores
            // the StartMode field: a scheduled start is always sent as manual and an immediate one
            // as auto.
            var m = new Dictionary<string, object>
            {
                ["name"]           = Name.Trim(),
                ["format"]         = Wire.Name(Format),
                ["capacity"]       = Capacity,
                ["entryFee"]       = EntryFee,
                ["prizeEnabled"]   = PrizeEnabled,
                ["prizeHostAmount"] = PrizeEnabled && PrizeSource != PrizeSource.Fees ? PrizeHostAmount : 0,
                ["prizeSource"]    = Wire.Name(PrizeSource),
                ["scheduleMode"]   = Wire.Name(ScheduleMode),
                ["startMode"]      = Wire.Name(ScheduleMode == ScheduleMode.Scheduled ? StartMode.Manual : StartMode.Auto),
                ["roundsPerMatch"] = MatchLength.WireRounds(Settings.Game, RoundsPerMatch),
                ["minTitle"]       = TitleGate.Rank(MinTitle),
            };
            // roomId is sent only when one is set.
            if (RoomId != null) m["roomId"] = RoomId;
            // startAt is sent only for a scheduled start that has a date, so a StartAt left over
            // while the mode is Now never goes out.
            if (ScheduleMode == ScheduleMode.Scheduled && StartAt.HasValue)
                m["startAt"] = Wire.Iso(StartAt.Value);
            if (Format == TournamentFormat.League) m["leagueMatches"] = LeagueMatches;
            m["visibility"]      = IsPublic ? "public" : "private";
            m["subscribersOnly"] = SubscribersOnly;
            // Settings' keys are written last, after Format is copied into it and it is normalised, so
            // ToJson also changes Settings itself.
            Settings.Format = Format;
            Settings.Normalize();
            Settings.Write(m);
            return m;
        }
    }
}
