// Stands in for the game's server: the version policy (GET /app/version) and the 426 for builds below its floor.
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Fenverel.GameServer
{
    public sealed class AppVersion : IArea
    {
        readonly ServerOptions _options;

        public AppVersion(ServerOptions options)
        {
            _options = options;
        }

        public void Map(WebApplication app)
        {
            // A request that names its build (X-App-Build) below the floor is refused before it is served.
            app.Use(async (ctx, next) =>
            {
                var path = ctx.Request.Path;
                if (!path.StartsWithSegments("/app/version") && !path.StartsWithSegments("/socket.io")
                    && int.TryParse(ctx.Request.Headers["X-App-Build"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var build)
                    && build < _options.MinBuild)
                {
                    await Http.Fail(426, "UPGRADE_REQUIRED", "this build is no longer served", new { storeUrl = _options.StoreUrl })
                        .ExecuteAsync(ctx);
                    return;
                }
                await next();
            });

            app.MapGet("/app/version", (string platform) => Results.Json(new
            {
                minBuild = _options.MinBuild,
                recommendedBuild = _options.RecommendedBuild,
                storeUrl = _options.StoreUrl,
                messageAr = (string)null,
                messageEn = (string)null,
            }));
        }
    }
}
