/*
 * Signs players in through several server endpoints and turns each response into an AuthOutcome.
 * Every sign-in posts the device id and sends the reply through Open. Open maps failures to
 * AuthFailure, saves tokens, session and profile, raises SignedIn then Authenticated, and decides
 * whether the player must still pick a name. When a guest sign-in comes back Unavailable or
 * ServerError, a local offline session is used instead, and Reconnect later upgrades it to a
 * server session once onboarding is done. SignOut and DeleteAccount call the server only when
 * signed in remotely, then forget the local session.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Fenverel.Core.Json;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using Fenverel.Core.Platform;
using UnityEngine;

namespace Fenverel.Shell.Data
{
    public static class AuthService
    {
        /// <summary>
        /// Awaited by SignOut before the session is forgotten; its exceptions are logged and
        /// swallowed so sign-out still completes. Assigning replaces any earlier handler.
        /// </summary>
        public static Func<Awaitable> BeforeSignOut;

        /// <summary>
        /// Raised only by Open after a successful server sign-in, once tokens, session and profile
        /// are saved; offline guest sessions never raise it.
        /// </summary>
        public static event Action SignedIn;
        /// <summary>
        /// Carries the method and whether the player still needs naming; raised after SignedIn and
        /// before a returning player's name is adopted.
        /// </summary>
        public static event Action<AuthMethod, bool> Authenticated;

        public static async Awaitable<AuthOutcome> Guest()
        {
            var r = await Api.Post("/auth/guest",
                new Dictionary<string, object> { { "deviceId", Tokens.DeviceId } });
            var outcome = Open(r, AuthMethod.Guest);
            // Gateway and network failures reach Open's default branch as Unavailable, so they
            // also fall back offline; RateLimited, InvalidCode and Refused are returned unchanged.
            if (outcome.Failure == AuthFailure.Unavailable || outcome.Failure == AuthFailure.ServerError)
                return OfflineGuest(AuthMethod.Guest, "guest");
            return outcome;
        }

        /// <summary>Asks the server to text a one-time code. The caller handles where the user types it —
        /// the code itself never touches the client; verifying it is a separate call.</summary>
        public static async Awaitable<AuthFailure> RequestOtp(PhoneNumber phone)
        {
            var r = await Api.Post("/auth/otp/request", new Dictionary<string, object> { { "phone", phone.E164 } });
            if (r.Ok) return AuthFailure.None;
            Debug.LogWarning("[Auth] otp request → " + r.Status + " " + r.Failure);
            return RequestFailure(r);
        }

        /// <summary>Maps a failed code request to the reason the caller can word honestly.</summary>
        public static AuthFailure RequestFailure(ApiResult result)
        {
            // Network failures are checked before the switch, so they always map to Unavailable
            // whatever their Failure value is.
            if (result.Ok) return AuthFailure.None;
            if (result.IsNetwork) return AuthFailure.Unavailable;
            switch (result.Failure)
            {
                case ApiFailure.RateLimited: return AuthFailure.RateLimited;
                case ApiFailure.Server: return AuthFailure.ServerError;
                // Validation, Unauthorized or any other failure becomes Refused.
                default: return AuthFailure.Refused;
            }
        }

        /// <summary>Verifies a one-time code and signs in.</summary>
        public static async Awaitable<AuthOutcome> VerifyOtp(PhoneNumber phone, string code)
        {
            var r = await Api.Post("/auth/otp/verify", new Dictionary<string, object>
            {
                { "phone", phone.E164 },
                { "code", code },
                { "deviceId", Tokens.DeviceId },
            });
            return Open(r, AuthMethod.Phone);
        }

        /// <summary>Signs in with an Apple credential. The sign-in sheet came from the system, so there is
        /// no failure for a cancelled or blocked sheet here — the caller handles that before calling this.</summary>
        public static async Awaitable<AuthOutcome> Apple(AppleCredential credential)
        {
            var body = new Dictionary<string, object>
            {
                { "identityToken", credential.IdentityToken },
                { "deviceId", Tokens.DeviceId },
            };
            // C# string concatenation treats null as empty, so a missing part leaves only a space
            // that Trim removes: "Ana" with a null family name gives "Ana", and two missing parts
            // leave the name out of the body.
            var name = (credential.GivenName + " " + credential.FamilyName).Trim();
            if (name.Length > 0) body["name"] = name;

            var r = await Api.Post("/auth/apple", body);
            return Open(r, AuthMethod.Apple);
        }

        public static async Awaitable<AuthFailure> RequestEmailOtp(string email)
        {
            var r = await Api.Post("/auth/email/request",
                new Dictionary<string, object> { { "email", email }, { "locale", Loc.IsRtl ? "ar" : "en" } });
            if (r.Ok) return AuthFailure.None;
            Debug.LogWarning("[Auth] email code → " + r.Status + " " + r.Key);
            return RequestFailure(r);
        }

        public static async Awaitable<AuthOutcome> VerifyEmail(string email, string code)
        {
            var r = await Api.Post("/auth/email/verify", new Dictionary<string, object>
            {
                { "email", email },
                { "code", code },
                { "deviceId", Tokens.DeviceId },
            });
            return Open(r, AuthMethod.Email);
        }

        /// <summary>
        /// Swaps the one-time ticket handed back from the web sign-in for a session.
        /// </summary>
        public static async Awaitable<AuthOutcome> RedeemWebSignIn(string ticket, AuthMethod method)
        {
            var r = await Api.Post("/auth/oauth/redeem", new Dictionary<string, object>
            {
                { "ticket", ticket },
                { "deviceId", Tokens.DeviceId },
            });
            // The method comes from the caller and is stored in the session as given.
            return Open(r, method);
        }

        /// <summary>
        /// Shared by every server sign-in; it returns a failure without saving anything unless all
        /// three of access token, refresh token and user id are present.
        /// </summary>
        private static AuthOutcome Open(ApiResult result, AuthMethod method)
        {
            if (!result.Ok)
            {
                switch (result.Failure)
                {
                    case ApiFailure.Unauthorized:
                    case ApiFailure.Forbidden:
                        return AuthOutcome.Fail(AuthFailure.InvalidCode);
                    case ApiFailure.RateLimited:
                        return AuthOutcome.Fail(AuthFailure.RateLimited);
                    case ApiFailure.Server:
                        return AuthOutcome.Fail(AuthFailure.ServerError);
                    case ApiFailure.Validation:
                    case ApiFailure.NotFound:
                    case ApiFailure.Conflict:
                        return AuthOutcome.Fail(AuthFailure.Refused);
                    default:
                        // Catches network errors and any failure not listed above, so the guest
                        // path treats them as a reason to go offline.
                        Debug.LogWarning("[Auth] " + method + " → " + result.Status + " " + result.Failure);
                        return AuthOutcome.Fail(AuthFailure.Unavailable);
                }
            }

            var map = result.Map;
            var access = JsonRead.Str(map, "accessToken", null);
            var refresh = JsonRead.Str(map, "refreshToken", null);
            var user = JsonRead.Obj(map, "user");
            var id = JsonRead.Str(user, "id", null);
            if (access == null || refresh == null || id == null)
                return AuthOutcome.Fail(AuthFailure.Unavailable);

            // Tokens, session (marked remote) and profile are stored before any event fires, so
            // listeners see the new session.
            Tokens.Save(access, refresh);
            Session.Save(id, method, true);
            ProfileStore.Absorb(user, false);

            Debug.Log("[Auth] signed in (" + method + ")");
            SignedIn?.Invoke();

            // Naming is assumed needed unless profileRequired is present and is the boolean false:
            // a missing key, a string "false" or true all give firstTime true.
            var firstTime = !map.TryGetValue("profileRequired", out var pr) || !(pr is bool b) || b;
            var name = JsonRead.Str(user, "name", null);
            // A returning player whose stored name fails NameRules is still sent through naming.
            var needsNaming = firstTime || !NameRules.IsValid(name);
            Authenticated?.Invoke(method, needsNaming);
            // The naming path leaves OnboardingDone untouched and does not adopt the server name.
            if (needsNaming) return new AuthOutcome(AuthFailure.None, returning: false);

            ProfileStore.Absorb(user, adoptProfile: true);
            Session.OnboardingDone = true;
            return new AuthOutcome(AuthFailure.None, returning: true);
        }

        /// <summary>
        /// Set for the length of one Reconnect and cleared in finally, so overlapping calls return
        /// false rather than posting twice.
        /// </summary>
        private static bool _reconnecting;

        /// <summary>
        /// Reconnects an onboarded offline guest on this device to a server session. Returns true when
        /// already signed in remotely; a second call while one is in flight returns false.
        /// </summary>
        public static async Awaitable<bool> Reconnect()
        {
            // Checked first, so an already-online player gets true even while another reconnect is
            // running.
            if (Session.SignedInRemote) return true;
            if (Session.Method != AuthMethod.Guest) return false;
            if (_reconnecting || !Session.HasSession || !Session.OnboardingDone) return false;

            _reconnecting = true;
            try
            {
                // Captured before the request because Open absorbs the server user into
                // ProfileStore, which would replace the offline copy.
                var profile = ProfileStore.Current;
                var r = await Api.Post("/auth/guest",
                    new Dictionary<string, object> { { "deviceId", Tokens.DeviceId } });
                // Unlike Guest, a failure here keeps the existing offline session instead of
                // creating one.
                if (!r.Ok)
                {
                    Debug.LogWarning("[Auth] reconnect → " + r.Status + " " + r.Failure);
                    return false;
                }

                // Open can still fail on a successful response when tokens or the user id are
                // missing.
                var outcome = Open(r, AuthMethod.Guest);
                if (!outcome.Ok) return false;

                // Only a brand-new account keeps the offline copy — that copy is what seeds the name they
                // already chose.
                if (!outcome.Returning && profile != null) ProfileStore.Save(profile, true);
                // Open skips this flag on the naming path, so it is set here for both new and
                // returning accounts.
                Session.OnboardingDone = true;
                Debug.Log("[Auth] reconnected this device's session to the server");
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Auth] reconnect failed: " + e.Message);
                return false;
            }
            finally
            {
                _reconnecting = false;
            }
        }

        private static AuthOutcome OfflineGuest(AuthMethod method, string prefix)
        {
            // An existing offline session of the same method is kept, so repeated offline starts
            // reuse one id; a remote session or another method gets a fresh id.
            if (!Session.HasSession || Session.Remote || Session.Method != method)
            {
                var bytes = new byte[6];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
                // Six random bytes give twelve lowercase hex characters after removing
                // BitConverter's dashes, so a guest id looks like "guest-" followed by twelve hex
                // digits.
                Session.Save(prefix + "-" + BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(),
                    method, remote: false);
            }
            Debug.Log("[Auth] offline session (" + method + ")");
            // An offline session always reports a first-time player, never a returning one.
            return new AuthOutcome(AuthFailure.None, returning: false);
        }

        /// <summary>
        /// Signs the player out: runs BeforeSignOut, tells the server when signed in remotely, then
        /// forgets the local session.
        /// </summary>
        public static async Awaitable SignOut()
        {
            // Before the session is forgotten — once Forget() runs, anything flushed after would have no
            // account left to attach to.
            if (BeforeSignOut != null)
            {
                try { await BeforeSignOut(); }
                catch (Exception e) { Debug.LogWarning("[Auth] before sign-out: " + e.Message); }
            }

            if (Session.SignedInRemote)
            {
                // The logout result is only logged; a failed request does not stop the local
                // session from being forgotten.
                var r = await Api.Post("/auth/logout", null);
                Debug.Log("[Auth] logout → " + r.Status);
            }
            Session.Forget();
        }

        /// <summary>
        /// Erases the account on the server. Returns true when the erase reached the server, or when
        /// there was no remote account to erase (this device is still cleared). False when the request
        /// was attempted but refused.
        /// </summary>
        public static async Awaitable<bool> DeleteAccount()
        {
            if (Session.SignedInRemote)
            {
                var r = await Api.Delete("/users/me");
                Debug.Log("[Auth] delete account → " + r.Status);
                // A refused delete returns before Forget, so the local session stays signed in.
                if (!r.Ok) return false;
            }
            // Reached when the delete succeeded or there was no remote account, so this device is
            // cleared in both cases.
            Session.Forget();
            return true;
        }
    }
}
