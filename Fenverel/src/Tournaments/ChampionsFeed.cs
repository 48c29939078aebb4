/*
 * Loads the recent tournament champions. A set Override is used first; otherwise it sends a GET to
 * Path and parses the map with ChampionShowcase.List, stamped with the current UTC time. A failed
 * response, an empty map or an exception gives an empty list, and an exception is logged as a
 * warning.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Net;
using UnityEngine;

namespace Fenverel.Tournaments
{
    // Fetches the recent tournament champions from the backend.
    public static class ChampionsFeed
    {
        public const string Path = "/tournaments/champions";

        // Playtest hook: when set, Load returns its list instead of asking the backend.
        public static Func<List<ChampionShowcase>> Override;

        /// <summary>
        /// Clearing at subsystem registration stops an Override from carrying into the next play
        /// session when Unity skips domain reload.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Override = null;

        public static async Awaitable<List<ChampionShowcase>> Load()
        {
            // A null from the override becomes an empty list.
            if (Override != null) return Override() ?? new List<ChampionShowcase>();
            try
            {
                ApiResult res = await Api.Get(Path);
                // A failed response or one without a map gives an empty list instead of an error.
                if (!res.Ok || res.Map == null) return new List<ChampionShowcase>();
                return ChampionShowcase.List(res.Map, DateTime.UtcNow);
            }
            catch (Exception ex) { Debug.LogWarning("[Champions] " + ex.Message); return new List<ChampionShowcase>(); }
        }

        // Fixture data, read through ChampionShowcase.List like the real feed.
        public static Func<List<ChampionShowcase>> Fixture(string kind) =>
            () => ChampionShowcase.List(FixtureOfficial.Champions(kind), DateTime.UtcNow);
    }
}
