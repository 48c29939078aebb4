/*
 * Opens the tutorial home, its lessons and the practice table through the app router, and maps
 * developer shortcut names to screens. The Fresh, Progress and Done shortcuts overwrite stored
 * progress before they return the home screen, and an unknown name gives null. The UI helpers turn
 * localized tutorial text into a row of word labels and card chips. Resolve writes each card as a
 * marker character followed by its number, and Rich splits the text on spaces and turns each
 * marker and its number back into a chip.
 */
using System;
using System.Globalization;
using System.Linq;
using Fenverel.App;
using Fenverel.Bint;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Domain.Bint;
using Fenverel.Shell.Data;
using Fenverel.Table;
using Fenverel.Tutorial;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Features.Tutorial.Bint
{
    public static class BintTutorialRoutes
    {
        public static void Open() => FenverelApp.Instance.Router.Push(Home());

        public static KkScreen Home() => new BintTutorialHomeScreen();
        public static KkScreen Lesson(string lessonId, int devStep = 0) => new BintLessonScreen(lessonId, devStep);

        public static void StartPractice() => FenverelApp.Instance.Router.Push(Practice());

        public static KkScreen Practice(long seed = -1) => BintRoutes.Table(PracticeArgs(seed));

        /// <summary>
        /// Practice is a four-seat table with Normal bots, no match recording, no clock and no
        /// dealer pick. The name and avatar come from the current profile when there is one, and
        /// are null otherwise.
        /// </summary>
        public static BintArgs PracticeArgs(long seed) => new BintArgs
        {
            Seats = 4, Level = BotLevel.Normal, Seed = seed,
            Options = null, RecordMatch = false, Clock = false, DealerPick = false,
            PlayerName = ProfileStore.Current != null ? ProfileStore.Current.Name : null,
            Avatar = ProfileStore.Current != null ? ProfileStore.Current.AvatarId : null,
            Overlay = c => new BintPracticeCoachLayer(c),
        };

        /// <summary>
        /// Opens a practice table with seed 3 that starts from the given state, with the clock off.
        /// </summary>
        static KkScreen DevPractice(BintState initial) => new BintScreen(PracticeArgs(3))
        { Dev = new BintScreen.DevOptions { Initial = initial, Clock = false } };

        // Developer shortcuts into the tutorial, its lessons and practice games.
        public static KkScreen Named(string name) => name switch
        {
            "bint_tut" => Home(),
            "bint_tut_fresh" => Fresh(),
            "bint_tut_progress" => Progress(),
            "bint_tut_done" => Done(),
            "bint_tut_table" => Lesson("table"),
            "bint_tut_table_order" => Lesson("table", 1),
            "bint_tut_points" => Lesson("points", 1),
            "bint_tut_dealer" => Lesson("dealer"),
            "bint_tut_dealer_lead" => Lesson("dealer", 2),
            "bint_tut_trick" => Lesson("trick", 2),
            "bint_tut_follow" => Lesson("follow", 1),
            "bint_tut_follow_wrong" => new BintLessonScreen("follow", 1, s => s.Play(BintMove.Play(0, BintScenario.C("JC")))),
            "bint_tut_follow_suit" => new BintLessonScreen("follow", 1, s => s.Play(BintMove.Play(0, BintScenario.C("3H")))),
            "bint_tut_follow_done" => new BintLessonScreen("follow", 1, s => s.Play(BintMove.Play(0, BintScenario.C("6C")))),
            "bint_tut_void" => Lesson("void", 1),
            "bint_tut_pass" => new BintLessonScreen("pass", 2, s => s.TapCard(Bc.QueenOfSpades).TapCard(BintScenario.C("AH"))),
            "bint_tut_pass_done" => Lesson("pass", 3),
            "bint_tut_double" => Lesson("double", 1),
            "bint_tut_double_both" => Lesson("double", 3),
            "bint_tut_minus" => Lesson("minus", 1),
            "bint_tut_score" => Lesson("score", 1),
            "bint_tut_score_result" => Lesson("score", 3),
            "bint_tut_collect_result" => Lesson("collect", 3),
            "bint_tut_end_result" => Lesson("end", 2),
            "bint_tut_complete" => Lesson("end", 99),
            "bint_tut_hint" => new BintLessonScreen("void", 1, s => s.Hint()),

            "bint_practice" => Practice(3),
            "bint_practice_pass" => DevPractice(BintLessonCatalog.PassScene()),
            "bint_practice_follow" => DevPractice(BintLessonCatalog.FollowScene()),
            "bint_practice_window" => DevPractice(BintLessonCatalog.DoubleScene()),
            "bint_practice_done" => DevPractice(BintLessonPolicy.PlayRound(BintLessonCatalog.ScoreScene())),

            _ => null,
        };

        /// <summary>
        /// Clears the completed lessons and, through DevSet's default, the practice flag.
        /// </summary>
        static KkScreen Fresh()
        {
            BintTutorialProgress.DevSet(Array.Empty<string>());
            return Home();
        }

        static KkScreen Progress()
        {
            // Marks five lessons complete by id.
            BintTutorialProgress.DevSet(new[] { "table", "points", "dealer", "trick", "follow" });
            return Home();
        }

        static KkScreen Done()
        {
            // Marks every catalog lesson complete and practice done.
            BintTutorialProgress.DevSet(BintLessonCatalog.All.Select(l => l.Id), practice: true);
            return Home();
        }
    }

    /// <summary>
    /// Builds tutorial prose: numbers, seat names and card arguments are formatted for Loc.Tr, then
    /// laid out with cards as inline chips.
    /// </summary>
    public static class BintTutorialUi
    {
        // The private-use code point that marks a card in the prose; the card's number follows it.
        const char CardMark = (char)0xE001;

        // A number as the prose shows it; a negative one goes through its own key.
        public static string Number(int v) => v >= 0
            ? v.ToString(CultureInfo.InvariantCulture)
            : Loc.Tr("bint_tutorial.minus_n", (-v).ToString(CultureInfo.InvariantCulture));

        // A seat's display name at a four-seat table.
        public static string SeatName(int seat) => SeatCast.At(4, seat).DisplayName;

        /// <summary>
        /// An argument of an unlisted kind becomes an empty string. The cards in a CardsArg are
        /// joined by spaces, so each one becomes a separate piece when Rich splits the text.
        /// </summary>
        static string Arg(TutorialArg a) => a switch
        {
            NumArg n => Number(n.Value),
            CardArg c => CardMark + c.Card.ToString(),
            CardsArg c => string.Join(" ", c.Cards.Select(x => CardMark + x.ToString())),
            SeatArg s => SeatName(s.Seat),
            KeyArg k => Loc.Tr(k.Key),
            _ => "",
        };

        // Translates the text with its arguments; cards come out as the mark followed by their number.
        public static string Resolve(TutorialText t) => Loc.Tr(t.Key, t.Args.Select(Arg).Cast<object>().ToArray());

        // The line with every card drawn as a chip inline with the words — each word a box of its own,
        // flowing left to right or right to left as the language does.
        public static VisualElement Rich(TutorialText text, float size, KkFont font, Color color, float width, bool centre = false)
        {
            var row = Kk.Box("rich");
            // For right-to-left languages the row is reversed, so the first word sits on the
            // right.
            row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            // Wrapping lets the words break onto new rows at the given width.
            row.style.flexWrap = Wrap.Wrap;
            row.style.alignItems = Align.Center;
            if (centre) row.style.justifyContent = Justify.Center;
            row.style.width = width;
            // Splitting on single spaces leaves empty pieces where spaces repeat, and those are
            // skipped.
            foreach (string piece in Resolve(text).Split(' '))
            {
                if (piece.Length == 0) continue;
                int mark = piece.IndexOf(CardMark);
                if (mark < 0) { row.Add(Word(piece, size, font, color)); continue; }
                // Text before and after the card sits flush against it.
                if (mark > 0) row.Add(Word(piece.Substring(0, mark), size, font, color, 0f));
                // The digits after the mark are the card number. For a piece made of the mark,
                // "17" and ",", this gives card 17 and then a "," set flush against the chip.
                int end = mark + 1;
                while (end < piece.Length && char.IsDigit(piece[end])) end++;
                // If no digits follow the mark, the number does not parse and no chip is added.
                if (int.TryParse(piece.Substring(mark + 1, end - mark - 1), out int card)) row.Add(Fenverel.Tutorial.TutorialUi.Chip(card, size));
                if (end < piece.Length) row.Add(Word(piece.Substring(end), size, font, color, 0f));
                // Whatever was added last for this piece gets the normal word gap, so the space
                // falls after the whole piece.
                var cardBox = row[row.childCount - 1];
                // The gap goes on the side that faces the next word: left in right-to-left, right
                // otherwise.
                cardBox.style.marginLeft = Loc.IsRtl ? size * 0.3f : 0f;
                cardBox.style.marginRight = Loc.IsRtl ? 0f : size * 0.3f;
            }
            return row;
        }

        /// <summary>
        /// The gap defaults to 0.3 × size, and callers pass 0 for text set flush against a chip. At
        /// size 20 that gives a 6-unit gap and a 3-unit bottom margin between wrapped rows.
        /// </summary>
        static Label Word(string w, float size, KkFont font, Color color, float? gap = null)
        {
            var label = Kk.Text(w, size, font, color);
            float a = gap ?? size * 0.3f;
            label.style.marginLeft = Loc.IsRtl ? a : 0f;
            label.style.marginRight = Loc.IsRtl ? 0f : a;
            label.style.marginBottom = size * 0.15f;
            return label;
        }
    }
}
