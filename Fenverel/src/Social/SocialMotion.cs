using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social
{
    /// <summary>소셜 화면의 작은 움직임.</summary>
    public static class SocialMotion
    {
        /// <summary>느리게 깜빡이는 라벨 — 끝없이 반복한다.</summary>
        public static Tween Dots(Label l) => Tween.Custom(l, 0f, 1f, 1.2f,
            (e, t) => e.style.opacity = 0.35f + 0.65f * Mathf.Abs(Mathf.Sin(t * Mathf.PI)),
            Ease.Linear, cycles: -1);
    }
}
