/*
 * Runs a practice coach over a live card table: each Tick reads the controller's view, asks
 * BintPracticeCoach for advice, and redraws highlight rings and either an advice bubble or a small
 * help button. How much help shows depends on per-topic counters: _done is fed by the controller's
 * Moved event and _seen by Arm. Tick also tracks whether the bubble is forced back or hidden by
 * the player. A redraw key built from the current moment and display flags keeps the tree from
 * being rebuilt every frame. When the hand ends, progress is recorded and, after a short delay, a
 * graduation card pauses the table and offers two routes.
 */
using System.Collections.Generic;
using Fenverel.App;
using Fenverel.Bint;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Domain.Bint;
using Fenverel.Table;
using Fenverel.Tutorial;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Features.Tutorial.Bint
{
    /// <summary>
    /// بنت — practice coach overlay. The table stays live under the bubble; "show" draws the
    /// advised cards (or selects the advised pass), and a "؟" brings the advice back after it was
    /// closed. When the practice hand ends, a graduation card offers the lessons or a real game.
    /// </summary>
    public sealed class BintPracticeCoachLayer : ITableOverlay
    {
        const string K = "bint_tutorial.coach.";
        /// <summary>
        /// Screen rectangles for advice spots; a spot without an entry here gets no ring.
        /// </summary>
        static readonly Dictionary<BintSpot, Rect> Spots = new()
        {
            { BintSpot.PassButton, new Rect(686 - 359, 206, 190, 44) },
            { BintSpot.RevealQueen, new Rect(686 - 516, 206, 128, 44) },
            { BintSpot.RevealTen, new Rect(686 - 380, 206, 128, 44) },
            { BintSpot.MinusButton, new Rect(686 - 244, 206, 112, 44) },
            { BintSpot.ReadyButton, new Rect(686 - 124, 206, 112, 44) },
        };
        const float BubbleX = 686 - 520;
        const float BubbleY = 50;
        const float BubbleW = 204;
        const float GraduateDelay = 3.5f;

        readonly BintController _c;
        readonly VisualElement _root, _rings, _slot;
        readonly Dictionary<BintCoachTopic, int> _done = new();
        readonly Dictionary<BintCoachTopic, int> _seen = new();
        BintCoachTopic? _topic;
        /// <summary>
        /// int.MinValue never equals a real key, because real keys are masked to be non-negative,
        /// so it means no topic armed yet.
        /// </summary>
        int _armedKey = int.MinValue;
        /// <summary>
        /// Seconds left before the bubble is forced back; negative means no countdown.
        /// </summary>
        float _idle = -1;
        bool _forced, _hidden, _graduated, _finished, _shown;
        float _over = -1;
        /// <summary>
        /// Key of what is drawn now. Non-negative values come from advice, -1 and -2 mark a cleared
        /// overlay, and int.MinValue forces the next Tick to redraw.
        /// </summary>
        int _drawnKey = int.MinValue;
        int _rejects;

        public VisualElement Root => _root;

        public BintPracticeCoachLayer(BintController c)
        {
            _c = c;
            // Start from the controller's current nonce so a rejection that happened before this
            // layer existed does not force the bubble open.
            _rejects = c.RejectNonce;
            _root = Kk.Fill<VisualElement>(Kk.Box("practice-coach"));
            // The overlay ignores picking so clicks reach the table underneath; only the bubble,
            // help button and graduation card opt back in.
            _root.pickingMode = PickingMode.Ignore;
            _rings = Kk.Fill<VisualElement>(Kk.Box("coach-rings"));
            _rings.pickingMode = PickingMode.Ignore;
            _root.Add(_rings);
            _slot = Kk.Fill<VisualElement>(Kk.Box("coach-bubble"));
            _slot.pickingMode = PickingMode.Ignore;
            _root.Add(_slot);
            _c.Moved += OnMoved;
        }

        void OnMoved(BintView before, BintView after)
        {
            // Each event is judged against the view before the move; a missing view on either side
            // counts nothing.
            if (before == null || after == null) return;
            foreach (var e in after.Events)
            {
                var t = BintPracticeCoach.Practised(e, before);
                if (t != null) _done[t.Value] = Get(_done, t.Value) + 1;
            }
        }

        public void Tick(float dt)
        {
            var v = _c.View;
            // A change in the controller's RejectNonce reopens the bubble, even if the player hid
            // it, and forces a redraw.
            if (_c.RejectNonce != _rejects)
            {
                _rejects = _c.RejectNonce;
                _forced = true;
                _hidden = false;
                _drawnKey = int.MinValue;
            }

            if (_idle > 0)
            {
                _idle -= dt;
                // The countdown fires once; _idle then stays at or below zero until Arm sets it
                // again.
                if (_idle <= 0)
                {
                    _forced = true;
                    _drawnKey = int.MinValue;
                }
            }

            if (v.Phase == BintPhase.GameOver)
            {
                // Progress is recorded exactly once, and the graduation card appears after
                // GraduateDelay seconds of Ticks. _graduated stops Graduate from running twice.
                if (!_finished)
                {
                    _finished = true;
                    BintTutorialProgress.PracticeFinished();
                    _over = GraduateDelay;
                }
                if (!_graduated)
                {
                    _over -= dt;
                    if (_over <= 0) Graduate();
                }
                // Returning here stops the advice logic from drawing over the finished table.
                return;
            }

            if (_c.Dealing || _c.Picking)
            {
                // Keys 1 and 2 are distinct reasons for clearing, so Draw can skip clearing again
                // while the same reason holds.
                Draw(null, 1, false, false);
                return;
            }

            var a = BintPracticeCoach.Advise(v, _c.PassWaiting, rngSeed: 1L);
            if (a == null)
            {
                Draw(null, 2, false, false);
                return;
            }

            // Arm must run before LevelOf and the flags, because it resets _forced and _hidden and
            // bumps _seen for a new moment.
            Arm(a, v);
            var level = LevelOf(a);
            // The bubble shows at Full help, or when forced by a rejection, the idle timer or the
            // help button, unless the player hid it.
            var blocking = !_hidden && (_forced || level == HelpLevel.Full);
            var ringsOn = blocking || level == HelpLevel.Light || _shown;
            var canShow = a.Cards.Count > 0 && !_c.Auto;
            // Packs the moment, topic, display flags and pass-selection count into one int.
            // Example: Moment 10, topic 3, blocking, rings, canShow, 2 selected gives
            // ((((10*31+3)*4+3)*2+1)*64)+2 = 160706.
            var key = ((((Moment(v) * 31 + (int)a.Topic) * 4 + (blocking ? 2 : 0) + (ringsOn ? 1 : 0)) * 2
                + (canShow ? 1 : 0)) * 64 + _c.PassSel.Count) & int.MaxValue;
            if (key == _drawnKey) return;
            _drawnKey = key;
            Draw(a, key, blocking, ringsOn, canShow);
        }

        // One integer that changes whenever the moment does.
        static int Moment(BintView v) => (((v.Round * 8 + (int)v.Phase) * 16 + v.TrickNo) * 8
            + v.TrickCards.Length) * 32 + (v.QRev >= 0 ? 16 : 0) + (v.TRev >= 0 ? 8 : 0)
            + (v.Minus.Length > v.Me && v.Minus[v.Me] ? 4 : 0) + (v.Ready.Length > v.Me && v.Ready[v.Me] ? 2 : 0)
            + (v.PassConfirmed.Length > v.Me && v.PassConfirmed[v.Me] ? 1 : 0);

        void Arm(BintCoachAdvice a, BintView v)
        {
            // Example: Round 1, Phase 2, TrickNo 3, 4 trick cards, nothing revealed, no minus, ready
            // but pass not confirmed gives Moment ((((1*8+2)*16+3)*8+4)*32)+2 = 41858.
            var key = Moment(v) * 31 + (int)a.Topic;
            // Same topic at the same moment keeps the player's forced or hidden state; any change
            // rearms.
            if (_topic == a.Topic && _armedKey == key) return;
            _topic = a.Topic;
            _armedKey = key;
            _forced = false;
            _hidden = false;
            _shown = false;
            _seen[a.Topic] = Get(_seen, a.Topic) + 1;
            var terminal = a.Topic != BintCoachTopic.Pass && a.Topic != BintCoachTopic.PassWait
                && a.Topic != BintCoachTopic.RoundOver;
            // The topics listed above never start the idle countdown; every other topic reopens
            // the bubble after 9 seconds.
            _idle = terminal ? 9 : -1;
        }

        HelpLevel LevelOf(BintCoachAdvice a)
        {
            // Pass and its waiting state count how often they were seen, not how often practised.
            if (a.Topic == BintCoachTopic.Pass || a.Topic == BintCoachTopic.PassWait)
                return BintPracticeCoach.Level(a.Topic,
                    new Dictionary<BintCoachTopic, int> { { a.Topic, Mathf.Max(0, Get(_seen, a.Topic) - 1) } });
            return BintPracticeCoach.Level(a.Topic, _done);
        }

        static int Get(Dictionary<BintCoachTopic, int> m, BintCoachTopic t)
            => m.TryGetValue(t, out var c) ? c : 0;

        void Draw(BintCoachAdvice a, int key, bool bubble = false, bool rings = false, bool canShow = false)
        {
            if (a == null)
            {
                // The negated key records which kind of clear happened, so repeated Ticks in the
                // same state leave the tree alone.
                if (_drawnKey == -key) return;
                _drawnKey = -key;
                Clear();
                return;
            }
            // Every drawn state rebuilds from scratch, stopping running tweens first so none
            // animate removed elements.
            Clear();
            if (rings)
            {
                foreach (var s in a.Spots)
                    if (Spots.TryGetValue(s, out var r)) _rings.Add(Ring(r));
                // Card rings are drawn only for play topics; pass advice instead pre-selects cards
                // through Show.
                if (a.Topic == BintCoachTopic.Lead || a.Topic == BintCoachTopic.Follow
                    || a.Topic == BintCoachTopic.Void)
                    foreach (var id in a.Cards) _rings.Add(CardRing(id));
            }
            if (bubble) _slot.Add(Bubble(a, canShow));
            else _slot.Add(HelpButton());
        }

        void Clear()
        {
            KkMotion.StopTree(_rings);
            KkMotion.StopTree(_slot);
            _rings.Clear();
            _slot.Clear();
        }

        static VisualElement Ring(Rect r)
        {
            var g = Kk.Abs<VisualElement>(Kk.Box("ring"), r.x, r.y, r.width, r.height);
            g.pickingMode = PickingMode.Ignore;
            var halo = Kk.Abs(KkUi.Glow(KkColors.WithAlpha(KkColors.Gold500, 0.55f)),
                -16, -16, r.width + 32, r.height + 32);
            halo.pickingMode = PickingMode.Ignore;
            g.Add(halo);
            var line = Kk.Fill<VisualElement>(Kk.Solid(UnityEngine.Color.clear, 12, KkColors.Gold500, 3));
            line.pickingMode = PickingMode.Ignore;
            g.Add(line);
            KkMotion.Pop(g, from: 0.86f, duration: 0.3f);
            KkMotion.Glow(halo, 0.5f, grow: 0.06f, period: 1.6f);
            return g;
        }

        VisualElement CardRing(int id)
        {
            var hand = _c.View.Hand;
            var index = System.Array.IndexOf(hand, id);
            // A card no longer in the hand gets an empty box, so the caller can add it without
            // checks.
            if (index < 0) return Kk.Box(null);
            BintLayout.HandSlot(hand.Length, index, out var cx, out var cy, out _);
            const float gw = 71.68f, gh = 100.8f;
            var g = Kk.Abs<VisualElement>(Kk.Solid(UnityEngine.Color.clear, 8, KkColors.Gold500, 3),
                cx - gw / 2 - 3, cy - gh / 2 - 3, gw + 6, gh + 6);
            g.pickingMode = PickingMode.Ignore;
            KkMotion.Pop(g, from: 0.9f);
            KkMotion.Breathe(g, amount: 0.04f);
            return g;
        }

        VisualElement HelpButton()
        {
            var b = Kk.Abs<VisualElement>(
                Kk.Solid(BintPalette.Glass, 18, BintPalette.Accent, 1.5f), BubbleX, BubbleY, 36, 36);
            b.name = "coach-help";
            b.style.alignItems = Align.Center;
            b.style.justifyContent = Justify.Center;
            b.Add(Kk.Text("؟", 18, KkFont.Title, BintPalette.AccentLight));
            // Forcing the bubble and clearing _hidden, then invalidating the key, makes the next
            // Tick draw the bubble.
            Kk.Tap(b, () => { _forced = true; _hidden = false; _drawnKey = int.MinValue; }, Cue.Notice);
            KkMotion.Pop(b, from: .7f);
            return b;
        }

        VisualElement Bubble(BintCoachAdvice a, bool canShow)
        {
            var box = Kk.At(Kk.Solid(BintPalette.Glass, 16, BintPalette.Accent, 1.5f),
                BubbleX, BubbleY);
            box.name = "coach";
            box.style.width = BubbleW;
            box.style.paddingLeft = 10;
            box.style.paddingRight = 10;
            box.style.paddingTop = 7;
            box.style.paddingBottom = 8;
            box.style.alignItems = KkUi.End;
            // Unlike the rest of the overlay, the bubble takes clicks so its buttons work.
            box.pickingMode = PickingMode.Position;
            box.Add(BintTutorialUi.Rich(a.Text, 11f, KkFont.Body, KkColors.TextPrimary, width: BubbleW - 20));
            box.Add(KkUi.Gap(0, 5));
            var row = Kk.Box("coach-buttons");
            // Row direction flips with text direction so the hide and show buttons keep the same
            // reading-order sides.
            row.style.flexDirection = Loc.IsRtl ? FlexDirection.Row : FlexDirection.RowReverse;
            row.style.justifyContent = Justify.SpaceBetween;
            row.style.alignSelf = Align.Stretch;
            // Hiding only invalidates the key; the next Tick redraws with blocking false, which
            // puts the help button in the bubble's place.
            row.Add(new KkButton(Loc.Tr(K + "hide"), () => { _hidden = true; _drawnKey = int.MinValue; },
                    ButtonStyle.Secondary, 76, 24, 9, 11, KkFont.BodySemiBold, Cue.UiTap));
            if (canShow)
                row.Add(new KkButton(Loc.Tr(K + "show"), () => Show(a),
                        ButtonStyle.Primary, 96, 24, 9, 11, KkFont.BodySemiBold, Cue.UiTap));
            box.Add(row);
            KkMotion.Pop(box, from: .9f, duration: .28f);
            return box;
        }

        void Show(BintCoachAdvice a)
        {
            // For the pass, make the selection agree with the advice and leave sending to the player.
            if (a.Topic == BintCoachTopic.Pass)
            {
                var wanted = new HashSet<int>(a.Cards);
                // Iterating over a copy, because TogglePass changes PassSel. Unwanted cards are
                // removed before wanted ones are added, so the selection passes through fewer
                // intermediate states.
                foreach (var id in new List<int>(_c.PassSel))
                    if (!wanted.Contains(id)) _c.TogglePass(id);
                foreach (var id in a.Cards)
                    if (!_c.PassSel.Contains(id)) _c.TogglePass(id);
                return;
            }
            // Hides the bubble and rings the advised cards at once; setting _drawnKey makes the
            // next Tick redraw for the hidden state.
            _hidden = true;
            _shown = true;
            _drawnKey = int.MinValue;
            KkMotion.StopTree(_rings);
            _rings.Clear();
            foreach (var id in a.Cards) _rings.Add(CardRing(id));
        }

        void Graduate()
        {
            _graduated = true;
            // Pausing the controller and taking picking on a full-screen card keeps the finished
            // table from reacting while the choice is shown.
            _c.Paused = true;
            Clear();
            var card = Kk.Fill<VisualElement>(Kk.Box("practice-done"));
            card.style.backgroundColor = new UnityEngine.Color(.02f, .06f, .09f, .78f);
            card.pickingMode = PickingMode.Position;
            const float cx = 844 / 2f, cy = 390 / 2f;
            const float cw = 400, ch = 184;
            card.Add(Kk.Shadow(cx - cw / 2, cy - ch / 2, cw, ch, 24, 10, .6f));
            var box = Kk.Abs<VisualElement>(Kk.Box("practice-done-card"),
                cx - cw / 2, cy - ch / 2, cw, ch);
            box.Add(Kk.Fill<KkBox>(new KkBox(BintPalette.Deep, BintPalette.Navy, 22)
                .Stroke(BintPalette.Accent, 1.5f)));
            box.style.alignItems = Align.Center;
            box.style.paddingTop = 18;
            box.style.paddingLeft = 22;
            box.style.paddingRight = 22;
            card.Add(box);
            var title = Kk.Text(Loc.Tr(K + "done_title"), 34f, KkFont.Title, KkColors.Gold300);
            title.style.height = 40;
            title.style.width = cw - 44;
            Kk.Fit(title, minSize: 14);
            box.Add(title);
            box.Add(KkUi.Gap(0, 6));
            var body = Kk.Text(Loc.Tr(K + "done_body"), 14f, KkFont.Body, KkColors.TextPrimary,
                wrap: true);
            body.style.width = cw - 44;
            box.Add(body);
            box.Add(KkUi.Gap(0, 14));
            var row = Kk.Box(null);
            row.style.flexDirection = Loc.IsRtl ? FlexDirection.Row : FlexDirection.RowReverse;
            row.style.justifyContent = Justify.SpaceBetween;
            row.style.width = cw - 44;
            // One button pops back to the previous route; the other replaces this screen with game
            // setup, so going back does not return to practice.
            var cont = new KkButton(Loc.Tr(K + "back_lessons"), () => FenverelApp.Instance.Router.Pop(),
                ButtonStyle.Secondary, 172, 42, 14, 15, KkFont.BodySemiBold, Cue.UiTap);
            var again = new KkButton(Loc.Tr(K + "play_real"),
                () => FenverelApp.Instance.Router.Replace(AppRoutes.BintSetup()),
                ButtonStyle.Primary, 172, 42, 14, 15, KkFont.BodySemiBold, Cue.Confirm);
            row.Add(cont);
            row.Add(again);
            box.Add(row);
            _slot.Add(card);
            KkMotion.Opacity(card, 0, 1, 0.24f);
            KkMotion.Pop(box, 0.08f, 0.88f, 0.4f);
            again.Shimmer();
            Feedback.Play(Cue.Notice);
        }

        public void Dispose()
        {
            // Unsubscribing stops the controller from calling into a layer whose elements were
            // removed.
            _c.Moved -= OnMoved;
            KkMotion.StopTree(_root);
            _root.RemoveFromHierarchy();
        }
    }
}
