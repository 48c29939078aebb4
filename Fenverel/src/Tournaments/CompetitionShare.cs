/*
 * Static hooks let the app decide how an invite link is shared and how a table or League round
 * starts; where no hook answers, the code copies to the clipboard or plays a soft cue instead.
 * CompetitionPlay keeps a per-match table context that Enter stores and ContextFor reads back, and
 * EnterLeague hands a round to the League hook or drops to Enter. InviteFriendsSheet loads the
 * friend list from the gateway when built, draws a row per friend, and sends each invite through
 * the delegate it was given. It remembers whom it invited so rows show the sent state, and it
 * checks a closed flag after each await so late results never touch a closed sheet.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell.Data;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Tournaments
{
    /// <summary>Share a tournament invite link. With a handler set, the handler shares it;
    /// otherwise the link is copied to the clipboard and a toast says so.</summary>
    public static class CompetitionShare
    {
        /// <summary>Set by the app at startup.</summary>
        public static Action<string> Handler;

        /// <summary>
        /// The text goes to exactly one place: the handler when one is set, otherwise the system
        /// clipboard.
        /// </summary>
        public static void Share(VisualElement frameRoot, string text)
        {
            if (Handler != null) {
                Handler(text);
                return;
            }
            GUIUtility.systemCopyBuffer = text;
            // The clipboard copy above happens even with no root; only the toast needs a root to
            // attach to.
            if (frameRoot != null) KkToast.Show(frameRoot, Loc.Tr("tournaments.copied"), 330);
        }
    }

    /// <summary>How a lobby entry starts the table game already at it. The Shell names only
    /// the two ids - the competition and the room at its table - and the app answers.
    /// <c>Handler</c> is null where no app is wired.</summary>
    public static class CompetitionPlay
    {
        /// <summary>matchId + roomId → app starts the table game. False = no App wired or it
        /// refused. Set once by the app.</summary>
        public static Func<string, string, bool> Handler;

        /// <summary>Starts a League round. The app wires it next to <see cref="Handler"/>;
        /// when null, <see cref="EnterLeague"/> falls back to the plain table door.</summary>
        public static Func<LeagueMatchCall, bool> LeagueHandler;

        // What a table knows about the pairing it is a part of, by match id.
        private static readonly System.Collections.Generic.Dictionary<string, CompetitionTableInfo> Contexts =
            new System.Collections.Generic.Dictionary<string, CompetitionTableInfo>();

        /// <summary>The context seated at a match. Null for a table the app has no context
        /// for.</summary>
        public static CompetitionTableInfo ContextFor(string matchId)
        {
            // A null id short-circuits before TryGetValue, which would throw on a null key, so
            // null ids simply yield no context.
            return matchId != null && Contexts.TryGetValue(matchId, out var c) ? c : null;
        }

        /// <summary>
        /// The context is stored before the handler runs, so it stays recorded even when the
        /// handler refuses. A later call with a null context leaves the earlier one in place, and a
        /// non-null one replaces it.
        /// </summary>
        public static void Enter(string matchId, string roomId, CompetitionTableInfo context = null)
        {
            if (matchId != null && context != null) Contexts[matchId] = context;
            // No App answered, or it refused: play the soft cue.
            if (Handler == null || matchId == null || roomId == null || !Handler(matchId, roomId)) {
                Feedback.Play(Cue.UiTap);
            }
        }

        /// <summary>A League round opens at its table through the League handler; if that
        /// handler refuses, the soft cue plays.</summary>
        public static void EnterLeague(LeagueMatchCall call)
        {
            // An incomplete call returns silently with no cue, unlike Enter, which plays the soft
            // cue when an id is missing.
            if (call?.MatchId == null || call.RoomId == null) return;
            if (LeagueHandler != null) {
                if (!LeagueHandler(call)) Feedback.Play(Cue.UiTap);
                // A wired League handler is final: on refusal only the cue plays and the plain
                // table door is not tried.
                return;
            }
            // No League host wired: fall back to the plain table door.
            Enter(call.MatchId, call.RoomId);
        }
    }

    /// <summary>What entering a League round means once the Shell hands it to the host: the
    /// League, which round, and where the next visit should land.</summary>
    public sealed class LeagueMatchCall
    {
        public string LeagueId, MatchId, RoomId;
        public int Match;
        /// <summary>Of the League.</summary>
        public int Matches, Rounds;
        public CompGame Game;
        /// <summary>After a completed round: replace the wizard screen and point at the League.</summary>
        public bool Replace;
        /// <summary>Called when the host could not start the round.</summary>
        public Action Failed;

        /// <summary>
        /// Builds the standing route from this call's League id, match number and the League's
        /// match and round counts.
        /// </summary>
        public KkScreen StandingAfter() => LeaguesRoutes.Standing(LeagueId, Match, Matches, Rounds);
    }

    /// <summary>A sheet listing the player's friends, each with a button that invites them.</summary>
    public sealed class InviteFriendsSheet : Sheet
    {
        /// <summary>
        /// Server keys that mean the friend is already covered; Invite treats them as success, so
        /// the row turns to the sent state.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> AlreadyDone = new System.Collections.Generic.HashSet<string>
            { "INVITE_ALREADY_SENT", "TOURNAMENT_FRIEND_JOINED" };

        private readonly ICompetitionsGateway _gateway;
        private readonly string _titleKey;
        /// <summary>
        /// Takes a user id; the Ok flag and Key of its result decide whether the row shows success,
        /// the title-gate message or a generic failure.
        /// </summary>
        private readonly Func<string, Awaitable<Res<bool>>> _send;
        /// <summary>
        /// Receives the sheet and whether loading failed; returning null means the default empty
        /// text is shown.
        /// </summary>
        private readonly Func<InviteFriendsSheet, bool, VisualElement> _whenEmpty;

        /// <summary>
        /// User ids invited, or reported as already invited or joined, during this sheet's life;
        /// Row reads it so rebuilt rows start in the sent state.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _invited =
            new System.Collections.Generic.HashSet<string>();
        private Label _status;
        private KkScroll _list;
        private VisualElement _card;
        /// <summary>
        /// Set on close and checked after every await so that a result arriving late changes
        /// nothing.
        /// </summary>
        private bool _closed;

        public VisualElement Card => _card;

        public InviteFriendsSheet(ICompetitionsGateway gateway, string titleKey,
                                  Func<string, Awaitable<Res<bool>>> send,
                                  Func<InviteFriendsSheet, bool, VisualElement> whenEmpty = null)
        { _gateway = gateway; _titleKey = titleKey; _send = send; _whenEmpty = whenEmpty; }

        protected override void Build()
        {
            // Card placement inside the panel; children use card-local coordinates, with an 18px
            // margin on each side of the 420px card leaving 384px of width.
            const float x = 212, y = 35, w = 420, h = 320;
            Panel.Add(Kk.Shadow(x, y, w, h, radius: 24));
            _card = new KkBox(KkColors.BgSurface2, KkColors.BgDeep, 24)
                .Stroke(KkColors.GlassStroke).Highlight(KkColors.Faint(0.12f));
            Kk.Abs(_card, x, y, w, h);
            // Makes the card itself a pick target for pointer events.
            _card.pickingMode = PickingMode.Position;
            Panel.Add(_card);

            var title = Kk.Text(Loc.Tr(_titleKey), 22, KkFont.Title, KkColors.TextPrimary);
            Kk.Abs(title, 18, 14, 384, 30);
            Kk.Fit(title, 12);
            _card.Add(title);

            _status = Kk.Text("", 11, KkFont.BodyBold, KkColors.Gold300);
            Kk.Abs(_status, 18, 46, 384, 16);
            Kk.Fit(_status, 7);
            _card.Add(_status);

            _list = new KkScroll();
            Kk.Abs(_list, 18, 70, 384, 236);
            _card.Add(_list);
            // Load is async void and is not awaited, so Build returns while the dots placeholder
            // is showing.
            Load();
        }

        protected override void OnClose() => _closed = true;

        private async void Load()
        {
            _list.Clear();
            _list.Add(Dots());
            Res<System.Collections.Generic.List<InviteFriend>> r;
            try {
                // With no gateway the sheet fails as OFFLINE without a call, taking the same path
                // as a failed fetch.
                r = _gateway != null ? await _gateway.Friends()
                    : new Res<System.Collections.Generic.List<InviteFriend>>("OFFLINE");
            } catch (Exception e) {
                UnityEngine.Debug.LogWarning($"[InviteFriends] {e.Message}");
                // Any thrown error becomes a FAILED result, so the UI path below is the same as
                // for a server failure.
                r = new Res<System.Collections.Generic.List<InviteFriend>>("FAILED");
            }
            if (_closed) return;
            _list.Clear();
            // A failure sets the status and then falls into the empty branch with friends null, so
            // the empty callback receives true.
            if (!r.Ok) Status(Loc.Tr("progress.friends.failed"), true);
            var friends = r.Ok ? r.Value : null;
            if (friends == null || friends.Count == 0) {
                // The host may supply its own answer to an empty list; the default text
                // stands in when it supplies none.
                var empty = _whenEmpty?.Invoke(this, !r.Ok);
                if (empty == null) {
                    var text = Kk.Text(Loc.Tr("progress.friends.invite_empty"),
                        12, KkFont.BodyBold, KkColors.TextSecondary, align: TextAnchor.MiddleCenter, wrap: true);
                    text.style.height = 200;
                    empty = text;
                }
                _list.Add(empty);
                KkMotion.Rise(empty, 0.02f);
                return;
            }
            int i = 0;
            foreach (var f in friends) {
                var row = Row(f);
                _list.Add(row);
                // Rows rise one after another: row i starts at 0.03 + 0.04·i, so the third row (i
                // = 2) starts at 0.11.
                KkMotion.Rise(row, 0.03f + 0.04f * i++);
            }
        }

        private static VisualElement Dots()
        {
            var d = Kk.Text("…", 20, KkFont.BodyBold, KkColors.TextSecondary, align: TextAnchor.MiddleCenter);
            d.style.height = 200;
            return d;
        }

        private void Status(string text, bool error)
        {
            _status.text = text;
            _status.style.color = error ? KkColors.StateDanger : KkColors.Gold300;
            KkMotion.Pop(_status, 0, 0.85f, 0.30f);
        }

        private VisualElement Row(InviteFriend f)
        {
            var row = Kk.Solid(KkColors.GlassDark, 12, KkColors.GlassStroke);
            row.style.height = 44;
            row.style.marginBottom = 5;
            row.style.flexShrink = 0;
            // In right-to-left languages the row's children run in reverse order.
            row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.paddingLeft = 10;
            row.style.paddingRight = 10;

            row.Add(AvatarImages.Face(f.AvatarId, 30));
            row.Add(KkUi.Gap(8));
            var name = Kk.Text(f.Name, 13, KkFont.BodyBold, KkColors.TextPrimary, align: TextAnchor.MiddleRight);
            name.style.flexGrow = 1;
            name.style.height = 24;
            Kk.Fit(name, 8);
            row.Add(name);
            // Online friends get a green dot.
            if (f.Presence == 0) {
                var dot = Kk.Solid(KkColors.StateSuccess, 4);
                dot.style.width = 8;
                dot.style.height = 8;
                dot.style.marginLeft = 6;
                dot.style.marginRight = 6;
                row.Add(dot);
            }

            // btn is declared first so the click lambda captures the variable and sees the
            // assigned button when it runs.
            KkButton btn = null;
            btn = new KkButton(Loc.Tr(_invited.Contains(f.UserId) ? "progress.friends.sent" : "progress.friends.invite"),
                () => Invite(f, btn), width: 76, height: 28, radius: 14, fontSize: 12);
            if (_invited.Contains(f.UserId)) btn.SetStyle(ButtonStyle.Ghost);
            row.Add(btn);
            return row;
        }

        private async void Invite(InviteFriend f, KkButton button)
        {
            // Blocks double sends: a friend already invited, or a button disabled while its send
            // is in flight, does nothing.
            if (_invited.Contains(f.UserId) || !button.Enabled) return;
            button.Enabled = false;
            Res<bool> r;
            try { r = await _send(f.UserId); }
            catch (Exception e) { UnityEngine.Debug.LogWarning($"[InviteFriends] {e.Message}"); r = new Res<bool>("FAILED"); }
            // After close the button is left disabled; nothing in the closed sheet is updated.
            if (_closed) return;
            button.Enabled = true;
            // A friend below the League's minimum title cannot join: say so, nothing is sent.
            if (!r.Ok && r.Key == "TOURNAMENT_FRIEND_TITLE_TOO_LOW") {
                Status(Loc.Tr("title_gate.friend_low"), true);
                KkMotion.Shake(button);
                Feedback.Play(Cue.UiTap);
                return;
            }
            // Any other failure shows the generic error and leaves the friend uninvited, so the
            // button can be pressed again.
            if (!r.Ok && !AlreadyDone.Contains(r.Key)) {
                Status(Loc.Tr("progress.friends.failed"), true);
                Feedback.Play(Cue.UiTap);
                return;
            }
            // Reached on success or on an AlreadyDone key; the friend is recorded and the button
            // turns ghost with the sent text.
            _invited.Add(f.UserId);
            button.SetStyle(ButtonStyle.Ghost);
            button.SetText(Loc.Tr("progress.friends.sent"), crossfade: false);
            KkMotion.Bounce(button);
            Status(Loc.Tr("progress.friends.invited", f.Name), false);
            Feedback.Play(Cue.CardSelect);
        }
    }
}
