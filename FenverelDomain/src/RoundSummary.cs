/*
 * Holds how a round ended as an immutable value that is compared by its contents. Equality, hash
 * and debug text all use the same three values, so any new field must be added to all of them.
 */
namespace Fenverel.Domain;

/// <summary>
/// The whole hand in one value: who outed (or that the round ran out of cards) and, if anyone,
/// the tier they went out with. ShofohTier, set when the turn-opening draw completed a Shofoh,
/// is the meld that draw made possible.
/// </summary>
public sealed class RoundSummary : System.IEquatable<RoundSummary>
{
    /// <summary>Who outed (or that no one did).</summary>
    public RoundEnding Ending { get; }

    /// <summary>The Jaa tier they went out with.</summary>
    public HandTier Tier { get; }

    /// <summary>The Shofoh tier the turn-opening draw completed, or null.</summary>
    public HandTier? ShofohTier { get; }

    /// <summary>Create the structured hand outcome.</summary>
    public RoundSummary(RoundEnding ending, HandTier tier, HandTier? shofohTier = null)
    {
        Ending = ending;
        Tier = tier;
        ShofohTier = shofohTier;
    }

    /// <summary>Value equality.</summary>
    public bool Equals(RoundSummary? other)
    {
        // A null other is unequal. The nullable == treats two missing ShofohTier values as equal,
        // and a missing one as unequal to any tier.
        return other is not null && Ending == other.Ending && Tier == other.Tier && ShofohTier == other.ShofohTier;
    }

    /// <summary>Value equality.</summary>
    public override bool Equals(object? obj)
    {
        // Anything that is not a RoundSummary becomes null here and so compares unequal.
        return Equals(obj as RoundSummary);
    }

    /// <summary>Content hash.</summary>
    public override int GetHashCode()
    {
        // A missing ShofohTier adds 0 and a present one adds its value plus 1, so null and Plain
        // hash differently. For example, an Ending casting to 1 with Tier Suit and ShofohTier
        // Color gives (1*7+2)*7+2 = 65.
        return (((int)Ending * 7 + (int)Tier) * 7) + (ShofohTier.HasValue ? (int)ShofohTier.Value + 1 : 0);
    }

    /// <summary>Debug name.</summary>
    public override string ToString()
    {
        return "RoundSummary(" + Ending + ", " + Tier + ", " + ShofohTier + ")";
    }
}
