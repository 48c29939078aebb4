/*
 * Implements ICompetitionsGateway entirely in memory. The constructor seeds tournament and league
 * details into dictionaries keyed by id, either through the AddT and AddL builders, which apply
 * caller lambdas to fresh objects, or through Put, which parses JSON-shaped rows. The public
 * methods read or change those stored objects and hand them to Res after a quarter-second wait
 * through Done or Refuse, so changes last for the fixture's lifetime. The actions on
 * CompetitionDetail objects log to Calls first, then find the competition and apply the same change
 * to its tournament copy and its league copy through Both.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenverel.Tournaments
{
    // Local in-memory stand-in for the competitions gateway, seeded with sample tournaments and leagues.
    public sealed class FixtureCompetitions : ICompetitionsGateway
    {
        /// <summary>
        /// Person picks an entry from each of these by the numeric suffix of a player id, modulo
        /// the array length. The arrays have ten and seven entries, so "p12" gets Names[2] but
        /// Avatars[5].
        /// </summary>
        private static readonly string[] Names = { "خالد", "ريم", "فهد", "نورة", "سلمان", "سارة", "عبدالله", "منيرة", "ماجد", "هيا" };
        private static readonly string[] Avatars = { "khaled", "reem", "fahd", "nora", "salman", "sara", "abdullah" };

        // Every own-player fixture uses the well-known id "me".
        public readonly string MyUserId = "me";

        /// <summary>
        /// Tournament details keyed by card id. Both the AddT builders and Put write here, and a
        /// later write for the same id replaces the earlier one.
        /// </summary>
        private readonly Dictionary<string, TournamentDetail> _tournaments = new();
        /// <summary>
        /// League details keyed by league id. Put also stores league-format rows here, so one
        /// competition can have both a tournament copy and a league copy.
        /// </summary>
        private readonly Dictionary<string, LeagueDetail> _leagues = new();
        /// <summary>
        /// Filled only by Put, for official knockouts. LeaguesNow appends these to the official
        /// board.
        /// </summary>
        private readonly Dictionary<string, League> _officialKnockouts = new();

        // Mutations that reached this fixture, in order.
        public readonly List<string> Calls = new();

        /// <summary>
        /// Order matters here. Each block that indexes a dictionary directly must follow the AddT
        /// or AddL call that created that id. The Put-based rows come after the hand-built ones, so
        /// a reused id would replace the hand-built entry.
        /// </summary>
        public FixtureCompetitions()
        {
            // Captured once, so both scheduled gate fixtures take their start times from the same
            // instant.
            var now = DateTime.Now;

            // A knockout waiting for players: the host screen — start, cancel, edit the title rule.
            AddT("t-host", "بطولة الديوانية", TournamentFormat.Knockout, 8, 1, TournamentStatus.Open,
                me => { me.IsHost = true; me.Joined = true; me.CanCancel = true; me.CanEditMinTitle = true; me.StartBlocker = StartBlocker.Players; },
                c => { c.Code = "K7Q2M9"; c.EntryFee = 500; c.PrizeEnabled = true; c.PrizeSource = PrizeSource.Both; c.PrizeHostAmount = 1000; c.PrizePotMax = 5000; }, "me");

            // A league in progress, my table selected.
            AddT("t-run", "دوري الجمعة", TournamentFormat.League, 7, 6, TournamentStatus.Running,
                me => { me.Joined = true; me.MyTable = new CompetitionTable { Id = "tb1", Stage = 2, Status = TableStatus.Playing, RoomId = "r1", MatchId = "m1" }; },
                c => { c.Code = "FRI7DY"; c.LeagueMatches = 5; c.Stage = 2; }, "me", "p1", "p2", "p3", "p4", "p5");

            // Scheduled, with a minimum title I do not hold — the gate card.
            AddT("t-gate", "كأس الدهاة", TournamentFormat.Knockout, 16, 9, TournamentStatus.Open,
                me => { },
                c => { c.Code = "SLY016"; c.MinTitle = 2; c.ScheduleMode = ScheduleMode.Scheduled; c.StartMode = StartMode.Auto; c.StartAt = CompetitionChecks.DefaultStart(now).AddDays(1); c.Eligibility = new TournamentEligibility { Eligible = false, Reason = "title", MyTitle = 1 }; }, "p1", "p2", "p3", "p4", "p5", "p6", "p7", "p8", "p9");

            // Finished: the past-tournament detail page.
            AddT("t-done", "كأس الأصدقاء", TournamentFormat.Knockout, 4, 4, TournamentStatus.Finished,
                me => me.Joined = true,
                c => { c.Code = "CUP004"; c.PrizeEnabled = true; c.PrizePotMax = 2000; }, "p2", "me", "p3", "p4");
            {
                // AddT added the entries in the order p2, me, p3, p4, so the place loop below puts
                // the winner p2 first.
                var done = _tournaments["t-done"];
                done.WinnerUserId = "p2";
                done.PrizeAwarded = 2000;
                // Places follow insertion order: p2 gets 1, me 2, p3 3 and p4 4.
                for (var i = 0; i < done.Entries.Count; i++) done.Entries[i].Place = i + 1;
            }

            // The running league's standings.
            {
                var run = _tournaments["t-run"];
                for (var i = 0; i < run.Entries.Count; i++)
                {
                    // Across the six entries (me, p1 to p5), totals run 40, 77, 114, 151, 188, 225
                    // and wins run 3, 2, 1, 0, 0, 0.
                    run.Entries[i].Total = 40 + i * 37;
                    run.Entries[i].Wins = Math.Max(0, 3 - i);
                    run.Entries[i].MatchesPlayed = 2;
                }
                // Index 5 is p5, the last of the six players passed to AddT. This line needs all
                // six entries to exist.
                run.Entries[5].EliminatedAtStage = 1;
            }

            // A public open league.
            AddL("l-pub", "دوري الربع", LeagueVisibility.Public, false, 7, 5, TournamentStatus.Open,
                me => { me.Joined = true; me.CanLeave = true; me.CanChooseSeat = true; },
                l => { l.Code = "LG7PUB"; l.SeatMode = SeatMode.Choice; l.PrizeEnabled = true; l.PrizePotMax = 1000; }, "p1", "me", "p2", "p3", "p4");
            // Entries[0] is p1. Giving p1 seat 2 means a SetSeat request from me for seat 2 is
            // refused as taken.
            _leagues["l-pub"].Entries[0].Seat = 2;

            // A league that waits for a title the viewer lacks — the gate.
            AddL("l-gate", "دوري الشيوخ", LeagueVisibility.Public, false, 14, 6, TournamentStatus.Open,
                me => me.CanJoin = false,
                l => { l.Code = "SHEIKH"; l.MinTitle = 4; l.SubscribersOnly = true; l.StartAt = CompetitionChecks.DefaultStart(now).AddHours(5); l.ScheduleMode = ScheduleMode.Scheduled; l.Eligibility = new LeagueEligibility { Eligible = false, Reason = LeagueIneligibility.Title, MyTitle = 1 }; }, "p1", "p2", "p3", "p4", "p5", "p6");

            // A running league at its second stage, my table live.
            AddL("l-run", "دوري الحي", LeagueVisibility.Public, false, 6, 6, TournamentStatus.Running,
                me => { me.Joined = true; me.MyTable = new CompetitionTable { Stage = 2, Status = TableStatus.Playing, RoomId = "r2", MatchId = "m2" }; },
                l => { l.Code = "HAY006"; l.Stage = 2; l.LeagueMatches = 5; }, "p1", "me", "p2", "p3", "p4", "p5");
            {
                var r = _leagues["l-run"];
                // Every field this loop sets except Seat is overwritten by the next loop, so only
                // the seats 1 to 6 survive from it.
                for (var i = 0; i < r.Entries.Count; i++) { r.Entries[i].Points = 10 - i * 2; r.Entries[i].Wins = Math.Max(0, 2 - i); r.Entries[i].Played = 2; r.Entries[i].Seat = i + 1; }
                // Indexed by entry order: p1 gets 5, me 3, p2 2, p3 1, and p4 and p5 get 0. This
                // matches PlacePoints 5, 3, 2, 1 for places 1 to 4 and nothing after.
                var got = new[] { 5, 3, 2, 1, 0, 0 };
                for (var i = 0; i < r.Entries.Count; i++)
                {
                    r.Entries[i].Points = got[i]; r.Entries[i].Wins = i == 0 ? 1 : 0; r.Entries[i].Played = 1; r.Entries[i].Total = 40 + i * 25;
                    r.Entries[i].Stages.Add(new StageResult { Stage = 1, Place = i + 1, Points = got[i], Total = 40 + i * 25 });
                }
                r.MatchesDone = 1;
                // The tie-break keys are applied in the listed order: points first, then wins,
                // then total.
                r.Scoring = new CompetitionScoring { PlacePoints = new[] { 5, 3, 2, 1 }, TieBreak = new[] { "points", "wins", "total" } };
                // Table tb-a seats p1, me and p2 with three spectators. tb-b seats p3, p4 and p5
                // with five spectators.
                r.Tables.Add(LiveTable("tb-a", 2, 1, 3, "p1", "me", "p2"));
                r.Tables.Add(LiveTable("tb-b", 2, 2, 5, "p3", "p4", "p5"));
            }

            // A knockout at its second stage, my table live.
            AddT("t-ko", "كأس الجمعة", TournamentFormat.Knockout, 8, 8, TournamentStatus.Running,
                me => me.Joined = true,
                c => { c.Code = "KO8FRI"; c.Stage = 2; }, "p1", "me", "p2", "p3", "p4", "p5", "p6", "p7");
            {
                var ko = _tournaments["t-ko"];
                // By entry order the stage-one places are p1 1, me 2, p2 1, p3 3, p4 2, p5 4, p6
                // 3, p7 4. Places above 2 are eliminated, which leaves p1, me, p2 and p4. That is
                // half the field, consistent with AdvanceHalf.
                var places = new[] { 1, 2, 1, 3, 2, 4, 3, 4 };
                for (var i = 0; i < ko.Entries.Count; i++)
                {
                    ko.Entries[i].Total = 30 + i * 20;
                    // Only a stage-one first place counts as a win.
                    ko.Entries[i].Wins = places[i] == 1 ? 1 : 0;
                    ko.Entries[i].MatchesPlayed = 1;
                    ko.Entries[i].Stages.Add(new StageResult { Stage = 1, Place = places[i], Total = 30 + i * 20 });
                    if (places[i] > 2) ko.Entries[i].EliminatedAtStage = 1;
                }
                ko.Scoring = new CompetitionScoring { TieBreak = new[] { "place", "total" }, AdvanceHalf = true };
                ko.Tables.Add(LiveTable("tk-a", 2, 1, 1, "p1", "me", "p2", "p3"));
                ko.Tables.Add(LiveTable("tk-b", 2, 2, 0, "p4", "p5", "p6", "p7"));
            }

            // A private league between matches, the next one shortly.
            AddL("l-mid", "دوري الربع", LeagueVisibility.Private, false, 7, 7, TournamentStatus.Running,
                me => { me.Joined = true; me.MyTable = new CompetitionTable { Stage = 2, Status = TableStatus.Pending }; },
                l => { l.Code = "FRND02"; l.Stage = 2; l.LeagueMatches = 2; l.RoundsPerMatch = 5; }, "p1", "me", "p2", "p3", "p4", "p5", "p6");
            {
                var l = _leagues["l-mid"];
                l.MatchesDone = 1;
                // The time is taken from UtcNow when the fixture is built, so the 15-second
                // countdown starts at construction, not when a screen opens.
                l.NextMatchAtUtc = System.DateTime.UtcNow.AddSeconds(15);
                // Only the entry with 5 points gets a win, which is me at index 1.
                var got = new[] { 3, 5, 2, 0, 1, 0, 0 };
                for (var i = 0; i < l.Entries.Count; i++)
                {
                    l.Entries[i].Points = got[i]; l.Entries[i].Wins = got[i] == 5 ? 1 : 0; l.Entries[i].Played = 1;
                    l.Entries[i].Total = 40 + i * 25;
                }
            }

            // A finished league with its full final ladder.
            AddL("l-end", "دوري الربع", LeagueVisibility.Private, false, 7, 7, TournamentStatus.Finished,
                me => me.Joined = true,
                l => { l.Code = "FRND02"; l.Stage = 2; l.LeagueMatches = 2; l.RoundsPerMatch = 5; }, "p1", "me", "p2", "p3", "p4", "p5", "p6");
            {
                var l = _leagues["l-end"];
                l.MatchesDone = 2;
                var got = new[] { 8, 6, 4, 2, 3, 1, 0 };
                // The ranks follow points, not entry order. p3 at index 3 has 2 points and ranks
                // 5th. p4 at index 4 has 3 points and ranks 4th.
                var rank = new[] { 1, 2, 3, 5, 4, 6, 7 };
                for (var i = 0; i < l.Entries.Count; i++)
                {
                    l.Entries[i].Points = got[i]; l.Entries[i].Wins = i == 0 || i == 1 ? 1 : 0; l.Entries[i].Played = 2; l.Entries[i].Total = 80 + i * 30; l.Entries[i].Place = rank[i];
                }
                l.WinnerUserId = "p1";
            }

            // A host's private league waiting for players: assigned seats, the host's board.
            AddL("l-host", "دوري العائلة", LeagueVisibility.Private, false, 7, 3, TournamentStatus.Open,
                me => { me.IsHost = true; me.Joined = true; me.CanCancel = true; me.CanAssignSeats = true; me.StartBlocker = StartBlocker.Players; },
                l => { l.Code = "FAM777"; l.SeatMode = SeatMode.Assigned; }, "me", "p1", "p2");

            // These rows go through Put, so each one can land in _tournaments and also, by its
            // format, in _leagues or _officialKnockouts.
            PutDetails();
            foreach (var row in FixtureOfficial.All()) Put(row);

            // The open official league, without a host.
            AddL("l-off", "منافسة الموسم الأوّل", LeagueVisibility.Public, true, 28, 19, TournamentStatus.Open,
                me => me.CanJoin = true,
                l => { l.Code = "OFF001"; l.PrizeEnabled = true; l.PrizePotMax = 10000; l.StartMode = StartMode.Auto; l.Eligibility = new LeagueEligibility { Eligible = true }; l.MinTitle = 1; }, "p1", "p2", "p3");
        }

        /// <summary>
        /// The room and match ids are derived from the table id, so "tb-a" gets "room-tb-a" and
        /// "match-tb-a". The watch panel is always open with a cap of 5.
        /// </summary>
        private static CompetitionLiveTable LiveTable(string id, int stage, int no, int watchers, params string[] players)
        {
            var t = new CompetitionLiveTable
            { Id = id, Stage = stage, TableNo = no, Status = TableStatus.Playing, RoomId = "room-" + id, MatchId = "match-" + id,
                Watch = new TableWatch { Open = true, Spectators = watchers, Max = 5 } };
            foreach (var p in players) { var q = Person(p); t.Players.Add(new CompPerson { UserId = q.UserId, Name = q.Name, AvatarId = q.AvatarId }); }
            return t;
        }

        /// <summary>
        /// Any id except "me" takes its number from everything after the first character, so "p3"
        /// gives 3. A one-character id or a non-numeric suffix falls back to 0.
        /// </summary>
        private static TournamentPerson Person(string id)
        {
            if (id == "me") return new TournamentPerson { UserId = "me", Name = "أنت", AvatarId = "abdullah" };
            var n = id.Length > 1 && int.TryParse(id.Substring(1), out var v) ? v : 0;
            return new TournamentPerson { UserId = id, Name = Names[n % Names.Length], AvatarId = Avatars[n % Avatars.Length] };
        }

        /// <summary>
        /// The card lambda runs before the join and leave flags are derived, so an Eligibility it
        /// sets can block CanJoin. The joined count is taken as given and is not checked against
        /// the number of players. The first player becomes host, or p1 when no players are passed.
        /// </summary>
        private void AddT(string id, string name, TournamentFormat format, int capacity, int joined,
            TournamentStatus status, Action<CompetitionMe> me, Action<TournamentCard> card, params string[] players)
        {
            var c = new TournamentCard { Id = id, Name = name, Format = format, Capacity = capacity, Joined = joined, Status = status, RoundsPerMatch = 5, LeagueMatches = 3, TurnSeconds = 45, Host = Person(players.Length != 0 ? players[0] : "p1") };
            card(c);
            var d = new TournamentDetail { Card = c };
            me(d.Me);
            // CanJoin is only ever turned on here, never off. With t-gate (not joined, open, 9 of
            // 16 seats) the Eligibility set by its card lambda keeps CanJoin false.
            if (!d.Me.Joined && status == TournamentStatus.Open && joined < capacity && c.Eligibility == null) d.Me.CanJoin = true;
            // A joined host gets no CanLeave, which is why t-host offers cancel instead.
            if (d.Me.Joined && !d.Me.IsHost && status == TournamentStatus.Open) d.Me.CanLeave = true;
            foreach (var p in players) d.Entries.Add(new TournamentEntry { Person = Person(p) });
            _tournaments[id] = d;
        }

        private void AddL(string id, string name, LeagueVisibility visibility, bool official, int capacity, int joined,
            TournamentStatus status, Action<CompetitionMe> me, Action<League> league, params string[] players)
        {
            // Unlike AddT, this builder derives no join or leave flags, so those come only from
            // the me lambda. Official leagues have a null Host.
            var l = new League { Id = id, Name = name, Visibility = visibility, Official = official, Capacity = capacity, Joined = joined, Status = status, Host = official ? null : Person(players.Length != 0 ? players[0] : "p1") };
            league(l);
            var d = new LeagueDetail { League = l };
            me(d.Me);
            foreach (var p in players) d.Entries.Add(new LeagueEntry { Person = Person(p) });
            _leagues[id] = d;
        }

        /// <summary>
        /// The indexer throws KeyNotFoundException for an unknown id, whereas League refuses with a
        /// key.
        /// </summary>
        public LeagueDetail LeagueNow(string id) => _leagues[id];

        public TournamentDetail TournamentNow(string id) => _tournaments[id];

        // Every answer arrives after a short delay, like a server round trip.
        private static async Awaitable<Res<T>> Done<T>(T value)
        {
            // Awaitable.WaitForSecondsAsync is Unity's frame-driven wait, so this delay runs only
            // while the player loop is ticking.
            await Awaitable.WaitForSecondsAsync(0.25f);
            return new Res<T>(value);
        }

        /// <summary>
        /// Same delay as Done, but the Res is built from the error key instead of a value.
        /// </summary>
        private static async Awaitable<Res<T>> Refuse<T>(string key)
        {
            await Awaitable.WaitForSecondsAsync(0.25f);
            return new Res<T>(key);
        }

        public Awaitable<Res<List<TournamentCard>>> List(TournamentScope scope)
        {
            var r = new List<TournamentCard>();
            foreach (var d in _tournaments.Values)
                if (scope == TournamentScope.Mine ? d.Me.IsHost
                    : scope == TournamentScope.Open ? d.Card.Status == TournamentStatus.Open && !d.Me.IsHost
                    : d.Me.Joined && !d.Me.IsHost) r.Add(d.Card);
            return Done(r);
        }

        public Awaitable<Res<TournamentDetail>> Detail(string id) =>
            _tournaments.TryGetValue(id, out var d) ? Done(d) : Refuse<TournamentDetail>("TOURNAMENT_NOT_FOUND");

        public Awaitable<Res<TournamentDetail>> ByCode(string code)
        {
            // If two tournaments share a code, the first one found in the dictionary wins.
            foreach (var d in _tournaments.Values) if (d.Card.Code == code) return Done(d);
            return Refuse<TournamentDetail>("TOURNAMENT_NOT_FOUND");
        }

        public Awaitable<Res<TournamentDetail>> Create(TournamentDraft draft)
        {
            // The id suffix is the count before insertion. AddT runs the card lambda before
            // storing, so the code sees the same count: with 20 tournaments this gives "t-new20"
            // and "NEW020". Trim throws if the draft name is null.
            var id = "t-new" + _tournaments.Count;
            AddT(id, draft.Name.Trim(), draft.Format, draft.Capacity, 1, TournamentStatus.Open,
                me => { me.IsHost = true; me.Joined = true; me.CanCancel = true; me.CanEditMinTitle = true; me.StartBlocker = StartBlocker.Players; },
                c =>
                {
                    c.Code = "NEW" + _tournaments.Count.ToString("000");
                    c.EntryFee = draft.EntryFee; c.PrizeEnabled = draft.PrizeEnabled; c.PrizeSource = draft.PrizeSource;
                    // The pot is the host amount plus the fee from every seat, for example 1000 +
                    // 500 × 8 = 5000.
                    c.PrizeHostAmount = draft.PrizeHostAmount; c.PrizePotMax = draft.PrizeHostAmount + draft.EntryFee * draft.Capacity;
                    c.ScheduleMode = draft.ScheduleMode; c.StartAt = draft.StartAt; c.StartMode = draft.StartMode;
                    c.RoundsPerMatch = draft.RoundsPerMatch; c.LeagueMatches = draft.LeagueMatches; c.TurnSeconds = draft.TurnSeconds; c.MinTitle = draft.MinTitle;
                }, "me");
            return Done(_tournaments[id]);
        }

        /// <summary>
        /// This checks only that the tournament exists and that Eligibility is not false. Capacity
        /// and the CanJoin flag are not consulted.
        /// </summary>
        public Awaitable<Res<TournamentDetail>> Join(string id)
        {
            if (!_tournaments.TryGetValue(id, out var d)) return Refuse<TournamentDetail>("TOURNAMENT_NOT_FOUND");
            if (d.Card.Eligibility != null && !d.Card.Eligibility.Eligible) return Refuse<TournamentDetail>("TITLE_TOO_LOW");
            // The card's Joined count and the entries list grow together.
            d.Me.Joined = true; d.Me.CanJoin = false; d.Me.CanLeave = true; d.Card.Joined++;
            d.Entries.Add(new TournamentEntry { Person = Person("me") });
            return Done(d);
        }

        public Awaitable<Res<bool>> Leave(string id)
        {
            if (_tournaments.TryGetValue(id, out var d) && d.Me.Joined)
            {
                d.Me.Joined = false; d.Me.CanLeave = false; d.Me.CanJoin = true; d.Card.Joined--;
                // Every "me" entry is removed, not just one.
                d.Entries.RemoveAll(e => e.Person.UserId == "me");
            }
            return Done(true);
        }

        /// <summary>
        /// Always refuses with the same key, whatever the id.
        /// </summary>
        public Awaitable<Res<TournamentDetail>> Start(string id) => Refuse<TournamentDetail>("TOURNAMENT_NOT_ENOUGH_PLAYERS");

        public Awaitable<Res<TournamentDetail>> Cancel(string id)
        {
            if (!_tournaments.TryGetValue(id, out var d)) return Refuse<TournamentDetail>("TOURNAMENT_NOT_FOUND");
            // Only the status and the host flags change. The entries and the join flags stay as
            // they were.
            d.Card.Status = TournamentStatus.Cancelled; d.Me.CanCancel = false; d.Me.CanEditMinTitle = false;
            return Done(d);
        }

        public Awaitable<Res<TournamentDetail>> SetMinTitle(string id, int minTitle)
        {
            if (!_tournaments.TryGetValue(id, out var d)) return Refuse<TournamentDetail>("TOURNAMENT_NOT_FOUND");
            d.Card.MinTitle = minTitle;
            return Done(d);
        }

        /// <summary>
        /// Only friend "f3" is refused, which is the third friend returned by Friends.
        /// </summary>
        public Awaitable<Res<bool>> Invite(string id, string friendId) =>
            friendId == "f3" ? Refuse<bool>("TOURNAMENT_FRIEND_TITLE_TOO_LOW") : Done(true);

        /// <summary>
        /// The same two entries come back for any userId.
        /// </summary>
        public Awaitable<Res<List<WonTournament>>> Won(string userId) => Done(new List<WonTournament>
        {
            new() { Id = "w1", Name = "كأس الأصدقاء", Format = TournamentFormat.Knockout, Prize = 2000, Players = 8 },
            new() { Id = "w2", Name = "دوري الجمعة", Format = TournamentFormat.League, Prize = 0, Players = 6 },
        });

        public Awaitable<Res<List<League>>> Leagues(LeagueScope scope) => Done(LeaguesNow(scope));

        // The board right now: official leagues plus official knockouts; public and private by visibility.
        public List<League> LeaguesNow(LeagueScope scope)
        {
            // This is the synchronous form behind Leagues, used directly by callers that need the
            // board without waiting.
            var r = new List<League>();
            foreach (var d in _leagues.Values)
            {
                var l = d.League;
                // Official leagues appear only under Official, whatever their visibility. The
                // others split by visibility into Private and the remaining public scope.
                if (scope == LeagueScope.Official ? l.Official
                    : scope == LeagueScope.Private ? !l.Official && l.Visibility == LeagueVisibility.Private
                    : !l.Official && l.Visibility == LeagueVisibility.Public) r.Add(l);
            }
            // Official knockouts parsed by Put follow the leagues in the list.
            if (scope == LeagueScope.Official) r.AddRange(_officialKnockouts.Values);
            return r;
        }

        public Awaitable<Res<LeagueDetail>> League(string id) =>
            _leagues.TryGetValue(id, out var d) ? Done(d) : Refuse<LeagueDetail>("TOURNAMENT_NOT_FOUND");

        /// <summary>
        /// League codes are searched first. "FRND02" is shared by l-mid and l-end, so the first one
        /// found is returned. A tournament match returns a minimal League with only Id, Name and
        /// IsLeague set, so "KO8FRI" gives IsLeague false.
        /// </summary>
        public Awaitable<Res<League>> LeagueByCode(string code)
        {
            foreach (var d in _leagues.Values) if (d.League.Code == code) return Done(d.League);
            foreach (var d in _tournaments.Values) if (d.Card.Code == code) return Done(new League { Id = d.Card.Id, Name = d.Card.Name, IsLeague = d.Card.Format == TournamentFormat.League });
            return Refuse<League>("TOURNAMENT_NOT_FOUND");
        }

        public Awaitable<Res<LeagueDetail>> CreateLeague(LeagueDraft draft)
        {
            // This follows the same count rule as Create: 12 leagues give "l-new12" and "LNEW12".
            var id = "l-new" + _leagues.Count;
            AddL(id, draft.Name.Trim(), draft.Visibility, false, draft.Capacity, 1, TournamentStatus.Open,
                me => { me.IsHost = true; me.Joined = true; me.CanCancel = true; me.CanEditMinTitle = true; me.CanAssignSeats = draft.SeatMode == SeatMode.Assigned; me.CanChooseSeat = draft.SeatMode == SeatMode.Choice; me.StartBlocker = StartBlocker.Players; },
                l =>
                {
                    l.Code = "LNEW" + _leagues.Count.ToString("00"); l.LeagueMatches = draft.Matches; l.RoundsPerMatch = draft.RoundsPerMatch; l.TurnSeconds = draft.TurnSeconds;
                    // Unlike Create, the pot maximum here is just the host amount, with no entry
                    // fees added.
                    l.EntryFee = draft.EntryFee; l.PrizeEnabled = draft.PrizeEnabled; l.PrizeSource = draft.PrizeSource; l.PrizePotMax = draft.PrizeHostAmount;
                    l.ScheduleMode = draft.ScheduleMode; l.StartAt = draft.StartAt; l.StartMode = draft.StartMode; l.MinTitle = draft.MinTitle; l.SubscribersOnly = draft.SubscribersOnly; l.SeatMode = draft.SeatMode;
                }, "me");
            return Done(_leagues[id]);
        }

        /// <summary>
        /// Like Join, only existence and Eligibility are checked. l-gate is refused through its
        /// false Eligibility, not through its CanJoin flag.
        /// </summary>
        public Awaitable<Res<LeagueDetail>> JoinLeague(string id)
        {
            if (!_leagues.TryGetValue(id, out var d)) return Refuse<LeagueDetail>("TOURNAMENT_NOT_FOUND");
            if (d.League.Eligibility != null && !d.League.Eligibility.Eligible) return Refuse<LeagueDetail>("TITLE_TOO_LOW");
            d.Me.Joined = true; d.Me.CanJoin = false; d.Me.CanLeave = true; d.League.Joined++;
            d.Entries.Add(new LeagueEntry { Person = Person("me") });
            return Done(d);
        }

        /// <summary>
        /// Always refuses, like Start.
        /// </summary>
        public Awaitable<Res<LeagueDetail>> StartLeague(string id) => Refuse<LeagueDetail>("TOURNAMENT_NOT_ENOUGH_PLAYERS");

        public Awaitable<Res<LeagueDetail>> CancelLeague(string id)
        {
            if (!_leagues.TryGetValue(id, out var d)) return Refuse<LeagueDetail>("TOURNAMENT_NOT_FOUND");
            d.League.Status = TournamentStatus.Cancelled; d.Me.CanCancel = false;
            return Done(d);
        }

        public Awaitable<Res<LeagueDetail>> SetLeagueMinTitle(string id, int minTitle)
        {
            if (!_leagues.TryGetValue(id, out var d)) return Refuse<LeagueDetail>("TOURNAMENT_NOT_FOUND");
            d.League.MinTitle = minTitle;
            return Done(d);
        }

        // A null seat clears it; a seat held by someone else refuses.
        public Awaitable<Res<LeagueDetail>> SetSeat(string id, int? seat, string userId)
        {
            // A null userId means me, both for the holder check and for choosing the row. An
            // unknown user finds no entry, so nothing changes and the detail is still returned. In
            // l-pub, my request for seat 2 is refused because p1 holds it, while p1 asking for
            // seat 2 again passes.
            if (!_leagues.TryGetValue(id, out var d)) return Refuse<LeagueDetail>("TOURNAMENT_NOT_FOUND");
            if (seat != null)
            {
                var holder = d.SeatHolder(seat.Value);
                if (holder != null && holder != (userId ?? MyUserId)) return Refuse<LeagueDetail>("LEAGUE_SEAT_TAKEN");
            }
            var entry = d.EntryOf(userId ?? MyUserId);
            if (entry != null) entry.Seat = seat;
            return Done(d);
        }

        public Awaitable<Res<SeasonBoard>> Season(string seasonId = null)
        {
            // The seasonId argument is not read. The dates are rebuilt from the current time on
            // each call.
            var r = new SeasonBoard { Season = new LeagueSeason { Id = "s1", Name = "موسم الخريف", StartsAt = DateTime.Now.AddDays(-20), EndsAt = DateTime.Now.AddDays(40), QualifyTop = 8, State = SeasonState.Active, Leagues = 2 } };
            // Rows p0 to p9 have points from 60 down to 15 in steps of 5. Wins use integer
            // division, so they run 8, 8, 7, 7 and so on down to 4. The first 8 rows are
            // qualified, matching QualifyTop.
            for (var i = 0; i < 10; i++) r.Rows.Add(new SeasonRow { Rank = i + 1, UserId = "p" + i, Name = Names[i % Names.Length], Points = 60 - i * 5, Wins = 8 - i / 2, Leagues = 3, Qualified = i < 8 });
            // My row is returned apart from the top ten, with rank 23.
            r.Me = new SeasonRow { Rank = 23, UserId = "me", Name = "أنت", Points = 12, Wins = 1, Leagues = 1 };
            return Done(r);
        }

        public Awaitable<Res<List<InviteFriend>>> Friends() => Done(new List<InviteFriend>
        {
            new() { UserId = "f1", Name = "ريم", AvatarId = "reem", Presence = 0 },
            new() { UserId = "f2", Name = "فهد", AvatarId = "fahd", Presence = 2 },
            new() { UserId = "f3", Name = "نورة", AvatarId = "nora", Presence = 3 },
        });

        // One server emission, stored as a tournament and, where it is one, as an official knockout or a league.
        public void Put(Dictionary<string, object> json)
        {
            // A row that FromJson rejects is skipped entirely. Otherwise it is stored under its
            // card id, replacing any earlier entry.
            var detail = TournamentDetail.FromJson(json);
            if (detail == null) return;
            _tournaments[detail.Card.Id] = detail;
            // An official knockout is also parsed as a League so the official board can list it
            // next to leagues.
            if (detail.Card.Official && detail.Card.Format == TournamentFormat.Knockout)
            {
                var ko = Fenverel.Tournaments.League.FromJson(json);
                if (ko != null) _officialKnockouts[ko.Id] = ko;
            }
            // A league-format row gets a second, separately parsed LeagueDetail. The two copies
            // are why the actions below go through Both.
            if (detail.Card.Format == TournamentFormat.League)
            {
                var l = LeagueDetail.FromJson(json);
                if (l != null) _leagues[l.League.Id] = l;
            }
        }

        private void PutDetails()
        {
            // Joinable open leagues.
            Put(FixtureCompSnapshots.LeagueOpen(true));
            {
                // The row's "id" is replaced before Put parses it.
                var guest = FixtureCompSnapshots.LeagueOpen(false);
                guest["id"] = "r22-l-guest"; // its own copy under a separate id.
                Put(guest);
            }
            Put(FixtureCompSnapshots.LeagueHost());
            Put(FixtureCompSnapshots.LeagueRunning());
            Put(FixtureCompSnapshots.LeagueTie());
            Put(FixtureCompSnapshots.LeagueDone());
            Put(FixtureCompSnapshots.LeagueCancelled());
            Put(FixtureCompSnapshots.KnockoutPairs(false));
            Put(FixtureCompSnapshots.KnockoutPairs(true));

            Put(FixtureCompSnapshots.KnockoutRunning(false, false));
            Put(FixtureCompSnapshots.KnockoutRunning(true, false));
            Put(FixtureCompSnapshots.KnockoutRunning(false, true));
            Put(FixtureCompSnapshots.KnockoutDone());
        }

        /// <summary>
        /// The tournament copy is preferred, so the permission checks in the actions read that
        /// copy's flags.
        /// </summary>
        private CompetitionDetail DetailOf(string id)
        {
            if (_tournaments.TryGetValue(id, out var t) && t.Competition != null) return t.Competition;
            if (_leagues.TryGetValue(id, out var l) && l.Competition != null) return l.Competition;
            return null;
        }

        // Applies the same change to the tournament and the league copy of a competition.
        private void Both(string id, Action<CompetitionDetail> change)
        {
            // The change is applied to each copy that exists, so a competition stored in only one
            // dictionary changes once.
            if (_tournaments.TryGetValue(id, out var t) && t.Competition != null) change(t.Competition);
            if (_leagues.TryGetValue(id, out var l) && l.Competition != null) change(l.Competition);
        }

        public Awaitable<Res<bool>> Present(string id)
        {
            // The call is logged before any check, so refused calls are recorded too.
            Calls.Add("present:" + id);
            var r = DetailOf(id);
            // Joining is read from MeBase, while the presence flag is written on Me.
            if (r == null || !r.MeBase.Joined) return Refuse<bool>("TOURNAMENT_NOT_JOINED");
            Both(id, x => x.Me.Present = true);
            return Done(true);
        }

        public Awaitable<Res<bool>> Withdraw(string id)
        {
            Calls.Add("withdraw:" + id);
            var r = DetailOf(id);
            // Withdrawing sets my status on both the Me block and my own entry row, and turns
            // watching on.
            if (r == null || !r.Me.CanWithdraw) return Refuse<bool>("TOURNAMENT_NOT_PLAYING");
            Both(id, x =>
            {
                x.Me.CanWithdraw = false;
                x.Me.Status = EntryStatus.Withdrawn;
                x.Me.CanWatch = true;
                var e = x.EntryOf(MyUserId);
                if (e != null) e.Status = EntryStatus.Withdrawn;
            });
            return Done(true);
        }

        // `userId` = the row being edited, null = my own; a fallback request changes nothing locally.
        public Awaitable<Res<bool>> SetPartner(string id, string userId, string partnerUserId, bool fallback)
        {
            // A null id is logged as "-", and the bool is logged as "True" or "False", for example
            // "partner:X:-:p4:False".
            Calls.Add("partner:" + id + ":" + (userId ?? "-") + ":" + (partnerUserId ?? "-") + ":" + fallback);
            var r = DetailOf(id);
            // The pairs check comes before the host check, so a non-pairs competition always gives
            // TOURNAMENT_NOT_PAIRS.
            if (r == null || !r.Shape.Pairs) return Refuse<bool>("TOURNAMENT_NOT_PAIRS");
            if (!r.Me.CanSetPartner) return Refuse<bool>("TOURNAMENT_HOST_ONLY");
            // A fallback request passes both checks and is logged, but returns before any local
            // change.
            if (fallback) return Done(true);
            Both(id, x =>
            {
                var e = x.EntryOf(userId ?? MyUserId);
                if (e == null) return;
                var old = e.PartnerUserId;
                e.PartnerUserId = partnerUserId;
                if (userId != null) // a host edit can reassign two other rows at once
                {
                    var other = x.EntryOf(partnerUserId);
                    if (other != null) other.PartnerUserId = e.Person.UserId;
                    var prior = x.EntryOf(old);
                    if (partnerUserId == null && prior != null && prior.PartnerUserId == e.Person.UserId)
                        prior.PartnerUserId = null;
                }
            });
            return Done(true);
        }

        // `amount` = the chosen prize; null = keep the full amount.
        public Awaitable<Res<bool>> DecidePrize(string id, int? amount)
        {
            // A null amount is logged as "keep".
            Calls.Add("prize:" + id + ":" + (amount.HasValue ? amount.Value.ToString() : "keep"));
            var r = DetailOf(id);
            if (r == null || !r.Me.CanDecidePrize) return Refuse<bool>("TOURNAMENT_HOST_ONLY");
            Both(id, x =>
            {
                if (x.Preview == null) return;
                // Final is the chosen amount, or Full when null, and Back is what remains. With
                // Full 2000 and amount 1500, Back is 500. Keeping the full amount gives Back 0 and
                // leaves PrizeChosen null.
                x.Preview.Prize.Final = amount ?? x.Preview.Prize.Full;
                x.Preview.Prize.Back = x.Preview.Prize.Full - x.Preview.Prize.Final;
                x.Shape.PrizeChosen = amount;
            });
            return Done(true);
        }

        // A public competition refuses with its own reason.
        public Awaitable<Res<bool>> InviteSpectator(string id, string userId)
        {
            Calls.Add("spectator:" + id + ":" + userId);
            var r = DetailOf(id);
            // A missing competition and a private one both give TOURNAMENT_HOST_ONLY. A successful
            // invite changes nothing beyond the Calls log.
            if (r == null || !r.Me.CanInviteSpectators) return Refuse<bool>(r != null && r.IsPublic ? "TOURNAMENT_PUBLIC" : "TOURNAMENT_HOST_ONLY");
            return Done(true);
        }
    }
}
