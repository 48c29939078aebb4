/*
 * Holds the engagement tuning values, stored-preference keys, the tracking query name and the
 * server paths that the API and link code build on; room paths are built by putting the room id
 * between fixed segments.
 */
namespace Fenverel.Engagement
{
    /// <summary>
    /// Client-side engagement constants and endpoint paths.
    /// </summary>
    public static class EngagementConfig
    {
        /// <summary>Away threshold in days for a welcome-back.</summary>
        public const int WelcomeBackAfterDays = 3;

        public const int VipWarnDays = 3;

        /// <summary>Hard cap — never more than 3 cards per app open.</summary>
        public const int MaxPopupsPerSession = 3;

        /// <summary>Delay before the first card.</summary>
        public const float FirstPopupDelay = 0.8f;
        /// <summary>Delay before each following card.</summary>
        public const float NextPopupDelay = 0.5f;
        public const string PrefsLastOpen = "engagement.lastOpen.v1";
        public const string PrefsContextDay = "engagement.context.";
        /// <summary>
        /// The query key that StripTracking removes from deep links and reads as the send id.
        /// </summary>
        public const string TrackParam = "n";

        public const string PathPrefs = "/notifications/preferences";
        public const string PathOpened = "/notifications/opened";
        public const string PathInApp = "/engagement/in-app";
        /// <summary>
        /// roomId is joined as given: room r1 gives /engagement/rooms/r1/summon-candidates.
        /// </summary>
        public static string PathSummonCandidates(string roomId) => "/engagement/rooms/" + roomId + "/summon-candidates";
        public static string PathSummon(string roomId) => "/engagement/rooms/" + roomId + "/summon";

        /// <summary>Quiet-mode hour choices.</summary>
        public static readonly int[] QuietStartHours = { 22, 23, 0, 1 };
        /// <summary>
        /// Start choices run from 22 through 1, crossing midnight, while end choices run from 7
        /// through 10.
        /// </summary>
        public static readonly int[] QuietEndHours = { 7, 8, 9, 10 };
    }
}
