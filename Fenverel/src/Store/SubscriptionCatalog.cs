/*
 * Holds the purchasable plans with a lookup by id, and the player's subscription status, including
 * the offset between the server clock and the device clock.
 */
using System;
using System.Collections.Generic;

namespace Fenverel.Store
{
    public sealed class SubscriptionPlan
    {
        public string Id;
        public SubscriptionPeriod Period;
        public int DurationDays;
        public double PriceSar;
    }

    public sealed class SubscriptionCatalog
    {
        public bool DemoPurchases;
        public readonly List<SubscriptionPlan> Plans = new List<SubscriptionPlan>();

        /// <summary>
        /// Linear scan that returns the first plan with a matching id, or null when none matches.
        /// </summary>
        public SubscriptionPlan ById(string id)
        {
            foreach (SubscriptionPlan p in Plans)
                if (p.Id == id) return p;

            return null;
        }
    }

    public sealed class SubscriptionStatus
    {
        public static readonly SubscriptionStatus None = new SubscriptionStatus();

        public bool Active;
        public SubscriptionPeriod? Period;
        public DateTime? ExpiresAt;
        public DateTime? LastExpiredAt;
        public bool? AutoRenew;
        public bool Sandbox;

        /// <summary>
        /// The server may run a clock ahead of or behind this device. Counting
        /// a trial down on the device clock would hide days the server still
        /// gives.
        /// </summary>
        public TimeSpan ClockSkew;

        /// <summary>
        /// Adds the skew to a device time: a skew of +90 seconds turns a device reading of 12:00:00
        /// into a server reading of 12:01:30.
        /// </summary>
        public DateTime ServerNow(DateTime deviceNow) { return deviceNow + ClockSkew; }
    }
}
