/*
 * Declares the shared enumerations for suits, meld kinds, round endings, hand tiers and turn
 * phases.
 */
namespace Fenverel.Domain;

public enum Suit { Spade, Heart, Diamond, Club }

public enum MeldKind { Set, Run }

public enum RoundEnding { Dead, Kan, Hand, Shofoh }

public enum HandTier { Plain, Color, Suit }

public enum TurnPhase
{
    Draw,
    Act,
    Declare,
    Greed,
    RoundOver,
    MatchOver,
    Kasho,
}
