/*
 * Chooses how a match's length reads in the competition screens. A Bint match is shown as a point
 * limit and every other game as a round count. The limit is read from a wire snapshot, held to a
 * fixed range and placed into localized lines through T, while the wire still carries a round
 * count, with WireRounds writing Bint's default there. ExtraRound and ShowsTableLimit answer view
 * questions, and table limits show only from 1 to 100000. PrizeExtras reads the non-coin prizes a
 * reply carries and clamps them at zero.
 */
using System.Collections.Generic;
using Fenverel.Core.Json;
using Fenverel.Core.Loc;

namespace Fenverel.Tournaments
{
    /// <summary>
    /// One match's own length. A Bint match runs to a limit; other games run
    /// a round count. The number stays a round count on the wire; only the
    /// words change.
    /// </summary>
    public static class MatchLength
    {
        /// The Bint a match runs to unless the host chooses otherwise.
        public const int DefaultBintLimit = 151;

        /// <summary>
        /// Forwards the key and format arguments to Loc.Tr; every label below goes through it.
        /// </summary>
        private static string T(string key, params object[] args) => Fenverel.Core.Loc.Loc.Tr(key, args);

        /// <summary>
        /// Only Bint runs to a limit; every other game is a rounds game here.
        /// </summary>
        public static bool ToLimit(CompGame game) => game == CompGame.Bint;

        /// <summary>
        /// A null shape counts as a rounds game, so the label methods below read s.BintLimit only
        /// on the limit branch, where s cannot be null.
        /// </summary>
        public static bool ToLimit(CompShape shape) => shape != null && ToLimit(shape.Game);

        /// Does the game offer rounds. Bint's match is a limit, not a count.
        public static bool OffersRounds(CompGame game) => !ToLimit(game);

        /// <summary>Out-of-range answers the default limit.</summary>
        public static int SaneLimit(int limit) => limit is >= 50 and <= 500 ? limit : DefaultBintLimit;

        /// <summary>
        /// The limit a wire snapshot carried, top level first and the
        /// rules object as the alternate home.
        /// </summary>
        public static int ParseLimit(Dictionary<string, object> m)
        {
            // A null snapshot gives the default limit.
            if (m == null) return DefaultBintLimit;
            // The top-level key wins when present; the rules object is tried only when it is
            // absent.
            int? v = CompWire.Int(m, LimitKey);
            if (!v.HasValue && JsonRead.Obj(m, "rules") is Dictionary<string, object> d) v = CompWire.Int(d, LimitKey);
            // A value outside 50 to 500 falls back to 151, so 40 gives 151 while 300 stays 300; a
            // missing value gives 151 too.
            return v.HasValue ? SaneLimit(v.Value) : DefaultBintLimit;
        }

        public const string LimitKey = "bintLimit";

        /// <summary>
        /// What ships in the rounds slot: the shape's own count for a
        /// rounds game, the Bint default round count for a limit game.
        /// </summary>
        public static int WireRounds(CompGame game, int rounds)
            => ToLimit(game) ? CompOptions.DefaultRounds(CompGame.Bint) : rounds;

        /// The largest table limit still shown.
        public const int MaxShownTableLimit = 100_000;

        /// <summary>Whether a limit is finite enough to show at all.</summary>
        public static bool ShowsTableLimit(int viewLimit) => viewLimit > 0 && viewLimit <= MaxShownTableLimit;

        /// <summary>
        /// Whether "one more round" makes sense now — a limit view asks for
        /// any extra rounds, a rounds view asks the competition about this round.
        /// </summary>
        public static bool ExtraRound(MatchCompetition c, bool bint, int round)
            => c != null && (bint ? c.ExtraRounds > 0 : c.ExtraRound(round));

        // ---- menu labels ----

        /// The one tab that changes name — every other rounds tab stays.
        public static string FormLabelKey(CompGame game)
            => ToLimit(game) ? "r1205.limit.label" : "r22comp.form.rounds";

        /// The limit line.
        public static string To(int limit) => T("r1205.limit.to", SaneLimit(limit));

        /// The help's count line.
        public static string MatchLine(CompShape s, TournamentFormat format, int leagueMatches, int rounds)
            => ToLimit(s)
                ? (format == TournamentFormat.League
                    ? T("r1205.limit.league_matches", leagueMatches, SaneLimit(s.BintLimit))
                    : To(s.BintLimit))
                : (format == TournamentFormat.League
                    ? T("tournaments.league_matches", leagueMatches, rounds)
                    : T("tournaments.rounds_per_match", rounds));

        /// The league count line: matches, length each, turn seconds.
        public static string MatchesLine(CompShape s, int matches, int rounds, int turnSeconds)
            => ToLimit(s)
                ? T("r1205.limit.matches_line", matches, SaneLimit(s.BintLimit), turnSeconds)
                : T("leagues.matches_line", matches, rounds, turnSeconds);

        /// The league rule line ("5 matches, 3 rounds").
        public static string RulesLeague(CompShape s, int matches, int rounds)
            => ToLimit(s)
                ? T("r1205.limit.rules_league", matches, SaneLimit(s.BintLimit))
                : T("r22comp.rules.matches_league", matches, rounds);

        /// The knockout rule line — a Bint played to the limit, or a round count.
        public static string RulesKnockout(CompShape s, int rounds)
            => ToLimit(s)
                ? T("r1205.limit.rules_ko", SaneLimit(s.BintLimit))
                : T("r22comp.rules.matches_ko", rounds);

        /// The Bint rule line. The shape may be null; the default limit
        /// stands in then.
        public static string RulesBint(CompShape s)
            => T("r1205.limit.rules_bint", SaneLimit(s != null ? s.BintLimit : DefaultBintLimit));

        /// Settings rows.
        public static string SettingMatches(CompShape s, int matches, int rounds)
            => ToLimit(s) ? T("r1205.limit.set_matches", matches, SaneLimit(s.BintLimit))
                          : T("r22comp.set.matches_value", matches, rounds);

        /// <summary>
        /// A limit game shares the limit label with FormLabelKey; a rounds game uses the settings
        /// row key.
        /// </summary>
        public static string SettingRoundsKey(CompShape s) => ToLimit(s) ? "r1205.limit.label" : "r22comp.set.rounds";
        /// <summary>
        /// The limit value goes through SaneLimit, while the round count passes as given.
        /// </summary>
        public static string SettingRounds(CompShape s, int rounds)
            => ToLimit(s) ? T("r1205.limit.set_value", SaneLimit(s.BintLimit))
                          : T("r22comp.set.rounds_value", rounds);

        /// The standing's chip.
        public static string StandingChip(CompShape s, int rounds)
            => ToLimit(s) ? To(s.BintLimit) : T("league_flow.chip_rounds", rounds);

        /// The standing's "Next" line.
        public static string StandingNext(CompShape s, int round, int rounds)
            => ToLimit(s) ? T("r1205.limit.next_small", SaneLimit(s.BintLimit))
                          : T("league_flow.next_small", round, rounds);

    }

    /// <summary>
    /// What the settlement grants a winner beyond coin, as the server sent
    /// it. Negative values read as 0.
    /// </summary>
    public sealed class PrizeExtras
    {
        public int Xp;
        /// VIP days granted to the winner. 0 = absent.
        public int VipDays;
        public int ShowcaseDays;

        /// <summary>
        /// Each prize clamps at 0, so a prizeXp of -50 reads as 0, which counts as absent.
        /// </summary>
        public static PrizeExtras FromJson(Dictionary<string, object> j) => new PrizeExtras
        {
            Xp = System.Math.Max(0, JsonRead.Int(j, "prizeXp", 0)),
            VipDays = System.Math.Max(0, JsonRead.Int(j, "prizeVipDays", 0)),
            ShowcaseDays = System.Math.Max(0, JsonRead.Int(j, "showcaseDays", 0)),
        };
    }
}
