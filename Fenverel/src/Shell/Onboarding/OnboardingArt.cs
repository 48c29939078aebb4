/*
 * Static, stateless helpers that build the layers of an onboarding backdrop. Picture makes a
 * full-size image that ignores clicks, or returns null when no texture matches the name. Scrims
 * adds a sideways gradient and a top-to-bottom vignette to a given backdrop element. Drift loops a
 * slow zoom and shift on an element, and Shade puts a dark shadow under a label.
 */
namespace Fenverel.Shell.Onboarding
{
    using PrimeTween;
    using Fenverel.Core.UI;
    using UnityEngine;
    using UnityEngine.UIElements;
    using static Fenverel.Core.UI.Kk;

    /// <summary>
    /// 开场与登录页共用的底层构件:焦点图、压暗、挪移动效、文字阴影。
    /// 无状态的静态助手。
    /// </summary>
    public static class OnboardingArt
    {
        /// <summary>
        /// Asset names meant for Picture; each is checked with KkUi.HasTex before loading.
        /// </summary>
        public const string IntroA = "intro_a";
        public const string IntroB = "intro_b";
        public const string IntroC = "intro_c";
        public const string Login = "login_bg";

        /// <summary>全屏焦点图层;名字对不上资产就返回 null。</summary>
        public static VisualElement Picture(string name)
        {
            // A null return lets callers skip the layer, so they must check it before passing the
            // result to Drift.
            if (!KkUi.HasTex(name)) return null;

            var img = Kk.Image(KkUi.Tex(name), ScaleMode.ScaleAndCrop);
            img.name = "art-" + name;
            img.Fill();
            img.pickingMode = PickingMode.Ignore;
            // A centred origin makes Drift's scale grow from the middle rather than from the
            // top-left corner.
            img.style.transformOrigin = new StyleTransformOrigin(
                new TransformOrigin(Length.Percent(50), Length.Percent(50)));
            return img;
        }

        /// <summary>
        /// 压暗:横向渐变保证文字可读,<paramref name="darkRight"/> 决定渐变方向,
        /// <paramref name="strength"/> 缩放侧边的暗度;再叠一层上下暗角。
        /// </summary>
        public static void Scrims(VisualElement backdrop, bool darkRight, float strength = 1f)
        {
            var deep = KkColors.BgDeep;
            // darkRight sets the angle to 180 instead of 0, which flips the gradient's direction;
            // strength scales every stop except the last, so strength 0.5 gives 0.47 at the first
            // stop, and alpha is always 0 from 85% onward.
            var side = new KkBox(deep, deep, 0, darkRight ? 180f : 0)
                .Stops(
                    new[]
                    {
                        KkColors.WithAlpha(deep, 0.94f * strength),
                        KkColors.WithAlpha(deep, 0.86f * strength),
                        KkColors.WithAlpha(deep, 0.55f * strength),
                        KkColors.WithAlpha(deep, 0.12f * strength),
                        KkColors.WithAlpha(deep, 0f),
                    },
                    new[] { 0f, 0.3f, 0.5f, 0.68f, 0.85f });
            side.name = "scrim-side";
            side.Fill();
            backdrop.Add(side);

            // 上下暗角:遮住边缘的杂乱区,也给标题一点托底。
            var vignette = new KkBox(deep, deep, 0, 90f)
                .Stops(
                    new[]
                    {
                        KkColors.WithAlpha(deep, 0.35f), KkColors.WithAlpha(deep, 0f),
                        KkColors.WithAlpha(deep, 0f), KkColors.WithAlpha(deep, 0.7f),
                    },
                    new[] { 0f, 0.22f, 0.62f, 1f });
            vignette.name = "scrim-vignette";
            vignette.Fill();
            backdrop.Add(vignette);
        }

        /// <summary>
        /// 极慢的循环挪移:画面缓缓推近并平移,而不是死图。幅度刻意压得很小——
        /// 这不是视差游戏,是有气氛的墙纸。
        /// </summary>
        public static Tween Drift(VisualElement art, float period = 16f)
        {
            // Period is in seconds per full push-in-and-back; cycles -1 repeats forever, so the
            // caller must keep the returned tween to stop it.
            return Tween.Custom(art, 0f, 1f, period, (e, t) =>
            {
                // 用 sin 而非线性:两端减速,循环接缝处不会顿一下。
                var wave = Mathf.Sin(t * Mathf.PI * 2 - Mathf.PI / 2) * 0.5f + 0.5f;
                // At the peak the element is scaled to 1.06 and shifted by -1.2% and -0.8%.
                var zoom = 1f + 0.06f * wave;
                e.style.scale = new StyleScale(new Scale(new Vector2(zoom, zoom)));
                e.style.translate = new StyleTranslate(new Translate(
                    Length.Percent(-1.2f * wave), Length.Percent(-0.8f * wave)));
            }, Ease.Linear, cycles: -1, cycleMode: CycleMode.Restart);
        }

        /// <summary>
        /// 压边的暗色文字阴影,让铺在亮图上的标题保持可读。
        /// </summary>
        public static void Shade(TextElement label, float blur = 10f, float alpha = 0.7f)
        {
            // The shadow is offset 2 units vertically with a near-black colour; alpha controls its
            // opacity.
            label.style.textShadow = new StyleTextShadow(new TextShadow
            {
                offset = new Vector2(0, 2),
                blurRadius = blur,
                color = new Color(0.03f, 0.01f, 0.02f, alpha),
            });
        }
    }
}
