/*
 * Decides which paid avatars a player owns and carries out purchases. A lazily loaded set holds
 * the owned ids and is saved to PlayerPrefs as comma-joined text. Refresh merges the server's
 * price and owned list into that set, and Buy either asks the server (signed in) or debits
 * WalletStore locally. Each path that adds an id goes through Add or Save, and Changed tells
 * listeners to redraw.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using Fenverel.Shell.Data;
using UnityEngine;

namespace Fenverel.Shell.Profile
{
    /// <summary>
    /// Results of Buy: Refused covers ids that are not paid and any server error other than
    /// already-owned or insufficient funds.
    /// </summary>
    public enum AvatarBuy { Bought, AlreadyOwned, Insufficient, Offline, Refused }

    /// <summary>Ownership + pricing for the paid avatars. Local/demo owns in PlayerPrefs and debits WalletStore; signed-in is the SERVER (`POST /avatars/{id}/purchase` debits and grants, re-buy is reported as already owned).</summary>
    public static class AvatarShop
    {
        const string Prefs = "avatars.owned.v1";   // comma-separated ids
        const string ErrAlreadyOwned = "AVATAR_ALREADY_OWNED";
        const string ErrInsufficient = "WALLET_INSUFFICIENT_FUNDS";
        static int _price = 60;                    // default until the server's value is fetched

        /// <summary>Fires when ownership changes.</summary>
        public static event Action Changed;

        public static int Price => _price;

        static HashSet<string> _owned;
        /// <summary>
        /// Loaded from PlayerPrefs on first access only, and later reads return the cached set.
        /// Empty pieces are skipped, so "a,,b" loads as {a, b} and an empty string loads as an
        /// empty set.
        /// </summary>
        static HashSet<string> Owned
        {
            get
            {
                if (_owned != null) return _owned;
                _owned = new HashSet<string>();
                var raw = PlayerPrefs.GetString(Prefs, "");
                if (!string.IsNullOrEmpty(raw))
                    foreach (var id in raw.Split(',')) if (id.Length > 0) _owned.Add(id);
                return _owned;
            }
        }

        /// <summary>
        /// Avatars that are not paid count as owned, so only paid ids need an entry in the set.
        /// </summary>
        public static bool Owns(string id) => !AvatarCatalog.IsPaid(id) || Owned.Contains(id);

        /// <summary>
        /// A duplicate id returns before saving, so Changed fires only when the set really grows.
        /// </summary>
        static void Add(string id)
        {
            if (!Owned.Add(id)) return;
            Save();
            Changed?.Invoke();
        }

        static void Save()
        {
            PlayerPrefs.SetString(Prefs, string.Join(",", Owned));
            PlayerPrefs.Save();
        }

        /// <summary>Fetch the server price + owned set and merge them into the local mirror. Local: no-op.</summary>
        public static async Awaitable Refresh()
        {
            // Local or demo players keep the default price and the saved set unchanged.
            if (!Session.SignedInRemote) return;
            try
            {
                var r = await Api.Get("/avatars");
                var map = r.Map;
                if (!r.Ok || map == null) return;
                int price = (int)JsonRead.Long(map, "priceGems");
                // A price of zero or less, such as a missing field, keeps the current price.
                if (price > 0) _price = price;
                var owned = JsonRead.List(map, "owned");
                var set = false;
                // The merge only adds ids and never removes one that is owned locally. Entries
                // that are not strings are ignored.
                if (owned != null) foreach (var o in owned)
                    if (o is string id && Owned.Add(id)) set = true;
                if (set) Save();
                // Changed fires on every successful fetch, even when only the price was updated or
                // nothing changed.
                Changed?.Invoke();
            }
            catch (Exception e) { Debug.LogWarning("[AvatarShop] " + e.Message); }
        }

        public static async Awaitable<AvatarBuy> Buy(string id)
        {
            if (!AvatarCatalog.IsPaid(id)) return AvatarBuy.Refused;
            // A cached owned id returns early, with no request and no debit.
            if (Owned.Contains(id)) return AvatarBuy.AlreadyOwned;

            if (Session.SignedInRemote)
            {
                var r = await Api.Post("/avatars/" + id + "/purchase", new Dictionary<string, object>());
                if (r.Ok) { Add(id); WalletStore.Refresh(); return AvatarBuy.Bought; }
                if (r.IsNetwork) return AvatarBuy.Offline;
                // The server's already-owned error is copied into the local set, so later calls
                // stop early without asking the server.
                if (r.Key == ErrAlreadyOwned) { Add(id); return AvatarBuy.AlreadyOwned; }
                return r.Key == ErrInsufficient ? AvatarBuy.Insufficient : AvatarBuy.Refused;
            }

            // The local path charges the current _price. A failed Spend leaves ownership unchanged
            // and returns Insufficient.
            if (!WalletStore.Spend(gems: true, amount: _price, "purchase",
                    titleKey: "themes.tx_buy", args: new[] { id }))
                return AvatarBuy.Insufficient;
            Add(id);
            return AvatarBuy.Bought;
        }

        /// <summary>DEV only — reset to a known ownership state.</summary>
        public static void DevReset(params string[] owned)
        {
            // Replaces the owned set outright, puts the price back to its default of 60 and saves.
            // Changed is not raised here.
            _owned = new HashSet<string>(owned);
            _price = 60;
            Save();
        }
    }
}
