/*
 * Attribution code reaches the measurement SDK only through this interface. It starts the SDK with
 * the dev key, App Store id, ATT wait and an optional account id, sets the account id later, logs
 * named events and raises one event per received link.
 */
using System;
using System.Collections.Generic;

namespace Fenverel.Attribution
{
    /// <summary>
    /// The four touches this application has with the measurement SDK (section 2.1): start it,
    /// identify the account, report an event, and hear about a link. Everything else in
    /// AppsFlyer's interface is deferred behind these, which is what keeps the build off the
    /// native libraries and keeps the contract small.
    /// </summary>
    public interface IAttributionSdk
    {
        void Start(string devKey, string appleAppId, int attWaitSeconds, string customerUserId);
        void SetCustomerUserId(string userId);
        /// <summary>
        /// Every event value is a string, so the caller formats any number before logging it.
        /// </summary>
        void LogEvent(string name, Dictionary<string, string> values);

        /// <summary>
        /// Fires once per link that is not deferred, whether it opened the app or arrived while it
        /// was running (section 6.1). The argument is the raw url string; the parsing lives in
        /// <see cref="AttributionLink"/>.
        /// </summary>
        event Action<string> DeepLinked;
    }
}
