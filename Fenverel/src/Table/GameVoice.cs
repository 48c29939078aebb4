/*
 * The table's spoken calls. A VoiceLine is one call and the seat that made it. GameVoice reads a
 * move's events for its calls (descents and declared endings) and picks the remaining-cards call
 * for a seat whose hand has just come down to two cards or one.
 */
using System.Collections.Generic;
using Fenverel.Domain;

namespace Fenverel.Table
{
    /// <summary>One call at the table: what was called, by which seat.</summary>
    public readonly struct VoiceLine
    {
        public VoiceLineKind Kind { get; }
        public int Seat { get; }

        public VoiceLine(VoiceLineKind kind, int seat)
        {
            Kind = kind;
            Seat = seat;
        }

        /// <summary>The text key: "voice." and the kind with a small first letter, e.g. voice.handColor.</summary>
        public string Key
        {
            get
            {
                string k = Kind.ToString();
                return "voice." + char.ToLowerInvariant(k[0]) + k.Substring(1);
            }
        }

        /// <summary>Only the remaining-cards calls name the seat in their text.</summary>
        public bool Named => Kind == VoiceLineKind.TwoLeft || Kind == VoiceLineKind.OneLeft;
    }

    public static class GameVoice
    {
        /// <summary>The calls the move into <paramref name="next"/> earned, read from its events in order.</summary>
        public static IEnumerable<VoiceLine> ForMove(FenverelState before, FenverelState next)
        {
            foreach (var e in next.Events)
            {
                if (e is DescendedEvent)
                    yield return new VoiceLine(VoiceLineKind.Descent, e.Seat);
                else if (e is HandDeclaredEvent h)
                    yield return new VoiceLine(KindOf(h.Ending), e.Seat);
            }
        }

        /// <summary>
        /// The remaining-cards call for the first seat whose hand changed to two cards or one in
        /// this move, unless that seat's last call (<paramref name="said"/>, a hand size or -1)
        /// was for the same size; null when there is none.
        /// </summary>
        public static VoiceLine? Remaining(FenverelState before, FenverelState next, int[] said)
        {
            for (int s = 0; s < next.Hands.Count; s++)
            {
                int n = next.Hands[s].Count;
                if ((n == 1 || n == 2) && n != said[s] && n != before.Hands[s].Count)
                    return new VoiceLine(n == 1 ? VoiceLineKind.OneLeft : VoiceLineKind.TwoLeft, s);
            }
            return null;
        }

        static VoiceLineKind KindOf(HandEnding e)
        {
            switch (e)
            {
                case HandEnding.Kan: return VoiceLineKind.Kan;
                case HandEnding.Hand: return VoiceLineKind.Hand;
                case HandEnding.HandColor: return VoiceLineKind.HandColor;
                case HandEnding.HandSuit: return VoiceLineKind.HandSuit;
                case HandEnding.Shofoh: return VoiceLineKind.Shofoh;
                case HandEnding.ShofohColor: return VoiceLineKind.ShofohColor;
                default: return VoiceLineKind.ShofohSuit;
            }
        }
    }
}
