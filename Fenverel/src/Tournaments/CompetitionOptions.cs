/*
 * Holds the fixed option menus for the create page and the rules that link them, while
 * CompSettings keeps one draft competition inside those menus. The menus depend on game, team mode
 * and format, so SetGame and SetTeam re-run Normalize. Normalize pulls the table size, the league
 * table count and the knockout size back into range. Write then copies the draft into the request
 * dictionary, adding format-specific keys only where they apply.
 */
using System;
using Fenverel.Core.Json;

namespace Fenverel.Tournaments
{
    /// <summary>
    /// The choices a competition accepts. whats-new.md חלק 23: a league runs in tables and a knockout in an entrant count.
    /// </summary>
    public static class CompOptions
    {
        /// <summary>
        /// League sizes are counts of tables, not of entrants; a league's capacity is its tables
        /// times the table size.
        /// </summary>
        public static readonly int[] LeagueTables = {1, 2, 3, 4};
        public static readonly int[] LeagueMatches = {2, 3, 5, 7, 10};
        public static readonly int[] FenverelRounds = {3, 5, 7};
        public static readonly int[] BintRounds = {2, 3, 4, 5};
        public static readonly int[] KnockoutPlayers = {4, 8, 16, 32};
        public static readonly int[] Prizes = {500, 1000, 5000, 10000};

        public const string PendingKey = "TOURNAMENT_OPTION_PENDING";

        public static int[] Rounds(CompGame game) { return game == CompGame.Bint ? BintRounds : FenverelRounds; }

        public static int DefaultRounds(CompGame game) { return game == CompGame.Bint ? 3 : 5; }

        /// <summary>
        /// Bint gets 4 or 5 in a league and 4 otherwise, pairs get 4 or 6 in either format, and
        /// other solo games get 4 to 6 in a league and 4 in a knockout. The first entry is the
        /// fallback Normalize uses.
        /// </summary>
        public static int[] TableSizes(CompGame game, TeamMode team, TournamentFormat format)
        {
            if (game == CompGame.Bint) return format == TournamentFormat.League ? new[] {4, 5} : new[] {4};
            if (team == TeamMode.Pairs) return new[] {4, 6};
            return format == TournamentFormat.League ? new[] {4, 5, 6} : new[] {4};
        }

        /// <summary>
        /// Negative inputs count as zero, so 2 tables of 5 give 10 seats and -1 tables give 0.
        /// </summary>
        public static int TotalSeats(int tables, int tableSize) { return Math.Max(0, tables) * Math.Max(0, tableSize); }

        /// <summary>The fewest humans a table is allowed. (whats-new.md חלק 23)</summary>
        public static int MinReal(int tableSize) { return (tableSize + 1) / 2; }

        /// <summary>How many computers a table keeps at the most.</summary>
        public static int MaxComputers(int tableSize) { return tableSize - MinReal(tableSize); }

        /// <summary>Whether this choice still needs the server's confirmation — a league of pair tables of six.</summary>
        public static bool Pending(TournamentFormat format, TeamMode team, int tableSize)
        {
            return format == TournamentFormat.League && team == TeamMode.Pairs && tableSize == 6;
        }

        /// <summary>
        /// Integer division, so an odd count drops the last player: 7 players give 3 teams.
        /// </summary>
        public static int Teams(int players) { return players / 2; }
    }

    /// <summary>
    /// One competition as the create page holds it between fields. (whats-new.md חלק 23)
    /// </summary>
    public sealed class CompSettings
    {
        public TournamentFormat Format;
        public CompGame Game;
        public TeamMode Team;
        public PartnerMode Partner;
        /// <summary>
        /// The constructor sets this to 4 again, and Normalize replaces it with the first allowed
        /// size when the menus change.
        /// </summary>
        public int TableSize = 4;
        // whats-new.md חלק 23: a league's count is the tables.
        public int LeagueTables = 2;
        /// <summary>
        /// The default of 8 matches the fallback Normalize uses, which is the second knockout
        /// option.
        /// </summary>
        public int KnockoutPlayers = 8;
        public bool JoinAsPlayer = true;

        public CompSettings(TournamentFormat format)
        {
            Format = format;
            TableSize = 4;
        }

        public bool Pairs { get { return Team == TeamMode.Pairs; } }

        public int Capacity
        {
            // A league's capacity is its seat count, so 3 tables of 5 give 15; a knockout's
            // capacity is the entrant count itself.
            get { return Format == TournamentFormat.League ? CompOptions.TotalSeats(LeagueTables, TableSize) : KnockoutPlayers; }
        }

        /// <summary>Whether the server still has to confirm the choice before it is saved. (חלק 21: pair tables of six)</summary>
        public bool Pending { get { return CompOptions.Pending(Format, Team, TableSize); } }

        public void SetGame(CompGame game)
        {
            Game = game;
            if (game == CompGame.Bint) Team = TeamMode.Solo; // Bint is single only, so its option menu is never offered
            Normalize();
        }

        public void SetTeam(TeamMode team)
        {
            // Bint forces solo whatever is asked, so the team menu can never leave a Bint draft in
            // pairs; both setters end with Normalize.
            Team = Game == CompGame.Bint ? TeamMode.Solo : team;
            Normalize();
        }

        /// <summary>Keeps the current values only while the option menus still carry them, and otherwise falls back to a default.</summary>
        public void Normalize()
        {
            // A solo league at size 6 switched to Bint finds 6 missing from {4, 5} and drops to 4.
            // Fields set directly are checked only when this runs.
            var sizes = CompOptions.TableSizes(Game, Team, Format);
            if (Array.IndexOf(sizes, TableSize) < 0) TableSize = sizes[0];
            // An out-of-range table count falls back to 1, and an out-of-range knockout size to 8,
            // the second option.
            if (Array.IndexOf(CompOptions.LeagueTables, LeagueTables) < 0) LeagueTables = 1;
            if (Array.IndexOf(CompOptions.KnockoutPlayers, KnockoutPlayers) < 0) KnockoutPlayers = CompOptions.KnockoutPlayers[1];
        }

        /// <summary>
        /// Falls back to the game's default when the option is no longer allowed, so what is shown is what is sent — on
        /// retry too, where the form keeps its previous content. (whats-new.md חלק 18 שלישי)
        /// </summary>
        public int RoundsFor(int current)
        {
            // Bint with a kept value of 7 finds it missing from 2 to 5 and sends 3.
            return Array.IndexOf(CompOptions.Rounds(Game), current) < 0 ? CompOptions.DefaultRounds(Game) : current;
        }

        public void Write(System.Collections.Generic.Dictionary<string, object> j)
        {
            // Writes into the caller's dictionary, overwriting these keys; rounds and prize are
            // not written here. leagueTables goes only for leagues and partnerMode only for pairs.
            j["game"] = CompWire.Name(Game);
            j["teamMode"] = CompWire.Name(Team);
            j["tableSize"] = TableSize;
            j["capacity"] = Capacity;
            j["joinAsPlayer"] = JoinAsPlayer;
            if (Format == TournamentFormat.League) j["leagueTables"] = LeagueTables;
            if (Pairs) j["partnerMode"] = CompWire.Name(Partner);
        }
    }
}
