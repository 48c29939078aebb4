/*
 * The store screen's interface to in-app purchases. It starts the store, reads prices once they
 * are known, buys a product for an account token and restores past purchases, returning results as
 * Unity Awaitables. IapOutcome is what a purchase ends in; IapVerdict is the server's answer to a
 * receipt.
 */
using System;
using UnityEngine;

namespace Fenverel.Store
{
    public interface IIapStore
    {
        /// <summary>Fires when localized prices arrive; the screen repaints the price chips.</summary>
        event Action ProductsChanged;

        bool CanRestore { get; }
        void Start();
        bool PricesKnown { get; }
        StorePrice? Price(string productId);
        Awaitable<IapResult> Buy(string productId, Guid accountToken);
        Awaitable<bool> Restore();
    }

    /// <summary>Every result the plugin (and the editor simulation) can produce.</summary>
    public enum IapOutcome
    {
        Granted,
        Cancelled,
        Pending,
        SignInRequired,
        Offline,
        Rejected,
        Unavailable,
        Busy,
        Unreachable,
        OtherAccount,
    }

    public enum IapPlatform { Apple, Google }

    /// <summary>The server's answer to a receipt.</summary>
    public enum IapVerdict { Granted, Offline, SignedOut, Rejected, OtherAccount }
}
