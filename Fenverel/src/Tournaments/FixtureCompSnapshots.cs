/*
 * Builds in-memory competition snapshots as nested string-keyed dictionaries and lists, the shape
 * a decoded JSON payload takes, so a display can be fed fixed states. O and A are the builders
 * every other method uses, and both pass values through V. P turns a short id into a player
 * record. Entry and Registered add registration fields, while Me, Table, Place and Row build the
 * viewer, table, placement and standings pieces. Base assembles a full default snapshot that each
 * scenario then overwrites key by key. LeagueTie, LeagueDone, LeagueCancelled and KnockoutDone
 * start from another scenario's result and mutate it, so they rely on the exact keys and list
 * positions that scenario produced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Fenverel.Tournaments
{
    /// <summary>
    /// فكستر مرحلة 22 — لقطات الجدول المباشر والدوري.
    /// Every int is boxed as a `long` via V().
    /// </summary>
    public static class FixtureCompSnapshots
    {
        /// <summary>
        /// P indexes this by the id's number modulo 16, so numbers from 16 up wrap around and reuse
        /// earlier names.
        /// </summary>
        private static readonly string[] Names = { "خالد", "ريم", "فهد", "نورة", "سلمان", "سارة", "عبدالله", "منيرة", "ماجد", "هيا", "ناصر", "لمى", "تركي", "جود", "بدر", "دانة" };
        /// <summary>
        /// Indexed modulo 7, separately from Names, so name and avatar pairings shift: "p7" gets
        /// Names[7] but Faces[0].
        /// </summary>
        private static readonly string[] Faces = { "khaled", "reem", "fahd", "nora", "salman", "sara", "abdullah" };

        /// <summary>
        /// An object[] is rebuilt as a List through A, recursively. Array covariance makes string[]
        /// and Dictionary[] arrays match too, so they also become lists. An int[] or any other
        /// value passes through unchanged, and null stays null.
        /// </summary>
        private static object V(object v) => v is int i ? (object)(long)i : (v is object[] a ? A(a) : v);
        /// <summary>
        /// Reads kv as alternating key, value. The i + 1 bound drops an odd trailing item, a
        /// repeated key keeps its last value, and a non-string key throws on the cast.
        /// </summary>
        public static Dictionary<string, object> O(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = V(kv[i + 1]);
            return d;
        }
        /// <summary>
        /// Sizes the list up front and converts each item through V. A single object[] argument
        /// binds as the params array itself, so its elements become the items.
        /// </summary>
        public static List<object> A(params object[] items)
        {
            var l = new List<object>(items.Length);
            foreach (var it in items) l.Add(V(it));
            return l;
        }
        /// <summary>
        /// Formats to millisecond precision with literal 'T' and 'Z' and does no time-zone
        /// conversion, so callers must pass a UTC value.
        /// </summary>
        static string Iso(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        /// <summary>
        /// "me" is a fixed viewer record. Any other id is split into a kind letter and a number:
        /// 'c' yields a computer, and anything else yields a human named from the tables. An empty
        /// id throws at id[0].
        /// </summary>
        public static Dictionary<string, object> P(string id)
        {
            if (id == "me") return O("userId", "me", "entryId", "e-me", "name", "أنت", "avatarId", "abdullah", "isComputer", false);
            // The digits after the first character choose the name and avatar. A one-character id,
            // or a suffix that does not parse, falls back to 0. For example, "p10" gives n = 10,
            // which yields Names[10] and Faces[3].
            int n = id.Length > 1 && int.TryParse(id.Substring(1), out var m) ? m : 0;
            if (id[0] == 'c')
            {
                string[] robots = { "salman", "nawal", "mashael", "nora" };
                // Computers get an avatar from this four-item list by n % 4, an empty name, and a
                // userId equal to their entryId. "c1" gives userId "e-c1" with robots[1].
                string rb = robots[n % robots.Length];
                return O("userId", "e-" + id, "entryId", "e-" + id, "name", "", "avatarId", rb, "isComputer", true);
            }
            return O("userId", id, "entryId", "e-" + id, "name", Names[n % Names.Length], "avatarId", Faces[n % Faces.Length], "isComputer", false);
        }
        /// <summary>
        /// Extra pairs override the player fields. "status" is set to "registered" only when the
        /// caller did not supply one.
        /// </summary>
        internal static Dictionary<string, object> Entry(string id, params object[] extra)
        {
            var d = P(id);
            foreach (var kv in O(extra)) d[kv.Key] = kv.Value;
            if (!d.ContainsKey("status")) d["status"] = "registered";
            return d;
        }
        /// <summary>
        /// League rules carry place points and leave faceoff fields null. Knockout rules split a
        /// table into units, which is tableSize / 2 for pairs (so 4 seats gives 2) and tableSize
        /// otherwise, with 1 or 2 qualifiers per faceoff. The (object) casts let null and int share
        /// one conditional type, and registrationLimit is twice the seats.
        /// </summary>
        static Dictionary<string, object> Rules(bool league, bool pairs, int tableSize, int matches, int rounds, int seats) => O(
          "leaguePoints", league ? new object[] { 3, 2, 1 } : new object[] { },
          "faceoffUnits", league ? null : (object)(pairs ? tableSize / 2 : tableSize),
          "qualifyPerFaceoff", league ? null : (object)(pairs ? 1 : 2),
          "minRealPerTable", CompOptions.MinReal(tableSize), "maxComputersPerTable", CompOptions.MaxComputers(tableSize),
          "returnWindowSeconds", 60, "presentWindowSeconds", 120, "checkInWindowSeconds", 600,
          "prizeFirstOnly", true, "prizeOptions", new object[] { 500, 1000, 5000, 10000 }, "feesAtStart", true, "waitingClosesAtStart", true,
          "computerLevel", "hard", "matchQaidStartsAtZero", true, "bintEndsAfterRounds", false,
          "leagueMatches", league ? matches : 0, "roundsPerMatch", rounds, "registrationLimit", seats * 2);
        /// <summary>
        /// Every permission starts false except canPay, and the nullable fields start null. Entries
        /// in kv override these defaults or add new keys.
        /// </summary>
        internal static Dictionary<string, object> Me(params object[] kv)
        {
            var d = O(
              "joined", false, "isHost", false, "canJoin", false, "canLeave", false, "canStart", false,
              "startBlocker", null, "canCancel", false, "canEditMinTitle", false,
              "canChooseSeat", false, "canAssignSeats", false, "myTable", null, "status", null,
              "role", null, "queue", null, "canPay", true,
              "present", false, "canWithdraw", false, "canSetPartner", false, "canDecidePrize", false,
              "prizeOptions", new object[] { }, "canWatch", false, "canInviteSpectators", false);
            foreach (var e in O(kv)) d[e.Key] = e.Value;
            return d;
        }
        /// <summary>
        /// Produces a complete snapshot with neutral defaults: no entries, tables, standings or
        /// bracket, host "p0", and a default viewer. createdAt and serverTime are taken from the
        /// clock on each call, so two calls never produce identical timestamps. Rules is always
        /// built with 5 matches and 3 rounds, and it treats the competition as pairs only when
        /// teamMode is exactly "pairs".
        /// </summary>
        public static Dictionary<string, object> Base(string id, string name, string code, bool league, string status,
          int tableSize, int tableCount, int seats, int registered, int waiting, string teamMode = "solo", string game = "fenverel", string partnerMode = null) => O(
          "id", id, "code", code, "name", name, "format", league ? "league" : "knockout", "capacity", seats,
          "joined", registered, "entryFee", 500, "prizeEnabled", true, "prizeSource", "host",
          "prizeHostAmount", 1000, "prizePot", 1000, "prizePotMax", 1000, "scheduleMode", "now",
          "startAt", null, "startMode", "manual", "roundsPerMatch", 3, "leagueMatches", league ? 5 : 0, "turnSeconds", 45,
          "status", status, "stage", 0, "createdAt", Iso(DateTime.UtcNow.AddHours(-2)),
          "host", P("p0"), "visibility", "public", "official", false, "seasonId", null, "minLevel", 0, "minTitle", 1,
          "subscribersOnly", false, "seatMode", "random", "eligibility", O("eligible", true, "reason", null, "title", null),
          "game", game, "teamMode", teamMode, "tableSize", tableSize,
          "tableCount", tableCount, "partnerMode", partnerMode, "seats", seats, "registered", registered, "waiting", waiting,
          "registrationLimit", seats * 2, "prizeChosen", null, "roomId", null, "minPlayersToStart", CompOptions.MinReal(tableSize),
          "matchesDone", 0, "nextMatchAt", null, "serverTime", Iso(DateTime.UtcNow), "startedAt", null, "finishedAt", null,
          "winnerUserId", null, "prizeAwarded", null, "cancelReason", null, "feesCollected", 0, "prizeReturned", 0,
          "rules", Rules(league, teamMode == "pairs", tableSize, 5, 3, seats), "startPreview", null, "plan", null,
          "entries", new object[] { }, "tables", new object[] { }, "scoring", O("placePoints", league ? new object[] { 3, 2, 1 } : new object[] { },
            "tieBreak", league ? new object[] { "points", "extraRound" } : new object[] { "place", "extraRound" }, "advanceHalf", false),
          "leagueTable", null, "bracket", null, "me", Me());
        /// <summary>
        /// Queue positions run 1 to count; positions up to seats are "main" and the rest are
        /// "waiting". Registered(11, 8, "me", 10) yields p1 to p8 as main, then p9 waiting at 9, me
        /// waiting at 10 and p10 at 11.
        /// </summary>
        internal static List<object> Registered(int count, int seats, string me = null, int meQueue = 0)
        {
            var list = new List<object>();
            int n = 1;
            for (int q = 1; q <= count; q++)
            {
                // The counter advances only for generated ids, so inserting the viewer does not
                // leave a gap in the p-numbers. If meQueue falls outside 1 to count, the viewer is
                // never placed.
                string u = (q == meQueue && me != null) ? me : "p" + (n++);
                list.Add(Entry(u, "role", q <= seats ? "main" : "waiting", "queue", q));
            }
            return list;
        }
        /// <summary>
        /// Derives its links from status. A roomId exists only while "playing", a matchId exists
        /// while "playing" or "done", and spectating opens only during play, with a fixed cap of 5
        /// watchers.
        /// </summary>
        static Dictionary<string, object> Table(string id, int stage, int no, string status, object[] players, object[] placements = null, string kind = "match", int? group = null, DateTime? readyAt = null, int extra = 0, int watchers = 0, object[] slots = null)
        {
            bool play = status == "playing";
            return O("id", id, "stage", stage, "tableNo", no, "status", status,
              "roomId", play ? "room-" + id : null, "matchId", play || status == "done" ? "match-" + id : null,
              "players", players ?? new object[] { }, "placements", placements ?? new object[] { },
              "watch", O("open", play, "spectators", watchers, "max", 5),
              "kind", kind, "groupNo", group, "readyAt", readyAt.HasValue ? Iso(readyAt.Value) : null, "extraRounds", extra,
              "slots", slots);
        }
        /// <summary>
        /// A computer's userId is set to null here even though P gives it one. A negative points
        /// value means none and becomes null. Seat is always 0.
        /// </summary>
        static Dictionary<string, object> Place(string id, int place, int total, int points = -1, bool through = false, int? team = null, int? teamTotal = null)
        {
            var p = P(id);
            return O("entryId", p["entryId"], "userId", (bool)p["isComputer"] ? null : p["userId"], "seat", 0, "place", place, "total", total,
              "team", team, "teamTotal", teamTotal, "points", points < 0 ? null : (object)points, "through", through);
        }
        /// <summary>
        /// The row key is "k-" plus the first id; further ids add teammates to the same row.
        /// perMatch is stored as given, with null marking an unplayed match.
        /// </summary>
        static Dictionary<string, object> Row(int rank, string id, int group, object[] perMatch, int points, int total, params string[] more)
        {
            var players = new List<object> { P(id) };
            foreach (var m in more) players.Add(P(m));
            return O("rank", rank, "key", "k-" + id, "group", group, "players", players, "perMatch", perMatch, "points", points, "total", total);
        }
        /// <summary>
        /// With 8 seats, joining raises the count from 10 to 11 and puts the viewer waiting at
        /// queue 10. That makes the waiting count 3 instead of 2.
        /// </summary>
        public static Dictionary<string, object> LeagueOpen(bool joined)
        {
            var t = Base("r22-l-open", "دوري الربع", "RBA308", true, "open", 4, 2, 8, joined ? 11 : 10, joined ? 3 : 2);
            t["entries"] = joined ? Registered(11, 8, "me", 10) : Registered(10, 8);
            t["me"] = joined
              ? Me("joined", true, "canLeave", true, "status", "registered", "role", "waiting", "queue", 10, "canPay", false, "present", false)
              : Me("canJoin", true);
            t["joined"] = t["registered"];
            return t;
        }
        /// <summary>
        /// Configured for 4 tables and 16 seats with only 8 entries, so the preview reports a
        /// reduced plan of 2 tables. The viewer hosts from queue 1.
        /// </summary>
        public static Dictionary<string, object> LeagueHost()
        {
            var t = Base("r22-l-host", "دوري العائلة", "FAM416", true, "open", 4, 4, 16, 8, 0);
            t["entries"] = Registered(8, 16, "me", 1);
            t["startPreview"] = O("seats", 16, "registered", 8, "main", 8, "waiting", 0,
              "participants", 8, "realPlayers", 8, "computers", 0, "tables", 2, "configuredTables", 4,
              "reduced", true, "cancelledTables", 0, "substitutions", 0, "absentKept", 1, "canStart", true,
              "prize", O("full", 1000, "final", 1000, "back", 0, "options", new object[] { 500 }));
            t["me"] = Me("joined", true, "isHost", true, "canLeave", true, "canStart", true, "canCancel", true,
              "status", "registered", "role", "main", "queue", 1, "present", true, "canDecidePrize", true, "prizeOptions", new object[] { 500 });
            return t;
        }
        /// <summary>دوري ربع جارٍ.</summary>
        public static Dictionary<string, object> LeagueRunning()
        {
            // Two of five league matches are done, and the third is about to start. Each group of
            // four plays at its own table.
            var t = Base("r22-l-run", "دوري الربع", "RBA308", true, "running", 4, 2, 8, 8, 0);
            // These are written straight into the dictionary, bypassing V, so they are long
            // literals to match what V would store.
            t["stage"] = 3L; t["matchesDone"] = 2L;
            // One timestamp feeds both nextMatchAt and the pending table's readyAt, so the two
            // always agree.
            var nextAt = DateTime.UtcNow.AddSeconds(12);
            t["nextMatchAt"] = Iso(nextAt);
            // These are parallel arrays. The first four ids form group 1, which includes the
            // viewer and the computer, and the last four form group 2.
            string[] ids = { "p1", "me", "p2", "c1", "p3", "p4", "p5", "p6" };
            int[] pts = { 5, 5, 2, 0, 4, 3, 3, 2 };
            var entries = new List<object>();
            for (int i = 0; i < ids.Length; i++)
                entries.Add(Entry(ids[i], "status", "seated", "groupNo", i < 4 ? 1 : 2, "points", pts[i]));
            t["entries"] = entries;
            // Group 1's table is pending until nextAt. Group 2's table is already playing, with 2
            // spectators.
            t["tables"] = A(
              Table("lt-3a", 3, 1, "pending", new object[] { P("p1"), P("me"), P("p2"), P("c1") }, null, "match", 1, nextAt),
              Table("lt-3b", 3, 2, "playing", new object[] { P("p3"), P("p4"), P("p5"), P("p6") }, null, "match", 2, null, 0, 2));
            // perMatch has five slots, with nulls for matches 3 to 5, and points is the sum of the
            // played slots: p1 scores 3 + 2 = 5. p1 and the viewer tie on 5, so both are listed as
            // leaders.
            t["leagueTable"] = O("matches", 5, "extraRounds", 0, "pointsByPlace", new object[] { 3, 2, 1 },
              "leaders", new object[] { "k-p1", "k-me" }, "rows", A(
                Row(1, "p1", 1, new object[] { 3, 2, null, null, null }, 5, 61),
                Row(2, "me", 1, new object[] { 2, 3, null, null, null }, 5, 70),
                Row(3, "p3", 2, new object[] { 3, 1, null, null, null }, 4, 66),
                Row(4, "p4", 2, new object[] { 1, 2, null, null, null }, 3, 88),
                Row(5, "p5", 2, new object[] { 2, 1, null, null, null }, 3, 95),
                Row(6, "p2", 1, new object[] { 1, 1, null, null, null }, 2, 120),
                Row(7, "p6", 2, new object[] { 0, 0, null, null, null }, 0, 151),
                Row(8, "c1", 1, new object[] { 0, 0, null, null, null }, 0, 164)));
            // Points at lt-3a, the pending group 1 table, so the viewer has no room or match yet.
            t["me"] = Me("joined", true, "status", "seated", "canWithdraw", true, "present", true,
              "myTable", O("tableId", "lt-3a", "stage", 3, "status", "pending", "roomId", null, "matchId", null));
            // Seven humans plus computer c1 fill the 8 places on two tables, matching the
            // configured count, so the plan is not reduced.
            t["plan"] = O("seats", 8, "registered", 8, "participants", 8, "realPlayers", 7, "computers", 1, "tables", 2,
              "configuredTables", 2, "reduced", false, "cancelledTables", 0, "substitutions", new object[0], "prize", 1000, "prizeBack", 0, "finalStage", null);
            return t;
        }
        public static Dictionary<string, object> LeagueTie()
        {
            // Reuses the running league's entries, plan and viewer shape, then replaces its
            // schedule, tables and standings.
            var t = LeagueRunning();
            t["id"] = "r22-l-tie";
            // With the league cut to 2 matches, p1 and the viewer finish level on 6 points. That
            // tie is why no next match is scheduled and a tie-break table appears instead.
            t["leagueMatches"] = 2L; t["stage"] = 3L; t["nextMatchAt"] = null;
            // The tie-break is a "tiebreak" table for the two leaders' group and is being watched
            // by 4. Group 2's table is done.
            t["tables"] = A(
              Table("lt-tb", 3, 1, "playing", new object[] { P("p1"), P("me"), P("p2"), P("c1") }, null, "tiebreak", 1, null, 0, 4),
              Table("lt-2b", 2, 2, "done", new object[] { P("p3"), P("p4"), P("p5"), P("p6") }, null, "match", 2));
            t["leagueTable"] = O("matches", 2, "extraRounds", 1, "pointsByPlace", new object[] { 3, 2, 1 },
              "leaders", new object[] { "k-p1", "k-me" }, "rows", A(
                Row(1, "p1", 1, new object[] { 3, 3, null }, 6, 61),
                Row(2, "me", 1, new object[] { 3, 3, null }, 6, 70),
                Row(3, "p3", 2, new object[] { 2, 3, null }, 5, 66),
                Row(4, "p4", 2, new object[] { 3, 2, null }, 5, 88),
                Row(5, "p2", 1, new object[] { 2, 1, null }, 3, 120),
                Row(6, "p5", 2, new object[] { 1, 1, null }, 2, 95),
                Row(7, "c1", 1, new object[] { 1, 0, null }, 1, 164),
                Row(8, "p6", 2, new object[] { 0, 0, null }, 0, 151)));
            t["me"] = Me("joined", true, "status", "seated", "canWithdraw", true, "present", true,
              "myTable", O("tableId", "lt-tb", "stage", 3, "status", "playing", "roomId", "room-lt-tb", "matchId", "match-lt-tb"));
            return t;
        }
        /// <summary>
        /// Reuses the running league's entries, so the loop below finds the viewer entry that
        /// LeagueRunning created.
        /// </summary>
        public static Dictionary<string, object> LeagueDone()
        {
            var t = LeagueRunning();
            t["id"] = "r22-l-done"; t["status"] = "finished"; t["nextMatchAt"] = null; t["matchesDone"] = 5L;
            t["winnerUserId"] = "me"; t["prizeAwarded"] = 1000L; t["feesCollected"] = 3500L;
            t["tables"] = new List<object>();
            // All five slots are filled. The viewer's 2 + 3 + 3 + 2 + 3 = 13 tops p1's 11.
            t["leagueTable"] = O("matches", 5, "extraRounds", 0, "pointsByPlace", new object[] { 3, 2, 1 },
              "leaders", new object[] { "k-me" }, "rows", A(
                Row(1, "me", 1, new object[] { 2, 3, 3, 2, 3 }, 13, 210),
                Row(2, "p1", 1, new object[] { 3, 2, 1, 3, 2 }, 11, 233),
                Row(3, "p3", 2, new object[] { 3, 1, 3, 2, 1 }, 10, 240),
                Row(4, "p4", 2, new object[] { 1, 2, 2, 3, 0 }, 8, 301),
                Row(5, "p5", 2, new object[] { 2, 1, 1, 0, 3 }, 7, 288),
                Row(6, "p2", 1, new object[] { 1, 1, 2, 1, 1 }, 6, 330),
                Row(7, "c1", 1, new object[] { 0, 0, 0, 1, 1 }, 2, 402),
                Row(8, "p6", 2, new object[] { 0, 0, 0, 0, 2 }, 2, 390)));
            // Every element is a dictionary built by Entry. Only the viewer's entry receives a
            // prize share and a place.
            foreach (Dictionary<string, object> e in (List<object>)t["entries"])
                if ((string)e["userId"] == "me") { e["prizeShare"] = 1000L; e["place"] = 1L; }
            t["me"] = Me("joined", true, "status", "seated");
            return t;
        }
        public static Dictionary<string, object> LeagueCancelled()
        {
            // Built from the joined open league, so the viewer is still waiting at queue 10 when
            // the league is cancelled. The host's 1000 prize is returned.
            var t = LeagueOpen(true);
            t["id"] = "r22-l-cancel"; t["status"] = "cancelled"; t["cancelReason"] = "notEnoughPlayers";
            t["prizeReturned"] = 1000L; t["me"] = Me("joined", true, "status", "notSeated");
            return t;
        }
        public static Dictionary<string, object> KnockoutPairs(bool host)
        {
            // Pairs of 4-seat tables with 8 seats but only 7 registered. The host variant uses
            // "organiser" partner mode, and the other uses "choice".
            var t = Base(host ? "r22-k-pairs-host" : "r22-k-pairs", "بطولة الزوجي", "ZOJ804", false, "open", 4, 2, 8, 7, 0, "pairs", "fenverel", host ? "organiser" : "choice");
            // In the host variant, only the viewer and p3 name each other, and the other entries
            // have null or no partner. In the other variant, each partnerUserId is set per entry.
            t["entries"] = new List<object> {
              Entry("me", "role", "main", "queue", 1, "partnerUserId", host ? "p3" : "p1"),
              Entry("p1", "role", "main", "queue", 2, "partnerUserId", host ? null : "p4"),
              Entry("p2", "role", "main", "queue", 3, "partnerUserId", host ? null : "me"),
              Entry("p3", "role", "main", "queue", 4, "partnerUserId", host ? "me" : "p5"),
              Entry("p4", "role", "main", "queue", 5),
              Entry("p5", "role", "main", "queue", 6, "partnerUserId", host ? null : "p3"),
              Entry("p6", "role", "main", "queue", 7) };
            t["me"] = host
              ? Me("joined", true, "isHost", true, "canLeave", true, "canCancel", true, "status", "registered", "role", "main", "queue", 1,
                  "present", true, "canSetPartner", true, "startBlocker", "players")
              : Me("joined", true, "canLeave", true, "status", "registered", "role", "main", "queue", 1, "present", true, "canSetPartner", true);
            // The preview fills the eighth place with one computer, which is why participants is 8
            // while registered is 7.
            if (host)
                t["startPreview"] = O("seats", 8, "registered", 7, "main", 7, "waiting", 0,
                  "participants", 8, "realPlayers", 7, "computers", 1, "tables", 2, "configuredTables", 2,
                  "reduced", false, "cancelledTables", 0, "substitutions", 0, "absentKept", 0, "canStart", true,
                  "prize", O("full", 1000, "final", 1000, "back", 0, "options", new object[0]));
            return t;
        }
        public static Dictionary<string, object> KnockoutRunning(bool excluded = false, bool privateHost = false)
        {
            // Maps a list of ids to their player records for a table's players array.
            object[] Faced(string[] o)
            {
                var l = new object[o.Length]; for (int i = 0; i < o.Length; i++) l[i] = P(o[i]); return l;
            }
            // privateHost is checked first, so it decides the id when both flags are set.
            var t = Base(privateHost ? "r22-k-private" : excluded ? "r22-k-out" : "r22-k-run", "كأس الديوانية", "DIW016", false, "running", 4, 4, 16, 12, 0);
            t["stage"] = 1L;
            if (privateHost) t["visibility"] = "private";
            string[] g1 = { "p1", "me", "p2", "p3" }, g2 = { "p4", "p5", "p6", "p7" }, g3 = { "p8", "p9", "p10", "c1" };
            var entries = new List<object>();
            // The viewer is marked excluded only when the flag is set. Third and fourth place in
            // groups 1 and 2 are eliminated at stage 1, and group 3 is still playing, so none of
            // its entries are eliminated.
            foreach (string x in g1) entries.Add(Entry(x, "status", x == "me" & excluded ? "excluded" : "seated", "groupNo", 1,
              "eliminatedAtStage", (x == "p2" || x == "p3") ? (object)1 : null));
            foreach (string x in g2) entries.Add(Entry(x, "status", "seated", "groupNo", 2,
              "eliminatedAtStage", (x == "p6" || x == "p7") ? (object)1 : null));
            foreach (string x in g3) entries.Add(Entry(x, "status", "seated", "groupNo", 3));
            t["entries"] = entries;
            // Stage 1 tables send their top two through. Stage 2 is fed by places 1 and 2 of
            // tables 1 and 2. The final's slots take stage 2's top two plus table 3's top two,
            // marked as byes because they skip stage 2.
            t["tables"] = A(
              Table("kt-1-1", 1, 1, "done", Faced(g1), new[] { Place("me", 1, 42, -1, true), Place("p1", 2, 58, -1, true), Place("p2", 3, 77), Place("p3", 4, 103) }, "match", 1),
              Table("kt-1-2", 1, 2, "done", Faced(g2), new[] { Place("p4", 1, 35, -1, true), Place("p5", 2, 61, -1, true), Place("p7", 3, 64), Place("p6", 4, 90) }, "match", 2, null, 1),
              Table("kt-1-3", 1, 3, "playing", Faced(g3), null, "match", 3, null, 0, 3),
              Table("kt-2-1", 2, 1, "pending", new[] { P("me"), P("p1"), P("p4"), P("p5") }, null, "match", null,
                DateTime.UtcNow.AddSeconds(9), 0, 0, new object[] {
                  O("stage", 1, "table", 1, "place", 1, "bye", false, "players", new object[] { P("me") }),
                  O("stage", 1, "table", 1, "place", 2, "bye", false, "players", new object[] { P("p1") }),
                  O("stage", 1, "table", 2, "place", 1, "bye", false, "players", new object[] { P("p4") }),
                  O("stage", 1, "table", 2, "place", 2, "bye", false, "players", new object[] { P("p5") }) }),
              Table("kt-3-1", 3, 1, "waiting", new object[0], null, "match", null, null, 0, 0, new object[] {
                  O("stage", 2, "table", 1, "place", 1, "bye", false, "players", null),
                  O("stage", 2, "table", 1, "place", 2, "bye", false, "players", null),
                  O("stage", 1, "table", 3, "place", 1, "bye", true, "players", null),
                  O("stage", 1, "table", 3, "place", 2, "bye", true, "players", null) }));
            // Mirrors the tables. Each through list holds entry ids, and stage 2 records table 3's
            // places as byes into the final, which is stage 3.
            t["bracket"] = O("finalStage", 3, "champion", null, "stages", A(
              O("stage", 1, "final", false, "byes", new object[0], "tables", A(
                O("tableId", "kt-1-1", "tableNo", 1, "status", "done", "extraRounds", 0, "through", new[] { "e-me", "e-p1" }),
                O("tableId", "kt-1-2", "tableNo", 2, "status", "done", "extraRounds", 1, "through", new[] { "e-p4", "e-p5" }),
                O("tableId", "kt-1-3", "tableNo", 3, "status", "playing", "extraRounds", 0, "through", new string[0]))),
              O("stage", 2, "final", false, "byes", A(O("stage", 1, "table", 3, "place", 1), O("stage", 1, "table", 3, "place", 2)),
                "tables", A(O("tableId", "kt-2-1", "tableNo", 1, "status", "pending", "extraRounds", 0, "through", new string[0]))),
              O("stage", 3, "final", true, "byes", new object[0], "tables",
                A(O("tableId", "kt-3-1", "tableNo", 1, "status", "waiting", "extraRounds", 0, "through", new string[0])))));
            // Twelve entrants fill 3 of the 4 configured tables, so the plan is marked reduced.
            t["plan"] = O("seats", 16, "registered", 12, "participants", 12, "realPlayers", 11, "computers", 1, "tables", 3,
              "configuredTables", 4, "reduced", true, "cancelledTables", 0, "substitutions", new object[0], "prize", 1000, "prizeBack", 0, "finalStage", 3);
            // An excluded viewer can only watch. The private host can also invite spectators. Both
            // seated variants point to the pending stage 2 table.
            t["me"] = excluded
              ? Me("joined", true, "status", "excluded", "canWatch", true)
              : privateHost ? Me("joined", true, "isHost", true, "status", "seated", "canWithdraw", true, "present", true, "canInviteSpectators", true,
                  "canWatch", true, "myTable", O("tableId", "kt-2-1", "stage", 2, "status", "pending", "roomId", null, "matchId", null))
              : Me("joined", true, "status", "seated", "canWithdraw", true, "present", true,
                  "myTable", O("tableId", "kt-2-1", "stage", 2, "status", "pending", "roomId", null, "matchId", null));
            return t;
        }
        public static Dictionary<string, object> KnockoutDone()
        {
            // The tables list keeps KnockoutRunning's order (kt-1-1, kt-1-2, kt-1-3, kt-2-1,
            // kt-3-1), and the index writes below depend on it.
            var t = KnockoutRunning();
            t["id"] = "r22-k-done"; t["status"] = "finished"; t["stage"] = 3L;
            // The champion is computer c1, so the winner id is its "e-c1" userId. No prize is
            // awarded, and the host's 1000 is returned.
            t["winnerUserId"] = "e-c1"; t["prizeAwarded"] = 0L; t["prizeReturned"] = 1000L;
            var tables = (List<object>)t["tables"];
            tables[2] = Table("kt-1-3", 1, 3, "done", new[] { P("p8"), P("p9"), P("p10"), P("c1") },
              new[] { Place("c1", 1, 30, -1, true), Place("p9", 2, 52, -1, true), Place("p8", 3, 71), Place("p10", 4, 96) }, "match", 3);
            // The replacement stage 2 table no longer carries the slots list that the running
            // version had.
            tables[3] = Table("kt-2-1", 2, 1, "done", new[] { P("me"), P("p1"), P("p4"), P("p5") },
              new[] { Place("p4", 1, 39, -1, true), Place("me", 2, 47, -1, true), Place("p1", 3, 80), Place("p5", 4, 99) });
            // The final needed 2 extra rounds. c1 and the viewer take the top two places, but only
            // c1 is marked through.
            tables[4] = Table("kt-3-1", 3, 1, "done", new[] { P("p4"), P("me"), P("c1"), P("p9") },
              new[] { Place("c1", 1, 28, -1, true), Place("me", 2, 31), Place("p4", 3, 55), Place("p9", 4, 70) }, "match", null, null, 2);
            var b = (Dictionary<string, object>)t["bracket"];
            b["champion"] = "e-c1";
            // Stages are stored in order, so indexes 0, 1 and 2 are stages 1, 2 and 3, and each
            // table index matches the order built in KnockoutRunning.
            var bs = (List<object>)b["stages"];
            ((Dictionary<string, object>)((List<object>)((Dictionary<string, object>)bs[0])["tables"])[2])["status"] = "done";
            ((Dictionary<string, object>)((List<object>)((Dictionary<string, object>)bs[0])["tables"])[2])["through"] = A("e-c1", "e-p9");
            ((Dictionary<string, object>)((List<object>)((Dictionary<string, object>)bs[1])["tables"])[0])["status"] = "done";
            ((Dictionary<string, object>)((List<object>)((Dictionary<string, object>)bs[1])["tables"])[0])["through"] = A("e-p4", "e-me");
            ((Dictionary<string, object>)((List<object>)((Dictionary<string, object>)bs[2])["tables"])[0])["status"] = "done";
            ((Dictionary<string, object>)((List<object>)((Dictionary<string, object>)bs[2])["tables"])[0])["extraRounds"] = 2L;
            ((Dictionary<string, object>)((List<object>)((Dictionary<string, object>)bs[2])["tables"])[0])["through"] = A("e-c1");
            // Only the viewer's entry gets a final place, which is second, matching the final
            // table.
            foreach (Dictionary<string, object> e in (List<object>)t["entries"])
                if ((string)e["userId"] == "me") e["place"] = 2L;
            t["me"] = Me("joined", true, "status", "seated");
            return t;
        }
    }
}
