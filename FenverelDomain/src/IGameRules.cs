/*
 * Initial builds a seeded starting state, LegalMoves and IsLegal check moves against a state,
 * Apply advances it, and Outcome reports the result.
 */
using System.Collections.Generic;

namespace Fenverel.Domain;

/// <summary>
/// A tabletop game as a pure function: given a state and a move it returns the next state.
/// </summary>
public interface IGameRules<TState, TMove, TConfig>
{
    TState Initial(TConfig config, long seed);
    IReadOnlyList<TMove> LegalMoves(TState state);
    bool IsLegal(TState state, TMove move);
    TState Apply(TState state, TMove move);
    GameOutcome Outcome(TState state);
}
