/*
 * Reports tracking consent without ever prompting: Prompts is false, Status is always Authorized,
 * and Request does nothing.
 */
using UnityEngine;

namespace Fenverel.Core.Platform
{
    /// <summary>
    /// The app-tracking consent prompt. No prompt on this build; tracking reads as authorized.
    /// </summary>
    public static class TrackingConsent
    {
        public static bool Prompts => false;
        public static TrackingStatus Status => TrackingStatus.Authorized;
        public static void Request() { }
    }
}
