/*
 * Maps the sticker reactions to and from their lowercase wire ids and to their art name and bubble
 * tint; Wire and FromWire must stay symmetric for a sticker to survive the round trip through a
 * say message.
 */
using Fenverel.Core.Json;

namespace Fenverel.Social.TableSocial
{
    public static class Reactions
    {
        /// <summary>A reaction's wire id — the same string sticker JSON carries.</summary>
        public static string Wire(Reaction r)
        {
            // Example: Reaction.Trophy gives "trophy", which FromWire maps back; a new enum member
            // needs a matching FromWire case, or its copies coming back from peers read as null.
            return r.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// A wire id's reaction, or nil for one this client doesn't know — a newer peer's sticker, which renders
        /// as nothing rather than as a guess.
        /// </summary>
        public static Reaction? FromWire(string id)
        {
            // Matching is exact and case-sensitive, and a null id also falls to the default arm.
            return id switch
            {
                "hand" => Reaction.Hand,
                "trophy" => Reaction.Trophy,
                "sparkle" => Reaction.Sparkle,
                "star" => Reaction.Star,
                "crown" => Reaction.Crown,
                _ => null
            };
        }

        /// <summary>A reaction's bundled art.</summary>
        public static string Art(Reaction r)
        {
            switch (r)
            {
                case Reaction.Hand:
                {
                    return "hand";
                }
                case Reaction.Trophy:
                {
                    return "trophy";
                }
                case Reaction.Sparkle:
                {
                    return "sparkle";
                }
                case Reaction.Star:
                {
                    return "star";
                }
            }

            // Crown, and any value outside the named members, lands here.
            return "crown";
        }

        /// <summary>A reaction's bubble tint.</summary>
        public static int Tint(Reaction r)
        {
            switch (r)
            {
                case Reaction.Hand:
                {
                    return 0x9b8cff;
                }
                case Reaction.Trophy:
                {
                    return 0xe9be6e;
                }
                case Reaction.Sparkle:
                {
                    return 0xff7a6e;
                }
                case Reaction.Star:
                {
                    return 0xf2a33c;
                }
            }

            // As with Art, Crown and any unnamed value take this last tint.
            return 0x4be3a6;
        }
    }
}
