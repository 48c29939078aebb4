/*
 * Reads one pushed competition notice. Only the tournament id and the kind are required; every
 * other field stays null or empty when the notice does not carry it.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Json;

namespace Fenverel.Tournaments
{
    /// <summary>One competition notice: a match is ready, somebody took a seat, a table's time arrived. (whats-new.md חלק 23)</summary>
    public sealed class CompetitionNotice
    {
        public string TournamentId;
        public string Kind;
        public string TableId;
        public DateTime? ReadyAtUtc;
        public string UserId;
        public string Name;
        public string Reason;
        public int[] Groups = new int[0];

        public static CompetitionNotice FromJson(object raw)
        {
            var obj = raw as Dictionary<string, object>;
            var tournament = JsonRead.Str(obj, "tournamentId");
            var kind = JsonRead.Str(obj, "kind");
            // A notice lacking either the tournament id or the kind is returned as null for the
            // caller to drop.
            if (tournament == null || kind == null) return null;
            return new CompetitionNotice
            {
                TournamentId = tournament,
                Kind = kind,
                TableId = JsonRead.Str(obj, "tableId"),
                ReadyAtUtc = CompWire.Utc(obj, "readyAt"),
                UserId = JsonRead.Str(obj, "userId"),
                Name = JsonRead.Str(obj, "name"),
                Reason = JsonRead.Str(obj, "reason"),
                Groups = CompWire.Ints(obj, "groups"),
            };
        }
    }
}
