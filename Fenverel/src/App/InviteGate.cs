/*
 * Decides whether a command that leaves the current screen may run at once or must first be
 * confirmed because a match is running. Guard checks the screen stack: without a playfield the
 * command runs, with an idle playfield the stack is reset to home first, and during a match the
 * command is parked while a prompt asks. The prompt comes from AskHook if one is set, otherwise
 * from an InviteLeaveSheet opened on a Router. The stay and leave callbacks clear the shared
 * _pending and _asking state, and leave abandons matches before running the parked command.
 */
using Fenverel.Core.UI;
using Fenverel.Core.Loc;
using Fenverel.Rooms;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.App
{
    /// The invite leave gate. Every way out of an active room/tournament/league
    /// match funnels through here, so the player confirms before a running match
    /// is abandoned.
    public static class InviteGate
    {
        /// The screen a confirmed leave lands on.
        public static Func<KkScreen> HomeFactory = () => AppRoutes.Home();

        /// Seam for the Match tab: when installed, a command that would leave an active
        /// match is routed through the owner instead of the built-in sheet.
        public static Action<IScreenStack, bool, Action, Action> AskHook;

        /// <summary>
        /// Puts every static back to its default at subsystem registration, so no state carries
        /// over between play sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { AskHook = null; HomeFactory = () => AppRoutes.Home(); _pending = null; _asking = false; }

        /// Deferred command the player approved through the modal (invite leave).
        static Action _pending;
        /// <summary>
        /// Stays true until stay or leave runs; until then, further Guard calls only replace
        /// _pending and open no second prompt.
        /// </summary>
        static bool _asking;

        /// True for links into rooms, tournaments or leagues.
        public static bool Gated(string link)
        {
            if (string.IsNullOrEmpty(link)) return false;
            string path = RoomsRoutes.Split(link).Item1;
            // The exact path or the path followed by a slash, so "/rooms/42" is gated and
            // "/roomster" is not.
            return path == "/rooms" || path.StartsWith("/rooms/", StringComparison.Ordinal)
                || path == "/tournaments" || path.StartsWith("/tournaments/", StringComparison.Ordinal)
                || path == "/leagues" || path.StartsWith("/leagues/", StringComparison.Ordinal);
        }

        /// A match playfield is on screen at all, even when the table is between deals.
        public static bool TableOpen(IScreenStack stack)
        {
            foreach (var screen in stack.Stack)
            {
                if (screen.UsesWorld) return true;
            }
            return false;
        }

        /// A match is actually running — the only state that prompts.
        public static bool InMatch(IScreenStack stack)
        {
            foreach (var screen in stack.Stack)
            {
                if (screen.UsesWorld && screen.InMatch) return true;
            }
            return false;
        }

        /// Gate an exit through the match leave prompt. Returns true when the action
        /// may proceed immediately (no match running). Otherwise the prompt owns it.
        public static bool Guard(IScreenStack stack, Action proceed)
        {
            // With no stack there is nothing to protect, so the command runs right away.
            if (stack == null) { proceed?.Invoke(); return true; }
            // A match playfield still on screen with no match running: move on, but
            // tear the stale playfield down first.
            if (!TableOpen(stack)) { proceed?.Invoke(); return true; }
            // A playfield with no running match is torn down, sending the stack to home, before
            // the command runs.
            if (!InMatch(stack)) { TearDown(stack); proceed?.Invoke(); return true; }

            // Set before the _asking check, so while a prompt is open a leave runs the most recent
            // command.
            _pending = proceed;
            if (_asking) return false; // one modal at a time
            _asking = true;

            bool online = AnyOnline(stack);
            void stay() { _asking = false; _pending = null; }
            void leave()
            {
                _asking = false;
                var action = _pending;
                _pending = null;
                // Rechecked at decision time, because the match may have ended while the prompt
                // was open.
                if (TableOpen(stack)) TearDown(stack);
                action?.Invoke();
            }

            if (AskHook != null)
            {
                AskHook(stack, online, stay, leave);
            }
            else if (stack is Router r)
            {
                r.Open(new InviteLeaveSheet(online, stay, leave));
            }
            else
            {
                // With no hook and no Router nothing can ask, so this counts as stay: the command
                // is dropped and false is returned.
                stay();
            }
            return false;
        }

        /// Abandon every running match in the stack, then reset the stack to home.
        public static void TearDown(IScreenStack stack)
        {
            // Iterates over a copy, so changes that AbandonMatch makes to the stack do not disturb
            // the loop; each failure is logged and the remaining matches and the reset still run.
            foreach (var screen in new List<KkScreen>(stack.Stack))
            {
                if (!screen.UsesWorld || !screen.InMatch) continue;
                try { screen.AbandonMatch(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            stack.Reset(HomeFactory());
        }

        /// True when any running match screen is online, so the wording can match
        /// who is actually seated.
        static bool AnyOnline(IScreenStack stack)
        {
            foreach (var screen in stack.Stack)
            {
                if (!screen.UsesWorld || !screen.InMatch) continue;
                // Only screens that use the world and are in a match are checked, so an idle
                // online table does not change the wording.
                if (screen is IOnlineScreen online && online.IsOnline) return true;
            }
            return false;
        }
    }

    /// Hard confirmation before an exit that would destroy an ongoing match.
    /// The body wording depends on whether the match is online. No countdown — the player decides.
    public sealed class InviteLeaveSheet : Sheet
    {
        /// <summary>
        /// W by Hgt is the size of the dialog box in design units; Build centres it on Stage.DesignWidth
        /// by Stage.DesignHeight.
        /// </summary>
        const float W = 500f;
        const float Hgt = 214f;

        readonly bool _online;
        readonly Action _stay;
        readonly Action _leave;
        /// <summary>
        /// Guarantees that exactly one of stay or leave runs, whichever way the sheet ends.
        /// </summary>
        bool _decided;

        public InviteLeaveSheet(bool online, Action stay, Action leave)
        {
            _online = online;
            _stay = stay;
            _leave = leave;
        }

        protected override void Build()
        {
            float L = Stage.DesignWidth / 2f - W / 2f; // centered
            float T = Stage.DesignHeight / 2f - Hgt / 2f;
            Panel.Add(Kk.Shadow(L, T, W, Hgt, 24f, 10f, 0.60f, 0f));
            var box = new KkBox(KkColors.BgSurface2, KkColors.BgDeep, 22f, 90f, false)
                .Stroke(KkColors.WithAlpha(KkColors.Gold300, 0.55f), 1.2f)
                .Highlight(KkColors.Faint(0.12f));
            Kk.Abs(box, L, T, W, Hgt);
            box.pickingMode = PickingMode.Position;
            box.name = "invite-leave";
            Panel.Add(box);

            var title = Kk.Text(Loc.Tr("r42net.invite.title"), 20f, KkFont.BodyBold, KkColors.TextPrimary, TextAnchor.MiddleCenter);
            Kk.Abs(title, 40f, 18f, W - 80f, 30f);
            Kk.Fit(title, 12f);
            box.Add(title);

            var body = Kk.Text(Loc.Tr(_online ? "r42net.invite.body_online" : "r42net.invite.body_offline"), 12.5f, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.MiddleCenter, wrap: true);
            Kk.Abs(body, 28f, 58f, W - 56f, 56f);
            Kk.Fit(body, 8f);
            box.Add(body);

            // Example: (500 − 72) / 2 gives 214-wide buttons at y 138; leave starts at 29 and stay
            // at 29 + 214 + 14 = 257, ending 29 short of the right edge.
            float btnW = (W - 72f) / 2f;
            float btnY = Hgt - 76f;
            var stay = new KkButton(Loc.Tr("r42net.invite.stay"), () => Decide(false),
                ButtonStyle.Ghost, btnW, 42f, 14f, 15f, KkFont.BodyBold, Fenverel.Core.Audio.Cue.UiTap);
            stay.name = "invite-stay";
            var leave = new KkButton(Loc.Tr("r42net.invite.leave"), () => Decide(true),
                ButtonStyle.Secondary, btnW, 42f, 14f, 13f, KkFont.BodySemiBold, Fenverel.Core.Audio.Cue.UiBack);
            leave.name = "invite-leave-go";
            Kk.Fit(leave.Label, 9f);
            Kk.Abs(stay, Kk.Dx(29f + btnW + 14f, btnW, W), btnY, btnW, 42f);
            Kk.Abs(leave, Kk.Dx(29f, btnW, W), btnY, btnW, 42f);
            box.Add(stay);
            box.Add(leave);
        }

        void Decide(bool leave)
        {
            if (_decided) return;
            // Set before Close, so if Close leads to OnClose, that path does not also call stay.
            _decided = true;
            Close(false);
            if (leave) _leave?.Invoke(); else _stay?.Invoke();
        }

        protected override void OnClose()
        {
            // Any close not made through the buttons counts as choosing to stay.
            if (_decided) return;
            _decided = true;
            _stay?.Invoke();
        }
    }
}
