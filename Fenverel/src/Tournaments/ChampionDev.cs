/*
 * Holds one static flag, Champions, that is reset to false whenever play starts.
 */
using Fenverel.Core.UI;
using UnityEngine;

namespace Fenverel.Tournaments
{
    /// <summary>Dev toggle: a stand-in that claims a knockout for the local
    /// user. Cleared at the start of every play session.</summary>
    public static class ChampionDev
    {
        public static bool Champions;

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so the reset happens even when
        /// domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Champions = false;
    }
}
