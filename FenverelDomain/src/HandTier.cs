/*
 * Grades how closely a laid group's cards belong together and compares grades. Of scans the cards
 * once, tracking whether every suit and every colour match the first card's. Reaches relies on the
 * enum's declaration order, Plain < Color < Suit.
 */
using System.Collections.Generic;

namespace Fenverel.Domain;

/// <summary>
/// What links a laid group's cards, for the Jaa tiers. Plain is unrestricted. A group of two or
/// more cards has Suit (all one suit) or Color (all one colour but mixed suits) when those hold,
/// else it is Plain.
/// </summary>
public enum HandTier
{
    /// <summary>No same-suit or same-colour cohesion — any cards.</summary>
    Plain,

    /// <summary>Every card the same colour (red or black), mixed suits.</summary>
    Color,

    /// <summary>Every card the same suit.</summary>
    Suit,
}

/// <summary>How a Jaa tier relates to the tier a Shofoh route requires.</summary>
public static class HandTierOf
{
    /// <summary>
    /// The Jaa tier of a group's laid cards. Suit if all one suit (a single card included),
    /// Color if all one colour with mixed suits, else Plain.
    /// </summary>
    public static HandTier Of(IReadOnlyList<int> laid)
    {
        // An empty group has no first card to compare against, so it is graded Plain rather than
        // Suit.
        if (laid.Count == 0)
        {
            return HandTier.Plain;
        }
        var first = Kc.Suit(laid[0]);
        var allOneSuit = true;
        var allOneColor = true;
        // Each card is checked against the first card, so a single card never fails either test
        // and grades Suit.
        for (var i = 0; i < laid.Count; i++)
        {
            var suit = Kc.Suit(laid[i]);
            if (suit != first)
            {
                allOneSuit = false;
            }
            if (suit.IsRed() != first.IsRed())
            {
                allOneColor = false;
            }
        }
        // Suit is tested first because a group that is all one suit is also all one colour.
        if (allOneSuit)
        {
            return HandTier.Suit;
        }
        return allOneColor ? HandTier.Color : HandTier.Plain;
    }

    /// <summary>This Jaa tier satisfies a required tier — Suit satisfies Color, Plain nothing.</summary>
    public static bool Reaches(this HandTier t, HandTier required)
    {
        // This compares the enum values, so reordering HandTier changes the result: Suit (2)
        // reaches Color (1), but Plain (0) reaches only Plain.
        return t >= required;
    }
}
