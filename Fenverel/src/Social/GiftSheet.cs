/*
 * A bottom sheet for sending gifts: the user picks recipients, a shelf, a gift and a quantity,
 * then sends it and sees the coins credited. The constructor and the optional Preset set the
 * starting state. Build creates the UI, subscribes to wallet and VIP changes and, outside fixture
 * mode, starts loading the catalog. PaintFaces, PaintTiles and PaintSend all repaint from the
 * shared fields _chosen, _tab, _gift and _quantity, and PaintTiles ends by calling PaintSend. Send
 * checks the VIP lock and whether the user can afford the gift, posts to SocialApi and hands the
 * result to Finish. OnClose sets _closed, and the async continuations and store handlers check it
 * before touching the UI.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core;
using Fenverel.Core.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Shell.Data;
using Fenverel.Store;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social {
    public sealed class GiftSheet : Sheet {
        /// <summary>
        /// Top is the sheet's vertical offset inside Panel, and W is the reference width passed to
        /// every KkUi.Place call. H is the distance below its resting spot that OnEnter slides the
        /// sheet up from.
        /// </summary>
        private const float Top = 136f, W = 844f, H = 254f;
        private readonly List<GiftRecipient> _recipients;
        /// <summary>
        /// Holds indices into _recipients, not user ids. Face taps never remove the last entry. The
        /// set can still be empty when there are no recipients at all.
        /// </summary>
        private readonly HashSet<int> _chosen = new();
        /// <summary>
        /// Starts from the cached catalog so the shelves have content before LoadCatalog swaps in
        /// the server copy.
        /// </summary>
        private GiftCatalog _catalog = GiftCatalog.Current;
        private readonly string _majlisId;
        private readonly Action<SentGift> _sent;
        private readonly Action _recharge;
        private readonly bool _fixture;
        private int _tab;
        private int _quantity = 1;
        private GiftDef _gift;
        /// <summary>
        /// One key object per sheet, so every send from this sheet goes through the same
        /// GiftSendKey.
        /// </summary>
        private readonly GiftSendKey _sendKey = new();
        /// <summary>
        /// _sending blocks a second send while a request is in flight. _closed lets late async
        /// results and store events return without touching the UI.
        /// </summary>
        private bool _sending, _closed;
        private VisualElement _sheet;
        private ScrollView _tiles;
        private VisualElement _faces;
        private KkButton _send;
        private Label _info, _gems, _credit;

        /// <summary>Match the gift belongs to.</summary>
        public string MatchId;

        protected override float ScrimAlpha => 0.25f;

        /// <summary>
        /// If initialTo is out of range, every recipient is chosen; otherwise only that one is. For
        /// example, with 3 recipients, initialTo -1 gives {0,1,2} and initialTo 1 gives {1}. The
        /// default gift is the first "popular" item, else the first catalog item, else null.
        /// </summary>
        public GiftSheet(List<GiftRecipient> recipients, int initialTo, string majlisId, Action<SentGift> sent, Action recharge, bool fixture = false) {
            _recipients = recipients;
            if (initialTo < 0 || initialTo >= recipients.Count) for (int i = 0; i < recipients.Count; i++) _chosen.Add(i);
            else _chosen.Add(initialTo);
            _majlisId = majlisId; _sent = sent; _recharge = recharge; _fixture = fixture;
            var pop = _catalog.In("popular");
            _gift = pop.Count > 0 ? pop[0] : _catalog.Items.Count > 0 ? _catalog.Items[0] : null;
        }

        /// <summary>Opened on a specific shelf with its gift and quantity already chosen.</summary>
        public GiftSheet Preset(int tab, string giftId, int quantity) {
            // The tab is clamped to a valid category index. An unknown giftId leaves the default
            // gift in place. Build reads _tab and _quantity for its initial segment selections, so
            // this shows on screen only if called before Build.
            _tab = Mathf.Clamp(tab, 0, Gifts.Categories.Length - 1);
            var gift = _catalog.Find(giftId);
            if (gift != null) _gift = gift;
            _quantity = quantity;
            return this;
        }

        private static string T(string key, params object[] args) => Loc.Tr(key, args);

        protected override void Build() {
            _sheet = new KkBox(KkColors.BgSurface2, KkColors.BgDeep, 24, 90).Stroke(KkColors.WithAlpha(KkColors.Gold500, 0.35f)).Highlight(KkColors.Faint(0.1f));
            Kk.Abs(_sheet, 0, Top, W, 284);
            _sheet.pickingMode = PickingMode.Position;
            Panel.Add(_sheet);
            var glow = KkUi.Glow(KkColors.WithAlpha(KkColors.Gold500, 0.35f));
            Kk.Abs(glow, 120, -24, 604, 48);
            glow.pickingMode = PickingMode.Ignore;
            _sheet.Add(glow);

            _faces = KkUi.Row(0, Align.Center);
            KkUi.Place(_faces, 200, 10, 620, 40, W);
            _faces.style.justifyContent = Justify.FlexEnd;
            _sheet.Add(_faces);

            var wallet = Kk.Solid(KkColors.GlassFill, 15, KkColors.WithAlpha(KkColors.Gold500, 0.5f), 1);
            KkUi.FigmaRow(wallet);
            wallet.style.alignItems = Align.Center;
            wallet.style.paddingLeft = 4;
            wallet.style.paddingRight = 10;
            KkUi.Place(wallet, 22, 14, 150, 30, W);
            var plus = KkUi.Disc(22, true, Kk.Text("+", 15, KkFont.Title, KkColors.TextPrimary, TextAnchor.MiddleCenter));
            wallet.Add(plus);
            wallet.Add(SocialUi.Spacer());
            // Shows the balance as it is at build time; OnWallet keeps it current afterwards.
            wallet.Add(_gems = Kk.Text(Loc.Number(WalletStore.Gems), 14, KkFont.Title, KkColors.TextPrimary, TextAnchor.MiddleCenter));
            // Forces left-to-right so the number keeps its digit order in RTL locales.
            _gems.languageDirection = LanguageDirection.LTR;
            wallet.Add(KkUi.Gap(5));
            wallet.Add(KkUi.Icon("gem", 18));
            // Tapping the wallet goes through Recharge, which closes the sheet before invoking the
            // top-up callback.
            Kk.Tap(wallet, Recharge, Cue.UiTap);
            _sheet.Add(wallet);

            var tabs = new string[Gifts.Categories.Length];
            for (int i = 0; i < tabs.Length; i++) tabs[i] = T("majlis2.gift_tabs." + Gifts.Categories[i]);
            // On a tab switch, the current gift is kept only if it already belongs to the new
            // category; otherwise the shelf's first gift is chosen. If the new shelf is empty,
            // _gift is left as is and PaintTiles shows the empty status. Passing true makes the
            // new tiles pop in.
            var seg = new KkSegmented(tabs, _tab, 470, 28, i => { _tab = i; var list = _catalog.In(Gifts.Categories[i]); if (list.Count > 0 && (_gift == null || _gift.Category != Gifts.Categories[i])) _gift = list[0]; PaintTiles(true); });
            KkUi.Place(seg, 350, 54, 470, 34, W);
            _sheet.Add(seg);
            var badge = VipLook.Badge(13);
            KkUi.Place(badge, 336, 50, 28, 13, W);
            _sheet.Add(badge);

            _tiles = new ScrollView(ScrollViewMode.Horizontal);
            KkUi.Place(_tiles, 16, 94, 812, 112, W);
            _tiles.verticalScrollerVisibility = ScrollerVisibility.Hidden; _tiles.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            _tiles.touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped;
            _tiles.pickingMode = PickingMode.Position;
            // Reverses the tile order in RTL so the shelf starts from the right.
            _tiles.contentContainer.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            _tiles.contentContainer.style.alignItems = Align.Center;
            _sheet.Add(_tiles);

            _send = new KkButton(T("social.send"), Send, ButtonStyle.Ghost, 128, 40, 14, 14);
            KkUi.Place(_send, 22, 212, 128, 40, W);
            _sheet.Add(_send);
            var qlabels = new string[Gifts.Quantities.Length];
            for (int i = 0; i < qlabels.Length; i++) qlabels[i] = "×" + Gifts.Quantities[i];
            // IndexOf returns -1 when _quantity is not among Gifts.Quantities, and Max turns that
            // into the first option.
            var qi = Mathf.Max(0, Array.IndexOf(Gifts.Quantities, _quantity));
            var qseg = new KkSegmented(qlabels, qi, 250, 28, i => { _quantity = Gifts.Quantities[i]; PaintSend(); }, 12, false);
            KkUi.Place(qseg, 162, 214, 250, 34, W);
            _sheet.Add(qseg);
            _info = Kk.Text("", 12, KkFont.Title, KkColors.Gold300, TextAnchor.MiddleRight);
            KkUi.Place(_info, 424, 212, 396, 40, W);
            Kk.Fit(_info);
            _sheet.Add(_info);

            _credit = Kk.Text("", 12, KkFont.Title, KkColors.StateSuccess, TextAnchor.MiddleCenter);
            KkUi.Place(_credit, 0, 182, 172, 22, W);
            _credit.style.opacity = 0;
            _sheet.Add(_credit);

            // Faces are painted first. PaintTiles then settles _gift and calls PaintSend, so the
            // info text and button reflect the final starting state.
            PaintFaces();
            PaintTiles(false);
            // These subscriptions are removed in OnClose; both handlers also check _closed.
            WalletStore.Changed += OnWallet;
            Vip.Changed += OnVip;
            // In fixture mode the sheet keeps the cached catalog and never calls the server.
            if (!_fixture) LoadCatalog();
        }

        protected override void OnEnter() {
            KkMotion.Translate(_sheet, new Vector2(0, H), Vector2.zero, 0.42f, 0, Ease.OutBack);
            int i = 0;
            // Tile pops are staggered by 0.03s each after a 0.14s base, so the third tile (i = 2)
            // starts at 0.2s.
            foreach (var tile in _tiles.contentContainer.Children()) KkMotion.Pop(tile, 0.14f + 0.03f * i++, 0.7f, 0.4f);
        }

        protected override void OnClose() {
            _closed = true;
            WalletStore.Changed -= OnWallet;
            Vip.Changed -= OnVip;
        }

        /// <summary>
        /// Both handlers return early after close, since the sheet's elements are no longer in use.
        /// </summary>
        private void OnWallet() { if (_closed) return; _gems.text = Loc.Number(WalletStore.Gems); PaintSend(); }
        private void OnVip() { if (_closed) return; PaintTiles(false); }

        /// <summary>
        /// async void, so any exception is caught and logged here. A failed or non-Ok result keeps
        /// the catalog already shown.
        /// </summary>
        private async void LoadCatalog() {
            try {
                var res = await SocialApi.GiftCatalog();
                if (_closed || !res.Ok) return;
                _catalog = res.Value;
                // Looks up the selected gift by id in the new catalog, so the choice survives the
                // swap when the gift still exists. Otherwise the current shelf's first gift, or
                // null, is used.
                var keep = _gift != null ? _catalog.Find(_gift.Id) : null;
                var list = _catalog.In(Gifts.Categories[_tab]);
                _gift = keep ?? (list.Count > 0 ? list[0] : null);
                PaintTiles(false);
            } catch (Exception e) { Debug.LogWarning("[Gifts] catalog: " + e.Message); }
        }

        /// <summary>
        /// False when there are no recipients, even though both counts would then be zero.
        /// </summary>
        private bool AllChosen => _chosen.Count == _recipients.Count && _recipients.Count > 0;

        /// <summary>Recipients to pick from, with a toggle for everyone on the mic.</summary>
        private void PaintFaces() {
            _faces.Clear();
            var all = AllChosen;
            var pill = Kk.Solid(all ? KkColors.WithAlpha(KkColors.Gold500, 0.22f) : KkColors.GlassFill, 15, all ? KkColors.Gold500 : KkColors.GlassStroke, 1);
            KkUi.FigmaRow(pill);
            pill.style.alignItems = Align.Center;
            pill.style.height = 30;
            pill.style.paddingLeft = 10;
            pill.style.paddingRight = 10;
            pill.style.flexShrink = 0;
            pill.Add(Kk.Text(T("majlis2.gift.all_on_mic"), 11, KkFont.Title, all ? KkColors.Gold300 : KkColors.TextPrimary, TextAnchor.MiddleCenter));
            Kk.Tap(pill, () => {
                // When everyone is chosen and there is more than one recipient, the toggle
                // collapses the choice to recipient 0; otherwise it selects everyone. With 3
                // recipients, {0,1,2} becomes {0} and {1} becomes {0,1,2}. With a single
                // recipient, the choice stays {0}.
                if (AllChosen && _recipients.Count > 1) { _chosen.Clear(); _chosen.Add(0); }
                else for (int i = 0; i < _recipients.Count; i++) _chosen.Add(i);
                PaintFaces(); PaintSend();
            }, Cue.UiToggle);
            _faces.Add(pill);
            // Only the first 10 recipients get a face, added in descending index order after the
            // pill in an end-justified row. Recipients past 10 can be chosen only through the
            // all-on-mic toggle.
            for (int i = Mathf.Min(_recipients.Count, 10) - 1; i >= 0; i--) {
                var index = i;
                var picked = _chosen.Contains(i);
                _faces.Add(KkUi.Gap(6));
                var gem = Kk.Box("face");
                gem.style.width = 36;
                gem.style.height = 36;
                gem.style.flexShrink = 0;
                var ring = Kk.Solid(new Color(0, 0, 0, 0), 18, picked ? KkColors.Gold500 : KkColors.GlassStroke, picked ? 2.5f : 1);
                Kk.Abs(ring, 0, 0, 36, 36);
                ring.style.alignItems = Align.Center;
                ring.style.justifyContent = Justify.Center;
                var av = SocialUi.Avatar(_recipients[i].Person.AvatarId, 30);
                av.style.opacity = picked ? 1 : 0.55f;
                ring.Add(av);
                gem.Add(ring);
                var seat = Kk.Solid(picked ? KkColors.Gold500 : KkColors.BgSurface2, 7, KkColors.BgDeep, 1.5f);
                Kk.Abs(seat, Loc.IsRtl ? 24 : -2, 24, 14, 14);
                // Slot is shown plus one, so slot 0 is labelled 1.
                seat.Add(Kk.Fill(Kk.Text((_recipients[i].Slot + 1).ToString(), 8, KkFont.Title, picked ? KkColors.TextInverse : KkColors.TextPrimary, TextAnchor.MiddleCenter)));
                gem.Add(seat);
                Kk.Tap(gem, () => {
                    // A chosen face is removed only if another remains, so taps never leave the
                    // set empty.
                    if (_chosen.Contains(index)) { if (_chosen.Count > 1) _chosen.Remove(index); }
                    else _chosen.Add(index);
                    PaintFaces(); PaintSend();
                }, Cue.UiToggle);
                _faces.Add(gem);
                // Picked faces bounce on every repaint, including the repaint after each tap.
                if (picked) KkMotion.Bounce(gem, 0.08f, 0.3f);
            }
            _faces.Add(KkUi.Gap(8));
            _faces.Add(Kk.Text(T("social.gift_to"), 12, KkFont.Title, KkColors.TextSecondary, TextAnchor.MiddleRight));
        }

        /// <summary>Reel the shelf in; the chosen gift's plate is the one that glows.</summary>
        private void PaintTiles(bool animate) {
            // Tweens under the old tiles, such as breathe and twinkle, are stopped before the
            // tiles are removed.
            KkMotion.StopTree(_tiles.contentContainer);
            _tiles.Clear();
            var list = _catalog.In(Gifts.Categories[_tab]);
            if (list.Count == 0) {
                _tiles.Add(SocialUi.Status(T("majlis2.gift.empty_tab"), 804, 104));
                PaintSend();
                return;
            }
            // Keeps _gift within the visible shelf, falling back to its first item.
            if (_gift == null || !list.Contains(_gift)) _gift = list[0];
            int i = 0;
            foreach (var g in list) {
                var t = Tile(g);
                _tiles.Add(t);
                // Pops are staggered 0.025s apart, so the fifth tile starts at 0.1s. The counter
                // only advances when animating.
                if (animate) KkMotion.Pop(t, 0.025f * i++, 0.75f, 0.35f);
            }
            PaintSend();
        }

        private VisualElement Tile(GiftDef g) {
            var chosen = g == _gift;
            // Locked means VIP-only while VIP is inactive. Premium styling applies to every
            // VIP-only gift, whether locked or not.
            var locked = g.VipOnly && !Vip.Active;
            var premium = g.VipOnly;
            var tile = new VisualElement { name = "tile" };
            tile.style.width = 88;
            tile.style.height = 106;
            tile.style.marginLeft = 3;
            tile.style.marginRight = 3;
            tile.style.flexShrink = 0;
            var plate = premium
                ? new KkBox(KkColors.WithAlpha(KkColors.Gold700, chosen ? 0.45f : 0.22f), KkColors.WithAlpha(KkColors.Plum, 0.6f), 14, 90).Stroke(chosen ? KkColors.Gold300 : KkColors.WithAlpha(KkColors.Gold500, 0.55f), chosen ? 2 : 1)
                : Kk.Solid(chosen ? KkColors.WithAlpha(KkColors.Gold500, 0.16f) : KkColors.GlassFill, 14, chosen ? KkColors.Gold500 : KkColors.GlassStroke, chosen ? 2 : 1);
            Kk.Fill(plate);
            tile.Add(plate);
            var art = KkUi.Icon(Gifts.Art(g.Id), 54);
            Kk.Abs(art, 17, 6, 54, 54);
            art.style.opacity = locked ? 0.55f : 1;
            tile.Add(art);
            var label = Kk.Text(g.Name, 11, KkFont.Title, premium ? KkColors.Gold300 : KkColors.TextPrimary, TextAnchor.MiddleCenter);
            Kk.Abs(label, 3, 62, 82, 16);
            Kk.Fit(label, 7);
            tile.Add(label);
            var price = KkUi.Row(0, Align.Center);
            price.style.justifyContent = Justify.Center;
            Kk.Abs(price, 0, 80, 88, 18);
            var pl = Kk.Text(Loc.Number(g.PriceGems), 11, KkFont.Title, KkColors.Gold300, TextAnchor.MiddleRight);
            pl.languageDirection = LanguageDirection.LTR;
            price.Add(pl);
            price.Add(KkUi.Gap(3));
            price.Add(KkUi.Icon("gem", 12));
            tile.Add(price);
            if (g.VipOnly) {
                var vipBadge = VipLook.Badge(12);
                vipBadge.style.position = Position.Absolute;
                vipBadge.style.top = 5;
                if (Loc.IsRtl) vipBadge.style.right = 5; else vipBadge.style.left = 5;
                tile.Add(vipBadge);
            }
            // The lock icon takes the corner over the grand spark, so a locked grand gift shows
            // only the lock.
            if (locked) {
                var lockBadge = Kk.Solid(KkColors.WithAlpha(KkColors.BgDeep, 0.8f), 10, KkColors.Gold500, 1);
                Kk.Abs(lockBadge, Loc.IsRtl ? 5 : 63, 40, 20, 20);
                lockBadge.style.alignItems = Align.Center;
                lockBadge.style.justifyContent = Justify.Center;
                lockBadge.Add(KkUi.Icon("lock", 12));
                tile.Add(lockBadge);
            }
            else if (g.Tier == GiftTier.Grand) {
                var shine = KkUi.Icon("gfx_spark", 16);
                Kk.Abs(shine, Loc.IsRtl ? 6 : 66, 8, 16, 16);
                shine.style.unityBackgroundImageTintColor = KkColors.Gold300;
                tile.Add(shine);
                // Offsets each spark's phase by price mod 7 tenths of a second: a price of 100
                // gives 100 % 7 = 2, so 0.2s. Sparks on different tiles therefore don't blink in
                // step.
                KkMotion.Twinkle(shine, 1.6f, (g.PriceGems % 7) * 0.1f);
            }
            var pick = g;
            // Locked tiles can still be selected; Send then routes them to the VIP upsell.
            Kk.Tap(tile, () => { _gift = pick; PaintTiles(false); }, Cue.UiToggle);
            if (chosen) KkMotion.Breathe(art, 0.06f, 1.4f);
            return tile;
        }

        private int Headcount => Mathf.Max(1, _chosen.Count);
        /// <summary>
        /// Casting to long before multiplying keeps the product from overflowing int. For example,
        /// price 500 × quantity 10 × 3 recipients gives 15000 gems. Headcount is at least 1, so an
        /// empty choice still prices one recipient.
        /// </summary>
        private long Total => _gift != null ? (long)_gift.PriceGems * _quantity * Headcount : 0;
        private bool Locked => _gift != null && _gift.VipOnly && !Vip.Active;
        /// <summary>
        /// True when no gift is chosen, because Total is then 0.
        /// </summary>
        private bool Affordable => WalletStore.Gems >= Total;

        private void PaintSend() {
            // Without a gift there is nothing to price, so the button is disabled.
            if (_gift == null) { _info.text = ""; _send.Enabled = false; return; }
            var cost = Loc.Number(Total);
            if (Locked) _info.text = T("majlis2.gift.vip_only", _gift.Name);
            else if (_chosen.Count == 1) {
                // With one recipient, First returns that recipient's index.
                var one = _recipients[First()].Person;
                _info.text = T("majlis2.gift.info_one", _gift.Name, cost, SocialUi.PlayerName(one.Name));
            }
            else _info.text = T("majlis2.gift.info_many", _gift.Name, cost, _chosen.Count);
            // The label names the action Send will take: join VIP when locked, send when
            // affordable, otherwise recharge.
            _send.SetText(Locked ? T("majlis2.gift.join_vip") : Affordable ? T("social.send") : T("social.recharge"));
            // The button is disabled only while a request is in flight. It stays tappable for
            // locked or unaffordable gifts so they can reach the upsell or recharge.
            _send.Enabled = !_sending;
        }

        /// <summary>
        /// Returns the first index the set enumerates, or 0 when the set is empty.
        /// </summary>
        private int First() { foreach (var i in _chosen) return i; return 0; }

        private void Recharge() { Close(); _recharge?.Invoke(); }

        private void Upsell() {
            Feedback.Play(Cue.Blocked);
            // Router is read before Close and then passed to Vip.Upsell.
            var router = Router;
            Close();
            Vip.Upsell(router, "vip_gifts");
        }

        private async void Send() {
            if (_sending || _gift == null) return;
            if (Locked) { Upsell(); return; }
            if (!Affordable) { Recharge(); return; }
            var to = new List<GiftRecipient>();
            // The recipient list is built in index order, whatever order the set enumerates in.
            for (int i = 0; i < _recipients.Count; i++) if (_chosen.Contains(i)) to.Add(_recipients[i]);
            var sent = new SentGift { Gift = _gift, Quantity = _quantity, To = to };
            if (_fixture) {
                // Fixture mode computes coins locally with integer division: price 25 × 3 = 75,
                // then / 2 = 37, then × 10 = 370. NoStakes gives 0.
                sent.CoinsPerRecipient = StoreEconomy.NoStakes ? 0 : _gift.PriceGems * _quantity / 2 * 10;
                Finish(sent);
                return;
            }
            // Set before the await, and PaintSend then disables the button for the duration of the
            // request.
            _sending = true;
            PaintSend();
            try {
                var ids = new List<string>();
                foreach (var r in to) ids.Add(r.Person.UserId);
                var key = _sendKey.For(_gift.Id, _quantity, ids);
                var res = await SocialApi.SendGift(_gift.Id, _quantity, ids, _majlisId, MatchId, key);
                // Settle runs before the _closed check, so the key object learns the outcome even
                // if the sheet has closed.
                _sendKey.Settle(res.Failure);
                if (_closed) return;
                _sending = false;
                PaintSend();
                // A successful response can still report that VIP is required, and that case goes
                // to the upsell.
                if (res.Ok && res.Value.VipRequired) { Upsell(); return; }
                if (!res.Ok) {
                    Feedback.Play(Cue.Blocked);
                    KkMotion.Shake(_send, 6, 3, 0.36f);
                    // MajlisErrors picks a message key for the failure, falling back to
                    // "social.failed".
                    KkToast.Show(Panel, T(MajlisErrors.For(res, "social.failed")), 120);
                    return;
                }
                sent.Sequence = res.Value.Sequence;
                sent.CoinsPerRecipient = res.Value.CoinsPerRecipient;
                Finish(sent);
            }
            catch (Exception e) { _sending = false; Debug.LogWarning("[Gifts] send: " + e.Message); }
        }

        private void Finish(SentGift sent) {
            Feedback.Play(Cue.Reward);
            // The credit label appears only when coins were awarded and stakes are on.
            if (sent.CoinsPerRecipient > 0 && !StoreEconomy.NoStakes) {
                _credit.text = T("majlis2.gift.credited", Loc.Number(sent.CoinsPerRecipient));
                // Stops any running credit animation so a quick second send restarts it cleanly.
                KkMotion.StopAll(_credit);
                // The label fades in over 0.2s, drifts up 18 units over 1.2s, then fades out over
                // 0.4s starting at 1.3s, ending near 1.7s.
                KkMotion.Opacity(_credit, 0, 1, 0.2f, 0, Ease.OutCubic);
                KkMotion.Translate(_credit, new Vector2(0, 10), new Vector2(0, -8), 1.2f, 0, Ease.OutCubic);
                KkMotion.Opacity(_credit, 1, 0, 0.4f, 1.3f, Ease.OutCubic);
            }
            KkMotion.Bounce(_send, 0.1f, 0.3f);
            // The sheet stays open after a Small gift so it can be sent again; any other tier
            // closes it. The callback runs in both cases, after the close.
            if (sent.Gift.Tier != GiftTier.Small) Close();
            _sent?.Invoke(sent);
        }
    }
}
