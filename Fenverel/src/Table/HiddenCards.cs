/*
 * Keeps a guessed placement of every card this seat cannot see, meaning the order of the stock and
 * each other seat's hand, that matches the counts in each new model state. Update either rebuilds
 * the guess straight from the model's lists through Reset, or carries the previous guess forward
 * through Reconcile. When carried forward, cards that left the hidden set become gaps, and surplus
 * cards are freed from the stock's top or the ends of long hands. Draw and take events then attach
 * freed cards to the seats that acted, and the rest fill short hands and then the stock's gaps.
 * Build copies the guess into a new state; the end of a stock list is its top.
 */
using System.Collections.Generic;
using System.Linq;
using Fenverel.Domain;

namespace Fenverel.Table
{
	/// <summary>
	/// A consistent guess of where the cards hidden from this seat are: in the stock, in which order,
	/// and in which other seat's hand. The guess is carried from state to state and only changed as far
	/// as the events and the counts require.
	/// </summary>
	public sealed class HiddenCards
	{
		private enum Source { New, Stock, Seat }
		private const int NotHidden = -2, InStock = -1;

		private readonly int _me;
		private FenverelState _raw, _display;
		/// <summary>
		/// _bucket holds, per card id, NotHidden, InStock or the seat whose guessed hand has the
		/// card.
		/// </summary>
		private int[] _bucket = new int[0];
		private readonly List<int> _stock = new List<int>();
		/// <summary>
		/// This seat's own list always stays empty; Build takes that hand from the model.
		/// </summary>
		private List<int>[] _hands = new List<int>[0];
		private readonly HashSet<int> _explained = new HashSet<int>();
		private int _seats = -1, _round = -1;

		public HiddenCards(int me = 0) { _me = me; }

		/// <summary>The last guess: the model, with the other seats' hands and the stock put in.</summary>
		public FenverelState Display { get { return _display; } }

		/// <summary>Whether the last update placed this card by an event rather than by filling in.</summary>
		public bool Explained(int card) { return _explained.Contains(card); }

		/// <summary>The model's state with the guessed hidden cards put in.</summary>
		public FenverelState Update(FenverelState g, bool move)
		{
			// The same state object returns the cached guess and leaves Explained untouched.
			if (ReferenceEquals(g, _raw) && _display != null) return _display;
			_explained.Clear();
			int seats = g.Config.SeatCount;
			bool dealt = false;
			foreach (var e in g.Events) if (e is DealtEvent) dealt = true;
			// The previous guess is carried over only for a move within the same deal, seats and round
			// that reconciles with it; otherwise it starts again from the model's state.
			if (_raw == null || !move || dealt || seats != _seats || g.Round != _round
				|| _bucket.Length != g.Config.CardCount || !Reconcile(g))
				Reset(g);
			// Reconcile is reached only with matching seat and card counts, so the arrays it
			// refills are already sized; the values recorded here are what the next call compares
			// against.
			_raw = g; _seats = seats; _round = g.Round;
			_display = Build(g);
			return _display;
		}

		private void Reset(FenverelState g)
		{
			int seats = g.Config.SeatCount;
			// Arrays are reallocated only when the card or seat count changes.
			if (_bucket.Length != g.Config.CardCount) _bucket = new int[g.Config.CardCount];
			if (_hands.Length != seats)
			{
				_hands = new List<int>[seats];
				for (int s = 0; s < seats; s++) _hands[s] = new List<int>();
			}
			for (int c = 0; c < _bucket.Length; c++) _bucket[c] = NotHidden;
			_stock.Clear();
			_stock.AddRange(g.Stock);
			foreach (var c in g.Stock) _bucket[c] = InStock;
			for (int s = 0; s < seats; s++)
			{
				_hands[s].Clear();
				if (s == _me) continue;
				_hands[s].AddRange(g.Hands[s]);
				foreach (var c in g.Hands[s]) _bucket[c] = s;
			}
		}

		/// <summary>
		/// Carries the previous guess over to the new state, or returns false where the two cannot be
		/// reconciled.
		/// </summary>
		private bool Reconcile(FenverelState g)
		{
			int seats = g.Config.SeatCount;
			// The hidden cards must all be valid and distinct.
			var known = new HashSet<int>();
			// known is every card hidden in the new state; an out-of-range or repeated card makes
			// Update reset.
			foreach (var c in g.Stock) if (c < 0 || c >= _bucket.Length || !known.Add(c)) return false;
			for (int s = 0; s < seats; s++) if (s != _me) foreach (var c in g.Hands[s])
				if (c < 0 || c >= _bucket.Length || !known.Add(c)) return false;
			// The previous stock, with cards no longer hidden left as gaps; a draw by this seat moves
			// the top remaining card into the last gap.
			var stock = new List<int>(_stock.Count);
			var unknown = 0;
			// unknown counts the old stock cards that are still hidden, and these keep their
			// places; the others become gaps.
			foreach (var c in _stock) { bool k = known.Contains(c); stock.Add(k ? c : InStock); if (k) unknown++; }
			foreach (var e in g.Events)
			{
				var d = e as DrewStockEvent;
				if (d == null || d.Seat != _me) continue;
				int from = stock.LastIndexOf(InStock), head = stock.Count - 1;
				while (head >= 0 && stock[head] < 0) head--;
				// A guessed stock of [3, 7, 8] with 8 on top, where this seat draws 3, becomes
				// [gap, 7, 8] and then [8, 7, gap], so the drawn card is the one that left the
				// top.
				if (from >= 0 && head > from) { stock[from] = stock[head]; stock[head] = InStock; }
			}
			var hands = new List<int>[seats];
			for (int s = 0; s < seats; s++)
			{
				hands[s] = new List<int>();
				if (s == _me) continue;
				foreach (var c in _hands[s]) if (known.Contains(c)) hands[s].Add(c);
			}
			// Cards taken off the top of the stock or out of a hand that is now too long are free to place.
			var returned = new List<int>();
			var source = new Dictionary<int, Source>();
			// While more cards are kept than the new stock holds, the topmost kept ones are freed
			// for other seats' draws, skipping gaps.
			for (int i = stock.Count - 1; i >= 0 && unknown > g.Stock.Count; i--)
				if (stock[i] >= 0) { returned.Add(stock[i]); source[stock[i]] = Source.Stock; stock.RemoveAt(i); unknown--; }
			for (int s = 0; s < seats; s++)
			{
				var hand = hands[s];
				// A hand that shrank loses cards from its end, and these are also freed.
				while (s != _me && hand.Count > g.Hands[s].Count)
				{
					source[hand[hand.Count - 1]] = Source.Seat;
					hand.RemoveAt(hand.Count - 1);
				}
			}
			// A hidden card that is neither still placed nor freed was visible before, so it
			// counts as New.
			var held = new HashSet<int>();
			foreach (var c in stock) if (c >= 0) held.Add(c);
			for (int s = 0; s < seats; s++) foreach (var c in hands[s]) held.Add(c);
			// Cards newly hidden since the last state.
			foreach (var c in known)
				if (!held.Contains(c) && !source.ContainsKey(c)) source[c] = Source.New;
			foreach (var e in g.Events)
			{
				var t = e as TookDiscardEvent;
				Source took;
				// A take claims its card only if the card is New and the taker's hand is still
				// short.
				if (t != null && t.Seat != _me && t.Seat >= 0 && t.Seat < seats && source.TryGetValue(t.Card, out took)
					&& took == Source.New && hands[t.Seat].Count < g.Hands[t.Seat].Count)
				{
					hands[t.Seat].Add(t.Card); source.Remove(t.Card); _explained.Add(t.Card);
				}
			}
			foreach (var e in g.Events)
			{
				var d = e as DrewStockEvent;
				// Each draw by another short-handed seat takes the topmost freed stock card not
				// yet placed.
				if (d == null || d.Seat == _me || d.Seat < 0 || d.Seat >= seats || hands[d.Seat].Count >= g.Hands[d.Seat].Count) continue;
				for (int i = 0; i < returned.Count; i++) { int c = returned[i]; if (!source.ContainsKey(c)) continue;
					hands[d.Seat].Add(c); source.Remove(c); _explained.Add(c); break; }
			}
			// The cards still to place: those that were already hidden first, then the new ones.
			var order = new List<int>();
			foreach (var kv in source) if (kv.Value == Source.New) order.Add(kv.Key);
			order.Sort();
			var rest = new List<int>();
			foreach (var kv in source) if (kv.Value != Source.New) rest.Add(kv.Key);
			rest.Sort();
			// shortfall is the number of stock places not covered by kept cards; together with the
			// hands' Deficit it must equal the number of unplaced cards exactly.
			int shortfall = g.Stock.Count - unknown;
			// Older hidden cards, in ascending order, come before the new ones, so short hands
			// take them first, filling seats in index order.
			var filling = new List<int>(rest); filling.AddRange(order);
			if (shortfall < 0 || filling.Count != shortfall + Deficit(hands, g)) return false;
			// Short hands are filled first, the stock's gaps with what is left.
			for (int s = 0; s < seats; s++)
			{
				if (s == _me) continue;
				while (hands[s].Count < g.Hands[s].Count) { hands[s].Add(filling[0]); filling.RemoveAt(0); }
			}
			var drawn = new List<int>();
			drawn.AddRange(filling);
			int d2 = 0;
			for (int i = stock.Count - 1; i >= 0 && d2 < drawn.Count; i--)
				if (stock[i] < 0) stock[i] = drawn[drawn.Count - 1 - d2++];
			stock.RemoveAll(x => x < 0);
			if (d2 < drawn.Count) stock.InsertRange(0, drawn.GetRange(0, drawn.Count - d2));
			if (stock.Count != g.Stock.Count) return false;
			for (int s = 0; s < seats; s++)
				if (s != _me && hands[s].Count != g.Hands[s].Count) return false;
			// The fields change only after every check passes, so a false return never leaves them
			// half-updated.
			for (int c = 0; c < _bucket.Length; c++) _bucket[c] = NotHidden;
			_stock.Clear();
			_stock.AddRange(stock);
			foreach (var c in stock) _bucket[c] = InStock;
			for (int s = 0; s < seats; s++)
			{
				_hands[s].Clear();
				if (s == _me) continue;
				_hands[s].AddRange(hands[s]);
				foreach (var c in hands[s]) _bucket[c] = s;
			}
			return true;
		}

		private int Deficit(List<int>[] hands, FenverelState g)
		{
			int d = 0;
			for (int s = 0; s < hands.Length; s++)
				if (s != _me && hands[s].Count < g.Hands[s].Count) d += g.Hands[s].Count - hands[s].Count;
			return d;
		}

		private FenverelState Build(FenverelState g)
		{
			int seats = g.Config.SeatCount;
			var hands = new IReadOnlyList<int>[seats];
			// Other seats get fresh arrays, so the returned state shares nothing with the lists
			// that later updates change.
			for (int s = 0; s < seats; s++) hands[s] = s == _me ? g.Hands[s] : _hands[s].ToArray();
			var stock = _stock.ToArray();
			return g.With(b => { b.Stock = stock; b.Hands = hands; });
		}
	}
}
