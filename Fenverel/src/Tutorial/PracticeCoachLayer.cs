/*
 * Draws the practice coach over the table each frame and tracks how much help the player still
 * needs. Tick first folds new game events and refused moves into its counters and runs an idle
 * countdown. It then asks PracticeCoach for advice, arms per-advice state when the advice changes,
 * and picks whether to show the bubble, the rings, or only a help button. A packed frame key means
 * the tree is rebuilt only when something visible changed, and the buttons reset that key to force
 * a redraw. When the match ends it shows a one-time completion card with routes back to the
 * lessons or into a real game.
 */
using System.Collections.Generic;
using Fenverel.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Table;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Tutorial
{
    /// <summary>
    /// The practice match's coach as a view: a ring on the spot the player should use, and a speech
    /// bubble beside it that says <b>why</b>, with a hide button and, where there are cards to pick,
    /// a show button. A hidden bubble leaves a small help button that brings it back.
    /// </summary>
    public sealed class PracticeCoachLayer : ITableOverlay
    {
        private readonly TableController _c;
        /// <summary>Where each table <see cref="TableSpot">spot</see> is, in design pixels.</summary>
        private static readonly Dictionary<TableSpot, Rect> Spots = new Dictionary<TableSpot, Rect>
        {
            { TableSpot.Stock, new Rect(352, 136, 56, 68) },
            { TableSpot.Discard, new Rect(440, 130, 56, 68) },
            { TableSpot.LayButton, new Rect(688, 290, 112, 48) },
            { TableSpot.HandButton, new Rect(362, 218, 120, 42) },
        };

        public VisualElement Root { get; }

        /// <summary>How many times each move has been made.</summary>
        private readonly Dictionary<CoachTopic, int> _done = new Dictionary<CoachTopic, int>();
        /// <summary>How many times the table offered this very advice.</summary>
        private readonly Dictionary<CoachTopic, int> _seen = new Dictionary<CoachTopic, int>();
        /// <summary>
        /// _rings holds the ring elements and _slot holds the bubble, help button or completion
        /// card; Clear empties both.
        /// </summary>
        private readonly VisualElement _rings;
        private readonly VisualElement _slot;
        private CoachTopic? _topic;
        /// <summary>
        /// Together with _topic, these are the move index and seat the current advice was armed
        /// for. -1 means nothing is armed yet, so the first advice always arms.
        /// </summary>
        private int _armedMove = -1;
        private int _armedSeat = -1;
        /// <summary>The <see cref="TableController.RejectNonce"/> this overlay has seen.</summary>
        private int _rejects;
        /// <summary>Move count last observed; <c>-1</c> until the first diff.</summary>
        private int _moves = -1;
        /// <summary>Seconds left before the help comes up on its own
        /// (<see cref="PracticeCoach.IdleSeconds"/>); <c>-1</c> when no countdown runs.</summary>
        private float _idle = -1f;
        /// <summary>The key of the frame last drawn.</summary>
        private int _drawnKey = int.MinValue;
        /// <summary>The bubble was asked for or is due, whatever the help level.</summary>
        private bool _forced;
        /// <summary>A ring or bubble taken away, as opposed to not asked for yet.</summary>
        private bool _hidden;
        /// <summary>
        /// Set once the end of the match has been reported to TutorialProgress.
        /// </summary>
        private bool _finished;

        public PracticeCoachLayer(TableController c)
        {
            _c = c;
            // Starts from the controller's current nonce, so rejections made before this overlay
            // existed do not force help.
            _rejects = c.RejectNonce;
            Root = Kk.Fill(Kk.Box("practice-coach"));
            _rings = Kk.Fill(Kk.Box("coach-rings"));
            Root.Add(_rings);
            _slot = Kk.Fill(Kk.Box("coach-bubble"));
            Root.Add(_slot);
        }

        public void Tick(float dt)
        {
            var g = _c.Game;
            // Observe runs before anything else, so counts, the reject flag and the finished
            // report reflect this frame's state before the advice is chosen.
            Observe(g);
            // The countdown runs only when Arm set it for the player's own turn. Once it crosses
            // zero it stays non-positive, so it forces the bubble once per armed advice.
            if (_idle > 0f)
            {
                _idle -= dt;
                if (_idle <= 0f)
                    _forced = true; // the player sat idle on their move — the help comes up on its own
            }
            // While an announcement is still showing, control falls through; Advise returns null
            // for a finished match, so the coach just clears until the card can appear.
            if (g.Phase == TurnPhase.MatchOver)
            {
                // Wait for an announcement to drain, so the graduation card does not cover it.
                if (_c.Announcing == null)
                {
                    if (!_graduated) Graduate();
                    return;
                }
            }

            if (_c.Frozen) // the round is paying out — the table is one voice, not the coach
            { Draw(null, 1); return; }

            var adv = PracticeCoach.Advise(g, _c.HandPlan);
            if (adv == null) { Draw(null, 2); return; }
            // Arm must run before LevelOf because it bumps _seen, which the Wait level reads.
            Arm(adv, g);
            var level = LevelOf(adv);
            // A hidden bubble stays hidden whatever the level. Full help or a forced bubble shows
            // the bubble with rings; otherwise Light shows rings with the help button, and None
            // shows only the help button.
            var bubble = !_hidden && (_forced || level == HelpLevel.Full);
            var rings = bubble || level == HelpLevel.Light;
            // The show button needs cards to pick, the player's own turn, and autoplay off.
            var canShow = g.CurrentSeat == PracticeCoach.Me && adv.Cards.Count > 0 && !_c.AutoPlay;
            // Everything the drawing depends on is packed into one key. Example: move 5 and seat 0
            // give (5*31+0)*31 = 4805 plus the topic; that is times 4 plus 3 for bubble and rings,
            // times 2 plus 1 for canShow, and times 2 plus 0 with no hand plan. The mask clears
            // the sign bit, so an overflowing product stays non-negative.
            var key = (g.MoveIndex * 31 + g.CurrentSeat) * 31 + (int)adv.Topic;
            key = key * 4 + (bubble ? 2 : 0) + (rings ? 1 : 0);
            key = key * 2 + (canShow ? 1 : 0);
            key = key * 2 + (_c.HandPlan != null ? 1 : 0);
            key &= int.MaxValue;
            if (key == _drawnKey) return;
            _drawnKey = key;
            Draw(adv, key, bubble, rings, canShow);
        }

        private void Observe(FenverelState g)
        {
            if (g.MoveIndex != _moves)
            {
                _moves = g.MoveIndex;
                // Practice is counted only when the move index changes, adding one for each event
                // in g.Events that maps to a topic.
                foreach (var ev in g.Events)
                {
                    var topic = PracticeCoach.Practised(ev);
                    if (topic != null)
                        _done[topic.Value] = Get(_done, topic.Value) + 1;
                }
            }
            // Any change of the controller's reject nonce means a move was refused. Resetting the
            // drawn key forces a redraw even if nothing else changed.
            if (_c.RejectNonce != _rejects)
            {
                _rejects = _c.RejectNonce;
                // a refused move brings the help back at once
                _forced = true;
                _hidden = false;
                _drawnKey = int.MinValue;
            }
            if (g.Phase == TurnPhase.MatchOver && !_finished)
            {
                _finished = true;
                // Reported once, on the first frame the phase is Over.
                TutorialProgress.PracticeFinished();
            }
        }

        private void Arm(CoachAdvice a, FenverelState g)
        {
            if (_topic == a.Topic && _armedMove == g.MoveIndex && _armedSeat == g.CurrentSeat)
                return; // the same advice on the same move is already armed
            // New advice, a new move or a new seat rearms. The force and hide flags reset, so
            // hiding lasts only for the advice it was used on.
            _topic = a.Topic; _armedMove = g.MoveIndex; _armedSeat = g.CurrentSeat;
            _forced = false; _hidden = false;
            // Offered advice counts here, apart from the moves the player made (`_done`).
            _seen[a.Topic] = Get(_seen, a.Topic) + 1;
            // Only the player's own turn gets the idle countdown; -1 stops it for other seats.
            _idle = g.CurrentSeat == PracticeCoach.Me ? PracticeCoach.IdleSeconds : -1f;
        }

        /// <summary>
        /// Wait fades by offers counted in _seen, minus the current one that Arm already counted,
        /// so the first Wait is Full, the third is Light and the fifth is None. Every other topic
        /// fades by the moves counted in _done.
        /// </summary>
        private HelpLevel LevelOf(CoachAdvice a)
        {
            // Waiting is no move of the player's: it fades with how often it was offered before.
            if (a.Topic == CoachTopic.Wait)
                return PracticeCoach.Level(a.Topic,
                    new Dictionary<CoachTopic, int> { { a.Topic, Mathf.Max(0, Get(_seen, a.Topic) - 1) } });
            return PracticeCoach.Level(a.Topic, _done);
        }

        /// <summary>
        /// Missing topics read as zero.
        /// </summary>
        private static int Get(Dictionary<CoachTopic, int> m, CoachTopic t) => m.TryGetValue(t, out var v) ? v : 0;

        private void Draw(CoachAdvice a, int key, bool bubble = false, bool rings = false, bool canShow = false)
        {
            if (a == null)
            {
                // Repeated clears with the same reason are skipped.
                if (_drawnKey == -key) return;
                _drawnKey = -key;
                Clear();
                return;
            }
            // Drawn advice is rebuilt from scratch; Tick only calls this when the key changed.
            Clear();
            if (rings)
                foreach (var spot in a.Spots)
                    if (Spots.TryGetValue(spot, out var r))
                        _rings.Add(Ring(r));
            // When there is advice, the slot always holds something: the bubble or the small help
            // button.
            _slot.Add(bubble ? Bubble(a, canShow) : HelpButton());
        }

        private void Clear()
        {
            // Running tweens are stopped before their elements are removed.
            KkMotion.StopTree(_rings);
            KkMotion.StopTree(_slot);
            _rings.Clear();
            _slot.Clear();
        }

        private static VisualElement Ring(Rect r)
        {
            // A rounded border on the spot plus a halo.
            var ring = Kk.Abs(Kk.Box("ring"), r.x, r.y, r.width, r.height);
            // The halo reaches 16 pixels past the ring on every side, so it is 32 wider and taller
            // than the spot.
            var halo = Kk.Abs(KkUi.Glow(KkColors.WithAlpha(KkColors.Gold500, 0.55f)), -16, -16, r.width + 32, r.height + 32);
            ring.Add(halo);
            ring.Add(Kk.Fill(Kk.Solid(Color.clear, 12f, KkColors.Gold500, 3f)));
            KkMotion.Pop(ring, delay: 0f, from: 0.86f, duration: 0.3f);
            KkMotion.Glow(halo, 0.5f, 1f, 0.06f, 1.6f);
            return ring;
        }

        /// <summary>A bubble that has been taken away leaves the beginner a way back.</summary>
        private VisualElement HelpButton()
        {
            var b = Kk.Abs(Kk.Solid(KkColors.WithAlpha(KkColors.BgSurface, 0.8f), 18, KkColors.Gold500, 1.5f), BubbleX, BubbleY, 36, 36);
            b.name = "coach-help";
            b.style.alignItems = Align.Center;
            b.style.justifyContent = Justify.Center;
            var lbl = Kk.Text("؟", 18f, KkFont.NumberBold, KkColors.Gold300, TextAnchor.MiddleCenter);
            b.Add(lbl);
            // Tapping brings the bubble back, forced past any help level, and resets the drawn key
            // so the next Tick redraws.
            Kk.Tap(b, () => { _forced = true; _hidden = false; _drawnKey = int.MinValue; }, Cue.PanelOpen);
            KkMotion.Pop(b, delay: 0f, from: 0.7f, duration: 0.3f);
            return b;
        }

        /// <summary>
        /// The bubble and help button share one anchor in design pixels. The bubble text is laid
        /// out 20 pixels narrower than BubbleW to match the 10-pixel side padding.
        /// </summary>
        private const float BubbleX = 146f, BubbleY = 54f, BubbleW = 214f;

        private VisualElement Bubble(CoachAdvice a, bool canShow)
        {
            // It floats beside the move — centred on the table it would be sitting on top of the
            // very cards it is teaching with.
            var b = Kk.At(Kk.Solid(KkColors.WithAlpha(KkColors.BgSurface, 0.92f), 16f, KkColors.Gold500, 1.5f), BubbleX, BubbleY);
            b.name = "coach";
            b.style.width = BubbleW;
            b.style.paddingLeft = 10; b.style.paddingRight = 10;
            b.style.paddingTop = 7; b.style.paddingBottom = 8;
            b.style.alignItems = KkUi.End;
            // The title reads on its own line, so the body can use the whole width under it.
            b.pickingMode = PickingMode.Position;
            var mark = Kk.Text(Loc.Tr("tutorial.coach.title"), 10f, KkFont.Body, KkColors.Gold300, TextAnchor.MiddleRight);
            mark.style.height = 14;
            mark.style.alignSelf = Align.Stretch;
            b.Add(mark);
            b.Add(KkUi.Gap(0, 2));
            b.Add(TutorialUi.Rich(a.Text, 11.5f, KkFont.Body, KkColors.TextPrimary, BubbleW - 20));
            b.Add(KkUi.Gap(0, 6));
            var buttons = Kk.Box("coach-buttons");
            // The hide button is added first, so it sits at the left in right-to-left layouts and
            // at the right otherwise; SpaceBetween pushes the show button to the other end.
            buttons.style.flexDirection = Loc.IsRtl ? FlexDirection.Row : FlexDirection.RowReverse;
            buttons.style.justifyContent = Justify.SpaceBetween;
            buttons.style.alignSelf = Align.Stretch;
            // Hiding only sets the flag and forces a redraw; Arm clears the flag when the advice
            // changes.
            buttons.Add(new KkButton(Loc.Tr("tutorial.coach.hide"), () => { _hidden = true; _drawnKey = int.MinValue; },
                ButtonStyle.Ghost, width: 76, height: 28, fontSize: 10, radius: 12, font: KkFont.Body, cue: Cue.InvalidInput));
            if (canShow)
                buttons.Add(new KkButton(Loc.Tr("tutorial.coach.show"), () => Show(a),
                    ButtonStyle.Primary, width: 96, height: 28, fontSize: 10, radius: 12, font: KkFont.Body, cue: Cue.UiTap));
            b.Add(buttons);
            KkMotion.Pop(b, delay: 0f, from: 0.9f, duration: 0.28f);
            return b;
        }

        /// <summary>"Show me" — select exactly the advised cards, replacing whatever was selected.</summary>
        private void Show(CoachAdvice a)
        {
            var want = new HashSet<int>(a.Cards);
            // The selection is copied first, so the taps below do not change the collection being
            // walked. Each unwanted selected card is tapped, then each advised card not yet
            // selected, so the selection ends as the advised set.
            var drop = new List<int>(_c.Selected);
            foreach (var d in drop)
                if (!want.Contains(d))
                    _c.TapCard(d);
            foreach (var c in a.Cards)
                if (!_c.Selected.Contains(c))
                    _c.TapCard(c);
        }

        /// <summary>The practice ends on a veiled card with two exits: back to the lessons, or on
        /// into a real game.</summary>
        private bool _graduated;
        /// <summary>
        /// Runs once per overlay, guarded by _graduated. It clears the coach and lays a veil over
        /// the whole table whose picking mode stops taps reaching what is under it.
        /// </summary>
        private void Graduate()
        {
            _graduated = true;
            Clear();
            var veil = Kk.Fill(Kk.Box("practice-done"));
            veil.style.backgroundColor = new Color(0.07f, 0.02f, 0.05f, 0.75f);
            veil.pickingMode = PickingMode.Position;
            const float cardX = 222f, cardY = 103f;
            veil.Add(Kk.Shadow(cardX, cardY, 400f, 184f, 24f, 10f, 0.6f, 0f));
            var card = Kk.Abs(Kk.Box("practice-done-card"), cardX, cardY, 400f, 184f);
            card.Add(Kk.Fill(new KkBox(KkColors.WithAlpha(KkColors.BgSurface, 0.95f), KkColors.BgDeep, 22f, 90f, false)
                .Stroke(KkColors.Gold500, 1.5f)));
            card.style.alignItems = Align.Center;
            card.style.paddingTop = 18;
            card.style.paddingLeft = 22;
            card.style.paddingRight = 22;
            veil.Add(card);

            var title = Kk.Text(Loc.Tr("tutorial.coach.done_title"), 34f, KkFont.Title, KkColors.Gold300, TextAnchor.MiddleCenter);
            title.style.height = 40;
            title.style.width = 356;
            Kk.Fit(title, 14f);
            card.Add(title);
            card.Add(KkUi.Gap(0, 6));
            var body = Kk.Text(Loc.Tr("tutorial.coach.done_body"), 14f, KkFont.Body, KkColors.TextPrimary, TextAnchor.MiddleCenter, true);
            body.style.width = 356;
            card.Add(body);
            card.Add(KkUi.Gap(0, 14));

            var row = Kk.Box(null);
            row.style.flexDirection = Loc.IsRtl ? FlexDirection.Row : FlexDirection.RowReverse;
            row.style.justifyContent = Justify.SpaceBetween;
            row.style.width = 356;
            // Back pops the current route, while play replaces it with the game setup route rather
            // than pushing.
            var back = new KkButton(Loc.Tr("tutorial.coach.back_lessons"), () => FenverelApp.Instance.Router.Pop(),
                ButtonStyle.Ghost, width: 172, height: 42, fontSize: 14, radius: 15, font: KkFont.Body, cue: Cue.InvalidInput);
            var play = new KkButton(Loc.Tr("tutorial.coach.play_real"), () => FenverelApp.Instance.Router.Replace(AppRoutes.SetupFenverel()),
                ButtonStyle.Primary, width: 172, height: 42, fontSize: 14, radius: 15, font: KkFont.Body, cue: Cue.Confirm);
            row.Add(back);
            row.Add(play);
            card.Add(row);

            // Tick returns early on every later frame of a finished match with no announcement, so
            // nothing is redrawn over the card.
            _slot.Add(veil);
            KkMotion.Opacity(veil, 0f, 1f, 0.24f, 0f, Ease.OutCubic);
            KkMotion.Pop(card, 0.08f, 0.88f, 0.4f);
            play.Shimmer(2.6f, 0.8f);
            Feedback.Play(Cue.PanelOpen);
        }

        public void Dispose()
        {
            // Tweens anywhere under the root are stopped before it leaves the hierarchy.
            KkMotion.StopTree(Root);
            Root.RemoveFromHierarchy();
        }
    }
}
