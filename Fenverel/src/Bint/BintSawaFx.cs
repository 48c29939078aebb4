/*
 * Plays a celebration lasting about three seconds over the table. Each Play call builds a fresh
 * stage inside a shared layer that ignores input, and schedules all fades with start delays
 * measured from that call. The stage holds a dimming curtain, two glows, two bars, a layered title
 * and a name plate. Unless reduced motion is on, it also adds rings, particle bursts from the
 * shared FxParticles, and a rise-and-shrink of the title. A final scheduled callback stops every
 * tween under the stage and removes it, so overlapping calls each clean up only their own stage.
 */
using Fenverel.Core.UI;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Social;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Bint;

/// <summary>
/// احتفال «سوا!» في مباراة بنت: ستارة تُعتم الطاولة، ضوءان، شريطان أفقيان، العبارة الذهبية،
/// بلاطة باسم اللاعب، وحلقات ونثار ما لم تكن الحركة مخفّفة.
/// </summary>
public sealed class BintSawaFx
{
    /// <summary>
    /// Settle is the delay before the title rises. Total sets the title's final fade, which starts
    /// at 2.7 s, and the stage's removal at 3180 ms.
    /// </summary>
    const float Hero = 1.25f, Settle = 1.0f, Total = 3.1f;

    readonly VisualElement _layer;
    readonly FxParticles _sparks;

    public BintSawaFx(VisualElement parent)
    {
        _layer = Kk.Fill(Kk.Box("bint-sawa-fx"));
        // Because the layer ignores picking, clicks pass through to the table underneath.
        _layer.pickingMode = PickingMode.Ignore;
        parent.Add(_layer);
        _sparks = new FxParticles(_layer, 128);
    }

    public void Play(string name, int tricks)
    {
        // The effect is centred 22 px above the table centre.
        var at = BintLayout.Centre + new Vector2(0, -22);
        var box = Kk.Box("sawa-stage");
        box.pickingMode = PickingMode.Ignore;
        Kk.Fill(box);
        _layer.Add(box);

        bool reduced = KkMotion.Reduced;
        // ستارة تُعتم الطاولة ليبرز الحدث
        var curtain = Kk.Box("sawa-scrim");
        curtain.pickingMode = PickingMode.Ignore;
        curtain.style.position = Position.Absolute;
        // The curtain reaches 600 px past the stage on every side, so it also covers the area
        // beyond the stage bounds.
        curtain.style.left = curtain.style.right = -600;
        curtain.style.top = curtain.style.bottom = -600;
        curtain.style.backgroundColor = new Color(.04f, .01f, .03f, 1f);
        curtain.style.opacity = 0;
        box.Add(curtain);
        // The curtain darkens to 0.62 in 0.25 s, holds, starts fading at 1.35 s, and is clear by
        // 1.9 s.
        KkMotion.Opacity(curtain, 0, .62f, .25f, 0, Ease.OutCubic);
        KkMotion.Opacity(curtain, .62f, 0, .55f, 1.35f, Ease.OutCubic);
        // ضوءان: الذهبي الواسع والأبيض الأقرب
        var glowGold = SpotGlow(at, 560, KkColors.WithAlpha(KkColors.Gold500));
        box.Add(glowGold);
        var glowWhite = SpotGlow(at, 260, KkColors.WithAlpha(Color.white, .9f));
        box.Add(glowWhite);
        KkMotion.Opacity(glowGold, 0, .55f, .30f, 0, Ease.OutCubic);
        KkMotion.Opacity(glowGold, .55f, 0, .50f, 1.4f, Ease.OutCubic);
        KkMotion.Opacity(glowWhite, 0, .5f, .2f, 0, Ease.OutCubic);
        KkMotion.Opacity(glowWhite, .5f, 0, .4f, 1.0f, Ease.OutCubic);
        // شريطا الضوء الأفقيان يحفّان العبارة
        foreach (var bar in new[] { Bar(at.y - 62), Bar(at.y + 62) })
        {
            box.Add(bar);
            // With the origin at the centre, each bar grows from 2% to full width over 0.5 s after
            // 0.08 s, widening from the middle, and starts fading at 1.2 s.
            KkMotion.ScaleTo(bar, 0.02f, 1f, .50f, 0.08f, Ease.OutExpo);
            KkMotion.Opacity(bar, 1, 0, .35f, 1.2f, Ease.OutCubic);
        }
        // «سوا!»
        var word = Kk.Box("sawa-word");
        word.pickingMode = PickingMode.Ignore;
        word.style.position = Position.Absolute;
        // The 420 by 120 title box is centred on the effect point.
        word.style.left = at.x - 210;
        word.style.top = at.y - 60;
        word.style.width = 420;
        word.style.height = 120;
        word.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(50));
        var text = Loc.Tr("bint.table.sawa_title");
        // طبقات: ظلّ أسود، ثم حدّ بلون البرونز، ثم الذهب، ثم الأبيض
        word.Add(WordLayer(text, new Color(0f, 0f, 0f, .55f), 5, 7));
        word.Add(WordLayer(text, KkColors.Hex(0x8a5a10, 1f), 0, 3));
        word.Add(WordLayer(text, KkColors.Gold300, 0, 1.5f));
        word.Add(WordLayer(text, Color.white, 0, 0));
        box.Add(word);
        word.style.opacity = 0;
        KkMotion.Opacity(word, 0, 1, .12f, 0, Ease.OutCubic);
        // Under reduced motion the title starts at scale 1, so it fades in without the zoom from
        // 2.4.
        KkMotion.ScaleTo(word, reduced ? 1f : 2.4f, 1f, .5f, 0, Ease.OutBack);
        // بلاطة الاسم تحت الشريطين
        var plate = Kk.Box("sawa-plate");
        plate.pickingMode = PickingMode.Ignore;
        plate.style.position = Position.Absolute;
        plate.style.left = at.x - 150;
        plate.style.top = at.y + 76;    // تحت الشريطين الأفقيّين (±62)
        plate.style.width = 300;
        plate.style.height = 36;
        plate.style.backgroundColor = new StyleColor(new Color(0.17f, 0.07f, 0.14f, .94f));
        Kk.Radius(plate, 18);
        Kk.Border(plate, KkColors.Gold500, 1.5f);
        plate.style.justifyContent = Justify.Center;
        plate.style.alignItems = Align.Center;
        var label = Kk.Text(Loc.Tr("bint.table.sawa_sub", name, tricks), 15, KkFont.Cairo, KkColors.Gold300, TextAnchor.MiddleCenter);
        Kk.Fill(label);
        plate.Add(label);
        box.Add(plate);
        plate.style.opacity = 0;
        KkMotion.Opacity(plate, 0, 1, .22f, .35f, Ease.OutCubic);
        // The plate rises 14 px while fading in from 0.35 s, and fades out from 2.15 s to 2.5 s.
        KkMotion.Translate(plate, new Vector2(0, 14), Vector2.zero, .30f, 0.35f, Ease.OutCubic);
        KkMotion.Opacity(plate, 1, 0, .35f, 2.15f, Ease.OutCubic);
        if (!reduced)
        {
            // The three rings start at 0, 0.18 and 0.36 s.
            Ring(box, at, 0f);
            Ring(box, at, .18f);
            Ring(box, at, .36f);
            // نثار: دفعة رئيسية ثم دفعتان صغيرتان يساراً ويميناً
            _layer.schedule.Execute(() => _sparks.Burst(at, 70, 340)).StartingIn(120);
            _layer.schedule.Execute(() => _sparks.Burst(at + new Vector2(-150, 0), 26, 190)).StartingIn(380);
            _layer.schedule.Execute(() => _sparks.Burst(at + new Vector2(150, 0), 26, 190)).StartingIn(440);
            // العبارة تصعد نحو الأعلى وتصغر
            var up = new Vector2(0, -(at.y - 64));
            // After Settle (1 s) the title eases upward over 0.5 s with SmoothStep while its scale
            // drops from 1 to 0.5.
            Tween.Custom(word, 0f, 1f, Settle * .5f, (e, t) =>
            {
                float k = Mathf.SmoothStep(0, 1, t);
                e.style.translate = new StyleTranslate(new Translate(0, up.y * k));
                float s = Mathf.Lerp(1.0f, .50f, k);
                e.style.scale = new StyleScale(new Scale(new Vector2(s, s)));
            }, Ease.Linear, startDelay: Settle);
        }
        // The title fades over its last 0.4 s, from 2.7 s to 3.1 s.
        KkMotion.Opacity(word, 1, 0, 0.4f, Total - 0.4f, Ease.OutCubic);

        Feedback.Buzz(Haptic.Success);

        // The stage is removed 80 ms after Total, at 3180 ms, once every tween above has ended.
        _layer.schedule.Execute(() =>
        {
            KkMotion.StopTree(box);
            box.RemoveFromHierarchy();
        }).StartingIn((long)(Total * 1000) + 80);
    }

    /// <summary>ضوء دائري حول النقطة.</summary>
    static VisualElement SpotGlow(Vector2 at, float d, Color c)
    {
        // The glow is a d by d square centred on the point. It starts invisible and relies on the
        // caller's opacity tweens.
        var glow = KkUi.Glow(c);
        glow.pickingMode = PickingMode.Ignore;
        glow.style.position = Position.Absolute;
        glow.style.left = at.x - d / 2;
        glow.style.top = at.y - d / 2;
        glow.style.width = d;
        glow.style.height = d;
        glow.style.opacity = 0;
        return glow;
    }

    /// <summary>مسطرة أفقية تتّسع من المنتصف.</summary>
    static VisualElement Bar(float y)
    {
        var bar = Kk.Box("sawa-bar");
        bar.pickingMode = PickingMode.Ignore;
        bar.style.position = Position.Absolute;
        // The bar is 520 px wide and centred on the table centre, which matches at.x because Play
        // offsets the point only vertically.
        bar.style.left = BintLayout.Centre.x - 260;    // أعرض من العبارة
        bar.style.top = y;
        bar.style.width = 520;
        bar.style.height = 3;
        Kk.Radius(bar, 2);
        bar.style.backgroundColor = new StyleColor(KkColors.Gold300);
        bar.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(50));
        return bar;
    }

    /// <summary>طبقة واحدة من العبارة، مكبّرة بمقدار <paramref name="grow"/> ومزاحة رأسياً.</summary>
    static VisualElement WordLayer(string text, Color color, float dy, float grow)
    {
        // Each layer's font grows by twice grow, and its box extends grow on every side while dy
        // shifts it down. With grow 1.5 the font is 107.
        var t = Kk.Text(text, 104f + grow * 2, KkFont.Title, color, TextAnchor.MiddleCenter, wrap: false);
        t.style.position = Position.Absolute;
        t.style.left = -grow; t.style.right = -grow;
        t.style.top = dy - grow; t.style.bottom = -dy - grow;
        return t;
    }

    /// <summary>موجة ضوء تتّسع وتشفّ.</summary>
    static void Ring(VisualElement box, Vector2 at, float delay)
    {
        var ring = Kk.Box("sawa-ring");
        ring.pickingMode = PickingMode.Ignore;
        ring.style.position = Position.Absolute;
        ring.style.left = at.x - 100;
        ring.style.top = at.y - 100;
        ring.style.width = 200;
        ring.style.height = 200;
        Kk.Radius(ring, 100);
        Kk.Border(ring, KkColors.WithAlpha(KkColors.Gold300, 0.95f), 3);
        ring.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(50));
        ring.style.opacity = 0;
        // Index 1 places each ring directly after the curtain and beneath everything else, so each
        // later ring also sits beneath the earlier ones.
        box.Insert(1, ring);    // بعد الستارة وتحت العبارة
        // Each ring scales from 0.3 to 3.2 over 0.9 s, from 60 px to 640 px across.
        KkMotion.ScaleTo(ring, .3f, 3.2f, .90f, delay, Ease.OutCubic);
        Tween.Custom(ring, 0f, 1f, .90f, (e, t) =>
        {
            // Opacity rises over the first tenth of the tween and then falls linearly. At t = 0.55
            // it is 1 - 0.45 / 0.9 = 0.5.
            e.style.opacity = t < .1f ? t / .1f : 1 - (t - .1f) / .9f;
        }, Ease.Linear, startDelay: delay);
    }
}
