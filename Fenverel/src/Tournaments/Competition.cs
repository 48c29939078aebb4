using System;
using System.Collections.Generic;
using Fenverel.Core.Json;

namespace Fenverel.Tournaments
{
    /// <summary>The player's own standing in a competition, as the server reports it.</summary>
    public sealed class CompMe
    {
        public EntryStatus? Status;
        public string Role;
        /// <summary>
        /// Place in the signup order, counted across the seats and the waiting list alike;
        /// MyWaitingNumber subtracts the seat count from it.
        /// </summary>
        public int? Queue;
        /// <summary>
        /// Starts true and reads as true when the field is absent, so a missing answer never raises
        /// PayWarning.
        /// </summary>
        public bool CanPay = true;
        public bool Present;
        public bool CanWithdraw;
        public bool CanSetPartner;
        public bool CanDecidePrize;
        /// <summary>
        /// Starts empty, so a CompMe built without JSON can be iterated without a null check.
        /// </summary>
        public int[] PrizeOptions = new int[0];
        public bool CanWatch;
        public bool CanInviteSpectators;

        public static CompMe FromJson(object raw)
        {
            var obj = raw as Dictionary<string, object>;
            var me = new CompMe();
            // A missing or non-object value yields the defaults, CanPay true included, rather than
            // null, so Me is never null after parsing.
            if (obj == null) return me;

            me.Status = CompWire.Status(Wire.Get(obj, "status"));
            me.Role = JsonRead.Str(obj, "role");
            me.Queue = CompWire.Int(obj, "queue");
            me.CanPay = JsonRead.Bool(obj, "canPay", true);
            me.Present = JsonRead.Bool(obj, "present");
            me.CanWithdraw = JsonRead.Bool(obj, "canWithdraw");
            me.CanSetPartner = JsonRead.Bool(obj, "canSetPartner");
            me.CanDecidePrize = JsonRead.Bool(obj, "canDecidePrize");
            me.PrizeOptions = CompWire.Ints(obj, "prizeOptions");
            me.CanWatch = JsonRead.Bool(obj, "canWatch");
            me.CanInviteSpectators = JsonRead.Bool(obj, "canInviteSpectators");
            return me;
        }
    }

    /// <summary>Separate from <see cref="Fenverel.Tournaments.Tournament"/>: a competition has stages, tables with seats,
    /// and a more specific lifecycle than a pairing, so it needs its own model instead of stretching the old one.</summary>
    public sealed class CompetitionDetail
    {
        // ── Registration ──

        public string Id;
        public string Name = "";
        public string Code = "";
        public bool IsPublic = true;
        public TournamentFormat Format;
        public TournamentStatus Status;
        public int Stage;
        public bool Official;
        public int EntryFee;
        public bool PrizeEnabled;
        public PrizeSource PrizeSource;
        public int PrizeHostAmount;
        public int PrizePotMax;
        public ScheduleMode ScheduleMode;
        public DateTime? StartAt;
        public int LeagueMatches;
        public int RoundsPerMatch;
        public int TurnSeconds;
        public int MinTitle;
        public bool SubscribersOnly;

        public CompShape Shape = new CompShape();
        public CompRules Rules = new CompRules();
        public StartPreview Preview;
        public CompPlan Plan;

        public LeagueTableData League;

        public BracketData Bracket;
        public List<CompEntry> Entries = new List<CompEntry>();
        public List<CompTable> Tables = new List<CompTable>();
        public CompMe Me = new CompMe();

        /// <summary>
        /// Built from the same "me" object as Me; PayWarning and MyNextReadyUtc read MeBase, while
        /// the queue, role and payment fields come from Me.
        /// </summary>
        public CompetitionMe MeBase = new CompetitionMe();
        public PrizeExtras Extras = new PrizeExtras();

        public TournamentPerson Host;
        public List<CompPerson> Champions = new List<CompPerson>();
        public ShowcaseState Showcase;
        public bool NotifyAll;
        public CancelReason CancelReason;
        public int FeesCollected;
        public int PrizeReturned;
        public int PrizeAwarded;
        public string WinnerUserId;
        public int MatchesDone;
        public int MinPlayersToStart;
        public DateTime? AnnouncedAt;
        public DateTime? NextMatchAtUtc;
        public DateTime? ExtrasAwardedAt;

        // whats-new.md חלק 23: the server's clock against this device's, taken at each reading and used wherever a figure is
        // compared to the time, so a phone whose clock has drifted still counts down by the server's time.

        /// <summary>How far the server's clock runs ahead of this device's, or zero when the server did not say. (חלק 23)</summary>
        public TimeSpan Skew;

        /// <summary>Whether the server said what shape this competition has. (חלק 17)</summary>
        public bool Known { get { return Shape.Known; } }

        public bool IsLeague { get { return Format == TournamentFormat.League; } }
        public bool Open { get { return Status == TournamentStatus.Open; } }
        public bool Running { get { return Status == TournamentStatus.Running; } }
        public bool Finished { get { return Status == TournamentStatus.Finished; } }
        public bool Cancelled { get { return Status == TournamentStatus.Cancelled; } }

        /// <summary>
        /// Returns null when raw is not an object or has no id, so callers must drop such results;
        /// every other missing field falls back to its reader's default.
        /// </summary>
        public static CompetitionDetail FromJson(object raw)
        {
            var obj = raw as Dictionary<string, object>;
            var id = JsonRead.Str(obj, "id");
            if (obj == null || id == null) return null;

            // Visibility counts as public unless the server says exactly "private", so a missing
            // field means public; the "me" object is parsed twice, once into Me and once into
            // MeBase.
            var c = new CompetitionDetail
            {
                Id = id,
                Name = JsonRead.Str(obj, "name", ""),
                Code = JsonRead.Str(obj, "code", ""),
                Format = Wire.Format(Wire.Get(obj, "format")),
                Status = Wire.Status(Wire.Get(obj, "status")),
                Stage = JsonRead.Int(obj, "stage"),
                IsPublic = JsonRead.Str(obj, "visibility") != "private",
                Official = JsonRead.Bool(obj, "official"),
                EntryFee = JsonRead.Int(obj, "entryFee"),
                PrizeEnabled = JsonRead.Bool(obj, "prizeEnabled"),
                PrizeSource = Wire.Source(Wire.Get(obj, "prizeSource")),
                PrizeHostAmount = JsonRead.Int(obj, "prizeHostAmount"),
                PrizePotMax = JsonRead.Int(obj, "prizePotMax"),
                ScheduleMode = Wire.Schedule(Wire.Get(obj, "scheduleMode")),
                StartAt = Wire.Date(obj, "startAt"),
                LeagueMatches = JsonRead.Int(obj, "leagueMatches"),
                RoundsPerMatch = JsonRead.Int(obj, "roundsPerMatch"),
                TurnSeconds = JsonRead.Int(obj, "turnSeconds"),
                MinTitle = TitleGate.FromJson(Wire.Get(obj, "minTitle")),
                SubscribersOnly = JsonRead.Bool(obj, "subscribersOnly"),
                Shape = CompShape.FromJson(obj),
                Rules = CompRules.FromJson(Wire.Get(obj, "rules")),
                Preview = StartPreview.FromJson(Wire.Get(obj, "startPreview")),
                Plan = CompPlan.FromJson(Wire.Get(obj, "plan")),
                League = LeagueTableData.FromJson(Wire.Get(obj, "leagueTable")),
                Bracket = BracketData.FromJson(Wire.Get(obj, "bracket")),
                Me = CompMe.FromJson(Wire.Get(obj, "me")),
                MeBase = CompetitionMe.FromJson(Wire.Get(obj, "me")),
                CancelReason = CompWire.Cancel(Wire.Get(obj, "cancelReason")),
                FeesCollected = JsonRead.Int(obj, "feesCollected"),
                PrizeReturned = JsonRead.Int(obj, "prizeReturned"),
                PrizeAwarded = JsonRead.Int(obj, "prizeAwarded"),
                WinnerUserId = JsonRead.Str(obj, "winnerUserId"),
                MatchesDone = JsonRead.Int(obj, "matchesDone"),
                MinPlayersToStart = JsonRead.Int(obj, "minPlayersToStart"),
                NextMatchAtUtc = CompWire.Utc(obj, "nextMatchAt"),
                Extras = PrizeExtras.FromJson(obj),
                Host = TournamentPerson.FromJson(Wire.Get(obj, "host")),
                Champions = CompPerson.List(Wire.Get(obj, "champions")),
                Showcase = ShowcaseState.FromJson(Wire.Get(obj, "showcase")),
                NotifyAll = JsonRead.Bool(obj, "notifyAll"),
                AnnouncedAt = Wire.Date(obj, "announcedAt"),
                ExtrasAwardedAt = Wire.Date(obj, "extrasAwardedAt"),
            };

            // Runs only after both views of the player exist, and is applied to each of them.
            if (c.Official)
            {
                OfficialGuard.Apply(c.MeBase);
                OfficialGuard.Apply(c.Me);
            }

            // Skew is server time minus device time at the moment of parsing: a server stamp 10
            // seconds ahead of this device gives +10 s. Without a stamp Skew stays zero and
            // countdowns follow the device clock.
            var stamp = Wire.Date(obj, "serverTime");
            if (stamp != null) c.Skew = stamp.Value.ToUniversalTime() - DateTime.UtcNow;

            // Absent lists leave Entries and Tables empty, and items that fail to parse are
            // dropped rather than stored as null.
            foreach (var raw2 in JsonRead.List(obj, "entries") ?? new List<object>())
            {
                var entry = CompEntry.FromJson(raw2);
                if (entry != null) c.Entries.Add(entry);
            }

            foreach (var raw2 in JsonRead.List(obj, "tables") ?? new List<object>())
            {
                var t = CompTable.FromJson(raw2);
                if (t != null) c.Tables.Add(t);
            }

            return c;
        }

        /// <summary>The entry for a user, by their id or the name that stands in for it.</summary>
        public CompEntry EntryOf(string key)
        {
            // Scans in list order and returns the first entry whose Person.Is accepts the key.
            if (key == null) return null;
            foreach (var e in Entries) if (e.Person.Is(key)) return e;
            return null;
        }

        public CompPerson PersonOf(string key) { return EntryOf(key)?.Person; }

        public CompTable TableById(string id)
        {
            if (id == null) return null;
            foreach (var t in Tables) if (t.Id == id) return t;
            return null;
        }

        // whats-new.md חלק 23: the starting list and the waiting list.

        public List<CompEntry> MainList() { return ByQueue(main: true); }

        public List<CompEntry> WaitingList() { return ByQueue(main: false); }

        /// <summary>
        /// Both lists leave computer players out. An entry is starting when flagged Main, or when
        /// it has no role yet but its queue number falls within the seats: with 8 seats, no role
        /// and queue 5 is starting, while queue 9 is not. The waiting list takes only entries
        /// flagged Waiting.
        /// </summary>
        private List<CompEntry> ByQueue(bool main)
        {
            var result = new List<CompEntry>();
            foreach (var e in Entries)
            {
                if (e.Person.IsComputer) continue;
                var in_queue = main ? e.Main : e.Waiting;
                if (!in_queue && main && e.Role == null && e.Queue != null && e.Queue.Value <= Shape.Seats) in_queue = true;
                if (in_queue) result.Add(e);
            }
            // Sorted by queue number with missing numbers last; List.Sort is not stable, so
            // entries with equal or missing numbers have no fixed order among themselves.
            result.Sort((a, b) => (a.Queue ?? Int32.MaxValue).CompareTo(b.Queue ?? Int32.MaxValue));
            return result;
        }

        /// <summary>
        /// Only the role "waiting" with a queue number gives a value: with 8 seats, queue 10 gives
        /// waiting number 2. Any other role gives null.
        /// </summary>
        public int? MyWaitingNumber
        {
            // whats-new.md חלק 23: the place on the waiting list, counted from the first place past the seats.
            get { return Me.Role == "waiting" && Me.Queue != null ? (int?) (Me.Queue.Value - Shape.Seats) : null; }
        }

        /// <summary>
        /// Whether the player is signed up to an open competition with a fee they cannot pay, so the client can tell them
        /// before a failure does. (Competition, whats-new.md חלק 17)
        /// </summary>
        public bool PayWarning { get { return MeBase.Joined && Open && EntryFee > 0 && !Me.CanPay; } }

        /// <summary>
        /// When the player's own next ready window begins: the time stamped on the player's table, or the competition's shared
        /// time when the table has none. (Competition, whats-new.md חלק 23)
        /// </summary>
        public DateTime? MyNextReadyUtc
        {
            get
            {
                // Looks up the player's table in Tables by id, because that snapshot carries
                // ReadyAtUtc. A table that is not found or has no time falls back to
                // NextMatchAtUtc, which may itself be null.
                var mine = MeBase.MyTable;
                var snap = mine != null ? TableById(mine.Id) : null;
                return snap != null && snap.ReadyAtUtc != null ? snap.ReadyAtUtc : NextMatchAtUtc;
            }
        }

        /// <summary>Whole seconds until an instant, by the server's clock, or -1 when there is none. (Competition, whats-new.md חלק 23)</summary>
        public int SecondsTo(DateTime? atUtc, DateTime utcNow)
        {
            if (atUtc == null) return -1;
            // Compares against server time, utcNow plus Skew. A target 60 s after the device's now
            // with Skew +10 s gives 50, and a remainder of 49.2 s rounds up to 50. A time now or
            // already past gives 0, so -1 only ever means there is no time.
            var s = (atUtc.Value - (utcNow + Skew)).TotalSeconds;
            return s <= 0 ? 0 : (int) Math.Ceiling(s);
        }

        /// <summary>Who the player named as partner, and whether that person named the player back. (Pair competition, whats-new.md חלק 18 רביעי)</summary>
        public (CompEntry Partner, bool ByThem) PartnerOf(string userId)
        {
            var me = EntryOf(userId);
            // No entry, or no partner named, gives (null, false); a partner id that matches no
            // entrant gives a null partner with ByThem false.
            if (me == null || me.PartnerUserId == null) return (null, false);
            var his = EntryOf(me.PartnerUserId);
            // ByThem is true only when the partner's own choice points back at the player through
            // Person.Is, so a one-sided pick reads false.
            return (his, his != null && his.PartnerUserId != null && me.Person.Is(his.PartnerUserId));
        }

        /// <summary>Everyone who named the player as their partner and was not named back. (Pair competition, whats-new.md חלק 18 רביעי)</summary>
        public List<CompEntry> AskedBy(string userId)
        {
            var result = new List<CompEntry>();
            var me = EntryOf(userId);
            foreach (var e in Entries)
            {
                // Skips computers, the player themself, entries with no partner choice and entries
                // that chose someone else; an unknown userId skips every entry and returns an
                // empty list.
                if (e.Person.IsComputer || e.Person.Is(userId) || e.PartnerUserId == null || me == null || !me.Person.Is(e.PartnerUserId)) continue;
                // By this point the entry has named the player, so if the player named them too
                // the pair is mutual and is left out.
                if (me.PartnerUserId != null && e.Person.Is(me.PartnerUserId)) continue;
                result.Add(e);
            }

            return result;
        }

        /// <summary>Tables somebody could watch right now, in stage and table order. (Competition, whats-new.md חלק 20)</summary>
        public List<CompTable> LiveTables()
        {
            var list = new List<CompTable>();
            // Uses the same three tests as CompetitionLiveTable.Watchable: the table is playing,
            // watching is open, and there is a room id to join.
            foreach (var t in Tables) if (t.Status == TableStatus.Playing && t.Watch.Open && !String.IsNullOrEmpty(t.RoomId)) list.Add(t);
            // Orders by stage, then by table number within the stage.
            list.Sort((a, b) => a.Stage != b.Stage ? a.Stage.CompareTo(b.Stage) : a.TableNo.CompareTo(b.TableNo));
            return list;
        }

        /// <summary>Every table of one stage, by number. (whats-new.md חלק 23)</summary>
        public List<CompTable> StageTables(int stage)
        {
            var list = new List<CompTable>();
            foreach (var t in Tables) if (t.Stage == stage) list.Add(t);
            list.Sort((a, b) => a.TableNo.CompareTo(b.TableNo));
            return list;
        }

        public int PrizeShown
        {
            get
            {
                // Falls through from the most settled figure to the least: the plan's prize, the
                // preview's final prize, the chosen prize, then the pot ceiling or, when that is
                // zero, the host's amount. A zero at one step passes to the next, so a plan prize
                // of 0 with a preview final of 1500 shows 1500.
                if (!PrizeEnabled) return 0;
                if (Plan != null && Plan.Prize > 0) return Plan.Prize;
                if (Preview != null && Preview.Prize.Final > 0) return Preview.Prize.Final;
                if (Shape.PrizeChosen != null) return Shape.PrizeChosen.Value;
                return PrizePotMax > 0 ? PrizePotMax : PrizeHostAmount;
            }
        }

        /// <summary>
        /// Seats are numbered from 1 across all tables: with tables of 4, seats 1 to 4 are table 1
        /// and seat 5 is table 2. A size of zero or less puts every seat at table 1.
        /// </summary>
        public int TableOfSeat(int seat) { return Shape.TableSize <= 0 ? 1 : (seat - 1) / Shape.TableSize + 1; }

        /// <summary>First empty seat of a table, leaving the player's own seat out of it, so a seated player picks that seat again. (Competition, whats-new.md חלק 23)</summary>
        public int? FreeSeatAt(int table, string userId)
        {
            var size = Shape.TableSize;
            if (size <= 0 || table < 1) return null;
            // Scans the table's seat range, so table 2 of size 4 covers seats 5 to 8. Returns null
            // when every seat is held by someone else, or when the size or the table number is not
            // positive.
            for (var s = (table - 1) * size + 1; s <= table * size; s++)
            {
                var taken = false;
                // The player's own seat counts as empty, so a player already on seat 6, with seat
                // 5 taken, gets 6 back.
                foreach (var e in Entries) if (e.Seat == s && !e.Person.Is(userId)) taken = true;
                if (!taken) return s;
            }

            return null;
        }

        /// <summary>Whether a key, by id or by the name that stands in for it, is the champion. (whats-new.md חלק 18 שלישי)</summary>
        public bool IsChampion(string key)
        {
            if (key == null || WinnerUserId == null) return false;
            if (WinnerUserId == key) return true;
            var e = EntryOf(key);
            return e != null && e.Person.Is(WinnerUserId);
        }
    }

    /// <summary>whats-new.md חלק 23: the table a competition match is played at.</summary>
    public sealed class CompetitionTableInfo
    {
        public string Id;
        public bool IsLeague;
        public CompGame Game;
        public ICompetitionsGateway Gateway;

        /// <summary>
        /// Game is not set here and keeps its default until the caller assigns it; the gateway is
        /// optional and stays null when omitted.
        /// </summary>
        public CompetitionTableInfo(string id, bool isLeague, ICompetitionsGateway gateway = null)
        {
            Id = id;
            IsLeague = isLeague;
            Gateway = gateway;
        }
    }
}
