/*
 * Lays out a 756-wide header in the 844 design width: a back button at the far design edge, a
 * title box and a trailing row. A GeometryChangedEvent on the trailing row re-runs FitTitle, which
 * narrows the title so it stays 12 units clear of the trailing content. TitleBox moves the title
 * box and reapplies the same fit.
 */
using System;
using Fenverel.Core.Audio;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Core.UI
{
    /// <summary>
    /// Page header with a back button, a title and a trailing slot. The title is
    /// re-fitted whenever the trailing box's geometry changes so it never runs
    /// into the trailing content.
    /// </summary>
    public sealed class KkHeader : VisualElement
    {
        public readonly VisualElement Trailing;
        public readonly Label Title;

        private float _titleTop;

        /// <summary>
        /// The widest the title may get; FitTitle also never lets it drop below 60.
        /// </summary>
        private const float TitleMax = 404f;

        /// <summary>
        /// The design x where the title box ends, 300 + 404 by default; TitleBox overwrites it.
        /// </summary>
        private float _titleEnd = 704f;
        private float _titleHeight = 44f;   // the box the title is centred in

        /// <param name="title">Header title text.</param>
        /// <param name="onBack">Called when the back button is tapped.</param>
        public KkHeader(string title, Action onBack)
        {
            KkUi.Place(this, x: 44f, y: 10f, w: 756f, h: 44, parentWidth: Stage.DesignWidth);

            // The icon name flips with direction: "back" under RTL and "forward" otherwise.
            var back = new KkIconButton(Loc.Loc.IsRtl ? "back" : "forward", 20f, onBack, cue: Cue.UiBack);
            back.name = "back";
            KkUi.Place(back, x: 716, y: 2f, w: 40, h: 40, parentWidth: 756f);
            Add(back);

            Title = Kk.Text(title, 26, KkFont.TitleHeavy, null, TextAnchor.MiddleRight);
            KkUi.Place(Title, x: 300, y: 0, w: TitleMax, h: 44, parentWidth: 756f);
            Kk.Fit(Title, 14);
            Add(Title);

            Trailing = KkUi.Row();
            KkUi.PlaceLeft(Trailing, 0, 0);
            Trailing.style.height = 44;
            Add(Trailing);
            // Every geometry change of the trailing row, including its first layout, triggers a
            // refit.
            Trailing.RegisterCallback<GeometryChangedEvent>(_ => FitTitle());
        }

        private void FitTitle()
        {
            float tw = Trailing.resolvedStyle.width;
            // The width is NaN before the first layout pass, and until then the initial placement
            // stands.
            if (float.IsNaN(tw)) return;
            // Example: a 200-wide trailing row gives 704-200-12 = 492, clamped to 404 at x 300; a
            // 400-wide row gives 292 at x 412; any row wider than 632 bottoms out at 60.
            float end = Mathf.Clamp(_titleEnd - tw - 12, 60f, TitleMax);
            KkUi.Place(Title, x: _titleEnd - end, y: _titleTop, w: end, h: _titleHeight, parentWidth: 756f);
        }

        /// <summary>Moves the title box to end at <paramref name="end"/> with the given
        /// top and height, keeping the trailing-box clearance that FitTitle applies.</summary>
        public void TitleBox(float end, float top, float height = 44f)
        {
            _titleEnd = end;
            _titleTop = top;
            _titleHeight = height;
            // The title is placed at full width first, so it is positioned even when FitTitle
            // returns early on an unresolved trailing width.
            KkUi.Place(Title, x: end - TitleMax, y: top, w: TitleMax, h: height, parentWidth: 756f);
            FitTitle();
        }
    }
}
