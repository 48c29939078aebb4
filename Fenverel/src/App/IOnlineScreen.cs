/*
 * A one-property contract that lets link handling ask whether the current screen is an online one
 * without naming either screen type.
 */
namespace Fenverel.App
{
    /// <summary>
    /// The shared contract of the online screens: the room browser and the multiplayer desk both
    /// present lobby codes that travel together. <see cref="Core.Links.IncomingLinks"/> reads it to
    /// refuse a second lobby code while one is still in the air; neither screen names the other.
    /// </summary>
    public interface IOnlineScreen
    {
        bool IsOnline { get; }
    }
}
