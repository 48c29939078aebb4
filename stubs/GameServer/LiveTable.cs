// Stands in for the game's server: the live table on /game (joinMatch, view, move and its ack, resume, matchElsewhere,
// matchEnded), the room start, GET /game/active, POST /game/matches/{id}/leave and GET /rooms/live. Matches run on the
// project's own Domain: FenverelRules with FenverelBot, BintRules with BintBot, for empty, left and timed-out seats.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Fenverel.Domain;
using Fenverel.Domain.Bint;
using Fenverel.Domain.Pairs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using DomainJson = Fenverel.Domain.Json;
using DomainObject = Fenverel.Domain.JsonObject;
using JsonObject = System.Text.Json.Nodes.JsonObject;

namespace Fenverel.GameServer
{
    /// <summary>One running match: the canonical state and who holds each seat.</summary>
    public sealed class Table
    {
        public string Id, RoomId;
        public bool Bint, Pairs, Over;
        public int N, TurnSeconds;
        public BotLevel Level;
        public FenverelState F;
        public BintState B;
        /// <summary>Per seat: the user, null for a bot.</summary>
        public string[] Users, BotKeys;
        /// <summary>Auto: the server plays the seat (its clock ran out); Left: the player gave the seat up.</summary>
        public bool[] Auto, Left;
        /// <summary>The /game socket that holds each seat (the last device to join it).</summary>
        public string[] Holder;
        public FenverelBot[] FBots;
        public GameRandom[] BRng;
        public long ChangedAt, PhaseAt;
        public bool KashoAsked;
        public readonly HashSet<int> Continued = new HashSet<int>();
        public long Fee;
        /// <summary>A competition's table: its block of the view (tournamentId, rounds, extraRounds, goal); null elsewhere.</summary>
        public Func<Table, JsonObject> Competition;
        /// <summary>Competition tables: how long a seat the server plays waits for its person before the seat is lost.</summary>
        public int ReturnSeconds;
        public long?[] ReturnBy;
        public bool[] Lost;
        /// <summary>Each Fenverel round played, as a client reports it (MatchReport.RoundBody), for the player's stats.</summary>
        public readonly List<JsonObject> Rounds = new List<JsonObject>();

        public int Seated(string userId)
        {
            for (int s = 0; s < N; s++) if (Users[s] == userId && !Left[s]) return s;
            return -1;
        }

        public int Round => Bint ? B.Round : F.Round;

        /// <summary>Whether a member who joins the room at this seat sits from the next round: a bot's seat at a room's
        /// Fenverel match with rounds still to come.</summary>
        public bool JoinsNextRound(int seat) => Competition == null && !Bint && F.Round < F.Config.Rounds && seat >= 0 && Users[seat] == null;
    }

    public sealed class LiveTables : IArea
    {
        const int RoundOverMaxMs = 20000, KashoBotsMs = 1500;

        readonly Dictionary<string, Table> _byId = new Dictionary<string, Table>();
        /// <summary>Per user: the last match they sat at that has ended.</summary>
        readonly Dictionary<string, (Table table, int seat)> _ended = new Dictionary<string, (Table, int)>();
        readonly Auth _auth;
        readonly Users _users;
        readonly Wallet _wallet;
        Matches _matches;
        Rooms _rooms;
        SocketIoServer _io;
        Timer _ticker;
        ServerOptions _options;
        int BotMs => _options.BotMoveMs;
        int RoundOverMinMs => _options.RoundContinueMs;
        int KashoMs => _options.KashoWindowMs;

        public LiveTables(Auth auth, Users users, Wallet wallet)
        {
            _auth = auth;
            _users = users;
            _wallet = wallet;
        }

        long Now => _rooms.NowMs;

        static object Ok(object data) => new { success = true, data };
        static object No(string key, string message = null) => new { success = false, key, message };

        // ------------------------------------------------------------------ start and end

        /// <summary>Starts the room's next match: members at their seats, the host's computers and bots elsewhere.</summary>
        public Table Start(Room r, int rounds, BotLevel level)
        {
            var t = new Table
            {
                Id = "m_" + Http.NewId(), RoomId = r.Id, Bint = r.Game == "bint", Pairs = r.Mode == "pairs", N = r.Seats,
                TurnSeconds = r.TurnSeconds, Level = level, Users = new string[r.Seats], BotKeys = new string[r.Seats],
                Auto = new bool[r.Seats], Left = new bool[r.Seats], Holder = new string[r.Seats], Fee = r.Fee,
                ReturnBy = new long?[r.Seats], Lost = new bool[r.Seats],
            };
            foreach (var m in r.Members) t.Users[m.Seat] = m.UserId;
            for (int s = 0; s < t.N; s++) if (t.Users[s] == null) t.BotKeys[s] = _rooms.BotKey(r, s);
            long seed = BitConverter.ToInt64(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8));
            if (t.Bint)
            {
                var options = r.BintRules == null ? new BintOptions() : BintOptions.FromJson(DomainJson.Decode(r.BintRules.ToJsonString()));
                t.B = BintRules.NewGame(new BintConfig(t.N, options), seed);
                t.TurnSeconds = t.B.Config.PlaySeconds;
                t.BRng = Enumerable.Range(0, t.N).Select(s => GameRandom.Seeded(seed + s + 1)).ToArray();
            }
            else
            {
                var config = new GameSetup(level, rounds, t.N, r.Name, r.Id, r.Fee, r.TurnSeconds, teams: t.Pairs).Config;
                t.F = FenverelRules.Instance.Initial(config, seed);
                t.FBots = Enumerable.Range(0, t.N).Select(s => new FenverelBot(level, seed + s + 1)).ToArray();
            }
            t.ChangedAt = t.PhaseAt = Now;
            foreach (var m in r.Members) { m.Paid = 0; m.QuickReady = false; m.QuickPending = false; }
            r.Table = t;
            _byId[t.Id] = t;
            _rooms.Emit(r, "matchStarted", new { roomId = r.Id, matchId = t.Id });
            _rooms.Changed(r);
            return t;
        }

        void End(Table t)
        {
            t.Over = true;
            var ranking = Ranking(t);
            var humans = Enumerable.Range(0, t.N).Where(s => t.Users[s] != null).ToList();
            int rounds = t.Bint ? t.B.Round : t.F.RoundEndings.Count;
            foreach (var s in humans)
            {
                var u = _users.ById(t.Users[s]);
                if (u == null) continue;
                // The server played the rounds, so it counts them as a reported match's rounds are counted.
                for (int k = 0; k < rounds; k++) { u.RoundsPlayed++; _matches.RoundPlayed(u); }
                u.MatchesPlayed++;
                if (ranking[0] == s) u.MatchesWon++;
                _ended[u.Id] = (t, s);
            }
            // The stakes of the people who sat go to the winner when it is a person.
            if (t.Fee > 0 && t.Users[ranking[0]] != null) _wallet.Credit(t.Users[ranking[0]], t.Fee * humans.Count, 0);
            var r = _rooms.Find(t.RoomId);
            // Kept as a finished match, so GET /matches/{id} settles its rewards.
            _matches.Live(t, r);
            if (r == null) return;
            r.Table = null;
            if (r.Quick)
            {
                foreach (var m in r.Members) { m.QuickPending = true; m.QuickReady = false; }
                r.QuickStartsAt = null;
            }
            _rooms.Emit(r, "matchEnded", new { roomId = r.Id, matchId = t.Id });
            if (r.Members.Count == 0) _rooms.All.Remove(r.Id);
            else _rooms.Changed(r);
        }

        /// <summary>Seats best first; a seat that left the match has lost it, below every seat that stayed.</summary>
        public static int[] Ranking(Table t) =>
            (t.Bint ? BintRules.Ranking(t.B) : FenverelRules.Instance.Outcome(t.F).Ranking.ToArray()).OrderBy(s => t.Left[s]).ToArray();

        static JsonObject RoundBody(FenverelState f) => new JsonObject
        {
            ["roundNumber"] = f.Round,
            ["endingKind"] = f.Ending == RoundEnding.Kan ? "normal" : f.Ending == RoundEnding.Hand ? "hand" + Tier(f.EndingTier)
                : f.Ending == RoundEnding.Shofoh ? "shofoh" + Tier(f.ShofohTier ?? HandTier.Plain) : "abandoned",
            ["perSeatQaid"] = new JsonObject(f.RoundScores.Select((q, s) => KeyValuePair.Create(s.ToString(), (JsonNode)q))),
            ["endedBySeat"] = f.ShofohSeat ?? f.RoundWinner,
        };

        static string Tier(HandTier t) => t == HandTier.Suit ? "Zat" : t == HandTier.Color ? "Lon" : "";

        // ------------------------------------------------------------------ what others ask of a match

        public Table SeatedAt(string userId) => _byId.Values.FirstOrDefault(t => !t.Over && t.Seated(userId) >= 0);

        /// <summary>The live-match card (GET /game/active, MATCH_LIVE_ELSEWHERE details).</summary>
        public Dictionary<string, object> Info(Table t, string userId)
        {
            int s = t.Seated(userId);
            return new Dictionary<string, object>
            {
                ["matchId"] = t.Id, ["roomId"] = t.RoomId, ["game"] = t.Bint ? "bint" : "fenverel", ["mode"] = "room",
                ["round"] = t.Round, ["rounds"] = t.Bint ? null : t.F.Config.Rounds, ["auto"] = s >= 0 && t.Auto[s],
            };
        }

        public void Preview(Table t, Dictionary<string, object> answer)
        {
            answer["round"] = t.Round;
            answer["rounds"] = t.Bint ? 0 : t.F.Config.Rounds;
            answer["participants"] = Enumerable.Range(0, t.N).Select(s => new Dictionary<string, object>
            {
                ["seat"] = s, ["name"] = Name(t, s), ["isBot"] = t.Users[s] == null, ["total"] = Totals(t)[s],
                ["team"] = t.Pairs ? PairRules.TeamOf(s, t.N) : null, ["away"] = Away(t, s),
            }).ToList();
            if (t.Pairs)
                answer["teamTotals"] = Enumerable.Range(0, PairRules.TeamCount(t.N))
                    .Select(team => Enumerable.Range(0, t.N).Where(s => PairRules.TeamOf(s, t.N) == team).Sum(s => Totals(t)[s])).ToList();
        }

        static IReadOnlyList<int> Totals(Table t) => t.Bint ? t.B.Totals : t.F.Totals;

        /// <summary>A member left the room: a seat they hold in its running match is played for them from now on.</summary>
        public void Vacate(Room r, string userId)
        {
            var t = r.Table;
            int s = t == null || t.Over ? -1 : t.Seated(userId);
            if (s < 0) return;
            t.Left[s] = t.Auto[s] = true;
            t.Holder[s] = null;
            Broadcast(t);
        }

        // ------------------------------------------------------------------ views

        string Name(Table t, int s) => t.Users[s] == null ? "" : _users.ById(t.Users[s])?.Name ?? "";

        bool Away(Table t, int s) =>
            t.Users[s] != null && (t.Left[s] || t.Holder[s] == null || !_io.Clients("/game", t.Users[s]).Any(c => c.Sid == t.Holder[s]));

        bool HumanTurn(Table t, out int seat)
        {
            seat = t.Bint ? (t.B.Phase == BintPhase.Play ? t.B.Turn : -1) : t.F.CurrentSeat;
            return seat >= 0 && t.Users[seat] != null && !t.Auto[seat];
        }

        Dictionary<string, object> Entry(Table t, int real, int seat)
        {
            var u = t.Users[real] == null ? null : _users.ById(t.Users[real]);
            return new Dictionary<string, object>
            {
                ["seat"] = seat, ["userId"] = t.Users[real], ["name"] = u?.Name ?? "", ["avatarId"] = u?.AvatarId ?? t.BotKeys[real],
                ["isBot"] = u == null, ["botKey"] = t.BotKeys[real], ["title"] = u == null || u.Title <= 0 ? null : u.Title,
                ["frame"] = u?.AvatarFrame, ["auto"] = t.Auto[real], ["away"] = Away(t, real), ["level"] = u == null ? null : Friends.Level(u),
            };
        }

        Dictionary<string, object> Frame(Table t, JsonNode state, List<Dictionary<string, object>> players)
        {
            var view = new Dictionary<string, object>
            {
                ["matchId"] = t.Id, ["roomId"] = t.RoomId, ["state"] = state, ["players"] = players,
                ["mode"] = t.Pairs ? "pairs" : "solo", ["turnSeconds"] = t.TurnSeconds, ["serverTime"] = Now,
            };
            if (t.Bint) view["game"] = "bint";
            if (!t.Over && HumanTurn(t, out _)) view["turnDeadline"] = t.ChangedAt + t.TurnSeconds * 1000L;
            var r = _rooms.Find(t.RoomId);
            if (r != null)
                view["waiting"] = r.Members.Where(m => t.Seated(m.UserId) < 0).Select(m => new Dictionary<string, object>
                    { ["seat"] = m.Seat, ["userId"] = m.UserId, ["name"] = _users.ById(m.UserId)?.Name ?? "", ["avatarId"] = _users.ById(m.UserId)?.AvatarId }).ToList();
            return view;
        }

        static JsonNode Wire(object domain) => JsonNode.Parse(DomainJson.Encode(domain));

        /// <summary>What one seat sees: a Fenverel table turned so the seat sits at 0, a Bint table as the seat's view.</summary>
        public Dictionary<string, object> View(Table t, int seat)
        {
            if (t.Bint)
            {
                var b = t.B;
                var frame = Frame(t, Wire(BintView.From(b, seat).ToJson()), Enumerable.Range(0, t.N).Select(s => Entry(t, s, s)).ToList());
                // The pass and the window run on one clock for every seat still to act.
                if (!t.Over && !t.Auto[seat] && ((b.Phase == BintPhase.Pass && b.PassChoice[seat] == null) || (b.Phase == BintPhase.Window && !b.Ready[seat])))
                    frame["turnDeadline"] = t.PhaseAt + (b.Phase == BintPhase.Pass ? b.Config.PassSeconds : b.Config.WindowSeconds) * 1000L;
                Compete(t, frame, 0);
                return frame;
            }
            var players = Enumerable.Range(0, t.N).Select(k => Entry(t, (seat + k) % t.N, k)).ToList();
            var seen = FenverelView.ForSeat(t.F, seat);
            // Once the round is over each seat sees every leftover hand, as the round's result counts them.
            if (t.F.Phase == TurnPhase.RoundOver || t.F.Phase == TurnPhase.MatchOver)
                seen = seen.With(b => b.Hands = Enumerable.Range(0, t.N).Select(k => t.F.Hands[(seat + k) % t.N]).ToArray());
            var view = Frame(t, Wire(FenverelCodec.State(seen)), players);
            if (t.Pairs) view["teams"] = Enumerable.Range(0, t.N).Select(k => PairRules.TeamOf((seat + k) % t.N, t.N)).ToList();
            Compete(t, view, seat);
            return view;
        }

        /// <summary>A competition table's block, its per-seat returnBy and lost in the order of the view's players.</summary>
        static void Compete(Table t, Dictionary<string, object> view, int first)
        {
            var block = t.Competition?.Invoke(t);
            if (block == null) return;
            var order = Enumerable.Range(0, t.N).Select(k => (first + k) % t.N).ToList();
            block["returnBy"] = new JsonArray(order.Select(s => (JsonNode)(t.Auto[s] && !t.Lost[s] ? t.ReturnBy[s] : null)).ToArray());
            block["lost"] = new JsonArray(order.Select(s => (JsonNode)t.Lost[s]).ToArray());
            view["competition"] = block;
        }

        /// <summary>What a watcher sees: every hand and the stock hidden, the hand sizes given.</summary>
        public Dictionary<string, object> SpectatorView(Table t)
        {
            Dictionary<string, object> view;
            if (t.Bint)
            {
                var v = BintView.From(t.B, 0);
                v.Me = -1;
                v.Hand = v.PassMine = v.Received = Array.Empty<int>();
                view = Frame(t, Wire(v.ToJson()), Enumerable.Range(0, t.N).Select(s => Entry(t, s, s)).ToList());
                view["handCounts"] = t.B.Hands.Select(h => h.Count).ToList();
            }
            else
            {
                var s = t.F;
                var placed = new HashSet<int>(s.Discard.Concat(s.Melds.SelectMany(m => m.Cards)));
                var pool = new Queue<int>(Enumerable.Range(0, s.Config.CardCount).Where(c => !placed.Contains(c)));
                var hands = s.Hands.Select(h => (IReadOnlyList<int>)h.Select(_ => pool.Dequeue()).ToArray()).ToArray();
                var stock = s.Stock.Select(_ => pool.Dequeue()).ToArray();
                var hidden = s.With(b => { b.Hands = hands; b.Stock = stock; b.PendingTake = null; b.RngWords = new long[s.RngWords.Count]; });
                view = Frame(t, Wire(FenverelCodec.State(hidden)), Enumerable.Range(0, t.N).Select(k => Entry(t, k, k)).ToList());
                view["handCounts"] = s.Hands.Select(h => h.Count).ToList();
                if (t.Pairs) view["teams"] = Enumerable.Range(0, t.N).Select(k => PairRules.TeamOf(k, t.N)).ToList();
            }
            Compete(t, view, 0);
            view["spectator"] = true;
            return view;
        }

        /// <summary>Pushes each seat its view (to the socket holding it) and the watchers theirs.</summary>
        public void Broadcast(Table t)
        {
            for (int s = 0; s < t.N; s++)
            {
                if (t.Users[s] == null || t.Left[s] || t.Holder[s] == null) continue;
                var c = _io.Clients("/game", t.Users[s]).FirstOrDefault(x => x.Sid == t.Holder[s]);
                if (c != null) _ = c.Emit("view", View(t, s));
            }
            var r = _rooms.Find(t.RoomId);
            if (r == null) return;
            var watchers = r.Spectators.Where(x => x.Sid != null).ToList();
            if (watchers.Count == 0) return;
            var spectator = SpectatorView(t);
            foreach (var w in watchers)
                _io.Clients("/game", w.UserId).FirstOrDefault(x => x.Sid == w.Sid)?.Emit("matchState", spectator);
        }

        // ------------------------------------------------------------------ moves

        void Changed(Table t)
        {
            t.ChangedAt = Now;
            t.KashoAsked = false;
            Broadcast(t);
        }

        bool ApplyFenverel(Table t, FenverelMove move)
        {
            if (!FenverelRules.Instance.IsLegal(t.F, move)) return false;
            var before = t.F.Phase;
            t.F = FenverelRules.Instance.Apply(t.F, move);
            if (t.F.Phase != before) { t.PhaseAt = Now; t.Continued.Clear(); }
            if (before != TurnPhase.RoundOver && (t.F.Phase == TurnPhase.RoundOver || t.F.Phase == TurnPhase.MatchOver))
            {
                for (int s = 0; s < t.N; s++) if (t.Users[s] != null && t.F.Descended[s]) _matches.Descent(_users.ById(t.Users[s]));
                t.Rounds.Add(RoundBody(t.F));
            }
            Changed(t);
            if (t.F.Phase == TurnPhase.MatchOver) End(t);
            return true;
        }

        bool ApplyBint(Table t, BintMove move)
        {
            var next = BintRules.Apply(t.B, move);
            if (next == null) return false;
            var before = t.B.Phase;
            t.B = next;
            if (t.B.Phase != before) { t.PhaseAt = Now; t.Continued.Clear(); }
            Changed(t);
            if (t.B.Phase == BintPhase.GameOver) End(t);
            return true;
        }

        /// <summary>Seats whose person is at the table and playing for themselves.</summary>
        IEnumerable<int> Present(Table t) => Enumerable.Range(0, t.N).Where(s => t.Users[s] != null && !t.Auto[s]);

        bool ServerPlays(Table t, int s) => t.Users[s] == null || t.Auto[s];

        FenverelMove FenverelBotMove(Table t) =>
            t.FBots[t.F.CurrentSeat].Choose(t.F, null, forPerson: t.Users[t.F.CurrentSeat] != null);

        BintMove BintBotMove(Table t, int s) => BintBot.Choose(BintView.From(t.B, s), t.Level, t.BRng[s]);

        /// <summary>One step of the server's own play: bots, run-out clocks, the end of a round, the kasho window.</summary>
        void Step(Table t, long now)
        {
            Returns(t, now);
            bool roundOver = t.Bint ? t.B.Phase == BintPhase.RoundOver : t.F.Phase == TurnPhase.RoundOver;
            if (roundOver)
            {
                bool all = Present(t).All(s => t.Continued.Contains(s));
                if ((all && now >= t.PhaseAt + RoundOverMinMs) || now >= t.PhaseAt + RoundOverMaxMs)
                {
                    if (t.Bint) ApplyBint(t, BintMove.Next(t.B.Dealer));
                    else
                    {
                        // Members who joined during the match take their seats from the next round.
                        foreach (var m in _rooms.Find(t.RoomId)?.Members.Where(m => t.JoinsNextRound(m.Seat)) ?? Enumerable.Empty<RoomMember>())
                            (t.Users[m.Seat], t.BotKeys[m.Seat]) = (m.UserId, null);
                        ApplyFenverel(t, new NextRound(t.F.CurrentSeat));
                    }
                }
                return;
            }
            if (t.Bint) { StepBint(t, now); return; }
            var f = t.F;
            if (f.Phase == TurnPhase.Kasho)
            {
                if (!t.KashoAsked && now >= t.ChangedAt + KashoBotsMs)
                {
                    t.KashoAsked = true;
                    for (int s = 0; s < t.N; s++)
                        if (ServerPlays(t, s) && f.KashoEligible(s) && t.FBots[s].WantsKasho(f, s)
                            && ApplyFenverel(t, new CallKasho(s, f.KashoDeal))) return;
                }
                if (now >= t.ChangedAt + (Present(t).Any() ? KashoMs : KashoBotsMs + BotMs))
                    ApplyFenverel(t, new EndKasho(f.CurrentSeat));
                return;
            }
            int actor = f.CurrentSeat;
            if (ServerPlays(t, actor) ? now >= t.ChangedAt + BotMs : now >= t.ChangedAt + t.TurnSeconds * 1000L)
            {
                t.Auto[actor] |= t.Users[actor] != null;
                if (!ApplyFenverel(t, FenverelBotMove(t))) ApplyFenverel(t, FenverelRules.Instance.LegalMoves(t.F).Last());
            }
        }

        /// <summary>A competition seat the server plays waits ReturnSeconds for its person, then it is lost; a seat given up is lost at once.</summary>
        void Returns(Table t, long now)
        {
            if (t.Competition == null) return;
            bool changed = false;
            for (int s = 0; s < t.N; s++)
            {
                if (t.Users[s] == null || t.Lost[s]) continue;
                if (!t.Auto[s]) t.ReturnBy[s] = null;
                else if (t.Left[s] || now >= t.ReturnBy[s]) { t.Lost[s] = true; t.ReturnBy[s] = null; changed = true; }
                else if (t.ReturnBy[s] == null) { t.ReturnBy[s] = now + t.ReturnSeconds * 1000L; changed = true; }
            }
            if (changed) Broadcast(t);
        }

        void StepBint(Table t, long now)
        {
            var b = t.B;
            if (b.Phase == BintPhase.Play)
            {
                int actor = b.Turn;
                if (ServerPlays(t, actor) ? now >= t.ChangedAt + BotMs : now >= t.ChangedAt + t.TurnSeconds * 1000L)
                {
                    t.Auto[actor] |= t.Users[actor] != null;
                    var move = BintBotMove(t, actor);
                    if (move != null) ApplyBint(t, move);
                }
                return;
            }
            if (b.Phase != BintPhase.Pass && b.Phase != BintPhase.Window) return;
            long limit = (b.Phase == BintPhase.Pass ? b.Config.PassSeconds : b.Config.WindowSeconds) * 1000L;
            for (int s = 0; s < t.N; s++)
            {
                bool done = b.Phase == BintPhase.Pass ? b.PassChoice[s] != null : b.Ready[s];
                if (done) continue;
                if (ServerPlays(t, s) ? now < t.ChangedAt + BotMs : now < t.PhaseAt + limit) continue;
                t.Auto[s] |= t.Users[s] != null;
                var move = BintBotMove(t, s);
                if (move != null && ApplyBint(t, move)) return;
            }
        }

        void Tick()
        {
            lock (Rooms.Gate)
                foreach (var t in _byId.Values.Where(x => !x.Over).ToList())
                {
                    try { Step(t, Now); }
                    catch (Exception e) { Console.WriteLine("[table] " + t.Id + ": " + e); }
                }
        }

        /// <summary>A person's move: checked against the rules for their own seat, then applied.</summary>
        object Move(SocketClient c, Table t, int seat, JsonObject wire)
        {
            if (t.Bint)
            {
                var move = BintMoveFrom(wire, seat);
                if (move == null) return No("MOVE_INVALID", "unreadable move");
                if (move.Kind == BintMoveKind.Next)
                {
                    if (t.B.Phase != BintPhase.RoundOver) return No("MOVE_ILLEGAL", "wrongPhase");
                    t.Continued.Add(seat);
                    return Ok(new { serverTime = Now });
                }
                var problem = BintRules.Check(t.B, move);
                if (problem != null) return No(problem == "notYourTurn" ? "NOT_YOUR_TURN" : "MOVE_ILLEGAL", problem);
                t.Auto[seat] = false;
                ApplyBint(t, move);
                return Ok(new { serverTime = Now });
            }
            var raw = FenverelCodec.MoveFrom(DomainJson.Decode(wire.ToJsonString()) as DomainObject);
            if (raw == null) return No("MOVE_INVALID", "unreadable move");
            var real = FenverelView.MoveFromView(raw, seat, t.N);
            if (real is NextRound)
            {
                if (t.F.Phase != TurnPhase.RoundOver) return No("MOVE_ILLEGAL", "the round is not over");
                t.Continued.Add(seat);
                return Ok(new { serverTime = Now });
            }
            if (!FenverelRules.Instance.IsLegal(t.F, real))
                return No(t.F.CurrentSeat != seat && !(real is CallKasho) ? "NOT_YOUR_TURN" : "MOVE_ILLEGAL", "the rules do not allow this move now");
            t.Auto[seat] = false;
            ApplyFenverel(t, real);
            return Ok(new { serverTime = Now });
        }

        static BintMove BintMoveFrom(JsonObject m, int seat)
        {
            int card = (int)(Http.Long(m, "card") ?? -1);
            switch (Http.Str(m, "type"))
            {
                case "pass":
                    if (!(m?["cards"] is JsonArray a)) return null;
                    try { return BintMove.Pass(seat, a.Select(x => (int)x).ToArray()); }
                    catch (Exception e) when (e is InvalidOperationException || e is FormatException) { return null; }
                case "reveal": return BintMove.Reveal(seat, card);
                case "minus": return BintMove.Minus(seat);
                case "ready": return BintMove.Ready(seat);
                case "play": return BintMove.Play(seat, card);
                case "sawa": return BintMove.Sawa(seat);
                case "next": return BintMove.Next(seat);
                default: return null;
            }
        }

        /// <summary>The seat a socket may act on in a match, or the refusal key.</summary>
        string Seat(SocketClient c, string matchId, out Table t, out int seat)
        {
            seat = -1;
            if (matchId == null || !_byId.TryGetValue(matchId, out t)) { t = null; return "MATCH_NOT_FOUND"; }
            var r = _rooms.Find(t.RoomId);
            if (r != null && r.Kicked.Contains(c.UserId)) return "ROOM_KICKED";
            seat = t.Seated(c.UserId);
            if (seat >= 0) return t.Lost[seat] ? "COMPETITION_SEAT_LOST" : null;
            if (t.Over) return "MATCH_OVER";
            if (r?.Member(c.UserId) != null) return "MATCH_WAITING_NEXT_ROUND";
            return r == null ? "MATCH_FORBIDDEN" : "ROOM_NOT_MEMBER";
        }

        /// <summary>This socket takes the seat; a different device that held it is told it lost the match.</summary>
        void Hold(SocketClient c, Table t, int seat)
        {
            var old = t.Holder[seat];
            t.Holder[seat] = c.Sid;
            if (old == null || old == c.Sid) return;
            _io.Clients("/game", c.UserId).FirstOrDefault(x => x.Sid == old)?.Emit("matchElsewhere", new { matchId = t.Id });
        }

        // ------------------------------------------------------------------ paths and events

        public void Map(WebApplication app)
        {
            _rooms = app.Services.GetRequiredService<Rooms>();
            _io = app.Services.GetRequiredService<SocketIoServer>();
            _options = app.Services.GetRequiredService<ServerOptions>();
            _matches = app.Services.GetRequiredService<Matches>();
            _ticker = new Timer(_ => Tick(), null, 200, Math.Min(200, BotMs));

            _io.On("/game", "joinMatch", (c, data) =>
            {
                lock (Rooms.Gate)
                {
                    var key = Seat(c, Http.Str(data as JsonObject, "matchId"), out var t, out var seat);
                    if (key != null) return Task.FromResult(No(key));
                    Hold(c, t, seat);
                    return Task.FromResult(Ok(View(t, seat)));
                }
            });

            _io.On("/game", "resume", (c, data) =>
            {
                lock (Rooms.Gate)
                {
                    var key = Seat(c, Http.Str(data as JsonObject, "matchId"), out var t, out var seat);
                    if (key != null) return Task.FromResult(No(key == "MATCH_WAITING_NEXT_ROUND" ? "MATCH_NOT_JOINED" : key));
                    Hold(c, t, seat);
                    if (t.Auto[seat]) { t.Auto[seat] = false; Changed(t); }
                    return Task.FromResult(Ok(View(t, seat)));
                }
            });

            _io.On("/game", "move", (c, data) =>
            {
                lock (Rooms.Gate)
                {
                    var body = data as JsonObject;
                    var key = Seat(c, Http.Str(body, "matchId"), out var t, out var seat);
                    if (key != null) return Task.FromResult(No(key));
                    if (t.Holder[seat] != null && t.Holder[seat] != c.Sid) return Task.FromResult(No("MATCH_OPENED_ELSEWHERE"));
                    if (t.Over) return Task.FromResult(No("MATCH_OVER"));
                    t.Holder[seat] = c.Sid;
                    return Task.FromResult(Move(c, t, seat, body?["move"] as JsonObject ?? new JsonObject()));
                }
            });

            app.MapPost("/game/rooms/{id}/start", (HttpContext ctx, string id) => _auth.With(ctx, (me, body) =>
            {
                lock (Rooms.Gate)
                {
                    var r = _rooms.Find(id);
                    if (r == null) return Http.Fail(404, "ROOM_NOT_FOUND", "no such room");
                    if (r.HostId != me.Id) return Http.Fail(403, "ROOM_NOT_HOST", "only the host starts the match");
                    if (r.Table != null) return Http.Fail(409, "ROOM_IN_MATCH", "a match is already running");
                    if (r.Queue.Any(q => q.OfferedSeat >= 0)) return Http.Fail(409, "ROOM_SEATS_UNDECIDED", "a seat offer is still open");
                    int rounds = (int)(Http.Long(body, "rounds") ?? 5);
                    if (!r.Quick && r.Game != "bint" && (rounds < 1 || rounds > 9)) return Http.Fail(400, "ROUNDS_INVALID", "1 to 9 rounds");
                    var t = Start(r, rounds, Level(Http.Str(body, "botLevel")));
                    return Results.Json(new { matchId = t.Id });
                }
            }));

            app.MapGet("/game/active", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                lock (Rooms.Gate)
                {
                    var t = SeatedAt(me.Id);
                    object ended = null;
                    if (_ended.TryGetValue(me.Id, out var e))
                    {
                        var ranking = Ranking(e.table);
                        ended = new
                        {
                            matchId = e.table.Id, placement = Array.IndexOf(ranking, e.seat) + 1, finalQaid = Totals(e.table)[e.seat],
                            seatCount = e.table.N, game = e.table.Bint ? "bint" : "fenverel",
                        };
                    }
                    return Results.Json(new { match = t == null ? null : Info(t, me.Id), ended });
                }
            }));

            app.MapPost("/game/matches/{id}/leave", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                lock (Rooms.Gate)
                {
                    if (!_byId.TryGetValue(id, out var t) || t.Seated(me.Id) < 0)
                        return Http.Fail(404, "MATCH_NOT_FOUND", "you hold no seat in this match");
                    var r = _rooms.Find(t.RoomId);
                    if (r?.Member(me.Id) != null) _rooms.Remove(r, me.Id, refund: false);
                    else if (r != null) Vacate(r, me.Id);
                    return Results.Json(new { left = true });
                }
            }));

            app.MapGet("/rooms/live", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                string game = ctx.Request.Query["game"];
                lock (Rooms.Gate)
                {
                    var live = _rooms.All.Values.Where(r => r.Table != null && r.Privacy == "public"
                            && (string.IsNullOrEmpty(game) || game == "all" || r.Game == game))
                        .Select(r => new Dictionary<string, object>
                        {
                            ["roomId"] = r.Id, ["matchId"] = r.Table.Id, ["game"] = r.Game, ["mode"] = r.Mode, ["seats"] = r.Seats,
                            ["level"] = LevelName(r.Table.Level), ["rounds"] = r.Table.Bint ? null : r.Table.F.Config.Rounds,
                            ["round"] = r.Table.Round, ["joinable"] = !r.Quick && r.FreeSeat() >= 0, ["joinsNextMatch"] = !r.Table.JoinsNextRound(r.FreeSeat()),
                            ["spectators"] = r.Spectators.Count, ["maxSpectators"] = r.MaxSpectators,
                            ["players"] = Enumerable.Range(0, r.Seats).Where(s => r.Table.Users[s] != null).Select(s => new Dictionary<string, object>
                            {
                                ["userId"] = r.Table.Users[s], ["seatIndex"] = s, ["name"] = Name(r.Table, s),
                                ["avatarId"] = _users.ById(r.Table.Users[s])?.AvatarId, ["vip"] = false,
                            }).ToList(),
                            ["computerSeats"] = Enumerable.Range(0, r.Seats).Where(s => r.Table.Users[s] == null).ToList(),
                        }).ToList();
                    return Results.Json(new { live });
                }
            }));
        }

        public static BotLevel Level(string wire) => wire == "easy" ? BotLevel.Easy : wire == "hard" ? BotLevel.Hard : BotLevel.Normal;
        static string LevelName(BotLevel l) => l == BotLevel.Easy ? "easy" : l == BotLevel.Hard ? "hard" : "normal";
    }
}
