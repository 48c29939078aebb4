// Stands in for the install attribution SDK the device build links: it measures nothing and records what it was asked.
using System;
using System.Collections.Generic;
using Fenverel.Attribution;
using UnityEngine;

namespace Fenverel.Host
{
    public sealed class AttributionSdk : IAttributionSdk
    {
        /// <summary>Every call, in order, as "Name arg ...".</summary>
        public static readonly List<string> Asked = new List<string>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            global::Fenverel.Attribution.Attribution.Factory = () => new AttributionSdk();
        }

        public event Action<string> DeepLinked;

        static void Record(string call)
        {
            lock (Asked) Asked.Add(call);
            Debug.Log("[AttributionSdk] " + call);
        }

        public void Start(string devKey, string appleAppId, int attWaitSeconds, string customerUserId)
            => Record("Start " + customerUserId);

        public void SetCustomerUserId(string userId) => Record("SetCustomerUserId " + userId);

        public void LogEvent(string name, Dictionary<string, string> values)
            => Record("LogEvent " + name + " " + string.Join(",", values));
    }
}
