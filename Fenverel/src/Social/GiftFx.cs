/*
 * Plays gift effects on an overlay layer added to the given root. Every gift first flies from its
 * origin to up to ten targets, and each landing shows a ring, a particle burst and a receipt pop.
 * Small gifts then merge into at most two combo cards, keyed by sender, gift and recipients; each
 * card retires after a quiet period. Medium and grand gifts go into a queue ordered by Sequence
 * and capped at twelve, and Next drains it one show at a time by scheduling itself after each
 * show's duration. Every scheduled callback shares _playing and _disposed, and after Dispose they
 * all return early.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using PrimeTween;
using Fenverel.Core.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell.Data;
using Fenverel.Store;

namespace Fenverel.Social
{
    /// <summary>
    /// Gift presentation over the stage: spectators see the gift fly from the sender to each
    /// recipient, then large gifts play a centre stage moment. Queued so one does not drown
    /// the next, reduced motion included, and self-contained so the majlis can dispose it.
    /// </summary>
    public sealed class GiftFx
    {
        /// <summary>
        /// Root overlay with picking ignored, so input passes through. Stage, combos and particles
        /// are added in that order, so each later child draws above the earlier ones, and flight
        /// tokens added later draw above all three.
        /// </summary>
        private readonly VisualElement _layer;
        private readonly VisualElement _stageFx;
        private readonly VisualElement _combos;
        private readonly FxParticles _particles;
        /// <summary>
        /// True while Next is chaining shows. It only turns false when Next finds the queue empty,
        /// and Enqueue starts a new chain only in that state.
        /// </summary>
        private bool _playing;
        /// <summary>
        /// Set once by Dispose. Every deferred callback checks it, because tweens and schedules
        /// already started can still fire after the layer is gone.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Pending stage shows, kept ordered by positive Sequence. Index 0 plays next.
        /// </summary>
        private readonly List<GiftShow> _queue = new List<GiftShow>();
        /// <summary>
        /// Live combo cards, never more than two. A card's index is its vertical slot in Restack.
        /// </summary>
        private readonly List<Combo> _comboList = new List<Combo>();

        /// <summary>Whether small gifts show a stacking combo card.</summary>
        public bool ShowCombos = true;

        /// <summary>
        /// Show lengths in seconds. StageEffect starts its fade 0.5 s before the end, and Next
        /// waits a further 0.25 s after the end.
        /// </summary>
        private const float MediumSeconds = 2.6f;
        private const float GrandSeconds = 4.4f;
        private const float FlySeconds = 0.62f;
        /// <summary>
        /// A combo card retires this long after its latest gift.
        /// </summary>
        private const float ComboSeconds = 2.8f;

        public GiftFx(VisualElement root)
        {
            _layer = Kk.Fill(Kk.Box("gift-fx"));
            _layer.pickingMode = PickingMode.Ignore;
            root.Add(_layer);
            _stageFx = Kk.Fill(Kk.Box("gift-stage"));
            _layer.Add(_stageFx);
            _combos = Kk.Fill(Kk.Box("gift-combos"));
            _layer.Add(_combos);
            var particles = Kk.Fill(Kk.Box("gift-particles"));
            _layer.Add(particles);
            // Particles get their own full-size child, so bursts, trails and rain draw above the
            // stage and combo layers.
            _particles = new FxParticles(particles, 96);
        }

        public FxParticles Particles => _particles;

        // ---- entry points ------------------------------------------------

        /// <summary>From the majlis stage: origin is where the sender sits.</summary>
        public void Play(SentGift g, string fromName, Vector2 origin,
            Func<int, Vector2> seatCentre)
        {
            // Adapts a locally sent gift: the sender is always the current session user, with VIP
            // state read at send time.
            var s = new GiftShow
            {
                Gift = g.Gift, Quantity = g.Quantity, Origin = origin,
                Sequence = g.Sequence, CoinsPerRecipient = g.CoinsPerRecipient,
            };
            s.Sender = new SocialPerson { UserId = Session.UserId, Name = fromName, AvatarId = ProfileStore.AvatarId, Vip = Vip.Active };
            // Names and targets are filled in step, so index i of each refers to the same
            // recipient. seatCentre maps a seat slot to its stage position.
            foreach (var r in g.To) { s.RecipientNames.Add(SocialUi.PlayerName(r.Person.Name)); s.Targets.Add(seatCentre(r.Slot)); }
            Play(s);
        }

        /// <summary>Entry point for a GiftShow built from the open feed.</summary>
        public void Play(GiftShow s)
        {
            // Bad or late input is dropped silently, with no flight and no queue entry.
            if (_disposed || s == null || s.Gift == null) return;
            if (s.Targets.Count == 0) s.Targets.Add(new Vector2(422f, 150f)); // top centre
            // At most ten tokens fly, each 0.06 s after the previous one, and only the first plays
            // a sound. For example, 12 recipients give ten tokens, the last delayed 0.54 s; the
            // combo and banner still count all 12 names.
            int volleys = Mathf.Min(10, s.Targets.Count);
            for (int i = 0; i < volleys; i++)
                Fly(s.Gift.Id, s.Origin, s.Targets[i], i * 0.06f, i == 0, s.Quantity);
            // Small gifts never reach the stage queue. With ShowCombos off they show only the
            // flight.
            if (s.Gift.Tier == GiftTier.Small) { if (ShowCombos) ComboFor(s); return; }
            Enqueue(s);
        }

        /// <summary>Drops queued and running effects (majlis closed).</summary>
        public void Dispose()
        {
            // The flag is set first so callbacks already in flight see it and skip their work.
            _disposed = true;
            _queue.Clear();
            _particles.Clear();
            // Tweens on the whole tree are stopped before removal, so none keep writing to
            // detached elements.
            KkMotion.StopTree(_layer);
            _layer.RemoveFromHierarchy();
        }

        // ---- gifts fly, land and pop -------------------------------------

        private void Fly(string giftId, Vector2 from, Vector2 to, float delay, bool sound,
            int quantity = 1)
        {
            var token = Kk.Box("gift-fly");
            token.style.width = 62f; token.style.height = 62f;
            var glow = KkUi.Glow(KkColors.WithAlpha(KkColors.Gold300, 0.55f));
            // 105.4 is 1.7 × 62, and the −21.7 offset is (62 − 105.4) / 2, which centres the glow
            // on the token.
            Kk.Abs(glow, -21.7f, -21.7f, 105.4f, 105.4f);
            glow.pickingMode = PickingMode.Ignore;
            token.Add(glow);
            var pic = KkUi.Icon(Gifts.Art(giftId), 62f); pic.style.position = Position.Absolute;
            token.Add(pic);
            token.pickingMode = PickingMode.Ignore;
            token.style.position = Position.Absolute;
            token.style.left = 0f; token.style.top = 0f;
            token.style.opacity = 0f;
            _layer.Add(token);

            // Control point of a quadratic Bézier, 110 px above the midpoint because UI y grows
            // downward.
            var mid = (from + to) / 2f + new Vector2(0f, -110f);  // arc peak
            float lastTrail = 0f;
            Tween.Custom(token, 0f, 1f, KkMotion.Reduced ? 0.2f : FlySeconds,
                (e, t) =>
                {
                    // Lerping the two lerps traces the quadratic curve from→mid→to. At t = 0.5 the
                    // point is (from + 2·mid + to) / 4, which is the straight-line midpoint raised
                    // 55 px.
                    var a = Vector2.Lerp(from, mid, t);
                    var b = Vector2.Lerp(mid, to, t);
                    var p = Vector2.Lerp(a, b, t);
                    // The token fades in over the first sixth of the flight.
                    e.style.opacity = Mathf.Clamp01(t * 6f);
                    // The token sits at left/top 0, so subtracting half its 62 px size puts its
                    // centre on p.
                    e.style.translate = new Translate(p.x - 31f, p.y - 31f);
                    // Scale runs 0.55 at the start, about 1.30 mid-flight and 0.65 on arrival.
                    float squash = 0.55f + 0.75f * Mathf.Sin(t * Mathf.PI) + 0.10f * t;
                    e.style.scale = new Scale(new Vector2(squash, squash));
                    // One full wobble of ±14° over the flight.
                    e.style.rotate = new StyleRotate(new Rotate(Mathf.Sin(t * Mathf.PI * 2f) * 14f));
                    // A trail particle drops roughly every 8% of progress. lastTrail is captured
                    // per flight, so concurrent tokens don't share it.
                    if (t - lastTrail > 0.08f) { lastTrail = t; _particles.Trail(p); }
                }, ease: Ease.InOutSine, startDelay: delay).OnComplete(token, e =>
                {
                    // After Dispose the token is left alone, since the whole layer has already
                    // been removed.
                    if (_disposed) return;
                    if (sound) Feedback.Play(Cue.Confirm);
                    Land(to);
                    Receipt(giftId, to, quantity);
                    // The token shrinks to nothing and removes itself once that tween completes.
                    KkMotion.ScaleTo(e, 1.15f, 0f, 0.28f, 0f, Ease.InBack).OnComplete(e, x => x.RemoveFromHierarchy(), true);
                }, true);
        }

        /// <summary>
        /// An 80 px ring centred on the landing point scales from 0.3 to 1.5 while fading out, then
        /// removes itself.
        /// </summary>
        private void Land(Vector2 at)
        {
            var ring = KkUi.Icon("gfx_ring", 80f);
            ring.style.position = Position.Absolute;
            Kk.Abs(ring, at.x - 40f, at.y - 40f, 80f, 80f);
            ring.style.unityBackgroundImageTintColor = KkColors.Gold300;
            _layer.Add(ring);
            KkMotion.Opacity(ring, 1f, 0f, 0.55f);
            var t = KkMotion.ScaleTo(ring, 0.3f, 1.5f, 0.55f);
            t.OnComplete(ring, x => x.RemoveFromHierarchy(), true);
            _particles.Burst(at, 10, 160f, false);
        }

        // The gift pops up over the recipient, with a ×n chip when more than one was sent.
        private void Receipt(string giftId, Vector2 at, int quantity)
        {
            var w = 52f;
            var r = Kk.Box("gift-receipt");
            r.pickingMode = PickingMode.Ignore;
            // The box spans at.y − 78 to at.y − 8 (52 px icon plus 18 px chip) and sits centred
            // above the landing point. The bottom-centre origin makes the pop grow upward from
            // there.
            Kk.Abs(r, at.x - w / 2f, at.y - w - w / 2f, w, w + 18f);
            r.style.alignItems = Align.Center;
            r.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(100));
            var pic = KkUi.Icon(Gifts.Art(giftId), w);
            r.Add(pic);
            if (quantity > 1)
            {
                var chip = Kk.Solid(KkColors.Gold500, 9f, KkColors.BgDeep, 1.5f);
                chip.style.paddingLeft = 6f; chip.style.paddingRight = 6f;
                chip.style.height = 18f; chip.style.marginTop = -6f;
                chip.style.justifyContent = Justify.Center;
                var t = Kk.Text("×" + Loc.Number(quantity), 11f, KkFont.Title, KkColors.TextInverse);
                // Forced LTR so "×n" keeps its symbol-then-number order in right-to-left locales.
                t.languageDirection = LanguageDirection.LTR;
                chip.Add(t);
                r.Add(chip);
            }
            _layer.Add(r);
            KkMotion.ScaleTo(r, 0.2f, 1f, 0.35f, 0f, Ease.OutBack);
            // Bobs the icon ±3 px through two 0.8 s cycles.
            Tween.Custom(pic, 0f, 1f, 0.8f, (e, k) => e.style.translate = new Translate(0f, Mathf.Sin(k * Mathf.PI * 2f) * 3f),
                ease: Ease.Linear, cycles: 2);
            // After a 1.5 s hold, the receipt rises 26 px and fades over 0.5 s. StopTree on
            // completion ends the bob before removal.
            KkMotion.Translate(r, Vector2.zero, new Vector2(0f, -26f), 0.5f, 1.5f, Ease.InCubic);
            var o = KkMotion.Opacity(r, 1f, 0f, 0.5f, delay: 1.5f);
            o.OnComplete(r, x => { KkMotion.StopTree(x); x.RemoveFromHierarchy(); }, true);
        }

        // ---- combos ------------------------------------------------------

        private void ComboFor(GiftShow s)
        {
            // A null sender becomes an empty id. Recipient order is part of the key, so the same
            // people listed in another order start a new card.
            string key = (s.Sender != null ? s.Sender.UserId : "") + "|" + s.Gift.Id + "|" + string.Join(",", s.RecipientNames);
            float now = Time.realtimeSinceStartup;
            Combo c = null;
            // Only cards still in the list can match, because Retire removes them. If several
            // match, the last one wins.
            foreach (var x in _comboList)
                if (x.Key == key && now - x.At <= ComboSeconds + 1.2f) c = x;
            if (c == null)
            {
                // Adding a third card first retires the oldest, which keeps the list at two.
                if (_comboList.Count >= 2) Retire(_comboList[0]);
                // Count starts at zero and receives this gift's quantity below. Gifts of 1 then 3
                // inside the window read ×1 then ×4.
                c = new Combo { Key = key, View = ComboView(s, out var count) };
                c.Count0 = count;
                _comboList.Add(c);
                Restack();
                /* slides in from the icon side: left in English, right in Arabic */
                KkMotion.Translate(c.View, new Vector2(Loc.IsRtl ? 260f : -260f, 0f), Vector2.zero, 0.36f, 0f, Ease.OutBack);
            }
            c.Count += s.Quantity;
            c.At = now;
            c.Count0.text = "×" + Loc.Number(c.Count);
            // Stops any earlier pulse so two scale tweens don't fight over the label.
            KkMotion.StopAll(c.Count0);
            c.Count0.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(50));
            KkMotion.ScaleTo(c.Count0, 1.7f, 1f, 0.32f, 0f, Ease.OutBack);
            float stamp = now;
            // Every gift schedules its own retire check. Only the check whose stamp still equals
            // c.At acts, so each new gift pushes retirement to 2.8 s after the latest one. Gifts
            // at 0 s and 2 s: the 2.8 s check sees At = 2 and does nothing, and the 4.8 s check
            // retires the card.
            _layer.schedule.Execute(() => { if (!_disposed && Mathf.Approximately(stamp, c.At)) Retire(c); }).StartingIn((long)(ComboSeconds * 1000));
        }

        /// <summary>
        /// Builds the combo card under _combos and returns its count label through count, so
        /// ComboFor can update it.
        /// </summary>
        private VisualElement ComboView(GiftShow s, out Label count)
        {
            var card = new KkBox(KkColors.WithAlpha(KkColors.BgDeep, 0.88f), KkColors.WithAlpha(KkColors.Plum, 0.88f), 24f, 0f)
                .Stroke(KkColors.WithAlpha(KkColors.Gold500, 0.7f));
            KkUi.FigmaRow(card);
            card.style.alignItems = Align.Center;
            card.style.position = Position.Absolute;
            card.style.height = 48f;
            card.style.paddingLeft = 6f; card.style.paddingRight = 4f;
            // The placeholder text is overwritten by ComboFor straight after creation.
            count = Kk.Text("×1", 24f, KkFont.Title, KkColors.Gold300);
            count.languageDirection = LanguageDirection.LTR;
            count.style.minWidth = 54f;
            card.Add(count);
            card.Add(KkUi.Icon(Gifts.Art(s.Gift.Id), 40f));      // icon first
            card.Add(KkUi.Gap(4f));
            var names = KkUi.Column(Align.FlexEnd);
            names.style.width = 130f;
            // A null sender still gets a display name via SocialUi.PlayerName(null).
            var who = Kk.Text(SocialUi.PlayerName(s.Sender != null ? s.Sender.Name : null), 12f, KkFont.Body, null, TextAnchor.MiddleRight);
            who.style.height = 18f; Kk.Fit(who, 8f);
            if (s.Sender != null) VipLook.Name(who, s.Sender.Vip);   // a VIP sender's name gets the VIP look
            names.Add(who);
            var verb = Kk.Text(Loc.Tr("majlis2.fx.gave", s.Gift.Name), 10f, KkFont.Body,
                KkColors.TextSecondary, TextAnchor.MiddleRight);
            verb.style.height = 15f; Kk.Fit(verb, 7f);
            names.Add(verb);
            card.Add(names);
            card.Add(KkUi.Gap(6f));
            card.Add(SocialUi.Avatar(s.Sender != null ? s.Sender.AvatarId : null, 38f, null, 1f));
            _combos.Add(card);
            return card;
        }

        /// <summary>
        /// Slot i sits at top 150 + 56·i; cards are 48 px tall, leaving an 8 px gap. Only the side
        /// facing the screen edge for the current direction is set.
        /// </summary>
        private void Restack()
        {
            for (int i = 0; i < _comboList.Count; i++)
            {
                var v = _comboList[i].View;
                v.style.top = 150 + i * 56;
                if (Loc.IsRtl) v.style.left = 44f;
                else v.style.right = 44f;
            }
        }

        private void Retire(Combo c)
        {
            // Remove returns false for a card already gone, so the cap eviction and the timer can
            // both call this without harm.
            if (!_comboList.Remove(c)) return;
            var v = c.View;
            // Stops the slide-in and count pulse before fading the card out over 0.24 s.
            KkMotion.StopTree(v);
            var o = KkMotion.Opacity(v, 1f, 0f, 0.24f);
            o.OnComplete(v, x => x.RemoveFromHierarchy(), true);
            Restack();
        }

        // ---- the centre stage show ---------------------------------------

        private void Enqueue(GiftShow s)
        {
            // Walks back past queued shows with a higher Sequence. With queued sequences [5, 9], a
            // new 7 lands between them as [5, 7, 9]. A Sequence of zero or below always appends.
            int i = _queue.Count;
            while (i > 0 && _queue[i - 1].Sequence > s.Sequence && s.Sequence > 0) i--;
            _queue.Insert(i, s);
            while (_queue.Count > 12) _queue.RemoveAt(0);
            if (!_playing) Next();
        }

        private void Next()
        {
            // End of the chain: clearing _playing lets the next Enqueue restart it.
            if (_disposed || _queue.Count == 0) { _playing = false; return; }
            _playing = true;
            var s = _queue[0];
            _queue.RemoveAt(0);
            // A 420 ms lead-in before each show. _playing stays true meanwhile, so gifts arriving
            // now just queue.
            _layer.schedule.Execute(() =>
            {
                if (_disposed) return;
                float seconds = s.Gift.Tier == GiftTier.Grand ? GrandSeconds : MediumSeconds;
                if (KkMotion.Reduced) seconds = 1.6f;
                StageEffect(s, s.Gift.Tier == GiftTier.Grand, seconds);
                // The next show is requested duration + 0.25 s after this one starts. A grand gift
                // therefore occupies 4.65 s plus the 0.42 s lead-in.
                _layer.schedule.Execute(Next).StartingIn((long)((seconds + 0.25f) * 1000));
            }).StartingIn(420);
        }

        /// <summary>
        /// Elements collected in all fade together at the end. Rings stay out of the list because
        /// each removes itself after its own tween.
        /// </summary>
        private void StageEffect(GiftShow s, bool grand, float seconds)
        {
            float cx = 422f, cy = grand ? 170f : 160f;
            var all = new List<VisualElement>();
            var scrim = Kk.Fill(Kk.Box("fx-scrim"));
            scrim.style.backgroundColor = new Color(0.05f, 0.01f, 0.04f, grand ? 0.55f : 0.32f);
            _stageFx.Add(scrim);
            all.Add(scrim);
            KkMotion.Opacity(scrim, 0f, 1f, 0.25f);

            var glow = KkUi.Glow(KkColors.WithAlpha(KkColors.Gold500, grand ? 0.95f : 0.75f));
            Kk.Abs(glow, cx - 210f, cy - 170f, 420f, 340f);
            _stageFx.Add(glow);
            all.Add(glow);
            KkMotion.ScaleTo(glow, 0.2f, 1f, 0.45f);
            KkMotion.Opacity(glow, 0f, 1f, 0.30f);

            float raySize = grand ? 560f : 400f;
            // Rays spin 14°/s one way; grand gifts add a paler set turning 22°/s the other way.
            var rays = Rays(cx, cy, raySize, KkColors.WithAlpha(KkColors.Gold300, grand ? 0.75f : 0.55f), 14f);
            all.Add(rays);
            if (grand)
            {
                var rays2 = Rays(cx, cy, raySize * 0.8f, KkColors.WithAlpha(Color.white, 0.35f), -22f);
                all.Add(rays2);
                // a wide soft band of light behind the gift
                var beam = KkUi.Glow(KkColors.WithAlpha(KkColors.Hex(0xB86BD9, 1f), 0.45f));
                Kk.Abs(beam, cx - 300f, cy - 120f, 600f, 260f);
                _stageFx.Add(beam);
                all.Add(beam);
                KkMotion.Opacity(beam, 0f, 1f, 0.6f, delay: 0.10f);
            }
            // Rings start 0.12, 0.40 and 0.68 s in, and the middle one is tinted white. Grand
            // rings expand to 1.9 and medium rings to 1.4.
            for (int i = 0; i < (grand ? 3 : 1); i++)
            {
                var ring = KkUi.Icon("gfx_ring", 300f);
                Kk.Abs(ring, cx - 150f, cy - 150f, 300f, 300f);
                ring.style.unityBackgroundImageTintColor = i == 1 ? (StyleColor)Color.white : KkColors.Gold300;
                ring.style.opacity = 0f;
                _stageFx.Add(ring);
                float expand = 0.12f + i * 0.28f;
                KkMotion.Opacity(ring, 0.9f, 0f, 0.9f, expand);
                var t = KkMotion.ScaleTo(ring, 0.15f, grand ? 1.9f : 1.4f, 0.9f, expand);
                t.OnComplete(ring, x => x.RemoveFromHierarchy(), true);
            }

            // the gift itself grows in at the centre, overshoots, then settles
            float artSize = grand ? 210f : 150f;
            var holder = Kk.Box("fx-art");
            Kk.Abs(holder, cx - artSize / 2f, cy - artSize / 2f, artSize, artSize);
            holder.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(50));
            var art = KkUi.Icon(Gifts.Art(s.Gift.Id), artSize);
            holder.Add(art);
            _stageFx.Add(holder);
            all.Add(holder);
            holder.style.opacity = 0f;
            var thrown = Tween.Custom(holder, 0f, 1f, 0.7f,
                (e, t) =>
                {
                    // For the first 65% the scale eases from 0.15 to 1.18 while the tilt unwinds
                    // from −18° to 0. In the last 35% the scale settles back to 1.0.
                    var n = t < 0.65f ? Mathf.SmoothStep(0f, 1f, t / 0.65f) : 1f;
                    var sc = t < 0.65f ? 0.15f + 1.03f * n : 1.18f - 0.18f * Mathf.SmoothStep(0f, 1f, (t - 0.65f) / 0.35f);
                    e.style.scale = new Scale(new Vector2(sc, sc));
                    e.style.rotate = new StyleRotate(new Rotate(-18f * (1f - n)));
                    e.style.opacity = Mathf.Clamp01(t * 4f);
                }, ease: Ease.Linear, startDelay: 0.08f);
            // On landing, the burst and the grand rain fire, the art starts an endless bob, and
            // sparks are added inside the holder so they fade and leave with it.
            thrown.OnComplete(holder, h =>
            {
                if (_disposed) return;
                Feedback.Play(Cue.Reward);
                _particles.Burst(new Vector2(cx, cy), grand ? 34 : 20, grand ? 420f : 300f, true);
                if (grand) _particles.Rain(46, 844f, -10f);
                // the art bobs gently while it is held
                Tween.Custom(art, 0f, 1f, 1.6f, (e, t) =>
                    e.style.translate = new Translate(0f, Mathf.Sin(t * Mathf.PI * 2f) * 5f), ease: Ease.Linear, cycles: -1);
                for (int i = 0; i < (grand ? 4 : 2); i++)
                {
                    var sp = KkUi.Icon("gfx_spark", 34f);
                    // Sparks land at random spots within the art box, from 10–75% across and 5–60%
                    // down.
                    Kk.Abs(sp, artSize * UnityEngine.Random.Range(0.10f, 0.75f), artSize * UnityEngine.Random.Range(0.05f, 0.60f), 34f, 34f);
                    sp.style.unityBackgroundImageTintColor = i % 2 == 0 ? (StyleColor)Color.white : KkColors.Gold300;
                    h.Add(sp);
                    KkMotion.Twinkle(sp, 0.9f + 0.2f * i, i * 0.3f);
                }
            }, true);

            var banner = Banner(s, grand);
            _stageFx.Add(banner);
            all.Add(banner);
            // The banner drops 70 px into place after a 0.15 s delay, fading in alongside.
            KkMotion.Translate(banner, new Vector2(0f, -70f), Vector2.zero, 0.45f, 0.15f, Ease.OutBack);
            KkMotion.Opacity(banner, 0f, 1f, 0.30f, 0.15f);

            // Teardown begins 0.5 s before the show's length. For a medium gift that is 2.1 s in.
            _layer.schedule.Execute(() =>
            {
                if (_disposed) return;
                // a grand gift flies on toward its first recipient
                if (grand && s.Targets.Count > 0)
                {
                    var to = s.Targets[0];
                    var start = new Vector2(cx, cy);
                    // Stops the holder's earlier tweens so nothing else writes its translate or
                    // scale during the flight.
                    KkMotion.StopAll(holder);
                    Tween.Custom(holder, 0f, 1f, 0.5f, (e, t) =>
                    {
                        // Translate is relative to the centred placement, so an offset of to −
                        // start carries the holder's centre onto the first target while it shrinks
                        // to a quarter.
                        var pp = Vector2.Lerp(Vector2.zero, to - start, t);
                        e.style.translate = new Translate(pp.x, pp.y);
                        float ss = Mathf.Lerp(1f, 0.25f, t);
                        e.style.scale = new Scale(new Vector2(ss, ss));
                    }, ease: Ease.InCubic);
                }
                foreach (var v in all)
                {
                    // Each element fades from its current opacity. On grand gifts the holder waits
                    // 0.3 s, so it stays visible through most of its 0.5 s flight.
                    var o = KkMotion.Opacity(v, v.resolvedStyle.opacity, 0f, 0.45f, delay: ReferenceEquals(v, holder) && grand ? 0.30f : 0f);
                    // StopTree ends the endless rays and bob tweens before removal.
                    o.OnComplete(v, x => { KkMotion.StopTree(x); x.RemoveFromHierarchy(); }, true);
                }
            }).StartingIn((long)((seconds - 0.5f) * 1000));
        }

        private VisualElement Rays(float cx, float cy, float size, Color tint, float degPerSecond)
        {
            var r = KkUi.Icon("gfx_rays", size);
            Kk.Abs(r, cx - size / 2f, cy - size / 2f, size, size);
            r.style.unityBackgroundImageTintColor = tint;
            r.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(50));
            _stageFx.Add(r);
            KkMotion.Opacity(r, 0f, 1f, 0.4f);
            // One turn takes 360 / |degPerSecond| seconds, about 25.7 s at 14°/s. A negative rate
            // runs the angle backward, and the loop never ends on its own.
            Tween.Custom(r, 0f, 360f, 360f / Mathf.Abs(degPerSecond),
                (e, v) => e.style.rotate = new StyleRotate(new Rotate(degPerSecond > 0f ? v : -v)),
                ease: Ease.Linear, cycles: -1);
            KkMotion.ScaleTo(r, 0.4f, 1f, 0.6f);
            return r;
        }

        private static VisualElement Banner(GiftShow s, bool grand)
        {
            float w = 440f;
            var card = grand
                ? new KkBox(KkColors.Gold500, KkColors.Gold700, 26f, 90f).Stroke(KkColors.Gold300, 1.5f)
                : new KkBox(KkColors.WithAlpha(KkColors.BgDeep, 0.92f), KkColors.WithAlpha(KkColors.Plum, 0.92f), 26f, 90f)
                    .Stroke(KkColors.Gold500, 1.5f);
            KkUi.FigmaRow(card);
            card.style.alignItems = Align.Center; card.style.paddingLeft = 14f;
            card.style.paddingRight = 6f;
            // Centres the 440 px card across a span of 844, 14 px from the top.
            Kk.Abs(card, (844f - w) / 2f, 14f, w, 52f);
            var ink = grand ? KkColors.TextInverse : KkColors.TextPrimary;
            var x = Kk.Text("×" + Loc.Number(s.Quantity), 22f, KkFont.Title,
                grand ? KkColors.TextInverse : KkColors.Gold300);
            x.languageDirection = LanguageDirection.LTR;
            x.style.minWidth = 60f; card.Add(x);
            var who = KkUi.Column(Align.FlexEnd);
            who.style.flexGrow = 1f; who.style.flexShrink = 1f;
            string senderName = s.Sender != null ? SocialUi.PlayerName(s.Sender.Name) : SocialUi.PlayerName(null);
            // a VIP sender gets the badge; the VIP name look only on the plain banner
            var nameRow = KkUi.Row(0f, Align.Center);
            nameRow.style.justifyContent = Loc.IsRtl ? Justify.FlexEnd : Justify.FlexStart;
            if (s.Sender != null && s.Sender.Vip) { nameRow.Add(VipLook.Badge(14f)); nameRow.Add(KkUi.Gap(5f)); }
            var by = Kk.Text(Loc.Tr("majlis2.fx.banner", senderName, s.Gift.Name), 14f, KkFont.Body, ink, TextAnchor.MiddleRight);
            by.style.maxWidth = 290f; by.style.height = 22f; Kk.Fit(by, 8f);
            if (s.Sender != null && s.Sender.Vip && !grand) VipLook.Name(by, true);
            nameRow.Add(by);
            who.Add(nameRow);
            // One recipient is named, several are counted, and none leaves the line empty. Coins
            // per head are appended after a separator unless NoStakes is set; three recipients at
            // 50 coins read to_many(3) · coins_each(50).
            string aud = s.RecipientNames.Count == 1 ? Loc.Tr("majlis2.fx.to_one", s.RecipientNames[0])
                : s.RecipientNames.Count > 1 ? Loc.Tr("majlis2.fx.to_many", s.RecipientNames.Count) : "";
            if (s.CoinsPerRecipient > 0 && !StoreEconomy.NoStakes)
                aud += (aud.Length > 0 ? " · " : "") + Loc.Tr("majlis2.fx.coins_each", Loc.Number(s.CoinsPerRecipient));
            if (aud.Length > 0)
            {
                var sub = Kk.Text(aud, 11f, KkFont.Body, grand ? KkColors.WithAlpha(KkColors.TextInverse, 0.8f) : KkColors.TextSecondary, TextAnchor.MiddleRight);
                sub.style.height = 16f; sub.style.maxWidth = 300f; Kk.Fit(sub, 7f);
                who.Add(sub);
            }
            card.Add(who);
            card.Add(KkUi.Gap(8f));
            // A transparent fill with a 2 px border, so the medallion shows only as a ring around
            // the avatar.
            var medal = Kk.Solid(new Color(0, 0, 0, 0), 21f, grand ? KkColors.BgDeep : KkColors.Gold500, 2f);
            medal.style.width = 42f; medal.style.height = 42f;
            medal.style.alignItems = Align.Center; medal.style.justifyContent = Justify.Center;
            medal.Add(SocialUi.Avatar(s.Sender != null ? s.Sender.AvatarId : null, 36f));   // sender medallion
            card.Add(medal);
            return card;
        }

        /// <summary>
        /// Count accumulates quantities, At holds the realtime of the latest gift for the retire
        /// check, and Count0 is the label those updates are written to.
        /// </summary>
        private sealed class Combo
        {
            public string Key;
            public int Count;
            public float At;
            public VisualElement View;
            public Label Count0;
        }
    }
}
