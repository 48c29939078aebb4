/*
 * Builds a music card over the room and rebuilds its whole contents on every change, so every
 * label, pill and button matches the latest RoomMusic state. Build draws the shadow and card once,
 * paints, then subscribes to RoomMusic.Changed and the app settings Changed event. OnClose drops
 * both subscriptions; it must mirror Build, or a closed sheet would keep repainting. Host controls
 * call RoomMusic directly, while the player's switch and slider write straight into the app
 * settings.
 */
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.MusicRoom
{
    /// <summary>
    /// The room music panel: a card over the room showing what is playing, the library
    /// and upload controls for the host, and the player's own music switch and volume.
    /// </summary>
    public sealed class MusicPanelSheet : Sheet
    {
        /// <summary>
        /// Inset container that Paint empties and refills; the card around it is built only once,
        /// in Build.
        /// </summary>
        VisualElement _body;
        VisualElement _card;
        /// <summary>
        /// Both controls are recreated on every Paint, so PaintMine always reaches the instances on
        /// screen; they stay null until the first Paint.
        /// </summary>
        KkSwitch _mute;
        KkSlider _volume;

        protected override void Build()
        {
            // Card placement in panel coordinates; the shadow and the card share these values so
            // they line up.
            const float x = 142, y = 30, w = 560, h = 330;
            Panel.Add(Kk.Shadow(x, y, w, h, 24, 10, 0.6f));

            _card = new KkBox(KkColors.BgSurface2, KkColors.BgDeep, 24, 90).Stroke(KkColors.GlassStroke).Highlight(KkColors.Faint(0.12f));
            Kk.Abs(_card, x, y, w, h);
            // Makes the card receive pointer hits over its own area, so taps on its empty parts
            // land on the card and not on what lies beneath.
            _card.pickingMode = PickingMode.Position;
            Panel.Add(_card);

            // Inset 20 on the left and right, 14 at the top and 16 at the bottom inside the card.
            _body = Kk.Box("body");
            _body.style.position = Position.Absolute;
            _body.style.left = 20;
            _body.style.right = 20;
            _body.style.top = 14;
            _body.style.bottom = 16;
            _card.Add(_body);

            // Paints once before subscribing, so the card is filled even if no change ever fires.
            Paint();
            RoomMusic.Changed += Paint;
            Core.Settings.AppSettings.Changed += PaintMine;
        }

        protected override void OnClose()
        {
            RoomMusic.Changed -= Paint;
            Core.Settings.AppSettings.Changed -= PaintMine;
        }

        // A settings row can change music out from under the open panel; the in-place
        // controls only hear the slot they were seeded from, so follow it here.
        void PaintMine()
        {
            // Pushes the setting into the switch only when the two differ, so a value the switch
            // itself just wrote is not applied again.
            if (_mute != null && _mute.Value != Core.Settings.AppSettings.Music)
            {
                _mute.Apply(Core.Settings.AppSettings.Music, animate: true);
            }
            // The volume slider is enabled only while music is on.
            if (_volume != null) _volume.Enabled = Core.Settings.AppSettings.Music;
        }

        void Paint()
        {
            // Stops animations under the body, such as the breathing on the playing pill, before
            // clearing it, so none keep running on removed elements.
            KkMotion.StopTree(_body);
            _body.Clear();

            var top = KkUi.Row(0, Align.Center);
            top.style.justifyContent = Justify.SpaceBetween;
            top.Add(new KkIconButton("back", 16, () => Close(), 32, 10, Cue.PanelOpen));
            top.Add(Kk.Text(Loc.Tr("music.title"), 24, KkFont.Title, KkColors.TextPrimary));
            _body.Add(top);

            _body.Add(KkUi.Gap(0, 4));

            // For a library tune the name comes from the local library, localized. For an upload,
            // or when that lookup yields null, the name is the server's title. The status reads as
            // playing only if the tune is audible and the name is non-empty, so a playing upload
            // titled "" shows the nothing-playing text.
            var now = RoomMusic.Now;
            var track = now != null && now.Source == "library" ? RoomMusic.Track(now.TrackId) : null;
            string nowName = track != null ? track.Title : now != null ? now.Title : null;
            bool playing = now != null && now.Playing;
            bool live = playing && !string.IsNullOrEmpty(nowName);
            var status = Kk.Text(live ? Loc.Tr("music.now_playing", nowName) : Loc.Tr("music.nothing"), 13, KkFont.Body, KkColors.TextSecondary);
            Kk.Fit(status, 8);
            _body.Add(status);

            _body.Add(KkUi.Gap(0, 10));

            if (RoomMusic.IsHost)
            {
                _body.Add(Kk.Text(Loc.Tr("music.library"), 12, KkFont.Body, KkColors.Gold300));
                _body.Add(KkUi.Gap(0, 6));
                var list = Kk.Box("library");
                list.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
                list.style.flexWrap = Wrap.Wrap;
                // A pill is marked current only while playing and when its id matches; playing
                // being true guarantees that now is not null here.
                foreach (var t in RoomMusic.Library) list.Add(TrackPill(t, playing && now.TrackId == t.Id));
                _body.Add(list);

                _body.Add(KkUi.Gap(0, 4));
                var actions = Kk.Box();
                actions.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
                // While an upload is busy, the same button shows the uploading label and is
                // disabled, so a second pick cannot start.
                var device = new KkButton(Loc.Tr(RoomMusic.Busy ? "music.uploading" : "music.from_device"), RoomMusic.PickFile, ButtonStyle.Secondary, 150, 40, 14, 13, KkFont.Body, Cue.PanelOpen);
                device.name = "music-from-device";
                if (RoomMusic.Busy) device.SetEnabled(false);
                actions.Add(device);
                actions.Add(KkUi.Gap(8, 0));
                // The stop button appears only while something is playing.
                if (playing) actions.Add(new KkButton(Loc.Tr("music.stop_all"), RoomMusic.Stop, ButtonStyle.Ghost, 150, 40, 14, 13, KkFont.Body, Cue.PanelOpen));
                _body.Add(actions);

                _body.Add(KkUi.Gap(0, 4));
                _body.Add(Kk.Text(Loc.Tr("music.rights"), 10, KkFont.Body, KkColors.TextSecondary, TextAnchor.UpperRight, wrap: true));
            }
            else
            {
                var hint = Kk.Text(Loc.Tr("music.host_only"), 12, KkFont.Body, KkColors.TextSecondary, TextAnchor.UpperRight, wrap: true);
                _body.Add(hint);
            }

            // Why the last thing said no, where the host is already looking.
            if (RoomMusic.Error != null)
            {
                _body.Add(KkUi.Gap(0, 6));
                var err = Kk.Text(RoomMusic.ErrorText(RoomMusic.Error), 11, KkFont.Body, KkColors.StateDanger, TextAnchor.UpperRight, wrap: true);
                _body.Add(err);
            }

            // The growing spacer pushes the rule and the player's row to the bottom of the card,
            // whatever the height of the host or hint section.
            var spacer = Kk.Box();
            spacer.style.flexGrow = 1;
            _body.Add(spacer);

            var rule = Kk.Solid(KkColors.GlassStroke);
            rule.style.height = 1;
            _body.Add(rule);
            _body.Add(KkUi.Gap(0, 10));

            // The player's own music: a switch and a volume slider.
            var mine = KkUi.Row(0, Align.Center);
            // Both controls are seeded from the current settings and write back on change. The
            // slider starts disabled when music is off, matching what PaintMine enforces later.
            _mute = new KkSwitch(Core.Settings.AppSettings.Music, v => Core.Settings.AppSettings.Music = v);
            mine.Add(_mute);
            mine.Add(KkUi.Gap(10, 0));
            _volume = new KkSlider(Core.Settings.AppSettings.MusicVolume, 150, v => Core.Settings.AppSettings.MusicVolume = v);
            _volume.Enabled = Core.Settings.AppSettings.Music;
            mine.Add(_volume);
            mine.Add(KkUi.Gap(10, 0));
            var label = Kk.Text(Loc.Tr("music.mine"), 12, KkFont.Body, KkColors.TextPrimary);
            label.style.flexGrow = 1;
            label.style.flexShrink = 1;
            Kk.Fit(label, 8);
            mine.Add(label);
            _body.Add(mine);
        }

        /// <summary>
        /// Builds one library pill. When on, it shows the playing look: coral fill, gold stroke,
        /// note glyph and a slow breathe; otherwise it is a glass pill with a play glyph. Tapping
        /// always calls PlayTrack with this track, including the one already playing.
        /// </summary>
        static VisualElement TrackPill(MusicTrack t, bool on)
        {
            var pill = on
                ? KkUi.Coral(12).Stroke(KkColors.Gold300)
                : Kk.Solid(KkColors.GlassFill, 12, KkColors.GlassStroke);
            pill.style.width = 164;
            pill.style.height = 36;
            pill.style.marginLeft = 4;
            pill.style.marginRight = 4;
            pill.style.marginBottom = 8;
            pill.style.paddingLeft = 10;
            pill.style.paddingRight = 10;
            // Row order flips under right-to-left layout, so the glyph stays on the leading side
            // of the title.
            pill.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            pill.style.alignItems = Align.Center;
            pill.Add(Kk.Text(on ? "♪" : "▶", 12, KkFont.BodyBold, KkColors.Gold300, TextAnchor.MiddleCenter));
            pill.Add(KkUi.Gap(6, 0));
            var name = Kk.Text(t.Title, 12, KkFont.Body, KkColors.TextPrimary);
            name.style.flexGrow = 1;
            name.style.flexShrink = 1;
            Kk.Fit(name, 8);
            pill.Add(name);
            if (on) KkMotion.Breathe(pill, 0.02f, 1.6f);
            Kk.Tap(pill, () => RoomMusic.PlayTrack(t), Cue.CardSelect);
            return pill;
        }
    }
}
