/*
 * Maps each report reason to the string form used for it; any enum value not listed here becomes
 * "other".
 */
namespace Fenverel.Social
{
    public static class ReportReasons
    {
        public static string Wire(ReportReason r) => r switch
        {
            ReportReason.Abuse => "abuse",
            ReportReason.Cheating => "cheating",
            ReportReason.BadProfile => "badProfile",
            ReportReason.VoiceAbuse => "voiceAbuse",
            _ => "other",
        };
    }
}
