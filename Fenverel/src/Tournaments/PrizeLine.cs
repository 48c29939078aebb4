/*
 * Turns gold, XP and VIP-day amounts into localized prize text. Parts collects the positive
 * amounts and joins them, and Line wraps that result in a sentence. Official, NoStakes and
 * OfficialFor decide which amounts apply and what to show when nothing is won. Then and Extras
 * return fragments to be appended to other text.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Loc;

namespace Fenverel.Tournaments
{
    public static class PrizeLine
    {
        /// <summary>
        /// Forwards to Loc.Tr, so every string here goes through the same lookup.
        /// </summary>
        static string T(string key, params object[] args)
        {
            return Loc.Tr(key, args);
        }

        /// <summary>
        /// Adds a piece only for a positive amount, always in the order gold, XP, VIP, and joins
        /// the pieces with the localized separator. Returns null when all three are zero or
        /// negative. Example: gold 500, xp 0, vipDays 3 gives two pieces, gold then VIP.
        /// </summary>
        public static string Parts(long gold, int xp, int vipDays)
        {
            var parts = new List<string>(3);
            if (gold > 0) parts.Add(T("r1203.prize.gold", Loc.Number(gold)));
            if (xp > 0) parts.Add(T("r1203.prize.xp", Loc.Number(xp)));
            if (vipDays > 0) parts.Add(T("r1203.prize.vip", Loc.Number(vipDays)));
            if (parts.Count == 0) return null;
            return string.Join(T("r1203.prize.join"), parts);
        }

        public static string Line(long gold, int xp, int vipDays)
        {
            var p = Parts(gold, xp, vipDays);
            if (p == null) return null;
            return T("r1203.prize.line", p);
        }

        public static int OfficialGold(bool prizeEnabled, int prizeHostAmount)
        {
            // A disabled prize and a negative host amount both yield 0 gold.
            if (!prizeEnabled) return 0;
            return Math.Max(0, prizeHostAmount);
        }

        public static string Official(bool prizeEnabled, int prizeHostAmount, PrizeExtras extras)
        {
            var gold = OfficialGold(prizeEnabled, prizeHostAmount);
            var line = Line(gold, extras != null ? extras.Xp : 0, extras != null ? extras.VipDays : 0);
            return line ?? T("r22comp.no_prize");
        }

        /// <summary>
        /// Gold is always zero; the line carries XP / VIP extras only, null when
        /// both are zero.
        /// </summary>
        public static string NoStakes(PrizeExtras extras)
        {
            return Line(0, extras != null ? extras.Xp : 0, extras != null ? extras.VipDays : 0);
        }

        public static string OfficialFor(bool noStakes, bool prizeEnabled,
            int prizeHostAmount, PrizeExtras extras)
        {
            return noStakes ? NoStakes(extras)
                            : Official(prizeEnabled, prizeHostAmount, extras);
        }

        public static string Then(string part)
        {
            return string.IsNullOrEmpty(part) ? "" : " · " + part;
        }

        public static string Extras(PrizeExtras extras)
        {
            if (extras == null) return "";
            var p = Parts(0, extras.Xp, extras.VipDays);
            return p != null ? T("r1203.prize.join") + p : "";
        }
    }
}
