/*
 * Card helpers on integer ids 0 to 51: the two special point cards, a power order in which rank 1
 * ranks above every other rank, point checks, the deck for four or five seats, hand sorting and
 * short display names. The bots and simulators use these for every ranking and comparison.
 */
using System;
using System.Collections.Generic;

namespace Fenverel.Domain.Bint
{
    public static class Bc
    {
        public static readonly int QueenOfSpades = Kc.Make(Suit.Spade, 12);
        public static readonly int TenOfDiamonds = Kc.Make(Suit.Diamond, 10);

        public static int Power(int id)
        {
            int r = Kc.Rank(id);
            // Rank 1, which Name prints as A, becomes 14, so it beats rank 13 (K) in every power
            // comparison.
            return r == 1 ? 14 : r;
        }

        public static Suit SuitOf(int id) => Kc.Suit(id);
        public static bool IsHeart(int id) => Kc.Suit(id) == Suit.Heart;

        public static bool IsPoint(int id)
        {
            return id == QueenOfSpades || id == TenOfDiamonds || IsHeart(id);
        }

        /// <summary>
        /// Four seats use all 52 cards; any other seat count gets 50, matching FullDeck, which
        /// drops two cards for five seats.
        /// </summary>
        public static int Deck(int seats) => seats == 4 ? 52 : 50;

        public static int[] FullDeck(int seats)
        {
            var cards = new List<int>(52);
            int excludedDiamond = Kc.Make(Suit.Diamond, 2);
            int excludedClub = Kc.Make(Suit.Club, 2);
            for (int id = 0; id < 52; id++)
            {
                // With five seats the 2 of diamonds and the 2 of clubs are skipped.
                if (seats == 5 && (id == excludedDiamond || id == excludedClub)) continue;
                cards.Add(id);
            }
            return cards.ToArray();
        }

        static int SuitSlot(Suit s)
        {
            switch (s)
            {
                // Display grouping is spades, hearts, clubs, diamonds; the default branch catches
                // diamonds.
                case Suit.Spade: return 0;
                case Suit.Heart: return 1;
                case Suit.Club: return 2;
                default: return 3;
            }
        }

        public static void SortHand(List<int> hand)
        {
            hand.Sort((a, b) =>
            {
                int sa = SuitSlot(Kc.Suit(a)), sb = SuitSlot(Kc.Suit(b));
                if (sa != sb) return sa.CompareTo(sb);
                // Within a suit, higher power comes first, so an ace leads its group.
                return Power(b).CompareTo(Power(a));
            });
        }

        public static string Name(int id)
        {
            int r = Kc.Rank(id);
            string face = r == 13 ? "K" : r == 12 ? "Q" : r == 11 ? "J" : r == 1 ? "A" : r.ToString();
            string suit = Kc.Suit(id) == Suit.Spade ? "S" : Kc.Suit(id) == Suit.Heart ? "H" :
                          Kc.Suit(id) == Suit.Diamond ? "D" : "C";
            return face + suit;
        }
    }
}
