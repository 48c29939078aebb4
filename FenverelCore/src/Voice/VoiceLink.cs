/*
 * Connection states of a voice link; Off is the zero default.
 */
namespace Fenverel.Core.Voice
{
    public enum VoiceLink
    {
        Off = 0,
        Connecting,
        Connected,
        Failed
    }
}
