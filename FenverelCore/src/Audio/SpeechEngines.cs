/*
 * Supplies the speech engine, which is always SilentSpeech: it logs each line in debug builds and
 * reports that nothing was spoken and nothing is busy.
 */
using UnityEngine;

namespace Fenverel.Core.Audio
{
    /// <summary>
    /// Selects the speech engine for the running platform.
    /// </summary>
    public static class SpeechEngines
    {
        public static ISpeechEngine Platform()
        {
            return new SilentSpeech();
        }
    }

    /// <summary>No-op engine: logs the line in debug builds and speaks nothing.</summary>
    public sealed class SilentSpeech : ISpeechEngine
    {
        public bool Speak(string text, string language, float now)
        {
            if (Debug.isDebugBuild) Debug.Log($"[Announcer] ({language}) {text}");
            // False tells the caller that nothing was spoken.
            return false;
        }

        public bool Busy(float now) => false;
        public void Stop() { }
    }
}
