/*
 * Entry points into the tutorial: the course home, single lessons, the practice table, the
 * finished-practice preview and the one-time offer sheet. Practice tables are built through
 * AppRoutes.Table from PracticeArgs, which fixes an easy single round. Named turns a preview route
 * name into a screen, and some names first overwrite the stored progress through DevSet. On the
 * offer sheet both buttons clear the pending offer before closing; the start button also pushes
 * the course home.
 */
using System;
using Fenverel.App;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Domain;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Tutorial
{
    /// <summary>
    /// How to play: the course of lessons, and a practice game at the end.
    /// </summary>
    public static class TutorialRoutes
    {
        /// <summary>The named routes a preview can land on.</summary>
        public static readonly string[] DevNames =
        {
            "tutorial",          // the course, as it stands
            "tutorial_fresh",    // the course, nothing taken
            "tutorial_progress", // the course, with lessons taken
            "tutorial_offer",    // the course, with the welcome offer
            "practice",          // straight into the practice table
            "practice_done",     // the practice table, finished
            "lesson_table",      // a lesson, from its first step
            "lesson_runs@2",     // a lesson, from a later step
            "lesson_descent@2",  // a lesson, from a later step
            "lesson_hand@4",     // a lesson, from a later step
            "lesson_ledger@1",   // a lesson, from a later step
        };

        /// <summary>
        /// Passes false; only the "tutorial_offer" preview passes true.
        /// </summary>
        public static KkScreen Home() => new TutorialHomeScreen(false);

        /// <summary>
        /// Opens the lesson at its first step, index 0.
        /// </summary>
        public static KkScreen Lesson(string lessonId) => new LessonScreen(lessonId, 0);

        /// <summary>Opens the practice table over the current screen.</summary>
        public static void StartPractice() =>
            FenverelApp.Instance.Router.Push(Practice());

        /// <summary>
        /// By default there is no seed and no starting state, and the deal is animated.
        /// </summary>
        public static KkScreen Practice(int? seed = null, FenverelState? initial = null,
            bool animateDeal = true)
        {
            var a = PracticeArgs(seed, initial, animateDeal);
            return AppRoutes.Table(a);
        }

        /// <summary>
        /// The practice table's arguments: an easy bot, one round, no clock, not
        /// recorded, with the coach laid over the table.
        /// </summary>
        public static Fenverel.Table.TableArgs PracticeArgs(int? seed, FenverelState? initial, bool animateDeal) => new()
        {
            Level = BotLevel.Easy,
            Rounds = 1,
            Seed = seed,
            Initial = initial,
            DealerPick = false,
            AnimateDeal = animateDeal,
            TurnClock = false,
            Record = false,
            ServerRules = false,
            PlayerName = Shell.Data.ProfileStore.Current?.Name,
            Avatar = Shell.Data.ProfileStore.Current?.AvatarId,
            Overlay = c => new PracticeCoachLayer(c),
            PlayAids = true,
        };

        /// <summary>A practice game played out by bots to its result.</summary>
        static FenverelState FinishedPractice()
        {
            // Four easy bots with seeds 3 to 6 play from a new deal; each pass applies the move
            // chosen by the bot for the seat whose turn it is.
            var cfg = new GameSetup(BotLevel.Easy, 1, 4, null, null, 0, 0, false, true).Config;
            var s = FenverelRules.Instance.Initial(cfg, 3);
            var bots = new FenverelBot[4];
            for (var seat = 0; seat < 4; seat++)
                bots[seat] = new FenverelBot(BotLevel.Easy, 3 + seat);
            // The guard stops after 2000 moves, and the state is returned as it stands even if
            // MatchOver was not reached.
            for (var guard = 0; guard < 2000 && s.Phase != TurnPhase.MatchOver; guard++)
                s = FenverelRules.Instance.Apply(s, bots[s.CurrentSeat].Choose(s, null, false));
            return s;
        }

        /// <summary>
        /// Asked once, on the first screen after a new player arrives.
        /// </summary>
        public static Sheet Offer() => new TutorialOfferSheet();

        /// <summary>
        /// Returns null for an unknown name; "practice_throw" is also accepted.
        /// </summary>
        public static KkScreen? Named(string name)
        {
            switch (name)
            {
                case "tutorial":
                    return Home();
                case "tutorial_fresh":
                    // Clears the completed lessons and the practice flag; the last lesson and the
                    // offer flag stay.
                    TutorialProgress.DevSet(new string[0], practice: false);
                    return Home();
                case "tutorial_progress":
                    // Four of the catalog's lessons count as taken, so the home screen shows the
                    // course partway through.
                    TutorialProgress.DevSet(new[] { "table", "runs", "sets", "arrange" }, practice: false);
                    return Home();
                case "tutorial_offer":
                    // Shows the offer on the home screen without setting OfferPending.
                    return new TutorialHomeScreen(true);
                case "practice":
                    return Practice(0, null, false);
                case "practice_done":
                    return Practice(0, FinishedPractice(), false);
                case "practice_throw":
                    // Draws, then selects the cards the coach advises.
                    var a = PracticeArgs(0, null, false);
                    // The first scripted step draws from the stock; the second asks the coach for
                    // advice about the current game and hand plan.
                    a.Steps.Add((1.2f, (c, b) => c.DrawStock()));
                    a.Steps.Add((2.6f, (c, b) =>
                    {
                        var advice = PracticeCoach.Advise(c.Game, c.HandPlan);
                        // With no advice this step does nothing; advised cards already in the
                        // selection are skipped and only the rest are tapped.
                        if (advice == null) return;
                        foreach (var card in advice.Cards)
                            if (!c.Selected.Contains(card)) c.TapCard(card);
                    }));
                    return AppRoutes.Table(a);
                default:
                    // "lesson_runs" starts from its first step; "lesson_runs@3" from step 3.
                    if (!name.StartsWith("lesson_", StringComparison.Ordinal)) return null;
                    // Drops the seven characters of "lesson_". Example: "lesson_hand@4" gives rest
                    // "hand@4", at 4, id "hand" and step 4; a suffix that does not parse, or no
                    // '@' at all, gives step 0, and an id the catalog lacks gives null.
                    var rest = name.Substring(7);
                    var at = rest.IndexOf('@');
                    var id = at < 0 ? rest : rest.Substring(0, at);
                    if (LessonCatalog.ById(id) == null) return null;
                    var part = at >= 0 && int.TryParse(rest.Substring(at + 1), out var p) ? p : 0;
                    return new LessonScreen(id, part);
            }
        }
    }

    /// <summary>
    /// Asked once, on the first screen after a new player arrives: whether to
    /// take the course now or later.
    /// </summary>
    public sealed class TutorialOfferSheet : Sheet
    {
        /// <summary>
        /// Set in Build and used in OnEnter, so Build must run first.
        /// </summary>
        KkButton _start = null!;
        VisualElement _icon = null!;

        protected override void Build()
        {
            // Fixed size and place on the sheet panel; the shadow takes the same rectangle as the
            // body so the two line up.
            const float w = 380f, h = 236f;
            float left = 232f, top = 77f;
            Panel.Add(Kk.Shadow(left, top, w, h, 24f, 10f, 0.6f, 0f));
            var body = new KkBox(KkColors.BgSurface2, KkColors.BgDeep, 22f, 90f, false)
                .Stroke(KkColors.WithAlpha(KkColors.Gold500, 0.6f), 1f);
            Kk.Abs(body, left, top, w, h);
            body.pickingMode = PickingMode.Position;
            body.style.alignItems = Align.Center;
            body.style.paddingTop = 18;
            body.style.paddingLeft = body.style.paddingRight = 22;
            Panel.Add(body);

            _icon = KkUi.Disc(56f, true, KkUi.Icon("cards", 30f));
            body.Add(_icon);
            body.Add(KkUi.Gap(0, 8));

            var title = Kk.Text(Loc.Tr("tutorial.offer.title"), 24, KkFont.Serif,
                KkColors.TextPrimary, TextAnchor.MiddleCenter, false);
            title.style.height = 30;
            Kk.Fit(title, 12f);
            body.Add(title);

            var text = Kk.Text(Loc.Tr("tutorial.offer.body"), 12.5f, KkFont.Body,
                KkColors.TextSecondary, TextAnchor.MiddleCenter, true);
            // The text and the button row below share the width w − 72 (308 for w = 380), so they
            // line up inside the body.
            text.style.width = w - 72;
            body.Add(text);
            body.Add(KkUi.Gap(0, 12));

            var row = Kk.Box();
            // In right-to-left languages the row is reversed, so the start button stays first in
            // reading order.
            row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            row.style.justifyContent = Justify.SpaceBetween;
            row.style.width = w - 72;
            _start = new KkButton(Loc.Tr("tutorial.offer.start"), () =>
            {
                // The flag is cleared before closing and pushing, so the offer is not asked again
                // once either button is pressed; the later button clears it the same way without
                // opening the course.
                TutorialProgress.OfferAnswered();
                Close(false);
                FenverelApp.Instance.Router.Push(TutorialRoutes.Home());
            }, ButtonStyle.Primary, 172f, 40f, 14f, 13f,
                KkFont.Title, Fenverel.Core.Audio.Cue.Confirm);
            row.Add(_start);
            row.Add(new KkButton(Loc.Tr("tutorial.offer.later"), () =>
            {
                TutorialProgress.OfferAnswered();
                Close(false);
            }, ButtonStyle.Secondary, 120f, 40f, 14f, 13f,
                KkFont.Title, Fenverel.Core.Audio.Cue.UiBack));
            body.Add(row);
        }

        protected override void OnEnter()
        {
            // The base runs first; then the icon pops and the start button shimmers, both using
            // the elements Build stored.
            base.OnEnter();
            KkMotion.Pop(_icon, 0.15f, 0.4f, 0.5f);
            _start.Shimmer(2.6f, 0.6f);
        }
    }
}
