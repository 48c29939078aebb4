/*
 * Lists which cards and which table spots the lesson board should mark as good or bad; None is a
 * single shared instance whose sets start empty.
 */
using System.Collections.Generic;

namespace Fenverel.Features.Tutorial.Bint
{
    /// <summary>
    /// What the board should visibly signpost — and nothing more.
    /// </summary>
    public sealed class BintMarks
    {
        public HashSet<int> GoodCards = new HashSet<int>();
        public HashSet<int> BadCards = new HashSet<int>();
        public HashSet<BintSpot> GoodSpots = new HashSet<BintSpot>();
        public HashSet<BintSpot> BadSpots = new HashSet<BintSpot>();

        public static readonly BintMarks None = new BintMarks();
    }
}
