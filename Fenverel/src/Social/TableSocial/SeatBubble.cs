/*
 * Holds what one seat is showing, a quick message, a reaction or an emote, plus a caller-supplied
 * serial, with Empty true when none of the three is set, as Said produces for unrecognised ids.
 */
using Fenverel.Social.Emotes;

namespace Fenverel.Social.TableSocial
{
    /// <summary>
    /// What one seat's chip is saying: one of the three speech kinds (spec § 5.3). The quick message (an unlisted
    /// one for a message this client cannot render), the reaction, or an emote.
    /// </summary>
    public sealed class SeatBubble
    {
        public readonly QuickMessage Message;
        public readonly Reaction? Reaction;
        public readonly EmoteDef Emote;
        public readonly int Serial;

        public SeatBubble(QuickMessage message, Reaction? reaction, int serial, EmoteDef emote = null)
        {
            Message = message;
            Reaction = reaction;
            Emote = emote;
            Serial = serial;
        }

        public bool Empty => Message == null && Reaction == null && Emote == null;
    }
}
