/*
 * Keeps per-account store flags and owned item ids in PlayerPrefs, and defines the wallet
 * transaction record with its localized title and icon. StoreProfile caches one account's record
 * in static fields and reloads it whenever the session's user changes, so every public member
 * calls Load first. Changes are written straight back and announced through Changed. WalletTx
 * turns stored title keys and args into text at read time and converts its kind to and from the
 * camel-case wire form.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Json;
using Fenverel.Core.Loc;
using Fenverel.Shell.Data;
using UnityEngine;

namespace Fenverel.Store
{
    // Money and its paper trail; balances stay on Fenverel.Shell.Data.WalletStore.
    //
    // Ownership and first-charge flags are stored per account.
    public static class StoreProfile
    {
        /// <summary>
        /// Owner whose record is cached; a mismatch with the current owner triggers a reload.
        /// </summary>
        static string _for;
        static bool _seen;
        static bool _claimed;
        static readonly HashSet<string> Owned = new HashSet<string>(StringComparer.Ordinal);

        public static event Action Changed;

        static string Key => StoreConfig.PrefsKey + "." + Owner;

        /// <summary>
        /// Signed-out players all share the "local" record.
        /// </summary>
        internal static string Owner => Session.HasSession ? Session.UserId : "local";

        static void Load()
        {
            var owner = Owner;
            if (_for == owner) return;
            _for = owner;
            // The previous account's ids are cleared before reading, so ownership never carries
            // over between accounts.
            Owned.Clear();
            var data = Session.Parse(PlayerPrefs.GetString(Key, null));
            var owned = JsonRead.List(data, "owned");
            if (owned != null)
                foreach (var o in owned)
                    if (o is string id) Owned.Add(id);
            _seen = JsonRead.Bool(data, "seen", false);
            _claimed = JsonRead.Bool(data, "claimed", false);
        }

        public static bool FirstChargeSeen { get { Load(); return _seen; } }
        public static bool FirstChargeClaimed { get { Load(); return _claimed; } }

        public static bool Owns(string id)
        {
            Load();
            return Owned.Contains(id);
        }

        public static void Grant(IEnumerable<string> ids)
        {
            Load();
            bool added = false;
            // The |= keeps trying every id, and the result is true if any one of them was new.
            foreach (var id in ids) added |= Owned.Add(id);
            // Nothing is written or announced when every id was already owned.
            if (added) Save();
        }

        public static void MarkFirstChargeSeen()
        {
            Load();
            if (_seen) return;
            _seen = true;
            Save();
        }

        public static void MarkFirstChargeClaimed()
        {
            Load();
            if (_claimed) return;
            _claimed = true;
            // Claiming the offer also marks it as seen.
            _seen = true;
            Save();
        }

        /// <summary>
        /// Writes under the cached owner's key, so it must follow a Load in the same call.
        /// </summary>
        static void Save()
        {
            var owned = new List<object>(Owned);
            // Sorted ordinally so the same set always serializes to the same text.
            owned.Sort((a, b) => string.CompareOrdinal((string)a, (string)b));
            PlayerPrefs.SetString(Key, Json.Write(new Dictionary<string, object>
            {
                { "owned", owned },
                { "seen", _seen },
                { "claimed", _claimed },
            }));
            PlayerPrefs.Save();
            // Listeners are notified only after the record has been saved.
            Changed?.Invoke();
        }
    }

    public sealed class WalletTx
    {
        public WalletTxKind Kind;    // drives the icon only
        public Currency Currency;
        public long Amount;          // signed
        public string TitleKey;
        public string[] Args;        // formatted into the title at read time
        public DateTime At;

        /// <summary>
        /// Args are resolved on each read, so titles follow the current language.
        /// </summary>
        public string Title => Args == null || Args.Length == 0 ? Loc.Tr(TitleKey) : Loc.Tr(TitleKey, ResolveArgs());

        // An arg is either a product's name (taken as-is) or a key like
        // "store.product.gems" (resolved in the reader's tongue).
        object[] ResolveArgs()
        {
            var a = new object[Args.Length];
            for (int i = 0; i < Args.Length; i++)
            {
                var s = Args[i];
                // An arg is looked up only when it has a dot after its first character and Loc
                // knows it: "store.product.gems" is translated, while "300" or ".x" pass through
                // unchanged.
                a[i] = !string.IsNullOrEmpty(s) && s.IndexOf('.') > 0 && Loc.Has(s) ? Loc.Tr(s) : s;
            }
            return a;
        }

        public static bool TryKind(string raw, out WalletTxKind kind)
        {
            kind = WalletTxKind.Other;
            if (string.IsNullOrEmpty(raw)) return false;
            // Wire names are camel case: "matchReward" becomes "MatchReward". With ignoreCase off,
            // "matchreward" fails.
            var pascal = char.ToUpperInvariant(raw[0]) + raw.Substring(1);
            // IsDefined rejects numeric text such as "42", which Enum.TryParse would otherwise
            // accept.
            return Enum.TryParse(pascal, ignoreCase: false, out kind) && Enum.IsDefined(typeof(WalletTxKind), kind);
        }

        public static string WireKind(WalletTxKind kind)
        {
            var s = kind.ToString();
            // Inverse of TryKind: MatchReward is sent as "matchReward".
            return char.ToLowerInvariant(s[0]) + s.Substring(1);
        }

        public string Icon
        {
            get
            {
                switch (Kind)
                {
                    case WalletTxKind.MatchReward:
                        return "trophy";
                    case WalletTxKind.RoomEntry:
                        return "cards";
                    case WalletTxKind.Theme:
                        return "palette";
                    case WalletTxKind.DailyReward:
                    case WalletTxKind.Gift:
                        return "gift";
                    case WalletTxKind.Purchase:
                        return "gem";
                    case WalletTxKind.Other:
                        return "gold";
                    default:
                        // Kinds not listed here fall back to the crown icon.
                        return "crown";
                }
            }
        }
    }
}
