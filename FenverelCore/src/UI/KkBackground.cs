/*
 * Paints the app backdrop from a texture computed per pixel in code: a three-stop elliptical
 * gradient with coral and plum glows blended over it. The texture is built on first use and cached
 * in a static field. Apply sets a deep base colour and stretches the texture over the element, so
 * every backdrop shares one texture.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Core.UI
{
    /// <summary>
    /// Backdrop gradient with two soft glows, generated into a 211×98 texture
    /// rather than loaded as an asset.
    /// </summary>
    public static class KkBackground
    {
        private static Texture2D _tex;

        public static void Apply(VisualElement backdrop)
        {
            backdrop.style.backgroundColor = KkColors.BgDeep;
            backdrop.style.backgroundImage = new StyleBackground(Texture());
            backdrop.style.backgroundSize = new BackgroundSize(
                Length.Percent(100), Length.Percent(100));
        }

        public static Texture2D Texture()
        {
            if (_tex != null) return _tex;

            var c0 = KkColors.Hex(0x321025);
            var c1 = KkColors.Hex(0x1A0712);
            var c2 = KkColors.Hex(0x0B0307);
            var coral = KkColors.Hex(0xFF5E5E);
            var plum = KkColors.Hex(0x9B8CFF);

            var px = new Color[211 * 98];
            for (int y = 0; y < 98; y++)
                for (int x = 0; x < 211; x++)
                {
                    // Each pixel samples an 844×392 design space at 4 units per pixel. Y is
                    // flipped because texture row 0 is the bottom, so design Y grows downward like
                    // the layout.
                    float X = (x + 0.5f) * 4f, Y = (98 - y - 0.5f) * 4f;
                    // Elliptical radial gradient in three stops.
                    float sx = (X - 422f) / 468.9f, sy = (Y - 222.9f) / 139.3f;
                    // r is the elliptical distance scaled by 0.85. Example: at the centre (422,
                    // 222.9), r = 0 gives c0; at Y = 362.2 directly below it, r = 0.85, which is
                    // past the 0.55 stop and blends c1 about 0.67 of the way toward c2.
                    float r = Mathf.Clamp01(Mathf.Sqrt(sx * sx + sy * sy) * 0.85f);
                    var g = r < 0.55f
                        ? Color.Lerp(c0, c1, r / 0.55f)
                        : Color.Lerp(c1, c2, (r - 0.55f) / 0.45f);
                    // The two soft glows: coral near the top right, plum near the bottom left.
                    g = Over(g, coral, 0.16f * Soft(X, Y, 780f, 10f, 320f, 190f));
                    g = Over(g, plum, 0.11f * Soft(X, Y, 90f, 370f, 270f, 180f));
                    // Alpha is forced to 1 whatever the blended inputs carry.
                    g.a = 1;
                    px[y * 211 + x] = g;
                }

            _tex = new Texture2D(211, 98, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = "kk-background",
            };
            _tex.SetPixels(px);
            _tex.Apply(false, true);
            return _tex;
        }

        /// <summary>
        /// A Gaussian bump that is 1 at (cx, cy) and about 0.11 one radius away along either axis,
        /// so the 0.16 and 0.11 weights are the glows' peak opacities.
        /// </summary>
        private static float Soft(float x, float y, float cx, float cy, float rx, float ry)
        {
            float dx = (x - cx) / rx, dy = (y - cy) / ry;
            return Mathf.Exp(-(dx * dx + dy * dy) * 2.2f);
        }

        private static Color Over(Color under, Color over, float a)
            => Color.Lerp(under, over, Mathf.Clamp01(a));
    }
}
