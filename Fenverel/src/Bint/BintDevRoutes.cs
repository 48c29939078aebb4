/*
 * Maps a route name to a ready-built Bint screen. BintDevRoutes.Named covers table, deal, pass,
 * play, spectator, voice, chat, ledger, special-card and invitation scenes, and
 * BintEndRoutes.Named covers the finished-game reward sheets. Each scene starts from a
 * BintFixtures state built from a seat count and seed, wrapped in BintScreen.DevOptions. Timed
 * Steps in those options then drive the controller, board or HUD once the screen is open. Some
 * routes scan seeds in order until the fixture reaches the wanted moment, so a name always gives
 * the same frame. An unknown name, or a scan that finds no fitting seed, returns null.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Text;
using Fenverel.App;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Domain.Bint;
using Fenverel.Online;
using Fenverel.Social;
using Fenverel.Table;

namespace Fenverel.Bint
{
    /// <summary>Deterministic local Bint screens for Unity/mobile smoke.</summary>
    public static class BintDevRoutes
    {
        // Competition block spliced into the spectator match fixture.
        private const string CompetitionJson = "\"competition\":{\"tournamentId\":\"r22-l-run\",\"rounds\":3,\"extraRounds\":0,\"goal\":{\"kind\":\"league\"}},";

        /// <summary>
        /// Returns null for names outside the switch, and also for listed routes whose fixture
        /// search can fail (bint_fasl, the Sawa routes and the arrow routes), so callers must
        /// handle null even for known names.
        /// </summary>
        public static KkScreen? Named(string name)
        {
            switch (name)
            {
                case "bint_table":
                    // The second Screen argument is the seed; with the same seed and fixture, a
                    // route opens the same state every time.
                    return Screen(4, 0, Opt(BintFixtures.Fresh(4, 0)));
                case "bint_watch":
                    // Watch routes open a spectator session built from the fixture rather than a
                    // local seat, so no private hand is shown.
                    return Watch(BintFixtures.Play(4, 0, 2, 2));
                case "bint_watch_pass":
                    return Watch(BintFixtures.PassPartial(4, 0));
                case "bint_watch5":
                    return Watch(BintFixtures.Play(5, 0, 2, 2));
                case "bint_table5":
                    return Screen(5, 0, Opt(BintFixtures.Fresh(5, 0)));
                case "bint_arrow":
                    // Arrow's second argument is the seat whose turn is wanted: 2 here, 1 and 3
                    // for the right and left variants.
                    return Arrow(4, 2);
                case "bint_arrow_right":
                    return Arrow(4, 1);
                case "bint_arrow_left":
                    return Arrow(4, 3);
                case "bint_arrow5":
                    return Arrow(5, 3);
                case "bint_arrow5_right":
                    return Arrow(5, 1);
                // Unlike the other table routes, this one runs with seed 3.
                case "bint_dealer":
                    // Cut for the round's dealer, then the animated deal.
                    return Screen(4, 3, new BintScreen.DevOptions { DealerPick = true, AnimateDeal = true });
                case "bint_deal":
                    return Screen(4, 0, new BintScreen.DevOptions { AnimateDeal = true });
                case "bint_deal5":
                    return Screen(5, 0, new BintScreen.DevOptions { AnimateDeal = true });
                case "bint_pass":
                    // The step fires at the default 0.3 s mark and only selects cards; nothing
                    // confirms the pass, so the selection stays on screen.
                    return Screen(4, 0, Opt(BintFixtures.PassPartial(4, 0), (c, b, h) => SelectPass(c)));
                case "bint_pass5":
                    return Screen(5, 0, Opt(BintFixtures.PassPartial(5, 0), (c, b, h) => SelectPass(c)));
                case "bint_pass_wait":
                    // Selecting then confirming leaves the local seat done while the fixture's
                    // other seats have not passed yet.
                    return Screen(4, 0, Opt(BintFixtures.PassPartial(4, 0), (c, b, h) =>
                    {
                        SelectPass(c);
                        c.ConfirmPass();
                    }));
                case "bint_pass_done":
                    // Same steps as bint_pass_wait, but fired at 0.6 s and with Clock off.
                    return Screen(4, 0, Opt(BintFixtures.PassPartial(4, 0), (c, b, h) =>
                    {
                        SelectPass(c);
                        c.ConfirmPass();
                    }, 0.6f, clock: false));
                case "bint_none":
                    return Screen(4, 0, Opt(BintFixtures.Window(4, 0, 4)));
                case "bint_window":
                    return Screen(4, 0, Opt(BintFixtures.WindowWithDeclaration(4, 0)));
                case "bint_window5":
                    return Screen(5, 0, Opt(BintFixtures.WindowWithDeclaration(5, 0)));
                case "bint_play":
                    return Screen(4, 0, Opt(BintFixtures.Play(4, 0, 2, 2)));
                case "bint_emote":
                    {
                        var o = Opt(BintFixtures.Play(4, 0, 2, 2));
                        // Social picks which social layer the table draws; these two routes use
                        // the "emote" and "sheet" values.
                        o.Social = "emote";
                        return Screen(4, 0, o);
                    }
                case "bint_emote_sheet":
                    {
                        var o = Opt(BintFixtures.Play(4, 0, 2, 2));
                        o.Social = "sheet";
                        return Screen(4, 0, o);
                    }
                case "bint_voice":
                    return Voice(4, "voice");
                case "bint_voice_speaking":
                    return Voice(4, "voice_speaking");
                case "bint_voice_muted":
                    return Voice(4, "voice_muted");
                case "bint_voice_blocked":
                    return Voice(4, "voice_blocked");
                case "bint_voice_sheet":
                    return Voice(4, "voice_sheet");
                case "bint_voice5":
                    return Voice(5, "voice_speaking");
                case "bint_chat":
                    return Voice(4, "chat");
                case "bint_chat_quick":
                    return Voice(4, "chat_quick");
                case "bint_chat_line":
                    return Voice(4, "chat_line");
                case "bint_chat5":
                    return Voice(5, "chat_line");
                case "bint_watch_chat":
                    return Watch(BintFixtures.Play(4, 0, 2, 2), "watch_chat");
                case "bint_watch_chat_line":
                    return Watch(BintFixtures.Play(4, 0, 2, 2), "watch_chat_line");
                case "bint_watch_chat_line5":
                    return Watch(BintFixtures.Play(5, 0, 2, 2), "watch_chat_line");
                case "bint_watch_comp":
                    return Watch(BintFixtures.Play(4, 0, 2, 2), "watch_comp", true);
                case "bint_watch_comp5":
                    return Watch(BintFixtures.Play(5, 0, 2, 2), "watch_comp", true);
                case "bint_play_lead":
                    return Screen(4, 0, Opt(BintFixtures.Play(4, 0, 3, 0)));
                case "bint_play5":
                    return Screen(5, 0, Opt(BintFixtures.Play(5, 0, 2, 3)));
                case "bint_play5_four":
                    return Screen(5, 0, Opt(BintFixtures.Play(5, 0, 2, 4)));
                case "bint_play_three":
                    return Screen(4, 0, Opt(BintFixtures.Play(4, 0, 2, 3)));
                case "bint_watch5_four":
                    return Watch(BintFixtures.Play(5, 0, 2, 4));
                case "bint_auto":
                    // DevAuto is called once at the default 0.3 s mark.
                    return Screen(4, 0, Opt(BintFixtures.Play(4, 0, 2, 2), (c, b, h) => c.DevAuto()));
                case "bint_trick":
                    return Trick(4, 0, queen: false);
                case "bint_trick5":
                    return Trick(5, 0, queen: false);
                case "bint_queen":
                    return Trick(4, 0, queen: true);
                case "bint_round_end":
                    return Screen(4, 0, Opt(BintFixtures.RoundEnd(4, 0)));
                case "bint_round_end5":
                    return Screen(5, 0, Opt(BintFixtures.RoundEnd(5, 0)));
                case "bint_fasl":
                    {
                        // FaslPending can return null, in which case the route yields null;
                        // otherwise the HUD's DevNext runs at 1 s.
                        var s = BintFixtures.FaslPending(4, 0);
                        return s == null ? null : Screen(4, 0,
                            Opt(s, (c, b, h) => h.DevNext(), at: 1f));
                    }
                case "bint_game_end":
                    return Screen(4, 0, Opt(BintFixtures.GameEnd(4, 0)));
                case "bint_ledger":
                    // The ledger opens on its default tab at 0.3 s, after the fixture state is on
                    // the table.
                    return Screen(4, 0, Opt(BintFixtures.Play(4, 0, 5, 1),
                        (c, b, h) => h.OpenLedger()));
                case "bint_ledger_pass":
                    // The ledger opened while the hand is still passing.
                    return Screen(4, 0, Opt(BintFixtures.PassPartial(4, 0, 2),
                        (c, b, h) => h.OpenLedger()));
                case "bint_ledger_history":
                    // The ledger on its History tab with several round lines.
                    return Screen(4, 0, Opt(BintFixtures.Play(4, 0, 5, 1, round: 3),
                        (c, b, h) => h.OpenLedger(BintLedger.Tab.History)));
                case "bint_ledger_between":
                    // The round just ended but the next has not been dealt yet.
                    return Screen(4, 0, Opt(BintFixtures.RoundEnd(4, 0, 3), (c, b, h) => h.OpenLedger(), 1.2f));
                case "bint_piles":
                    return Screen(4, 0, Opt(BintFixtures.Piles(4, 0)));
                case "bint_piles5":
                    return Screen(5, 0, Opt(BintFixtures.Piles(5, 0)));
                case "bint_trick_fly":
                    return TrickFly(4, 0);
                case "bint_trick_fly5":
                    return TrickFly(5, 0);
                case "bint_special_queen":
                    // DevSpecial is given a card and a winning seat; the two routes also fire at
                    // different times, 2.1 s and 1.85 s.
                    return Screen(4, 0, Opt(BintFixtures.Play(4, 0, 2, 2),
                        (c, b, h) => h.DevSpecial(Bc.QueenOfSpades, seat: 1), at: 2.1f));
                case "bint_special_ten":
                    return Screen(4, 0, Opt(BintFixtures.Play(4, 0, 2, 2),
                        (c, b, h) => h.DevSpecial(Bc.TenOfDiamonds, seat: 2), at: 1.85f));
                case "bint_sawa_ready":
                    return Sawa(say: false);
                case "bint_sawa_demo":
                    return Sawa(say: true);
                case "bint_invite_demo":
                    {
                        // The captured go callback is shared between the hook installed at 0.3 s
                        // and the step at 5.5 s.
                        Action? leave = null;
                        // At 0.3 s the step replaces InviteGate.AskHook with a hook that records
                        // the go callback and opens an InviteLeaveSheet on the router instead of
                        // asking normally.
                        var demo = Opt(BintFixtures.Play(4, 0, 6, 1, round: 1),
                            (c, b, h) => InviteGate.AskHook =
                                (stack, online, stay, go) =>
                                {
                                    leave = go;
                                    ((Router)stack).Open(new InviteLeaveSheet(online, stay, go));
                                }, clock: false);
                        // At 2 s a join by the fixed room code is requested; if JoinRoomByCode is
                        // not set, the null-conditional call does nothing.
                        demo.Steps.Add((2f, (c, b, h)
                            => SocialRoutes.JoinRoomByCode?.Invoke("K7Q2M9")));
                        // At 5.5 s the recorded go callback runs as if the leave choice were
                        // taken; if the sheet never opened, leave is still null and nothing
                        // happens.
                        demo.Steps.Add((5.5f, (c, b, h) => leave?.Invoke()));
                        return Screen(4, 0, demo);
                    }
                case "bint_menu":
                    return Screen(4, 0, Opt(BintFixtures.Play(4, 0, 2, 2),
                        (c, b, h) => h.OpenMenu()));
                default:
                    return null;
            }
        }

        /// <summary>A hand where seat 0 may announce Sawa at trick seven or later. With
        /// <paramref name="say"/>, a later step makes the announcement.</summary>
        private static KkScreen? Sawa(bool say)
        {
            // Tries seeds 0 to 399 and stops at the first one whose play reaches a fresh trick,
            // numbered seven or later, led by seat 0 while BintRules.SawaSeatOf names seat 0.
            for (long seed = 0; seed < 400; seed++)
            {
                var announced = BintFixtures.Until(4, seed, x =>
                    x.Phase == BintPhase.Play && x.TrickCards.Count == 0 && x.Turn == 0
                        && x.TrickNo >= 7 && BintRules.SawaSeatOf(x) == 0);
                // The result is tested again rather than trusted, so a seed whose run never meets
                // the condition is skipped.
                if (announced.Phase == BintPhase.Play && announced.Turn == 0
                    && BintRules.SawaSeatOf(announced) == 0 && announced.TrickNo >= 7)
                {
                    var o = Opt(announced, clock: false);
                    if (say)
                        o.Steps.Add((5.6f, (c, b, h) => c.Sawa()));
                    // The matching seed is passed on together with the found state.
                    return Screen(4, seed, o);
                }
            }
            return null;
        }

        /// <summary>
        /// Builds DevOptions holding the starting state and Clock flag, plus at most one step at
        /// time at (default 0.3 s). Callers append more (time, action) pairs to Steps afterwards.
        /// </summary>
        private static BintScreen.DevOptions Opt(BintState initial,
            Action<BintController, BintBoard, BintHud>? step = null, float at = 0.3f, bool clock = true)
        {
            var o = new BintScreen.DevOptions { Initial = initial, Clock = clock };
            if (step != null) o.Steps.Add((at, step));
            return o;
        }

        /// <summary>
        /// Selects every second card, starting from the first, until PassCount cards are chosen.
        /// For example, PassCount 3 toggles hand[0], hand[2] and hand[4]. The hand must therefore
        /// hold at least 2 × PassCount − 1 cards.
        /// </summary>
        private static void SelectPass(BintController c)
        {
            var hand = c.View.Hand;
            for (var i = 0; i < c.View.PassCount; i++)
                c.TogglePass(hand[i * 2]);
        }

        /// <summary>Jumps from the state before a completed trick to the state after it, then pauses.</summary>
        private static KkScreen Trick(int seats, long seed, bool queen)
        {
            // Both fixtures return the state after the trick and give the state before it through
            // the out parameter. The queen variant uses QueenTrick; otherwise AnyTrick is called
            // with 3.
            var after = queen ? BintFixtures.QueenTrick(seats, seed, out var before)
                : BintFixtures.AnyTrick(seats, seed, 3, out before);
            // At 0.4 s the table jumps straight to the after state and pauses, so the finished
            // trick stays frozen with the clock off.
            var o = Opt(before, (c, b, h) => { c.DevJump(after); c.Paused = true; },
                       at: 0.4f, clock: false);
            return Screen(seats, seed, o);
        }

        /// <summary>The trick-complete story at a readable pace — the cards fly slowly
        /// (BintBoard.DevSweepSlow 4.0), then the table pauses.</summary>
        private static KkScreen TrickFly(int seats, long seed)
        {
            // Like Trick, but the board's sweep speed is changed before the jump and the pause
            // comes later.
            var after = BintFixtures.AnyTrick(seats, seed, 3, out var before);
            // DevSweepSlow is set before DevJump so the slower sweep is already in place when the
            // jump happens.
            var o = Opt(before, (c, b, h) => { b.DevSweepSlow = 4.0f; c.DevJump(after); },
                       at: 0.4f, clock: false);
            // Pausing at 2.0 s, 1.6 s after the jump, lets the slowed cards travel before the
            // table freezes.
            o.Steps.Add((2.0f, (c, b, h) => c.Paused = true));
            return Screen(seats, seed, o);
        }

        /// <summary>Finds a seed where trick two has at least one card down and it is seat
        /// <paramref name="seat"/>'s turn, then pauses there.</summary>
        private static KkScreen? Arrow(int seats, int seat)
        {
            BintState? before = null;
            // Tries seeds 0 to 79; the before == null test ends the loop at the first match.
            for (long seed = 0; seed < 80 && before == null; seed++)
            {
                var x = BintFixtures.Until(seats, seed, s =>
                    s.Phase == BintPhase.Play && s.TrickNo == 2 && s.TrickCards.Count >= 1
                        && s.Turn == seat);
                // The check is repeated on the returned state, so a run that stops short of the
                // condition is not used.
                if (x.Phase == BintPhase.Play && x.TrickNo == 2 && x.Turn == seat)
                    before = x;
            }
            if (before == null) return null;
            // The found state is shown, paused at 0.3 s.
            return Screen(seats, 0, Opt(before, (c, b, h) => c.Paused = true));
        }

        private static KkScreen Watch(BintState state, string social = "watch_table",
            bool competition = false)
        {
            // The view is built from seat 0, then stripped of everything private: Me is set to −1
            // and the hand, own pass picks and received cards are emptied, so the spectator state
            // carries no seat's cards.
            var view = BintView.From(state, 0);
            view.Me = -1;
            view.Hand = Array.Empty<int>();
            view.PassMine = Array.Empty<int>();
            view.Received = Array.Empty<int>();
            var players = new StringBuilder();
            // Seats 0 and 2 get fixed human entries with user ids and avatars; every other seat is
            // a bot with an empty name.
            for (var i = 0; i < view.N; i++)
            {
                if (i > 0) players.Append(',');
                players.Append(i switch
                {
                    0 => "{\"seat\":0,\"userId\":\"a\",\"name\":\"أحمد\",\"avatarId\":\"abdullah\",\"isBot\":false}",
                    2 => "{\"seat\":2,\"userId\":\"b\",\"name\":\"ريم\",\"avatarId\":\"reem\",\"isBot\":false}",
                    _ => "{\"seat\":" + i + ",\"isBot\":true,\"name\":\"\"}",
                });
            }
            // The competition block ends in a comma, so when included it sits between the
            // "waiting" and "state" keys and the JSON stays valid. mySeat is null and spectator is
            // true, matching the stripped view.
            var match = Core.Json.Json.Parse("{\"matchId\":\"dev.bint.watch\",\"game\":\"bint\"," +
                "\"spectator\":true,\"mySeat\":null,\"players\":[" + players +
                "],\"waiting\":[]," + (competition ? CompetitionJson : "") +
                "\"state\":" + Domain.Json.Encode(view.ToJson()) + "}");
            // The parsed object is cast to a dictionary, which holds because the text always
            // starts with an object.
            var session = BintOnlineSession.SpectatorFixture(
                (Dictionary<string, object?>)match!, "dev-room");
            // RecordMatch is false, and when competition is on, the table info uses the same
            // tournament id as the JSON block.
            return new BintScreen(new BintArgs { Seats = view.N, Online = session, RoomId = "dev-room",
                RecordMatch = false,
                Competition = competition
                    ? new Tournaments.CompetitionTableInfo("r22-l-run", true, new Tournaments.FixtureCompetitions())
                        { Game = Tournaments.CompGame.Bint }
                    : null })
                { Dev = new BintScreen.DevOptions { Social = social } };
        }

        /// <summary>A Bint table carrying the voice cluster; <paramref name="social"/> picks the
        /// voice pose, the blocked note, the device sheet, or the chat layer.</summary>
        private static KkScreen Voice(int seats, string social)
        {
            // Clock is set explicitly to true; the social value picks the voice or chat layer the
            // table shows.
            var o = Opt(BintFixtures.Play(seats, 0, 2, 2), clock: true);
            o.Social = social;
            return Screen(seats, 0, o);
        }

        /// <summary>
        /// Every local table route funnels through here; PlayerName is left null, and only the seat
        /// count, seed and dev options vary.
        /// </summary>
        private static KkScreen Screen(int seats, long seed, BintScreen.DevOptions dev)
            => new BintScreen(new BintArgs { Seats = seats, Seed = seed, PlayerName = null }) { Dev = dev };
    }

    /// <summary>
    /// Deterministic game-end frames for the Bint receipt gallery — the settled sheet each
    /// <see cref="MatchRewards.Kind"/> and outcome draws, with nothing to fetch.
    /// </summary>
    internal static class BintEndRoutes
    {
        /// <summary>
        /// Parses names shaped like bint_end_&lt;outcome&gt;[_&lt;link&gt;]. For example,
        /// "bint_end_win5_device" gives outcome "win5", so won is true, seats is 5 and link is
        /// "device". "bint_end_loss" gives a 4-seat loss with the default "room" link. A null name,
        /// another prefix or an outcome not starting with win or loss returns null.
        /// </summary>
        public static KkScreen? Named(string name)
        {
            if (name == null || !name.StartsWith("bint_end_", StringComparison.Ordinal))
                return null;
            var parts = name.Substring("bint_end_".Length).Split('_');
            var outcome = parts[0];
            bool won;
            if (outcome.StartsWith("win", StringComparison.Ordinal)) won = true;
            else if (outcome.StartsWith("loss", StringComparison.Ordinal)) won = false;
            else return null;
            var seats = outcome.EndsWith("5", StringComparison.Ordinal) ? 5 : 4;
            var link = parts.Length > 1 ? parts[1] : "room";
            // Seed returns −1 when no game in its range ends the way the scenario needs, and the
            // route then yields null.
            var seed = Seed(seats, won);
            if (seed < 0) return null;

            Func<BintView, MatchRewards> rewards;
            switch (link)
            {
                case "room":
                    // Seats 0 and 1 count as humans, and the result settles at once.
                    rewards = v => Settled(v, MatchRewards.Kind.Room, new[] { 0, 1 }, after: 0f);
                    break;
                case "humans":
                    // Listing seats 0 to 4 makes every seat human; at four seats, index 4 simply
                    // never matches.
                    rewards = v => Settled(v, MatchRewards.Kind.Room, new[] { 0, 1, 2, 3, 4 }, after: 0f);
                    break;
                // The server's number landing after the sheet is already up.
                case "pending":
                    // Same players as "room", but the settle waits 2.5 s.
                    rewards = v => Settled(v, MatchRewards.Kind.Room, new[] { 0, 1 }, after: 2.5f);
                    break;
                case "device":
                    // Local rewards built from the final ranking and the viewer's seat, with no
                    // server result.
                    rewards = v => MatchRewards.Device(v.N, BintPanelUi.Ranking(v), v.Me);
                    break;
                case "friendly":
                    rewards = v => Settled(v, MatchRewards.Kind.Friendly, new[] { 0 }, after: 0f);
                    break;
                case "competition":
                    rewards = v => Settled(v, MatchRewards.Kind.Competition, new[] { 0, 1, 2, 3, 4 }, after: 0f);
                    break;
                case "failed":
                    rewards = v =>
                    {
                        // A server-kind reward object is put into its failed state without ever
                        // being settled.
                        var r = MatchRewards.Server(MatchRewards.Kind.Room, v.N);
                        r.Fail();
                        return r;
                    };
                    break;
                default:
                    return null;
            }

            // However many times the screen calls Rewards, the ??= runs the chosen builder once
            // and returns that same object afterwards, so a pending route starts only one delayed
            // settle.
            MatchRewards? made = null;
            var o = new BintScreen.DevOptions
            {
                Initial = BintFixtures.GameEnd(seats, seed),
                Clock = false,
                Rewards = v => made ??= rewards(v)
            };
            return new BintScreen(new BintArgs { Seats = seats, Seed = seed }) { Dev = o };
        }

        /// <summary>First seed the Finished screen opens with the human standing the scenario needs.</summary>
        private static long Seed(int seats, bool won)
        {
            // Scans seeds 0 to 59 and skips any whose game did not reach Finished. A win needs
            // seat 0 as Winner; a loss needs seat 0 among Losers.
            for (long seed = 0; seed < 60; seed++)
            {
                var s = BintFixtures.GameEnd(seats, seed);
                if (s.Phase != BintPhase.GameOver) continue;
                if (won ? s.Winner == 0 : Array.IndexOf(s.Losers, 0) >= 0)
                    return seed;
            }
            return -1L;
        }

        /// <summary>
        /// Builds a server-shaped finished-match result for every seat. Placement is the seat's
        /// index in the ranking plus one.
        /// </summary>
        private static MatchRewards Settled(Domain.Bint.BintView v, MatchRewards.Kind kind, int[] humans, float after)
        {
            var r = MatchRewards.Server(kind, v.N);
            var ranking = BintPanelUi.Ranking(v);
            var players = new System.Collections.Generic.List<object>();
            for (var i = 0; i < v.N; i++)
            {
                var human = Array.IndexOf(humans, i) >= 0;
                int p = Array.IndexOf(ranking, i);
                // Stakes rooms pay the podium; practice, friendly and seasons pay nothing up front.
                int coins = kind == MatchRewards.Kind.Room && human && p < MatchRewards.Podium.Length
                    ? MatchRewards.Podium[p] : 0;
                // Humans earn 1 XP, plus one per history line, plus 1 for first place; with 3
                // history lines, the winner gets 5. Bots earn nothing.
                int xp = human ? 1 + v.History.Count + (p == 0 ? 1 : 0) : 0;
                players.Add(new System.Collections.Generic.Dictionary<string, object?>
                {
                    ["seatIndex"] = (long)i,
                    ["userId"] = human ? "u" + i : null,
                    ["isBot"] = !human,
                    ["placement"] = (long)(p + 1),
                    ["coinsAwarded"] = (long)coins,
                    ["xpAwarded"] = (long)xp,
                    ["xpMultiplier"] = 1L,
                });
            }
            var match = new System.Collections.Generic.Dictionary<string, object>
            {
                ["status"] = "finished",
                ["players"] = players,
            };
            // An after value of zero or less settles at once, so the sheet opens already settled;
            // otherwise settling is deferred.
            if (after <= 0f)
                r.Settle(match, "u0", v.Me, false);
            else
                Later(r, match, v.Me, after);
            return r;
        }

        /// <summary>
        /// Async void: it returns to Settled at its first await, so Settled hands back an unsettled
        /// object. The sheet then shows it pending until Unity's awaitable finishes waiting after
        /// seconds and Settle runs.
        /// </summary>
        private static async void Later(MatchRewards r,
            System.Collections.Generic.Dictionary<string, object> match, int me, float after)
        {
            await UnityEngine.Awaitable.WaitForSecondsAsync(after);
            r.Settle(match, "u0", me, false);
        }
    }
}
