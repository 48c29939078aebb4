/*
 * Decides what price text, if any, a shop item shows, and derives other amounts and savings from a
 * store's own formatted price. Resolve chooses between the store's label, a riyal reference built
 * by Riyals, a loading state and hiding, and wraps the choice in a PriceLabel whose Text exists
 * only for known states. Normalize rewrites every store label before use, so WithAmount can find
 * an ASCII digit run with FindNumber, infer its decimal places and separators with ReadStyle from
 * the store's sample amount, and rebuild a new amount in that shape with Format. Saving and
 * SavedAgainst compute discount percents for plans and bundles.
 */
using System;
using System.Globalization;
using System.Text;

namespace Fenverel.Store
{
    /// <summary>Where a price on screen comes from.</summary>
    public enum PriceState
    {
        /// <summary>The STORE answered and its own formatted price is what the buyer is charged.</summary>
        Store,

        /// <summary>No store price — the plugin's Saudi reference is offered to someone who can pay in riyals.</summary>
        Reference,

        /// <summary>The store has not answered yet: nothing counts or is discounted until it has.</summary>
        Loading,

        /// <summary>Neither store price nor reference in riyals: the tag is not shown at all (§7.1).</summary>
        Hidden,
    }

    /// <summary>
    /// The one rule for the text next to a gem pack or a gift: put <i>this amount</i> into an
    /// ALREADY RESOLVED store price and never hand-merge the tag's currency into the string
    /// (<see cref="PriceText.WithAmount"/>) — and decide whether there is a price at all (<see cref="PriceText.Resolve(bool, bool, StorePrice?)"/>).
    /// </summary>
    public readonly struct PriceLabel
    {
        public readonly PriceState State;

        /// <summary>Null unless <see cref="Known"/>; never a placeholder to "translate".</summary>
        public readonly string Text;

        public PriceLabel(PriceState state, string text)
        {
            State = state;
            // Text is dropped for Loading and Hidden, so a caller can never display a leftover
            // string for a price that is not known.
            Text = state == PriceState.Store || state == PriceState.Reference ? text : null;
        }

        public bool Known => State == PriceState.Store || State == PriceState.Reference;

        /// <summary>A known price, else a state word — there is no value to parse when the state is not known.</summary>
        public string Or(string loading, string hidden)
        {
            if (Known) return Text;
            return State == PriceState.Loading ? loading : hidden;
        }
    }

    public static class PriceText
    {
        public const string Sar = "SAR";

        /// <summary>
        /// The whole business rule of one price label (§3.2–§3.3): the STORE's own formatted
        /// text, else the plugin's Saudi reference, else <see cref="PriceState.Loading"/> while
        /// the store has not answered and <see cref="PriceState.Hidden"/> after. This is the single
        /// gate: the caller computes "how much" and lets this decide whether it is ever stated.
        /// </summary>
        /// <param name="anyCurrency">
        /// When false, only a store price in riyals is shown; any other falls back to the reference.
        /// </param>
        public static PriceLabel Resolve(
            bool storeEnabled,
            bool storeAnswered,
            StorePrice? price,
            decimal referenceSar,
            bool arabic,
            bool anyCurrency = false)
        {
            // Only a store price with a label counts, and unless anyCurrency is set, only when its
            // currency is SAR; a store price in any other currency falls through to the reference.
            if (storeEnabled && price is { HasText: true } p
                && (anyCurrency || p.Currency == Sar))
                return new PriceLabel(PriceState.Store, Normalize(p.Text));

            // The reference is checked before the loading state, so with referenceSar 14.99 and no
            // store answer yet, the label already shows the riyal price rather than Loading.
            if (referenceSar > 0) return new PriceLabel(PriceState.Reference, Riyals(referenceSar, arabic));
            // With no store and no reference nothing will ever arrive, so the label is Hidden
            // rather than Loading.
            if (!storeEnabled) return new PriceLabel(PriceState.Hidden, null);
            return new PriceLabel(storeAnswered ? PriceState.Hidden : PriceState.Loading, null);
        }

        /// <summary>Fenverel's OWN spelling of a riyal amount, for the plugin's reference (§3.3).</summary>
        public static string Riyals(decimal amount, bool arabic)
        {
            // Rounded half away from zero to two places and grouped with invariant commas, so
            // 1234.5 becomes 1,234.50. The Arabic form puts the unit after the number and the
            // other puts SAR before it, both joined by a no-break space.
            var number = decimal.Round(amount, 2, MidpointRounding.AwayFromZero)
                .ToString("#,0.00", CultureInfo.InvariantCulture);
            return arabic ? $"{number}\u00A0ر.س" : $"SAR\u00A0{number}";
        }

        /// <summary>
        /// The legacy gate earlier integrations still call: the store's own text or nothing,
        /// never a reference price.
        /// </summary>
        public static PriceLabel Resolve(bool storeEnabled, bool storeAnswered, StorePrice? price)
        {
            // Unlike the richer overload, a disabled store hides the label even when a price is
            // present, and the currency is not checked.
            if (!storeEnabled) return new PriceLabel(PriceState.Hidden, null);
            if (price is { HasText: true } p) return new PriceLabel(PriceState.Store, Normalize(p.Text));
            return new PriceLabel(storeAnswered ? PriceState.Hidden : PriceState.Loading, null);
        }

        /// <summary>
        /// The store's label made FIT for Fenverel's type design (§3.8): Eastern- and
        /// Persian-Arabic digits and separators read as Latin ones, bidi controls are dropped,
        /// and ordinary, narrow and thin spaces become a NO-BREAK space — one price never wraps
        /// between its number and its unit. Normalized at the one place every surface takes the
        /// text from, so no font choice can ever be what puts <c>١</c> back on the buyer's screen.
        /// </summary>
        public static string Normalize(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";

            var sb = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                if (c >= '\u0660' && c <= '\u0669') sb.Append((char)('0' + (c - '\u0660')));
                else if (c >= '\u06F0' && c <= '\u06F9') sb.Append((char)('0' + (c - '\u06F0')));
                else if (c == '\u066B') sb.Append('.'); // Arabic decimal separator
                else if (c == '\u066C') sb.Append(','); // Arabic thousands separator
                else if (IsBidiControl(c)) continue;
                else if (c == ' ' || c == '\u202F' || c == '\u2009') sb.Append('\u00A0');
                else sb.Append(c);
            }
            // Inner spaces are already no-break spaces, so the trim only strips both kinds from
            // the ends; " SAR 14.99 " keeps one no-break space between the unit and the number.
            return sb.ToString().Trim(' ', '\u00A0');
        }

        /// <summary>Whether the text holds an Arabic letter.</summary>
        public static bool HasArabic(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (var c in text)
                if ((c >= '\u0621' && c <= '\u064A') || (c >= '\u0671' && c <= '\u06D3')) return true;
            return false;
        }

        static bool IsBidiControl(char c)
            => c == '\u200E' || c == '\u200F' || c == '\u061C'        // LRM, RLM, ALM
               || (c >= '\u202A' && c <= '\u202E')                     // embeddings and overrides
               || (c >= '\u2066' && c <= '\u2069');                    // isolates

        /// <summary>
        /// Another amount in the store's OWN currency (§3.1): find the number run inside
        /// <paramref name="template"/>'s text, learn its grouping, decimal mark and places from
        /// the store's sample amount, and put the target amount back in the same shape. The
        /// currency mark and every space around it are untouched, so SAR, €, ريال all survive.
        /// Returns <c>null</c> when this refuses TO GUESS, and never invents a label.
        /// </summary>
        public static string WithAmount(StorePrice template, decimal amount)
        {
            // A negative amount or a template without a label returns null; the template's text is
            // normalized first so FindNumber sees ASCII digits.
            if (!template.HasText || amount < 0) return null;
            var text = Normalize(template.Text);

            if (!FindNumber(text, out var start, out var length)) return null;
            if (!ReadStyle(text.Substring(start, length), template.Amount,
                    out var decimals, out var decimalSep, out var groupSep))
                return null;

            var part = Format(amount, decimals, decimalSep, groupSep);
            // Only the number run is replaced, so the currency mark and spacing come through
            // unchanged: "SAR 14.99" with sample 14.99 and amount 29.5 becomes "SAR 29.50" with a
            // no-break space.
            return text.Substring(0, start) + part + text.Substring(start + length);
        }

        /// <summary>
        /// Whole percent saved per short period by the longer plan, or 0 when it saves nothing
        /// or the input cannot be compared.
        /// </summary>
        public static int Saving(decimal shortPrice, int shortDays, decimal longPrice, int longDays)
        {
            if (shortPrice <= 0 || longPrice <= 0 || shortDays <= 0 || longDays <= shortDays) return 0;

            // The long price is scaled down to one short period and compared. A 30-day plan at 20
            // against a 7-day plan at 6 costs about 4.67 per week, and 1 − 4.67/6 ≈ 0.222, so the
            // result is 22 percent.
            var perShort = longPrice / ((decimal)longDays / shortDays);
            var percent = (int)Math.Floor((1 - perShort / shortPrice) * 100);
            return percent <= 0 ? 0 : percent;
        }

        /// <summary>
        /// What a bundle of <paramref name="count"/> saves against buying the units one by one:
        /// the amount rounded to two places and the whole percent. False when it saves nothing.
        /// </summary>
        public static bool SavedAgainst(decimal unitPrice, int count, decimal price, out decimal saved, out int percent)
        {
            saved = 0;
            percent = 0;
            if (unitPrice <= 0 || price <= 0 || count <= 1) return false;

            var full = unitPrice * count;
            var diff = full - price;
            if (diff <= 0) return false;

            saved = decimal.Round(diff, 2, MidpointRounding.AwayFromZero);
            // The percent is floored from the unrounded difference: unit 5, count 3 and price 12
            // give full 15, saved 3.00 and 20 percent.
            percent = (int)Math.Floor(diff / full * 100);
            return saved > 0;
        }

        /// <summary>The first ASCII digit and the digit-or-separator run it starts.</summary>
        static bool FindNumber(string text, out int start, out int length)
        {
            start = -1;
            length = 0;
            for (var i = 0; i < text.Length; i++)
                if (char.IsDigit(text[i]) && text[i] < 128) { start = i; break; }
            if (start < 0) return false;

            var end = start;
            for (var i = start; i < text.Length; i++)
            {
                var c = text[i];
                // The end moves only on digits, so separators after the last digit stay outside
                // the run: in "14.99 SAR" with a no-break space, the run is 14.99 and the space
                // stays with the unit.
                if (c >= '0' && c <= '9') end = i;
                else if (IsSeparator(c)) continue;
                else break;
            }
            length = end - start + 1;
            return true;
        }

        /// <summary>Grouping (any mark, including a space or the no-break space the CLDR uses) or decimal mark.</summary>
        static bool IsSeparator(char c)
            => c == '.' || c == ',' || c == '\'' || c == '\u00A0' || c == ' ' || c == '\u2019';

        /// <summary>
        /// The decimal mark, places and grouping mark the run was written in. With
        /// <paramref name="decimals"/> places, the decimal mark can only be the character just
        /// before them, and the run's other marks are grouping.
        /// </summary>
        static bool ReadStyle(string run, decimal amount, out int decimals, out char decimalSep, out char groupSep)
        {
            decimals = 0;
            decimalSep = '.';
            groupSep = ',';

            // The sample amount's digits tell the places: 0–3 are tried against it, and only
            // when none matches do the places after the last separator count (1–2, else none).
            var sb = new StringBuilder();
            foreach (var c in run) if (c >= '0' && c <= '9') sb.Append(c);
            // Leading zeros are dropped on both sides of the comparison, so a run of 0.99 matches
            // a sample of 0.99 at two places.
            var digits = sb.ToString().TrimStart('0');

            var found = false;
            for (var d = 0; d <= 3 && !found; d++)
            {
                // Each candidate writes the sample amount with d places and no decimal point. For
                // the run "1.234,56" with sample 1234.56, the digits are 123456, which only d = 2
                // reproduces.
                var candidate = decimal.Round(Math.Abs(amount), d, MidpointRounding.AwayFromZero)
                    .ToString("F" + d, CultureInfo.InvariantCulture).Replace(".", "").TrimStart('0');
                if (candidate == digits) { decimals = d; found = true; }
            }

            if (!found)
            {
                var last = LastSeparatorIndex(run);
                var afterLast = last >= 0 ? run.Length - last - 1 : 0;
                // Fallback when the sample does not match, e.g. a default sample of 0 for "14.99":
                // two digits after the last separator mean two places, while three or more are
                // read as grouping, so "1,234" is a whole number.
                decimals = afterLast is >= 1 and <= 2 ? afterLast : 0;
            }

            if (decimals > 0)
            {
                var sep = run.Length - decimals - 1;
                // Once the places are known, the character just before them must be a separator,
                // or the label is refused rather than guessed.
                if (sep < 0 || !IsSeparator(run[sep])) return false;
                decimalSep = run[sep];
            }

            var grouping = decimals > 0 ? run.Substring(0, run.Length - decimals - 1) : run;
            char group = '\0';
            foreach (var c in grouping)
                if (IsSeparator(c)) { group = c; break; }

            // Without a grouping mark in the run, one that cannot be mistaken for the decimal
            // mark is chosen: the no-break space after a decimal comma, else a comma.
            groupSep = group != '\0' ? group : decimalSep == ',' ? '\u00A0' : ',';
            return true;
        }

        static int LastSeparatorIndex(string run)
        {
            for (var i = run.Length - 1; i >= 0; i--) if (IsSeparator(run[i])) return i;
            return -1;
        }

        static string Format(decimal amount, int decimals, char decimalSep, char groupSep)
        {
            // The amount is rounded to the places read from the template, then written invariantly
            // and split at the point.
            var rounded = decimal.Round(amount, decimals, MidpointRounding.AwayFromZero);
            var raw = rounded.ToString("F" + decimals, CultureInfo.InvariantCulture);
            var dot = raw.IndexOf('.');
            var whole = dot >= 0 ? raw.Substring(0, dot) : raw;
            var frac = dot >= 0 ? raw.Substring(dot + 1) : "";

            var sb = new StringBuilder();
            for (var i = 0; i < whole.Length; i++)
            {
                // A group mark goes before each digit that starts a block of three counted from
                // the right, so 1234.5 with two places, a comma decimal mark and dot grouping
                // becomes 1.234,50.
                if (i > 0 && (whole.Length - i) % 3 == 0) sb.Append(groupSep);
                sb.Append(whole[i]);
            }
            if (decimals > 0) sb.Append(decimalSep).Append(frac);
            return sb.ToString();
        }
    }
}
