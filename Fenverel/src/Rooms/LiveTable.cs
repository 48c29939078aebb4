/*
 * Turns each row of the server's live-game list into a LiveTable, drops malformed rows and any
 * table where the local user already sits, and derives display text, a public-list filter and a
 * browsable Room from the parsed fields. Parse builds one table from a JSON dictionary and marks
 * each player whose userId equals the given id. ParseAll runs Parse over every row. Listed needs a
 * flag lookup supplied by the caller and also defers to RoomsConfig.Playable. Signature flattens a
 * list into one string so two fetches can be compared cheaply.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Json;
using Fenverel.Core.Loc;
using Fenverel.Domain.Pairs;

namespace Fenverel.Rooms
{
    /// <summary>
    /// One game in progress you can watch — a row of the server's live list.
    /// </summary>
    public sealed class LiveTable
    {
        public string RoomId;
        /// <summary>This room's current match. A game still deciding whether to play again has none.</summary>
        public string MatchId;
        /// <summary>Player make-up from the server: "fenverel" (default) or "bint".</summary>
        public string Game = "fenverel";
        public TableMode Mode;
        public int Seats;
        public string Level;
        public List<Player> Players = new List<Player>();
        /// <summary>
        /// Seat indexes held by computer players; its count is what Computers, SeatsText and
        /// Signature report.
        /// </summary>
        public List<int> ComputerSeats = new List<int>();
        /// <summary>
        /// Null when the game has no round limit, and RoundText then shows only the current deal;
        /// zero or a negative value reads as endless there too.
        /// </summary>
        public int? Rounds;
        /// <summary>
        /// Parse clamps this to at least 1, so a zero or negative round from the server reads as
        /// round 1.
        /// </summary>
        public int Round;
        /// <summary>Lets someone take an empty seat now.</summary>
        public bool Joinable;
        /// <summary>Someone is waiting for the next deal, so the current round is not their seat yet.</summary>
        public bool JoinsNextMatch;
        public int Spectators;
        /// <summary>
        /// Parse replaces this default with the server's maxSpectators value.
        /// </summary>
        public int MaxSpectators = 5;

        public bool IsBint   { get { return Game == "bint"; } }
        public bool IsPairs  { get { return Mode == TableMode.Pairs; } }

        public int Computers { get { return ComputerSeats.Count; } }
        public bool CanWatch { get { return true; } }
        /// <summary>
        /// With a cap of 5, the fifth spectator makes the table full; a cap of 0 makes it full at
        /// once.
        /// </summary>
        public bool WatchFull { get { return Spectators >= MaxSpectators; } }

        /// <summary>"Round 3 of 8", or "Round 7" for an endless game.</summary>
        public string RoundText
        {
            // Rounds 8 and Round 3 pass both numbers to the live.round text; Rounds null or 0
            // falls back to live.deal with the round alone.
            get { return Rounds is int n && n > 0 ? Loc.Tr("live.round", Round, n) : Loc.Tr("live.deal", Round); }
        }

        public string GameText
        {
            get
            {
                if (IsBint) return Loc.Tr("bint.game.bint");
                // A bint row shows only its game name even when Mode is Pairs, because IsBint is
                // checked first.
                return IsPairs
                    ? Loc.Tr("bint.game.fenverel") + " · " + Loc.Tr("pairs.mode_pairs")
                    : Loc.Tr("bint.game.fenverel");
            }
        }

        public string SeatsText
        {
            get
            {
                // Zero computers gives the all-people text; otherwise the count, for example 2, is
                // passed to the live.computers text.
                return Computers == 0 ? Loc.Tr("live.all_people") : Loc.Tr("live.computers", Computers);
            }
        }

        public string JoinText
        {
            get
            {
                return JoinsNextMatch ? Loc.Tr("live.join_next") : Loc.Tr("live.join");
            }
        }

        /// <summary>
        /// True when this row still belongs on the public list — <paramref name="flag"/>
        /// reports whether a game or mode is enabled.
        /// </summary>
        public bool Listed(System.Func<string, bool> flag)
        {
            // Each disabled flag hides its rows: a fenverel table in pairs mode needs only the
            // pairs flag. Every row that gets past both checks must still pass
            // RoomsConfig.Playable for its game and seat count.
            if (IsBint && !flag("bint")) return false;
            if (IsPairs && !flag("pairs")) return false;
            return RoomsConfig.Playable(Game, Seats);
        }

        /// <summary>A browsable room, from the server's list.</summary>
        public Room AsRoom()
        {
            // Occupied counts only the parsed human players, not computer seats. The room is
            // always marked public, remote, quick, in a match and free.
            return new Room
            {
                Id = RoomId,
                Name = Loc.Tr("quick.title"),
                Seats = Seats,
                Occupied = Players.Count,
                Fee = 0,
                Privacy = RoomPrivacy.Public,
                Game = Game,
                Mode = Mode,
                IsRemote = true,
                Quick = true,
                InMatch = true,
                InMatchKnown = true,
                QuickRounds = Rounds,
                QuickLevel = Level
            };
        }

        public static LiveTable Parse(Dictionary<string, object> j, string me)
        {
            // Null input, or a row without a room id or a seats key, yields null, which ParseAll
            // skips.
            if (j == null) return null;
            string id = JsonRead.Str(j, "roomId");
            if (string.IsNullOrEmpty(id) || !j.ContainsKey("seats")) return null;
            var t = new LiveTable
            {
                RoomId = id,
                MatchId = JsonRead.Str(j, "matchId"),
                Game = RoomsConfig.GameOf(JsonRead.Str(j, "game")),
                Mode = PairRules.Parse(JsonRead.Str(j, "mode")),
                Seats = JsonRead.Int(j, "seats"),
                Level = JsonRead.Str(j, "level", "normal"),
                Rounds = j.TryGetValue("rounds", out var rds) && rds != null ? JsonRead.Int(j, "rounds") : (int?)null,
                Round = Math.Max(1, JsonRead.Int(j, "round", 1)),
                Joinable = JsonRead.Bool(j, "joinable"),
                JoinsNextMatch = JsonRead.Bool(j, "joinsNextMatch"),
                Spectators = JsonRead.Int(j, "spectators"),
                MaxSpectators = JsonRead.Int(j, "maxSpectators", 5)
            };
            var players = JsonRead.List(j, "players");
            if (players != null)
                foreach (object o in players)
                {
                    // Non-dictionary entries and players without a userId are skipped, so Players
                    // can be shorter than the seat count.
                    if (!(o is Dictionary<string, object> p)) continue;
                    var uid = JsonRead.Str(p, "userId");
                    if (uid == null) continue;
                    t.Players.Add(new Player
                    {
                        SeatIndex = JsonRead.Int(p, "seatIndex"),
                        UserId = uid,
                        Name = JsonRead.Str(p, "name", ""),
                        AvatarId = JsonRead.Str(p, "avatarId"),
                        Vip = JsonRead.Bool(p, "vip"),
                        IsMe = uid == me
                    });
                }
            var bots = JsonRead.List(j, "computerSeats");
            if (bots != null)
                foreach (object o in bots)
                    if (o is long || o is int || o is double) t.ComputerSeats.Add(Convert.ToInt32(o));
            return t;
        }

        /// <summary>Rows that still belong on the screen — never one we're sitting in ourselves.</summary>
        public static List<LiveTable> ParseAll(List<object> rows, string me)
        {
            var list = new List<LiveTable>();
            if (rows == null) return list;
            foreach (object o in rows)
            {
                var t = Parse(o as Dictionary<string, object>, me);
                // A table with any player marked IsMe is dropped, so the user never sees their own
                // game in this list.
                if (t != null && !t.Players.Exists(p => p.IsMe)) list.Add(t);
            }
            return list;
        }

        /// <summary>Everything visible that could change a row — for telling a refresh apart from a true target change.</summary>
        public static string Signature(List<LiveTable> tables)
        {
            if (tables == null) return "";
            var b = new System.Text.StringBuilder();
            foreach (LiveTable t in tables)
            {
                // Room r1 at round 3, joinable, one computer and two spectators, with players a
                // and b, gives r1:3:1:1:2:a,b,|. Game, mode and player names are left out, so a
                // change in those alone compares equal.
                b.Append(t.RoomId).Append(':').Append(t.Round).Append(':').Append(t.Joinable ? 1 : 0).Append(':').Append(t.Computers).Append(':').Append(t.Spectators).Append(':');
                foreach (Player p in t.Players) b.Append(p.UserId).Append(',');
                b.Append('|');
            }
            return b.ToString();
        }

        /// <summary>
        /// Parse sets IsMe by comparing UserId with the caller's id.
        /// </summary>
        public sealed class Player
        {
            public int SeatIndex;
            public string UserId;
            public string Name;
            public string AvatarId;
            public bool Vip;
            public bool IsMe;
        }
    }
}
