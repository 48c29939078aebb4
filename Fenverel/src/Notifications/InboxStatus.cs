/*
 * The inbox's load states: idle, loading, ready or unavailable.
 */

namespace Fenverel.Notifications
{
    public enum InboxStatus { Idle, Loading, Ready, Unavailable }
}
