/*
 * Picks the turn length in seconds. The server's value is used when FenverelConfig accepts it, and
 * otherwise the live-content value is used, which defaults to 45 and is limited to 10 to 120.
 */
using Fenverel.Core.Content;
using Fenverel.Domain;

namespace Fenverel.LiveContent
{
    /// <summary>The turn clock in seconds, taken from live content.</summary>
    public static class TurnLength
    {
        public const string Key = "match.turnSeconds";

        /// <summary>The live value, 45 by default, kept within 10 to 120 seconds.</summary>
        public static int Seconds =>
            RemoteContent.Int(Key, 45, 10, 120);

        public static int Of(int fromServer)
        {
            return FenverelConfig.IsTurnSeconds(fromServer) ? fromServer : Seconds;
        }
    }
}
