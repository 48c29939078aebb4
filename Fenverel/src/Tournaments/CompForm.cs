/*
 * Builds the shared controls of the create and edit forms: tab rows for game, team, partner mode,
 * rounds and schedule, prize chips, a labelled switch, a read-only value and note boxes. The tab
 * and chip builders show the current choice and report a new one through a callback. Game, Team
 * and Partners write the choice into the settings object and then call `changed`. Rounds, Prize
 * and Schedule write nothing themselves and only hand the chosen value to `set`, so the caller
 * stores it.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;
using static Fenverel.Core.Loc.Loc;

namespace Fenverel.Tournaments
{
    /// <summary>Fields the create and edit forms share.</summary>
    public static class CompForm
    {
        static string T(string key, params object[] args) => Loc.Tr(key, args);

        /// <summary>
        /// Turns each value into a tab label, using `label` when given and the plain number
        /// otherwise; for example {3, 5, 7} with no label gives {"3", "5", "7"}. An empty array
        /// gives an empty array.
        /// </summary>
        public static string[] Numbers(int[] values, Func<int, string> label = null)
        {
            var result = new string[values.Length];
            for (var i = 0; i < values.Length; i++) result[i] = label != null ? label(values[i]) : values[i].ToString();
            return result;
        }

        /// <summary>
        /// Tab 1 is Bint and any other index is Fenverel. The settings are updated before `changed`
        /// runs, so the callback already sees the new game.
        /// </summary>
        public static VisualElement Game(CompSettings s, Action changed) =>
            CompUi.Tabs(new[] { T("r22comp.game.fenverel"), T("r22comp.game.bint") },
                s.Game == CompGame.Bint ? 1 : 0,
                i => { s.SetGame(i == 1 ? CompGame.Bint : CompGame.Fenverel); changed(); }, 100f);

        public static VisualElement Team(CompSettings s, Action changed) =>
            CompUi.Tabs(new[] { T("r22comp.team.solo"), T("r22comp.team.pairs") },
                s.Pairs ? 1 : 0, i => { s.SetTeam(i == 1 ? TeamMode.Pairs : TeamMode.Solo); changed(); }, 90f);

        /// <summary>
        /// The tab order comes from `modes`, so the index the tabs report maps straight back to a
        /// mode. If `s.Partner` is not one of the three, `Array.IndexOf` gives -1 and that is
        /// passed as the selected index.
        /// </summary>
        public static VisualElement Partners(CompSettings s, Action changed)
        {
            var modes = new[] { PartnerMode.Choice, PartnerMode.Organiser, PartnerMode.Draw };
            var labels = new string[modes.Length];
            for (var i = 0; i < modes.Length; i++) labels[i] = CompLabels.Partner(modes[i]);
            return CompUi.Tabs(labels, Array.IndexOf(modes, s.Partner), i => { s.Partner = modes[i]; changed(); }, 96f);
        }

        /// <summary>
        /// The choices depend on the game. The highlighted tab is the count `s.RoundsFor(current)`
        /// returns, and a picked tab hands its value to `set` instead of changing `s`.
        /// </summary>
        public static VisualElement Rounds(CompSettings s, int current, Action<int> set)
        {
            var values = CompOptions.Rounds(s.Game);
            return CompUi.Tabs(Numbers(values), Array.IndexOf(values, s.RoundsFor(current)),
                i => set(values[i]), 56f);
        }

        /// <summary>
        /// Games that offer no round choice show a fixed read-only value instead of tabs.
        /// </summary>
        public static VisualElement Length(CompSettings s, int current, Action<int> set) =>
            MatchLength.OffersRounds(s.Game) ? Rounds(s, current, set) : Value(MatchLength.To(151));

        public static VisualElement Prize(int amount, Action<int> set)
        {
            // The array has one more slot than the prize list because slot 0 is "no prize". For
            // example, prizes {100, 500} become {0, 100, 500}, and 0 gets the no-prize label while
            // the others show as coins.
            var values = new int[CompOptions.Prizes.Length + 1];
            values[0] = 0;
            for (var i = 0; i < CompOptions.Prizes.Length; i++) values[i + 1] = CompOptions.Prizes[i];
            return CompUi.Chips(values, amount, n => n == 0 ? T("r22comp.form.prize_none") : CompetitionLabels.Coins(n), set);
        }

        public static VisualElement Schedule(ScheduleMode mode, Action<ScheduleMode> set)
        {
            var row = Kk.Box("schedule");
            row.style.alignItems = KkUi.End;
            var modes = new[] { ScheduleMode.Now, ScheduleMode.Scheduled };
            row.Add(CompUi.Tabs(new[] { T("r22comp.form.schedule_now"), T("r22comp.form.schedule_scheduled") },
                Array.IndexOf(modes, mode), i => set(modes[i]), 90f));
            // The note key is chosen from the `mode` passed in when the row is built. Choosing the
            // other tab only calls `set`, so the note text changes only if the row is built again.
            var note = Kk.Text(T(mode == ScheduleMode.Scheduled ? "r22comp.form.schedule_note_scheduled" : "r22comp.form.schedule_note_now"),
                9.5f, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleRight, true);
            note.style.marginTop = 3f;
            note.style.maxWidth = 300f;
            row.Add(note);
            return row;
        }

        public static VisualElement Switch(bool on, string line, Action<bool> set)
        {
            var row = CompViews.Row();
            row.Add(new KkSwitch(on, set));
            // With a null line the row holds the switch alone. Otherwise the text may shrink and
            // is capped at 230 wide so it fits beside the switch.
            if (line != null)
            {
                row.Add(KkUi.Gap(8));
                var text = Kk.Text(line, 10f, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleRight, true);
                text.style.flexShrink = 1;
                text.style.maxWidth = 230;
                row.Add(text);
            }
            return row;
        }

        public static VisualElement Value(string text)
        {
            var box = (VisualElement)Kk.Text(text, 14, KkFont.Number, KkColors.Gold300, TextAnchor.MiddleRight, false);
            box.style.height = 26;
            box.name = "computed";
            return box;
        }

        public static VisualElement Pending()
        {
            var box = Kk.Solid(KkColors.WithAlpha(KkColors.StateWarning, 0.14f), 10f, KkColors.WithAlpha(KkColors.StateWarning, 0.7f), 1f);
            box.style.paddingLeft = 10;
            box.style.paddingRight = 10;
            box.style.paddingTop = 5;
            box.style.paddingBottom = 5;
            box.style.marginBottom = 10;
            box.name = "pending-note";
            box.Add(Kk.Text(T("r22comp.problem.TOURNAMENT_OPTION_PENDING"), 10.5f, KkFont.BodyBold, KkColors.TextPrimary,
                TextAnchor.MiddleRight, true));
            return box;
        }

        public static Label Note(string text, Color color, float size = 10f)
        {
            var note = Kk.Text(text, size, KkFont.BodyBold, color, TextAnchor.MiddleCenter, true);
            note.style.marginTop = 6;
            note.style.maxWidth = 258;
            return note;
        }
    }
}
