/*
 * Draws and animates the card table for one BintController. On every move or refresh, Pose
 * recomputes where each of the 52 card views, the opponents' face-down fan cards and the won-pile
 * layers should rest. Each Fly call is given a start pose (the card's current spot, a fan centre
 * or the dealer's box), and the view then heads for the target Pose last set, so Pose always runs
 * before the flights. Update drives several timed phases: a trick stays readable before Sweep
 * sends it to the winner's pile, a sawa lay-down is shown, swept and ended on fixed timings, and
 * deal sounds are paced to the deal flights. Pointer calls from the host turn taps and drags on
 * hand cards into pass toggles or plays on the controller.
 */
using System;
using Fenverel.Core;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Domain.Bint;
using Fenverel.Table;
using UnityEngine;
using static Fenverel.Bint.BintLayout;

namespace Fenverel.Bint {
    public sealed class BintBoard : IDisposable {
        /// <summary>
        /// Duration of a played card's flight, in the same units as the dt passed to Update.
        /// </summary>
        const float Flight = 0.22f;
        /// <summary>
        /// An opponent fan never draws more than 13 cards; larger counts are clamped in Pose and
        /// Deal.
        /// </summary>
        const int FanMax = 13;

        readonly BintController _c;
        readonly GameObject _root;
        readonly Transform _cards;
        /// <summary>
        /// Indexed by card id 0..51, so a card keeps the same view, and the same on-screen
        /// position, from one pose to the next.
        /// </summary>
        readonly BintCardView[] _views = new BintCardView[52];
        /// <summary>
        /// Indexed by relative seat. When not spectating, slot 0 stays null because the local
        /// player's hand is drawn face up instead.
        /// </summary>
        readonly BintCardView[][] _fans;
        /// <summary>
        /// Six face-down layers per relative seat draw a won-trick stack; more than six tricks
        /// reuse the top layer.
        /// </summary>
        readonly BintCardView[][] _piles;
        /// <summary>
        /// Scratch flags cleared at the start of each Pose and set for every card id given a
        /// target. Unmarked cards are hidden at the end of Pose, and Sweep skips cards that Pose
        /// has placed again.
        /// </summary>
        readonly bool[] _placed = new bool[52];
        readonly Material _spriteMaterial;
        readonly int _n;

        public readonly TableFx Fx;

        /// <summary>
        /// DealNonce last animated; when the controller's nonce differs, Deal runs.
        /// </summary>
        int _dealSeen;
        /// <summary>
        /// Stays true until the first Refresh snaps everything into place. Until then OnMoved only
        /// poses and never animates.
        /// </summary>
        bool _first = true;

        /// <summary>
        /// While _reading is set, the taken trick stays on the table for _readLeft more time and
        /// the cards of _readWinner are highlighted. _readCards and _readSeats hold that trick as
        /// it was taken. _inbound names the seat whose pile is drawn one trick short until the
        /// sweep lands.
        /// </summary>
        bool _reading;
        float _readLeft;
        int _readWinner = -1;
        int[] _readCards = Array.Empty<int>();
        int[] _readSeats = Array.Empty<int>();
        int _inbound = -1;

        /// <summary>
        /// _sawaV is the view that came with the lay-down event, and _sawaT is the time since that
        /// event, counted only while unpaused.
        /// </summary>
        bool _sawaOn;
        bool _sawaSwept;
        float _sawaT;
        BintView _sawaV;
        /// <summary>
        /// Stored once, so each Sweep assigns the same delegate instead of creating a new one.
        /// </summary>
        readonly Action<BintCardView> _onPileLanded;

        /// <summary>
        /// Multiplies sweep delays and durations; values below 1 are treated as 1.
        /// </summary>
        internal float DevSweepSlow = 1f;

        /// <summary>
        /// Time since the deal began, or -1 when no deal sounds are pending. _dealCue counts the
        /// burst sounds already played, up to _dealTotal.
        /// </summary>
        float _dealT = -1f;
        int _dealCue;
        int _dealTotal;

        public event Action<int> QueenTaken;
        public event Action<int, int> SpecialThrown;

        /// <summary>
        /// _press is the hand card hit on pointer down and _pressAt is where the press began. _grab
        /// is the offset from the pointer to the card, kept while dragging.
        /// </summary>
        BintCardView _press;
        Vector2 _pressAt;
        bool _dragging;
        Vector2 _grab;

        /// <summary>
        /// Builds every view up front: 52 cards, 13 per opponent fan and 6 pile layers per seat, so
        /// later poses only retarget existing views. Subscribes to Moved, which Dispose removes
        /// again.
        /// </summary>
        public BintBoard(BintController controller, Sprite table) {
            _c = controller;
            _n = controller.Seats;
            _root = new GameObject("BintTable");
            var seed = _root.AddComponent<SpriteRenderer>();
            // Copies the default sprite material of a throwaway renderer for TableFx to use, then
            // destroys that renderer.
            _spriteMaterial = new Material(seed.sharedMaterial) {
                name = "kk-sprite"
            };
            UnityEngine.Object.Destroy(seed);
            Background(table);

            var cards = new GameObject("cards");
            _cards = cards.transform;
            _cards.SetParent(_root.transform, false);
            for (int i = 0; i < _views.Length; i++) {
                _views[i] = new BintCardView(i, _cards);
            }
            _fans = new BintCardView[_n][];
            // s is a seat relative to the local player. FirstFan skips s = 0 unless spectating.
            for (int s = FirstFan; s < _n; s++) {
                _fans[s] = new BintCardView[FanMax];
                for (int i = 0; i < FanMax; i++) {
                    _fans[s][i] = new BintCardView(0, _cards);
                }
            }
            _piles = new BintCardView[_n][];
            for (int s = 0; s < _n; s++) {
                _piles[s] = new BintCardView[PileMax];
                for (int i = 0; i < PileMax; i++) {
                    _piles[s][i] = new BintCardView(0, _cards);
                }
            }
            _onPileLanded = OnPileLanded;
            Fx = new TableFx(_root.transform, _spriteMaterial);
            _c.Moved += OnMoved;
        }

        /// <summary>
        /// A spectator sees every seat as a face-down fan; a player sees their own hand instead of
        /// a fan at seat 0.
        /// </summary>
        int FirstFan => _c.Spectator ? 0 : 1;

        /// <summary>
        /// Creates a sprite child under the root. A lower sortingOrder draws further behind.
        /// </summary>
        SpriteRenderer Sprite(string name, Sprite sprite, int order, Color color) {
            var obj = new GameObject(name);
            obj.transform.SetParent(_root.transform, false);
            var r = obj.AddComponent<SpriteRenderer>();
            r.sprite = sprite;
            r.sortingOrder = order;
            r.color = color;
            return r;
        }

        void Background(Sprite table) {
            // Without a table sprite, no background layers are made at all.
            if (table == null) {
                return;
            }
            Texture2D tex = table.texture;
            // A pixels-per-unit value of width / 844 makes the sprite 844 units wide at any
            // resolution. For example, a 1688-pixel texture gives 2 pixels per unit, which is 844
            // units.
            var sprite = UnityEngine.Sprite.Create(
                tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), tex.width / 844f);
            // A darker, 2.6x enlarged copy at order -200 fills the area around the room image.
            Color floor = new Color(0.30f, 0.26f, 0.28f, 1);
            var surround = Sprite("surround", sprite, -200, floor);
            surround.transform.localPosition = new Vector3(422, -195, 0);
            surround.transform.localScale = new Vector3(2.6f, 2.6f, 1);
            var img = Sprite("room", sprite, -100, Color.white);
            img.transform.localPosition = new Vector3(422, -195, 0);
            // The scale is the larger of Stage.Cover and the factor that adds Stage.Slack above
            // and below the 390 units. For example, a Slack of 20 gives 430 / 390, about 1.103.
            float scale = Mathf.Max(Stage.Cover, (390f + 2 * Stage.Slack) / 390f);
            img.transform.localScale = new Vector3(scale, scale, 1);
            Color dim = new Color(0.051f, 0.031f, 0.02f, 1);
            // The shade is clear between 0.18 and 0.72 of its height and darkens to alpha 0.45 at
            // one end and 0.55 at the other.
            Texture2D grad = CardSprites.Gradient(new[] {
                dim.WithAlpha(0.45f), dim.WithAlpha(0), dim.WithAlpha(0), dim.WithAlpha(0.55f)
            }, new[] { 0, 0.18f, 0.72f, 1 }, 64);
            // A one-pixel-wide strip at 1 pixel per unit. The scale below stretches it to 844 ×
            // scale wide and grad.height × (390 × scale / grad.height) = 390 × scale tall,
            // matching the room image.
            Sprite wash = UnityEngine.Sprite.Create(
                grad, new Rect(0, 0, 1, grad.height), new Vector2(0.5f, 0.5f), 1);
            var vig = Sprite("shade", wash, -90, Color.white);
            vig.transform.localPosition = new Vector3(422, -195, 0);
            vig.transform.localScale = new Vector3(844f * scale, 390f * scale / grad.height, 1);
        }

        public void SetActive(bool on) {
            if (_root != null) {
                _root.SetActive(on);
            }
        }

        /// <summary>
        /// Unsubscribes before destroying the root, so no later move reaches destroyed objects.
        /// </summary>
        public void Dispose() {
            _c.Moved -= OnMoved;
            Fx.Stop();
            if (_root != null) {
                UnityEngine.Object.Destroy(_root);
            }
        }

        public BintCardView View(int id) => _views[id];

        /// <summary>
        /// Re-poses from the controller's current view. The first call snaps every view straight to
        /// its target instead of animating. A deal starts only when not picking and the nonce is
        /// new.
        /// </summary>
        public void Refresh() {
            Pose(_c.View);
            if (_first) {
                _first = false;
                SnapAll();
            }
            if (!_c.Picking && _c.DealNonce != _dealSeen) {
                Deal(_c.View);
            }
        }

        void SnapAll() {
            foreach (BintCardView card in _views) {
                card.Snap();
            }
            for (int s = FirstFan; s < _n; s++) {
                foreach (BintCardView card in _fans[s]) {
                    card.Snap();
                }
            }
            for (int s = 0; s < _n; s++) {
                foreach (BintCardView card in _piles[s]) {
                    card.Snap();
                }
            }
        }

        /// <summary>
        /// Gives the number of won tricks drawn on a seat's pile. The trick winner shows one fewer
        /// until OnPileLanded clears _inbound. During a sawa, the sawa seat leaves out SawaTricks
        /// until EndSawa; for example, TricksWon 5 with SawaTricks 3 shows 2. The result is 0 while
        /// picking or for an out-of-range seat, and is never negative.
        /// </summary>
        public int PileCount(int seat) {
            BintView v = _c.View;
            if (_c.Picking || seat < 0 || seat >= v.TricksWon.Length) {
                return 0;
            }
            int tricks = v.TricksWon[seat] - (seat == _inbound ? 1 : 0);
            if (_sawaOn && seat == _sawaV.SawaSeat) {
                tricks = v.TricksWon[seat] - v.SawaTricks;
            }
            return Math.Max(0, tricks);
        }

        /// <summary>
        /// Recomputes every target from the view alone, in this order: hand, sawa, trick, hidden
        /// rest, fans, piles. SortKey bands keep the layering: hand from 1, fans from 10, piles
        /// from 40, trick from 300, sawa from 400.
        /// </summary>
        void Pose(BintView v) {
            Array.Clear(_placed, 0, _placed.Length);
            int me = _c.Me;

            if (!_c.Picking) {
                bool pass = v.Phase == BintPhase.Pass;
                bool play = v.Phase == BintPhase.Play;
                var legal = play ? _c.Legal : null;
                // Received cards are flagged during Reveal, and during Play while LogCards holds
                // fewer than N entries.
                bool fresh = v.Phase == BintPhase.Window || play && v.LogCards.Length < v.N;

                int[] hand = v.Hand;
                for (int i = 0; i < hand.Length; i++) {
                    int card = hand[i];
                    HandSlot(hand.Length, i, out float x, out float y, out float angle);
                    BintCardView view = _views[card];
                    view.SetTarget(x, y, angle, 1.12f, true, true, i + 1);
                    view.InHand = true;
                    // After the pass is confirmed, the cards in PassMine stay lifted and dimmed no
                    // matter what PassSel holds.
                    bool locked = pass && v.PassConfirmed[me] && Array.IndexOf(v.PassMine, card) >= 0;
                    view.Lifted = pass && (locked || _c.PassSel.Contains(card));
                    // Hints show only when some card is illegal; if all are legal, nothing is
                    // dimmed or lit. legal is null outside Play, but play is false then, so
                    // legal.Count is never read.
                    bool hint = BintHud.ShowHints && play && _c.MyTurn && legal.Count < hand.Length;
                    view.Dim = locked || hint && !legal.Contains(card);
                    view.Lit = hint && legal.Contains(card);
                    view.Fresh = fresh && Array.IndexOf(v.Received, card) >= 0;
                    // Marks the queen of spades when QRev is the local seat, and the ten of
                    // diamonds when TRev is.
                    view.Marked = card == Bc.QueenOfSpades && v.QRev == me || card == Bc.TenOfDiamonds && v.TRev == me;
                    view.Winner = false;
                    view.Danger = false;
                    _placed[card] = true;
                }
                // Runs after the hand loop, so sawa targets replace hand targets for the same card
                // ids.
                if (_sawaOn) {
                    PoseSawa(v);
                }

                // While reading, the finished trick stays on the table in place of the current
                // trick.
                int[] pSeats = _reading ? v.LastTrickSeats : v.TrickSeats;
                int[] pCards = _reading ? v.LastTrickCards : v.TrickCards;
                for (int i = 0; i < pCards.Length; i++) {
                    int card = pCards[i];
                    Vector2 at = TrickSlot(_n, _c.RelOf(pSeats[i]));
                    BintCardView view = _views[card];
                    view.SetTarget(at.x, at.y, TrickTilt(card), TrickScale, true, true, 300 + i);
                    view.InHand = false;
                    view.Lifted = false;
                    view.Dim = false;
                    view.Lit = false;
                    view.Fresh = false;
                    view.Marked = false;
                    view.Winner = _reading && pSeats[i] == _readWinner;
                    view.Danger = _reading && card == Bc.QueenOfSpades;
                    _placed[card] = true;
                }
            }

            // Any card no step placed is hidden with all its flags cleared, such as cards already
            // won (piles use their own layer views).
            for (int i = 0; i < _views.Length; i++) {
                if (!_placed[i]) {
                    BintCardView view = _views[i];
                    view.TargetVisible = false;
                    view.InHand = view.Lifted = view.Dim = view.Lit = view.Fresh = view.Marked = view.Winner = view.Danger = false;
                }
            }
            for (int s = FirstFan; s < _n; s++) {
                int seat = _c.SeatAt(s);
                // Clamped to 0..13; while picking, every fan is empty.
                int n = _c.Picking ? 0 : Mathf.Min(FanMax, Mathf.Max(0, v.Counts[seat]));
                for (int i = 0; i < FanMax; i++) {
                    FanCard(_n, s, i, n, out float x, out float y, out float angle);
                    _fans[s][i].SetTarget(x, y, angle, SeatFanScale, false, i < n, 10 + i);
                }
            }
            for (int s = 0; s < _n; s++) {
                int take = Mathf.Min(PileMax, PileCount(_c.SeatAt(s)));
                for (int i = 0; i < PileMax; i++) {
                    PileLayer(_n, s, i, out float x, out float y, out float angle);
                    _piles[s][i].SetTarget(x, y, angle, PileScale, false, i < take, 40 + i);
                }
            }
        }

        /// <summary>
        /// Order matters here. First the taken trick is found (the last TrickWon event wins),
        /// then the sawa, then Pose runs, and only then the flights start. Before the first Refresh
        /// it only poses.
        /// </summary>
        void OnMoved(BintView prev, BintView next) {
            int winner = -1;
            foreach (BintEvent e in next.Events) {
                if (e.Kind == BintEventKind.TrickWon) {
                    winner = e.Aux;
                }
            }
            if (winner >= 0) {
                _reading = true;
                _readLeft = BintTimings.TrickRead;
                _readWinner = winner;
                _readCards = next.LastTrickCards;
                _readSeats = next.LastTrickSeats;
                // The winner's pile is held one trick short until the sweep lands.
                _inbound = winner;
            }
            bool laid = false;
            foreach (BintEvent e in next.Events) {
                if (e.Kind == BintEventKind.Sawa && next.SawaHands != null) {
                    laid = true;
                }
            }
            // A lay-down cancels any trick reading and pile hold-back. Before the first Refresh it
            // is ignored.
            if (laid && !_first) {
                _sawaOn = true;
                _sawaSwept = false;
                _sawaT = 0;
                _sawaV = next;
                _reading = false;
                _inbound = -1;
            }

            Pose(next);
            if (_first) {
                return;
            }
            if (laid) {
                FlySawaLay(next);
            }
            // A new deal returns early, so no play or pass flights compete with the deal
            // animation.
            if (!_c.Picking && _c.DealNonce != _dealSeen) {
                Deal(next);
                return;
            }

            foreach (BintEvent e in next.Events) {
                if (e.Kind == BintEventKind.Played) {
                    FlyPlay(e.Seat, e.Card);
                    if (BintSpecialFx.IsSpecial(e.Card)) {
                        SpecialThrown?.Invoke(e.Seat, e.Card);
                    }
                } else if (e.Kind == BintEventKind.PassDone && prev != null) {
                    FlyPass(prev, next);
                }
            }
            // A taken queen of spades plays a different cue for the local winner than for others,
            // then raises QueenTaken with the winner.
            if (winner >= 0 && Array.IndexOf(next.LastTrickCards, Bc.QueenOfSpades) >= 0) {
                _c.Sound(winner == _c.Me ? Cue.BintQueen : Cue.RejectDescent);
                QueenTaken?.Invoke(winner);
            }
        }

        /// <summary>
        /// The pile layer is TricksWon - 1 clamped to 0..5; for example, 8 tricks give layer 5.
        /// After the sweep, every laid card targets that layer face down and hidden. Before it, the
        /// local hand keeps its slots offset 28 in y at a slightly smaller scale. Other seats get a
        /// face-up SawaRow in the sort band 400 + seat × 20.
        /// </summary>
        void PoseSawa(BintView v) {
            int[][] hands = _sawaV.SawaHands;
            int rel = _c.RelOf(_sawaV.SawaSeat);
            int layer = Mathf.Min(5, Mathf.Max(0, v.TricksWon[_sawaV.SawaSeat] - 1));
            PileLayer(_n, rel, layer, out float px, out float py, out float pa);
            for (int seat = 0; seat < hands.Length; seat++) {
                int[] hand = hands[seat];
                int s = _c.RelOf(seat);
                for (int i = 0; i < hand.Length; i++) {
                    BintCardView view = _views[hand[i]];
                    view.InHand = view.Lifted = view.Dim = view.Lit = view.Fresh = view.Marked = view.Winner = view.Danger = false;
                    if (_sawaSwept) {
                        view.SetTarget(px, py, pa, PileScale, false, false, 18);
                    } else if (s == 0 && !_c.Spectator) {
                        HandSlot(hand.Length, i, out float x, out float y, out float angle);
                        view.SetTarget(x, y - 28, angle, 1.008f, true, true, 400 + i);
                    } else {
                        SawaRow(_n, s, i, hand.Length, out float x, out float y);
                        view.SetTarget(x, y, 0, SawaScale, true, true, 400 + seat * 20 + i);
                    }
                    _placed[hand[i]] = true;
                }
            }
        }

        /// <summary>
        /// The local player's laid cards are already in hand, so they are skipped. Other seats'
        /// cards leave their fan centres 0.035 apart.
        /// </summary>
        void FlySawaLay(BintView v) {
            for (int seat = 0; seat < v.SawaHands.Length; seat++) {
                int s = _c.RelOf(seat);
                if (s == 0 && !_c.Spectator) {
                    continue;
                }
                Vector2 hand = FanCentre(_n, s);
                for (int i = 0; i < v.SawaHands[seat].Length; i++) {
                    _views[v.SawaHands[seat][i]].Fly(hand.x, hand.y, 0, SeatFanScale, false,
                        0.42f, i * 0.035f, 22, 0.2f, false, 0.06f);
                }
            }
        }

        /// <summary>
        /// Setting _sawaSwept before Pose turns every laid card's target into the pile, and each
        /// card then flies from where it stands, 0.012 later than the one before. The last card
        /// gets an empty Landed handler, so its landing triggers nothing; EndSawa comes from
        /// Update's timer instead.
        /// </summary>
        void SweepSawa() {
            _sawaSwept = true;
            Pose(_c.View);
            BintCardView last = null;
            float latest = -1;
            int[][] hands = _sawaV.SawaHands;
            int n = 0;
            for (int seat = 0; seat < hands.Length; seat++) {
                foreach (int card in hands[seat]) {
                    BintCardView view = _views[card];
                    float delay = n++ * 0.012f;
                    view.Fly(view.X, view.Y, view.Angle, view.Scale, true, 0.56f, delay, 16, 0.35f, true, 0.06f);
                    if (delay >= latest) {
                        latest = delay;
                        last = view;
                    }
                }
            }
            if (last != null) {
                last.Landed = _ => { };
            }
            _c.Sound(_sawaV.SawaSeat == _c.Me ? Cue.BintTrickWin : Cue.BintTrickCollect);
        }

        /// <summary>
        /// Clearing _sawaOn before Pose lets PileCount include the sawa tricks again. A sparkle
        /// then marks the pile, and the controller is flagged dirty.
        /// </summary>
        void EndSawa() {
            _sawaOn = false;
            int seat = _sawaV.SawaSeat;
            Pose(_c.View);
            Vector2 at = Pile(_n, _c.RelOf(seat));
            Fx.Sparkle(at.x, at.y, 8, 34);
            _c.Dirty = true;
        }

        void FlyPlay(int seat, int card) {
            BintCardView view = _views[card];
            // The flight side alternates with card parity; for example, card 7 gets -0.18.
            float side = (card % 2 == 0 ? 1 : -1) * 0.18f;
            if (seat == _c.Me) {
                view.Fly(view.X, view.Y, view.Angle, view.Scale, true, Flight, 0, 28, side, false, 0.06f);
            } else {
                Vector2 at = FanCentre(_n, _c.RelOf(seat));
                view.Fly(at.x, at.y, 0, SeatFanScale, false, Flight, 0, 26, side, false, 0.06f);
            }
        }

        /// <summary>
        /// Pose has already hidden the cards passed out, so their targets are set by hand to the
        /// receiver's fan centre, face down, 0.05 apart. Received cards then fly in from the
        /// passer's fan centre, starting 0.12 later and 0.06 apart. Each half is skipped when the
        /// controller gives no seat.
        /// </summary>
        void FlyPass(BintView prev, BintView next) {
            int to = _c.PassTo;
            if (to >= 0) {
                Vector2 at = FanCentre(_n, _c.RelOf(to));
                for (int i = 0; i < prev.PassMine.Length; i++) {
                    BintCardView view = _views[prev.PassMine[i]];
                    view.Tx = at.x;
                    view.Ty = at.y;
                    view.TScale = SeatFanScale;
                    view.TAngle = 0;
                    view.TargetFace = false;
                    view.Lifted = false;
                    view.Fly(view.X, view.Y, view.Angle, view.Scale, true, 0.30f, i * 0.05f, 30, 0.3f, true, 0.06f);
                }
            }
            int from = _c.PassFrom;
            if (from < 0) {
                return;
            }
            Vector2 src = FanCentre(_n, _c.RelOf(from));
            for (int i = 0; i < next.Received.Length; i++) {
                _views[next.Received[i]].Fly(src.x, src.y, 0, 0.5f, false, 0.32f, 0.12f + i * 0.06f, 30, -0.3f, false, 0.06f);
            }
        }

        /// <summary>
        /// Ends reading and re-poses, which now draws the current trick. Then each read card that
        /// Pose did not place again flies face down to the winner's top pile layer.
        /// </summary>
        void Sweep() {
            _reading = false;
            Pose(_c.View);
            int rel = _c.RelOf(_readWinner);
            int layer = Mathf.Min(5, Mathf.Max(0, _c.View.TricksWon[_readWinner] - 1));
            PileLayer(_n, rel, layer, out float x, out float y, out float angle);
            float slow = Mathf.Max(1, DevSweepSlow);
            BintCardView last = null;
            float latest = -1;
            for (int i = 0; i < _readCards.Length; i++) {
                BintCardView view = _views[_readCards[i]];
                if (_placed[view.Id]) {
                    continue;
                }
                view.Tx = x;
                view.Ty = y;
                view.TScale = PileScale;
                view.TAngle = angle;
                view.TargetFace = false;
                view.Winner = false;
                view.Danger = false;
                // With slow = 1 and 4 cards, the delays are 0, 0.045, 0.09 and 0.135, and the
                // 0.135 card gets the landing handler.
                float delay = i * 0.045f * slow;
                view.Fly(view.X, view.Y, view.Angle, view.Scale, true, BintTimings.TrickSweep * slow, delay, 18, 0.35f, true, 0.06f);
                if (delay >= latest) {
                    latest = delay;
                    last = view;
                }
            }
            if (last != null) {
                last.Landed = _onPileLanded;
            } else {
                OnPileLanded(null);
            }
            _c.Sound(_readWinner == _c.Me ? Cue.BintTrickWin : Cue.BintTrickCollect);
        }

        /// <summary>
        /// Clearing _inbound before Pose lets PileCount include the new trick. The early return
        /// makes this run at most once, and makes it do nothing if Deal or a sawa already cleared
        /// the hold.
        /// </summary>
        void OnPileLanded(BintCardView _) {
            if (_inbound < 0) {
                return;
            }
            int rel = _c.RelOf(_inbound);
            _inbound = -1;
            Pose(_c.View);
            Vector2 at = Pile(_n, rel);
            Fx.Sparkle(at.x, at.y, 4, 30);
            _c.Dirty = true;
        }

        /// <summary>
        /// Cancels any reading and clears every Landed handler, so a pending sweep landing cannot
        /// fire later. Cards then fly from the dealer's box, going round the table one card at a
        /// time.
        /// </summary>
        void Deal(BintView v) {
            _dealSeen = _c.DealNonce;
            _reading = false;
            _inbound = -1;
            foreach (BintCardView c in _views) {
                c.Landed = null;
            }
            Vector2 box = Photo(_n, _c.RelOf(v.Dealer));
            int per = v.HandSize;
            for (int seat = 0; seat < _n; seat++) {
                // The seat's place after the dealer, wrapped into 0..n-1 even when the difference
                // is negative. With n = 4 and dealer 2: seat 3 → 0, seat 0 → 1, seat 1 → 2, seat 2
                // → 3.
                int order = ((seat - (v.Dealer + 1)) % _n + _n) % _n;
                if (seat == _c.Me) {
                    for (int i = 0; i < v.Hand.Length; i++) {
                        BintCardView view = _views[v.Hand[i]];
                        // Card i leaves at (i × n + order) × 0.04 + 0.10; for example, n = 4,
                        // order 1, i = 2 leaves at 0.46.
                        float at = (i * _n + order) * BintTimings.DealStep + 0.10f;
                        view.Fly(box.x, box.y, 0, 0.3f, false, 0.28f, at, 34, -0.25f, false, 0.06f);
                    }
                } else {
                    BintCardView[] fan = _fans[_c.RelOf(seat)];
                    for (int i = 0; i < FanMax && i < v.Counts[seat]; i++) {
                        float at = (i * _n + order) * BintTimings.DealStep + 0.10f;
                        fan[i].Fly(box.x, box.y, 0, 0.3f, false, 0.26f, at, 20, 0, false, 0.06f);
                    }
                }
            }
            // One burst cue is queued per dealt slot, HandSize × n in all, on the same 0.04 timing
            // as the flights.
            _dealT = 0;
            _dealCue = 0;
            _dealTotal = per * _n;
        }

        /// <summary>
        /// Only views that are showing, flying or due to show are stepped. The sawa and reading
        /// timers stop while the controller is paused; the deal sound timer does not.
        /// </summary>
        public void Update(float dt) {
            foreach (BintCardView card in _views) {
                if (card.Visible || card.Flying || card.TargetVisible) {
                    card.Update(dt);
                }
            }
            for (int s = FirstFan; s < _n; s++) {
                foreach (BintCardView card in _fans[s]) {
                    if (card.Visible || card.Flying || card.TargetVisible) {
                        card.Update(dt);
                    }
                }
            }
            for (int s = 0; s < _n; s++) {
                foreach (BintCardView card in _piles[s]) {
                    if (card.Visible || card.Flying || card.TargetVisible) {
                        card.Update(dt);
                    }
                }
            }
            if (_sawaOn && !_c.Paused) {
                _sawaT += dt;
                // The sawa sweeps about 3.3 after the lay-down and ends about 4.1 after it.
                if (!_sawaSwept && _sawaT >= BintTimings.SawaLay + BintTimings.SawaRead) {
                    SweepSawa();
                }
                if (_sawaT >= BintTimings.SawaShow) {
                    EndSawa();
                }
            }
            if (_reading && !_c.Paused) {
                _readLeft -= dt;
                if (_readLeft <= 0) {
                    Sweep();
                }
            }

            if (_dealT >= 0) {
                _dealT += dt;
                // The loop catches up when one frame spans several cues; at a time of 0.2, cues 0,
                // 1 and 2 (due at 0.10, 0.14 and 0.18) all play.
                while (_dealCue < _dealTotal && _dealT >= _dealCue * BintTimings.DealStep + 0.10f) {
                    _c.Sound(Cue.Deal);
                    _dealCue++;
                }
                if (_dealCue >= _dealTotal) {
                    _dealT = -1;
                }
            }
        }

        // ---------------------------------------------------------------- input

        BintCardView Hit(float x, float y) {
            // Returns the hand card under the point with the highest SortKey, which is the one
            // drawn on top; on equal keys the first found stays. Returns null when no hand card is
            // hit.
            BintCardView best = null;
            int bestKey = int.MinValue;
            foreach (BintCardView card in _views) {
                if (!card.InHand || !card.Contains(x, y)) {
                    continue;
                }
                if (card.SortKey <= bestKey) {
                    continue;
                }
                bestKey = card.SortKey;
                best = card;
            }
            return best;
        }

        public bool Dragging => _dragging;

        /// <summary>
        /// A press only records the candidate card; Move decides whether it becomes a drag.
        /// </summary>
        public void PointerDown(Vector2 p) {
            _press = Hit(p.x, p.y);
            _pressAt = p;
            _dragging = false;
        }

        public void PointerMove(Vector2 p) {
            if (_press == null) {
                return;
            }
            if (!_dragging) {
                // A drag needs at least 6 units of movement (36 squared) and only starts in Play
                // on the local turn. Otherwise the press stays a tap.
                if ((p - _pressAt).sqrMagnitude < 36f) {
                    return;
                }
                if (_c.View.Phase != BintPhase.Play || !_c.MyTurn) {
                    return;
                }
                _dragging = true;
                _press.Dragging = true;
                // Keeps the pointer-to-card offset, so the card does not jump under the pointer.
                _grab = new Vector2(_press.X - _pressAt.x, _press.Y - _pressAt.y);
            }
            _press.X = p.x + _grab.x;
            _press.Y = p.y + _grab.y;
            // Each move eases the card 30% of the way to upright.
            _press.Angle = Mathf.Lerp(_press.Angle, 0, 0.3f);
        }

        public void PointerUp(Vector2 p) {
            BintCardView card = _press;
            _press = null;
            if (card == null) {
                return;
            }
            if (_dragging) {
                _dragging = false;
                card.Dragging = false;
                // Only a drop with Y below 252 tries to play the card, and a refused play shakes
                // it. A drop elsewhere calls nothing on the controller.
                if (card.Y < 252f && !_c.Play(card.Id)) {
                    card.Shake();
                }
                return;
            }
            Tap(card);
        }

        public void PointerCancel() {
            if (_press != null) {
                _press.Dragging = false;
            }
            _press = null;
            _dragging = false;
        }

        /// <summary>
        /// Ignored while dealing or picking. In Pass it toggles the card's selection; in Play it
        /// tries to play and shakes on refusal; other phases do nothing.
        /// </summary>
        void Tap(BintCardView card) {
            if (_c.Dealing || _c.Picking) {
                return;
            }
            BintPhase phase = _c.View.Phase;
            if (phase == BintPhase.Pass) {
                _c.TogglePass(card.Id);
            } else if (phase == BintPhase.Play && !_c.Play(card.Id)) {
                card.Shake();
            }
        }

        /// <summary>
        /// Presses and releases at one point with no move between, so it always acts as a tap.
        /// </summary>
        public void DevTap(float x, float y) {
            PointerDown(new Vector2(x, y));
            PointerUp(new Vector2(x, y));
        }
    }
}
