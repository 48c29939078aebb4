// Stands in for the game's server: accounts and GET/PATCH/DELETE /users/me with the profile fields the client reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Fenverel.GameServer
{
    public sealed class User
    {
        public string Id, PublicId, Name, AvatarId = "p_free_01", AvatarFrame = "none", CountryCode = "SA";
        /// <summary>The device a guest account belongs to; null for phone or e-mail accounts.</summary>
        public string GuestDevice, Phone, Email;
        public int RoundsPlayed, MatchesPlayed, MatchesWon, BonusXp, Title;
        public bool AppearOnline = true, MarketingEmails;
        public DateTime CreatedAt;
        /// <summary>When the name last changed after it was first chosen; null until then.</summary>
        public DateTime? NameChangedAt;
    }

    public sealed class Users : IArea
    {
        readonly object _gate = new object();
        readonly Dictionary<string, User> _byId = new Dictionary<string, User>();
        readonly ServerOptions _options;
        Auth _auth;

        /// <summary>Other areas add their fields to the user map (champion, subscription ...).</summary>
        public event Action<User, Dictionary<string, object>> Describing;
        /// <summary>Raised after an account is erased, so areas drop what they keep for it.</summary>
        public event Action<User> Deleted;

        public Users(ServerOptions options)
        {
            _options = options;
        }

        public User ById(string id)
        {
            lock (_gate) return id != null && _byId.TryGetValue(id, out var u) ? u : null;
        }

        public User Find(Func<User, bool> match)
        {
            lock (_gate) return _byId.Values.FirstOrDefault(match);
        }

        public User Create(Action<User> fill)
        {
            lock (_gate)
            {
                var u = new User { Id = "u_" + Http.NewId(), CreatedAt = _options.UtcNow() };
                do u.PublicId = RandomNumberGenerator.GetInt32(1000000, 10000000).ToString(CultureInfo.InvariantCulture);
                while (_byId.Values.Any(o => o.PublicId == u.PublicId));
                fill(u);
                _byId[u.Id] = u;
                return u;
            }
        }

        public Dictionary<string, object> Describe(User u)
        {
            Dictionary<string, object> map;
            lock (_gate)
            {
                var nameAt = u.NameChangedAt?.AddDays(_options.NameChangeDays);
                map = new Dictionary<string, object>
                {
                    ["id"] = u.Id, ["publicId"] = u.PublicId, ["name"] = u.Name, ["avatarId"] = u.AvatarId,
                    ["avatarFrame"] = u.AvatarFrame, ["countryCode"] = u.CountryCode,
                    ["roundsPlayed"] = u.RoundsPlayed, ["matchesPlayed"] = u.MatchesPlayed,
                    ["matchesWon"] = u.MatchesWon, ["bonusXp"] = u.BonusXp, ["title"] = u.Title,
                    ["linked"] = new Dictionary<string, object>
                    {
                        ["phone"] = u.Phone, ["email"] = u.Email, ["apple"] = false, ["google"] = false,
                        ["facebook"] = false, ["x"] = null,
                    },
                    ["privacy"] = new Dictionary<string, object>
                    {
                        ["appearOnline"] = u.AppearOnline, ["marketingEmails"] = u.MarketingEmails,
                    },
                    ["nameChangeDays"] = _options.NameChangeDays,
                    ["nameChangeAvailableAt"] = nameAt > _options.UtcNow() ? Http.Iso(nameAt.Value) : null,
                    ["createdAt"] = Http.Iso(u.CreatedAt),
                };
            }
            Describing?.Invoke(u, map);
            return map;
        }

        /// <summary>Collapses whitespace; 3 to 16 characters, a surrogate pair counting once.</summary>
        static string CleanName(string name)
        {
            if (name == null) return null;
            var n = Regex.Replace(name.Trim(), "\\s+", " ");
            var length = new StringInfo(n).LengthInTextElements;
            return length >= 3 && length <= 16 ? n : null;
        }

        public void Map(WebApplication app)
        {
            _auth = app.Services.GetRequiredService<Auth>();
            app.MapGet("/users/me", (HttpContext ctx) => _auth.With(ctx, (me, _) => Results.Json(Describe(me))));

            app.MapPatch("/users/me", (HttpContext ctx) => _auth.With(ctx, (me, body) =>
            {
                lock (_gate)
                {
                    var raw = Http.Str(body, "name");
                    if (raw != null)
                    {
                        var name = CleanName(raw);
                        if (name == null) return Http.Fail(400, "NAME_INVALID", "a name is 3 to 16 characters");
                        if (me.Name != null && name != me.Name)
                        {
                            var at = me.NameChangedAt?.AddDays(_options.NameChangeDays);
                            if (at > _options.UtcNow())
                                return Http.Fail(409, "NAME_CHANGE_TOO_SOON", "the name was changed recently",
                                    new { availableAt = Http.Iso(at.Value), days = _options.NameChangeDays });
                            me.NameChangedAt = _options.UtcNow();
                        }
                        me.Name = name;
                    }
                    me.CountryCode = Http.Str(body, "countryCode") ?? me.CountryCode;
                    me.AvatarId = Http.Str(body, "avatarId") ?? me.AvatarId;
                    me.AvatarFrame = Http.Str(body, "avatarFrame") ?? me.AvatarFrame;
                }
                return Results.Json(Describe(me));
            }));

            app.MapDelete("/users/me", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                lock (_gate) _byId.Remove(me.Id);
                Deleted?.Invoke(me);
                Console.WriteLine("[users] account " + me.Id + " erased");
                return Results.Json(new { deleted = true });
            }));
        }
    }
}
