/*
 * Draws the top-bar music button and shows a corner dot only while RoomMusic reports playback.
 * Paint runs once at construction and again on each RoomMusic.Changed while the button is attached
 * to a panel; it subscribes on attach and unsubscribes on detach.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.MusicRoom
{
    /// <summary>
    /// The 36 pt music button in the room's top bar: a note on a glassy plate, with a
    /// small dot at the corner while a tune is playing.
    /// </summary>
    public sealed class MusicButton : VisualElement
    {
        readonly VisualElement _dot;
        /// <summary>
        /// Null until the first Paint, so the initial state is applied without animation; after
        /// that it lets Paint ignore notifications that do not change playback.
        /// </summary>
        bool? _shown;

        public MusicButton(Action onTap)
        {
            name = "music-button";
            style.width = 36;
            style.height = 36;
            style.flexShrink = 0;

            var plate = Kk.Solid(KkColors.GlassFill, 12, KkColors.GlassStroke);
            Kk.Abs(plate, 0, 0, 36, 36);
            plate.style.alignItems = Align.Center;
            plate.style.justifyContent = Justify.Center;
            plate.Add(Kk.Text("♪", 18, KkFont.Body, KkColors.Gold300, TextAnchor.MiddleCenter));
            Add(plate);

            _dot = Kk.Solid(KkColors.StateSuccess, 5, KkColors.BgDeep, 1.5f);
            Kk.Abs(_dot, 28, -2, 10, 10);
            // The dot ignores pointer hits, so taps near the corner still reach the button.
            _dot.pickingMode = PickingMode.Ignore;
            Add(_dot);

            Paint();
            Kk.Tap(this, onTap, Cue.UiTap);

            RegisterCallback<AttachToPanelEvent>(_ => RoomMusic.Changed += Paint);
            RegisterCallback<DetachFromPanelEvent>(_ => RoomMusic.Changed -= Paint);
        }

        void Paint()
        {
            bool live = RoomMusic.Playing;
            if (_shown == live) return;
            bool first = !_shown.HasValue;
            _shown = live;
            Kk.Show(_dot, live);
            // The dot pops only when it turns on after the first paint; turning off simply hides
            // it.
            if (live && !first) KkMotion.Pop(_dot, 0, 0.4f, 0.14f);
        }
    }
}
