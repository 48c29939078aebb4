/*
 * Runs an action after a delay in seconds and returns a handle the caller can dispose.
 */
using System;

namespace Fenverel.PushNotifications
{
    /// <summary>How the live check, which polls, is given its steps; a test fake steps it by hand.</summary>
    public interface IPushScheduler
    {
        IDisposable After(float seconds, Action action);
    }
}
