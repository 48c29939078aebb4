/*
 * Maps the tournament wire format to client models. Wire converts between enum values and their
 * wire strings, and reads loosely typed JSON values, dates and nulls. TitleGate converts ladder
 * ranks to indices and back. Each remaining class reads one JSON object through FromJson.
 * TournamentDetail builds on a TournamentCard read from the same object, then adds entries,
 * tables, the viewer's permissions and derived flags such as ShowsStart. Unknown or missing enum
 * strings fall back to a fixed default instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Fenverel.Core.Json;

namespace Fenverel.Tournaments
{
    /// <summary>
    /// Shared by every reader in this file; its readers take the untyped values a JSON parser
    /// produces.
    /// </summary>
    public static class Wire
    {
        // Every wire name is written out explicitly.
        public static string Name(TournamentFormat f) { return f == TournamentFormat.League ? "league" : "knockout"; }
        /// <summary>
        /// Maps an enum to its wire string. A value not named in the switch maps to host, and the
        /// other Name overloads likewise fall back to their last return.
        /// </summary>
        public static string Name(PrizeSource s)
        {
            switch (s) { case PrizeSource.Fees: return "fees"; case PrizeSource.Both: return "both"; }
            return "host";
        }
        public static string Name(ScheduleMode s) { return s == ScheduleMode.Scheduled ? "scheduled" : "now"; }
        public static string Name(StartMode s) { return s == StartMode.Auto ? "auto" : "manual"; }
        public static string Name(TournamentStatus s)
        {
            switch (s)
            {
                case TournamentStatus.Running: return "running";
                case TournamentStatus.Finished: return "finished";
                case TournamentStatus.Cancelled: return "cancelled";
            }
            return "open";
        }
        public static string Name(TournamentScope s)
        {
            switch (s) { case TournamentScope.Joined: return "joined"; case TournamentScope.Mine: return "mine"; }
            return "open";
        }

        /// <summary>
        /// Each reader takes a raw JSON value. A non-string or unknown string takes the default
        /// branch, so Format(null) is Knockout and Status of an unknown word is Open.
        /// </summary>
        public static TournamentFormat Format(object raw)
        {
            return (raw as string) == "league" ? TournamentFormat.League : TournamentFormat.Knockout;
        }
        public static PrizeSource Source(object raw)
        {
            switch (raw as string)
            {
                case "fees": return PrizeSource.Fees;
                case "both": return PrizeSource.Both;
                default: return PrizeSource.Host;
            }
        }
        public static ScheduleMode Schedule(object raw)
        {
            return (raw as string) == "scheduled" ? ScheduleMode.Scheduled : ScheduleMode.Now;
        }
        public static StartMode Start(object raw)
        {
            return (raw as string) == "auto" ? StartMode.Auto : StartMode.Manual;
        }
        public static TournamentStatus Status(object raw)
        {
            switch (raw as string)
            {
                case "running": return TournamentStatus.Running;
                case "finished": return TournamentStatus.Finished;
                case "cancelled": return TournamentStatus.Cancelled;
                default: return TournamentStatus.Open;
            }
        }
        public static TableStatus Table(object raw)
        {
            switch (raw as string)
            {
                case "playing": return TableStatus.Playing;
                case "done": return TableStatus.Done;
                case "waiting": return TableStatus.Waiting;
                case "cancelled": return TableStatus.Cancelled;
                default: return TableStatus.Pending;
            }
        }
        /// <summary>
        /// Why the host's Start button is not live. "auto" means the
        /// competition starts by itself.
        /// </summary>
        public static StartBlocker Blocker(object raw)
        {
            // Anything other than the three known strings, including an absent value, means None.
            switch (raw as string)
            {
                case "players": return StartBlocker.Players;
                case "notYet": return StartBlocker.NotYet;
                case "auto": return StartBlocker.Auto;
                default: return StartBlocker.None;
            }
        }

        /// <summary>
        /// A null map, a missing key and a stored null all return null, so callers cannot tell them
        /// apart.
        /// </summary>
        public static object Get(Dictionary<string, object> m, string key)
        {
            object v;
            return m != null && m.TryGetValue(key, out v) ? v : null;
        }

        /// <summary>Nullable int; JSON numbers arrive as long or double.</summary>
        public static int? IntOrNull(Dictionary<string, object> m, string key)
        {
            // A double is truncated toward zero, so 2.9 becomes 2; strings and other types give
            // null.
            var v = Get(m, key);
            if (v is long) return (int)(long)v;
            if (v is double) return (int)(double)v;
            return null;
        }

        /// <summary>
        /// Parses an Instant to local time; null or blank is null.
        /// </summary>
        public static DateTime? Date(Dictionary<string, object> m, string key)
        {
            // Empty or unparsable text gives null rather than throwing.
            var s = JsonRead.Str(m, key, null);
            if (string.IsNullOrEmpty(s)) return null;
            DateTime d;
            // RoundtripKind keeps the Kind the text carries. A trailing Z parses as UTC, and
            // ToLocalTime shifts it to local time. Text with no zone is Unspecified, which
            // ToLocalTime treats as UTC.
            if (!DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d))
                return null;
            return d.ToLocalTime();
        }

        public static string Iso(DateTime local)
        {
            // Sends any time as UTC with milliseconds and a literal Z, mirroring Date; a value
            // whose Kind is already Utc passes through ToUniversalTime unchanged.
            return local.ToUniversalTime().ToString(
                "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Ladder title indices. The wire carries the 1-based title; the client
    /// keeps the 0-based index, converting with these functions.
    /// </summary>
    public static class TitleGate
    {
        /// <summary>Open to everyone.</summary>
        public const int DefaultMin = 0;

        /// <summary>
        /// The highest ladder index.
        /// </summary>
        public const int Highest = 5;

        /// <summary>
        /// Error key for a player whose title is below the gate.
        /// </summary>
        public const string RefusalKey = "TITLE_TOO_LOW";

        /// <summary>
        /// Error key for a friend whose title is below the gate.
        /// </summary>
        public const string FriendRefusalKey = "TOURNAMENT_FRIEND_TITLE_TOO_LOW";

        /// <summary>
        /// Error key for a gate that can no longer be changed.
        /// </summary>
        public const string LockedKey = "TOURNAMENT_MIN_TITLE_LOCKED";

        /// <summary>ladder index from a wire value; null when absent or out of range.</summary>
        public static int? OfRank(object raw)
        {
            // Accepts only JSON numbers, and a double is truncated before the range check.
            // Example: 3 gives index 2, 6 gives Highest, and 0, 7 or a string give null.
            long v;
            if (raw is long) v = (long)raw;
            else if (raw is double) v = (long)(double)raw;
            else return null;
            return v >= 1 && v <= 6 ? (int)v - 1 : (int?)null;
        }

        /// <summary>ladder index; DEFAULT when absent or out of range.</summary>
        public static int FromJson(object raw)
        {
            // Example: an absent value, 0 or 9 all give DefaultMin, so a bad value leaves the
            // competition open to everyone.
            return OfRank(raw) ?? DefaultMin;
        }

        /// <summary>The wire value that represents this index.</summary>
        public static int Rank(int title)
        {
            // Inverse of OfRank for indices 0 to Highest; index 2 goes out as 3.
            return title + 1;
        }

        /// <summary>True when the index actually gates anyone.</summary>
        public static bool Gates(int min)
        {
            return min > DefaultMin;
        }

        /// <summary>
        /// True when the given index meets the minimum.
        /// </summary>
        public static bool Allows(int min, int mine)
        {
            // Both values are 0-based indices, and an equal index is allowed, so a gate of 0
            // admits every index.
            return mine >= min;
        }
    }

    public sealed class TournamentPerson
    {
        public string UserId;
        public string Name;
        public string AvatarId;

        public static TournamentPerson FromJson(object raw)
        {
            var m = raw as Dictionary<string, object>;
            var id = JsonRead.Str(m, "userId", null);
            // Returns null for a non-object or a missing userId, so TournamentEntry drops the row
            // and TournamentCard leaves Host null.
            if (m == null || id == null) return null;
            return new TournamentPerson
            {
                UserId = id,
                Name = JsonRead.Str(m, "name", ""),
                AvatarId = JsonRead.Str(m, "avatarId", null),
            };
        }
    }

    /// <summary>
    /// Whether the viewer may enter a competition.
    /// </summary>
    public sealed class TournamentEligibility
    {
        public bool Eligible = true;

        /// <summary>Machine reason, e.g. "title"; null when absent.</summary>
        public string Reason;

        /// <summary>The viewer's own ladder index; null when absent.</summary>
        public int? MyTitle;

        /// <summary>not eligible <b>because</b> the title gate refused.</summary>
        public bool TitleTooLow { get { return !Eligible && Reason == "title"; } }

        public static TournamentEligibility FromJson(object raw)
        {
            var m = raw as Dictionary<string, object>;
            if (m == null) return null;
            var e = new TournamentEligibility();
            object v = Wire.Get(m, "eligible");
            // Only an explicit boolean false makes the viewer ineligible; a missing or non-boolean
            // eligible value keeps true.
            e.Eligible = !(v is bool) || (bool)v;
            e.Reason = JsonRead.Str(m, "reason", null);
            // The title arrives 1-based and is stored as a ladder index; it is null when outside 1
            // to 6.
            e.MyTitle = TitleGate.OfRank(Wire.Get(m, "title"));
            return e;
        }
    }

    /// <summary>
    /// The list-level summary of a competition; TournamentDetail wraps one read from the same
    /// object.
    /// </summary>
    public sealed class TournamentCard
    {
        public string Id;
        public string Code = "";
        public string Name = "";
        public TournamentFormat Format;
        public int Capacity;
        public int Joined;
        public int EntryFee;
        public bool PrizeEnabled;
        public PrizeSource PrizeSource;
        public int PrizeHostAmount;
        public int PrizePot;
        public int PrizePotMax;
        public ScheduleMode ScheduleMode;
        public DateTime? StartAt;
        public StartMode StartMode;
        public int RoundsPerMatch;
        public int LeagueMatches;
        public int TurnSeconds;
        public TournamentStatus Status;
        public int Stage;
        public TournamentPerson Host;

        /// <summary>
        /// Minimum ladder index; open to everyone at DEFAULT.
        /// </summary>
        public int MinTitle;

        /// <summary>
        /// Whether the viewer may enter; null when absent.
        /// </summary>
        public TournamentEligibility Eligibility;

        public bool IsPublic = true;
        public CompShape Shape = new CompShape();
        public PrizeExtras Extras = new PrizeExtras();
        public bool Official;

        public static TournamentCard FromJson(object raw)
        {
            var m = raw as Dictionary<string, object>;
            var id = JsonRead.Str(m, "id", null);
            if (m == null || id == null) return null;
            // FromJson requires a non-null id before calling Fill, and Fill overwrites every other
            // field from the same object.
            var c = new TournamentCard { Id = id };
            c.Fill(m);
            return c;
        }

        internal void Fill(Dictionary<string, object> j)
        {
            Code = JsonRead.Str(j, "code", "");
            Name = JsonRead.Str(j, "name", "");
            Format = Wire.Format(Wire.Get(j, "format"));
            // Missing numbers default to 0, so a card with no capacity reads as full in
            // TournamentDetail.TakingPlayers.
            Capacity = JsonRead.Int(j, "capacity", 0);
            Joined = JsonRead.Int(j, "joined", 0);
            EntryFee = JsonRead.Int(j, "entryFee", 0);
            PrizeEnabled = JsonRead.Bool(j, "prizeEnabled", false);
            PrizeSource = Wire.Source(Wire.Get(j, "prizeSource"));
            PrizeHostAmount = JsonRead.Int(j, "prizeHostAmount", 0);
            PrizePot = JsonRead.Int(j, "prizePot", 0);
            PrizePotMax = JsonRead.Int(j, "prizePotMax", 0);
            ScheduleMode = Wire.Schedule(Wire.Get(j, "scheduleMode"));
            StartAt = Wire.Date(j, "startAt");
            StartMode = Wire.Start(Wire.Get(j, "startMode"));
            RoundsPerMatch = JsonRead.Int(j, "roundsPerMatch", 0);
            LeagueMatches = JsonRead.Int(j, "leagueMatches", 0);
            TurnSeconds = JsonRead.Int(j, "turnSeconds", 0);
            Status = Wire.Status(Wire.Get(j, "status"));
            Stage = JsonRead.Int(j, "stage", 0);
            Host = TournamentPerson.FromJson(Wire.Get(j, "host"));
            // A missing or out-of-range minTitle reads as DefaultMin, which means no gate.
            MinTitle = TitleGate.FromJson(Wire.Get(j, "minTitle"));
            // Eligibility is null when the server sends no eligibility object, which differs from
            // an eligible viewer.
            Eligibility = TournamentEligibility.FromJson(Wire.Get(j, "eligibility"));
            // Only the exact string private hides the card; an absent visibility counts as public.
            IsPublic = JsonRead.Str(j, "visibility", null) != "private";
            Shape = CompShape.FromJson(j);
            // This flag makes TournamentDetail.FromJson apply OfficialGuard to the viewer's
            // permissions.
            Official = JsonRead.Bool(j, "official", false);
            Extras = PrizeExtras.FromJson(j);
        }
    }

    public sealed class TournamentEntry
    {
        public TournamentPerson Person;
        public int? EliminatedAtStage;
        public int Total;
        public int MatchesPlayed;
        public int Wins;
        public int? Place;
        public List<StageResult> Stages = new List<StageResult>();

        public static TournamentEntry FromJson(object raw)
        {
            // The entry's person is read from the same object, so an entry without a userId comes
            // back null.
            var p = TournamentPerson.FromJson(raw);
            var m = raw as Dictionary<string, object>;
            if (p == null) return null;
            return new TournamentEntry
            {
                Person = p,
                EliminatedAtStage = Wire.IntOrNull(m, "eliminatedAtStage"),
                Total = JsonRead.Int(m, "total", 0),
                MatchesPlayed = JsonRead.Int(m, "matchesPlayed", 0),
                Wins = JsonRead.Int(m, "wins", 0),
                Place = Wire.IntOrNull(m, "place"),
                Stages = CompetitionWire.Stages(m),
            };
        }
    }

    /// <summary>
    /// The viewer's own table, read from the myTable object inside me.
    /// </summary>
    public sealed class CompetitionTable
    {
        public string Id = "";
        public int Stage;
        public TableStatus Status;

        public string RoomId;
        public string MatchId;

        public bool Playable
        {
            // All three must hold: a playing table without a room id or a match id is not
            // playable.
            get { return Status == TableStatus.Playing && MatchId != null && RoomId != null; }
        }

        public static CompetitionTable FromMe(object raw)
        {
            var m = raw as Dictionary<string, object>;
            if (m == null) return null;
            return new CompetitionTable
            {
                Id = JsonRead.Str(m, "tableId", ""),
                Stage = JsonRead.Int(m, "stage", 0),
                Status = Wire.Table(Wire.Get(m, "status")),
                RoomId = JsonRead.Str(m, "roomId", null),
                MatchId = JsonRead.Str(m, "matchId", null),
            };
        }
    }

    public sealed class CompetitionMe
    {
        public bool Joined;
        public bool IsHost;
        public bool CanJoin;
        public bool CanLeave;
        public bool CanStart;
        public bool CanCancel;
        public bool CanChooseSeat;
        public bool CanAssignSeats;

        /// <summary>
        /// Why the host cannot start yet.
        /// </summary>
        public StartBlocker StartBlocker;

        public bool CanEditMinTitle;
        public CompetitionTable MyTable;

        public static CompetitionMe FromJson(object raw)
        {
            var m = raw as Dictionary<string, object>;
            // A missing or malformed me object yields an instance with every bool flag false,
            // never null, so TournamentDetail can read Me without a null check.
            if (m == null) return new CompetitionMe();
            return new CompetitionMe
            {
                Joined = JsonRead.Bool(m, "joined", false),
                IsHost = JsonRead.Bool(m, "isHost", false),
                CanJoin = JsonRead.Bool(m, "canJoin", false),
                CanLeave = JsonRead.Bool(m, "canLeave", false),
                CanStart = JsonRead.Bool(m, "canStart", false),
                CanCancel = JsonRead.Bool(m, "canCancel", false),
                CanChooseSeat = JsonRead.Bool(m, "canChooseSeat", false),
                CanAssignSeats = JsonRead.Bool(m, "canAssignSeats", false),
                StartBlocker = Wire.Blocker(Wire.Get(m, "startBlocker")),
                CanEditMinTitle = JsonRead.Bool(m, "canEditMinTitle", false),
                MyTable = CompetitionTable.FromMe(Wire.Get(m, "myTable")),
            };
        }
    }

    /// <summary>
    /// The full view of one competition: the card plus entries, tables and the viewer's
    /// permissions, with flags derived from them.
    /// </summary>
    public sealed class TournamentDetail
    {
        public TournamentCard Card;
        public string RoomId;
        public string WinnerUserId;
        public int PrizeAwarded;
        public readonly List<TournamentEntry> Entries = new List<TournamentEntry>();
        public CompetitionMe Me = new CompetitionMe();

        /// <summary>Live-table data; may be absent.</summary>
        public CompetitionDetail Competition;

        /// <summary>Fewest players needed to start.</summary>
        public int MinPlayersToStart = 2;

        /// <summary>
        /// The competition's tables as read from the detail response.
        /// </summary>
        public List<CompetitionLiveTable> Tables = new List<CompetitionLiveTable>();

        public CompetitionScoring Scoring = new CompetitionScoring();

        /// <summary>
        /// Example: the host of an open card sees Start; once the status is running, or for a
        /// non-host, it is hidden.
        /// </summary>
        public bool ShowsStart { get { return Me.IsHost && Card.Status == TournamentStatus.Open; } }
        /// <summary>
        /// Requires free room: with Capacity 8 and Joined 8 this is false, and a Capacity of 0
        /// never takes players.
        /// </summary>
        public bool TakingPlayers { get { return Card.Status == TournamentStatus.Open && Card.Joined < Card.Capacity; } }
        public bool WatchOffered
        {
            get
            {
                // Only running competitions are watchable. A private one is offered to its host,
                // or when Competition grants CanWatch; a null Competition fails that last test.
                return Card.Status == TournamentStatus.Running
                       && (Card.IsPublic || Me.IsHost
                           || (Competition != null && Competition.Me.CanWatch));
            }
        }

        public List<CompetitionLiveTable> LiveTables()
        {
            // CompetitionWire.Live filters on every call, so the result follows the current Tables
            // list.
            return CompetitionWire.Live(Tables);
        }

        public bool CanInvite
        {
            // Example: an open card with free seats lets the host or a joined player invite, but
            // not an outsider.
            get { return TakingPlayers && (Me.IsHost || Me.Joined); }
        }

        public static TournamentDetail FromJson(object raw)
        {
            // Card and detail read the same object, so a missing id makes the whole detail null.
            var card = TournamentCard.FromJson(raw);
            var m = raw as Dictionary<string, object>;
            if (card == null) return null;
            var d = new TournamentDetail
            {
                Card = card,
                RoomId = JsonRead.Str(m, "roomId", null),
                WinnerUserId = JsonRead.Str(m, "winnerUserId", null),
                PrizeAwarded = JsonRead.Int(m, "prizeAwarded", 0),
                Me = CompetitionMe.FromJson(Wire.Get(m, "me")),
                MinPlayersToStart = JsonRead.Int(m, "minPlayersToStart", 2),
                Tables = CompetitionWire.Tables(m),
                Scoring = CompetitionScoring.FromJson(Wire.Get(m, "scoring")),
                Competition = CompetitionDetail.FromJson(raw),
            };
            // Entries whose person lacks a userId are skipped, which keeps Entries free of nulls.
            var list = JsonRead.List(m, "entries");
            if (list != null)
                foreach (var e in list)
                {
                    var entry = TournamentEntry.FromJson(e);
                    if (entry != null) d.Entries.Add(entry);
                }
            // Runs after Me is read, so the server's host flags are overwritten for official
            // competitions.
            if (card.Official) OfficialGuard.Apply(d.Me);
            return d;
        }

        /// <summary>
        /// The entries ordered by place, then total, then the server's order.
        /// </summary>
        public List<TournamentEntry> Standings()
        {
            // Sorts a copy and leaves Entries in server order.
            var dst = new List<TournamentEntry>(Entries);
            // stable on the server's order
            var order = new Dictionary<TournamentEntry, int>();
            for (var i = 0; i < Entries.Count; i++) order[Entries[i]] = i;
            dst.Sort(delegate (TournamentEntry a, TournamentEntry b)
            {
                // A missing place becomes 1048576, so unplaced entries follow every placed one;
                // among equal places the lower total comes first. Example: places 2, none and 1
                // order as 1, 2, then none.
                var pa = a.Place ?? 1048576;
                var pb = b.Place ?? 1048576;
                if (pa != pb) return pa.CompareTo(pb);
                if (a.Total != b.Total) return a.Total.CompareTo(b.Total);
                return order[a].CompareTo(order[b]);
            });
            return dst;
        }

        public string WinnerName()
        {
            // Scans the entries in order. A null or unmatched WinnerUserId returns null, because
            // every entry has a non-null UserId.
            foreach (var e in Entries)
                if (e.Person.UserId == WinnerUserId) return e.Person.Name;
            return null;
        }
    }

    /// <summary>A finished tournament on the profile.</summary>
    public sealed class WonTournament
    {
        public string Id;
        public string Name;
        public TournamentFormat Format;
        public DateTime? FinishedAt;
        public int Prize;
        public int Players;

        public static WonTournament FromJson(object raw)
        {
            var m = raw as Dictionary<string, object>;
            var id = JsonRead.Str(m, "id", null);
            // Only a missing id rejects the row; the other fields take their defaults.
            if (id == null) return null;
            return new WonTournament
            {
                Id = id,
                Name = JsonRead.Str(m, "name", ""),
                Format = Wire.Format(Wire.Get(m, "format")),
                FinishedAt = Wire.Date(m, "finishedAt"),
                Prize = JsonRead.Int(m, "prize", 0),
                Players = JsonRead.Int(m, "players", 0),
            };
        }
    }
}
