// The store, themes, daily tasks and lobby messages through the project's own code (StoreService, the installed
// UnityIapStore, ThemesStore, DailyTasksStore, EngagementApi), against the GameServer stand-in in-process.
using System;
using System.Collections.Generic;
using System.Linq;
using Fenverel.Core.Net;
using Fenverel.Domain;
using Fenverel.Engagement;
using Fenverel.GameServer;
using Fenverel.Progress;
using Fenverel.Shell.Data;
using Fenverel.Store;
using Fenverel.Table;
using Fenverel.Tests;
using Fenverel.Themes;
using Microsoft.Extensions.DependencyInjection;
using UnityEngine;
using UnityEngine.Purchasing;
using Xunit;
using StorePurchase = Fenverel.Store.PurchaseOutcome;
using ThemePurchase = Fenverel.Themes.PurchaseOutcome;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fenverel.Store.Tests
{
    /// <summary>The server in-process with a clock the tests can move; the client pointed at it (KK_API) with the
    /// project's platform store installed, as the player starts it.</summary>
    public sealed class ServerFixture : GameServerFixture
    {
        /// <summary>
        /// Constructing the fixture loads the assembly that holds UnityIapStore and runs the
        /// startup hooks, so the platform store is installed before any test in the class runs.
        /// </summary>
        public ServerFixture()
        {
            // 003 is loaded so its [RuntimeInitializeOnLoadMethod] installs the platform store.
            GC.KeepAlive(typeof(UnityIapStore).Assembly);
            StubLoop.RunStartupBeforeScene();
        }
    }

    /// <summary>
    /// Every test shares one server fixture and the static client state (Session, Tokens,
    /// PlayerPrefs, the stores), which is why parallel runs are turned off for the assembly. Each
    /// test signs in a fresh guest before it acts.
    /// </summary>
    public sealed class StoreTests : IClassFixture<ServerFixture>
    {
        readonly ServerFixture _server;

        public StoreTests(ServerFixture server)
        {
            // The fixture lives for the whole class, so the clock shift one test leaves behind (31
            // or 8 days) would otherwise carry into the next test; setting it back to zero here
            // gives every test the server's real time.
            _server = server;
            _server.Shift = TimeSpan.Zero;
        }

        /// <summary>
        /// Runs the async body on the frame loop and returns its result. The optional callback runs
        /// on each frame, which the match test uses to tick its table alongside the awaited calls.
        /// </summary>
        static T Frames<T>(Func<Awaitable<T>> body, Action eachFrame = null) => FrameLoop.Frames(body, eachFrame, 40);

        /// <summary>A new guest account on a new device id, signed in as the app signs in, with its wallet read.</summary>
        static async Awaitable<string> NewPlayer()
        {
            // Dropping the stored device id and the tokens makes the guest sign-in that follows
            // produce a new account. The balance assertions in these tests depend on it, because
            // they are all measured against the starting wallet.
            PlayerPrefs.DeleteKey(ApiConfig.PrefsDeviceId);
            Tokens.Clear();
            await AuthService.Guest();
            Assert.True(Session.SignedInRemote);
            await WalletStore.Refresh();
            return Session.UserId;
        }

        static async Awaitable Until(Func<bool> condition)
        {
            // Waits at most 2000 frames and then returns without failing; if the condition never
            // came true, the assertions that follow report the failure.
            for (int i = 0; i < 2000 && !condition(); i++) await Awaitable.NextFrameAsync();
        }

        /// <summary>
        /// The paid prefix and the product id of the catalog entry are what the server's verify
        /// accepts, and the random GUID gives every call a different token.
        /// </summary>
        static string PaidToken(string catalogId) => "standin-paid:" + IapProducts.ForCatalog(catalogId) + ":" + Guid.NewGuid().ToString("N");

        [Fact]
        public void An_item_bought_with_gems_lowers_the_wallet_and_is_owned()
        {
            var (outcome, owned, gems) = Frames(async () =>
            {
                var id = await NewPlayer();
                // The credit goes straight into the server's Wallet service, and the second
                // refresh brings it to the client. With the 600 added to the start gems, the
                // balance covers the 900 the final assertion takes off for the frame.
                _server.App.Services.GetRequiredService<Wallet>().Credit(id, 0, 600);
                await WalletStore.Refresh();
                var outcome = await StoreService.Buy(StoreCatalog.HilalFrame);
                return (outcome, StoreProfile.Owns("frame_hilal"), WalletStore.Gems);
            });
            Assert.Equal(StorePurchase.Done, outcome);
            Assert.True(owned);
            Assert.Equal(Wallet.StartGems + 600 - 900, gems);
        }

        [Fact]
        public void Too_few_gems_are_refused_and_nothing_is_granted()
        {
            var (outcome, owned, gems) = Frames(async () =>
            {
                await NewPlayer();
                // Without the credit, the start gems alone are below the frame's price, so the buy
                // returns Insufficient. The refresh that follows checks that the server took no
                // gems.
                var outcome = await StoreService.Buy(StoreCatalog.HilalFrame);
                await WalletStore.Refresh();
                return (outcome, StoreProfile.Owns("frame_hilal"), WalletStore.Gems);
            });
            Assert.Equal(StorePurchase.Insufficient, outcome);
            Assert.False(owned);
            Assert.Equal(Wallet.StartGems, gems);
        }

        [Fact]
        public void A_store_purchase_the_test_pays_is_granted_through_verify()
        {
            var (outcome, gems, frame) = Frames(async () =>
            {
                await NewPlayer();
                // Marks the next platform purchase as paid with a token that verify accepts;
                // without it the same buy comes back Unavailable, as the next test shows.
                StoreController.TestPayNextPurchase(PaidToken("gems_300"));
                var outcome = await StoreService.Buy(StoreCatalog.ById("gems_300"));
                return (outcome, WalletStore.Gems, StoreProfile.Owns(Catalog.FirstChargeItemId));
            });
            Assert.Equal(StorePurchase.Done, outcome);
            // 300 + 30 bonus, doubled by the first charge, with its frame.
            Assert.Equal(Wallet.StartGems + 660, gems);
            Assert.True(frame);
        }

        [Fact]
        public void An_unpaid_store_purchase_is_refused()
        {
            var (outcome, gems) = Frames(async () =>
            {
                await NewPlayer();
                // No payment is queued here, so the platform purchase does not go through and the
                // wallet keeps its start gems.
                var outcome = await StoreService.Buy(StoreCatalog.ById("gems_300"));
                await WalletStore.Refresh();
                return (outcome, WalletStore.Gems);
            });
            Assert.Equal(StorePurchase.Unavailable, outcome);
            Assert.Equal(Wallet.StartGems, gems);
        }

        [Fact]
        public void A_purchase_token_the_store_stand_in_was_not_paid_with_is_refused_by_verify()
        {
            var (outcome, gems) = Frames(async () =>
            {
                await NewPlayer();
                // The purchase goes through the store with this token, but the token lacks the
                // paid prefix PaidToken builds, so the server's verify refuses it and no gems are
                // granted.
                StoreController.TestPayNextPurchase("GPA.3372-0123-4567-89012");
                var outcome = await StoreService.Buy(StoreCatalog.ById("gems_300"));
                await WalletStore.Refresh();
                return (outcome, WalletStore.Gems);
            });
            Assert.Equal(StorePurchase.Unavailable, outcome);
            Assert.Equal(Wallet.StartGems, gems);
        }

        [Fact]
        public void A_store_subscription_runs_for_its_period_on_the_server_clock()
        {
            var (outcome, status) = Frames(async () =>
            {
                await NewPlayer();
                var (_, catalog) = await SubscriptionService.Load();
                var month = catalog.Plans.First(p => p.Period == SubscriptionPeriod.Month);
                // The token is built by hand in the same shape as PaidToken, using the product id
                // of the monthly plan instead of a catalog item.
                StoreController.TestPayNextPurchase("standin-paid:" + IapProducts.ForPlan(SubscriptionPeriod.Month) + ":" + Guid.NewGuid().ToString("N"));
                var (outcome, _) = await SubscriptionService.Buy(month);
                return (outcome, SubscriptionService.Mine);
            });
            Assert.Equal(SubscribeOutcome.Done, outcome);
            Assert.True(status.Active);
            // The expiry is read against the local clock while the server shift is still zero, so
            // a monthly plan lands about 30 days ahead; the 0.1-day margin absorbs the time the
            // test takes.
            Assert.InRange((status.ExpiresAt.Value - DateTime.Now).TotalDays, 29.9, 30.1);

            // Moving the server clock 31 days passes the 30-day expiry, so a refresh reports the
            // plan as no longer active.
            _server.Shift = TimeSpan.FromDays(31);
            var later = Frames(async () => { await SubscriptionService.Refresh(); return SubscriptionService.Mine; });
            Assert.False(later.Active);
        }

        [Fact]
        public void A_theme_is_bought_with_gems()
        {
            var (outcome, owned, gems) = Frames(async () =>
            {
                await NewPlayer();
                await ThemesStore.Refresh();
                var outcome = await ThemesStore.Purchase("rabee");
                await WalletStore.Refresh();
                return (outcome, ThemesStore.Progress.Owned.Contains("rabee"), WalletStore.Gems);
            });
            Assert.Equal(ThemePurchase.Purchased, outcome);
            Assert.True(owned);
            // The 160 is the gem price of the theme "rabee" that the test expects the server to
            // charge.
            Assert.Equal(Wallet.StartGems - 160, gems);
        }

        [Fact]
        public void A_one_round_trial_opens_the_ten_percent_offer()
        {
            var (started, offer, outcome, gems) = Frames(async () =>
            {
                await NewPlayer();
                await ThemesStore.Refresh();
                var started = await ThemesStore.StartTrial("kashta");
                // Ending the trial round is what makes the server open the offer. The wait that
                // follows polls until the 180-gem price shows as discounted, because the offer row
                // reaches the client some frames later.
                ThemesStore.FinishTrialRound();
                // The server's offer row, once the trial's end has reached it.
                await Until(() => OfferPrices.Gems("kashta", 180).Discounted);
                var offer = ThemesStore.OfferOf("kashta");
                var outcome = await ThemesStore.Purchase("kashta");
                await WalletStore.Refresh();
                return (started, offer, outcome, WalletStore.Gems);
            });
            Assert.True(started);
            // A 10% discount on 180 gems gives 162, and the purchase that follows is charged that
            // amount.
            Assert.Equal(162, offer.Charged);
            Assert.Equal(ThemePurchase.Purchased, outcome);
            Assert.Equal(Wallet.StartGems - 162, gems);
        }

        [Fact]
        public void A_frame_term_is_bought_equipped_and_made_permanent_for_the_rest_of_its_price()
        {
            var (bought, permanent, gems, worn) = Frames(async () =>
            {
                var id = await NewPlayer();
                // The 200 credited gems plus the start gems cover the 60 for the week and then the
                // 390 to make the frame permanent, so the balance ends 450 lower.
                _server.App.Services.GetRequiredService<Wallet>().Credit(id, 0, 200);
                await FramesStore.Refresh();
                var bought = await FramesStore.Buy(FramesStore.Flow.Catalog.ById("nakhla"), FrameTerm.SevenDays);
                FramesStore.Equip("nakhla");
                var permanent = await FramesStore.MakePermanent("nakhla");
                await WalletStore.Refresh();
                var me = await Api.Get("/users/me");
                // The worn frame is read from the server's user record instead of the client
                // store, so it proves that Equip reached the server.
                return (bought, permanent, WalletStore.Gems, me.Map["avatarFrame"]);
            });
            Assert.Equal(FrameOutcome.Bought, bought);
            Assert.Equal(FrameOutcome.Bought, permanent);
            // 60 for the week, then 450 less the 60 already paid.
            Assert.Equal(Wallet.StartGems + 200 - 450, gems);
            Assert.Equal("nakhla", worn);
        }

        [Fact]
        public void A_played_match_advances_the_rounds_task_whose_claim_pays_its_coins()
        {
            // The table starts with a GameSetup of 3 and has its audio hooks switched off so it
            // can run headless. It is ticked inside the frame callback, at up to 50 quarter-second
            // steps per frame until the match is over.
            var table = new TableController(5, new GameSetup(BotLevel.Normal, 3).Config) { CuePlayer = _ => { }, Voice = null };
            var (claimed, coins, start) = Frames(async () =>
            {
                await NewPlayer();
                var start = WalletStore.Coins;
                new MatchReport(false, null, null).Attach(table);
                table.DevAutoPlay();
                var task = ProgressConfig.DailyTasks.First(t => t.Id == "play_rounds");
                // The task's progress arrives only after the match report reaches the server, so
                // the loop polls every 0.2 seconds for at most 100 tries, about 20 seconds, before
                // it claims.
                for (int i = 0; i < 100 && !DailyTasksStore.CanClaim(task); i++)
                {
                    await Awaitable.WaitForSecondsAsync(0.2f);
                    await DailyTasksStore.Refresh();
                }
                var claimed = DailyTasksStore.Claim(task);
                // Claim returns at once and the coins change later, so the test waits until the
                // balance moves; the assertion expects the task to pay 300 coins.
                await Until(() => WalletStore.Coins != start);
                return (claimed, WalletStore.Coins, start);
            }, () => { for (int t = 0; t < 50 && table.Game.Phase != TurnPhase.MatchOver; t++) table.Tick(0.25f); });
            Assert.True(claimed);
            Assert.Equal(start + 300, coins);
        }

        [Fact]
        public void A_card_back_is_bought_with_coins_and_equipped()
        {
            var (outcome, worn, coins) = Frames(async () =>
            {
                await NewPlayer();
                await ThemesStore.Refresh();
                var outcome = await ThemesStore.PurchaseCardBack("rimal");
                await WalletStore.Refresh();
                return (outcome, ThemesStore.Progress.EquippedCardBack, WalletStore.Coins);
            });
            Assert.Equal(ThemePurchase.Purchased, outcome);
            Assert.Equal("rimal", worn);
            // Card backs are paid in coins, not gems; this one is expected to cost 4000 and to be
            // equipped by the purchase itself.
            Assert.Equal(Wallet.StartCoins - 4000, coins);
        }

        [Fact]
        public void The_wallet_history_shows_a_purchase_first()
        {
            var first = Frames(async () =>
            {
                await NewPlayer();
                await ThemesStore.Refresh();
                await ThemesStore.Purchase("bint_najdi");
                await WalletLedger.Refresh();
                // Rows[0] is read as the latest entry, and for a new account that is the theme
                // purchase: 160 gems, booked as a negative amount.
                return WalletLedger.Rows[0];
            });
            Assert.Equal(Currency.Gems, first.Currency);
            Assert.Equal(-160, first.Amount);
        }

        [Fact]
        public void A_history_reply_that_lands_after_another_account_signed_in_is_not_shown_to_it()
        {
            var rows = Frames(async () =>
            {
                var other = await NewPlayer();
                // The first account's tokens are kept so that this account can be switched back in
                // later, while the second account's history request is still pending.
                var (access, refresh) = (Tokens.Access, Tokens.Refresh);
                await NewPlayer();
                await ThemesStore.Refresh();
                await ThemesStore.Purchase("bint_najdi");
                var pending = WalletLedger.Refresh();
                // The other account signs in while the first one's history is on its way.
                Tokens.Save(access, refresh);
                Session.Save(other, AuthMethod.Guest, true);
                // The rows are read once under the switched session before the pending reply
                // arrives, and again after it. A count of 0 shows the late reply is not shown to
                // the account now signed in, even though that reply holds the second account's
                // purchase.
                _ = WalletLedger.Rows;
                await pending;
                return WalletLedger.Rows.Count;
            });
            Assert.Equal(0, rows);
        }

        [Fact]
        public void A_week_bought_for_a_frame_held_for_good_leaves_it_held_for_good()
        {
            // This calls FrameFlow directly with a clock fixed at 0, so no server is involved.
            // Granting seven days on top of a permanent frame must leave a single entry that is
            // still permanent.
            var flow = new FrameFlow(() => 0L);
            var nakhla = flow.Catalog.ById("nakhla");
            var owned = flow.Grant(new List<OwnedFrame>(), nakhla, FrameTerm.Permanent, 450);
            owned = flow.Grant(owned, nakhla, FrameTerm.SevenDays, 60);
            Assert.True(owned.Single().IsPermanent);
        }

        [Fact]
        public void The_invite_screen_reads_the_players_code_and_ladder()
        {
            var invite = Frames(async () => { await NewPlayer(); return await StoreService.Invite(); });
            Assert.False(string.IsNullOrEmpty(invite.Code));
            // EndsWith takes the expected suffix first, so this checks that the invite link ends
            // with the code.
            Assert.EndsWith(invite.Code, invite.Link);
            Assert.Equal(Catalog.InviteTarget, invite.Target);
        }

        [Fact]
        public void The_honor_board_ranks_the_players_prestige()
        {
            var board = Frames(async () =>
            {
                var id = await NewPlayer();
                var u = _server.App.Services.GetRequiredService<Users>().ById(id);
                // The user record is changed directly on the server. The expected prestige score
                // is 4000 for 40 wins, and the board must mark the signed-in player's own row.
                u.Name = "Tester"; u.MatchesWon = 40;
                return await ProgressApi.Honor(HonorCategory.Prestige);
            });
            Assert.Equal(4000, board.Me.Score);
            Assert.Contains(board.Entries, e => e.Me && e.Score == 4000);
        }

        [Fact]
        public void The_level_and_the_leaderboard_show_the_xp_the_server_holds()
        {
            var (level, board) = Frames(async () =>
            {
                var id = await NewPlayer();
                var u = _server.App.Services.GetRequiredService<Users>().ById(id);
                u.Name = "Tester"; u.RoundsPlayed = 60; u.MatchesPlayed = 12; u.MatchesWon = 5;
                // The level is read after a fresh pull from the server, so the XP it shows comes
                // from the counts set on the line above, not from anything stored on the client.
                await ProfileStore.RefreshFromServer();
                return (ProfileStore.Level, await ProgressApi.Leaderboard());
            });
            // 60 rounds · 20 + 12 matches · 100 + 5 wins · 150.
            Assert.Equal(3150, level.TotalXp);
            Assert.Equal(3150, board.Me.Score);
            Assert.True(board.Me.Me);
        }

        [Fact]
        public void A_lapsed_membership_leaves_one_lobby_message_shown_once()
        {
            var (first, second) = Frames(async () =>
            {
                await NewPlayer();
                // Setting up a weekly plan and then moving the server clock 8 days makes it lapse
                // before the lobby messages are read.
                _server.App.Services.GetRequiredService<Subscriptions>().Extend(Session.UserId, "week", true);
                _server.Shift = TimeSpan.FromDays(8);
                var first = await EngagementApi.LobbyMessages(null);
                EngagementApi.LobbySeen(first[0]);
                // LobbySeen is not awaited, so the half-second pause gives the seen mark time to
                // reach the server before the second read, which must come back empty.
                await Awaitable.WaitForSecondsAsync(0.5f);
                return (first, await EngagementApi.LobbyMessages(null));
            });
            Assert.Single(first);
            Assert.Equal("/store/plans", first[0].DeepLink);
            Assert.Empty(second);
        }
    }
}
