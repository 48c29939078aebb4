/*
 * Abstract base for social sheets that places a centred card on the sheet's Panel, adds a title to
 * it and shows toasts on the Panel. MakeCard must run before Title, because Title reads Card and
 * CardWidth. Closing sets a flag that Open exposes so that late callbacks can check it.
 */
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social
{
    /// <summary>소셜 시트들의 공용 바탕 — 카드, 제목, 토스트.</summary>
    public abstract class SocialSheet : Sheet
    {
        bool _closedFlag;

        protected VisualElement Card { get; private set; }
        protected float CardWidth { get; private set; }
        protected float CardHeight { get; private set; }
        protected bool Open => !_closedFlag; // 응답·타이머가 이미 닫힌 시트를 되살리지 않도록

        protected static string T(string key, params object[] args)
            => Loc.Tr(key, args);

        protected VisualElement MakeCard(float w, float h, float? y = null)
        {
            CardWidth = w;
            CardHeight = h;
            // The card is centred in an 844 by 390 layout: a width of 400 gives cx 222, and a
            // height of 300 gives cy 45 unless y is passed.
            float cx = (844f - w) / 2f;
            float cy = y ?? (390f - h) / 2f;
            // The shadow is added before the card so that it draws behind it.
            Panel.Add(Kk.Shadow(cx, cy, w, h, 24f));
            var card = new KkBox(KkColors.BgSurface2, KkColors.BgDeep, 24, 90)
                .Stroke(KkColors.GlassStroke).Highlight(KkColors.Faint(0.10f));
            Kk.Abs(card, cx, cy, w, h);
            card.pickingMode = PickingMode.Position;
            Panel.Add(card);
            Card = card;
            return card;
        }

        protected Label Title(string text, float y, float size = 22f)
        {
            var t = Kk.Text(text, size, KkFont.BodyHeavy, KkColors.TextPrimary, TextAnchor.MiddleCenter);
            // The title is inset 16 on each side and is 8 taller than its font size.
            Kk.Abs(t, 16f, y, CardWidth - 32f, size + 8f);
            Kk.Fit(t, 12);
            Card.Add(t);
            return t;
        }

        protected void Toast(string text) => KkToast.Show(Panel, text);

        protected override void OnClose()
        {
            // The flag is set before the base close runs, so Open is already false during the rest
            // of the close.
            _closedFlag = true;
            base.OnClose();
        }
    }
}
