/*
 * Keeps one lazily loaded progress record (owned items, equipped items, trials) beside one
 * ThemeFlow rule object, and every read goes through Ensure so both exist first. Every change goes
 * through Commit, which saves the progress under "themes.v1", republishes the equipped look and
 * raises Changed. When Backed reports a remote sign-in, Refresh overlays the server catalogue on
 * the shipped one and adopts what the account owns. Trials, equips and buys call the server first
 * and commit locally only once it agrees, or, for trials, when the network itself failed. Signed
 * out, prices come from ThemeFlow and WalletStore is debited directly, while ReportTrialEnd marks
 * items pending so OfferOf keeps the local retention price until the reloaded catalogue arrives.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Fenverel.Core.Json;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using Fenverel.Shell.Data;
using Fenverel.Store;
using Fenverel.Table;

namespace Fenverel.Themes {

    /// Themes and card backs. When the player is signed in remotely, the catalogue, the
    /// prices and what this account owns come from the server, and a buy goes through
    /// the server. Otherwise everything below uses the local catalogue and the local book.
    public static class ThemesStore {
        /// The server's error keys for the outcomes the store reacts to.
        private const string ErrAlreadyOwned    = "CATALOG_ALREADY_OWNED";
        /// <summary>
        /// ErrAlreadyOwned and ErrTrialUsed both make StartTrial record the trial as used locally,
        /// while ErrAlreadyOwned in RemoteBuy counts as a successful purchase instead.
        /// </summary>
        private const string ErrTrialUsed       = "CATALOG_TRIAL_USED";
        private const string ErrInsufficient   = "WALLET_INSUFFICIENT_FUNDS";
        private const string ErrNotFound       = "CATALOG_ITEM_NOT_FOUND";

        /// Is the player a subscriber right now. Defaults off.
        public static Func<bool> Subscribed = () => false;

        /// <summary>
        /// A null _p means nothing is loaded yet; Ensure fills it, and DevReset clears it again on
        /// purpose.
        /// </summary>
        static ThemeProgress _p;
        static ThemeFlow _flow;
        /// <summary>
        /// Set for the whole of Refresh, so a second Refresh returns at once instead of
        /// overlapping, and ReportTrialEnd waits on it before reloading.
        /// </summary>
        static bool _loading;
        public static ThemeTab Tab = ThemeTab.Sessions;
        public static event Action Changed;
        public static string ConfirmRequest;
        /// The non-Classic collection the Card backs tab is showing, or null for Classic.
        public static string BackCollection;
        /// Moves the Card backs tab between Classic and one collection, telling the view
        /// only when something actually changed.
        public static void SelectBackCollection(string collection) {
            // Assigning the same collection again raises no Changed, so views do not redraw for
            // nothing.
            if (BackCollection == collection) return;
            BackCollection = collection;
            Changed?.Invoke();
        }

        /// Switches the game the store works against, telling the view only when
        /// something actually changed.
        public static void SelectGame(ThemeGame game) {
            if (Game == game) return;
            Game = game;
            Changed?.Invoke();
        }

        /// Republishes the equipped look after the subscription state changed.
        public static void SubscriptionChanged() {
            // Ensure runs first because Publish reads _flow and _p, which are both null before the
            // first load.
            Ensure();
            Publish(_p);
            Changed?.Invoke();
        }

        /// Whether this client reports its books to the server — only once signed in remotely.
        public static Func<bool> Backed = () => Fenverel.Shell.Data.Session.SignedInRemote;

        /// The variant the store works against right now.
        public static ThemeGame Game = ThemeGame.Fenverel;

        /// Items whose trial end has been reported but whose server answer has not been
        /// loaded yet; while pending, the local retention price is shown.
        static readonly HashSet<string> RetentionPending = new HashSet<string>();

        public static ThemeFlow Flow { get { Ensure(); return _flow; } }
        public static ThemeProgress Progress { get { Ensure(); return _p; } }

        static void Ensure() {
            if (_p != null) return;
            // The lambda reads the static Subscribed field on every call, so assigning a new
            // Subscribed delegate later still reaches this flow.
            _flow = new ThemeFlow(new ThemeCatalog(), NowMillis, () => Subscribed());
            // With no saved key GetString returns the null default; whenever FromJson yields null,
            // the initial progress is used.
            _p = ThemeProgress.FromJson(PlayerPrefs.GetString("themes.v1", null))
                 ?? ThemeProgress.Initial();
            // Any trial in progress at load time is cancelled, but the result is not committed, so
            // it is written to PlayerPrefs only on the next Commit.
            _p = _flow.CancelTrial(_p);
            // Publishes the look without raising Changed, since no view is expected to be holding
            // stale data before the first load.
            Publish(_p);
        }

        /// <summary>
        /// Evaluated on every access, so signing in or out changes the path the very next call
        /// takes.
        /// </summary>
        static bool ServerBacked { get { return Backed(); } }

        /// Where an item stands, for the game the player is looking at now.
        public static ThemeStatus StatusOf(string id) { return StatusOf(id, Game); }
        public static ThemeStatus StatusOf(string id, ThemeGame game) { return Flow.StatusOf(Progress, id, game); }
        public static ThemeStatus CardBackStatusOf(string id) { return Flow.CardBackStatus(Progress, id); }

        /// <summary>
        /// Returns what the offer charges, so the shown price and this price always agree; local
        /// Purchase prices through _flow.PriceFor instead.
        /// </summary>
        public static int PriceFor(string id) { return OfferOf(id).Charged; }

        /// The price the store shows for an item. A discount from the price list wins;
        /// otherwise the local retention price applies only while the server is not
        /// answering for it — not backed, offline, or a trial end still pending.
        public static OfferPrice OfferOf(string id) {
            // Example: full 500 with no listed discount and a local retention price of 350 gives
            // 500 when signed in, online and not pending, but 350 charged when offline or while
            // the trial end is pending.
            int full = Flow.FullPrice(id);
            OfferPrice offer = OfferPrices.Gems(id, full);
            if (offer.Discounted) return offer;
            int charged = Flow.PriceFor(Progress, id);
            // The local price applies only when the server cannot speak for the item and it is
            // actually lower than full; otherwise the full price is shown.
            if (!(!ServerBacked || Connectivity.IsOffline || RetentionPending.Contains(id))
                || charged >= full) return OfferPrice.Full(full);
            return new OfferPrice(full, charged, 10);
        }

        /// Card backs are priced in the currency they were published in: coins or gems.
        public static OfferPrice CardBackOffer(CardBackDef def) {
            // A missing definition shows as a free full price rather than throwing.
            if (def == null) return OfferPrice.Full(0);
            // Gold backs go through the coin price list and all others through the gem list, so
            // one back is never priced in both.
            return def.Currency == CardBackPrice.Gold
                ? OfferPrices.Coins(def.Id, def.Price)
                : OfferPrices.Gems(def.Id, def.Price);
        }
        public static RetentionOffer OfferFor(string id)    { return Flow.ActiveOffer(Progress, id); }
        public static RetentionOffer UnseenOffer            { get { return Flow.UnseenOffer(Progress); } }
        public static bool CanTry(string id)                { return CanTry(id, Game); }
        public static bool CanTry(string id, ThemeGame game) { return Flow.CanStartTrial(Progress, id, game); }

        public static bool IsSubscriberLocked(string id)    { return Flow.IsSubscriberLocked(id); }

        /// Stores a changed progress locally, republishes the look and notifies the views.
        static void Commit(ThemeProgress next) {
            // A result that is the same instance as the current progress counts as no change:
            // nothing is written, published or notified.
            if (next == null || ReferenceEquals(next, _p)) return;
            _p = next;
            // Saved before publishing and notifying, so handlers that reload still find the new
            // state on disk.
            PlayerPrefs.SetString("themes.v1", _p.ToJson());
            PlayerPrefs.Save();
            Publish(_p);
            Changed?.Invoke();
        }

        /// Publishes the equipped table photo and card back, and the Bint table photo.
        static void Publish(ThemeProgress p) {
            // Needs _flow set; every path into Commit has run Ensure or, in DevReset, rebuilt
            // _flow beforehand.
            EquippedLook.Publish(_flow.TablePhoto(p), _flow.CardBackId(p));
            EquippedLook.PublishBint(_flow.BintTablePhoto(p));
        }

        /// <summary>
        /// The flow's clock: milliseconds since the Unix epoch in UTC.
        /// </summary>
        static long NowMillis() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }

        /// ─── Server catalog ──────────────────────────────────────────────────────────────

        /// Loads the server catalogue, overlaid onto what ships with the build: only ids this
        /// build knows are taken. Bint themes and club card backs missing from the answer are
        /// carried across from the build. Then adopts what this account owns and wears.
        public static async Awaitable Refresh() {
            // Runs even when not backed, so the local progress is loaded whichever way the call
            // returns.
            Ensure();
            // A call made while a load is running returns straight away without waiting for that
            // load.
            if (!ServerBacked || _loading) return;
            _loading = true;
            try {
                ApiResult r = await Api.Get("/catalog");
                if (r.Ok && r.Map != null) {
                    var themes = new List<ThemeDef>();
                    var backs = new List<CardBackDef>();
                    var rows = JsonRead.List(r.Map, "items");
                    // Every row goes to the price list and store catalogue before the filtering
                    // below, including rows later rejected as unknown.
                    OfferPrices.Absorb(rows);
                    StoreCatalog.Absorb(rows);
                    if (rows != null) foreach (object row in rows) {
                        var obj = JsonRead.Obj(row);
                        if (obj == null) continue;
                        string kind = JsonRead.Str(obj, "kind");
                        // Rows of any other kind are skipped.
                        if (kind == "theme") {
                            ThemeDef t = ThemeFrom(obj);
                            if (t != null) themes.Add(t);
                        } else if (kind == "cardBack") {
                            CardBackDef back = BackFrom(obj);
                            if (back != null) backs.Add(back);
                        }
                    }
                    // Bint themes the answer left out are carried across as copies, so the shipped
                    // definitions are never shared with the new catalogue.
                    foreach (ThemeDef local in ThemesConfig.Catalog) {
                        if (local.Game != ThemeGame.Bint) continue;
                        if (!themes.Exists(t => t.Id == local.Id)) themes.Add(local.Copy());
                    }
                    // Without a free Fenverel theme the server list is not used.
                    List<ThemeDef> received = themes.Exists(t => t.IsFree && t.Game == ThemeGame.Fenverel)
                        ? themes : null;
                    foreach (CardBackDef local in ThemesConfig.CardBacks) {
                        if (!local.IsClub) continue;
                        if (!backs.Exists(b => b.Id == local.Id)) backs.Add(local.Copy());
                    }
                    // Without the Classic back the server list is not used.
                    List<CardBackDef> receivedBacks = backs.Exists(b => b.Id == "classic")
                        ? backs : null;
                    // The flow is replaced whole, with a null list wherever a check above failed;
                    // the progress itself is left as it was.
                    _flow = new ThemeFlow(
                        new ThemeCatalog(received, receivedBacks), NowMillis, () => Subscribed());
                    // Views hear of the new catalogue before ownership is adopted; Adopt notifies
                    // them a second time if ownership changes.
                    Changed?.Invoke();
                }
                // The ownership request is made even when the catalogue request failed.
                r = await Api.Get("/catalog/mine");
                if (r.Ok && r.Map != null)
                    Adopt(JsonRead.List(r.Map, "items"));
            } catch (Exception e) {
                Debug.LogWarning("[Themes] " + e.Message);
            } finally {
                // Cleared in finally, so a thrown request never leaves later refreshes blocked.
                _loading = false;
            }
        }

        /// <summary>
        /// Builds a copy of the shipped theme and overlays the server's fields onto it, leaving the
        /// shipped definition untouched.
        /// </summary>
        static ThemeDef ThemeFrom(Dictionary<string, object> row) {
            string id = JsonRead.Str(row, "id");
            ThemeDef local = ThemesConfig.LocalTheme(id);
            // Unknown ids and retired themes are not taken.
            if (local == null || ThemesConfig.IsRetired(id)) return null;
            var meta = Meta(row);
            ThemeDef t = local.Copy();
            t.NameKey = KnownKey(JsonRead.Str(meta, "nameKey"), local.NameKey);
            // A missing priceGems reads as 0, which makes the theme free.
            t.PriceGems = local.SubscriberOnly ? 0 : (int)JsonRead.Long(row, "priceGems", 0);
            t.IsNew = JsonRead.Str(row, "badge") == "new" || local.IsNew;
            // Overwrites the shipped value, so a row whose metadata lacks the flag is never
            // trialable.
            t.Trialable = JsonRead.Bool(meta, "trialable", false);
            // Which game an item belongs to, and which tab shows it.
            ThemeGame g = ThemeGames.Parse(JsonRead.Str(meta, "game"), local.Game);
            // An unreadable game falls back to the shipped one, and Both keeps the shipped game.
            if (g != ThemeGame.Both) t.Game = g;
            // Subscriber-only from either the row or the metadata flag.
            if (JsonRead.Bool(row, "subscriberOnly", false) || JsonRead.Bool(meta, "subscriberOnly", false)) {
                t.SubscriberOnly = true;
            }
            // Applied again after the server flags, so an item marked subscriber-only by the
            // server also costs 0.
            if (t.SubscriberOnly) t.PriceGems = 0;
            string tab = JsonRead.Str(meta, "tab");
            // Any other tab value leaves the shipped tab in place.
            if      (tab == "sessions") t.Tab = ThemeTab.Sessions;
            else if (tab == "seasons")  t.Tab = ThemeTab.Seasons;
            else if (tab == "cardBacks") t.Tab = ThemeTab.CardBacks;
            // what a purchase or equip carries with it, by the store's own names
            var incl = JsonRead.List(meta, "includes");
            if (incl != null && incl.Count > 0) {
                var list = new List<ThemeInclude>();
                // Unknown strings are skipped; if none are recognised, the shipped Includes stay.
                foreach (object o in incl) switch (o as string) {
                    case "session":     list.Add(ThemeInclude.Session);     break;
                    case "cardBack":    list.Add(ThemeInclude.CardBack);    break;
                    case "entryEffect": list.Add(ThemeInclude.EntryEffect); break;
                    case "sticker":     list.Add(ThemeInclude.Sticker);     break;
                }
                if (list.Count > 0) t.Includes = list.ToArray();
            }
            return t;
        }

        static CardBackDef BackFrom(Dictionary<string, object> row) {
            // Unknown ids are dropped; card backs have no retired check here.
            CardBackDef local = ThemesConfig.LocalBack(JsonRead.Str(row, "id"));
            if (local == null) return null;
            var meta = Meta(row);
            CardBackDef card = local.Copy();
            int coins = (int)JsonRead.Long(row, "priceCoins", 0);
            card.NameKey = KnownKey(JsonRead.Str(meta, "nameKey"), local.NameKey);
            // Coins win over gems: priceCoins 200 gives Price 200 in Gold, while priceCoins 0 with
            // priceGems 30 gives 30 in gems. A subscriber-only back is priced 0, but its currency
            // still follows the coin price.
            card.Price = local.SubscriberOnly ? 0 : coins > 0 ? coins : (int)JsonRead.Long(row, "priceGems", 0);
            card.Currency = coins > 0 ? CardBackPrice.Gold : CardBackPrice.Gems;
            card.IsNew = JsonRead.Str(row, "badge") == "new" || local.IsNew;
            // A row without a collection keeps the shipped collection.
            card.Collection = JsonRead.Str(meta, "collection") ?? local.Collection;
            return card;
        }

        /// A server name key is used only when this build has text for it.
        static string KnownKey(string server, string local) {
            // An empty key or one with no text in this build falls back to the shipped key, so no
            // raw key ever reaches the screen.
            return !string.IsNullOrEmpty(server) && Loc.Has(server) ? server : local;
        }

        static Dictionary<string, object> Meta(Dictionary<string, object> row) {
            // Missing metadata becomes an empty map, so every lookup on it returns its default.
            return JsonRead.Obj(row, "metadata") ?? new Dictionary<string, object>();
        }

        /// ─── Account-owned progress ──────────────────────────────────────────────────────
        ///
        /// What the server says this account owns and wears replaces the local progress.
        static void Adopt(List<object> rows) {
            // A missing list leaves the local progress untouched.
            if (rows == null) return;
            // Built whole and committed once, so the adopted set shows up in one notification
            // and one write.
            ThemeProgress next = ThemeMine.Adopt(_p, rows);
            // Compared as JSON because ThemeMine.Adopt may return a new object with equal content,
            // which Commit's reference check would treat as a change.
            if (next.ToJson() != _p.ToJson()) Commit(next);
        }

        /// <summary>
        /// Unlike the other selectors, this one notifies even when the tab is unchanged.
        /// </summary>
        public static void SelectTab(ThemeTab tab) { Tab = tab; Changed?.Invoke(); }

        public static async Awaitable<bool> StartTrial(string id) {
            return await StartTrial(id, Game);
        }

        public static async Awaitable<bool> StartTrial(string id, ThemeGame game) {
            Ensure();
            // The local rule decides first, so a trial the flow forbids never reaches the server.
            if (!_flow.CanStartTrial(_p, id, game)) return false;
            // The server claims the trial first; a network failure still lets it start locally.
            if (ServerBacked) {
                ApiResult r = await Api.Post("/catalog/" + id + "/trial");
                // Network failures fall through and start the trial locally; a refusal from the
                // server does not.
                if (!r.Ok && !r.IsNetwork) {
                    if (r.Key == ErrAlreadyOwned || r.Key == ErrTrialUsed) {
                        // Refused on a stale copy — mark the trial used now.
                        var p = _p.Copy(); p.TrialsUsed.Add(id); Commit(p);
                    }
                    return false;
                }
            }
            Commit(_flow.StartTrial(_p, id));
            return true;
        }

        public static void FinishTrialRound() {
            // Reported after the commit, only when this round actually ended the trial.
            string ended = Progress.TrialThemeId;
            Commit(Flow.FinishTrialRound(Progress));
            // ReportTrialEnd is started without being awaited, so this returns at once.
            if (ended != null && Progress.TrialThemeId == null && ServerBacked)
                ReportTrialEnd(ended);
        }

        /// ─── Trial end report ────────────────────────────────────────────────────────────
        ///
        /// Tells the server the trial ended, then reloads the catalogue so the offer the
        /// server computed shows up. Until then the item stays pending and keeps the local price.
        static async Awaitable ReportTrialEnd(string id) {
            // From here on, OfferOf shows the local retention price for this item.
            RetentionPending.Add(id);
            try {
                try {
                    ApiResult r = await Api.Post("/catalog/" + id + "/trial/end");
                    // A failed report is only logged; the catalogue is reloaded either way.
                    if (!r.Ok) Debug.LogWarning("[Themes] trial end " + id + ": " + (r.Key ?? "?"));
                    while (_loading) await Awaitable.NextFrameAsync();
                    await Refresh();
                } catch (Exception e) {
                    Debug.LogWarning("[Themes] trial end " + e.Message);
                }
            } finally {
                // Cleared even on failure, and Changed makes views recompute OfferOf with the
                // server price.
                RetentionPending.Remove(id);
                Changed?.Invoke();
            }
        }
        /// <summary>
        /// Cancelling a trial makes no server call.
        /// </summary>
        public static void CancelTrial()                    { Commit(Flow.CancelTrial(Progress)); }
        public static void MarkOfferShown()                 { Commit(Flow.MarkOfferShown(Progress)); }

        public static void Equip(string id)                 { Equip(id, Game); }
        public static void Equip(string id, ThemeGame game) {
            // The equip is committed locally first; the server hears of it only afterwards.
            Commit(Flow.Equip(Progress, id, game));
            // Reported only when the item is now the one worn in that game's slot.
            if (Wears(id, game)) PublishEquipped(id, ThemeGames.Wire(ThemeGames.Slot(game)));
        }

        /// Whether the slot for the given game wears an item.
        static bool Wears(string id, ThemeGame game) {
            // Games sharing the main slot compare against Equipped; the Bint slot compares against
            // EquippedBint.
            return (ThemeGames.Slot(game) == ThemeGame.Bint ? _p.EquippedBint : _p.Equipped) == id;
        }
        public static void EquipCardBack(string id)         {
            Commit(Flow.EquipCardBack(Progress, id));
            // Card backs are always reported under the "fenverel" game.
            if (_p.EquippedCardBack == id) PublishEquipped(id, "fenverel");
        }

        /// Reports an equip to the server (POST /catalog/{id}/equip). Skipped when not
        /// server-backed; the local progress already holds the equip.
        static async void PublishEquipped(string id, string game) {
            // Nothing is queued for later, so an equip made while signed out is never reported.
            if (!ServerBacked) return;
            try {
                var body = new Dictionary<string, object> { ["game"] = game };
                ApiResult r = await Api.Post("/catalog/" + id + "/equip", body);
                if (!r.Ok && !r.IsNetwork) Debug.LogWarning("[Themes] equip " + id + " for " + game + ": " + (r.Key ?? "?"));
            } catch (Exception e) { Debug.LogWarning("[Themes] equip " + e.Message); }
        }

        /// One buy: through the server when backed, against the local books otherwise. An
        /// item id the store does not recognise is refused before anything is spent.
        public static async Awaitable<PurchaseOutcome> Purchase(string id, bool equipNow = true) {
            return await Purchase(id, equipNow, Game);
        }
        public static async Awaitable<PurchaseOutcome> Purchase(string id, bool equipNow, ThemeGame game) {
            Ensure();
            // Looks the item up in the current catalogue, whether it came from the server or
            // shipped with the build.
            ThemeDef def = _flow.Catalog.ById(id);
            if (def == null) return PurchaseOutcome.UnknownTheme;
            // Subscriber-only items are never sold.
            if (def.SubscriberOnly) return PurchaseOutcome.Refused;
            // Ownership is checked locally before any server call.
            if (_p.Owned.Contains(id)) return PurchaseOutcome.AlreadyOwned;
            if (ServerBacked) {
                PurchaseOutcome server = await RemoteBuy(id);
                // Nothing spoke: surface it instead of granting ownership on the device.
                if (server == PurchaseOutcome.Offline) return PurchaseOutcome.Offline;
                if (server == PurchaseOutcome.Purchased) {
                    // Ownership is granted locally only after the server confirmed the buy; every
                    // other outcome changes nothing.
                    Commit(_flow.Grant(_p, id, equipNow, game));
                    if (equipNow && Wears(id, game))
                        PublishEquipped(id, ThemeGames.Wire(ThemeGames.Slot(game)));
                }
                return server;
            }
            // Uses the flow's price, which includes any retention discount, and not the shown
            // OfferOf price.
            int price = _flow.PriceFor(_p, id);
            // Example: 100 gems against a price of 150 returns InsufficientGems with the wallet
            // untouched.
            if (WalletStore.Gems < price) return PurchaseOutcome.InsufficientGems;
            // Absorb takes both balances, so the coins are passed through unchanged.
            WalletStore.Absorb(WalletStore.Coins, WalletStore.Gems - price);
            Commit(_flow.Grant(_p, id, equipNow, game));
            return PurchaseOutcome.Purchased;
        }

        /// Card backs cost gold or gems, never both; locally the matching wallet is charged.
        public static async Awaitable<PurchaseOutcome> PurchaseCardBack(string id, bool equipNow = true) {
            Ensure();
            CardBackDef def = _flow.Catalog.CardBackById(id);
            if (def == null) return PurchaseOutcome.UnknownTheme;
            if (def.SubscriberOnly) return PurchaseOutcome.Refused;
            if (_p.OwnedCardBacks.Contains(id)) return PurchaseOutcome.AlreadyOwned;
            if (ServerBacked) {
                PurchaseOutcome server = await RemoteBuy(id);
                if (server == PurchaseOutcome.Offline) return PurchaseOutcome.Offline;
                if (server == PurchaseOutcome.Purchased) {
                    Commit(_flow.GrantCardBack(_p, id, equipNow));
                    if (equipNow && _p.EquippedCardBack == id) PublishEquipped(id, "fenverel");
                }
                return server;
            }
            bool inGold = def.Currency == CardBackPrice.Gold;
            long balance = inGold ? WalletStore.Coins : WalletStore.Gems;
            // A shortfall in either currency is reported as InsufficientGems.
            if (balance < def.Price) return PurchaseOutcome.InsufficientGems;
            if (inGold) WalletStore.Absorb(WalletStore.Coins - def.Price, WalletStore.Gems);
            else        WalletStore.Absorb(WalletStore.Coins, WalletStore.Gems - def.Price);
            Commit(_flow.GrantCardBack(_p, id, equipNow));
            return PurchaseOutcome.Purchased;
        }

        /// The server's verdict on a buy (POST /catalog/{id}/purchase). An item already
        /// owned counts as purchased and reloads the catalogue.
        static async Awaitable<PurchaseOutcome> RemoteBuy(string id) {
            ApiResult r = await Api.Post("/catalog/" + id + "/purchase", new Dictionary<string, object>());
            // Refreshes the wallet so the server's debit shows on the device.
            if (r.Ok) { WalletStore.Refresh(); return PurchaseOutcome.Purchased; }
            if (r.IsNetwork) return PurchaseOutcome.Offline;
            // An already-owned item is reported as purchased, so the caller grants it locally; the
            // catalogue reload runs without being awaited.
            if (r.Key == ErrAlreadyOwned) { Refresh(); return PurchaseOutcome.Purchased; }
            if (r.Key == ErrInsufficient) return PurchaseOutcome.InsufficientGems;
            if (r.Key == ErrNotFound) return PurchaseOutcome.UnknownTheme;
            // Every other error key becomes Refused.
            return PurchaseOutcome.Refused;
        }

        /// Resets to the build's catalogue and the given (or initial) progress.
        public static void DevReset(ThemeProgress p = null) {
            // Rebuilt from the shipped catalogue, which drops any server overlay loaded earlier.
            _flow = new ThemeFlow(new ThemeCatalog(), NowMillis, () => Subscribed());
            // Clearing _p makes sure Commit's reference check lets the new progress through, so it
            // is saved, published and notified.
            _p = null;
            Commit(p ?? ThemeProgress.Initial());
        }
    }
}
