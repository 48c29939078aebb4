/*
 * The inbox's load states: idle, loading, ready or unavailable.
 */
using Fenverel.Domain.Notifications;

namespace Fenverel.Notifications
{
    public enum InboxStatus { Idle, Loading, Ready, Unavailable }
}
