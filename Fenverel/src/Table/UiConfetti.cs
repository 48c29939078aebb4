/*
 * Spawns small coloured rectangles in a fresh full-size host added to the given layer. Each piece
 * gets its own PrimeTween custom tween, which sets translate, rotate, scale and opacity on every
 * update. Pieces remove themselves when their tween completes, and a separate delay tween removes
 * the host afterwards. All random values come from one shared seeded generator, so successive
 * bursts draw consecutive values from it.
 */
using System;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Table
{
    // Confetti bursts on a UI layer. Per piece: launch along a random cone (alternating left
    // and right cannons), fly an exponential-decay arc, drift down with a small horizontal
    // sway, spin and flip, fading in and out. Everything rides one host element, which
    // removes itself once the burst is over.
    public static class UiConfetti
    {
        private static readonly Color[] Colors =
        {
            new Color32(255, 94, 94, 255),   // red
            new Color32(233, 190, 110, 255), // gold
            new Color32(246, 215, 155, 255), // soft gold
            new Color32(63, 191, 127, 255),  // green
            new Color32(63, 169, 245, 255),  // blue
            new Color32(155, 107, 255, 255), // purple
            new Color32(255, 255, 255, 255), // white
        };

        // Fixed seed: the sequence of bursts is repeatable.
        private static readonly System.Random Rng = new System.Random(11);

        private static float R(float a, float b) => a + (float)Rng.NextDouble() * (b - a);

        /// <summary>
        /// Holds the start position, launch velocity, total spin and wobble phase per piece, so the
        /// tween callback can rebuild the pose from elapsed time alone.
        /// </summary>
        private sealed class Piece { public VisualElement E; public float X0, Y0, Vx, Vy, Spin, Wobble; }

        public static void Burst(VisualElement layer, int count = 90, float delay = 0f)
        {
            VisualElement host = Host(layer);
            for (int i = 0; i < count; i++)
            {
                // Even pieces fire from 60–160 px across and odd ones from 684–784 px. Angles of
                // 55–82 degrees aim right and 98–125 aim left, and a negative Vy goes up in UI
                // coordinates.
                bool left = i % 2 == 0;
                var p = new Piece
                {
                    X0 = left ? R(60f, 160f) : R(684f, 784f),
                    Y0 = R(330f, 380f),
                    Spin = R(-720f, 720f),
                    Wobble = R(0f, 6.28f),
                };
                float theta = (left ? R(55f, 82f) : R(98f, 125f)) * Mathf.Deg2Rad;
                float speed = R(330f, 560f);
                p.Vx = Mathf.Cos(theta) * speed;
                p.Vy = -Mathf.Sin(theta) * speed;
                var e = new VisualElement { pickingMode = PickingMode.Ignore };
                e.style.position = Position.Absolute;
                e.style.left = p.X0;
                e.style.top = p.Y0;
                e.style.width = R(5f, 8f);
                e.style.height = R(8f, 13f);
                e.style.backgroundColor = Colors[Rng.Next(Colors.Length)];
                e.style.opacity = 0f;
                host.Add(e);
                p.E = e;
                // life tops out at 2.9 s, so with up to 0.12 s of start jitter every piece ends by
                // delay + 3.02 s, before the host is removed at delay + 3.4 s.
                float life = R(2.0f, 2.9f);
                // Tweening from 0 to life over life seconds with a linear ease makes k the elapsed
                // seconds.
                var t = Tween.Custom(p, 0f, life, life, (q, k) =>
                {
                    // Example at k = 1: y is about 0.50, so the piece has covered 0.50 s of its
                    // launch velocity and drop adds about 163 px.
                    float y = (1f - Mathf.Exp(-1.6f * k)) / 1.6f; // fast at first, slowing mid-flight
                    float x = q.X0 + q.Vx * y + Mathf.Sin(q.Wobble + k * 6f) * 6f; // horizontal sway
                    float drop = 325f * (k - y); // fall speed 0 → v, driven by the curve itself
                    q.E.style.translate = new Translate(x - q.X0, q.Y0 + q.Vy * y + drop - q.Y0);
                    q.E.style.rotate = new Rotate(Angle.Degrees(q.Spin * k));
                    // Scaling the width by the absolute cosine of a running phase makes the piece
                    // look as if it flips edge-on.
                    q.E.style.scale = new Scale(new Vector2(Mathf.Abs(Mathf.Cos(q.Wobble + k * 9f)), 1f));
                    // Fades in over the first 0.05 s and out over the last 0.5 s of life.
                    float fade = k < 0.05f ? k / 0.05f : k > life - 0.5f ? Mathf.Clamp01((life - k) / 0.5f) : 1f;
                    q.E.style.opacity = fade;
                }, Ease.Linear, startDelay: delay + R(0f, 0.12f));
                t.OnComplete(p, q => q.E.RemoveFromHierarchy());
            }
            // Removes the host once every piece has finished.
            Tween.Delay(host, delay + 3.4f).OnComplete(host, h => h.RemoveFromHierarchy());
        }

        private static VisualElement Host(VisualElement layer)
        {
            var host = new VisualElement { name = "confetti", pickingMode = PickingMode.Ignore };
            host.style.position = Position.Absolute;
            host.style.left = 0;
            host.style.top = 0;
            host.style.right = 0;
            host.style.bottom = 0;
            layer.Add(host);
            return host;
        }
    }
}
