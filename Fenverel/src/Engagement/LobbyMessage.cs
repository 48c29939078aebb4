/*
 * Holds the fields of one lobby message as public data. Nothing here validates or fills them.
 */
namespace Fenverel.Engagement
{
    /// <summary>A message shown in the lobby.</summary>
    public sealed class LobbyMessage
    {
        public string Id;
        public string Title;
        public string Body;
        public string ImageUrl;
        public string Button;
        public string DeepLink;
        public bool Local;
    }
}
