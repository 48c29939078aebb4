/*
 * Lists the seven endings the final-round guide can weigh.
 */
namespace Fenverel.Domain
{
    public enum GuideEnding
    {
        Kan, Hand, HandColor, HandSuit, Shofoh, ShofohColor, ShofohSuit
    }
}
