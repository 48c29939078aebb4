/*
 * Records the local player's progress after every round and settles the coin and experience
 * rewards shown at match end. MatchReport subscribes to a table controller's round-end event and
 * takes one of three paths. Online matches only start a reward poll. Offline matches with a remote
 * sign-in queue server calls that start the match, post each round and post the final totals.
 * Offline matches in a named room without sign-in credit podium coins locally. MatchRewards holds
 * per-seat coins, my experience and multiplier, and pending or failed state, and raises Changed
 * when these settle. MatchSummary ranks seats with the lowest total first and builds localized
 * end-of-match texts.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Json;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using Fenverel.Domain;
using Fenverel.Domain.Pairs;
using Fenverel.Progress;
using Fenverel.Shell.Data;
using Fenverel.Store;
using UnityEngine;

namespace Fenverel.Table
{
    public sealed class MatchReport
    {
        /// <summary>
        /// Seat index of the local player; progress, places, the human entry sent to the server and
        /// rotated rewards all refer to seat 0.
        /// </summary>
        const int Me = 0;

        /// <summary>
        /// Uses the same podium table as MatchRewards, so local payouts match the device rewards
        /// shown on screen.
        /// </summary>
        static int[] Podium => MatchRewards.Podium;

        readonly bool _online;
        readonly string _roomId;
        readonly string _roomName;
        readonly string _userId;
        /// <summary>
        /// Pending server calls. Run drains them one at a time, so match start, rounds and finish
        /// reach the server in that order.
        /// </summary>
        readonly Queue<Func<Awaitable>> _steps = new();

        /// <summary>
        /// Server match id, set by the first SendRound that starts the match; Finish fails the
        /// rewards if it is still null.
        /// </summary>
        string _matchId;
        /// <summary>
        /// Set by Fail and never cleared: later queued steps are dropped, and a later match end
        /// only fails the rewards.
        /// </summary>
        bool _broken;
        /// <summary>
        /// Rounds the server accepted; sent as roundsPlayed when the match finishes.
        /// </summary>
        int _reported;
        /// <summary>
        /// True while Run is draining the queue, so Enqueue does not start a second loop.
        /// </summary>
        bool _running;

        readonly TeamLayout _teams;
        readonly int _seats;
        readonly string _onlineMatchId;
        MatchRewards _rewards;
        /// <summary>
        /// Makes StartFetch launch the online reward poll at most once per report.
        /// </summary>
        bool _fetching;

        /// <summary>
        /// _userId is set only for offline matches with a remote sign-in, and that is what enables
        /// server reporting. Online and such signed-in matches start with pending server rewards
        /// (all coins -1). Otherwise _rewards stays null and Rewards computes it later from the
        /// game state.
        /// </summary>
        public MatchReport(bool online, string roomId, string roomName, TeamLayout teams = null,
                           int seats = 4, string onlineMatchId = null)
        {
            _teams = teams;
            _online = online;
            _roomId = roomId;
            _roomName = roomName;
            _seats = seats;
            _onlineMatchId = onlineMatchId;
            _userId = !online && Session.SignedInRemote ? Session.UserId : null;
            if (online)
            {
                _rewards = MatchRewards.Server(MatchRewards.Kind.Room, seats);
            }
            else if (_userId != null)
            {
                _rewards = MatchRewards.Server(_roomId != null
                    ? MatchRewards.Kind.Room : MatchRewards.Kind.Friendly, seats);
            }
        }

        /// <summary>
        /// Online, this first starts the server fetch. With no server rewards, a finished match in
        /// a named room gets device podium coins for my place, and any other finished match gets
        /// zero Friendly coins; both are cached. An unfinished match gets a fresh zero result that
        /// is not cached, so a later call can still compute the real one. A null s falls back to
        /// the constructor's seat count.
        /// </summary>
        public MatchRewards Rewards(FenverelState s)
        {
            if (_online)
            {
                StartFetch();
            }
            if (_rewards != null)
            {
                return _rewards;
            }
            var seats = s != null ? s.Config.SeatCount : _seats;
            var outcome = s != null && s.Phase == TurnPhase.MatchOver
                ? FenverelRules.Instance.Outcome(s) : null;
            if (_roomName != null && outcome != null)
            {
                _rewards = MatchRewards.DeviceAt(seats, Me, MyPlace(s, outcome));
            }
            else if (outcome != null)
            {
                _rewards = MatchRewards.None(MatchRewards.Kind.Friendly, seats);
            }
            else
            {
                return MatchRewards.None(MatchRewards.Kind.Friendly, seats);
            }
            return _rewards;
        }

        void StartFetch()
        {
            // Only online reports with pending server rewards fetch, and only once.
            if (!_online || _fetching || _rewards == null)
            {
                return;
            }
            _fetching = true;
            // Fire-and-forget; rotated means slot 0 of Coins will always be my seat in the server
            // list.
            _rewards.FetchOnline(_onlineMatchId, Me, rotated: true);
        }

        /// <summary>
        /// Each Attach adds one subscription, so pair it with Detach on the same controller;
        /// attaching twice records every round twice.
        /// </summary>
        public void Attach(TableController c)
        {
            c.RoundEnded += OnRoundEnded;
        }

        public void Detach(TableController c)
        {
            c.RoundEnded -= OnRoundEnded;
        }

        /// <summary>
        /// Runs once per finished round. Exceptions are logged and not rethrown, so a reporting
        /// error never propagates back into the controller that raised the event.
        /// </summary>
        void OnRoundEnded(FenverelState s)
        {
            try
            {
                // Personal progress is recorded before any branching, so it happens in every mode.
                ProgressRoutes.RecordRound(s.RoundWinner == Me, s.Descended[Me]);
                var outcome = s.Phase == TurnPhase.MatchOver ? FenverelRules.Instance.Outcome(s) : null;
                if (outcome != null)
                {
                    // MyPlace is 0-based, so placing first (0, equal to Me) counts as a match win.
                    ProgressRoutes.RecordMatch(MyPlace(s, outcome) == Me);
                }
                if (_online)
                {
                    if (outcome != null)
                    {
                        StartFetch();
                    }
                    return;
                }
                if (_userId != null)
                {
                    // The round body and config are taken now, so the queued step sends this
                    // round's values even if it runs after later rounds.
                    var round = RoundBody(s);
                    var config = s.Config;
                    Enqueue(() => SendRound(config, round));
                    if (outcome != null)
                    {
                        // Copied so the queued Finish keeps this match's final totals.
                        var totals = new List<int>(s.Totals);
                        if (_broken)
                        {
                            // An earlier step already failed, so no finish is queued; pending
                            // rewards are marked failed so the end screen stops waiting.
                            _rewards?.Fail();
                        }
                        else
                        {
                            Enqueue(() => Finish(totals));
                        }
                    }
                }
                else if (outcome != null && _roomName != null)
                {
                    // Not signed in but in a named room: coins are credited locally by place.
                    PayPodium(MyPlace(s, outcome));
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[MatchReport] " + e.Message);
            }
        }

        int MyPlace(FenverelState s, GameOutcome outcome)
        {
            if (_teams != null)
            {
                return TeamScoring.PlaceOfSeat(_teams, s.Totals, Me);
            }
            for (var i = 0; i < outcome.Ranking.Count; i++)
            {
                if (outcome.Ranking[i] == Me)
                {
                    return i;
                }
            }
            return -1;
        }

        void PayPodium(int place)
        {
            // Places outside the table pay nothing; with three podium entries, place 3 or -1
            // returns without credit.
            if (place < 0 || place >= Podium.Length)
            {
                return;
            }
            WalletStore.CreditOffline(Podium[place]);
        }

        /// <summary>
        /// Suit and Color tiers add a suffix to hand and shofoh endings, Kan is "normal"; a null ShofohTier counts as
        /// Plain. Any other ending is reported as "abandoned".
        /// </summary>
        static string EndingOf(FenverelState s)
        {
            switch (s.Ending)
            {
                case RoundEnding.Kan: return "normal";
                case RoundEnding.Hand:
                    return s.EndingTier == HandTier.Suit ? "handZat"
                         : s.EndingTier == HandTier.Color ? "handLon" : "hand";
                case RoundEnding.Shofoh:
                    var t = s.ShofohTier ?? HandTier.Plain;
                    return t == HandTier.Suit ? "shofohZat" : t == HandTier.Color ? "shofohLon" : "shofoh";
            }
            return "abandoned";
        }

        static Dictionary<string, object> RoundBody(FenverelState s)
        {
            var ending = EndingOf(s);
            var perSeat = new Dictionary<string, object>();
            // Scores are keyed by seat index as a string: "0", "1", and so on.
            for (var seat = 0; seat < s.RoundScores.Count; seat++)
            {
                perSeat[seat.ToString()] = s.RoundScores[seat];
            }
            var body = new Dictionary<string, object>
            {
                ["roundNumber"] = s.Round,
                ["dealerSeat"] = s.Dealer,
                ["endingKind"] = ending,
                ["perSeatQaid"] = perSeat,
            };
            // The seat that called shofoh takes precedence over the round winner; endedBySeat is
            // left out for abandoned rounds or when neither is set.
            var ender = s.ShofohSeat ?? s.RoundWinner;
            if (ending != "abandoned" && ender != null)
            {
                body["endedBySeat"] = ender.Value;
            }
            return body;
        }

        /// <summary>
        /// Run starts only when idle. Because Run is async void, the first step runs synchronously
        /// up to its first await.
        /// </summary>
        void Enqueue(Func<Awaitable> step)
        {
            _steps.Enqueue(step);
            if (!_running)
            {
                Run();
            }
        }

        /// <summary>
        /// Steps enqueued while one is awaited are picked up by this loop, because the count is
        /// checked again each pass. After a failure, the remaining steps are dequeued and dropped,
        /// and any exception from a step becomes Fail.
        /// </summary>
        async void Run()
        {
            _running = true;
            while (_steps.Count > 0)
            {
                var next = _steps.Dequeue();
                if (_broken)
                {
                    continue;
                }
                try
                {
                    await next();
                }
                catch (Exception e)
                {
                    Fail(e.Message);
                }
            }
            _running = false;
        }

        /// <summary>
        /// Permanently stops reporting for this match and fails any pending rewards.
        /// </summary>
        void Fail(string why)
        {
            _broken = true;
            _rewards?.Fail();
            Debug.LogWarning("[MatchReport] stopped: " + why);
        }

        async Awaitable SendRound(FenverelConfig config, Dictionary<string, object> round)
        {
            if (_matchId == null)
            {
                var players = new List<object>();
                for (var i = 0; i < config.SeatCount; i++)
                {
                    players.Add(i == Me
                        ? new Dictionary<string, object>
                        {
                            ["seatIndex"] = i,
                            ["userId"] = _userId,
                            ["isBot"] = false,
                        }
                        : new Dictionary<string, object>
                        {
                            ["seatIndex"] = i,
                            ["isBot"] = true,
                        });
                }
                var body = new Dictionary<string, object>
                {
                    ["mode"] = _roomId == null ? "quick" : "room",
                    ["seatCount"] = config.SeatCount,
                    ["roundsTarget"] = config.Rounds,
                    ["players"] = players,
                };
                if (_roomId != null)
                {
                    body["roomId"] = _roomId;
                }
                if (_teams != null)
                {
                    body["teamMode"] = "pairs";
                }
                var start = await Api.Post("/matches", body);
                // The id is accepted only when the response is ok and its map holds a string id;
                // anything else yields null and stops the report before the round is sent.
                var id = start.Ok && start.Map != null
                         && ((Dictionary<string, object>)start.Map).TryGetValue("id", out var raw)
                    ? raw as string : null;
                if (id == null)
                {
                    Fail("start " + start.Status);
                    return;
                }
                _matchId = id;
                // VIP experience tracking restarts only after the server accepts a new match.
                VipXp.Reset();
            }
            var r = await Api.Post("/matches/" + _matchId + "/rounds", round);
            if (!r.Ok)
            {
                Fail("round " + r.Status);
                return;
            }
            // Counted only when the server accepted the round.
            _reported++;
        }

        async Awaitable Finish(List<int> totals)
        {
            // The match was never started on the server, so nothing can be finished or settled.
            if (_matchId == null)
            {
                _rewards?.Fail();
                return;
            }
            var seats = new List<object>();
            for (var i = 0; i < totals.Count; i++)
            {
                seats.Add(new Dictionary<string, object>
                {
                    ["seatIndex"] = i,
                    ["finalQaid"] = totals[i],
                });
            }
            var body = new Dictionary<string, object>
            {
                ["roundsPlayed"] = _reported,
                ["seats"] = seats,
            };
            var r = await Api.Post("/matches/" + _matchId + "/finish", body);
            if (!r.Ok)
            {
                Fail("finish " + r.Status);
                return;
            }
            // The finish response is fed to VipXp before settlement, and the same map is then read
            // for my coins and experience.
            VipXp.Absorb((Dictionary<string, object>)r.Map);
            if (_rewards != null)
            {
                // Settles by user id without rotation, so Coins keeps server seat order; when
                // settlement is rejected, still-pending rewards are marked failed.
                if (_rewards.Settle((Dictionary<string, object>)r.Map, _userId, Me))
                {
                    _rewards.ShareMultiplier();
                }
                else if (_rewards.Pending)
                {
                    _rewards.Fail();
                }
            }
            // Refreshes the wallet only when finish succeeded; every failure path returns before
            // this.
            await WalletStore.Refresh();
        }
    }

    public sealed class MatchRewards
    {
        public enum Kind { Room, Friendly, Competition, Practice, Watching }

        /// <summary>
        /// One entry per seat: -1 means the server value is still unknown, 0 means no coins.
        /// </summary>
        public readonly int[] Coins;

        public static int[] Podium => TableTimings.PodiumRewards;

        public Kind Mode { get; private set; }

        /// <summary>
        /// Stays -1 until a settlement finds my seat.
        /// </summary>
        public int MyXp { get; private set; } = -1;

        public int XpMultiplier { get; private set; } = 1;

        public bool Pending { get; private set; }

        public bool Failed { get; private set; }

        public event Action Changed;

        /// <summary>
        /// A negative seat count gives an empty coin array.
        /// </summary>
        MatchRewards(Kind mode, int seats)
        {
            Mode = mode;
            Coins = new int[Math.Max(0, seats)];
        }

        public static MatchRewards None(Kind mode, int seats)
        {
            return new MatchRewards(mode, seats);
        }

        public static MatchRewards Device(int seats, int[] ranking, int me)
        {
            // The place is my index in ranking; a null ranking or my absence gives -1, and so zero
            // coins.
            return DeviceAt(seats, me, ranking != null ? Array.IndexOf(ranking, me) : -1);
        }

        /// <summary>
        /// Not pending. For example, seats 4, me 0, place 1 gives Coins[0] = Podium[1] and 0 for
        /// the other seats.
        /// </summary>
        public static MatchRewards DeviceAt(int seats, int me, int place)
        {
            var r = new MatchRewards(Kind.Room, seats);
            if (me >= 0 && me < r.Coins.Length)
            {
                r.Coins[me] = place >= 0 && place < Podium.Length ? Podium[place] : 0;
            }
            return r;
        }

        public static MatchRewards Server(Kind mode, int seats)
        {
            // Every seat starts at -1 and Pending stays true until Settle or Fail.
            var r = new MatchRewards(mode, seats) { Pending = true };
            for (var i = 0; i < r.Coins.Length; i++)
            {
                r.Coins[i] = -1;
            }
            return r;
        }

        /// <summary>
        /// Null or unknown mode strings keep the fallback.
        /// </summary>
        public static Kind KindOf(string mode, Kind fallback)
        {
            switch (mode)
            {
                case "room": return Kind.Room;
                case "quick": return Kind.Friendly;
                case "tournament": return Kind.Competition;
                default: return fallback;
            }
        }

        /// <summary>
        /// Rejects null input, an empty player list, a status other than finished (a missing status
        /// is accepted), and any player with an explicit null placement. In these cases nothing is
        /// changed. My seat is found by user id. With no user id it falls back to mySeat. With a
        /// user id that is not found, rotated settlement fails, and unrotated settlement keeps
        /// server seats and leaves my experience unchanged.
        /// </summary>
        public bool Settle(Dictionary<string, object> match, string myUserId, int mySeat, bool rotated = false)
        {
            if (match == null)
            {
                return false;
            }
            var status = JsonRead.Str(match, "status");
            var players = JsonRead.List(match, "players");
            if (players == null || players.Count == 0)
            {
                return false;
            }
            if (status != null && status != "finished")
            {
                return false;
            }
            var n = Coins.Length;
            var me = -1;
            foreach (var raw in players)
            {
                var p = JsonRead.Obj(raw);
                if (p == null)
                {
                    continue;
                }
                if (p.TryGetValue("placement", out var pl) && pl == null)
                {
                    return false;
                }
                if (!string.IsNullOrEmpty(myUserId) && JsonRead.Str(p, "userId") == myUserId)
                {
                    me = JsonRead.Int(p, "seatIndex", -1);
                }
            }
            if (me < 0 && string.IsNullOrEmpty(myUserId))
            {
                me = mySeat;
            }
            if (rotated && me < 0)
            {
                return false;
            }
            var coins = new int[n];
            for (var i = 0; i < n; i++)
            {
                coins[i] = 0;
            }
            foreach (var raw in players)
            {
                var p = JsonRead.Obj(raw);
                if (p == null)
                {
                    continue;
                }
                var seat = JsonRead.Int(p, "seatIndex", -1);
                if (seat < 0 || seat >= n)
                {
                    continue;
                }
                // Rotation makes my seat slot 0; with n = 4 and me = 2, seat 2 goes to slot 0 and
                // seat 1 to slot 3.
                var slot = rotated ? (seat - me + n) % n : seat;
                // Negative awards clamp to 0; seats out of range or missing from the list stay 0.
                coins[slot] = Math.Max(0, JsonRead.Int(p, "coinsAwarded", 0));
                if (seat == me)
                {
                    MyXp = Math.Max(0, JsonRead.Int(p, "xpAwarded", 0));
                    XpMultiplier = Math.Max(1, JsonRead.Int(p, "xpMultiplier", 1));
                }
            }
            for (var i = 0; i < n; i++)
            {
                Coins[i] = coins[i];
            }
            // Commits only after all checks. A later success also clears an earlier Failed.
            Mode = KindOf(JsonRead.Str(match, "mode"), Mode);
            Pending = false;
            Failed = false;
            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// Only pending rewards can fail, so a late failure never hides coins that have already
        /// settled.
        /// </summary>
        public void Fail()
        {
            if (!Pending)
            {
                return;
            }
            Pending = false;
            Failed = true;
            Changed?.Invoke();
        }

        /// <summary>
        /// Pending entries (-1) do not count as gold.
        /// </summary>
        public bool AnyGold
        {
            get
            {
                foreach (var c in Coins)
                {
                    if (c > 0)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public void ShareMultiplier()
        {
            // Shared only after a settlement found my seat and experience.
            if (Pending || Failed || MyXp < 0)
            {
                return;
            }
            VipXp.Absorb(new Dictionary<string, object>
            {
                ["xpMultiplier"] = (long)XpMultiplier,
            });
        }

        /// <summary>
        /// Polls up to five times, 1.5 seconds apart, and stops as soon as Pending clears. Stale or
        /// unsettled responses retry. Client errors other than 429 stop early. Exceptions are
        /// logged and retried. The closing Fail does nothing if rewards settled meanwhile. Callers
        /// cannot await this method.
        /// </summary>
        public async void FetchOnline(string matchId, int mySeat, bool rotated = false)
        {
            if (string.IsNullOrEmpty(matchId) || !Session.SignedInRemote)
            {
                Fail();
                return;
            }
            for (var attempt = 0; attempt < 5 && Pending; attempt++)
            {
                try
                {
                    var r = await Api.Get("/matches/" + matchId);
                    if (r.Ok && !r.Stale
                        && Settle((Dictionary<string, object>)r.Map, Session.UserId, mySeat, rotated))
                    {
                        ShareMultiplier();
                        _ = WalletStore.Refresh();
                        return;
                    }
                    if (!r.Ok && r.Status >= 400 && r.Status < 500 && r.Status != 429)
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[MatchRewards] " + e.Message);
                }
                await Awaitable.WaitForSecondsAsync(1.5f);
            }
            Fail();
        }

        /// <summary>
        /// Prefixes every key with "matchend.".
        /// </summary>
        public static string T(string key, params object[] args)
        {
            return Loc.Tr("matchend." + key, args);
        }

        /// <summary>
        /// Null rewards count as Practice. Friendly always shows the first three podium amounts.
        /// Room returns unknown when failed and nothing while pending, and shows room_humans when
        /// any podium seat received zero coins. Watching and any other case return null.
        /// </summary>
        public static string WhyLine(MatchRewards rewards, IReadOnlyList<int> podiumSeats)
        {
            var kind = rewards?.Mode ?? Kind.Practice;
            var podium = Podium;
            string N(int v) => Loc.Number(v);
            switch (kind)
            {
                case Kind.Friendly:
                    return T("friendly", N(podium[0]), N(podium[1]), N(podium[2]));
                case Kind.Competition:
                    return T("competition");
                case Kind.Practice:
                    return T("practice");
                case Kind.Watching:
                    return null;
            }
            if (rewards.Failed)
            {
                return T("unknown");
            }
            if (rewards.Pending)
            {
                return null;
            }
            if (podiumSeats != null)
            {
                foreach (var seat in podiumSeats)
                {
                    if (seat >= 0 && seat < rewards.Coins.Length && rewards.Coins[seat] == 0)
                    {
                        return T("room_humans", N(podium[0]), N(podium[1]), N(podium[2]));
                    }
                }
            }
            return null;
        }
    }

    public static class MatchSummary
    {
        /// <summary>
        /// Lowest total first. Teams use team standings, then the rules' outcome, otherwise seats
        /// are sorted by total with ties broken by lower seat; totals [30,10,10,50] give [1,2,0,3].
        /// </summary>
        public static int[] Order(FenverelState g, TeamLayout teams)
        {
            if (teams != null)
            {
                return TeamScoring.SeatRanking(teams, g.Totals);
            }
            var outcome = FenverelRules.Instance.Outcome(g);
            if (outcome != null)
            {
                var ranking = new int[outcome.Ranking.Count];
                for (var i = 0; i < ranking.Length; i++)
                {
                    ranking[i] = outcome.Ranking[i];
                }
                return ranking;
            }
            var seats = new int[g.Config.SeatCount];
            for (var i = 0; i < seats.Length; i++)
            {
                seats[i] = i;
            }
            Array.Sort(seats, (a, b) =>
            {
                var cmp = g.Totals[a].CompareTo(g.Totals[b]);
                return cmp != 0 ? cmp : a.CompareTo(b);
            });
            return seats;
        }

        /// <summary>
        /// Distance above the lowest total, 0 for the leader; totals [30,10,50] at seat 0 give 20.
        /// </summary>
        public static int Gap(IReadOnlyList<int> totals, int seat)
        {
            var min = int.MaxValue;
            foreach (var t in totals)
            {
                min = Math.Min(min, t);
            }
            return totals[seat] - min;
        }

        /// <summary>
        /// Same as Gap, but on team totals, with team as an index into them.
        /// </summary>
        public static int TeamGap(TeamLayout teams, IReadOnlyList<int> seatTotals, int team)
        {
            var totals = TeamScoring.Totals(teams, seatTotals);
            var min = int.MaxValue;
            foreach (var t in totals)
            {
                min = Math.Min(min, t);
            }
            return totals[team] - min;
        }

        /// <summary>
        /// Negatives use the U+2212 minus sign inside left-to-right isolate marks, so the sign
        /// stays to the left of the digits in right-to-left text.
        /// </summary>
        public static string Num(int v)
        {
            return v >= 0 ? v.ToString() : "\u2066−" + (-v) + "\u2069";
        }

        public static string PointsLine(int total, int gap)
        {
            // A gap of zero or less means this total is the lowest, so no gap is shown.
            return gap <= 0
                ? H.T("game.match_points", Num(total))
                : H.T("kkend.points_gap", Num(total), Num(gap));
        }

        public static string GapLine(int gap)
        {
            // The leader gets an empty string.
            return gap <= 0 ? "" : H.T("kkend.gap", Num(gap));
        }

        /// <summary>
        /// Names come from each seat's cast entry; rounds played is the length of the round
        /// history.
        /// </summary>
        public static string Headline(FenverelState g, TeamLayout teams)
        {
            var seats = g.Config.SeatCount;
            var names = new string[seats];
            for (var i = 0; i < seats; i++)
            {
                names[i] = SeatCast.At(seats, i).DisplayName;
            }
            return Headline(g.RoundHistory.Count, g.Totals, names, teams);
        }

        /// <summary>
        /// Fewer than two totals give an empty string. The leader has the lowest total, and a zero
        /// gap picks the tie text. For example, solo totals [40,25,25] rank [1,2,0] with gap 0, so
        /// the tie text names seats 1 and 2.
        /// </summary>
        public static string Headline(int rounds, IReadOnlyList<int> totals,
                                      IReadOnlyList<string> names, TeamLayout teams)
        {
            if (totals.Count < 2)
            {
                return "";
            }
            if (teams != null)
            {
                var pair = TeamScoring.Totals(teams, totals);
                var ranked = TeamScoring.Ranking(teams, totals);
                var leader = ranked[0];
                var second = ranked[1];
                // Second team's total minus the leader's; zero means tied.
                var lead = pair[second] - pair[leader];
                return lead <= 0
                    ? H.T("kkend.team_headline_tie", rounds, TeamLabel(teams, leader, names),
                          TeamLabel(teams, second, names), Num(pair[leader]))
                    : H.T("kkend.team_headline", rounds, TeamLabel(teams, leader, names),
                          Num(pair[leader]), Num(lead), TeamLook.Name(second));
            }
            var ranking = new int[totals.Count];
            for (var i = 0; i < ranking.Length; i++)
            {
                ranking[i] = i;
            }
            Array.Sort(ranking, (a, b) =>
            {
                var cmp = totals[a].CompareTo(totals[b]);
                return cmp != 0 ? cmp : a.CompareTo(b);
            });
            var win = ranking[0];
            var under = ranking[1];
            var gap = totals[under] - totals[win];
            return gap <= 0
                ? H.T("kkend.headline_tie", rounds, names[win], names[under], Num(totals[win]))
                : H.T("kkend.headline", rounds, names[win], Num(totals[win]),
                      Num(gap), names[under]);
        }

        /// <summary>
        /// Reads only the first two members of the team.
        /// </summary>
        static string TeamLabel(TeamLayout teams, int team, IReadOnlyList<string> names)
        {
            var seats = teams.Members(team);
            return TeamLook.Name(team) + " (" + H.T("pairs.and", names[seats[0]], names[seats[1]]) + ")";
        }

        /// <summary>
        /// Shows each of the first two members with their own seat total, not the team sum.
        /// </summary>
        public static string MembersLine(TeamLayout teams, int team, IReadOnlyList<int> totals,
                                         IReadOnlyList<string> names)
        {
            var seats = teams.Members(team);
            return names[seats[0]] + " " + Num(totals[seats[0]])
                 + " · " + names[seats[1]] + " " + Num(totals[seats[1]]);
        }
    }
}
