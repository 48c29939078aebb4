/*
 * Records how a hand ended and draws repeatable random numbers. GameRandom holds four 32-bit state
 * words, set by Seeded or FromWords. NextInt, NextBoolWithChance and Shuffle all draw through
 * NextUint32, so the same state and the same order of calls repeat the same results.
 */
using System;
using System.Collections.Generic;

namespace Fenverel.Domain
{
    public sealed class GameOutcome : IEquatable<GameOutcome>
    {
        public GameOutcomeKind Kind { get; }
        public int? Winner { get; }
        /// <summary>How the hand ranked its players.</summary>
        public IReadOnlyList<int> Ranking { get; }
        public GameOutcome(GameOutcomeKind kind, int? winner, IReadOnlyList<int> ranking)
        {
            Kind = kind; Winner = winner; Ranking = ranking;
        }

        public bool Equals(GameOutcome other) => other != null &&
            Kind == other.Kind && Winner == other.Winner && Lists.Eq(Ranking, other.Ranking);
        public override bool Equals(object obj) => Equals(obj as GameOutcome);
        /// <summary>
        /// A null Winner hashes as -1.
        /// </summary>
        public override int GetHashCode() => (int)Kind * 31 + (Winner ?? -1) + Lists.Hash(Ranking);
    }

    public sealed class GameRandom
    {
        private const long Mask = 0xFFFFFFFFL;

        private uint _x, _y, _z, _w;

        /// <summary>
        /// Only the low 32 bits of the first four words are used.
        /// </summary>
        public GameRandom(IReadOnlyList<long> words)
        {
            _x = (uint)(words[0] & Mask);
            _y = (uint)(words[1] & Mask);
            _z = (uint)(words[2] & Mask);
            _w = (uint)(words[3] & Mask);
        }

        public static GameRandom FromWords(IReadOnlyList<long> words) => new GameRandom(words);

        /// <summary>Expands a seed into four state words; an all-zero expansion is nudged.</summary>
        public static GameRandom Seeded(long seed)
        {
            // Only the low 32 bits of the seed matter, so seeds that differ above them give the
            // same stream.
            uint a = (uint)(seed & Mask);
            var words = new long[4];
            for (int i = 0; i < 4; i++)
            {
                a += 0x9E3779B9u;
                uint t = a;
                t = (t ^ (t >> 16)) * 0x85EBCA6Bu;
                t = (t ^ (t >> 13)) * 0xC2B2AE35u;
                words[i] = t ^ (t >> 16);
            }
            // An all-zero state would make NextUint32 return 0 forever.
            if (words[0] == 0 && words[1] == 0 && words[2] == 0 && words[3] == 0) words[0] = 0x9E3779B9;
            return new GameRandom(words);
        }

        /// <summary>
        /// Passing this to FromWords resumes the same sequence.
        /// </summary>
        public IReadOnlyList<long> Words => new long[] { _x, _y, _z, _w };

        /// <summary>xorshift128; uint arithmetic wraps at 32 bits by itself.
        /// </summary>
        public uint NextUint32()
        {
            uint t = _x ^ (_x << 11);
            _x = _y; _y = _z; _z = _w;
            _w = _w ^ (_w >> 19) ^ t ^ (t >> 8);
            return _w;
        }

        /// <summary>A reduction that rejects the draws past the largest whole multiple of max, so no
        /// value is favored by where the draw fell across the range.</summary>
        public int NextInt(int max)
        {
            if (max <= 0) throw new ArgumentOutOfRangeException(nameof(max));
            // Example: max = 6 gives 2^32 % 6 = 4, so the top four draws are redrawn; max = 1
            // never redraws.
            long limit = 0x100000000L - (0x100000000L % max);
            long draw;
            do { draw = NextUint32(); }
            while (draw >= limit);

            return (int)(draw % max);
        }

        /// <summary>
        /// A percent of 0 or less always gives false, and 100 or more always gives true.
        /// </summary>
        public bool NextBoolWithChance(int percent) => NextInt(100) < percent;

        public void Shuffle<T>(IList<T> items)
        {
            // Swaps each item, from the last down, with a random index at or below it; a list of 0
            // or 1 items draws nothing.
            for (int i = items.Count - 1; i > 0; i--)
            {
                int j = NextInt(i + 1);
                T tmp = items[i]; items[i] = items[j]; items[j] = tmp;
            }
        }
    }
}
