/*
 * Decides whether developer-only features may show: true in the Editor or in a development build.
 * Allows takes the two flags as inputs, so the rule can be checked without either environment.
 */
using UnityEngine;

namespace Fenverel.Core.Platform
{
    /// <summary>
    /// True on the Editor and on a Development Build — the single source of truth for
    /// whether dev-only surface may appear at all.
    /// </summary>
    public static class DevBuild
    {
        public static bool Allowed => Allows(Application.isEditor, Debug.isDebugBuild);

        public static bool Allows(bool editor, bool developmentPlayer) =>
            editor || developmentPlayer;
    }
}
