/*
 * Maps dev and QA route names to screens that open the engagement sheets with built-in sample
 * data, so they can be tried by hand. Each dev route gives EngagementDevScreen an action that
 * receives a router and opens a sheet. The notification settings name instead returns the app's
 * settings screen, called with argument 1.
 */
using System;
using Fenverel.Core.UI;

namespace Fenverel.Engagement
{
    /// <summary>
    /// Dev/QA routes for hand-testing the engagement components.
    /// </summary>
    public static class EngagementRoutes
    {
        /// <summary>Returns null for an unknown name.</summary>
        public static KkScreen Named(string name)
        {
            switch (name)
            {
                case "summon_dev":
                    // Opens the summon sheet for room id dev with the fixed candidates built
                    // below.
                    return new EngagementDevScreen(router =>
                        router.Open(new SummonSheet("dev", DevCandidates())));
                case "lobby_message_dev":
                    // Local is set, so Mark makes no seen or clicked posts for this sample
                    // message, and its close callback does nothing.
                    return new EngagementDevScreen(router =>
                        router.Open(new LobbyMessageSheet(new LobbyMessage
                        {
                            Id = "dev",
                            Local = true,
                            Title = "بطولةُ نهاية الأسبوع",
                            DeepLink = "/tournaments",
                            Button = "سجّل الآن",
                            Body = "سجّل قبل الخميس 6 مساءً وتحدَّ أقوى لاعبي المجلس. الجائزة 5,000 عملة.",
                        }, _ => { })));
                case "lobby_welcome_dev":
                    return new EngagementDevScreen(router =>
                    {
                        // Asks Contextual for messages with a time six days before now and now
                        // itself; only the first result is shown, and nothing opens when the list
                        // is empty.
                        var msgs = LobbyMessages.Contextual(DateTime.UtcNow.AddDays(-6), DateTime.UtcNow);
                        if (msgs.Count > 0) router.Open(new LobbyMessageSheet(msgs[0], _ => { }));
                    });
                case "settings_notifications":
                    return Fenverel.App.AppRoutes.Settings(1);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Every list gets at least one entry, each with a distinct UserId, and only some are
        /// online, so both states appear in the sheet.
        /// </summary>
        private static Fenverel.Engagement.SummonCandidates DevCandidates() => new Fenverel.Engagement.SummonCandidates
        {
            Recent = { new Fenverel.Engagement.SummonCandidate { UserId = "a", Name = "خالد", PublicId = "204771", Online = true },
                       new Fenverel.Engagement.SummonCandidate { UserId = "b", Name = "ريم", PublicId = "118230" } },
            Friends = { new Fenverel.Engagement.SummonCandidate { UserId = "c", Name = "سلمان", PublicId = "300112", Online = true } },
            Majlis = { new Fenverel.Engagement.SummonCandidate { UserId = "d", Name = "نورة", PublicId = "451009" } },
        };
    }
}
