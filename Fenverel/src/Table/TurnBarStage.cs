/*
 * Answers whether the turn is in its grace phase by reading the clock's Grace flag.
 */
namespace Fenverel.Table
{
    public static class TurnBarStage
    {
        // The grace phase as reported by the turn clock.
        public static bool IsGrace(TurnClockView clock, TableController c)
            => clock.Grace;
    }
}
