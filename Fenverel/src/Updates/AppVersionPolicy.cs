/*
 * Holds the server's version policy: a minimum build, a recommended build, a store URL and an
 * Arabic and an English message. Fetch asks the server for the current platform and parses the
 * reply, giving null on any failure. Required and Recommended compare a build number against the
 * two limits.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using UnityEngine;

namespace Fenverel.Updates
{
    /// <summary><c>GET /app/version</c>. Minimum is the only block in this class.</summary>
    public sealed class AppVersionPolicy
    {
        /// <summary>
        /// With MinBuild 100, build 99 is required and build 100 is not. With RecommendedBuild 110,
        /// build 105 is recommended, but build 99 is not, because it is already required.
        /// </summary>
        public int MinBuild;
        public int RecommendedBuild;
        public string StoreUrl;
        public string MessageAr;
        public string MessageEn;

        /// <summary>Below the floor. Zero is no floor, so a missing or unset field cannot block anyone.</summary>
        public bool Required(int build) => MinBuild > 0 && build < MinBuild;

        /// <summary>Not required, but below the recommended build.</summary>
        public bool Recommended(int build) => !Required(build) && RecommendedBuild > 0 && build < RecommendedBuild;

        public string Message(bool arabic)
        {
            // An empty message gives null rather than the other language, and callers supply their
            // own default text.
            var text = arabic ? MessageAr : MessageEn;
            if (!string.IsNullOrWhiteSpace(text)) return text.Trim();
            return null;
        }

        public static AppVersionPolicy Parse(Dictionary<string, object> map)
        {
            // A reply without minBuild is no policy at all, so AppUpdate keeps the one it had.
            if (map == null || !map.ContainsKey("minBuild")) return null;
            return new AppVersionPolicy
            {
                MinBuild = JsonRead.Int(map, "minBuild"),
                RecommendedBuild = JsonRead.Int(map, "recommendedBuild"),
                StoreUrl = JsonRead.Str(map, "storeUrl"),
                MessageAr = JsonRead.Str(map, "messageAr"),
                MessageEn = JsonRead.Str(map, "messageEn"),
            };
        }

        public static async Awaitable<AppVersionPolicy> Fetch(string platform)
        {
            var result = await Api.Get("/app/version", new Dictionary<string, object>
            {
                { "platform", platform },
            });
            // A failed request gives null, and a successful one is expected to carry a dictionary
            // map.
            return result.Ok ? Parse((Dictionary<string, object>)result.Map) : null;
        }
    }
}
