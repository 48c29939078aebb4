/*
 * Rebuilds a game state for watchers. Real hand and stock contents are dropped and refilled, in
 * ascending card order, from the cards found in neither the discard pile nor any meld. Seats take
 * the next cards in turn, sized by the server's hand counts where given, and the stock takes what
 * follows. Sizes are kept, but no card identity is shown.
 */
using System;
using System.Collections.Generic;
using Fenverel.Domain;

namespace Fenverel.Online
{
    /// <summary>
    /// A spectator's snapshot, sieved: every hand and the stock are refilled, in card order,
    /// from the cards that are neither discarded nor melded, so the view keeps its shape
    /// without showing anybody's real cards.
    /// </summary>
    public static class SpectatorView
    {
        /// <summary>Redact every hand and the stock. Hand sizes come from
        /// <paramref name="counts"/> where given, else from the state; each is cut short when
        /// the pool of unplaced cards runs out.</summary>
        public static FenverelState Hide(FenverelState s, IReadOnlyList<int> counts = null)
        {
            if (s == null) return null;
            int seats = s.Config.SeatCount;
            // Cards nobody can be holding: discarded or melded.
            var placed = new HashSet<int>();
            foreach (var card in s.Discard) placed.Add(card);
            foreach (var meld in s.Melds)
                foreach (var card in meld.Cards) placed.Add(card);
            var pool = new List<int>();
            // Card ids run from 0 to CardCount − 1, and the pool holds them in that order.
            for (int card = 0; card < s.Config.CardCount; card++)
                if (!placed.Contains(card)) pool.Add(card);
            int next = 0;
            var rows = new IReadOnlyList<int>[seats];
            for (int i = 0; i < seats; i++)
            {
                // A counts entry wins. Seats past the end of counts use the state's hand size, and
                // seats with no hand get 0.
                int n = counts != null && i < counts.Count ? counts[i]
                    : (i < s.Hands.Count ? s.Hands[i].Count : 0);
                // A negative size clamps to 0, and the row is cut to what remains of the pool:
                // with a pool of 10, next at 8 and n of 5, the row gets 2 cards.
                var row = new int[Math.Min(Math.Max(n, 0), pool.Count - next)];
                for (int k = 0; k < row.Length; k++) row[k] = pool[next++];
                rows[i] = row;
            }
            // The stock keeps its real size unless the pool has run short.
            var stock = new int[Math.Min(s.Stock.Count, pool.Count - next)];
            for (int k = 0; k < stock.Length; k++) stock[k] = pool[next++];
            return s.With(b =>
            {
                b.Hands = rows;
                b.Stock = stock;
                b.PendingTake = null;
            });
        }
    }
}
