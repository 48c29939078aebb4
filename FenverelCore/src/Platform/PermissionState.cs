/*
 * Holds three enums of prompt outcomes: permission requests, including an in-progress Asking
 * state, picker results, and tracking authorization.
 */
namespace Fenverel.Core.Platform
{
    public enum PermissionState
    {
        NotAsked = 0,
        Granted,
        Denied,
        Asking
    }

    public enum PickStatus
    {
        Ok = 0,
        Cancelled,
        Failed
    }

    public enum TrackingStatus
    {
        NotDetermined = 0,
        Restricted,
        Denied,
        Authorized
    }
}
