/*
 * Estimates, for one seat, how many physical copies of each face are still hidden. Every face
 * starts at the deck count, and the seat's own cards are taken off. With counting on, melds on the
 * mat and discards are taken off as well. Counts are clamped at zero and summed into UnseenTotal.
 */
using System.Collections.Generic;

namespace Fenverel.Domain;

/// <summary>
/// Per-face unseen counts rebuilt from the current state: the deck total, minus the seat's
/// own copies, and with counting, minus every meld on the mat and every discard. Faces are
/// suit-major, rank 1..13.
/// </summary>
public sealed class BotView
{
    public readonly int[] Unseen;
    public readonly int UnseenTotal;

    private BotView(int[] unseen, int total)
    {
        Unseen = unseen;
        UnseenTotal = total;
    }

    public static BotView Of(FenverelState s, int seat, bool counting)
    {
        int[] known = new int[52];
        // id % 52 folds every physical copy onto its face.
        foreach (int k in s.Hands[seat]) known[k % 52]++;
        if (counting)
        {
            foreach (Meld m in s.Melds)
                foreach (int k in m.Cards) known[k % 52]++;
            foreach (int k in s.Discard) known[k % 52]++;
        }
        int decks = s.Config.DeckCount;
        int[] unseen = new int[52];
        int total = 0;
        for (int f = 0; f < 52; f++)
        {
            // The clamp keeps the count at zero when more copies are known than the decks hold.
            int left = decks - known[f];
            unseen[f] = left > 0 ? left : 0;
            total += unseen[f];
        }
        return new BotView(unseen, total);
    }

    /// <summary>Face index of a suit/rank pair: suit-major, rank 1..13.</summary>
    public static int Face(Suit suit, int rank) => (int)suit * 13 + (rank - 1);

    /// <summary>The lowest physical copy of a face that is not in <paramref name="hand"/>,
    /// or -1 when every copy is held.</summary>
    public static int IdFor(int face, IReadOnlyList<int> hand, int decks)
    {
        for (int d = 0; d < decks; d++)
        {
            // Physical ids run deck by deck, so copy d of a face is d·52 + face.
            int id = d * 52 + face;
            if (!Lists.Contains(hand, id)) return id;
        }
        return -1;
    }
}
