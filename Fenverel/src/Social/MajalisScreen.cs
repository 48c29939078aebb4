/*
 * Shows the live voice rooms as a two-column grid of picture cards, with a row of filter chips
 * above it and a status label for loading, offline and empty states. Room data comes either from a
 * fixed SocialFixture or from the network through Load. Load, Select and Build all set the shared
 * fields _all, _rooms, _filter, _loading and _unreachable, and each ends by repainting.
 * PaintFilters rebuilds the chips from the tags found in _all, and Paint rebuilds every card from
 * _rooms. Tapping a card, or finishing the create sheet, pushes the room's route.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell;
using Fenverel.Shell.Data;
using Fenverel.Store;
using UnityEngine;
using UnityEngine.UIElements;
using static Fenverel.Core.UI.KkColors;
using static Fenverel.Core.UI.KkUi;
using static Fenverel.Core.UI.Kk;

namespace Fenverel.Social
{
    public sealed class MajalisScreen : ShellScreen
    {
        const float CardW = 373f;
        const float CardH = 136f;
        const float Gap = 10f;
        const float GridY = 104f;
        /// <summary>
        /// Ids for the two built-in chips; every other value _filter takes is a tag string read
        /// from the rooms' Tags.
        /// </summary>
        const string Popular = "\u0001popular";
        const string Following = "\u0001following";

        /// <summary>
        /// When set, rooms come from the fixture and the network is never called; it is also passed
        /// on to the room and create routes.
        /// </summary>
        readonly SocialFixture _fixture;

        VisualElement _filters, _create;
        ScrollView _grid;
        Label _status;

        bool _loading = true, _unreachable;
        string _filter = Popular;
        /// <summary>
        /// Counts Load calls, so a response that arrives after a newer request was started is
        /// dropped.
        /// </summary>
        int _ask;
        /// <summary>
        /// _all holds the last full listing and feeds the tag chips; _rooms is what Paint draws and
        /// is already filtered and sorted.
        /// </summary>
        List<VoiceRoom> _all = new();
        List<VoiceRoom> _rooms = new();
        /// <summary>
        /// Live-dot elements from the current cards, collected by Card and cleared on each Paint,
        /// so the ambient glow reaches only visible dots.
        /// </summary>
        readonly List<VisualElement> _dots = new();
        bool _ambient;

        /// <summary>
        /// Card base colours picked by VoiceRoom.TintIndex, which must be 0 to 3 or the lookup
        /// throws.
        /// </summary>
        static readonly Color[] Tints =
        {
            Hex(0x2E62A6), Hex(0x8E1E1E), Hex(0x5B2A6E), Hex(0x1E2238)
        };

        public MajalisScreen(SocialFixture fixture = null) { _fixture = fixture; }

        public override void Build()
        {
            Header("social.title");

            _filters = Row(0);
            PlaceRight(_filters, 44, 62);
            Root.Add(_filters);

            // The create button exists only when there is a data source.
            if (_fixture != null || SocialApi.Available)
            {
                _create = new KkIconButton("plus", 18, () => OpenCreate());
                KkUi.Place(_create, 44, 58, 40, 40, 844f);
                Root.Add(_create);
            }

            _grid = SocialUi.List(44, GridY, 756, 278, 844f);
            Root.Add(_grid);

            _status = SocialUi.Status(T("social.rooms_loading"), 756, 120);
            KkUi.Place(_status, 44, 170, 756, 120, 844f);
            Root.Add(_status);

            // With a fixture the screen is complete at build time; without the API it starts in
            // the unreachable state. In every other case _loading stays true until Load answers.
            if (_fixture != null)
            {
                _loading = false;
                _all = new List<VoiceRoom>(_fixture.Rooms);
                _rooms = Filtered(_all);
            }
            else if (!SocialApi.Available)
            {
                _loading = false;
                _unreachable = true;
            }
            PaintFilters();
            // Painted without animation here, because OnEnter staggers the entry motion itself.
            Paint(false);
        }

        public override void OnReconnected()
        { if (_fixture == null && SocialApi.Available) Load(); }

        public override void OnEnter()
        {
            EnterHeader(0);
            int i = 0;
            // Chips pop in one after another, 0.04 s apart, starting at 0.10 s.
            foreach (var c in _filters.Children()) KkMotion.Pop(c, 0.10f + 0.04f * i++, 0.8f, 0.26f);
            if (_create != null) KkMotion.Pop(_create, 0.14f, 0.6f, 0.45f);
            // Animates whatever Build painted before the fresh load replaces it.
            Cards(0.16f);
            if (_fixture == null && SocialApi.Available) Load();
        }

        protected override void StartAmbient()
        {
            _ambient = true;
            // Loops the glow on the dots that exist now; Paint restarts it for dots it creates
            // later while _ambient is true.
            foreach (VisualElement d in _dots)
                Loop(KkMotion.Glow(d, 0.3f, 1f, 0.2f, 1.2f));
        }

        public override void OnResume()
        {
            if (_fixture == null && SocialApi.Available) Load();
        }

        void Cards(float delay)
        {
            int i = 0;
            foreach (VisualElement c in _grid.contentContainer.Children())
                KkMotion.Rise(c, delay + 0.07f * i++);
            // The status label animates only when Paint left it visible.
            if (_status.style.display.value != DisplayStyle.None)
                KkMotion.Enter(_status, delay, 8, 0.24f);
        }

        async void Load()
        {
            // Taken before the await; if another Load starts meanwhile, this result fails the
            // check below and is ignored.
            int ask = ++_ask;
            try
            {
                bool following = _filter == Following;
                Res<List<VoiceRoom>> res = following
                    ? await MajlisApi.Majalis(true) : await MajlisApi.Majalis(false);
                if (!Alive || ask != _ask || following != (_filter == Following)) return;
                _loading = false;
                _unreachable = !res.Ok;
                // Only a full listing replaces _all, so the tag chips keep coming from all rooms
                // while Following is shown.
                if (res.Ok && !following) _all = res.Value;
                _rooms = res.Ok
                    ? (following ? res.Value : Filtered(_all))
                    : new List<VoiceRoom>();
                if (following && res.Ok) _rooms.Sort((a, b) => b.Listeners.CompareTo(a.Listeners));
                PaintFilters();
                Paint(true);
            }
            catch (Exception e) { Debug.LogWarning("[Majalis] " + e.Message); }
        }

        /// <summary>
        /// Keeps every room for Popular and Following, otherwise only rooms tagged with _filter,
        /// then orders them by listeners, most first: counts 120, 45, 300 come out 300, 120, 45.
        /// </summary>
        List<VoiceRoom> Filtered(List<VoiceRoom> all)
        {
            List<VoiceRoom> r = new List<VoiceRoom>();
            foreach (VoiceRoom m in all)
                if (_filter == Popular || (_filter == Following) || m.Tags.Contains(_filter)) r.Add(m);
            // Only the fixture path narrows Following here; the network path gets those rooms from
            // MajlisApi instead.
            if (_filter == Following && _fixture != null) r.RemoveAll(x => !x.Following);
            r.Sort((a, b) => b.Listeners.CompareTo(a.Listeners));
            return r;
        }

        // ---- filter chips (popular + tags in use) ----

        void PaintFilters()
        {
            _filters.Clear();
            // Ids in display order: Popular, then Following when a data source exists, then each
            // tag once in first-seen order.
            var ids = new List<KeyValuePair<string, string>> { new(Popular, T("social.filters.popular")) };
            if (_fixture != null || SocialApi.Available)
                ids.Add(new(Following, T("majlis2.filters.following")));
            var seen = new List<string>();
            foreach (VoiceRoom m in _all)
                foreach (string t in m.Tags)
                    if (!seen.Contains(t)) seen.Add(t);
            foreach (string t in seen)
            {
                string key = "social.tags." + t;
                // A tag with no translation key shows as the raw tag string.
                ids.Add(new KeyValuePair<string, string>(t, Loc.Has(key) ? Loc.Tr(key) : t));
            }

            // Walks the list backwards, so Popular is added as the row's last child.
            for (int i = ids.Count - 1; i >= 0; i--)
            {
                string id = ids[i].Key;
                bool on = id == _filter;
                // The selected chip is drawn coral, the others as glass.
                VisualElement chip = on ? KkUi.Coral(15f) : Solid(GlassFill, 15f, GlassStroke);
                chip.FigmaRow();
                chip.style.alignItems = Align.Center;
                chip.style.height = 30;
                chip.style.paddingLeft = 14;
                chip.style.paddingRight = 14;
                chip.style.marginLeft = 3;
                chip.style.marginRight = 3;
                chip.Add(Text(ids[i].Value, 12, KkFont.Neue, TextPrimary, TextAnchor.MiddleCenter));
                // the followed chip carries the heart, the rest of the row stays type
                if (id == Following)
                {
                    chip.Add(KkUi.Gap(5));
                    VisualElement heart = Icon("gfx_heart", 12);
                    // The heart switches to the text colour on the coral selected chip, and stays
                    // coral on glass.
                    heart.style.unityBackgroundImageTintColor = on ? new StyleColor(TextPrimary) : new StyleColor(KkColors.Coral);
                    chip.Add(heart);
                }
                Kk.Tap(chip, () => Select(id), Cue.CardSelect);
                _filters.Add(chip);
            }
        }

        void Select(string id)
        {
            // Tapping the active chip does nothing, so a fetch is not repeated.
            if (id == _filter) return;
            _filter = id;
            PaintFilters();
            // Without a fixture, Following needs a server call: the grid shows the loading state
            // first and Load repaints when it answers.
            if (_fixture == null && id == Following)
            {
                _loading = true;
                _rooms = new List<VoiceRoom>();
                Paint(false);
                Load();
                return;
            }
            // Cached rooms let a local filter work after a failed load, so the offline message is
            // cleared only when there is something to show.
            if (_all.Count > 0) _unreachable = false;
            _loading = false;
            _rooms = Filtered(_all);
            Paint(true);
        }

        // ---- cards ----

        void Paint(bool animate)
        {
            // Stops running tweens before the elements are removed, then clears the dots so none
            // from old cards stay in the list.
            KkMotion.StopTree(_grid.contentContainer);
            _grid.Clear();
            _dots.Clear();

            string state = null;
            // Priority: loading, then unreachable, then empty; Following gets its own messages for
            // the last two.
            if (_loading) state = "social.rooms_loading";
            else if (_unreachable) state = _filter == Following ? "majlis2.unsupported" : "social.unreachable";
            else if (_rooms.Count == 0) state = _filter == Following ? "majlis2.filters.following_empty" : "social.rooms_empty";
            _status.text = state != null ? T(state) : "";
            Kk.Show(_status, state != null);

            VisualElement grid = Box("cards");
            // direction puts the first column on the right in a right-to-left build
            grid.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            grid.style.flexWrap = Wrap.Wrap;
            // Two cards plus the gap fill the width exactly: 373 + 10 + 373 = 756.
            grid.style.width = 756;
            int k = 0;
            for (int i = 0; i < _rooms.Count; i++)
            {
                VisualElement card = Card(_rooms[i]);
                card.style.width = CardW;
                card.style.height = CardH;
                card.style.marginBottom = Gap;
                // Only the first card of each row gets the gap, on the side facing its neighbour,
                // which is the left in right-to-left layouts.
                if (i % 2 == 0)
                {
                    if (Loc.IsRtl) card.style.marginLeft = Gap;
                    else card.style.marginRight = Gap;
                }
                grid.Add(card);
            }
            _grid.Add(grid);

            // Dots are new after every repaint, so the ambient glow has to be started again here.
            if (_ambient)
                foreach (VisualElement d in _dots)
                    Loop(KkMotion.Glow(d, 0.3f, 1f, 0.2f, 1.2f));
            if (animate)
            {
                int i = 0;
                foreach (VisualElement c in grid.Children()) KkMotion.Rise(c, 0.07f * i++);
            }
        }

        // the listing blob for a room: its backdrop when it dresses one, the cover otherwise
        static string Cover(VoiceRoom room)
        {
            // A backdrop takes precedence; otherwise CoverKey is mapped to a texture name, with
            // "majlis" for any unknown key.
            if (!string.IsNullOrEmpty(room.Background)) return MajlisBackgrounds.Texture(room.Background);
            switch (room.CoverKey)
            {
                case "riyadh_night": return "layali";
                case "poetry_house": return "modern_diwan";
                case "diwaniya": return "diwaniya";
                case "desert_night": return "kashta";
                default: return "majlis";
            }
        }

        VisualElement Card(VoiceRoom room)
        {
            KkBox card = new KkBox(Tints[room.TintIndex], BgDeep, 20, 74f, radial: false)
                .Stroke(GlassStroke);
            // Clips the photo and the gradient layers to the card's rounded shape.
            card.style.overflow = Overflow.Hidden;
            VisualElement photo = Kk.Fill(Image(KkUi.Tex(Cover(room)), ScaleMode.ScaleAndCrop));
            photo.style.opacity = 0.85f;
            card.Add(photo);
            // transparent toward the outer edge in both directions, so the name block keeps
            // its text on the panel rather than on the picture
            card.Add(Kk.Fill(new KkBox(KkColors.WithAlpha(BgDeep, Loc.IsRtl ? 0.25f : 0.9f),
                KkColors.WithAlpha(BgDeep, Loc.IsRtl ? 0.9f : 0.25f), 0f, 90f, radial: false)));
            // Layers are stacked in order: tint, photo at 0.85 opacity, a side gradient, then one
            // darkening toward the bottom.
            card.Add(Kk.Fill(new KkBox(KkColors.WithAlpha(BgDeep, 0f), KkColors.WithAlpha(BgDeep, 0.7f), 0f, 180f,
                radial: false)));

            // live tag + dot, top corner
            VisualElement tag = Solid(StateDanger, 9f);
            tag.FigmaRow();
            tag.style.alignItems = Align.Center;
            tag.style.height = 18;
            tag.style.paddingLeft = 8;
            tag.style.paddingRight = 8;
            // Gap (10) is reused here as the font size of the label.
            tag.Add(Text(T("social.live"), Gap, KkFont.Mono, TextPrimary, TextAnchor.MiddleRight));
            tag.Add(KkUi.Gap(4));
            VisualElement dot = Solid(TextPrimary, 3f);
            dot.style.width = 6;
            dot.style.height = 6;
            tag.Add(dot);
            PlaceLeft(tag, 11, 11);
            card.Add(tag);
            // Registered so StartAmbient and Paint can make it glow.
            _dots.Add(dot);

            // followed rooms wear a small heart under the live tag
            if (room.Following)
            {
                VisualElement fav = Icon("gfx_heart", 16f);
                fav.style.unityBackgroundImageTintColor = new StyleColor(KkColors.Coral);
                PlaceLeft(fav, 11, 36);
                card.Add(fav);
            }

            // ---- name, host, topic ----
            VisualElement text = Column(Align.FlexEnd);
            // The text column takes 267 px next to the 70 px avatar placed at 288.
            KkUi.Place(text, 11, 13, 267, 84, CardW);
            Label name = Text(room.Name, 20, KkFont.Neue, null, TextAnchor.MiddleRight);
            name.style.width = 267;
            name.style.height = 28;
            Kk.Fit(name, 11);
            text.Add(name);
            VisualElement host = Row(0);
            host.style.justifyContent = Loc.IsRtl ? Justify.FlexEnd : Justify.FlexStart;
            host.style.width = 267;
            if (room.Host != null && room.Host.Vip) { host.Add(VipLook.Badge(12)); host.Add(KkUi.Gap(5)); }
            Label hostName = Text(T("social.host_line", SocialUi.PlayerName(room.Host != null ? room.Host.Name : null)),
                11, KkFont.Neue, TextSecondary, TextAnchor.MiddleRight);
            // 223 px, leaving room for the VIP badge ahead of the name.
            hostName.style.maxWidth = 267 - 44;
            hostName.style.height = 16;
            Kk.Fit(hostName, 7);
            VipLook.Name(hostName, room.Host != null && room.Host.Vip);
            host.Add(hostName);
            text.Add(host);
            // The topic chip appears only when a topic is set, and its label is 16 px narrower
            // than the chip to allow for padding.
            if (!string.IsNullOrEmpty(room.Topic))
            {
                VisualElement chip = Solid(KkColors.WithAlpha(BgDeep, 0.5f), Gap, GlassStroke);
                chip.style.marginTop = 4;
                chip.style.height = 20;
                chip.style.paddingLeft = 8;
                chip.style.paddingRight = 8;
                chip.style.maxWidth = 260;
                chip.style.justifyContent = Justify.Center;
                Label t = Text(room.Topic, Gap, KkFont.Neue, TextPrimary, TextAnchor.MiddleCenter);
                t.style.maxWidth = 260 - 16;
                chip.Add(t);
                text.Add(chip);
            }
            card.Add(text);

            // ---- host portrait in its round frame ----
            KkBox avatarBg = new KkBox(Hex(0xFFF1C7), Hex(0xD9A441), 35f, 90f, radial: false);
            KkUi.Place(avatarBg, 288, 13, 70, 70, CardW);
            // A null host passes a null avatar id and a null name to SocialUi, so a card still
            // builds without a host.
            VisualElement portrait = AvatarImages.Face(room.Host != null ? room.Host.AvatarId : null, 64);
            Kk.Abs(portrait, 3, 3, 64, 64);
            avatarBg.Add(portrait);
            card.Add(avatarBg);
            if (room.Host != null && room.Host.Vip)
            {
                // the VIP corner sits over the portrait's bottom
                VisualElement vipm = VipLook.Badge(14);
                KkUi.Place(vipm, 305, 76, 36, 14, CardW);
                card.Add(vipm);
            }

            // ---- listeners count + the like count, bottom ----
            VisualElement meta = Row(0);
            // GridY (104) is reused here as the vertical offset inside the card: a 22 px pill at
            // 104 ends at 126, 10 px above the 136 px card bottom.
            PlaceLeft(meta, 11, GridY);

            VisualElement users = Solid(KkColors.WithAlpha(BgDeep, 0.6f), 11f, GlassStroke);
            users.FigmaRow();
            users.style.alignItems = Align.Center;
            users.style.height = 22;
            users.style.paddingLeft = 8;
            users.style.paddingRight = 8;
            users.Add(Text(T("social.listeners", SocialUi.Compact(room.Listeners)),
                11, KkFont.Neue, null, TextAnchor.MiddleRight));
            users.Add(KkUi.Gap(4));
            users.Add(Icon("people", 14));
            meta.Add(users);

            // The like pill is omitted when the count is zero.
            if (room.LikeCount > 0)
            {
                meta.Add(KkUi.Gap(6));
                VisualElement hearts = Solid(KkColors.WithAlpha(BgDeep, 0.6f), 11f, GlassStroke);
                hearts.FigmaRow();
                hearts.style.alignItems = Align.Center;
                hearts.style.height = 22;
                hearts.style.paddingLeft = 8;
                hearts.style.paddingRight = 8;
                Label likes = Text(SocialUi.Compact(room.LikeCount),
                    11, KkFont.Number, null, TextAnchor.MiddleRight);
                // Forces left-to-right layout so the compact number reads correctly in a
                // right-to-left build.
                likes.languageDirection = LanguageDirection.LTR;
                hearts.Add(likes);
                hearts.Add(KkUi.Gap(4));
                VisualElement heart = Icon("gfx_heart", 12);
                heart.style.unityBackgroundImageTintColor = new StyleColor(KkColors.Coral);
                hearts.Add(heart);
                meta.Add(hearts);
            }
            card.Add(meta);

            // Each card captures its own room, so a tap opens that room's id with the same
            // fixture.
            Kk.Tap(card, () => Router.Push(SocialRoutes.Majlis(room.Id, _fixture)));
            return card;
        }

        void OpenCreate()
        {
            Router.Open(new CreateMajlisSheet(_fixture, id =>
            {
                // The sheet can finish after this screen has gone, so the route is pushed only
                // while it is still alive.
                if (Alive) Router.Push(SocialRoutes.Majlis(id, _fixture));
            }));
        }
    }
}
