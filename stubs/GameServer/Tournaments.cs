// Stands in for the game's server: competitions under /tournaments/* (knockouts and leagues share them) – list, code,
// create, detail, register/leave/withdraw/present, host controls, partners, invites, prize, champions and trophies –
// their tables seated on the live table (LiveTables), the bracket drawn at start and advanced as results arrive, and the
// /game events watchTournament, unwatchTournament, tournamentChanged and competitionNotice.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Fenverel.Domain;
using Fenverel.Domain.Bint;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using JsonObject = System.Text.Json.Nodes.JsonObject;

namespace Fenverel.GameServer
{
    /// <summary>One row of a competition: a person, or a computer that fills a seat.</summary>
    public sealed class Entrant
    {
        public string EntryId, UserId, BotKey, PartnerUserId, Status = "registered", Role;
        public bool Computer, Present, Paid;
        public int Queue, Points, Total, Played, Wins;
        public int? Team, GroupNo, Seat, Place, PrizeShare, Eliminated;
        public readonly List<Dictionary<string, object>> Stages = new List<Dictionary<string, object>>();
        public string Key => UserId ?? EntryId;
    }

    /// <summary>A knockout seat still to be won: place <c>Place</c> of table <c>Table</c> at <c>Stage</c>.</summary>
    public sealed class BracketSlot
    {
        public int Stage, Table, Place;
        public bool Bye;
        public List<string> Players;
    }

    /// <summary>One table of a competition; <c>Seats</c> holds entry ids in seat order once it is drawn.</summary>
    public sealed class CompTable
    {
        public string Id, Status = "waiting", RoomId, MatchId;
        public int Stage, No;
        public int? Group;
        public string[] Seats;
        public List<BracketSlot> Slots;
        public DateTime? ReadyAt;
        public Table Live;
        public readonly List<Dictionary<string, object>> Placements = new List<Dictionary<string, object>>();
        public readonly List<string> Through = new List<string>();
    }

    public sealed class Competition
    {
        public string Id, Code, Name, Format, Game, TeamMode, PartnerMode, Visibility, ScheduleMode, StartMode, PrizeSource,
            SeatMode, HostId, SeasonId, RoomId, Status = "open", CancelReason, WinnerUserId, Champion;
        public int Capacity, TableSize, LeagueTables, EntryFee, PrizeHostAmount, RoundsPerMatch, LeagueMatches, TurnSeconds,
            MinTitle, FeesCollected, PrizeReturned, PrizeAwarded, FinalStage, Drawn, Registered, Computers;
        public int? PrizeChosen;
        public bool PrizeEnabled, SubscribersOnly, Official;
        public DateTime CreatedAt;
        public DateTime? StartAt, StartedAt, FinishedAt;
        public readonly List<Entrant> Entries = new List<Entrant>();
        public readonly List<CompTable> Tables = new List<CompTable>();
        public readonly Dictionary<int, List<BracketSlot>> Byes = new Dictionary<int, List<BracketSlot>>();
        public readonly HashSet<string> Invited = new HashSet<string>(), Spectators = new HashSet<string>();

        public bool League => Format == "league";
        public bool Pairs => TeamMode == "pairs";
        /// <summary>Units (players, or teams of two) at one table.</summary>
        public int Units => Pairs ? TableSize / 2 : TableSize;
        /// <summary>Units a knockout table sends on: half the table, one team in pairs.</summary>
        public int Qualify => Pairs ? 1 : Math.Max(1, Units / 2);
        public int Stage => Tables.Where(t => t.Status != "waiting").Select(t => t.Stage).DefaultIfEmpty(0).Max();
        public Entrant Entry(string key) => key == null ? null : Entries.FirstOrDefault(e => e.EntryId == key || e.UserId == key);
        public List<Entrant> People => Entries.Where(e => !e.Computer).ToList();
    }

    public sealed partial class Tournaments : IArea
    {
        public const int ReadySeconds = 10, ShowcaseDays = 3, MaxName = 40, ReturnSeconds = 60;
        static readonly int[] PrizeOptions = { 500, 1000, 5000, 10000 };
        static readonly string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        static readonly string[] Bots = { "salman", "nawal", "mashael", "nora", "sara", "fahd", "khaled" };

        readonly Dictionary<string, Competition> _byId = new Dictionary<string, Competition>();
        readonly Dictionary<string, HashSet<SocketClient>> _watchers = new Dictionary<string, HashSet<SocketClient>>();
        /// <summary>Champions on show: read by the profile (Users.Describing) without the rooms lock.</summary>
        volatile List<(string userId, string name, DateTime until)> _showcase = new List<(string, string, DateTime)>();
        readonly ServerOptions _options;
        readonly Auth _auth;
        readonly Users _users;
        readonly Wallet _wallet;
        readonly Notifications _notes;
        readonly Subscriptions _subs;
        Rooms _rooms;
        LiveTables _tables;
        SocketIoServer _io;
        Timer _ticker;

        public Tournaments(ServerOptions options, Auth auth, Users users, Wallet wallet, Notifications notes, Subscriptions subs)
        {
            _options = options;
            _auth = auth;
            _users = users;
            _wallet = wallet;
            _notes = notes;
            _subs = subs;
            users.Describing += (u, map) =>
            {
                var now = Now;
                var won = _showcase.FirstOrDefault(s => s.userId == u.Id && s.until > now);
                if (won.userId == null) return;
                map["champion"] = true;
                map["championOf"] = won.name;
            };
        }

        DateTime Now => _options.UtcNow();

        // ------------------------------------------------------------------ shapes

        static int Rank(User u) => Math.Clamp(u?.Title ?? 1, 1, 6);
        static bool CanWatch(Competition c, string userId) => c.Status == "running"
            && (c.Visibility != "private" || c.HostId == userId || c.Entries.Any(x => x.UserId == userId) || c.Spectators.Contains(userId));
        public bool MayWatch(string roomId, string userId) => _byId.Values.Any(c => c.Tables.Any(t => t.RoomId == roomId) && CanWatch(c, userId));

        Dictionary<string, object> Person(string userId)
        {
            var u = _users.ById(userId);
            return new Dictionary<string, object> { ["userId"] = userId, ["name"] = u?.Name ?? "", ["avatarId"] = u?.AvatarId };
        }

        Dictionary<string, object> Person(Entrant e)
        {
            var u = e.Computer ? null : _users.ById(e.UserId);
            return new Dictionary<string, object>
            {
                ["userId"] = e.Key, ["entryId"] = e.EntryId, ["name"] = u?.Name ?? "", ["avatarId"] = u?.AvatarId ?? e.BotKey,
                ["isComputer"] = e.Computer,
            };
        }

        static int MinPlayers(Competition c) => (c.TableSize + 1) / 2;
        static int MainCount(Competition c) => c.Entries.Count(e => !e.Computer && e.Role == "main");
        static int Limit(Competition c) => c.Capacity * 2;
        static int HostPart(Competition c) =>
            c.PrizeEnabled && c.PrizeSource != "fees" ? c.PrizeChosen ?? c.PrizeHostAmount : 0;
        static int FeePart(Competition c) => c.PrizeEnabled && c.PrizeSource != "host" ? c.FeesCollected : 0;
        static int[] PointsByPlace(Competition c) => Enumerable.Range(1, Math.Max(0, c.Units - 1)).Select(p => c.Units - p).ToArray();
        static int[] Options(Competition c) => c.PrizeEnabled && c.PrizeSource != "fees"
            ? PrizeOptions.Where(o => o < c.PrizeHostAmount).ToArray() : new int[0];

        string Blocker(Competition c) =>
            c.ScheduleMode == "scheduled" ? "auto" : MainCount(c) < MinPlayers(c) ? "players" : null;

        Dictionary<string, object> Eligibility(Competition c, User u)
        {
            string reason = Rank(u) < c.MinTitle ? "title" : c.SubscribersOnly && !_subs.Active(u.Id) ? "subscription" : null;
            return new Dictionary<string, object> { ["eligible"] = reason == null, ["reason"] = reason, ["title"] = Rank(u) };
        }

        /// <summary>The viewer's newest table: one not done yet, else the last one they played (none once knocked out).</summary>
        static CompTable TableOf(Competition c, Entrant e)
        {
            if (e == null) return null;
            var mine = c.Tables.Where(t => t.Seats != null && t.Seats.Contains(e.EntryId)).OrderBy(t => t.Stage).ToList();
            return mine.FirstOrDefault(t => t.Status != "done") ?? (e.Eliminated == null ? mine.LastOrDefault() : null);
        }

        Dictionary<string, object> Me(Competition c, User u)
        {
            var e = c.Entries.FirstOrDefault(x => x.UserId == u.Id);
            bool host = c.HostId == u.Id, open = c.Status == "open", running = c.Status == "running", joined = e != null;
            bool eligible = (bool)Eligibility(c, u)["eligible"];
            var blocker = Blocker(c);
            var table = TableOf(c, e);
            bool prize = host && open && Options(c).Length > 0;
            return new Dictionary<string, object>
            {
                ["joined"] = joined, ["isHost"] = host,
                ["canJoin"] = open && !joined && eligible && c.Entries.Count(x => !x.Computer) < Limit(c),
                ["canLeave"] = open && joined, ["canStart"] = host && open && blocker == null, ["startBlocker"] = blocker,
                ["canCancel"] = host && (open || running), ["canEditMinTitle"] = host && open,
                ["canChooseSeat"] = open && joined && c.League && c.SeatMode == "choice",
                ["canAssignSeats"] = open && host && c.League && c.SeatMode == "assigned",
                ["myTable"] = table == null ? null : new Dictionary<string, object>
                {
                    ["tableId"] = table.Id, ["stage"] = table.Stage, ["status"] = table.Status,
                    ["roomId"] = table.Status == "playing" ? table.RoomId : null, ["matchId"] = table.MatchId,
                },
                ["status"] = e?.Status, ["role"] = e?.Role, ["queue"] = e?.Queue,
                ["canPay"] = c.EntryFee <= 0 || _wallet.Balance(u.Id).coins >= c.EntryFee, ["present"] = e?.Present ?? false,
                ["canWithdraw"] = running && e != null && e.Status == "seated" && e.Eliminated == null,
                ["canSetPartner"] = open && c.Pairs && (c.PartnerMode == "organiser" ? host : joined && c.PartnerMode == "choice"),
                ["canDecidePrize"] = prize, ["prizeOptions"] = prize ? Options(c) : new int[0],
                ["canWatch"] = CanWatch(c, u.Id),
                ["canInviteSpectators"] = host && c.Visibility == "private" && c.Status != "finished" && c.Status != "cancelled",
            };
        }

        Dictionary<string, object> Rules(Competition c) => new Dictionary<string, object>
        {
            ["leaguePoints"] = c.League ? PointsByPlace(c) : new int[0],
            ["faceoffUnits"] = c.League ? null : c.Units, ["qualifyPerFaceoff"] = c.League ? null : c.Qualify,
            ["minRealPerTable"] = MinPlayers(c), ["maxComputersPerTable"] = c.TableSize - MinPlayers(c),
            ["returnWindowSeconds"] = ReturnSeconds, ["presentWindowSeconds"] = 120, ["checkInWindowSeconds"] = 600,
            ["prizeFirstOnly"] = true, ["prizeOptions"] = PrizeOptions, ["feesAtStart"] = true, ["waitingClosesAtStart"] = true,
            ["computerLevel"] = "hard", ["matchQaidStartsAtZero"] = true, ["bintEndsAfterRounds"] = false,
            ["leagueMatches"] = c.League ? c.LeagueMatches : 0, ["roundsPerMatch"] = c.RoundsPerMatch,
            ["registrationLimit"] = Limit(c),
        };

        /// <summary>How many tables the competition would draw now, and for how many it was made.</summary>
        (int tables, int configured) Plan(Competition c, int units)
        {
            int need = Math.Max(1, (units + c.Units - 1) / c.Units);
            int configured = c.League ? c.LeagueTables : Math.Max(1, c.Capacity / c.TableSize);
            return (c.League ? Math.Min(need, configured) : need, configured);
        }

        Dictionary<string, object> Preview(Competition c)
        {
            int real = MainCount(c), units = c.Pairs ? (real + 1) / 2 : real;
            var (tables, configured) = Plan(c, units);
            int full = c.PrizeEnabled ? c.PrizeHostAmount + (c.PrizeSource != "host" ? c.EntryFee * real : 0) : 0;
            int final = c.PrizeEnabled ? HostPart(c) + (c.PrizeSource != "host" ? c.EntryFee * real : 0) : 0;
            return new Dictionary<string, object>
            {
                ["seats"] = c.Capacity, ["registered"] = c.Entries.Count(e => !e.Computer), ["main"] = real,
                ["waiting"] = c.Entries.Count(e => !e.Computer && e.Role == "waiting"), ["participants"] = tables * c.TableSize,
                ["realPlayers"] = real, ["computers"] = Math.Max(0, tables * c.TableSize - real), ["tables"] = tables,
                ["configuredTables"] = configured, ["reduced"] = tables < configured, ["cancelledTables"] = 0,
                ["substitutions"] = 0, ["absentKept"] = c.Entries.Count(e => !e.Computer && e.Role == "main" && !e.Present),
                ["prize"] = new Dictionary<string, object> { ["full"] = full, ["final"] = final, ["back"] = full - final, ["options"] = Options(c) },
                ["canStart"] = Blocker(c) == null,
            };
        }

        Dictionary<string, object> Table(Competition c, CompTable t)
        {
            var players = t.Seats == null ? new List<Dictionary<string, object>>()
                : t.Seats.Where(s => s != null).Select(s => Person(c.Entry(s))).ToList();
            return new Dictionary<string, object>
            {
                ["id"] = t.Id, ["stage"] = t.Stage, ["tableNo"] = t.No, ["groupNo"] = t.Group, ["kind"] = "match",
                ["status"] = t.Status, ["players"] = players, ["readyAt"] = t.ReadyAt is DateTime r ? Http.Iso(r) : null,
                ["extraRounds"] = 0, ["placements"] = t.Placements,
                ["watch"] = new Dictionary<string, object>
                {
                    ["open"] = t.Status == "playing", ["max"] = 5,
                    ["spectators"] = t.Status == "playing" ? _rooms.Find(t.RoomId)?.Spectators.Count ?? 0 : 0,
                },
                ["roomId"] = t.Status == "playing" ? t.RoomId : null, ["matchId"] = t.MatchId,
                ["slots"] = t.Slots?.Select(s => new Dictionary<string, object>
                {
                    ["stage"] = s.Stage, ["table"] = s.Table, ["place"] = s.Place, ["bye"] = s.Bye,
                    ["players"] = s.Players?.Select(p => Person(c.Entry(p))).ToList(),
                }).ToList(),
            };
        }

        Dictionary<string, object> Bracket(Competition c)
        {
            if (c.League || c.Status == "open" || c.Tables.Count == 0) return null;
            return new Dictionary<string, object>
            {
                ["finalStage"] = c.FinalStage, ["champion"] = c.Champion,
                ["stages"] = c.Tables.GroupBy(t => t.Stage).OrderBy(g => g.Key).Select(g => new Dictionary<string, object>
                {
                    ["stage"] = g.Key, ["final"] = g.Key == c.FinalStage,
                    ["byes"] = (c.Byes.TryGetValue(g.Key, out var b) ? b : new List<BracketSlot>())
                        .Select(s => new Dictionary<string, object> { ["stage"] = s.Stage, ["table"] = s.Table, ["place"] = s.Place }).ToList(),
                    ["tables"] = g.OrderBy(t => t.No).Select(t => new Dictionary<string, object>
                    {
                        ["tableId"] = t.Id, ["tableNo"] = t.No, ["status"] = t.Status, ["extraRounds"] = 0, ["through"] = t.Through,
                    }).ToList(),
                }).ToList(),
            };
        }

        Dictionary<string, object> Entry(Competition c, Entrant e)
        {
            var m = Person(e);
            m["status"] = e.Status;
            m["role"] = e.Role;
            m["queue"] = e.Computer ? null : e.Queue;
            m["team"] = e.Team;
            m["groupNo"] = e.GroupNo;
            m["partnerUserId"] = e.PartnerUserId;
            m["fromWaiting"] = false;
            m["points"] = e.Points;
            m["total"] = e.Total;
            m["matchesPlayed"] = e.Played;
            m["wins"] = e.Wins;
            m["place"] = e.Place;
            m["prizeShare"] = e.PrizeShare;
            m["eliminatedAtStage"] = e.Eliminated;
            m["seat"] = e.Seat;
            m["stages"] = e.Stages;
            return m;
        }

        /// <summary>A competition as the viewer reads it: the card, and with <paramref name="full"/> the detail.</summary>
        public Dictionary<string, object> Describe(Competition c, User viewer, bool full = true)
        {
            int real = c.Entries.Count(e => !e.Computer);
            var pending = c.Tables.Where(t => t.Status == "pending" && t.ReadyAt != null).Select(t => t.ReadyAt.Value).ToList();
            var map = new Dictionary<string, object>
            {
                ["id"] = c.Id, ["code"] = c.Code, ["name"] = c.Name, ["format"] = c.Format, ["capacity"] = c.Capacity,
                ["joined"] = MainCount(c), ["entryFee"] = c.EntryFee, ["prizeEnabled"] = c.PrizeEnabled,
                ["prizeSource"] = c.PrizeSource, ["prizeHostAmount"] = c.PrizeHostAmount,
                ["prizePot"] = HostPart(c) + (c.PrizeEnabled && c.PrizeSource != "host" ? (c.Status == "open" ? c.EntryFee * MainCount(c) : c.FeesCollected) : 0),
                ["prizePotMax"] = c.PrizeEnabled ? c.PrizeHostAmount + (c.PrizeSource != "host" ? c.EntryFee * c.Capacity : 0) : 0,
                ["scheduleMode"] = c.ScheduleMode, ["startAt"] = c.StartAt is DateTime s ? Http.Iso(s) : null,
                ["startMode"] = c.StartMode, ["roundsPerMatch"] = c.RoundsPerMatch, ["leagueMatches"] = c.League ? c.LeagueMatches : 0,
                ["turnSeconds"] = c.TurnSeconds, ["status"] = c.Status, ["stage"] = c.Stage, ["createdAt"] = Http.Iso(c.CreatedAt),
                ["host"] = c.HostId == null ? null : Person(c.HostId), ["visibility"] = c.Visibility, ["official"] = c.Official,
                ["seasonId"] = c.SeasonId, ["minLevel"] = 0, ["minTitle"] = c.MinTitle, ["subscribersOnly"] = c.SubscribersOnly,
                ["seatMode"] = c.SeatMode, ["eligibility"] = Eligibility(c, viewer), ["game"] = c.Game, ["teamMode"] = c.TeamMode,
                ["tableSize"] = c.TableSize, ["tableCount"] = c.Status == "open" ? Plan(c, c.Pairs ? (MainCount(c) + 1) / 2 : MainCount(c)).tables : c.Drawn,
                ["partnerMode"] = c.Pairs ? c.PartnerMode : null, ["seats"] = c.Capacity, ["registered"] = real,
                ["waiting"] = c.Entries.Count(e => !e.Computer && e.Role == "waiting"), ["registrationLimit"] = Limit(c),
                ["prizeChosen"] = c.PrizeChosen, ["roomId"] = c.RoomId, ["minPlayersToStart"] = MinPlayers(c),
                ["matchesDone"] = c.League ? MatchesDone(c) : 0, ["nextMatchAt"] = pending.Count > 0 ? Http.Iso(pending.Min()) : null,
                ["serverTime"] = Http.Iso(Now), ["startedAt"] = c.StartedAt is DateTime st ? Http.Iso(st) : null,
                ["finishedAt"] = c.FinishedAt is DateTime f ? Http.Iso(f) : null, ["winnerUserId"] = c.WinnerUserId,
                ["prizeAwarded"] = c.PrizeAwarded, ["cancelReason"] = c.CancelReason, ["feesCollected"] = c.FeesCollected,
                ["prizeReturned"] = c.PrizeReturned, ["showcaseDays"] = ShowcaseDays,
                ["showcase"] = c.FinishedAt is DateTime end ? new Dictionary<string, object>
                {
                    ["until"] = Http.Iso(end.AddDays(ShowcaseDays)), ["endedAt"] = Http.Iso(end), ["active"] = end.AddDays(ShowcaseDays) > Now,
                } : null,
                ["me"] = Me(c, viewer),
            };
            if (!full) return map;
            map["rules"] = Rules(c);
            map["scoring"] = new Dictionary<string, object>
            {
                ["placePoints"] = c.League ? PointsByPlace(c) : new int[0],
                ["tieBreak"] = c.League ? new[] { "points", "wins", "total" } : new[] { "place", "total" }, ["advanceHalf"] = !c.League && !c.Pairs,
            };
            map["startPreview"] = c.Status == "open" && c.HostId == viewer.Id ? Preview(c) : null;
            map["plan"] = c.Status == "open" ? null : new Dictionary<string, object>
            {
                ["seats"] = c.Capacity, ["registered"] = c.Registered, ["participants"] = c.Registered + c.Computers,
                ["realPlayers"] = c.Registered, ["computers"] = c.Computers, ["tables"] = c.Drawn,
                ["configuredTables"] = Plan(c, 0).configured, ["reduced"] = c.Drawn < Plan(c, 0).configured, ["cancelledTables"] = 0,
                ["substitutions"] = new int[0], ["prize"] = HostPart(c) + FeePart(c), ["prizeBack"] = c.PrizeEnabled ? c.PrizeHostAmount - HostPart(c) : 0,
                ["finalStage"] = c.League ? null : c.FinalStage,
            };
            map["entries"] = c.Entries.Select(e => Entry(c, e)).ToList();
            map["tables"] = c.Tables.Where(t => t.Seats != null || t.Slots != null).Select(t => Table(c, t)).ToList();
            map["leagueTable"] = c.League && c.Status != "open" ? LeagueTable(c) : null;
            map["bracket"] = Bracket(c);
            var champion = c.Champion == null ? null : Unit(c, c.Entry(c.Champion));
            map["champions"] = champion?.Select(e => Person(e)).ToList() ?? new List<Dictionary<string, object>>();
            return map;
        }

        IResult Answer(Competition c, User viewer) => Results.Json(Describe(c, viewer));

        // ------------------------------------------------------------------ pushes

        /// <summary>Tells every socket watching the competition to read it again.</summary>
        void Changed(Competition c)
        {
            HashSet<SocketClient> to;
            if (!_watchers.TryGetValue(c.Id, out to)) return;
            foreach (var client in to.ToList()) _ = client.Emit("tournamentChanged", new { tournamentId = c.Id });
        }

        void Notice(Competition c, string kind, IEnumerable<string> userIds, CompTable table = null, string reason = null)
        {
            var data = new Dictionary<string, object>
            {
                ["tournamentId"] = c.Id, ["kind"] = kind, ["tableId"] = table?.Id,
                ["readyAt"] = table?.ReadyAt is DateTime r ? Http.Iso(r) : null, ["name"] = c.Name, ["reason"] = reason,
                ["groups"] = table?.Group is int g ? new[] { g } : new int[0],
            };
            foreach (var uid in userIds.Where(u => u != null).Distinct()) _io.EmitToUser(uid, "/game", "competitionNotice", data);
        }

        static IEnumerable<string> Humans(Competition c, CompTable t) =>
            t.Seats.Select(c.Entry).Where(e => e != null && !e.Computer).Select(e => e.UserId);

        // ------------------------------------------------------------------ the draw

        Entrant Computer(Competition c)
        {
            int n = c.Entries.Count(e => e.Computer) + 1;
            var e = new Entrant { EntryId = "e-c" + n, Computer = true, BotKey = Bots[n % Bots.Length], Status = "seated", Role = "main" };
            c.Entries.Add(e);
            c.Computers++;
            return e;
        }

        /// <summary>The players of one unit: the entrant, or the entrant and their teammate.</summary>
        static List<Entrant> Unit(Competition c, Entrant e)
        {
            if (e == null) return null;
            return c.Pairs && e.Team != null ? c.Entries.Where(x => x.Team == e.Team).ToList() : new List<Entrant> { e };
        }

        static void Shuffle<T>(IList<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = RandomNumberGenerator.GetInt32(i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }

        /// <summary>Teams of two: mutual picks first, the rest drawn; a lone player gets a computer partner.</summary>
        List<List<Entrant>> Teams(Competition c, List<Entrant> players)
        {
            var units = new List<List<Entrant>>();
            var left = players.ToList();
            foreach (var e in players)
            {
                var p = left.FirstOrDefault(x => x.UserId == e.PartnerUserId && x.PartnerUserId == e.UserId && x != e);
                if (!left.Contains(e) || p == null) continue;
                units.Add(new List<Entrant> { e, p });
                left.Remove(e);
                left.Remove(p);
            }
            Shuffle(left);
            for (int i = 0; i < left.Count; i += 2)
                units.Add(new List<Entrant> { left[i], i + 1 < left.Count ? left[i + 1] : Computer(c) });
            for (int i = 0; i < units.Count; i++)
                foreach (var e in units[i]) { e.Team = i + 1; e.PartnerUserId = units[i].First(x => x != e).Key; }
            return units;
        }

        /// <summary>Seat order of a table from its units: unit k at seat k, its second player across at k + units.</summary>
        string[] SeatsOf(Competition c, List<List<Entrant>> units)
        {
            while (units.Count < c.Units)
            {
                var unit = new List<Entrant> { Computer(c) };
                if (c.Pairs) unit.Add(Computer(c));
                if (c.Pairs) { unit[0].Team = unit[1].Team = c.Entries.Max(e => e.Team ?? 0) + 1; }
                units.Add(unit);
            }
            var seats = new string[c.TableSize];
            for (int k = 0; k < c.Units; k++)
                for (int i = 0; i < units[k].Count; i++) seats[k + i * c.Units] = units[k][i].EntryId;
            return seats;
        }

        /// <summary>Starts a competition: fees, the waiting list closed, units dealt over the tables, the first
        /// tables seated; a knockout's later stages are drawn as slots that results will fill.</summary>
        void Begin(Competition c)
        {
            var players = c.Entries.Where(e => !e.Computer).OrderBy(e => e.Queue).ToList();
            foreach (var e in players.Where(e => e.Role != "main")) e.Status = "notSeated";
            players = players.Where(e => e.Role == "main").ToList();
            if (c.EntryFee > 0)
                foreach (var e in players)
                {
                    e.Paid = _wallet.TrySpend(e.UserId, false, c.EntryFee);
                    if (e.Paid) c.FeesCollected += c.EntryFee;
                    else e.Status = "notSeated";
                }
            players = players.Where(e => e.Status == "registered").ToList();
            foreach (var e in players) e.Status = "seated";
            c.Registered = players.Count;
            int back = c.PrizeEnabled && c.PrizeSource != "fees" ? c.PrizeHostAmount - HostPart(c) : 0;
            if (back > 0) { _wallet.Credit(c.HostId, back, 0); c.PrizeReturned += back; }

            var units = c.Pairs ? Teams(c, players) : players.Select(e => new List<Entrant> { e }).ToList();
            int count = Plan(c, units.Count).tables;
            var groups = Enumerable.Range(0, count).Select(_ => new List<List<Entrant>>()).ToList();
            if (c.League && !c.Pairs && c.SeatMode != "random")
                foreach (var u in units.Where(u => u[0].Seat != null && (u[0].Seat.Value - 1) / c.TableSize < count).ToList())
                {
                    groups[(u[0].Seat.Value - 1) / c.TableSize].Add(u);
                    units.Remove(u);
                }
            Shuffle(units);
            foreach (var u in units) groups.Where(g => g.Count < c.Units).OrderBy(g => g.Count).First().Add(u);
            c.Drawn = count;
            c.Status = "running";
            c.StartedAt = Now;
            for (int g = 0; g < count; g++)
            {
                if (c.League && !c.Pairs) groups[g] = groups[g].OrderBy(u => u[0].Seat ?? int.MaxValue).ToList();
                var seats = SeatsOf(c, groups[g]);
                foreach (var id in seats) c.Entry(id).GroupNo = g + 1;
                for (int stage = 1; stage <= (c.League ? c.LeagueMatches : 1); stage++)
                    c.Tables.Add(new CompTable
                    {
                        Id = (c.League ? "lt-" : "kt-") + c.Id + "-" + stage + "-" + (g + 1), Stage = stage, No = g + 1,
                        Group = c.League ? g + 1 : (int?)null, Seats = stage == 1 ? seats : (string[])seats.Clone(),
                    });
            }
            if (!c.League) DrawBracket(c, count);
            foreach (var t in c.Tables.Where(t => t.Stage == 1).ToList()) Open(c, t);
            Notice(c, "started", c.People.Select(e => e.UserId).Append(c.HostId));
            Changed(c);
        }

        /// <summary>Later knockout stages as slots: each table's first places, grouped a table's worth at a time;
        /// places left over skip a stage (a bye). One table and nothing carried is the final.</summary>
        void DrawBracket(Competition c, int tables)
        {
            int stage = 1;
            var carry = new List<BracketSlot>();
            while (tables > 1 || carry.Count > 0)
            {
                var places = Enumerable.Range(1, tables)
                    .SelectMany(t => Enumerable.Range(1, c.Qualify).Select(p => new BracketSlot { Stage = stage, Table = t, Place = p }))
                    .Concat(carry).ToList();
                int full = places.Count / c.Units, next = Math.Max(1, full);
                carry = full > 0 ? places.Skip(full * c.Units).ToList() : new List<BracketSlot>();
                if (carry.Count > 0) c.Byes[stage + 1] = carry.Select(s => new BracketSlot { Stage = s.Stage, Table = s.Table, Place = s.Place }).ToList();
                foreach (var s in carry) s.Bye = true;
                for (int t = 0; t < next; t++)
                    c.Tables.Add(new CompTable
                    {
                        Id = "kt-" + c.Id + "-" + (stage + 1) + "-" + (t + 1), Stage = stage + 1, No = t + 1,
                        Slots = places.Skip(t * c.Units).Take(c.Units).ToList(),
                    });
                stage++;
                tables = next;
            }
            c.FinalStage = stage;
        }

        /// <summary>Seats a drawn table at the live table: a room whose members are its people, computers elsewhere.</summary>
        void Open(Competition c, CompTable t)
        {
            var room = _rooms.NewRoom(r =>
            {
                r.Name = c.Name;
                r.Game = c.Game;
                r.Mode = c.TeamMode;
                r.Seats = c.TableSize;
                r.Privacy = c.Visibility == "private" ? "private" : "public";
                r.Level = "hard";
                if (c.TurnSeconds > 0) r.TurnSeconds = c.TurnSeconds;
            });
            for (int s = 0; s < t.Seats.Length; s++)
            {
                var e = c.Entry(t.Seats[s]);
                if (e.Computer || e.Status != "seated") room.Computers[s] = e.BotKey ?? Bots[s % Bots.Length];
                else room.Members.Add(new RoomMember { UserId = e.UserId, Seat = s });
            }
            int rounds = c.RoundsPerMatch > 0 ? c.RoundsPerMatch : 5;
            t.Live = _tables.Start(room, rounds, BotLevel.Hard);
            t.Live.ReturnSeconds = ReturnSeconds;
            t.Live.Competition = _ => new JsonObject
            {
                ["tournamentId"] = c.Id, ["rounds"] = rounds, ["extraRounds"] = 0,
                ["goal"] = c.League ? new JsonObject { ["kind"] = "league" }
                    : new JsonObject { ["kind"] = "qualify", ["count"] = t.Stage == c.FinalStage ? 1 : c.Qualify },
            };
            t.RoomId = room.Id;
            t.MatchId = t.Live.Id;
            t.Status = "playing";
            t.ReadyAt = null;
        }

        // ------------------------------------------------------------------ results

        /// <summary>A match of a competition table ended: <paramref name="ranking"/> holds its seats best first and
        /// <paramref name="totals"/> each seat's score. The live table's end (or its stand-in in a test) reports it;
        /// false when the match belongs to no competition table that is playing.</summary>
        public bool Result(string matchId, IReadOnlyList<int> ranking, IReadOnlyList<int> totals)
        {
            lock (Rooms.Gate)
            {
                var c = _byId.Values.FirstOrDefault(x => x.Tables.Any(t => t.MatchId == matchId && t.Status == "playing"));
                if (c == null) return false;
                Conclude(c, c.Tables.First(t => t.MatchId == matchId), ranking, totals);
                return true;
            }
        }

        void Conclude(Competition c, CompTable t, IReadOnlyList<int> ranking, IReadOnlyList<int> totals)
        {
            t.Status = "done";
            t.Live = null;
            var order = new List<int>();
            foreach (var seat in ranking) if (!order.Contains(seat % c.Units)) order.Add(seat % c.Units);
            bool final = !c.League && t.Stage == c.FinalStage;
            var points = PointsByPlace(c);
            for (int place = 1; place <= order.Count; place++)
            {
                var seats = Enumerable.Range(0, c.TableSize).Where(s => s % c.Units == order[place - 1]).ToList();
                int teamTotal = seats.Sum(s => totals[s]), earned = c.League && place <= points.Length ? points[place - 1] : 0;
                bool through = !c.League && place <= (final ? 1 : c.Qualify);
                foreach (var s in seats)
                {
                    var e = c.Entry(t.Seats[s]);
                    t.Placements.Add(new Dictionary<string, object>
                    {
                        ["entryId"] = e.EntryId, ["userId"] = e.UserId, ["seat"] = s, ["place"] = place, ["total"] = totals[s],
                        ["team"] = c.Pairs ? e.Team : null, ["teamTotal"] = c.Pairs ? teamTotal : null,
                        ["points"] = c.League ? earned : null, ["through"] = through,
                    });
                    e.Total += totals[s];
                    e.Played++;
                    e.Points += earned;
                    if (place == 1) e.Wins++;
                    if (final) e.Place = place;
                    if (!c.League && !through) e.Eliminated = t.Stage;
                    if (through) t.Through.Add(e.EntryId);
                    e.Stages.Add(new Dictionary<string, object> { ["stage"] = t.Stage, ["place"] = place, ["points"] = earned, ["total"] = totals[s] });
                }
                if (!c.League && !final)
                    foreach (var next in c.Tables.Where(x => x.Slots != null))
                        foreach (var slot in next.Slots.Where(x => x.Stage == t.Stage && x.Table == t.No && x.Place == place))
                            slot.Players = seats.Select(s => t.Seats[s]).ToList();
            }
            if (final) Finish(c, Unit(c, c.Entry(t.Seats[ranking[0]])));
            else if (c.League) AfterMatch(c, t);
            else
                foreach (var next in c.Tables.Where(x => x.Status == "waiting" && x.Slots != null && x.Slots.All(s => s.Players != null)))
                {
                    next.Seats = SeatsOf(c, next.Slots.Select(s => s.Players.Select(c.Entry).ToList()).ToList());
                    Ready(c, next);
                }
            Changed(c);
        }

        /// <summary>A table whose players are known waits a short while, then is seated.</summary>
        void Ready(Competition c, CompTable t)
        {
            t.Status = "pending";
            t.ReadyAt = Now.AddSeconds(ReadySeconds);
            Notice(c, "nextReady", Humans(c, t), t);
        }

        void Finish(Competition c, List<Entrant> winners)
        {
            c.Status = "finished";
            c.FinishedAt = Now;
            c.Champion = winners[0].EntryId;
            c.WinnerUserId = winners[0].Key;
            var people = winners.Where(e => !e.Computer).ToList();
            if (people.Count > 0)
            {
                int share = (HostPart(c) + FeePart(c)) / people.Count;
                foreach (var e in people.Where(_ => share > 0)) { _wallet.Credit(e.UserId, share, 0); e.PrizeShare = share; }
                c.PrizeAwarded = share * people.Count;
                var until = c.FinishedAt.Value.AddDays(ShowcaseDays);
                _showcase = _showcase.Where(s => s.until > Now && !people.Any(p => p.UserId == s.userId))
                    .Concat(people.Select(p => (p.UserId, c.Name, until))).ToList();
            }
            else if (HostPart(c) > 0)
            {
                _wallet.Credit(c.HostId, HostPart(c), 0);
                c.PrizeReturned += HostPart(c);
            }
        }

        void Cancel(Competition c, string reason)
        {
            if (c.Status == "open" && c.PrizeEnabled && c.PrizeSource != "fees") { _wallet.Credit(c.HostId, c.PrizeHostAmount, 0); c.PrizeReturned += c.PrizeHostAmount; }
            else if (c.Status == "running" && HostPart(c) > 0) { _wallet.Credit(c.HostId, HostPart(c), 0); c.PrizeReturned += HostPart(c); }
            foreach (var e in c.Entries.Where(e => e.Paid)) { _wallet.Credit(e.UserId, c.EntryFee, 0); e.Paid = false; }
            foreach (var t in c.Tables.Where(t => t.Status == "playing"))
            {
                var room = _rooms.Find(t.RoomId);
                if (room != null) foreach (var m in room.Members.ToList()) _rooms.Remove(room, m.UserId, refund: false);
                t.Status = "cancelled";
            }
            foreach (var t in c.Tables.Where(t => t.Status == "pending" || t.Status == "waiting")) t.Status = "cancelled";
            c.Status = "cancelled";
            c.CancelReason = reason;
            Notice(c, "cancelled", c.People.Select(e => e.UserId), reason: reason);
            Changed(c);
        }

        static int[] RankingOf(Table t)
        {
            try { return t.Bint ? BintRules.Ranking(t.B) : FenverelRules.Instance.Outcome(t.F).Ranking.ToArray(); }
            catch (Exception) { var totals = TotalsOf(t); return Enumerable.Range(0, t.N).OrderBy(s => totals[s]).ToArray(); }
        }

        static int[] TotalsOf(Table t) => (t.Bint ? (IReadOnlyList<int>)t.B.Totals : t.F.Totals).ToArray();

        /// <summary>Scheduled starts, seated tables whose time came, and live matches that ended.</summary>
        void Tick()
        {
            try
            {
                lock (Rooms.Gate)
                    foreach (var c in _byId.Values.ToList())
                    {
                        if (c.Status == "open" && c.ScheduleMode == "scheduled" && c.StartAt <= Now)
                        {
                            if (MainCount(c) >= MinPlayers(c)) Begin(c);
                            else Cancel(c, "notEnoughPlayers");
                        }
                        if (c.Status != "running") continue;
                        foreach (var t in c.Tables.ToList())
                        {
                            if (t.Status == "playing" && t.Live != null && t.Live.Over) Conclude(c, t, RankingOf(t.Live), TotalsOf(t.Live));
                            else if (t.Status == "pending" && t.ReadyAt <= Now) { Open(c, t); Changed(c); }
                        }
                    }
            }
            catch (Exception e)
            {
                Console.WriteLine("[tournaments] tick: " + e);
            }
        }

        // ------------------------------------------------------------------ requests

        Competition Find(string id) => id != null && _byId.TryGetValue(id, out var c) ? c : null;

        static IResult Missing() => Http.Fail(404, "TOURNAMENT_NOT_FOUND", "no such competition");

        /// <summary>Answers <paramref name="handle"/> under the rooms lock for a competition that exists.</summary>
        Task With(HttpContext ctx, string id, Func<User, JsonObject, Competition, IResult> handle) =>
            _auth.With(ctx, (me, body) =>
            {
                lock (Rooms.Gate)
                {
                    var c = Find(id);
                    return c == null ? Missing() : handle(me, body, c);
                }
            });

        /// <summary>Queue order kept, the first <c>Capacity</c> people start, the rest wait.</summary>
        static void Requeue(Competition c)
        {
            var people = c.Entries.Where(e => !e.Computer).OrderBy(e => e.Queue).ToList();
            for (int i = 0; i < people.Count; i++)
            {
                people[i].Queue = i + 1;
                people[i].Role = i < c.Capacity ? "main" : "waiting";
            }
        }

        IResult Join(Competition c, User me)
        {
            if (c.Entries.Any(e => e.UserId == me.Id)) return null;
            if (c.Status != "open") return Http.Fail(409, "TOURNAMENT_NOT_OPEN", "registration is closed");
            var why = (string)Eligibility(c, me)["reason"];
            if (why == "title") return Http.Fail(403, "TITLE_TOO_LOW", "your title is below the minimum", new { minTitle = c.MinTitle, title = Rank(me) });
            if (why != null) return Http.Fail(403, "SUBSCRIPTION_REQUIRED", "for subscribers only");
            if (c.Entries.Count(e => !e.Computer) >= Limit(c)) return Http.Fail(409, "TOURNAMENT_FULL", "registration is full");
            c.Entries.Add(new Entrant { EntryId = "e-" + Http.NewId(5), UserId = me.Id, Queue = int.MaxValue });
            Requeue(c);
            return null;
        }

        static string NewCode(IEnumerable<Competition> taken)
        {
            string code;
            do code = new string(Enumerable.Range(0, 6).Select(_ => CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)]).ToArray());
            while (taken.Any(c => c.Code == code));
            return code;
        }

        IResult Create(User me, JsonObject body)
        {
            var name = (Http.Str(body, "name") ?? "").Trim();
            if (name.Length == 0 || name.Length > MaxName) return Http.Fail(400, "TOURNAMENT_NAME_INVALID", "a name is 1 to 40 characters");
            bool league = Http.Str(body, "format") == "league", pairs = Http.Str(body, "teamMode") == "pairs";
            var game = Http.Str(body, "game") == "bint" ? "bint" : "fenverel";
            int size = (int)(Http.Long(body, "tableSize") ?? 4);
            if (size < 4 || size > 6 || (pairs && size % 2 == 1)) return Http.Fail(400, "TOURNAMENT_TABLE_SIZE_INVALID", "a table seats 4 to 6");
            int capacity = (int)(Http.Long(body, "capacity") ?? 8);
            if (capacity < 2 || capacity > 64) return Http.Fail(400, "TOURNAMENT_CAPACITY_INVALID", "2 to 64 players");
            var c = new Competition
            {
                Id = "t_" + Http.NewId(6), Name = name, Format = league ? "league" : "knockout", Game = game,
                TeamMode = pairs && game != "bint" ? "pairs" : "solo", TableSize = size, Capacity = capacity,
                PartnerMode = Http.Str(body, "partnerMode") is "choice" or "organiser" ? Http.Str(body, "partnerMode") : "draw",
                LeagueTables = league ? (int)(Http.Long(body, "leagueTables") ?? Math.Max(1, capacity / size)) : 0,
                Visibility = Http.Str(body, "visibility") == "private" ? "private" : "public",
                ScheduleMode = Http.Str(body, "scheduleMode") == "scheduled" ? "scheduled" : "now",
                StartMode = Http.Str(body, "startMode") == "auto" ? "auto" : "manual",
                SeatMode = Http.Str(body, "seatMode") is "choice" or "assigned" ? Http.Str(body, "seatMode") : "random",
                EntryFee = (int)Math.Max(0, Http.Long(body, "entryFee") ?? 0), PrizeEnabled = Http.Bool(body, "prizeEnabled") ?? false,
                PrizeSource = Http.Str(body, "prizeSource") is "fees" or "both" ? Http.Str(body, "prizeSource") : "host",
                PrizeHostAmount = (int)Math.Max(0, Http.Long(body, "prizeHostAmount") ?? 0),
                RoundsPerMatch = (int)(Http.Long(body, "roundsPerMatch") ?? 5), LeagueMatches = league ? (int)(Http.Long(body, "leagueMatches") ?? 3) : 0,
                TurnSeconds = (int)(Http.Long(body, "turnSeconds") ?? 0), MinTitle = (int)Math.Clamp(Http.Long(body, "minTitle") ?? 1, 1, 6),
                SubscribersOnly = Http.Bool(body, "subscribersOnly") ?? false, HostId = me.Id, RoomId = Http.Str(body, "roomId"),
                CreatedAt = Now, SeasonId = SeasonOf(Now),
            };
            if (league && (c.LeagueTables < 1 || c.LeagueMatches < 1)) return Http.Fail(400, "LEAGUE_SHAPE_INVALID", "a league needs tables and matches");
            if (c.PrizeEnabled && c.PrizeSource == "fees" && c.EntryFee <= 0) return Http.Fail(400, "TOURNAMENT_PRIZE_FEE", "a prize from fees needs a fee");
            if (c.ScheduleMode == "scheduled")
            {
                if (!DateTime.TryParse(Http.Str(body, "startAt"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at) || at <= Now)
                    return Http.Fail(400, "TOURNAMENT_START_AT_INVALID", "pick a later start time");
                c.StartAt = at;
            }
            if (c.PrizeEnabled && c.PrizeSource != "fees" && !_wallet.TrySpend(me.Id, false, c.PrizeHostAmount))
                return Http.Fail(409, "WALLET_INSUFFICIENT_FUNDS", "not enough coins for the prize");
            c.Code = NewCode(_byId.Values);
            _byId[c.Id] = c;
            if (Http.Bool(body, "joinAsPlayer") ?? true) Join(c, me);
            return Answer(c, me);
        }

        /// <summary>Who sees a competition on a shelf: open (others' public ones), joined, mine; leagues by visibility.</summary>
        bool Listed(Competition c, User me, string scope)
        {
            bool host = c.HostId == me.Id, joined = c.Entries.Any(e => e.UserId == me.Id);
            switch (scope)
            {
                case "joined": return joined && !host;
                case "mine": return host;
                case "public": return !c.Official && c.Visibility == "public" && c.Status != "cancelled";
                case "private": return !c.Official && c.Visibility == "private" && (host || joined || c.Invited.Contains(me.Id));
                case "official": return c.Official;
                default: return c.Status == "open" && c.Visibility == "public" && !host;
            }
        }

        public void Map(WebApplication app)
        {
            _rooms = app.Services.GetRequiredService<Rooms>();
            _tables = app.Services.GetRequiredService<LiveTables>();
            _io = app.Services.GetRequiredService<SocketIoServer>();
            _ticker = new Timer(_ => Tick(), null, 500, 500);

            _io.On("/game", "watchTournament", (client, data) =>
            {
                var id = Http.Str(data as JsonObject, "tournamentId");
                lock (Rooms.Gate)
                {
                    if (Find(id) == null) return Task.FromResult<object>(new { ok = false, key = "TOURNAMENT_NOT_FOUND" });
                    if (!_watchers.TryGetValue(id, out var set)) _watchers[id] = set = new HashSet<SocketClient>();
                    set.Add(client);
                }
                return Task.FromResult<object>(new { ok = true });
            });
            _io.On("/game", "unwatchTournament", (client, data) =>
            {
                var id = Http.Str(data as JsonObject, "tournamentId");
                lock (Rooms.Gate) if (id != null && _watchers.TryGetValue(id, out var set)) set.Remove(client);
                return Task.FromResult<object>(new { ok = true });
            });
            _io.OnDisconnect("/game", client =>
            {
                lock (Rooms.Gate) foreach (var set in _watchers.Values) set.Remove(client);
            });

            app.MapGet("/tournaments", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                string scope = ctx.Request.Query["scope"], format = ctx.Request.Query["format"];
                lock (Rooms.Gate)
                    return Results.Json(new
                    {
                        tournaments = _byId.Values.Where(c => Listed(c, me, scope) && (string.IsNullOrEmpty(format) || c.Format == format))
                            .OrderByDescending(c => c.CreatedAt).Select(c => Describe(c, me, full: false)).ToList(),
                    });
            }));

            app.MapGet("/tournaments/by-code", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                var code = ((string)ctx.Request.Query["code"] ?? "").Trim().ToUpperInvariant();
                lock (Rooms.Gate)
                {
                    var c = _byId.Values.FirstOrDefault(x => x.Code == code && x.Status != "cancelled");
                    return c == null ? Missing() : Answer(c, me);
                }
            }));

            app.MapGet("/tournaments/won", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                string userId = ctx.Request.Query["userId"];
                lock (Rooms.Gate)
                    return Results.Json(new
                    {
                        tournaments = _byId.Values.Where(c => c.Status == "finished" && Unit(c, c.Entry(c.Champion)).Any(e => e.UserId == userId))
                            .OrderByDescending(c => c.FinishedAt).Select(c => new Dictionary<string, object>
                            {
                                ["id"] = c.Id, ["name"] = c.Name, ["format"] = c.Format, ["finishedAt"] = Http.Iso(c.FinishedAt.Value),
                                ["prize"] = c.Entry(userId)?.PrizeShare ?? 0, ["players"] = c.Registered,
                            }).ToList(),
                    });
            }));

            app.MapGet("/tournaments/champions", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                lock (Rooms.Gate)
                    return Results.Json(new
                    {
                        champions = _byId.Values.Where(c => c.Status == "finished" && c.FinishedAt.Value.AddDays(ShowcaseDays) > Now
                                && Unit(c, c.Entry(c.Champion)).Any(e => !e.Computer))
                            .OrderByDescending(c => c.FinishedAt).Select(c => new Dictionary<string, object>
                            {
                                ["tournamentId"] = c.Id, ["tournamentName"] = c.Name, ["format"] = c.Format, ["game"] = c.Game,
                                ["teamMode"] = c.TeamMode, ["finishedAt"] = Http.Iso(c.FinishedAt.Value),
                                ["showUntil"] = Http.Iso(c.FinishedAt.Value.AddDays(ShowcaseDays)),
                                ["players"] = Unit(c, c.Entry(c.Champion)).Where(e => !e.Computer).Select(e => new Dictionary<string, object>
                                {
                                    ["userId"] = e.UserId, ["name"] = _users.ById(e.UserId)?.Name ?? "",
                                    ["avatarId"] = _users.ById(e.UserId)?.AvatarId, ["vip"] = _subs.Active(e.UserId),
                                }).ToList(),
                            }).ToList(),
                    });
            }));

            app.MapPost("/tournaments", (HttpContext ctx) => _auth.With(ctx, (me, body) =>
            {
                lock (Rooms.Gate) return Create(me, body);
            }));

            app.MapGet("/tournaments/{id}", (HttpContext ctx, string id) => With(ctx, id, (me, _, c) => Answer(c, me)));

            app.MapPost("/tournaments/{id}/join", (HttpContext ctx, string id) => With(ctx, id, (me, _, c) =>
            {
                var refused = Join(c, me);
                if (refused != null) return refused;
                if (c.StartMode == "auto" && c.ScheduleMode == "now" && MainCount(c) >= c.Capacity) Begin(c);
                Changed(c);
                return Answer(c, me);
            }));

            app.MapDelete("/tournaments/{id}/leave", (HttpContext ctx, string id) => With(ctx, id, (me, _, c) =>
            {
                var e = c.Entries.FirstOrDefault(x => x.UserId == me.Id);
                if (e == null) return Http.Fail(409, "TOURNAMENT_NOT_JOINED", "you are not registered");
                if (c.Status != "open") return Http.Fail(409, "TOURNAMENT_NOT_OPEN", "the competition has started; withdraw instead");
                c.Entries.Remove(e);
                foreach (var x in c.Entries.Where(x => x.PartnerUserId == me.Id)) x.PartnerUserId = null;
                Requeue(c);
                Changed(c);
                return Results.Json(new { left = true });
            }));

            app.MapPost("/tournaments/{id}/withdraw", (HttpContext ctx, string id) => With(ctx, id, (me, _, c) =>
            {
                var e = c.Entries.FirstOrDefault(x => x.UserId == me.Id);
                if (c.Status != "running" || e == null || e.Status != "seated" || e.Eliminated != null)
                    return Http.Fail(409, "TOURNAMENT_NOT_PLAYING", "you have no seat to give up");
                e.Status = "withdrawn";
                var t = c.Tables.FirstOrDefault(x => x.Status == "playing" && x.Seats.Contains(e.EntryId));
                var room = t == null ? null : _rooms.Find(t.RoomId);
                if (room != null) _tables.Vacate(room, me.Id);
                Notice(c, "seatComputer", c.People.Select(x => x.UserId), t, "withdrawn");
                Changed(c);
                return Results.Json(new { withdrawn = true });
            }));

            app.MapPost("/tournaments/{id}/present", (HttpContext ctx, string id) => With(ctx, id, (me, _, c) =>
            {
                var e = c.Entries.FirstOrDefault(x => x.UserId == me.Id);
                if (e == null) return Http.Fail(409, "TOURNAMENT_NOT_JOINED", "you are not registered");
                if (!e.Present) { e.Present = true; Changed(c); }
                return Results.Json(new { present = true });
            }));

            app.MapPost("/tournaments/{id}/start", (HttpContext ctx, string id) => With(ctx, id, (me, _, c) =>
            {
                if (c.HostId != me.Id || c.Official) return Http.Fail(403, "TOURNAMENT_HOST_ONLY", "only the organiser starts it");
                if (c.Status != "open") return Http.Fail(409, "TOURNAMENT_NOT_OPEN", "the competition has already started");
                if (c.ScheduleMode == "scheduled") return Http.Fail(409, "TOURNAMENT_STARTS_AUTOMATICALLY", "it starts at the set time");
                if (MainCount(c) < MinPlayers(c)) return Http.Fail(409, "TOURNAMENT_NOT_ENOUGH_PLAYERS", "not enough players", new { min = MinPlayers(c) });
                Begin(c);
                return Answer(c, me);
            }));

            app.MapPost("/tournaments/{id}/cancel", (HttpContext ctx, string id) => With(ctx, id, (me, _, c) =>
            {
                if (c.HostId != me.Id || c.Official) return Http.Fail(403, "TOURNAMENT_HOST_ONLY", "only the organiser cancels it");
                if (c.Status != "open" && c.Status != "running") return Http.Fail(409, "TOURNAMENT_NOT_OPEN", "the competition is over");
                Cancel(c, "host");
                return Answer(c, me);
            }));

            app.MapPatch("/tournaments/{id}/min-title", (HttpContext ctx, string id) => With(ctx, id, (me, body, c) =>
            {
                if (c.HostId != me.Id || c.Official) return Http.Fail(403, "TOURNAMENT_HOST_ONLY", "only the organiser sets it");
                if (c.Status != "open") return Http.Fail(409, "TOURNAMENT_MIN_TITLE_LOCKED", "the minimum title is locked once it starts");
                var rank = Http.Long(body, "minTitle");
                if (rank == null || rank < 1 || rank > 6) return Http.Fail(400, "TITLE_INVALID", "a title is 1 to 6");
                c.MinTitle = (int)rank;
                Changed(c);
                return Answer(c, me);
            }));

            app.MapPost("/tournaments/{id}/prize", (HttpContext ctx, string id) => With(ctx, id, (me, body, c) =>
            {
                if (c.HostId != me.Id || c.Official || c.Status != "open") return Http.Fail(403, "TOURNAMENT_HOST_ONLY", "only the organiser decides it before the start");
                var amount = Http.Long(body, "amount");
                if (amount != null && !Options(c).Contains((int)amount)) return Http.Fail(400, "PRIZE_OPTION_INVALID", "pick one of the offered prizes");
                c.PrizeChosen = (int?)amount;
                Changed(c);
                return Results.Json(new { prize = HostPart(c) });
            }));

            app.MapPost("/tournaments/{id}/partner", (HttpContext ctx, string id) => With(ctx, id, (me, body, c) =>
            {
                if (!c.Pairs) return Http.Fail(409, "TOURNAMENT_NOT_PAIRS", "partners are for pairs");
                if (c.Status != "open") return Http.Fail(409, "TOURNAMENT_NOT_OPEN", "partners are chosen before the start");
                var who = c.Entries.FirstOrDefault(x => x.UserId == (Http.Str(body, "userId") ?? me.Id));
                bool organiser = c.HostId == me.Id && c.PartnerMode == "organiser";
                if (!organiser && (who?.UserId != me.Id || c.PartnerMode != "choice")) return Http.Fail(403, "TOURNAMENT_HOST_ONLY", "the organiser pairs the teams");
                var partnerId = Http.Str(body, "partnerUserId");
                var partner = partnerId == null ? null : c.Entries.FirstOrDefault(x => x.UserId == partnerId);
                if (who == null || (partnerId != null && (partner == null || partner == who))) return Http.Fail(404, "TOURNAMENT_NOT_JOINED", "both must be registered");
                who.PartnerUserId = partnerId;
                if (organiser && partner != null) partner.PartnerUserId = who.UserId;
                Changed(c);
                return Results.Json(new { partnerUserId = partnerId });
            }));

            app.MapPost("/tournaments/{id}/invite", (HttpContext ctx, string id) => With(ctx, id, (me, body, c) =>
            {
                if (c.HostId != me.Id && c.Entries.All(e => e.UserId != me.Id)) return Http.Fail(403, "TOURNAMENT_NOT_JOINED", "join first");
                var friend = _users.ById(Http.Str(body, "friendId"));
                if (friend == null) return Http.Fail(404, "USER_NOT_FOUND", "no such player");
                if (c.Entries.Any(e => e.UserId == friend.Id)) return Http.Fail(409, "TOURNAMENT_FRIEND_JOINED", "already registered");
                if (Rank(friend) < c.MinTitle) return Http.Fail(403, "TOURNAMENT_FRIEND_TITLE_TOO_LOW", "their title is below the minimum");
                if (!c.Invited.Add(friend.Id)) return Http.Fail(409, "INVITE_ALREADY_SENT", "already invited");
                _notes.Add(friend.Id, "tournamentInvite", "notifications.tournamentInvite.title", null, new object[] { me.Name, c.Name },
                    "fenverel://tournaments/join?code=" + c.Code);
                return Results.Json(new { invited = true });
            }));

            app.MapPost("/tournaments/{id}/spectators", (HttpContext ctx, string id) => With(ctx, id, (me, body, c) =>
            {
                if (c.HostId != me.Id || c.Official) return Http.Fail(403, "TOURNAMENT_HOST_ONLY", "only the organiser invites watchers");
                if (c.Visibility != "private") return Http.Fail(409, "TOURNAMENT_PUBLIC", "anyone may watch a public competition");
                var u = _users.ById(Http.Str(body, "userId"));
                if (u == null) return Http.Fail(404, "USER_NOT_FOUND", "no such player");
                c.Spectators.Add(u.Id);
                _notes.Add(u.Id, "tournamentInvite", "notifications.tournamentInvite.title", null, new object[] { me.Name, c.Name }, "fenverel://tournaments/join?code=" + c.Code);
                Changed(c);
                return Results.Json(new { invited = true });
            }));

            MapLeagues(app);
        }
    }
}
