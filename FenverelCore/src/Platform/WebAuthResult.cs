/*
 * Holds the outcome of a web sign-in sheet: whether it succeeded or was cancelled, and the URL it
 * returned.
 */
namespace Fenverel.Core.Platform
{
    /// <summary>
    /// What the sheet handed back.
    /// </summary>
    public readonly struct WebAuthResult
    {
        public readonly bool Ok, Cancelled;
        public readonly string Url;
        public WebAuthResult(bool ok, bool cancelled, string url) { Ok = ok; Cancelled = cancelled; Url = url; }
    }
}
