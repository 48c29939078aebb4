// Stands in for the game's server: the request and error shapes every area shares ({key, message, details}).
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Fenverel.GameServer
{
    public static class Http
    {
        /// <summary>The request's JSON object body; an empty object when there is none.</summary>
        public static async Task<JsonObject> Body(HttpContext ctx)
        {
            if (ctx.Request.ContentLength == 0 || ctx.Request.HasFormContentType) return new JsonObject();
            try { return await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject ?? new JsonObject(); }
            catch (JsonException) { return new JsonObject(); }
        }

        /// <summary>A refusal as the client reads it: status, <c>key</c>, <c>message</c>, optional <c>details</c>.</summary>
        public static IResult Fail(int status, string key, string message, object details = null)
        {
            return Results.Json(new { key, message, details }, statusCode: status);
        }

        public static string Str(JsonObject body, string name)
        {
            return body != null && body[name] is JsonValue v && v.TryGetValue(out string s) ? s : null;
        }

        public static bool? Bool(JsonObject body, string name)
        {
            return body != null && body[name] is JsonValue v && v.TryGetValue(out bool b) ? b : null;
        }

        public static long? Long(JsonObject body, string name)
        {
            if (body == null || !(body[name] is JsonValue v)) return null;
            if (v.TryGetValue(out long l)) return l;
            return v.TryGetValue(out double d) ? (long)d : null;
        }

        public static string Iso(DateTime utc)
        {
            return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>Random lowercase hex of <paramref name="bytes"/> bytes.</summary>
        public static string NewId(int bytes = 8)
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
        }
    }
}
