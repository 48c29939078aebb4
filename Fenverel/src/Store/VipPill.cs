/*
 * Builds the subscription pill, a framed button with a crown and a localized label, plus a corner
 * dot that mirrors whether today's gems can be claimed. While the pill is attached to a panel it
 * listens to VipDailyGems.Changed and Vip.Changed, and each event re-reads VipDailyGems.Ready into
 * the dot. The static Open routes a tap with that same Ready check, so the dot and the destination
 * always agree. CrownMark paints a crown shape with the vector painter on a 0–100 grid scaled to
 * its layout: a gradient body, a band and three pearls.
 */
using Fenverel.Core.Json;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using Fenverel.Core.UI;
using Fenverel.Progress;
using Fenverel.Shell.Data;
using Fenverel.Shell.Home;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Store
{
    public sealed class VipPill : VisualElement
    {
        readonly VisualElement _dot;
        readonly Label _label;

        public VipPill(float width, float height)
        {
            name = "subscription-pill";
            style.width = width;
            style.height = height;
            style.flexShrink = 0;

            var box = new KkBox(KkColors.Hex(0x3A2410), KkColors.Hex(0x1A0912), height / 2f, 90f)
                .Stroke(VipLook.FoilLow, 1.5f)
                .Highlight(KkColors.WithAlpha(VipLook.FoilTop, 0.35f));
            Kk.Fill(box);
            Add(box);

            var row = Kk.Fill(Kk.Box("row"));
            // The row ignores picking so pointer events land on the pill itself and not on the row
            // stretched over it.
            row.pickingMode = PickingMode.Ignore;
            KkUi.FigmaRow(row);
            row.style.alignItems = Align.Center;
            row.style.justifyContent = Justify.Center;

            var mark = VipLook.Crown(height * 0.62f, flat: true);
            row.Add(mark);
            row.Add(KkUi.Gap(5, 0));

            _label = Kk.Text(Loc.Tr("vip.pill"), height * 0.42f, KkFont.BodyBold, VipLook.FoilMid,
                TextAnchor.MiddleCenter);
            // Forced left-to-right so the label lays out the same way in Arabic and English.
            _label.languageDirection = LanguageDirection.LTR;
            _label.style.height = height;
            row.Add(_label);
            Add(row);

            VipLook.Shine(this, height / 2f);

            // A small coral dot at the corner: shown while the daily gems can
            // be claimed, which only ever holds for an active subscriber.
            _dot = Kk.Solid(KkColors.Coral, 5f, KkColors.BgDeep, 1.5f);
            _dot.style.position = Position.Absolute;
            _dot.style.width = 10;
            _dot.style.height = 10;
            _dot.style.top = -2;
            // The dot is pinned to the left corner in right-to-left layouts and to the right
            // corner otherwise, 2 px outside the frame.
            if (Loc.IsRtl) _dot.style.left = -2;
            else _dot.style.right = -2;
            _dot.pickingMode = PickingMode.Ignore;
            // Starts hidden; the Sync call on attach decides the first real state.
            Kk.Show(_dot, false);
            Add(_dot);

            // Subscribing on attach and unsubscribing on detach keeps the static events from
            // holding a removed pill alive and from updating a dot nobody can see.
            RegisterCallback<AttachToPanelEvent>(_ =>
            {
                VipDailyGems.Changed += Sync;
                Vip.Changed += Sync;
                // Runs once on attach because changes that happened while the pill was detached
                // were not heard.
                Sync();
            });
            RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                VipDailyGems.Changed -= Sync;
                Vip.Changed -= Sync;
            });
        }

        void Sync() { SetDot(VipDailyGems.Ready); }

        /// <summary>
        /// One tap, the state decides the destination: a member whose daily
        /// gems are ready goes straight to claiming, anyone else lands on the
        /// subscription plans.
        /// </summary>
        public static void Open(Router router)
        {
            // A null router makes the tap do nothing.
            if (router == null) return;
            if (VipDailyGems.Ready) router.Open(new VipDailyGemsSheet());
            else Vip.OpenPlans(router);
        }

        public void SetDot(bool on)
        {
            // Compares the wanted state with the current display value, so the pop animation plays
            // only when a hidden dot becomes visible, never on a repeated true.
            if (on == (_dot.style.display.value == DisplayStyle.Flex)) return;
            Kk.Show(_dot, on);
            if (on) KkMotion.Pop(_dot);
        }
    }

    /// <summary>
    /// The crown glyph on its own, in the foil gradient — for chips and lists
    /// where the pill's frame would be too much.
    /// </summary>
    sealed class CrownMark : VisualElement
    {
        public CrownMark()
        {
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Paint;
        }

        /// <summary>
        /// Maps a point given in percent of the rect to pixels, e.g. with a 40-wide rect at x 0, x
        /// 50 gives 20.
        /// </summary>
        static Vector2 P(Rect r, float x, float y)
            => new Vector2(r.x + x / 100f * r.width, r.y + y / 100f * r.height);

        void Paint(MeshGenerationContext ctx)
        {
            var r = new Rect(0, 0, layout.width, layout.height);
            // Layout is NaN or zero before the first layout pass, and nothing is painted until it
            // is real.
            if (float.IsNaN(r.width) || r.width <= 0) return;
            var p = ctx.painter2D;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(VipLook.FoilTop, 0),
                    new GradientColorKey(VipLook.FoilMid, 0.4f),
                    new GradientColorKey(VipLook.FoilLow, 1),
                },
                new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) });
            // The gradient runs top to bottom between 12% and 88% of the height, and Clamp holds
            // the end colours beyond that range.
            p.fillGradient = FillGradient.MakeLinearGradient(gradient, P(r, 50, 12), P(r, 50, 88),
                AddressMode.Clamp);
            p.BeginPath();
            p.MoveTo(P(r, 12, 80));
            p.LineTo(P(r, 8, 30));
            p.LineTo(P(r, 30, 52));
            p.LineTo(P(r, 50, 16));
            p.LineTo(P(r, 70, 52));
            p.LineTo(P(r, 92, 30));
            p.LineTo(P(r, 88, 80));
            p.ClosePath();
            p.Fill();
            p.strokeColor = VipLook.FoilDeep;
            // The outline scales at 4.5% of the width with a floor of 0.6, e.g. a 20 px crown gets
            // 0.9 and a 10 px crown gets 0.6 instead of 0.45.
            p.lineWidth = Mathf.Max(0.6f, r.width * 0.045f);
            p.lineJoin = LineJoin.Round;
            p.Stroke();
            // The band along the base spans 70–86% of the height and reuses the stroke colour and
            // width set for the body.
            p.fillColor = VipLook.FoilLow;
            p.BeginPath();
            p.MoveTo(P(r, 12, 70));
            p.LineTo(P(r, 88, 70));
            p.LineTo(P(r, 88, 86));
            p.LineTo(P(r, 12, 86));
            p.ClosePath();
            p.Fill();
            p.Stroke();
            p.fillColor = KkColors.Hex(0xFFF6DE);
            foreach (var (x, y, d) in new[]
                     {
                         (8f, 28f, 7f), (50f, 13f, 8f), (92f, 28f, 7f),
                     })
            {
                p.BeginPath();
                // Pearl radii are a percentage of the width only, so a non-square layout stretches
                // the body but keeps the pearls round.
                p.Arc(P(r, x, y), d / 100f * r.width, Angle.Degrees(0), Angle.Degrees(360));
                p.Fill();
            }
        }
    }
}
