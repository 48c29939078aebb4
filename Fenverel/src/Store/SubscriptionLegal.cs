/*
 * Builds the row of terms and privacy links for subscription screens and opens the platform's
 * subscription management page. Every URL open first passes ExternalLinks.Allowed, and nothing
 * opens when it refuses. The key-based Link looks up its text with Loc.Tr and goes through
 * UrlLink. UrlLink wraps the URL open in a tap action and hands it to the Action overload of Link,
 * which builds the actual element.
 */
using Fenverel.Core.Audio;
using Fenverel.Core.Links;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Store
{
    /// <summary>
    /// The terms of use and privacy links.
    /// </summary>
    public static class SubscriptionLegal
    {
        public const string AppleEula =
            "https://www.apple.com/legal/internet-services/itunes/dev/stdeula/";

        public const string SiteTerms =
            "https://games.example/app/terms";

        public const string Privacy =
            "https://games.example/app/privacy";

        public const string ManageApple =
            "https://apps.apple.com/account/subscriptions";

        /// <summary>App Store distribution uses Apple's standard EULA.</summary>
        public static string TermsUrl(RuntimePlatform platform)
        {
            // iPhone builds get the App Store EULA constant; every other platform gets the site
            // terms.
            return platform == RuntimePlatform.IPhonePlayer ? AppleEula : SiteTerms;
        }

        public static VisualElement Links(float size = 10f, float height = 20f)
        {
            var row = KkUi.Row(0f, Align.Center);
            KkUi.FigmaRow(row);
            row.name = "legal-links";
            row.style.height = height;
            row.style.alignItems = Align.Center;

            // Terms and privacy sit on either side of a middle dot, and the terms target is chosen
            // for the running platform.
            row.Add(Link("legal-terms", "vip.legal.terms", TermsUrl(Application.platform), size, height));
            row.Add(Kk.Text("·", size, KkFont.BodyBold, KkColors.TextSecondary, TextAnchor.MiddleRight, false));
            row.Add(Link("legal-privacy", "vip.legal.privacy", Privacy, size, height));
            return row;
        }

        public static void OpenManage()
        {
            if (ExternalLinks.Allowed(ManageApple))
                Application.OpenURL(ManageApple);
        }

        static VisualElement Link(string name, string key, string url, float size, float height)
        {
            return UrlLink(name, Loc.Tr(key), url, size, height);
        }

        /// <summary>
        /// A brand-gold underlined link that opens a fixed URL. The gold does
        /// the underlining, so the link needs no second ink on a dark ground.
        /// </summary>
        public static VisualElement UrlLink(string name, string text, string url, float size, float height)
        {
            // Passing a lambda selects the Action overload, and the allow check runs at tap time,
            // not when the link is built.
            return Link(name, text, () =>
            {
                if (ExternalLinks.Allowed(url)) Application.OpenURL(url);
            }, size, height);
        }

        /// <summary>
        /// A brand-gold underlined link with a caller-supplied tap. The gold
        /// does the underlining, so the link needs no second ink on a dark
        /// ground.
        /// </summary>
        public static VisualElement Link(string name, string text, System.Action onTap,
                                         float size, float height)
        {
            VisualElement link = KkUi.Row(0f, Align.Center);
            link.name = name;
            link.style.height = height;
            link.style.alignItems = Align.Center;
            link.style.paddingLeft = link.style.paddingRight = 4f;
            // The row takes the taps while the label ignores them, so the whole padded row is the
            // hit area, not just the glyphs.
            link.pickingMode = PickingMode.Position;

            Label label = Kk.Text(text, size, KkFont.BodyBold, VipLook.FoilMid, TextAnchor.MiddleRight, false);
            label.pickingMode = PickingMode.Ignore;
            // The underline is a 1-unit bottom border in the same gold at 60% alpha.
            label.style.borderBottomWidth = 1f;
            label.style.borderBottomColor = KkColors.WithAlpha(VipLook.FoilMid, 0.6f);
            link.Add(label);

            Kk.Tap(link, onTap);
            return link;
        }
    }
}
