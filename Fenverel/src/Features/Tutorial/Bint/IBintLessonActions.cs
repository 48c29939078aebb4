/*
 * The only two things a lesson's scripted lines can do on the table: tap a named spot, or tap a
 * card by its id.
 */
using Fenverel.Domain.Bint;

namespace Fenverel.Features.Tutorial.Bint
{
    /// <summary>
    /// What a lesson's keyed lines are allowed to do, as the table itself exposes it.
    /// </summary>
    public interface IBintLessonActions
    {
        void TapSpot(BintSpot spot);
        void TapCard(int id);
    }
}
