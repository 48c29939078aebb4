/*
 * Builds popup cards over the shared `Sheet` panel: a base that draws a centred card with a title
 * and lays out a button row, a sheet that lists a competition's rules, and a sheet that asks for a
 * yes or no. Subclasses set `W` and `H` in their constructor, before `Build` calls `MakeCard`,
 * because the card's position is worked out from them. Each confirming button closes the sheet
 * before running the callback it was given.
 */
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Domain;
using UnityEngine;
using UnityEngine.UIElements;
using static Fenverel.Core.Loc.Loc;

namespace Fenverel.Tournaments
{
    public abstract class CompCardSheet : Sheet
    {
        protected VisualElement Card;
        /// <summary>
        /// Card size used by `MakeCard`; subclasses replace these before `Build` runs.
        /// </summary>
        protected float W = 520, H = 320;

        protected static string T(string key, params object[] args) => Fenverel.Core.Loc.Loc.Tr(key, args);

        /// <summary>The small centred card used by every sheet here.</summary>
        protected void MakeCard(string title)
        {
            // The card is centred in an 844 by 390 layout. At 520 by 320 it sits at (162, 35), and
            // the rules sheet's 600 by 352 puts it at (122, 19).
            const float designW = 844f, designH = 390f;
            var x = (designW - W) / 2f;
            var y = (designH - H) / 2f;
            Panel.Add(Kk.Shadow(x, y, W, H, 24, 10, 0.6f));
            Card = new KkBox(KkColors.BgSurface2, KkColors.BgDeep, 22, radial: false)
                .Stroke(KkColors.GlassStroke).Highlight(KkColors.Faint(0.12f));
            Kk.Abs(Card, x, y, W, H);
            Card.pickingMode = PickingMode.Position;
            Card.style.paddingLeft = 18;
            Card.style.paddingRight = 18;
            Card.style.paddingTop = 12;
            Card.style.paddingBottom = 12;
            Panel.Add(Card);
            Card.Add(CompUi.Line(title, 19, KkFont.Title, KkColors.TextPrimary, 28, TextAnchor.MiddleCenter, 10));
        }

        protected VisualElement Buttons(params KkButton[] buttons)
        {
            var row = CompViews.Row(40);
            // With space-between, two buttons go to the two edges and one button fills the row.
            row.style.justifyContent = Justify.SpaceBetween;
            row.style.marginTop = 8;
            foreach (var b in buttons) row.Add(b);
            return row;
        }
    }

    /// <summary>The full rules of one competition.</summary>
    public sealed class CompRulesSheet : CompCardSheet
    {
        private readonly CompetitionDetail _c;
        private readonly System.Action _agree;

        public CompRulesSheet(CompetitionDetail c, System.Action agree)
        {
            _c = c;
            _agree = agree;
            W = 600;
            H = 352;
        }

        protected override void Build()
        {
            // Given an agree callback, the sheet asks for agreement before joining and uses its
            // own title. Otherwise it only shows the rules.
            MakeCard(T(_agree != null ? "r22comp.rules.before_title" : "r22comp.rules.title"));
            var head = CompUi.Line(_c.Name + " · " + CompLabels.Mode(_c.Shape) + " · " + CompLabels.Format(_c.Format), 11,
                KkFont.BodyBold, KkColors.Gold300, 16, TextAnchor.MiddleCenter, 7);
            Card.Add(head);

            var scroll = new KkScroll();
            scroll.style.flexGrow = 1;
            scroll.style.marginTop = 4;
            scroll.ThumbAtRest = true;
            foreach (var line in CompViews.RuleLines(_c)) scroll.Add(CompViews.Bullet(line));
            Card.Add(scroll);

            // One button is `W - 36` wide, which is the card minus its 18 padding on each side.
            // Two buttons are each `(W - 46) / 2`, which leaves a 10 gap between them; at 600 wide
            // that is 277 each.
            if (_agree == null)
                Card.Add(Buttons(new KkButton(T("r22comp.close"), () => Close(), ButtonStyle.Secondary,
                    W - 36, 36, 14, 13, KkFont.BodyBold, Cue.UiBack)));
            else
                Card.Add(Buttons(
                    new KkButton(T("r22comp.cancel"), () => Close(), ButtonStyle.Secondary, (W - 46) / 2, 38, 14, 13, KkFont.BodyBold, Cue.UiBack),
                    new KkButton(T("r22comp.rules.agree"), () => { Close(); _agree(); }, ButtonStyle.Gold, (W - 46) / 2, 38, 14, 14, KkFont.Number, Cue.Confirm) { name = "rules-agree" }));
        }
    }

    /// <summary>
    /// Asks the player to confirm one action. `_danger` only switches the yes button from the gold
    /// style to the danger style.
    /// </summary>
    public sealed class CompConfirmSheet : CompCardSheet
    {
        private readonly string _title, _body, _yes;
        private readonly bool _danger;
        private readonly System.Action _confirm;

        public CompConfirmSheet(string title, string body, string yes, bool danger, System.Action confirm)
        {
            _title = title;
            _body = body;
            _yes = yes;
            _danger = danger;
            _confirm = confirm;
            W = 400;
            H = 200;
        }

        protected override void Build()
        {
            MakeCard(_title);
            var body = Kk.Text(_body, 12.5f, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleCenter, true);
            body.style.flexGrow = 1;
            Card.Add(body);
            Card.Add(Buttons(
                new KkButton(T("r22comp.cancel"), () => Close(), ButtonStyle.Secondary, (W - 46) / 2, 40, 14, 13, KkFont.BodyBold, Cue.UiBack),
                new KkButton(_yes, () => { Close(); _confirm(); }, _danger ? ButtonStyle.Danger : ButtonStyle.Gold, (W - 46) / 2, 40, 14, 14, KkFont.Number, Cue.Confirm) { name = "confirm-yes" }));
        }
    }
}
