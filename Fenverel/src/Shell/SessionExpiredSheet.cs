/*
 * Presents a single sign-in prompt when the authenticated session is lost, and controls when that
 * prompt may appear. SessionExpiry receives the Router once through Init. It then asks for the
 * sheet when tokens are cleared, when the lobby is shown, and when call sites use ShowIfNeeded.
 * Each path checks Session.NeedsSignIn and goes through Show, which opens nothing if a sheet is
 * already tracked or the Router has a pinned one. Signing in forgets the session and resets to the
 * login route; dismissing leaves things as they are.
 */
using Fenverel.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using Fenverel.Core.UI;
using Fenverel.Shell.Data;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Shell
{
    /// <summary>
    /// One transient sheet when an authed call 401s. Never stacks — every gutted screen would otherwise open
    /// its own. Fires once per expiry (<c>Session.Forget</c> clears the remote flag). "Later" keeps the
    /// local-only session; signing in drops to the entry screen.
    /// </summary>
    public sealed class SessionExpiredSheet : Sheet
    {
        private VisualElement _badge;
        private KkButton _signIn;

        protected override void Build()
        {
            // Card origin. The card is 380 by 214, and the badge, text and buttons are positioned
            // inside it.
            const float cx = 232, cy = 88;
            Panel.Add(Kk.Shadow(cx, cy, 380, 214, 24, 10, 0.6f));
            var card = new KkBox(KkColors.BgSurface2, KkColors.BgDeep, 22, 90).Stroke(KkColors.GlassStroke).Highlight(KkColors.Faint(0.12f));
            card.Abs(cx, cy, 380, 214);
            // Makes the card itself receive pointer hits, so taps on it land on the card rather
            // than passing to what lies behind.
            card.pickingMode = PickingMode.Position;
            Panel.Add(card);

            _badge = KkUi.Disc(54, coral: true, KkUi.Icon("icon_sparkle", 28));
            // Centres the 54-wide badge on the 380-wide card: (380 - 54) / 2 = 163.
            _badge.Abs(163, 18, 54, 54);
            card.Add(_badge);

            var title = Kk.Text(Loc.Tr("session.expired.title"), 20, KkFont.RajdhaniBold, color: KkColors.TextPrimary);
            title.Abs(20, 78, 340, 30);
            Kk.Fit(title, 12);
            card.Add(title);

            var body = Kk.Text(Loc.Tr("session.expired.body"), 12, KkFont.Rajdhani, color: KkColors.TextSecondary, wrap: true);
            body.Abs(24, 108, 332, 40);
            Kk.Fit(body, 9);
            card.Add(body);

            const float bw = 150, bh = 40, gap = 12, top = 158;
            const float startX = 34;
            // The sheet is closed first, then SessionExpiry.SignIn resets the Router to the login
            // route.
            _signIn = new KkButton(Loc.Tr("session.expired.sign_in"), () => { Close(immediate: true); SessionExpiry.SignIn(); },
                ButtonStyle.Success, bw, bh, 14, 14, KkFont.RajdhaniSemiBold, Cue.Confirm);
            var later = new KkButton(Loc.Tr("session.expired.later"), () => Close(),
                ButtonStyle.Secondary, bw, bh, 14, 14, KkFont.RajdhaniMedium, Cue.UiBack);
            // Buttons sit side by side, starting at x 34. Sign-in is at 34 + 150 + 12 = 196 and
            // later is at 34, each passed through Kk.Dx with the 380 card width.
            _signIn.Abs(Kk.Dx(startX + bw + gap, bw, 380), top, bw, bh);
            later.Abs(Kk.Dx(startX, bw, 380), top, bw, bh);
            card.Add(_signIn);
            card.Add(later);
        }

        protected override void OnEnter()
        {
            base.OnEnter();
            KkMotion.Pop(_badge, 0.12f, 0.4f, 0.5f);
            _signIn.Shimmer(2.6f, 0.6f);
        }
    }

    /// <summary>Owns when the expiry sheet may appear: on the 401 clear and whenever the lobby lands.</summary>
    public static class SessionExpiry
    {
        private static Fenverel.Core.UI.Router _router;
        /// <summary>
        /// The sheet currently up, or null. Show checks it so that only one exists at a time, and
        /// the sheet's Closed handler clears it.
        /// </summary>
        private static SessionExpiredSheet _open;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { _router = null; _open = null; }

        public static void Init(Fenverel.Core.UI.Router router)
        {
            _router = router;
            // Each Init call adds another handler. Show's guard still keeps the sheet count at
            // one.
            Tokens.Cleared += () => { if (Session.NeedsSignIn) Show(); };
        }

        public static void LobbyShown() { if (Session.NeedsSignIn) Show(); }

        /// <summary>Plugin call sites: returns true when the sheet is up so the screen can swallow its gutted action.</summary>
        public static bool ShowIfNeeded()
        {
            if (!Session.NeedsSignIn) return false;
            Show();
            return true;
        }

        private static void Show()
        {
            if (_router == null || _open != null || _router.Pinned != null) return; // never stack
            var sheet = new SessionExpiredSheet();
            // The identity check stops a Closed event from an older sheet from clearing the record
            // of a newer one.
            sheet.Closed += () => { if (_open == sheet) _open = null; };
            _open = sheet;
            _router.Open(sheet);
        }

        internal static void SignIn()
        {
            Session.Forget();
            // Null-conditional: before Init there is no Router, so only the session is forgotten.
            _router?.Reset(AppRoutes.Login());
        }
    }
}
