/*
 * Converts between short card notation and Kc's integer card ids. Parse and Many turn text into
 * ids; Label and Labels turn ids back into rank plus suit symbol. TableMeld pairs an owning seat
 * with a meld's cards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenverel.Domain;

namespace Fenverel.Tutorial
{
    /// Cards written tutor-style — "7D", "10S", "2C#1" — for the scripted demos.
    public static class TutorialCards
    {
        /// <summary>
        /// Indexed by the integer value of Kc.Suit, so this order has to follow the Suit enum's
        /// values.
        /// </summary>
        private static readonly string[] Symbols = { "♠", "♥", "♦", "♣" };

        /// Parse a single card: rank then suit, with an optional trailing "#d"
        /// deck index.
        public static int Parse(string face)
        {
            // Text after '#' is the deck index, and 0 when there is none. For example, "2c#1"
            // uppercases to "2C", reads deck 1, suit Clubs and rank 2.
            var parts = face.Trim().Split('#');
            var s = parts[0].ToUpperInvariant();
            var deck = parts.Length > 1 ? int.Parse(parts[1]) : 0;
            Suit suit;
            // The suit is always the last character, so "10S" leaves "10" as the rank text.
            switch (s[s.Length - 1])
            {
                case 'S': suit = Suit.Spade; break;
                case 'H': suit = Suit.Heart; break;
                case 'D': suit = Suit.Diamond; break;
                case 'C': suit = Suit.Club; break;
                default: throw new ArgumentException(face);
            }

            var name = s.Substring(0, s.Length - 1);
            int rank;
            switch (name)
            {
                case "A": rank = 1; break;
                case "J": rank = 11; break;
                case "Q": rank = 12; break;
                case "K": rank = 13; break;
                // Number ranks go through int.Parse, so text that is not a number throws there,
                // and "1" is read the same as "A". The range check below catches values such as 0
                // or 14.
                default: rank = int.Parse(name); break;
            }

            if (rank < 1 || rank > 13) throw new ArgumentException(face);
            return Kc.Make(suit, rank, deck);
        }

        /// A space-separated list, in the order written.
        public static List<int> Many(string faces)
        {
            // Splitting on single spaces leaves empty pieces where spaces repeat; the filter drops
            // them.
            return faces.Split(' ').Where(f => f.Trim().Length > 0).Select(Parse).ToList();
        }

        public static string Label(int id)
        {
            return Kc.RankLabel(id) + Symbols[(int)Kc.Suit(id)];
        }

        public static string Labels(IEnumerable<int> ids)
        {
            return string.Join(" ", ids.Select(Label));
        }
    }

    /// A meld on the table and the seat that owns it.
    public sealed class TableMeld
    {
        public readonly int Owner;
        public readonly IReadOnlyList<int> Cards;

        public TableMeld(int owner, IReadOnlyList<int> cards)
        {
            Owner = owner;
            // The list is stored as given, not copied.
            Cards = cards;
        }
    }
}
