/*
 * The actions a friend card can offer, and the two nudges that can be sent to a friend.
 */
using Fenverel.Online;
using Fenverel.Shell.Data;

namespace Fenverel.Social
{
    /// <summary>What one friend card offers next.</summary>
    public enum FriendAction { Join, Watch, Challenge, Remind }


    public enum FriendNudge { Remind, Challenge }
}
