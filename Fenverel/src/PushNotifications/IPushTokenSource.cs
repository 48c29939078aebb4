using System;
using Fenverel.Core.Platform;

namespace Fenverel.PushNotifications
{
    /// <summary>Where the device's token comes from, apart from the platform it comes from on.</summary>
    public interface IPushTokenSource
    {
        /// <summary>False on a platform with no token to hand, which leaves nothing to register.</summary>
        bool Available { get; }

        /// <summary>The current token, or null if the platform has none to give. May start an
        /// operation the platform drives: iOS's token completes only after the provider delivers
        /// one, so the reply is given when it arrives rather than by this call returning.</summary>
        void Fetch(Action<string> done);

        /// <summary>A new token the platform delivers unasked, which must be offered to the server too.</summary>
        event Action<string> Refreshed;
    }
}
