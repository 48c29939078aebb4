/*
 * Builds the table scene from sprites, owns one CardView per card id, and keeps those views in
 * step with the game state. The controller's Moved event drives Apply. Apply runs the state
 * through HiddenCards, lays out target poses with TableLayout, then picks each card's animation by
 * comparing its zone now with the zone recorded after the previous Apply; the deal and the
 * round-ending somersault take their own paths. Update advances the views each frame and times the
 * long press. Pointer calls arrive already in table coordinates and become taps, long-press
 * pickups and drags; a drag opens a gap in the hand before the controller is asked to move,
 * discard or meld cards.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Domain;
using UnityEngine;
using Fenverel.Core.UI;
using Cue = Fenverel.Core.Audio.Cue;

namespace Fenverel.Table
{
    /// <summary>Layout + animation over the game. Owns every CardView.</summary>
    public sealed class TableBoard : System.IDisposable
    {
        private readonly TableController _c;
        private readonly GameObject _root;
        private readonly Transform _cards;
        /// <summary>
        /// Indexed by card id. The length is the config's card count, and every id from 0 to
        /// count-1 keeps its view for the board's whole lifetime.
        /// </summary>
        private readonly CardView[] _views;
        /// <summary>
        /// Each card's zone at the end of the last Apply. Transitions compares it with the new zone
        /// to choose an animation, so it is rewritten after every Apply, animated or not.
        /// </summary>
        private readonly CardZone[] _prevZone;
        private readonly TableLayout _layout;
        private readonly HiddenCards _hidden;
        /// <summary>
        /// The local seat: 0 when playing, -1 when spectating, so a spectator has no hand that the
        /// deal treats as its own.
        /// </summary>
        private readonly int _me;
        private readonly SpriteRenderer _gap;
        private readonly SpriteRenderer _discardShadow;
        private readonly SpriteRenderer _stockShadow;
        public readonly TableFx Fx;
        /// <summary>
        /// True until the first Apply, which snaps every card straight to its pose instead of
        /// animating it.
        /// </summary>
        private bool _first = true;
        /// <summary>
        /// The deal and reject counters already acted on. The controller's nonces differ from these
        /// only once for each new deal or rejection.
        /// </summary>
        private int _dealNonce, _rejectNonce;
        private readonly Material _spriteMaterial;
        private const int TrayOrder = 600;
        /// <summary>
        /// Seconds a hand card must be held, without dragging, before LongPress fires.
        /// </summary>
        private const float LongPressSeconds = 0.38f;
        /// <summary>
        /// The longest gap, in seconds of _time, between two taps on the same card that still
        /// counts as a double tap.
        /// </summary>
        private const float TapTime = 0.35f;
        private const float BreatheHalf = 15f;
        private static readonly Color TrayColor = new Color(0.05f, 0.01f, 0.03f, 0.66f);
        private static readonly Color MyTrayColor = new Color(0.3f, 0.2f, 0.04f, 0.78f);
        private readonly Transform _trayRoot;
        private readonly List<SpriteRenderer> _trays = new List<SpriteRenderer>();
        /// <summary>
        /// Card id of the round-ending throw, set only while OnMoved runs and -1 otherwise;
        /// Transitions reads it to choose the somersault.
        /// </summary>
        private int _finishCard = -1;
        /// <summary>
        /// Seconds summed from Update since the board was built; it drives the pulses, the stock
        /// bob and the double-tap window.
        /// </summary>
        private float _time;
        /// <summary>
        /// The card hit at PointerDown, or null; every later pointer call acts on this card.
        /// </summary>
        private CardView _press;
        private Vector2 _pressAt;
        private float _pressFor;
        /// <summary>
        /// _pressing arms the long-press timer, _longFired makes the release skip the tap, and
        /// _dragging marks that the pointer has moved past the 6-unit threshold.
        /// </summary>
        private bool _pressing;
        private bool _longFired;
        private bool _dragging;
        private Vector2 _grabOffset;
        /// <summary>
        /// The drag in progress, kept across DragMove calls so that its gap and row persist;
        /// DragDrop clears it.
        /// </summary>
        private HandDrag _drag;
        private int _tapCard = -1;
        /// <summary>
        /// Starts at -10 so that the first tap can never pair with an earlier one.
        /// </summary>
        private float _tapAt = -10f;
        /// <summary>
        /// Card ids lifted by a long press; their views stay PickedUp until DropPicked runs.
        /// </summary>
        private readonly List<int> _picked = new List<int>();

        /// <summary>
        /// Grab is the card under the pointer and Ids lists every card moving with it. Row is the
        /// target row. Gap is the slot index where the run will land, or -1 while above the throw
        /// line.
        /// </summary>
        private sealed class HandDrag
        {
            public int Grab;
            public List<int> Ids;
            public int Row;
            public int Gap = -1;
        }

        public TableBoard(TableController controller, Sprite table)
        {
            _c = controller;
            _me = controller.Spectator ? -1 : 0;
            _hidden = new HiddenCards(_me);
            _root = new GameObject("Table");
            // A throwaway SpriteRenderer supplies the default sprite material. It is copied into a
            // named material that the backdrop and TableFx share, and the renderer is then
            // destroyed.
            var probe = _root.AddComponent<SpriteRenderer>();
            var spriteMat = new Material(probe.sharedMaterial);
            spriteMat.name = "kk-sprite";
            _spriteMaterial = spriteMat;
            UnityEngine.Object.Destroy(probe);
            Background(table);
            var cardsGo = new GameObject("cards");
            _cards = cardsGo.transform;
            _cards.SetParent(_root.transform, false);
            _discardShadow = Sprite("discard-shadow", CardSprites.Shadow, 150, new Color(0, 0, 0, 0.35f));
            _discardShadow.transform.localPosition = new Vector3(468f, -(Stage.Warp(164f) + 6f), 0);
            _discardShadow.transform.localScale = new Vector3(0.625f, 0.625f, 1);
            _stockShadow = Sprite("stock-shadow", CardSprites.Shadow, 5, new Color(0, 0, 0, 0.3f));
            _stockShadow.transform.localPosition = new Vector3(398f, -(Stage.Warp(170f) + 6f), 0);
            _stockShadow.transform.localScale = new Vector3(0.78125f, 0.625f, 1);
            _trayRoot = new GameObject("meld-trays").transform;
            _trayRoot.SetParent(_root.transform, false);
            _gap = Sprite("gap", CardSprites.Slot, 40, new Color(0.914f, 0.745f, 0.431f));
            _gap.drawMode = SpriteDrawMode.Sliced;
            _gap.enabled = false;
            // Views, zone memory and layout are all sized by the card count, so a card id indexes
            // each of them directly.
            int count = controller.Game.Config.CardCount;
            _views = new CardView[count];
            _prevZone = new CardZone[count];
            _layout = new TableLayout(count);
            for (int id = 0; id < count; id++)
                _views[id] = new CardView(id, _cards);
            Fx = new TableFx(_root.transform, _spriteMaterial);
            // Dispose must run to unsubscribe; until it does, the controller keeps calling OnMoved
            // on this board.
            _c.Moved += OnMoved;
            if (TableLayout.DevShowZones)
                ShowZones(controller.Game.Config.SeatCount, controller.HandStyle);
        }

        /// <summary>Dev: draw the layout's meld zones, one colour per seat.</summary>
        private void ShowZones(int seats, HandStyle style)
        {
            // Each zone's rect is centred with y negated, because table space grows downward while
            // the scene's y grows upward; colours repeat every six seats.
            var zones = TableLayout.Zones(seats, style);
            for (int s = 0; s < zones.Length; s++)
            {
                var c = GroupPalette.Colors[s % 6];
                foreach (var z in zones[s])
                {
                    var r = Sprite("dev-zone", CardSprites.Tray, 590, new Color(c.r, c.g, c.b, 0.28f));
                    r.drawMode = SpriteDrawMode.Sliced;
                    r.transform.localPosition = new Vector3(z.X + z.W / 2f, -(z.Y + z.H / 2f), 0);
                    r.size = new Vector2(z.W, z.H);
                }
            }
        }

        /// <summary>
        /// Creates a named child of the root with one SpriteRenderer. Its sortingOrder decides how
        /// it stacks against the shade (-90), the trays (600) and the other table sprites.
        /// </summary>
        private SpriteRenderer Sprite(string name, Sprite sprite, int order, Color color)
        {
            var g = new GameObject(name);
            g.transform.SetParent(_root.transform, false);
            var r = g.AddComponent<SpriteRenderer>();
            r.sprite = sprite;
            r.sortingOrder = order;
            r.color = color;
            return r;
        }

        private void Background(Sprite table)
        {
            // With no table sprite, no backdrop, surround or shade is built.
            if (table == null) return;
            var tex = table.texture;
            // Pixels per unit of width/844 make the sprite 844 units wide at scale 1, which is why
            // it is centred at (422, -195), half of 844 by 390.
            var baked = UnityEngine.Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), tex.width / 844f);
            // A dimmed copy at 2.6 times the size fills the area beyond the main backdrop.
            var surround = Sprite("surround", baked, -200, new Color(0.300f, 0.260f, 0.280f, 1));
            surround.transform.localPosition = new Vector3(422, -195, 0);
            surround.transform.localScale = new Vector3(2.6f, 2.6f, 1);
            var majlis = Sprite("majlis", baked, -100, Color.white);
            majlis.transform.localPosition = new Vector3(422, -195, 0);
            // The backdrop grows enough to cover the 390-unit height plus the slack on both sides.
            // For example, a slack of 20 gives 430/390, about 1.103, unless Stage.Cover is larger.
            float cover = Mathf.Max(Stage.Cover, (390f + 2 * Stage.Slack) / 390f);
            majlis.transform.localScale = new Vector3(cover, cover, 1);
            // gradient is a rim vignette: dark at the top, clear from 18% to 72%, darkening again to the bottom edge
            var g = CardSprites.Gradient(new[]
            {
                new Color(0.051f, 0.031f, 0.020f, 0.45f), new Color(0.051f, 0.031f, 0.020f, 0),
                new Color(0.051f, 0.031f, 0.020f, 0), new Color(0.051f, 0.031f, 0.020f, 0.55f)
            }, new[] { 0f, 0.18f, 0.72f, 1f }, 64);
            // The shade uses one texel column of the gradient at one pixel per unit, and the scale
            // below stretches it to 844*cover wide and 390*cover tall.
            var shade = Sprite("shade", UnityEngine.Sprite.Create(
                g, new Rect(0, 0, 1, g.height), new Vector2(0.5f, 0.5f), 1), -90, Color.white);
            shade.transform.localPosition = new Vector3(422, -195, 0);
            shade.transform.localScale = new Vector3(844 * cover, 390 * cover / g.height, 1);
        }

        public void Dispose()
        {
            // Unsubscribes before teardown so that no Moved arrives halfway through, stops the
            // effects, then destroys everything parented under the root.
            _c.Moved -= OnMoved;
            Fx.Stop();
            if (_root != null) UnityEngine.Object.Destroy(_root);
        }

        public void SetActive(bool on)
        {
            if (_root != null) _root.SetActive(on);
        }

        /// <summary>
        /// Gives one pooled renderer to each tray rect from the layout. The pool grows by one
        /// whenever the index reaches its end, and leftover renderers are disabled rather than
        /// destroyed, so they are reused by later layouts.
        /// </summary>
        private void PlaceTrays()
        {
            var zones = _layout.Trays;
            for (int i = 0; i < zones.Count; i++)
            {
                if (i == _trays.Count)
                {
                    var go = new GameObject("tray");
                    go.transform.SetParent(_trayRoot, false);
                    var r = go.AddComponent<SpriteRenderer>();
                    r.sprite = CardSprites.Tray;
                    r.drawMode = SpriteDrawMode.Sliced;
                    r.sortingOrder = TrayOrder;
                    r.color = TrayColor;
                    _trays.Add(r);
                }
                var tray = _trays[i];
                var z = zones[i];
                tray.enabled = true;
                // TrayMine may be shorter than Trays; a tray with no entry counts as not mine.
                bool mine = i < _layout.TrayMine.Count && _layout.TrayMine[i];
                tray.color = mine ? MyTrayColor : TrayColor;
                // Centre of the rect, with y negated and passed through Stage.Warp, as the other
                // table positions are.
                tray.transform.localPosition = new Vector3(z.x + z.width / 2, -Stage.Warp(z.y + z.height / 2), 0);
                tray.size = new Vector2(z.width, z.height);
            }
            for (int i = zones.Count; i < _trays.Count; i++)
                _trays[i].enabled = false;
        }

        public CardView View(int id) { return _views[id]; }

        private void OnMoved(FenverelState before, FenverelState next)
        {
            // FinishThrow.Card is told whether the previous state was going out; a result below 0
            // or past the last id means there is no finishing card.
            _finishCard = FinishThrow.Card(next, before != null && before.Phase == TurnPhase.Declare);
            Apply(next, true);
            // Transitions only somersaults a card that changed zone. A finishing card already
            // lying on the discard before this move is caught here and flipped where it lies.
            if (_finishCard >= 0 && _finishCard < _views.Length && !_views[_finishCard].Somersaulting)
            {
                // the finishing card got no somersault on the way in: it gets one where it lies
                var v = _views[_finishCard];
                if (v.Zone == CardZone.Discard)
                {
                    v.Somersault(v.X, v.Y, v.Angle, v.Scale, FinishThrow.Seconds, KkMotion.Reduced);
                    v.Landed = Slam;
                    _somView = v;
                }
            }
            // Reset so that a later Refresh never treats this card as the finish again.
            _finishCard = -1;
        }

        /// <summary>The card mid-throw for a finish, or null.</summary>
        public CardView Somersaulting { get { return _somView != null && _somView.Somersaulting ? _somView : null; } }
        private CardView _somView;

        /// <summary>
        /// Landing callback for the finish: two sparkle bursts at the card, a screen flash and the
        /// finishing sound.
        /// </summary>
        private void Slam(CardView v)
        {
            Fx.Sparkle(v.X, v.Y, 22, 120);
            Fx.Sparkle(v.X, v.Y, 8, 50);
            Fx.Flash(0.14f, 0.45f);
            Feedback.Play(Cue.FinishSlam);
        }

        /// <summary>Fold the current state in without animating. For first paint and after anything off-script.</summary>
        public void Refresh()
        {
            Apply(_c.Game, false);
        }

        /// <summary>
        /// Animated and silent updates share one path: hide cards, lay out, retarget every view,
        /// then snap, animate or deal.
        /// </summary>
        private void Apply(FenverelState raw, bool move)
        {
            // HiddenCards is told it is a move only after the first paint, so the opening state
            // never counts as one.
            FenverelState g = _hidden.Update(raw, move && !_first);
            bool aids = _c.PlayAids;
            // The replay cue is on only for the player in seat 0, in the drawing phase, with
            // autoplay off, and only when the rules allow taking the discard.
            bool canReplay = !_c.Spectator && g.CurrentSeat == 0 && g.Phase == TurnPhase.Draw && !_c.AutoPlay
                && FenverelRules.Instance.CanTakeDiscard(g, 0);
            // The addable hints are passed only while play aids are on; otherwise null goes in.
            _layout.Update(g, _c.Selected, _c.HandRows, _c.HandStyle, _c.GroupColors,
                aids ? _c.Addable.Keys : null, canReplay, _me);

            // the deal plan: if that's what just arrived it animates out, from the stock
            bool dealing = _c.Dealing && _c.DealNonce != _dealNonce;

            // SetTarget overwrites every target, including the ones DragMove set, so an active
            // drag is replayed further down.
            for (int id = 0; id < _views.Length; id++) _views[id].SetTarget(_layout.Poses[id]);
            PlaceTrays();
            if (_first)
            {
                _first = false;
                for (int id = 0; id < _views.Length; id++) _views[id].Snap();
            }
            else if (move)
                Transitions(g);
            if (dealing)
                Deal(g);
            // Reopens the hand gap around the card still being dragged, at its current position.
            if (_dragging && _press != null) DragMove(_press, _press.X, _press.Y);
            // Recorded after Deal, so each deal nonce animates exactly once.
            if (dealing) _dealNonce = _c.DealNonce;
            // Selected cards shake once for each new reject nonce; later Applies with the same
            // nonce leave them still.
            if (_c.Rejected && _c.RejectNonce != _rejectNonce)
                foreach (var v in _views) if (v.Selected) v.Shake();
            _rejectNonce = _c.RejectNonce;
            // A long-press pickup that no longer matches any liftable set is dropped, unless a
            // drag is still carrying it.
            if (_picked.Count > 0 && _drag == null && !GroupStands()) DropPicked();
            for (int id = 0; id < _views.Length; id++) _prevZone[id] = _views[id].Zone;
        }

        /// <summary>
        /// Chooses each card's flight from its old and new zone. A card whose zone is unchanged is
        /// left to ease toward its new target, except for the opponent snap-back below.
        /// </summary>
        private void Transitions(FenverelState g)
        {
            // When the controller animates the deal, a deal event hands the whole move to Deal and
            // nothing here runs. The zone memory is still rewritten afterwards.
            if (_c.AnimatesDeal)
                foreach (var ev in g.Events)
                    if (ev is DealtEvent) return;
            int seats = g.Config.SeatCount;
            bool dealing = false;
            foreach (var ev in g.Events) if (ev is DealtEvent) dealing = true;
            int melded = 0, opened = 0, staged = 0;
            for (int id = 0; id < _views.Length; id++)
            {
                var v = _views[id];
                CardZone was = _prevZone[id], now = v.Zone;
                if (was == now)
                {
                    // an opponent card that drifted off its spot snaps back
                    if (now == CardZone.Opponent && !v.Flying && (Mathf.Abs(v.X - v.Tx) > 1f || Mathf.Abs(v.Y - v.Ty) > 1f))
                        v.Snap();
                    continue;
                }
                CardPose pose = _layout.Poses[id];
                switch (now)
                {
                    case CardZone.Hand:
                        // newly dealt: from the stock
                        if (was == CardZone.Stock || was == CardZone.Opponent)
                            v.Fly(408f, 170f, 0, 0.625f, false, 0.46f,
                                0f, 70, -0.25f);
                        else if (was == CardZone.Discard)
                            v.Fly(v.X, v.Y, v.Angle, v.Scale, true, 0.50f, 0, 50, 0.2f);
                        break;
                    case CardZone.Opponent:
                        if (was == CardZone.Stock && (_hidden.Explained(id) || dealing))
                        {
                            v.Fly(408f, 170f, 0, 0.625f, false, 0.5f, 0f,
                                30, 0f, false, true);
                            if (!ShownBack(g, id))
                                // their player's card: from the stock, then under the nameplate
                                v.TScale = 0.4375f;
                        }
                        else if (was == CardZone.Discard && _hidden.Explained(id) || was == CardZone.Discard && TakenBy(g, id))
                        {
                            v.Fly(v.X, v.Y, v.Angle, v.Scale, true, 0.9f, 0f, 30, 0f, true, true, 0.25f);
                            v.TScale = 0.8f;
                        }
                        else
                            v.Snap();
                        break;
                    case CardZone.Discard:
                        // The finish may arrive here from the hand or, with a spawn pose, straight
                        // from the stock.
                        if (id == _finishCard)
                        {
                            // the card that ended the round somersaults onto the pile
                            v.Somersault(v.X, v.Y, v.Angle, v.Scale, FinishThrow.Seconds, KkMotion.Reduced);
                            // The second Somersault call restarts the flip from the spawn point at
                            // scale 0.5, replacing the flip started from where the card stood.
                            if (pose.HasSpawn && was != CardZone.Hand)
                                // drawn: in from the stock and round, then the flip
                                v.Somersault(pose.SpawnFrom.x, pose.SpawnFrom.y, 0, 0.5f,
                                    FinishThrow.Seconds, KkMotion.Reduced);
                            v.Landed = Slam;
                            _somView = v;
                            break;
                        }
                        // a throw spins onto the pile. Straight off the stock it starts there, face down.
                        float tx = v.X, ty = v.Y, a0 = v.Angle, s0 = v.Scale;
                        bool show = v.ShownFace && v.Visible;
                        if (pose.HasSpawn && was != CardZone.Hand)
                        {
                            tx = pose.SpawnFrom.x; ty = pose.SpawnFrom.y; a0 = 0; s0 = 0.5f;
                            show = false;
                        }
                        // Even ids spin one way and odd ids the other, by 0.9 pi radians.
                        float spin = (id % 2 == 0 ? 1 : -1) * Mathf.PI * 0.9f;
                        v.Fly(tx, ty, a0, s0, show, 0.40f, 0f, 36, spin);
                        v.Landed = Thud;
                        break;
                    case CardZone.Meld:
                        float fx = v.X, fy = v.Y, fa = v.Angle, fs = v.Scale;
                        // Only cards coming from my hand fly face up; all others start face down.
                        bool face = was == CardZone.Hand;
                        if (was == CardZone.Opponent || was == CardZone.Stock)
                        { // off a player's tray: the card slides from under their nameplate, not from the discard top
                            // The seat comes from this move's ExtendedEvent for the card, then
                            // from the meld's owner, then 0.
                            var from = TableLayout.SeatAnchor(LaidBy(g, id), seats);
                            fx = from.x; fy = from.y; fa = 0; fs = 0.4375f;
                        }
                        // melded counts the meld arrivals in this pass, so each one starts 0.055
                        // later than the one before: the third starts at 0.11.
                        v.Fly(fx, fy, fa, fs, face, 0.42f, 0.055f * melded++, 46, 0.15f);
                        v.Landed = Settle;
                        break;
                    case CardZone.Stock:
                        // Cards going from the discard back to the stock leave 0.012 apart, face
                        // up, and hide on arrival when their pose isn't visible.
                        if (was == CardZone.Discard)
                            v.Fly(v.X, v.Y, v.Angle, v.Scale, true, 0.42f, 0.012f * staged++, 26, 0.5f,
                                false, !pose.Visible);
                        else if (was == CardZone.Opponent && !dealing)
                            // the deal reshuffles and the row changes under everyone; this isn't anyone throwing away
                            v.Snap();
                        else
                            v.Fly(v.X, v.Y, v.Angle, v.Scale, v.ShownFace, 0.35f, 0.004f * opened++, 20, 0f, false, !pose.Visible);
                        break;
                }
            }
        }

        /// <summary>Whether a spectator is shown this card's face: it sits in seat 0's hand.</summary>
        private bool ShownBack(FenverelState g, int card)
        {
            // True only for a spectator whose seat-0 hand holds the card.
            if (!_c.Spectator || g.Hands.Count == 0) return false;
            foreach (int c in g.Hands[0]) if (c == card) return true;
            return false;
        }

        /// <summary>The seat that laid the card: from the extend event that put it down, else the meld's owner.</summary>
        private static int LaidBy(FenverelState g, int card)
        {
            // The first matching ExtendedEvent among this move's events wins.
            foreach (var ev in g.Events)
                if (ev is ExtendedEvent e && e.Card == card) return e.Seat;
            return SeatOf(g, card);
        }

        private static bool TakenBy(FenverelState g, int card)
        {
            foreach (var ev in g.Events)
                if (ev is TookDiscardEvent t && t.Card == card) return true;
            return false;
        }

        /// <summary>The owner of the meld holding the card, or 0.</summary>
        private static int SeatOf(FenverelState g, int card)
        {
            // Scans every meld in order. A card in no meld also gives 0, the same value as seat
            // 0's own melds.
            foreach (var m in g.Melds)
                for (int i = 0; i < m.Cards.Count; i++)
                    if (m.Cards[i] == card) return m.Owner;
            return 0;
        }

        private void Thud(CardView v) { Fx.Sparkle(v.X, v.Y, 3, 40); }

        private void Settle(CardView v) { Fx.Sparkle(v.X, v.Y, 6, 60); }

        /// <summary>
        /// Each seat's hand flies out of the stock in dealing order, round by round, starting with
        /// the seat after the dealer.
        /// </summary>
        private void Deal(FenverelState g)
        {
            int seats = g.Config.SeatCount;
            const float stagger = 0.045f;
            // cards newly back in the stock that still show fly there first
            int c0 = 0;
            // Cards that just returned to the stock and still show fly there first, 0.003 apart,
            // before the new hands leave.
            foreach (var v in _views)
                if (v.Zone == CardZone.Stock && _prevZone[v.Id] != CardZone.Stock && v.Visible && !v.Flying)
                    v.Fly(v.X, v.Y, v.Angle, v.Scale, v.ShownFace, 0.30f, 0.003f * c0++, 16f, 0f, false, !v.TargetVisible);
            for (int r = 0; r < seats; r++)
            {
                // The seat's position in the dealing order, counted from the seat after the
                // dealer. With 4 seats and dealer 1, seat 2 is 0, seat 3 is 1, seat 0 is 2 and
                // seat 1 is 3.
                int seatOfRound = ((r - (g.Dealer + 1)) % seats + seats) % seats;
                var ids = new List<int>(g.Hands[r]);
                // My cards leave in order of their target x, so the hand fills from left to right.
                if (r == _me) ids.Sort((a, b) => _views[a].Tx.CompareTo(_views[b].Tx));
                for (int idx = 0; idx < ids.Count; idx++)
                {
                    var v = _views[ids[idx]];
                    // Round idx deals one card to every seat before the next round begins. With 4
                    // seats, idx 1 and order 2 give (4+2)*0.045+0.12 = 0.39.
                    float at = (idx * seats + seatOfRound) * stagger + 0.12f;
                    // Cards beyond HandSize leave half a step after the last regular card. With a
                    // HandSize of 7 and 4 seats, that is 28.5*0.045+0.12, about 1.40.
                    if (idx >= g.Config.HandSize) at = (g.Config.HandSize * seats + 0.5f) * stagger + 0.12f;
                    bool mine = r == _me;
                    // every card leaves the stock in dealing order; mine take a little longer and rise higher
                    v.Fly(408f, 170f, 0, 0.625f, false,
                        mine ? 0.42f : 0.36f, at, mine ? 54f : 22f, mine ? -0.20f : (r * 0.7f % 1f) - 0.5f, false, !mine);
                    // Other seats' cards end at the small nameplate scale, unless a spectator is
                    // shown them.
                    if (!mine && !ShownBack(g, v.Id)) v.TScale = 0.4375f;
                }
            }
        }

        public void Update(float dt)
        {
            _time += dt;
            for (int id = 0; id < _views.Length; id++)
            {
                var v = _views[id];
                // A hidden card that isn't flying, isn't held and isn't headed somewhere visible
                // gets no update.
                if (v.Visible || v.Flying || v.Dragging) v.Update(dt);
                else if (v.TargetVisible) v.Update(dt);
            }
            // the discard shadow pulses softly, and only while there is a discard
            var g = _c.Game;
            bool hasDiscard = g.Discard.Count > 0;
            _discardShadow.enabled = hasDiscard;
            if (hasDiscard)
            {
                // pulse runs from 0 to 1, giving an alpha of 0.22 to 0.38 and a scale of 0.625 to
                // 0.65.
                float pulse = 0.5f + 0.5f * Mathf.Sin(_time * 2.2f);
                _discardShadow.color = new Color(0, 0, 0, 0.22f + pulse * 0.16f);
                float s = 0.625f * (1f + pulse * 0.04f);
                _discardShadow.transform.localScale = new Vector3(s, s, 1);
            }
            _stockShadow.enabled = g.Stock.Count > 0;
            // The bob runs only on my own draw turn, with autoplay off and the controller not
            // frozen.
            if (g.Stock.Count > 0 && !_c.Spectator && g.CurrentSeat == 0 && g.Phase == TurnPhase.Draw && !_c.AutoPlay && !_c.Frozen)
            {
                // bobs the stock's top card, so you can see where the next one comes off
                var stock = _hidden.Display?.Stock.Count == g.Stock.Count ? _hidden.Display.Stock : g.Stock;
                var top = _views[stock[stock.Count - 1]];
                // Ty swings between 164 and 170. A card that is flying or held keeps its target.
                if (!top.Flying && !top.Dragging) top.Ty = 167f - 3f * Mathf.Sin(_time * 3.4f);
            }
            UpdatePress(dt);
        }

        /// <summary>The topmost card under (x, y), in table space.</summary>
        private CardView Hit(float x, float y)
        {
            CardView best = null;
            int bestKey = int.MinValue;
            for (int id = 0; id < _views.Length; id++)
            {
                var v = _views[id];
                // Hidden, flying and opponent cards can never be hit.
                if (!v.Visible || v.Flying || v.Zone == CardZone.Opponent) continue;
                float slack = v.Zone == CardZone.Meld ? 3f : 0f;     // meld cards get a little slack
                if (!v.Contains(x, y, slack)) continue;
                // Of all the cards under the point, the one with the greatest SortKey wins; null
                // means empty table.
                int key = v.SortKey;
                if (key > bestKey) { bestKey = key; best = v; }
            }
            return best;
        }

        // ---- press/drag/tap, table space, fed in from the screen --------------------------------

        public event Action MeldTapped;
        public void PointerDown(Vector2 p)
        {
            _press = Hit(p.x, p.y);
            // A spectator can press only meld cards; any other hit is dropped.
            if (_c.Spectator && _press != null && _press.Zone != CardZone.Meld) _press = null;
            _pressAt = p;
            _pressFor = 0;
            // The long-press timer is armed only for hand cards.
            _pressing = _press != null && _press.Zone == CardZone.Hand;
            _longFired = false;
            _dragging = false;
        }
        public void PointerMove(Vector2 p)
        {
            if (_press == null) return;
            if (!_dragging)
            {
                // 36 is 6 squared, so the drag starts only after 6 units of movement.
                if ((p - _pressAt).sqrMagnitude < 36f) return;      // about 6pt of table space
                // only hand cards can be dragged
                if (_press.Zone != CardZone.Hand) return;
                // moving before the long press fires cancels it; this is just an ordering drag.
                if (!_longFired && (p - _pressAt).sqrMagnitude > 36f) _pressing = false;
                _dragging = true;
                _press.Dragging = true;
                // The offset keeps the card where it sat relative to the pointer at the press,
                // rather than jumping to centre on it.
                _grabOffset = new Vector2(_press.X - _pressAt.x, _press.Y - _pressAt.y);
            }
            _press.X = p.x + _grabOffset.x;
            _press.Y = p.y + _grabOffset.y;
            // Each move eases the angle 30% toward level, so the card flattens over a few moves.
            _press.Angle = Mathf.Lerp(_press.Angle, 0f, 0.30f);     // level the card out while it's dragged
            DragMove(_press, _press.X, _press.Y);
        }
        public void PointerUp(Vector2 p)
        {
            var c = _press;
            _press = null;
            _pressing = false;
            // A release with nothing pressed does nothing, though the press state has already been
            // cleared.
            if (c == null) return;
            if (_dragging)
            {
                // dropped wherever it stopped
                _dragging = false;
                c.Dragging = false;
                // Dropped at its current position, which already includes the grab offset.
                DragDrop(c, c.X, c.Y);
                _longFired = false;
                return;
            }
            // A long press that has fired consumes the release, so no tap follows.
            if (_longFired) { _longFired = false; return; }
            RouteTap(c);
        }
        public void PointerCancel()
        {
            // A cancelled drag is dropped at the card's resting target rather than under the
            // pointer.
            if (_press != null && _dragging)
            {
                _press.Dragging = false;
                DragDrop(_press, _press.Tx, _press.Ty);
            }
            _press = null;
            _dragging = false;
            _pressing = false;
        }
        private void UpdatePress(float dt)
        {
            // Adds frame time while armed and fires LongPress once at 0.38 s; a drag that disarms
            // first stops it.
            if (!_pressing || _longFired || _press == null) return;
            _pressFor += dt;
            if (_pressFor >= LongPressSeconds) { _longFired = true; LongPress(_press); }
        }
        private void RouteTap(CardView c)
        {
            switch (c.Zone)
            {
                case CardZone.Hand:
                    // a second quick tap on the same card is a double tap; a single tap selects
                    if (c.Id == _tapCard && _time - _tapAt <= TapTime) { _tapCard = -1; _c.DoubleTapCard(c.Id); }
                    else { _tapCard = c.Id; _tapAt = _time; _c.TapCard(c.Id); }
                    break;
                case CardZone.Stock:
                    // A single tap on any stock card asks to draw.
                    _c.DrawStock();
                    break;
                case CardZone.Discard:
                    // two quick taps take the discard
                    if (c.Id == _tapCard && _time - _tapAt <= TapTime) { _tapCard = -1; _c.TakeDiscard(); }
                    else { _tapCard = c.Id; _tapAt = _time; }
                    break;
                case CardZone.Meld:
                    // Meld taps don't touch the double-tap record.
                    MeldTapped?.Invoke();
                    break;
            }
        }

        /// <summary>The hand rows as they stand now: <see cref="TableController.HandRows"/> with any card no longer in
        /// hand filtered out.</summary>
        private List<List<int>> RowsNow()
        {
            // Seat 0's hand decides which ids survive. Emptied rows are kept, so the row indices
            // stay aligned with HandRows.
            var alive = new HashSet<int>(_c.Game.Hands[0]);
            var rows = new List<List<int>>();
            foreach (var row in _c.HandRows)
            {
                var kept = new List<int>();
                foreach (int id in row) if (alive.Contains(id)) kept.Add(id);
                rows.Add(kept);
            }
            // only the layered style keeps separate rows; the others flatten to one
            var style = _c.HandStyle;
            if (style == HandStyle.Layers) return rows;
            return new List<List<int>> { HandArrangement.Flat(rows) };
        }

        /// <summary>The things the player can lift: an explicit selection first, then each group</summary>
        private IEnumerable<IReadOnlyList<int>> Liftable()
        {
            // A selection counts only with two or more cards, in HandOrder. Because it is yielded
            // first, it wins over any group in LongPress and GroupStands, and the sequence is
            // rebuilt on every enumeration.
            if (_c.Selected.Count >= 2)
            {
                var sel = new List<int>();
                foreach (int c in _c.HandOrder) if (_c.Selected.Contains(c)) sel.Add(c);
                yield return sel;
            }
            foreach (var g in _c.Groups) yield return g;
        }

        private void LongPress(CardView c)
        {
            // Lifts the first liftable set holding the pressed card; a card in none lifts nothing
            // and GroupPicked is not called.
            if (c.Zone != CardZone.Hand) return;
            foreach (var g in Liftable())
            {
                if (!Contains(g, c.Id)) continue;
                _picked.Clear();
                _picked.AddRange(g);
                foreach (int id in _picked) _views[id].PickedUp = true;
                _c.GroupPicked();
                return;
            }
        }

        private static bool Contains(IReadOnlyList<int> list, int id)
        {
            for (int i = 0; i < list.Count; i++) if (list[i] == id) return true;
            return false;
        }

        /// <summary>Whether the picked cards still match something the player can lift.</summary>
        private bool GroupStands()
        {
            foreach (var g in Liftable())
            {
                // A match needs the same count with every picked id present; order is ignored.
                if (g.Count != _picked.Count) continue;
                bool same = true;
                foreach (int id in _picked) if (!Contains(g, id)) { same = false; break; }
                if (same) return true;
            }
            return false;
        }

        private void DropPicked()
        {
            foreach (int id in _picked) _views[id].PickedUp = false;
            _picked.Clear();
        }

        /// <summary>Opens a gap in the hand where the dragged card would land; picked cards ride along beside it.</summary>
        private void DragMove(CardView card, float x, float y)
        {
            List<List<int>> rows = RowsNow();
            var style = _c.HandStyle;
            bool have = false;
            foreach (var r in rows) if (r.Contains(card.Id)) have = true;
            // A card no longer in the hand moves nothing and opens no gap.
            if (!have) return;
            // A new HandDrag starts whenever a different card is grabbed. A grabbed card that is
            // in the pick brings the whole pick along, in pick order.
            if (_drag == null || _drag.Grab != card.Id)
            {
                var ids = _picked.Contains(card.Id) ? new List<int>(_picked) : new List<int> { card.Id };
                _drag = new HandDrag { Grab = card.Id, Ids = ids };
            }
            int n = _drag.Ids.Count;
            // i0 is the grabbed card's place in the run; the other cards sit at slot-pitch offsets
            // on either side of it.
            int i0 = _drag.Ids.IndexOf(card.Id);
            // Above the throw line there is no gap, and the hand closes up.
            bool throwing = y < HandGeometry.ThrowLine(style);

            // what the hand is now, without the lifted cards; board puts them back in at the gap
            var baseRows = new List<List<int>>();
            foreach (var r in rows)
            {
                var keep = new List<int>();
                foreach (int id in r) if (!_drag.Ids.Contains(id)) keep.Add(id);
                baseRows.Add(keep);
            }
            // Only the layered style chooses a row from y; the other styles always use row 0.
            int row = style == HandStyle.Layers ? HandGeometry.RowAt(style, y) : 0;
            if (style == HandStyle.Layers)
            {
                // at most one empty row above the topmost filled one
                int first = baseRows.FindIndex(r => r.Count > 0);
                // If rows 0 and 1 are empty and row 2 holds cards, topFill is 1, so a drop can't
                // reach row 0. With every row empty, it is the last row.
                int topFill = first < 0 ? baseRows.Count - 1 : Mathf.Max(0, first - 1);
                row = Mathf.Max(row, topFill);
            }

            if (throwing) _drag.Gap = -1;
            else
            {
                // at is the row's slot count with the lifted run added back in.
                int at = baseRows[row].Count + n;
                HandGeometry.Slots(style, at, out _, out float sl);
                // Grabbing the third card of a run (i0 2) at x 300 with a pitch of 40 puts the
                // run's start at 220.
                float x0 = x - i0 * sl;                      // where the grabbed card would start
                // Clamped so that the whole run of n cards fits inside the row's at slots.
                int gap = Mathf.Clamp(HandGeometry.SlotAt(style, x0, at), 0, at - n);
                // the gap only moves once the card is well past its current slot, so it doesn't flicker between two
                if (_drag.Gap < 0 || _drag.Row != row) _drag.Gap = gap;
                else if (gap != _drag.Gap)
                {
                    // With a pitch of 40, the gap slot at x 100 and x0 at 125, the distance of 25
                    // is under 28 and the gap stays; at 130 it moves.
                    float hereX = HandGeometry.SlotX(style, _drag.Gap, at);
                    if (Mathf.Abs(x0 - hereX) > sl * 0.7f) _drag.Gap = gap;
                }
                _drag.Row = row;
            }

            for (int r = 0; r < baseRows.Count; r++)
            {
                var rs = baseRows[r];
                bool here = !throwing && r == _drag.Row;
                int at = rs.Count + (here ? n : 0);
                float y0 = HandGeometry.RowY(style, style == HandStyle.Layers ? r : 0);
                int slot = 0;
                foreach (int id in rs)
                {
                    // Skips n slots, so the row's cards flow around the run's landing place.
                    if (here && slot == _drag.Gap) slot += n;        // leave the gap open right where the card will land
                    float tx = HandGeometry.SlotX(style, slot, at);
                    if (here)
                    {
                        // nudge the gap's neighbours apart so the slot reads as free
                        bool before = slot < _drag.Gap;
                        // away counts the cards between this one and the gap. The push is 15 for
                        // the nearest card, then 10, then 5, and 0 from the fourth card out.
                        int away = before ? _drag.Gap - 1 - slot : slot - _drag.Gap - n;
                        float push = BreatheHalf * Mathf.Max(0f, 1f - away / 3f);
                        tx += before ? -push : push;
                    }
                    var view = _views[id];
                    view.Tx = tx;
                    if (style == HandStyle.Arc)
                    {
                        HandGeometry.ArcAt(tx, out float ang, out float rise);
                        view.Ty = y0 + rise;
                        view.TAngle = ang;
                    }
                    else { view.Ty = y0; view.TAngle = 0f; }
                    slot++;
                }
            }

            // The companions' pitch is taken as if the row had at least 2 slots, so a single card
            // still gets a sensible spacing.
            HandGeometry.Slots(style, Mathf.Max(n, 2), out _, out float pitch);
            for (int g = 0; g < n; g++)
            {
                int id = _drag.Ids[g];
                if (id == card.Id) continue;
                var v = _views[id];
                v.Dragging = true;
                // A companion at g = i0+1 sits one pitch to the right of the pointer-held card, at
                // the same height.
                v.X = x + (g - i0) * pitch;
                v.Y = y;
                v.Angle = 0f;
            }

            // Above the throw line, or with no gap chosen, the highlight hides and no slot rect is
            // drawn.
            if (throwing || _drag.Gap < 0) { _gap.enabled = false; return; }
            // the gap opens a handhold's width, at the same pitch and height the row's cards sit at
            int total = baseRows[_drag.Row].Count + n;
            HandGeometry.Slots(style, total, out _, out float pitch2);
            // Centre of the slot run: the gap slot plus half of the n-1 pitches that follow it.
            float gx = HandGeometry.SlotX(style, _drag.Gap, total) + pitch2 * (n - 1) / 2f;  // middle of the run it'll hold
            float gy = HandGeometry.RowY(style, style == HandStyle.Layers ? _drag.Row : 0);
            float gw = HandGeometry.W(style) + pitch2 * (n - 1), gh = HandGeometry.H(style);
            _gap.enabled = true;
            _gap.transform.localPosition = new Vector3(gx, -Stage.Warp(gy), 0);
            _gap.size = new Vector2(gw + 24, gh + 24);          // 12 of padding each side
            float pulse = 0.75f + 0.25f * Mathf.Sin(_time * 8f);
            _gap.color = new Color(0.914f, 0.745f, 0.431f, pulse);
        }

        /// <summary>Let go. A single card dropped on a meld adds to it; above the throw line a single card is discarded;
        /// anywhere else the dragged cards move into the hand at the gap.</summary>
        private void DragDrop(CardView card, float x, float y)
        {
            List<List<int>> rows = RowsNow();
            HandDrag drop = _drag;
            _drag = null;
            _gap.enabled = false;
            var style = _c.HandStyle;
            // The whole run drops only when the finished drag grabbed this very card; otherwise
            // the card drops alone.
            var group = drop != null && drop.Grab == card.Id ? drop.Ids : new List<int> { card.Id };
            bool have = false;
            foreach (var r in rows) if (r.Contains(card.Id)) have = true;
            foreach (int id in group) _views[id].Dragging = false;      // [DragMove] has held these out of line since pickup
            if (have)
            {
                bool picked = group.Count > 1;
                // Only a single card can go onto a meld or be discarded. A multi-card drop above
                // the throw line changes nothing, and the refresh below puts the cards back.
                int armed = picked ? -1 : MeldAt(x, y);
                if (armed >= 0) _c.DropOnMeld(card.Id, armed);
                else if (y < HandGeometry.ThrowLine(style)) { if (!picked) _c.Discard(card.Id); }
                else
                {
                    // Non-layered styles pass no row. Layers take the row DragMove settled on, or
                    // else the row under y.
                    int? target = style != HandStyle.Layers ? (int?)null : (drop != null ? drop.Row : HandGeometry.RowAt(style, y));
                    // The gap DragMove chose is reused. Without one, the slot comes from x,
                    // counting the row's other cards plus the group.
                    int gap = drop != null && drop.Grab == card.Id ? drop.Gap : -1;
                    if (gap < 0)
                    {
                        int onRow = 0;
                        foreach (int id in rows[target ?? 0]) if (!group.Contains(id)) onRow++;
                        gap = HandGeometry.SlotAt(style, x, onRow + group.Count);
                    }
                    _c.MoveCards(group, gap, target);
                }
            }
            // The pick is always released, whether or not the drop changed anything.
            DropPicked();
            // Drawn from the controller's current state, so any move it accepted appears and
            // anything refused falls back.
            Refresh();      // [DragMove] has been moving cards along where they already were; put them back where they belong
        }

        /// <summary>The meld under (x, y), by the views' own hit boxes with a little slack, or -1.</summary>
        private int MeldAt(float x, float y)
        {
            // The first visible meld card within 8 units wins; cards whose MeldId is below 0 are
            // skipped.
            for (int id = 0; id < _views.Length; id++)
            {
                var v = _views[id];
                if (v.Zone != CardZone.Meld || !v.Visible || v.MeldId < 0) continue;
                if (v.Contains(x, y, 8f)) return v.MeldId;
            }
            return -1;
        }

        /// <summary>Whether the pointer went down on a card and is currently dragging it.</summary>
        public bool Dragging { get { return _dragging; } }

        // ---- dev stand-ins: synthetic input --------

        /// <summary>One tap at a table point.</summary>
        public void DevTap(float x, float y) { PointerDown(new Vector2(x, y)); PointerUp(new Vector2(x, y)); }

        /// <summary>Drags a card from where it is to a point in six steps, then lets go.</summary>
        public void DevDragDrop(int card, float x, float y)
        {
            // Presses at the card's current position, not at its target.
            var from = _views[card];
            PointerDown(new Vector2(from.X, from.Y));
            // Six evenly spaced moves. A short first step can stay under the 6-unit threshold, and
            // then the drag starts on a later step.
            for (int i = 1; i <= 6; i++)
                PointerMove(new Vector2(Mathf.Lerp(from.X, x, i / 6f), Mathf.Lerp(from.Y, y, i / 6f)));
            PointerUp(new Vector2(x, y));
        }

        /// <summary>Presses a card and drags it to a point without letting go, which opens the gap.</summary>
        public void DevDrag(int card, float x, float y)
        {
            var from = _views[card];
            // The first move, 8 right and 2 up, has a squared length of 68, past 36, so the drag
            // is already running when the real move lands.
            PointerDown(new Vector2(from.Tx, from.Ty));
            PointerMove(new Vector2(from.Tx + 8f, from.Ty - 2f));
            PointerMove(new Vector2(x, y));
        }

        /// <summary>A long press then a drag: the whole group rides.</summary>
        public void DevGroupDrag(int card, float x, float y)
        {
            var from = _views[card];
            PointerDown(new Vector2(from.Tx, from.Ty));
            // With the timer preset and the flag set, UpdatePress can't fire again and the next
            // move can't disarm the press; LongPress is then called directly to lift the group.
            _pressFor = LongPressSeconds;
            _longFired = true;
            LongPress(from);
            PointerMove(new Vector2(from.Tx + 8f, from.Ty - 2f));
            PointerMove(new Vector2(x, y));
        }
    }
}
