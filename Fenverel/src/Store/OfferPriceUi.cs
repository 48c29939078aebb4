/*
 * Builds UI Toolkit elements and a caption string for one OfferPrice. Amount assembles a row from
 * Badge, Struck and the private Number label, and adds the badge and struck figure only when the
 * price is Discounted, so an undiscounted price gets just the charged number and its currency
 * icon. CornerBadge reuses Badge for absolute placement over a card. Every figure is forced
 * left-to-right so its digits keep their order inside right-to-left text.
 */
using Fenverel.Core.Json;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.Shell.Data;
using static Fenverel.Core.UI.Kk;

namespace Fenverel.Store
{
    /// <summary>
    /// The one language for "a better price than usual", used everywhere a priced thing
    /// appears (shell §6 — the treatment identical in every place) so the player learns which shape it is. An ACTIVE
    /// promotion draws as strikethrough full → discounted → a percent badge (<c>-15%</c>); the gold and the gem
    /// price on the SAME treatment; a plain price stays exactly as it always looked (off-promotion byte-identity).
    /// </summary>
    public static class OfferPriceUi
    {
        /// <summary>
        /// One "pay X, was Y, a badge" run: percent badge → struck listed → newly charged, in that order.
        /// <paramref name="fontSize"/> is the charged figure's; the struck figure scales with it
        /// ("the struck-through is the smaller, fainter of the two"). The gold/gem icon closes it.
        /// </summary>
        public static VisualElement Amount(OfferPrice p, float iconSize, float fontSize, Color color,
            bool gold = false, bool badge = true, float gap = 5f, Color? wasColor = null)
        {
            // The run never shrinks, so a narrow parent cannot squeeze it. Centring on the cross
            // axis keeps the smaller badge and struck figure level with the charged number.
            var run = Box("offer-price");
            run.style.flexDirection    = FlexDirection.Row;
            run.style.alignItems       = Align.Center;
            run.style.flexShrink       = 0;
            // Off promotion only the charged figure, a gap and the icon are added, which keeps a
            // plain price laid out as before.
            if (p.Discounted)
            {
                // Badge and struck sizes come from the charged size with a floor of 8. For
                // example, fontSize 20 gives a 14.4 badge and a 16 struck figure, while fontSize
                // 10 gives 8 for both because 7.2 is raised to the floor.
                if (badge) { run.Add(Badge(p.Percent, Mathf.Max(8f, fontSize * 0.72f))); run.Add(KkUi.Gap(gap)); }
                run.Add(Struck(p.Listed, Mathf.Max(8f, fontSize * 0.8f), wasColor ?? KkColors.TextSecondary));
                run.Add(KkUi.Gap(gap));
            }
            run.Add(Number(p.Charged, fontSize, KkFont.BodyBold, color, "offer-now"));
            run.Add(KkUi.Gap(gap));
            // The icon is the gem unless gold is passed.
            run.Add(KkUi.Icon(gold ? "gold" : "gem", iconSize));
            return run;
        }

        /// <summary>
        /// The localised percent-off badge text — the locale catalogue places the percent sign, since for some languages it is
        /// not the last thing in the string.
        /// </summary>
        public static string BadgeText(int percent) => Loc.Tr("r28offer.badge", percent);

        /// <summary>The percent chip alone — for the corner of a card that has no text row for it.</summary>
        public static VisualElement Badge(int percent, float fontSize = 10f, Color? fill = null, Color? ink = null)
        {
            // Fill defaults to coral. Horizontal padding is half the font size, so a size-10 badge
            // gets 5 on each side.
            var chip = Solid(fill ?? KkColors.Coral, 999f);
            chip.name                     = "offer-badge";
            chip.style.flexShrink         = 0;
            chip.style.justifyContent     = Justify.Center;
            chip.style.paddingLeft        = fontSize * 0.5f;
            chip.style.paddingRight       = fontSize * 0.5f;
            chip.style.paddingTop         = 1;
            chip.style.paddingBottom      = 1;
            var text = Fenverel.Core.UI.Kk.Text(BadgeText(percent), fontSize, KkFont.BodyBold, ink ?? KkColors.TextPrimary, TextAnchor.MiddleCenter, false);
            text.languageDirection = LanguageDirection.LTR;   // [[app.rtl]] the figure reads Latin in every locale
            text.style.flexShrink  = 0;
            chip.Add(text);
            return chip;
        }

        /// <summary>The listed figure with a bar struck through it — the same struck-through number.</summary>
        public static VisualElement Struck(int listed, float fontSize, Color color)
        {
            // The struck figure is a container that holds the number and an absolutely positioned
            // bar. Because the bar is absolute, it takes no layout space and spans the container's
            // width.
            var was = Fenverel.Core.UI.Kk.Box("offer-was");
            was.style.flexShrink     = 0;
            was.style.justifyContent = Justify.Center;
            was.Add(Number(listed, fontSize, KkFont.Body, color, "offer-was-text"));
            var strike = Solid(color, 1f);
            strike.name               = "offer-strike";
            strike.style.position     = Position.Absolute;
            // The -1 insets let the bar overhang the digits by one unit on each side.
            strike.style.left         = -1;
            strike.style.right        = -1;
            // The bar sits just below the vertical middle, and its thickness grows with the font.
            // For example, fontSize 16 gives 1.44, and any size under about 11.1 stays at the
            // minimum of 1.
            strike.style.top          = Length.Percent(52);
            strike.style.height       = Mathf.Max(1f, fontSize * 0.09f);
            // Taps pass through the bar to the element beneath.
            strike.pickingMode        = PickingMode.Ignore;
            was.Add(strike);
            return was;
        }

        /// <summary>
        /// Both the charged and the struck figures use this label. The element name tells them
        /// apart, and flexShrink 0 keeps long numbers from being compressed.
        /// </summary>
        static Label Number(int value, float size, KkFont font, Color color, string name)
        {
            var label = Fenverel.Core.UI.Kk.Text(Loc.Number(value), size, font, color);
            label.name             = name;
            label.languageDirection = LanguageDirection.LTR;   // [[app.rtl]] always Latin digits in a RTL sentence
            label.style.flexShrink  = 0;
            return label;
        }

        /// <summary>
        /// The corner badge, or null when there is nothing discounted to show — the caller absolutely positions it
        /// over a container over its own top-right corner. Null rather than invisible because callers add and
        /// remove it wholesale when the promotion begins or ends.
        /// </summary>
        public static VisualElement CornerBadge(OfferPrice p, float right, float top, float fontSize = 10f)
        {
            // Returning before anything is built means a price without a discount costs no element
            // at all.
            if (!p.Discounted) return null;
            var badge = Badge(p.Percent, fontSize, null, null);
            badge.style.position      = Position.Absolute;
            badge.style.right         = right;
            badge.style.top           = top;
            // Ignoring picking keeps the overlay from swallowing taps meant for the card below it.
            badge.pickingMode         = PickingMode.Ignore;
            return badge;
        }

        /// <summary>
        /// One single-line caption run for the purchase surface's hero line — where the whole run has to fit one line
        /// rather than drawing its own struck/badge pixels. Embedded directional codes keep a Latin-first RTL caption from
        /// reordering digits around the struck figure and badge text.
        /// </summary>
        public static string Inline(OfferPrice p) => !p.Discounted
            ? StoreFormat.Amount(p.Charged)
            : "\u202A<s>" + StoreFormat.Amount(p.Listed) + "</s> " + StoreFormat.Amount(p.Charged) + " " + BadgeText(p.Percent) + "\u202C";
    }
}
