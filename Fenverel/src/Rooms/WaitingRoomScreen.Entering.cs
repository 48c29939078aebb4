/*
 * Runs the screen over time. OnEnter plays the staggered entrance, opens a quick room's match at
 * once when it already has one, and resyncs online. Tick then drives the copy check, the quick
 * clock, the host's auto-start and the periodic room read. Each of these sits behind the flags
 * that hold the room during a rematch or a lost seat.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.App;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Online;

namespace Fenverel.Rooms
{
    // ───────────────────────────────────────────────────────────────────────
    // The waiting room's entrance and its clock: the intro animation, the
    // start button's shimmer, and the per-frame tick with the quick
    // countdown and the periodic room read.
    // ───────────────────────────────────────────────────────────────────────
    public sealed partial class WaitingRoomScreen
    {
        // ── Entering: the seats pop in, the panel rises ─────────────────────
        public override void OnEnter()
        {
            EnterHeader(0);
            _wallet.Intro(0.3f);
            KkMotion.Rise(_photo, 0.05f, 18f, 0.55f);
            int i = 0;
            foreach (var child in _seatLayer.Children())
                KkMotion.Pop(child, 0.22f + 0.06f * i++, 0.55f, 0.5f);
            KkMotion.Enter(_options, 0.3f, 10f);
            KkMotion.Rise(_panel, 0.1f, 22f, 0.55f);
            int j = 0;
            foreach (var child in _panel.Children())
                if (child != _ready) KkMotion.Enter(child, 0.2f + 0.045f * j++, 8f);
            KkMotion.PopButton(_ready, 0.5f);
            if (_playNow != null) KkMotion.PopButton(_playNow, 0.45f);   // the quick room's own button below the table
            // A quick room that already has its game opens it at once.
            if (Quick && _room.MatchId != null && !_started)
            {
                _started = true;
                OpenTable(_room.MatchId);
            }
            if (_online) Resync();
        }

        protected override void StartAmbient()
        {
            if (!CanStart) return;    // a guest's button is not theirs to press
            Loop(_ready.Shimmer(2.2f, 1f));
        }

        // While waiting: the copy check fades back, the quick clock runs, the
        // auto-start counts down, and the room is read every five seconds.
        public override void Tick(float dt)
        {
            if (_copiedLeft > 0)
            {
                _copiedLeft -= dt;
                if (_copiedLeft <= 0)
                {
                    if (_checkIcon != null)
                    {
                        Fenverel.Core.UI.Kk.Show(_checkIcon, false);
                        Fenverel.Core.UI.Kk.Show(_copyIcon, true);
                        KkMotion.Pop(_copyIcon, 0f, 0.6f, 0.14f);
                    }
                    PaintHint();
                }
            }
            // Nothing runs while a rematch is asked, or the seat asked back or lost.
            var held = _againAsking || _regaining || _seatLost;
            // The quick clock runs offline too; everything after this needs the server.
            if (Quick && !_atTable && !_left && !held) TickQuick();
            if (!_online || _left || held) return;
            if (_autoStartLeft >= 0)
            {
                // The hint is repainted only when the whole seconds shown change, for example from
                // 30 to 29.
                int lastShown = Mathf.CeilToInt(_autoStartLeft);
                _autoStartLeft -= dt;
                if (_autoStartLeft <= 0)
                {
                    // At zero the countdown is cleared before the start, so it cannot fire again.
                    CancelAutoStart();
                    StartOnline();
                }
                else if (Mathf.CeilToInt(_autoStartLeft) != lastShown)
                    PaintHint();
            }
            // No polling while a table covers the screen.
            if (_atTable) return;
            _pollIn -= dt;
            if (_pollIn > 0) return;
            _pollIn = RoomsConfig.RosterRefresh;
            // Overdue means a quick room past its start time, with no match and no late-join wait.
            var overdue = Quick && !_lateWaiting && QuickLeft is float o && o < 0 && !_started;
            // Every overdue poll counts as an ask. The 13th, one past QuickOverdueMax, shows the
            // stuck toast once, and later ones only read.
            if (overdue && !QuickAskAllowed(++_quickOverdueAsks))
            {
                // Past the allowed asks: say once that the quick room is stuck,
                // and keep reading plainly.
                if (_quickOverdueAsks == QuickOverdueMax + 1) QuickStuck();
                Reload();
                return;
            }
            // A down link, a late join or an overdue room also renews the socket watch; otherwise
            // the room is simply read.
            if (!GameSocket.IsConnected || _lateWaiting || overdue) Resync();
            else Reload();                  // the lobby stays fresh
        }

        // How many times an overdue quick room may resync before it is told stuck.
        public static bool QuickAskAllowed(int asks) => asks <= QuickOverdueMax;

        private void QuickStuck()
        {
            Feedback.Play(Cue.Blocked);
            KkToast.Show(Root, T("rooms.quick_stuck"), 330, T("rooms.quick_stuck_retry"),
                () => { if (Alive && !_left) { _quickOverdueAsks = 0; Resync(); } });
        }

        // Runs the quick room's clock; a few seconds past zero without a
        // game, the room is read once more.
        private void TickQuick()
        {
            var left = QuickLeft;
            if (left == null || _quickClock == null) return;
            float read = Mathf.Max(0, left.Value);      // what the clock shows
            float held = -left.Value;                   // past zero
            int shown = Mathf.CeilToInt(read);
            if (shown != _quickShown)
            {
                _quickShown = shown;
                // 75 seconds shows as 1:15.
                _quickClock.text = (shown / 60) + ":" + (shown % 60).ToString("00");
                // The clock bounces on each second from 10 down to 1.
                if (shown <= 10 && shown > 0) KkMotion.Bounce(_quickClock, 0.04f);
                PaintHint();               // the hint moves with it
            }
            if (_started || _starting || _opening) return;
            if (!_online) return;
            // Three seconds past zero with no start, one resync is asked for; PlayAgain clears
            // _quickReread for the next game.
            if (held > RoomsConfig.QuickLateRead && !_quickReread)
            {
                _quickReread = true;
                Resync();
            }
        }
    }
}
