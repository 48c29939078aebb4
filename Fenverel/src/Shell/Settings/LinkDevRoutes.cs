/*
 * Maps a developer capture route name to the screen to show and first seeds the static account,
 * provider and support state that screen reads. Each case writes its data, through
 * AccountLink.Absorb via Fixture or FixtureAllLinks or through dev-only static fields. Only then does
 * it call the route that builds the returned screen, so that screen is created after its data is
 * in place. Sheets and scrolling are deferred with OpenLater and ScrollLater, which act after a
 * fixed 1.2 second wait on whatever screen is on top of the app router at that moment.
 */
using System;
using System.Collections.Generic;
using Fenverel.App;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.SettingsPages;
using Fenverel.Shell.Data;
using Fenverel.Shell.Onboarding;
using UnityEngine;
using UnityEngine.UIElements;

#nullable disable

namespace Fenverel.Shell.Settings
{
    /// <summary>
    /// مسارات عرض لِنْك 11.23 لالتقاط الشاشات التطويري (`DevCapture`).
    /// </summary>
    public static class LinkDevRoutes
    {
        /// <summary>
        /// Any name not listed falls to default and yields null, so a caller can tell an unknown
        /// route from a known one. Several names return the same screen and differ only in the
        /// state they seed or the sheet they open later.
        /// </summary>
        public static KkScreen Named(string name)
        {
            switch (name)
            {
                case "dev_guest":
                    // The guest sign-in starts only when no remote session exists, and it is not
                    // awaited. The settings screen is returned at once while the sign-in runs on.
                    if (!Session.SignedInRemote) SignInGuest();
                    return AppRoutes.Settings(3);
                case "account_link":
                    Fixture(false);
                    return AppRoutes.Settings(3);
                case "account_linked":
                    Fixture(true);
                    return AppRoutes.Settings(3);
                case "link_phone":
                    Fixture(false);
                    // The sheet is passed as a factory, so it is constructed only after
                    // OpenLater's delay, not while the route is being resolved.
                    OpenLater(() => new LinkEntrySheet(false, false, false));
                    return AppRoutes.Settings(3);
                case "otp_link":
                    Fixture(false);
                    // Code entry opens directly with a fixed number, without going through
                    // LinkEntrySheet.
                    return new OtpScreen("0551234567", true, false);
                case "profile_link_nudge":
                    Fixture(false);
                    return AppRoutes.Profile();
                case "profile_name_locked":
                    // Seeds a name-change time 23 days from now, alongside the nameChangeDays of
                    // 30 that Fixture always sends.
                    Fixture(true, DateTime.UtcNow.AddDays(23));
                    return AppRoutes.ProfileSetup(true);
                case "photo_choices":
                    Fixture(true);
                    OpenLater(() => new ChoiceSheet(Loc.Tr("profile_photo.title"), null, Loc.Tr("link.cancel"), new[]
                    {
                        new ChoiceSheet.Choice(Loc.Tr("profile_photo.gallery"), "photo", null, false),
                        new ChoiceSheet.Choice(Loc.Tr("profile_photo.camera"), "camera", null, false),
                        new ChoiceSheet.Choice(Loc.Tr("profile_photo.remove"), "trash", null, true),
                    }));
                    return AppRoutes.ProfileSetup(true);
                case "feedback":
                    Fixture(true);
                    OpenLater(() => new FeedbackSheet(null));
                    return AppRoutes.Settings(8);
                case "about_follow":
                    // The follow links are replaced as a whole dictionary before the about page
                    // opens. ScrollLater then moves that page's scroll views down after the delay.
                    FollowUs.DevLinks = new Dictionary<string, object>
                    {
                        ["instagram"] = "https://instagram.com/",
                        ["x"] = "https://x.com/",
                        ["tiktok"] = "https://tiktok.com/",
                        ["snapchat"] = "https://snapchat.com/",
                        ["youtube"] = "",
                        ["whatsapp"] = "https://wa.me/",
                    };
                    ScrollLater();
                    return AppRoutes.Settings(8);
                // ---- 11.23 link1123
                case "r1123_link":
                    // The link routes turn on every sign-in provider before seeding, so the link
                    // page is built with all providers enabled.
                    SignInProviders.DevAll = true;
                    // All nulls and false seed an account with nothing linked.
                    FixtureAllLinks(null, null, false, false, null);
                    return AppRoutes.Settings(3);
                case "r1123_link_more":
                    SignInProviders.DevAll = true;
                    FixtureAllLinks(null, null, false, false, null);
                    // DevOpenOthers is called after the data is seeded and before the settings
                    // screen is returned.
                    LinkAccount.DevOpenOthers();
                    return AppRoutes.Settings(3);
                case "r1123_linked":
                    SignInProviders.DevAll = true;
                    // Seeds phone, email and the google flag as linked, with apple and x left off.
                    FixtureAllLinks("+9665•••••123", "ab•••@gmail.com", true, false, null);
                    return AppRoutes.Settings(3);
                case "r1123_change":
                    SignInProviders.DevAll = true;
                    FixtureAllLinks("+9665•••••123", null, true, false, null);
                    // The change sheet offers a replace choice and an unlink choice whose last
                    // flag is true. r1123_unlink_last builds the same shape for the phone with a
                    // different subtitle key.
                    OpenLater(() => new ChoiceSheet(Loc.Tr("link1123.change_title", "Google"), Loc.Tr("link1123.change_sub"),
                        Loc.Tr("link.cancel"), new[]
                        {
                            new ChoiceSheet.Choice(Loc.Tr("link1123.replace", "Google"), "brand_google", null, false),
                            new ChoiceSheet.Choice(Loc.Tr("link1123.unlink"), "trash", null, true),
                        }));
                    return AppRoutes.Settings(3);
                case "r1123_unlink_last":
                    SignInProviders.DevAll = true;
                    FixtureAllLinks("+9665•••••123", null, false, false, null);
                    OpenLater(() => new ChoiceSheet(Loc.Tr("link1123.change_title", Loc.Tr("link.phone")), Loc.Tr("link1123.change_sub_last"),
                        Loc.Tr("link.cancel"), new[]
                        {
                            new ChoiceSheet.Choice(Loc.Tr("link1123.replace", Loc.Tr("link.phone")), "icon_phone", null, false),
                            new ChoiceSheet.Choice(Loc.Tr("link1123.unlink"), "trash", null, true),
                        }));
                    return AppRoutes.Settings(3);
                case "r1123_email":
                    SignInProviders.DevAll = true;
                    FixtureAllLinks(null, null, false, false, null);
                    OpenLater(() => new LinkEntrySheet(true, false, false));
                    return AppRoutes.Settings(3);
                case "r1123_otp_email":
                    // Email code entry opens with a fixed address and no fixture, so it sees
                    // whatever account state is already seeded.
                    return OtpScreen.ForEmail("player@gmail.com", true, false);
                case "r1123_privacy":
                    // Unlike the other link routes, this one leaves the provider flags alone. It
                    // calls DevPrivacy after Absorb, so its values are applied last.
                    FixtureAllLinks("+9665•••••123", "ab•••@gmail.com", false, false, null);
                    AccountLink.DevPrivacy(true, true, "ab•••@gmail.com");
                    return AppRoutes.Settings(4);
                case "r1123_support":
                    Fixture(true);
                    OpenLater(() => new SupportSheet(null));
                    // The support routes return the help page and open SupportSheet over it after
                    // the delay.
                    return SettingsPagesRoutes.Help();
                case "r1123_support_topic":
                    Fixture(true);
                    // The same sheet as r1123_support, but with DevTopic set to 1 before it is
                    // opened.
                    OpenLater(() => new SupportSheet(null) { DevTopic = 1 });
                    return SettingsPagesRoutes.Help();
                case "r1123_help":
                    Fixture(true);
                    return SettingsPagesRoutes.Help();
                case "r1123_mine":
                    // These messages come from a static list on MySupportScreen, not from
                    // AccountLink. The first is a support message answered 3 hours after it was
                    // sent (-5 h to -2 h). The second is an unanswered feedback idea. Their labels
                    // therefore resolve to support.topic.payment and feedback.idea.
                    MySupportScreen.DevMessages = new List<MyMessage>
                    {
                        new MyMessage
                        {
                            Kind = "support",
                            Topic = "payment",
                            Text = "شحنت 600 جوهرة ولم تصل لحسابي",
                            At = DateTime.UtcNow.AddHours(-5),
                            Reply = "أهلًا بك، راجعنا العملية وأضفنا الجواهر لحسابك. شكرًا لتواصلك.",
                            RepliedAt = DateTime.UtcNow.AddHours(-2),
                        },
                        new MyMessage
                        {
                            Kind = "feedback",
                            Category = "idea",
                            Text = "اقترح إضافة طاولات خماسية في بنت السبيت",
                            At = DateTime.UtcNow.AddDays(-1),
                        },
                    };
                    return new MySupportScreen();
                case "r1123_login":
                    SignInProviders.DevAll = true;
                    return AppRoutes.Login();
                case "r1123_login_more":
                    SignInProviders.DevAll = true;
                    OpenLater(() => new ChoiceSheet(Loc.Tr("link1123.more"), null, Loc.Tr("link.cancel"), new[]
                    {
                        new ChoiceSheet.Choice(Loc.Tr("link1123.email_signin"), "icon_mail", null, false),
                        new ChoiceSheet.Choice(Loc.Tr("link1123.x_signin"), "social_x", null, false),
                    }));
                    return AppRoutes.Login();
                // ---- 11.24
                case "r1124_login_all":
                    SignInProviders.DevAll = true;
                    return AppRoutes.Login();
                case "r1124_login_android":
                    // DevSet takes four flags. The 11.24 login routes vary them to show the login
                    // screen with different provider sets.
                    SignInProviders.DevSet(true, false, false, false);
                    return AppRoutes.Login();
                case "r1124_login_four":
                    SignInProviders.DevSet(true, true, true, true);
                    return AppRoutes.Login();
                case "r1124_login_more":
                    SignInProviders.DevSet(true, false, false, false);
                    OpenLater(() => new ChoiceSheet(Loc.Tr("link1123.more"), null, Loc.Tr("link.cancel"), new[]
                    {
                        new ChoiceSheet.Choice(Loc.Tr("onboarding.login.phone"), "icon_phone", null, false),
                    }));
                    return AppRoutes.Login();
                case "r1124_link_all":
                    SignInProviders.DevAll = true;
                    FixtureAllLinks("+9665•••••123", null, true, false, null);
                    return AppRoutes.Settings(3);
                // Two names share one case. Both seed the full follow link set, and only
                // r1123_follow scrolls.
                case "r1123_follow":
                case "r1123_about":
                    Fixture(true);
                    FollowUs.DevLinks = new Dictionary<string, object>
                    {
                        ["instagram"] = "https://instagram.com/",
                        ["x"] = "https://x.com/",
                        ["tiktok"] = "https://tiktok.com/",
                        ["snapchat"] = "https://snapchat.com/",
                        ["youtube"] = "https://youtube.com/",
                        ["whatsapp"] = "https://wa.me/",
                        ["facebook"] = "https://facebook.com/",
                        ["telegram"] = "https://t.me/",
                    };
                    if (name == "r1123_follow") ScrollLater();
                    return AppRoutes.Settings(8);
                case "r1123_name":
                    Fixture(true);
                    return AppRoutes.ProfileSetup(true);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Sends explicit values for every provider key, a privacy block and a 30-day name change
        /// period. Unlike Fixture, it includes email and x and never sends nameChangeAvailableAt.
        /// </summary>
        private static void FixtureAllLinks(string phone, string email,
            bool google, bool apple, string x)
            => AccountLink.Absorb(new Dictionary<string, object>
            {
                ["linked"] = new Dictionary<string, object> { ["phone"] = phone, ["apple"] = apple, ["google"] = google, ["email"] = email, ["x"] = x },
                ["privacy"] = new Dictionary<string, object> { ["appearOnline"] = true, ["marketingEmails"] = false },
                ["nameChangeDays"] = 30L,
            });

        /// <summary>
        /// Fire-and-forget guest sign-in. The result is only logged together with whether a remote
        /// session exists afterwards, and any exception is logged rather than passed to the caller.
        /// </summary>
        private static async void SignInGuest()
        {
            try
            {
                var outcome = await AuthService.Guest();
                Debug.Log($"[DevCapture] dev guest → {outcome.Failure} remote={Session.SignedInRemote}");
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// Seeds either no linked phone or a fixed masked one, always with apple and google off and
        /// a 30-day name change period. When nameAt is given it is written as a round-trip ISO 8601
        /// string in invariant culture; when omitted, the key is still sent with null.
        /// </summary>
        private static void Fixture(bool linked, DateTime? nameAt = null)
            => AccountLink.Absorb(new Dictionary<string, object>
            {
                ["linked"] = new Dictionary<string, object>
                {
                    ["phone"] = linked ? "+9665•••••123" : null,
                    ["apple"] = false,
                    ["google"] = false,
                },
                ["nameChangeDays"] = 30L,
                ["nameChangeAvailableAt"] = nameAt?.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
            });

        private static async void ScrollLater()
        {
            // Uses the same 1.2 second wait as OpenLater, then reads whichever screen is on top of
            // the router at that moment.
            await Awaitable.WaitForSecondsAsync(1.2f);
            var root = FenverelApp.Instance.Router.Top?.Root;
            // Every ScrollView under that screen's root gets a vertical offset of 2000. If no
            // screen is on top, nothing happens.
            if (root != null) root.Query<ScrollView>().ForEach(sv => sv.scrollOffset = new Vector2(0, 2000));
        }

        private static async void OpenLater(Func<Sheet> sheet)
        {
            // The factory runs only after the wait. The sheet opens on the router's current top,
            // which may differ from the screen the route returned if navigation changed in
            // between.
            await Awaitable.WaitForSecondsAsync(1.2f);
            FenverelApp.Instance.Router.Open(sheet());
        }
    }
}
