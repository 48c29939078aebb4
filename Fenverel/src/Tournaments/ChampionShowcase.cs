/*
 * Reads finished-tournament winners for the showcase banner. ChampionShowcase.FromJson builds each
 * entry from its list of ChampionPlayer objects. List then drops entries whose show window has
 * passed and orders the rest newest first. ShowcaseState reads the banner's own timing flags. An
 * entry with no id, or with no readable player, is discarded rather than shown empty.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Json;

namespace Fenverel.Tournaments
{
    /// <summary>A showcased winner. A pairs final shows two.</summary>
    public sealed class ChampionPlayer
    {
        public string UserId;
        public string Name = "";
        public string AvatarId;
        /// <summary>Whether the winner is shown as VIP.</summary>
        public bool Vip;

        public static ChampionPlayer FromJson(object raw)
        {
            // Returns null when the input is not an object or has no userId; name defaults to
            // empty and vip to false.
            var m = raw as Dictionary<string, object>;
            var id = JsonRead.Str(m, "userId", null);
            if (m == null || id == null) return null;
            return new ChampionPlayer
            {
                UserId = id,
                Name = JsonRead.Str(m, "name", ""),
                AvatarId = JsonRead.Str(m, "avatarId", null),
                Vip = JsonRead.Bool(m, "vip", false),
            };
        }
    }

    /// <summary>
    /// One just-finished tournament for the showcase banner.
    /// </summary>
    public sealed class ChampionShowcase
    {
        public string TournamentId;
        public string TournamentName = "";
        public TournamentFormat Format;
        public CompGame Game;
        public TeamMode TeamMode;
        public DateTime? FinishedAt;
        public DateTime? ShowUntil;
        public readonly List<ChampionPlayer> Players = new List<ChampionPlayer>();

        public bool IsLeague { get { return Format == TournamentFormat.League; } }

        public bool Pairs
        {
            // True when the server marks pairs mode or when more than one player came through, so
            // a pairs final still reads as pairs if teamMode is missing.
            get { return TeamMode == TeamMode.Pairs || Players.Count > 1; }
        }

        public static ChampionShowcase FromJson(object raw)
        {
            var m = raw as Dictionary<string, object>;
            var id = JsonRead.Str(m, "tournamentId", null);
            if (m == null || id == null) return null;
            var c = new ChampionShowcase
            {
                TournamentId = id,
                TournamentName = JsonRead.Str(m, "tournamentName", ""),
                Format = Wire.Format(Wire.Get(m, "format")),
                Game = JsonRead.Str(m, "game", null) == "bint"
                    ? CompGame.Bint : CompGame.Fenverel,
                TeamMode = JsonRead.Str(m, "teamMode", null) == "pairs"
                    ? TeamMode.Pairs : TeamMode.Solo,
                FinishedAt = Wire.Date(m, "finishedAt"),
                ShowUntil = Wire.Date(m, "showUntil"),
            };
            var raw2 = JsonRead.List(m, "players");
            if (raw2 != null)
                foreach (var r in raw2)
                {
                    var p = ChampionPlayer.FromJson(r);
                    if (p != null) c.Players.Add(p);
                }
            // A showcase without a valid player is discarded, so callers never get an entry with
            // an empty Players list.
            return c.Players.Count > 0 ? c : null;
        }

        /// <summary>
        /// The banner reel, newest first with insertion order as the tie-break.
        /// A final past its show window is dropped.
        /// </summary>
        public static List<ChampionShowcase> List(object raw, DateTime utcNow)
        {
            var rows = new List<ChampionShowcase>();
            List<object> src = null;
            var m = raw as Dictionary<string, object>;
            // Accepts either an object carrying a champions array or a bare array; anything else
            // yields an empty list.
            if (m != null) src = JsonRead.List(m, "champions");
            else src = raw as List<object>;
            if (src == null) return rows;
            foreach (var r in src)
            {
                var c = FromJson(r);
                if (c == null) continue;
                // Entries with no ShowUntil are kept. ShowUntil is local after parsing, so it is
                // converted back to UTC before the comparison with utcNow. An entry whose window
                // ends exactly now is dropped.
                if (c.ShowUntil.HasValue && c.ShowUntil.Value.ToUniversalTime() <= utcNow)
                    continue;
                rows.Add(c);
            }
            // Newest first; equal finish times keep their incoming order.
            var decorated = new List<ChampionShowcase>(rows.Count);
            // List.Sort is not stable, so each row is paired with its position, and that position
            // serves as the tie-break.
            var idx = new List<KeyValuePair<int, ChampionShowcase>>();
            for (var i = 0; i < rows.Count; i++) idx.Add(new KeyValuePair<int, ChampionShowcase>(i, rows[i]));
            idx.Sort(delegate (KeyValuePair<int, ChampionShowcase> a, KeyValuePair<int, ChampionShowcase> b)
            {
                // A missing finish time counts as the earliest possible time, which puts it last.
                // Example: finishes at 12:00, none and 10:00 come out as 12:00, 10:00, none.
                var ta = a.Value.FinishedAt ?? DateTime.MinValue;
                var tb = b.Value.FinishedAt ?? DateTime.MinValue;
                var c = tb.CompareTo(ta);
                return c != 0 ? c : a.Key.CompareTo(b.Key);
            });
            foreach (var kv in idx) decorated.Add(kv.Value);
            return decorated;
        }
    }

    public sealed class ShowcaseState
    {
        public DateTime? Until;
        public DateTime? EndedAt;
        public bool Active;

        public static ShowcaseState FromJson(object raw)
        {
            var m = raw as Dictionary<string, object>;
            if (m == null) return null;
            return new ShowcaseState
            {
                Until = Wire.Date(m, "until"),
                EndedAt = Wire.Date(m, "endedAt"),
                Active = JsonRead.Bool(m, "active", false),
            };
        }
    }
}
