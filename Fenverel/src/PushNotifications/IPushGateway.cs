/*
 * Sends the device's push token to the server and withdraws it; Register reports success through a
 * bool, while Unregister only signals that it has finished.
 */
using System;
using Fenverel.Core.Platform;

namespace Fenverel.PushNotifications
{
    /// <summary>Where the token goes. <see cref="ApiClient"/> is the live one; a test fake records
    /// the calls instead.</summary>
    public interface IPushGateway
    {
        void Register(string token, string platform, Action<bool> done);
        void Unregister(string token, Action done);
    }
}
