/*
 * Maps routes to friends-hub and chat screens. Hub and Chat build live screens without sample
 * data, and FromLink accepts only chat deep links that carry a well-formed id. Named turns editor
 * names into screens, most of them filled from HubFixture and DmFixture. Two of those names also
 * schedule a sheet over the new screen through FenverelApp's router. Every lookup returns null for
 * input it does not recognise.
 */
using System;
using Fenverel.App;
using Fenverel.Core.UI;
using Fenverel.Tournaments;
using UnityEngine;

namespace Fenverel.Social.Hub
{
    /// <summary>
    /// أسماء مركز الصداقة والـDM — نقطة الدخول الوحيدة.
    /// </summary>
    public static class HubRoutes
    {
        public const string ChatLinkPrefix = "/friends/chat/";

        /// <summary>
        /// Passing null as the fixture is what separates the live hub from the demo screens in
        /// Named, which put sample data in the same slot.
        /// </summary>
        public static KkScreen Hub(HubTab tab = HubTab.Friends) { return new FriendsHubScreen(tab, null); }

        public static KkScreen Chat(
            string userId,
            string name = null,
            string avatarId = null,
            bool? online = null)
        {
            // The fourth argument is null here. The demo cases fill that slot with
            // DmFixture.Sample output.
            return new DirectChatScreen(userId, name, avatarId, null, online);
        }

        /// <summary>رابط عميق /friends/chat/{id} إلى شاشة، ولا شيء لغيره.</summary>
        public static KkScreen FromLink(string path)
        {
            // The prefix check is ordinal and so case-sensitive, which means "/Friends/chat/..."
            // returns null.
            if (string.IsNullOrEmpty(path) || !path.StartsWith(ChatLinkPrefix, StringComparison.Ordinal)) return null;
            // Example: "/friends/chat/" followed by a 36-character id and a slash leaves just the
            // id, because TrimEnd removes every trailing slash. An extra path segment keeps a '/'
            // inside the id, so IsId rejects it.
            var id = path.Substring(ChatLinkPrefix.Length).TrimEnd('/');
            return IsId(id) ? Chat(id) : null;
        }

        private static bool IsId(string s)
        {
            // Accepts exactly 36 characters, each a hex digit in either case or a dash. The
            // positions of the dashes are not checked.
            if (s == null || s.Length != 36) return false;
            foreach (var c in s)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')
                      || c == '-')) return false;
            return true;
        }

        /// <summary>الأسماء المحررية للبوابة.</summary>
        public static KkScreen Named(string name)
        {
            switch (name)
            {
                case "hub": return Hub();
                // "hub_demo" and "r1203_hub" build the same screen: the friends tab over a fresh
                // Sample fixture.
                case "hub_demo": return new FriendsHubScreen(HubTab.Friends, HubFixture.Sample());
                case "r1203_hub": return new FriendsHubScreen(HubTab.Friends, HubFixture.Sample());
                case "hub_chats_demo": return new FriendsHubScreen(HubTab.Chats, HubFixture.Sample());
                case "hub_requests_demo": return new FriendsHubScreen(HubTab.Requests, HubFixture.Sample());
                case "hub_add_demo":
                {
                    // نتيجة بحث واحدة لرقم في بيئة تطوير بلا قاعدة بيانات.
                    var f = HubFixture.Sample();
                    // The query equals the single result's PublicId, and Relation.None gives that
                    // player no existing relation.
                    f.Query = "204771";
                    f.Results = new System.Collections.Generic.List<PlayerCard>
                    {
                        new PlayerCard { UserId = "u-x", Name = N("left"), AvatarId = "khaled",
                                         PublicId = "204771", Level = 12, Title = 2, Relation = Relation.None }
                    };
                    return new FriendsHubScreen(HubTab.Add, f);
                }
                case "hub_empty_demo":
                    // Only MyNumber is set, so every list in the fixture stays empty and the hub
                    // opens with no friends, threads or requests.
                    return new FriendsHubScreen(HubTab.Friends, new HubFixture { MyNumber = "100001" });
                case "dm_demo":
                    return new DirectChatScreen("u-khaled", N("left"), "khaled",
                        DmFixture.Sample("u-khaled", N("left"), "khaled"), true);
                // المحادثة وهو داخل طاولة.
                case "dm_playing_fenverel_demo":
                    // Playing is chained onto the new screen so the chat opens marked as being at
                    // a Fenverel table. The next case does the same for Bint.
                    return new DirectChatScreen("u-fahd", N("top"), "fahd",
                        DmFixture.Sample("u-fahd", N("top"), "fahd"), true)
                        .Playing(PlayingGame.Fenverel);
                case "dm_playing_bint_demo":
                    return new DirectChatScreen("u-nawal-f", N("nawal"), "nawal",
                        DmFixture.Sample("u-nawal-f", N("nawal"), "nawal"), true)
                        .Playing(PlayingGame.Bint);
                // للتثبيت فقط — ورقة الدعوة فوق المحادثة بعد أن ينتهي دخولها.
                case "dm_invite_demo":
                {
                    var s = new DirectChatScreen("u-khaled", N("left"), "khaled",
                        DmFixture.Sample("u-khaled", N("left"), "khaled"), true);
                    // The root's UI Toolkit scheduler runs this callback 600 ms later, once the
                    // screen's entry has finished. If FenverelApp.Instance is null by then, no sheet
                    // opens.
                    s.Root.schedule.Execute(() =>
                    {
                        var app = FenverelApp.Instance;
                        if (app != null)
                            app.Router.Open(new InvitePlaySheet("u-khaled", N("left"), "khaled",
                                HubFixture.SampleRoom(), true));
                    }).StartingIn(600);
                    return s;
                }
                // للتثبيت — قائمة المزيد من الصف.
                case "dm_more_demo":
                {
                    var f = HubFixture.Sample();
                    var s = new FriendsHubScreen(HubTab.Friends, f);
                    s.Root.schedule.Execute(() => {
                        var app = FenverelApp.Instance;
                        // f.Friends[0] is the first Sample friend, u-khaled, and the four empty
                        // callbacks leave every menu action without effect.
                        if (app != null)
                            app.Router.Open(new FriendMoreSheet(f.Friends[0],
                                () => {}, () => {}, () => {}, () => {}));
                    }).StartingIn(600);
                    return s;
                }
                default: return null;
            }
        }

        /// <summary>
        /// Shared with HubFixture so that sample names resolve through the same "players."
        /// localisation keys.
        /// </summary>
        internal static string N(string key) { return Fenverel.Core.Loc.Loc.Tr("players." + key); }
    }
}
