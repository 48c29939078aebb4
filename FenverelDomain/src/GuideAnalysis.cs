/*
 * Declares the endings, verdicts and hand endings that guide analysis uses.
 */
namespace Fenverel.Domain;

public enum GuideEnding { Kan, Hand, HandColor, HandSuit, Shofoh, ShofohColor, ShofohSuit }

public enum GuideVerdict
{
    Certain,

    Conditional,

    NotEnough,
}

public enum HandEnding { Kan, Hand, HandColor, HandSuit, Shofoh, ShofohColor, ShofohSuit }
