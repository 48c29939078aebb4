/*
 * Turns tournament cards and leagues into the localized strings and label/value rows the screens
 * show. Every string goes through T, which hands a catalogue key and its arguments to Loc.Tr. Enum
 * labels build their key from a fixed prefix plus the enum's wire name. Both Rows builders
 * assemble their rows with Row, then pass them through WithoutStakes, which drops the entry and
 * prize rows when StoreEconomy.NoStakes is set. Dates come from the local name tables, chosen by
 * Loc.IsRtl. Server problem keys map to catalogue lines, with a generic fallback.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Fenverel.Core.App;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using Fenverel.LiveContent;
using Fenverel.Shell.Data;

namespace Fenverel.Tournaments
{
    public static class CompetitionLabels
    {
        /// <summary>
        /// The one route to the catalogue; params lets callers pass zero or more format arguments
        /// for the key's placeholders.
        /// </summary>
        private static string T(string key, params object[] args) => Loc.Tr(key, args);

        /// <summary>
        /// The key suffix is whatever Wire.Name returns for the value, so each member of these
        /// enums needs a matching catalogue entry under its prefix.
        /// </summary>
        public static string Format(TournamentFormat f) => T("tournaments.format_" + Wire.Name(f));
        public static string Source(PrizeSource s) => T("tournaments.source_" + Wire.Name(s));
        public static string Schedule(ScheduleMode s) => T("tournaments.schedule_" + Wire.Name(s));
        public static string Start(StartMode s) => T("tournaments.start_" + Wire.Name(s));
        public static string Status(TournamentStatus s) => T("tournaments.status_" + Wire.Name(s));

        public static string Coins(long n) => Loc.Number(n);
        /// <summary>
        /// Zero shows the free word instead of a number; every other value, negatives included,
        /// goes through Coins.
        /// </summary>
        public static string Fee(int fee) => fee == 0 ? T("rooms.free") : Coins(fee);

        /// <summary>Every bare ق in the product on one path.</summary>
        public static string Seconds(int n) => T("rooms.seconds_short", n);

        // ---- Cards ----
        public static string PrizeLine(TournamentCard c)
        {
            if (!c.PrizeEnabled) return T("tournaments.no_prize");
            // A positive PrizePotMax takes precedence over PrizePot: PrizePot 500 with PrizePotMax
            // 2000 shows 2000, while PrizePotMax 0 falls back to 500.
            int pot = c.PrizePotMax > 0 ? c.PrizePotMax : c.PrizePot;
            return T("tournaments.prize_line", Coins(pot), Source(c.PrizeSource));
        }

        public static string MatchLine(TournamentCard c) =>
            MatchLength.MatchLine(c.Shape, c.Format, c.LeagueMatches, c.RoundsPerMatch);

        /// <summary>
        /// Keys of the returned pairs are already translated labels, in display order.
        /// </summary>
        public static List<KeyValuePair<string, string>> Rows(TournamentCard c)
        {
            var rows = new List<KeyValuePair<string, string>>
            {
                Row("tournaments.row_format", Format(c.Format)),
                Row("tournaments.row_players", T("tournaments.players_of", c.Joined, c.Capacity)),
                Row("tournaments.row_match", MatchLine(c)),
                Row("tournaments.row_entry", Fee(c.EntryFee)),
                Row("title_gate.row", MinTitle(c.MinTitle)),
                Row("tournaments.row_prize", PrizeLine(c)),
                Row("tournaments.row_when", c.ScheduleMode == ScheduleMode.Scheduled && c.StartAt is { } at
                    ? When(at) : Schedule(ScheduleMode.Now)),
                Row("tournaments.row_start", Start(c.StartMode)),
                Row("tournaments.row_turn", Seconds(TurnLength.Of(c.TurnSeconds))),
            };
            // Entry and prize rows are removed after the list is built, so the other rows keep
            // their fixed order.
            return WithoutStakes(rows, "tournaments.row_entry", "tournaments.row_prize");
        }

        /// <summary>
        /// Rows are matched by translated label, because Row has already replaced the keys, so any
        /// row whose label equals one of these translations is dropped. The list is mutated in
        /// place and the same instance is returned.
        /// </summary>
        private static List<KeyValuePair<string, string>> WithoutStakes(
            List<KeyValuePair<string, string>> rows, params string[] keys)
        {
            if (!StoreEconomy.NoStakes) return rows;
            var labels = new HashSet<string>();
            foreach (string k in keys) labels.Add(T(k));
            rows.RemoveAll(row => labels.Contains(row.Key));
            return rows;
        }

        private static KeyValuePair<string, string> Row(string key, string value) =>
            new KeyValuePair<string, string>(T(key), value);

        /// <summary>
        /// Indexed by (int)DayOfWeek, which counts from Sunday as 0, so both day tables start on
        /// Sunday.
        /// </summary>
        private static readonly string[] DaysAr = { "الأحد", "الاثنين", "الثلاثاء", "الأربعاء", "الخميس", "الجمعة", "السبت" };
        private static readonly string[] DaysEn = { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };
        /// <summary>
        /// Indexed by Month - 1, because DateTime months run from 1 to 12.
        /// </summary>
        private static readonly string[] MonthsAr = { "يناير", "فبراير", "مارس", "أبريل", "مايو", "يونيو", "يوليو", "أغسطس", "سبتمبر", "أكتوبر", "نوفمبر", "ديسمبر" };
        private static readonly string[] MonthsEn = { "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December" };

        /// <summary>One format for the whole product: day name, day, month and a 12-hour clock, in the words of the current language.
        /// Every start time runs through here.</summary>
        public static string When(DateTime t)
        {
            bool ar = Loc.IsRtl;
            // Maps 0–23 onto a 12-hour clock: hours 0 and 12 both give 12, and 13 gives 1, so
            // 00:05 reads 12:05 AM and 12:30 reads 12:30 PM.
            int hour12 = t.Hour % 12 == 0 ? 12 : t.Hour % 12;
            var s = new StringBuilder(32);
            // The minutes are padded to two digits; the day and hour are not. For example, Friday
            // 7 March at 14:05 in English gives "Friday 7 March · 2:05 PM". The DateTime is
            // printed as given, with no time-zone conversion.
            s.Append(ar ? DaysAr[(int)t.DayOfWeek] : DaysEn[(int)t.DayOfWeek]).Append(' ')
             .Append(t.Day).Append(' ')
             .Append(ar ? MonthsAr[t.Month - 1] : MonthsEn[t.Month - 1]).Append(" · ")
             .Append(hour12).Append(':').Append(t.Minute.ToString("00")).Append(' ')
             .Append(t.Hour < 12 ? (ar ? "ص" : "AM") : (ar ? "م" : "PM"));
            return s.ToString();
        }

        /// <summary>A date without its time — under a league's start-mode line the clock read like a second start time.</summary>
        public static string DayMonth(DateTime t) =>
            t.Day + " " + (Loc.IsRtl ? MonthsAr[t.Month - 1] : MonthsEn[t.Month - 1]);

        /// <summary>A title's standing name — the word that gates a thing everywhere (§9.3 #17).</summary>
        public static string TitleName(int title) =>
            T(LevelConfig.TitleKeys[Math.Max(0, Math.Min(5, title))]);

        /// <summary>A gate in the product's one voice.</summary>
        public static string MinTitle(int min) => TitleGate.Gates(min)
            ? T("title_gate.and_above", TitleName(min)) : T("title_gate.open");

        /// <summary>A refusal that names both sides; the short form for a command button (§50.1 #11, §18).</summary>
        public static string TitleRefusal(bool league, int min, int? mine)
        {
            // Selects between the league and tournament key families.
            string k = league ? "league" : "tournament";
            // Without the viewer's title, only the required title is named, in the short form.
            // With it, both are named, required title first.
            return mine == null ? T("title_gate.refusal_short_" + k, TitleName(min))
                : T("title_gate.refusal_" + k, TitleName(min), TitleName(mine.Value));
        }

        /// <summary>How many more players a start needs, in Fenverel's own plurals (§50.2 #5, §18). The key reads the same on every
        /// platform; the branch names which plural the language took — two and three found their own plurals.</summary>
        public static string MissingPlayers(int n)
        {
            // Buckets by value: 1 is one, 2 is two, and last two digits of 3–10 are few;
            // everything else is many. So 5 and 103 give few, while 11, 112 and 0 give many.
            int mod = n % 100;
            string plural = n == 1 ? "one" : n == 2 ? "two" : mod >= 3 && mod <= 10 ? "few" : "many";
            return T("start_gate.missing." + plural, n);
        }

        public static string StartReason(StartBlocker blocker, int joined, int capacity, int minPlayers, bool scheduled)
        {
            switch (blocker)
            {
                case StartBlocker.Players:
                    // Clamped to at least 1 and at most minPlayers. With minPlayers 4, joined 1
                    // gives 3, and joined 4 or 6 still gives 1, because a Players blocker always
                    // reports someone missing.
                    int missing = Math.Max(1, Math.Min(minPlayers, minPlayers - joined));
                    // When capacity is no larger than the minimum, the room must fill, so capacity
                    // fills both of the key's placeholders. Otherwise the line names minPlayers.
                    string would = capacity <= minPlayers
                        ? T("start_gate.when_full", capacity, capacity)
                        : T("start_gate.when_min", minPlayers);
                    return T("start_gate.reason", MissingPlayers(missing), would);
                case StartBlocker.NotYet:
                    return T("start_gate.not_yet");
                case StartBlocker.Auto:
                    // The scheduled key takes no arguments; the other one is given the capacity.
                    return scheduled ? T("start_gate.auto_scheduled") : T("start_gate.auto_full", capacity);
                default:
                    // Any other blocker yields null, which callers must handle.
                    return null;
            }
        }

        // ---- Server problems ----
        public static string TournamentProblem(TournamentDetail d, string key)
        {
            // Built here rather than from the catalogue so it can name the viewer's title; a null
            // Eligibility gives the short form.
            if (key == "TITLE_TOO_LOW")
                return TitleRefusal(false, d.Card.MinTitle, d.Card.Eligibility?.MyTitle);
            string catalogKey = "tournaments.problem_" + key;
            // A null key, or one with no catalogue entry, falls back to the generic tournament
            // line; checking Loc.Has first is what routes unknown server codes there.
            return key != null && Loc.Has(catalogKey) ? T(catalogKey) : T("tournaments.form.problem_generic");
        }

        // ---- League catalogues ----

        /// <summary>Phase names share the tournament's wire vocabulary.</summary>
        public static string Phase(LeaguePhase p) => T("leagues.phase_" + LeagueWire.Name(p));

        public static string Scope(LeagueScope s) => T("leagues.scope_" + LeagueWire.Name(s));

        /// <summary>Card eyebrow: the two kinds a player can tell apart instantly (§2.1 decision 10).</summary>
        public static string Kind(League l)
        {
            // Unofficial leagues describe themselves by Visibility; official ones always show the
            // official kind, whatever their visibility.
            if (!l.Official) return T("leagues.kind_" + LeagueWire.Name(l.Visibility));
            return T("leagues.kind_official");
        }

        public static string Organiser(League l)
        {
            // An unofficial league with no Host shows a dash.
            if (!l.Official) return l.Host != null ? l.Host.Name : "—";
            return T("leagues.organiser_app");
        }

        public static string Seats(SeatMode m) => T("leagues.seats_" + LeagueWire.Name(m));

        /// <summary>Who may enter, in one line.</summary>
        public static string Gates(League l)
        {
            if (!l.Gated) return T("leagues.open_to_all");

            // Each gate that applies adds a part, joined by middle dots. A gated league with none
            // of the three conditions set yields an empty string.
            var parts = new List<string>(3);
            // §9.3 #17: the gate names its own floor.
            if (TitleGate.Gates(l.MinTitle)) parts.Add(MinTitle(l.MinTitle));
            if (l.MinLevel > 0) parts.Add(T("leagues.min_level", l.MinLevel));
            if (l.SubscribersOnly) parts.Add(T("leagues.subscribers_only"));
            return string.Join(" · ", parts);
        }

        /// <summary>The viewer's verdict as one row. Null when there is nothing standing between them and the door (§19.4) — unless the
        /// league is gated, in which case a present-but-false verdict still says why.</summary>
        public static string Eligibility(League l, bool compact = false)
        {
            LeagueEligibility e = l.Eligibility;
            // An unknown verdict shows no row.
            if (e == null) return null;
            // Being eligible is only confirmed for gated leagues; an open league has nothing to
            // say.
            if (e.Eligible) return l.Gated ? T("leagues.eligible") : null;
            switch (e.Reason)
            {
                case LeagueIneligibility.Title:
                    // The compact form names only the required title; the full refusal also names
                    // the viewer's.
                    return compact ? T("title_gate.why_short", TitleName(l.MinTitle)) : TitleRefusal(true, l.MinTitle, e.MyTitle);
                case LeagueIneligibility.Level: return T("leagues.why_level", l.MinLevel);
                case LeagueIneligibility.Subscription: return T("leagues.why_subscription");
                case LeagueIneligibility.WeeklyLimit: return T("leagues.why_weeklyLimit");
                // Reasons outside this list show no row.
                default: return null;
            }
        }

        public static string MatchesLine(League l) =>
            MatchLength.MatchesLine(l.Shape, l.LeagueMatches, l.RoundsPerMatch, TurnLength.Of(l.TurnSeconds));

        public static string Prize(League l)
        {
            if (!l.PrizeEnabled) return T("tournaments.no_prize");
            int pot = l.PrizePotMax > 0 ? l.PrizePotMax : l.PrizePot;
            // An official league is hosted by the app, so its host-paid prize names the app, using the
            // organiser word, rather than the generic host source label.
            string source = l.Official && l.PrizeSource == PrizeSource.Host
                ? T("leagues.organiser_app") : Source(l.PrizeSource);
            return T("tournaments.prize_line", Coins(pot), source);
        }

        /// <summary>
        /// The start time, or "now", then the start mode, joined by a middle dot; the mode key
        /// reuses Wire.Name under the leagues prefix.
        /// </summary>
        public static string When(League l) =>
            (l.ScheduleMode == ScheduleMode.Scheduled && l.StartAt is { } at ? When(at) : T("leagues.when_now"))
            + " · " + T("leagues.start_" + Wire.Name(l.StartMode));

        /// <summary>The single button a card shows (§19.5). Mirrors LeagueRouting's server verdict — here only to ask the right
        /// question; the answer still comes back through the entry record.</summary>
        public static string Action(League l, LeagueScope scope, DateTime now)
        {
            // The phase is computed against the passed now, so the caller owns the clock.
            switch (l.PhaseAt(now))
            {
                case LeaguePhase.Available:
                case LeaguePhase.Scheduled:
                    // §2.1 decision 10: a code league is entered by invite, not found in a market.
                    if (scope == LeagueScope.Private) return T("leagues.action_invite");
                    // An unknown verdict (null) counts as joinable; only an explicit false shows
                    // the ineligible action.
                    return l.Eligibility != null && !l.Eligibility.Eligible ? T("leagues.action_ineligible") : T("leagues.action_join");
                case LeaguePhase.Running: return T("leagues.action_enter");
                case LeaguePhase.Finished: return T("leagues.action_results");
                default: return T("leagues.action_view");
            }
        }

        /// <summary>The winner line — with the prize only when one was won in a coin economy (§6.3, §9.6).</summary>
        public static string Winner(LeagueDetail d, string name)
        {
            // A zero or negative award, or a no-stakes economy, gives the plain winner line
            // without coins.
            if (d.PrizeAwarded <= 0 || StoreEconomy.NoStakes) return T("leagues.winner", name);
            return T("leagues.winner_prize", name, Coins(d.PrizeAwarded));
        }

        public static List<KeyValuePair<string, string>> Rows(League l)
        {
            var rows = new List<KeyValuePair<string, string>>
            {
                Row("leagues.row_kind", Kind(l)),
                Row("leagues.row_organiser", Organiser(l)),
                Row("leagues.row_players", T("leagues.players_of", l.Joined, l.Capacity)),
                Row("leagues.row_matches", MatchesLine(l)),
                Row("leagues.row_entry", Fee(l.EntryFee)),
                Row("leagues.row_prize", Prize(l)),
                Row("leagues.row_when", When(l)),
                Row("leagues.row_eligibility", Gates(l)),
                Row("leagues.row_seats", Seats(l.SeatMode)),
            };
            return WithoutStakes(rows, "leagues.row_entry", "leagues.row_prize");
        }

        /// <summary>Catalogued reasons first, the bespoke title refusal, then the domain's generic line.</summary>
        public static string LeagueProblem(LeagueDetail d, string key)
        {
            // Same title path as tournaments, but with league wording.
            if (key == "TITLE_TOO_LOW") return TitleRefusal(true, d.League.MinTitle, d.League.Eligibility?.MyTitle);
            return Problem("leagues.problem_", key);
        }

        public static string Problem(string prefix, string key)
        {
            string catalogKey = prefix + key;
            // The fallback is always the leagues generic line, whatever prefix the caller passed.
            return key != null && Loc.Has(catalogKey) ? T(catalogKey) : T("leagues.problem_generic");
        }

        public static string ShareText(TournamentCard c) =>
            T("tournaments.share_text", c.Name, c.Code, ShareLink(c.Code));

        public static string ShareText(League l) =>
            T("leagues.share_text", l.Name, l.Code, ShareLink(l.Code));

        /// <summary>
        /// Tournaments and leagues share the same link shape; for example, code AB12 gives BaseUrl
        /// followed by /t/AB12.
        /// </summary>
        public static string ShareLink(string code) => ApiConfig.BaseUrl + "/t/" + code;
    }
}
