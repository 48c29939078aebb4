/*
 * Lets the player choose between the fenverel and bint games, one card each, and draws both cards
 * through Card with their own play button and rules link. The id that Choose saves under PrefsGame
 * decides, on the next Build, which card gets the strong border and the badge. A remote flag can
 * hide the bint card, and the fenverel card is then moved to the centre. OnEnter slides both cards
 * in from opposite sides, so Build must have run first to set the fields it animates.
 */
using System;
using Fenverel.App;
using Fenverel.Bint;
using Fenverel.Core.Content;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Shell.Setup
{
    /// <summary>
    /// The fork in the road, offered the moment the menu asks to play.
    /// Two catalogues now, so the player is given the choice they are making
    /// rather than dropped into one that happens to have been last used.
    /// </summary>
    public sealed class GamePickerScreen : ShellScreen
    {
        /// <summary>
        /// Holds "fenverel" or "bint", the ids Choose writes; when nothing is stored Build treats
        /// fenverel as last, and any other value marks neither card.
        /// </summary>
        public const string PrefsGame = "game.last.v1";
        /// <summary>
        /// Layout of each card in screen units; the rules line inside Card sits at 233 and is 18
        /// high, so it ends at 251, inside CardH.
        /// </summary>
        const float CardW = 300f, CardH = 262f, Gap = 24f, CardY = 70f;

        VisualElement _fenverel, _bint;

        public override void Build()
        {
            string last = PlayerPrefs.GetString(PrefsGame, "fenverel");
            // Centres the pair. On the 844 design width, left = (844 - 600 - 24) / 2 = 110, and the bint
            // card then starts at 110 + 300 + 24 = 434.
            float left = (Stage.DesignWidth - CardW * 2 - Gap) / 2f;

            _fenverel = Card(left, "fenverel", "♥ ♦", "bint.picker.fenverel", "bint.picker.fenverel_sub",
                "bintlook.picker.players_fenverel",
                last == "fenverel",
                () => Choose("fenverel", AppRoutes.SetupFenverel),
                () => Router.Push(new Table.RulesScreen("setup")));
            _bint = Card(left + CardW + Gap, "bint", "♠ ♣", "bint.picker.bint", "bint.picker.bint_sub",
                "bintlook.picker.players_bint",
                last == "bint",
                () => Choose("bint", AppRoutes.BintSetup),
                () => Router.Push(BintPanels.RulesScreen()));
            Root.Add(_fenverel);
            Root.Add(_bint);
            // The flag defaults to true, so the bint card shows unless remote content turns it
            // off; the fenverel card is then moved to (Stage.DesignWidth - CardW) / 2, 272 on the
            // 844 design width.
            if (!RemoteContent.Flag("bint", true))
            {
                Kk.Show(_bint, false);
                KkUi.Place(_fenverel, (Stage.DesignWidth - CardW) / 2f, CardY, CardW, CardH, Stage.DesignWidth);
            }
            Header("bint.picker.title");
        }

        VisualElement Card(float x, string id, string glyph, string titleKey, string subKey,
            string playersKey, bool last, Action onTap, Action onRules)
        {
            // Only the id "bint" switches to the bint palette; any other id gets the default gold
            // styling.
            bool bint = id == "bint";
            var card = KkUi.Glass();
            KkUi.Place(card, x, CardY, CardW, CardH, Stage.DesignWidth);
            card.name = id;
            if (bint) card.style.backgroundColor = KkColors.WithAlpha(BintPalette.Glass, 0.7f);
            // The last-chosen card gets a 1.5 border in its accent colour; an unchosen bint card
            // keeps a faint 1-wide accent border, and an unchosen fenverel card has none.
            if (last) Kk.Border(card, bint ? BintPalette.Accent : KkColors.Gold500, 1.5f);
            else if (bint) Kk.Border(card, KkColors.WithAlpha(BintPalette.Accent, 0.35f), 1f);

            // The player count first, in the card's top-right corner.
            var players = Kk.Text(T(playersKey), 10.5f, KkFont.BodySemiBold, bint ? BintPalette.AccentLight : KkColors.TextSecondary, TextAnchor.MiddleCenter, false);
            KkUi.PlaceRight(players, 14f, 10f);
            card.Add(players);

            var mark = KkUi.Disc(64f, !bint, Kk.Text(glyph, 22f, KkFont.BodyBold, KkColors.TextPrimary));
            if (bint) { mark.style.backgroundColor = BintPalette.Deep; Kk.Border(mark, BintPalette.Accent, 1.5f); }
            // Centres the 64-wide disc within the card: (300 - 64) / 2 = 118.
            KkUi.Place(mark, (CardW - 64f) / 2f, 18f, 64f, 64f, CardW);
            card.Add(mark);

            // Title in its own place and the description right under it, rather
            // than the description wrapping into the title's line.
            var title = Kk.Text(T(titleKey), 24f, KkFont.BodyHeavy, KkColors.TextPrimary, TextAnchor.MiddleCenter, false);
            KkUi.Place(title, 16f, 94f, CardW - 32f, 34f, CardW);
            Kk.Fit(title, 12f);
            card.Add(title);

            var sub = Kk.Text(T(subKey), 12.5f, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleCenter, true);
            KkUi.Place(sub, 22f, 132f, CardW - 44f, 40f, CardW);
            Kk.Fit(sub, 9f);
            card.Add(sub);

            var play = new KkButton(T("bint.picker.play"), onTap,
                bint ? ButtonStyle.Gold : ButtonStyle.Primary, 150f, 40f, 14f, 15f, KkFont.BodyBold);
            KkUi.Place(play, (CardW - 150f) / 2f, 184f, 150f, 40f, CardW);
            card.Add(play);

            // Its own line, tucked against the card's bottom so the long
            // descriptions above don't reach it.
            if (onRules != null)
            {
                var rules = Kk.Text(T("bint.picker.rules"), 12f, KkFont.BodySemiBold, bint ? BintPalette.AccentLight : KkColors.Gold300, TextAnchor.MiddleCenter, false);
                KkUi.Place(rules, CardW * 0.1f, 233f, CardW * 0.8f, 18f, CardW);
                // Lets the plain text label take pointer input, so the tap handler attached below
                // can fire on it.
                rules.pickingMode = PickingMode.Position;
                Kk.Tap(rules, () => onRules(), Core.Audio.Cue.UiToggle);
                card.Add(rules);
            }

            // The badge sits top-left, across from the player count in the top-right corner.
            if (last)
            {
                var badge = Kk.Text(T("bint.picker.last"), 10f, KkFont.BodySemiBold, KkColors.Gold500, TextAnchor.MiddleCenter, false);
                KkUi.PlaceLeft(badge, 14f, 10f);
                card.Add(badge);
            }
            return card;
        }

        /// <summary>
        /// The route is a factory that runs only on tap, so the next screen is built only then; the
        /// choice is saved to disk before the push.
        /// </summary>
        void Choose(string id, Func<KkScreen> route)
        {
            PlayerPrefs.SetString(PrefsGame, id);
            PlayerPrefs.Save();
            Router.Push(route());
        }

        public override void OnEnter()
        {
            EnterHeader();
            // Fenverel comes in from 30 units to the right and bint from 30 units to the left, each
            // easing to rest over 0.5, with bint starting 0.1 later.
            KkMotion.Pop(_fenverel, delay: 0.05f);
            KkMotion.Translate(_fenverel, new UnityEngine.Vector2(30, 0), UnityEngine.Vector2.zero, 0.5f, 0.05f, PrimeTween.Ease.OutBack);
            KkMotion.Pop(_bint, delay: 0.15f);
            KkMotion.Translate(_bint, new UnityEngine.Vector2(-30, 0), UnityEngine.Vector2.zero, 0.5f, 0.15f, PrimeTween.Ease.OutBack);
        }
    }
}
