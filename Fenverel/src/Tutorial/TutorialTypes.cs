/*
 * Vocabulary for Fenverel lessons: the table spots a step can point at (seat spots are 3 to 6, as
 * TableSpots maps them), the coarse move kinds a step checks, the meld verdicts, the coach's topics
 * and help tiers, the tone of a feedback line, the units lessons are grouped into, the delegate a
 * move step judges with, and what the lesson board may ask of its screen.
 */
using Fenverel.Domain;

namespace Fenverel.Tutorial
{
    public enum TableSpot
    {
        Hand, Stock, Discard,
        Seat0, Seat1, Seat2, Seat3,
        DescentBar, Ledger, MyMelds, LayButton, HandButton,
    }

    public enum MoveKind { Draw, Take, Descend, Lay, Extend, Discard, Greed, Declare, Hand }

    public enum MeldVerdict
    {
        Run, Set, TooFew, SetSameSuit, SetTooBig, RunRepeat, RunGap, RunWrap, MixedSuit, MixedRank, Mixed,
    }

    public enum CoachTopic { Wait, Draw, Take, Lay, Descend, Add, ThrowCard, Hand, Settle, Greed, Declare, RoundOver }

    /// <summary>How visible the coach's help is: full, dimmed, or gone.</summary>
    public enum HelpLevel { None, Light, Full }

    public enum FeedbackTone { Error, Success, Hint, Info }

    /// <summary>Declared in course order; the home screen shows one column per value.</summary>
    public enum TutorialUnit { Basics, Melds, Turn, Scoring }

    /// <summary>Judges one move of a step against the state before it; null lets it stand.</summary>
    public delegate MoveVerdict StepRule(FenverelState before, FenverelMove move);

    /// <summary>What the lesson board sends to its screen.</summary>
    public interface ILessonActions
    {
        void TapSpot(TableSpot spot);
        void TapCard(int id);
        void ThrowCard(int id);
        void MoveCard(int id, int index);
        void AddToMeld(int meldId, int? card = null);
        void LayDown();
        void DeclareHand();
    }
}
