/*
 * Chat limits read by both chat screens: the message length, the page size, the scroll edge that
 * asks for older pages, and the cap on rows kept between opens.
 */
namespace Fenverel.Social
{
    /// <summary>Read by both chat screens, so neither file carries its own copy of the cap; the
    /// send field refuses past it itself, ahead of the server's own check.</summary>
    public static class ChatConfig
    {
        /// <summary>Past 300 characters the server refuses.</summary>
        public const int MaxLength = 300;
        /// <summary>
        /// Each older-page request asks for 50 messages, so ten pages fill KeepAtMost's 500 rows.
        /// </summary>
        public const int PageSize = 50;

        /// <summary>How close to the top of the log scrolls before the next page is asked for.</summary>
        public const float LoadOlderEdge = 80f;

        /// <summary>What one screen holds between opens, so an hour of scrolling in a busy room
        /// cannot become an unbounded list of retained rows.</summary>
        public const int KeepAtMost = 500;
    }
}
