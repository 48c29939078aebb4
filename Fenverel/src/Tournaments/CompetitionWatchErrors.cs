/*
 * Turns a server error code from watching or spectating into the locale key shown to the player.
 */
namespace Fenverel.Tournaments
{
    // The server's reason → the copy a spectator sees, `err_failed` when unknown.
    public static class CompetitionWatchErrors
    {
        /// <summary>
        /// Matching is exact and case-sensitive. A null or unlisted code falls to the default, and
        /// several network codes share one key.
        /// </summary>
        public static string Key(string key) => key switch
        {
            "SPECTATORS_FULL"            => "comp_watch.err_full",
            "ROOM_NOT_PUBLIC"            => "comp_watch.err_private",
            "COMPETITION_MATCH_NOT_LIVE" => "comp_watch.err_not_live",
            "ROOM_NOT_FOUND" or "NOT_FOUND" => "comp_watch.err_ended",
            "ALREADY_SEATED"             => "comp_watch.err_seated",
            "ROOM_KICKED"                => "spectate.err_kicked",
            "BINT_UNSUPPORTED"           => "spectate.err_bint",
            "CONNECT_FAILED" or "OFFLINE" or "TIMEOUT" => "social.unreachable",
            "NO_SESSION"                 => "online.need_server",
            _ => "spectate.err_failed",
        };
    }
}
