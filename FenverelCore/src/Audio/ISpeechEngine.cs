/*
 * Contract for speaking text in a given language, timed by a caller-supplied clock.
 */
namespace Fenverel.Core.Audio
{
    public interface ISpeechEngine
    {
        bool Speak(string text, string language, float now);

        bool Busy(float now);

        void Stop();
    }
}
