/*
 * Builds the membership side panel beside a perks panel and keeps it in step with the subscription
 * service and the store's prices. The constructor paints at once, then Reload fetches the catalog
 * and status together; until both are ready the side column shows a loading, signed-out or
 * unreachable message instead of plans. Static events from SubscriptionService and Iap trigger
 * partial repaints of the hero, plan tiles and call-to-action, and every async path checks _alive
 * so nothing paints after Dispose. A plan tap only changes _selected and repaints; the button
 * opens a confirmation sheet, whose result comes back through Bought.
 */
using System;
using System.Globalization;
using Fenverel.Core.Loc;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Shell;
using Fenverel.Shell.Data;
using Fenverel.Table;
using UnityEngine;
using UnityEngine.UIElements;
using PrimeTween;

namespace Fenverel.Store {
public sealed class SubscriptionsView : VisualElement {
  /// <summary>
  /// Perks take x 0 to 304 and the side column x 316 to 756, so 304 + 12 of gap + 440 fill Width
  /// exactly.
  /// </summary>
  const float Width = 756f;
  const float SideW = 440f;
  const float PerksW = 304f;
  const float Pad = 14f;
  const float CardGap = 10f;
  const float CaptionH = 14f;
  const float LinksH = 20f;
  /// <summary>
  /// Two ends of the side backdrop's vertical gradient; Backdrop adds a middle stop between them.
  /// </summary>
  static readonly Color BgTop = KkColors.Hex(0x4A1230);
  static readonly Color BgBottom = KkColors.Hex(0x16040E);
  static readonly Color PriceGold = KkColors.Hex(0xFFD25E);
  static readonly Color Cream = KkColors.Hex(0xFFF3DF);
  static readonly Color Mauve = KkColors.Hex(0xE2CDD6);
  static readonly Color GlowGold = KkColors.Hex(0xFFC23C);

  /// <summary>Preview data: skips the network.</summary>
  public sealed class Fixture {
    public SubscriptionCatalog Catalog;
    public SubscriptionStatus Status;
  }

  readonly ShellScreen _host;
  readonly float _height;
  readonly string _focus;
  readonly Fixture _fixture;

  /// <summary>
  /// Whether catalog and status have arrived; every paint method branches on it, and only Ready
  /// shows plans.
  /// </summary>
  SubscriptionsLoad _load;
  /// <summary>
  /// Last catalog that loaded; a failed reload leaves it in place rather than clearing it.
  /// </summary>
  SubscriptionCatalog _catalog;
  /// <summary>
  /// Id of the highlighted plan; cleared by Reload when the catalog no longer has it, and refilled
  /// by DefaultSelection.
  /// </summary>
  string _selected;

  /// <summary>
  /// Section roots rebuilt by each repaint; plans, CTA and footer are null whenever the screen is
  /// not Ready, and each painter returns early on null.
  /// </summary>
  VisualElement _side;
  VisualElement _hero;
  VisualElement _plans;
  VisualElement _cta;
  VisualElement _footer;
  VipPerksPanel _perks;
  /// <summary>The Restore Purchases link, shown with the rest of the footer links.</summary>
  VisualElement _restore;
  /// <summary>
  /// Re-entry guard for Restore, also read by PaintFooter so a footer repaint mid-restore keeps the
  /// link dimmed.
  /// </summary>
  bool _restoring;
  /// <summary>
  /// Cleared by Dispose; async results and event handlers check it before touching the UI.
  /// </summary>
  bool _alive = true;

  public SubscriptionsView(ShellScreen host, float height, string focusPerk = null,
      Fixture fixture = null) {
    _host = host;
    _height = height;
    _focus = focusPerk;
    _fixture = fixture;
    pickingMode = PickingMode.Ignore;

    // Static events keep this view reachable until Dispose removes the handlers, so a host must
    // call Dispose when the screen closes.
    SubscriptionService.Changed += OnStatus;
    Iap.PricesChanged += OnPrices;
    // Set before the first Paint so a preview shows plans straight away instead of a loading
    // message.
    if (_fixture != null) {
      _load = SubscriptionsLoad.Ready;
      _catalog = _fixture.Catalog;
    }
    Paint();
    Reload();
  }

  /// <summary>
  /// Layout stacks upward from the bottom edge. At height 320 (tall): cards 104, CTA 44, links at
  /// 294, caption at 278, CTA at 228, cards at 109, hero 93 high. At 280: links at 254, caption
  /// 238, CTA 194, cards 91, hero 75.
  /// </summary>
  bool Tall => _height >= 300f;
  float CardH => Tall ? 104 : 88;
  float CtaH => Tall ? 44 : 38;
  float LinksY => _height - 6f - LinksH;
  float CaptionY => LinksY - 2f - 14f;
  float CtaY => CaptionY - 6f - CtaH;
  float CardsY => CtaY - 15f - CardH;
  float HeroH => CardsY - 16f;
  float CrownSize => Tall ? 84 : 64;
  /// <summary>
  /// The crown sits at the column's right edge and is vertically centered in the hero with a
  /// 3-pixel drop; tall gives x 344, y 7.5.
  /// </summary>
  float CrownX => SideW - Pad - CrownSize + 2f;
  float CrownY => (HeroH - CrownSize) / 2f + 3f;
  SubscriptionStatus Status => _fixture != null ? _fixture.Status : SubscriptionService.Mine;
  /// <summary>
  /// A null status matches neither pattern, so it counts as neither active nor ended.
  /// </summary>
  bool Active => Status is { Active: true };
  /// <summary>
  /// Ended means the member was subscribed before and lapsed, which switches the pitch to the
  /// come-back wording.
  /// </summary>
  bool Ended => Status is { Active: false, LastExpiredAt: not null };
  /// <summary>A subscription bought at Apple or Google belongs to its store account, so it is
  /// managed there.</summary>
  bool StoreManaged => Active && Iap.Enabled && Iap.Store.CanRestore;
  /// <summary>
  /// Buying needs a loaded catalog plus either real in-app purchases or a catalog that allows demo
  /// purchases.
  /// </summary>
  bool CanBuy => _catalog != null && (Iap.Enabled || _catalog.DemoPurchases);

  public void Dispose() {
    _alive = false;
    SubscriptionService.Changed -= OnStatus;
    Iap.PricesChanged -= OnPrices;
    _perks?.Dispose();
  }

  void OnPrices() {
    // The store priced a plan a moment after it loaded: redraw the prices only.
    if (_alive && _load == SubscriptionsLoad.Ready && _plans != null) {
      PaintPlans();
      PaintCta(false);
    }
  }

  void OnStatus() {
    if (!_alive) return;
    // The hero exists in every load state, so it repaints even when the plans are not shown.
    PaintHero(true);
    if (_load == SubscriptionsLoad.Ready) {
      PaintPlans();
      PaintCta(false);
    }
  }

  // * LOGIC: catalog + status.
  /// <summary>Loads the catalog and the status together. The screen waits for both: a plan and
  /// its discount do not make sense one without the other.</summary>
  public async void Reload() {
    if (_fixture != null) return;
    // A reload over an already Ready screen keeps the current plans visible; only a first or
    // failed load shows the loading message.
    if (_load != SubscriptionsLoad.Ready) { _load = SubscriptionsLoad.Loading; PaintSide(); }
    SubscriptionsLoad load;
    SubscriptionCatalog catalog;
    try { (load, catalog) = await SubscriptionService.Load(); }
    catch (Exception e) {
      Debug.LogWarning($"[Subscriptions] {e.Message}");
      load = SubscriptionsLoad.Unreachable;
      catalog = null;
    }
    if (!_alive) return;
    // A full repaint with the entrance animation runs when the screen enters or leaves the Ready
    // state; a Ready-to-Ready refresh repaints sections in place so the layout does not jump.
    bool firstPaint = _load != SubscriptionsLoad.Ready || load != SubscriptionsLoad.Ready;
    _load = load;
    if (catalog != null) _catalog = catalog;
    if (_selected != null && (_catalog == null || _catalog.ById(_selected) == null)) _selected = null;
    if (firstPaint) { PaintSide(); Enter(); }
    else {
      PaintHero(false);
      PaintPlans();
      PaintCta(false);
      PaintFooter();
    }
  }

  // * PAINT.
  void Paint() {
    // Tears everything down, including the previous perks panel, so Paint can run more than once.
    KkMotion.StopTree(this);
    Clear();
    _perks?.Dispose();
    _perks = new VipPerksPanel(_host, _focus, PerksW);
    _perks.Place(0f, 0f, PerksW, _height, Width);
    Add(_perks);

    _side = Kk.Box("side");
    _side.pickingMode = PickingMode.Ignore;
    _side.Place(316f, 0f, SideW, _height, Width);
    Add(_side);
    PaintSide();
    Enter();
  }

  /// <summary>
  /// Each plan tile's first timing value grows by 0.07 over the one before, so the tiles come in
  /// one after another, ahead of the CTA and footer.
  /// </summary>
  void Enter() {
    if (_hero != null) KkMotion.Pop(_hero, 0.02f, 0.9f, 0.4f);
    if (_plans != null) {
      int i = 0;
      foreach (var child in _plans.Children()) KkMotion.Rise(child, 0.10f + 0.07f * i++, 22f, 0.42f);
    }
    if (_cta != null) KkMotion.Rise(_cta, 0.34f, 14f, 0.34f);
    if (_footer != null) KkMotion.Opacity(_footer, 0f, 1f, 0.40f, 0.42f);
  }

  void PaintSide() {
    KkMotion.StopTree(_side);
    _side.Clear();
    _side.Add(Backdrop());

    _hero = Kk.Box("hero");
    Kk.Abs(_hero, 0f, 0f, SideW, HeroH);
    _side.Add(_hero);
    PaintHero();

    float colY = HeroH + 8f;
    // Any state other than Ready with a catalog replaces plans, CTA and footer with one message
    // box filling the column below the hero.
    if (_load != SubscriptionsLoad.Ready || _catalog == null) {
      var msg = Unready(_height - colY - CardGap);
      Kk.Abs(msg, Pad, colY, SideW - 2 * Pad, _height - colY - CardGap);
      _side.Add(msg);
      // Nulling these makes OnPrices, OnStatus, PaintCta and PaintFooter skip sections that do not
      // exist.
      _plans = _cta = null; _footer = null;
      return;
    }
    // Runs before the plans paint so a tile is already selected on first show.
    DefaultSelection();
    // A hairline 17 pixels above the cards, transparent at both ends and strongest in the middle.
    var seam = new KkBox(KkColors.WithAlpha(GlowGold, 0f), KkColors.WithAlpha(GlowGold, 0f), 0f, 0f)
      .Stops(new[] { KkColors.WithAlpha(GlowGold, 0f), KkColors.WithAlpha(GlowGold, 0.85f), KkColors.WithAlpha(GlowGold, 0f) },
        new[] { 0f, 0.50f, 1f });
    seam.pickingMode = PickingMode.Ignore;
    Kk.Abs(seam, Pad, CardsY - 17f, SideW - 2 * Pad, 1.5f);
    _side.Add(seam);
    _plans = Kk.Box("plans");
    _plans.pickingMode = PickingMode.Ignore;
    Kk.Abs(_plans, 0f, CardsY, SideW, CardH);
    _side.Add(_plans);
    PaintPlans();

    _cta = Kk.Box("cta");
    Kk.Abs(_cta, Pad, CtaY, SideW - 2 * Pad, CtaH);
    _side.Add(_cta);
    PaintCta(false);

    _footer = Kk.Box("footer");
    Kk.Abs(_footer, Pad, CaptionY, SideW - 2 * Pad, _height - CaptionY - 4f);
    _side.Add(_footer);
    PaintFooter();
  }

  VisualElement Backdrop() {
    var root = Kk.Fill(Kk.Box("paywall-bg"));
    root.pickingMode = PickingMode.Ignore;
    Kk.Radius(root, LinksH);
    root.style.overflow = Overflow.Hidden;

    var bg = new KkBox(BgTop, BgBottom, LinksH, 90f).Stops(
      new[] { BgTop, KkColors.Hex(0x2A0819), BgBottom }, new[] { 0f, 0.45f, 1f });
    Kk.Fill(bg);
    root.Add(bg);

    var waves = KkUi.Tex("vip_waves");
    if (waves != null) {
      var art = Kk.Image(waves, ScaleMode.StretchToFill);
      Kk.Fill(art);
      art.style.opacity = 0.42f;
      art.pickingMode = PickingMode.Ignore;
      root.Add(art);
    }

    // Glow and rays share the crown's center, so they stay behind it whatever CrownSize is; tall
    // gives a glow square of 268.8.
    float cx = Kk.Dx(CrownX, CrownSize, SideW) + CrownSize / 2f;
    var glow = KkUi.Glow(KkColors.WithAlpha(GlowGold, 0.45f));
    Kk.Abs(glow, cx - CrownSize * 1.6f, CrownY + CrownSize / 2f - CrownSize * 1.6f,
      CrownSize * 3.2f, CrownSize * 3.2f);
    root.Add(glow);
    root.Add(VipLook.SpinningRays(cx, CrownY + CrownSize / 2f, CrownSize * 3.1f, 24f));

    var rail = Kk.Fill(Kk.Solid(new Color(0, 0, 0, 0), LinksH, VipLook.FoilLow.WithAlpha(0.35f)));
    rail.pickingMode = PickingMode.Ignore;
    root.Add(rail);
    return root;
  }

  VisualElement Unready(float h) {
    var glass = KkUi.Glass(18f);
    glass.style.alignItems = Align.Center;
    glass.style.justifyContent = Justify.Center;
    // SignedOut and Unreachable have their own text; every other unready state reads as loading.
    var key = _load == SubscriptionsLoad.SignedOut ? "subscriptions.sign_in"
      : _load == SubscriptionsLoad.Unreachable ? "subscriptions.unreachable"
      : "subscriptions.loading";
    if (_load == SubscriptionsLoad.Unreachable) {
      var icon = KkUi.Icon("wifi_off", 26);
      icon.style.opacity = 0.7f;
      glass.Add(icon);
      glass.Add(KkUi.Gap(0, 6));
    }
    var msg = Kk.Text(VipText.T(key), 13, KkFont.BodyMedium, KkColors.TextSecondary,
      TextAnchor.MiddleCenter, true);
    msg.style.width = 380;
    glass.Add(msg);
    if (_load == SubscriptionsLoad.Loading) {
      // Deferred 50 ms; the check makes sure the load is still pending and the label is still
      // attached, since a quick result may have repainted the column meanwhile.
      _host.Root.schedule.Execute(() => {
        if (_alive && _load == SubscriptionsLoad.Loading && msg.panel != null)
          KkMotion.Breathe(msg, 0.050f, 1.2f);
      }).StartingIn(50);
    }
    if (_load == SubscriptionsLoad.Unreachable) {
      glass.Add(KkUi.Gap(0, CardGap));
      // Retry reruns Reload, which shows the loading message again because the state is not Ready.
      glass.Add(new KkButton(VipText.T("subscriptions.retry"), Reload, ButtonStyle.Secondary,
        150, 36, 14, 13, KkFont.BodyMedium, Cue.UiTap));
    }
    return glass;
  }

  /// <summary>Opens on the plan you are already paying for, so renewing is one tap on Join;
  /// otherwise on the annual plan, the one the screen is selling.</summary>
  void DefaultSelection() {
    if (_catalog == null || _catalog.Plans.Count == 0) return;
    if (_selected != null && _catalog.ById(_selected) != null) return;
    var status = Status;
    SubscriptionPlan pick = null;
    if (status is { Active: true, Period: { } period }) {
      foreach (var plan in _catalog.Plans) if (plan.Period == period) pick = plan;
    }
    if (pick == null) {
      foreach (var plan in _catalog.Plans) if (plan.Period == SubscriptionPeriod.Year) pick = plan;
    }
    _selected = (pick ?? _catalog.Plans[_catalog.Plans.Count - 1]).Id;
  }

  // * HERO: the word VIP over the promise — or, for a member, the state and the expiry.
  void PaintHero(bool animate = false) {
    if (_hero == null) return;
    KkMotion.StopTree(_hero);
    _hero.Clear();

    // Rocks between -4 and 4 degrees every 1.8 seconds, back and forth without end (-1 cycles),
    // pivoting near its base; skipped under reduced motion.
    var crown = VipLook.Crown(CrownSize, false);
    crown.name = "hero-crown";
    crown.Place(CrownX, CrownY, CrownSize, CrownSize, SideW);
    crown.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(80));
    _hero.Add(crown);
    if (!KkMotion.Reduced) {
      Tween.Custom(crown, -4f, 4f, 1.8f,
        (e, v) => e.style.rotate = new Rotate(new Angle(v)),
        Ease.InOutSine, -1, CycleMode.Yoyo);
    }

    // The text column ends 18 pixels left of the crown; tall gives 344 - 18 = 326 wide.
    float col = CrownX - 4f - 14f;
    var text = Kk.Box("hero-text");
    text.pickingMode = PickingMode.Ignore;
    text.style.flexDirection = FlexDirection.Column;
    text.style.alignItems = Align.Center;
    text.style.justifyContent = Justify.Center;
    text.Place(14f, 2f, col, HeroH - 2f, SideW);
    _hero.Add(text);

    var status = Status;
    // Only an active member sees time left and the expiry date; everyone else sees the pitch.
    if (status is { Active: true }) PaintMember(text, status, col);
    else PaintPitch(text, col);
    if (animate) KkMotion.Pop(_hero, 0f, 0.94f, 0.26f);
  }

  VisualElement Word() {
    float h = Tall ? 42f : 30f;
    var art = KkUi.Tex("vip_word");
    VisualElement word;
    if (art != null) {
      word = Kk.Image(art, ScaleMode.ScaleToFit);
      // Keeps the artwork's aspect ratio: at height 42 an image 300 by 100 becomes 126 wide.
      word.style.width = h * art.width / art.height;
    }
    else {
      // Without the artwork the word is drawn as text, forced left-to-right so it does not flip in
      // right-to-left languages.
      var text = Kk.Text("VIP", h * 0.8f, KkFont.Comic, PriceGold, TextAnchor.MiddleCenter);
      text.languageDirection = LanguageDirection.LTR;
      word = text;
    }
    word.name = "vip-word";
    word.style.height = h;
    word.style.flexShrink = 0f;
    word.pickingMode = PickingMode.Ignore;
    return word;
  }

  void PaintPitch(VisualElement col, float w) {
    col.Add(Word());
    bool ended = Ended;
    // A lapsed member gets the come-back line and an ended pill; anyone else gets the tagline and
    // the perk count.
    var line = Kk.Text(VipText.T(ended ? "vippay.back" : "vippay.tagline"), Tall ? 15f : 12.5f,
      KkFont.BodyBold, Cream, TextAnchor.MiddleCenter);
    line.name = "hero-line";
    line.style.width = w; line.style.height = Tall ? 21 : 17; Kk.Fit(line, 8f);
    col.Add(line);
    col.Add(KkUi.Gap(0, Tall ? 3 : 2));
    col.Add(HeroPill(ended ? VipText.T("vippay.ended") : VipText.T("vippay.perks", VipPerks.Count),
      w));
  }

  /// <summary>The status pill under either hero line: foil glass under cream type, one height
  /// for the feature count and the expiry date alike.</summary>
  VisualElement HeroPill(string text, float maxW) {
    float h = Tall ? 23f : 19f;
    var pill = new KkBox(
      KkColors.Hex(0x6A4512), KkColors.Hex(0x2E1A06), h / 2f)
      .Stroke(VipLook.FoilLow, 1.2f)
      .Highlight(KkColors.WithAlpha(VipLook.FoilTop, 0.35f));
    pill.name = "hero-pill";
    pill.style.height = h;
    pill.style.flexShrink = 0f;
    pill.style.justifyContent = Justify.Center;
    pill.style.alignItems = Align.Center;
    pill.style.paddingLeft = pill.style.paddingRight = Tall ? 22 : 16;
    var copy = Kk.Text(text, Tall ? 12.5f : 10.5f, KkFont.BodyBold,
      KkColors.Hex(0xFFE6B3), TextAnchor.MiddleCenter);
    copy.style.height = h; copy.style.maxWidth = maxW - 40; Kk.Fit(copy, 7f);
    pill.Add(copy);
    return pill;
  }

  /// <summary>The VIP word over the time left — or, on the last day, the hours left.</summary>
  void PaintMember(VisualElement col, SubscriptionStatus s, float w) {
    col.Add(Word());
    string left = Left(s, out bool lastDay);
    var line = Kk.Text(left, Tall ? 15f : 12.5f, KkFont.BodyBold,
      lastDay ? KkColors.Coral : Cream, TextAnchor.MiddleCenter);
    line.name = "hero-line";
    line.style.width = w; line.style.height = Tall ? 22 : 17; Kk.Fit(line, 8f);
    col.Add(line);
    col.Add(KkUi.Gap(0, Tall ? 4 : 2));
    col.Add(HeroPill(VipText.T("vip.card.until", SubscriptionFormat.Date(s.ExpiresAt)), w));
  }

  /// <summary>
  /// lastDay turns the line coral. A status without an expiry reads as plain membership, and one
  /// whose expiry has passed reads as ended even if still marked active.
  /// </summary>
  static string Left(SubscriptionStatus s, out bool lastDay) {
    lastDay = false;
    if (s.ExpiresAt is not { } expires) return VipText.T("vippay.member");
    // Measured against the server-adjusted clock from the status, not the device time alone.
    var remaining = expires - s.ServerNow(DateTime.Now);
    if (remaining <= TimeSpan.Zero) return VipText.T("vippay.ended");
    if (remaining < TimeSpan.FromHours(24)) {
      lastDay = true;
      // Hours round up with a floor of 1: 2.3 hours shows 3, and 30 seconds shows 1 rather than 0.
      return VipText.Plain(Loc.Tr("vip.card.today",
        SubscriptionFormat.Hours(Math.Max(1, (int)Math.Ceiling(remaining.TotalHours)))));
    }
    // Days round up too: 1.2 days left shows 2.
    return VipText.Plain(Loc.Tr("vip.card.left",
      SubscriptionFormat.RemainingDays((int)Math.Ceiling(remaining.TotalDays))));
  }

  // * PLANS.
  void PaintPlans() {
    if (_plans == null || _catalog == null) return;
    KkMotion.StopTree(_plans);
    _plans.Clear();
    // An empty catalog leaves the plan strip cleared and empty.
    int n = _catalog.Plans.Count;
    if (n == 0) return;
    // Tiles share the width left after padding and gaps: three plans get (440 - 28 - 20) / 3,
    // about 130.7 each.
    float w = (SideW - 2 * Pad - CardGap * (n - 1)) / n;
    for (int i = 0; i < n; i++) {
      var plan = _catalog.Plans[i];
      var tile = PlanTile(plan, plan.Id == _selected, w, CardH);
      // Index 0 takes the rightmost slot in these coordinates and later plans fill leftward.
      tile.Place(SideW - Pad - (i + 1) * w - i * CardGap, 0f, w, CardH, SideW);
      _plans.Add(tile);
    }
  }

  VisualElement PlanTile(SubscriptionPlan plan, bool selected, float w, float h) {
    bool tall = Tall;
    string key = SubscriptionFormat.PeriodKey(plan.Period);
    var tile = Kk.Box("plan-" + plan.Id);

    if (selected) {
      // Only the selected tile gets the gold halo and, unless motion is reduced, its pulsing glow.
      var halo = Kk.Shadow(0f, 0f, w, h, 12f, 0f, 1f, 14f);
      halo.style.unityBackgroundImageTintColor = GlowGold.WithAlpha(0.7f);
      tile.Add(halo);
      if (!KkMotion.Reduced) KkMotion.Glow(halo, 0.6f, 1.0f, 0.030f, 2.4f);
    }

    var face = selected
      ? new KkBox(KkColors.Hex(0x3C1D0C), KkColors.Hex(0x1A0706), 14f)
        .Stroke(KkColors.Hex(0xFFCB4F), 2.2f).Highlight(KkColors.WithAlpha(VipLook.FoilTop, 0.35f))
      : new KkBox(KkColors.Hex(0x44293A), KkColors.Hex(0x27141F), 14f)
        .Stroke(KkColors.WithAlpha(KkColors.Hex(0xD9B9B4), 0.6f), 1.3f)
        .Highlight(KkColors.WithAlpha(Color.white, 0.10f));
    face.name = "face";
    Kk.Fill(face);
    tile.Add(face);

    var col = Kk.Fill(Kk.Box("col"));
    col.pickingMode = PickingMode.Ignore;
    col.style.flexDirection = FlexDirection.Column;
    col.style.alignItems = Align.Center;
    col.style.paddingTop = tall ? 12 : 9;
    tile.Add(col);

    var word = Kk.Text(VipText.T($"vippay.{key}"), tall ? 14.5f : 12.5f, KkFont.BodyBold,
      Cream, TextAnchor.MiddleCenter);
    word.style.width = w - CardGap; word.style.height = tall ? 18 : 15;
    Kk.Fit(word, 8f);
    col.Add(word);

    var price = StoreUi.PriceLabel(VipText.Riyal(SubscriptionFormat.Price(plan)), tall ? 19 : 16,
      KkFont.BodyBold, PriceGold);
    price.name = "price";
    price.style.unityTextAlign = TextAnchor.MiddleCenter;
    price.style.maxWidth = w - 2 * 6f;
    price.style.height = tall ? 24 : 20; Kk.Fit(price, 9f);
    col.Add(price);

    var hairline = Kk.Solid(KkColors.WithAlpha(PriceGold, 0.6f), 0f, null);
    hairline.style.width = w - 22f;
    hairline.style.height = 1f;
    hairline.style.marginTop = 2;
    hairline.style.marginBottom = tall ? 3 : 2;
    col.Add(hairline);

    // A plan with a saving shows the amount and percent; the others show a line for their period
    // instead.
    if (SubscriptionFormat.Saved(_catalog, plan, out string saved, out int percent)) {
      var earns = Kk.Text(VipText.T("vippay.saved", VipText.Riyal(saved)), tall ? 10.5f : 9f,
        KkFont.BodyMedium, Cream, TextAnchor.MiddleCenter);
      earns.name = "saved"; earns.style.width = w - 8; earns.style.height = tall ? 14 : 12;
      Kk.Fit(earns, 6.5f);
      col.Add(earns);
      // The percent is formatted with invariant culture and kept left-to-right so digits and sign
      // stay together in any locale.
      var off = Kk.Text(percent.ToString(CultureInfo.InvariantCulture) + "%", tall ? 14f : 11.5f, KkFont.Comic,
        PriceGold, TextAnchor.MiddleCenter);
      off.name = "percent"; off.languageDirection = LanguageDirection.LTR;
      off.style.height = tall ? 17 : 14;
      col.Add(off);
    } else {
      var days = Kk.Text(VipText.T($"vippay.one_{key}"), tall ? 12 : 10, KkFont.BodyMedium,
        Mauve, TextAnchor.MiddleCenter);
      days.name = "duration";
      days.style.width = w - 8; days.style.height = tall ? 26 : 20; Kk.Fit(days, 7f);
      col.Add(days);
    }

    var status = Status;
    string note = null;
    string noteArt = null;
    bool noteGold = true;
    // The member's current period outranks the best and popular labels, and its badge uses the
    // success color instead of foil; other periods get no badge.
    if (status is { Active: true } && plan.Period == status.Period) {
      note = VipText.T("vippay.current");
      noteGold = false;
    } else if (plan.Period == SubscriptionPeriod.Year) {
      note = VipText.T("vippay.best");
      noteArt = "vip_star_ink";
    } else if (plan.Period == SubscriptionPeriod.Month) {
      note = VipText.T("vippay.popular");
      noteArt = "vip_fire_ink";
    }
    if (note != null) tile.Add(Badge(note, noteArt, noteGold, w));
    if (selected) tile.Add(Check(w, h));

    // A tap only selects; buying goes through the CTA.
    Kk.Tap(tile, () => Select(plan.Id), Cue.UiToggle);
    return tile;
  }

  VisualElement Badge(string text, string icon, bool gold, float w) {
    float h = Tall ? LinksH : 17f;
    var badge = gold
      ? VipLook.Foil(h / 2f).Stroke(VipLook.FoilDeep, 0.9f)
        .Highlight(KkColors.WithAlpha(Color.white, 0.55f))
      : Kk.Solid(KkColors.StateSuccess, h / 2f, null);
    badge.name = "badge";
    badge.pickingMode = PickingMode.Ignore;
    badge.style.position = Position.Absolute;
    // Straddles the tile's top edge: half the badge sits above the face, plus one pixel.
    badge.style.top = -h / 2f - 1f;
    badge.style.height = h;
    badge.style.left = 9f;
    badge.style.right = 9f;
    KkUi.FigmaRow(badge);
    badge.style.alignItems = Align.Center;
    badge.style.justifyContent = Justify.Center;
    // The icon is shown only when its texture exists, so a missing asset leaves the label alone.
    if (icon != null && KkUi.HasTex(icon)) {
      badge.Add(KkUi.Icon(icon, h * 0.62f));
      badge.Add(KkUi.Gap(4, 0));
    }
    var label = Kk.Text(text, Tall ? 10.5f : 9f, KkFont.BodyBold,
      gold ? VipLook.Ink : KkColors.TextInverse, TextAnchor.MiddleCenter);
    label.style.height = h; label.style.maxWidth = w - 18 - LinksH; Kk.Fit(label, 6f);
    badge.Add(label);
    return badge;
  }

  VisualElement Check(float w, float h) {
    float d = Tall ? 22f : 18f;
    var check = VipLook.Foil(d / 2f).Stroke(VipLook.FoilDeep, 1f)
      .Highlight(KkColors.WithAlpha(Color.white, 0.6f));
    check.name = "check";
    check.pickingMode = PickingMode.Ignore;
    check.style.position = Position.Absolute;
    check.style.width = d; check.style.height = d;
    // Straddles the tile's bottom edge, centered across its width.
    check.style.top = h - d / 2f + 1f;
    check.style.left = (w - d) / 2f;
    check.style.justifyContent = Justify.Center;
    var glyph = Kk.Text("✓", d * 0.62f, KkFont.BodyBold,
      VipLook.Ink, TextAnchor.MiddleCenter);
    glyph.style.height = d; check.Add(glyph);
    if (!KkMotion.Reduced) KkMotion.Pop(check, 0.05f, 0.4f, 0.32f);
    return check;
  }

  void Select(string id) {
    // Tapping the selected tile again does nothing, so it does not bounce or repaint.
    if (_selected == id) return;
    _selected = id;
    PaintPlans();
    // The bounce needs the freshly built tile, found by the name PlanTile gives it.
    var tile = _plans.Q("plan-" + id);
    if (tile != null) KkMotion.Bounce(tile, 0.06f, 0.4f);
    PaintCta(true);
  }

  // * CTA.
  void PaintCta(bool bump) {
    if (_cta == null) return;
    KkMotion.StopTree(_cta);
    _cta.Clear();
    var plan = _catalog?.ById(_selected);
    bool active = Active;
    // The price appears on the button only when the plan's label is known and buying is possible;
    // otherwise the plain join or extend wording is used.
    bool labelled = plan != null && CanBuy && SubscriptionFormat.Label(plan).Known;
    string price = labelled ? VipText.Riyal(SubscriptionFormat.Price(plan)) : null;
    string text = !labelled ? VipText.T(active ? "vippay.extend_plain" : "vippay.join_plain")
      : VipText.T(active ? "vippay.extend" : "vippay.join", price);
    // With no plan or no way to buy, onTap stays null and the button is drawn dimmed and inert.
    Action onTap = plan is not null && CanBuy ? Review : null;
    // Store-managed plans: the current period, or no plan or no known price, reads as manage;
    // another priced period reads as switch. The store page replaces Review only for the current
    // period or no plan.
    if (StoreManaged) {
      bool current = plan is not null && plan.Period == Status.Period;
      text = current || plan is null || !labelled
        ? VipText.T("vippay.manage")
        : VipText.T("vippay.switch", price);
      if (current || plan is null) onTap = SubscriptionLegal.OpenManage;
    }
    var cta = JoinButton(text, onTap, SideW - 2 * Pad, CtaH, Tall ? 18 : 15);
    _cta.Add(cta);
    if (bump) KkMotion.Bounce(cta, 0.05f, 0.35f);
  }

  static VisualElement JoinButton(string text, Action onTap, float width, float height,
      float fontSize) {
    var box = Kk.Box("subscribe");
    box.style.width = width; box.style.height = height; box.style.flexShrink = 0f;
    // Height 44 gives a corner radius of about 18.3.
    float r = height / 2.4f;
    var face = new KkBox(
      KkColors.Hex(0xFFE88E), KkColors.Hex(0xE7A228), r)
      .Stops(
        new[] { KkColors.Hex(0xFFF0B0), KkColors.Hex(0xFFD45A), KkColors.Hex(0xF4B73A), KkColors.Hex(0xD8921E) },
        new[] { 0f, 0.38f, 0.70f, 1f })
      .Stroke(KkColors.Hex(0x9C6414), 1.4f)
      .Highlight(KkColors.WithAlpha(Color.white, 0.75f));
    Kk.Fill(face);
    box.Add(face);
    var row = Kk.Fill(Kk.Box("row"));
    row.pickingMode = PickingMode.Ignore;
    KkUi.FigmaRow(row);
    row.style.alignItems = Align.Center;
    row.style.justifyContent = Justify.Center;
    row.style.paddingLeft = row.style.paddingRight = 12f;
    var crown = VipLook.Crown(height * 0.66f, false);
    crown.style.marginTop = -3f;
    row.Add(crown);
    row.Add(KkUi.Gap(8, 0));
    var label = Kk.Text(text, fontSize, KkFont.BodyBold,
      KkColors.Hex(0x1E0C03), TextAnchor.MiddleCenter);
    label.name = "label";
    label.style.flexShrink = 1f;
    // Leaves room for the crown and gaps: a 412-wide, 44-high button lets the label reach about
    // 343.
    label.style.maxWidth = width - height * 0.66f - 40;
    label.style.height = height; Kk.Fit(label, 8f);
    row.Add(label);
    box.Add(row);
    // A button without an action is faded to 0.45 and gets no shine and no tap handler.
    if (onTap == null) {
      box.style.opacity = 0.45f;
      return box;
    }
    VipLook.Shine(face, r, 2.8f, 0.8f, 0.7f);
    Kk.Tap(box, onTap, Cue.Reward);
    return box;
  }

  // * FOOTER.
  /// <summary>The caption, then the links: Restore Purchases where the store supports it, and
  /// the terms and privacy pages.</summary>
  void PaintFooter() {
    if (_footer == null) return;
    _footer.Clear();
    float w = SideW - 2 * Pad;
    bool canBuy = CanBuy;
    // Not buyable shows the not-available caption in coral; otherwise real purchases and demo
    // purchases have their own captions.
    var caption = Kk.Text(
      VipText.T(!canBuy ? "vippay.not_available" : Iap.Enabled ? "vippay.caption" : "vippay.demo_caption"),
      9.5f, KkFont.BodyMedium, canBuy ? KkColors.Hex(0xD8C6CC) : KkColors.Coral,
      TextAnchor.MiddleCenter);
    caption.name = "caption"; caption.style.width = w; caption.style.height = CaptionH;
    Kk.Fit(caption, 6f);
    _footer.Add(caption);
    _footer.Add(KkUi.Gap(0, 2));

    var links = KkUi.Row(0, Align.Center);
    links.name = "legal-links";
    links.style.width = w; links.style.height = LinksH;
    links.style.justifyContent = Justify.SpaceAround;
    // Rebuilt each paint, so Restore dims the current link, not one from an earlier repaint.
    _restore = null;
    if (Iap.Enabled && Iap.Store.CanRestore) {
      _restore = SubscriptionLegal.Link("restore", VipText.T("vippay.restore"),
        Restore, 11.5f, LinksH);
      _restore.style.opacity = _restoring ? 0.4f : 1f;
    }
    links.Add(SubscriptionLegal.UrlLink("legal-terms", VipText.T("vippay.terms"),
      SubscriptionLegal.TermsUrl(Application.platform), 11.5f, LinksH));
    links.Add(SubscriptionLegal.UrlLink("legal-privacy", VipText.T("vippay.privacy"),
      "https://games.example/app/privacy", 11.5f, LinksH));
    if (_restore != null) links.Add(_restore);
    _footer.Add(links);
  }

  /// <summary>Confirmation comes before the store — a tap must never reach the purchase dialog.</summary>
  void Review() {
    var plan = _catalog?.ById(_selected);
    if (plan == null || !CanBuy) return;
    var status = Status;
    _host.Router.Open(new SubscriptionConfirmSheet(plan,
      status is { Active: true } && !StoreManaged, Bought));
  }

  /// <summary>Forgotten-purchase recovery, always available: a reinstall returns the label at
  /// once, and on iOS a plan bought on another device appears on this one.</summary>
  async void Restore() {
    // A second tap while a restore is running is ignored.
    if (_restoring) return;
    _restoring = true;
    if (_restore != null) _restore.style.opacity = 0.4f;
    bool found;
    // A thrown error counts as nothing found and shows the failed message.
    try { found = await SubscriptionService.Restore(); }
    catch (Exception e) {
      Debug.LogWarning($"[Subscriptions] restore: {e.Message}");
      found = false;
    }
    _restoring = false;
    if (!_alive) return;
    if (_restore != null) _restore.style.opacity = 1f;
    // Reads the live service status, not the fixture: nothing found means failure, found and
    // active means done, found but inactive means there was nothing to restore.
    var status = SubscriptionService.Mine;
    string key = !found ? "subscriptions.restore_failed"
      : status is { Active: true } ? "subscriptions.restore_done" : "subscriptions.restore_none";
    KkToast.Show(_host.Root, VipText.T(key), 330f);
    // Only an active result repaints the hero here; plans and CTA follow only when the service
    // raises Changed.
    if (found && status is { Active: true }) PaintHero(true);
  }

  void Bought(SubscribeOutcome outcome, SubscriptionStatus status) {
    if (!_alive) return;
    // Cancelled is silent and any unlisted outcome shows the generic failure. Disabled reloads so
    // the screen reflects that buying is off; Offline's wording depends on whether real in-app
    // purchases are enabled.
    switch (outcome) {
      case SubscribeOutcome.Pending:
        KkToast.Show(_host.Root, VipText.T("store.iap.pending"), 330f);
        break;
      case SubscribeOutcome.Done:
        Feedback.Play(Cue.Reward);
        // A null status still reaches Date through the null-conditional, so the success toast is
        // shown either way.
        KkToast.Show(_host.Root, VipText.T("subscriptions.success", SubscriptionFormat.Date(status?.ExpiresAt)), 330f);
        UiConfetti.Burst(_host.Root);
        VipLook.Entrance(_host.Root, ProfileStore.DisplayName, true);
        PaintHero(true);
        VipDailyGems.Refresh();
        break;
      case SubscribeOutcome.Disabled:
        KkToast.Show(_host.Root, VipText.T("subscriptions.disabled"), 330f);
        Reload();
        break;
      case SubscribeOutcome.Offline:
        KkToast.Show(_host.Root, VipText.T(Iap.Enabled ? "store.iap.offline" : "subscriptions.unreachable"), 330f);
        break;
      case SubscribeOutcome.Unreachable:
        KkToast.Show(_host.Root, VipText.T("subscriptions.unreachable"), 330f);
        break;
      case SubscribeOutcome.OtherAccount:
        KkToast.Show(_host.Root, VipText.T("store.iap.other_account"), 330f);
        break;
      case SubscribeOutcome.Cancelled:
        break;
      default:
        KkToast.Show(_host.Root, VipText.T("subscriptions.failed"), 330f);
        break;
    }
  }
}
}
