/*
 * Builds a warning banner on the game stage and polls the connection four times a second, passing
 * the raw up/down signal and a real-time clock to a ConnectionWatch that returns the Look to
 * display. Step redraws only when that Look changes, and raises Restored whenever the watch
 * reports a restore. Show sets the text, border and dot colours and restarts the dot pulse, always
 * stopping the previous pulse tweens first. The static DevForce overrides the watch for every
 * instance, and DevShow or Dispose pause polling.
 */
using System;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using Fenverel.Core.UI;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Online
{
    /// <summary>Thin top banner for the protocol session, placed on the game stage,
    /// never full-screen.</summary>
    public sealed class ConnectionPill : IDisposable
    {
        private const float Left = 44f;
        private const float Top = 58f;
        private const float Width = 236f;
        private const float Height = 24f;

        public readonly VisualElement Root;
        private readonly VisualElement _pill;
        private readonly Label _label;
        private readonly VisualElement[] _dots = new VisualElement[3];
        private readonly ConnectionWatch _watch = new ConnectionWatch();
        private readonly Func<bool> _up;
        private readonly IVisualElementScheduledItem _tick;
        private ConnectionWatch.Look _shown;
        private Tween[] _loops;

        public static ConnectionWatch.Look? DevForce;

        public event Action Restored;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Cleared at subsystem registration so a forced look does not carry over into the next
            // play session when domain reload is off.
            DevForce = null;
        }

        public ConnectionPill(Func<bool> up = null)
        {
            // The default check counts simulated offline as down, so the banner can be exercised
            // without dropping the socket.
            _up = up ?? (() => GameSocket.IsConnected && !Connectivity.IsSimulatedOffline);
            Root = Kk.Fill(Kk.Box("connection-pill"));
            Root.pickingMode = PickingMode.Ignore;

            _pill = Kk.Solid(KkColors.WithAlpha(KkColors.BgDeep, 0.90f), 12f,
                KkColors.WithAlpha(KkColors.StateWarning, 0.8f), 1.2f);
            _pill.name = "reconnecting";
            Kk.Abs(_pill, Kk.Dx(Left, Width, 844f), Top, Width, Height);
            _pill.style.justifyContent = Justify.Center;
            // Reversing the row in right-to-left languages keeps the dots on the reading-start
            // side of the text.
            _pill.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            _pill.style.alignItems = Align.Center;
            _pill.style.paddingLeft = 12f;
            _pill.style.paddingRight = 12f;
            _pill.pickingMode = PickingMode.Ignore;

            var dots = KkUi.Row(0f);
            dots.style.flexDirection = FlexDirection.Row;
            for (var i = 0; i < _dots.Length; i++)
            {
                var dot = Kk.Solid(KkColors.StateWarning, 3f);
                dot.style.width = 6f;
                dot.style.height = 6f;
                dot.style.marginLeft = 2f;
                dot.style.marginRight = 2f;
                _dots[i] = dot;
                dots.Add(dot);
            }
            _pill.Add(dots);

            var gap = new VisualElement { pickingMode = PickingMode.Ignore };
            gap.style.width = 8f;
            _pill.Add(gap);

            _label = Kk.Text("", 12f, KkFont.BodyMedium, KkColors.TextPrimary);
            _label.style.position = Position.Relative;
            _label.style.whiteSpace = WhiteSpace.NoWrap;
            _label.style.width = 174f;
            _label.style.height = Height;
            Kk.Fit(_label, 7f);
            _pill.Add(_label);
            Kk.Show(_pill, false);
            Root.Add(_pill);

            // Polling every 250 ms means the banner lags a state change by at most about a quarter
            // second.
            _tick = Root.schedule.Execute(Step).Every(250);
        }

        private void Step()
        {
            // When DevForce is set, the watch is not stepped at all, so its timing and RestoredNow
            // stay frozen at the last real step.
            var look = DevForce ?? _watch.Step(_up(), Time.realtimeSinceStartupAsDouble);
            if (_watch.RestoredNow)
            {
                // a throwing listener must not stop the banner from updating
                try { Restored?.Invoke(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            // Skipping unchanged looks keeps the pulse tweens and fade-in from restarting on every
            // tick.
            if (look == _shown) return;
            _shown = look;
            Show(look);
        }

        private void Show(ConnectionWatch.Look look)
        {
            // Loops stop before any early return, so Hidden or Back never leaves dots pulsing.
            StopLoops();
            if (look == ConnectionWatch.Look.Hidden) { Kk.Show(_pill, false); return; }
            var back = look == ConnectionWatch.Look.Back;
            // The offline wording is chosen only when the look changes, so a change in
            // Connectivity.IsOffline alone does not update text already shown.
            _label.text = Loc.Tr(back ? "net.back_online"
                : Connectivity.IsOffline ? "r42net.reconnecting_offline" : "r42net.reconnecting");
            var ink = back ? KkColors.StateSuccess : KkColors.StateWarning;
            _pill.style.borderTopColor = _pill.style.borderRightColor
                = _pill.style.borderBottomColor = _pill.style.borderLeftColor = ink;
            foreach (var dot in _dots)
            {
                dot.style.backgroundColor = ink;
                dot.style.opacity = 1f;
                Kk.Show(dot, !back);
            }
            Kk.Show(_pill, true);
            // Every change of look fades the pill in over 0.14 s.
            KkMotion.Opacity(_pill, 0f, 1f, 0.14f, 0f);
            if (back) return;
            _loops = new Tween[_dots.Length];
            for (var i = 0; i < _dots.Length; i++)
            {
                // Each dot swings its opacity between 0.25 and 1 over 0.42 s, forever; start
                // delays of 0, 0.14 and 0.28 s make the pulse ripple across the three dots.
                _loops[i] = Tween.Custom(_dots[i], 0.25f, 1f, 0.42f,
                    (e, v) => e.style.opacity = v, Ease.InOutSine,
                    cycles: -1, cycleMode: CycleMode.Yoyo, startDelay: 0.14f * i);
            }
        }

        private void StopLoops()
        {
            if (_loops == null) return;
            foreach (var tween in _loops) tween.Stop();
            _loops = null;
        }

        /// <summary>Editor-preview hook: force a look without touching the watch.</summary>
        public void DevShow(bool back = false)
        {
            // Pausing stops the next tick from replacing the preview; nothing in this class
            // resumes polling afterwards.
            _tick.Pause();
            _shown = back ? ConnectionWatch.Look.Back : ConnectionWatch.Look.Reconnecting;
            Show(_shown);
        }

        public void Dispose()
        {
            // Polling is paused before the banner is detached, so Step does not run again
            // afterwards.
            _tick.Pause();
            StopLoops();
            Root.RemoveFromHierarchy();
        }
    }
}
