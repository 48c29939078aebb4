/*
 * Contract for playing a clip, by name or by asset, against a caller-supplied clock.
 */
namespace Fenverel.Core.Audio
{
    public interface IClipVoice
    {
        bool Play(string clip, float now);

        bool Play(UnityEngine.AudioClip clip, float now);

        bool Busy(float now);

        void Stop();
    }
}
