/*
 * Calls the server's preset, statistics and match-history endpoints for the signed-in player and
 * turns each loosely typed reply map into typed results. Each public call builds its request,
 * awaits Api, and stops early with the raw ApiResult when the call failed or returned no object.
 * Otherwise it hands the reply map to a parser. Preset, ParseDetailed and ParseHistory do that
 * reading and drop malformed entries rather than failing. All numeric fields go through Dbl, so
 * numbers and numeric strings read alike, and missing values fall back to fixed defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using Fenverel.Shell.Data;
using UnityEngine;

namespace Fenverel.Store
{
    /// <summary>
    /// Client for the buyer's personal match tools: saved setting presets per
    /// game type, personal play stats, and match history. Every call passes a
    /// failed server result through as it came.
    /// </summary>
    public static class SubscriberPerksApi
    {
        /// <summary>Only a signed-in, online player can reach the server.</summary>
        public static bool Available => Session.SignedInRemote;

        /// <summary>
        /// Maps a kind to the string the server expects. Room, and any value outside the three
        /// named kinds, both send "room"; KindFrom reverses this for the three known strings.
        /// </summary>
        public static string Wire(PresetKind k)
        {
            switch (k)
            {
                case PresetKind.BintRules: return "bint_rules";
                case PresetKind.Tournament: return "tournament";
                default: return "room";
            }
        }

        /// <summary>
        /// Any unrecognised string, including null, returns null, and Preset then treats the whole
        /// entry as malformed and drops it.
        /// </summary>
        private static PresetKind? KindFrom(string wire)
        {
            switch (wire)
            {
                case "room": return PresetKind.Room;
                case "tournament": return PresetKind.Tournament;
                case "bint_rules": return PresetKind.BintRules;
                default: return null;
            }
        }

        /// <summary>The buyer's presets for one game type, server order preserved.</summary>
        public static async Awaitable<PerkResult<PresetList>> Presets(PresetKind kind)
        {
            ApiResult r = await Api.Get("/subscriptions/presets", new Dictionary<string, object>
            {
                ["kind"] = Wire(kind),
            });
            // A successful call whose reply is not an object is handled like a failure and passed
            // on unchanged.
            if (!r.Ok || r.Map == null) return new PerkResult<PresetList>(r);
            // False and 10 are the fallback values passed to JsonRead for a reply that lacks these
            // fields.
            var dto = new PresetList
            {
                CanSave = JsonRead.Bool(r.Map, "canSave", false),
                MaxPerKind = JsonRead.Int(r.Map, "maxPerKind", 10),
            };
            List<object> raw = JsonRead.List(r.Map, "presets");
            if (raw != null)
                foreach (object o in raw)
                {
                    // Entries that Preset rejects are skipped without error, so the list can be
                    // shorter than what the server sent.
                    SettingPreset one = Preset(o);
                    if (one != null) dto.Presets.Add(one);
                }
            return new PerkResult<PresetList>(dto);
        }

        /// <summary>Save a configuration under a name.</summary>
        public static async Awaitable<PerkResult<SettingPreset>> Save(
            PresetKind kind, string name, Dictionary<string, object> settings)
        {
            ApiResult r = await Api.Post("/subscriptions/presets", new Dictionary<string, object>
            {
                ["kind"] = Wire(kind), ["name"] = name, ["settings"] = settings,
            });
            // A preset is returned only when the call succeeded and the reply has every field
            // Preset needs. Otherwise r is wrapped unchanged, including a successful r whose body
            // did not parse.
            SettingPreset p = r.Ok ? Preset(r.Map) : null;
            return p != null ? new PerkResult<SettingPreset>(p) : new PerkResult<SettingPreset>(r);
        }

        /// <summary>Delete one of the buyer's own presets. True when the server
        /// confirmed the delete.</summary>
        public static async Awaitable<bool> Delete(string id)
        {
            // The id is escaped so characters such as slashes or spaces stay inside one path
            // segment. Uri.EscapeDataString throws on a null id, so callers must pass one.
            ApiResult r = await Api.Delete("/subscriptions/presets/" + Uri.EscapeDataString(id));
            return r.Ok;
        }

        /// <summary>The basic tier: headline counts only.</summary>
        public static async Awaitable<PerkResult<BasicMatchStats>> Basic()
        {
            ApiResult r = await Api.Get("/matches/me/stats");
            if (!r.Ok || r.Map == null) return new PerkResult<BasicMatchStats>(r);
            Dictionary<string, object> j = r.Map;
            // Missing counts become 0 and a missing average stays null, so a player with no
            // matches gets zeros rather than an error.
            return new PerkResult<BasicMatchStats>(new BasicMatchStats
            {
                MatchesPlayed = Int(j, "matchesPlayed"),
                MatchesWon = Int(j, "matchesWon"),
                RoundsPlayed = Int(j, "roundsPlayed"),
                AverageQaid = Dbl(j, "averageQaid"),
                BestWinStreak = Int(j, "bestWinStreak"),
            });
        }

        /// <summary>The detailed tier: adds the recent window's counts, average round
        /// score, best and worst matches, and the per-mode, per-seat and placement breakdowns.</summary>
        public static async Awaitable<PerkResult<DetailedMatchStats>> Detailed()
        {
            ApiResult r = await Api.Get("/matches/me/stats/detailed");
            if (!r.Ok || r.Map == null) return new PerkResult<DetailedMatchStats>(r);
            return new PerkResult<DetailedMatchStats>(ParseDetailed(r.Map));
        }

        /// <summary>A recent-match history page.</summary>
        public static async Awaitable<PerkResult<HistoryPage>> History(int offset, int limit)
        {
            ApiResult r = await Api.Get("/matches/me", new Dictionary<string, object>
            {
                ["offset"] = offset, ["limit"] = limit,
            });
            if (!r.Ok || r.Map == null) return new PerkResult<HistoryPage>(r);
            // The signed-in user's id picks out this player's row in each match. If it is null,
            // every match is skipped and the page comes back empty.
            return new PerkResult<HistoryPage>(ParseHistory(r.Map, Session.UserId));
        }

        public static SettingPreset Preset(object raw)
        {
            // Any value that is not a string-keyed map, including null, yields null.
            if (!(raw is Dictionary<string, object> m)) return null;
            string id = m.TryGetValue("id", out object iv) ? iv as string : null;
            string name = m.TryGetValue("name", out object nv) ? nv as string : null;
            string kindS = m.TryGetValue("kind", out object kv) ? kv as string : null;
            Dictionary<string, object> settings =
                m.TryGetValue("settings", out object sv) ? sv as Dictionary<string, object> : null;
            PresetKind? kind = KindFrom(kindS);
            // All four fields are required. A preset with an unknown kind, or with settings that
            // are not an object, is rejected whole.
            if (id == null || name == null || settings == null || kind == null) return null;
            return new SettingPreset { Id = id, Name = name, Kind = kind.Value, Settings = settings };
        }

        public static DetailedMatchStats ParseDetailed(Dictionary<string, object> j)
        {
            // The window defaults to 30 days. Best and worst match scores stay null when absent,
            // so no data can be told apart from a score of 0.
            var d = new DetailedMatchStats
            {
                RecentWindowDays = Int(j, "recentWindowDays", 30),
                RecentPlayed = Int(j, "recentPlayed", 0),
                RecentWon = Int(j, "recentWon", 0),
                AverageRoundQaid = Dbl(j, "averageRoundQaid"),
                BestMatchQaid = IntOrNull(j, "bestMatchQaid"),
                WorstMatchQaid = IntOrNull(j, "worstMatchQaid"),
                CoinsEarned = Int(j, "coinsEarned", 0),
            };
            List<object> bm = JsonRead.List(j, "byMode");
            if (bm != null)
                foreach (object o in bm)
                {
                    if (!(o is Dictionary<string, object> v)) continue;
                    // A mode entry needs a string mode or it is skipped. Seat entries below need
                    // no key, so a seat row without "seats" is recorded under 0.
                    if (!v.TryGetValue("mode", out object mv)) continue;
                    string mode = mv as string;
                    if (mode == null) continue;
                    d.ByMode.Add(new ModeStats
                    {
                        Mode = mode,
                        Played = Int(v, "played", 0),
                        Won = Int(v, "won", 0),
                        AverageQaid = Dbl(v, "averageQaid"),
                    });
                }
            List<object> bs = JsonRead.List(j, "bySeats");
            if (bs != null)
                foreach (object o in bs)
                {
                    if (!(o is Dictionary<string, object> v)) continue;
                    d.BySeats.Add(new SeatStats
                    {
                        Seats = Int(v, "seats", 0),
                        Played = Int(v, "played", 0),
                        Won = Int(v, "won", 0),
                    });
                }
            // Placements is an object keyed by place as text. For example, {"1": 4, "2": "3"}
            // gives Placements[1] = 4 and Placements[2] = 3, because each value goes through Int.
            // Keys that are not integers are ignored, and "1" and "01" both map to 1, with the
            // later one overwriting.
            Dictionary<string, object> pm = JsonRead.Obj(j, "placements");
            if (pm != null)
                foreach (KeyValuePair<string, object> kv in pm)
                {
                    if (int.TryParse(kv.Key, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int place))
                        d.Placements[place] = Int(pm, kv.Key, 0);
                }
            return d;
        }

        public static HistoryPage ParseHistory(Dictionary<string, object> j, string userId)
        {
            var page = new HistoryPage();
            List<object> rows = JsonRead.List(j, "matches");
            if (rows != null)
                foreach (object o in rows)
                {
                    // Rows without a string id are skipped before their players are looked at.
                    if (!(o is Dictionary<string, object> m)) continue;
                    if (!m.TryGetValue("id", out object iv)) continue;
                    string id = iv as string;
                    if (id == null) continue;
                    Dictionary<string, object> mine = null;
                    List<object> ps = JsonRead.List(m, "players");
                    if (ps != null)
                        foreach (object p in ps)
                        {
                            if (!(p is Dictionary<string, object> v)) continue;
                            // If the same user id appears in several player rows, the last one
                            // wins.
                            if (userId != null && JsonRead.Str(v, "userId") == userId) mine = v;
                        }
                    // Matches with no row for this player are left off the page.
                    if (mine == null) continue;
                    // Missing fields default to mode "quick", 4 seats and a score of 0. Place
                    // stays null when the player's row has no placement.
                    page.Matches.Add(new HistoryMatch
                    {
                        Id = id,
                        Mode = JsonRead.Str(m, "mode") ?? "quick",
                        Seats = Int(m, "seatCount", 4),
                        Place = IntOrNull(mine, "placement"),
                        Qaid = Int(mine, "finalQaid", 0),
                        FinishedAt = Date(JsonRead.Str(m, "finishedAt")),
                    });
                }
            // Total falls back to the number of rows kept on this page, which can be fewer than
            // the rows sent once unmatched rows are dropped.
            page.Total = Int(j, "total", page.Matches.Count);
            page.Depth = Int(j, "depth", 10);
            // More defaults to false, so a reply without it ends paging.
            page.More = JsonRead.Bool(j, "more", false);
            return page;
        }

        // Numbers may arrive as JSON numbers or as strings; tolerate both.
        private static int Int(Dictionary<string, object> m, string key, int fallback = 0)
        {
            // A missing, null or unreadable value gives the fallback, which is 0 unless the caller
            // passes another.
            return IntOrNull(m, key) ?? fallback;
        }

        private static int? IntOrNull(Dictionary<string, object> m, string key)
        {
            double? d = Dbl(m, key);
            // Math.Round rounds halves to even, so 2.5 becomes 2, 3.5 becomes 4 and 2.6 becomes 3.
            return d != null ? (int?)Math.Round(d.Value) : null;
        }

        private static double? Dbl(Dictionary<string, object> m, string key)
        {
            // A null map, an absent key and an explicit null all read as absent.
            if (m == null || !m.TryGetValue(key, out object v) || v == null) return null;
            switch (v)
            {
                case long l: return l;
                case double d: return d;
                case int i: return i;
                // Strings are parsed with the invariant culture, so "1.5" reads as 1.5 while "1,5"
                // fails and yields null. Exponents such as "1e3" are accepted.
                case string s:
                    if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double r))
                        return r;
                    break;
            }
            // Any other type, such as a boolean or a nested object, is treated as absent.
            return null;
        }

        // The parsed timestamp keeps its kind and is shown in local time.
        private static DateTime? Date(string s)
        {
            if (s == null) return null;
            // Text ending in Z is read as UTC and converted to local time. Text without an offset
            // is Unspecified, which ToLocalTime treats as UTC. Text with an offset is already
            // converted to local during parsing.
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime d))
                return d.ToLocalTime();
            // Unparseable text gives null rather than a default date.
            return null;
        }
    }
}
