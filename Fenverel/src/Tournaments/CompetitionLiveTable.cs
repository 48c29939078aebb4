/*
 * Reads a table that is playing a match, with its players and its spectator settings, and tells
 * whether it can be watched. TableWatch supplies the spectator side and falls back to a closed
 * table with room for five when the server sent nothing usable.
 */
using System.Collections.Generic;
using Fenverel.Core.Json;

namespace Fenverel.Tournaments
{
    /// <summary>A table currently running a match. (Competition, whats-new.md חלק 20)</summary>
    public sealed class CompetitionLiveTable
    {
        public string Id = "";
        public int Stage;
        public int TableNo;
        public TableStatus Status;
        public string RoomId;
        public string MatchId;
        public readonly List<CompPerson> Players = new List<CompPerson>();
        public TableWatch Watch = new TableWatch();

        /// <summary>
        /// All three must hold: spectators allowed, the match in progress, and a room to join.
        /// </summary>
        public bool Watchable { get { return Watch.Open && Status == TableStatus.Playing && !string.IsNullOrEmpty(RoomId); } }

        public static CompetitionLiveTable FromJson(object raw)
        {
            var obj = raw as Dictionary<string, object>;
            var id = JsonRead.Str(obj, "id");
            // Returns null for a non-object or for a table without an id; players that cannot be
            // read are skipped.
            if (obj == null || id == null) return null;
            var t = new CompetitionLiveTable
            {
                Id = id,
                Stage = JsonRead.Int(obj, "stage"),
                TableNo = JsonRead.Int(obj, "tableNo"),
                Status = Wire.Table(Wire.Get(obj, "status")),
                RoomId = JsonRead.Str(obj, "roomId"),
                MatchId = JsonRead.Str(obj, "matchId"),
                Watch = TableWatch.FromJson(Wire.Get(obj, "watch")),
            };
            foreach (var raw2 in JsonRead.List(obj, "players") ?? new List<object>())
            {
                var p = CompPerson.FromJson(raw2);
                if (p != null) t.Players.Add(p);
            }

            return t;
        }
    }

    /// <summary>Whether a table of a started competition can be watched, and how full it is. (whats-new.md חלק 20)</summary>
    public sealed class TableWatch
    {
        public bool Open;
        public int Spectators;
        public int Max = 5;

        /// <summary>
        /// At or above the limit counts as full, so 5 of 5 is full.
        /// </summary>
        public bool Full { get { return Spectators >= Max; } }

        public static TableWatch FromJson(object raw)
        {
            var o = raw as Dictionary<string, object>;
            if (o == null) return new TableWatch();
            // A missing or non-positive max falls back to 5, so Full never compares against zero.
            var max = JsonRead.Int(o, "max", 5);
            return new TableWatch { Open = JsonRead.Bool(o, "open"), Spectators = JsonRead.Int(o, "spectators"), Max = max > 0 ? max : 5 };
        }
    }
}
