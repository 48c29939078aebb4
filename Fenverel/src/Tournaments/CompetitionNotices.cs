/*
 * Shows competition notices from CompetitionWatch as banners at the top of the stage, one at a
 * time, from a small queue. Init must run first: it stores the router and stage and subscribes
 * Show, and without a stage every notice is dropped. Each banner either times out or is dismissed
 * by a tap or its open button; the dismiss animation's completion removes it and calls Next, which
 * chains through the queue until it is empty. Tournament names recorded through Remember are used
 * to fill in the notice text.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Tournaments
{
    /// <summary>Competition notice banners, queued and shown one at a time.</summary>
    public static class CompetitionNotices
    {
        /// <summary>
        /// Default banner time, and the upper limit for the countdown-based time on next-ready
        /// notices.
        /// </summary>
        public const float Seconds = 5f, ReadyMaxSeconds = 20f;
        /// <summary>
        /// Notices still waiting to be shown; Show caps it at three.
        /// </summary>
        static readonly Queue<CompetitionNotice> Waiting = new Queue<CompetitionNotice>();
        static readonly Dictionary<string, string> Names = new Dictionary<string, string>();
        static Router _router;
        static Stage _stage;
        static VisualElement _layer;
        /// <summary>
        /// True while a banner is up or animating out; Show uses it to decide whether to start
        /// Next.
        /// </summary>
        static bool _showing;

        public static void Init(Router router, Stage stage)
        {
            _router = router;
            _stage = stage;
            // Removing before adding keeps repeated Init calls from subscribing Show more than
            // once.
            CompetitionWatch.Notice -= Show;
            CompetitionWatch.Notice += Show;
        }

        /// <summary>The list carries names, a notice carries ids — remember as you look.</summary>
        public static void Remember(string id, string name)
        {
            // Null ids or names are ignored; a later name for the same id replaces the earlier
            // one.
            if (id != null && name != null)
                Names[id] = name;
        }

        /// <summary>
        /// Passes null as the name when the id was never remembered.
        /// </summary>
        public static string TextOf(CompetitionNotice n) =>
            CompLabels.Notice(n, n != null && Names.TryGetValue(n.TournamentId, out var name) ? name : null);

        static void Show(CompetitionNotice n)
        {
            // Notices that CompLabels gives no text for are dropped before queueing.
            if (_stage == null || n == null || TextOf(n) == null)
                return;
            // When three are already waiting the oldest is discarded, so a burst keeps only the
            // newest three.
            if (Waiting.Count >= 3)
                Waiting.Dequeue();
            Waiting.Enqueue(n);
            if (!_showing) Next();
        }

        static VisualElement Layer()
        {
            // Reused while still attached to a panel; once detached a new layer is built and
            // attached.
            if (_layer != null && _layer.panel != null)
                return _layer;
            _layer = new VisualElement
            {
                name = "competition-notices",
                pickingMode = PickingMode.Ignore,
            };
            _layer.style.position = Position.Absolute;
            _layer.style.width = 844;
            _layer.style.height = 90;
            _stage.Toasts.Add(_layer);
            Place();
            // Keeps the layer aligned with the stage frame after resizes.
            _stage.Resized += Place;
            return _layer;
        }

        static void Place()
        {
            if (_layer == null || _stage == null)
                return;
            _layer.style.left = _stage.FrameOrigin.x;
            _layer.style.top = _stage.FrameOrigin.y;
        }

        static void Next()
        {
            // An empty queue ends the chain and lets the next Show start it again.
            if (Waiting.Count == 0) { _showing = false; return; }
            _showing = true;
            var n = Waiting.Dequeue();
            VisualElement banner = null;
            bool gone = false;
            // Can be reached from the timer, a tap on the banner or the open button; gone makes
            // only the first call animate and advance the queue.
            void Dismiss()
            {
                if (gone || banner == null)
                    return;
                gone = true;
                KkMotion.StopTree(banner);
                var t = KkMotion.Translate(banner, Vector2.zero, new Vector2(0, -80), 0.3f, ease: PrimeTween.Ease.InCubic);
                // Removal and Next run only when the slide-out completes, so the following banner
                // appears after this one has left.
                t.OnComplete(banner, b => { b.RemoveFromHierarchy(); Next(); });
            }
            banner = Banner(n, Dismiss);
            Layer().Add(banner);
            Feedback.Play(Cue.Notice);
            KkMotion.Opacity(banner, 0, 1, 0.14f, ease: PrimeTween.Ease.OutCubic);
            KkMotion.Translate(banner, new Vector2(0, -70), Vector2.zero,
                KkMotion.Reduced ? 0.2f : 0.5f, ease: PrimeTween.Ease.OutBack);
            float dismissIn = Seconds;
            // Next-ready notices stay until the ready time, within 5 to 20 seconds: ready in 12 s
            // gives 12, in 2 s gives 5, in 60 s gives 20.
            if (n.Kind == "nextReady" && n.ReadyAtUtc.HasValue)
                dismissIn = Mathf.Clamp((float)(n.ReadyAtUtc.Value - DateTime.UtcNow).TotalSeconds, Seconds, ReadyMaxSeconds);
            banner.schedule.Execute(Dismiss).StartingIn((long)(dismissIn * 1000));
        }

        /// <summary>
        /// Builds the banner; done is called on tap anywhere and before opening details.
        /// </summary>
        public static VisualElement Banner(CompetitionNotice n, Action done)
        {
            const float w = 440;
            // Seat-computer and cancelled notices get the warning colours and an info icon instead
            // of the trophy.
            bool bad = n.Kind == "seatComputer" || n.Kind == "cancelled";
            var banner = new KkBox(bad ? KkColors.Hex(0x5C2A1F) : KkColors.Hex(0x3A1530), KkColors.BgDeep, 20, 70)
                .Stroke(bad ? KkColors.WithAlpha(KkColors.StateWarning, 0.7f) : KkColors.WithAlpha(KkColors.Gold500, 0.7f), 1.2f);
            banner.name = "competition-notice";
            banner.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            banner.style.alignItems = Align.Center;
            banner.style.paddingLeft = 10; banner.style.paddingRight = 10;
            // Centres the 440-wide banner in the 844-wide layer: (844 - 440) / 2 = 202.
            Kk.Abs(banner, (844 - w) / 2, 8, w, 52);
            banner.pickingMode = PickingMode.Position;
            banner.Add(KkUi.Disc(34, !bad, KkUi.Icon(bad ? "info" : "trophy", 17)));
            banner.Add(KkUi.Gap(10, 0));
            var body = Kk.Box(null); body.style.flexGrow = 1; body.style.flexShrink = 1;
            var t = Kk.Text(TextOf(n) ?? "", 13, KkFont.BodyBold,
                KkColors.TextPrimary, TextAnchor.MiddleLeft, wrap: false);
            t.style.height = 20;
            Kk.Fit(t, 8);
            body.Add(t);
            // Only next-ready notices with a known time get the live countdown line.
            if (n.Kind == "nextReady" && n.ReadyAtUtc.HasValue)
            {
                var count = Kk.Text("", 11, KkFont.Body,
                    KkColors.Gold300, TextAnchor.MiddleLeft, wrap: false);
                count.style.height = 16; Kk.Fit(count, 7);
                body.Add(count);
                void Tick()
                {
                    int left = Mathf.CeilToInt((float)(n.ReadyAtUtc.Value - DateTime.UtcNow).TotalSeconds);
                    // Rounds up the remaining seconds; at zero or below it switches to the
                    // starting-now text.
                    count.text = left > 0 ? Loc.Tr("r22comp.notice.starts_in", CompLabels.Clock(left)) : Loc.Tr("r22comp.run.next_now");
                }
                Tick();
                count.schedule.Execute(Tick).Every(500);
            }
            banner.Add(body);
            // Only these kinds have details worth opening, so only they get the button.
            if (n.Kind == "nextReady" || n.Kind == "started" || n.Kind == "extraRound")
            {
                banner.Add(KkUi.Gap(8, 0));
                banner.Add(new KkButton(Loc.Tr("r22comp.notice.open"), () => { done(); Open(n); }, ButtonStyle.Ghost, 70, 30, 15, 12, cue: Cue.UiTap));
            }
            Kk.Tap(banner, done, Cue.None);
            return banner;
        }

        /// <summary>
        /// Opens the tournament detail unless a competition screen is already on top or the top
        /// screen uses the world view.
        /// </summary>
        static void Open(CompetitionNotice n)
        {
            if (_router == null)
                return;
            var top = _router.Top;
            if (top is CompetitionScreen) return;
            if (top != null && top.UsesWorld) return;
            _router.Push(TournamentsRoutes.Detail(n.TournamentId));
        }
    }
}
