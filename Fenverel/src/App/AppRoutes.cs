/*
 * Maps readable route names to newly built screen instances. Typed factories such as Home,
 * QuickPlay and Table serve normal navigation, while Named resolves string names for previewing
 * screens one at a time. Named first applies prefix rules and then switches on the name. Several
 * cases set static overrides or fixtures on other stores before building a screen, and that state
 * stays set after the call returns. Any name not in the switch is offered to each feature's own
 * Named in a fixed order. The first non-null screen wins, and null comes back if no feature claims
 * the name.
 */
using Bint = Fenverel.Bint;
using Core = Fenverel.Core;
using Domain = Fenverel.Domain;
using Engagement = Fenverel.Engagement;
using FenverelCore = Fenverel.Core;
using Live = Fenverel.Online;
using LiveContent = Fenverel.LiveContent;
using Progress = Fenverel.Progress;
using Rooms = Fenverel.Rooms;
using Shell = Fenverel.Shell;
using Social = Fenverel.Social;
using SocialHost = Fenverel.Social.Host;
using System;
using Tournaments = Fenverel.Tournaments;
using UnityEngine;

namespace Fenverel.App
{
    /// <summary>
    /// Named routes keep the callers readable; the handlers are the only place that know
    /// the concrete screen types.
    /// </summary>
    public static class AppRoutes
    {
        /// <summary>The splash that runs the bootstrap.</summary>
        public static Core.UI.KkScreen Splash() => new Shell.SplashScreen(autoLeave: true);
        public static Core.UI.KkScreen Onboarding(int page = 0) => new Shell.Onboarding.IntroScreen(page);
        public static Core.UI.KkScreen Login() => new Shell.Onboarding.LoginScreen();
        public static Core.UI.KkScreen Otp(string phoneDigits) => new Shell.Onboarding.OtpScreen(phoneDigits);
        /// <summary>
        /// The cast gives both branches of the conditional the common KkScreen type. Note that the
        /// edit path builds EditProfileScreen with false.
        /// </summary>
        public static Core.UI.KkScreen ProfileSetup(bool edit) => edit ? new Shell.Profile.EditProfileScreen(false) : (Core.UI.KkScreen)new Shell.Onboarding.ProfileSetupScreen(false);
        public static Core.UI.KkScreen Permissions(bool returning = false) => new Shell.Onboarding.PermissionsScreen(returning);
        public static Core.UI.KkScreen Home() => new Shell.Home.HomeScreen(dailyPopup: true);

        // Lobbies.
        public static Core.UI.KkScreen Setup() => new Shell.Setup.GamePickerScreen();

        /// <summary>The editorial join chooser.</summary>
        public static Core.UI.KkScreen SetupFenverel() => new Shell.Setup.SetupScreen();

        // The Bint setup screen.
        public static Core.UI.KkScreen BintSetup() => new Shell.Setup.BintSetupScreen();

        public static Core.UI.KkScreen Settings(int section = 0) => new Shell.Settings.SettingsScreen(section);
        public static Core.UI.KkScreen Terms() => new Shell.Settings.TermsScreen();
        public static Core.UI.KkScreen Profile() => new Shell.Profile.ProfileScreen();

        /// <summary>
        /// The real table, 1 vs bots.
        /// </summary>
        public static Core.UI.KkScreen QuickPlay(int seats, int level, int rounds, Fenverel.Domain.Pairs.TableMode mode = Fenverel.Domain.Pairs.TableMode.Solo)
        {
            // Level is clamped to 0..2 before the cast, so a level of 5 becomes 2 and -1 becomes
            // 0. With no current profile, the ?. operators leave PlayerName and Avatar null.
            var play = new Fenverel.Table.TableArgs
            {
                Mode = mode,
                Seats = seats,
                Level = (Fenverel.Domain.BotLevel)UnityEngine.Mathf.Clamp(level, 0, 2),
                Rounds = rounds,
                PlayerName = Shell.Data.ProfileStore.Current?.Name,
                Avatar = Shell.Data.ProfileStore.Current?.AvatarId,
            };
            return Table(play);
        }

        /// <summary>Bint quick play against bots.</summary>
        public static Core.UI.KkScreen BintQuickPlay(int seats, int level) => Fenverel.Bint.BintRoutes.QuickPlay(seats, (Fenverel.Domain.BotLevel)UnityEngine.Mathf.Clamp(level, 0, 2));

        public static Core.UI.KkScreen Table(Fenverel.Table.TableArgs args) => new Fenverel.Table.TableScreen(args);

        /// <summary>A throwaway entitlement for `profile_sub_active` / `profile_sub_lastday`.</summary>
        private static Store.SubscriptionStatus DevSubscription(TimeSpan left) => new Store.SubscriptionStatus
        {
            Active = true,
            Period = Store.SubscriptionPeriod.Month,
            ExpiresAt = System.DateTime.Now + left,
        };

        /// <summary>
        /// Dev seams: opens a screen by route name so it can be reviewed on its own.
        /// </summary>
        public static Core.UI.KkScreen Named(string name)
        {
            // Any `r1203_` route turns the champions flag on; it composes with the other routes.
            Tournaments.ChampionDev.Champions = name != null && name.StartsWith("r1203_");
            // The offer prefix installs the offer fixture, then resolves the rest of the name, so
            // "r28offer_home" becomes Install followed by Named("home"). A repeated prefix
            // installs again on each recursion.
            if (name != null && name.StartsWith("r28offer_"))
            {
                Store.OfferDev.Install();
                return Named(name.Substring("r28offer_".Length));
            }
            // A null name matches no case and falls to the default chain, which receives null.
            switch (name)
            {
                // Entry + onboarding.
                case "splash": return Splash();
                case "splash_still": return new Shell.SplashScreen(autoLeave: false); // still art
                case "onboarding": return Onboarding(0);
                case "onboarding_b": return Onboarding(1);
                case "onboarding_c": return Onboarding(2);
                case "login": return Login();
                case "otp": return Otp("0551234567");
                case "profile_setup": return ProfileSetup(false);
                // The object initializer sets the flag after the parameterless constructor runs.
                case "profile_setup_library": return new Shell.Onboarding.ProfileSetupScreen(false) { OpenLibraryOnEnter = true };
                case "profile_edit": return ProfileSetup(true);
                // §25.4 — a player inside an active match whose name is locked.
                case "profile_edit_locked": return new Shell.Profile.EditProfileScreen(true);

                // Identity Formation before permissions.
                case "profile_setup_edit_a5":
                    return new Shell.Onboarding.ProfileSetupScreen(edit: true);
                case "permissions": return Permissions(false);
                case "home": return Home();

                // Lobbies.
                // Fenverel entry uses the editorial join chooser.
                case "setup": return SetupFenverel();
                // These suffixes are not used; both names open the same chooser as "setup".
                case "setup_online": case "setup_practice": return SetupFenverel();
                case "bint_picker": return Setup();
                case "bint_setup": return BintSetup();
                case "bint_setup_practice": case "bint_setup_online": return BintSetup();

                case "settings": return Settings(0);
                case "account": return Settings(3);
                case "delete_account": return Settings(9);
                case "about": return Settings(8);
                case "terms": return Terms();
                case "profile": return Profile();

                // The r1203_ prefix has already turned Champions on. DevChampion then changes
                // ProfileStore state that outlives this screen.
                case "r1203_profile":
                    // The signed-in member as champion of the winter cup fixture.
                    Shell.Data.ProfileStore.DevChampion(true, Tournaments.FixtureOfficial.WinterCup);
                    return Profile();
                case "r1203_bint_setup": return BintSetup();

                // Home champion cards from the fixture feed.
                case "r1203_home_single":
                case "r1203_home_pairs":
                case "r1203_home_multi":
                case "r1203_home_none":
                    // Stripping "r1203_home_" leaves "single", "pairs", "multi" or "none" as the
                    // fixture key, e.g. "r1203_home_pairs" becomes Fixture("pairs"). Both
                    // overrides stay installed after this returns.
                    Tournaments.ChampionsFeed.Override = Tournaments.ChampionsFeed.Fixture(name.Substring("r1203_home_".Length));
                    Tournaments.Competitions.Override = new Tournaments.FixtureCompetitions();
                    return new Shell.Home.HomeScreen();

                // Profile with a Fenverel Pro lifecycle.
                case "profile_sub_active": // six and a half days left
                    // The screen receives a factory rather than a status, so the 6.5-day expiry is
                    // computed from the time ProfileScreen invokes it.
                    return new Shell.Profile.ProfileScreen(() => DevSubscription(TimeSpan.FromDays(6.5)));
                case "profile_sub_lastday": // final hours
                    return new Shell.Profile.ProfileScreen(() => DevSubscription(TimeSpan.FromHours(5)));
                case "profile_sub_expired": // lapsed two days ago
                    // .Date drops the time of day, so the lapse is at midnight two days before
                    // today.
                    return new Shell.Profile.ProfileScreen(() => new Store.SubscriptionStatus
                    {
                        Active = false,
                        LastExpiredAt = System.DateTime.Now.Date.AddDays(-2),
                    });
                case "profile_sub_none": // no subscription
                    return new Shell.Profile.ProfileScreen(() => Store.SubscriptionStatus.None);
                case "home_subscription":
                    return new Shell.Home.HomeScreen();
                case "net_smoke":
                    return new Shell.DevNetSmokeScreen();
                // The hard update gate with the default copy.
                case "update_required":
                    return new Updates.UpdateRequiredScreen(null, null);
                case "soon":
                    return new Shell.Home.HomeScreen(dailyPopup: true, previewSoon: true);
                case "home_claim":
                    return new Shell.Home.HomeScreen(dailyPopup: true, autoClaim: true);
                case "home_plain":
                    return new Shell.Home.HomeScreen();
                // Home over the friends hub fixture.
                case "home_hub_demo":
                    Social.Hub.FriendsLive.UseFixture(Social.Hub.HubFixture.SampleSummary());
                    return new Shell.Home.HomeScreen();
                // The daily-reward trigger.
                case "home_daily": Shell.Data.DailyRewardStore.DevFixture = null; return new Shell.Home.HomeScreen(dailyPopup: true, forceDaily: true);
                case "home_daily7": Shell.Data.DailyRewardStore.DevFixture = new Shell.Data.DailyRewardState(true, 7, 6, Shell.Data.DailyRewardTable.Coins(7), Shell.Data.DailyRewardTable.Gems(7)); return new Shell.Home.HomeScreen(dailyPopup: true, forceDaily: true);

                // Four seats, bot level 1, five rounds, and the default Basic mode.
                case "quickplay": return QuickPlay(4, 1, 5);
                case "quickplay_pairs": return QuickPlay(4, 1, 7, Fenverel.Domain.Pairs.TableMode.Pairs);
                case "quickplay_pairs6": return QuickPlay(6, 1, 7, Fenverel.Domain.Pairs.TableMode.Pairs);
                // Subscriber presets on the real creation rows: the dev toggle stands in for an
                // active Fenverel Pro month.
                case "create_room_presets": { Store.SubscriberPresets.DevAvailable = true; return Rooms.RoomsRoutes.Create(); }
                case "tournament_create_presets": { Store.SubscriberPresets.DevAvailable = true; return Tournaments.TournamentsRoutes.Create(); }

                // The account linking family.
                case "account_link": case "about_follow":
                case "r1123_follow":
                case "r1123_linked":
                case "r1123_change":
                case "r1123_link":
                case "link_phone":
                case "r1123_help":
                case "r1123_mine":
                case "r1123_name":
                case "photo_choices":
                case "r1123_privacy":
                case "r1123_support":
                case "profile_name_locked":
                case "r1123_support_topic":
                case "r1124_login_android":
                case "r1123_email":
                case "r1123_login":
                case "r1123_about":
                case "account_linked":
                case "r1124_link_all":
                case "r1123_unlink_last":
                case "otp_link":
                case "feedback":
                case "r1123_login_more":
                case "r1124_login_more":
                case "r1123_link_more":
                case "r1123_otp_email":
                case "r1124_login_all":
                case "profile_link_nudge":
                case "dev_guest":
                case "r1124_login_four": return Shell.Settings.LinkDevRoutes.Named(name);
                default:
                    // Each feature router is tried in turn, and ?? moves on only when it returns
                    // null. When two routers claim the same name, the earlier one wins, so the
                    // order matters. Names caught by the switch above never reach this chain, and
                    // if every router returns null, Named returns null.
                    return Live.LiveMatchDevRoutes.Named(name)
                        ?? Engagement.EngagementRoutes.Named(name)
                        ?? Shell.Setup.SetupDesignRoutes.Named(name)
                        ?? SocialHost.HostDevRoutes.Named(name)
                        ?? Bint.BintRoutes.Named(name)
                        ?? Progress.ProgressRoutes.Named(name)
                        ?? Notifications.NotificationsRoutes.Named(name)
                        ?? Store.StoreRoutes.Named(name)
                        ?? Rooms.RoomsRoutes.Named(name)
                        ?? Social.SocialRoutes.Named(name)
                        ?? Tournaments.TournamentsRoutes.Named(name)
                        ?? Themes.ThemesRoutes.Named(name)
                        ?? Tutorial.TutorialRoutes.Named(name)
                        ?? Fenverel.Features.Tutorial.Bint.BintTutorialRoutes.Named(name)
                        ?? SettingsPages.SettingsPagesRoutes.Named(name)
                        ?? MusicRoom.MusicRoutes.Named(name)
                        ?? LiveContent.ContentDevRoutes.Named(name)
                        ?? Fenverel.Table.GreedDevRoutes.Named(name)
                        ?? Fenverel.Table.TableDevRoutes.Named(name);
            }
        }
    }
}
