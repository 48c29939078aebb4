/*
 * How this account stands with another player, and the reasons a player can be reported for.
 */
using Fenverel.Backend;
using Fenverel.Domain.Social;
using Fenverel.Rooms;

namespace Fenverel.Social
{
    /// <summary>
    /// Where this account stands with another player.</summary>
    public enum Relation { None, Friend, Requested, Incoming }

    public enum ReportReason { Abuse, Cheating, BadProfile, VoiceAbuse, Other }
}
