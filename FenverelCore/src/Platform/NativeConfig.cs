/*
 * Looks up a build-time setting by an iOS Info.plist key and an Android string-resource name. On
 * this build, Get always returns null.
 */
using UnityEngine;

namespace Fenverel.Core.Platform
{
    /// <summary>
    /// Build-time values read from the native side — iOS via Info.plist, Android via a
    /// string resource.
    /// </summary>
    public static class NativeConfig
    {
        public static string Get(string iosInfoKey, string androidStringResource)
        {
            try { return null; }
            catch (System.Exception e)
            { Debug.LogWarning($"[NativeConfig] {iosInfoKey}: {e.Message}"); return null; }
        }

        /// <summary>
        /// Blank or whitespace-only values become null; other values are trimmed.
        /// </summary>
        static string Clean(string value) =>
            string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
