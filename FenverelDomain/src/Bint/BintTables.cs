/*
 * Precomputes the suit (index / 13) and power of cards 0–51. Rank 1 gets power 14, above 13.
 */
namespace Fenverel.Domain.Bint;

internal static class BintTables
{
    public static readonly int[] Suit = new int[52];
    public static readonly int[] Power = new int[52];

    static BintTables()
    {
        for (int card = 0; card < 52; card++)
        {
            Suit[card] = card / 13;
            int rank = card % 13 + 1;
            Power[card] = rank == 1 ? 14 : rank;
        }
    }
}
