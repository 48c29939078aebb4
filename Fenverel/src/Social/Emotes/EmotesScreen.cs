/*
 * Keeps a working copy of the player's six-slot emote loadout and show-motion flag, copied from
 * EmoteStore when the screen builds and written back only by Save, or on disposal while unsaved
 * edits exist. Build lays out the fixed regions once, and PaintAll rebuilds the grid, slot row and
 * side panel from the fields after every selection, slot edit, store change or purchase. Selecting
 * a tile or slot sets _selected, repaints, and restarts a looping EmoteBubble on the stage through
 * Preview. The _dirty flag connects the parts: it keeps store refreshes from overwriting local
 * edits and decides whether disposal saves. Purchases go through an EmoteBuySheet whose callback
 * awaits EmoteStore.Buy and, on success, puts the emote into a free slot.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell;
using Fenverel.Shell.Data;
using Fenverel.Themes;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social.Emotes
{
    /// <summary>
    /// The emotes loadout: the full catalogue in a scrolling grid, the six slots,
    /// a preview stage that plays the selected animation, and a show-motion switch.
    /// </summary>
    public sealed class EmotesScreen : ShellScreen
    {
        /// <summary>
        /// Grid region position and size in the layout space given to KkUi.Place; SideX leaves a
        /// 24-unit gap to the right of the grid, since 44 + 420 = 464 and 488 - 464 = 24.
        /// </summary>
        private const float GridX = 44f;
        private const float GridY = 64f;
        private const float GridW = 420f;
        private const float GridH = 318f;
        private const float SideX = 488f;
        private const float SideW = 312f;
        private const float TileW = 86f;
        /// <summary>
        /// ArrowW is also reused as the grid corner radius, the check disc size, the price and
        /// relation label heights and the name font size, so changing it moves all of those.
        /// </summary>
        private const float ArrowW = 18f;

        // Loadout, held aside until Save.
        private readonly List<string> _slots = new List<string>();
        /// <summary>
        /// _motion follows the switch; _dirty is set by any slot or motion edit and cleared only
        /// when Save's await returns, and while it is set OnStore leaves _slots and _motion alone.
        /// </summary>
        private bool _motion;
        private bool _dirty;
        /// <summary>
        /// The id shown on the stage and highlighted in grid and slots; it can name an emote that
        /// is not in the loadout or not owned.
        /// </summary>
        private string _selected;
        /// <summary>
        /// Raised only for the duration of the EmoteStore.Buy await, so Buy ignores further taps
        /// while a purchase is in flight.
        /// </summary>
        private bool _busy;

        // Rebuilt regions.
        private VisualElement _stage;
        private VisualElement _caption;
        private VisualElement _action;
        private VisualElement _slotRow;
        private VisualElement _grid;
        private ScrollView _scroll;
        /// <summary>
        /// The one bubble on the stage; Preview removes it before adding a replacement, so the
        /// stage never holds two.
        /// </summary>
        private EmoteBubble _playing;
        private KkCurrencyChip _coins;
        private KkSwitch _switch;

        /// <summary>
        /// Constructor options read by Build and OnEnter: a preselected emote id, an automatically
        /// opened buy sheet, and the catalogue tour.
        /// </summary>
        private readonly string _devSelect;
        private readonly bool _devBuy;
        private readonly bool _devTour;

        /// <summary>
        /// All three default to off, which gives the ordinary screen.
        /// </summary>
        public EmotesScreen(string devSelect = null, bool devBuy = false, bool devTour = false)
        {
            _devSelect = devSelect;
            _devBuy = devBuy;
            _devTour = devTour;
        }

        public override void Build()
        {
            // Build appends to _slots without clearing, so it must run once per instance or the
            // loadout would be doubled.
            _slots.AddRange(EmoteStore.Slots);
            _motion = EmoteStore.ShowMotion;
            // Selection falls back in order: the constructor's id, the first loadout slot, the
            // first catalogue entry, then the first bundled emote, which requires Bundled to hold
            // at least one entry.
            _selected = _devSelect
                        ?? (_slots.Count > 0 ? _slots[0]
                            : EmoteDef.All.Count > 0 ? EmoteDef.All[0].Id : EmoteDef.Bundled[0].Id);

            KkHeader header = Header("emotes.title");
            _coins = new KkCurrencyChip(false);
            // The starting count appears without animation; later wallet changes animate through
            // OnWallet.
            _coins.Set(WalletStore.Coins, roll: false);
            header.Trailing.Add(_coins);
            header.Trailing.Add(KkUi.Gap(8, 0));
            // Saving is explicit here; leaving with unsaved edits saves through OnDispose instead.
            KkButton save = new KkButton(T("emotes.save"), Save, ButtonStyle.Primary,
                76, 34, 12, 13, KkFont.Title, Cue.UiTap);
            save.name = "emotes-save";
            header.Trailing.Add(save);

            // Added to Root before the stage and caption, so those regions draw over it.
            VisualElement more = Kk.Glass(20, 0.5f);
            KkUi.Place(more, SideX, 62, SideW, 188, 844f);
            Root.Add(more);

            // The preview stage.
            _stage = Kk.Box("stage");
            // The stage is 150 square at x 634 (488 + 146), matching the 150f bubble size Preview
            // creates.
            KkUi.Place(_stage, SideX + 146, 74, 150, 150, 844f);
            Root.Add(_stage);
            // The caption and the replay sit beside their stage.
            _caption = Kk.Box("caption");
            // Caption and action sit at x 500, inside the side panel that starts at 488 and to the
            // left of the stage at 634.
            KkUi.Place(_caption, 500, 80, 122, 100, 844f);
            _caption.style.flexDirection = FlexDirection.Column;
            // In right-to-left locales the caption stack aligns to its right edge.
            _caption.style.alignItems = Loc.IsRtl ? Align.FlexEnd : Align.FlexStart;
            Root.Add(_caption);
            _action = Kk.Box("action");
            KkUi.Place(_action, 500, 188, 122, 40, 844f);
            Root.Add(_action);

            // The slots row: one caption, six tiles.
            Label slotsCaption = Kk.Text(T("emotes.mine", 6), 13, KkFont.Title,
                KkColors.TextPrimary, align: TextAnchor.MiddleRight);
            KkUi.Place(slotsCaption, SideX, 258, SideW, 20, 844f);
            Root.Add(slotsCaption);
            _slotRow = Kk.Box("slots");
            KkUi.Place(_slotRow, SideX, 280, SideW, 52, 844f);
            // RowReverse fills from the right, so slot 0 is the rightmost frame.
            _slotRow.style.flexDirection = FlexDirection.RowReverse;
            _slotRow.style.justifyContent = Justify.SpaceBetween;
            Root.Add(_slotRow);

            // Show motion.
            VisualElement motionRow = Kk.Box("motion");
            KkUi.Place(motionRow, SideX, 342, SideW, 30, 844f);
            motionRow.style.flexDirection = FlexDirection.RowReverse;
            motionRow.style.alignItems = Align.Center;
            motionRow.style.justifyContent = Justify.SpaceBetween;
            motionRow.Add(Kk.Text(T("emotes.show_motion"), 13, KkFont.Title,
                KkColors.TextPrimary, align: TextAnchor.MiddleRight));
            // A toggle marks the loadout dirty and rebuilds the preview without voice, because a
            // bubble takes its motion flag only when it is created.
            _switch = new KkSwitch(_motion, (v) => { _motion = v; _dirty = true; Preview(false); });
            motionRow.Add(_switch);
            Root.Add(motionRow);

            // The catalogue: a glass region.
            ScrollView grid = new ScrollView(ScrollViewMode.Vertical) { name = "emote-grid" };
            KkUi.Place(grid, GridX, GridY, GridW, GridH, 844f);
            grid.style.backgroundColor = KkColors.GlassFill;
            Kk.Radius(grid, ArrowW);
            Kk.Border(grid, KkColors.GlassStroke, 1);
            grid.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            grid.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            // Clamped touch scrolling stops at the content edges; with both scrollers hidden,
            // dragging or the wheel are the only ways to scroll.
            grid.touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped;
            grid.mouseWheelScrollSize = 40;
            grid.contentContainer.style.paddingLeft = 10;
            grid.contentContainer.style.paddingRight = 10;
            grid.contentContainer.style.paddingTop = 8;
            grid.contentContainer.style.paddingBottom = 12;
            // _grid is the container PaintGrid fills and ScrollTo searches; _scroll is the view
            // that actually scrolls.
            _grid = grid.contentContainer;
            _scroll = grid;
            Root.Add(grid);

            // Handlers are attached before the first paint and detached in OnDispose; Refresh runs
            // last, so a change it reports reaches OnStore on a screen that is already painted.
            EmoteStore.Changed += OnStore;
            WalletStore.Changed += OnWallet;
            PaintAll();
            EmoteStore.Refresh();
        }

        protected override void OnDispose()
        {
            EmoteStore.Changed -= OnStore;
            WalletStore.Changed -= OnWallet;
            // Unsaved edits are written on close; the task SaveLoadout returns is not awaited
            // here.
            if (_dirty) EmoteStore.SaveLoadout(_slots, _motion);
        }

        public override void OnEnter()
        {
            EnterHeader(delay: 0);
            KkMotion.Pop(_stage, delay: 0.05f, from: 0.9f, duration: 0.40f);
            KkMotion.StaggerChildren(_grid, startDelay: 0.02f, rise: 6);
            // The first preview is silent when the buy sheet is set to open automatically.
            Preview(voice: !_devBuy);
            // Delayed 60 ms so it runs after the freshly built grid has been laid out.
            if (_devSelect != null) _scroll.schedule.Execute(() => ScrollTo(_devSelect)).StartingIn(60);
            if (_devTour) Tour();
            if (_devBuy)
            {
                // After 400 ms a buy sheet opens for the selected emote with a callback that waits
                // one frame and always returns Refused, so no purchase is made.
                Root.schedule.Execute(() =>
                {
                    Router.Open(new EmoteBuySheet(EmoteDef.ById(_selected), async () =>
                    {
                        await Awaitable.NextFrameAsync();
                        return EmoteBuy.Refused;
                    }));
                }).StartingIn(400);
            }
        }

        // ---------------------------------------------------------------- state

        private void OnStore()
        {
            // Events that arrive once Alive is false are ignored.
            if (!Alive) return;
            // Another surface changed the set (a sync, a purchase from the shop):
            // take it on, but never stomp unsaved arrangement.
            if (!_dirty)
            {
                _slots.Clear();
                _slots.AddRange(EmoteStore.Slots);
                _motion = EmoteStore.ShowMotion;
            }
            // Repaints even when dirty, because ownership labels and action buttons read
            // EmoteStore directly.
            PaintAll();
        }

        private void OnWallet()
        {
            if (!Alive) return;
            _coins.Set(WalletStore.Coins, roll: true);
        }

        // ---------------------------------------------------------------- paint

        private void PaintAll()
        {
            // Each region is rebuilt from scratch, so all state lives in fields and none in the
            // elements.
            PaintGrid();
            PaintSlots();
            PaintSide();
        }

        /// <summary>
        /// The tiles, grouped by game under a gold strap, with paired replies
        /// side by side---the answer on the arrow's reading side.
        /// </summary>
        private void PaintGrid()
        {
            _grid.Clear();
            // Enum order is the catalogue order.
            foreach (EmoteGame game in Enum.GetValues(typeof(EmoteGame)))
            {
                // Filtering All per game keeps catalogue order inside each group; a game with no
                // emotes gets no strap.
                var items = new List<EmoteDef>();
                foreach (EmoteDef e in EmoteDef.All) if (e.Game == game) items.Add(e);
                if (items.Count == 0) continue;

                Label strap = Kk.Text(T(EmoteDef.GameKey(game)), 12, KkFont.Title, KkColors.Gold300,
                    align: TextAnchor.MiddleRight);
                strap.style.height = 22;
                strap.style.marginTop = 4;
                _grid.Add(strap);

                VisualElement flow = KkUi.Row(0, Align.Center);
                flow.name = "emote-flow-" + game;
                // Right-to-left locales reverse the flow, so the first phrase sits on the right.
                flow.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
                flow.style.flexWrap = Wrap.Wrap;
                flow.style.alignItems = Align.FlexStart;
                flow.style.justifyContent = Justify.FlexStart;

                // placed is per game, so each emote appears once in its group, either as a phrase
                // or as the reply beside it. If B replies to A and A comes first, A is placed,
                // Reply claims B, and B's own turn is skipped; if B comes first, B is drawn alone
                // and A finds no unplaced reply.
                var placed = new HashSet<string>();
                foreach (EmoteDef phrase in items)
                {
                    if (placed.Contains(phrase.Id)) continue;
                    placed.Add(phrase.Id);
                    EmoteDef answer = Reply(items, phrase, placed);

                    VisualElement pair = KkUi.Row(0, Align.Center);
                    pair.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
                    pair.style.alignItems = Align.FlexStart;
                    pair.style.flexShrink = 0;
                    pair.style.marginBottom = 8;
                    pair.style.marginLeft = 8;
                    // The phrase tile goes in first; the pair's reversed direction in
                    // right-to-left locales puts it on the reading side.
                    pair.Add(Tile(phrase));
                    if (answer != null)
                    {
                        // The conversation, drawn small between the two
                        // stations as an arrow icon.
                        pair.name = "emote-pair-" + phrase.Id;
                        VisualElement arrow = Kk.Box("emote-arrow");
                        arrow.style.width = ArrowW;
                        arrow.style.height = 68;
                        arrow.style.alignItems = Align.Center;
                        arrow.style.justifyContent = Justify.Center;
                        arrow.style.flexShrink = 0;
                        // The arrow takes no pointer events, so taps on it do nothing.
                        arrow.pickingMode = PickingMode.Ignore;
                        // The icon name swaps with reading direction, together with the reversed
                        // order of the pair.
                        arrow.Add(KkUi.Icon(Loc.IsRtl ? "forward" : "back", 12));
                        pair.Add(arrow);
                        pair.Add(Tile(answer));
                    }
                    flow.Add(pair);
                }
                _grid.Add(flow);
            }
        }

        /// <summary>The reply to <paramref name="phrase"/> inside one game, if any.</summary>
        private static EmoteDef Reply(List<EmoteDef> items, EmoteDef phrase, HashSet<string> placed)
        {
            // Returns the first unplaced emote whose ReplyTo is the phrase id and marks it placed;
            // a second reply to the same phrase is left to be drawn later as its own phrase.
            foreach (EmoteDef e in items)
            {
                if (e.ReplyTo != phrase.Id || placed.Contains(e.Id)) continue;
                placed.Add(e.Id);
                return e;
            }
            return null;
        }

        /// <summary>A 86x124 tile: the start frame, a caption, the price or check mark.</summary>
        private VisualElement Tile(EmoteDef e)
        {
            // The selected tile gets the stronger fill and a 2-unit gold border instead of a
            // 1-unit glass stroke.
            bool chosen = e.Id == _selected;
            VisualElement tile = Kk.Solid(
                chosen ? KkColors.GlassFillStrong : KkColors.GlassFill,
                14,
                chosen ? KkColors.Gold300 : KkColors.GlassStroke,
                chosen ? 2 : 1);
            tile.name = "emote-tile-" + e.Id;
            tile.style.width = TileW;
            tile.style.height = 124;
            tile.style.alignItems = Align.Center;
            tile.style.paddingTop = 6;

            VisualElement still = EmoteBubble.Still(e, 62);
            tile.Add(still);

            // The check means the emote is in the loadout, not merely owned; ownership is shown by
            // PriceTag.
            if (_slots.Contains(e.Id))
            {
                VisualElement check = KkUi.Disc(ArrowW, true, KkUi.Icon("check", 11));
                check.style.position = Position.Absolute;
                check.style.top = 4;
                check.style.right = 6;
                tile.Add(check);
            }

            Label label = Kk.Text(T(e.LabelKey), 10, KkFont.Title, KkColors.TextPrimary,
                align: TextAnchor.MiddleCenter);
            label.style.width = 80;
            label.style.height = 28;
            label.style.whiteSpace = WhiteSpace.Normal;
            Kk.Fit(label, 7);
            tile.Add(label);
            tile.Add(PriceTag(e));

            // Any tap on the tile selects it; tapping the selected tile replays it.
            Kk.Tap(tile, () => Select(e.Id));
            return tile;
        }

        private static VisualElement PriceTag(EmoteDef e)
        {
            // Owned emotes show free or owned text in the success colour; all others show their
            // coin price.
            if (EmoteStore.Owns(e.Id))
            {
                Label label = Kk.Text(Loc.Tr(e.Free ? "emotes.free" : "emotes.owned"), 10,
                    KkFont.Title, KkColors.StateSuccess, align: TextAnchor.MiddleCenter);
                label.style.height = ArrowW;
                return label;
            }
            return ThemeUi.Amount(e.PriceCoins, 14, 11, KkColors.Gold300);
        }

        /// <summary>The six slots: the chosen set, or empty frames.</summary>
        private void PaintSlots()
        {
            _slotRow.Clear();
            // Always draws six frames; a position with no matching definition becomes a dimmed
            // plus frame with no tap handler.
            for (int i = 0; i < 6; i++)
            {
                string id = i < _slots.Count ? _slots[i] : null;
                EmoteDef def = EmoteDef.ById(id);
                VisualElement slot = Kk.Solid(KkColors.GlassFill, 26,
                    def != null && def.Id == _selected ? KkColors.Gold300 : KkColors.GlassStroke, 1.5f);
                slot.name = "emote-slot-" + i;
                slot.style.width = 48;
                slot.style.height = 48;
                slot.style.alignItems = Align.Center;
                slot.style.justifyContent = Justify.Center;

                if (def != null)
                {
                    slot.Add(EmoteBubble.Still(def, GridX));
                    VisualElement remove = KkUi.Disc(16, false, KkUi.Icon("close", 9));
                    remove.style.position = Position.Absolute;
                    remove.style.top = -4;
                    remove.style.left = -4;
                    remove.pickingMode = PickingMode.Position;
                    // The remove disc takes its own tap with the back cue, while the rest of the
                    // frame selects the emote.
                    Kk.Tap(remove, () => RemoveSlot(def.Id), Cue.UiBack);
                    slot.Add(remove);
                    Kk.Tap(slot, () => Select(def.Id));
                }
                else
                {
                    slot.Add(KkUi.Icon("plus", 16));
                    slot.style.opacity = 0.6f;
                }
                _slotRow.Add(slot);
            }
        }

        private void RemoveSlot(string id)
        {
            // Removing an absent id does nothing; otherwise the other slots keep their order and
            // every region repaints, since tiles lose the check and the side button changes.
            if (!_slots.Remove(id)) return;
            _dirty = true;
            PaintAll();
        }

        /// <summary>
        /// Selecting any station starts its animation on the stage; selecting the
        /// current one replays it.
        /// </summary>
        private void Select(string id)
        {
            // Re-selecting the current emote only replays it, with no repaint or scroll.
            if (_selected == id) { Preview(voice: true); return; }
            _selected = id;
            PaintAll();
            Preview(voice: true);
            // Delayed 30 ms so the scroll runs after the grid PaintAll rebuilt has a layout.
            _scroll.schedule.Execute(() => ScrollTo(id)).StartingIn(30);
        }

        private void ScrollTo(string id)
        {
            // Finds the tile by the name Tile gives it; an id with no tile is ignored.
            VisualElement tile = _grid.Q("emote-tile-" + id);
            if (tile != null) _scroll.ScrollTo(tile);
        }

        // ------------------------------------------------------------ preview

        private void PaintSide()
        {
            EmoteDef def = EmoteDef.ById(_selected);
            // Both regions are cleared before the null check, so an unknown selection leaves them
            // empty.
            _caption.Clear();
            _action.Clear();
            if (def == null) return;

            Label name = Kk.Text(T(def.LabelKey), ArrowW, KkFont.Title, KkColors.TextPrimary,
                align: Loc.IsRtl ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft);
            name.style.height = 52;
            name.style.width = 122;
            name.style.whiteSpace = WhiteSpace.Normal;
            Kk.Fit(name, 11);
            _caption.Add(name);

            // The conversation made visible: a phrase names its answer, an
            // answer names its phrase, and a tap moves the preview there.
            Related related = Relation(def);
            // Without a relation the line falls back to the game name in the secondary colour,
            // with no tap handler.
            Label game = Kk.Text(related != null ? related.text : T(EmoteDef.GameKey(def.Game)),
                11, KkFont.Title,
                related != null ? KkColors.Gold300 : KkColors.TextSecondary,
                align: Loc.IsRtl ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft);
            game.name = "emote-relation";
            game.style.height = ArrowW;
            game.style.width = 122;
            Kk.Fit(game, 8);
            if (related != null) Kk.Tap(game, () => Select(related.id));
            _caption.Add(game);
            KkButton replay = new KkButton(T("emotes.play"), () => Preview(voice: true),
                ButtonStyle.Ghost, 96, 28, 14, 11, KkFont.Title, Cue.UiTap);
            replay.name = "emote-replay";
            _caption.Add(KkUi.Gap(0, 4));
            _caption.Add(replay);

            KkButton action;
            // Ownership is checked first, so an unowned emote always offers Buy with its localised
            // price; owned emotes get Remove if slotted and Add otherwise.
            if (!EmoteStore.Owns(def.Id))
            {
                action = new KkButton(
                    T("emotes.buy", Loc.Number(def.PriceCoins)),
                    () => Buy(def), ButtonStyle.Primary,
                    122, 38, 14, 12, KkFont.Title, Cue.UiTap);
            }
            else if (_slots.Contains(def.Id))
            {
                action = new KkButton(T("emotes.remove"), () => RemoveSlot(def.Id),
                    ButtonStyle.Secondary, 122, 38, 14, 12, KkFont.Title, Cue.UiTap);
            }
            else
            {
                action = new KkButton(T("emotes.add"), () => AddSlot(def.Id), ButtonStyle.Primary,
                    122, 38, 14, 12, KkFont.Title, Cue.UiTap);
            }
            action.name = "emote-action";
            _action.Add(action);
        }

        // ---------------------------------------------------------- the portal

        /// <summary>The emote at the other end of the arrow, and the caption naming it.</summary>
        private sealed class Related { public string id; public string text; }

        /// <summary>
        /// The conversation this emote belongs to, if it is one half of a reply.
        /// Straight from the catalogue's own links, so a new reply needs
        /// no wiring here.
        /// </summary>
        private static Related Relation(EmoteDef def)
        {
            // A reply names its phrase; if def has no ReplyTo, or that phrase is not found, the
            // code instead looks for an emote that answers def.
            if (def.ReplyTo != null)
            {
                EmoteDef q = EmoteDef.ById(def.ReplyTo);
                if (q != null) return new Related { id = q.Id, text = Loc.Tr("emotes.reply_to", Loc.Tr(q.LabelKey)) };
            }
            EmoteDef a = EmoteDef.ReplyFor(def.Id);
            return a == null ? null : new Related { id = a.Id, text = Loc.Tr("emotes.reply_is", Loc.Tr(a.LabelKey)) };
        }

        private void AddSlot(string id)
        {
            // Ids already slotted or not owned are ignored; with six slots filled, Count >= 6
            // holds and the add is refused with a miss cue and a toast.
            if (_slots.Contains(id) || !EmoteStore.Owns(id)) return;
            if (_slots.Count >= 6)
            {
                Feedback.Play(Cue.InvalidInput);
                KkToast.Show(Root, T("emotes.slots_full"), y: 330);
                return;
            }
            _slots.Add(id);
            _dirty = true;
            Feedback.Play(Cue.Confirm);
            PaintAll();
        }

        private void Preview(bool voice)
        {
            EmoteDef def = EmoteDef.ById(_selected);
            // An unknown selection leaves the old bubble on the stage.
            if (def == null) return;
            // The bubble has no public stop once it is looping, so the old one
            // comes out of the hierarchy before the next begins.
            if (_playing != null) _playing.RemoveFromHierarchy();
            // Size and motion are fixed when the bubble is created, which is why the motion switch
            // calls Preview to rebuild it.
            _playing = new EmoteBubble(def, 150f, motion: _motion,
                ring: KkColors.Gold300);
            _playing.style.left = 0;
            _playing.style.top = 0;
            // The stage never goes still: an emote replays until another one is
            // chosen.
            _playing.Loop = true;
            _stage.Add(_playing);
            _playing.Play(voice);
        }

        private void Buy(EmoteDef def)
        {
            // A second tap during a running purchase returns at once.
            if (_busy) return;
            // The coin shortage message is shown only to signed-in players; players who are not
            // signed in get the sign-in message whatever their balance.
            if (WalletStore.Coins < def.PriceCoins && Session.SignedInRemote)
            {
                Feedback.Play(Cue.InvalidInput);
                KkToast.Show(Root, T("emotes.no_coins"), y: 330);
                return;
            }
            if (!Session.SignedInRemote)
            {
                Feedback.Play(Cue.InvalidInput);
                KkToast.Show(Root, T("emotes.sign_in"), y: 330);
                return;
            }

            // The sheet receives the purchase as a callback, so nothing is bought until the sheet
            // invokes it.
            Router.Open(new EmoteBuySheet(def, async () =>
            {
                _busy = true;
                EmoteBuy result = await EmoteStore.Buy(def.Id);
                _busy = false;
                // If the screen has closed during the await, the result is returned without
                // touching the UI.
                if (!Alive) return result;
                switch (result)
                {
                    case EmoteBuy.Bought:
                    case EmoteBuy.AlreadyOwned:
                        Feedback.Play(Cue.Reward);
                        // AlreadyOwned counts as success; the emote joins the loadout only when it
                        // is absent and a slot is free, so with six slots full it stays owned but
                        // unslotted.
                        if (!_slots.Contains(def.Id) && _slots.Count < 6)
                        {
                            _slots.Add(def.Id);
                            _dirty = true;
                        }
                        PaintAll();
                        Preview(voice: true);
                        KkToast.Show(Root, T("emotes.bought"), y: 330);
                        break;
                    case EmoteBuy.NotEnoughCoins:
                        KkToast.Show(Root, T("emotes.no_coins"), y: 330);
                        break;
                    case EmoteBuy.Offline:
                        KkToast.Show(Root, T("net.no_internet"), y: 330);
                        break;
                    case EmoteBuy.SignIn:
                        KkToast.Show(Root, T("emotes.sign_in"), y: 330);
                        break;
                    default:
                        KkToast.Show(Root, T("emotes.buy_failed"), y: 330);
                        break;
                }
                return result;
            }));
        }

        /// <summary>
        /// Dev tour: switches through the catalogue, replaying each
        /// animation's full cycle before moving on.
        /// </summary>
        private void Tour()
        {
            int next = 0;
            // Each step waits the current bubble's Duration plus 0.5 s, or 2.5 s when there is
            // none, measured in Time.time seconds.
            float at = Time.time + (_playing != null ? _playing.Duration + 0.5f : 2.5f);
            Root.schedule.Execute(() =>
            {
                // Polled every 16 ms; the first step selects index 1, and once the last entry is
                // reached every tick returns early.
                if (!Alive || Time.time < at || next + 1 >= EmoteDef.All.Count) return;
                next++;
                Select(EmoteDef.All[next].Id);
                at = Time.time + (_playing != null ? _playing.Duration + 0.5f : 2.5f);
            }).Every(16);
        }

        private async void Save()
        {
            // _slots is passed directly while the save is awaited.
            bool ok = await EmoteStore.SaveLoadout(_slots, _motion);
            if (!Alive) return;
            // _dirty clears whatever ok is, so later store changes can replace the local loadout
            // again; ok only chooses which toast to show.
            _dirty = false;
            Feedback.Play(Cue.Confirm);
            KkToast.Show(Root, T(ok ? "emotes.saved" : "emotes.saved_device"), y: 330);
        }
    }
}
