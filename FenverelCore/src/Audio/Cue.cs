/*
 * Lists every sound cue the game can ask for, from interface taps through card moves, bot actions
 * and round results to the Bint group; None is zero, so a default-initialized value is None.
 */
namespace Fenverel.Core.Audio
{
    // PARITY: Audio.Cue
    public enum Cue
    {
        None = 0,
        UiTap,
        UiToggle,
        UiBack,
        PanelOpen,
        PanelClose,
        Confirm,
        Notice,
        Coins,
        Reward,
        CardSelect,
        CardDeselect,
        DrawStock,
        TakeDiscard,
        Discard,
        Place,
        Descend,
        RejectDescent,
        Penalty,
        Blocked,
        InvalidInput,
        Deal,
        Shuffle,
        Reshuffle,
        HandCall,
        RoundWin,
        RoundLose,
        MatchWin,
        MatchLose,
        ClockWarn,
        BotDraw,
        BotTake,
        BotDiscard,
        BotPlace,
        BotDescend,
        BotPenalty,
        BintPass,
        BintReveal,
        BintMinus,
        BintReady,
        BintTrickWin,
        BintTrickCollect,
        BintQueen,
        BintCollectAll,
        BintFasl,
        /// <summary>
        /// Members after None take consecutive values, so adding at the end keeps every earlier
        /// number stable, while inserting in the middle would shift all later ones.
        /// </summary>
        ClockWarnLast,
        FinishSlam,
        MicRequest,
        MicGranted,
        SceneWhoosh,
    }
}
