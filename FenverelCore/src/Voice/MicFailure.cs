/*
 * Reasons a microphone request can fail; None, the zero value, means no failure.
 */
namespace Fenverel.Core.Voice
{
    public enum MicFailure
    {
        None = 0,
        Denied,
        NotConnected,
        Busy,
        Cancelled,
        Failed
    }
}
