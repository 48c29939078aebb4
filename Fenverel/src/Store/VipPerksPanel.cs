/*
 * Builds a scrolling VIP perks page as one UI Toolkit element. The constructor lays out, from top
 * to bottom, a title, the daily gems card, an empty reward slot, one section of perk tiles per
 * VipGroup, a free-versus-VIP table, a fairness note and the terms. Tile remembers the focused
 * perk so the constructor can scroll to it after a delay. VipPerks.Changed makes OnCatalogue find
 * the tiles again by class and key and update them. The owner must call Dispose to unhook it. The
 * reward row is redrawn by PaintReward from _reward, _note and _claiming. LoadReward fills _reward
 * once, and Claim runs the claim, holds the host's wallet chips and re-checks the server after
 * some failures.
 */
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Shell;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Store
{
    /// <summary>
    /// Every VIP right in one place. Opened with a focus perk, which is scrolled
    /// into view and highlighted. The daily reward is a claim, not a buy.
    /// </summary>
    public sealed class VipPerksPanel : VisualElement
    {
        /// <summary>
        /// Content padding, also reused as the height of the group rule and the soon tag, the lock
        /// icon size and two corner radii.
        /// </summary>
        private const float Pad = 14f;
        /// <summary>
        /// Spacing between tile columns, below each tile row, and between an icon and its text.
        /// </summary>
        private const float Gap = 8f;

        private readonly ScrollView _sv;
        private readonly VisualElement _rewardSlot;
        /// <summary>
        /// Perk key compared with each perk's Key in Tile. With a null or unmatched key, no tile is
        /// highlighted and nothing is scrolled.
        /// </summary>
        private readonly string _focus;
        /// <summary>
        /// Usable width that every section is sized from: width minus 28, which is twice Pad. The
        /// default 456 gives 428, which is at least 360, so tiles go two per row.
        /// </summary>
        private readonly float _inner;

        // What focus points at, scrolled into view once the layout has settled.
        private VisualElement _focusTile;

        /// <summary>
        /// Null until LoadReward succeeds. PaintReward draws nothing while it is null.
        /// </summary>
        private SubscriberReward _reward;
        /// <summary>
        /// Localisation key from SubscriberRewardService.NoteKey for the last claim. It is cleared
        /// when a new claim starts.
        /// </summary>
        private string _note;
        /// <summary>
        /// True while a claim is awaited. It blocks a second Claim and turns the button into a
        /// disabled loading state.
        /// </summary>
        private bool _claiming;
        /// <summary>
        /// Gives Claim the wallet chips, but only when the host is a StorePage, and the Root used
        /// to place the coin burst.
        /// </summary>
        private readonly ShellScreen _host;

        public VipPerksPanel(ShellScreen host, string focus, float width = 456f)
        {
            _host = host;
            _focus = focus;
            _inner = width - 28f;
            name = "vip-perks";
            style.backgroundColor = KkColors.GlassFill;
            Kk.Radius(this, 18f);
            Kk.Border(this, KkColors.GlassStroke);
            // Hidden overflow clips the scrolled content to the panel's own box.
            style.overflow = Overflow.Hidden;

            // Scrollbars stay hidden. Clamped stops touch scrolling at the ends instead of letting
            // it overshoot.
            _sv = new ScrollView(ScrollViewMode.Vertical)
            {
                verticalScrollerVisibility = ScrollerVisibility.Hidden,
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
                touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped,
                mouseWheelScrollSize = 40f
            };
            Kk.Fill(_sv);

            var c = _sv.contentContainer;
            StoreUi.Pad(c, Pad, 12f);
            // KkUi.End sets the cross-axis alignment for the whole page. Tile and PaintReward use
            // the same value, and the body text anchor is chosen from it.
            c.style.alignItems = KkUi.End;
            Add(_sv);

            var title = Kk.Text(VipText.T("subscriptions.perks_title"), 17f, KkFont.BodyBold, KkColors.TextPrimary);
            title.style.height = 24f;
            title.style.width = _inner;
            Kk.Fit(title, 10f);
            c.Add(title);
            c.Add(KkUi.Gap(0, 8f));

            // The daily gems card, always shown first.
            var gem = new VipDailyGemsCard(_inner, _inner < 360 ? 64 : 54, null,
                _ => Feedback.Play(Cue.Blocked))
            {
                PlainText = true
            };
            // The gems card is 64 high below 360 inner width and 54 otherwise, the same threshold
            // AddGroup uses for columns. Its callback only plays the Locked cue.
            c.Add(gem);
            c.Add(KkUi.Gap(0, 6f));

            // Added empty so the reward row keeps its place under the gems card, whenever the
            // async load returns.
            _rewardSlot = Kk.Box("reward");
            _rewardSlot.style.width = _inner;
            c.Add(_rewardSlot);

            // Sections follow the enum's declaration order, and AddGroup skips empty groups. Tile
            // sets _focusTile during this loop, which is why the focus check below comes after it.
            foreach (VipGroup g in System.Enum.GetValues(typeof(VipGroup)))
                AddGroup(c, g);

            c.Add(KkUi.Gap(0, 6f));
            c.Add(Compare());

            c.Add(KkUi.Gap(0, 10f));
            c.Add(Fairness());
            c.Add(KkUi.Gap(0, 8f));
            c.Add(StoreUi.Paragraph(VipText.T("vip.terms"), 9.5f, _inner, KkFont.Body, KkColors.TextSecondary));

            // Returns at its first await, so the reward row is painted later, if at all.
            LoadReward();

            // Gems and perk status can arrive after this page was already open.
            VipPerks.Changed += OnCatalogue;
            // Subscribing before Refresh means any Changed that Refresh raises reaches this page.
            VipPerks.Refresh();

            // Open already scrolled to the focused perk, if there is one.
            if (_focusTile != null)
            {
                // The 450 ms delay gives the layout time to settle, so ScrollTo works with real
                // positions.
                schedule.Execute(() =>
                {
                    // Can have run before the page went on screen.
                    if (panel == null || _focusTile == null) return;
                    _sv.ScrollTo(_focusTile);
                    KkMotion.Bounce(_focusTile, 0.07f);
                }).StartingIn(450);
            }
        }

        /// <summary>Unhook the catalogue.</summary>
        public void Dispose() => VipPerks.Changed -= OnCatalogue;

        /// <summary>
        /// Refresh each perk tile from the live catalogue: its title, its body,
        /// its "soon" tick and the title width that tick needs.
        /// </summary>
        private void OnCatalogue()
        {
            // A detached page skips the update, but the handler stays attached until Dispose.
            if (panel == null) return;
            // Finds the tiles by the class Tile adds. Each tile's perk key is kept in its
            // userData.
            var tiles = this.Query<VisualElement>(null, "vip-perk-tile").ToList();
            foreach (var tile in tiles)
            {
                // Elements of that class with no string key are left alone.
                if (!(tile.userData is string key)) continue;
                var title = tile.Q<Label>("title");
                if (title != null) title.text = VipText.Plain(VipPerks.Title(key));
                var body = tile.Q<Label>("body");
                if (body != null) body.text = VipText.Plain(VipPerks.Body(key));
                var soon = tile.Q("soon");
                // The tag shows only while the perk is unavailable. Example: with 428 inner width
                // the title's base width is 154, so it becomes 110 while the tag shows and returns
                // to 154 once the perk is available.
                if (soon != null) Kk.Show(soon, !VipPerks.Available(key));
                // Perks come and go as this refreshes, so the lock only takes the
                // tick's space while it is there.
                if (title != null && title.userData is float base0)
                    title.style.width = VipPerks.Available(key) ? base0 : base0 - 44f;
            }
        }

        // --- Sections ------------------------------------------------------------

        private void AddGroup(VisualElement c, VipGroup g)
        {
            // An empty group adds nothing at all, not even its leading gap.
            var perks = VipPerks.InGroup(g);
            if (perks.Count == 0) return;

            c.Add(KkUi.Gap(0, 10f));

            // A small foil rule instead of a third heading style: grouping without
            // another font, another colour, or another chip.
            var head = KkUi.Row(0f, Align.Center);
            KkUi.FigmaRow(head);
            head.style.width = _inner;
            head.style.height = 22f;
            // A 4-wide, Pad-tall foil bar stands before the group name.
            var rule = VipLook.Foil(2f);
            rule.style.width = 4f;
            rule.style.height = Pad;
            head.Add(rule);
            head.Add(KkUi.Gap(6f, 0));
            head.Add(Kk.Text(VipText.T(VipPerks.GroupKey(g)), 13f, KkFont.BodySemiBold, VipLook.FoilMid));
            head.Add(KkUi.Gap(6f, 0));
            var count = Kk.Solid(KkColors.WithAlpha(VipLook.FoilLow, 0.20f), 8f);
            count.style.height = 16f;
            count.style.paddingLeft = count.style.paddingRight = 6f;
            count.style.justifyContent = Justify.Center;
            // Invariant culture keeps the perk count's digits the same in every locale.
            count.Add(Kk.Text(perks.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                9.5f, KkFont.NumberBold, VipLook.FoilMid, TextAnchor.MiddleCenter));
            head.Add(count);
            c.Add(head);
            c.Add(KkUi.Gap(0, 6f));

            // 2-up where it fits, single column on narrow screens -- the same coarse
            // test the gem row uses, so nothing is squeezed into two narrow columns.
            int cols = _inner < 360 ? 1 : 2;
            // Two columns split the width less one Gap: 428 gives (428 − 8) / 2 = 210 each. A 300
            // inner width gives one column of 300.
            float colW = cols == 1 ? _inner : (_inner - Gap) / 2f;
            VisualElement row = null;
            for (int k = 0; k < perks.Count; k++)
            {
                // Every cols-th perk starts a new row. Perk 0 always does, so row is set before
                // the else branch first runs. With two columns and an odd count, the last row
                // holds a single tile.
                if (k % cols == 0)
                {
                    row = KkUi.Row(0f, Align.Center);
                    KkUi.FigmaRow(row);
                    row.style.width = _inner;
                    row.style.alignItems = Align.Stretch;
                    row.style.marginBottom = Gap;
                    c.Add(row);
                }
                else row.Add(KkUi.Gap(Gap, 0));
                row.Add(Tile(perks[k], colW));
            }
        }

        private VisualElement Tile(VipPerkDef p, float w)
        {
            // The focus tile gets a foil card with a 2-wide border, a foil title, a shine and the
            // _focusTile slot. If several perks shared the focus key, the last one built would
            // win.
            bool focus = p.Key == _focus;
            var tile = focus ? VipLook.Card(12f)
                : Kk.Solid(KkColors.Faint(0.07f), 12f, KkColors.GlassStroke);
            if (focus) { Kk.Radius(tile, 12f); Kk.Border(tile, VipLook.FoilMid, 2f); }
            // Found again by OnCatalogue when the catalogue changes.
            tile.AddToClassList("vip-perk-tile");
            // OnCatalogue reads this key back to look the perk up again.
            tile.userData = p.Key;
            tile.name = "perk-" + p.Key;

            tile.style.width = w;
            tile.style.minHeight = 60f;
            KkUi.FigmaRow(tile);
            tile.style.alignItems = Align.FlexStart;
            StoreUi.Pad(tile, 8f, Gap);

            var token = new KkBox(KkColors.Hex(0x5A3416), KkColors.Hex(0x24100A), 16f, 90, false)
                .Stroke(KkColors.WithAlpha(VipLook.FoilLow, 0.8f), 1f);
            token.style.width = token.style.height = 32f;
            // The 32 square token never shrinks, so the icon keeps its size however long the title
            // is.
            token.style.flexShrink = 0f;
            token.style.alignItems = Align.Center;
            token.style.justifyContent = Justify.Center;
            token.Add(KkUi.Icon(p.Icon, 19f));
            tile.Add(token);
            tile.Add(KkUi.Gap(Gap, 0));

            // Width from the COLUMN, not from the label: a tile can measure as narrow
            // as its own title and then clip it.
            float textW = w - 16f - 32f - Gap;
            // Text width is worked out from the column width: 210 − 16 − 32 − 8 = 154 for a
            // two-column tile at 428.
            var text = KkUi.Column(Align.FlexEnd);
            text.style.alignItems = KkUi.End;
            text.style.width = textW;
            var tl = KkUi.Row(0f, Align.Center);
            KkUi.FigmaRow(tl);
            tl.style.width = textW;
            tl.style.justifyContent = Justify.SpaceBetween;
            // Read once at build time. OnCatalogue updates the tag and title width later.
            bool avail = VipPerks.Available(p.Key);
            var title = Kk.Text(VipText.Plain(VipPerks.Title(p.Key)), 11.5f, KkFont.BodySemiBold,
                focus ? VipLook.FoilMid : KkColors.TextPrimary, TextAnchor.UpperRight, wrap: true);
            title.name = "title";
            title.style.flexShrink = 1f;
            // Leave room for the "soon" tick when there is one; otherwise the
            // whole width belongs to the title.
            title.style.width = avail ? textW : textW - 44f;
            // OnCatalogue only resizes titles whose userData is a float, so this base width must
            // stay a float.
            title.userData = textW; // base width, for when the lock comes and goes
            tl.Add(title);
            // A transparent fill with a secondary-coloured outline, holding the localised soon
            // label.
            var soon = Kk.Solid(new Color(0, 0, 0, 0), 7f, KkColors.TextSecondary);
            soon.name = "soon";
            soon.style.height = Pad;
            soon.style.paddingLeft = soon.style.paddingRight = 5f;
            soon.style.justifyContent = Justify.Center;
            soon.Add(Kk.Text(VipText.T("vip.status.soon"), 8f, KkFont.BodySemiBold, KkColors.TextSecondary, TextAnchor.MiddleCenter));
            // Shown with a "soon" tick until the perk is available.
            Kk.Show(soon, !avail);
            tl.Add(soon);
            text.Add(tl);

            var body = Kk.Text(VipText.Plain(VipPerks.Body(p.Key)), 9.5f, KkFont.Body,
                KkColors.TextSecondary, KkUi.End == Align.FlexEnd ? TextAnchor.UpperRight : TextAnchor.UpperLeft, wrap: true);
            body.name = "body";
            body.style.width = textW;
            text.Add(body);

            tile.Add(text);

            if (focus)
            {
                // The constructor uses this after the sections are built to scroll to and bounce
                // the tile.
                _focusTile = tile;
                VipLook.Shine(tile, 12f, every: 2.4f, delay: 0.9f, strength: 0.35f);
            }
            return tile;
        }

        // Free vs VIP, as localised strings; numbers go through Loc.Number so they
        // read correctly per locale.
        private VisualElement Compare()
        {
            // Table box at full inner width. Hidden overflow keeps the striped and highlighted
            // cells inside its rounded edge.
            var wrap = Kk.Solid(KkColors.Faint(0.06f), Pad, KkColors.GlassStroke);
            wrap.name = "compare";
            wrap.style.width = _inner;
            wrap.style.overflow = Overflow.Hidden;

            var ttl = Kk.Text(VipText.T("vip.compare.title"), 13f, KkFont.BodySemiBold, KkColors.TextPrimary);
            ttl.style.height = 26f;
            ttl.style.paddingLeft = ttl.style.paddingRight = 10f;
            ttl.style.alignSelf = KkUi.End;
            wrap.Add(ttl);

            wrap.Add(CompareRow(VipText.T("vip.compare.feature"), VipText.T("vip.compare.free"),
                VipText.T("vip.compare.vip"), header: true));

            // The first field is a key, translated in the loop below. The other two are already
            // text, with the gem count and the locale-formatted coin amount filled in.
            var rows = new List<(string f, string free, string vip)>
            {
                ("vip.compare.xp", VipText.T("vip.compare.xp_free"), VipText.T("vip.compare.xp_vip")),
                ("vip.compare.gems", VipText.T("vip.compare.no"), VipText.T("vip.compare.gems_vip", VipDailyGems.Gems)),
                ("vip.compare.coins", VipText.T("vip.compare.no"),
                    VipText.T("vip.compare.coins_vip", Fenverel.Core.Loc.Loc.Number(SubscriberRewardService.Coins))),
                ("vip.compare.history", VipText.T("vip.compare.history_free"), VipText.T("vip.compare.history_vip")),
                ("vip.compare.look", VipText.T("vip.compare.no"), VipText.T("vip.compare.yes")),
                ("vip.compare.entrance", VipText.T("vip.compare.no"), VipText.T("vip.compare.yes")),
                ("vip.compare.presets", VipText.T("vip.compare.no"), VipText.T("vip.compare.yes")),
                ("vip.compare.fair", VipText.T("vip.compare.yes"), VipText.T("vip.compare.yes")),
            };
            // Odd indexes are striped, so the second, fourth and later rows are tinted.
            for (int i = 0; i < rows.Count; i++)
                wrap.Add(CompareRow(VipText.T(rows[i].f), rows[i].free, rows[i].vip, false, i % 2 == 1));
            return wrap;
        }

        private VisualElement CompareRow(string feature, string free, string vip, bool header, bool striped = false)
        {
            var row = KkUi.Row(0f, Align.Center);
            KkUi.FigmaRow(row);
            row.style.width = _inner;
            // Header rows are 24 high and the others 26. Every cell copies the row height.
            row.style.height = header ? 24 : 26;
            if (striped) row.style.backgroundColor = KkColors.Faint(0.04f);

            var f = Kk.Text(feature, header ? 9.5f : 10.5f, header ? KkFont.BodySemiBold : KkFont.BodyMedium,
                header ? KkColors.TextSecondary : KkColors.TextPrimary);
            // The feature column takes what remains after the 64 free column, the 72 VIP column
            // and 20 more: 428 − 64 − 72 − 20 = 272.
            f.style.width = _inner - 64 - 72 - 20;
            f.style.height = row.style.height;
            f.style.paddingLeft = f.style.paddingRight = 10f;
            Kk.Fit(f, 7f);
            row.Add(f);

            var fr = Kk.Text(free, header ? 9.5f : 11f, header ? KkFont.BodySemiBold : KkFont.Number,
                KkColors.TextSecondary, TextAnchor.MiddleCenter);
            fr.style.width = 64;
            fr.style.height = row.style.height;
            Kk.Fit(fr, 7f);
            row.Add(fr);

            // The VIP column is highlighted; its text is centred in it.
            var col = header ? VipLook.Foil(0f)
                : Kk.Solid(KkColors.WithAlpha(VipLook.FoilLow, 0.14f), 0f, null);
            col.style.width = 72;
            col.style.height = row.style.height;
            col.style.justifyContent = Justify.Center;
            var vv = Kk.Text(vip, header ? 10f : 11.5f, KkFont.NumberBold,
                header ? VipLook.Ink : VipLook.FoilMid, TextAnchor.MiddleCenter);
            vv.style.height = row.style.height;
            Kk.Fit(vv, 7f);
            col.Add(vv);
            row.Add(col);

            return row;
        }

        // The fairness note.
        private VisualElement Fairness()
        {
            // A lightly tinted info box with a stronger outline of the same colour.
            var box = Kk.Solid(KkColors.WithAlpha(KkColors.StateInfo, 0.08f), 12f,
                KkColors.WithAlpha(KkColors.StateInfo, 0.40f));
            box.style.width = _inner;
            StoreUi.Pad(box, 10f, 6f);
            box.style.alignItems = KkUi.End;
            box.Add(Kk.Text(VipText.T("subscriptions.fairness_title"), 11.5f, KkFont.BodySemiBold));
            // Paragraph width is _inner minus twice 10, the same 10 passed to StoreUi.Pad for this
            // box.
            box.Add(StoreUi.Paragraph(VipText.T("subscriptions.fairness"), 10.5f, _inner - 2 * 10));
            box.Add(StoreUi.Paragraph(VipText.T("subscriptions.no_rank"), 10.5f, _inner - 2 * 10,
                KkFont.BodyMedium, null));
            return box;
        }

        // --- Daily gems -----------------------------------------------------------

        private async void LoadReward()
        {
            // When there is no remote sign-in, no load is attempted and the reward slot stays
            // empty.
            if (!Fenverel.Shell.Data.Session.SignedInRemote) return;
            SubscriberReward r = null;
            // A failed load is only logged. r stays null, so nothing is painted.
            try { r = await SubscriberRewardService.Load(); }
            catch (System.Exception e) { UnityEngine.Debug.LogWarning("[Subscriptions] reward: " + e.Message); }
            // The page may have left the screen during the await, and then nothing is changed.
            if (panel == null || r == null) return;
            _reward = r;
            PaintReward();
            KkMotion.Pop(_rewardSlot, 0f, 0.9f, 0.26f);
        }

        private void PaintReward()
        {
            // Rebuilt from scratch on every call. Clearing first keeps repeated paints from
            // stacking rows.
            _rewardSlot.Clear();
            if (_reward == null) return;

            var row = Kk.Solid(KkColors.WithAlpha(VipLook.FoilLow, 0.12f), Pad,
                KkColors.WithAlpha(VipLook.FoilLow, 0.5f));
            KkUi.FigmaRow(row);
            row.style.alignItems = Align.Center;
            row.style.marginBottom = 4f;
            StoreUi.Pad(row, 10f, 7f);

            row.Add(KkUi.Icon("gold", 26f));
            row.Add(KkUi.Gap(Gap, 0));

            var copy = KkUi.Column(Align.FlexEnd);
            copy.style.alignItems = KkUi.End;
            // The copy column takes what is left after 20 of padding, the 26 icon, a Gap and 104
            // for the 96 button plus a Gap. At 428 that is 270.
            float textW = _inner - 2 * 10 - 26 - Gap - 104;
            copy.style.width = textW;
            copy.Add(StoreUi.Paragraph(VipText.T("subscriptions.reward.title"
                    , Fenverel.Core.Loc.Loc.Number(_reward.Coins), Fenverel.Core.Loc.Loc.Number(_reward.PeriodDays)),
                12f, textW, KkFont.BodySemiBold, VipLook.FoilMid));
            // Not a subscriber gives the locked text, claimable gives ready, and a known next time
            // gives the next date. Otherwise the string is empty and no line is added.
            string detail = !_reward.Subscriber ? VipText.T("subscriptions.reward.locked")
                : _reward.CanClaim ? VipText.T("subscriptions.reward.ready")
                : _reward.NextAt.HasValue ? VipText.T("subscriptions.reward.next", SubscriptionFormat.Date(_reward.NextAt))
                : "";
            if (detail.Length > 0) copy.Add(StoreUi.Paragraph(detail, 10f, textW));
            // Only the claimed note is shown in the success colour. Every other note uses the
            // warning colour.
            if (_note != null)
                copy.Add(StoreUi.Paragraph(VipText.T(_note), 10f, textW, KkFont.BodyMedium,
                    _note == "subscriptions.reward.note_claimed" ? KkColors.StateSuccess : KkColors.StateWarning));
            row.Add(copy);

            row.Add(KkUi.Gap(Gap, 0));
            if (_reward.Subscriber)
            {
                var claim = new KkButton(VipText.T(_claiming ? "subscriptions.loading" : "subscriptions.reward.claim"),
                    Claim, ButtonStyle.Primary, 96, 32, 12f, 12f, KkFont.BodyMedium, Cue.Confirm);
                // Disabled while a claim is running or when the reward is not yet claimable.
                claim.Enabled = !_claiming && _reward.CanClaim;
                row.Add(claim);
            }
            else
            {
                // Claiming is a subscriber right: a lock and the VIP badge instead
                // of a button.
                var locked = KkUi.Row(0f, Align.Center);
                KkUi.FigmaRow(locked);
                // Same 96 width as the claim button, so the copy column keeps its width either
                // way.
                locked.style.width = 96;
                locked.style.justifyContent = Justify.Center;
                locked.Add(KkUi.Icon("lock", Pad));
                locked.Add(KkUi.Gap(4f, 0));
                locked.Add(VipLook.Badge(16f));
                row.Add(locked);
            }
            _rewardSlot.Add(row);
        }

        private async void Claim()
        {
            // Extra taps while a claim is running, or before one is possible, do nothing.
            if (_claiming || _reward == null || !_reward.CanClaim) return;
            _claiming = true;
            _note = null;
            // Repainting before the await shows the loading, disabled button and removes any old
            // note right away.
            PaintReward();
            // Hold the wallet until the reward actually lands, so the number never
            // counts up ahead of the claim the player is watching.
            var chips = (_host as StorePage)?.WalletChips;
            // Wallet chips exist only when the host is a StorePage. Otherwise chips is null and
            // every later call on it is skipped.
            chips?.Hold();
            (RewardClaim result, SubscriberReward next) a;
            try { a = await SubscriberRewardService.Claim(); }
            catch (System.Exception) { a = (RewardClaim.Failed, null); }
            _claiming = false;
            // If the page was detached during the await, the wallet is still released so it does
            // not stay held.
            if (panel == null) { chips?.Release(); return; }
            _note = SubscriberRewardService.NoteKey(a.result);
            // When the server returns no new state, the previous _reward stays and is repainted
            // with the note.
            if (a.next != null) _reward = a.next;
            PaintReward();

            if (a.result == RewardClaim.Claimed)
            {
                Feedback.Play(Cue.Reward);
                var root = _host.Root;
                // The burst starts at the reward slot's centre in root coordinates and flies to
                // the coin icon. 14 coins fly, and Release runs when they land, so the wallet
                // counts up only then. Without chips there is no burst.
                var from = KkUi.RectIn(_rewardSlot, root).center;
                if (chips != null)
                    StoreFx.Burst(root, from, KkUi.RectIn(chips.Coins.IconElement, root).center,
                        "gold", 14, 0.10f, chips.Release);
            }
            else
            {
                // On failure the wallet is released at once, because no coins will arrive.
                chips?.Release();
                Feedback.Play(Cue.InvalidInput);
                // Re-check from the server: if two devices raced, the panel should say
                // "already claimed" rather than letting a second tap look possible.
                if (a.result == RewardClaim.NotDue || a.result == RewardClaim.SubscribeFirst)
                {
                    // Only NotDue and SubscribeFirst trigger a reload. A reload that returns null
                    // leaves the current row as it is.
                    var r = await SubscriberRewardService.Load();
                    if (panel != null && r != null) { _reward = r; PaintReward(); }
                }
            }
        }
    }
}
