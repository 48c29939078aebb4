/*
 * Decides, when the lobby appears or a loading step meets a live seat, whether to show a resume
 * card, a finished-match toast or nothing, and then carries out the player's choice. Resolve and
 * LobbyShown both go through Prompt, which either defers to PromptHook or opens a LiveMatchSheet
 * whose callback completes an awaitable. The shared _prompting flag keeps only one card open at a
 * time. A Return choice goes to ReturnHook, a competition handler, or a room detail read followed
 * by a push of the waiting room. A Leave choice calls the leave service and toasts if it fails,
 * and OfflineOfferSheet is a separate two-button card that runs a play action at most once.
 */
using System;
using Fenverel.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using Fenverel.Core.UI;
using Fenverel.Rooms;
using Fenverel.Shell.Home;
using Fenverel.Table;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Online
{
    /// <summary>
    /// Resume flow for a live online match: the lobby verdict, the resume/leave prompt,
    /// and the way back to the room. A finished match collapses to a single toast.
    /// </summary>
    public static class LiveMatchFlow
    {
        /// <summary>Card prompt seam: lets the harness answer the prompt.</summary>
        public static Func<LiveMatchInfo, bool, Awaitable<LiveChoice>> PromptHook;

        /// <summary>What "return" does once live is established; by default it goes back to the room.</summary>
        public static Action<LiveMatchInfo> ReturnHook;

        /// <summary>Leave-seat seam; null uses LiveMatch.Leave.</summary>
        public static Func<string, Awaitable<bool>> LeaveHook;

        /// <summary>
        /// Set for the whole of one LobbyShown run, including its awaits, so a second lobby mount
        /// during the network read returns at once; it is cleared in finally.
        /// </summary>
        private static bool _checking;

        // One resume prompt at a time: a second screen mounting mid-prompt (round result,
        // game-over) must not stack a second card.
        private static bool _prompting;

        /// <summary>
        /// Runs at subsystem registration so the hooks and both flags start cleared on every play
        /// session, even when domain reload is disabled and static fields would otherwise keep
        /// values from the previous run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            PromptHook = null;
            ReturnHook = null;
            LeaveHook = null;
            _checking = false;
            _prompting = false;
        }

        /// <summary>
        /// Null when no app instance exists; callers treat a null router as no UI to show, so they
        /// cancel the prompt or skip the toast.
        /// </summary>
        private static Router R => FenverelApp.Instance != null ? FenverelApp.Instance.Router : null;

        /// <summary>Loading resolver for a live match: prompt, then return, leave or cancel.</summary>
        public static async Awaitable<string> Resolve(LiveMatchInfo live)
        {
            // A null result means nothing blocks loading: either there is no live match or the
            // seat was left. Otherwise the code names the outcome: "LIVE_RETURNED" when navigation
            // took over, and "LIVE_CANCELLED" for a dismissed, duplicate or failed attempt.
            if (live == null)
                return null;
            // A second mount while a prompt is open must not pop a second card.
            if (_prompting)
                return "LIVE_CANCELLED";
            // Cleared in finally so a faulted prompt still frees the slot; the true argument
            // selects the conflict wording on the card.
            _prompting = true;
            LiveChoice choice;
            try
            {
                choice = await Prompt(live, true);
            }
            finally
            {
                _prompting = false;
            }
            if (choice == LiveChoice.Return)
            {
                Return(live);
                return "LIVE_RETURNED";
            }
            // Cancel, and any other value, stops here; only Leave goes on to the leave call.
            if (choice != LiveChoice.Leave)
                return "LIVE_CANCELLED";
            // A successful leave returns null so the caller carries on as if no live match
            // existed; a failed one toasts and cancels.
            if (LeaveHook != null
                ? await LeaveHook(live.MatchId)
                : await LiveMatch.Leave(live.MatchId))
                return null;
            // Connectivity picks the message: no-internet when offline, otherwise the generic
            // leave failure.
            Toast(Connectivity.IsOffline ? "net.no_internet" : "r42net.leave_failed");
            return "LIVE_CANCELLED";
        }

        private static Awaitable<LiveChoice> Prompt(LiveMatchInfo live, bool conflict)
        {
            if (PromptHook != null)
                return PromptHook(live, conflict);
            // The sheet's callback uses TrySetResult, so a second answer would be ignored instead
            // of throwing.
            var source = new AwaitableCompletionSource<LiveChoice>();
            var router = R;
            if (router == null)
            {
                // Without a router no card can appear, so the prompt resolves at once as Cancel,
                // which both callers treat as a dismissal.
                source.SetResult(LiveChoice.Cancel);
                return source.Awaitable;
            }
            router.Open(new LiveMatchSheet(live, conflict, c => source.TrySetResult(c)));
            return source.Awaitable;
        }

        /// <summary>Lobby verdict.</summary>
        public static async void LobbyShown(Router router)
        {
            // As an async void method, its exceptions are caught below and only logged. It skips
            // when a check is already running, when there is no router, or when GameSocket reports
            // unavailable.
            if (_checking || router == null || !GameSocket.Available)
                return;
            _checking = true;
            try
            {
                // The read yields a tuple: the live match, an ended-match record, and whether the
                // read succeeded.
                var read = await LiveMatch.Read();
                LiveMatchInfo live = read.Item1;
                var ended = read.Item2;
                if (!read.Item3)
                    return; // offline/timeout: the resume prompt never fires
                // Decide combines the read with the seated state, the match dismissed this launch
                // and whether a table screen is on top. The home-screen check that follows runs
                // after the await, since the user may have navigated during the read.
                var card = LiveMatch.Decide(
                    live, ended,
                    LiveMatch.Seated, LiveMatch.DismissedThisLaunch, AtTable(router));
                // Only the home screen shows the card.
                if (!(router.Top is HomeScreen))
                    return;
                // Any card value other than Resume and Ended falls through the switch and shows
                // nothing.
                switch (card)
                {
                    // Polls every 0.5 s for at most 60 rounds, about 30 s in all, while a sheet
                    // stays open over the home screen.
                    case LiveMatchCard.Resume:
                        // Wait out an open sheet, bounded.
                        for (int i = 0; i < 60 && router.HasSheet && router.Top is HomeScreen; i++)
                            await Awaitable.WaitForSecondsAsync(0.5f);
                        // If a sheet is still open, another prompt is running, or home is no
                        // longer on top, the card is skipped for this visit.
                        if (router.HasSheet || _prompting || !(router.Top is HomeScreen))
                            return;
                        // Claims the shared prompt slot, with false selecting the resume wording;
                        // it is released in finally as in Resolve.
                        _prompting = true;
                        LiveChoice choice;
                        try { choice = await Prompt(live, false); }
                        finally { _prompting = false; }
                        if (choice == LiveChoice.Return)
                            Return(live);
                        else if (choice == LiveChoice.Leave)
                        {
                            // This path calls LiveMatch.Leave directly rather than LeaveHook. On
                            // success the id goes into DismissedThisLaunch, which the next Decide
                            // call receives.
                            if (await LiveMatch.Leave(live.MatchId))
                            {
                                LiveMatch.DismissedThisLaunch = live.MatchId;
                                Toast("r42net.left_toast");
                            }
                            else
                                Toast(Connectivity.IsOffline
                                    ? "net.no_internet" : "r42net.leave_failed");
                        }
                        else
                            LiveMatch.DismissedThisLaunch = live.MatchId; // drop: back off
                        break;
                    // Records the finished match id through NoteDone, then toasts its placement
                    // text.
                    case LiveMatchCard.Ended:
                        LiveMatch.NoteDone(ended.MatchId);
                        Toast(EndedText(ended));
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure in the read, decision or prompt is logged as a warning and not
                // rethrown, since an async void method has no caller to observe it.
                Debug.LogWarning("[Live] lobby: " + ex.Message);
            }
            finally
            {
                _checking = false;
            }
        }

        /// <summary>
        /// Uses the placement form only when there is a placement and a positive seat count. For
        /// example, Placement 2 with SeatCount 4 fills ended_place with 2, 4 and FinalQaid; any
        /// other case gets the plain ended text.
        /// </summary>
        public static string EndedText(EndedMatchInfo ended)
        {
            if (ended.Placement.HasValue && ended.SeatCount > 0)
                return Loc.Tr("r42net.ended_place", ended.Placement.Value, ended.SeatCount, ended.FinalQaid);
            return Loc.Tr("r42net.ended");
        }

        /// <summary>
        /// Counts the table and Bint screens as being at the table; Decide receives this flag.
        /// </summary>
        private static bool AtTable(Router router)
        {
            var top = router.Top;
            return top is Fenverel.Table.TableScreen || top is Fenverel.Bint.BintScreen;
        }

        /// <summary>Return to the live match: competitions through their handler, otherwise the waiting room.</summary>
        public static void Return(LiveMatchInfo live)
        {
            // A set ReturnHook replaces all default handling, including the dismissal record
            // below.
            if (ReturnHook != null)
            {
                ReturnHook(live);
                return;
            }
            // Recorded before dispatch, so the match counts as dismissed even if the return then
            // fails.
            LiveMatch.DismissedThisLaunch = live.MatchId;
            // Competition rooms resume through CompetitionPlay's dispatcher (ME-10).
            if (live.IsCompetition)
            {
                // A missing handler, or one returning false, yields the return-failed toast;
                // competition returns never go through the waiting room.
                if (Tournaments.CompetitionPlay.Handler == null ||
                    !Tournaments.CompetitionPlay.Handler(live.MatchId, live.RoomId))
                    Toast("r42net.return_failed");
                return;
            }
            // ReturnToRoom is started without being awaited; its own toasts report failures.
            ReturnToRoom(live);
        }

        private static async Awaitable ReturnToRoom(LiveMatchInfo live)
        {
            var router = R;
            // An empty room id cannot be looked up, so it fails straight away.
            if (router == null || string.IsNullOrEmpty(live.RoomId))
            {
                Toast("r42net.return_failed");
                return;
            }
            // The room is looked up as a remote room by id. When no room comes back, Item2 tells a
            // finished match apart from a failed read.
            var read = await RoomsService.DetailRead(new Room { Id = live.RoomId, IsRemote = true });
            Room room = read.Item1;
            if (room == null)
            {
                Toast(read.Item2
                    ? "game.match_over" // match over
                    : (Connectivity.IsOffline ? "net.no_internet" : "r42net.return_failed"));
                return;
            }
            // Music stops before the waiting-room screen is pushed.
            Music.Stop();
            router.Push(RoomsRoutes.Waiting(room, 0));
        }

        private static void Toast(string keyOrText)
        {
            // Toasts attach to the top screen's root; with no router or top screen the message is
            // dropped.
            var world = R?.Top;
            if (world == null)
                return;
            // Strings with the r42net., net. or game. prefix are translated as keys, and anything
            // else is shown as given. For example, "net.no_internet" goes through Loc.Tr, while an
            // already translated EndedText line does not.
            string msg = keyOrText.StartsWith("r42net.", StringComparison.Ordinal) ||
                         keyOrText.StartsWith("net.", StringComparison.Ordinal) ||
                         keyOrText.StartsWith("game.", StringComparison.Ordinal)
                ? Loc.Tr(keyOrText) : keyOrText;
            KkToast.Show(world.Root, msg, 330f);
        }
    }

/// <summary>
/// Live-match card: heading · game/round status · seat-waiting note · return / leave buttons.
/// Bottom-sheet family with a gold frame.
/// </summary>
public sealed class LiveMatchSheet : Sheet
{
    private const float W = 500f;                 // §2.6: 500×236
    private const float Hgt = 236f;

    private readonly LiveMatchInfo _info;
    private readonly bool _conflict;              // wording swap
    private readonly Action<LiveChoice> _done;
    /// <summary>
    /// Set by whichever of Decide or OnClose runs first, so the callback fires at most once.
    /// </summary>
    private bool _decided;

    public LiveMatchSheet(LiveMatchInfo info, bool conflict, Action<LiveChoice> done)
    {
        _info = info;
        _conflict = conflict;
        _done = done;
    }

    private static string T(string key, params object[] args) => Loc.Tr(key, args);

    /// <summary>
    /// Game/round status line: kind name plus the round indicator; the total is shown
    /// only when it is known and the game is not Bint.
    /// </summary>
    public static string Status(LiveMatchInfo info)
    {
        // A Fenverel match at round 3 with Rounds 7 gives the Fenverel name, a middle dot and round_of
        // filled with 3 and 7. A Bint match at round 3 uses the plain round key even when Rounds
        // is known, and a round of 0 or less shows the name alone.
        string kind = T(info.IsBint ? "r42net.game_bint" : "r42net.game_fenverel");
        if (info.Round <= 0)
            return kind;
        string rounds = info.Rounds.HasValue && !info.IsBint
            ? T("r42net.round_of", info.Round, info.Rounds.Value)
            : T("r42net.round", info.Round);
        return kind + " · " + rounds;
    }

    protected override void Build()
    {
        // Fixed card origin inside the panel; the shadow uses the same rectangle so it sits behind
        // the card.
        float x = 172f;
        float y = 77f;
        Panel.Add(Kk.Shadow(x, y, W, Hgt, 24f, 10f, 0.6f));
        var card = new KkBox(KkColors.BgSurface2, KkColors.BgDeep, 22f, 90f)
            .Stroke(KkColors.WithAlpha(KkColors.Gold300, 0.55f), 1.2f).Highlight(KkColors.Faint(0.12f));
        Kk.Abs(card, x, y, W, Hgt);
        // Position picking makes taps on the card's empty area hit the card instead of whatever
        // lies behind it.
        card.pickingMode = PickingMode.Position;
        card.name = _conflict ? "live-conflict" : "live-resume";
        Panel.Add(card);

        // Live indicator: a looping 0.9 s opacity ping-pong.
        var dot = Kk.Solid(KkColors.StateSuccess, 6f);
        Kk.Abs(dot, Kk.Dx(460f, 12f, W), 26f, 12f, 12f);
        dot.name = "live-dot";
        card.Add(dot);
        // Tweens the dot's opacity between 0.35 and 1 with endless yoyo cycles, using the dot
        // itself as the tween target.
        PrimeTween.Tween.Custom(dot, 0.35f, 1f, 0.9f, (e, v) => e.style.opacity = v,
            ease: PrimeTween.Ease.InOutSine, cycles: -1, cycleMode: PrimeTween.CycleMode.Yoyo);

        var head = Kk.Text(T(_conflict ? "r42net.conflict.title" : "r42net.resume.title"),
            20f, KkFont.Body, KkColors.TextPrimary);
        Kk.Abs(head, 48f, 16f, 404f, 30f);
        Kk.Fit(head, 12f);
        card.Add(head);

        var status = Kk.Text(Status(_info), 13f, KkFont.Number, KkColors.Gold300);
        Kk.Abs(status, 24f, 50f, 452f, 20f);
        Kk.Fit(status, 9f);
        card.Add(status);

        // Auto selects the auto-play note instead of the seat-waiting note.
        var waiting = Kk.Text(T(_info.Auto ? "r42net.auto_now" : "r42net.seat_waiting"),
            12f, KkFont.Body, KkColors.TextSecondary, wrap: true);
        Kk.Abs(waiting, 24f, 74f, 452f, 36f);
        Kk.Fit(waiting, 8f);
        card.Add(waiting);

        // Return is the primary action; leave is secondary.
        const float gap = 14f;
        const float btnW = 214f;
        float left = 29f;
        var ret = new KkButton(T(_conflict ? "r42net.conflict.return" : "r42net.resume.return"),
            () => Decide(LiveChoice.Return), ButtonStyle.Primary,
            width: btnW, height: 42f, fontSize: 15f);
        ret.name = "live-return";
        var leave = new KkButton(T(_conflict ? "r42net.conflict.leave" : "r42net.resume.leave"),
            () => Decide(LiveChoice.Leave), ButtonStyle.Secondary,
            width: btnW, height: 42f, fontSize: 13f, font: KkFont.Number, cue: Cue.UiTap);
        leave.name = "live-leave";
        Kk.Fit(leave.Label, 9f);
        // Return sits to the right of Leave: Leave starts at 29 and Return at 29 + 214 + 14 = 257,
        // both passed through Kk.Dx with the card width.
        Kk.Abs(ret, Kk.Dx(left + btnW + gap, btnW, W), 122f, btnW, 42f);
        Kk.Abs(leave, Kk.Dx(left, btnW, W), 122f, btnW, 42f);
        card.Add(ret);
        card.Add(leave);

        var note = Kk.Text(T("r42net.leave_note"), 11f, KkFont.Body, KkColors.TextSecondary,
            wrap: true);
        Kk.Abs(note, 24f, 176f, 452f, 44f);
        Kk.Fit(note, 8f);
        card.Add(note);
    }

    /// <summary>
    /// Close runs without animation before the callback, so the sheet is already gone when the
    /// waiting flow opens screens or toasts. _decided is set first so that OnClose, if reached
    /// through this Close, returns without reporting Cancel.
    /// </summary>
    private void Decide(LiveChoice choice)
    {
        if (_decided)
            return;
        _decided = true;
        Close(immediate: true);                    // close first, then answer
        _done?.Invoke(choice);
    }

    /// <summary>
    /// Any close not started by a button reports Cancel, which Prompt's callers treat as a
    /// dismissal.
    /// </summary>
    protected override void OnClose()             // scrim outside / close affordance
    {
        if (_decided)
            return;
        _decided = true;
        _done?.Invoke(LiveChoice.Cancel);
    }
}

/// <summary>
/// Offline-offer card: heading · body · play / wait buttons, framed with the warning hairline.
/// </summary>
public sealed class OfflineOfferSheet : Sheet
{
    private const float W = 460f;                 // §2.8: 460×196
    private const float Hgt = 196f;

    /// <summary>
    /// _play runs only from the play button; the wait button just closes without calling it.
    /// </summary>
    private readonly Action _play;
    private bool _decided;

    public OfflineOfferSheet(Action play) { _play = play; }

    protected override void Build()
    {
        float x = 192f;
        float y = 97f;
        Panel.Add(Kk.Shadow(x, y, W, Hgt, 24f, 10f, 0.6f));
        var card = new KkBox(KkColors.BgSurface2, KkColors.BgDeep, 22f, 90f)
            .Stroke(KkColors.WithAlpha(KkColors.StateWarning, 0.6f), 1.2f).Highlight(KkColors.Faint(0.12f));
        Kk.Abs(card, x, y, W, Hgt);
        card.pickingMode = PickingMode.Position;
        card.name = "offline-offer";
        Panel.Add(card);

        var head = Kk.Text(Loc.Tr("r42net.offer.title"), 19f, KkFont.Body, KkColors.TextPrimary);
        Kk.Abs(head, 24f, 16f, 412f, 28f);
        Kk.Fit(head, 12f);
        card.Add(head);

        var body = Kk.Text(Loc.Tr("r42net.offer.body"), 12.5f, KkFont.Body, KkColors.TextSecondary,
            wrap: true);
        Kk.Abs(body, 28f, 50f, 404f, 56f);
        Kk.Fit(body, 8f);
        card.Add(body);

        const float gap = 14f;
        const float btnW = 190f;                  // §2.8: 190×42, right-ended
        // Right edge of the button row, 33 in from the card's right side. Before Kk.Dx, play spans
        // 237 to 427 and wait spans 33 to 223, each 190 wide with a 14 gap between them.
        const float right = W - 33f;
        var play = new KkButton(Loc.Tr("r42net.offer.play"), Play, ButtonStyle.Primary,
            width: btnW, height: 42f, fontSize: 15f);
        play.name = "offline-play";
        var wait = new KkButton(Loc.Tr("r42net.offer.wait"), () => Close(immediate: true),
            ButtonStyle.Secondary, width: btnW, height: 42f, fontSize: 14f, font: KkFont.Number,
            cue: Cue.UiTap);
        wait.name = "offline-wait";
        Kk.Abs(play, Kk.Dx(right - btnW, btnW, W), 126f, btnW, 42f);
        Kk.Abs(wait, Kk.Dx(right - btnW * 2 - gap, btnW, W), 126f, btnW, 42f);
        card.Add(play);
        card.Add(wait);
    }

    /// <summary>
    /// Guarded like LiveMatchSheet.Decide: the sheet closes without animation before the play
    /// action is invoked.
    /// </summary>
    private void Play()
    {
        if (_decided)
            return;
        _decided = true;
        Close(immediate: true);                    // close first, then act
        _play?.Invoke();
    }
}
}
