/*
 * Declares the card game's enumerations: move kinds, phases, pass directions, per-seat round
 * outcomes and event kinds.
 */
namespace Fenverel.Domain.Bint;

public enum BintMoveKind { Pass, Reveal, Minus, Ready, Play, Next, Sawa }
/// <summary>
/// BintPhase and PassDir are written to JSON as integers, so member order is part of the saved
/// format.
/// </summary>
public enum BintPhase { Pass, Window, Play, RoundOver, GameOver }
public enum PassDir { None, Left, Right, Across }

// Which ways a player may pass over the rounds of a match.
public enum PassCycle { Standard, NoHold, LeftOnly, RightOnly }

public enum RoundKind
{
    Normal,
    ZeroPoints,
    MinusSuccess,
    MinusFail,
    NoTrickBonus,
    Collector,
    Collected,
}

/// <summary>
/// Saved as integers in event lists, so reordering members changes the meaning of stored events.
/// </summary>
public enum BintEventKind
{
    Dealt, PassConfirmed, PassDone, Revealed, MinusRequested, Ready,
    PlayStarted, Played, TrickWon, RoundEnded, FaslStarted, GameEnded, Sawa,
}
