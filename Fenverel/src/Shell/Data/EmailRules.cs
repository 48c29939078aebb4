using System.Text.RegularExpressions;

namespace Fenverel.Shell.Data
{
    /// <summary>What an e-mail address is allowed to look like. Only the shape is checked; whether the address receives mail cannot be told from a pattern.</summary>
    public static class EmailRules
    {
        public const int MaxLength = 190;

        /// <summary><c>name@domain.tld</c>: one "@", no spaces, and a last part of two or more characters after a dot.</summary>
        private static readonly Regex Shape = new Regex(@"^[^\s@]+@[^\s@]+\.[^\s@]{2,}$", RegexOptions.CultureInvariant);

        /// <summary>Lower case, trimmed. <c>null</c> if the text is not a valid address – the caller then knows without starting a request.</summary>
        public static string Normalize(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var e = raw.Trim().ToLowerInvariant();
            return e.Length > MaxLength || !Shape.IsMatch(e) ? null : e;
        }
    }
}
