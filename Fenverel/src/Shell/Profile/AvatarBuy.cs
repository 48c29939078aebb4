/*
 * The results of buying an avatar: bought, already owned, short of funds, offline or refused.
 */
namespace Fenverel.Shell.Profile
{
    public enum AvatarBuy
    {
        Bought,
        AlreadyOwned,
        Insufficient,
        Offline,
        Refused,
    }
}
