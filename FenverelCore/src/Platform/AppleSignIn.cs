/*
 * Runs a sign-in request whose answer arrives as a JSON message, and delivers it once to a stored
 * callback as an AppleCredential. On first use, Request creates a persistent GameObject named
 * FenverelAppleSignIn for the reply to be addressed to, then stores the callback. OnAppleSignIn
 * parses the reply, clears the callback and invokes it. Because Available is false, Request
 * answers at once with a credential whose Error is "unavailable" and whose flags are both false.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Json;
using UnityEngine;

namespace Fenverel.Core.Platform
{
    /// <summary>
    /// What the sheet handed back: the identity token, the authorization code and the name
    /// Apple offered, or an error.
    /// </summary>
    public readonly struct AppleCredential
    {
        /// <summary>
        /// For an error, Ok and Cancelled are both false and Error carries the message.
        /// </summary>
        public readonly bool Ok, Cancelled;
        public readonly string IdentityToken, AuthorizationCode, GivenName, FamilyName, Error;
        public AppleCredential(bool ok, bool cancelled, string token, string code, string given, string family, string error)
        { Ok = ok; Cancelled = cancelled; IdentityToken = token; AuthorizationCode = code; GivenName = given; FamilyName = family; Error = error; }
    }

    /// <summary>
    /// The Sign in with Apple sheet.
    /// </summary>
    /// <remarks>
    /// The result arrives as a message on a persistent GameObject and is handed to the
    /// callback passed to Request.
    /// </remarks>
    public sealed class AppleSignIn : MonoBehaviour
    {
        const string ObjectName = "FenverelAppleSignIn";
        static AppleSignIn _instance;

        Action<AppleCredential> _pending;

        // Not available on this build.
        public static bool Available => false;

        /// <summary>
        /// Clears the static at subsystem registration, so a play session started without a domain
        /// reload does not keep a destroyed instance.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatic() => _instance = null;

        public static void Request(Action<AppleCredential> done)
        {
            if (!Available)
            {
                done(new AppleCredential(false, false, null, null, null, null, "unavailable"));
                return;
            }
            if (_instance == null)
            {
                var go = new GameObject(ObjectName);
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<AppleSignIn>();
            }
            // A second Request before the reply arrives replaces the stored callback, so only the
            // latest caller is answered.
            _instance._pending = done;
        }

        // UnitySendMessage target — argument is JSON.
        void OnAppleSignIn(string json)
        {
            var d = Json.Json.Parse(json) as Dictionary<string, object>;
            // Status is compared exactly. Anything other than "ok" or "cancelled" gives a
            // credential with both flags false.
            var status = JsonRead.Str(d, "status");
            var a = new AppleCredential(
                ok: status == "ok",
                cancelled: status == "cancelled",
                token: JsonRead.Str(d, "identityToken"),
                code: JsonRead.Str(d, "authorizationCode"),
                given: JsonRead.Str(d, "givenName"),
                family: JsonRead.Str(d, "familyName"),
                error: JsonRead.Str(d, "message"));
            // The callback is cleared before it is invoked. A duplicate message then finds nothing
            // to call, and a callback that starts a new Request does not have its new callback
            // wiped.
            var cb = _pending; _pending = null;
            cb?.Invoke(a);
        }
    }
}
