/*
 * Builds and runs a game setup screen in one of three layouts (a compact classic card, large
 * selectable cards, or a felt table preview beside option chips), all driving the same three
 * choices: mode, level and seat count. Build reads the saved or forced choices into _pairs,
 * _levelIndex and _seatCount before any layout is built, so every tile starts in the right
 * selected state. Taps go through PickMode, PickLevel and PickSeats (or the classic segmented
 * callbacks). These update state, save it to PlayerPrefs at once, and re-face tiles through Mark.
 * The felt preview is redrawn from that same state. Search turns the state into a table size
 * through TableOf and starts a quick match.
 */
using System;
using System.Collections.Generic;
using Fenverel.App;
using Fenverel.Core.Content;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Domain.Pairs;
using Fenverel.Store;
using Fenverel.Table;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Shell.Setup {
    /// <summary>
    /// Only one of the three layouts is built per instance, so several fields stay null depending
    /// on _design: _card and the segmented controls belong to the classic layout, _cardsLower to the
    /// cards layout, and _tableHost, _tableCaption and the persistent _seatsGroup to the felt
    /// layout.
    /// </summary>
    public sealed class SetupScreen : ShellScreen {
        /// <summary>
        /// Container of the cards or felt layout; OnEnter animates its direct children.
        /// </summary>
        private VisualElement _designRoot;
        private VisualElement _seatsGroup;
        private VisualElement _tableHost;
        /// <summary>
        /// The card fan box from the latest RefreshTable; StartAmbient floats it, so it must point
        /// at the live box and not one already cleared.
        /// </summary>
        private VisualElement _fan;
        /// <summary>
        /// Set once ambient motion has started, so later table rebuilds restart the fan float
        /// themselves.
        /// </summary>
        private bool _ambientOn;
        private Label _tableCaption;
        /// <summary>
        /// Cards layout column width, 640, centred on an 844-wide screen by CardsX = (844 - 640) / 2 =
        /// 102.
        /// </summary>
        private const float CardsCol = 320f * 2f;
        private const float CardsX = (844f - CardsCol) / 2f;
        private VisualElement _cardsLower;
        /// <summary>
        /// Felt layout table preview rectangle: x 46 to 418, y 86 to 318; the control column starts
        /// at x 452, leaving a 34 gap.
        /// </summary>
        private const float FeltTableX = 46f;
        private const float FeltTableY = 86f;
        private const float FeltTableW = 372f;
        private const float FeltTableH = 232f;
        private const float FeltColX = 452f;
        private const float FeltColW = 358f;
        private readonly SetupDesign _design;
        /// <summary>
        /// When set, these override the saved mode and seat count (the mode override still yields
        /// to the remote pairs switch).
        /// </summary>
        private readonly bool? _forcePairs;
        private readonly int? _forceSeats;
        /// <summary>
        /// Layout used by the parameterless constructor; being static, it applies to every screen
        /// built that way.
        /// </summary>
        public static SetupDesign Design = SetupDesign.Classic;
        public const int FixedSoloSeats = 4;
        /// <summary>
        /// Every table runs this many rounds, in both modes.
        /// </summary>
        public const int FixedRounds = 5;
        private static readonly Color Maroon = KkColors.Hex(0x6B1A3A);
        private static readonly Color MaroonDeep = KkColors.Hex(0x2A0A1A);
        private static readonly Color Gold = KkColors.Gold500;
        /// <summary>
        /// Solo colours every chair differently; team colours are shared by teammates, see
        /// TableArt.
        /// </summary>
        private static readonly Color[] SoloColors = [KkColors.Gold500, KkColors.Coral, KkColors.StateInfo, KkColors.StateSuccess];
        private static readonly Color[] TeamColors = [KkColors.Gold500, KkColors.Coral, KkColors.StateInfo];
        private static readonly Color[] LevelColors = [KkColors.StateSuccess, KkColors.StateWarning, KkColors.StateDanger];
        /// <summary>
        /// Levels, LevelHints and LevelColors are parallel arrays indexed by level 0 (easy) to 2
        /// (hard), the same range Build clamps _levelIndex to.
        /// </summary>
        private static readonly string[] LevelHints = ["setupx.easy_hint", "setupx.normal_hint", "setupx.hard_hint"];
        private static readonly string[] Levels = ["level.easy", "level.normal", "level.hard"];
        /// <summary>
        /// Each entry pairs a tile with the value Mark compares against: 0 or 1 for mode (1 is
        /// pairs), the level index, or the seat count.
        /// </summary>
        private readonly List<(VisualElement Tile, int Value)> _modeTiles = [];
        private readonly List<(VisualElement Tile, int Value)> _levelTiles = [];
        private readonly List<(VisualElement Tile, int Value)> _seatTiles = [];
        /// <summary>
        /// Starts at the solo count; Build replaces it with a valid pairs option even when solo is
        /// chosen, since TableOf ignores it in solo.
        /// </summary>
        private int _seatCount = FixedSoloSeats;
        private int _levelIndex = 1;
        /// <summary>
        /// The mode key stores 1 for pairs and 0 for solo, matching the classic segmented index.
        /// </summary>
        private const string PrefsSeats = "setup.seats.v1";
        private const string PrefsLevel = "setup.level.v1";
        private const string PrefsMode = "setup.mode.v1";
        /// <summary>
        /// Sizes for the classic layout only.
        /// </summary>
        private const float CardW = 400f;
        private const float RowH = 36f;
        private const float LabelW = 100f;
        private const float ControlW = 256f;
        private VisualElement _card;
        private KkSegmented _seats;
        private KkSegmented _mode;
        private VisualElement _seatsRow;
        private VisualElement _seatsHost;
        private KkSegmented _level;
        private KkButton _start;
        private bool _pairs;

        /// <summary>Gold search button with a foil highlight layered inside.</summary>
        private KkButton GoldStart(float w, float h)
        {
            // The third size argument, h / 2.4, is reused as the foil radius so the highlight
            // matches the button's rounding.
            var start = new KkButton(T("quick.search"), Search, ButtonStyle.Gold, w, h, h / 2.4f, 17f, KkFont.Schluber) { name = "start" };
            var hl = VipLook.Foil(h / 2.4f).Stroke(VipLook.FoilDeep, 1.2f).Highlight(KkColors.WithAlpha(Color.white, 0.65f));
            // The highlight ignores picking so taps land on the button.
            hl.pickingMode = PickingMode.Ignore;
            hl.Fill();
            // Inserted at child index 1 instead of appended, so it stacks above the first child
            // and below any later children.
            start.Insert(1, hl);
            // Dark ink keeps the label readable on the gold foil.
            start.Label.style.color = VipLook.Ink;
            return start;
        }

        /// <summary>
        /// Uses the static Design, with no forced mode or seats.
        /// </summary>
        public SetupScreen() : this(Design)
        {
        }

        /// <summary>
        /// Null force values mean the saved preferences decide.
        /// </summary>
        public SetupScreen(SetupDesign design, bool? forcePairs = null, int? forceSeats = null)
        {
            _design = design;
            _forcePairs = forcePairs;
            _forceSeats = forceSeats;
        }

        /// <summary>
        /// Current level index, 0 to 2.
        /// </summary>
        public int Level => _levelIndex;

        public KkButton SearchButton => _start;

        public override void Build()
        {
            // The pairs Remote Config switch only hides the 2V2 option, never traps a player in it.
            var allowPairs = RemoteContent.Flag("pairs", true);
            // With the switch off, pairs is off for this build, whatever was saved or forced, but
            // the saved mode is left untouched, so it returns if the switch comes back.
            _pairs = allowPairs && (_forcePairs ?? PlayerPrefs.GetInt(PrefsMode, 0) == 1);
            // Clamping guards against bad saved values: a saved 7 becomes 2, a saved -1 becomes 0.
            _levelIndex = Mathf.Clamp(PlayerPrefs.GetInt(PrefsLevel, 1), 0, 2);
            _seatCount = PairsSeats();

            // State is read before this switch because every tile builder compares itself against
            // _pairs, _levelIndex and _seatCount to pick its starting face.
            switch (_design)
            {
                case SetupDesign.Cards: BuildCards(allowPairs); break;
                case SetupDesign.Felt: BuildFelt(allowPairs); break;
                default: BuildClassic(allowPairs); break;
            }
            // The header is added after the layout content.
            Header("setup.title");
        }

        /// <summary>2V2 seats: the forced or saved choice if it is one of <see cref="PairRules.SeatOptions"/>, else the first option.</summary>
        private int PairsSeats()
        {
            var options = PairRules.SeatOptions;
            // The force value wins over the saved one; a missing save falls back to the first
            // option.
            var stored = _forceSeats ?? PlayerPrefs.GetInt(PrefsSeats, options[0]);
            // Any value outside the options, for example a stale saved 5, falls back to the first
            // option, so later IndexOf lookups on the options never get -1.
            return Array.IndexOf(options, stored) < 0 ? options[0] : stored;
        }

        private void BuildClassic(bool pairsOn)
        {
            // The classic card is placed at x 222 with width 400, which centres it on 844 (222 +
            // 400 + 222); height is then freed to fit its rows.
            _card = KkUi.Glass(18f, null, 1f);
            KkUi.Place(_card, 222f, 52f, CardW, 310f, 844f);
            _card.style.height = StyleKeyword.Auto;
            _card.style.paddingLeft = _card.style.paddingRight = 18f;
            _card.style.paddingTop = _card.style.paddingBottom = 12f;
            _card.style.flexDirection = FlexDirection.Column;

            var pairs = _pairs;
            var level = _levelIndex;
            var modeRow = KkUi.Row(0f, Align.Center);
            _mode = new KkSegmented([T("pairs.mode_solo"), T("pairs.mode_pairs")], pairs ? 1 : 0, 220f, 30f, SetMode, 13f, true);
            modeRow.Add(_mode);
            modeRow.Add(KkUi.Gap(8f, 0f));
            // The help button sits right after the mode control in the same row.
            modeRow.Add(PairsHelp.Button(Root));

            // With the pairs switch off, the mode row is built but never added, so only solo can
            // be played.
            if (pairsOn) _card.Add(OptionRow("pairs.mode_label", modeRow));

            _level = new KkSegmented([T(Levels[0]), T(Levels[1]), T(Levels[2])], level, ControlW, 30f,
                i => { _levelIndex = i; Remember(PrefsLevel, i); }, 13f, true);
            _level.name = "level";
            _card.Add(OptionRow("setup.play_level", _level));

            _seatsHost = KkUi.Column(Align.FlexEnd);
            // The seats row is always added; FillSeats shows it or hides it by mode.
            _seatsRow = OptionRow("setup.seats", _seatsHost);
            _card.Add(_seatsRow);
            // The seat control needs _seatsHost and _seatsRow, so it can only be filled after both
            // exist.
            FillSeats(pairs);

            _card.Add(KkUi.Gap(0f, 6f));
            // In this layout the start button lives inside _card; OnEnter skips it in the
            // staggered rise and pops it separately.
            _start = new KkButton(T("quick.search"), Search, ButtonStyle.Gold, 220f, 46f, 16f, 17f, KkFont.Schluber);
            _start.style.alignSelf = Align.Center;
            _start.name = "start";
            _card.Add(_start);
            Root.Add(_card);
        }

        private VisualElement OptionRow(string labelKey, VisualElement control)
        {
            var row = KkUi.Row(0f, Align.Center);
            row.style.height = RowH;
            row.style.marginBottom = 4f;
            // The control is added first and the label second, and SpaceBetween pushes them to
            // opposite ends of the row.
            row.style.justifyContent = Justify.SpaceBetween;
            row.style.alignItems = Align.Center;
            row.Add(control);
            var label = Fenverel.Core.UI.Kk.Text(T(labelKey), 13f, KkFont.Number, KkColors.TextPrimary, TextAnchor.MiddleRight);
            label.style.width = LabelW;
            label.Fit(8f);
            row.Add(label);
            return row;
        }

        private void FillSeats(bool pairs)
        {
            // Clearing first lets this be called again on every mode change without stacking
            // controls.
            _seatsHost.Clear();
            _seatsRow.Show(pairs);
            // In solo the row is hidden and _seats dropped, while _seatCount keeps its last value.
            if (!pairs) { _seats = null; return; }
            var options = PairRules.SeatOptions;
            // The seat count is re-read from force or saved value on each fill, so switching back
            // to pairs restores the saved choice.
            _seatCount = PairsSeats();
            // Because PairsSeats always returns one of the options, the selected index is never
            // -1.
            _seats = new KkSegmented(Numbers(options), Array.IndexOf(options, _seatCount), ControlW, 30f,
                i => { _seatCount = options[i]; Remember(PrefsSeats, _seatCount); }, 13f, true);
            _seatsHost.Add(_seats);
        }

        /// <summary>Seats and rounds the engine runs with.</summary>
        public static (int Seats, int Rounds) TableOf(bool pairs, int pairsSeats) =>
            (pairs
                ? Array.IndexOf(PairRules.SeatOptions, pairsSeats) >= 0 ? pairsSeats : PairRules.SeatOptions[0]
                : FixedSoloSeats, FixedRounds);

        private void SetMode(int index)
        {
            // Segment index 1 is pairs, the same encoding saved under PrefsMode and read back in
            // Build.
            var pairs = index == 1;
            _pairs = pairs;
            Remember(PrefsMode, index);
            FillSeats(pairs);
            // The seat control only slides in when it appears; going to solo just hides it.
            if (pairs) KkMotion.Enter(_seatsHost, 0f, 8f, 0.14f);
        }

        private static string[] Numbers(int[] values)
        {
            var output = new string[values.Length];
            for (var i = 0; i < values.Length; i++) output[i] = values[i].ToString();
            return output;
        }

        /// <summary>
        /// Saved at once, so a choice survives even if the app closes before leaving the screen.
        /// </summary>
        private static void Remember(string key, int value) { PlayerPrefs.SetInt(key, value); PlayerPrefs.Save(); }

        public override void OnEnter()
        {
            EnterHeader(0f);
            // The card and felt layouts have their own entry sequence.
            if (_design != SetupDesign.Classic) { EnterDesign(); return; }
            KkMotion.Pop(_card, 0.04f, 0.9f, 0.55f);
            // The card scales up and slides from 20 below into place.
            KkMotion.Translate(_card, new Vector2(0f, 20f), Vector2.zero, 0.55f, 0.04f, Ease.OutBack);
            var i = 0;
            // Rows rise with delays 0.14, 0.19, 0.24 and so on, counted only over children other
            // than the start button.
            foreach (var child in _card.Children())
                if (child != _start) KkMotion.Rise(child, 0.14f + 0.05f * i++, 12f, 0.45f);
            // The start button pops last, at 0.5.
            KkMotion.PopButton(_start, 0.5f);
        }

        private void EnterDesign()
        {
            if (_design == SetupDesign.Cards)
            {
                var step = 0;
                // The start button is a direct child here too, so it is skipped and popped at the
                // end.
                foreach (var child in _designRoot.Children())
                    if (child != _start) KkMotion.Rise(child, 0.06f + 0.07f * step++, 16f, 0.45f);
                var modeStep = 0;
                // Mode cards pop at 0.12 and 0.20, then level tiles at 0.30, 0.36 and 0.42, one
                // after another.
                foreach (var (tile, _) in _modeTiles) KkMotion.Pop(tile, 0.12f + 0.08f * modeStep++, 0.86f, 0.45f);
                var levelStep = 0;
                foreach (var (tile, _) in _levelTiles) KkMotion.Pop(tile, 0.3f + 0.06f * levelStep++, 0.8f, 0.36f);
            }
            else
            {
                // Rebuilding with animation makes the chairs, fan and rounds chip pop in with the
                // entry.
                RefreshTable(true);
                KkMotion.Pop(_tableHost, 0.04f, 0.85f, 0.55f);
                // The table slides in 30 from the side, mirrored for right-to-left languages.
                KkMotion.Translate(_tableHost, new Vector2(Loc.IsRtl ? -30f : 30f, 0f), Vector2.zero, 0.55f, 0.04f, Ease.OutBack);
                // The control column is found by the name set in BuildFelt; its rows, including
                // the seats group, rise in order.
                var controls = _designRoot.Q("controls");
                if (controls != null)
                {
                    var row = 0;
                    foreach (var child in controls.Children()) KkMotion.Rise(child, 0.12f + 0.05f * row++, 14f, 0.42f);
                }
                var spin = 0;
                // One counter runs across both loops: three level chips spin at 0.30, 0.37 and
                // 0.44, then the mode chips take counts 3 and 4, giving 0.41 and 0.48.
                foreach (var (tile, _) in _levelTiles) SpinChipIn(tile, 0.3f + 0.07f * spin++);
                foreach (var (tile, _) in _modeTiles) SpinChipIn(tile, 0.2f + 0.07f * spin++);
            }
            KkMotion.PopButton(_start, 0.5f);
        }

        /// <summary>Every chip on a tile spins into place after the given delay.</summary>
        private static void SpinChipIn(VisualElement tile, float delay)
        {
            // Reduced motion skips the spin entirely, so chips stay at their resting angle.
            if (KkMotion.Reduced) return;
            // Matches every element named "chip" inside the tile, for example both overlapping
            // chips on the pairs mode chip. Each turns from -200 degrees back to 0 over 0.6
            // seconds, once.
            foreach (var chip in tile.Query("chip").ToList())
                Tween.Custom(chip, -200f, 0f, 0.6f, (e, v) => e.style.rotate = new StyleRotate(new Rotate(new Angle(v))),
                    Ease.OutCubic, 1, CycleMode.Restart, delay);
        }

        protected override void StartAmbient()
        {
            // The start button shimmer runs in every layout.
            Loop(_start.Shimmer(2f, 1f));
            // Set before the fan check so that any later RefreshTable also floats its new fan.
            _ambientOn = true;
            // _fan is null outside the felt layout, because RefreshTable stops before creating it
            // there. It is copied to a local so the delayed loop floats this fan even if _fan is
            // replaced later.
            if (_fan != null && !KkMotion.Reduced) { var fan = _fan; LoopAfter(0.7f, () => ShellArt.Float(fan, 0f, 3f, 0.8f, 3.6f)); }
        }

        private void Search()
        {
            var pairs = _pairs;
            // TableOf sets the engine seat count and rounds, so a stale _seatCount never reaches
            // the search in solo.
            var (seats, rounds) = TableOf(pairs, _seatCount);
            QuickSearch.Go(Router, _start, Toast, "fenverel", pairs ? TableMode.Pairs : TableMode.Solo, seats, rounds, _levelIndex);
        }
        // ---------------------------------------------------------------------------------
        //  Felt / Cards / Seat art

        private void PickMode(bool pairs)
        {
            // Tapping the already selected mode does nothing, so no rebuild or re-save happens.
            if (_pairs == pairs) return;
            _pairs = pairs;
            Remember(PrefsMode, pairs ? 1 : 0);

            // Mark re-faces both mode tiles and returns the selected one for the bounce.
            var mode = Mark(_modeTiles, pairs ? 1 : 0);
            if (mode != null) KkMotion.Bounce(mode, 0.06f, 0.4f);
            // The cards layout rebuilds its lower section because the level row width changes with
            // mode. The felt layout keeps its seats group and only shows or hides it.
            if (_design == SetupDesign.Cards) BuildCardsLower(true); else ShowSeats(true);
            // In the cards layout _tableHost is null, so this returns at once.
            RefreshTable(true);
        }

        private void PickLevel(int level)
        {
            if (_levelIndex == level) return;
            _levelIndex = level;
            Remember(PrefsLevel, level);
            var tile = Mark(_levelTiles, level);
            if (tile != null) KkMotion.Bounce(tile, 0.06f, 0.4f);
            // A level change only alters the caption, so the table is redrawn without the pop
            // animations.
            RefreshTable(false);
        }

        private void PickSeats(int seats)
        {
            if (_seatCount == seats) return;
            _seatCount = seats;
            Remember(PrefsSeats, seats);
            // Seat tiles carry their seat count as the match value, so the count itself is passed.
            var tile = Mark(_seatTiles, seats);
            if (tile != null) KkMotion.Bounce(tile, 0.08f, 0.4f);
            RefreshTable(true);
        }

        /// <summary>Highlight one tile in a group; a card shows its foil ✓, the others stay plain.</summary>
        private VisualElement Mark(List<(VisualElement Tile, int Value)> tiles, int value)
        {
            // Stays null if no tile has the value, and callers check for that before bouncing.
            VisualElement on = null;
            var cards = _design == SetupDesign.Cards;
            foreach (var (tile, candidate) in tiles)
            {
                var active = candidate == value;
                // Size comes from the userData every tile builder stores; the 100 by 60 fallback
                // only covers a tile without it.
                var size = tile.userData is Vector2 s ? s : new Vector2(LabelW, 60f);
                // Mode cards in the cards layout use radius 18 to match the face ModeCard drew;
                // every other tile uses 14.
                Face(tile, size.x, size.y, tiles == _modeTiles ? (cards ? 18f : 14f) : 14f, active);
                // Ticks appear only on the cards layout's mode cards; chip spins happen only
                // outside the cards layout.
                if (cards && tiles == _modeTiles) ShowTick(tile, active, 22f);
                if (!cards) SpinChip(tile, active);
                // Unselected tiles are dimmed to 0.8, the same value the builders set.
                tile.style.opacity = active ? 1f : 0.8f;
                if (active) on = tile;
            }
            return on;
        }

        /// <summary>On the felt design a tile's chip spins once when it is selected.</summary>
        private static void SpinChip(VisualElement tile, bool on)
        {
            // Leaves the chip alone when there is no chip, when it is being turned off, or when
            // motion is reduced.
            if (tile.Q("chip") is not { } chip || !on || KkMotion.Reduced) return;
            // Stopping first makes quick repeated taps restart the turn from 0 and keeps tweens
            // from stacking.
            Tween.StopAll(chip);
            Tween.Custom(chip, 0f, 360f, 0.5f, (e, v) => e.style.rotate = new StyleRotate(new Rotate(new Angle(v))),
                Ease.OutCubic);
        }

        /// <summary>Seats depend only on the mode, so they appear or go away instead of being rebuilt.</summary>
        private void ShowSeats(bool animate)
        {
            // Null in the classic layout, and in the cards layout after BuildCardsLower, so only the
            // felt layout acts here.
            if (_seatsGroup == null) return;
            _seatsGroup.Show(_pairs);
            // Only revealing animates; hiding is immediate.
            if (_pairs && animate) KkMotion.Enter(_seatsGroup, 0f, 8f, 0.14f);
        }

        private void BuildCards(bool pairsOn)
        {
            _designRoot = Fenverel.Core.UI.Kk.Box("setup-cards");
            // The container ignores picking itself, while its tiles still take taps.
            _designRoot.pickingMode = PickingMode.Ignore;
            _designRoot.style.flexDirection = FlexDirection.Column;
            _designRoot.style.alignItems = Align.Center;
            KkUi.Place(_designRoot, CardsX, 60f, CardsCol, 322f, 844f);
            Root.Add(_designRoot);

            if (pairsOn)
            {
                _designRoot.Add(Heading("pairs.mode_label", CardsCol, help: true));
                _designRoot.Add(KkUi.Gap(0f, 6f));
                var group = KkUi.Row(0f, Align.Center);
                group.name = "modes";
                group.style.width = CardsCol;
                group.style.justifyContent = Justify.SpaceBetween;
                // Pairs card first, then solo, each 312 wide; SpaceBetween spreads them across the
                // 640 column with 16 between.
                group.Add(ModeCard(true, 312f, 118f));
                group.Add(ModeCard(false, 312f, 118f));
                _designRoot.Add(group);
                _designRoot.Add(KkUi.Gap(0f, 14f));
            }
            _cardsLower = Fenverel.Core.UI.Kk.Box("lower");
            _cardsLower.pickingMode = PickingMode.Ignore;
            _cardsLower.style.width = CardsCol;
            _cardsLower.style.height = 92f;
            _designRoot.Add(_cardsLower);
            // Built without animation here because OnEnter runs the entry sequence.
            BuildCardsLower(animate: false);

            // With no mode row the gap before the button grows from 16 to 30.
            _designRoot.Add(KkUi.Gap(0f, pairsOn ? 16f : 30f));
            _start = GoldStart(300f, 48f);
            _designRoot.Add(_start);
        }

        /// <summary>Rebuilds the card design's level row and, in pairs mode, its seat tiles.</summary>
        private void BuildCardsLower(bool animate)
        {
            // Tweens on the old tiles are stopped before they are cleared, so no animation keeps
            // running on removed elements.
            KkMotion.StopTree(_cardsLower);
            _cardsLower.Clear();
            // Both lists are emptied because their tiles are about to be rebuilt; otherwise Mark
            // would keep re-facing detached tiles. _modeTiles is kept, since mode cards are not
            // rebuilt.
            _levelTiles.Clear();
            _seatTiles.Clear();
            // In pairs the level row shrinks to 448 to leave room for seats; in solo it spans all
            // 640.
            var width = _pairs ? 448f : CardsCol;

            var levels = KkUi.Column(Align.FlexEnd);
            levels.name = "levels";
            levels.pickingMode = PickingMode.Ignore;
            // The levels block sits at x 640 - width: 192 in pairs (leaving 16 past the 176-wide
            // seats block at x 0), 0 in solo.
            KkUi.Place(levels, CardsCol - width, 0f, width, 92f, CardsCol);
            levels.Add(Heading("setup.play_level", width));
            levels.Add(KkUi.Gap(0f, 6f));
            var row = KkUi.Row(0f, Align.Center);
            row.style.width = width;
            row.style.justifyContent = Justify.SpaceBetween;
            // Three tiles share the width less 20 for gaps: 142.67 each in pairs, 206.67 in solo.
            var tileW = (width - 20f) / 3f;
            // Tiles are added hard first, easy last; the same order fills _levelTiles.
            for (var i = 2; i >= 0; i--) row.Add(LevelTile(i, tileW, 64f));
            levels.Add(row);
            _cardsLower.Add(levels);

            // Cleared so ShowSeats never touches a seats group from an earlier build.
            _seatsGroup = null;
            if (_pairs)
            {
                var seats = KkUi.Column(Align.FlexEnd);
                seats.name = "seats";
                seats.pickingMode = PickingMode.Ignore;
                KkUi.Place(seats, 0f, 0f, 176f, 92f, CardsCol);
                seats.Add(Heading("setup.seats", 176f));
                seats.Add(KkUi.Gap(0f, 6f));
                var seatRow = KkUi.Row(0f, Align.Center);
                seatRow.style.width = 176f;
                seatRow.style.justifyContent = Justify.SpaceBetween;
                var options = PairRules.SeatOptions;
                var seatW = 83f;
                // Seat options are added in reverse order, without chips, so no spin applies to
                // them here.
                for (var i = options.Length - 1; i >= 0; i--) seatRow.Add(SeatTile(options[i], seatW, 64f, chip: false));
                seats.Add(seatRow);
                _cardsLower.Add(seats);
            }

            // Only mode changes animate the rebuilt rows, each rising 0.04 after the one before.
            if (!animate) return;
            var j = 0;
            foreach (var child in _cardsLower.Children()) KkMotion.Rise(child, 0.04f * j++, 10f, 0.3f);
        }

        private VisualElement ModeCard(bool pairs, float w, float h)
        {
            var card = Fenverel.Core.UI.Kk.Box(pairs ? "mode-pairs" : "mode-solo");
            card.style.width = w;
            card.style.height = h;
            card.style.flexShrink = 0f;
            // Stores the size for Mark to redraw the face later.
            card.userData = new Vector2(w, h);
            // The face is drawn before the content so it sits behind it.
            Face(card, w, h, 18f, pairs == _pairs);

            // The preview always shows four chairs, so the pairs card does not follow the chosen
            // seat count.
            var art = TableArt(128f, 86f, pairs ? 4 : FixedSoloSeats, pairs, 22f, labelMe: false, animate: false);
            // Vertically centred: (118 - 86) / 2 = 16 from the top, 16 from the left edge.
            KkUi.Place(art, 16f, (h - 86f) / 2f, 128f, 86f, w);
            card.Add(art);

            // Width left for text after the 128 art, two 16 margins and a 12 gap: 312 - 172 = 140,
            // placed at x 156.
            var widthText = w - 128f - 16f - 16f - 12f;
            var text = KkUi.Column(Align.FlexEnd);
            text.pickingMode = PickingMode.Ignore;
            text.style.justifyContent = Justify.Center;
            KkUi.Place(text, w - 16f - widthText, 0f, widthText, h, w);
            var title = Fenverel.Core.UI.Kk.Text(T(pairs ? "pairs.mode_pairs" : "pairs.mode_solo"), 24f, KkFont.Kufam, Color.white, TextAnchor.MiddleRight);
            title.style.height = 32f;
            title.style.width = widthText;
            title.Fit(14f);
            text.Add(title);
            var sub = Fenverel.Core.UI.Kk.Text(T(pairs ? "setupx.pairs_sub" : "setupx.solo_sub"), 11.5f, KkFont.Number, KkColors.TextSecondary, TextAnchor.MiddleRight); sub.style.width = widthText; sub.style.height = 17f; sub.Fit(8f);
            text.Add(sub);
            text.Add(KkUi.Gap(0f, 8f));
            var meta = KkUi.Row(0f, Align.Center); meta.style.justifyContent = Justify.FlexEnd; meta.style.width = widthText;
            meta.Add(Tag(T("setupx.rounds", FixedRounds)));
            meta.Add(KkUi.Gap(6f, 0f));
            meta.Add(Tag(pairs ? T("setupx.players_pairs") : T("setupx.players", FixedSoloSeats)));
            text.Add(meta);
            card.Add(text);
            // Only the selected card gets the tick at build time; Mark adds or removes it
            // afterwards.
            ShowTick(card, _pairs == pairs, 22f);
            card.style.opacity = _pairs == pairs ? 1f : 0.8f;
            // Tapping routes through PickMode, which ignores taps on the already selected mode.
            Fenverel.Core.UI.Kk.Tap(card, () => PickMode(pairs));
            _modeTiles.Add((card, pairs ? 1 : 0));
            return card;
        }

        /// <summary>A level tile for the card design: stars, the level name and its hint.</summary>
        private VisualElement LevelTile(int level, float w, float h)
        {
            var tile = Fenverel.Core.UI.Kk.Box($"level-{level}");
            tile.style.width = w; tile.style.height = h; tile.style.flexShrink = 0f;
            tile.userData = new Vector2(w, h);
            Face(tile, w, h, 14f, level == _levelIndex);
            var column = Fenverel.Core.UI.Kk.Box("col");
            column.pickingMode = PickingMode.Ignore; column.Fill();
            column.style.alignItems = Align.Center; column.style.justifyContent = Justify.Center;
            // Stars lit follow difficulty: easy 1, normal 2, hard 3.
            column.Add(Stars(level + 1, 14f));
            column.Add(KkUi.Gap(0f, 3f));
            var name = Fenverel.Core.UI.Kk.Text(T(Levels[level]), 15f, KkFont.Schluber, Color.white, TextAnchor.MiddleCenter); name.style.height = 20f;
            column.Add(name);
            var hint = Fenverel.Core.UI.Kk.Text(T(LevelHints[level]), 9.5f, KkFont.Number, KkColors.TextSecondary, TextAnchor.MiddleCenter);
            // The hint gets 5 of padding on each side.
            hint.style.width = w - 10f; hint.style.height = 13f; hint.Fit(7f);
            column.Add(hint);
            tile.Add(column);
            tile.style.opacity = level == _levelIndex ? 1f : 0.8f;
            Fenverel.Core.UI.Kk.Tap(tile, () => PickLevel(level));
            _levelTiles.Add((tile, level));
            return tile;
        }

        /// <summary>The foil ✓ badge on a selected card's top-end corner.</summary>
        private static VisualElement Tick(float size)
        {
            // Corner radius half the size makes a round badge.
            var tick = VipLook.Foil(size / 2f).Stroke(VipLook.FoilDeep, 1f);
            tick.name = "tick";
            tick.pickingMode = PickingMode.Ignore;
            tick.style.position = Position.Absolute;
            tick.style.width = tick.style.height = size;
            tick.style.top = 8f;
            // Pinned 8 in from the top and the trailing edge, which is the right side in
            // left-to-right text and the left side in right-to-left text.
            if (Loc.IsRtl) tick.style.left = 8f; else tick.style.right = 8f;
            tick.style.justifyContent = Justify.Center;
            var mark = Fenverel.Core.UI.Kk.Text("✓", size * 0.62f, KkFont.Schluber, VipLook.Ink, TextAnchor.MiddleCenter);
            mark.style.height = size;
            tick.Add(mark);
            return tick;
        }

        /// <summary>
        /// Can be called repeatedly: a tick is only added when absent and removed when present.
        /// </summary>
        private static void ShowTick(VisualElement tile, bool on, float size = 20f)
        {
            var existing = tile.Q("tick");
            if (on && existing == null)
            {
                var tick = Tick(size);
                tile.Add(tick);
                // A newly added tick pops from a small scale.
                KkMotion.Pop(tick, 0f, 0.3f, 0.3f);
            }
            else if (!on && existing != null)
                existing.RemoveFromHierarchy();
        }

        private static VisualElement Tag(string text)
        {
            // A faint pill with a gold outline for short facts such as round and player counts.
            var tag = Fenverel.Core.UI.Kk.Solid(KkColors.Faint(0.06f), 9f, KkColors.WithAlpha(KkColors.Gold700, 0.7f), 1f);
            tag.style.height = 18f;
            tag.style.paddingLeft = tag.style.paddingRight = 8f;
            tag.style.justifyContent = Justify.Center;
            tag.style.flexShrink = 0f;
            tag.Add(Fenverel.Core.UI.Kk.Text(text, 10f, KkFont.Number, KkColors.Gold300, TextAnchor.MiddleCenter));
            return tag;
        }

        private static VisualElement TableArt(float w, float h, int seats, bool pairs, float seat, bool labelMe, bool animate, float delay = 0f)
        {
            var art = Fenverel.Core.UI.Kk.Box("table-art"); art.pickingMode = PickingMode.Ignore;
            art.style.width = w; art.style.height = h;
            // Uses the felt texture when present; otherwise it draws a rounded felt box with a
            // gold edge.
            var felt = KkUi.Tex("setup_felt");
            VisualElement body = felt != null ? Fenverel.Core.UI.Kk.Image(felt, ScaleMode.StretchToFill) : new KkBox(KkColors.FeltLight, KkColors.FeltDark, h / 2f, 90f, true).Stroke(KkColors.Gold700, 2f);
            body.pickingMode = PickingMode.Ignore;
            Fenverel.Core.UI.Kk.Abs(body, 0f, 0f, w, h);
            art.Add(body);

            // Chairs sit on an ellipse slightly inside the art. For the felt preview (372 by 232)
            // the radii are about 169 and 100.
            var radiusX = w * 0.455f;
            var radiusY = h * 0.43f;
            for (var i = 0; i < seats; i++)
            {
                // The angle starts at pi/2, which in screen coordinates (y down) is bottom centre,
                // so chair 0, the player's own, is nearest the viewer. For four seats chair 1 is
                // at the left, chair 2 at the top and chair 3 at the right.
                var angle = Mathf.PI / 2f + (float)i * Mathf.PI * 2f / seats;
                var cx = w / 2f + Mathf.Cos(angle) * radiusX;
                var cy = h / 2f + Mathf.Sin(angle) * radiusY;
                // In pairs, chairs seats/2 apart share a colour, so teammates face each other.
                // With 6 seats, chairs 0 and 3 are gold, 1 and 4 coral, 2 and 5 the info colour.
                // In solo each chair takes the next solo colour.
                var color = pairs ? TeamColors[(i % (seats / 2)) % TeamColors.Length] : SoloColors[i % SoloColors.Length];
                var chair = Chair(seat, color, i == 0);
                // Offset by half the seat size so the chair is centred on its ellipse point.
                Fenverel.Core.UI.Kk.Abs(chair, cx - (seat / 2f), cy - (seat / 2f), seat, seat);
                art.Add(chair);
                // Chairs pop one after another, 0.06 apart, after the given delay.
                if (animate) KkMotion.Pop(chair, delay + 0.06f * i, 0.3f, 0.34f);
                if (i == 0 && labelMe)
                {
                    var dot = Fenverel.Core.UI.Kk.Solid(KkColors.Gold500, 7f); dot.pickingMode = PickingMode.Ignore;
                    dot.style.position = Position.Absolute; dot.style.height = 14f;
                    // The "you" label is 44 wide centred under chair 0, overlapping its bottom
                    // edge by 6.
                    dot.style.top = cy + (seat / 2f) - 6f; dot.style.left = cx - 22f; dot.style.width = 44f;
                    dot.style.justifyContent = Justify.Center;
                    dot.Add(Fenverel.Core.UI.Kk.Text(T("setupx.you"), 9f, KkFont.Schluber, VipLook.Ink, TextAnchor.MiddleCenter));
                    art.Add(dot);
                }
            }
            return art;
        }

        private static VisualElement Chair(float size, Color ring, bool me)
        {
            // The player's own chair gets a thicker ring, 2.4 against 2.
            var chair = new KkBox(KkColors.Hex(0x3A1A2C), KkColors.Hex(0x14060E), size / 2f, 90f, false).Stroke(ring, me ? 2.4f : 2f);
            chair.pickingMode = PickingMode.Ignore;
            chair.style.alignItems = Align.Center;
            chair.style.justifyContent = Justify.Center;
            // The chair scales around its centre when popped.
            chair.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(50));
            var person = KkUi.Tex("hm_person");
            if (person != null)
            {
                var glyph = Fenverel.Core.UI.Kk.Image(person, ScaleMode.ScaleToFit);
                glyph.style.width = glyph.style.height = size * 0.56f;
                // Other players' figures are tinted slightly transparent; the player's own uses
                // the full ring colour.
                glyph.style.unityBackgroundImageTintColor = me ? ring : KkColors.WithAlpha(ring, 0.85f);
                glyph.pickingMode = PickingMode.Ignore;
                chair.Add(glyph);
            }
            return chair;
        }

        private static VisualElement Chip(float size, Color tint, string text = null, int pips = 0)
        {
            // The "chip" name is what SpinChip and SpinChipIn look for.
            var chip = Fenverel.Core.UI.Kk.Box("chip"); chip.pickingMode = PickingMode.Ignore;
            chip.style.width = chip.style.height = size; chip.style.flexShrink = 0f;
            chip.style.alignItems = Align.Center; chip.style.justifyContent = Justify.Center;
            // A centred origin makes the chip turn in place instead of swinging around a corner.
            chip.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(50));
            var face = KkUi.Tex("setup_chip");
            // Uses the chip texture tinted when present; otherwise it draws a solid circle with a
            // light rim.
            VisualElement shell = face != null ? Fenverel.Core.UI.Kk.Image(face, ScaleMode.StretchToFill) : Fenverel.Core.UI.Kk.Solid(tint, size / 2f, KkColors.WithAlpha(Color.white, 0.7f), 2f);
            if (face != null) shell.style.unityBackgroundImageTintColor = tint;
            shell.pickingMode = PickingMode.Ignore; shell.Fill(); chip.Add(shell);
            if (text != null)
            {
                var label = Fenverel.Core.UI.Kk.Text(text, size * 0.42f, KkFont.Nunito, Color.white, TextAnchor.MiddleCenter);
                // Left-to-right direction keeps multi-digit numbers in order in right-to-left
                // languages.
                label.languageDirection = LanguageDirection.LTR; label.style.height = size; chip.Add(label);
            }
            else if (pips > 0)
            {
                var dots = Fenverel.Core.UI.Kk.Box("pips"); dots.style.flexDirection = FlexDirection.Row; dots.pickingMode = PickingMode.Ignore;
                for (var i = 0; i < pips; i++)
                {
                    var pip = Fenverel.Core.UI.Kk.Solid(Color.white, size * 0.07f);
                    // Each pip is 14 percent of the chip with 2.5 percent on each side, so three
                    // pips span 57 percent of its width.
                    pip.style.width = pip.style.height = size * 0.14f; pip.style.marginLeft = pip.style.marginRight = size * 0.025f;
                    dots.Add(pip);
                }
                chip.Add(dots);
            }
            return chip;
        }

        private static VisualElement Stars(int lit, float size)
        {
            var row = Fenverel.Core.UI.Kk.Box("stars"); row.pickingMode = PickingMode.Ignore;
            row.style.flexDirection = FlexDirection.Row; row.style.justifyContent = Justify.Center; row.style.height = size;
            // Always three stars; those at index lit and above are faded and greyed.
            for (var i = 0; i < 3; i++)
            {
                var star = KkUi.Tex("star");
                VisualElement glyph = star != null ? Fenverel.Core.UI.Kk.Image(star, ScaleMode.ScaleToFit) : Fenverel.Core.UI.Kk.Text("★", size, KkFont.Schluber, KkColors.Gold500, TextAnchor.MiddleCenter);
                glyph.pickingMode = PickingMode.Ignore; glyph.style.width = glyph.style.height = size; glyph.style.marginLeft = glyph.style.marginRight = 1f;
                if (i >= lit) { glyph.style.opacity = 0.22f; glyph.style.unityBackgroundImageTintColor = new Color(0.6f, 0.55f, 0.6f); }
                row.Add(glyph);
            }
            return row;
        }

        /// <summary>The felt design: a live table preview on one side and the option chips beside it.</summary>
        private void BuildFelt(bool pairsOn)
        {
            _designRoot = Fenverel.Core.UI.Kk.Box("setup-felt");
            // The root fills the screen; the children are placed on the 844-wide layout.
            _designRoot.pickingMode = PickingMode.Ignore; _designRoot.Fill();
            Root.Add(_designRoot);

            // A soft warm glow sits behind the felt table.
            var glow = KkUi.Glow(KkColors.WithAlpha(KkColors.Hex(0xFF6A8A), 0.22f));
            KkUi.Place(glow, -14f, 16f, 492f, FeltTableW, 844f);
            _designRoot.Add(glow);

            _tableHost = Fenverel.Core.UI.Kk.Box("table"); _tableHost.pickingMode = PickingMode.Ignore;
            KkUi.Place(_tableHost, FeltTableX, FeltTableY, FeltTableW, FeltTableH, 844f);
            _designRoot.Add(_tableHost);

            // Starts empty; RefreshTable writes it.
            _tableCaption = Fenverel.Core.UI.Kk.Text("", 12f, KkFont.Number, KkColors.TextSecondary, TextAnchor.MiddleCenter);
            KkUi.Place(_tableCaption, FeltTableX, 336f, FeltTableW, 18f, 844f);
            _designRoot.Add(_tableCaption);
            // Called after both the table host and the caption exist, so the preview and caption
            // are filled on first build.
            RefreshTable(false);

            var col = KkUi.Column(Align.FlexEnd);
            col.name = "controls";
            col.pickingMode = PickingMode.Ignore;
            KkUi.Place(col, FeltColX, 66f, FeltColW, 316f, 844f);
            _designRoot.Add(col);

            if (pairsOn)
            {
                col.Add(Heading("pairs.mode_label", FeltColW, help: true));
                col.Add(KkUi.Gap(0f, 6f));
                var group = KkUi.Row(0f, Align.Center);
                group.style.width = FeltColW;
                group.style.justifyContent = Justify.SpaceBetween;
                // Two 174 chips in the 358 column leave a 10 gap.
                var half = 174f;
                group.Add(ModeChip(pairs: true, half, 54f));
                group.Add(ModeChip(pairs: false, half, 54f));
                col.Add(group);
                col.Add(KkUi.Gap(0f, 10f));
            }

            col.Add(Heading("setup.play_level", FeltColW));
            col.Add(KkUi.Gap(0f, 6f));
            var levels = KkUi.Row(0f, Align.Center);
            levels.style.width = FeltColW;
            levels.style.justifyContent = Justify.SpaceBetween;
            var third = 114f;
            // Levels are added hard first, easy last, three 114 chips with 16 spread between them.
            for (var i = 2; i >= 0; i--) levels.Add(LevelChip(i, third, 56f));
            col.Add(levels);
            col.Add(KkUi.Gap(0f, 10f));

            // The seats group is built once and only shown or hidden afterwards, unlike the cards
            // layout.
            _seatsGroup = KkUi.Column(Align.FlexEnd);
            _seatsGroup.name = "seats";
            _seatsGroup.Add(Heading("setup.seats", FeltColW));
            _seatsGroup.Add(KkUi.Gap(0f, 6f));
            var seatRow = KkUi.Row(0f, Align.Center);
            seatRow.style.width = FeltColW;
            seatRow.style.justifyContent = Justify.SpaceBetween;
            var options = PairRules.SeatOptions;
            var seatW = 174f;
            for (var i = options.Length - 1; i >= 0; i--) seatRow.Add(SeatTile(options[i], seatW, 46f, chip: true));
            _seatsGroup.Add(seatRow);
            col.Add(_seatsGroup);
            // Hides the group at build time when solo is selected.
            ShowSeats(false);

            _start = GoldStart(FeltColW, 50f);
            // The button is placed on the root, not inside the controls column, so the column's
            // staggered rise in EnterDesign leaves it out.
            _start.Place(FeltColX, 330f, FeltColW, 50f, 844f);
            _designRoot.Add(_start);
        }

        private VisualElement ModeChip(bool pairs, float w, float h)
        {
            var chip = Fenverel.Core.UI.Kk.Box(pairs ? "mode-pairs" : "mode-solo");
            chip.style.width = w; chip.style.height = h; chip.style.flexShrink = 0f;
            // Stores the size Mark needs to redraw the face.
            chip.userData = new Vector2(w, h);
            Face(chip, w, h, 14f, pairs == _pairs);
            var row = KkUi.Row(0f, Align.Center);
            row.pickingMode = PickingMode.Ignore; row.Fill();
            row.style.paddingLeft = row.style.paddingRight = 12f; row.style.justifyContent = Justify.FlexEnd;
            var text = KkUi.Column(Align.FlexEnd); text.style.justifyContent = Justify.Center;
            var name = Fenverel.Core.UI.Kk.Text(T(pairs ? "pairs.mode_pairs" : "pairs.mode_solo"), 16f, KkFont.Schluber, Color.white, TextAnchor.MiddleRight);
            name.style.height = 21f;
            text.Add(name);
            var sub = Fenverel.Core.UI.Kk.Text(pairs ? T("setupx.players_pairs") : T("setupx.players", FixedSoloSeats), 10f, KkFont.Number, KkColors.TextSecondary, TextAnchor.MiddleRight);
            sub.style.height = 14f;
            sub.style.maxWidth = w - 70f;
            sub.Fit(7f);
            text.Add(sub);
            // Pairs shows two overlapping chips: the second sits at x 14 over the 30-wide first,
            // so the box is 14 + 30 = 44 wide.
            var chips = Fenverel.Core.UI.Kk.Box("chips"); chips.pickingMode = PickingMode.Ignore; chips.style.width = pairs ? 44f : 32f; chips.style.height = 32f;
            var c1 = Chip(30f, KkColors.Gold500); Fenverel.Core.UI.Kk.Abs(c1, 0f, 1f, 30f, 30f);
            chips.Add(c1);
            if (pairs)
            {
                var c2 = Chip(30f, KkColors.Coral); Fenverel.Core.UI.Kk.Abs(c2, 14f, 1f, 30f, 30f);
                chips.Add(c2);
            }
            row.Add(chips);
            row.Add(KkUi.Gap(10f, 0f));
            row.Add(text);
            chip.Add(row);
            chip.style.opacity = _pairs == pairs ? 1f : 0.8f;
            Fenverel.Core.UI.Kk.Tap(chip, () => PickMode(pairs));
            _modeTiles.Add((chip, pairs ? 1 : 0));
            return chip;
        }

        private VisualElement LevelChip(int level, float w, float h)
        {
            var chip = Fenverel.Core.UI.Kk.Box($"level-{level}");
            chip.style.width = w; chip.style.height = h; chip.style.flexShrink = 0f;
            chip.userData = new Vector2(w, h);
            Face(chip, w, h, 14f, level == _levelIndex);
            var row = KkUi.Row(0f, Align.Center);
            row.pickingMode = PickingMode.Ignore; row.Fill(); row.style.justifyContent = Justify.Center;
            // The chip colour and pip count follow the level: one pip for easy, three for hard.
            row.Add(Chip(28f, LevelColors[level], pips: level + 1));
            row.Add(KkUi.Gap(8f, 0f));
            var text = KkUi.Column(Align.FlexEnd);
            var name = Fenverel.Core.UI.Kk.Text(T(Levels[level]), 14f, KkFont.Schluber, Color.white, TextAnchor.MiddleRight); name.style.height = 19f;
            text.Add(name);
            var hint = Fenverel.Core.UI.Kk.Text(T(LevelHints[level]), 9f, KkFont.Number, KkColors.TextSecondary, TextAnchor.MiddleRight); hint.style.height = 13f;
            // The hint keeps 50 of the width free for the chip and gap.
            hint.style.maxWidth = w - 50f; hint.Fit(6f);
            text.Add(hint);
            row.Add(text);
            chip.Add(row);
            chip.style.opacity = level == _levelIndex ? 1f : 0.8f;
            Fenverel.Core.UI.Kk.Tap(chip, () => PickLevel(level));
            _levelTiles.Add((chip, level));
            return chip;
        }

        /// <summary>A seat-count tile: a numbered chip beside the team count, or the number above it.</summary>
        private VisualElement SeatTile(int seats, float w, float h, bool chip)
        {
            var tile = Fenverel.Core.UI.Kk.Box($"seats-{seats}");
            tile.style.width = w; tile.style.height = h; tile.style.flexShrink = 0f;
            tile.userData = new Vector2(w, h);
            // The tile is matched by seat count, the same value PickSeats and Mark use.
            Face(tile, w, h, 14f, seats == _seatCount);
            var column = Fenverel.Core.UI.Kk.Box("col");
            column.pickingMode = PickingMode.Ignore; column.Fill();
            column.style.alignItems = Align.Center; column.style.justifyContent = Justify.Center;
            if (chip)
            {
                KkUi.FigmaRow(column);
                // A four-seat tile gets a gold chip and the two-teams text; any other count gets
                // coral and the three-teams text.
                column.Add(Chip(30f, seats == FixedSoloSeats ? KkColors.Gold500 : KkColors.Coral, seats.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                column.Add(KkUi.Gap(8f, 0f));
                var text = Fenverel.Core.UI.Kk.Text(T(seats == FixedSoloSeats ? "setupx.teams_2" : "setupx.teams_3"), 12f, KkFont.Schluber,
                    Color.white, TextAnchor.MiddleRight); text.style.height = 18f;
                column.Add(text);
            }
            else
            {
                // Invariant formatting and left-to-right direction keep the number in plain digits
                // in any locale.
                var number = Fenverel.Core.UI.Kk.Text(seats.ToString(System.Globalization.CultureInfo.InvariantCulture), 24f, KkFont.Nunito,
                    KkColors.Gold300, TextAnchor.MiddleCenter); number.languageDirection = LanguageDirection.LTR; number.style.height = 28f;
                column.Add(number);
                var text = Fenverel.Core.UI.Kk.Text(T(seats == FixedSoloSeats ? "setupx.teams_2" : "setupx.teams_3"), 10f, KkFont.Number,
                    KkColors.TextSecondary, TextAnchor.MiddleCenter); text.style.height = 14f;
                column.Add(text);
            }
            tile.Add(column);
            tile.style.opacity = seats == _seatCount ? 1f : 0.8f;
            // Tapping routes through PickSeats, which ignores the count already chosen.
            Fenverel.Core.UI.Kk.Tap(tile, () => PickSeats(seats));
            _seatTiles.Add((tile, seats));
            return tile;
        }

        /// <summary>Redraws the felt design's table preview, card fan, rounds chip and caption.</summary>
        private void RefreshTable(bool animate)
        {
            // Only the felt layout has a table host; elsewhere this call does nothing.
            if (_tableHost == null) return;
            // Running tweens on the old preview are stopped before it is cleared.
            foreach (var child in _tableHost.Children()) KkMotion.StopTree(child);
            _tableHost.Clear();

            // Solo always previews four chairs; pairs previews the chosen count.
            var seats = _pairs ? _seatCount : FixedSoloSeats;
            _tableHost.Add(TableArt(FeltTableW, FeltTableH, seats, _pairs, 44f, labelMe: true, animate));

            var cards = Fenverel.Core.UI.Kk.Box("cards");
            cards.pickingMode = PickingMode.Ignore;
            Fenverel.Core.UI.Kk.Abs(cards, 106f, 62f, 160f, 100f);
            // Card sprites load on demand when the app's assets are available; if they still
            // aren't loaded, the fan box stays empty.
            if (!CardSprites.Loaded && FenverelApp.Instance != null && FenverelApp.Instance.Assets != null)
                CardSprites.Load(FenverelApp.Instance.Assets);
            if (CardSprites.Loaded)
            {
                int[] faces = [37, 0, 25];
                for (var i = 0; i < 3; i++)
                {
                    var card = Fenverel.Core.UI.Kk.Image(CardSprites.Face(faces[i]), ScaleMode.ScaleToFit);
                    card.pickingMode = PickingMode.Ignore;
                    // Three cards at i = 0, 1, 2 land at x 25, 55, 85. The outer two sit 6 lower
                    // and are turned -14 and +14 degrees around their bottom centre, forming a
                    // fan.
                    Fenverel.Core.UI.Kk.Abs(card, 55f + (i - 1) * 30f, 12f + Mathf.Abs(i - 1) * 6f, 50f, 70f);
                    card.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(100));
                    KkUi.Rotate(card, (i - 1) * 14f);
                    cards.Add(card);
                }
            }
            _tableHost.Add(cards);
            // The new fan replaces the old reference so StartAmbient and later floats act on a
            // live element.
            _fan = cards;
            // Once ambient motion is running, each rebuild restarts the float; before that,
            // StartAmbient starts it.
            if (_ambientOn && !KkMotion.Reduced) LoopAfter(0.35f, () => ShellArt.Float(cards, 0f, 3f, 0.8f, 3.6f));

            var x = Fenverel.Core.UI.Kk.Dx(256f, 38f, FeltTableW);
            var rounds = Chip(38f, KkColors.Hex(0x8A2E5C), FixedRounds.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Fenverel.Core.UI.Kk.Abs(rounds, x, 90f, 38f, 38f);
            _tableHost.Add(rounds);
            var roundsLabel = Fenverel.Core.UI.Kk.Text(T("setupx.rounds", FixedRounds), 10f, KkFont.Schluber, KkColors.Gold300, TextAnchor.MiddleCenter);
            // An 80-wide label at x - 21 has its centre at x + 19, the centre of the 38-wide chip.
            Fenverel.Core.UI.Kk.Abs(roundsLabel, x - 21f, 130f, 80f, 14f);
            _tableHost.Add(roundsLabel);
            if (animate) KkMotion.Pop(rounds, 0.25f, 0.4f, 0.34f);

            if (_tableCaption != null)
            {
                var mode = T(_pairs ? "pairs.mode_pairs" : "pairs.mode_solo");
                var players = _pairs ? T(_seatCount == 6 ? "setupx.teams_3" : "setupx.teams_2") : T("setupx.players", FixedSoloSeats);
                // The caption reads mode, players and level, separated by middle dots.
                _tableCaption.text = mode + " · " + players + " · " + T(Levels[_levelIndex]);
            }
            if (animate) KkMotion.Pop(cards, 0.1f, 0.85f, 0.3f);
        }

        /// <summary>Gold section heading with a foil bar, optionally led by the pairs help button.</summary>
        private VisualElement Heading(string key, float width, bool help = false)
        {
            var row = KkUi.Row(0f, Align.Center);
            row.style.width = width;
            row.style.height = 22f;
            // Items pack to the end: the optional help button, the label, then a small foil bar.
            row.style.justifyContent = Justify.FlexEnd;
            if (help)
            {
                var info = PairsHelp.Button(Root);
                info.style.width = info.style.height = 22f;
                row.Add(info);
                row.Add(KkUi.Gap(8f, 0f));
            }
            var label = Fenverel.Core.UI.Kk.Text(T(key), 13.5f, KkFont.Schluber, KkColors.Gold300, TextAnchor.MiddleRight);
            label.style.height = 22f;
            row.Add(label);
            row.Add(KkUi.Gap(6f, 0f));
            var tick = new KkBox(VipLook.FoilTop, VipLook.FoilLow, 2f, 90f, false);
            tick.style.width = 4f; tick.style.height = 15f;
            row.Add(tick);
            return row;
        }

        /// <summary>The selected tile gets a maroon face with a gold stroke and a glowing halo; the others are plain.</summary>
        private static void Face(VisualElement tile, float w, float h, float radius, bool on)
        {
            // The old face and halo are removed first, so repeated calls never stack layers.
            tile.Q("face")?.RemoveFromHierarchy();
            if (tile.Q("halo") is { } oldHalo)
            {
                // The halo's glow tween is stopped before removal so it does not keep running on a
                // detached element.
                Tween.StopAll(oldHalo);
                oldHalo.RemoveFromHierarchy();
            }

            KkBox face;
            if (on)
            {
                // The halo matches the tile size and radius, and it pulses unless motion is
                // reduced.
                var halo = Fenverel.Core.UI.Kk.Shadow(0f, 0f, w, h, 10f, 0f, 1f, radius);
                halo.name = "halo";
                halo.style.unityBackgroundImageTintColor = KkColors.WithAlpha(KkColors.Hex(0xFFB940), 0.5f);
                tile.Insert(0, halo);
                if (!KkMotion.Reduced) KkMotion.Glow(halo, 0.55f, 1f, 0.02f, 2.4f);
            }
            face = on
                ? new KkBox(Maroon, MaroonDeep, radius, 120f, false).Stroke(Gold, 2f).Highlight(KkColors.WithAlpha(VipLook.FoilTop, 0.3f))
                : new KkBox(KkColors.Hex(0x2E1424), KkColors.Hex(0x1A0912), radius, 120f, false).Stroke(KkColors.Faint(0.16f), 1f).Highlight(KkColors.WithAlpha(Color.white, 0.06f));
            face.name = "face";
            face.pickingMode = PickingMode.Ignore;
            face.Fill();
            // When selected, the halo takes index 0 and the face index 1, just above it; an
            // unselected face goes to index 0. Either way the face stays behind the tile's
            // content.
            tile.Insert(on ? 1 : 0, face);
        }
    }
}
