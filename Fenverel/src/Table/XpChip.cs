/*
 * Builds a row of star icon, signed XP amount and localized word, ordered by Loc.IsRtl; Set then
 * passes xp > 0 to H.Display and writes the amount.
 */
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using UnityEngine.UIElements;

namespace Fenverel.Table
{
    /// <summary>
    /// The "star +N" chip showing the XP a match awarded. Hidden when no XP was awarded, so a zero
    /// chip never sits on the card saying nothing.
    /// </summary>
    public sealed class XpChip
    {
        public readonly VisualElement Root;
        private readonly Label _amount;

        public XpChip()
        {
            Root = H.Glass(999, H.RowFill);
            Root.name = "xp-chip";
            // Read once here, so a later language switch leaves this chip's order unchanged.
            Root.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            H.Pad(Root, 10, 3, 10, 4);
            Root.Add(KkUi.Icon("star", 14));
            Root.Add(H.Gap(4, 0));
            _amount = H.Text("+0", 12, KkFont.BodyBold, KkColors.TextPrimary);
            _amount.languageDirection = LanguageDirection.LTR;  // the number is LTR inside RTL prose
            Root.Add(_amount);
            Root.Add(H.Gap(4, 0));
            Root.Add(H.Text(MatchRewards.T("xp_word"), 12, KkFont.BodyBold, KkColors.TextPrimary));
        }

        public void Set(int xp)
        {
            H.Display(Root, xp > 0);
            // Zero or negative xp keeps the previous text; Set(5) writes "+" plus Loc.Number(5).
            if (xp > 0) _amount.text = "+" + Loc.Number(xp);
        }
    }
}
