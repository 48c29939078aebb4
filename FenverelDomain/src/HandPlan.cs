/*
 * Holds a list of card groups plus at most one leftover card, each exposed through a get-only
 * property.
 */
using System.Collections.Generic;

namespace Fenverel.Domain;

public sealed class HandPlan(
    IReadOnlyList<IReadOnlyList<int>> groups, int? leftover)
{
    public IReadOnlyList<IReadOnlyList<int>> Groups { get; } = groups;
    /// <summary>The leftover card, or null if there is none.</summary>
    public int? Leftover { get; } = leftover;
}
