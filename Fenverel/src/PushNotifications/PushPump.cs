/*
 * MonoBehaviour that forwards Unity's frame and pause callbacks to PushModule.
 */
using UnityEngine;

namespace Fenverel.PushNotifications
{
    /// <summary>
    /// Pumps the feature's two clocks: the native bridge queue (runtime token,
    /// refresh, foreground message, tap) and the main-thread scheduler the
    /// registrar's retries and timeouts run on. Also reports when the app
    /// resumes.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PushPump : MonoBehaviour
    {
        void Update()
        {
            // Started is false until Init has built the registrar, and again after ResetStatics
            // clears it.
            if (!PushModule.Started) return;
            PushModule.Tick();
        }

        void OnApplicationPause(bool paused)
        {
            // Only the unpause edge counts as a resume.
            if (!paused) PushModule.Resumed();
        }
    }
}
