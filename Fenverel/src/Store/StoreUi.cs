/*
 * Static helpers that build the store's UI Toolkit elements: gradient and gold-foil boxes, rows
 * that flip for right-to-left locales, labels with a fixed text direction, price chips, pills,
 * badges, a gem cluster and a tappable side card. Most builders start from a base element, set
 * fixed pixel sizes and return the element, so calls can nest. LivePrice ties a label to
 * Iap.PricesChanged only while the element is in a panel. It repaints on attach and on every price
 * change.
 */
using System;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Store
{
  public static class StoreUi
  {
    /// <summary>
    /// Applied by SideCard in place of a tap handler when no tap action is given.
    /// </summary>
    public const float OwnedOpacity = 0.55f;

    public static readonly Color GoldFoilTop = KkColors.Hex(0xFFF1C7, 1f);

    public static readonly Color GoldFoilMid = KkColors.Hex(0xF6D79B, 1f);

    public static readonly Color GoldFoilBottom = KkColors.Hex(0xD9A441, 1f);

    public static readonly Color DarkTint = KkColors.Hex(0x12050D, 0.55f);

    public static readonly Color SubscriberTeal = KkColors.Hex(0x3CC8BE, 1f);

    public static readonly Color SubscriberTealDark = KkColors.Hex(0x1D8E8A, 1f);

    /// <summary>
    /// Shifts a CSS gradient angle by -90 degrees before it reaches KkBox; for example 180 becomes
    /// 90 and 143.1 becomes 53.1.
    /// </summary>
    public static float Css(float degrees) => degrees - 90f;

    /// <summary>
    /// Needs at least one stop, since an empty array throws at stops[0]. The first and last colors
    /// go to the constructor. With more than two stops, positions are spread evenly, so three stops
    /// sit at 0, 0.5 and 1, and four at 0, 1/3, 2/3 and 1.
    /// </summary>
    public static KkBox Gradient(float cssAngle, float radius, params Color[] stops)
    {
      KkBox g = new(stops[0], stops[stops.Length - 1], radius, Css(cssAngle));
      if (stops.Length > 2)
      {
        float[] at = new float[stops.Length];
        for (int i = 0; i < stops.Length; i++) at[i] = (float)i / (stops.Length - 1);
        g.Stops(stops, at);
      }
      return g;
    }

    /// <summary>
    /// CSS 180 degrees runs top to bottom, so the three foil colors sit at 0, 0.5 and 1 from the
    /// top.
    /// </summary>
    public static KkBox GoldFoil(float radius) =>
      Gradient(180f, radius, GoldFoilTop, GoldFoilMid, GoldFoilBottom);

    /// <summary>
    /// Under right-to-left locales the row is reversed, so the first child added lands on the
    /// right. A height of zero or less leaves the height unset.
    /// </summary>
    public static VisualElement ReadingRow(float height = 0)
    {
      VisualElement row = Kk.Box();
      row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
      row.style.alignItems = Align.Center;
      if (height > 0) row.style.height = height;
      return row;
    }

    /// <summary>
    /// Uses h for left and right padding and v for top and bottom, then returns the same element so
    /// it can be chained.
    /// </summary>
    public static VisualElement Pad(VisualElement e, float h, float v)
    {
      e.style.paddingLeft = h;
      e.style.paddingRight = h;
      e.style.paddingTop = v;
      e.style.paddingBottom = v;
      return e;
    }

    /// <summary>
    /// The label is forced to left-to-right text direction, and a flexShrink of 0 stops it from
    /// being squeezed narrower than its content.
    /// </summary>
    public static Label Ltr(string text, float size, KkFont font, Color? color = null)
    {
      Label label = Kk.Text(text, size, font, color);
      label.languageDirection = LanguageDirection.LTR;
      label.style.flexShrink = 0;
      return label;
    }

    /// <summary>
    /// Starts from Ltr, then overrides the direction to right-to-left when PriceText.HasArabic
    /// finds Arabic in the text, so the price string reads in its own script's direction.
    /// </summary>
    public static Label PriceLabel(string text, float size, KkFont font, Color color)
    {
      Label label = Ltr(text, size, font, color);
      label.languageDirection = PriceText.HasArabic(text) ? LanguageDirection.RTL : LanguageDirection.LTR;
      return label;
    }

    /// <summary>
    /// Builds a coral pill by default, or a glass fill with a stroke, always 30 high. A positive
    /// width fixes the pill size and gives the label 8 less, so width 100 yields a 92-wide label
    /// passed to Kk.Fit. Otherwise the pill sizes to its text, with horizontal padding on both
    /// sides.
    /// </summary>
    public static VisualElement PriceChip(string label, bool coral = true, float horizontal = 12f, float width = 0)
    {
      VisualElement pill = coral ? KkUi.Coral(12f) : Kk.Solid(KkColors.GlassFillStrong, 12f, KkColors.GlassStroke, 1f);
      pill.style.height = 30;
      pill.style.flexShrink = 0;
      pill.style.justifyContent = Justify.Center;
      pill.style.alignItems = Align.Center;
      if (width > 0) pill.style.width = width;
      else Pad(pill, horizontal, 0f);
      Label text = Kk.Text(label, 13f, KkFont.Body, KkColors.TextPrimary);
      // The label is set right-to-left whatever the text; PriceLabel is the helper that picks the
      // direction from content.
      text.languageDirection = LanguageDirection.RTL;
      if (width > 0)
      {
        text.style.width = width - 8f;
        Kk.Fit(text, 8f);
      }
      pill.Add(text);
      return pill;
    }

    /// <summary>
    /// Binds a label to a text source; the label is root itself or root's first Label descendant.
    /// Returns root unchanged when there is no label or no source.
    /// </summary>
    public static T LivePrice<T>(T root, Func<string> text) where T : VisualElement
    {
      Label label = root as Label ?? root.Q<Label>();
      if (label == null || text == null) return root;
      Action paint = delegate
      {
        // Writes only while the label is attached to a panel.
        if (label.panel != null) label.text = text();
      };
      root.RegisterCallback<AttachToPanelEvent>(delegate
      {
        // Removing the handler before adding it keeps a single subscription if attach fires
        // repeatedly. Calling paint at once shows current prices on every attach.
        Iap.PricesChanged -= paint;
        Iap.PricesChanged += paint;
        paint();
      });
      // Unsubscribes on detach so a removed element stops reacting to price events; the attach
      // callback subscribes it again.
      root.RegisterCallback<DetachFromPanelEvent>(delegate { Iap.PricesChanged -= paint; });
      return root;
    }

    /// <summary>
    /// A radius of 999 far exceeds the 18 height, so the foil pill is fully rounded.
    /// </summary>
    public static VisualElement GoldPill(string label, float horizontal = 8f)
    {
      VisualElement pill = GoldFoil(999f);
      pill.style.height = 18;
      pill.style.flexShrink = 0;
      pill.style.justifyContent = Justify.Center;
      Pad(pill, horizontal, 0f);
      pill.Add(Kk.Text(label, 10f, KkFont.Body, KkColors.TextInverse));
      return pill;
    }

    /// <summary>
    /// MostBought gets a coral pill with primary text. Every other badge value falls through to the
    /// gold pill and the best-value label.
    /// </summary>
    public static VisualElement BadgeRibbon(StoreBadge badge)
    {
      bool most = badge == StoreBadge.MostBought;
      VisualElement pill;
      if (!most)
        pill = Kk.Solid(KkColors.Gold500, 999f);
      else
        pill = KkUi.Coral(999f);
      pill.style.height = 18;
      pill.style.justifyContent = Justify.Center;
      Pad(pill, 8f, 0f);
      string key = most ? "store.badge.mostBought" : "store.badge.bestValue";
      pill.Add(Kk.Text(Loc.Tr(key), 10f, KkFont.Body, most ? KkColors.TextPrimary : KkColors.TextInverse));
      return pill;
    }

    /// <summary>
    /// Places count gem icons in a 90x50 stage, 18 apart and centered as a group, with vertical
    /// offsets alternating 10 and 4. Four or more gems use 34-sized icons. Example: count 3 uses
    /// size 30, spanning 30 + 36 = 66, so lead is (90 - 66) / 2 = 12 and x positions are 12, 30 and
    /// 48. Count 0 adds nothing.
    /// </summary>
    public static VisualElement GemStack(int count)
    {
      VisualElement stage = Kk.Box("gems");
      stage.style.width = 90f;
      stage.style.height = 50f;
      stage.style.flexShrink = 0;
      float icon = count >= 4 ? 34f : 30f;
      float lead = (90f - (icon + 18f * (count - 1))) / 2f;
      for (int i = 0; i < count; i++)
      {
        VisualElement gem = KkUi.Icon("gem", icon);
        Kk.At(gem, lead + 18f * i, i % 2 != 0 ? 4 : 10);
        stage.Add(gem);
      }
      return stage;
    }

    /// <summary>
    /// Fixed 326x126 glass card holding a 96-square gradient art tile with the icon, and a 178-wide
    /// column of title, wrapped caption and coral price chip. With no onTap the card is dimmed to
    /// OwnedOpacity instead of becoming tappable.
    /// </summary>
    public static VisualElement SideCard(string title, string caption, string price, Color tileA, Color tileB, string icon, float iconSize, Action onTap)
    {
      VisualElement card = KkUi.Glass(20f);
      card.style.width = 326f;
      card.style.height = 126f;
      KkBox art = Gradient(143.1f, 16f, tileA, tileB);
      KkUi.Place(art, 216f, 15f, 96f, 96f, 326f);
      art.style.alignItems = Align.Center;
      art.style.justifyContent = Justify.Center;
      VisualElement image = KkUi.Icon(icon, iconSize);
      image.name = "art";
      art.Add(image);
      card.Add(art);
      VisualElement names = KkUi.Column(Align.FlexEnd);
      KkUi.Place(names, 26f, 12f, 178f, 100f, 326f);
      names.style.justifyContent = Justify.Center;
      Label heading = Kk.Text(title, 20f, KkFont.Body, null, TextAnchor.MiddleRight);
      heading.style.height = 28f;
      heading.style.width = 178f;
      Kk.Fit(heading, 10f);
      names.Add(heading);
      Label sub = Kk.Text(caption, 10f, KkFont.Body, KkColors.TextSecondary, TextAnchor.UpperRight, true);
      sub.style.width = 178f;
      sub.style.marginTop = 2;
      sub.style.marginBottom = 6;
      names.Add(sub);
      names.Add(PriceChip(price));
      card.Add(names);
      if (onTap != null) Kk.Tap(card, onTap);
      else card.style.opacity = OwnedOpacity;
      return card;
    }

    /// <summary>
    /// Builds a wrapped, non-shrinking paragraph at a fixed width. Color falls back to secondary
    /// text, and alignment defaults to upper right.
    /// </summary>
    public static Label Paragraph(string text, float size, float width, KkFont font = KkFont.Body, Color? color = null, TextAnchor align = TextAnchor.UpperRight)
    {
      Label label = Kk.Text(text, size, font, color ?? KkColors.TextSecondary, align, wrap: true);
      label.style.width = width;
      label.style.flexShrink = 0;
      return label;
    }

    /// <summary>
    /// Badge size is the font size times 1.75 but never below 13; the default 9 gives 15.75, and 6
    /// is clamped to 13.
    /// </summary>
    public static VisualElement SubscriberBadge(float fontSize = 9f)
    {
      return VipLook.Badge(Mathf.Max(13f, fontSize * 1.75f));
    }
  }
}
