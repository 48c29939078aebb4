/*
 * Builds the play/stop command map for a room's music, finds the current position in a looping
 * track, and compares two playback states.
 */
using System;
using System.Collections.Generic;

namespace Fenverel.MusicRoom
{
    public static class RoomMusicCodec
    {
        public static Dictionary<string, object> Command(string roomId, RoomMusicNow music)
        {
            // Any source other than upload, null included, is sent as library. Null or empty
            // optional fields are left out.
            var map = new Dictionary<string, object>
            {
                { "roomId", roomId },
                { "action", music.Playing ? "play" : "stop" },
                { "source", music.Source == "upload" ? "upload" : "library" }
            };
            if (!string.IsNullOrEmpty(music.TrackId)) map["trackId"] = music.TrackId;
            if (!string.IsNullOrEmpty(music.Url)) map["url"] = music.Url;
            if (!string.IsNullOrEmpty(music.Title)) map["title"] = music.Title;
            return map;
        }

        public static float OffsetSeconds(long nowMs, long startedAtMs, float lengthSeconds)
        {
            if (lengthSeconds <= 0f) return 0f;
            // Elapsed time wraps around the track length. A start 250,000 ms ago on a 100 s track
            // gives 250000 % 100000 = 50000 ms, so 50 s. A start in the future clamps to 0.
            long elapsedMs = Math.Max(0L, nowMs - startedAtMs);
            long lengthMs = (long)Math.Round(lengthSeconds * 1000.0);
            if (lengthMs <= 0L) return 0f;
            return (elapsedMs % lengthMs) / 1000f;
        }

        public static bool SamePlayback(RoomMusicNow a, RoomMusicNow b)
        {
            // Two nulls match and one null does not. Title is not compared, so a rename alone is
            // not a new playback.
            if (a == null || b == null) return a == b;
            return a.Source == b.Source && a.TrackId == b.TrackId && a.Url == b.Url
                && a.StartedAt == b.StartedAt && a.Playing == b.Playing;
        }
    }
}
