/*
 * Keeps one account's picture frames, which are held, until when and which is worn, in
 * PlayerPrefs, and prices and grants them through either the server or the local wallet. Every
 * public read calls Load, which reloads the cache whenever the storage owner changes. Every change
 * goes through SetFrames and then Save, which writes the state and raises Changed. Signed in, Buy,
 * Extend and MakePermanent go through RemoteBuy and copy the server's answer into the local list.
 * Refresh swaps in the server's catalogue as a new FrameFlow and then merges /catalog/mine through
 * Adopt. Signed out, FrameFlow's prices over the bundled catalogue are charged through
 * WalletStore.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Fenverel.Core.Json;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using Fenverel.Core.UI;
using Fenverel.Shell.Data;
using UnityEngine;

namespace Fenverel.Store
{
    /// <summary>
    /// Profile picture frames — the mutable holder over the pure <see cref="FrameFlow"/>:
    /// what is held, until when, which one is <b>equipped</b>, buying new ones, and the paid
    /// route to a permanent one. Signed in it defers those to the server and <see cref="Adopt"/>s
    /// what comes back; signed out it uses the local catalogue and the wallet.
    /// </summary>
    public static class FramesStore
    {
        /// <summary>The stored key is namespaced by the storage owner.</summary>
        private const string PrefsKey = "store.frames.v1";

        // Wire error keys — the platform's catalogue contract.
        private const string ErrInsufficient = "WALLET_INSUFFICIENT_FUNDS";
        /// <summary>
        /// RemoteBuy maps each of these keys to a FrameOutcome; an already-owned reply also starts
        /// a Refresh before the mapping.
        /// </summary>
        private const string ErrAlreadyOwned = "CATALOG_ALREADY_OWNED";
        private const string ErrNotFound = "CATALOG_ITEM_NOT_FOUND";
        private const string ErrTermUnavailable = "CATALOG_TERM_UNAVAILABLE";
        private const string ErrNotPurchasable = "CATALOG_NOT_PURCHASABLE";

        /// <summary>
        /// The owner the loaded frames belong to — the load is re-checked against the owner on
        /// every read.
        /// </summary>
        private static string _for;

        /// <summary>
        /// What the platform catalogue says — set after a <c>/catalog</c> round that carried frames.
        /// Null until then, which means the bundled catalogue.
        /// </summary>
        private static FrameFlow _flow;

        /// <summary>True while a <see cref="Refresh"/> is running.</summary>
        private static bool _loading;

        /// <summary>The clock every store reads. <c>null</c> is the real clock.</summary>
        public static long? DevNow;
        /// <summary>
        /// Unix milliseconds, the same unit that Millis produces and that expiry checks compare
        /// against; setting DevNow freezes every expiry check at that instant.
        /// </summary>
        private static long Now() => DevNow ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>
        /// Built on first read with a null catalogue. Refresh replaces it only after the server
        /// returns at least one frame row, so until then every price and holding check runs on this
        /// default.
        /// </summary>
        public static FrameFlow Flow => _flow ??= new FrameFlow(Now, null);

        /// <summary>The frames held, read by every holding check below.</summary>
        private static List<OwnedFrame> _frames = new List<OwnedFrame>();

        /// <summary>The server's price to make a held frame permanent, from <c>/catalog/mine</c>.
        /// Read only when <see cref="Online"/>; see <see cref="Adopt"/>.</summary>
        private static readonly Dictionary<string, int> ServerUpgrade = new Dictionary<string, int>();

        /// <summary>
        /// One key per owner, so accounts sharing a device never read each other's saved frames.
        /// </summary>
        private static string Key => PrefsKey + "." + StoreProfile.Owner;

        /// <summary>
        /// Costs nothing while the owner is unchanged. On a change it clears the list and the worn
        /// frame before parsing, so a missing or unreadable save leaves the new owner with nothing
        /// held and nothing equipped.
        /// </summary>
        private static void Load()
        {
            // Re-key whenever the owner changes, so one account's frames never show for another.
            var owner = StoreProfile.Owner;
            if (_for == owner) return;
            _for = owner;
            _frames = new List<OwnedFrame>();
            _equipped = null;

            // No stored string gives null here, and the early return keeps the cleared state.
            var map = Session.Parse(PlayerPrefs.GetString(Key, null));
            if (map == null) return;
            _equipped = JsonRead.Str(map, "equipped");
            var rows = JsonRead.List(map, "frames");
            if (rows == null) return;
            foreach (var raw in rows)
            {
                // A row that is not an object or that FromJson rejects is dropped, so one bad
                // entry does not void the rest of the load.
                var frame = OwnedFrame.FromJson(raw as Dictionary<string, object>);
                if (frame != null) _frames.Add(frame);
            }
        }

        /// <summary>Raised when the held frames, the equipped one or the adopted catalogue change.</summary>
        public static event Action Changed;

        /// <summary>Every frame that is held, each on its own clock.</summary>
        public static IReadOnlyList<OwnedFrame> Owned { get { Load(); return _frames; } }

        /// <summary>Whether a remote account is signed in.</summary>
        public static System.Func<bool> SignedIn = () => Session.SignedInRemote;
        private static string _equipped;

        /// <summary>The frame worn right now, or null for none.</summary>
        public static string Equipped { get { Load(); return _equipped; } }

        /// <summary>
        /// The price a catalogue term asks for <paramref name="def"/>, or a free offer when the
        /// term has no price.
        /// </summary>
        public static OfferPrice OfferOf(FrameDef def, FrameTerm term)
        {
            // A null def yields a null price, and the free Full(0) offer is returned before def.Id
            // is touched.
            var price = def?.PriceOf(term);
            return price == null ? OfferPrice.Full(0) : OfferPrices.Term(FrameWire.ServerId(def.Id), FrameWire.Name(term), price.Value);
        }

        /// <summary>Held, per the flow.</summary>
        public static bool Holds(string id) => Flow.Holds(Owned, id);

        /// <summary>The copy held, or null.</summary>
        public static OwnedFrame Held(string id) => Flow.Find(Owned, id);

        /// <summary>Whether a frame is <b>mine</b> — granted to the profile, or held here.</summary>
        public static bool Owns(string id) => StoreProfile.Owns(id) || Holds(id);

        /// <summary>The lapsed holding the reminder owes this visit.</summary>
        public static OwnedFrame DueReminder => Flow.DueReminder(Owned);

        /// <summary>
        /// Writes the whole state as one object with "equipped" and "frames" under the owner's key,
        /// the same shape Load parses.
        /// </summary>
        private static void Save()
        {
            var list = new List<object>();
            foreach (var f in _frames) list.Add(f.ToJson());
            PlayerPrefs.SetString(Key, Json.Write(new Dictionary<string, object>
                { ["equipped"] = _equipped, ["frames"] = list }));
            // Flushes right away, so a purchase is on disk before the caller sees its outcome.
            PlayerPrefs.Save();
            // Every mutation funnels through here.
            Changed?.Invoke();
        }

        /// <summary>Replace the held frames, grant their ids to the profile and save.</summary>
        public static void SetFrames(List<OwnedFrame> frames)
        {
            // Runs the owner check first. Without it, a pending owner switch would be noticed on
            // the next read and would discard the list assigned here.
            Load();
            // Null clears every holding rather than failing.
            _frames = frames ?? new List<OwnedFrame>();
            var ids = new List<string>();
            foreach (var f in _frames) ids.Add(f.Id);
            // Every held id is granted on each call, so Owns stays true for everything that Holds
            // reports.
            StoreProfile.Grant(ids);
            Save();
        }

        /// <summary>
        /// Equip one of the frames the member owns. An unowned id, or the one already worn, is
        /// ignored. A signed-in member's choice is also sent to the server.
        /// </summary>
        public static void Equip(string id)
        {
            Load();
            // Owns also accepts profile grants, so a frame granted to the profile can be worn
            // without a local holding. Choosing the frame already worn returns before Save, so no
            // Changed event fires and nothing is posted.
            if (!Owns(id) || _equipped == id) return;
            _equipped = id;
            Save();
            // The local choice is already saved, so a failed post leaves the device showing the
            // new frame.
            if (Session.SignedInRemote) PublishEquipped(id);
        }

        /// <summary>
        /// Fire-and-forget with nothing awaiting it; failures are caught and logged here instead of
        /// escaping the async void.
        /// </summary>
        private static async void PublishEquipped(string id)
        {
            try { await Api.Post("/catalog/" + FrameWire.ServerId(id) + "/equip", null, default); }
            catch (System.Exception ex) { Debug.LogWarning("[Frames] equip " + ex.Message); }
        }

        /// <summary>
        /// Buy a frame for a term.
        /// <list type="bullet">
        /// <item>Signed in → the server prices it, takes the gems and returns when the holding runs
        /// out; its outcome is returned as is.</item>
        /// <item>Otherwise → the local price is spent from the wallet and the frame granted locally.</item>
        /// </list>
        /// </summary>
        public static async Awaitable<FrameOutcome> Buy(FrameDef def, FrameTerm term)
        {
            // Checked before the branch, so a term with no local price returns NoPrice without
            // ever reaching the server.
            int? price = def.PriceOf(term); // the local figure — the offline price
            if (price == null) return FrameOutcome.NoPrice; // purchasable with no price is malformed

            // ---------- remote (signed in) ----------
            if (Session.SignedInRemote)
            {
                // amount is -1 on every failure, and on success it is the response's figure or 0.
                var (outcome, expires, amount) = await RemoteBuy(def.Id, term);
                // The holding is written with the server's expiry, not a locally computed one.
                if (outcome == FrameOutcome.Bought && amount >= 0)
                    SetFrames(Flow.GrantUntil(Owned, def.Id, term, expires, amount));
                return outcome;
            }

            // ---------- offline: the manifest catalogue + the local ledger ----------
            if (!WalletStore.Spend(true, price.Value, "purchase",
                    "wallet.tx.frame", new[] { Loc.Tr(def.NameKey) }))
                return FrameOutcome.InsufficientGems;
            // Reached only after the wallet debit succeeded; a failed debit returned above with
            // nothing granted.
            SetFrames(Flow.Grant(Owned, def, term, price.Value));
            return FrameOutcome.Bought;
        }

        /// <summary>True when signed in and not offline.</summary>
        private static bool Online => SignedIn() && !Connectivity.IsOffline;

        /// <summary>Adoption for the previews only — see <see cref="Adopt"/>.</summary>
        public static void DevAdopt(List<object> rows) => Adopt(rows);

        /// <summary>
        /// The cost to make a held frame permanent, or null for not-held / already permanent.
        /// Online only the server's price counts (<see cref="ServerUpgrade"/>).
        /// </summary>
        public static int? UpgradePrice(string id)
        {
            // Signed out or offline, the flow computes the price from the held copy and the
            // catalogue.
            if (!Online) return Flow.UpgradePrice(Owned, id);
            // Online the server's answer wins — read from the cache only.
            if (Flow.Find(Owned, id) == null || Flow.Find(Owned, id).IsPermanent) return null;
            // Until Adopt has cached a price for this id, a held, non-permanent frame reports null
            // here, the same as not held.
            return ServerUpgrade.TryGetValue(id, out var price) ? price : (int?)null;
        }

        /// <summary>What the thirty-day term of a frame costs, named for the ledger line.</summary>
        public static OfferPrice ExtendOffer(string id)
        {
            // An id the current catalogue lacks gives a free offer; any other id is priced through
            // OfferOf for the thirty-day term.
            var def = Flow.Catalog.ById(id);
            return def == null ? OfferPrice.Full(0) : OfferOf(def, FrameTerm.ThirtyDays);
        }

        /// <summary>Make a held frame permanent — billed by the server when signed in, otherwise at the
        /// local <see cref="FrameFlow.UpgradePrice"/> from the wallet.</summary>
        public static async Awaitable<FrameOutcome> MakePermanent(string id)
        {
            // Used only for the ledger title on the offline path.
            var def = Flow.Catalog.ById(id);

            // ---------- remote (signed in) ----------
            if (Session.SignedInRemote)
            {
                // Same not-held result as the offline path, so callers see one outcome either way.
                if (Flow.Find(Owned, id) == null) return FrameOutcome.NotHeld; // guard — match local
                // The expiry is discarded because a permanent holding has none.
                var (outcome, _, amount) = await RemoteBuy(id, FrameTerm.Permanent);
                if (outcome == FrameOutcome.Bought)
                    SetFrames(Flow.MakePermanent(Owned, id, Math.Max(0, amount)));
                if (outcome == FrameOutcome.Bought || outcome == FrameOutcome.AlreadyOwned)
                    _ = Refresh();
                return outcome;
            }

            // ---------- offline: the local ledger ----------
            var price = Flow.UpgradePrice(Owned, id);
            // Null means either no copy is held or the copy is already permanent, and the two are
            // told apart here.
            if (price == null) return Flow.Find(Owned, id) == null ? FrameOutcome.NotHeld : FrameOutcome.AlreadyOwned;
            // A price of 0 skips the wallet and still makes the frame permanent.
            if (price > 0 && !WalletStore.Spend(true, price.Value, "purchase",
                    "wallet.tx.frame_permanent", new[] { Loc.Tr(def.NameKey) }))
                return FrameOutcome.InsufficientGems;
            // The local price is passed so the holding records what was paid.
            SetFrames(Flow.MakePermanent(Owned, id, price.Value));
            return FrameOutcome.Bought;
        }

        /// <summary>Extend a held frame by another <see cref="FrameTerm.ThirtyDays"/> — billed by the
        /// server when signed in, otherwise at <see cref="FrameFlow.ExtendPrice"/> from the wallet.</summary>
        public static async Awaitable<FrameOutcome> Extend(string id)
        {
            // Read before the guard, and used only for the offline ledger title.
            var def = Flow.Catalog.ById(id); // for the ledger line's title
            // Checked before both paths, so an unheld frame never reaches the server.
            if (Flow.Find(Owned, id) == null) return FrameOutcome.NotHeld;
            if (Session.SignedInRemote)
            {
                var (outcome, expires, amount) = await RemoteBuy(id, FrameTerm.ThirtyDays);
                // A success whose expiresAt is missing or unparseable changes nothing locally; the
                // Refresh below then brings in the server's expiry.
                if (outcome == FrameOutcome.Bought && expires != null)
                    SetFrames(Flow.GrantUntil(Owned, id, FrameTerm.ThirtyDays, expires, Math.Max(0, amount)));
                if (outcome == FrameOutcome.Bought || outcome == FrameOutcome.AlreadyOwned)
                    _ = Refresh();
                return outcome;
            }

            // Local: price the next extension, debit it, and stack another 30 days.
            var price = Flow.ExtendPrice(id);
            // Also stops when the def is missing, because the ledger line needs its name.
            if (price == null || def == null) return FrameOutcome.NoPrice; // unheld, permanent, or unpriceable
            if (!WalletStore.Spend(true, price.Value, "purchase",
                    "wallet.tx.frame_extend", new[] { Loc.Tr(def.NameKey) }))
                return FrameOutcome.InsufficientGems;
            // Flow.Extend adds another thirty days to the held copy's expiry and records the
            // price.
            SetFrames(Flow.Extend(Owned, id, price.Value));
            return FrameOutcome.Bought;
        }

        /// <summary>The reminder was shown — never again for this lapsed holding.</summary>
        public static void LetExpire(string id) => SetFrames(Flow.MarkReminded(Owned, id));

        /// <summary>
        /// One buy call on the signed-in path: <c>POST /catalog/{itemId}/purchase</c> with just
        /// <c>{"term"}</c>. The server prices it.
        /// </summary>
        private static async Awaitable<(FrameOutcome, long?, int)> RemoteBuy(string id, FrameTerm term)
        {
            // The body carries only the term's wire name; the price comes from the server, not
            // from this client.
            var r = await Api.Post("/catalog/" + FrameWire.ServerId(id) + "/purchase",
                new Dictionary<string, object> { ["term"] = FrameWire.Name(term) });
            if (r.Ok && r.Map != null)
            {
                var item = JsonRead.Obj(r.Map, "item");
                // Balances are absorbed only when both are present; either field falling back to
                // the current balance keeps the other unchanged.
                if (r.Map.ContainsKey("coins") && r.Map.ContainsKey("gems"))
                    WalletStore.Absorb(JsonRead.Long(r.Map, "coins", WalletStore.Coins), JsonRead.Long(r.Map, "gems", WalletStore.Gems));
                // The wallet and its ledger re-read after every success, because the server drew
                // the gems.
                WalletStore.Refresh();
                WalletLedger.Refresh(); // the purchase drew its gem line
                // expiresAt sits on the nested item, while amount is read from the top level and
                // defaults to 0.
                return (FrameOutcome.Bought, Millis(JsonRead.Str(item, "expiresAt")), JsonRead.Int(r.Map, "amount", 0));
            }
            // A transport failure becomes Offline before any error key is read.
            if (r.IsNetwork) return (FrameOutcome.Offline, null, -1);
            // Refresh runs detached, so this outcome returns without waiting for the re-read.
            if (r.Key == ErrAlreadyOwned) _ = Refresh(); // re-read what the server holds
            // Any key not listed, including a missing one, becomes Refused.
            return r.Key switch
            {
                ErrInsufficient => (FrameOutcome.InsufficientGems, null, -1),
                ErrAlreadyOwned => (FrameOutcome.AlreadyOwned, null, -1),
                ErrNotFound => (FrameOutcome.UnknownFrame, null, -1),
                ErrTermUnavailable or ErrNotPurchasable => (FrameOutcome.NoPrice, null, -1),
                _ => (FrameOutcome.Refused, null, -1),
            };
        }

        /// <summary>
        /// Load the platform's own catalogue (<c>GET /catalog</c>) and my holdings
        /// (<c>GET /catalog/mine</c>). Signed out — or on either failing — the current catalogue
        /// and the local ledger stand.
        /// </summary>
        public static async Awaitable Refresh()
        {
            // Signed out, this returns at once. _loading drops any call that arrives while one is
            // running, so two fetches never interleave their writes.
            if (!Session.SignedInRemote || _loading) return;
            _loading = true;
            try
            {
                // An empty or failed reply skips the catalogue step, and /catalog/mine is still
                // read below.
                var r = await Api.Get("/catalog");
                if (r.Ok && r.Map != null)
                {
                    var defs = new List<FrameDef>();
                    var rows = JsonRead.List(r.Map, "items");
                    // Both get every row, not only frames, so other item kinds are priced and
                    // listed from the same reply.
                    OfferPrices.Absorb(rows);
                    StoreCatalog.Absorb(rows);
                    if (rows != null)
                        foreach (var raw in rows)
                        {
                            var item = JsonRead.Obj(raw);
                            // Non-object rows and rows of other kinds are skipped.
                            if (item == null || JsonRead.Str(item, "kind") != "frame") continue;
                            var def = FrameFrom(item);
                            if (def != null) defs.Add(def);
                        }
                    // A reply with no usable frame rows keeps the current catalogue, so an empty
                    // answer never erases the frames on offer.
                    if (defs.Count > 0)
                    {
                        // Changed fires here directly, since swapping the catalogue does not pass
                        // through Save.
                        _flow = new FrameFlow(Now, new FramesCatalog(defs));
                        Changed?.Invoke();
                    }
                }

                // Adopt checks rows against whichever catalogue now stands, which is the server's
                // when the step above succeeded.
                var owner = StoreProfile.Owner;
                var mine = await Api.Get("/catalog/mine");
                // A reply that lands after the owner changed holds the previous owner's frames.
                if (mine.Ok && mine.Map != null && StoreProfile.Owner == owner) Adopt(JsonRead.List(mine.Map, "items"));
            }
            catch (System.Exception ex) { Debug.LogWarning("[Frames] " + ex.Message); }
            finally { _loading = false; }
        }

        /// <summary>
        /// Take over the server's holdings: every owned frame row the catalogue knows is granted
        /// until its server expiry (permanent without one), its upgrade price cached, and an
        /// equipped flag worn. Rows whose expiry already matches are left alone.
        /// </summary>
        private static void Adopt(List<object> rows)
        {
            // A missing list leaves the holdings and the cached upgrade prices untouched.
            if (rows == null) return;
            // A working copy, so each grant below builds on the previous result and everything is
            // saved once at the end.
            var frames = new List<OwnedFrame>(Owned);
            bool changed = false;
            foreach (var raw in rows)
            {
                var row = JsonRead.Obj(raw);
                if (row == null || JsonRead.Str(row, "kind") != "frame") continue;
                // Only an explicit false skips the row; a missing or non-boolean flag counts as
                // owned.
                if (row.TryGetValue("isOwned", out var ownedValue) && ownedValue is bool isOwned && !isOwned) continue;
                string id = FrameWire.LocalId(JsonRead.Str(row, "itemId"));
                // Ids the current catalogue lacks are skipped, so no holding is stored that the
                // catalogue cannot describe.
                if (id == null || Flow.Catalog.ById(id) == null) continue;

                // A missing price is cleared, so a stale one never outlives the server's answer.
                if (row.TryGetValue("upgradePriceGems", out var upgrade) && (upgrade is long || upgrade is double))
                    ServerUpgrade[id] = (int)Math.Round(Convert.ToDouble(upgrade, CultureInfo.InvariantCulture));
                else
                    ServerUpgrade.Remove(id);

                // No parseable expiry means permanent, so the grant below uses the Permanent term.
                long? expires = Millis(JsonRead.Str(row, "expiresAt"));
                var held = Flow.Find(frames, id);
                // A row whose expiry already matches is skipped before its equipped flag is read.
                if (held != null && held.ExpiresAtMillis == expires) continue;
                // Granted at price 0, because the server already billed for it.
                frames = Flow.GrantUntil(frames, id, expires == null ? FrameTerm.Permanent : FrameTerm.ThirtyDays, expires, 0);
                changed = true;
                // The worn frame changes only on a row that changed a holding.
                if (row.TryGetValue("isEquipped", out var equippedValue) && equippedValue is bool isEquipped && isEquipped)
                    _equipped = id;
            }
            // SetFrames saves the equipped id along with the frames and raises Changed; when no
            // row differed nothing is written.
            if (changed) SetFrames(frames);
        }

        /// <summary>
        /// A frame def off a server row — the bundled def's values where the row's metadata does
        /// not override them, or a platform-hosted frame when nothing is bundled. Null when
        /// neither is available.
        /// </summary>
        public static FrameDef FrameFromRow(Dictionary<string, object> item) => FrameFrom(item);

        private static FrameDef FrameFrom(Dictionary<string, object> item)
        {
            // The row's "id" is read here, while Adopt reads "itemId" from holdings rows.
            string local = FrameWire.LocalId(JsonRead.Str(item, "id"));
            FrameDef bundled = null;
            // The loop does not stop early, so when ids repeat the last match wins.
            foreach (var d in FramesConfig.Catalog) if (d.Id == local) bundled = d;
            var meta = JsonRead.Obj(item, "metadata") ?? new Dictionary<string, object>();
            // Only for ids with no bundled def, and it yields null unless a texture exists.
            if (bundled == null) bundled = RemoteFrame(local, item, meta); // platform-hosted asset
            if (bundled == null) return null;
            var prices = new Dictionary<FrameTerm, int>();
            // Term prices come only from the row. Without termPricesGems the def has no prices at
            // all, and the bundled prices are not kept.
            var tp = JsonRead.Obj(meta, "termPricesGems");
            if (tp != null) foreach (var kv in tp)
            {
                // An unrecognised term key is dropped, so no price is filed under a default term.
                var term = FrameWire.Term(kv.Key); // unknown keys are skipped, not defaulted
                if (term != null) prices[term.Value] = JsonRead.Int(tp, kv.Key);
            }
            var obtain = new List<string>();
            var wire = JsonRead.List(meta, "obtainArgs");
            // Non-string entries are dropped; an empty result keeps the bundled arguments.
            if (wire != null) foreach (var o in wire) if (o is string s) obtain.Add(s);
            // Every metadata field is value-or-default: missing or unrecognised values keep the
            // bundled def's.
            var def = new FrameDef
            {
                Id = bundled.Id,
                // the bundled label wins when the row's name key is unknown
                NameKey = Loc.Has(JsonRead.Str(meta, "nameKey") ?? "") ? JsonRead.Str(meta, "nameKey") : bundled.NameKey,
                Category = FrameWire.Category(JsonRead.Str(meta, "category")) ?? bundled.Category,
                Rarity = FrameWire.Rarity(JsonRead.Str(meta, "rarity")) ?? bundled.Rarity,
                Animated = meta.ContainsKey("animated") ? JsonRead.Bool(meta, "animated") : bundled.Animated,
                Prices = prices,
                GrantedTerm = FrameWire.Term(JsonRead.Str(meta, "grantedTerm")) ?? bundled.GrantedTerm,
                ObtainKey = JsonRead.Str(meta, "obtainKey") ?? bundled.ObtainKey,
                ObtainArgs = obtain.Count == 0 ? bundled.ObtainArgs : obtain.ToArray(),
                GenerosityLevel = meta.ContainsKey("generosityLevel") ? JsonRead.Int(meta, "generosityLevel") : bundled.GenerosityLevel,
                RankPlace = meta.ContainsKey("rankPlace") ? JsonRead.Int(meta, "rankPlace") : bundled.RankPlace,
                SeasonLevel = meta.ContainsKey("seasonLevel") ? JsonRead.Int(meta, "seasonLevel") : bundled.SeasonLevel,
                SharedWithFriend = meta.ContainsKey("sharedWithFriend") ? JsonRead.Bool(meta, "sharedWithFriend") : bundled.SharedWithFriend,
            };
            // Returns a fresh def, so the bundled entry in FramesConfig is never changed.
            return def;
        }

        /// <summary>
        /// Labels of platform-hosted frames, keyed <c>store.frames.&lt;id&gt;</c>, handed to the
        /// localisation as catalogue texts.
        /// </summary>
        private static readonly Dictionary<string, string> RemoteFrameNames = new Dictionary<string, string>();

        /// <summary>
        /// A def for a frame the bundled catalogue does not carry — only when its texture is
        /// actually there; otherwise null.
        /// </summary>
        private static FrameDef RemoteFrame(string id, Dictionary<string, object> item, Dictionary<string, object> meta)
        {
            // An empty id or a missing texture yields null, and FrameFrom then drops the row.
            if (string.IsNullOrEmpty(id) || !KkUi.HasTex(FrameTextures.Name(id))) return null;
            // The server's own label is used unless a bundled text exists for the key.
            var key = "store.frames." + id;
            // A bundled text for the key wins; otherwise a non-empty titleAr becomes the label.
            if (!Loc.TryBundled(key, out _) && JsonRead.Str(item, "titleAr") is string t && !string.IsNullOrEmpty(t))
                RemoteFrameNames[key] = t;
            // The whole dictionary is passed again on each call, so labels from earlier rows stay
            // registered.
            Loc.SetCatalogTexts("frames", RemoteFrameNames, null);
            return new FrameDef
            {
                Id = id,
                NameKey = key,
                Category = FrameWire.Category(JsonRead.Str(meta, "category")).GetValueOrDefault(),
                Rarity = FrameWire.Rarity(JsonRead.Str(meta, "rarity")).GetValueOrDefault(),
                Animated = KkUi.HasTex(FrameTextures.Name(id) + "_fx"),
                ObtainKey = "store.frames.obtain.store",
            };
        }

        /// <summary>
        /// A timestamp with no offset is read as UTC. A missing or unparseable string gives null,
        /// which Adopt treats as permanent.
        /// </summary>
        private static long? Millis(string s) =>
            s != null && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
                ? (long?)d.ToUnixTimeMilliseconds() : null;

        /// <summary>
        /// Overwrite the state without saving — for previews and tests only.
        /// </summary>
        public static void DevSet(List<OwnedFrame> frames, string equipped = null)
        {
            // Runs the owner check first so a pending switch cannot wipe the injected state.
            // Nothing is saved, though Changed still fires.
            Load();
            _frames = frames;
            _equipped = equipped;
            Changed?.Invoke();
        }
    }
}
