// Walks the Fenverel lessons through their own session code, as the lesson screen and its
// `lesson_<id>@step` jump drive them, against the real rules engine.
using System.Linq;
using Fenverel.Domain;
using Fenverel.Tutorial;
using Xunit;

namespace Fenverel.TutorialTests
{
    public sealed class LessonTests
    {
        /// <summary>
        /// Turns a card face such as "KH" into the card value that the hands and the throw calls
        /// use.
        /// </summary>
        static int C(string face) => TutorialCards.Parse(face);

        /// <summary>Continues or solves each step the way LessonScreen.DevAdvance does, until the lesson ends.</summary>
        static LessonSession Walk(LessonSession s, int stopAt = int.MaxValue)
        {
            // The walk stops when the lesson finishes, when StepIndex reaches stopAt, or after 80
            // moves. Each move either continues or solves the step, and the assertion fails if a
            // move returns the same session, which would mean the lesson did not advance.
            for (var guard = 0; guard < 80 && !s.Finished && s.StepIndex < stopAt; guard++)
            {
                var next = s.CanAdvance ? s.Next() : TutorialDev.Solve(s);
                Assert.False(next == s, "stuck at " + s.Lesson.Id + " step " + s.Step.Id);
                s = next;
            }
            return s;
        }

        /// <summary>
        /// Builds one test case from each lesson id in the catalog, so every lesson listed there is
        /// played through.
        /// </summary>
        public static TheoryData<string> Lessons => new(LessonCatalog.All.Select(l => l.Id));

        [Theory]
        [MemberData(nameof(Lessons))]
        public void Every_lesson_scene_plays_to_its_end(string id)
        {
            var s = Walk(LessonSession.Start(LessonCatalog.ById(id)));

            Assert.True(s.Finished);
            Assert.Equal(0, s.Mistakes);
        }

        [Fact]
        public void Drawing_when_the_step_asks_for_the_discard_gets_the_coachs_no_and_keeps_the_step()
        {
            var s = LessonSession.Start(LessonCatalog.ById("descent")).Next();
            Assert.Equal("take", s.Step.Id);

            var wrong = s.TapSpot(TableSpot.Stock);

            Assert.Equal(FeedbackTone.Error, wrong.Feedback.Tone);
            Assert.Equal("tutorial.lessons.descent.take.no_draw", wrong.Feedback.Lines[0].Key);
            Assert.False(wrong.CanAdvance);
            // A wrong tap returns a new session carrying the coach's feedback, but it shares the
            // same game object, so the table is left untouched.
            Assert.Same(s.Game, wrong.Game);
            var right = wrong.TapSpot(TableSpot.Discard);
            Assert.True(right.StepDone);
            Assert.Contains(C("KH"), right.Game.Hands[LessonSession.Me]);
        }

        [Fact]
        public void A_set_is_a_valid_meld_but_not_the_run_the_judge_step_asks_about()
        {
            var s = Walk(LessonSession.Start(LessonCatalog.ById("runs")), 2);
            Assert.Equal("j2", s.Step.Id);

            var yes = s.AnswerJudge(true);

            Assert.Equal(FeedbackTone.Error, yes.Feedback.Tone);
            Assert.Equal("tutorial.judge.is_invalid", yes.Feedback.Lines[0].Key);
            // AnswerJudge is called on s itself, not on the session the wrong answer returned, so
            // the right answer is judged at the same j2 step.
            Assert.True(s.AnswerJudge(false).StepDone);
        }

        [Fact]
        public void Throwing_a_card_that_could_still_be_added_is_refused()
        {
            var s = Walk(LessonSession.Start(LessonCatalog.ById("add")), 3);
            Assert.Equal("throw", s.Step.Id);

            var costly = s.ThrowCard(C("QC"));

            Assert.Equal("tutorial.rule.costly_throw", costly.Feedback.Lines[0].Key);
            // The refused throw leaves the queen of clubs in the player's hand.
            Assert.Contains(C("QC"), costly.Game.Hands[LessonSession.Me]);
        }

        [Fact]
        public void Finishing_with_nobody_else_down_offers_shofoh()
        {
            var s = Walk(LessonSession.Start(LessonCatalog.ById("shofoh")), 3);

            Assert.Equal(TurnPhase.Declare, s.Game.Phase);
            // Walking the rest of the lesson from the Declare phase ends with the player's own
            // seat recorded as the one that went out with shofoh.
            Assert.Equal(LessonSession.Me, Walk(s).Game.ShofohSeat);
        }
    }
}
