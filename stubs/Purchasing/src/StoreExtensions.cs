// Stand-in for Unity IAP v5's App Store and Google Play extended services, as the store code binds
// the buyer's account token into a purchase.
using System;

namespace UnityEngine.Purchasing
{
    public interface IAppleStoreExtendedService
    {
        void SetAppAccountToken(Guid token);
    }

    public interface IGooglePlayStoreExtendedService
    {
        void SetObfuscatedAccountId(string accountId);
    }
}
