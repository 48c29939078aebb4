/*
 * Floats a short notice over a frame. Each call builds a pill inside its own full-width layer,
 * adds the layer to the given root, plays the notice cue and runs an entrance. It also schedules
 * an exit tween that removes the layer when it finishes. Every public entry goes through the
 * private overload, which takes the rest time, and the action overload then turns the returned
 * pill into a button. A pending connectivity refusal replaces the caller's text, so the toast
 * reports the refusal instead.
 */
namespace Fenverel.Core.UI
{
    using System;
    using Fenverel.Core.Audio;
    using Fenverel.Core.Loc;
    using Fenverel.Core.Net;
    using PrimeTween;
    using UnityEngine;
    using UnityEngine.UIElements;

    /// <summary>Pill notification that floats over the frame, rises a little, and fades out.</summary>
    public static class KkToast
    {
        /// <summary>Seconds to rest for the action-equipped toast.</summary>
        const float ActionRest = 4.5f;

        /// <summary>
        /// Shows a toast with a tappable action at the trailing edge of its message.
        /// Tapping the pill runs <paramref name="onAction"/> and dismisses early; the toast
        /// still fades on its own if it's never tapped, just with a longer rest.
        /// </summary>
        public static void Show(VisualElement frameRoot, string text, float y,
                                string action, Action onAction)
        {
            // With an action the rest is 4.5 seconds instead of 2.4. The exit starts after the
            // rest and lasts 0.24 seconds, so an untapped action toast is gone about 4.74 seconds
            // after it appears.
            var pill = Show(frameRoot, text, y, string.IsNullOrEmpty(action) ? 2.4f : ActionRest);
            // Without an action label or a callback, the plain toast already shown is left as it
            // is.
            if (pill == null || string.IsNullOrEmpty(action) || onAction == null)
                return;

            // The action sits at the trailing edge of the message, and the whole pill
            // becomes the button.
            var btn = Kk.Text(action, 12, KkFont.BodyHeavy, KkColors.Coral, TextAnchor.MiddleCenter, false);
            btn.style.marginLeft  = 10;
            btn.style.marginRight = 10;
            pill.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            pill.style.alignItems    = Align.Center;
            pill.Add(btn);
            // The pill has to take pointer hits itself for the tap to land anywhere on it.
            pill.pickingMode = PickingMode.Position;
            // pill.parent is the toast's own layer, so an early dismissal removes the whole layer,
            // not just the pill.
            pill.Tap(() => { onAction(); pill.parent?.RemoveFromHierarchy(); }, Cue.UiTap);
        }

        public static void Show(VisualElement frameRoot, string text, float y = 330)
        {
            Show(frameRoot, text, y, 2.4f);
        }

        /// <summary>
        /// Returns the pill so the caller can add to it. rest is the number of seconds from this
        /// call to the start of the exit.
        /// </summary>
        static VisualElement Show(VisualElement frameRoot, string text, float y, float rest)
        {
            // A refused request takes precedence over what was passed: the reason it
            // could not run is the only fact the player needs, not the screen's own
            // guess about what it meant.
            if (Connectivity.TakeRefusal()) text = Loc.Tr("net.no_internet");

            var pill = Kk.Solid(KkColors.WithAlpha(KkColors.BgSurface2, 0.95f), 16, KkColors.GlassStroke);
            pill.style.marginTop = y;
            pill.style.alignSelf = Align.Center;
            pill.style.flexShrink = 0;
            pill.style.paddingLeft = 16;
            pill.style.paddingRight = 16;
            pill.style.height = 32;
            pill.style.maxWidth = 520;
            pill.style.justifyContent = Justify.Center;
            var label = Kk.Text(text, 12, KkFont.BodyBold, KkColors.TextPrimary, TextAnchor.MiddleCenter);
            pill.Add(label);

            var layer = Kk.Box("toast");
            Kk.Abs(layer, 0, 0, Stage.DesignWidth, 0);  // full width; height auto from the pill
            layer.style.alignItems = Align.Center;
            layer.Add(pill);
            frameRoot.Add(layer);
            Feedback.Play(Cue.Notice);

            // Entrance rises from below and grows slightly from the pill's bottom edge.
            pill.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(100));
            // The fade finishes in 0.14 seconds, well before the 0.34-second rise and grow, whose
            // OutBack ease overshoots slightly before settling.
            KkMotion.Opacity(pill, 0f, 1f, 0.14f, 0);
            KkMotion.Translate(pill, new Vector2(0, 22), Vector2.zero, 0.34f, 0, Ease.OutBack);
            KkMotion.ScaleTo(pill, 0.9f, 1f, 0.34f, 0, Ease.OutBack);
            // After resting, the pill fades and sinks, then the layer removes itself.
            var exit = Tween.Custom(layer, 0f, 1f, 0.24f, (target, t) =>
            {
                // If the layer has been emptied, the exit writes nothing instead of indexing a
                // missing child.
                if (target.childCount == 0) return;
                var child = target[0];
                child.style.opacity = 1f - t;
                // The sink follows t squared: 4 px at halfway and 16 px at the end, so the fall
                // speeds up as the pill fades.
                child.style.translate = new Translate(0, 16 * t * t);
            }, Ease.Linear, startDelay: rest);
            exit.OnComplete(layer, target => target.RemoveFromHierarchy());
            return pill;
        }
    }
}
