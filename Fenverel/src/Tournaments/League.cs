/*
 * Turns a league's server reply into display models and answers the questions the league screens
 * ask of them. League.FromJson reads the summary fields and returns null when there is no id.
 * LeagueDetail.FromJson reuses it on the same object, then adds the viewer's state, scoring,
 * tables, the next match time with the server clock offset, and the entry rows. The detail's
 * properties combine League.Status, League.Visibility and the viewer's flags to decide which
 * buttons and counters show. Standings orders a copy of the entries and leaves the served list
 * untouched.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Json;

namespace Fenverel.Tournaments
{
    /// <summary>
    /// Whether the viewer may join the league, as the server judged it, and why
    /// not when refused.
    /// </summary>
    /// <remarks>Display-only — the server enforces the same condition and says
    /// why it refused.</remarks>
    public sealed class LeagueEligibility
    {
        public bool Eligible = true;
        public LeagueIneligibility Reason;
        public int? MyTitle;                   // null = not served; hide, do not guess

        public static LeagueEligibility FromJson(object raw)
        {
            var j = raw as Dictionary<string, object>;
            // A non-object yields null rather than an eligible default, so League.Eligibility may
            // be null.
            if (j == null) return null;
            // Eligible is true when the key is missing or not a boolean; Reason is None only when
            // no string reason was sent, as LeagueWire.Reason maps it.
            return new LeagueEligibility
            {
                Eligible = Wire.Get(j, "eligible") is bool b ? b : true,
                Reason = LeagueWire.Reason(Wire.Get(j, "reason")),
                MyTitle = TitleGate.OfRank(Wire.Get(j, "title")),
            };
        }
    }

    public sealed class League
    {
        public string Id;
        public string Code = "";
        public string Name = "";
        /// <summary>Default true: an absent format key reads as a league; any
        /// other format value makes it false.</summary>
        public bool IsLeague = true;
        public int Capacity;
        public int Joined;
        public int EntryFee;
        public bool PrizeEnabled;
        public PrizeSource PrizeSource;

        public int PrizePot;

        public int PrizePotMax;

        public int PrizeHostAmount;
        public ScheduleMode ScheduleMode;
        public DateTime? StartAt;
        public StartMode StartMode;
        public int RoundsPerMatch = 5;
        public int LeagueMatches = 3;
        public int TurnSeconds;
        public TournamentStatus Status;

        public int Stage = 0;
        public TournamentPerson Host;
        public LeagueVisibility Visibility;
        public bool Official;
        public string SeasonId;
        public int MinTitle;
        public int MinLevel;
        public bool SubscribersOnly;
        public SeatMode SeatMode;
        public LeagueEligibility Eligibility;

        /// <summary>The game's own shape.</summary>
        public CompShape Shape = new CompShape();

        /// <summary>The prizes beyond coin — prize XP and VIP days.</summary>
        public PrizeExtras Extras = new PrizeExtras();

        /// <summary>
        /// 0 open · 1 running · 2 otherwise. One sort key client-side.
        /// </summary>
        public int StatusRank => Status switch
        {
            TournamentStatus.Open => 0,
            TournamentStatus.Running => 1,
            _ => 2,
        };

        public static League FromJson(object raw)
        {
            var j = raw as Dictionary<string, object>;
            string id = JsonRead.Str(j, "id", null);
            // No id string means no league: the reader returns null, and LeagueDetail.FromJson
            // passes that null on.
            if (id == null) return null;
            // Kept as a raw object so that a missing format counts as a league, while a non-string
            // format, like any string other than "league", makes IsLeague false.
            object fmt = Wire.Get(j, "format");
            return new League
            {
                Id = id,
                Code = JsonRead.Str(j, "code", ""),
                Name = JsonRead.Str(j, "name", ""),
                IsLeague = fmt == null || (fmt as string) == "league",
                Capacity = JsonRead.Int(j, "capacity", 0),
                Joined = JsonRead.Int(j, "joined", 0),
                EntryFee = JsonRead.Int(j, "entryFee", 0),
                PrizeEnabled = JsonRead.Bool(j, "prizeEnabled", false),
                PrizeSource = Wire.Source(Wire.Get(j, "prizeSource")),
                PrizePot = JsonRead.Int(j, "prizePot", 0),
                PrizePotMax = JsonRead.Int(j, "prizePotMax", 0),
                PrizeHostAmount = JsonRead.Int(j, "prizeHostAmount", 0),
                ScheduleMode = Wire.Schedule(Wire.Get(j, "scheduleMode")),
                StartAt = Wire.Date(j, "startAt"),
                StartMode = Wire.Start(Wire.Get(j, "startMode")),
                RoundsPerMatch = JsonRead.Int(j, "roundsPerMatch", 0),
                LeagueMatches = JsonRead.Int(j, "leagueMatches", 0),
                TurnSeconds = JsonRead.Int(j, "turnSeconds", 0),
                Status = Wire.Status(Wire.Get(j, "status")),
                Stage = JsonRead.Int(j, "stage", 0),
                Host = TournamentPerson.FromJson(Wire.Get(j, "host")),
                Visibility = LeagueWire.Visibility(Wire.Get(j, "visibility")),
                Official = JsonRead.Bool(j, "official", false),
                SeasonId = JsonRead.Str(j, "seasonId", null),
                MinTitle = TitleGate.FromJson(Wire.Get(j, "minTitle")),
                MinLevel = JsonRead.Int(j, "minLevel", 0),
                SubscribersOnly = JsonRead.Bool(j, "subscribersOnly", false),
                SeatMode = LeagueWire.Seat(Wire.Get(j, "seatMode")),
                Eligibility = LeagueEligibility.FromJson(Wire.Get(j, "eligibility")),
                Shape = CompShape.FromJson(j),
                Extras = PrizeExtras.FromJson(j),
            };
        }

        /// <summary>The phase a card shows — the server's status, with a league
        /// whose firing time lies ahead calling itself what it is.</summary>
        public LeaguePhase PhaseAt(DateTime now)
        {
            // Running, Finished and Cancelled pass straight through; Open and any other status
            // become Scheduled while StartAt is still after now and Available otherwise. DateTime
            // comparison ignores Kind, so now must be on the same clock as StartAt.
            return Status switch
            {
                TournamentStatus.Running => LeaguePhase.Running,
                TournamentStatus.Finished => LeaguePhase.Finished,
                TournamentStatus.Cancelled => LeaguePhase.Cancelled,
                _ => StartAt.HasValue && StartAt.Value > now ? LeaguePhase.Scheduled : LeaguePhase.Available,
            };
        }

        /// <summary>A lock to show — any floor is the host's wall.</summary>
        public bool Gated => TitleGate.Gates(MinTitle) || MinLevel > 0 || SubscribersOnly;

        /// <summary>
        /// A reply without a capacity key gives Capacity 0, and then a league with 0 joined already
        /// counts as full.
        /// </summary>
        public bool Full => Joined >= Capacity;
    }

    /// <summary>
    /// One row of the full table, with the seat this person holds and where it
    /// ended.
    /// </summary>
    public sealed class LeagueEntry
    {
        public TournamentPerson Person;
        public int Points;
        public int Wins;
        public int Total;
        public int Played;
        /// <summary>
        /// Null when no seat was served; SeatHolder never matches such a row, because a null int?
        /// never equals a seat number.
        /// </summary>
        public int? Seat;
        /// <summary>
        /// Null for a row not yet placed; Standings sorts these after every placed row.
        /// </summary>
        public int? Place;
        public List<StageResult> Stages = new List<StageResult>();

        public static LeagueEntry FromJson(object raw)
        {
            // The person is read from the same object as the row, so the person's fields sit
            // beside points and wins; a row without a readable person is dropped.
            TournamentPerson person = TournamentPerson.FromJson(raw);
            if (person == null) return null;
            var j = raw as Dictionary<string, object>;
            return new LeagueEntry
            {
                Person = person,
                Points = JsonRead.Int(j, "points", 0),
                Wins = JsonRead.Int(j, "wins", 0),
                Total = JsonRead.Int(j, "total", 0),
                Played = JsonRead.Int(j, "matchesPlayed", 0),
                Seat = Wire.IntOrNull(j, "seat"),
                Place = Wire.IntOrNull(j, "place"),
                Stages = CompetitionWire.Stages(j),
            };
        }
    }

    public sealed class LeagueDetail
    {
        public League League;
        public readonly List<LeagueEntry> Entries = new List<LeagueEntry>();
        public CompetitionMe Me = new CompetitionMe();
        public string WinnerUserId;
        public int PrizeAwarded;
        /// <summary>
        /// 2 when the reply leaves minPlayersToStart out.
        /// </summary>
        public int MinPlayersToStart = 2;
        public CompetitionScoring Scoring = new CompetitionScoring();
        public CompetitionDetail Competition;

        /// <summary>The next match's time, in UTC.</summary>
        public DateTime? NextMatchAtUtc;

        /// <summary>serverTime minus the local clock at read — the offset that
        /// makes the countdown server time.</summary>
        public TimeSpan Skew;

        /// <summary>Seconds until the next match, or -1 with none scheduled.</summary>
        public int SecondsToNext(DateTime utcNow)
        {
            if (!NextMatchAtUtc.HasValue) return -1;
            // Skew moves the local clock onto server time. Example: next match at 12:00:10, utcNow
            // 12:00:00 and Skew +2 s leave 8 s; 7.2 s left would show as 8 through the ceiling,
            // and a time already passed shows 0.
            double left = (NextMatchAtUtc.Value - (utcNow + Skew)).TotalSeconds;
            return left <= 0 ? 0 : (int)Math.Ceiling(left);
        }
        /// <summary>
        /// Filled from the detail's tables list in served order; LiveTables builds a filtered,
        /// sorted copy each call.
        /// </summary>
        public List<CompetitionLiveTable> Tables = new List<CompetitionLiveTable>();
        /// <summary>
        /// League is set by FromJson before the detail is returned, and this and the properties
        /// below read it without a null check.
        /// </summary>
        public bool Finished => League.Status == TournamentStatus.Finished;

        /// <summary>Running, and public, hosted by me, or watchable by me.</summary>
        public bool WatchOffered => League.Status == TournamentStatus.Running
            && (League.Visibility == LeagueVisibility.Public || Me.IsHost || (Competition != null && Competition.Me.CanWatch));

        /// The watchable tables, by stage and table.
        public List<CompetitionLiveTable> LiveTables() => CompetitionWire.Live(Tables);

        /// <summary>The host's Start button, while the league is open.</summary>
        public bool ShowsStart => Me.IsHost && League.Status == TournamentStatus.Open;
        /// <summary>Open and not yet full.</summary>
        public bool TakingPlayers => League.Status == TournamentStatus.Open && League.Joined < League.Capacity;

        /// <summary>
        /// Needs free seats plus either the host or a joined viewer; an outsider never gets the
        /// invite, even while seats are free.
        /// </summary>
        public bool CanInvite => TakingPlayers && (Me.IsHost || Me.Joined);

        public LeagueEntry EntryOf(string userId)
        {
            // A null id, such as an absent winnerUserId, finds nothing; otherwise the first entry
            // with that user id is returned.
            if (userId == null) return null;
            foreach (LeagueEntry e in Entries)
                if (e.Person.UserId == userId) return e;
            return null;
        }

        public string SeatHolder(int seat)
        {
            // The first entry holding the seat wins; null means the seat is empty.
            foreach (LeagueEntry e in Entries)
                if (e.Seat == seat) return e.Person.UserId;
            return null;
        }

        /// <summary>
        /// The table in its true order: placed rows first, and the tiebreak
        /// chain among the unranked.
        /// </summary>
        public List<LeagueEntry> Standings()
        {
            // Each entry's served index, the last tiebreak, so rows equal on everything keep their
            // served order even though List.Sort is not stable.
            var order = new Dictionary<LeagueEntry, int>();
            for (int i = 0; i < Entries.Count; i++) order[Entries[i]] = i;

            var sorted = new List<LeagueEntry>(Entries);
            sorted.Sort((a, b) =>
            {
                // An absent place becomes 1048576, so unplaced rows sort after every placed one,
                // while rows with equal places fall through to the tiebreaks.
                int pa = a.Place ?? 1048576, pb = b.Place ?? 1048576;
                if (pa != pb) return pa.CompareTo(pb);
                // The null-place arm's order: points, wins, then total,
                // then the order served.
                if (a.Points != b.Points) return b.Points.CompareTo(a.Points);
                if (a.Wins != b.Wins) return b.Wins.CompareTo(a.Wins);
                // Points and wins rank highest first, total lowest first. Example: two unplaced
                // rows with 9 points and 3 wins, and totals 40 and 55, list the 40 row first.
                if (a.Total != b.Total) return a.Total.CompareTo(b.Total);
                return order[a].CompareTo(order[b]);
            });
            return sorted;
        }

        /// <summary>Who the server awarded the prize to — nothing is
        /// recomputed.</summary>
        public string WinnerName() => EntryOf(WinnerUserId)?.Person.Name;
        public int MatchesDone;

        public static LeagueDetail FromJson(object raw)
        {
            // The summary comes from the same object, so a detail without an id is null as well.
            League l = League.FromJson(raw);
            if (l == null) return null;
            var j = raw as Dictionary<string, object>;
            var d = new LeagueDetail
            {
                League = l,
                WinnerUserId = JsonRead.Str(j, "winnerUserId", null),
                PrizeAwarded = JsonRead.Int(j, "prizeAwarded", 0),
                Me = CompetitionMe.FromJson(Wire.Get(j, "me")),
                MinPlayersToStart = JsonRead.Int(j, "minPlayersToStart", 2),
                MatchesDone = JsonRead.Int(j, "matchesDone", 0),
                Tables = CompetitionWire.Tables(j),
                Scoring = CompetitionScoring.FromJson(Wire.Get(j, "scoring")),
                Competition = CompetitionDetail.FromJson(raw),
            };
            // Converted to UTC so SecondsToNext can compare it with a UTC now.
            DateTime? nextMatchAt = Wire.Date(j, "nextMatchAt");
            if (nextMatchAt.HasValue) d.NextMatchAtUtc = nextMatchAt.Value.ToUniversalTime();
            DateTime? serverTime = Wire.Date(j, "serverTime");
            // Skew is taken once, against DateTime.UtcNow at parse time; without serverTime it
            // stays zero and the countdown runs on the local clock.
            if (serverTime.HasValue) d.Skew = serverTime.Value.ToUniversalTime() - DateTime.UtcNow;
            // For an official league, Me goes through OfficialGuard.Apply before the detail is
            // returned.
            if (l.Official) OfficialGuard.Apply(d.Me);
            object entries = JsonRead.List(j, "entries");
            // Rows whose person cannot be read are skipped, so Entries may be shorter than the
            // served list.
            if (entries is List<object> list)
                foreach (object o in list)
                {
                    LeagueEntry e = LeagueEntry.FromJson(o);
                    if (e != null) d.Entries.Add(e);
                }
            return d;
        }
    }

}
