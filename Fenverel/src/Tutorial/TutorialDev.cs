/*
 * Solves the current step of a lesson the way a player would, through the session's own public
 * actions, so a developer can jump to a step (`lesson_<id>@step`) and a test can walk a lesson to
 * its end. A step it cannot solve comes back unchanged.
 */
using System.Linq;
using Fenverel.Domain;

namespace Fenverel.Tutorial
{
    public static class TutorialDev
    {
        public static LessonSession Solve(LessonSession s)
        {
            switch (s.Step)
            {
                case TapSpotStep tap:
                    return s.TapSpot(tap.Target);
                case JudgeStep judge:
                    return s.AnswerJudge(judge.ClaimValid);
                case QuizStep quiz:
                    return s.Choose(quiz.Answer());
                case BuildMeldStep _:
                {
                    // The hint lights the meld to build; picking those cards and checking builds it.
                    var hinted = s.Hint();
                    foreach (var c in hinted.Marks.GoodCards) hinted = hinted.TapCard(c);
                    return hinted.Check();
                }
                case ArrangeStep arrange:
                {
                    var a = s;
                    for (var i = 0; i < arrange.Target.Count; i++) a = a.MoveCard(arrange.Target[i], i);
                    return a;
                }
                case MoveStep move when s.Game != null:
                    return SolveMove(s, move);
                default:
                    return s;
            }
        }

        static LessonSession SolveMove(LessonSession s, MoveStep step)
        {
            if (step.Expect.Contains(MoveKind.Hand)) return s.DeclareHand();
            var g = s.Game;
            if (g.Phase == TurnPhase.Act && g.CurrentSeat == LessonSession.Me
                && (step.Expect.Contains(MoveKind.Descend) || step.Expect.Contains(MoveKind.Lay)))
            {
                var hinted = s.Hint();
                foreach (var c in hinted.Marks.GoodCards) hinted = hinted.TapCard(c);
                var laid = hinted.LayDown();
                if (laid.StepDone) return laid;
            }
            // Charging the greed and declaring shofoh are what the lessons teach, so the waive and
            // the kan are tried last.
            var moves = FenverelRules.Instance.LegalMoves(g).OrderBy(m => m is WaiveGreed || m is DeclareKan).ToList();
            foreach (var m in moves.Where(m => step.Expect.Contains(MoveKinds.Of(m))))
            {
                var t = s.Play(m);
                if (t.StepDone) return t;
            }
            // A move the step allows keeps it open but brings the expected one nearer (a draw
            // before the throw).
            foreach (var m in moves.Where(m => step.Allow.Contains(MoveKinds.Of(m))))
            {
                var t = s.Play(m);
                if (t.Game != g) return t;
            }
            return s;
        }
    }
}
