//==============================================================================
// WinStreakPanel.cs (PostMatchVictory/streak)
//
// The match win-streak, shown right after a WIN: the backdrop photo under a
// dark plate and a warm glow, then the flame, the title, a motivational
// subtitle, your fire journey (the last 10 wins) with the reward milestones
// below it, and the Share / Rematch pair.
//==============================================================================

using System;

using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;

using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Progress
{
  /// <summary>
  /// Builds a post-win overlay that shows a win streak and decides, from the streak alone, which
  /// track cells are lit and which reward pills are locked, reached or passed. The constructor
  /// builds the whole tree: the backdrop photo, top and bottom shades, a dark plate and a glow,
  /// then a centred column holding the flame, title, optional subtitle, ten-cell track, milestone
  /// row and Share and Rematch buttons. It stays static until Enter runs the entrance motions on
  /// the flame, track, glow and Rematch button that the constructor kept in fields.
  /// WinStreakDevScreen builds the panel in Build and calls Enter from OnEnter, so Build must come
  /// first.
  /// </summary>
  public sealed class WinStreakPanel : VisualElement {
    public const int Cells = 10;
    /// <summary>
    /// CoinsAt, ShieldAt and ChestAt give the gold ring on track cells and each pill's state;
    /// ChestAt equals Cells, so the chest marks the last cell, while Coins and ShieldGems only
    /// appear as numbers in pill text.
    /// </summary>
    public const int CoinsAt = 3;
    public const int Coins = 300;
    public const int ShieldAt = 5;
    public const int ShieldGems = 10;
    public const int ChestAt = 10;

    //--------------------------------------------------------------------------
    public WinStreakPanel( int winStreak, Action onRematch, Action onShare = null )
    {
      _streak = winStreak;
      name    = "win-streak";
      this.Abs( 0, 0, Stage.DesignWidth, 390 );
      pickingMode             = PickingMode.Position;
      style.overflow          = Overflow.Hidden;
      Add(Kk.Image(KkUi.Tex("majlis_streak"), ScaleMode.ScaleAndCrop).Fill());

      KkBox sky = Kk.Abs(new KkBox(new Color(0.05f, 0.03f, 0.02f, 0.45f), new Color(0.05f, 0.03f, 0.02f, 0f), 0, 180, false),
                         0, 0, Stage.DesignWidth, 70);
      Add(sky);
      // Starts at 281 with height 109, so this shade ends at 390, the panel's bottom edge, the
      // mirror of the 70-unit sky shade at the top.
      KkBox ground = Kk.Abs(new KkBox(new Color(0.05f, 0.03f, 0.02f, 0f), new Color(0.05f, 0.03f, 0.02f, 0.55f), 0, 180, false),
                            0, 281, Stage.DesignWidth, 109);
      Add(ground);
      //  A heavy solid plate over the whole photo: it mutes the photo's own
      //  faces and bright window behind the copy and the journey strip.
      var plate = Kk.Fill(Kk.Box(null));
      plate.style.backgroundColor = new Color(0.02f, 0.012f, 0.016f, 0.55f);
      Add(plate);

      // A 560-unit square centred on the design width (left edge at W/2 - 280) and lifted 150
      // units above the top, so the hidden overflow clips it to a warm bloom behind the flame.
      _glow = Kk.Abs(KkUi.Glow(new Color(1, 0.55f, 0.25f, 0.5f)), Stage.DesignWidth / 2f - 280, -150, 560, 560);
      Add(_glow);
      // Ends the tree's motions when the panel is detached, so the tweens Enter starts do not
      // outlive it.
      RegisterCallback<DetachFromPanelEvent>(_ => KkMotion.StopTree(this));

      _column = Kk.Abs(Kk.Box("column"), 112, 27, 620, 360);
      _column.style.alignItems = Align.Center;
      Add(_column);

      _fire = KkUi.Icon("fire", 64);
      _column.Add(_fire);
      _column.Add(KkUi.Gap(0, 10));
      var title = Kk.Text(Loc.Tr("progress.streak.title", Loc.Number(winStreak)),
                          34, KkFont.PushPlayMedium, KkColors.TextPrimary, TextAnchor.MiddleCenter)
                   .Fixed(620, 38);
      title.style.textShadow = new TextShadow { color = new Color(0, 0, 0, 0.7f), offset = new Vector2(0, 2), blurRadius = 8 };
      title.Fit(16);
      _column.Add(title);
      // A streak of zero or less gets no subtitle, and the track follows the title directly after
      // one gap.
      if ( winStreak > 0 ) {
        _column.Add(KkUi.Gap(0, 10));
        var sub = Kk.Text(Subtitle(winStreak), 16, KkFont.PushPlayLight, KkColors.TextPrimary,
                          TextAnchor.MiddleCenter).Fixed(620, 24);
        sub.style.textShadow = new TextShadow { color = new Color(0, 0, 0, 0.7f), offset = new Vector2(0, 2), blurRadius = 8 };
        sub.Fit(9);
        _column.Add(sub);
      }
      _column.Add(KkUi.Gap(0, 10));
      _track = Track(winStreak);
      _column.Add(_track);
      _column.Add(KkUi.Gap(0, 10));
      _column.Add(Milestones(winStreak));
      _column.Add(KkUi.Gap(0, 10));

      var buttons = Kk.Box("buttons");
      buttons.style.flexDirection  = FlexDirection.Row;
      buttons.style.width          = 340;
      buttons.style.justifyContent = Justify.SpaceBetween;
      string shareText = Loc.Tr("progress.streak.share_text", Loc.Number(winStreak));
      buttons.Add(new KkButton(Loc.Tr("progress.streak.share"),
                               onShare ?? (() => ProgressShare.Share(this, shareText)),
                               ButtonStyle.Secondary, 166, 40, 14, 14, KkFont.PushPlayBold, Cue.UiTap));
      _rematch = new KkButton(Loc.Tr("progress.streak.rematch"),
                              onRematch ?? (() => Feedback.Play(Cue.MatchWin)),
                              ButtonStyle.Primary, 166, 40, 14, 14, KkFont.PushPlayBold, Cue.Confirm);
      buttons.Add(_rematch);
      _column.Add(buttons);
    }

    //--------------------------------------------------------------------------
    /// <summary>The win count in words: its own key for 1 to 10, a shared key
    /// with the number for any other count.</summary>
    private static string Count(int n)
    {
      // For example, 7 uses the key matches_7, while 12, 0 or a negative count use matches_many
      // with the number filled in.
      return n >= 1 && n <= 10 ? Loc.Tr("progress.streak.matches_" + n) : Loc.Tr("progress.streak.matches_many", Loc.Number(n));
    }

    private static string Subtitle(int n)
    {
      // From 5 wins on, the count is wrapped in the shield line; this threshold is a literal, so
      // changing ShieldAt does not move it.
      return n < 5 ? Count(n) : Loc.Tr("progress.streak.sub_shield", Count(n));
    }

    //--------------------------------------------------------------------------
    /// <summary>The journey: 10 compact cells, RTL, the earned ones lit coral
    /// with the flame, the reward ones gold-ringed, the rest locked.</summary>
    private static VisualElement Track(int streak)
    {
      var strip = Kk.Box("track");
      strip.style.flexDirection = FlexDirection.Row;
      // Counts down from Cells to 1, so cell 10 is added first and cell 1 last, which makes the
      // journey read right to left in a left-to-right row.
      for ( int n = Cells; n >= 1; n-- ) {
        bool earned   = n <= streak;
        // Reward cells keep the gold ring whether or not they are earned; with a streak of 4,
        // cells 1 to 4 are lit and cell 3 is also gold-ringed.
        bool reward   = n == CoinsAt || n == ShieldAt || n == ChestAt;
        var cell = Kk.Solid(earned ? KkColors.WithAlpha(KkColors.Coral, 0.30f) : KkColors.GlassDark, 12,
                            reward ? KkColors.Gold500 : KkColors.GlassStroke, 1);
        cell.style.width = 50;
        cell.style.height = 58;
        cell.style.alignItems = Align.Center;
        cell.style.justifyContent = Justify.Center;
        cell.Add(earned ? KkUi.Icon("fire", 24) : KkUi.Icon("lock", 16));
        cell.Add(KkUi.Gap(0, 2));
        var num = Kk.Text(Loc.Number(n), 14, KkFont.PushPlayBold,
                          earned ? KkColors.TextPrimary : KkColors.TextSecondary,
                          TextAnchor.MiddleCenter);
        // Keeps the digits left to right even when the locale runs right to left.
        num.languageDirection = LanguageDirection.LTR;
        cell.Add(num);
        strip.Add(cell);
        // Gaps go only between cells, giving 10 × 50 + 9 × 6 = 554 units, which fits inside the
        // 620-unit column.
        if ( n > 1 ) strip.Add(KkUi.Gap(6, 0));
      }
      return strip;
    }

    //--------------------------------------------------------------------------
    /// <summary>The reward waypoints: the chest at 10, the shield at 5, the
    /// coins at 3 - each a small pill, gold-ringed when just reached and
    /// checked once passed.</summary>
    private static VisualElement Milestones(int streak)
    {
      var row = Kk.Box("milestones");
      row.style.flexDirection = FlexDirection.Row;
      // Chest, shield, coins in that order, so the smallest threshold sits rightmost, under the
      // start of the track.
      row.Add(Pill(streak, ChestAt,  Loc.Tr("progress.streak.m_chest", Loc.Number(ChestAt)),    "package"));
      row.Add(KkUi.Gap(8, 0));
      row.Add(Pill(streak, ShieldAt, Loc.Tr("progress.streak.m_shield", Loc.Number(ShieldAt), Loc.Number(ShieldGems)), "shield"));
      row.Add(KkUi.Gap(8, 0));
      row.Add(Pill(streak, CoinsAt,  Loc.Tr("progress.streak.m_coins", Loc.Number(CoinsAt), Loc.Number(Coins)),    "gold"));
      return row;
    }

    private static VisualElement Pill(int streak, int at, string text, string reachedIcon)
    {
      // A pill is reached only at the exact count and passed above it; with a streak of 5 the
      // shield is reached, the coins passed and the chest locked.
      bool got  = streak == at;
      bool done = streak > at;
      var color = got ? KkColors.TextPrimary : done ? KkColors.StateSuccess : KkColors.TextSecondary;
      var pill  = Kk.Solid(got ? PUi.GoldTint : KkColors.GlassDark, 13, null, 1);
      // The ring is added only when reached, since the pill is created with no border colour.
      if ( got ) Kk.Border(pill, KkColors.Gold500);
      pill.style.flexDirection = FlexDirection.Row;
      pill.style.alignItems    = Align.Center;
      pill.style.height        = 26;
      pill.style.paddingLeft   = 10;
      pill.style.paddingRight  = 10;
      var label = Kk.Text(text, 12, KkFont.PushPlayRegular, color);
      label.style.flexShrink = 0;
      pill.Add(label);
      pill.Add(KkUi.Gap(5, 0));
      // Passed pills show a check in the success colour, the reached pill shows its reward icon,
      // and lower pills show a lock.
      pill.Add(done ? PUi.Check(color) : got ? KkUi.Icon(reachedIcon, 16) : KkUi.Icon("lock", 14));
      return pill;
    }

    //--------------------------------------------------------------------------
    public void Enter()
    {
      //  Restraint: no per-frame particles, and the one flame is already
      //  several glow layers. The entrance is the panel fading in, the flame
      //  popping, then the journey cells rising one after another.
      KkMotion.Opacity(this, 0, 1, 0.24f, 0);
      KkMotion.Pop(_fire, 0.12f, 0.40f, 0.5f);
      // The track's children include the gap elements as well as the cells, and all of them are
      // staggered.
      KkMotion.RiseChildren(_track, 0.20f, 14, 0.04f);
      Feedback.Play(Cue.SceneWhoosh);
      _rematch.Shimmer();
      KkMotion.Glow(_glow, 0.6f, 1, 0.05f, 2.4f);
    }

    private readonly int            _streak;
    private readonly VisualElement  _column;
    private readonly VisualElement  _fire;
    private readonly VisualElement  _glow;
    private readonly VisualElement  _track;
    private readonly KkButton       _rematch;
  }

  /// <summary>Dev preview: the panel on its own screen; Rematch goes back.</summary>
  public sealed class WinStreakDevScreen : KkScreen {
    public WinStreakDevScreen(int streak) { _streak = streak; }

    public override void Build()
    {
      // Rematch goes back through the router; Share stays null, so the default share is used.
      _panel = new WinStreakPanel(_streak, () => Router.Pop());
      Root.Add(_panel);
    }

    /// <summary>
    /// Relies on Build having already created the panel.
    /// </summary>
    public override void OnEnter() { _panel.Enter(); }

    private readonly int        _streak;
    private WinStreakPanel      _panel;
  }
}
