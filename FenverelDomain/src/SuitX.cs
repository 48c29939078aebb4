/*
 * Tells whether a suit is red: hearts and diamonds are red.
 */
namespace Fenverel.Domain;

public static class SuitX
{
    public static bool IsRed(this Suit s) => s == Suit.Heart || s == Suit.Diamond;
}
