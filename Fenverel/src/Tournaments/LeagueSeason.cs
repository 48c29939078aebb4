/*
 * Reads a season leaderboard reply: the season itself, the listed rows and the viewer's own row.
 * SeasonBoard.FromJson hands each part to its own reader. Each reader returns null for an item it
 * cannot use, so a board can hold a null Season or Me alongside only the rows that parsed. Every
 * number shown comes from the server.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Json;

namespace Fenverel.Tournaments
{
    /// <summary>
    /// One season — the window, the floor, where it stands. Display-grade.
    /// </summary>
    public sealed class LeagueSeason
    {
        public string Id;
        public string Name;
        public DateTime StartsAt;
        public DateTime EndsAt;
        public int QualifyTop;
        public SeasonState State;
        public int Leagues;

        public static LeagueSeason FromJson(object raw)
        {
            var j = raw as Dictionary<string, object>;
            string id = JsonRead.Str(j, "id", null);
            // Without an id, or with either date missing, the season is dropped as null.
            if (id == null) return null;
            DateTime? a = Wire.Date(j, "startsAt"), b = Wire.Date(j, "endsAt");
            if (!a.HasValue || !b.HasValue) return null;
            // "upcoming" and "ended" map directly; any other state, or none, reads as Active.
            string st = JsonRead.Str(j, "state", null);
            return new LeagueSeason
            {
                Id = id,
                Name = JsonRead.Str(j, "name", ""),
                StartsAt = a.Value,
                EndsAt = b.Value,
                QualifyTop = JsonRead.Int(j, "qualifyTop", 0),
                State = st == "upcoming" ? SeasonState.Upcoming
                      : st == "ended" ? SeasonState.Ended : SeasonState.Active,
                Leagues = JsonRead.Int(j, "leagues", 0),
            };
        }
    }

    /// <summary>
    /// One board row. Points and wins are the server's fold — this table
    /// renders them, never computes them.
    /// </summary>
    public sealed class SeasonRow
    {
        public int Rank;
        public string UserId;
        public string Name;
        public string AvatarId;
        public int Points;
        public int Wins;
        public int Leagues;
        public bool Qualified;

        public static SeasonRow FromJson(object raw)
        {
            var j = raw as Dictionary<string, object>;
            string uid = JsonRead.Str(j, "userId", null);
            // A row without userId is dropped; every other field falls back to 0, empty or null.
            if (uid == null) return null;
            return new SeasonRow
            {
                Rank = JsonRead.Int(j, "rank", 0),
                UserId = uid,
                Name = JsonRead.Str(j, "name", ""),
                AvatarId = JsonRead.Str(j, "avatarId", null),
                Points = JsonRead.Int(j, "points", 0),
                Wins = JsonRead.Int(j, "wins", 0),
                Leagues = JsonRead.Int(j, "leagues", 0),
                Qualified = JsonRead.Bool(j, "qualified", false),
            };
        }
    }

    /// <summary>The whole board: the season, the top slice, and my own row.</summary>
    public sealed class SeasonBoard
    {
        public LeagueSeason Season;
        public readonly List<SeasonRow> Rows = new List<SeasonRow>();
        public SeasonRow Me;

        public static SeasonBoard FromJson(object raw)
        {
            var b = new SeasonBoard();
            var j = raw as Dictionary<string, object>;
            // A non-object reply gives an empty board, not null, with Season and Me both null.
            if (j == null) return b;
            b.Season = LeagueSeason.FromJson(Wire.Get(j, "season"));
            // Me is read on its own and may be null while Rows still hold entries, for example
            // when the viewer is outside the listed slice.
            b.Me = SeasonRow.FromJson(Wire.Get(j, "me"));
            object rows = JsonRead.List(j, "rows");
            // Unreadable rows are skipped, and the rest keep their served order; Rank is taken
            // from the server, not from the position in the list.
            if (rows is List<object> list)
                foreach (object o in list)
                {
                    SeasonRow r = SeasonRow.FromJson(o);
                    if (r != null) b.Rows.Add(r);
                }
            return b;
        }
    }
}
