/*
 * Tracks one match and records each round and the match end to local progress. For a signed-in
 * user it also posts rounds and final totals to the server through a queue that runs one step at a
 * time. The first round post creates the match and keeps its id; later posts reuse it, and Finish
 * sends final totals along with how many round posts succeeded. A failed request sets _broken, so
 * the remaining steps are skipped and rewards are marked failed. Without a sign-in, a room match
 * instead credits podium coins on the device.
 */
using System;
using System.Collections.Generic;
using Fenverel.Domain.Bint;
using Fenverel.Core.Net;
using Fenverel.Progress;
using Fenverel.Shell.Data;
using Fenverel.Store;
using Fenverel.Table;
using UnityEngine;

namespace Fenverel.Bint
{
    /// <summary>Reports finished rounds for server-side coins/VIP.</summary>
    public sealed class BintMatchReport
    {
        const int RoundsTarget = 5;
        static int[] Podium => MatchRewards.Podium;
        /// <summary>
        /// _userId is null unless the session is signed in remotely, and that null check gates all
        /// server work.
        /// </summary>
        readonly string _roomId, _roomName, _userId;
        string _matchId;
        bool _broken;
        int _reported;
        bool _finished;
        MatchRewards _rewards;
        /// <summary>
        /// Starting at -1 lets the first round through, while a repeated report of the same round
        /// is dropped.
        /// </summary>
        int _lastRound = -1;

        /// <summary>The rewards shown on the end panel: the server's when signed in, else device-credited for a room, else none.</summary>
        public MatchRewards Rewards(BintView view)
        {
            // For a signed-in user the constructor has already set server rewards, so those are
            // returned here.
            if (_rewards != null) return _rewards;
            int seats = view != null ? view.N : _seats;
            // Device rewards need both a room name and a view; in every other case no rewards are
            // shown.
            _rewards = _roomName != null && view != null
                ? MatchRewards.Device(seats, Ranking(view), view.Me)
                : MatchRewards.None(MatchRewards.Kind.Friendly, seats);
            return _rewards;
        }
        /// <summary>
        /// Totals {10, 4, 4, 7} with Winner 3 rank as [3, 1, 2, 0].
        /// </summary>
        static int[] Ranking(BintView v)
        {
            // The winner comes first; after that, lower totals rank higher,
            // and equal totals fall back to seat order.
            var ids = new List<int>();
            for (int i = 0; i < v.N; i++) ids.Add(i);
            ids.Sort((a, b) =>
            {
                if (v.Winner >= 0)
                {
                    if (a == v.Winner && b != v.Winner) return -1;
                    if (b == v.Winner && a != v.Winner) return 1;
                }
                int c = v.Totals[a].CompareTo(v.Totals[b]);
                // Ties fall back to seat index, so every pair has a definite order and the sort
                // gives the same result each time.
                return c == 0 ? a.CompareTo(b) : c;
            });
            return ids.ToArray();
        }

        public BintMatchReport(string roomId, string roomName, int seats = 4)
        {
            _roomId = roomId;
            _roomName = roomName;
            _seats = seats;
            _userId = Session.SignedInRemote ? Session.UserId : null;
            if (_userId != null) _rewards = MatchRewards.Server(
                _roomId != null ? MatchRewards.Kind.Room : MatchRewards.Kind.Friendly, seats);
        }
        readonly int _seats;

        // Requests go out one at a time, in order, so that two round posts
        // can't start two matches for one room.
        readonly Queue<Func<Awaitable>> _steps = new();
        bool _running;

        public void OnRoundEnded(BintView view)
        {
            if (view == null || view.Last == null || view.Last.Round == _lastRound) return;
            try
            {
                // This is set before the work below, so a round that throws is not retried.
                _lastRound = view.Last.Round;
                int me = view.Me;
                int myDelta = DeltaOf(view.Last, me);
                // Ties count as fewest; deltas {3, 5, 3} with me at seat 0 stay true.
                bool fewest = true;
                foreach (var s in view.Last.Seats)
                    if (s.Delta < myDelta) fewest = false;
                // Progress is recorded for every player, before the sign-in check.
                ProgressRoutes.RecordRound(fewest, false);
                if (_userId == null) return;
                // The body is built now, so the queued post sends this round's data even when it
                // runs later.
                var body = RoundBody(view.Last);
                Enqueue(() => SendRound(view.N, body));
            }
            catch (Exception e) { Debug.LogWarning("[BintMatchReport] " + e.Message); }
        }

        public void OnGameEnded(BintView view)
        {
            if (view == null || _finished) return;
            // This reports the final round if no round report has covered it; the _lastRound check
            // drops a repeat.
            OnRoundEnded(view);
            _finished = true;
            try
            {
                var ranking = Ranking(view);
                // Ranking puts the winner first, so a match counts as won only when that seat is
                // Me.
                ProgressRoutes.RecordMatch(ranking[0] == view.Me);
                if (_userId != null)
                {
                    // The totals are copied because Finish may run later from the queue.
                    var totals = (int[])view.Totals.Clone();
                    if (_broken) _rewards?.Fail();
                    else Enqueue(() => Finish(totals, view.Me));
                }
                else if (_roomName != null)
                {
                    // Podium coins are paid only for room games played without a sign-in.
                    PayPodium(ranking, view.Me);
                }
            }
            catch (Exception e) { Debug.LogWarning("[BintMatchReport] " + e.Message); }
        }

        static int DeltaOf(RoundResult r, int seat)
        {
            foreach (var s in r.Seats)
                if (s.Seat == seat) return s.Delta;
            return 0;
        }

        static void PayPodium(int[] ranking, int me)
        {
            int place = Array.IndexOf(ranking, me);
            // Places past the end of the podium table get nothing.
            if (place < 0 || place >= Podium.Length) return;
            WalletStore.CreditOffline(Podium[place], 0);
        }

        static Dictionary<string, object> RoundBody(RoundResult r)
        {
            var deltas = new Dictionary<string, object>();
            foreach (var s in r.Seats) deltas[s.Seat.ToString()] = s.Delta;
            return new Dictionary<string, object>
            {
                ["roundNumber"] = r.Round,
                ["dealerSeat"] = r.Dealer,
                ["endingKind"] = "normal",
                ["perSeatQaid"] = deltas,
            };
        }

        void Enqueue(Func<Awaitable> step)
        {
            _steps.Enqueue(step);
            // The runner starts only when it is idle; a running loop picks up steps added during
            // an await.
            if (!_running) Run();
        }

        async void Run()
        {
            _running = true;
            while (_steps.Count > 0)
            {
                var step = _steps.Dequeue();
                // Once broken, the remaining steps are dequeued and dropped without running.
                if (_broken) continue;
                try { await step(); }
                catch (Exception e) { Fail(e.Message); }
            }
            _running = false;
        }

        void Fail(string why)
        {
            _broken = true;
            _rewards?.Fail();
            Debug.LogWarning("[BintMatchReport] stopped: " + why);
        }

        async Awaitable SendRound(int seats, Dictionary<string, object> round)
        {
            // The first round post creates the match: seat 0 carries the user id, and every other
            // seat is flagged as a bot.
            if (_matchId == null)
            {
                // Seat 0 is the signed-in player; every other seat is a bot.
                var players = new List<object>();
                for (int i = 0; i < seats; i++)
                    players.Add(i == 0
                        ? (object)new Dictionary<string, object>
                            { ["seatIndex"] = i, ["userId"] = _userId, ["isBot"] = false }
                        : new Dictionary<string, object> { ["seatIndex"] = i, ["isBot"] = true });
                var start = new Dictionary<string, object>
                {
                    ["game"] = "bint",
                    ["mode"] = _roomId == null ? "quick" : "room",
                    ["seatCount"] = seats,
                    ["roundsTarget"] = RoundsTarget,
                    ["players"] = players,
                };
                if (_roomId != null) start["roomId"] = _roomId;
                var resp = await Api.Post("/matches", start);
                // The match id is kept only if the response is ok and its "id" is a string.
                _matchId = resp.Ok && resp.Map != null && resp.Map.TryGetValue("id", out var mid)
                    ? mid as string : null;
                if (_matchId == null) { Fail("start " + resp.Status); return; }
                // This runs once per match, right after the match is created.
                VipXp.Reset();
            }
            var res = await Api.Post("/matches/" + _matchId + "/rounds", round);
            if (!res.Ok) { Fail("round " + res.Status); return; }
            // This counts only round posts that succeeded; Finish sends it as roundsPlayed.
            _reported++;
        }

        async Awaitable Finish(int[] totals, int me)
        {
            // With no match id, no round was ever posted, so rewards fail without a request.
            if (_matchId == null) { _rewards?.Fail(); return; }
            var seats = new List<object>();
            for (int i = 0; i < totals.Length; i++)
                seats.Add(new Dictionary<string, object> { ["seatIndex"] = i, ["finalQaid"] = totals[i] });
            var res = await Api.Post("/matches/" + _matchId + "/finish",
                new Dictionary<string, object> { ["roundsPlayed"] = _reported, ["seats"] = seats });
            if (!res.Ok) { Fail("finish " + res.Status); return; }
            VipXp.Absorb(res.Map);
            if (_rewards != null)
            {
                // Settled rewards share their multiplier; rewards still pending after a failed
                // settle are marked failed.
                if (_rewards.Settle(res.Map, _userId, me))
                {
                    _rewards.ShareMultiplier();
                }
                else if (_rewards.Pending)
                {
                    _rewards.Fail();
                }
            }
            // The wallet refreshes only after a successful finish.
            await WalletStore.Refresh();
        }
    }
}
