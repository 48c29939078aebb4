/*
 * Holds the result of a sign-in attempt: a failure kind, where None means success, and a Returning
 * flag that Fail always sets to false.
 */
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using Fenverel.Core.Platform;

namespace Fenverel.Shell.Data
{
    public readonly struct AuthOutcome
    {
        public readonly AuthFailure Failure;
        public readonly bool Returning;
        public AuthOutcome(AuthFailure failure, bool returning) { Failure = failure; Returning = returning; }
        public bool Ok => Failure == AuthFailure.None;
        public static AuthOutcome Fail(AuthFailure f) => new AuthOutcome(f, false);
    }
}
