/*
 * Majlis limits shared by the Majlis screens and the Orbit panel, plus the enums for log lines,
 * roles, the game being played and presence tiers. The like, mic, reaction, banner and heart
 * values bound how much work a busy room can queue up at once.
 */
namespace Fenverel.Social
{
    /// <summary>
    /// Read by the Majlis screens and the Orbit panel both, so neither file carries its own
    /// copy of a cap; the send fields refuse at these local bounds themselves, ahead of the
    /// server's own.
    /// </summary>
    public static class MajlisConfig
    {
        /// <summary>How long the pending tap set waits before one flush.</summary>
        public const float LikeFlushSeconds = 1.2f;

        /// <summary>The server verifies each count against its own tally, so the batch is
        /// bounded; a run longer than this flushes early and starts the next batch.</summary>
        public const int LikeBatchMax = 20;

        /// <summary>How long a flushed batch waits for the server's seen reply before one
        /// retry.</summary>
        public const float LikeAckSeconds = 2f;

        /// <summary>How long a seat vanishes before its character fades out, so a caller
        /// who steps straight back never reads as a departure.</summary>
        public const float RemovedGraceSeconds = 0.8f;

        /// <summary>Reserving a mic seat can be refused by a transient reason ("none free
        /// now": a simultaneous join or speaker-seat race). Only that one reason is retried
        /// this often, and only this many times. Every other reason stays a refusal on the
        /// first answer.</summary>
        public const int MicRetries = 4;
        /// <summary>
        /// With four retries 0.75 s apart, a seat request keeps trying for about three seconds
        /// after the first transient refusal.
        /// </summary>
        public const float MicRetryGap = 0.75f;

        /// <summary>ONE gate for emoji reactions, shared by the Orbit panel and the "+"
        /// button over the hall, so the two may not disagree about it.</summary>
        public const float ReactionGap = 1f;
        /// <summary>
        /// Announcements may run to 200 characters and topics to 40, checked locally before the
        /// server checks them.
        /// </summary>
        public const int AnnouncementMax = 200;
        public const int TopicMax = 40;

        /// <summary>Reaction bubbles queue with a cap rather than overlapping without
        /// bound during a burst.</summary>
        public const int FxQueueMax = 12;

        /// <summary>
        /// At most six banners wait, each shown for 4.2 s, so a full queue shown one at a time
        /// takes about 25 seconds to clear.
        /// </summary>
        public const int BannerQueueMax = 6;
        public const float BannerSeconds = 4.2f;

        /// <summary>How many rows one list asks for.</summary>
        public const int RankingsTop = 10;
        public const int HistoryLimit = 30;

        /// <summary>How many emote hearts float over the room at once.</summary>
        public const int HeartsOnScreen = 18;
    }


    /// <summary>
    /// A room log line is a chat message, a gift or a system line.
    /// </summary>
    public enum MajlisLineKind { Chat, Gift, System }

    public enum MajlisRole { Host, Moderator, Speaker, Listener }

    /// <summary>
    /// Which game the person is playing now, so the server knows what the person is in.
    /// </summary>
    public enum PlayingGame { Unknown, Fenverel, Bint }


    /// <summary>
    /// The live status tiers a friend row and card can show, most present first.
    /// </summary>
    public enum Presence { Online, InRoom, InMatch, SeenHoursAgo, AbsentDays }
}
