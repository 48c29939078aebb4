/*
 * Every result of an attempt to subscribe.
 */
using Fenverel.Core.UI;
using UnityEngine;

namespace Fenverel.Store
{
    public enum SubscribeOutcome { Done, Disabled, Offline, Failed, Cancelled, Pending, Unreachable, OtherAccount }
}
