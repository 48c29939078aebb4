/*
 * Holds the table's timing and reward constants and a static registry of PrimeTween sequences
 * grouped by screen generation. Each screen takes a generation from Begin when created, sequences
 * are tagged with the newest generation as they are tracked, and disposing a screen stops every
 * sequence tagged with its generation or older.
 */
using PrimeTween;

namespace Fenverel.Table
{
    /// <summary>Timing constants for the table.</summary>
    public static class TableTimings
    {
        /// The next round waits here when the previous one held.
        public const float NextRoundDelay = 10f;
        /// Spacing between consecutive card pops in the opening deal.
        public const float DealCardInterval = 0.045f;
        public const float HandCallShort = 3f;
        public const float HandCallMid = 3f;
        public const float HandCallLong = 3f;
        public const float EndLinger = 0f;
        public const float KashoBotDelay = 1.5f;
        /// Timeout for an unanswered 21 prompt.
        public const float DeclareSeconds = 10f;
        public const float ServerSlack = 1.5f;
        /// How long the picture stands still after a break, for a resync to answer.
        public const float ResyncGrace = 3f;
        public const float ResyncGap = 5f;
        public const float ResyncGapMax = 30f;
        /// How long a waiting table stands frozen before asking for its match again.
        public const float NoViewResync = 20f;
        public const float DoubleTapWindow = 0.35f;
        /// The grouping strip redraws only for that much of a real move.
        public const float ReorderGap = 30f;
        public const float ReorderHysteresis = 0.7f;
        public const float GroupHold = 0.38f;
        public const float GroupHoldSlop = 6f;
        public const float DragSlop = 6f;
        public const float NoticeShow = 2.2f;
        public const float ThrowFlight = 0.4f;
        public const float WatchdogPeriod = 2f;
        public const float TakeNoticeHold = 1.8f;
        public const float DescentNoticeHold = 1.5f;
        public const float BotThink = 0.75f;
        public const float BotFollow = 0.5f;
        public const float DealerHold = 2.8f;
        /// Shorter rest after a tie.
        public const float DealerTieHold = 1.6f;
        /// Place rewards, first to third.
        public static readonly int[] PodiumRewards = { 2000, 600, 200 };
    }

    /// <summary>
    /// Tracks every tween sequence the table runs. <see cref="StopAll"/> stops the sequences
    /// of a generation, and a <see cref="Begin"/> generation lets a rebuild sweep only the
    /// sequences tracked up to it.
    /// </summary>
    public static class TableTweens
    {
        struct Entry { public Sequence Sequence; public int Generation; }
        static readonly System.Collections.Generic.List<Entry> Live = new System.Collections.Generic.List<Entry>(16);
        static int _generation;

        /// Opens a rebuild: sequences tracked after this are owned by the new screen instance.
        public static int Begin() => ++_generation;

        /// Registers <paramref name="s"/>, prunes sequences that have finished, and tags the current generation.
        public static Sequence Track(Sequence s)
        {
            // Finished sequences are pruned on every registration, so the list holds only
            // sequences still running plus the new one.
            for (int i = Live.Count - 1; i >= 0; i--)
                if (!Live[i].Sequence.isAlive) Live.RemoveAt(i);
            // Tagged with the newest generation, the one taken by the most recently constructed
            // screen.
            Live.Add(new Entry { Sequence = s, Generation = _generation });
            return s;
        }

        /// Stops every sequence from generations up to and including <paramref name="generation"/>
        /// and drops its entry. Newer generations are untouched.
        public static void StopAll(int generation)
        {
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                var e = Live[i];
                // With entries tagged 1 and 2, StopAll(1) stops and drops the 1s and leaves the 2s
                // for the newer screen.
                if (e.Generation > generation) continue;
                // An entry whose sequence already finished is dropped without a stop call.
                if (e.Sequence.isAlive) e.Sequence.Stop();
                Live.RemoveAt(i);
            }
        }
    }
}
