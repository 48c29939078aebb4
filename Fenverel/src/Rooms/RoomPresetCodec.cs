/*
 * Converts a RoomDraft to and from a flat key/value dictionary for presets. Encode writes seats,
 * privacy, fee and game, and for Bint merges the rule entries into the same dictionary. Decode
 * changes only the fields whose stored values pass their checks, so missing or bad keys leave the
 * draft's current values in place.
 */
using System;
using System.Collections.Generic;

namespace Fenverel.Rooms
{
    /// <summary>Writes a <see cref="RoomDraft"/> to a preset dictionary, one field per key,
    /// and restores it from one.</summary>
    public static class RoomPresetCodec
    {
        public static Dictionary<string, object> Encode(RoomDraft d)
        {
            var s = new Dictionary<string, object>
            {
                ["seats"] = d.Seats,
                ["privacy"] = d.Privacy == RoomPrivacy.Private ? "private" : "public",
                ["fee"] = d.Fee,
                ["game"] = d.Game,
            };
            // Bint rule entries sit beside the base keys; Decode reads them back from the whole
            // dictionary.
            if (d.Game == "bint")
                foreach (var kv in d.BintRules.ToJson()) s[kv.Key] = kv.Value;
            return s;
        }

        public static void Decode(Dictionary<string, object> s, RoomDraft into)
        {
            if (s == null) return;
            // Game first — the seat range check below uses the game just restored.
            if (s.TryGetValue("game", out var bg))
                if (bg as string == "fenverel" || bg as string == "bint")
                    into.Game = (string)bg;
            // The playable seat counts depend on the game restored alongside them.
            int? seats = Pick(s, "seats", RoomsConfig.SeatOptionsFor(into.Game));
            // A stored 6 is used only if SeatOptionsFor(game) lists 6; otherwise Pick returns null
            // and the check below runs.
            if (seats.HasValue) into.Seats = seats.Value;
            // A count the game cannot play falls back to 4.
            else if (!RoomsConfig.Playable(into.Game, into.Seats)) into.Seats = 4;
            if (s.TryGetValue("privacy", out var p))
            {
                if (p as string == "private") into.Privacy = RoomPrivacy.Private;
                else if (p as string == "public") into.Privacy = RoomPrivacy.Public;
            }
            int? fee = Pick(s, "fee", RoomsConfig.FeeOptions);
            if (fee.HasValue) into.Fee = fee.Value;
            // The "limit" key marks the rule entries as present; parsed rules replace the draft's
            // only when Invalid() returns null.
            if (into.Game == "bint" && s.ContainsKey("limit"))
            {
                var rules = Fenverel.Domain.Bint.BintOptions.FromJson(s);
                if (rules.Invalid() == null) into.BintRules = rules;
            }
        }

        private static int? Pick(Dictionary<string, object> s, string key, int[] allowed)
        {
            if (!s.TryGetValue(key, out var v)) return null;
            int n;
            switch (v)
            {
                // Parsed numbers arrive as long or double; a double is rounded, so 3.6 becomes 4.
                case long l: n = (int)l; break;
                case double d: n = (int)Math.Round(d); break;
                case int i: n = i; break;
                default: return null;
            }
            // Values outside the allowed list give null, so the caller keeps its current value.
            return Array.IndexOf(allowed, n) < 0 ? (int?)null : n;
        }
    }
}
