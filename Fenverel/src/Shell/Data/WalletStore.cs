/*
 * Keeps the player's coin and gem counts, loaded lazily from local storage and saved on every
 * change. Absorb is the single place counts are set; crediting, spending and server replies all go
 * through it. Spending deducts at once, then tells the server when signed in, and the server's
 * reply replaces the local numbers.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using Fenverel.Domain;
using UnityEngine;

namespace Fenverel.Shell.Data
{
    /// <summary>The player's coins and gems, kept on the device and brought in line with the account on the server.</summary>
    public static class WalletStore
    {
        public const string PrefsKey = "wallet.v1";
        /// <summary>
        /// Used when nothing is stored or a key is missing.
        /// </summary>
        const long StartCoins = 12450, StartGems = 320;

        static bool _loaded;
        static long _coins, _gems;

        /// <summary>Raised when the counts change.</summary>
        public static event Action Changed;

        public static long Coins { get { Load(); return _coins; } }
        public static long Gems { get { Load(); return _gems; } }

        static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            // A null result from Session.Parse means start amounts.
            var m = Session.Parse(PlayerPrefs.GetString(PrefsKey, null));
            _coins = m != null ? JsonRead.Long(m, "coins", StartCoins) : StartCoins;
            _gems = m != null ? JsonRead.Long(m, "gems", StartGems) : StartGems;
        }

        /// <summary>Makes the next read load the stored wallet again.</summary>
        internal static void Reset()
        {
            // The counts are kept until the next read reloads them, so Changed listeners that read
            // at once get the stored values.
            _loaded = false;
            Changed?.Invoke();
        }

        /// <summary>What the server said is the count of the account, whatever is stored from before.</summary>
        public static void Absorb(long coins, long gems)
        {
            Load();
            // Same counts: nothing is written and Changed does not fire.
            if (coins == _coins && gems == _gems) return;
            _coins = coins; _gems = gems;
            PlayerPrefs.SetString(PrefsKey, Fenverel.Core.Json.Json.Write(new Dictionary<string, object> { { "coins", coins }, { "gems", gems } }));
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        /// <summary>Adds what was earned while the player was away.</summary>
        public static void CreditOffline(long coins, long gems = 0)
        {
            // Goes through the getters, so the stored wallet is loaded before adding.
            Absorb(Coins + coins, Gems + gems);
        }

        /// <summary>Spends locally at once, and tells the server afterwards – what it answers is what is then shown. Without a connection the local count stays.</summary>
        public static bool Spend(bool gems, long amount, string kind, string titleKey, string[] args = null)
        {
            // Zero or negative amounts succeed without changing anything.
            if (amount <= 0) return true;
            // Example: 500 coins and a 600-coin price returns false with nothing changed; a
            // 200-coin price leaves 300 and returns true.
            if ((gems ? Gems : Coins) < amount) return false;
            if (gems) Absorb(Coins, Gems - amount); else Absorb(Coins - amount, Gems);
            // Not awaited: the caller gets its answer before the server replies.
            if (Session.SignedInRemote) PushSpend(gems, amount, kind, titleKey, args);
            return true;
        }

        static async void PushSpend(bool gems, long amount, string kind, string titleKey, string[] args)
        {
            try
            {
                var body = new Dictionary<string, object>
                {
                    { "currency", gems ? "gems" : "coins" },
                    { "amount", amount },
                    { "kind", kind },
                    { "titleKey", titleKey },
                    { "args", new List<object>(args ?? Array.Empty<string>()) },
                };
                var r = await Api.Post("/wallet/spend", body);
                // Both counts must be in the reply; a partial reply leaves the local deduction as
                // it is.
                if (r.Ok && r.Map != null && r.Map.ContainsKey("coins") && r.Map.ContainsKey("gems"))
                {
                    Absorb(JsonRead.Long(r.Map, "coins", Coins), JsonRead.Long(r.Map, "gems", Gems));
                    return;
                }
                // Network failures are not logged; the local count stays either way.
                if (!r.IsNetwork) Debug.LogWarning("[Wallet] /wallet/spend → " + r.Status + " " + r.Key);
            }
            catch (Exception e) { Debug.LogWarning("[Wallet] spend: " + e.Message); }
        }

        /// <summary>Fetches the account's counts from the server.</summary>
        public static async Awaitable<bool> Refresh()
        {
            // Without a remote session nothing is asked and the local counts stay.
            if (!Session.SignedInRemote) return false;
            var r = await Api.Get("/wallet/me");
            if (!r.Ok || r.Map == null) { if (!r.IsNetwork) Debug.LogWarning("[Wallet] /wallet/me → " + r.Status); return false; }
            // A count missing from the reply keeps its current value.
            Absorb(JsonRead.Long(r.Map, "coins", Coins), JsonRead.Long(r.Map, "gems", Gems));
            return true;
        }
    }
}
