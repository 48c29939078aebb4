/*
 * Plays the arrival banner behind VipLook.Entrance: a gold band with foil edges, a spinning-ray
 * crown, the member name and a sparkle burst, which slides in, holds and slides out. Each layer
 * has its own FIFO queue; the name at the front stays queued while its banner plays and is only
 * dequeued when the banner's finish callback runs, which then starts the next one. A queue is
 * dropped once it empties or once its layer is no longer on a panel, so names waiting for a
 * detached layer never play.
 */
using System;
using System.Collections.Generic;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using static Fenverel.Core.UI.Kk;

namespace Fenverel.Store
{
    /// The gold band that sweeps in when a VIP member arrives. Arrivals on the
    /// same layer queue up and play one after another.
    public static class VipEntrance
    {
        public const float Duration = 2.2f;
        const float BandH = 74f;

        /// <summary>
        /// The key is the layer the banners draw on; an entry exists only while that layer has
        /// banners playing or waiting.
        /// </summary>
        static readonly Dictionary<VisualElement, Queue<string>> Queues = new Dictionary<VisualElement, Queue<string>>();

        public static void Install()
        {
            // Must run before any member arrives, or VipLook.Entrance finds no handler and shows
            // nothing.
            VipLook.EntranceHandler = Play;
        }

        public static void Play(VisualElement layer, string name)
        {
            if (layer == null) return;
            if (!Queues.TryGetValue(layer, out var queue))
            {
                queue = new Queue<string>();
                Queues[layer] = queue;
            }
            // A null name is stored as empty, and Show then falls back to the localized generic
            // member text.
            queue.Enqueue(name ?? "");
            // A count of one means nothing was already playing on this layer; otherwise the
            // running banner's callback will reach this name.
            if (queue.Count == 1) Next(layer);
        }

        static void Next(VisualElement layer)
        {
            if (!Queues.TryGetValue(layer, out var queue) || queue.Count == 0) return;
            // The layer left the screen: drop whatever was still waiting.
            if (layer.panel == null) { Queues.Remove(layer); return; }
            // Peek rather than Dequeue: the name stays in the queue while it plays, so the count
            // stays above one for later arrivals and they only queue.
            Show(layer, queue.Peek(), () =>
            {
                // If the layer's entry is gone the chain stops quietly.
                if (!Queues.TryGetValue(layer, out var pending)) return;
                if (pending.Count > 0) pending.Dequeue();
                if (pending.Count == 0) { Queues.Remove(layer); return; }
                Next(layer);
            });
        }

        static void Show(VisualElement layer, string name, Action done)
        {
            float width = layer.resolvedStyle.width;
            float height = layer.resolvedStyle.height;
            // Layout may not be resolved yet, so 844 by 390 stands in for an unknown width or
            // height.
            if (float.IsNaN(width) || width <= 0f) width = 844f;
            if (float.IsNaN(height) || height <= 0f) height = 390f;
            bool reduced = KkMotion.Reduced;

            var host = Box("vip-entrance").Fill();
            host.pickingMode = PickingMode.Ignore;
            layer.Add(host);

            // The band sits at 34% of the layer's height, 132.6 on a 390-tall layer.
            float bandY = height * 0.34f;
            var band = new KkBox(Color.clear, Color.clear, 0f, 0f, false)
                .Stops(new[]
                {
                    KkColors.WithAlpha(VipLook.CardTop, 0f),
                    KkColors.Hex(0x3A2410, 0.94f),
                    KkColors.Hex(0x2A1408, 0.96f),
                    KkColors.WithAlpha(VipLook.CardTop, 0f)
                }, new[] { 0f, 0.3f, 0.7f, 1f });
            Kk.Abs(band, 0f, bandY, width, BandH);
            band.style.transformOrigin = new StyleTransformOrigin(
                new TransformOrigin(Length.Percent(50), Length.Percent(50)));
            host.Add(band);

            // Thin foil edges along the top and bottom of the band.
            foreach (float y in new[] { bandY, bandY + BandH - 1.5f })
            {
                var edge = new KkBox(Color.clear, Color.clear, 0f, 0f, false)
                    .Stops(new[] { KkColors.WithAlpha(VipLook.FoilLow, 0f), VipLook.FoilTop, KkColors.WithAlpha(VipLook.FoilLow, 0f) },
                           new[] { 0f, 0.5f, 1f });
                Kk.Abs(edge, 0f, 0f, width, 1.5f);
                edge.style.top = y - bandY;
                band.Add(edge);
            }
            VipLook.Shine(band, 0f, 9f, 0.55f, 0.35f);

            // Content is capped at 420 and centred: a width of 844 gives 420 starting at 212, and
            // a width of 300 gives 260 starting at 20.
            float contentW = Mathf.Min(width - 40f, 420f);
            var content = Box("content");
            content.pickingMode = PickingMode.Ignore;
            // The 110-tall content starts 18 above the band, so the crown and rays overhang it.
            Kk.Abs(content, (width - contentW) / 2f, bandY - 18f, contentW, 110f);
            KkUi.FigmaRow(content);
            content.style.alignItems = Align.Center;
            content.style.justifyContent = Justify.Center;
            host.Add(content);

            var crownBox = Box("crown-box");
            crownBox.style.width = 84f;
            crownBox.style.height = 84f;
            crownBox.style.flexShrink = 0;
            crownBox.Add(VipLook.SpinningRays(42f, 42f, 150f, 10f));
            var crown = VipLook.Crown(56f);
            Kk.Abs(crown, 14f, 12f, 56f, 56f);
            crownBox.Add(crown);
            content.Add(crownBox);
            content.Add(KkUi.Gap(10f));

            var column = KkUi.Column(Align.FlexEnd);
            column.style.alignItems = KkUi.End;
            var nameLabel = Text(string.IsNullOrEmpty(name) ? Loc.Tr("vip.member") : name,
                                 24f, KkFont.BodyBlack, VipLook.FoilMid, TextAnchor.MiddleRight);
            nameLabel.style.height = 32f;
            // Leaves about 100 pixels of the row for the crown box and gap.
            nameLabel.style.maxWidth = contentW - 100f;
            Kk.Fit(nameLabel, 12f);
            VipLook.Name(nameLabel, true);
            column.Add(nameLabel);

            var tagRow = KkUi.Row(0f, Align.Center);
            KkUi.FigmaRow(tagRow);
            tagRow.Add(VipLook.Badge(15f));
            tagRow.Add(KkUi.Gap(6f));
            tagRow.Add(Text(Loc.Tr("vip.entrance.arrived"), 12f, KkFont.BodyMedium,
                            KkColors.Hex(0xFFF4D6), TextAnchor.MiddleRight));
            column.Add(tagRow);
            content.Add(column);

            Feedback.Play(Cue.Reward);

            // Slides in from the reading side and leaves the other way.
            float dir = Loc.IsRtl ? 1f : -1f;
            // Exit begins 1.78 seconds in, or 1.4 under reduced motion.
            float hold = reduced ? 1.4f : 1.7800001f;
            KkMotion.Opacity(band, 0f, 1f, 0.25f, 0f, Ease.OutCubic);
            // The band opens horizontally from 20% to full width, except under reduced motion.
            if (!reduced)
                Tween.Custom(band, 0.2f, 1f, 0.38f,
                    (e, v) => e.style.scale = new Scale(new Vector2(v, 1f)), Ease.OutCubic);
            KkMotion.Opacity(content, 0f, 1f, 0.3f, 0.08f, Ease.OutCubic);
            KkMotion.Translate(content, new Vector2(140f * dir, 0f), Vector2.zero, 0.5f, 0.08f, Ease.OutBack);
            KkMotion.Pop(crown, 0.22f, 0.3f, 0.5f);
            if (!reduced)
                Sparkles(host, new Vector2((width - contentW) / 2f + (Loc.IsRtl ? contentW - 42f : 42f), bandY - 18f + 55f), 0.35f);

            // Exit fades the content while its offset grows with t squared, so it starts slowly
            // and speeds away.
            Tween.Custom(content, 0f, 1f, 0.42f, (e, t) =>
            {
                e.style.opacity = 1f - t;
                e.style.translate = new Translate(-160f * dir * t * t, 0f);
            }, Ease.InCubic, 1, CycleMode.Restart, hold);
            // The band fades 0.05 seconds after the content starts leaving.
            Tween.Custom(band, 1f, 0f, 0.42f, (e, v) => e.style.opacity = v,
                Ease.InQuad, 1, CycleMode.Restart, hold + 0.05f);
            // An empty tween serves as a timer that ends 0.5 after the hold, 2.28 seconds without
            // reduced motion, just after both exits finish.
            Tween.Custom(host, 0f, 1f, hold + 0.5f, (e, v) => { }, Ease.Linear)
                .OnComplete(host, el =>
                {
                    // Looping shine and ray tweens are stopped before removal; done then advances
                    // the layer's queue.
                    KkMotion.StopTree(el);
                    el.RemoveFromHierarchy();
                    done?.Invoke();
                });
        }

        /// <summary>
        /// Nine sparks are spread 40 degrees apart, offset by 0.3 radians, and cycle through sizes
        /// 9, 13 and 17 and distances 52, 66, 80 and 94; vertical travel is squashed to 75%.
        /// </summary>
        static void Sparkles(VisualElement holder, Vector2 at, float delay)
        {
            for (int i = 0; i < 9; i++)
            {
                float size = 9f + i % 3 * 4f;
                var spark = KkUi.Icon("sparkle", size);
                spark.pickingMode = PickingMode.Ignore;
                Kk.Abs(spark, at.x - size / 2f, at.y - size / 2f, size, size);
                spark.style.opacity = 0f;
                holder.Add(spark);

                float angle = i / 9f * Mathf.PI * 2f + 0.3f;
                float distance = 52f + i % 4 * 14f;
                var to = new Vector2(Mathf.Cos(angle) * distance, Mathf.Sin(angle) * distance * 0.75f);
                Tween.Custom(spark, 0f, 1f, 0.9f, (e, t) =>
                {
                    // Ease-out quadratic on the path, so sparks fly fast and settle.
                    float eased = 1f - (1f - t) * (1f - t);
                    e.style.translate = new Translate(to.x * eased, to.y * eased);
                    // Fades in over the first 15% of the time, then fades linearly to zero at the
                    // end.
                    e.style.opacity = t < 0.15f ? t / 0.15f : 1f - (t - 0.15f) / 0.85f;
                    // Scale swells from 0.5 to 1.2 at the midpoint and back to 0.5.
                    float scale = 0.5f + 0.7f * Mathf.Sin(t * Mathf.PI);
                    e.style.scale = new Scale(new Vector2(scale, scale));
                }, Ease.Linear, 1, CycleMode.Restart, delay + i * 0.025f);
            }
        }
    }
}
