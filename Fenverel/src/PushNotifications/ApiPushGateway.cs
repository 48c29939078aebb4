/*
 * Sends device registration and removal to the backend through the shared Api client, turning
 * every outcome into a callback.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Fenverel.Core.Net;
using UnityEngine;

namespace Fenverel.PushNotifications
{
    /// <summary>
    /// The two calls registration makes, over the same client as every other
    /// request.
    /// </summary>
    public sealed class ApiPushGateway : IPushGateway
    {
        /// <summary>
        /// done runs once: true only for an OK response, false for a failed status or any thrown
        /// exception.
        /// </summary>
        public async void Register(string token, string platform, Action<bool> done)
        {
            bool ok = false;
            try
            {
                // The body carries the raw token and the platform string; the request cannot be
                // cancelled from here.
                ApiResult r = await Api.Post(PushConfig.PathDevices,
                    new Dictionary<string, object> { { "token", token }, { "platform", platform } }, CancellationToken.None);
                ok = r.Ok;
                if (!ok) Debug.LogWarning($"[Push] register → {r.Status} {r.Failure}");
            }
            catch (Exception e) { Debug.LogWarning($"[Push] register failed: {e.Message}"); }
            done(ok);
        }

        public async void Unregister(string token, Action done)
        {
            try
            {
                ApiResult r = await Api.Delete(PushConfig.PathDevice(token), CancellationToken.None);
                Debug.Log($"[Push] unregister → {r.Status}");
            }
            catch (Exception e) { Debug.LogWarning($"[Push] unregister failed: {e.Message}"); }
            // done runs whatever the response or exception, so sign-out can complete after a
            // failed removal.
            done();
        }
    }
}
