/*
 * Small view pieces shared by the Fenverel and Bint lessons: a card face, a card written inline as
 * a chip, a seat's name, and tutorial prose, which BintTutorialUi already lays out with its cards
 * as chips.
 */
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Features.Tutorial.Bint;
using Fenverel.Table;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Tutorial
{
    public static class TutorialUi
    {
        /// <summary>A card face at the width given.</summary>
        public static VisualElement Face(int id, float width) => H.CardFace(id, width);

        /// <summary>A card named inline, rank and suit on a small card-coloured plate, at a text size.</summary>
        public static VisualElement Chip(int id, float size)
        {
            var chip = Kk.Solid(KkColors.CardFace, size * 0.3f);
            chip.style.height = size * 1.5f;
            chip.style.paddingLeft = size * 0.3f;
            chip.style.paddingRight = size * 0.3f;
            chip.style.justifyContent = Justify.Center;
            var red = Kc.Suit(id) == Suit.Heart || Kc.Suit(id) == Suit.Diamond;
            chip.Add(Kk.Text(TutorialCards.Label(id), size, KkFont.NumberBold,
                red ? KkColors.SuitRed : KkColors.SuitBlack, TextAnchor.MiddleCenter));
            return chip;
        }

        public static string SeatName(int seat) => BintTutorialUi.SeatName(seat);

        public static string Resolve(TutorialText t) => BintTutorialUi.Resolve(t);

        public static VisualElement Rich(TutorialText text, float size, KkFont font, Color color, float width)
            => BintTutorialUi.Rich(text, size, font, color, width);
    }
}
