/*
 * Sign-in and account-link vocabulary. Linking lists every sign-in method except Guest, which
 * needs no provider token. LinkOutcome adds Taken, Already and LastMethod, which sign-in failures
 * never include.
 */
namespace Fenverel.Shell.Data
{
    /// <summary>One answer per thing the user can be told. The screen maps these; it does not
    /// invent its own.</summary>
    public enum AuthFailure
    {
        None,
        InvalidCode,
        Unavailable,
        RateLimited,
        Refused,
        ServerError,
        Cancelled,
    }
    /// <summary>
    /// Every sign-in method the server accepts. Guest is not a provider: it needs no
    /// provider token, the server verifies only the device identity (`device_token`
    /// grant), so it travels the same sign-in route as the others but asks the server
    /// for the guest branch.
    /// </summary>
    public enum AuthMethod { Guest, Phone, Apple, Google, Email, X, Facebook, None }


    public enum LinkKind { Phone, Apple, Google, Email, X, Facebook }

    public enum LinkOutcome
    {
        Linked,
        InvalidCode,
        Taken,
        Already,
        RateLimited,
        Unavailable,
        Refused,
        LastMethod,
        Cancelled,
    }
}
