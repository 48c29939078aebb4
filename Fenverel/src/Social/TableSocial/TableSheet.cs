/*
 * Base for panels opened over the table: it keeps the social controller and a liveness check,
 * closes itself from Tick once that check fails, and, after Follow, calls Refresh on each Changed
 * event until closed. OnClose clears IsOpen and unsubscribes, so a late event never refreshes a
 * closed panel. Subclasses build their content with the helpers here: Surface adds a tap-stopping
 * card to Panel, Row and Gap shape flex rows, Tabs builds a pill selector that can scale down to
 * fit, and Reveal plays the entry animation.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
using static Fenverel.Core.UI.Kk;
using static Fenverel.Core.UI.KkColors;
using static Fenverel.Core.UI.KkFont;

namespace Fenverel.Social.TableSocial
{
    /// <summary>
    /// A panel the table controls itself, raised above the table with a lighter scrim, and closed once the table
    /// is gone.
    /// </summary>
    public abstract class TableSheet : Sheet
    {
        protected readonly TableSocialController S;
        /// <summary>
        /// Queried every Tick; a null delegate means the panel never closes on its own.
        /// </summary>
        private readonly Func<bool> _alive;
        /// <summary>
        /// Guards Follow so the handler is subscribed at most once.
        /// </summary>
        private bool _following;

        /// <summary>
        /// Starts true; set false only in OnClose, and checked by Tick and OnChanged.
        /// </summary>
        protected bool IsOpen { get; private set; } = true;

        protected TableSheet(TableSocialController social, Func<bool> alive)
        {
            S = social;
            _alive = alive;
        }

        protected override float ScrimAlpha => 0.35f;

        protected static string T(string key, params object[] args)
        {
            return Loc.Tr(key, args);
        }

        public override void Tick(float dt)
        {
            // The table went under the panel (the match was left) — the panel goes with it.
            if (IsOpen && _alive != null && !_alive())
            {
                Close(false);
            }
        }

        protected override void OnClose()
        {
            IsOpen = false;
            // Removes the handler Follow added, so the controller no longer calls into this panel
            // after it closes.
            S.Changed -= OnChanged;
            base.OnClose();
        }

        /// <summary>
        /// Start refreshing from the controller's change report, once.
        /// </summary>
        protected void Follow()
        {
            if (_following)
            {
                return;
            }

            _following = true;
            S.Changed += OnChanged;
        }

        private void OnChanged()
        {
            // Guards against a Changed event arriving after the panel closed.
            if (!IsOpen)
            {
                return;
            }

            Refresh();
        }

        protected virtual void Refresh()
        {
        }

        /// <summary>
        ///     The card a picker's choices sit on. The tap is absorbed so the backdrop is not reached through it.
        /// </summary>
        protected VisualElement Surface(float x, float y, float w, float h, float tl, float tr, float br, float bl)
        {
            VisualElement card = Box("surface");
            Kk.Abs(card, x, y, w, h);
            card.style.backgroundColor = BgSurface;
            card.style.borderTopLeftRadius = tl;
            card.style.borderTopRightRadius = tr;
            card.style.borderBottomRightRadius = br;
            card.style.borderBottomLeftRadius = bl;
            Kk.Border(card, GlassStroke);
            // Picking by position makes the card a hit target itself, so the handler below sees
            // taps anywhere on it.
            card.pickingMode = PickingMode.Position;
            card.RegisterCallback<PointerDownEvent>(ev => ev.StopPropagation());
            Panel.Add(card);
            return card;
        }

        /// <summary>A horizontal row, its children centred across it.</summary>
        protected static VisualElement Row(Justify justify = Justify.FlexStart)
        {
            VisualElement r = Box();
            r.style.flexDirection = FlexDirection.Row;
            r.style.alignItems = Align.Center;
            r.style.justifyContent = justify;
            return r;
        }

        /// <summary>A sized spacer — a direct child of a flex row shrinks unless told otherwise.</summary>
        protected static VisualElement Gap(float w, float h = 0f)
        {
            VisualElement e = Box();
            e.style.width = w;
            e.style.height = h;
            e.style.flexShrink = 0;
            return e;
        }

        /// <summary>
        ///     A picker's labels in one pill on a glass card, the selected label marked. <c>maxWidth</c> scales it down
        ///     toward its right edge when it would not fit.
        /// </summary>
        protected static VisualElement Tabs(string[] labels, int selected, bool[] enabled,
            Action<int> pick, float font = 13f, float maxWidth = 0f, float pad = 14f)
        {
            VisualElement group = Solid(GlassFill, 999f, GlassStroke);
            group.style.flexDirection = FlexDirection.Row;
            group.style.alignItems = Align.Center;
            group.style.paddingLeft = 3;
            group.style.paddingRight = 3;
            group.style.paddingTop = 3;
            group.style.paddingBottom = 3;
            group.style.flexShrink = 0;
            for (int i = 0; i < labels.Length; i++)
            {
                if (i > 0)
                {
                    group.Add(Gap(4));
                }

                bool sel = i == selected;
                // A null enabled array enables every tab; otherwise it must be at least as long as
                // labels.
                bool on = enabled == null || enabled[i];
                VisualElement field = sel
                    ? Solid(GlassFillStrong, 999f, GlassStroke)
                    : Solid(new Color(0f, 0f, 0f, 0f), 999f, new Color(0f, 0f, 0f, 0f));
                field.style.paddingLeft = pad;
                field.style.paddingRight = pad;
                field.style.paddingTop = 5;
                field.style.paddingBottom = 6;
                field.style.opacity = on ? 1f : 0.5f;
                field.Add(Text(labels[i], font, KkFont.Title, sel ? TextPrimary : TextSecondary));
                // A per-iteration copy, so each tap closure picks its own index rather than the
                // loop's final value.
                int i2 = i;
                if (on)
                {
                    Kk.Tap(field, () => pick(i2));
                }
                else
                {
                    // Disabled tabs still register a tap, with a no-op action and Cue.InvalidInput
                    // instead of the pick callback.
                    Kk.Tap(field, () => { }, Cue.InvalidInput);
                }

                group.Add(field);
            }

            if (maxWidth > 0f)
            {
                // An overflowing pill shrinks toward its right edge.
                // Scaled rather than resized: shrunk in layout it would measure shorter and fit, bouncing the decision.
                group.style.transformOrigin =
                    new TransformOrigin(Length.Percent(100), Length.Percent(50));
                group.RegisterCallback<GeometryChangedEvent>(_ =>
                {
                    // Example: a natural width of 400 with maxWidth 300 scales to 0.75; at 280 the
                    // scale stays 1. The 0.002 tolerance skips rewriting the style when the scale
                    // already matches, so repeated geometry events leave it alone.
                    float natural = group.layout.width;
                    float scale = natural > maxWidth ? maxWidth / natural : 1f;
                    if (
                    Mathf.Abs(group.resolvedStyle.scale.value.x - scale) > 0.002f)
                    {
                        group.style.scale = new Scale(new Vector2(scale, scale));
                    }
                });
            }

            return group;
        }

        /// <summary>
        ///     In from somewhere near its tap: the menu swells up where it was summoned, and a dialog eases up from behind the
        ///     thumb (spec § 12.5).
        /// </summary>
        protected void Reveal(VisualElement panel, Vector2 from, float scaleFrom = 1f)
        {
            // Fades in over 0.14 s while sliding from the given offset to its place over 0.24 s;
            // the scale grows with an overshoot only when scaleFrom is below 1.
            KkMotion.Opacity(panel, 0f, 1f, 0.14f, 0f, Ease.OutCubic);
            KkMotion.Translate(panel, from, Vector2.zero, 0.24f, 0f,
                Ease.OutCubic);
            if (scaleFrom < 1f)
            {
                KkMotion.ScaleTo(panel, scaleFrom, 1f, 0.24f, 0f, Ease.OutBack);
            }
        }

        protected override void OnEnter()
        {
        }
    }
}
