namespace Fenverel.Social
{
    /// <summary>
    /// How big a gift is, which decides how loudly the room shows it.
    /// </summary>
    public enum GiftTier
    {
        /// <summary>Coffee: the quiet tip, one inline line in the log.</summary>
        Small,

        /// <summary>Cake: the warm thanks, the slide-in banner, and
        /// the log line carrying a cake mark.</summary>
        Medium,

        /// <summary>Car: the one grand gift, banner, and the log line
        /// carrying a car mark.</summary>
        Grand,
    }
}
