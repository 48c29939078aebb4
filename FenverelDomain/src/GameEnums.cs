/*
 * Declares the shared enumerations for suits, meld kinds, round endings and turn phases (HandTier
 * is in HandTier.cs).
 */
namespace Fenverel.Domain;

public enum Suit { Spade, Heart, Diamond, Club }

public enum MeldKind { Set, Run }

public enum RoundEnding { Dead, Kan, Hand, Shofoh }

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
