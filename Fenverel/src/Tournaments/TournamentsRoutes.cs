using System.Collections.Generic;
using Fenverel.Core.UI;
using UnityEngine.UIElements;

namespace Fenverel.Tournaments
{
    /// <summary>
    /// A value produced by CompetitionLinks.Parse. Parse always sets Area, and sets exactly one of
    /// Id and Code, leaving the other null.
    /// </summary>
    public readonly struct CompetitionTarget
    {
        public readonly string Area;
        public readonly string Id;
        public readonly string Code;
        public CompetitionTarget(string area, string id, string code)
        {
            Area = area;
            Id = id;
            Code = code;
        }
    }

    public static class CompetitionLinks
    {
        public const string Scheme = "fenverel";

        public static CompetitionTarget? Parse(string link)
        {
            if (string.IsNullOrWhiteSpace(link)) return null;
            var s = link.Trim();
            string query = null;
            // Only the first '?' splits the link, and the query is kept aside for join links only.
            var q = s.IndexOf('?');
            if (q >= 0)
            {
                query = s.Substring(q + 1);
                s = s.Substring(0, q);
            }

            // Web links always mean tournaments, and their code is the whole path after "/t/".
            // Their query string is ignored, and any further '/' inside the path makes Code reject
            // it.
            var webBase = Fenverel.Core.Net.ApiConfig.BaseUrl + "/t/";
            if (s.StartsWith(webBase, System.StringComparison.OrdinalIgnoreCase))
            {
                var code = Code(s.Substring(webBase.Length).Trim('/'));
                return code == null ? (CompetitionTarget?)null : new CompetitionTarget("tournaments", null, code);
            }
            if (s.StartsWith("fenverel://", System.StringComparison.OrdinalIgnoreCase)) s = s.Substring(Scheme.Length + 3);
            else if (s.StartsWith("/")) s = s.Substring(1);
            else return null;

            var parts = s.Trim('/').Split('/');
            // The link must have exactly an area and one more segment, such as "tournaments/join"
            // or "leagues/<uuid>".
            if (parts.Length != 2) return null;
            var area = parts[0];
            if (area != "tournaments" && area != "leagues") return null;
            if (parts[1] == "join")
            {
                var code = Code(QueryValue(query, "code"));
                return code == null ? (CompetitionTarget?)null : new CompetitionTarget(area, null, code);
            }
            // Any second segment other than "join" must pass IsUuid, or the whole link is
            // rejected.
            return IsUuid(parts[1]) ? new CompetitionTarget(area, parts[1], null) : (CompetitionTarget?)null;
        }

        /// <summary>
        /// Returns the unescaped value of the first pair whose key matches exactly. It returns null
        /// for a null query, a missing key, or pairs with no '=' or an empty key.
        /// </summary>
        static string QueryValue(string query, string key)
        {
            if (query == null) return null;
            foreach (var part in query.Split('&'))
            {
                var eq = part.IndexOf('=');
                if (eq > 0 && part.Substring(0, eq) == key) return System.Uri.UnescapeDataString(part.Substring(eq + 1));
            }
            return null;
        }

        /// <summary>
        /// Trims and uppercases the code first, so " k7q2m9" is accepted as "K7Q2M9". Any character
        /// outside ASCII A-Z and 0-9 rejects the code.
        /// </summary>
        static string Code(string raw)
        {
            var s = raw?.Trim().ToUpperInvariant();
            // Codes are 4-12 letters and digits; uuids run 36, so the upper bound keeps the
            // two recognisable apart.
            if (s == null || s.Length < 4 || s.Length > 12) return null;
            foreach (var c in s)
                if ((c < 'A' || c > 'Z') && (c < '0' || c > '9')) return null;
            return s;
        }

        /// <summary>
        /// Checks only the length and that every character is a hex digit or '-'. Where the hyphens
        /// fall is not checked.
        /// </summary>
        static bool IsUuid(string s)
        {
            if (s.Length != 36) return false;
            foreach (var c in s)
                if (c != '-' && (c < '0' || c > '9') && (c < 'a' || c > 'f') && (c < 'A' || c > 'F')) return false;
            return true;
        }
    }

    public static class TournamentsRoutes
    {
        /// <summary>
        /// A static mutable delegate, so any assignment replaces it for every caller. It stays null
        /// until something assigns it.
        /// </summary>
        public static System.Func<string, System.Func<Dictionary<string, object>>, System.Action<Dictionary<string, object>>, VisualElement> PresetsButton;

        /// <summary>
        /// The public entries all bind the shared Competitions.Gateway. The test overloads below
        /// take the gateway instead.
        /// </summary>
        public static KkScreen List(string code = null) => new TournamentsListScreen(Competitions.Gateway, code, TournamentScope.Open);
        public static KkScreen Create(string roomId = null) => new TournamentCreateScreen(Competitions.Gateway, roomId);
        public static KkScreen Detail(string id) => new CompetitionScreen(id, Competitions.Gateway, false);
        public static VisualElement Trophies() => new TrophiesStrip(Competitions.Gateway);

        // Injection points for tests.
        internal static KkScreen Detail(string id, ICompetitionsGateway g) => new CompetitionScreen(id, g, false);
        internal static KkScreen Legacy(string id, ICompetitionsGateway g) => new TournamentDetailScreen(id, g, false);
        // A host-side create: the screen opens around an online room that already exists, and
        // the host is brought back to that room once the tournament is made.
        internal static KkScreen Create(string roomId, ICompetitionsGateway g, System.Action onCreated)
            => new TournamentCreateScreen(g, roomId, onCreated);

        // A deep link — an invite on the clipboard or typed by a guest into the home box.
        public static KkScreen FromLink(string link)
        {
            // An unparseable link yields null, so callers must handle the case where no screen is
            // produced.
            var target = CompetitionLinks.Parse(link);
            if (target == null) return null;
            switch (target.Value.Area)
            {
                case "tournaments":
                    // A join code opens the list with that code filled in, and a uuid opens the
                    // detail screen.
                    return target.Value.Code != null ? List(target.Value.Code) : Detail(target.Value.Id);
                case "leagues":
                    return target.Value.Code != null
                        ? LeaguesRoutes.List(target.Value.Code, LeagueScope.Public)
                        : LeaguesRoutes.Detail(target.Value.Id);
                default:
                    return null;
            }
        }

        // Friends comes up inside the create and invite sheets — one entry, one place to edit.
        public static System.Action OpenFriends = () => FenverelAppRouter.Open(new Fenverel.Shell.SoonSheet("profile.friends_title"));

        /// <summary>
        /// Every preview gets a fresh FixtureCompetitions, except "tournaments_offline", which
        /// passes no gateway at all.
        /// </summary>
        public static KkScreen Named(string name)
        {
            switch (name)
            {
                case "tournaments": return new TournamentsListScreen(new FixtureCompetitions(), null, TournamentScope.Open);
                case "tournaments_joined": return new TournamentsListScreen(new FixtureCompetitions(), null, TournamentScope.Joined);
                case "tournaments_mine": return new TournamentsListScreen(new FixtureCompetitions(), null, TournamentScope.Mine);
                case "tournaments_offline": return new TournamentsListScreen(null, null, TournamentScope.Open);
                case "tournament_code": return new TournamentsListScreen(new FixtureCompetitions(), "K7Q2M9", TournamentScope.Open);
                case "tournament_create": return new TournamentCreateScreen(new FixtureCompetitions());
                case "tournament_host": return new TournamentDetailScreen("t-host", new FixtureCompetitions(), false);
                case "tournament_running": return new TournamentDetailScreen("t-run", new FixtureCompetitions(), false);
                case "tournament_gated": return new TournamentDetailScreen("t-gate", new FixtureCompetitions(), false);
                case "tournament_done": return new TournamentDetailScreen("t-done", new FixtureCompetitions(), false);
                case "tournament_invite": return new TournamentDetailScreen("t-host", new FixtureCompetitions(), true);
                case "tournament_invite_empty": return new TournamentDetailScreen("t-host", new FixtureNoFriends(), true);
                case "tournament_ko": return new TournamentDetailScreen("t-ko", new FixtureCompetitions(), false);
                case "tournament_live_demo": return new TournamentDetailScreen("t-ko", new FixtureCompetitions(), false, true);
                // These two previews differ only in the final index, 0 or 1, passed to the
                // standings table.
                case "tournament_table_standings": return LeaguesRoutes.DevTableWithStandings(new CompetitionTableInfo("t-ko", false, new FixtureCompetitions()), 0);
                case "tournament_table_rules": return LeaguesRoutes.DevTableWithStandings(new CompetitionTableInfo("t-ko", false, new FixtureCompetitions()), 1);
                case "trophies": return new TrophiesPreviewScreen();
                // Names not matched here go to each table in turn, and the first non-null screen
                // wins. A name handled here or earlier in the chain hides the same name further
                // along.
                default: return CompDevRoutes.Named(name) ?? OfficialDevRoutes.Named(name) ?? LeaguesRoutes.Named(name);
            }
        }
    }

    /// <summary>
    /// Open does nothing when FenverelApp.Instance is null, so a sheet requested before the app
    /// exists is dropped.
    /// </summary>
    internal static class FenverelAppRouter
    {
        public static void Open(Sheet sheet)
        {
            var app = Fenverel.App.FenverelApp.Instance;
            if (app != null) app.Router.Open(sheet);
        }
    }
}
