// Stands in for the game's server: linking sign-in methods to the signed-in account (/users/me/link/*).
// Phone and e-mail are linked with the code /auth/otp/request or /auth/email/request sent; this server offers
// no Apple or web (Google, Facebook, X) sign-in, so those links are refused as at sign-in.
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Fenverel.GameServer
{
    public sealed class AccountLinks : IArea
    {
        readonly object _gate = new object();
        readonly Auth _auth;
        readonly Users _users;

        public AccountLinks(Auth auth, Users users)
        {
            _auth = auth;
            _users = users;
        }

        static int Linked(User u) => (u.Phone != null ? 1 : 0) + (u.Email != null ? 1 : 0);

        /// <summary>Links <paramref name="value"/> as the account's phone or e-mail after its code was spent.</summary>
        IResult Link(User me, string kind, string value, string code, bool replace)
        {
            var channel = kind == "phone" ? "sms" : "email";
            var upper = kind.ToUpperInvariant();
            lock (_gate)
            {
                var current = kind == "phone" ? me.Phone : me.Email;
                if (current == value) return Http.Fail(409, upper + "_ALREADY", "this " + kind + " is already linked");
                if (current != null && !replace) return Http.Fail(409, upper + "_ALREADY", "a " + kind + " is already linked; replace it");
                if (_users.Find(u => u.Id != me.Id && (kind == "phone" ? u.Phone : u.Email) == value) != null)
                    return Http.Fail(409, upper + "_TAKEN", "this " + kind + " belongs to another account");
                if (!_auth.Spend(channel, value, code)) return Http.Fail(400, "LINK_CODE_INVALID", "the code is wrong or has expired");
                if (kind == "phone") me.Phone = value; else me.Email = value;
            }
            Console.WriteLine("[link] " + kind + " linked to " + me.Id);
            return Results.Json(_users.Describe(me));
        }

        public void Map(WebApplication app)
        {
            app.MapPost("/users/me/link/phone", (HttpContext ctx) => _auth.With(ctx, (me, body) =>
            {
                var phone = Http.Str(body, "phone");
                if (phone == null) return Http.Fail(400, "PHONE_INVALID", "an E.164 phone number is required");
                return Link(me, "phone", phone, Http.Str(body, "code"), Http.Bool(body, "replace") == true);
            }));

            app.MapPost("/users/me/link/email", (HttpContext ctx) => _auth.With(ctx, (me, body) =>
            {
                var email = Http.Str(body, "email")?.Trim().ToLowerInvariant();
                if (string.IsNullOrEmpty(email)) return Http.Fail(400, "EMAIL_INVALID", "an e-mail address is required");
                return Link(me, "email", email, Http.Str(body, "code"), Http.Bool(body, "replace") == true);
            }));

            app.MapPost("/users/me/link/apple", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
                Http.Fail(403, "PROVIDER_UNAVAILABLE", "sign-in with apple is not offered")));
            app.MapPost("/users/me/link/{provider}/start", (HttpContext ctx, string provider) => _auth.With(ctx, (me, _) =>
                Http.Fail(403, "PROVIDER_UNAVAILABLE", "sign-in with " + provider + " is not offered")));
            app.MapPost("/users/me/link/oauth/redeem", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
                Http.Fail(400, "LINK_TOKEN_INVALID", "no web link was started")));

            app.MapDelete("/users/me/link/{kind}", (HttpContext ctx, string kind) => _auth.With(ctx, (me, _) =>
            {
                lock (_gate)
                {
                    var has = kind == "phone" ? me.Phone != null : kind == "email" && me.Email != null;
                    if (!has) return Http.Fail(404, "LINK_NOT_FOUND", "this method is not linked");
                    if (Linked(me) <= 1) return Http.Fail(409, "LINK_LAST_METHOD", "the last sign-in method stays");
                    if (kind == "phone") me.Phone = null; else me.Email = null;
                }
                return Results.Json(_users.Describe(me));
            }));
        }
    }
}
