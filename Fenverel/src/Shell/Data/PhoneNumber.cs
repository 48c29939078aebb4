/*
 * Normalises a typed phone number into a ten-digit Saudi mobile of the form 05XXXXXXXX and formats
 * it for dialling and display. The private constructor is reached only through TryParse, so Digits
 * always has that shape.
 */
using System;
using System.Text;

namespace Fenverel.Shell.Data
{
    /// <summary>
    /// A validated Saudi mobile number.
    /// </summary>
    public sealed class PhoneNumber
    {
        public readonly string Digits;

        PhoneNumber(string digits) { Digits = digits; }

        /// <summary>
        /// Accepts ASCII and Arabic/Perso-Arabic digits, strips a leading 00966, 966 or 0;
        /// returns the canonical 05XXXXXXXX, or null unless it is a valid mobile.
        /// </summary>
        public static PhoneNumber TryParse(string raw)
        {
            var d = DigitsOnly(raw ?? string.Empty);
            // Example: "+966 50 123 4567" → "966501234567" → strip 966 → "501234567", nine digits
            // starting with 5 → "0501234567". Only one prefix is stripped, and 00966 is tested
            // before 0.
            if (d.StartsWith("00966", StringComparison.Ordinal)) d = d.Substring(5);
            else if (d.StartsWith("966", StringComparison.Ordinal)) d = d.Substring(3);
            else if (d.StartsWith("0", StringComparison.Ordinal)) d = d.Substring(1);
            if (d.Length != 9 || !d.StartsWith("5", StringComparison.Ordinal)) return null;
            return new PhoneNumber("0" + d);
        }

        public static string DigitsOnly(string raw)
        {
            var sb = new StringBuilder(raw.Length);
            foreach (var c in raw)
            {
                // Arabic-Indic (U+0660–0669) and Extended Arabic-Indic (U+06F0–06F9) digits map by
                // offset to ASCII; spaces, plus signs and other characters are dropped.
                if (c >= '0' && c <= '9') sb.Append(c);
                else if (c >= '\u0660' && c <= '\u0669') sb.Append((char)('0' + (c - '\u0660')));
                else if (c >= '\u06F0' && c <= '\u06F9') sb.Append((char)('0' + (c - '\u06F0')));
            }
            return sb.ToString();
        }

        /// <summary>E.164 form.</summary>
        public string E164 => "+966" + Digits.Substring(1);

        /// <summary>Grouped for display: 05XX XXX XXX.</summary>
        public string Display => Digits.Substring(0, 4) + " " + Digits.Substring(4, 3) + " " + Digits.Substring(7);
    }
}
