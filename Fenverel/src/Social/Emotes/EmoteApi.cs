using Fenverel.MusicRoom;

namespace Fenverel.Social.Emotes
{
    public enum EmoteGame { All, Fenverel, Pairs, Bint }

    public enum EmoteBuy { Bought, AlreadyOwned, NotEnoughCoins, SignIn, Offline, Refused }
}
