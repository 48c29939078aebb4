/*
 * Computes a pose for every card id on a rummy-style table without touching scene objects, and
 * builds the table's post-processing volume. TableLayout.Update clears each pose's flags, then
 * writes the cards zone by zone: opponents' hands, the stock, a taken discard sent back to its
 * taker, the discard pile, the local hand (or a face-down seat-0 hand), the addable marks and
 * finally the groups on the felt. Group placement clips per-seat zones above the hand and insets
 * them. It then searches for a scale per seat and packs the groups into rows. Poses, Trays,
 * TrayMine and MeldScale persist and are rewritten on each Update, while TableLook owns a volume
 * object and profile until Dispose.
 */
using System;
using System.Collections.Generic;
using Fenverel.Domain;
using UnityEngine;

namespace Fenverel.Table
{
    /// <summary>
    /// Where everything lives on the table, as a pure data structure -- no PlayingCard, no
    /// Transform -- so the centering rule and the depth order can be tested without a scene.
    /// The scene applies a pose to whichever card wears a given id.
    ///
    /// Named TableLayout rather than Layout because Unity's UIElements already has that name.
    /// </summary>
    public sealed class TableLayout
    {
        /// <summary>Every pile card is mostly hidden -- so it is scaled down on the table.</summary>
        public const float PileScale = 0.625f;

        // The deck is a stack, face down, fanned a few degrees. Only its top five cards are drawn at all.
        public const float StockX = 408, StockY = 170;

        /// <summary>A selected card lifts this many design px along its own fan direction.</summary>
        public const float SelectedLift = 12f;
        /// <summary>
        /// Only the top StockFan cards get distinct poses; deeper cards reuse the deepest fanned
        /// slot and stay hidden, and StockTilt must hold at least this many entries.
        /// </summary>
        public const int StockFan = 5;
        /// <summary>
        /// Horizontal shift per step of depth: a card two below the top sits at x = 408 - 2 * 4.5 =
        /// 399.
        /// </summary>
        public const float StockFanStep = 4.5f;

        /// <summary>The open discard: it lies beside the deck rather than on it, bottom to its left.</summary>
        public const float DiscardX = 468, DiscardY = 164;

        /// <summary>
        /// Indexed by card id. Most zones index Poses[id] without a range check, so every id in the
        /// state must be below the count given to the constructor.
        /// </summary>
        public readonly CardPose[] Poses;

        /// <summary>
        /// The array size is fixed here; each id gets its own pose object, which Update mutates in
        /// place rather than replacing.
        /// </summary>
        public TableLayout(int cardCount)
        {
            Poses = new CardPose[cardCount];
            for (var i = 0; i < cardCount; i++) Poses[i] = new CardPose();
        }

        /// <summary>A hand in display order: grouped by suit, the suit pairs alternating, high cards first.</summary>
        public static List<int> SortHand(IReadOnlyList<int> ids)
        {
            // Sorts a copy, so the caller's list keeps its order.
            var sorted = new List<int>(ids);
            var place = SuitOrder(sorted);
            // Orders by the suit's place from SuitOrder, then by rank descending, then by id
            // ascending. Equal suit and rank therefore still give one fixed order whatever the
            // input order.
            sorted.Sort((a, b) =>
            {
                var bySuit = place[(int)Kc.Suit(a)].CompareTo(place[(int)Kc.Suit(b)]);
                if (bySuit != 0) return bySuit;
                // b before a gives descending rank, so an ace (14) precedes a king (13).
                var byRank = SortRank(b).CompareTo(SortRank(a));
                return byRank != 0 ? byRank : a.CompareTo(b);
            });
            return sorted;
        }

        /// <summary>Aces sort above kings.</summary>
        public static int SortRank(int id)
        {
            var rank = Kc.Rank(id);
            // Rank 1 is lifted to 14 so it compares above every other rank.
            return rank == 1 ? 14 : rank;
        }

        /// <summary>Each suit's place in the hand, the suits of the two pairs taking turns.</summary>
        public static int[] SuitOrder(IReadOnlyList<int> ids)
        {
            // Indexed by the suit's integer value, so the suit values are taken to lie in 0..3.
            var present = new bool[4];
            foreach (var id in ids) present[(int)Kc.Suit(id)] = true;
            var black = new List<Suit>();
            foreach (var suit in new[] { Suit.Club, Suit.Spade })
                if (present[(int)suit]) black.Add(suit);
            var red = new List<Suit>();
            foreach (var suit in new[] { Suit.Diamond, Suit.Heart })
                if (present[(int)suit]) red.Add(suit);
            // The colour with more suits present leads; on a tie black leads, because the test is
            // strict.
            var more = red.Count > black.Count ? red : black;
            var fewer = red.Count > black.Count ? black : red;
            var order = new List<Suit>();
            // Interleaves the two colours. With clubs, spades and hearts present, black [Clubs,
            // Spades] leads red [Hearts], giving Clubs, Hearts, Spades.
            for (var i = 0; i < 2; i++)
            {
                if (i < more.Count) order.Add(more[i]);
                if (i < fewer.Count) order.Add(fewer[i]);
            }
            // Suits absent from the hand are appended in enum order, so every suit still receives
            // a distinct place.
            foreach (Suit suit in Enum.GetValues(typeof(Suit)))
                if (!order.Contains(suit)) order.Add(suit);
            var place = new int[4];
            for (var i = 0; i < order.Count; i++) place[(int)order[i]] = i;
            return place;
        }

        /// <summary>
        /// Poses every card for the given state: the opponents' hands, the deck, the discard,
        /// the player's own hand and everyone's groups on the felt.
        /// </summary>
        public void Update(FenverelState s, ICollection<int> selected,
            List<List<int>> rows, HandStyle style, Dictionary<int, int> groupColors,
            ICollection<int> addable, bool takeable, int me = 0)
        {
            // Only flags are cleared, not X, Y or Zone, so a card no zone places keeps its last
            // position and zone but is hidden. TakenToTaker reads that leftover Zone.
            for (var i = 0; i < Poses.Length; i++)
            {
                Poses[i].Visible = false;
                Poses[i].Selected = false;
                Poses[i].Grouped = false;
                Poses[i].GroupColor = -1;
                Poses[i].Glow = false;
                Poses[i].Addable = false;
                Poses[i].MeldId = -1;
                Poses[i].HasSpawn = false;
            }

            // Order matters: TakenToTaker overwrites poses that OpponentHands wrote, Discard then
            // overrides pile cards, and Melds runs last so grouped cards win over everything else.
            OpponentHands(s, me);
            Stock(s);
            TakenToTaker(s, me);
            Discard(s, takeable);
            // With no pilot there is no hand to show, so seat 0's hand is laid out face down.
            if (me < 0) BackHand(s, style);
            else Hand(s, me, selected, rows, style, groupColors);

            // Only cards the hand step placed this call can be marked; ids beyond the pose array
            // are skipped.
            if (addable != null)
                foreach (var id in addable)
                    if (id < Poses.Length && Poses[id].Zone == CardZone.Hand)
                        Poses[id].Addable = true;

            Melds(s, style, me);
        }

        private void OpponentHands(FenverelState s, int me)
        {
            // Every opponent card is stacked, hidden, on its seat's anchor, which serves as the
            // point cards travel to and from.
            for (var seat = 0; seat < s.Hands.Count; seat++)
            {
                if (seat == me) continue;
                // For four or fewer seats this indexes AnchorsFour, so seat must stay below four
                // there.
                var anchor = SeatAnchor(seat, s.Config.SeatCount);
                foreach (var id in s.Hands[seat])
                {
                    var p = Poses[id];
                    p.X = anchor.x;
                    p.Y = anchor.y;
                    p.Angle = 0f;
                    p.Scale = PileScale;
                    p.FaceUp = false;
                    p.Visible = false;
                    p.Zone = CardZone.Opponent;
                    p.Priority = 1;
                }
            }
        }

        private void TakenToTaker(FenverelState s, int me)
        {
            // Walks every event in the state; each discard taken by another seat is handled on its
            // own.
            foreach (var ev in s.Events)
            {
                if (!(ev is TookDiscardEvent took)) continue;
                // The local seat and seats outside the hand list are skipped.
                if (took.Seat == me || took.Seat < 0 || took.Seat >= s.Hands.Count) continue;
                var card = took.Card;
                if (card < 0 || card >= Poses.Length) continue;
                var w = s.Hands[took.Seat];
                var there = false;
                for (var i = 0; i < w.Count; i++) if (w[i] == card) there = true;
                // Nothing happens when the card is already in the taker's hand, or when the taker
                // holds no card that could take its pose.
                if (there || w.Count == 0) continue;
                var zone = Poses[card].Zone;
                // Zone is not cleared by Update, so for a card on the pile this can still read
                // Discard from the previous call.
                if (zone != CardZone.Opponent && zone != CardZone.Discard) continue;
                // The taker's last hand card is given the taken card's current pose via CopyFrom,
                // and the taken card itself is then parked hidden at the taker's anchor.
                Poses[w[w.Count - 1]].CopyFrom(Poses[card]);
                var anchor = SeatAnchor(took.Seat, s.Config.SeatCount);
                var p = Poses[card];
                p.X = anchor.x;
                p.Y = anchor.y;
                p.Angle = 0f;
                p.Scale = PileScale;
                p.FaceUp = false;
                p.Visible = false;
                p.Zone = CardZone.Opponent;
                p.Priority = 1;
            }
        }

        private void Stock(FenverelState s)
        {
            // Index 0 is the bottom and the last index the top. With 8 cards the top (h = 0) sits
            // at x 408 with priority 15, while h = 4 sits at x 390 tilted 2.6° with priority 11.
            var count = s.Stock.Count;
            for (var i = 0; i < count; i++)
            {
                var h = count - 1 - i; // depth from the top
                var show = h < StockFan;
                var f = show ? h : StockFan - 1;
                var p = Poses[s.Stock[i]];
                p.X = StockX - f * StockFanStep;
                // Odd depths drop 0.8 so neighbouring edges do not line up exactly.
                p.Y = StockY + (f % 2 == 1 ? 0.8f : 0f);
                p.Angle = StockTilt[f] * Mathf.Deg2Rad;
                p.Scale = PileScale;
                p.FaceUp = false;
                p.Visible = show;
                p.Zone = CardZone.Stock;
                // Hidden cards all share priority 10; the visible ones rise to 15 at the top.
                p.Priority = 10 + (show ? StockFan - h : 0);
            }
        }

        private void Discard(FenverelState s, bool takeable)
        {
            var size = s.Discard.Count;
            // Later events overwrite earlier ones, so the last discard or returned take in the
            // list sets the card that flies in.
            var plunge = -1;
            var plungeSeat = -1;
            foreach (var ev in s.Events)
            {
                if (ev is DiscardedEvent d) { plunge = d.Card; plungeSeat = d.Seat; }
                else if (ev is TakeReturnedEvent r) { plunge = r.Card; plungeSeat = r.Seat; }
            }
            for (var i = 0; i < size; i++)
            {
                var id = s.Discard[i];
                var h = size - 1 - i;
                var p = Poses[id];
                // The top card lies flat at the discard spot; every card below shares one spot
                // tilted -8°, and only the one directly beneath the top is visible.
                p.X = h == 0 ? DiscardX : 466;
                p.Y = h == 0 ? DiscardY : 165;
                p.Angle = h == 0 ? 0f : -8f * Mathf.Deg2Rad;
                p.Scale = PileScale;
                p.FaceUp = true;
                p.Visible = h < 2;
                // Only the top card can glow, and only when the caller says it can be taken.
                p.Glow = takeable && h == 0;
                p.Zone = CardZone.Discard;
                // 200 + i keeps the pile above the stock (10 to 15) and draws later cards over
                // earlier ones.
                p.Priority = 200 + i;
                // Sets a spawn point at the discarding seat's anchor, so that card can enter from
                // that seat.
                if (id == plunge && plungeSeat >= 0)
                {
                    p.HasSpawn = true;
                    p.SpawnFrom = SeatAnchor(plungeSeat, s.Config.SeatCount);
                }
            }
        }

        private void Hand(FenverelState s, int me, ICollection<int> selected, List<List<int>> rows,
            HandStyle style, Dictionary<int, int> groupColors)
        {
            // me must index a seat in Hands.
            var hand = s.Hands[me];
            var mine = new HashSet<int>(hand);
            var shown = new HashSet<int>();
            var layers = new List<List<int>>();
            foreach (var row in rows)
            {
                var clean = new List<int>();
                // Row entries not in the hand, and repeats, are dropped; the first occurrence of
                // an id wins.
                foreach (var id in row) if (mine.Contains(id) && shown.Add(id)) clean.Add(id);
                layers.Add(clean);
            }
            // Guarantees a layer for the leftovers even when the caller passes no rows.
            if (layers.Count == 0) layers.Add(new List<int>());
            // Hand cards missing from every row are added to the last layer, in hand order.
            foreach (var id in hand)
                if (!shown.Contains(id)) layers[layers.Count - 1].Add(id);

            // Only the Layers style keeps separate rows; any other style flattens them into one
            // row through HandArrangement.Flat.
            var display = style == HandStyle.Layers ? layers : new List<List<int>> { HandArrangement.Flat(layers) };
            var scale = HandGeometry.Scale(style);
            for (var layer = 0; layer < display.Count; layer++)
            {
                var row = display[layer];
                var n = row.Count;
                // The lowest layer is the player's own fan; above it, one row per extra group.
                var baseY = style == HandStyle.Layers
                    ? HandGeometry.RowY(style, Mathf.Clamp(layer + 3 - display.Count, 0, 2))
                    : HandGeometry.FrontY(style);
                for (var i = 0; i < n; i++)
                {
                    var id = row[i];
                    var sel = selected != null && selected.Contains(id);
                    var slotX = HandGeometry.SlotX(style, i, n);
                    var angle = 0f;
                    var dx = slotX;
                    var dy = baseY;
                    // In the Arc style the slot's x sets both its tilt and its vertical offset.
                    if (style == HandStyle.Arc)
                    {
                        HandGeometry.ArcAt(slotX, out angle, out var rise);
                        dy += rise;
                    }
                    // A selected card moves SelectedLift along its own tilt: at angle 0 dx is
                    // unchanged and dy drops by 12.
                    if (sel)
                    {
                        dx += Mathf.Sin(angle) * SelectedLift;
                        dy -= Mathf.Cos(angle) * SelectedLift;
                    }
                    // -1 marks a card in no colour group; any colour of 0 or more sets Grouped.
                    var col = groupColors != null && groupColors.TryGetValue(id, out var c) ? c : -1;
                    var p = Poses[id];
                    p.X = dx;
                    p.Y = dy;
                    p.Angle = angle;
                    p.Scale = scale;
                    p.FaceUp = true;
                    p.Visible = true;
                    p.Selected = sel;
                    p.Grouped = col >= 0;
                    p.GroupColor = col;
                    // The card awaiting a pending take glows in the hand.
                    p.Glow = s.PendingTake == id;
                    p.Zone = CardZone.Hand;
                    // Each layer adds 20 to the priority, so higher rows draw over lower ones.
                    p.Priority = 400 + layer * 20 + i;
                }
            }
        }

        private void BackHand(FenverelState s, HandStyle style)
        {
            // Seat 0's hand is drawn as a straight face-down row, scaled to 0.82 and set 6 below
            // the straight front line.
            if (s.Hands.Count == 0) return;
            var hand = s.Hands[0];
            var n = hand.Count;
            var scale = HandGeometry.Scale(HandStyle.Straight) * 0.82f;
            var baseY = HandGeometry.FrontY(HandStyle.Straight) + 6f;
            for (var i = 0; i < n; i++)
            {
                var p = Poses[hand[i]];
                p.X = HandGeometry.SlotX(HandStyle.Straight, i, n);
                p.Y = baseY;
                p.Angle = 0f;
                p.Scale = scale;
                p.FaceUp = false;
                p.Visible = true;
                // Marked Opponent rather than Hand, so the addable pass never flags these cards.
                p.Zone = CardZone.Opponent;
                p.Priority = 400 + i;
            }
        }

        /// <summary>
        /// The largest scale used by any seat in the last Update that placed a group; otherwise it
        /// keeps its previous value, starting at 1.
        /// </summary>
        public float MeldScale { get; private set; } = 1f;

        // The players' groups on the felt, in fill order, one straight bounding box each.
        public readonly List<Rect> Trays = new List<Rect>();
        /// <summary>
        /// Runs parallel to Trays: entry k says whether tray k belongs to the local seat.
        /// </summary>
        public readonly List<bool> TrayMine = new List<bool>();
        /// <summary>
        /// Per seat, maps the seat-local group index to the group's index in s.Melds; the array
        /// bounds the seats at eight.
        /// </summary>
        private readonly List<int>[] _perSeat = new List<int>[8];
        /// <summary>
        /// Per seat, the card counts of its groups in state order, which is the input PackTable
        /// packs.
        /// </summary>
        private readonly List<List<int>> _sizes = new List<List<int>>();

        private void Melds(FenverelState s, HandStyle style, int me)
        {
            var seatCount = s.Config.SeatCount;
            var m = Metrics(seatCount);
            // Every zone is pulled in so the trays drawn around the groups stay inside it.
            var zones = Inset(Zones(seatCount, style), Mathf.Max(0f, 0.34f * m.Gap - 3f));
            Trays.Clear();
            TrayMine.Clear();
            while (_sizes.Count < seatCount) _sizes.Add(new List<int>());
            for (var seat = 0; seat < seatCount; seat++)
            {
                if (_perSeat[seat] == null) _perSeat[seat] = new List<int>();
                _perSeat[seat].Clear();
                _sizes[seat].Clear();
            }
            for (var g = 0; g < s.Melds.Count; g++)
            {
                var owner = s.Melds[g].Owner;
                // A group's owner must be a seat below the cast size and below eight.
                _perSeat[owner].Add(g);
                _sizes[owner].Add(s.Melds[g].Cards.Count);
            }
            var placed = PackTable(_sizes, zones, m, out var scales, seatCount);
            var max = 0f;
            for (var seat = 0; seat < seatCount; seat++)
            {
                var here = placed[seat];
                // Seats without groups get no placement and no tray.
                if (here == null) continue;
                var sc = scales[seat];
                max = Mathf.Max(max, sc);
                var tilePad = (0.34f * m.Gap) * sc; // the cards' own breathing room, scaled the same
                foreach (var p in here)
                {
                    // p.Meld is the seat-local index, so it goes through _perSeat to reach the
                    // state's group.
                    var meld = s.Melds[_perSeat[seat][p.Meld]];
                    // The frame backs the cards' own footprint by the same margin they keep between
                    // themselves, so the group finds its neighbours the way the cards do.
                    Trays.Add(new Rect(p.Left - tilePad, p.Top - tilePad,
                        (m.CardW + m.Step * (p.Count - 1)) * sc + 2f * tilePad,
                        m.TileH * sc + 2f * tilePad));
                    TrayMine.Add(seat == me);
                    for (var i = 0; i < p.Count; i++)
                    {
                        var idx = p.First + i;
                        var pose = Poses[meld.Cards[idx]];
                        // Cards overlap by Step: card i's centre is half a card plus i steps from
                        // the piece's left edge, all times the seat scale.
                        pose.X = p.Left + (m.CardW / 2f + m.Step * i) * sc;
                        pose.Y = p.Top + m.TileH / 2f * sc;
                        pose.Angle = 0f;
                        pose.Scale = m.Scale * sc;
                        pose.FaceUp = true;
                        pose.Visible = true;
                        pose.Zone = CardZone.Meld;
                        pose.MeldId = meld.Id;
                        // 100 + idx puts groups above the piles' stock and below the discard and
                        // hand.
                        pose.Priority = 100 + idx;
                    }
                }
            }
            if (max > 0f) MeldScale = max;
        }

        /// <summary>Every zone pulled in by <paramref name="pad"/> -- the groups keep clear of the frames' own edges.</summary>
        public static MeldZone[][] Inset(MeldZone[][] zones, float pad)
        {
            // Builds new arrays and leaves the input untouched; widths and heights floor at zero,
            // and the Right flag carries over.
            var inset = new MeldZone[zones.Length][];
            for (var seat = 0; seat < zones.Length; seat++)
            {
                inset[seat] = new MeldZone[zones[seat].Length];
                for (var z = 0; z < zones[seat].Length; z++)
                {
                    var zn = zones[seat][z];
                    inset[seat][z] = new MeldZone(zn.X + pad, zn.Y + pad,
                        Mathf.Max(0f, zn.W - 2f * pad), Mathf.Max(0f, zn.H - 2f * pad), zn.Right);
                }
            }
            return inset;
        }

        /// <summary>
        /// Four or fewer seats use Floor, five or six Mid, seven or more Mini.
        /// </summary>
        public static MeldMetrics Metrics(int seatCount) => seatCount <= 4
            ? MeldMetrics.Floor : seatCount < 7 ? MeldMetrics.Mid : MeldMetrics.Mini;

        public static List<MeldPiece>[] PackTable(IList<List<int>> sizes, MeldZone[][] zones,
            MeldMetrics m, out float[] scales, int seatCount)
        {
            scales = new float[seatCount];
            var result = new List<MeldPiece>[seatCount];
            for (var seat = 0; seat < seatCount; seat++)
            {
                // Seats past the size list, or with no groups, keep scale 0 and a null result.
                if (seat >= sizes.Count || sizes[seat].Count == 0) continue;
                float fit = FitScale(sizes[seat], zones[seat], m);
                var sc = fit;
                // Levels is descending, so the first level at or under the fitted scale is chosen:
                // a fit of 0.8 draws at 0.72. Below 0.44 no level matches and the fitted value is
                // kept.
                foreach (var level in Levels) if (level <= fit + 1e-4f) { sc = level; break; }
                scales[seat] = sc;
                // First tries whole groups, then split groups, then a forced split that lets the
                // last zone grow downward.
                result[seat] = Pack(sizes[seat], zones[seat], m, sc, false, false)
                               ?? Pack(sizes[seat], zones[seat], m, sc, true, false)
                               ?? Pack(sizes[seat], zones[seat], m, sc, true, true);
            }
            return result;
        }

        public static float FitScale(List<int> sizes, MeldZone[] zones, MeldMetrics m)
        {
            // Steps down from 1 by ScaleStep to MinScale, first without splitting and then with
            // it, so an unsplit fit at any scale down to MinScale wins over a larger split fit.
            foreach (var split in new[] { false, true })
                for (var sc = 1f; sc >= m.MinScale - 1e-4f; sc -= ScaleStep)
                    if (Pack(sizes, zones, m, sc, split, false) != null) return sc;
            // Below MinScale only split packs are tried, down to LastResort; if none fits,
            // LastResort is returned.
            for (var sc = m.MinScale - ScaleStep; sc >= LastResort - 1e-4f; sc -= ScaleStep)
                if (Pack(sizes, zones, m, sc, true, false) != null) return sc;
            return LastResort;
        }

        public static List<MeldPiece> Pack(List<int> sizes, MeldZone[] zones, MeldMetrics m, float sc,
            bool split, bool force)
        {
            // With no zone at all only a forced pack succeeds, and it places nothing.
            if (zones.Length == 0) return force ? new List<MeldPiece>() : null;
            // Each entry is one piece: a run of cards from one group, placed in a zone and row.
            var plan = new List<(int zone, int row, int meld, int first, int count)>();
            var zi = 0;
            var row = 0;
            var cursor = 0f;
            // Every zone's whole height serves as rows, packed tight; a forced pack lets the last
            // zone take as many rows as it needs.
            var rowH = (m.TileH + m.RowGap) * sc;
            // A piece of n cards is one card wide plus n - 1 steps: 3 cards span CardW + 2 * Step
            // before scaling.
            float Width(int count) => (m.CardW + m.Step * (count - 1)) * sc;
            // The RowGap added to the height allows for the last row needing no gap below it, so a
            // zone exactly two tiles plus one gap high holds two rows.
            int Rows(int at) => force && at == zones.Length - 1
                ? int.MaxValue
                : Mathf.FloorToInt((zones[at].H + m.RowGap * sc + 0.01f) / rowH);

            // Advances to the next row, or to the next zone's first row; returns false once zones
            // run out.
            bool Next()
            {
                row++;
                cursor = 0f;
                if (row < Rows(zi)) return true;
                zi++;
                row = 0;
                return zi < zones.Length;
            }

            for (var meld = 0; meld < sizes.Count; meld++)
            {
                var size = sizes[meld];
                var i = 0;
                while (i < size)
                {
                    if (zi >= zones.Length) return null;
                    var zone = zones[zi];
                    // A zone too low for even one row serves nothing: pass it by, not across it.
                    if (Rows(zi) < 1) { zi++; row = 0; cursor = 0f; continue; }
                    var remaining = size - i;
                    // The gap is charged only between pieces, never before the first in a row.
                    var need = cursor > 0 ? m.Gap * sc : 0f;
                    // The group's whole remainder fits after the pieces already in this row.
                    if (cursor + need + Width(remaining) <= zone.W + 0.01f)
                    {
                        plan.Add((zi, row, meld, i, remaining));
                        cursor += need + Width(remaining);
                        i = size;
                        continue;
                    }
                    // When the remainder does not fit behind other pieces it starts a new row, not
                    // a split.
                    if (cursor > 0)
                    {
                        // The rest does not fit behind what is already in this row: start a fresh one.
                        if (!Next()) return null;
                        continue;
                    }
                    // Empty row: take what fits, even if the rest still does not.
                    var fit = Mathf.FloorToInt(((zone.W / sc) - m.CardW) / m.Step + 0.001f) + 1;
                    // When splitting is off, or fewer than two cards fit, the row is skipped. An
                    // unsplit pack gives up unless the group is still whole and some zone is wide
                    // enough for it.
                    if (!split || fit < 2)
                    {
                        if (!Next()) return null;
                        if (!split && (i != 0 || !WidestFits(zones, Width(remaining)))) return null;
                        continue;
                    }
                    // Takes as many cards as fit; if cards remain, the next row continues the same
                    // group.
                    var take = Mathf.Min(fit, remaining);
                    plan.Add((zi, row, meld, i, take));
                    i += take;
                    cursor = Width(take);
                    if (i < size && !Next()) return null;
                }
            }

            // Positions: each row packed against its own zone's left or right edge.
            var placed = new List<MeldPiece>(plan.Count);
            // Pieces sharing a zone and row are laid out together; runWidth starts at minus one
            // gap, so n pieces count n - 1 gaps.
            for (var i = 0; i < plan.Count; i++)
            {
                var (z, r, meld, first, count) = plan[i];
                var runEnd = i;
                var runWidth = -m.Gap * sc;
                while (runEnd < plan.Count && plan[runEnd].zone == z && plan[runEnd].row == r)
                {
                    runWidth += Width(plan[runEnd].count) + m.Gap * sc;
                    runEnd++;
                }
                var zn = zones[z];
                // A Right zone aligns the run's right end with the zone's right edge; other zones
                // start from the left edge.
                var left = zn.Right ? zn.X + zn.W - runWidth : zn.X;
                var top = zn.Y + r * rowH;
                for (var j = i; j < runEnd; j++)
                {
                    placed.Add(new MeldPiece { Meld = plan[j].meld, First = plan[j].first, Count = plan[j].count, Left = left, Top = top });
                    left += Width(plan[j].count) + m.Gap * sc;
                }
                // Jumps past the run just placed.
                i = runEnd - 1;
            }
            return placed;
        }

        /// <summary>
        /// True when some zone is at least w wide, allowing the same 0.01 tolerance as Pack.
        /// </summary>
        private static bool WidestFits(MeldZone[] zones, float w)
        {
            foreach (var z in zones) if (w <= z.W + 0.01f) return true;
            return false;
        }

        /// <summary>
        /// Per-depth stock tilt in degrees, from the top card down.
        /// </summary>
        private static readonly float[] StockTilt = { 0f, -2.5f, 1.8f, -1.2f, 2.6f };

        // Where each seat's cards are dealt from, per cast size. The first position is the pilot's.
        //
        // Four seats sit at the cardinal points: the pilot at the foot, the others at the flanks
        // and opposite.
        public static Vector2 SeatAnchor(int seat, int seatCount) => seatCount <= 4
            ? AnchorsFour[seat]
            // More than four: the pilot keeps the foot, everyone else is dealt from their place in the cast.
            : seat == 0 ? AnchorsFour[0] : SeatCast.Origins(seatCount)[seat] + new Vector2(48f, 46f);

        /// <summary>
        /// Seat 0's anchor shares the stock's x.
        /// </summary>
        private static readonly Vector2[] AnchorsFour =
        {
            new Vector2(StockX, 337f),
            new Vector2(750f, 180f),
            new Vector2(421f, 86f),
            new Vector2(90f, 180f),
        };


        /// <remarks>
        /// <see cref="MeldZone.Right"/>: true → packed right-to-left from the zone's right edge.
        /// </remarks>
        // One set of zones per cast size, one row of zones per seat.
        private static readonly MeldZone[][] ZonesFour =
        {
            new[] { new MeldZone(152, 216, 198, 58, false), new MeldZone(530, 216, 164, 58, false) },
            new[] { new MeldZone(530, 152, 146, 58, true) },
            new[] { new MeldZone(198, 96, 158, 50, true), new MeldZone(498, 96, 150, 50, false) },
            new[] { new MeldZone(176, 152, 190, 58, false) },
        };

        /// <summary>
        /// Zones in each seat's row are filled in array order, so the first zone takes the seat's
        /// first groups.
        /// </summary>
        private static readonly MeldZone[][] ZonesFive =
        {
            new[] { new MeldZone(152, 218, 202, 59, false), new MeldZone(530, 218, 164, 59, false) },
            new[] { new MeldZone(530, 155, 146, 60, true) },
            new[] { new MeldZone(498, 96, 84, 54, true), new MeldZone(444, 96, 50, 34, true) },
            new[] { new MeldZone(262, 96, 104, 56, false), new MeldZone(366, 96, 74, 40, false) },
            new[] { new MeldZone(176, 155, 190, 60, false) },
        };

        private static readonly MeldZone[][] ZonesSix =
        {
            new[] { new MeldZone(246, 218, 104, 59, false), new MeldZone(530, 218, 66, 59, false) },
            new[] { new MeldZone(600, 218, 96, 59, true) },
            new[] { new MeldZone(530, 155, 124, 60, true) },
            new[] { new MeldZone(198, 96, 158, 56, true), new MeldZone(498, 96, 150, 54, false) },
            new[] { new MeldZone(190, 155, 176, 60, false) },
            new[] { new MeldZone(152, 218, 90, 59, false) },
        };

        private static readonly MeldZone[][] ZonesSeven =
        {
            new[] { new MeldZone(246, 218, 104, 59, false), new MeldZone(530, 218, 66, 59, false) },
            new[] { new MeldZone(600, 218, 96, 59, true) },
            new[] { new MeldZone(602, 96, 46, 56, false), new MeldZone(596, 155, 58, 60, true) },
            new[] { new MeldZone(530, 155, 62, 60, false), new MeldZone(424, 96, 54, 34, false) },
            new[] { new MeldZone(266, 155, 100, 60, true), new MeldZone(366, 96, 54, 34, true) },
            new[] { new MeldZone(198, 96, 46, 56, true), new MeldZone(190, 155, 70, 60, false) },
            new[] { new MeldZone(152, 218, 90, 59, false) },
        };

        /// <summary>
        /// The scales a seat's groups are drawn at: the fitted scale is rounded down to the
        /// first of these it reaches.
        /// </summary>
        private static readonly float[] Levels = { 1f, 0.84f, 0.72f, 0.67f, 0.62f, 0.57f, 0.5f, 0.44f };
        public static bool DevShowZones;

        /// <summary>
        /// Step used by FitScale's downward search.
        /// </summary>
        private const float ScaleStep = 0.02f;
        /// <summary>
        /// Five, six and seven seats have their own tables; every other count uses the four-seat
        /// table.
        /// </summary>
        public static MeldZone[][] Zones(int seatCount, HandStyle style)
        {
            var source = seatCount switch { 5 => ZonesFive, 6 => ZonesSix, 7 => ZonesSeven, _ => ZonesFour };
            // Every zone is cut off at the hand's own top edge: a group may never slide under
            // the cards the player is holding. The lift steps above that edge for a card a
            // player has picked up.
            var limit = HandGeometry.Top(style) - SelectedLift;
            var result = new MeldZone[source.Length][];
            for (var seat = 0; seat < source.Length; seat++)
            {
                var list = new List<MeldZone>(source[seat].Length);
                foreach (var zone in source[seat])
                {
                    // A zone with no area holds nothing and is dropped.
                    if (zone.W <= 0f || zone.H <= 0f) continue;
                    // Only zones that reach over the hand's own width are cut.
                    var clip = zone.X < 832f - 130f && zone.X + zone.W > 130f && zone.Y + zone.H > limit;
                    // A cut zone may end with zero height; Pack then finds it has no rows and
                    // skips it.
                    list.Add(clip ? new MeldZone(zone.X, zone.Y, zone.W, Mathf.Max(0f, limit - zone.Y), zone.Right) : zone);
                }
                result[seat] = list.ToArray();
            }
            return result;
        }
        /// <summary>
        /// The smallest scale FitScale ever returns.
        /// </summary>
        private const float LastResort = 0.2f;

        public const float TrayReach = 3f;
        public const float CarpetTop = 93f, CarpetBottom = 350f;

        /// <summary>Where the carpet's side edges sit on a line of its height.</summary>
        public static float CarpetLeft(float y) => 195f - (195f - 100f) * (y - CarpetTop) / (CarpetBottom - CarpetTop);
        /// <summary>
        /// Widens linearly from 655 at CarpetTop to 750 at CarpetBottom: halfway down, at y 221.5,
        /// the edge sits at 702.5.
        /// </summary>
        public static float CarpetRight(float y) => 655f + (750f - 655f) * (y - CarpetTop) / (CarpetBottom - CarpetTop);
    }

    /// <summary>
    /// The table's global post-processing volume: tonemapping off, a soft bloom and a light vignette.
    /// </summary>
    public sealed class TableLook : IDisposable
    {
        /// <summary>
        /// The volume's host object, created here and destroyed in Dispose.
        /// </summary>
        private readonly GameObject _go;
        private readonly UnityEngine.Rendering.VolumeProfile _profile;

        /// <summary>
        /// Builds one global volume whose profile disables tonemapping and adds bloom and a
        /// vignette.
        /// </summary>
        public TableLook()
        {
            _go = new GameObject("table-volume");
            var volume = _go.AddComponent<UnityEngine.Rendering.Volume>();
            volume.isGlobal = true;
            // Priority 10 makes this volume win over any global volume of lower priority.
            volume.priority = 10f;
            // The profile is created at runtime rather than loaded, so this class owns it and must
            // destroy it.
            _profile = ScriptableObject.CreateInstance<UnityEngine.Rendering.VolumeProfile>();
            var tonemapping = _profile.Add<UnityEngine.Rendering.Universal.Tonemapping>(true);
            tonemapping.mode.Override(UnityEngine.Rendering.Universal.TonemappingMode.None);
            var bloom = _profile.Add<UnityEngine.Rendering.Universal.Bloom>(true);
            bloom.threshold.Override(1.1f);
            bloom.intensity.Override(0.8f);
            bloom.scatter.Override(0.65f);
            var vignette = _profile.Add<UnityEngine.Rendering.Universal.Vignette>(true);
            vignette.intensity.Override(0.22f);
            vignette.smoothness.Override(0.5f);
            // Assigns the shared profile, so the profile created here is used directly.
            volume.sharedProfile = _profile;
        }

        /// <summary>
        /// Destroys both the host object and the runtime profile; each is checked first with
        /// Unity's null test.
        /// </summary>
        public void Dispose()
        {
            if (_go != null) UnityEngine.Object.Destroy(_go);
            if (_profile != null) UnityEngine.Object.Destroy(_profile);
        }
    }
}
