/*
 * Builds sample Official cups and leagues as loosely typed dictionaries, using helpers from
 * FixtureCompSnapshots and then overwriting fields through Official. Timestamps are taken from the current
 * clock when each builder runs, so repeated calls give fresh, moving values. Display names read
 * Loc.IsRtl on every access and follow the locale active at build time. Champions assembles the
 * champion-wall payload and reuses the same ids and names, so the wall lines up with the finished
 * cup and league.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Fenverel.Core.Loc;
namespace Fenverel.Tournaments
{
    public static class FixtureOfficial
    {
        /// <summary>
        /// KnockoutDoneId and LeagueDoneId appear again as tournamentId values in Champions, which
        /// ties the wall entries to the finished detail fixtures.
        /// </summary>
        public const string KnockoutOpenId = "0b7e5c1e-1203-4c0f-9a11-0000000c0001";
        public const string KnockoutDoneId = "0b7e5c1e-1203-4c0f-9a11-0000000c0002";
        public const string LeagueOpenId = "0b7e5c1e-1203-4c0f-9a11-0000000c0003";
        public const string LeagueDoneId = "0b7e5c1e-1203-4c0f-9a11-0000000c0004";

        /// <summary>
        /// Each read checks Loc.IsRtl again, so a fixture built before a locale switch keeps the
        /// name it was given.
        /// </summary>
        public static string CupName { get { return Loc.IsRtl ? "كأس كنكان الرسمي" : "Fenverel Official Cup"; } }
        public static string WinterCup { get { return Loc.IsRtl ? "كأس الشتاء" : "Winter Cup"; } }
        public static string LeagueName { get { return Loc.IsRtl ? "دوري كنكان الرسمي" : "Fenverel Official League"; } }
        public static string BintCup { get { return Loc.IsRtl ? "كأس بنت السبيت" : "Bint Al-Sabeet Cup"; } }

        /// <summary>
        /// O is called here with alternating keys and values, and A with the list items; both
        /// forward to FixtureCompSnapshots.
        /// </summary>
        private static Dictionary<string, object> O(params object[] kv) { return FixtureCompSnapshots.O(kv); }
        private static List<object> A(params object[] items) { return FixtureCompSnapshots.A(items); }
        /// <summary>
        /// InvariantCulture keeps the Gregorian calendar and ASCII digits when the current culture
        /// is right-to-left; the value is not converted, so callers pass times based on UtcNow.
        /// </summary>
        private static string Iso(DateTime utc) { return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture); }

        // Marks a tournament as Official: no host, no entry fee, a host-funded
        // prize, entry XP/VIP and a seven-day showcase window.
        private static Dictionary<string, object> Official(Dictionary<string, object> d, int gold, int xp, int vipDays)
        {
            // Official changes the dictionary it is given and returns that same object, so callers
            // may use either the argument or the result.
            d["official"] = true;
            d["host"] = null;
            d["entryFee"] = 0L;
            // A gold value of 0, as in LeagueOpen, turns the prize off and sets the pot to 0 while
            // the XP and VIP days are still stored.
            d["prizeEnabled"] = gold > 0;
            d["prizeSource"] = "host";
            d["prizeHostAmount"] = (long)gold;
            d["prizePot"] = (long)gold;
            d["prizePotMax"] = (long)gold;
            d["prizeXp"] = (long)xp;
            d["prizeVipDays"] = (long)vipDays;
            d["showcaseDays"] = 7L;
            d["notifyAll"] = true;
            d["announcedAt"] = Iso(DateTime.UtcNow.AddMinutes(-40));
            // These three fields are reset on every call, so a builder that wants champions, a
            // showcase or extras must set them after calling Official, as KnockoutDone does.
            d["champions"] = new List<object>();
            d["showcase"] = null;
            d["extrasAwardedAt"] = null;
            return d;
        }

        // An Official cup still taking sign-ups.
        public static Dictionary<string, object> KnockoutOpen()
        {
            Dictionary<string, object> d = Official(
                FixtureCompSnapshots.Base(KnockoutOpenId, CupName, "KNK116", false, "open",
                    4, 4, 16, 9, 0, "solo", "fenverel", null),
                5000, 300, 7);
            // The 9 and 16 repeat values given to Base above; keep both calls in step when
            // changing either.
            d["entries"] = FixtureCompSnapshots.Registered(9, 16, null, 0);
            // Me takes pairs of a flag name and its value.
            d["me"] = FixtureCompSnapshots.Me("canJoin", true, "isHost", true, "canCancel", true,
                "canStart", true, "canEditMinTitle", true);
            d["createdAt"] = Iso(DateTime.UtcNow.AddMinutes(-40));
            return d;
        }

        // A finished Official cup with its prize awarded, its champion banner,
        // an active showcase and the extras booked.
        public static Dictionary<string, object> KnockoutDone()
        {
            // Begins from FixtureCompSnapshots's finished cup; Official then clears champions and showcase,
            // which is why every override below comes after it.
            Dictionary<string, object> d = FixtureCompSnapshots.KnockoutDone();
            Official(d, 10000, 500, 0);
            // id, name and code replace whatever the base fixture carried, so this dictionary
            // matches KnockoutDoneId and WinterCup in Champions.
            d["id"] = KnockoutDoneId;
            d["name"] = WinterCup;
            d["code"] = "WIN016";
            d["winnerUserId"] = "p4";                                           // Fahd
            d["prizeAwarded"] = 10000L;
            d["prizeReturned"] = 0L;
            // Must name the same user as winnerUserId.
            d["champions"] = A(FixtureCompSnapshots.P("p4"));
            // The showcase ends six days from now, inside the seven showcaseDays set by Official.
            d["showcase"] = O("until", Iso(DateTime.UtcNow.AddDays(6)), "endedAt", null, "active", true);
            d["extrasAwardedAt"] = Iso(DateTime.UtcNow.AddHours(-20));
            // The bracket marks the winning entry as champion.
            ((Dictionary<string, object>)d["bracket"])["champion"] = "e-p4";
            return d;
        }

        // An Official league still open for sign-ups.
        public static Dictionary<string, object> LeagueOpen()
        {
            Dictionary<string, object> d = Official(
                FixtureCompSnapshots.Base(LeagueOpenId, LeagueName, "LKN204", true, "open",
                    4, 3, 12, 7, 0, "solo", "fenverel", null),
                0, 1000, 3);
            d["entries"] = FixtureCompSnapshots.Registered(7, 12, null, 0);
            d["me"] = FixtureCompSnapshots.Me("canJoin", true);
            d["createdAt"] = Iso(DateTime.UtcNow.AddHours(-3));
            return d;
        }

        // A finished Bint league with an Official champion banner.
        public static Dictionary<string, object> LeagueDone()
        {
            // With 0 XP and 0 VIP days, the showcase and extrasAwardedAt stay at the null values
            // Official set.
            Dictionary<string, object> d = Official(
                FixtureCompSnapshots.Base(LeagueDoneId, BintCup, "BNT305", true, "finished",
                    5, 1, 5, 5, 0, "solo", "bint", null),
                2000, 0, 0);
            d["winnerUserId"] = "p2";                                           // Nora
            d["champions"] = A(FixtureCompSnapshots.P("p2"));
            d["createdAt"] = Iso(DateTime.UtcNow.AddDays(-2));
            return d;
        }

        // Every grid/detail fixture, in display order.
        public static IEnumerable<Dictionary<string, object>> All()
        {
            // Each enumeration calls the builders again, so their timestamps are taken anew.
            yield return KnockoutOpen();
            yield return LeagueOpen();
            yield return KnockoutDone();
            yield return LeagueDone();
        }

        // ---------- hall-of-champions fixtures ----------
        //
        // Names follow the current locale.
        private static Dictionary<string, object> Champ(string userId, string name, string avatar, bool vip)
        {
            return O("userId", userId, "name", name, "avatarId", avatar, "vip", vip);
        }

        // kind names the wall the caller wants served:
        //   "pairs"  - both champions of one two-against-two league
        //   "multi"  - three banners
        //   "none"   - no champions, the empty state
        //   anything else - the Fenverel cup alone, one champion
        // The ids are fixed.
        public static Dictionary<string, object> Champions(string kind)
        {
            // Read once, so every relative time on the wall is measured from the same instant.
            DateTime now = DateTime.UtcNow;
            Dictionary<string, object> cup = O(
                "tournamentId", KnockoutDoneId,
                "tournamentName", WinterCup,
                "format", "knockout",
                "game", "fenverel",
                "teamMode", "solo",
                "finishedAt", Iso(now.AddHours(-20)),
                "showUntil", Iso(now.AddDays(6)),
                "players", A(Champ("p4", Loc.IsRtl ? "فهد" : "Fahd", "fahd", true)));

            // This id is not one of the constants above, and no builder in All produces it.
            Dictionary<string, object> pairsLeague = O(
                "tournamentId", "0b7e5c1e-1203-4c0f-9a11-0000000c0005",
                "tournamentName", Loc.IsRtl ? "دوري الأزواج الرسمي" : "Official Pairs League",
                "format", "league",
                "game", "fenverel",
                "teamMode", "pairs",
                "finishedAt", Iso(now.AddHours(-2)),
                "showUntil", Iso(now.AddDays(7)),
                "players", A(
                    Champ("p1", Loc.IsRtl ? "ريم" : "Reem", "reem", false),
                    Champ("p5", Loc.IsRtl ? "سلمان" : "Salman", "salman", true)));

            Dictionary<string, object> bint = O(
                "tournamentId", LeagueDoneId,
                "tournamentName", BintCup,
                "format", "league",
                "game", "bint",
                "teamMode", "solo",
                "finishedAt", Iso(now.AddDays(-2)),
                "showUntil", Iso(now.AddDays(5)),
                "players", A(Champ("p2", Loc.IsRtl ? "نورة" : "Nora", "nora", false)));

            // A null kind or any unlisted string goes to default, because a C# string switch
            // matches null to no case label.
            switch (kind)
            {
                case "pairs":
                    return O("champions", A(pairsLeague));
                case "multi":
                    // The pairs league comes first, then the cup, then the Bint league.
                    return O("champions", A(pairsLeague, cup, bint));
                case "none":
                    return O("champions", new List<object>());
                default:
                    return O("champions", A(cup));
            }
        }
    }
}
