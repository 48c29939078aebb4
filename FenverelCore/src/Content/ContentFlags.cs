/*
 * Holds the string keys of the feature switches for optional content such as emotes, gifts, chat,
 * voice, game modes and competitions.
 */
namespace Fenverel.Core.Content
{
    /// <summary>
    /// Being const, these strings are copied into calling assemblies when they compile, so changing
    /// a value means rebuilding every assembly that uses it.
    /// </summary>
    public static class ContentFlags
    {
        public const string Emotes = "emotes";
        public const string TableGifts = "tableGifts";
        public const string QuickChat = "quickChat";
        public const string RecordedVoice = "recordedVoice";
        public const string TableMic = "tableMic";
        public const string Bint = "bint";
        public const string Pairs = "pairs";
        public const string Tournaments = "tournaments";
        public const string Leagues = "leagues";
        public const string PublicChat = "publicChat";
        public const string Majalis = "majalis";
        public const string RoomMusic = "roomMusic";
    }
}
