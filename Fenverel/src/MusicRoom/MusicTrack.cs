/*
 * Holds the data types for room music: a library track with titles in two languages, and
 * RoomMusicNow, the playback snapshot parsed from server JSON. FromJson normalizes the source to
 * upload or library and fills every missing key with a default; Stopped produces the silent copy
 * of a snapshot.
 */
using System.Collections.Generic;
using Fenverel.Core.Json;
using Fenverel.Core.Loc;

namespace Fenverel.MusicRoom
{
    /// <summary>One play-out-loud tune: where it comes from, its name, how long it runs.</summary>
    public sealed class MusicTrack
    {
        public readonly string Id;
        public readonly string TitleAr;
        public readonly string TitleEn;
        public readonly int Seconds;

        public MusicTrack(string id, string ar, string en, int seconds)
        {
            Id = id; TitleAr = ar; TitleEn = en; Seconds = seconds;
        }

        /// <summary>
        /// Picks TitleAr under right-to-left layout and TitleEn otherwise; the panel status and the
        /// pills both read this.
        /// </summary>
        public string Title { get { return Loc.IsRtl ? TitleAr : TitleEn; } }
        /// <summary>
        /// The clip name is the id with a music_ prefix, so id calm gives music_calm.
        /// </summary>
        public string Clip { get { return "music_" + Id; } }
    }

    /// <summary>
    /// What the room is hearing right now as the server names it: one track id from the
    /// library or an uploaded url, whether it is audible, and when it started on
    /// everyone's clock. Readers guard every key, so a snapshot from a different build
    /// simply says nothing.
    /// </summary>
    public sealed class RoomMusicNow
    {
        public string Source = "library";
        public string TrackId;
        public string Url;
        public string Title = "";
        public bool Playing;
        public long StartedAt;

        public static RoomMusicNow FromJson(Dictionary<string, object> j)
        {
            // A null object gives a null snapshot, which the panel treats as nothing playing.
            if (j == null) return null;
            // Any source other than upload, including a missing one, becomes library. A missing
            // title becomes an empty string, playing becomes false and startedAt becomes 0.
            return new RoomMusicNow
            {
                Source = JsonRead.Str(j, "source", null) == "upload"
                    ? "upload" : "library",
                TrackId = JsonRead.Str(j, "trackId", null), Url = JsonRead.Str(j, "url", null),
                Title = JsonRead.Str(j, "title", ""),
                Playing = JsonRead.Bool(j, "playing", false), StartedAt = JsonRead.Long(j, "startedAt", 0),
            };
        }

        /// <summary>The same source and title with the tune off, the shape the server stores.</summary>
        public RoomMusicNow Stopped()
        {
            // Keeps StartedAt, so the stopped copy still records when the tune began.
            return new RoomMusicNow { Source = Source, TrackId = TrackId, Url = Url, Title = Title, Playing = false, StartedAt = StartedAt };
        }
    }
}
