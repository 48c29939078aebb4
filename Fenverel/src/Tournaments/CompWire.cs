/*
 * Turns the loose dictionaries and lists of a parsed JSON response into typed competition records,
 * with one static FromJson per type, and maps enum values back to their wire strings. CompWire is
 * the shared layer: its decoders turn a raw value into an enum, a nullable int, an int array, a
 * string list or a UTC date, and every class below relies on it together with JsonRead and Wire.
 * Decoding runs top down: a table builds its people, placements and slots; a league board builds
 * its rows; a bracket builds stages, tables and byes. Malformed items are skipped rather than
 * thrown on, and each decoder returns either an object of defaults or null, so callers must check
 * which one each type gives. Nothing here keeps shared state, and every call builds fresh objects.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Json;

namespace Fenverel.Tournaments
{
    /// <summary>
    /// The contract vocabulary as wire names (//api/CONTRACT.md §2).
    /// CARDINAL RULE: a name the client does not know is treated as nothing, never as a
    /// player — so every decoder defaults to the conservative value.
    /// </summary>
    public static class CompWire
    {
        /// <summary>
        /// Each encoder is a chain of equality tests whose last branch is the fallback. Any enum
        /// value not named, including an out-of-range value cast into the enum, gets the fallback
        /// string. For example, this overload yields "fenverel" for anything but Bint.
        /// </summary>
        public static string Name(CompGame g) { return g == CompGame.Bint ? "bint" : "fenverel"; }
        public static string Name(TeamMode m) { return m == TeamMode.Pairs ? "pairs" : "solo"; }
        public static string Name(PartnerMode m)
        {
            // Draw is the fallback, so Draw and any unnamed PartnerMode both write "draw".
            return m == PartnerMode.Organiser ? "organiser" : m == PartnerMode.Choice ? "choice" : "draw";
        }
        public static string Name(EntryStatus s)
        {
            // Registered is the final fallback, reached after Seated, NotSeated, Excluded and
            // Withdrawn have been tested.
            return s == EntryStatus.Seated ? "seated" : s == EntryStatus.NotSeated ? "notSeated"
                 : s == EntryStatus.Excluded ? "excluded" : s == EntryStatus.Withdrawn ? "withdrawn" : "registered";
        }
        public static string Name(CancelReason r)
        {
            // None is the fallback, so an unnamed reason writes "none".
            return r == CancelReason.Host ? "host" : r == CancelReason.Admin ? "admin"
                 : r == CancelReason.NotEnoughPlayers ? "notEnoughPlayers"
                 : r == CancelReason.AllComputers ? "allComputers" : "none";
        }

        /// <summary>
        /// The raw value is cast with as, so a number, a list or null becomes null and falls to
        /// Fenverel. Matching is exact and case-sensitive, so "Bint" also decodes as Fenverel.
        /// </summary>
        public static CompGame Game(object raw) { return (raw as string) == "bint" ? CompGame.Bint : CompGame.Fenverel; }
        /// <summary>
        /// Same pattern: only the exact string "pairs" gives Pairs, and everything else is Solo.
        /// </summary>
        public static TeamMode Team(object raw) { return (raw as string) == "pairs" ? TeamMode.Pairs : TeamMode.Solo; }
        /// <summary>
        /// Unlike Game and Team, an unknown or missing mode gives null rather than a default, so a
        /// caller can tell an unset mode from Draw.
        /// </summary>
        public static PartnerMode? Partner(object raw)
        {
            switch (raw as string)
            {
                case "choice":    return PartnerMode.Choice;
                case "organiser": return PartnerMode.Organiser;
                case "draw":      return PartnerMode.Draw;
                default:          return null;
            }
        }
        /// <summary>
        /// Returns null for anything unrecognised. CompEntry then turns that null into the enum's
        /// zero value through GetValueOrDefault.
        /// </summary>
        public static EntryStatus? Status(object raw)
        {
            switch (raw as string)
            {
                case "registered": return EntryStatus.Registered;
                case "seated":     return EntryStatus.Seated;
                case "notSeated":  return EntryStatus.NotSeated;
                case "excluded":   return EntryStatus.Excluded;
                case "withdrawn":  return EntryStatus.Withdrawn;
                default:           return null;
            }
        }
        /// <summary>
        /// Unknown reasons collapse to None, which Name writes as "none", so every named reason
        /// survives a decode followed by an encode.
        /// </summary>
        public static CancelReason Cancel(object raw)
        {
            switch (raw as string)
            {
                case "host":             return CancelReason.Host;
                case "admin":            return CancelReason.Admin;
                case "notEnoughPlayers": return CancelReason.NotEnoughPlayers;
                case "allComputers":     return CancelReason.AllComputers;
                default:                 return CancelReason.None;
            }
        }
        /// <summary>
        /// Only "tiebreak" selects Tiebreak; a missing or unknown kind is an ordinary Match.
        /// </summary>
        public static TableKind Kind(object raw) { return (raw as string) == "tiebreak" ? TableKind.Tiebreak : TableKind.Match; }

        /// <summary>
        /// Used wherever absence must read as null rather than as a zero default.
        /// </summary>
        public static int? Int(Dictionary<string, object> m, string key) { return Wire.IntOrNull(m, key); }
        /// <summary>
        /// Tests key presence only, so a key mapped to JSON null still counts; a null dictionary
        /// answers false.
        /// </summary>
        public static bool Has(Dictionary<string, object> m, string key) { return m != null && m.ContainsKey(key); }
        /// <summary>
        /// Builds an int array from a JSON list. A missing or non-list value gives an empty array,
        /// never null.
        /// </summary>
        public static int[] Ints(Dictionary<string, object> m, string key)
        {
            List<object> raw = JsonRead.List(m, key);
            if (raw == null) return new int[0];
            List<int> outList = new List<int>(raw.Count);
            foreach (object o in raw)
            {
                // Integral numbers arrive as long and fractional ones as double, and a double is
                // truncated toward zero (2.9 gives 2). A long outside int range is narrowed by the
                // cast rather than rejected. Strings, nulls and objects are dropped, so positions
                // can shift: [1, "x", 3] gives {1, 3}.
                if (o is long) outList.Add((int)(long)o);
                else if (o is double) outList.Add((int)(double)o);
            }
            return outList.ToArray();
        }
        /// <summary>
        /// Keeps only string items, in order. The result is always a fresh list, empty when the key
        /// is missing.
        /// </summary>
        public static List<string> Strings(Dictionary<string, object> m, string key)
        {
            List<object> raw = JsonRead.List(m, key);
            List<string> outList = new List<string>();
            if (raw == null) return outList;
            foreach (object o in raw) { string s = o as string; if (s != null) outList.Add(s); }
            return outList;
        }
        /// <summary>
        /// Converts the date Wire.Date returns to UTC; a null from Wire.Date stays null.
        /// </summary>
        public static DateTime? Utc(Dictionary<string, object> m, string key)
        {
            DateTime? d = Wire.Date(m, key);
            return d == null ? (DateTime?)null : d.Value.ToUniversalTime();
        }
    }

    /// <summary>
    /// The definition of a competition — what creation returns and what GET …/shape returns.
    /// game/teamMode/tableSize: a title not yet letter-verified are AUTHORITATIVE (§2.8.4);
    /// anything falls back to class defaults. waiting/registrationLimit/prizeChosen: ABSENT until
    /// an edit, so the viewer never invents a cap, a seat count, or a chosen prize.
    /// </summary>
    public sealed class CompShape
    {
        public CompGame Game;
        public TeamMode Team;
        public int TableSize;
        public int TableCount;
        public PartnerMode? Partner;     // null until the organiser has chosen
        public int Seats;
        public int Registered;
        public int Waiting;
        public int RegistrationLimit;    // 0 = unlimited (§2.5)
        /// <summary>
        /// The 151 survives only when FromJson gets a null map; otherwise MatchLength.ParseLimit
        /// overwrites it.
        /// </summary>
        public int BintLimit = 151;
        public int? PrizeChosen;         // the prize the organiser chose from options[]
        /// <summary>
        /// Known is the only way to tell a shape the server actually sent from the all-default one
        /// a null map yields.
        /// </summary>
        public bool Known;

        public bool Pairs { get { return Team == TeamMode.Pairs; } }
        /// <summary>
        /// In pairs mode two players make one unit, so a tableSize of 4 gives 2 units. Integer
        /// division means an odd size of 5 also gives 2.
        /// </summary>
        public int UnitsPerTable { get { return Pairs ? TableSize / 2 : TableSize; } }

        public static CompShape FromJson(Dictionary<string, object> m)
        {
            CompShape s = new CompShape();
            // A null map yields a shape of class defaults with Known false.
            if (m == null) return s;
            // Known depends only on the key being present, so a tableSize of 0 still marks the
            // shape as known.
            s.Known = CompWire.Has(m, "tableSize");
            s.Game = CompWire.Game(Wire.Get(m, "game"));
            s.Team = CompWire.Team(Wire.Get(m, "teamMode"));
            s.TableSize = JsonRead.Int(m, "tableSize", 0);
            s.TableCount = JsonRead.Int(m, "tableCount", 0);
            s.Partner = CompWire.Partner(Wire.Get(m, "partnerMode"));
            int cap = JsonRead.Int(m, "capacity", 0);
            // Seats falls back to capacity, then to 0: {"capacity": 8} without "seats" gives 8.
            s.Seats = JsonRead.Int(m, "seats", cap);
            // The joined count is used only when registered is absent.
            s.Registered = JsonRead.Int(m, "registered", JsonRead.Int(m, "joined", 0));
            s.Waiting = JsonRead.Int(m, "waiting", 0);
            s.RegistrationLimit = JsonRead.Int(m, "registrationLimit", 0);
            s.BintLimit = MatchLength.ParseLimit(m);
            // Kept nullable so an unchosen prize is null rather than 0.
            s.PrizeChosen = CompWire.Int(m, "prizeChosen");
            return s;
        }
    }

    /// <summary>The game's rule block on the definition (§2.3) — never re-derived.</summary>
    public sealed class CompRules
    {
        public int[] LeaguePoints = new int[0];
        public int? FaceoffUnits;
        public int? QualifyPerFaceoff;
        public int MinRealPerTable;
        public int MaxComputersPerTable;
        /// <summary>
        /// These initialisers match the defaults FromJson passes. A missing rules block and a block
        /// missing one key therefore agree: 60, 120 and 600 seconds, the true flags and "hard".
        /// </summary>
        public int ReturnWindowSeconds = 60;
        public int PresentWindowSeconds = 120;
        public int CheckInWindowSeconds = 600;
        public bool PrizeFirstOnly = true;
        public int[] PrizeOptions = new int[0];
        public bool FeesAtStart = true;
        public bool WaitingClosesAtStart = true;
        public string ComputerLevel = "hard";
        public bool MatchQaidStartsAtZero = true;
        public bool BintEndsAfterRounds;
        public int LeagueMatches;
        public int RoundsPerMatch;
        public int RegistrationLimit;
        public bool Known;

        /// <summary>
        /// Accepts any raw value. Anything but a JSON object leaves every field at its initialiser
        /// and Known false.
        /// </summary>
        public static CompRules FromJson(object raw)
        {
            Dictionary<string, object> m = raw as Dictionary<string, object>;
            CompRules r = new CompRules();
            if (m == null) return r;
            r.Known = true;
            r.LeaguePoints = CompWire.Ints(m, "leaguePoints");
            // These two stay null when absent, so a sent zero and a missing value remain distinct.
            r.FaceoffUnits = CompWire.Int(m, "faceoffUnits");
            r.QualifyPerFaceoff = CompWire.Int(m, "qualifyPerFaceoff");
            r.MinRealPerTable = JsonRead.Int(m, "minRealPerTable", 0);
            r.MaxComputersPerTable = JsonRead.Int(m, "maxComputersPerTable", 0);
            r.ReturnWindowSeconds = JsonRead.Int(m, "returnWindowSeconds", 60);
            r.PresentWindowSeconds = JsonRead.Int(m, "presentWindowSeconds", 120);
            r.CheckInWindowSeconds = JsonRead.Int(m, "checkInWindowSeconds", 600);
            r.PrizeFirstOnly = JsonRead.Bool(m, "prizeFirstOnly", true);
            r.PrizeOptions = CompWire.Ints(m, "prizeOptions");
            r.FeesAtStart = JsonRead.Bool(m, "feesAtStart", true);
            r.WaitingClosesAtStart = JsonRead.Bool(m, "waitingClosesAtStart", true);
            r.ComputerLevel = JsonRead.Str(m, "computerLevel", "hard");
            r.MatchQaidStartsAtZero = JsonRead.Bool(m, "matchQaidStartsAtZero", true);
            r.BintEndsAfterRounds = JsonRead.Bool(m, "bintEndsAfterRounds", false);
            r.LeagueMatches = JsonRead.Int(m, "leagueMatches", 0);
            r.RoundsPerMatch = JsonRead.Int(m, "roundsPerMatch", 0);
            r.RegistrationLimit = JsonRead.Int(m, "registrationLimit", 0);
            return r;
        }
    }

    /// <summary>The prize before and after it was chosen (§2.8.3).</summary>
    public sealed class CompPrize
    {
        public int Full;
        public int Final;
        public int Back;
        public int[] Options = new int[0];

        /// <summary>
        /// Accepts either a bare number or an object, and always returns a prize, never null.
        /// </summary>
        public static CompPrize FromJson(object raw)
        {
            CompPrize p = new CompPrize();
            // A bare integral number is both the full and the final prize, with no back. A
            // fractional number is not matched here and, not being an object either, leaves every
            // amount at 0.
            if (raw is long) { p.Full = p.Final = (int)(long)raw; return p; }
            Dictionary<string, object> m = raw as Dictionary<string, object>;
            if (m == null) return p;
            p.Full = JsonRead.Int(m, "full", 0);
            // The defaults chain: final falls back to full, and back falls back to full minus
            // final, clamped at zero. Full 100 with final 70 gives back 30; final 120 gives back
            // 0.
            p.Final = JsonRead.Int(m, "final", p.Full);
            p.Back = JsonRead.Int(m, "back", Math.Max(0, p.Full - p.Final));
            p.Options = CompWire.Ints(m, "options");
            return p;
        }
    }

    /// <summary>The preview the prize card shows before Start (§2.8.13).</summary>
    public sealed class StartPreview
    {
        public int Seats;
        public int Registered;
        public int Main;
        public int Waiting;
        public int Participants;
        public int RealPlayers;
        public int Computers;
        public int Tables;
        public int ConfiguredTables;
        public bool Reduced;
        public int CancelledTables;
        public int Substitutions;
        public int AbsentKept;
        public CompPrize Prize = new CompPrize();
        public bool CanStart;

        /// <summary>
        /// Returns null, not an empty preview, when raw is not an object. On a returned preview
        /// Prize is never null, because CompPrize.FromJson always builds one.
        /// </summary>
        public static StartPreview FromJson(object raw)
        {
            Dictionary<string, object> m = raw as Dictionary<string, object>;
            if (m == null) return null;
            return new StartPreview
            {
                Seats = JsonRead.Int(m, "seats", 0),
                Registered = JsonRead.Int(m, "registered", 0),
                Main = JsonRead.Int(m, "main", 0),
                Waiting = JsonRead.Int(m, "waiting", 0),
                Participants = JsonRead.Int(m, "participants", 0),
                RealPlayers = JsonRead.Int(m, "realPlayers", 0),
                Computers = JsonRead.Int(m, "computers", 0),
                Tables = JsonRead.Int(m, "tables", 0),
                ConfiguredTables = JsonRead.Int(m, "configuredTables", 0),
                Reduced = JsonRead.Bool(m, "reduced", false),
                CancelledTables = JsonRead.Int(m, "cancelledTables", 0),
                Substitutions = JsonRead.Int(m, "substitutions", 0),
                AbsentKept = JsonRead.Int(m, "absentKept", 0),
                Prize = CompPrize.FromJson(Wire.Get(m, "prize")),
                CanStart = JsonRead.Bool(m, "canStart", false),
            };
        }
    }

    /// <summary>The plan that start produced or that GET …/plan shows (§2.8.13). Byes kept.</summary>
    public sealed class CompPlan
    {
        public int Seats;
        public int Registered;
        public int Participants;
        public int RealPlayers;
        public int Computers;
        public int Tables;
        public int ConfiguredTables;
        public bool Reduced;
        public int CancelledTables;
        public int Substitutions;
        public int Prize;            // the final's prize (the final-table-only reward, §2.8.2)
        public int PrizeBack;        // back of the prize card
        public int? FinalStage;

        /// <summary>
        /// Returns null when raw is not an object. Tables, substitutions and prize each accept more
        /// than one wire shape.
        /// </summary>
        public static CompPlan FromJson(object raw)
        {
            Dictionary<string, object> m = raw as Dictionary<string, object>;
            if (m == null) return null;
            // These are read as raw values first because their shape decides how each one is
            // turned into a number.
            object subs = Wire.Get(m, "substitutions"), prize = Wire.Get(m, "prize"), tables = Wire.Get(m, "tables");
            CompPlan p = new CompPlan
            {
                Seats = JsonRead.Int(m, "seats", 0),
                Registered = JsonRead.Int(m, "registered", 0),
                Participants = JsonRead.Int(m, "participants", 0),
                RealPlayers = JsonRead.Int(m, "realPlayers", 0),
                Computers = JsonRead.Int(m, "computers", 0),
            };
            List<object> tl = tables as List<object>;
            // A tables list is counted (three table objects give 3); otherwise tables is read as a
            // plain number.
            p.Tables = tl != null ? tl.Count : JsonRead.Int(m, "tables", 0);
            p.ConfiguredTables = JsonRead.Int(m, "configuredTables", 0);
            p.Reduced = JsonRead.Bool(m, "reduced", false);
            p.CancelledTables = JsonRead.Int(m, "cancelledTables", 0);
            List<object> sl = subs as List<object>;
            // Substitutions follows the same rule: a list is counted, a number is read directly.
            p.Substitutions = sl != null ? sl.Count : JsonRead.Int(m, "substitutions", 0);
            Dictionary<string, object> pm = prize as Dictionary<string, object>;
            // An object prize gives its final, else its full, else 0; any other prize value is
            // read from the top-level prize key as a number. The object's back is never read here.
            p.Prize = pm != null ? JsonRead.Int(pm, "final", JsonRead.Int(pm, "full", 0))
                : JsonRead.Int(m, "prize", 0);
            // PrizeBack comes only from the top-level prizeBack key.
            p.PrizeBack = JsonRead.Int(m, "prizeBack", 0);
            p.FinalStage = CompWire.Int(m, "finalStage");
            return p;
        }
    }

    /// <summary>One seated or waiting person on the wire (§2.3).</summary>
    public sealed class CompPerson
    {
        public string UserId;     // = entryId for a computer (§2.8.11)
        public string EntryId;
        public string Name = "";
        public string AvatarId;
        public bool IsComputer;

        /// <summary>
        /// A person needs a userId or an entryId. An item with neither, or a non-object, gives
        /// null.
        /// </summary>
        public static CompPerson FromJson(object raw)
        {
            Dictionary<string, object> m = raw as Dictionary<string, object>;
            if (m == null) return null;
            string userId = JsonRead.Str(m, "userId", null), entryId = JsonRead.Str(m, "entryId", null);
            if (userId == null && entryId == null) return null;
            return new CompPerson
            {
                UserId = userId ?? entryId, EntryId = entryId,
                Name = JsonRead.Str(m, "name", ""),
                AvatarId = JsonRead.Str(m, "avatarId", null),
                IsComputer = JsonRead.Bool(m, "isComputer", false),
            };
        }
        /// <summary>
        /// Matches on either id, so callers may pass an entry id or a user id. A null key never
        /// matches, even against a null id.
        /// </summary>
        public bool Is(string key) { return key != null && (key == EntryId || key == UserId); }
        /// <summary>
        /// Skips items that FromJson rejects and always returns a list, empty for a missing or
        /// non-list value.
        /// </summary>
        public static List<CompPerson> List(object raw)
        {
            List<CompPerson> outList = new List<CompPerson>();
            List<object> l = raw as List<object>;
            if (l == null) return outList;
            foreach (object o in l) { CompPerson p = FromJson(o); if (p != null) outList.Add(p); }
            return outList;
        }
    }

    /// <summary>
    /// One competition entry — a record of the ROW, never of the person (§2.3): it carries a
    /// role, a status and its own history, and one person may hold two rows.
    /// </summary>
    public sealed class CompEntry
    {
        public CompPerson Person;
        public EntryStatus Status;
        public string Role;              // "main" | "waiting"
        public int? Queue;               // the join ORDER (unbounded) = the rank (§2.3)
        public int? Team;
        public int? GroupNo;
        public string PartnerUserId;
        public bool FromWaiting;
        public int Points;
        public int Total;
        public int MatchesPlayed;
        public int Wins;
        public int? Place;
        public int? PrizeShare;
        public int? EliminatedAtStage;
        public int? Seat;
        public List<StageResult> Stages = new List<StageResult>();

        /// <summary>
        /// Role is compared exactly, so a missing or unknown role makes both Main and Waiting
        /// false.
        /// </summary>
        public bool Main { get { return Role == "main"; } }
        public bool Waiting { get { return Role == "waiting"; } }
        /// <summary>
        /// Any recorded elimination stage counts, stage 0 included, because only null means not
        /// eliminated.
        /// </summary>
        public bool Out { get { return Status == EntryStatus.Excluded || Status == EntryStatus.Withdrawn || EliminatedAtStage != null; } }

        /// <summary>
        /// CompPerson.FromJson does the shape check. When it returns non-null, m is a real
        /// dictionary carrying at least one id, so the later reads of m always have a map to work
        /// on.
        /// </summary>
        public static CompEntry FromJson(object raw)
        {
            Dictionary<string, object> m = raw as Dictionary<string, object>;
            CompPerson p = CompPerson.FromJson(raw);
            if (p == null) return null;
            return new CompEntry
            {
                Person = p,
                Status = CompWire.Status(Wire.Get(m, "status")).GetValueOrDefault(),
                Role = JsonRead.Str(m, "role", null),
                Queue = CompWire.Int(m, "queue"),
                Team = CompWire.Int(m, "team"),
                GroupNo = CompWire.Int(m, "groupNo"),
                PartnerUserId = JsonRead.Str(m, "partnerUserId", null),
                FromWaiting = JsonRead.Bool(m, "fromWaiting", false),
                Points = JsonRead.Int(m, "points", 0),
                Total = JsonRead.Int(m, "total", 0),
                MatchesPlayed = JsonRead.Int(m, "matchesPlayed", 0),
                Wins = JsonRead.Int(m, "wins", 0),
                Place = CompWire.Int(m, "place"),
                PrizeShare = CompWire.Int(m, "prizeShare"),
                EliminatedAtStage = CompWire.Int(m, "eliminatedAtStage"),
                Seat = CompWire.Int(m, "seat"),
                Stages = CompetitionWire.Stages(m),
            };
        }
    }

    /// <summary>A placement on a concluded table (§2.3) — what the standing single source resolves.</summary>
    public sealed class CompPlacement
    {
        public string EntryId;
        public string UserId;
        public int? Seat;
        public int Place;
        public int Total;
        public int? Team;
        public int? TeamTotal;
        public int? Points;
        public bool Through;

        public bool Is(string key) { return key != null && (key == EntryId || key == UserId); }

        /// <summary>
        /// Unlike CompPerson, no id is required. A placement without ids is kept, but Is can never
        /// match it, because a non-null key never equals a null id.
        /// </summary>
        public static CompPlacement FromJson(object raw)
        {
            Dictionary<string, object> m = raw as Dictionary<string, object>;
            if (m == null) return null;
            return new CompPlacement
            {
                EntryId = JsonRead.Str(m, "entryId", null),
                UserId = JsonRead.Str(m, "userId", null),
                Seat = CompWire.Int(m, "seat"),
                Place = JsonRead.Int(m, "place", 0),
                Total = JsonRead.Int(m, "total", 0),
                Team = CompWire.Int(m, "team"),
                TeamTotal = CompWire.Int(m, "teamTotal"),
                Points = CompWire.Int(m, "points"),
                Through = JsonRead.Bool(m, "through", false),
            };
        }
    }

    /// <summary>A seat on a material table (§2.3). A seat may be absent (§2.8.11).</summary>
    public sealed class CompSlot
    {
        public int Stage;
        public int Table;
        public int Place;
        public bool Bye;
        public List<CompPerson> Players;

        public static CompSlot FromJson(object raw)
        {
            Dictionary<string, object> m = raw as Dictionary<string, object>;
            if (m == null) return null;
            object players = Wire.Get(m, "players");
            return new CompSlot
            {
                Stage = JsonRead.Int(m, "stage", 0),
                Table = JsonRead.Int(m, "table", 0),
                Place = JsonRead.Int(m, "place", 0),
                Bye = JsonRead.Bool(m, "bye", false),
                Players = players is List<object> ? CompPerson.List(players) : null,
            };
        }
    }

    /// <summary>
    /// One row of the tournament's tables (§2.3) — the play surface it shares with a
    /// friends table and a quick match, and whose outcome is a placement rather than a result.
    /// </summary>
    public sealed class CompTable
    {
        public string Id = "";
        public int Stage;
        public int TableNo;
        public int? GroupNo;
        public TableKind Kind;
        public TableStatus Status;
        public List<CompPerson> Players = new List<CompPerson>();
        public DateTime? ReadyAtUtc;          // the cooldown truth (§2.8.12) — UTC on the wire
        public int ExtraRounds;
        public List<CompPlacement> Placements = new List<CompPlacement>();
        public TableWatch Watch = new TableWatch();
        public string RoomId;                 // a live tournament HAS one; a concluded, cancelled or
                                              // pre-room table OMITS it (§2.8.21) — never Pending/Waiting
        public string MatchId;
        public List<CompSlot> Slots;

        /// <summary>
        /// Returns the first placement whose entry id or user id equals the key, or null when none
        /// does.
        /// </summary>
        public CompPlacement PlacementOf(string key)
        {
            foreach (CompPlacement p in Placements) if (p.Is(key)) return p;
            return null;
        }
        /// <summary>
        /// Uses the same two-id matching over the seated players.
        /// </summary>
        public bool Holds(string key)
        {
            foreach (CompPerson p in Players) if (p.Is(key)) return true;
            return false;
        }

        public static CompTable FromJson(object raw)
        {
            Dictionary<string, object> m = raw as Dictionary<string, object>;
            string id = JsonRead.Str(m, "id", null);
            // A table without an id is dropped: the caller gets null, not a default table.
            if (m == null || id == null) return null;
            CompTable t = new CompTable
            {
                Id = id,
                Stage = JsonRead.Int(m, "stage", 0),
                TableNo = JsonRead.Int(m, "tableNo", 0),
                GroupNo = CompWire.Int(m, "groupNo"),
                Kind = CompWire.Kind(Wire.Get(m, "kind")),
                Status = Wire.Table(Wire.Get(m, "status")),
                Players = CompPerson.List(Wire.Get(m, "players")),
                ReadyAtUtc = CompWire.Utc(m, "readyAt"),
                ExtraRounds = JsonRead.Int(m, "extraRounds", 0),
                RoomId = JsonRead.Str(m, "roomId", null),
                MatchId = JsonRead.Str(m, "matchId", null),
                Watch = TableWatch.FromJson(Wire.Get(m, "watch")),
            };
            // Placements starts as an empty list and only decodable items are appended, so it is
            // never null.
            List<object> placements = JsonRead.List(m, "placements");
            if (placements != null)
                foreach (object o in placements) { CompPlacement p = CompPlacement.FromJson(o); if (p != null) t.Placements.Add(p); }
            List<object> slots = JsonRead.List(m, "slots");
            if (slots != null)
            {
                // Slots is created only when the wire carries a slots list. Unlike Placements,
                // absent slots leave it null.
                t.Slots = new List<CompSlot>();
                foreach (object o in slots) { CompSlot s = CompSlot.FromJson(o); if (s != null) t.Slots.Add(s); }
            }
            return t;
        }
    }

    /// <summary>One ranked row of the packed league's leaderboard (§2.8.17).</summary>
    public sealed class LeagueTableRow
    {
        public int Rank;                      // competition ranking: 1,1,3
        public string Key;
        public int Group;
        public List<CompPerson> Players = new List<CompPerson>();
        public int?[] PerMatch = new int?[0]; // null = unplayed
        public int Points;
        public int Total;

        /// <summary>
        /// Matches on either id through CompPerson.Is, despite the parameter name.
        /// </summary>
        public bool Has(string userId)
        {
            foreach (CompPerson p in Players) if (p.Is(userId)) return true;
            return false;
        }

        public static LeagueTableRow FromJson(object raw)
        {
            Dictionary<string, object> m = raw as Dictionary<string, object>;
            if (m == null) return null;
            LeagueTableRow r = new LeagueTableRow
            {
                Rank = JsonRead.Int(m, "rank", 0),
                Key = JsonRead.Str(m, "key", ""),
                Group = JsonRead.Int(m, "group", 0),
                Players = CompPerson.List(Wire.Get(m, "players")),
                Points = JsonRead.Int(m, "points", 0),
                Total = JsonRead.Int(m, "total", 0),
            };
            // PerMatch keeps one entry per wire position so columns line up with match numbers. A
            // missing list leaves it empty.
            List<object> pm = JsonRead.List(m, "perMatch");
            if (pm != null)
            {
                r.PerMatch = new int?[pm.Count];
                for (int i = 0; i < pm.Count; i++)
                {
                    object o = pm[i];
                    // Numbers become scores, and anything else, including JSON null, becomes null
                    // for unplayed: [3, null, 1.0] gives {3, null, 1}.
                    r.PerMatch[i] = o is long ? (int?)(long)o : o is double ? (int?)(double)o : null;
                }
            }
            return r;
        }
    }

    /// <summary>The packed league's whole leaderboard (§2.8.17). Lead-tie is the field's own.</summary>
    public sealed class LeagueTableData
    {
        public List<LeagueTableRow> Rows = new List<LeagueTableRow>();
        public int[] PointsByPlace = new int[0];
        public List<string> Leaders = new List<string>();
        public int Matches;
        public int ExtraRounds;

        /// <summary>
        /// Extra rounds add columns after the regular matches, so 5 matches and 1 extra round give
        /// 6.
        /// </summary>
        public int Columns { get { return Matches + ExtraRounds; } }
        public bool AllPlayed
        {
            get
            {
                // An empty board, or one with zero matches, is never complete.
                if (Rows.Count == 0 || Matches == 0) return false;
                // Only the first Matches columns are checked, so extra-round columns may stay
                // empty. A row whose PerMatch is shorter than Matches counts as unplayed.
                foreach (LeagueTableRow r in Rows)
                    for (int i = 0; i < Matches; i++)
                        if (i >= r.PerMatch.Length || r.PerMatch[i] == null) return false;
                return true;
            }
        }
        /// <summary>
        /// A lead tie is reported only once two or more leaders are named and every regular match
        /// is played.
        /// </summary>
        public bool LeadTie { get { return Leaders.Count >= 2 && AllPlayed; } }
        /// <summary>
        /// Leadership is decided by the row Key, not by any player id.
        /// </summary>
        public bool IsLeader(LeagueTableRow r) { return r != null && Leaders.Contains(r.Key); }

        public static LeagueTableData FromJson(object raw)
        {
            Dictionary<string, object> m = raw as Dictionary<string, object>;
            if (m == null) return null;
            LeagueTableData d = new LeagueTableData
            {
                Matches = JsonRead.Int(m, "matches", 0),
                ExtraRounds = JsonRead.Int(m, "extraRounds", 0),
                PointsByPlace = CompWire.Ints(m, "pointsByPlace"),
                Leaders = CompWire.Strings(m, "leaders"),
            };
            List<object> rows = JsonRead.List(m, "rows");
            if (rows != null)
                foreach (object o in rows) { LeagueTableRow r = LeagueTableRow.FromJson(o); if (r != null) d.Rows.Add(r); }
            return d;
        }
    }

    /// <summary>The consolation bracket, stage by stage, resolved from its placements (§2.8.18).</summary>
    public sealed class BracketData
    {
        public List<BracketStage> Stages = new List<BracketStage>();
        public int? FinalStage;
        public string Champion;   // the FINAL stage's solo winner, or null

        public static BracketData FromJson(object raw)
        {
            Dictionary<string, object> m = raw as Dictionary<string, object>;
            if (m == null) return null;
            // FinalStage and Champion stay null when absent, and a missing stages list returns the
            // bracket with no stages.
            BracketData d = new BracketData { FinalStage = CompWire.Int(m, "finalStage"), Champion = JsonRead.Str(m, "champion", null) };
            List<object> sl = JsonRead.List(m, "stages");
            if (sl == null) return d;
            foreach (object o in sl)
            {
                Dictionary<string, object> sm = o as Dictionary<string, object>;
                // Non-object stage items are skipped.
                if (sm == null) continue;
                BracketStage st = new BracketStage { Stage = JsonRead.Int(sm, "stage", 0), Final = JsonRead.Bool(sm, "final", false) };
                List<object> tl = JsonRead.List(sm, "tables");
                if (tl != null)
                    foreach (object to in tl)
                    {
                        Dictionary<string, object> tm = to as Dictionary<string, object>;
                        if (tm == null) continue;
                        // Tables are added without an id check, so TableId may be null. Non-object
                        // table items are skipped.
                        st.Tables.Add(new BracketTable
                        {
                            TableId = JsonRead.Str(tm, "tableId", null),
                            TableNo = JsonRead.Int(tm, "tableNo", 0),
                            Status = Wire.Table(Wire.Get(tm, "status")),
                            ExtraRounds = JsonRead.Int(tm, "extraRounds", 0),
                            Through = CompWire.Strings(tm, "through"),
                        });
                    }
                List<object> bl = JsonRead.List(sm, "byes");
                if (bl != null)
                    foreach (object bo in bl)
                    {
                        Dictionary<string, object> bm = bo as Dictionary<string, object>;
                        // Only object items become byes. Each keeps its own stage number as sent,
                        // separate from the stage that lists it.
                        if (bm != null) st.Byes.Add(new BracketBye { Stage = JsonRead.Int(bm, "stage", 0), Table = JsonRead.Int(bm, "table", 0), Place = JsonRead.Int(bm, "place", 0) });
                    }
                d.Stages.Add(st);
            }
            // Stages are sorted by ascending number so that LastStage is the highest. List.Sort is
            // not stable, so two stages with the same number may come out in either order.
            d.Stages.Sort(delegate(BracketStage p, BracketStage q) { return p.Stage.CompareTo(q.Stage); });
            return d;
        }

        public int LastStage { get { return Stages.Count > 0 ? Stages[Stages.Count - 1].Stage : 0; } }
        /// <summary>
        /// An explicit FinalStage wins. Otherwise the highest stage is final: stages 1, 2 and 3
        /// make IsFinal(3) true. With no stages LastStage is 0, and the Count test keeps IsFinal(0)
        /// false. The per-stage Final flag is not consulted.
        /// </summary>
        public bool IsFinal(int stage) { return FinalStage != null ? stage == FinalStage.Value : (stage == LastStage && Stages.Count > 0); }
    }
    /// <summary>
    /// One stage as BracketData.FromJson reads it. Final is the wire flag, and the lists are never
    /// null.
    /// </summary>
    public sealed class BracketStage
    {
        public int Stage;
        public bool Final;
        public List<BracketTable> Tables = new List<BracketTable>();
        public List<BracketBye> Byes = new List<BracketBye>();
    }
    /// <summary>
    /// Through holds only the string items of the wire's through list; a missing list leaves it
    /// empty.
    /// </summary>
    public sealed class BracketTable
    {
        public string TableId;
        public int TableNo;
        public TableStatus Status;
        public int ExtraRounds;
        public List<string> Through = new List<string>();
    }
    public sealed class BracketBye
    {
        public int Stage;
        public int Table;
        public int Place;
    }
}
