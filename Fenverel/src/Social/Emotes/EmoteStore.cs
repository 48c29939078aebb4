/*
 * Keeps the player's owned emotes, their loadout of up to six slots and the motion setting in
 * static state, mirrored between the device and the server. Every public reader calls Load first,
 * so the saved JSON is read lazily on first use. If nothing is saved, only the free emotes count
 * as owned and the default slots are used. Refresh, Buy and SaveLoadout write changes back through
 * Save and raise Changed. The owned set must be filled before Clean runs, because Clean checks the
 * owned set to decide which slot ids to keep.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using Fenverel.Shell.Data;
using UnityEngine;

namespace Fenverel.Social.Emotes
{
    /// <summary>
    /// The owner's emote loadout: which emotes they own and which fill the wheel's slots. The state is
    /// cached on the device and mirrored from the server when signed in.
    /// </summary>
public static class EmoteStore
{
    private const string PrefsKey = "emotes.state.v1";
    /// <summary>
    /// The minimum number of game-specific emotes (Game other than All) that ForTable tries to
    /// include, taken from owned ones outside the loadout when needed.
    /// </summary>
    private const int GameShare = 3;
    private static readonly HashSet<string> _owned = new();
    private static readonly List<string> _slots = new();
    /// <summary>
    /// Gates Load. Forget clears it, so the next read clears the lists and rebuilds them from the
    /// saved state or the defaults.
    /// </summary>
    private static bool _loaded;
    private static bool _motion = true;

    /// <summary>Raised when the owned set, the loadout or the motion setting changes.</summary>
    public static event Action Changed;

    /// <summary>
    /// Runs at subsystem registration, so statics and subscribers from a previous play session are
    /// cleared even when the editor skips domain reload.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        _loaded = false;
        _motion = true;
        Changed = null;
        _owned.Clear();
        _slots.Clear();
    }

    /// <summary>Drop the saved emote state; the next read starts from the defaults.</summary>
    public static void Forget()
    {
        PlayerPrefs.DeleteKey(PrefsKey);
        _loaded = false;
        Raise();
    }

    /// <summary>Seed a known owned set and loadout without reading the saved state.</summary>
    public static void UseFixture(IEnumerable<string> owned, IEnumerable<string> slots, bool motion = true)
    {
        // Set first so that later reads do not call Load and overwrite the fixture.
        _loaded = true;
        _owned.Clear();
        foreach (var d in EmoteDef.All)
        {
            if (d.Free) _owned.Add(d.Id);
        }

        _owned.UnionWith(owned);
        _slots.Clear();
        // Clean keeps only slots that are in the owned set seeded just above, so fixture slots for
        // unowned emotes are dropped.
        _slots.AddRange(Clean(slots));
        _motion = motion;
        Raise();
    }

    /// <summary>Does the signed-in player own this emote (a free one always)?</summary>
    public static bool Owns(string id)
    {
        Load();
        var d = EmoteDef.ById(id);
        // An unknown or inactive emote is never owned, even if its id is in the owned set.
        return d != null && d.Active && (d.Free || _owned.Contains(id));
    }

    /// <summary>Re-read the account's emotes when signed in; otherwise just tell the listeners.</summary>
    public static void CatalogChanged()
    {
        // Fire-and-forget. Refresh raises Changed itself, but only when the server answer lands.
        if (Session.SignedInRemote) _ = Refresh();
        else Raise();
    }

    /// <summary>The filled loadout slots in wheel order.</summary>
    public static IReadOnlyList<string> Slots
    {
        get
        {
            Load();
            return _slots;
        }
    }

    /// <summary>Does the owner want the table's emotes animated?</summary>
    public static bool ShowMotion
    {
        get
        {
            Load();
            return _motion;
        }
    }

    /// <summary>The emotes a table offers: the loadout first, topped up with owned ones, up to six.</summary>
    public static List<EmoteDef> ForTable(EmoteGame game)
    {
        Load();
        // Starts in loadout order and keeps each emote only if it is owned, playable in this game
        // and not already listed.
        var combatFirst = new List<EmoteDef>();
        foreach (var id in _slots)
        {
            var d = EmoteDef.ById(id);
            if (d != null && Owns(id) && d.PlayableAt(game) && !combatFirst.Contains(d)) combatFirst.Add(d);
        }

        // Make sure the game's own emotes get their share.
        var combatCount = 0;
        foreach (var d in combatFirst) if (d.Game != EmoteGame.All) combatCount++;
        var companions = new List<EmoteDef>();
        foreach (var d in EmoteDef.All)
        {
            if (d.Game == EmoteGame.All || !Owns(d.Id) || !d.PlayableAt(game) || combatFirst.Contains(d)) continue;
            companions.Add(d);
        }
        // Example: five neutral slots plus one game emote give a count of 1, so two companions are
        // added. That makes eight, and the trim below drops the last two neutral entries.
        for (int i = 0; combatCount < GameShare && i < companions.Count; i++)
        {
            combatFirst.Add(companions[i]);
            combatCount++;
        }

        // At most six: drop neutral emotes first, then fill any free places with other owned ones.
        while (combatFirst.Count > 6)
        {
            var neutral = combatFirst.FindLastIndex(d => d.Game == EmoteGame.All);
            // Removes the latest neutral entry first. If no neutral entry is left, it removes the
            // last entry.
            combatFirst.RemoveAt(neutral >= 0 ? neutral : combatFirst.Count - 1);
        }
        // Tops up any free places in catalog order, so a short loadout still offers up to six.
        foreach (var d in EmoteDef.All)
        {
            if (combatFirst.Count >= 6) break;
            if (Owns(d.Id) && d.PlayableAt(game) && !combatFirst.Contains(d)) combatFirst.Add(d);
        }
        return combatFirst;
    }

    private static void Load()
    {
        if (_loaded) return;
        // Set before parsing, so a missing or unreadable save is not retried on every read. The
        // defaults below stand instead.
        _loaded = true;
        _owned.Clear();
        _slots.Clear();
        foreach (var d in EmoteDef.All)
        {
            if (d.Free) _owned.Add(d.Id);
        }

        string raw = PlayerPrefs.GetString(PrefsKey, "");
        if (!string.IsNullOrEmpty(raw) && Json.TryParse(raw, out var o)
            && o is Dictionary<string, object> m)
        {
            Absorb(m, false);
        }
        else
        {
            _slots.AddRange(EmoteDef.DefaultSlots());
        }
    }

    private static void Absorb(Dictionary<string, object> m, bool save)
    {
        // Adds to the existing set without clearing it. Ids the catalog does not know are skipped,
        // and callers seed the free emotes beforehand.
        var owned = JsonRead.List(m, "owned");
        if (owned != null)
        {
            foreach (var v in owned)
            {
                if (v is string s && EmoteDef.ById(s) != null) _owned.Add(s);
            }
        }

        var slots = JsonRead.List(m, "slots");
        _slots.Clear();
        if (slots != null)
        {
            var raw = new List<string>();
            foreach (var v in slots)
            {
                if (v is string s) raw.Add(s);
            }

            _slots.AddRange(Clean(raw));
            // If a non-empty saved list loses every entry in cleaning, the defaults are used. An
            // explicitly empty list stays empty.
            if (_slots.Count == 0 && raw.Count > 0) _slots.AddRange(EmoteDef.DefaultSlots());
        }
        else
        {
            _slots.AddRange(EmoteDef.DefaultSlots());
        }

        // A missing showMotion value reads as true, which matches the static default.
        _motion = JsonRead.Bool(m, "showMotion", true);
        // Only server data is saved back. Data read from PlayerPrefs is already stored there.
        if (save) Save();
    }

    /// <summary>A slot holds a known, active, owned emote, once; the set is small by construction.</summary>
    private static List<string> Clean(IEnumerable<string> ids)
    {
        var kept = new List<string>();
        foreach (var id in ids)
        {
            // Caps the list at six, keeps the first occurrence of each id and keeps the input
            // order.
            if (kept.Count >= 6) break;
            var d = EmoteDef.ById(id);
            if (d == null || !d.Active || !(d.Free || _owned.Contains(id)) || kept.Contains(id)) continue;
            kept.Add(id);
        }

        return kept;
    }

    private static void Save()
    {
        var owned = new List<object>();
        foreach (var id in _owned) owned.Add(id);
        var slots = new List<object>();
        foreach (var id in _slots) slots.Add(id);
        // Writes the same three keys that Absorb reads, so Load restores exactly what was saved.
        PlayerPrefs.SetString(PrefsKey, Json.Write(new Dictionary<string, object>
        {
            { "owned", owned },
            { "slots", slots },
            { "showMotion", _motion }
        }));
        PlayerPrefs.Save();
    }

    private static void Raise()
    {
        try
        {
            // A throwing listener is logged instead of failing the caller, whose state change has
            // already happened.
            Changed?.Invoke();
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogException(e);
        }
    }

    /// <summary>
    /// Mirror the account's owned emotes and loadout: a fresh login gets what the owner bought before,
    /// not only the free ones. Returns whether anything landed.
    /// </summary>
    public static async Awaitable<bool> Refresh()
    {
        Load();
        if (!Session.SignedInRemote) return false;
        try
        {
            var res = await Api.Get("/emotes");
            if (!res.Ok || res.Map == null) return false;
            // The owned set is rebuilt from the free emotes plus the server's list, so emotes no
            // longer on the account are dropped locally. The server's slots replace the local
            // ones.
            _owned.Clear();
            foreach (var d in EmoteDef.All)
            {
                if (d.Free) _owned.Add(d.Id);
            }

            Absorb(res.Map, true);
            Raise();
            return true;
        }
        catch (Exception e)
        {
            // A network or parse failure returns false, and no event is raised.
            UnityEngine.Debug.LogWarning("[Emotes] " + e.Message);
            return false;
        }
    }

    /// <summary>A purchase against the wallet, answered by the server's verdict - no optimism, since
    /// this charges; <paramref name="id"/> alone names what to buy.</summary>
    public static async Awaitable<EmoteBuy> Buy(string id)
    {
        Load();
        var d = EmoteDef.ById(id);
        // Checks run in order: catalog, ownership, sign-in, then the local coin balance. A request
        // is sent only after all of them pass.
        if (d == null || !d.Active) return EmoteBuy.Refused;
        if (Owns(id)) return EmoteBuy.AlreadyOwned;
        if (!Session.SignedInRemote) return EmoteBuy.SignIn;
        if (WalletStore.Coins < d.PriceCoins) return EmoteBuy.NotEnoughCoins;
        var res = await Api.Post($"/emotes/{id}/purchase");
        if (res.Ok && res.Map != null)
        {
            _owned.Add(id);
            // The wallet takes the returned balances only when both are present. It is refreshed
            // in any case.
            if (res.Map.ContainsKey("coins") && res.Map.ContainsKey("gems"))
            {
                WalletStore.Absorb(JsonRead.Long(res.Map, "coins", WalletStore.Coins),
                    JsonRead.Long(res.Map, "gems", WalletStore.Gems));
            }

            WalletStore.Refresh();
            Save();
            Raise();
            return EmoteBuy.Bought;
        }

        if (res.IsNetwork) return EmoteBuy.Offline;
        // The server reports the emote as already owned, so ownership is recorded locally and this
        // counts as owned, not as a failure.
        if (res.Key == "EMOTE_ALREADY_OWNED")
        {
            _owned.Add(id);
            Save();
            Raise();
            return EmoteBuy.AlreadyOwned;
        }

        if (res.Key == "WALLET_INSUFFICIENT_FUNDS") return EmoteBuy.NotEnoughCoins;
        return EmoteBuy.Refused;
    }

    /// <summary>Store the loadout: it shows locally at once and is sent to the server behind it;
    /// <paramref name="showMotion"/> is the owner's say on the table's looping takes.</summary>
    public static async Awaitable<bool> SaveLoadout(IReadOnlyList<string> slots, bool showMotion)
    {
        Load();
        // The cleaned loadout is applied and saved locally before the request. A failed PUT only
        // changes the return value and leaves the local loadout in place.
        var clean = Clean(slots);
        _slots.Clear();
        _slots.AddRange(clean);
        _motion = showMotion;
        Save();
        Raise();
        if (!Session.SignedInRemote) return true;
        try
        {
            var raw = new List<object>();
            foreach (var id in clean) raw.Add(id);
            var res = await Api.Put("/emotes/loadout",
                new Dictionary<string, object> { { "slots", raw }, { "showMotion", showMotion } });
            return res.Ok;
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning("[Emotes] loadout: " + e.Message);
            return false;
        }
    }
}
}
