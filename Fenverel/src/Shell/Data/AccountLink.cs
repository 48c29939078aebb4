/*
 * Caches the account's linked sign-in methods, privacy switches and nickname-change wait in one
 * JSON string in PlayerPrefs, and loads it lazily on the first property read. Server user objects,
 * passed through Absorb, and name-change refusals update the fields, write them back with Store
 * and raise Changed. The Link and Unlink calls post to the server and map each result through
 * Finish to a LinkOutcome, which ProblemKey turns into a message key. SetPrivacy sends only the
 * switches it is given and raises PrivacyChanged on success.
 */
using System;
using System.Globalization;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using Fenverel.Core.Platform;
using UnityEngine;

namespace Fenverel.Shell.Data
{
    // Additional ways to return to the account. Removing the last one is refused (LINK_LAST_METHOD).
    public static class AccountLink
    {
        /// <summary>
        /// All cached state lives under this single key as one JSON object, written by Store and
        /// read by Load.
        /// </summary>
        const string PrefsKey = "account.link.v1";

        static bool _loaded, _known, _apple, _google, _facebook;
        static string _phone, _email, _x;
        /// <summary>
        /// Appearing online defaults to true, and both Load and Absorb keep that default when the
        /// key is absent.
        /// </summary>
        static bool _appearOnline = true, _marketingEmails;

        public static event Action Changed;

        // Set after a successful link; clears itself on the first read.
        static bool _justLinked;
        /// <summary>
        /// Only a successful Finish sets the flag, so a screen can show a one-time confirmation; a
        /// second call returns false.
        /// </summary>
        public static bool TakeJustLinked() { var v = _justLinked; _justLinked = false; return v; }

        // Statics survive an in-editor domain reload.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Matches Forget, but also clears the one-shot flag and both event subscriber lists,
            // and leaves PlayerPrefs alone.
            _loaded = false;
            _x = _email = _phone = null;
            _known = _facebook = _google = _apple = false;
            _appearOnline = true;
            _marketingEmails = false;
            _nameDays = 0;
            _nameAt = null;
            _justLinked = false;
            Changed = null;
            PrivacyChanged = null;
        }

        static void Load()
        {
            if (_loaded) return;
            // The flag is set before parsing, so missing or unparsable prefs are not re-read on
            // every getter and the fields keep their defaults.
            _loaded = true;
            var m = Session.Parse(PlayerPrefs.GetString(PrefsKey, null));
            if (m == null) return;
            _known = JsonRead.Bool(m, "known");
            _phone = JsonRead.Str(m, "phone");
            _apple = JsonRead.Bool(m, "apple");
            _google = JsonRead.Bool(m, "google");
            _email = JsonRead.Str(m, "email");
            _x = JsonRead.Str(m, "x");
            _facebook = JsonRead.Bool(m, "facebook");
            _appearOnline = !m.ContainsKey("appearOnline") || JsonRead.Bool(m, "appearOnline");
            _marketingEmails = JsonRead.Bool(m, "marketingEmails");
            _nameDays = JsonRead.Int(m, "nameDays");
            _nameAt = ParseTime(JsonRead.Str(m, "nameAt"));
        }

        // Before anything is known - the section may not pretend one's phone is not tied. Until the first
        // GET /users/me there is no truth, and "nothing linked" on an account that has linked would be a lie,
        // because the account lets you log back in.
        public static bool Known { get { Load(); return _known; } }
        public static string Phone { get { Load(); return _phone; } }
        public static bool Apple { get { Load(); return _apple; } }
        public static bool Google { get { Load(); return _google; } }
        public static string Email { get { Load(); return _email; } }
        public static string X { get { Load(); return _x; } }
        public static bool Facebook { get { Load(); return _facebook; } }
        public static bool AppearOnline { get { Load(); return _appearOnline; } }
        public static bool MarketingEmails { get { Load(); return _marketingEmails; } }

        public static bool Has(LinkKind kind) => kind switch
        {
            LinkKind.Phone => Phone != null, LinkKind.Apple => Apple, LinkKind.Google => Google,
            LinkKind.Email => Email != null, LinkKind.Facebook => Facebook, _ => X != null,
        };

        public static int LinkedCount
        {
            get
            {
                int n = 0;
                // Has sends every kind other than the five named ones to X, so each enum value is
                // counted once; with a phone and Apple linked this gives 2.
                foreach (LinkKind k in System.Enum.GetValues(typeof(LinkKind))) if (Has(k)) n++;
                return n;
            }
        }

        // A cloud account that is known to have no linked method, so no way back.
        public static bool DeviceOnly { get { return Session.SignedInRemote && Known && LinkedCount == 0; } }

        /// <summary>
        /// Gives the path segment for Unlink, so Unlink(LinkKind.Apple) sends DELETE
        /// /users/me/link/apple.
        /// </summary>
        public static string Wire(LinkKind kind) => kind switch
        {
            LinkKind.Phone => "phone", LinkKind.Apple => "apple", LinkKind.Google => "google",
            LinkKind.Email => "email", LinkKind.Facebook => "facebook", _ => "x",
        };

        // Business policy for changing the nickname: at most once every NameChangeDays per account, a
        // fact — from the server. Ending the state = time <= now.
        static int _nameDays;
        static DateTime? _nameAt;

        public static int NameChangeDays { get { Load(); return _nameDays; } }
        public static DateTime? NameChangeAvailableAt
        {
            // A wait that has already passed reads as null, so callers only see future times; the
            // comparison relies on ParseTime returning UTC.
            get { Load(); return _nameAt.HasValue && _nameAt.Value > DateTime.UtcNow ? _nameAt : null; }
        }

        // Every response of the cloud account carries user{linked}.
        public static void Absorb(System.Collections.Generic.Dictionary<string, object> user)
        {
            if (user == null) return;
            // Loading first means sections missing from this response keep their persisted values
            // instead of defaults when Store rewrites the whole object.
            Load();
            var linked = Fenverel.Core.Json.JsonRead.Obj(user, "linked");
            // Only a response that carries linked marks the state as Known, and the block replaces
            // every method, so a missing key clears it.
            if (linked != null)
            {
                _known = true;
                _phone = Fenverel.Core.Json.JsonRead.Str(linked, "phone");
                _apple = Fenverel.Core.Json.JsonRead.Bool(linked, "apple");
                _google = Fenverel.Core.Json.JsonRead.Bool(linked, "google");
                _email = Fenverel.Core.Json.JsonRead.Str(linked, "email");
                _x = Fenverel.Core.Json.JsonRead.Str(linked, "x");
                _facebook = Fenverel.Core.Json.JsonRead.Bool(linked, "facebook");
            }
            var priv = Fenverel.Core.Json.JsonRead.Obj(user, "privacy");
            if (priv != null)
            {
                _appearOnline = !priv.ContainsKey("appearOnline") || Fenverel.Core.Json.JsonRead.Bool(priv, "appearOnline");
                _marketingEmails = Fenverel.Core.Json.JsonRead.Bool(priv, "marketingEmails");
            }
            if (user.ContainsKey("nameChangeDays")) _nameDays = JsonRead.Int(user, "nameChangeDays");
            // If the key is present with a null or unparsable value, the cached wait is cleared.
            if (user.ContainsKey("nameChangeAvailableAt"))
                _nameAt = ParseTime(JsonRead.Str(user, "nameChangeAvailableAt"));
            Store();
            Changed?.Invoke();
        }

        // Name change refused: details.availableAt is authoritative; the cached clock is only a hint.
        public static void AbsorbNameRefusal(Fenverel.Core.Net.ApiResult result)
        {
            var deep = Fenverel.Core.Json.JsonRead.Obj(result.Map, "details");
            var at = ParseTime(Fenverel.Core.Json.JsonRead.Str(deep, "availableAt"));
            // Without a parsable availableAt nothing changes and Changed is not raised.
            if (!at.HasValue) return;
            Load();
            _nameAt = at;
            int d = Fenverel.Core.Json.JsonRead.Int(deep, "days");
            // A missing or zero days value keeps the earlier period.
            if (d > 0) _nameDays = d;
            Store();
            Changed?.Invoke();
        }

        // After a verified erasure: linked = the erased account's, stale.
        // It would not matter (session already dropped), but the section's "not linked" would have been false.
        public static void Forget()
        {
            // Marked loaded so the next getter does not re-read prefs; the one-shot flag and
            // subscribers are not cleared here.
            _loaded = true;
            _x = _email = _phone = null;
            _known = _facebook = _google = _apple = false;
            _appearOnline = true;
            _marketingEmails = false;
            _nameDays = 0;
            _nameAt = null;
            PlayerPrefs.DeleteKey(PrefsKey);
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        static void Store()
        {
            // nameAt is written in the round-trip "o" format, which ParseTime reads back as the
            // same UTC instant.
            PlayerPrefs.SetString(PrefsKey, Fenverel.Core.Json.Json.Write(new System.Collections.Generic.Dictionary<string, object>
            {
                { "known", _known }, { "phone", _phone }, { "apple", _apple }, { "google", _google },
                { "email", _email }, { "x", _x }, { "facebook", _facebook },
                { "appearOnline", _appearOnline }, { "marketingEmails", _marketingEmails },
                { "nameDays", _nameDays }, { "nameAt", _nameAt?.ToString("o", CultureInfo.InvariantCulture) },
            }));
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Null, empty or unparsable text gives null; text without a zone is taken as UTC, and a
        /// time with a +02:00 offset becomes two hours earlier in UTC.
        /// </summary>
        static DateTime? ParseTime(string iso) =>
            string.IsNullOrEmpty(iso) || !DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
                ? (DateTime?)null : d;

        public static async Awaitable<LinkOutcome> LinkPhone(
            PhoneNumber phone, string code, bool replace = false)
        {
            var body = new System.Collections.Generic.Dictionary<string, object>
            { { "phone", phone.E164 }, { "code", code } };
            // The replace flag is sent only when true, so an ordinary request leaves the key out;
            // the Apple and e-mail links do the same.
            if (replace) body["replace"] = true;
            return Finish(await Api.Post("/users/me/link/phone", body), AuthMethod.Phone);
        }

        public static async Awaitable<LinkOutcome> LinkApple(AppleCredential credential, bool replace = false)
        {
            var body = new System.Collections.Generic.Dictionary<string, object> { { "identityToken", credential.IdentityToken } };
            if (replace) body["replace"] = true;
            return Finish(await Api.Post("/users/me/link/apple", body), AuthMethod.Apple);
        }

        public static async Awaitable<LinkOutcome> LinkEmail(string email, string code, bool replace = false)
        {
            var body = new System.Collections.Generic.Dictionary<string, object> { { "email", email }, { "code", code } };
            if (replace) body["replace"] = true;
            return Finish(await Api.Post("/users/me/link/email", body), AuthMethod.Email);
        }

        // Deleting one of your methods: if it is the last one - 409 LINK_LAST_METHOD.
        public static async Awaitable<LinkOutcome> Unlink(LinkKind kind)
        {
            // Unlink passes AuthMethod.Guest to Finish on failure, and on success it neither sets
            // the one-shot flag nor saves the session.
            var r = await Api.Delete("/users/me/link/" + Wire(kind));
            if (!r.Ok) return Finish(r, AuthMethod.Guest);
            ProfileStore.Absorb(r.Map, false);
            return LinkOutcome.Linked;
        }

        // One switch - one request; either field may be null. Raised after a successful change.
        public static event Action PrivacyChanged;

        // Per method, its own reason. A network error is not a catch-all message.
        public static LinkOutcome Finish(ApiResult result, AuthMethod method)
        {
            if (result.Ok)
            {
                ProfileStore.Absorb(result.Map, false);
                // The session is saved again with the same user id and the newly linked method.
                if (Session.HasSession) Session.Save(Session.UserId, method, true); // we linked ourselves, the session did not change
                _justLinked = true;
                return LinkOutcome.Linked;
            }

            // The checks run in order: network errors first, then specific keys, then broad
            // failure kinds, so a keyed refusal wins over its status category.
            UnityEngine.Debug.LogWarning("[AccountLink] " + method + " → " + result.Status + " " + result.Key);
            if (result.IsNetwork) return LinkOutcome.Unavailable;
            // A null key becomes empty, so none of the string checks match and only the failure
            // kind decides.
            var key = result.Key ?? "";
            if (key == "LINK_CODE_INVALID" || key == "LINK_TOKEN_INVALID" || key == "OTP_INVALID") return LinkOutcome.InvalidCode;
            // Any key ending in _TAKEN maps to Taken whatever the method, so a new refusal named
            // this way is handled without changes here.
            if (key.EndsWith("_TAKEN", StringComparison.Ordinal)) return LinkOutcome.Taken;
            if (key.EndsWith("_ALREADY", StringComparison.Ordinal)) return LinkOutcome.Already;
            if (key == "LINK_LAST_METHOD") return LinkOutcome.LastMethod;
            if (key == "OAUTH_DENIED") return LinkOutcome.Cancelled;
            // A refusal that matches no key or listed failure kind ends as Refused.
            if (result.Failure == ApiFailure.RateLimited) return LinkOutcome.RateLimited;
            if (result.Failure == ApiFailure.Unauthorized || result.Failure == ApiFailure.Server)
                return LinkOutcome.Unavailable;
            return LinkOutcome.Refused;
        }

        public static string ProblemKey(LinkOutcome outcome, AuthMethod method)
        {
            switch (outcome)
            {
                case LinkOutcome.InvalidCode:
                    // Phone and e-mail reuse the onboarding code message; every other method gets
                    // the Apple text.
                    return method is AuthMethod.Phone or AuthMethod.Email ? "onboarding.otp.invalid" : "link.problem.apple";
                case LinkOutcome.Taken:
                    return method switch
                    {
                        AuthMethod.Phone => "link.problem.phone_taken",
                        AuthMethod.Apple => "link.problem.apple_taken",
                        _ => "link1123.problem.taken",
                    };
                case LinkOutcome.Already: return "link.problem.already";
                case LinkOutcome.LastMethod: return "link1123.problem.last";
                case LinkOutcome.RateLimited: return "onboarding.login.rate_limited";
                case LinkOutcome.Unavailable: return "social.unreachable";
                default: return "link.problem.refused";
            }
        }

        public static async Awaitable<bool> SetPrivacy(bool? appearOnline, bool? marketingEmails)
        {
            // Only the switches given a value are sent; with both null an empty body is still
            // sent.
            var body = new System.Collections.Generic.Dictionary<string, object>();
            if (appearOnline.HasValue) body["appearOnline"] = appearOnline.Value;
            if (marketingEmails.HasValue) body["marketingEmails"] = marketingEmails.Value;
            var r = await Api.Patch("/users/me/privacy", body);
            // On failure the switches here stay unchanged and PrivacyChanged is not raised.
            if (!r.Ok) { UnityEngine.Debug.LogWarning("[AccountLink] privacy → " + r.Status + " " + r.Key); return false; }
            ProfileStore.Absorb(r.Map, false);
            PrivacyChanged?.Invoke();
            return true;
        }

        // Dev only: sets the state locally, without the server and without storing it.
        public static void DevPrivacy(bool appearOnline, bool marketingEmails, string email)
        {
            Load();
            _known = true;
            // Store writes every field, so a later Absorb or AbsorbNameRefusal persists these
            // values unless the server response replaces them.
            _appearOnline = appearOnline; _marketingEmails = marketingEmails;
            _email = email;
            Changed?.Invoke();
        }
    }
}
