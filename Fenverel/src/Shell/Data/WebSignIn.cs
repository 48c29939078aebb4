/*
 * Starts a server-side OAuth session for the chosen provider, opens the returned URL in the
 * browser, then reads either a ticket or an error from the URL the browser returns. SignIn redeems
 * the ticket through AuthService, while Link posts it to the link redeem route and lets
 * AccountLink.Finish turn the response into a LinkOutcome. Browser turns WebAuth's callback into
 * something that can be awaited. Each failed step maps to its own outcome: network failure,
 * cancel, or provider error.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using Fenverel.Core.Platform;
using UnityEngine;

namespace Fenverel.Shell.Data
{
    /// <summary>
    /// Browser OAuth for Google / Facebook / X.
    /// </summary>
    public static class WebSignIn
    {
        /// <summary>Wire versions of <see cref="AuthMethod"/> (matches the server routes).</summary>
        public static string Wire(AuthMethod method)
        {
            switch (method)
            {
                case AuthMethod.Facebook: return "facebook";
                case AuthMethod.X: return "x";
                // Google and any other enum value not listed above fall through to "google".
                default: return "google";
            }
        }

        /// <summary>Sign in with a provider through the browser.</summary>
        public static async Awaitable<AuthOutcome> SignIn(AuthMethod method)
        {
            var r = await Api.Post("/auth/oauth/" + Wire(method) + "/start", new Dictionary<string, object>
            {
                ["deviceId"] = Tokens.DeviceId,
                ["platform"] = Platform(),
            });
            // A failed response and a success without a "url" field both leave url null.
            var url = r.Ok ? JsonRead.Str(r.Map, "url") : null;
            if (url == null)
            {
                Debug.LogWarning("[WebSignIn] start → " + r.Status + " " + r.Key);
                // Only a transport failure counts as Unavailable; a server reply that lacks a url is
                // reported as Refused.
                return AuthOutcome.Fail(r.IsNetwork ? AuthFailure.Unavailable : AuthFailure.Refused);
            }
            var outcome = await Browser(url);
            // Closing the browser is reported the same way as a provider denial, and any other
            // browser failure is treated as a network failure.
            if (!outcome.Ok) return AuthOutcome.Fail(outcome.Cancelled
                ? AuthFailure.Cancelled : AuthFailure.Unavailable);
            var ticket = WebAuth.Param(outcome.Url, "ticket");
            if (string.IsNullOrEmpty(ticket))
            {
                var err = WebAuth.Param(outcome.Url, "error");
                Debug.LogWarning("[WebSignIn] returned " + err);
                // OAUTH_DENIED (the user backed out on the provider's page) is a
                // cancel; any other error is a provider failure.
                return AuthOutcome.Fail(err == "OAUTH_DENIED"
                    ? AuthFailure.Cancelled : AuthFailure.Refused);
            }
            return await AuthService.RedeemWebSignIn(ticket, method);
        }

        /// <summary>Link a provider to the signed-in account through the browser.</summary>
        public static async Awaitable<LinkOutcome> Link(AuthMethod method, bool replace)
        {
            var body = new Dictionary<string, object>();
            // When replace is false the key is left out of the body rather than sent as false.
            if (replace) body["replace"] = true;
            var r = await Api.Post("/users/me/link/" + Wire(method) + "/start", body);
            var url = r.Ok ? JsonRead.Str(r.Map, "url") : null;
            // With no url, Finish maps the start response itself, so a server refusal at this step
            // becomes a LinkOutcome there.
            if (url == null) return AccountLink.Finish(r, method);
            var outcome = await Browser(url);
            if (!outcome.Ok)
            {
                return outcome.Cancelled ? LinkOutcome.Cancelled : LinkOutcome.Unavailable;
            }
            var ticket = WebAuth.Param(outcome.Url, "ticket");
            if (string.IsNullOrEmpty(ticket))
            {
                var err = WebAuth.Param(outcome.Url, "error");
                return err == "OAUTH_DENIED" ? LinkOutcome.Cancelled : LinkOutcome.Refused;
            }
            return AccountLink.Finish(await Api.Post("/users/me/link/oauth/redeem",
                                                    new Dictionary<string, object> { ["ticket"] = ticket }),
                                      method);
        }

        static Awaitable<WebAuthResult> Browser(string url)
        {
            var source = new AwaitableCompletionSource<WebAuthResult>();
            // TrySetResult completes the awaitable on the first callback, and any later callback
            // does not change the result.
            WebAuth.Start(url, r => source.TrySetResult(r));
            return source.Awaitable;
        }

        static string Platform()
        {
            if (Application.platform == RuntimePlatform.IPhonePlayer) return "ios";
            if (Application.platform == RuntimePlatform.Android) return "android";
            // Any other runtime, such as the editor, reports "unknown".
            return "unknown";
        }
    }
}
