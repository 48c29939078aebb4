/*
 * Keeps two wallet histories, newest first: a local one saved in PlayerPrefs under a per-owner
 * key, and a server one fetched on demand. Rows chooses between them by sign-in state. Every
 * public entry point calls Load first. Load reloads the local rows whenever the owner has changed
 * and empties the server rows, so one owner's history never shows for another. Local rows are
 * written as JSON and read back through the same Read used for server rows, which drops any
 * malformed entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Fenverel.Core.Json;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using Fenverel.Shell.Data;
using UnityEngine;

namespace Fenverel.Store
{
    /// <summary>The history of coin and gem movements: each entry records what it bought, not
    /// only the amount.</summary>
    public static class WalletLedger
    {
        /// <summary>
        /// Offline entries, index 0 the newest, capped at 50 and written to PlayerPrefs on every
        /// credit.
        /// </summary>
        static readonly List<WalletTx> Local = new List<WalletTx>();
        /// <summary>
        /// Server entries in the server's order, replaced wholesale by each successful Refresh and
        /// left untouched when one fails.
        /// </summary>
        static readonly List<WalletTx> Remote = new List<WalletTx>();
        /// <summary>
        /// The owner the two lists currently belong to; Load compares against it to decide whether
        /// to reload.
        /// </summary>
        static string _for;
        /// <summary>
        /// True once a Refresh has succeeded for the current owner; Load resets it, so a failed
        /// first refresh after an owner change reports false.
        /// </summary>
        static bool _remoteLoaded;

        /// <summary>Fires when the shown history changes — loaded from the server, or a new local
        /// entry.</summary>
        public static event Action Changed;

        static string Key => "wallet.ledger.v1." + StoreProfile.Owner;

        /// <summary>Read the saved history. It is loaded per owner and wiped when the owner
        /// changes.</summary>
        static void Load()
        {
            var owner = StoreProfile.Owner;
            // Same owner means the lists are already current, so repeated calls cost nothing.
            if (_for == owner) return;
            _for = owner;
            Local.Clear();
            Remote.Clear();
            _remoteLoaded = false;

            var map = Session.Parse(PlayerPrefs.GetString(Key, null));
            var rows = JsonRead.List(map, "rows");
            // No saved value, or no "rows" list in it, leaves the local history empty.
            if (rows == null) return;
            foreach (var o in rows)
            {
                var tx = Read(o as Dictionary<string, object>, "at");
                if (tx != null) Local.Add(tx);
            }
        }

        /// <summary>The rows to show: the server's when signed in, the local ones otherwise.</summary>
        public static IReadOnlyList<WalletTx> Rows
        {
            get
            {
                Load();
                return Session.SignedInRemote ? Remote : Local;
            }
        }

        /// <summary>Credit while offline and remember what it bought, then credit
        /// <see cref="WalletStore.CreditOffline"/> with the amount.</summary>
        public static void CreditOffline(Currency c, long amount, WalletTxKind kind,
            string titleKey, string[] args)
        {
            Load();
            Local.Insert(0, new WalletTx
            {
                Kind = kind, Currency = c, Amount = amount,
                TitleKey = titleKey, Args = args ?? Array.Empty<string>(), At = DateTime.Now,
            });
            while (Local.Count > 50) Local.RemoveAt(Local.Count - 1);
            // Inserting at the front and trimming from the end drops the oldest entries, so a 51st
            // credit removes the first one recorded; the list is saved before the balance moves,
            // and Changed fires only after both.
            SaveLocal();
            if (c == Currency.Coins) WalletStore.CreditOffline(amount, 0);
            else WalletStore.CreditOffline(0, amount);
            Changed?.Invoke();
        }

        static void SaveLocal()
        {
            var rows = new List<object>(Local.Count);
            foreach (var x in Local)
                rows.Add(new Dictionary<string, object>
                {
                    { "kind", WalletTx.WireKind(x.Kind) },
                    { "currency", x.Currency == Currency.Gems ? "gems" : "coins" },
                    { "amount", x.Amount },
                    { "titleKey", x.TitleKey },
                    { "args", new List<object>(x.Args) },
                    { "at", x.At.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) },
                });
            // Each moment is stored in UTC with the "o" round-trip format, which Read parses with
            // RoundtripKind and turns back into local time.
            PlayerPrefs.SetString(Key, Json.Write(new Dictionary<string, object> { { "rows", rows } }));
            PlayerPrefs.Save();
        }

        /// <summary>One row. <paramref name="atKey"/> because the two shapes name the moment
        /// differently — the ledger writes "at" itself, the server writes "createdAt".</summary>
        static WalletTx Read(Dictionary<string, object> row, string atKey)
        {
            if (row == null) return null;
            if (!WalletTx.TryKind(JsonRead.Str(row, "kind"), out var kind)) return null;
            var cur = JsonRead.Str(row, "currency");
            if (cur != "coins" && cur != "gems") return null;
            var title = JsonRead.Str(row, "titleKey");
            // A row is dropped rather than shown with guesses if it lacks a known kind, coins or
            // gems as currency, a title key, or an amount key.
            if (title == null || !row.ContainsKey("amount")) return null;

            var args = new List<string>();
            var raw = JsonRead.List(row, "args");
            if (raw != null) foreach (var o in raw) if (o is string s) args.Add(s);

            // A missing or unparsable moment falls back to the time of reading.
            var at = DateTime.Now;
            var atText = JsonRead.Str(row, atKey);
            if (atText != null && DateTime.TryParse(atText, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var parsed))
                at = parsed.ToLocalTime();

            return new WalletTx
            {
                Kind = kind, Currency = cur == "gems" ? Currency.Gems : Currency.Coins,
                Amount = JsonRead.Long(row, "amount"), TitleKey = title, Args = args.ToArray(), At = at,
            };
        }

        /// <summary>Fetch the server's history. Returns whether the shown rows are now the
        /// server's. Never cleared on failure — whatever is there continues to show.</summary>
        public static async Awaitable<bool> Refresh()
        {
            Load();
            // Signed out, the shown rows are the local ones, which Load keeps current, so this
            // counts as success without a request.
            if (!Session.SignedInRemote) return true;
            var owner = _for;
            var r = await Api.Get("/wallet/history", new Dictionary<string, object> { { "limit", 20 } });
            // A reply that arrives after the owner changed belongs to the previous owner.
            Load();
            if (_for != owner) return _remoteLoaded;
            // On failure this returns whether an earlier refresh for this owner already filled
            // Remote, which is still what Rows shows.
            if (!r.Ok || r.List == null) return _remoteLoaded;
            Remote.Clear();
            foreach (var o in r.List)
            {
                var tx = Read(o as Dictionary<string, object>, "createdAt");
                if (tx != null) Remote.Add(tx);
            }
            _remoteLoaded = true;
            Changed?.Invoke();
            return true;
        }

        /// <summary>The line above a run of dated rows: today and yesterday get words, anything
        /// further back the day.</summary>
        public static string Stamp(DateTime at, DateTime now)
        {
            int days = (now.Date - at.Date).Days;
            // Zero or negative days, including a moment later than now, gets a clock time; for
            // example 13:05 becomes "1:05" with the pm label and 0:07 becomes "12:07" with the am
            // label.
            if (days <= 0)
            {
                int h = at.Hour % 12 == 0 ? 12 : at.Hour % 12;
                string t = h + ":" + at.Minute.ToString("00", CultureInfo.InvariantCulture) + " "
                         + Loc.Tr(at.Hour < 12 ? "wallet.am" : "wallet.pm");
                return Loc.Tr("wallet.today_at", t);
            }
            if (days == 1) return Loc.Tr("wallet.yesterday");
            // Older moments show the day and a localized month name, with no year.
            return Loc.Tr("wallet.date", at.Day.ToString(CultureInfo.InvariantCulture),
                Loc.Tr("wallet.month_" + at.Month));
        }
    }
}
