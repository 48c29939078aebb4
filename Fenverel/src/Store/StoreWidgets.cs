/*
 * StoreWalletChips shows gem and coin chips fed from WalletStore and animates both on every
 * Changed event. Hold and Release let a caller freeze the display and catch up with a single
 * repaint afterwards. StoreFx builds one-shot PrimeTween effects on a given layer. Burst flies
 * icons from one point to another through a scattered dwell point, removes everything it added,
 * then calls landed. Sparkles places sparkle icons at given spots.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Shell.Data;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Store
{
  /// <summary>
  /// Gems and coins pair, read live from <see cref="WalletStore"/> so any
  /// change to the wallet repaints both at once.
  /// </summary>
  public sealed class StoreWalletChips : VisualElement
  {
    public readonly KkCurrencyChip Gems;

    public readonly KkCurrencyChip Coins;

    /// <summary>
    /// _held defers repaints, and _dirty records that a wallet change arrived during the hold.
    /// </summary>
    private bool _held;
    private bool _dirty;

    public StoreWalletChips(Action onGems, Action onCoins)
    {
      name = "wallet";
      style.flexDirection = FlexDirection.Row;
      style.alignItems = Align.Center;
      Gems = new KkCurrencyChip(gem: true, onGems);
      Coins = new KkCurrencyChip(gem: false, onCoins);
      Add(Gems);
      Add(KkUi.Gap(8));
      Add(Coins);
      // Initial values are set without animation so the chips open at the current balance.
      Gems.Set(WalletStore.Gems, roll: false);
      Coins.Set(WalletStore.Coins, roll: false);
      // Subscribed at construction, before any attach. Attach removes and re-adds the handler to
      // avoid a double subscription, and detach unsubscribes.
      WalletStore.Changed += Repaint;
      RegisterCallback<DetachFromPanelEvent>(delegate { WalletStore.Changed -= Repaint; });
      RegisterCallback<AttachToPanelEvent>(delegate
      {
        WalletStore.Changed -= Repaint;
        WalletStore.Changed += Repaint;
      });
    }

    /// <summary>
    /// While held, a repaint only marks the chips dirty; otherwise both chips animate to the live
    /// balances.
    /// </summary>
    private void Repaint()
    {
      if (_held)
      {
        _dirty = true;
        return;
      }
      Gems.Set(WalletStore.Gems, roll: true);
      Coins.Set(WalletStore.Coins, roll: true);
    }

    /// <summary>
    /// Defers repaints until <see cref="Release"/> is called.
    /// </summary>
    public void Hold() => _held = true;

    /// <summary>
    /// Does nothing unless held. Repaints once if a change was deferred or if either chip no longer
    /// matches the wallet, then clears the flag, so several changes during a hold collapse into one
    /// animation.
    /// </summary>
    public void Release()
    {
      if (!_held) return;
      _held = false;
      if (_dirty || Gems.Value != WalletStore.Gems || Coins.Value != WalletStore.Coins) Repaint();
      _dirty = false;
    }

    /// <summary>
    /// Counts both chips up to the current balance, coins a beat after gems.
    /// </summary>
    public void Intro(float delay = 0f)
    {
      Gems.Intro(WalletStore.Gems, delay);
      Coins.Intro(WalletStore.Coins, delay + 0.05f);
    }
  }

  /// <summary>
  /// Confirms a money exchange landed: discs lift out around the start point,
  /// then curve to the target while shrinking, fading and spinning.
  /// </summary>
  public static class StoreFx
  {
    /// <summary>
    /// The fixed seed makes the random sequence identical each run. The generator is shared, so
    /// each later burst continues that same sequence.
    /// </summary>
    private static readonly System.Random Rng = new System.Random(7);

    private static float R(float a, float b) => a + (float)Rng.NextDouble() * (b - a);

    /// <summary>
    /// Each disc starts hidden at from, offset by half its size to center it, and moves only
    /// through translate, scale and rotate. Starts are staggered 0.035 apart after delay, and last
    /// tracks the latest end. With 14 discs, no delay and a 1.1 duration, the anchor goes and
    /// landed runs at 0.455 + 1.1 + 0.05 = 1.605.
    /// </summary>
    public static void Burst(VisualElement layer, Vector2 from, Vector2 to, string icon, int count = 14, float delay = 0f, Action landed = null)
    {
      VisualElement anchor = Kk.Fill(Kk.Box("burst"));
      layer.Add(anchor);
      float last = 0f;
      for (int i = 0; i < count; i++)
      {
        float size = R(16f, 24f);
        VisualElement icon_ = KkUi.Icon(icon, size);
        icon_.style.position = Position.Absolute;
        icon_.style.left = from.x - size / 2f;
        icon_.style.top = from.y - size / 2f;
        icon_.style.opacity = 0f;
        anchor.Add(icon_);
        float a = R(0f, (float)Math.PI * 2f);
        // The dwell point lies 40 to 110 out at a random angle, with vertical spread scaled by 0.7
        // into an ellipse.
        Vector2 dwellAt = from + new Vector2(Mathf.Cos(a), Mathf.Sin(a) * 0.7f) * R(40f, 110f);
        // The curve's control point sits midway in x, jittered by up to 60. It lies 40 to 120
        // above the higher of dwell and target, taking the smaller y because y grows downward.
        Vector2 ctrl = new Vector2((dwellAt.x + to.x) / 2f + R(-60f, 60f), Mathf.Min(dwellAt.y, to.y) - R(40f, 120f));
        float d = delay + i * 0.035f;
        float dur = R(0.85f, 1.1f);
        last = Mathf.Max(last, d + dur);
        // Only every fourth disc plays the landing cue.
        int n = i;
        float spin = R(-200f, 200f);
        Tween.Custom(icon_, 0f, 1f, dur, delegate (VisualElement el, float t)
        {
          Vector2 off;
          float scale;
          // First 30% of the tween: an ease-out cubic lift from the start to the dwell point, with
          // scale growing from 0.4 to 1.2 and a fade-in over the first 8% of the whole tween.
          if (t < 0.3f)
          {
            float u = 1f - Mathf.Pow(1f - t / 0.3f, 3f);
            off = Vector2.LerpUnclamped(from, dwellAt, u);
            scale = 0.4f + 0.8f * u;
            el.style.opacity = Mathf.Clamp01(t / 0.08f);
          }
          else
          {
            // Remaining 70%: squared progress makes the flight accelerate, and nested lerps trace
            // a quadratic Bezier from dwell through ctrl to the target. Scale falls to 0.55, and
            // opacity drops to 0 over the last 8% of this phase. At t = 0.65, u is 0.5 and becomes
            // 0.25 after squaring.
            float u = (t - 0.3f) / 0.7f;
            u *= u;
            Vector2 a1 = Vector2.Lerp(dwellAt, ctrl, u);
            Vector2 b = Vector2.Lerp(ctrl, to, u);
            off = Vector2.Lerp(a1, b, u);
            scale = Mathf.Lerp(1.2f, 0.55f, u);
            el.style.opacity = u > 0.92f ? (1f - u) / 0.08f : 1f;
          }
          // Position is written as a translate from the original left and top, because the
          // element's absolute position is never changed.
          el.style.translate = new StyleTranslate(new Translate(off.x - from.x, off.y - from.y));
          el.style.scale = new StyleScale(new Scale(new Vector2(scale, scale)));
          el.style.rotate = new StyleRotate(new Rotate(new Angle(spin * t)));
        }, ease: Ease.Linear, startDelay: d).OnComplete(icon_, delegate (VisualElement el)
        {
          el.RemoveFromHierarchy();
          if (n % 4 == 0) Feedback.Play(Cue.Coins);
        });
      }
      // Fires 0.05 after the latest disc's end time, removing the container with any remaining
      // discs, then calling landed.
      Tween.Delay(anchor, last + 0.05f, delegate (VisualElement h)
      {
        h.RemoveFromHierarchy();
        landed?.Invoke();
      });
    }

    /// <summary>
    /// Adds one sparkle icon per tuple at its left and top and at its size, starting at opacity 0.
    /// </summary>
    public static void Sparkles(VisualElement layer, (float left, float top, float size)[] spots, float delay = 0f)
    {
      for (int i = 0; i < spots.Length; i++)
      {
        VisualElement spark = KkUi.Icon("sparkle", spots[i].size);
        Kk.At(spark, spots[i].left, spots[i].top);
        spark.name = "sparkle";
        spark.style.opacity = 0f;
        layer.Add(spark);
      }
    }
  }
}
