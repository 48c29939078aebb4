/*
 * Builds one absolutely positioned seat widget and keeps it in step with game state through a set
 * of update calls. The constructor lays out the ring, photo and badges. It also builds the name
 * capsule with the count and turn bar, the seconds badge, the standing capsule, the level and
 * title line placed by titleSide, the descent marker and the dealer tag. SetProfile, SetCount,
 * SetActive, SetClock, SetStanding, SetDescent and SetDealer then change those elements in place.
 * SetActive controls the state that SetClock reads: _active, the shared _pulse tween and the _secs
 * sentinel. SetClock only draws a clock after SetActive(true).
 */
using Fenverel.Core;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell.Data;
using Fenverel.Tournaments;
using Fenverel.Store;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
using static Fenverel.Core.UI.Kk;
namespace Fenverel.Table
{
    /// <summary>
    /// One seat: a photo inside a turn ring, a name capsule with the card count and turn bar, a standing
    /// capsule with place and total, a level·title capsule, a descent marker riding the top corner, and a
    /// dealer tag.
    /// </summary>
    public sealed class SeatView : VisualElement
    {
        /// <summary>
        /// Seat index given by the caller; the view never reads it itself.
        /// </summary>
        public readonly int Seat;

        readonly RingElement _ring;
        readonly TurnBar _bar;
        /// <summary>
        /// Not readonly because SetProfile swaps in a new avatar element when the portrait changes.
        /// </summary>
        VisualElement _photo;
        /// <summary>
        /// Null whenever the profile is not VIP; SetProfile adds or removes it to match.
        /// </summary>
        VisualElement _vip;
        VisualElement _champion;
        readonly Label _level;
        readonly Label _titleText;
        /// <summary>
        /// Last applied profile, level and title key, kept so SetProfile can skip identical
        /// updates.
        /// </summary>
        SeatProfile _profile;
        int _levelValue;
        int _titleValue;
        bool _isMe;

        readonly VisualElement _capsule;
        readonly Label _count;
        readonly VisualElement _countBox;
        readonly Label _name;
        readonly VisualElement _seconds;
        readonly Label _secondsText;
        readonly VisualElement _standing;
        readonly VisualElement _placeDisc;
        readonly Label _place;
        readonly Label _total;
        readonly VisualElement _descent;
        readonly Label _descentText;
        readonly VisualElement _descentLock;
        bool _locked;
        readonly VisualElement _dealerTag;
        /// <summary>
        /// Last whole second written to the badge; -1 means nothing is shown, so the next SetClock
        /// always writes the text.
        /// </summary>
        int _secs = -1;
        bool _active;
        /// <summary>
        /// Breathing tween on the ring, stopped before every restart and when the seat leaves its
        /// panel.
        /// </summary>
        Tween _pulse;

        /// <summary>
        /// Sizes the seat to a 100 by 92 box and builds every child once. Later calls only toggle
        /// or retext those children, apart from the photo and badges.
        /// </summary>
        public SeatView(int seat, SeatProfile profile, int level, SeatCast.TitleAnchor titleSide, bool isMe)
        {
            Seat = seat;
            style.position = Position.Absolute;
            style.width = 100f;
            style.height = 92f;
            pickingMode = PickingMode.Ignore;         // only the chips underneath stay tappable

            // Ring is 60 wide at left 20, so its centre sits at x 50, the same as the photo (left
            // 24 plus half of 52).
            _ring = new RingElement(60f, 29f);
            _ring.style.left = 20f;
            _ring.style.top = 0;
            _ring.Set(KkColors.SeatRingIdle, 2);
            Add(_ring);

            // Guest sheets can arrive after the seat is joined.
            _profile = profile;
            _isMe = isMe;
            // The level and title key used below are the values H.SeatRank writes back, not the
            // raw arguments.
            H.SeatRank(profile, level, isMe, out level, out int titleKey);
            _levelValue = level;
            _titleValue = titleKey;

            _photo = Photo(profile);
            Add(_photo);
            if (profile.Vip) { _vip = VipBadge(); Add(_vip); }
            if (profile.Champion) { _champion = ChampionBadge(); Add(_champion); }

            // ----- the capsule --------------------------------------------------------------
            // Centred under the photo.
            var capsuleHolder = Box();
            capsuleHolder.style.position = Position.Absolute;
            // Spanning -10 to 110, a box 120 wide whose centre is x 50, the photo's centre, so the
            // capsule can be wider than the seat.
            capsuleHolder.style.left = -10f;
            capsuleHolder.style.width = 120f;
            capsuleHolder.style.top = 64f;
            capsuleHolder.style.flexDirection = FlexDirection.Row;
            capsuleHolder.style.justifyContent = Justify.Center;
            Add(capsuleHolder);

            _capsule = H.Glass(999f, null, null, 1f);
            _capsule.Pad(8f, 3f, 9f, 4f);
            // Capped at 110 so a long name stays inside the 120 holder.
            _capsule.style.maxWidth = 110f;
            // -1 is the value SetActive also uses for an idle seat.
            _bar = new TurnBar(); _bar.Set(-1, PlayPalette.TimerGo);

            _capsule.Add(_bar);

            // Every seat but the player's own shows its card count.
            _countBox = H.Row(Align.Center);
            _count = H.Text("14", 10f, KkFont.NunitoSemi, KkColors.TextPrimary);
            _countBox.Add(_count);
            _countBox.Add(H.Gap(3f, 0f));
            VisualElement cardBack = KkUi.Coral(4f);
            cardBack.style.width = 9.36f;
            cardBack.style.height = 12.96f;
            cardBack.style.flexShrink = 0f;
            _countBox.Add(cardBack);
            _countBox.Add(H.Gap(6f, 0f));
            var countSeparator = Solid(KkColors.GlassStroke);
            countSeparator.style.width = 1f;
            countSeparator.style.height = 10f;
            _countBox.Add(countSeparator);
            _countBox.Add(H.Gap(6f, 0f));
            _capsule.Add(_countBox);
            // The player's own seat never shows a count; SetCount still updates the hidden label.
            Kk.Show(_countBox, !isMe);

            _name = H.Text(profile.DisplayName, 11f, KkFont.NunitoBold, KkColors.TextPrimary);
            // The 11 passed to H.Text is replaced at once by the fitted size; SetProfile repeats
            // the same call when the name changes.
            _name.style.fontSize = H.FitSize(profile.DisplayName, 11f, 70f, 7f);
            VipLook.Name(_name, profile.Vip);
            _capsule.Add(_name);

            capsuleHolder.Add(_capsule);

            _seconds = Kk.Solid(PlayPalette.TimerGo, 14f, KkColors.BgDeep, 2f);
            // Seconds badge at 63,34, over the photo's lower right. It stays hidden until SetClock
            // runs on an active seat.
            Kk.Abs(_seconds, 63f, 34f, 28f, 28f);
            _secondsText = Kk.Text("15", 15f, KkFont.Mono, KkColors.BgDeep);
            Kk.Fill(_secondsText);
            _seconds.Add(_secondsText);
            Kk.Show(_seconds, false);
            Add(_seconds);

            // ----- the standing capsule ---------------------------------------------------
            // Centred on the seat, under the name capsule.
            var standingHolder = Box();
            standingHolder.style.position = Position.Absolute;
            standingHolder.style.left = 0;
            standingHolder.style.width = 100f;
            // Top 88 is inside the 92 high seat box, so the capsule extends below the box.
            standingHolder.style.top = 88f;
            standingHolder.style.flexDirection = FlexDirection.Row;
            standingHolder.style.justifyContent = Justify.Center;
            _standing = H.Glass(999f);
            _standing.Pad(3f, 1f, 7f, 1f);
            _placeDisc = Kk.Solid(KkColors.GlassStroke, 6.5f);
            _placeDisc.style.width = 13f;
            _placeDisc.style.height = 13f;
            _place = Kk.Text("1", 8.5f, KkFont.Mono, KkColors.TextPrimary);
            Kk.Fill(_place);
            _placeDisc.Add(_place);
            _standing.Add(_placeDisc);
            _standing.Add(H.Gap(4f, 0f));

            _total = H.Text("0", 9.5f, KkFont.Mono, KkColors.Gold300);
            _standing.Add(_total);
            standingHolder.Add(_standing);
            // Hidden on the player's own seat.
            Kk.Show(standingHolder, !isMe);
            Add(standingHolder);

            var levelCapsule = H.Glass(999f, KkColors.GlassDark, KkColors.WithAlpha(KkColors.Gold700, 0.8f), 1f);
            levelCapsule.style.height = 15f;
            levelCapsule.Pad(6f, 0f, 6f, 0f);
            var levelNumber = H.Text(level.ToString(), 9, KkFont.Mono, KkColors.Gold300);
            _level = levelNumber;
            levelCapsule.Add(levelNumber);
            levelCapsule.Add(H.Gap(4f, 0f));
            var separator = Solid(KkColors.GlassStroke);
            separator.style.width = 1f; separator.style.height = 8f;
            levelCapsule.Add(separator);
            levelCapsule.Add(H.Gap(4f, 0f));
            // titleKey must be a valid index into LevelConfig.TitleKeys.
            _titleText = H.Text(LevelConfig.TitleKeys[titleKey].T(), 9, KkFont.NunitoBold, KkColors.TextPrimary);
            levelCapsule.Add(_titleText);

            var line = Box();
            line.style.position = Position.Absolute;
            line.style.flexDirection = FlexDirection.Row;
            switch (titleSide)
            {
                case SeatCast.TitleAnchor.Below:
                    // Centred under the photo.
                    line.style.left = -10f; line.style.width = 120f;
                    line.style.top = 85f;
                    line.style.justifyContent = Justify.Center;
                    break;

                // The right offset of 86 puts the line's right edge at x 14, ten short of the
                // photo's left edge at 24.
                case SeatCast.TitleAnchor.Left:
                    // To the left of the photo.
                    line.style.right = 86f;
                    line.style.top = 18f;
                    break;

                // Left 86 starts the line ten past the photo's right edge at 76.
                case SeatCast.TitleAnchor.Right:
                    // To the right of the photo.
                    line.style.left = 86f;
                    line.style.top = 18f;
                    break;

                // Above and any other anchor value land here.
                default:
                    // Centred above the photo.
                    line.style.left = -10f; line.style.width = 120f;
                    line.style.top = -19f;
                    line.style.justifyContent = Justify.Center;
                    break;
            }
            line.Add(levelCapsule);
            Add(line);
            // Overrides the padding set when the capsule was created.
            if (isMe)
            {
                // The player's own capsule hides the count, so it sits tighter.
                _capsule.Pad(8f, 1f, 9f, 2f);
            }

            // ----- the total-descent marker, riding the avatar's top right corner --------------
            _descent = H.Capsule(KkColors.Gold500, null, 1f);
            _descent.style.position = Position.Absolute;
            _descent.style.left = 73;
            _descent.style.top = 2;
            _descent.Pad(6f, 1f, 6f, 2f);
            _descent.style.flexDirection = FlexDirection.Row;
            _descent.style.alignItems = Align.Center;
            _descentLock = KkUi.Icon("lock", 10f);
            _descentLock.style.marginRight = 3f;
            Kk.Show(_descentLock, false);
            _descent.Add(_descentLock);
            _descentText = H.Text("", 11f, KkFont.MontBold, KkColors.TextInverse);
            _descent.Add(_descentText);
            Kk.Show(_descent, false);
            Add(_descent);
            // Stops the breathing tween when the seat leaves its panel; otherwise the endless yoyo
            // would keep driving a detached ring.
            RegisterCallback<DetachFromPanelEvent>(_ => _pulse.Stop());

            _dealerTag = H.Capsule(KkColors.Gold500);
            _dealerTag.style.position = Position.Absolute;
            // The player's seat puts the tag above the photo; other seats put it near the top
            // right. MoveDealerTag can override either.
            _dealerTag.style.left = isMe ? 28f : 82f;
            _dealerTag.style.top = isMe ? -19f : -4f;
            _dealerTag.Pad(8f, 1f, 8f, 2f);
            _dealerTag.Add(H.Text("game.dealer_tag".T(), 10, KkFont.NunitoSemi, KkColors.TextInverse));
            Kk.Show(_dealerTag, false);
            Add(_dealerTag);
        }

        /// <summary>The photo's centre, in the coordinates of the seat's parent.</summary>
        public Vector2 PhotoCentre => new Vector2(style.left.value.value, style.top.value.value) + SeatCast.PhotoCentre;

        /// <returns>The avatar with its absolute top-left placement applied — every rebuild needs both.</returns>
        static VisualElement Photo(SeatProfile profile)
        {
            var photo = H.Avatar(profile.Avatar, 52f);
            Kk.Abs(photo, 24f, 4f, 52f, 52f);
            return photo;
        }

        /// <returns>The crown badge, at the avatar's lower edge.</returns>
        static VisualElement VipBadge()
        {
            var crown = VipLook.Badge(13f);
            crown.style.position = Position.Absolute;
            crown.style.top = 48f;
            crown.style.left = 31f;
            return crown;
        }

        /// <returns>The champion mark, at the avatar's upper left.</returns>
        static VisualElement ChampionBadge()
        {
            var mark = ChampionLook.Badge(17f);
            mark.style.position = Position.Absolute;
            mark.style.top = -1f;
            mark.style.left = 17f;
            return mark;
        }

        /// <summary>Swaps the seat's name, level and title in place when the resolved profile or
        /// level changes — the guest sheet arrives after the room already called the seat joined.
        /// Only the photo is rebuilt, and only when the portrait actually changed.</summary>
        public void SetProfile(SeatProfile profile, int level)
        {
            // A null profile is ignored and the current look is kept.
            if (profile == null) return;
            H.SeatRank(profile, level, _isMe, out level, out int titleKey);
            // Returns with no pop when nothing visible would change, so repeated identical sheets
            // cost nothing.
            if (_profile != null && _profile.DisplayName == profile.DisplayName
                && _profile.Avatar == profile.Avatar && _profile.Vip == profile.Vip
                && _profile.Champion == profile.Champion
                && _levelValue == level && _titleValue == titleKey)
            {
                return;
            }

            // Only the avatar decides a rebuild; a name, level or badge change reuses the existing
            // photo.
            bool portraitChanged = _profile == null || _profile.Avatar != profile.Avatar;
            _profile = profile;
            _levelValue = level;
            _titleValue = titleKey;

            if (portraitChanged)
            {
                // Reinserts at the old child index so the photo keeps its draw order against the
                // ring and badges; -1 falls back to the front.
                int at = IndexOf(_photo);
                var replacement = Photo(profile);
                _photo.RemoveFromHierarchy();
                Insert(at < 0 ? 0 : at, replacement);
                _photo = replacement;
                // A new photo during an active turn gets the same centred origin SetActive gives
                // the old one.
                if (_active) replacement.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(50));
            }
            if (profile.Vip && _vip == null)
            {
                // Inserted as the photo's sibling so it reads against the avatar corner.
                _vip = VipBadge();
                // Placed just after the photo so it draws on top of it.
                Insert(IndexOf(_photo) + 1, _vip);
            }
            else if (!profile.Vip && _vip != null)
            {
                _vip.RemoveFromHierarchy();
                _vip = null;
            }
            if (profile.Champion && _champion == null)
            {
                _champion = ChampionBadge();
                Insert(IndexOf(_photo) + 1, _champion);
            }
            else if (!profile.Champion && _champion != null)
            {
                _champion.RemoveFromHierarchy();
                _champion = null;
            }

            string displayName = profile.DisplayName;
            _name.text = displayName;
            _name.style.fontSize = H.FitSize(displayName, 11f, 70f, 7f);
            // Restyle is used here instead of the constructor's Name call, passing the plain text
            // colour, presumably so a name that loses VIP gets the plain colour back.
            VipLook.Restyle(_name, profile.Vip, KkColors.TextPrimary);
            _level.text = level.ToString();
            _titleText.text = LevelConfig.TitleKeys[titleKey].T();
            // Pops with the same arguments SetActive uses, so a profile update looks like a turn
            // gaining focus.
            _capsule.Pop(0, .85f, .24f);
        }

        /// <summary>Sets the seat's card count beside its photo, with a soft pop as it changes.</summary>
        public void SetCount(int n)
        {
            string s = n.ToString();
            // Equal text skips the pop, so repeated calls with the same count stay quiet.
            if (_count.text != s) { _count.text = s; _count.Pop(0, 1.3f, .14f); }
        }

        public void SetDealer(bool on) => _dealerTag.Display(on);

        /// <summary>Moves the dealer tag within the seat box.</summary>
        public void MoveDealerTag(float left, float top) { _dealerTag.style.left = left; _dealerTag.style.top = top; }

        /// <summary>Makes this the one actionable turn: the ring gains a lighter brass band,
        /// a soft breathe starts, and the turn bar draws full around the avatar.</summary>
        public void SetActive(bool active)
        {
            // A repeated call with the same state returns early, which keeps a running breathe
            // from restarting.
            if (active == _active) return;
            _active = active;
            // Active draws a 3.1 band with a 35% alpha glow of the same colour; idle falls back to
            // 2 with the default colour.
            _ring.Set(active ? PlayPalette.ActiveRing : KkColors.SeatRingIdle, active ? 3.1f : 2,
                      1f, active ? KkColors.WithAlpha(PlayPalette.ActiveRing, 0.35f) : default);
            _bar.Set(active ? 1 : -1, PlayPalette.TimerGo);
            // Any old pulse is stopped and the photo scale reset in both branches, so turning on
            // or off starts from rest.
            _pulse.Stop();
            _photo.style.scale = new Scale(Vector2.one);
            if (active)
            {
                _photo.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(50));
                _ring.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(50));
                _capsule.Pop(0, .85f, .24f);
                // Runs 0 to 1 over 1.1 s with endless yoyo cycles. The ring scale swings between 1
                // and 1.045; at t 0.5 it is 1.0225. The seat is passed as target so the lambda
                // needs no captured state.
                _pulse = Tween.Custom(this, 0, 1, 1.1f, (s, t) =>
                {
                    float k = 1f + 0.045f * t;
                    s._ring.style.scale = new Scale(new Vector2(k, k));
                }, Ease.InOutSine, -1, CycleMode.Yoyo);
            }
            else
            {
                // Ending the turn hides the seconds badge and resets _secs to -1, so the next turn
                // redraws the badge from scratch.
                _ring.style.scale = new Scale(Vector2.one);
                Kk.Show(_seconds, false);
                _secs = -1;
            }
        }

        /// <summary>Draws this active turn's clock — left out of total over the timer's length.</summary>
        public void SetClock(float left, float total, bool running, bool grace = false)
        {
            // An inactive seat or a non-positive total hides the seconds badge. The bar is full if
            // active and off if not.
            if (!_active || total <= 0f) { _bar.Set(_active ? 1 : -1, PlayPalette.TimerGo); _seconds.Display(false); return; }
            float fill = Mathf.Clamp01(left / total);
            // Rounded up: 4.2 s left shows 5. Low means 5 or under outside grace, so 5.01 shows 6
            // and is not low.
            int s = Mathf.CeilToInt(left);
            bool low = !grace && s <= 5;
            // Grace, low time and normal time each get their own colour.
            Color colour = grace ? PlayPalette.TimerGrace : low ? PlayPalette.TimerLow : PlayPalette.TimerGo;
            // Low-time glow grows as time runs out: left 5 gives 1 - 0.6 = 0.4, left 2.5 gives
            // 0.7, left 0 gives 1. Grace glows fully and normal time not at all.
            float glow = grace ? 1f : low ? 1f - Mathf.Clamp01(left / 5f) * .6f : 0f;
            // Drain is only passed as running while the clock is both running and above zero.
            _bar.Set(fill, colour, running && left > 0f, glow, grace);
            _seconds.Display(true);
            // The seconds badge shows while a count is live and updates once per whole second.
            if (s != _secs)
            {
                _secs = s;
                _secondsText.text = s.ToString();
                _seconds.style.backgroundColor = colour;
                _secondsText.TextColor(KkColors.BgDeep);
                // The badge only pops on a second change while running in low time or grace.
                if ((low || grace) && running) _seconds.Pop(0, 1.4f, .14f);
            }
        }

        /// <summary>Sets the running place and total; a changed total counts up from the number shown.</summary>
        public void SetStanding(int place, int total)
        {
            string p = place.ToString();
            if (_place.text != p) _place.text = p;
            bool first = place == 1;
            // First place alone turns the disc and border gold with inverse text; every other
            // place uses the stroke colour.
            _placeDisc.Background(first ? KkColors.Gold500 : KkColors.GlassStroke);
            _place.TextColor(first ? KkColors.TextInverse : KkColors.TextPrimary);
            _standing.BorderColor(first ? KkColors.Gold500 : KkColors.GlassStroke);

            // Ease only between integers already on the seat; first number and idle resets stay exact.
            string t = total.ToString();
            if (_total.text == t) return;
            // Parses the text currently shown, which starts as "0", so the first total also counts
            // up from 0. A call during a count-up starts from whatever number is showing;
            // non-numeric text is replaced directly.
            if (long.TryParse(_total.text, out long from))
            {
                _total.CountUp(from, total, .6f, v => v.ToString());
            }
            else
            {
                _total.text = t;
            }
        }

        /// <summary>Shows a positive descent value on the marker and hides it otherwise. <paramref name="locked" />
        /// switches the marker to the locked colour with a lock icon.</summary>
        public void SetDescent(int? value, bool locked = false)
        {
            // Null, zero and negative values all hide the marker.
            bool has = value.HasValue && value.Value > 0;
            // Read before Display changes it, so the pops below can tell a fresh appearance from
            // an update.
            bool wasShown = _descent.style.display != DisplayStyle.None;
            _descent.Display(has);
            // While hidden, _locked and the text keep their last applied values and are compared
            // again when the marker returns.
            if (!has) return;
            if (locked != _locked)
            {
                _locked = locked;
                _descent.Background(locked ? KkColors.StateLocked : KkColors.Gold500);
                Kk.Show(_descentLock, locked);
                // The lock switch only pops a marker that was already visible.
                if (wasShown) _descent.Pop(0, 1.3f, .24f);
            }
            string s = value.Value.ToString();
            // A fresh appearance pops with 0.4 and an update on a visible marker with 1.25.
            if (_descentText.text != s) { _descentText.text = s; _descent.Pop(0, wasShown ? 1.25f : .4f, .24f); }
        }
    }
}
