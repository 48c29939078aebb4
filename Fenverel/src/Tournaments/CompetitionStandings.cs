/*
 * Brings league and knockout results into one table shape for display. FromLeague and
 * FromTournament copy each ranked entry into a StandingRow. Widen then stretches StageCount so
 * that every stage with a result, or the current stage, gets a column. Cell fills each column from
 * the row's StageResult, and rows keep the order that Standings() returned.
 */
using System.Collections.Generic;

namespace Fenverel.Tournaments
{
    /// <summary>One row of either standing: a player of a league, or an entrant of a knockout. (Competition, whats-new.md חלק 19)</summary>
    public sealed class StandingRow
    {
        public string UserId;
        public string Name;
        /// <summary>The place given by the server, or the row's position when it gave none.</summary>
        public int Rank;
        public int Points;
        public int Wins;
        public int Total;
        public int Played;
        public bool Eliminated;
        public List<StageResult> Stages = new List<StageResult>();

        public StageResult Stage(int stage)
        {
            // The first result for the stage wins; a stage with no result returns null, which Cell
            // shows as pending or as a dash.
            foreach (var s in Stages) if (s.Stage == stage) return s;
            return null;
        }
    }

    /// <summary>
    /// League and knockout standings in one frame. A stage cell shows points in a league and the place in a knockout.
    /// (Competition, whats-new.md חלק 19)
    /// </summary>
    public sealed class CompetitionStandings
    {
        public string Name = "";
        public bool IsLeague;
        public TournamentStatus Status;
        public int CurrentStage;
        public int StageCount;
        public CompetitionScoring Scoring = new CompetitionScoring();

        public readonly List<StandingRow> Rows = new List<StandingRow>();

        public bool Running { get { return Status == TournamentStatus.Running; } }

        public bool Finished { get { return Status == TournamentStatus.Finished; } }

        /// <summary>The figure a player's row shows for one stage.</summary>
        public string Cell(StandingRow row, int stage)
        {
            var r = row.Stage(stage);
            // A league shows the stage's points and a knockout the place, so place 2 shows "2".
            if (r != null) return (IsLeague ? r.Points : r.Place).ToString();

            // A stage still being played reads as open for a player who is still in.
            return Running && stage == CurrentStage && !row.Eliminated ? "…" : "—";
        }

        public static CompetitionStandings FromLeague(LeagueDetail d)
        {
            var s = new CompetitionStandings
            {
                Name = d.League.Name,
                IsLeague = true,
                Status = d.League.Status,
                CurrentStage = d.League.Stage,
                StageCount = d.League.LeagueMatches,
                Scoring = d.Scoring,
            };
            var rows = d.Standings();
            // Rank falls back to the 1-based position, so the third row with no place gets 3.
            // Eliminated is never set here, so on the running stage a league row with no result
            // always shows "…".
            for (var i = 0; i < rows.Count; i++)
            {
                var e = rows[i];
                s.Rows.Add(new StandingRow
                {
                    UserId = e.Person.UserId, Name = e.Person.Name, Rank = e.Place ?? i + 1,
                    Points = e.Points, Wins = e.Wins, Total = e.Total, Played = e.Played, Stages = e.Stages,
                });
            }

            s.Widen();
            return s;
        }

        public static CompetitionStandings FromTournament(TournamentDetail d)
        {
            // StageCount is the league match count for a league and zero for a knockout, which
            // leaves Widen to size the columns from the results.
            var league = d.Card.Format == TournamentFormat.League;
            var s = new CompetitionStandings
            {
                Name = d.Card.Name,
                IsLeague = league,
                Status = d.Card.Status,
                CurrentStage = d.Card.Stage,
                StageCount = league ? d.Card.LeagueMatches : 0,
                Scoring = d.Scoring,
            };
            var rows = d.Standings();
            for (var i = 0; i < rows.Count; i++)
            {
                var e = rows[i];
                var total = 0;
                // League points are the sum of the stage points, so stages worth 3, 0 and 2 give
                // 5; a knockout row keeps 0 points.
                foreach (var st in e.Stages) total += st.Points;
                // A row counts as eliminated once the entry has any elimination stage; its Stages
                // list is the entry's own list, not a copy.
                s.Rows.Add(new StandingRow
                {
                    UserId = e.Person.UserId, Name = e.Person.Name, Rank = e.Place ?? i + 1,
                    Points = league ? total : 0,
                    Wins = e.Wins, Total = e.Total, Played = e.MatchesPlayed,
                    Eliminated = e.EliminatedAtStage != null, Stages = e.Stages,
                });
            }

            s.Widen();
            return s;
        }

        /// <summary>A result can sit on a stage beyond the count the competition reports, so the widest one wins. (whats-new.md חלק 19)</summary>
        private void Widen()
        {
            // Takes the largest of the reported count, the current stage and any result's stage: a
            // count of 5, current stage 6 and a result on stage 7 give 7 columns. The count only
            // grows here, never shrinks.
            var top = StageCount;
            if (CurrentStage > top) top = CurrentStage;
            foreach (var r in Rows)
                foreach (var s in r.Stages)
                    if (s.Stage > top) top = s.Stage;
            StageCount = top;
        }
    }
}
