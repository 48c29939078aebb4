/*
 * Builds and keeps current a voice panel whose state lives on the social controller S: Build lays
 * out a header with mode tabs, mic button and status note, a master volume row, and a strip of
 * watcher and seat cards. Each card's switch and slider write straight back to S, and Build keeps
 * every card's controls in dictionaries so that Refresh can restyle them later from S without
 * rebuilding. Changing the mic mode tears everything down and calls Build again, because the mic
 * button is wired differently for each mode. A single pointer id field ties the push-to-talk
 * press, release and capture-loss handlers together.
 */
namespace Fenverel.Social.TableSocial
{
    using System;
    using System.Collections.Generic;
    using Fenverel.Core.Audio;
    using Fenverel.Core.UI;
    using Fenverel.Core.Voice;
    using UnityEngine;
    using UnityEngine.UIElements;

    /// <summary>The in-room voice control sheet: mic posture, a card per other playing seat with mute and
    /// volume, and a watcher list.</summary>
    public sealed class TableVoiceSheet : TableSheet
    {
        /// <summary>
        /// The sheet's surface; it is also the element OnEnter animates in.
        /// </summary>
        private VisualElement _panel;
        /// <summary>
        /// Stays null when S has no engine, and Refresh then skips all mic styling.
        /// </summary>
        private VisualElement _mic;
        private VisualElement _micIcon;
        private Label _note;
        private Label _master;
        /// <summary>
        /// Seat cards keyed by seat index; the slider and switch dictionaries use the same keys,
        /// and Refresh relies on all three staying in step.
        /// </summary>
        private readonly Dictionary<int, VisualElement> _cards = new();
        private readonly Dictionary<int, KkSlider> _sliders = new();
        private readonly Dictionary<int, KkSwitch> _switches = new();
        /// <summary>
        /// Watcher cards keyed by UserId; a repeated id overwrites the earlier entry in all three
        /// watcher dictionaries.
        /// </summary>
        private readonly Dictionary<string, VisualElement> _watcherCards = new();
        private readonly Dictionary<string, KkSlider> _watcherSliders = new();
        private readonly Dictionary<string, KkSwitch> _watcherSwitches = new();
        /// <summary>
        /// Id of the pointer holding push-to-talk, or -1 when none; only one press is tracked at a
        /// time.
        /// </summary>
        private int _pointer = -1;

        /// <summary>A sheet for that controller.</summary>
        /// <param name="social">The controller.</param>
        /// <param name="alive">Whether the stage still holds this controller.</param>
        public TableVoiceSheet(TableSocialController social, Func<bool> alive)
            : base(social, alive) { }

        /// <summary>Display order of the seats shown, seat zero left out.</summary>
        /// <param name="people">People at the table, host included.</param>
        /// <returns>Seat indices, left to right.</returns>
        public static List<int> Order(int people) => Order(people, false);

        /// <summary>Display order of the seats shown: the highest seat first, then seats from one upward,
        /// and seat zero last when it is another player.</summary>
        /// <param name="people">People at the table, host included.</param>
        /// <param name="seatZeroIsOther">When true, seat zero is another player and is shown too.</param>
        /// <returns>Seat indices, left to right.</returns>
        public static List<int> Order(int people, bool seatZeroIsOther)
        {
            var order = new List<int>();
            // Zero or one person leaves no seat beyond the host, so the list is empty unless the
            // single seat zero counts as another player.
            if (people <= 1)
            {
                if (seatZeroIsOther && people == 1)
                {
                    return new List<int> { 0 };
                }

                return order;
            }

            // Worked example: people = 4 gives 3, then 1 and 2, so [3, 1, 2], with 0 added at the
            // end when seatZeroIsOther; people = 2 gives just [1] because the loop never runs.
            order.Add(people - 1);
            for (var seat = 1; seat < people - 1; seat++)
            {
                order.Add(seat);
            }

            if (seatZeroIsOther)
            {
                order.Add(0);
            }

            return order;
        }

        /// <inheritdoc />
        protected override void Build()
        {
            // Centres the grabber: 402 plus half its 40 width is 422, which is half the panel's
            // 844 width.
            _panel = Surface(0f, 177f, 844f, 213f, 24f, 24f, 0f, 0f);
            var grabber = Kk.Solid(KkColors.GlassFillStrong, 2f);
            Kk.Abs(grabber, 402f, 12f, 40f, 4f);
            _panel.Add(grabber);

            var header = Row();
            Kk.Abs(header, 22f, 24f, 800f, 40f);
            var mode = Tabs(
                new[] { T("social.mic_push"), T("social.mic_open") },
                S.Mode == MicMode.PushToTalk ? 0 : 1,
                null,
                index =>
                {
                    // A mode change rebuilds the whole sheet, since MicButton registers press,
                    // release and capture handlers for push-to-talk but only a tap handler for
                    // open mic.
                    S.SetMicMode(index == 0 ? MicMode.PushToTalk : MicMode.Open);
                    Rebuild();
                },
                13f,
                0f,
                14f);
            header.Add(mode);
            header.Add(Gap(14f));
            // Without an engine there is no mic button, and the note shows the demo text.
            if (S.Engine != null)
            {
                _mic = MicButton();
                header.Add(_mic);
                header.Add(Gap(14f));
            }

            _note = Kk.Text(string.Empty, 10, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.MiddleRight);
            _note.style.flexGrow = 1f;
            _note.style.flexShrink = 1f;
            _note.style.height = 20f;
            Kk.Fit(_note, 7f);
            header.Add(_note);
            header.Add(Gap(14f));
            header.Add(Kk.Text(T("social.voice_title"), 26, KkFont.BodyBold, KkColors.TextPrimary, TextAnchor.MiddleRight));
            _panel.Add(header);

            var master = Row(Justify.FlexEnd);
            Kk.Abs(master, 22f, 70f, 800f, 26f);
            _master = Kk.Text(TableVoiceMath.Percent(S.Master), 14, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.MiddleRight);
            // Keeps the percentage in left-to-right order even when the surrounding layout runs
            // right to left.
            _master.languageDirection = LanguageDirection.LTR;
            _master.style.width = 40f;
            master.Add(_master);
            master.Add(Gap(12f));
            master.Add(new KkSlider(S.Master, 520f, volume =>
            {
                S.SetMaster(volume);
                _master.text = TableVoiceMath.Percent(volume);
            }));
            master.Add(Gap(12f));
            master.Add(Kk.Text(T("social.master_volume"), 13, KkFont.BodyMedium, KkColors.TextPrimary, TextAnchor.MiddleRight));
            master.Add(Gap(12f));
            master.Add(KkUi.Icon("volume", 18f));
            _panel.Add(master);

            var order = Order(S.People.Count, S.SeatZeroIsOther);
            var watchers = S.Watchers;
            var stage = Row(Justify.FlexEnd);
            var cards = 0;
            // Watchers are added in reverse, followed by the seats; the shared counter places a 10
            // gap before every card except the first, whichever list it comes from.
            for (var i = watchers.Count - 1; i >= 0; i--)
            {
                if (cards++ > 0)
                {
                    stage.Add(Gap(10f));
                }

                stage.Add(WatcherCard(watchers[i]));
            }

            for (var i = 0; i < order.Count; i++)
            {
                if (cards++ > 0)
                {
                    stage.Add(Gap(10f));
                }

                stage.Add(Card(order[i]));
            }

            // Example: 3 cards need 3 × 236 + 2 × 10 = 728 and fit in the 800 width; 4 cards need
            // 974 and go into a horizontal scroller instead.
            var width = (cards * 236f) + (Mathf.Max(0, cards - 1) * 10f);
            if (width <= 800f)
            {
                Kk.Abs(stage, 22f, 108f, 800f, 84f);
                _panel.Add(stage);
            }
            else
            {
                var scroll = new ScrollView(ScrollViewMode.Horizontal);
                Kk.Abs(scroll, 22f, 108f, 800f, 88f);
                scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
                scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
                scroll.contentContainer.style.flexDirection = FlexDirection.Row;
                stage.style.width = width;
                stage.style.height = 84f;
                scroll.Add(stage);
                _panel.Add(scroll);
                // Runs on the next scheduler tick, after the stage has been added, and scrolls to
                // the far end (974 − 800 = 174 for four cards) so the right-hand cards show first.
                scroll.schedule.Execute(() => scroll.scrollOffset = new Vector2(
                    width - 800f,
                    0f)).StartingIn(0);
            }

            Follow();
            // Runs last so the new mic, note and cards take on the current voice and mute state at
            // once.
            Refresh();
        }

        /// <inheritdoc />
        protected override void OnEnter() => Reveal(_panel, new Vector2(0, 14f), 1f);

        private void Rebuild()
        {
            // The dictionaries are cleared along with the panel so Refresh never touches cards
            // from the old build; Build fills them again.
            Panel.Clear();
            _cards.Clear();
            _sliders.Clear();
            _switches.Clear();
            _watcherCards.Clear();
            _watcherSliders.Clear();
            _watcherSwitches.Clear();
            Build();
        }

        private VisualElement Card(int seat)
        {
            var person = S.PersonAt(seat);
            var card = Kk.Solid(KkColors.GlassFill, 16f, KkColors.GlassStroke);
            card.style.width = 236f;
            card.style.height = 84f;
            card.style.flexShrink = 0f;
            card.style.paddingLeft = 12f;
            card.style.paddingRight = 12f;
            card.style.paddingTop = 10f;
            card.style.paddingBottom = 10f;

            var top = Row();
            top.style.height = 28f;
            // The switch is on while the seat is not in S.Muted; any change just toggles, so the
            // switch and S can only match if they started in step.
            var toggle = new KkSwitch(!S.Muted.Contains(seat), _ => S.ToggleMute(seat));
            top.Add(toggle);
            var name = Kk.Text(SocialUi.PlayerName(person.Name), 13, KkFont.BodyMedium, KkColors.TextPrimary, TextAnchor.MiddleRight);
            name.style.flexGrow = 1f;
            name.style.height = 24f;
            Kk.Fit(name, 8f);
            top.Add(name);
            top.Add(Gap(8f));
            top.Add(SocialUi.Avatar(person.AvatarId, 28f));
            card.Add(top);

            card.Add(Gap(0, 8f));

            // 210 fits the slider inside the 236 card less its 12 side padding.
            var slider = new KkSlider(S.VolumeOf(seat), 210f, volume => S.SetVolume(seat, volume));
            card.Add(slider);

            // Registering here lets Refresh find the card again; a seat that shows up twice keeps
            // only its last card.
            _cards[seat] = card;
            _sliders[seat] = slider;
            _switches[seat] = toggle;
            return card;
        }

        private VisualElement WatcherCard(SocialPerson person)
        {
            var id = person.UserId;
            var card = Kk.Solid(KkColors.GlassFill, 16f, KkColors.GlassStroke);
            card.name = "voice-watcher";
            card.style.width = 236f;
            card.style.height = 84f;
            card.style.flexShrink = 0f;
            card.style.paddingLeft = 12f;
            card.style.paddingRight = 12f;
            card.style.paddingTop = 10f;
            card.style.paddingBottom = 10f;

            var top = Row();
            top.style.height = 28f;
            // Mirrors the seat card but is keyed by UserId and marked with an eye icon, so watcher
            // mutes and volumes stay apart from seat settings.
            var toggle = new KkSwitch(!S.MutedWatchers.Contains(id), _ => S.ToggleWatcherMute(id));
            top.Add(toggle);
            var name = Kk.Text(SocialUi.PlayerName(person.Name), 13, KkFont.BodyMedium, KkColors.TextPrimary, TextAnchor.MiddleRight);
            name.style.flexGrow = 1f;
            name.style.height = 24f;
            Kk.Fit(name, 8f);
            top.Add(name);
            top.Add(Gap(6f));
            top.Add(KkUi.Icon("eye", 13f));
            top.Add(Gap(6f));
            top.Add(SocialUi.Avatar(person.AvatarId, 28f));
            card.Add(top);

            card.Add(Gap(0, 8f));

            var slider = new KkSlider(S.WatcherVolume(id), 210f, volume => S.SetWatcherVolume(id, volume));
            card.Add(slider);

            _watcherCards[id] = card;
            _watcherSliders[id] = slider;
            _watcherSwitches[id] = toggle;
            return card;
        }

        private VisualElement MicButton()
        {
            var button = Kk.Solid(KkColors.GlassFillStrong, 22f, KkColors.GlassStroke);
            button.name = "table-mic";
            button.style.width = 44f;
            button.style.height = 44f;
            button.style.flexShrink = 0f;
            button.style.alignItems = Align.Center;
            button.style.justifyContent = Justify.Center;
            // Starts as mic_off; Refresh replaces the image with the real state straight after
            // Build.
            _micIcon = KkUi.Icon("mic_off", 22f);
            button.Add(_micIcon);
            button.pickingMode = PickingMode.Position;

            if (S.Mode == MicMode.PushToTalk)
            {
                button.RegisterCallback<PointerDownEvent>(pressed =>
                {
                    // A second finger is ignored while one press is held, so HoldToTalk(true) is
                    // sent only once per hold.
                    if (_pointer >= 0)
                    {
                        return;
                    }

                    _pointer = pressed.pointerId;
                    // Capturing the pointer sends the release to this button even when it is
                    // lifted outside it.
                    button.CapturePointer(_pointer);
                    Feedback.Play(Cue.UiTap);
                    KkMotion.ScaleTo(button, 1f, 1.12f);
                    S.HoldToTalk(true);
                    pressed.StopPropagation();
                });
                // Releases from any pointer other than the held one are ignored.
                EventCallback<PointerUpEvent> release = released =>
                {
                    if (released.pointerId != _pointer)
                    {
                        return;
                    }

                    Release(button);
                };
                button.RegisterCallback(release);
                // Covers losing capture without a release; the guard stops a second Release once
                // the pointer has already been cleared.
                button.RegisterCallback<PointerCaptureOutEvent>(_ =>
                {
                    if (_pointer < 0)
                    {
                        return;
                    }

                    Release(button);
                });
            }
            else
            {
                // In open mic a tap just toggles the mic, and no hold state is kept.
                button.Tap(() => S.ToggleMic());
            }

            return button;
        }

        private void Release(VisualElement button)
        {
            var active = _pointer;
            // Cleared before ReleasePointer, so the capture-out event that this raises finds
            // _pointer below zero and does not run Release a second time.
            _pointer = -1;
            if (active >= 0 && button.HasPointerCapture(active))
            {
                button.ReleasePointer(active);
            }

            KkMotion.ScaleTo(button, 1.12f, 1f);
            S.HoldToTalk(false);
        }

        /// <inheritdoc />
        protected override void OnClose()
        {
            // A press still held when the sheet closes gets HoldToTalk(false), so talking does not
            // outlast the sheet.
            if (_pointer >= 0)
            {
                S.HoldToTalk(false);
            }

            base.OnClose();
        }

        /// <inheritdoc />
        protected override void Refresh()
        {
            var voice = S.Voice;
            var micLocked = S.MicLocked.Invoke();
            if (_mic != null)
            {
                // The mic counts as active only when it is on and not locked; a lock overrides it
                // with danger colours and the lock icon.
                var active = voice.MicOn && !micLocked;
                _mic.style.backgroundColor = active
                    ? KkColors.VoiceSpeaking
                    : micLocked
                        ? KkColors.WithAlpha(KkColors.StateDanger, 0.18f)
                        : KkColors.GlassFillStrong;
                Kk.Border(
                    _mic,
                    micLocked ? KkColors.StateDanger : KkColors.GlassStroke,
                    micLocked ? 1.5f : 1f);
                _micIcon.style.backgroundImage = KkUi.Tex(micLocked ? "lock" : active ? "mic" : "mic_off");
            }

            _note.style.color = micLocked ? KkColors.StateDanger : KkColors.TextSecondary;
            // Priority: lock message, then the demo note with no engine, then live with the peer
            // count, offline on failure, and connecting for any other link state.
            _note.text = micLocked
                ? T("host.mic_blocked_toast")
                : S.Engine == null
                    ? T("social.demo_note")
                    : voice.Link == VoiceLink.Connected
                        ? T("social.voice_live", voice.Peers.Count)
                        : voice.Link == VoiceLink.Failed
                            ? T("social.voice_offline")
                            : T("social.voice_connecting");

            foreach (var entry in _cards)
            {
                // Despite the name, true means the seat is audible: full opacity and a working
                // slider, while muted cards drop to 0.6 and lock their slider.
                var muted = !S.Muted.Contains(entry.Key);
                entry.Value.style.opacity = muted ? 1f : 0.6f;
                _sliders[entry.Key].Enabled = muted;
                // Apply runs only when the switch is out of step with S, so a switch already
                // showing the right state is left alone.
                if (_switches[entry.Key].Value != muted)
                {
                    _switches[entry.Key].Apply(muted, true);
                }
            }

            foreach (var entry in _watcherCards)
            {
                // Same rule for watchers, keyed by UserId against S.MutedWatchers.
                var muted = !S.MutedWatchers.Contains(entry.Key);
                entry.Value.style.opacity = muted ? 1f : 0.6f;
                _watcherSliders[entry.Key].Enabled = muted;
                if (_watcherSwitches[entry.Key].Value != muted)
                {
                    _watcherSwitches[entry.Key].Apply(muted, true);
                }
            }
        }
    }
}
