// Stands in for the game's server: the content manifest and its files, read from the folder content/ beside the server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Fenverel.GameServer
{
    /// <summary>content/manifest.json holds flags, values, texts, rules and catalogs; every file in content/files/
    /// becomes an asset row keyed by its name, with its real size and sha256. The rev is a hash of them all.</summary>
    public sealed class Content : IArea
    {
        readonly ServerOptions _options;

        public Content(ServerOptions options)
        {
            _options = options;
        }

        string Files => Path.GetFullPath(Path.Combine(_options.ContentRoot, "files"));

        static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

        static string KindOf(string ext) => ext == "mp3" || ext == "ogg" || ext == "wav" ? "audio" : "image";

        /// <summary>The manifest as served now, and its rev.</summary>
        (JsonObject manifest, string rev) Build()
        {
            var text = File.ReadAllText(Path.Combine(_options.ContentRoot, "manifest.json"));
            var manifest = JsonNode.Parse(text).AsObject();
            // Rows manifest.json lists itself are served as written, ahead of the files' own.
            var assets = manifest["assets"]?.DeepClone() as JsonArray ?? new JsonArray();
            var all = new StringBuilder(text);
            var names = Directory.Exists(Files) ? Directory.GetFiles(Files).OrderBy(f => f, StringComparer.Ordinal) : Enumerable.Empty<string>();
            foreach (var file in names)
            {
                var bytes = File.ReadAllBytes(file);
                var sha = Sha256(bytes);
                var ext = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
                assets.Add(new JsonObject
                {
                    ["key"] = Path.GetFileNameWithoutExtension(file), ["kind"] = KindOf(ext), ["ext"] = ext,
                    ["url"] = "/files/content/" + Path.GetFileName(file), ["sha256"] = sha, ["bytes"] = bytes.LongLength,
                });
                all.Append(Path.GetFileName(file)).Append(sha);
            }
            var rev = Sha256(Encoding.UTF8.GetBytes(all.ToString())).Substring(0, 16);
            manifest["rev"] = rev;
            manifest["assets"] = assets;
            return (manifest, rev);
        }

        public void Map(WebApplication app)
        {
            app.MapGet("/content/manifest", (HttpContext ctx) =>
            {
                var (manifest, rev) = Build();
                var etag = "\"" + rev + "\"";
                ctx.Response.Headers.ETag = etag;
                if (ctx.Request.Headers.IfNoneMatch.ToString() == etag) return Results.StatusCode(304);
                return Results.Text(manifest.ToJsonString(), "application/json");
            });

            app.MapGet("/files/content/{name}", (string name) =>
            {
                var path = Path.Combine(Files, name);
                if (name.Contains("..") || name.Contains('/') || !File.Exists(path))
                    return Http.Fail(404, "FILE_NOT_FOUND", "no such content file");
                return Results.File(path, "application/octet-stream");
            });
        }
    }
}
