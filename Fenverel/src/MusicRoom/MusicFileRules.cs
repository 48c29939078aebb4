/*
 * Validates an uploaded music file by its name and size, and derives a display title from that
 * name.
 */
using System;

namespace Fenverel.MusicRoom
{
    public static class MusicFileRules
    {
        public static readonly string[] Extensions = { "mp3", "m4a", "aac", "wav", "ogg", "oga" };

        /// <summary>
        /// 15 × 1024 × 1024 = 15,728,640 bytes; a file of exactly this size passes, because Check
        /// rejects only larger ones.
        /// </summary>
        public const long MaxBytes = 15L * 1024 * 1024;
        public const int MaxMegabytes = 15;

        public static MusicFileProblem Check(string name, long bytes)
        {
            var ext = Extension(name);
            if (Array.IndexOf(Extensions, ext) < 0) return MusicFileProblem.Unsupported;
            if (bytes > MaxBytes) return MusicFileProblem.TooLarge;
            return MusicFileProblem.None;
        }

        public static string Extension(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            var dot = name.LastIndexOf('.');
            // Lowercased text after the last dot, so Song.Live.MP3 gives mp3.
            return dot < 0 ? "" : name.Substring(dot + 1).ToLowerInvariant();
        }

        public static string Title(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            var dot = name.LastIndexOf('.');
            var stem = dot > 0 ? name.Substring(0, dot) : name;
            return stem.Length <= 60 ? stem : stem.Substring(0, 60);
        }
    }
}
