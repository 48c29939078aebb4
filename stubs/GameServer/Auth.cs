// Stands in for the game's server: sign-in (guest, phone and e-mail codes), rotating tokens, logout and providers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Fenverel.GameServer
{
    public sealed class Auth : IArea
    {
        sealed class Session
        {
            public string Id, UserId, DeviceId, Refresh;
        }

        sealed class Code
        {
            public string Value;
            public DateTime Expires;
        }

        readonly object _gate = new object();
        readonly byte[] _key = RandomNumberGenerator.GetBytes(32);
        readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
        readonly Dictionary<string, Code> _codes = new Dictionary<string, Code>();
        readonly ServerOptions _options;
        readonly Users _users;

        public Auth(ServerOptions options, Users users)
        {
            _options = options;
            _users = users;
        }

        // ------------------------------------------------------------------ tokens

        static string B64(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        static byte[] UnB64(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }

        /// <summary>An HS256 JWT whose <c>exp</c> the client reads to renew ahead of time.</summary>
        string AccessToken(Session s)
        {
            var now = new DateTimeOffset(_options.UtcNow()).ToUnixTimeSeconds();
            var head = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
            var body = B64(JsonSerializer.SerializeToUtf8Bytes(new { sub = s.UserId, sid = s.Id, jti = Http.NewId(6), iat = now, exp = now + _options.AccessSeconds }));
            return head + "." + body + "." + B64(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(head + "." + body)));
        }

        /// <summary>The problem key with a token, or null with its user and session.</summary>
        string Check(string token, out User user, out Session session)
        {
            user = null;
            session = null;
            var parts = (token ?? "").Split('.');
            if (parts.Length != 3) return "UNAUTHORIZED";
            try
            {
                var sig = HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]));
                if (!CryptographicOperations.FixedTimeEquals(sig, UnB64(parts[2]))) return "UNAUTHORIZED";
                var claims = JsonNode.Parse(UnB64(parts[1])).AsObject();
                if ((long)claims["exp"] <= new DateTimeOffset(_options.UtcNow()).ToUnixTimeSeconds()) return "TOKEN_EXPIRED";
                lock (_gate)
                    if (!_sessions.TryGetValue((string)claims["sid"], out session)) return "UNAUTHORIZED";
            }
            catch (Exception e) when (e is FormatException || e is JsonException || e is InvalidOperationException)
            {
                return "UNAUTHORIZED";
            }
            user = _users.ById(session.UserId);
            return user == null ? "UNAUTHORIZED" : null;
        }

        /// <summary>The user a token belongs to, or null (socket handshakes).</summary>
        public User UserOfToken(string token)
        {
            return Check(token, out var user, out _) == null ? user : null;
        }

        static string Bearer(HttpContext ctx)
        {
            var h = ctx.Request.Headers.Authorization.ToString();
            return h.StartsWith("Bearer ", StringComparison.Ordinal) ? h.Substring(7).Trim() : null;
        }

        /// <summary>Answers with <paramref name="handle"/> for the bearer's user and the JSON body; 401 without one.</summary>
        public async Task With(HttpContext ctx, Func<User, JsonObject, IResult> handle)
        {
            var problem = Check(Bearer(ctx), out var me, out _);
            var result = problem != null
                ? Http.Fail(401, problem, problem == "TOKEN_EXPIRED" ? "the access token has expired" : "sign in first")
                : handle(me, await Http.Body(ctx));
            await result.ExecuteAsync(ctx);
        }

        /// <summary>A new session for <paramref name="u"/>, in the answer every sign-in gives.</summary>
        IResult Open(User u, string deviceId)
        {
            var s = new Session { Id = Http.NewId(), UserId = u.Id, DeviceId = deviceId, Refresh = Http.NewId(32) };
            lock (_gate) _sessions[s.Id] = s;
            return Results.Json(new
            {
                accessToken = AccessToken(s),
                refreshToken = s.Refresh,
                user = _users.Describe(u),
                profileRequired = u.Name == null,
            });
        }

        // ------------------------------------------------------------------ one-time codes

        /// <summary>Makes a random code and prints it on the console, as the text or the e-mail would carry it.</summary>
        void SendCode(string channel, string to)
        {
            var code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6", CultureInfo.InvariantCulture);
            lock (_gate) _codes[channel + ":" + to] = new Code { Value = code, Expires = _options.UtcNow().AddMinutes(10) };
            Console.WriteLine("[" + channel + "] to " + to + ": your Fenverel code is " + code);
        }

        /// <summary>True once for the right, unexpired code; the code is then spent.</summary>
        internal bool Spend(string channel, string to, string code)
        {
            lock (_gate)
            {
                var key = channel + ":" + to;
                if (!_codes.TryGetValue(key, out var c) || c.Expires < _options.UtcNow() || c.Value != code) return false;
                _codes.Remove(key);
                return true;
            }
        }

        static readonly Regex Phone = new Regex("^\\+[1-9][0-9]{7,14}$");
        static readonly Regex Email = new Regex("^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$");

        static string NormalEmail(JsonObject body) => Http.Str(body, "email")?.Trim().ToLowerInvariant();

        // ------------------------------------------------------------------ paths

        public void Map(WebApplication app)
        {
            _users.Deleted += u =>
            {
                lock (_gate)
                    foreach (var s in _sessions.Values.Where(s => s.UserId == u.Id).ToList()) _sessions.Remove(s.Id);
            };

            app.MapPost("/auth/guest", async (HttpContext ctx) =>
            {
                var device = Http.Str(await Http.Body(ctx), "deviceId");
                if (string.IsNullOrEmpty(device)) return Http.Fail(400, "DEVICE_ID_REQUIRED", "deviceId is required");
                var u = _users.Find(x => x.GuestDevice == device) ?? _users.Create(x => x.GuestDevice = device);
                return Open(u, device);
            });

            app.MapPost("/auth/otp/request", async (HttpContext ctx) =>
            {
                var phone = Http.Str(await Http.Body(ctx), "phone");
                if (phone == null || !Phone.IsMatch(phone)) return Http.Fail(400, "PHONE_INVALID", "an E.164 phone number is required");
                SendCode("sms", phone);
                return Results.Json(new { sent = true });
            });

            app.MapPost("/auth/otp/verify", async (HttpContext ctx) =>
            {
                var body = await Http.Body(ctx);
                var phone = Http.Str(body, "phone");
                if (phone == null || !Spend("sms", phone, Http.Str(body, "code")))
                    return Http.Fail(401, "OTP_INVALID", "the code is wrong or has expired");
                var u = _users.Find(x => x.Phone == phone) ?? _users.Create(x => x.Phone = phone);
                return Open(u, Http.Str(body, "deviceId"));
            });

            app.MapPost("/auth/email/request", async (HttpContext ctx) =>
            {
                var email = NormalEmail(await Http.Body(ctx));
                if (email == null || !Email.IsMatch(email)) return Http.Fail(400, "EMAIL_INVALID", "an e-mail address is required");
                SendCode("email", email);
                return Results.Json(new { sent = true });
            });

            app.MapPost("/auth/email/verify", async (HttpContext ctx) =>
            {
                var body = await Http.Body(ctx);
                var email = NormalEmail(body);
                if (email == null || !Spend("email", email, Http.Str(body, "code")))
                    return Http.Fail(401, "OTP_INVALID", "the code is wrong or has expired");
                var u = _users.Find(x => x.Email == email) ?? _users.Create(x => x.Email = email);
                return Open(u, Http.Str(body, "deviceId"));
            });

            app.MapPost("/auth/refresh", async (HttpContext ctx) =>
            {
                var sent = Http.Str(await Http.Body(ctx), "refreshToken");
                Session s;
                lock (_gate)
                {
                    s = sent == null ? null : _sessions.Values.FirstOrDefault(x => x.Refresh == sent);
                    if (s == null) return Http.Fail(401, "REFRESH_INVALID", "the session has ended");
                    s.Refresh = Http.NewId(32);
                }
                return Results.Json(new { accessToken = AccessToken(s), refreshToken = s.Refresh });
            });

            app.MapPost("/auth/logout", async (HttpContext ctx) =>
            {
                var problem = Check(Bearer(ctx), out _, out var s);
                if (problem != null) return Http.Fail(401, problem, "sign in first");
                lock (_gate) _sessions.Remove(s.Id);
                return Results.Json(new { signedOut = true });
            });

            app.MapGet("/auth/providers", () => Results.Json(new { google = false, x = false, facebook = false, email = true }));

            // Web sign-in and Sign in with Apple need the providers themselves; this server offers neither.
            app.MapPost("/auth/oauth/{provider}/start", (string provider) =>
                Http.Fail(403, "PROVIDER_UNAVAILABLE", "sign-in with " + provider + " is not offered"));
            app.MapPost("/auth/oauth/redeem", () => Http.Fail(403, "OAUTH_TICKET_INVALID", "no web sign-in was started"));
            app.MapPost("/auth/apple", () => Http.Fail(403, "PROVIDER_UNAVAILABLE", "sign-in with apple is not offered"));
        }
    }
}
