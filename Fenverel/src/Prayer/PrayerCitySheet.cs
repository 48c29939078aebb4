//==============================================================================
// PrayerCitySheet.cs
//
// The prayer city picker: Auto comes first, then the city catalogue, the Saudi
// cities grouped first and the rest of the region after, one tap to pick. The
// current choice is checked and scrolled into view.
//==============================================================================

using System;

using Fenverel.Core.Loc;
using Fenverel.Core.Settings;
using Fenverel.Core.UI;

using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Prayer
{
  /// <summary>
  /// A city picker sheet that stores the chosen prayer city in AppSettings.PrayerCity and closes.
  /// Build reads the current setting once, where an empty or null value means Auto, then draws a
  /// centred card holding a title and a hidden-scrollbar list: the Auto row, then every
  /// PrayerCities.All entry, with headers placed by index. Only the Auto tap invokes the
  /// constructor's callback. The row for the current city is checked and scrolled into view shortly
  /// after it is built.
  /// </summary>
  public sealed class PrayerCitySheet : Sheet {
    private const float W       = 400;
    private const float H       = 330;
    private const int   SaudiCount = 19;

    public PrayerCitySheet(Action onAuto) { _onAuto = onAuto; }

    protected override void Build()
    {
      // Centres the card across the design width, 30 units from the top.
      const float x = (Stage.DesignWidth - W) / 2, y = 30;
      Panel.Add(Kk.Shadow(x, y, W, H, 24, 10, 0.6f));
      KkBox sheet = new KkBox(KkColors.BgSurface2, KkColors.BgDeep, 22)
                      .Stroke(KkColors.GlassStroke, 1)
                      .Highlight(KkColors.Faint(0.12f));
      Kk.Abs(sheet, x, y, W, H);
      sheet.pickingMode = PickingMode.Position;
      sheet.name = "prayer-city-sheet";
      Panel.Add(sheet);

      var title = Kk.Text(Loc.Tr("settings.g2.picker_title"), 18, KkFont.PushPlayMedium,
                          KkColors.TextPrimary, TextAnchor.MiddleCenter);
      Kk.Abs(title, 20, 12, 360, 30).Fit(11);
      sheet.Add(title);

      var list = new ScrollView(ScrollViewMode.Vertical);
      // The list starts below the title at 50 and is H - 64 tall, leaving the same 14-unit margin
      // at the bottom as at the sides.
      Kk.Abs(list, 14, 50, W - 28, H - 64);
      list.verticalScrollerVisibility   = ScrollerVisibility.Hidden;
      list.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
      list.touchScrollBehavior          = ScrollView.TouchScrollBehavior.Clamped;
      list.mouseWheelScrollSize         = 40;
      sheet.Add(list);
      var content = list.contentContainer;
      string current = AppSettings.PrayerCity;

      var auto = Item("globe", Loc.Tr("settings.g2.picker_auto"),
                      Loc.Tr("settings.g2.picker_auto_sub"), string.IsNullOrEmpty(current));
      auto.name = "prayer-city-auto";
      Kk.Tap(auto, () => {
        AppSettings.PrayerCity = "";
        Close();
        _onAuto?.Invoke();
      });
      content.Add(auto);
      VisualElement picked = null;
      for ( int i = 0; i < PrayerCities.All.Length; i++ ) {
        if ( i == 0 ) content.Add(Group("settings.g2.group_saudi"));
        // The headers depend on position: the catalogue must list its first SaudiCount entries as
        // Saudi cities, and with fewer entries than that the region header never appears.
        if ( i == SaudiCount ) content.Add(Group("settings.g2.group_region"));
        var city = PrayerCities.All[i];
        bool on = city.Id == current;
        // Right-to-left locales show the Arabic name and all others show the English name.
        var row = Item(null, Loc.IsRtl ? city.NameAr : city.NameEn, null, on);
        row.name = "prayer-city-" + city.Id;
        // The city variable is declared inside the loop, so each row's lambda keeps its own city.
        Kk.Tap(row, () => {
          AppSettings.PrayerCity = city.Id;
          Close();
        });
        // If several ids matched, the last matching row would be the one scrolled to.
        if ( on ) picked = row;
        content.Add(row);
      }
      if ( picked != null ) {
        var target = picked;
        // The scroll is delayed 50 ms so the rows have been laid out and ScrollTo finds their
        // positions.
        list.schedule.Execute(() => list.ScrollTo(target)).StartingIn(50);
      }
    }

    //--------------------------------------------------------------------------
    private static VisualElement Group(string key)
    {
      var header = Kk.Text(Loc.Tr(key), 11, KkFont.PushPlayBold, KkColors.Gold300,
                           TextAnchor.MiddleRight);
      header.style.marginTop = 8;
      header.style.marginBottom = 2;
      header.style.paddingLeft = 6;
      header.style.paddingRight = 6;
      // Headers align to the end side of the list and are anchored right, in line with the row
      // labels.
      header.style.alignSelf = KkUi.End;
      return header;
    }

    /// <summary>One picker row: a check column, the title with an optional
    /// second line, and an optional icon.</summary>
    private static VisualElement Item(string icon, string title, string sub, bool on)
    {
      var row = KkUi.Row(0, Align.Center);
      row.style.alignSelf = Align.Stretch;
      row.style.minHeight = 34;
      row.style.marginTop = 3;
      row.style.paddingLeft = 12;
      row.style.paddingRight = 12;
      row.style.paddingTop = 5;
      row.style.paddingBottom = 5;
      row.style.backgroundColor = on
        ? KkColors.WithAlpha(KkColors.Coral, 0.22f)
        : new Color(1, 1, 1, 0.04f);
      Kk.Radius(row, 10);
      if ( on ) Kk.Border(row, KkColors.WithAlpha(KkColors.Coral, 0.7f));
      // The check column keeps a fixed 16-unit width even when empty, so every title starts at the
      // same spot.
      var check = Kk.Text(on ? "✓" : "", 14, KkFont.PushPlayBold, KkColors.TextPrimary,
                          TextAnchor.MiddleCenter);
      check.style.width = 16;
      row.Add(check);
      row.Add(KkUi.Gap(8, 0));
      var labels = KkUi.Column(Align.FlexEnd);
      // The labels take whatever width is left between the check column and the optional icon, and
      // can shrink when space is short.
      labels.style.flexGrow = 1;
      labels.style.flexShrink = 1;
      var t = Kk.Text(title, 13, KkFont.PushPlayBold, KkColors.TextPrimary, TextAnchor.MiddleRight);
      t.Fit(8);
      labels.Add(t);
      if ( sub != null ) {
        var s = Kk.Text(sub, 10, KkFont.PushPlayRegular, KkColors.TextSecondary, TextAnchor.MiddleRight);
        s.Fit(7);
        labels.Add(s);
      }
      row.Add(labels);
      if ( icon != null ) {
        row.Add(KkUi.Gap(8, 0));
        row.Add(KkUi.Icon(icon, 16));
      }
      return row;
    }

    private readonly Action _onAuto;
  }
}
