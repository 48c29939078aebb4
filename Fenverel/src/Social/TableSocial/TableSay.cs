/*
 * Builds the outgoing say payload as a three-key dictionary and parses the rebroadcast player_said
 * dictionary back into a match id, seat number and SeatBubble, resolving the id through
 * QuickMessage, Reactions or EmoteDef by its kind.
 */
using System.Collections.Generic;
using Fenverel.Core.Json;
using Fenverel.Social.Emotes;

namespace Fenverel.Social.TableSocial
{
    /// <summary>
    /// The say payload and its round-trip: shape in, shape out, so a renamed key fails one test rather than a seat that
    /// stays silent.
    /// </summary>
    public static class TableSay
    {
        /// <summary>
        ///     The `say` command's payload (spec § 7.1). `{ matchId, kind, id }`, the server stamping identity and seat
        ///     onto what rebroadcasts.
        /// </summary>
        public const string KindQuick = "quick";

        public const string KindReaction = "reaction";
        public const string KindEmote = "emote";

        /// <summary>
        /// Keys are exactly matchId, kind and id; Said reads the same three plus seat, so a key
        /// renamed here must be renamed there.
        /// </summary>
        public static Dictionary<string, object> Say(string matchId, string kind, string id)
        {
            return new Dictionary<string, object> { { "matchId", matchId }, { "kind", kind }, { "id", id } };
        }

        public static Dictionary<string, object> Say(string matchId, QuickMessage m)
        {
            return Say(matchId, KindQuick, m.Wire);
        }

        public static Dictionary<string, object> Say(string matchId, Reaction r)
        {
            return Say(matchId, KindReaction, Reactions.Wire(r));
        }

        /// <summary>
        ///     Which seat sent what, from a `player_said` message: the seat's bubble and its own serial. null for a
        ///     message missing its match, kind, id or seat.
        /// </summary>
        public static (string matchId, int seat, SeatBubble bubble)? Said(Dictionary<string, object> m, int serial)
        {
            // Every required key must be present with a string value; seat is only checked for
            // presence here and typed below.
            if (m == null || !m.TryGetValue("matchId", out object matchIdObj) || !(matchIdObj is string matchId) ||
                !m.TryGetValue("kind", out object kindObj) || !(kindObj is string kind) ||
                !m.TryGetValue("id", out object idObj) || !(idObj is string id) ||
                !m.TryGetValue("seat", out object seatObj))
            {
                return null;
            }

            int seat;
            // Accepts the numeric types a JSON decoder may yield; a double such as 2.0 truncates
            // to 2, and any other type, a string "2" for example, rejects the message.
            switch (seatObj)
            {
                case long seatLong:
                    seat = (int)seatLong;
                    break;
                case int seatInt:
                    seat = seatInt;
                    break;
                case double seatDouble:
                    seat = (int)seatDouble;
                    break;
                default:
                    return null;
            }

            // An unknown kind, an unknown reaction id or a malformed quick id gives a bubble whose
            // Empty is true rather than null, so the serial still reaches the caller.
            SeatBubble bubble = kind == KindQuick
                ? new SeatBubble(QuickMessage.FromWire(id) ?? QuickMessage.Unknown(id), null, serial)
                : kind == KindEmote ? new SeatBubble(null, null, serial, EmoteDef.ById(id))
                : new SeatBubble(null, kind == KindReaction ? Reactions.FromWire(id) : null, serial);
            return (matchId, seat, bubble);
        }
    }
}
