/*
 * Pauses for the Bint screens, in seconds. Each Min and Max pair bounds the range a think time is
 * picked from. Single constants are fixed holds. SawaShow is computed from the three Sawa phases,
 * so the total cannot drift from its parts.
 */
namespace Fenverel.Bint
{
    /// <summary>
    /// Every pause in the Bint screens, in one place so they can be tuned together;
    /// the ranges are the ones the calls pick between.
    /// </summary>
    public static class BintTimings
    {
        /// <summary>A card or pass decision that follows play. Tight enough that the
        /// table moves on its own.</summary>
        public const float PlayThinkMin = 0.7f, PlayThinkMax = 1.1f;

        /// <summary>A window that was compared against.</summary>
        public const float WindowThinkMin = 0.4f, WindowThinkMax = 0.75f;

        /// <summary>A pass: it is the turn of deliberation in the round, and it is the one
        /// the user sees without having an action to sit on.</summary>
        public const float PassThinkMin = 0.6f, PassThinkMax = 1.5f;

        /// <summary>A move the engine played through because a player was away.</summary>
        public const float AutoThinkMin = 0.45f, AutoThinkMax = 0.8f;

        /// <summary>
        /// The stagger between successive dealt cards; ten cards at this step span 0.4 s before
        /// DealTail's 0.45 s.
        /// </summary>
        public const float DealStep = 0.04f;

        /// <summary>After the last card lands, before the screen speaks about the
        /// deal. The hand is seated when the animation ends; the line does not need
        /// a second reason to wait for it.</summary>
        public const float DealTail = 0.45f;

        /// <summary>
        /// Between a completed trick and the sweep to the winner. This is how long the
        /// result stays readable. ONE constant for every mode.
        /// </summary>
        public const float TrickRead = 1.3f, TrickSweep = 0.4f;

        /// <summary>
        /// Between a won trick's pile stacking and the winner's
        /// acknowledgement ping. The whole pile flies as ONE card: no cascade,
        /// tuck, or per-card stagger remains, so this is purely the
        /// comprehension beat between the landing and the feedback.
        /// </summary>
        public const float TrickStagger = 0.2f;
        public const float PlayHold = 0.22f;

        /// <summary>Held before auto-passing, so the passed card reads as leaving the
        /// hand instead of snapping off it.</summary>
        public const float PassHandOver = 0.85f;

        public const float DeclareHold = 0.4f;

        /// <summary>After a player commits to a swap, before the answer comes back.</summary>
        public const float ReadyHold = 0.25f;

        public const float RoundEndHold = 0.35f;

        /// <summary>
        /// The three Sawa phases add up in SawaShow: 0.9 + 2.4 + 0.8 = 4.1 s.
        /// </summary>
        public const float SawaLay = 0.9f;

        public const float SawaRead = 2.4f;

        public const float SawaSweep = 0.8f;

        /// <summary>How long the four upturned piles are on the table, and what the screen
        /// waits before the scoring placard reports the result.</summary>
        public const float SawaShow = SawaLay + SawaRead + SawaSweep;

        /// <summary>The rule's "next round begins in ___ seconds": how long the screen lets
        /// the round's cumulative ledger sit before moving it on.</summary>
        public const int NextRoundSeconds = 8;

        /// <summary>
        /// How many seconds of a turn are left when the screen warns that its clock is
        /// running out.
        /// </summary>
        public const int ClockWarnSeconds = 5;
    }
}
