/*
 * Two announcement lanes, Call and Chat, with fixed numeric values.
 */
namespace Fenverel.Core.Audio
{
    public enum AnnouncerLane
    {
        Call = 0,
        Chat = 1,
    }
}
