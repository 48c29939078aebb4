// Stands in for the device's push service (the platform's token and delivery): it is there, gives no token and
// records what it was asked, so the app's push registrar runs its steps.
using System;
using System.Collections.Generic;
using Fenverel.PushNotifications;
using UnityEngine;

namespace Fenverel.Host
{
    public sealed class DevicePush : IPushTokenSource
    {
        /// <summary>Every request, in order.</summary>
        public static readonly List<string> Asked = new List<string>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            PushModule.Factory = () => new DevicePush();
        }

        public bool Available => true;

        public event Action<string> Refreshed { add { } remove { } }

        public void Fetch(Action<string> done)
        {
            lock (Asked) Asked.Add("Fetch");
            Debug.Log("[DevicePush] token asked: none on this device");
            done(null);
        }
    }
}
