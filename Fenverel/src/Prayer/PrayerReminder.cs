/*
 * Polls on a quarter-second clock that the caller drives through Tick, asks PrayerSchedule for the
 * current prayer event at the resolved place, and shows the banner in the stage's toast layer
 * while that event is showing. The place is resolved lazily by the Place getter and cached until a
 * settings or location change clears it through MarkDirty. Tick builds the elements on demand and
 * repaints only when the event's start time changes. It then runs either the full entry animation
 * or just a refill of the drain line. Init must run first, since Tick does nothing while no stage
 * is set.
 */
using System;
using Fenverel.Core.Loc;
using Fenverel.Core.Settings;
using Fenverel.Core.UI;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Prayer
{
    // The prayer reminder: a gold pill near the top of the frame, in the stage's toast layer. It names
    // the prayer whose time has come (Friday has its own name). It enters with a spring, a disc pop and
    // an orbit ring. It holds 5 seconds while a line drains, then fades. One at a time.
    //
    // Which prayer and when lives in PrayerSchedule. The place comes from the chosen city, the saved
    // coordinates or the region's stand-in. This file is the view and the clock: it polls four times a
    // second and repaints only on a new event.
    public static class PrayerReminder
    {
        /// <summary>
        /// Width and Height size both the layer and the pill; Top is the gap below the frame origin
        /// before any push from the offline banner.
        /// </summary>
        public const float Width = 432f;
        public const float Height = 92f;
        public const float Top = 44f;

        /// <summary>
        /// Tick returns early until unscaled time reaches _nextTick, so the schedule is consulted
        /// at most four times a second; MarkDirty and DevShow zero _nextTick so the very next call
        /// goes through.
        /// </summary>
        const float TickSeconds = 0.25f;               // the strip is a 5s affair; a quarter-second poll is plenty
        const double RecomputeSeconds = 30d;           // recompute the day's times at least this often (DST, midnight)

        static Stage _stage;
        static VisualElement _layer, _pill, _glow, _disc, _drain;
        static Label _label, _sub;
        static PrayerPlace _place;                   // the resolved place; null until first asked, and again after a settings change
        static PrayerEvent _event;
        /// <summary>
        /// UTC time of the last PrayerSchedule.Current call, compared against RecomputeSeconds in
        /// Tick.
        /// </summary>
        static DateTime _computedAt;
        /// <summary>
        /// True from Enter until Leave or a rebuilt layer; it gates Leave and decides between a
        /// full entry and a drain refill.
        /// </summary>
        static bool _shown;
        static bool _dirty = true;
        static float _nextTick;
        static PrayerEvent? _dev;                   // a preview event: shown regardless of settings

        public static VisualElement Slot;

        public static event Action Changed;

        /// <summary>
        /// Resets every static before scenes load, so a play session does not inherit the previous
        /// session's stage, elements, cached place, painted strip or Changed subscribers.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _stage = null; _drain = _disc = _glow = _pill = _layer = Slot = null;
            _sub = _label = null; _place = null; _event = default; _computedAt = default; _shown = false;
            _paintedAt = default;
            _dirty = true; _nextTick = 0f; _dev = null;
            Changed = null;
        }

        public static void Init(Stage stage)
        {
            // A second Init is ignored, so the handlers below are subscribed only once per
            // session.
            if (_stage != null) return;
            _stage = stage;
            AppSettings.Changed += MarkDirty;          // a changed city or toggle lands on the next tick
            PrayerLocation.Updated += MarkDirty;       // a location lookup finished: resolve the place again
            // Repaint is queued on the pill's scheduler rather than called directly; before Build
            // has made the pill, a language change does nothing here.
            Loc.Changed += () => { if (_pill != null) _pill.schedule.Execute(Repaint); };
            PrayerLocation.RefreshIfAllowed();
            // The preview needs both a debug build and that exact command-line argument.
            if (UnityEngine.Debug.isDebugBuild && System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-kk-prayer-strip") >= 0)
            {
                DevShow(PrayerKind.Asr, 0d);            // the pill, without waiting for a prayer time
            }
        }

        static void MarkDirty()
        {
            // Clearing _place makes the next Place read resolve again from current settings.
            // Zeroing _nextTick lets the next Tick recompute at once instead of waiting out the
            // quarter second. Changed is raised last, so listeners already see the cleared state.
            _dirty = true;
            _place = null;
            _nextTick = 0f;
            Changed?.Invoke();
        }

        // --- the place -------------------------------------------------------------------------------

        public static PrayerPlace Place
        {
            get
            {
                // Precedence: a city found by PrayerCities.Find, then saved coordinates, then the
                // region's fallback city passed with the true flag; whichever wins stays cached
                // until MarkDirty.
                if (_place != null) return _place;
                PrayerCity city = PrayerCities.Find(AppSettings.PrayerCity);
                if (city != null)
                {
                    _place = PrayerPlace.ForCity(city);
                }
                else if (AppSettings.TryPrayerCoordinates(out double lat, out double lon))
                {
                    // Coordinates carry DeviceOffset, so their times follow the device's own time
                    // zone.
                    _place = PrayerPlace.ForCoordinates(lat, lon, DeviceOffset);
                }
                else
                {
                    _place = PrayerPlace.ForCity(PrayerRegion.FallbackCity(), true);  // the region's stand-in
                }
                return _place;
            }
        }

        // No city and no coordinate fix: the place is only the region's stand-in.
        public static bool AutoWithoutFix =>
            string.IsNullOrEmpty(AppSettings.PrayerCity) && !AppSettings.TryPrayerCoordinates(out _, out _);

        /// <summary>
        /// Returns the local zone's UTC offset in hours at the given instant, so daylight saving
        /// follows that date; marking the value as Utc stops GetUtcOffset from reading it as local
        /// time. A zone at UTC+3 gives 3.0.
        /// </summary>
        static double DeviceOffset(DateTime utc) => TimeZoneInfo.Local.GetUtcOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).TotalHours;

        // --- the clock -------------------------------------------------------------------------------

        // Show this prayer now, as if it began secondsAgo; Tick re-lights it every 4 seconds from here.
        public static void DevShow(PrayerKind kind, double secondsAgo)
        {
            // A negative secondsAgo is clamped to zero, so the preview never starts in the future;
            // Friday is left false.
            _dev = new PrayerEvent { Kind = kind, AtUtc = DateTime.UtcNow.AddSeconds(-Math.Max(0, secondsAgo)) };
            _nextTick = 0f;
        }

        // Decide, build lazily, and steer the one-shot tweens.
        public static void Tick(float unscaledTime)
        {
            if (_stage == null || unscaledTime < _nextTick) return;
            _nextTick = unscaledTime + TickSeconds;

            DateTime utc = DateTime.UtcNow;

            PrayerEvent evt;
            if (_dev != null)
            {
                evt = _dev.Value;
                // Once the preview is four seconds old it is restamped to now, so it never reaches
                // the five-second end; the new AtUtc with the same kind reaches Drain below,
                // refilling the line without a new entry.
                if ((utc - evt.AtUtc).TotalSeconds >= 4d)
                {
                    evt = new PrayerEvent { Kind = evt.Kind, AtUtc = utc, Friday = evt.Friday };  // re-lit, as the real minute would
                    _dev = evt;
                }
            }
            else
            {
                // With reminders switched off, a visible banner leaves and no schedule work is
                // done.
                if (!AppSettings.PrayerReminder)
                {
                    if (_shown) Leave();
                    return;
                }
                // Recompute after a settings change, when no valid event is cached, every 30
                // seconds, or once the cached event is 5 seconds old. For example, an event at
                // 12:00:00 seen at 12:00:05.1 is replaced, so the next prayer is found.
                if (_dirty || !_event.IsValid || (utc - _computedAt).TotalSeconds >= RecomputeSeconds || (utc - _event.AtUtc).TotalSeconds >= 5d)
                {
                    _dirty = false;
                    _computedAt = utc;
                    _event = PrayerSchedule.Current(Place, utc);
                }
                evt = _event;
            }

            // Whether evt is inside its display window is decided by PrayerSchedule.Showing;
            // outside it, a visible banner leaves.
            if (!PrayerSchedule.Showing(evt, utc))
            {
                if (_shown) Leave();
                return;
            }

            // Build returns at once while the layer is still attached to a panel, so calling it on
            // every showing tick costs little.
            Build();
            PlaceLayer();
            // The rest of the five-second hold: an event that began 1.2 s ago leaves 3.8 s. The
            // 0.5 s floor below keeps a late start animating.
            float remaining = (float)(5d - (utc - evt.AtUtc).TotalSeconds);

            // An unchanged AtUtc leaves the running tweens alone; a rebuilt layer has _shown
            // false, so it still gets painted and entered.
            if (_shown && evt.AtUtc == _paintedAt) return;  // same strip, still: nothing to redo

            // Entry also runs when the banner is hidden, including right after Build reset _shown.
            bool enter = !_shown || _paintedKind != evt.Kind;  // a new prayer enters afresh; the same one only refills its drain
            _paintedAt = evt.AtUtc;
            _paintedKind = evt.Kind;
            _paintedFriday = evt.Friday;
            Repaint();
            if (enter)
            {
                Enter(Mathf.Max(0.5f, remaining));
            }
            else
            {
                Drain(Mathf.Max(0.5f, remaining));
            }
        }

        static PrayerKind _paintedKind;
        static bool _paintedFriday;
        /// <summary>
        /// The strip last painted: Repaint reads the kind and Friday flag, while Tick compares
        /// AtUtc and kind.
        /// </summary>
        static DateTime _paintedAt;

        static void Build()
        {
            if (_layer != null && _layer.panel != null) return;           // alive on the live stage
            if (_layer != null) _stage.Resized -= PlaceLayer;             // a rebuilt layer keeps one subscriber
            // The next paint on these new elements runs the full entry.
            _shown = false;

            _layer = Kk.Box("prayer-banner");
            _layer.style.position = Position.Absolute;
            _layer.style.width = Width;
            _layer.style.height = Height;
            // Every element ignores picking, so pointer input passes through the banner to
            // whatever lies beneath.
            _layer.pickingMode = PickingMode.Ignore;
            _stage.Toasts.Add(_layer);                                    // stage-absolute, in the toast layer
            _stage.Resized += PlaceLayer;

            // the orbit ring behind the pill
            _glow = KkUi.Glow(KkColors.WithAlpha(KkColors.Gold500, 0.55f));
            _glow.pickingMode = PickingMode.Ignore;
            // The ring reaches 60 px past each side and 40 px above and below: 552 = 432 + 2×60
            // and 172 = 92 + 2×40, so it stays centred on the pill.
            Kk.Abs(_glow, -60f, -40f, 552f, 172f);
            _layer.Add(_glow);

            // the pill: gold-500 stroke, 92 tall, radius 26
            _pill = new KkBox(KkColors.Hex(0x3B1A2E), KkColors.Hex(0x16070F), radius: 26f, angleDegrees: 90f)
                .Stroke(KkColors.Gold500, 2f).Highlight(KkColors.WithAlpha(KkColors.Gold300, 0.22f));
            _pill.name = "prayer-card";
            Kk.Abs(_pill, 0f, 0f, Width, Height);
            // Children, including the drain line along the bottom, are clipped to the pill's box.
            _pill.style.overflow = Overflow.Hidden;
            _pill.style.alignItems = Align.Center;
            _pill.style.paddingLeft = 18f;
            _pill.style.paddingRight = 18f;
            _pill.style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(0f));  // scales from its top edge
            _pill.pickingMode = PickingMode.Ignore;
            _layer.Add(_pill);

            // the disc: icon-only, the icon is the prayer
            _disc = new KkBox(KkColors.Gold300, KkColors.Gold700, radius: 31f, angleDegrees: 135f);
            _disc.name = "prayer-disc";
            _disc.style.width = 62f;
            _disc.style.height = 62f;
            _disc.style.flexShrink = 0f;
            _disc.style.alignItems = Align.Center;
            _disc.style.justifyContent = Justify.Center;
            _disc.pickingMode = PickingMode.Ignore;
            VisualElement icon = KkUi.Icon("prayer_mosque", 40f);
            icon.name = "prayer-icon";
            icon.style.unityBackgroundImageTintColor = KkColors.Hex(0x2A0F1F);             // deep ink
            icon.pickingMode = PickingMode.Ignore;
            _disc.Add(icon);
            _pill.Add(_disc);

            // text: the name, the sub line under it
            VisualElement text = Kk.Box("prayer-text");
            text.style.flexGrow = 1f;
            text.style.flexShrink = 1f;
            text.style.flexDirection = FlexDirection.Column;
            text.style.justifyContent = Justify.Center;
            text.pickingMode = PickingMode.Ignore;
            // This alignment is replaced by Repaint according to text direction.
            _label = Kk.Text("", 24f, KkFont.Title, KkColors.Gold300, align: TextAnchor.MiddleRight);
            _label.style.height = 34f;
            Kk.Fit(_label, 14f);
            _label.pickingMode = PickingMode.Ignore;
            text.Add(_label);
            _sub = Kk.Text("", 14f, KkFont.Body, KkColors.TextPrimary, align: TextAnchor.MiddleRight);
            _sub.style.height = 22f;
            Kk.Fit(_sub, 10f);
            _sub.pickingMode = PickingMode.Ignore;
            text.Add(_sub);
            _pill.Add(text);

            // the 5-second drain: a gold line at the pill's bottom edge pays out
            _drain = Kk.Solid(KkColors.Gold500, 2f);
            _drain.name = "prayer-drain";
            _drain.style.position = Position.Absolute;
            _drain.style.bottom = 0f;
            _drain.style.height = 4f;
            _drain.style.left = 0f;
            _drain.style.width = Length.Percent(100f);
            _drain.pickingMode = PickingMode.Ignore;
            _pill.Add(_drain);

            // The layer starts fully transparent, so nothing shows until Enter fades it in.
            _layer.style.opacity = 0f;
            PlaceLayer();  // final left + top before the card ever makes a frame; the motion's only job is the vertical drop
        }

        // Near the top of the frame, pushed down while the offline banner shows; re-run on every Resized.
        static void PlaceLayer()
        {
            if (_layer == null || _stage == null) return;
            _layer.style.left = _stage.FrameOrigin.x + 206f;
            // Measured from the frame origin, 18 px lower while the offline banner is visible;
            // this is rechecked on every showing Tick and every Resized.
            _layer.style.top = _stage.FrameOrigin.y + Top + (OfflineBanner.Visible ? 18f : 0f);
        }

        static void Repaint()
        {
            if (_pill == null) return;
            // In right-to-left languages the row reverses so the disc sits on the right, the 16 px
            // gap moves to the text's right margin, and the drain is anchored to the right edge so
            // it shrinks toward it.
            _pill.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            float slot = 16f;
            _label.parent.style.marginLeft = Loc.IsRtl ? 0f : slot;
            _label.parent.style.marginRight = Loc.IsRtl ? slot : 0f;
            TextAnchor anchor = Loc.IsRtl ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft;
            _label.style.unityTextAlign = anchor;
            _sub.style.unityTextAlign = anchor;
            _drain.style.left = Loc.IsRtl ? new StyleLength(StyleKeyword.Auto) : new StyleLength(0f);
            _drain.style.right = Loc.IsRtl ? new StyleLength(0f) : new StyleLength(StyleKeyword.Auto);
            string name = Loc.Tr(_paintedFriday ? "settings.g2.friday" : $"settings.g2.{Key(_paintedKind)}");   // Fri swaps the name, not the check
            // The strip text is the prayer's name passed into the strip_now string.
            _label.text = Loc.Tr("settings.g2.strip_now", name);
            _sub.text = Loc.Tr("prayer_banner.sub");
        }

        /// <summary>
        /// Every kind not listed falls through to "isha".
        /// </summary>
        public static string Key(PrayerKind kind) => kind switch
        {
            PrayerKind.Fajr => "fajr",
            PrayerKind.Dhuhr => "dhuhr",
            PrayerKind.Asr => "asr",
            PrayerKind.Maghrib => "maghrib",
            _ => "isha",
        };

        // --- motion ---------------------------------------------------------------------------------

        // Enter: a 240ms fade in, a 36px drop and a .82 to 1 scale on a 500ms back-out spring, the disc
        // pops, the ring flares once and the disc breathes; the drain runs out the rest of the 5s.
        // Leave: a 240ms fade with a 24px lift.
        static void Enter(float seconds)
        {
            _shown = true;
            // Every tween in the tree is stopped first, so a new prayer can cut into a leave or an
            // earlier entry without two animations fighting.
            KkMotion.StopTree(_layer);
            KkMotion.Opacity(_layer, 0f, 1f, 0.24f);
            KkMotion.Translate(_layer, new Vector2(0f, -36f), Vector2.zero, 0.50f, 0f, Ease.OutBack);
            KkMotion.ScaleTo(_pill, 0.82f, 1f, 0.50f, 0f, Ease.OutBack);
            KkMotion.Pop(_disc, 0.12f, 0.40f, 0.55f);
            KkMotion.Glow(_glow, 0.55f, 1.00f, 0.10f, 1.6f);
            KkMotion.Breathe(_disc, 0.05f, 1.4f);               // the disc stays alive for the whole hold
            Drain(seconds);
        }

        static void Drain(float seconds)
        {
            // Stopping the drain's tweens first keeps a refilled strip from running two width
            // tweens at once.
            Tween.StopAll(_drain);
            // The width runs from 100% to 0% linearly over the remaining hold; with 3.8 s left it
            // empties in 3.8 s, ending with the five seconds.
            Tween.Custom(_drain, 100f, 0f, seconds, (d, v) => d.style.width = Length.Percent(v), ease: Ease.Linear, cycles: 1);
        }

        static void Leave()
        {
            if (!_shown || _layer == null) return;
            _shown = false;
            KkMotion.StopTree(_layer);                          // the entry's tweens stop here
            // Fading from the resolved opacity rather than 1 keeps a banner that leaves mid-entry
            // from jumping.
            KkMotion.Opacity(_layer, _layer.resolvedStyle.opacity, 0f, 0.24f);
            KkMotion.Translate(_layer, Vector2.zero, new Vector2(0f, -24f), 0.24f, 0f, Ease.InCubic);
        }
    }
}
