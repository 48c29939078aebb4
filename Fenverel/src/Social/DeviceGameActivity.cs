/*
 * Keeps telling the friends API which game the device is playing offline. Began starts a loop that
 * PUTs the claim every 240 seconds, and Ended sends a DELETE. A shared generation counter lets a
 * newer Began or an Ended retire any older loop, and _active records whether a claim is
 * outstanding. The statics are reset at subsystem registration so they do not carry over between
 * play sessions when domain reload is off.
 */
using System.Collections.Generic;

using Fenverel.Core.Net;

using UnityEngine;

namespace Fenverel.Social
{
    /// <summary>
    /// Tells the friends API the signed-in device is playing a game it is not in a match of — against the computer or
    /// on its own. One claim, game-agnostic: every game says its name through this.
    /// </summary>
    public static class DeviceGameActivity
    {
        // The claim is repeated this often while the game goes on.
        const float KeepAliveSeconds = 240f;
        const string Path = "/friends/me/activity";

        static int _generation;
        static bool _active;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { _generation = 0; _active = false; }

        /// <summary>
        /// Fenverel with pairs gives {game: "fenverel", mode: "pairs"}. Bint with pairs gives only
        /// {game: "bint"}. Any other game gives null, which makes Began do nothing.
        /// </summary>
        public static Dictionary<string, object> Body(PlayingGame game, bool pairs)
        {
            var wire = game == PlayingGame.Bint ? FriendPlaying.WireBint
                : game == PlayingGame.Fenverel ? FriendPlaying.WireFenverel : null;
            if (wire == null) return null;
            var body = new Dictionary<string, object> { { "game", wire } };
            // Only Fenverel Pairs sends a mode.
            if (pairs && game == PlayingGame.Fenverel) body["mode"] = FriendActivity.WirePairs;
            return body;
        }

        public static void Began(PlayingGame game, bool pairs)
        {
            var body = Body(game, pairs);
            if (body == null || !SocialApi.Available) return;
            // The first Began takes generation 1. A second Began takes 2, so loop 1 fails its
            // generation check at its next test and stops.
            var generation = ++_generation;
            _active = true;
            KeepSaying(generation, body);
        }

        /// <summary>
        /// Clears the claim; a no-op unless <see cref="Began"/> made one.
        /// </summary>
        public static async void Ended()
        {
            // Repeated Ended calls, or an Ended with no Began, send nothing.
            if (!_active) return;
            _active = false;
            // Bumping the generation retires the running loop, even if it is in the middle of a
            // PUT or a wait.
            ++_generation;
            if (!SocialApi.Available) return;
            try { await Api.Delete(Path, default); }
            catch (System.Exception e) { Debug.LogWarning("[DeviceGameActivity] clear: " + e.Message); }
        }

        static async void KeepSaying(int generation, Dictionary<string, object> body)
        {
            try
            {
                while (generation == _generation && SocialApi.Available)
                {
                    await Api.Put(Path, body, default);
                    // Superseded while the PUT was on the wire: a new session may have claimed the path since.
                    // Clearing unconditionally here would erase that session's claim — clear only what this loop
                    // still owns.
                    if (generation != _generation)
                    {
                        // If Ended ran while this PUT was in flight, its DELETE may have landed
                        // first and this PUT re-created the claim, so the loop deletes again. If a
                        // new Began set _active back to true, the path now belongs to that session
                        // and is left alone.
                        if (!_active) await Api.Delete(Path, default);
                        return;
                    }
                    // After the wait, the while condition checks the generation again. A loop
                    // superseded during the wait exits without sending a PUT or a DELETE.
                    await Awaitable.WaitForSecondsAsync(KeepAliveSeconds);
                }
            }
            catch (System.Exception e) { Debug.LogWarning("[DeviceGameActivity] say: " + e.Message); }
        }
    }
}
