/*
 * What a live-match card shows (a match to resume or one that has ended) and the three answers the
 * player can give to it.
 */
namespace Fenverel.Online
{
    /// <summary>What the answer means: the match can be resumed, or it has ended.</summary>
    public enum LiveMatchCard
    {
        None,
        Resume,
        Ended,
    }

    /// <summary>
    /// The player's answer to the card; which match is acted on is settled by the screen that
    /// handles it.
    /// </summary>
    public enum LiveChoice
    {
        /// <summary>Re-enter the match, through the same flow a deep link uses, so the guest is
        /// re-created, the room checked against the match, and a departed seat refused rather
        /// than resumed.</summary>
        Return,

        /// <summary>Withdraw the finished match. The match to leave is decided by the screen that
        /// acts on it and only then, never by the card that was showing.</summary>
        Leave,

        /// <summary>Let the card go.</summary>
        Cancel,
    }
}
