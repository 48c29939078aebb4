/*
 * Produces every player-facing string for these competitions by choosing localisation keys from
 * game, team mode, status, prize, place and notice data. It fills in counts, names and times.
 * Names go through `Name`, which turns the current user into "you" and gives unnamed computers an
 * avatar name or a generic one. Some texts return null when nothing applies, and the caller leaves
 * that line out. Problem texts try the competition's own keys first, then older tournament and
 * league keys, then a generic message.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Fenverel.Core.Loc;
using Fenverel.Tournaments;
using static Fenverel.Core.Loc.Loc;

namespace Fenverel.Tournaments
{
    /// <summary>Every visible word for competitions.</summary>
    public static class CompLabels
    {
        static string T(string key, params object[] args) => Loc.Tr(key, args);

        /// <summary>
        /// Bint has a single mode text whatever the team setting; only Fenverel tells solo from
        /// pairs.
        /// </summary>
        public static string Mode(CompShape s) => s.Game == CompGame.Bint
            ? T("r22comp.mode.bint")
            : T(s.Pairs ? "r22comp.mode.fenverel_pairs" : "r22comp.mode.fenverel_solo");

        public static string Format(TournamentFormat f) =>
            T(f == TournamentFormat.League ? "r22comp.format.league" : "r22comp.format.knockout");

        public static string Game(CompGame g) => T(g == CompGame.Bint ? "r22comp.game.bint" : "r22comp.game.fenverel");

        public static string Team(TeamMode m) => T(m == TeamMode.Pairs ? "r22comp.team.pairs" : "r22comp.team.solo");

        /// <summary>
        /// The key is built from the partner mode's wire name, so each mode needs a matching
        /// localisation entry.
        /// </summary>
        public static string Partner(PartnerMode m) => T("r22comp.partner_mode." + CompWire.Name(m));

        public static string Counts(CompShape s) => T("r22comp.card.counts", s.Seats, s.Registered, s.Waiting);

        public static string Coins(long n) => CompetitionLabels.Coins(n);

        /// <summary>
        /// Zero or a negative amount reads as "no prize".
        /// </summary>
        public static string Prize(int amount) => amount <= 0 ? T("r22comp.no_prize") : T("r22comp.card.prize", Coins(amount));

        /// <summary>Text for a competition that kept no stakes.</summary>
        public static string PrizeTextNoStakes(CompetitionDetail c) => PrizeLine.NoStakes(c.Extras);

        /// <summary>
        /// What the card and the registration screen say about money, in one line.
        /// </summary>
        public static string PrizeText(CompetitionDetail c) => !c.Official
            ? ((c.PrizeEnabled ? T("r22comp.card.prize", Coins(c.PrizeShown)) : T("r22comp.no_prize"))
               + PrizeLine.Extras(c.Extras))
            : PrizeLine.Official(c.PrizeEnabled, c.PrizeHostAmount, c.Extras);

        /// <summary>One name for a single champion, both names for a pair.</summary>
        public static string Champions(List<CompPerson> people, string myUserId = null) => people == null || people.Count == 0
            ? null
            : people.Count == 1 ? Name(people[0], myUserId) : T("r1203.champion.pair", Name(people[0], myUserId), Name(people[1], myUserId));

        public static string Fee(int fee) => fee <= 0 ? T("r22comp.free") : Coins(fee);

        /// <summary>"N players", or with teams "two teams of two — 4 players". Never "N teams of 2".</summary>
        public static string TableSize(int size, bool pairs)
        {
            // With pairs the team count is `size / 2` using integer division. A size of 4 gives 2
            // teams and the two-team text. A size of 8 gives 4 teams and the text that shows both
            // 4 and 8.
            if (!pairs) return T("r22comp.n_players", size);
            var teams = size / 2;
            return teams == 2 ? T("r22comp.teams_two_players", size) : T("r22comp.teams_n_players", teams, size);
        }

        /// <summary>"N players", or with teams the number of teams.</summary>
        public static string KnockoutSize(int players, bool pairs)
        {
            if (!pairs) return T("r22comp.n_players", players);
            // A pairs knockout of 16 players gives 8 teams and the "few" wording, while 24 players
            // give 12 teams and the "many" wording. Exactly 2 teams has its own text with no
            // number.
            var teams = players / 2;
            if (teams == 2) return T("r22comp.teams_two");
            return T(teams <= 10 ? "r22comp.teams_few" : "r22comp.teams_many", teams);
        }

        /// <summary>
        /// Places with their own key (for example `r22comp.place_1`) use it; any other place falls
        /// back to the numbered form.
        /// </summary>
        public static string Ordinal(int place) =>
            Has("r22comp.place_" + place) ? T("r22comp.place_" + place) : T("r22comp.place_n", place);

        /// <summary>One player's name. Computers without a name get their own.</summary>
        public static string Name(CompPerson p, string myUserId = null)
        {
            // The order matters. The current user becomes "you" even when they have a name. A
            // computer uses its avatar's name only when it has no name of its own and the avatar
            // has a localisation key.
            if (p == null) return "—";
            if (myUserId != null && p.Is(myUserId)) return T("r22comp.you");
            if (!string.IsNullOrEmpty(p.Name)) return p.Name;
            if (p.IsComputer && p.AvatarId != null && Loc.Has("players." + p.AvatarId)) return T("players." + p.AvatarId);
            return p.IsComputer ? T("r22comp.computer") : "—";
        }

        /// <summary>A seat or a team.</summary>
        public static string Unit(List<CompPerson> people, string myUserId = null)
        {
            // Only the first two people are named; with more than two, the rest are left out.
            if (people == null || people.Count == 0) return "—";
            return people.Count == 1
                ? Name(people[0], myUserId)
                : T("r22comp.team_of", Name(people[0], myUserId), Name(people[1], myUserId));
        }

        public static string Clock(int seconds)
        {
            // Negative times show as 0:00. Minutes are not padded or capped, so 125 gives "2:05"
            // and 3600 gives "60:00".
            if (seconds < 0) seconds = 0;
            return (seconds / 60) + ":" + (seconds % 60).ToString("00");
        }

        /// <summary>The text for a problem key, falling back to the generic one.</summary>
        public static string Problem(string key)
        {
            // A null key and a key found in none of the three key sets both give the generic text.
            if (key == null) return T("r22comp.problem.generic");
            var own = "r22comp.problem." + key;
            if (Loc.Has(own)) return T(own);
            if (Loc.Has("tournaments.problem_" + key)) return T("tournaments.problem_" + key);
            if (Loc.Has("leagues.problem_" + key)) return T("leagues.problem_" + key);
            return T("r22comp.problem.generic");
        }

        /// <summary>The points table as one line: "4 points for first · 3 for second …".</summary>
        public static string PointsLine(int[] byPlace)
        {
            var parts = new StringBuilder();
            // Index `i` is place `i + 1`. For {4, 3}, the two place texts are joined with " · "
            // and put inside the explain sentence. An empty array puts an empty string there.
            for (var i = 0; i < byPlace.Length; i++)
            {
                if (i > 0) parts.Append(" · ");
                parts.Append(T("r22comp.points_place", Ordinal(i + 1), byPlace[i]));
            }
            return T("r22comp.lt.explain", parts.ToString());
        }

        /// <summary>
        /// The one line that says where the player stands, for card, hall and rules alike.
        /// Null when nothing of it is true, so the line is left out rather than left empty.
        /// </summary>
        public static string MyStatus(CompetitionDetail c, string myUserId)
        {
            // A cancelled competition shows no status. `Me.Status` wins over the entry's status,
            // and the checks run from most to least serious.
            if (c.Cancelled) return null;
            var entry = c.EntryOf(myUserId);
            var status = c.Me.Status ?? entry?.Status;

            if (status == EntryStatus.Excluded) return T("r22comp.status.excluded");
            if (status == EntryStatus.Withdrawn) return T("r22comp.status.withdrawn");
            if (status == EntryStatus.NotSeated) return T("r22comp.status.not_seated");

            // Elimination is shown only while the competition is still running; once it is
            // finished this line gives way to the others.
            if (entry?.EliminatedAtStage != null && !c.Finished) return T("r22comp.status.eliminated", entry.EliminatedAtStage.Value);

            if (c.Open && c.MeBase.Joined)
            {
                // A role text is shown only when its number is known. A joined player with no
                // number, or with another role, falls through to null.
                if (c.Me.Role == "waiting" && c.MyWaitingNumber != null) return T("r22comp.reg.role_waiting", c.MyWaitingNumber.Value);
                if (c.Me.Role == "main" && c.Me.Queue != null) return T("r22comp.reg.role_main", c.Me.Queue.Value);
            }
            if (c.Open && !c.MeBase.Joined && !c.MeBase.IsHost) return T("r22comp.reg.not_joined");
            // A host who has not joined gets the host-only text. Anyone else who has not joined
            // gets the invitation text above.
            if (c.Open && c.MeBase.IsHost && !c.MeBase.Joined) return T("r22comp.reg.host_only");
            return null;
        }

        /// <summary>
        /// Any reason not listed here gets the general "cancelled" text.
        /// </summary>
        public static string CancelText(CancelReason r)
        {
            switch (r)
            {
                case CancelReason.Host: return T("r22comp.res.cancel_host");
                case CancelReason.Admin: return T("r22comp.res.cancel_admin");
                case CancelReason.NotEnoughPlayers: return T("r22comp.res.cancel_not_enough");
                case CancelReason.AllComputers: return T("r22comp.res.cancel_all_computers");
                default: return T("r22comp.res.cancelled");
            }
        }

        /// <summary>
        /// Every status not listed, including unknown values, falls to the default branch. There
        /// the countdown is shown only for a positive `secondsToReady`, so the default of -1 gives
        /// the plain pending text.
        /// </summary>
        public static string TableStatus(TableStatus s, int secondsToReady = -1)
        {
            switch (s)
            {
                case Fenverel.Tournaments.TableStatus.Waiting: return T("r22comp.br.status_waiting");
                case Fenverel.Tournaments.TableStatus.Playing: return T("r22comp.br.status_playing");
                case Fenverel.Tournaments.TableStatus.Done: return T("r22comp.br.status_done");
                case Fenverel.Tournaments.TableStatus.Cancelled: return T("r22comp.br.status_cancelled");
                default: return secondsToReady > 0 ? T("r22comp.br.status_starts_in", Clock(secondsToReady)) : T("r22comp.br.status_pending");
            }
        }

        public static string Slot(CompSlot s) => T("r22comp.br.slot", Ordinal(s.Place), s.Table, s.Stage);

        public static string StageName(BracketData b, int stage) =>
            (b != null && b.IsFinal(stage)) ? T("r22comp.br.final") : T("r22comp.br.stage", stage);

        public static string Notice(CompetitionNotice n, string name)
        {
            // An unknown notice kind gives null. A null name or seat name is filled in as an empty
            // string.
            switch (n.Kind)
            {
                case "started": return T("r22comp.notice.started", name ?? "");
                case "nextReady": return T("r22comp.notice.next_ready");
                case "seatComputer": return T(n.Reason == "withdrawn" ? "r22comp.notice.seat_withdrawn" : "r22comp.notice.seat_excluded", n.Name ?? "");
                // Group numbers are joined with an Arabic comma, and an empty group list gives an
                // empty string.
                case "extraRound": var groups = n.Groups.Length == 0 ? "" : string.Join("، ", Array.ConvertAll(n.Groups, g => g.ToString())); return T("r22comp.notice.extra_round", groups);
                case "cancelled": return T("r22comp.notice.cancelled", CancelText(CompWire.Cancel(n.Reason)));
                case "finished": return T("r22comp.notice.finished", name ?? "");
                default: return null;
            }
        }
    }
}
