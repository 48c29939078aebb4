/*
 * Builds the small UI Toolkit elements the Progress screens share: rounded pills and their text, a
 * track whose fill FillTo animates, a painted check disc, an avatar with a fallback disc,
 * LTR-pinned numbers, a pulsing status label, a flex spacer and a segmented pill switch. Every
 * builder returns a new element for the caller to add to its own tree, except Status, which adds
 * itself to the parent it is given. Bar and FillTo work as a pair: Bar hands back the fill element
 * through its out parameter, and FillTo must later get that element with the same track width and
 * height. PillTabs keeps the selected index and repaints every pill each time the selection
 * changes.
 */
using UnityEngine;
using UnityEngine.UIElements;

using PrimeTween;

using Fenverel.Core;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;

namespace Fenverel.Progress
{
    /// <summary>
    /// Elements for the Progress flow — a single pill, a number, a status line. Everything else
    /// (panels, ribbons, cards) is the shared kit in <c>Fenverel.Core.UI</c> in its own native size.
    /// </summary>
    public static class PUi
    {
        /// <summary>A soft gold tint.</summary>
        public static readonly Color GoldTint = KkColors.WithAlpha(KkColors.Gold500, 0.20f);

        /// <summary>
        /// A small rounded pill — a rank pill, an activity chip — in its own global size: tall enough for tap and read.
        /// Pass <paramref name="border"/> for a gold or coloured edge.
        /// </summary>
        public static VisualElement Pill(Color? fill = null, Color? border = null, float padX = 9f, float h = 22f)
        {
            // A corner radius of half the height makes both ends fully round: at the default 22
            // the radius is 11.
            VisualElement p = Kk.Solid(fill ?? KkColors.GlassDark, h / 2f);
            if (border.HasValue) Kk.Border(p, border.Value);
            // FigmaRow runs before the centring below, so the alignment values set after it are
            // the ones that hold.
            KkUi.FigmaRow(p);
            p.style.alignItems = Align.Center;
            p.style.justifyContent = Justify.Center;
            p.style.height = h;
            p.style.paddingLeft = padX;
            p.style.paddingRight = padX;
            p.style.flexShrink = 0f;      // never squeezed by a neighbour — stays its size	
            return p;
        }

        /// <summary>Plain text for a pill — no corners, no background, so the pill's own geometry is what shows.</summary>
        public static Label PillText(string text, float size, Color color, KkFont font = KkFont.BodyBold)
        {
            Label l = Kk.Text(text, size, font, color, wrap: false);
            l.style.flexShrink = 0f;      // never squeezed by a neighbour — stays its size	
            return l;
        }

        /// <summary>
        /// A pill holding text and a small icon — an honor badge, an activity chip.
        /// Text and symbol are siblings so they keep their own, separate sizes.
        /// </summary>
        public static VisualElement TextPill(string text, float size, Color color, string icon = null,
            Color? fill = null, Color? border = null)
        {
            // Only fill and border are passed, so the default padding of 9 and height of 22 apply.
            VisualElement pill = Pill(fill, border);
            pill.Add(PillText(text, size, color));
            // With no icon, no gap is added either, so the text sits alone in the centre.
            if (icon != null)
            {
                pill.Add(KkUi.Gap(5f));
                pill.Add(KkUi.Icon(icon, 14f));
            }
            return pill;
        }

        /// <summary>
        /// The thin white track the activity and tier bars sit on, in its own global size: a pill, and never narrower than its height
        /// — so at a sliver of progress it still reads as a pill, not an oval. Drive <paramref name="fillEl"/> with
        /// <see cref="FillTo"/>.
        /// </summary>
        public static VisualElement Bar(float w, float h, Color fill, out VisualElement fillEl)
        {
            // The track's alpha is 0.10 raised to 1.6, about 0.025, a barely visible white.
            VisualElement track = Kk.Solid(new Color(1f, 1f, 1f, Mathf.Pow(0.10f, 1.6f)), h / 2f);
            track.style.width = w;
            track.style.height = h;
            track.style.flexShrink = 0f;      // never squeezed by a neighbour — stays its size	
            // Hidden overflow clips the fill to the track's rounded shape.
            track.style.overflow = Overflow.Hidden;
            VisualElement f = Kk.Solid(fill, h / 2f);
            f.style.position = Position.Absolute;
            f.style.top = 0f;
            f.style.bottom = 0f;
            // Loc.IsRtl is read once here, so a bar built before a language change keeps the side
            // it was built with.
            if (Loc.IsRtl) f.style.right = 0f; else f.style.left = 0f;		//	left in LTR, right in RTL
            // The fill starts at width h, the same minimum FillTo enforces, so a new bar never
            // shows an empty track.
            f.style.width = h;
            track.Add(f);
            fillEl = f;
            return track;
        }

        /// <summary>Slide a bar's fill to <paramref name="fraction"/> of its track.</summary>
        public static void FillTo(VisualElement fill, float trackW, float trackH, float fraction, float delay = 0.2f)
        {
            // Example: on a 200 by 8 track, fraction 0.02 gives 4, which is raised to 8; fraction
            // 1.5 clamps to 1 and gives 200.
            float width = Mathf.Max(trackH, trackW * Mathf.Clamp01(fraction));	//	keep the end rounded even at a sliver
            // The duration is fixed at 0.9 seconds; only the delay is left to the caller.
            KkMotion.Fill(fill, trackH, width, duration: 0.9f, delay: delay);
        }

        /// <summary>The settled check (the task cards): a soft ringed disc with a check mark.</summary>
        public static VisualElement Check(Color color, float size = 16f)
        {
            // PickingMode.Ignore lets taps pass through to the card underneath.
            VisualElement v = new VisualElement { pickingMode = PickingMode.Ignore, style = { width = size, height = size, flexShrink = 0f } };
            // The closure captures size and color, so changing the element's style size later does
            // not rescale the drawing.
            v.generateVisualContent += ctx =>
            {
                Painter2D p = ctx.painter2D;
                p.fillColor = KkColors.WithAlpha(color, 0.22f);
                p.BeginPath();
                p.Arc(new Vector2(size / 2f, size / 2f), size / 2f, Angle.Degrees(0), Angle.Degrees(360));
                p.Fill();
                p.strokeColor = color;
                // Stroke width scales with size but never drops below 1.6: at 16 it is 2.08, and
                // at 10 it stays 1.6.
                p.lineWidth = Mathf.Max(1.6f, size * 0.13f);
                p.lineCap = LineCap.Round;
                p.lineJoin = LineJoin.Round;
                p.BeginPath();
                // The three tick points are fractions of size, so the mark scales with the disc.
                p.MoveTo(new Vector2(size * 0.28f, size * 0.52f));
                p.LineTo(new Vector2(size * 0.44f, size * 0.68f));
                p.LineTo(new Vector2(size * 0.73f, size * 0.36f));
                p.Stroke();
            };
            return v;
        }

        /// <summary>The face for a player: their bundled avatar, else a quiet disc with an icon — card, row, podium.</summary>
        public static VisualElement Avatar(string avatarId, float size)
        {
            // The bundled face is used only when the id is non-empty and the catalog says it can
            // be drawn; anything else gets the placeholder.
            if (!string.IsNullOrEmpty(avatarId) && Shell.Data.AvatarCatalog.IsDrawable(avatarId))
                return Shell.Data.AvatarImages.Face(avatarId, size);
            VisualElement a = Kk.Solid(KkColors.GlassFillStrong, size / 2f, KkColors.GlassStroke);
            a.style.width = size;
            a.style.height = size;
            a.style.flexShrink = 0f;
            a.style.alignItems = Align.Center;
            a.style.justifyContent = Justify.Center;
            // The icon fills 55% of the disc, which is 22 on a 40 disc.
            a.Add(KkUi.Icon("user", size * 0.55f));
            return a;
        }

        /// <summary>A name for display — a list must not show a blank.</summary>
        public static string Name(RankEntry e)
            => string.IsNullOrEmpty(e.Name) ? Loc.Tr("progress.player") : e.Name;

        /// <summary>A number for display, in the current language's numerals.</summary>
        public static string N(long v) => Loc.Number(v);

        /// <summary>
        /// Numeric text pinned to LTR so the digits keep their order inside an RTL layout. Stated with a flag, never
        /// with strings: bidi control characters place oddly wherever line wrapping or truncation touches them, and two
        /// numbers can end up sharing one run, reading swapped — which is what this fixes.
        /// </summary>
        public static Label Number(string text, float size, Color color, KkFont font = KkFont.BodyMedium)
        {
            Label l = Kk.Text(text, size, font, color, wrap: false);
            l.languageDirection = LanguageDirection.LTR;
            l.style.flexShrink = 0f;
            return l;
        }

        /// <summary>The quiet status line — a title, a provider note, or a fallback reason.</summary>
        public static Label Status(VisualElement parent, string text, bool loading, float w, float h = 40f)
        {
            // 13-point secondary text, placed absolutely over a w by h box at the parent's
            // top-left corner and fitted to it.
            Label s = Kk.Text(text, 13f, KkFont.BodyMedium, KkColors.TextSecondary, wrap: false);
            Kk.Abs(s, 0f, 0f, w, h);
            Kk.Fit(s);
            // The label is added to the parent here, so the caller must not add it again.
            parent.Add(s);
            KkMotion.Opacity(s, 0f, 1f, 0.24f);
            // The pulse moves opacity between 1 and 0.45: at t 0 the cosine is 1 and opacity is 1;
            // at t 0.5 the cosine is -1 and opacity is 0.45. One cycle takes 1.4 seconds, and
            // cycles -1 repeats it without end.
            if (loading)        // a soft, endless pulse while waiting
                Tween.Custom(s, 0f, 1f, 1.4f,
                    (e, t) => e.style.opacity = 0.45f + 0.55f * (0.5f + 0.5f * Mathf.Cos(t * Mathf.PI * 2f)),
                    Ease.Linear, cycles: -1);
            return s;
        }

        /// <summary>A flexible gap that pushes what follows to the far end of a flex row.</summary>
        public static VisualElement Spacer()
        {
            VisualElement s = Kk.Box();
            // flexGrow 1 takes all the free space, which only has an effect inside a flex row.
            s.style.flexGrow = 1f;
            return s;
        }
    }

    /// <summary>The Progress flow's segmented switch — compact pills on a shared track (Friends → Daily / Weekly, Seasons →
    /// Reward / Rank).</summary>
    public sealed class PillTabs : VisualElement
    {
        /// <summary>
        /// _items and _labels are parallel arrays indexed by tab; the gap elements between pills
        /// are not stored in them.
        /// </summary>
        readonly VisualElement[] _items;
        readonly Label[] _labels;
        readonly System.Action<int> _onSelect;
        /// <summary>
        /// If the starting index is outside the range of labels, no pill paints as selected.
        /// </summary>
        int _selected;

        public PillTabs(string[] labels, int selected, System.Action<int> onSelect = null)
        {
            _onSelect = onSelect;
            _selected = selected;
            style.backgroundColor = KkColors.GlassDark;
            Kk.Radius(this, 20f);
            // LTR uses RowReverse and RTL uses Row, chosen once when the switch is built.
            style.flexDirection = Loc.IsRtl ? FlexDirection.Row : FlexDirection.RowReverse;
            style.paddingLeft = 4f; style.paddingRight = 4f; style.paddingTop = 4f; style.paddingBottom = 4f;
            style.flexShrink = 0f;      // never squeezed by a neighbour — stays its size

            _items = new VisualElement[labels.Length];
            _labels = new Label[labels.Length];
            for (int i = 0; i < labels.Length; i++)
            {
                // Each iteration gets its own copy, so every tap closure keeps its own index
                // rather than the loop's final value.
                int index = i;
                if (i > 0) Add(KkUi.Gap(6f));
                VisualElement item = Kk.Box();
                Kk.Radius(item, 16f);
                item.style.height = 30f;
                item.style.paddingLeft = 16f; item.style.paddingRight = 16f;
                item.style.justifyContent = Justify.Center;
                Label l = Kk.Text(labels[i], 13f, KkFont.BodyMedium, KkColors.TextSecondary);
                item.Add(l);
                // A switch built without a callback still reacts to taps, but with no select cue;
                // Tapped then plays the slash cue.
                Kk.Tap(item, () => Tapped(index), onSelect == null ? Cue.None : Cue.CardSelect);
                _items[i] = item;
                _labels[i] = l;
                Add(item);
            }
            Paint();
        }

        void Tapped(int index)
        {
            // Tapping the pill that is already selected does nothing, so the callback fires only
            // on a real change.
            if (index == _selected) return;
            if (_onSelect == null) { Feedback.Play(Cue.Blocked); return; }		//	no pills to choose between — a dead toggle says so
            // Selection and repaint happen before the callback, so the new pill is already lit
            // when the callback runs.
            _selected = index;
            Paint();
            KkMotion.Pop(_items[index], 0f, 0.86f, 0.32f);   //	a long squish-and-return: the switch visibly lets go before the content changes
            _onSelect(index);
        }

        /// <summary>Tighten a pill row to a smaller font and padding.</summary>
        public PillTabs Compact(float fontSize = 11f, float pad = 10f)
        {
            for (int i = 0; i < _items.Length; i++)
            {
                _items[i].style.paddingLeft = pad;
                _items[i].style.paddingRight = pad;
                _labels[i].style.fontSize = fontSize;
            }
            // Returns this so the call can be chained onto the constructor.
            return this;
        }

        void Paint()
        {
            for (int i = 0; i < _items.Length; i++)
            {
                bool on = i == _selected;
                // Unselected pills get a fully transparent fill and a zero-width clear border, so
                // only the chosen pill shows a shape.
                _items[i].style.backgroundColor = on ? KkColors.GlassFillStrong : new Color(0, 0, 0, 0);
                Kk.Border(_items[i], on ? KkColors.GlassStroke : new Color(0, 0, 0, 0), on ? 1f : 0f);
                _labels[i].style.color = on ? KkColors.TextPrimary : KkColors.TextSecondary;
            }
        }
    }
}
