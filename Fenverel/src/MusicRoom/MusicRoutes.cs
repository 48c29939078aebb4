/*
 * Maps route names to developer screens that put the waiting room into a music state, and exposes
 * Panel and Open to show the music sheet through the app router. Each dev screen builds a private
 * waiting room hosted by the local player and returns it at once. Async helpers then drive
 * RoomMusic after short delays, so the screen exists before music starts or the panel opens.
 */
using System;
using Fenverel.App;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.MusicRoom
{
    /// <summary>
    /// The /music panel sheet and its dev routes. The dev routes open the waiting room
    /// with a tune playing, optionally with the panel open, or stream a file or url
    /// named in the environment.
    /// </summary>
    public static class MusicRoutes
    {
        public static Sheet Panel() { return new MusicPanelSheet(); }
        public static void Open() { FenverelApp.Instance.Router.Open(Panel()); }

        /// <summary>
        /// music_waiting and music_panel play a library tune, without and with the panel open;
        /// music_file and music_url stream from the environment; any other name gives null.
        /// </summary>
        public static KkScreen Named(string name)
        {
            switch (name)
            {
                case "music_waiting":
                    return DevWaiting(open: false);
                case "music_panel":
                    return DevWaiting(open: true);
                case "music_file":
                    return DevStream(remote: false);
                case "music_url":
                    return DevStream(remote: true);
            }
            return null;
        }

        /// <summary>
        /// With play false the room stays silent; DevStream uses this so it can start its own
        /// source instead of a library tune.
        /// </summary>
        static KkScreen DevWaiting(bool open, bool play = true)
        {
            var room = new Rooms.Room
            {
                Game = "fenverel", Id = "dev.music.room", Name = Loc.Tr("rooms.default_name"),
                HostedByMe = true, Seats = 4, Occupied = 1, Fee = 500,
                Privacy = Rooms.RoomPrivacy.Private,
                TurnSeconds = Rooms.RoomsConfig.DefaultTurnSeconds, Code = "K7Q2M9",
            };
            // The screen is built before playback is scheduled, and the delayed helper relies on
            // it being in place.
            var screen = Rooms.RoomsRoutes.Waiting(room, 0);
            if (play) DevAfterBuild(open);
            return screen;
        }

        // Streams the file or url named by KK_MUSIC_FILE or KK_MUSIC_URL and logs the
        // outcome a few seconds later.
        static KkScreen DevStream(bool remote)
        {
            var screen = DevWaiting(open: true, play: false);
            DevStreamAfter(remote);
            return screen;
        }

        static async void DevStreamAfter(bool remote)
        {
            // Waits 0.4 s so the waiting room has built before any music starts.
            await Awaitable.WaitForSecondsAsync(0.4f);
            string source = Environment.GetEnvironmentVariable(remote ? "KK_MUSIC_URL" : "KK_MUSIC_FILE");
            // When the variable is unset, source is null; the file path then passes that null with
            // the name x.mp3.
            if (remote)
            {
                // The url path attaches to a room id as a non-host and applies an
                // upload snapshot directly. Its StartedAt is set 1500 ms before now, as if the
                // tune had begun 1.5 s earlier.
                RoomMusic.Attach("dev.music.remote", isHost: false, online: false);
                RoomMusic.Apply(new RoomMusicNow { Source = "upload", Url = source, Title = "tone", Playing = true, StartedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1500 });
            }
            else await RoomMusic.PlayFile(source, System.IO.Path.GetFileName(source ?? "x.mp3"));
            await Awaitable.WaitForSecondsAsync(3f);
            // Three seconds later it logs the source, error, room-active flag and playing state,
            // then opens the panel to show the result.
            Debug.Log($"[MusicDev] source={source} error={RoomMusic.Error} roomActive={Core.Audio.Music.RoomActive} playing={RoomMusic.Playing}");
            Open();
        }

        static async void DevAfterBuild(bool open)
        {
            await Awaitable.WaitForSecondsAsync(0.4f);
            // Plays the fourth library entry, so the library must hold at least four tracks.
            RoomMusic.PlayTrack(RoomMusic.Library[3]);
            if (!open) return;
            await Awaitable.WaitForSecondsAsync(0.4f);
            Open();
        }
    }
}
