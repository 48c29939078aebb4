/*
 * Drives a profile editor screen. Build lays out a live preview card, a name field, avatar
 * shelves, a frame strip and a card-back row, then seeds the working avatar, frame and back from
 * ProfileStore. Taps only change those working fields and repaint the affected parts; nothing
 * reaches the server until Submit calls ProfileStore.SaveConfirmed. The exceptions are an avatar
 * purchase (BuyPending) and a photo upload (UploadPhoto), which take effect on their own.
 * Subscription and ownership gates dim tiles and route the player to the upsell through the two
 * note labels, whose tap handlers read the screen's state at the moment of the tap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.Platform;
using Fenverel.Core.UI;
using Fenverel.Shell.Data;
using Fenverel.Store;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Shell.Profile
{
    /// <summary>
    /// One instance per opening; the selection fields below live only as long as the screen does.
    /// </summary>
    public sealed class EditProfileScreen : ShellScreen
    {
        /// <summary>
        /// OpenStore and OpenPlans are left for other code to assign. OpenStore is invoked
        /// null-safely by the "more in store" tile.
        /// </summary>
        public static Action OpenStore;
        public static Action OpenPlans;
        /// <summary>
        /// Defaults to owning nothing, so the Hilal frame and every non-free card back stay hidden
        /// until something replaces this delegate.
        /// </summary>
        public static Func<string, bool> Owns = _ => false;

        /// <summary>
        /// ColX and ColW are the right column's x and width for KkUi.Place. Tile is the tile height
        /// and default width, and TileGap is the spacing Fill puts between tiles.
        /// </summary>
        const float ColX = 480, ColW = 320, Tile = 44, TileGap = 8;
        /// <summary>
        /// The photo row starts at x 548 and is PhotoRowW wide, so it ends at 800, the same right
        /// edge as ColX + ColW (480 + 320).
        /// </summary>
        const float PhotoRowW = 252;

        /// <summary>
        /// The working selection, seeded in Build from ProfileStore and sent together by Submit.
        /// </summary>
        string _avatar, _frame, _back;
        int _shelf;
        /// <summary>
        /// While true, OwnPhoto and TakePhoto refuse to start, and the own-photo tile shows "…".
        /// </summary>
        bool _uploading;
        /// <summary>
        /// Null for no problem, "SUBSCRIPTION_REQUIRED" for the upsell note, or an upload failure
        /// key, which PaintNotes shows as the generic failure text.
        /// </summary>
        string _photoProblem;
        /// <summary>
        /// An avatar that is previewed but not owned. While it is set, the photo note shows the
        /// price prompt, and tapping the note buys this id.
        /// </summary>
        string _buyId;
        string _buyProblem;
        /// <summary>
        /// Makes the frame note show the subscriber text and become tappable.
        /// </summary>
        bool _frameLocked;

        KkTextInput _name;
        VisualElement _shelfTabs, _photoStrip, _frameStrip, _backRow, _preview, _card;
        Label _photoNote, _frameNote;
        KkButton _save;
        /// <summary>
        /// Set only by the first constructor; Build turns it into the locked photo and frame notes.
        /// </summary>
        readonly bool _devLocked;
        /// <summary>
        /// Guards Submit against a second press while the server write is in flight.
        /// </summary>
        bool _saving;

        /// <summary>
        /// Each shelf pairs a localisation key for its tab with the avatar ids it shows.
        /// </summary>
        static (string, string[])[] Shelves => AvatarCatalog.PickerShelves;

        /// <summary>
        /// With devLocked set, Build opens with both subscriber notes showing.
        /// </summary>
        public EditProfileScreen(bool devLocked = false) { _devLocked = devLocked; }

        /// <summary>
        /// Starts with a pending purchase, so the opening shelf and strip focus land on that avatar
        /// instead of the worn one.
        /// </summary>
        public EditProfileScreen(string devPendingBuy) { _buyId = devPendingBuy; }

        /// <summary>
        /// A missing Subscribed delegate counts as not subscribed.
        /// </summary>
        static bool Subscribed => ProfileStore.Subscribed != null && ProfileStore.Subscribed();
        /// <summary>
        /// The order matters: the preview card creates _save and _preview, and the notes must exist
        /// before WireNotes and PaintAll touch them.
        /// </summary>
        public override void Build()
        {
            var profile = ProfileStore.Current;
            // Falls back to the "p_free_01" avatar id when no profile is stored.
            _avatar = profile != null ? profile.AvatarId : "p_free_01";
            // Keeps the Id of the frame ById returns, not the stored string, so _frame always
            // names a frame ById resolved.
            _frame = ProfileFrames.ById(ProfileStore.FrameId).Id;
            _back = ProfileCardBacks.ById(ProfileStore.CardBackId).Id;
            // A pending purchase takes priority when choosing the opening shelf.
            _shelf = ShelfOf(_buyId ?? _avatar);

            BuildPreviewCard();

            _name = new KkTextInput(T("onboarding.profile.name_label"), NameHelper(), T("onboarding.profile.name_hint"),
                                    ColW, false, 16, TouchScreenKeyboardType.Default);
            _name.Value = profile != null ? profile.Name : "";
            // Runs after Value is set, so the lock message is applied to a populated field.
            PaintNameLock();
            // Typing clears any error and repaints the preview, so the badge follows the name
            // live.
            _name.Changed += () => { _name.SetError(false); PaintPreview(); };
            _name.Submitted += Submit;

            KkUi.Place(_name, ColX, 62, ColW, 80);
            Root.Add(_name);
            Root.Add(SectionLabel("profile.editor.photo", 149));
            _photoNote = Note(149);
            Root.Add(_photoNote);
            _shelfTabs = Kk.Box("shelves");
            KkUi.Place(_shelfTabs, 548, 168, PhotoRowW, 24);
            Root.Add(_shelfTabs);
            _photoStrip = Strip("photo-strip", 548, 196, PhotoRowW);
            Root.Add(_photoStrip);
            Root.Add(SectionLabel("profile.frame", 245));
            _frameNote = Note(245);
            Root.Add(_frameNote);
            _frameStrip = Strip("frame-strip", ColX, 264, ColW);
            Root.Add(_frameStrip);
            Root.Add(SectionLabel("profile.editor.card_back", 314));
            _backRow = Kk.Box("card-backs");
            KkUi.Place(_backRow, ColX, 332, ColW, Tile);
            _backRow.style.flexDirection = FlexDirection.RowReverse;
            Root.Add(_backRow);

            Header("profile.edit");
            WireNotes();
            // Set before PaintAll, so the first paint already shows both locked notes.
            if (_devLocked) { _photoProblem = "SUBSCRIPTION_REQUIRED"; _frameLocked = true; }
            PaintAll();
            // Not awaited: the screen paints from the cached ownership now and repaints the photos
            // once the shop refresh returns.
            _ = RefreshOwned();
        }

        async Awaitable RefreshOwned()
        {
            // Only the photo strip depends on shop ownership (price chips), so only it is
            // repainted.
            await AvatarShop.Refresh();
            if (Root != null && Root.panel != null) PaintPhotos();   // only while still mounted
        }

        /// <summary>
        /// Returns the first shelf listing the id, or shelf 0 when none does, for example a custom
        /// photo.
        /// </summary>
        static int ShelfOf(string id)
        {
            for (int i = 0; i < Shelves.Length; i++)
                if (Array.IndexOf(Shelves[i].Item2, id) >= 0) return i;
            return 0;
        }
        /// <summary>
        /// Pops the preview card, then fades in every other child except the header with a stagger:
        /// the third such child (i = 2) starts at 0.08 + 0.06 = 0.14 s.
        /// </summary>
        public override void OnEnter()
        {
            EnterHeader();
            KkMotion.Pop(_card, 0.06f, 0.94f, 0.40f);
            int i = 0;
            foreach (var child in Root.Children())
                if (child != _card && !(child is KkHeader))
                    KkMotion.Opacity(child, 0, 1, 0.24f, 0.08f + 0.03f * i++);
        }
        /// <summary>
        /// Depends on _save, which BuildPreviewCard creates during Build.
        /// </summary>
        protected override void StartAmbient() => Loop(_save.Shimmer());
        /// <summary>
        /// Builds the glass card holding the heading, the preview area and the Save button, which
        /// runs Submit like the keyboard's submit does.
        /// </summary>
        void BuildPreviewCard()
        {
            _card = KkUi.Glass(22);
            KkUi.Place(_card, 44, 70, 250, 300);
            var head = Kk.Text(T("profile.editor.preview"), 10, KkFont.Body, KkColors.TextSecondary);
            Kk.Abs(head, 0, 12, 250, 18);
            _card.Add(head);
            _preview = Kk.Box("preview");
            Kk.Abs(_preview, 50, 40, 150, 138);
            _card.Add(_preview);
            _save = Cta(T("onboarding.save"), Submit, 216);
            Kk.Abs(_save, 17, 188, 216, 48);
            _card.Add(_save);
            Root.Add(_card);
        }

        /// <summary>
        /// Rebuilds the preview from scratch on every call. The null check covers calls that arrive
        /// before BuildPreviewCard has run.
        /// </summary>
        void PaintPreview()
        {
            if (_preview == null) return;
            _preview.Clear();
            var frame = ProfileFrames.ById(_frame);
            // Renders as a subscriber here, while the small frame tiles go through FramedAvatar
            // with subscriber: false.
            var framed = FrameTextures.Framed(frame.Id, AvatarImages.Face(_avatar, 78), 78, animate: true);
            // When FrameTextures has no art for this frame, the fallback stacks a two-colour ring,
            // a surface disc and the face.
            if (framed != null) { Kk.Abs(framed, 16.5f, -13.5f, 117, 117); _preview.Add(framed); }
            else
            {
                var ring = new KkBox(frame.Light, frame.Dark, 45, radial: false);
                Kk.Abs(ring, 30, 0, 90, 90);
                _preview.Add(ring);
                // The avatar sits in a BgSurface disc so a transparent-backed face artwork
                // cannot read through the frame.
                var disc = Kk.Solid(KkColors.BgSurface2, 42);
                Kk.Abs(disc, 33, 3, 84, 84);
                _preview.Add(disc);
                var fallback = AvatarImages.Face(_avatar, 78);
                Kk.Abs(fallback, 36, 6, 78, 78);
                _preview.Add(fallback);
            }
            // A pill showing the hand size from a new FenverelConfig, the chosen card back, a
            // divider and the player's name.
            var badge = Kk.Solid(KkColors.GlassDark, 999, KkColors.GlassStroke, 1.5f);
            badge.style.flexDirection = FlexDirection.Row; badge.style.alignItems = Align.Center;
            badge.style.height = 30; badge.style.paddingLeft = 12; badge.style.paddingRight = 13;
            var strip = Kk.Box(); strip.style.position = Position.Absolute;
            strip.style.left = 0; strip.style.right = 0; strip.style.top = 96;
            strip.style.flexDirection = FlexDirection.Row; strip.style.justifyContent = Justify.Center;
            strip.Add(badge);
            badge.Add(Kk.Text(new Fenverel.Domain.FenverelConfig().HandSize.ToString(), 15, KkFont.Number, KkColors.TextPrimary));
            badge.Add(KkUi.Gap(4.5f));
            badge.Add(CardBackArt(ProfileCardBacks.ById(_back), 14));
            badge.Add(KkUi.Gap(9));
            var divider = Kk.Solid(KkColors.GlassStroke, 0);
            divider.style.width = 1.5f; divider.style.height = 15;
            badge.Add(divider);
            badge.Add(KkUi.Gap(9));
            // The name is normalised the same way NameRules does elsewhere; an empty result shows
            // the "players.me" text instead.
            var live = NameRules.Normalize(_name != null ? _name.Value : "");
            var name = Kk.Text(string.IsNullOrEmpty(live) ? T("players.me") : live,
                               16, KkFont.BodyMedium, KkColors.TextPrimary, TextAnchor.MiddleRight);
            name.style.maxWidth = 88;
            Kk.Fit(name, 9);
            badge.Add(name);
            _preview.Add(strip);
        }

        /// <summary>
        /// Section labels are right-anchored and span x 680 to 800, so they end on the column's
        /// right edge.
        /// </summary>
        static Label SectionLabel(string key, float y)
        {
            var l = Kk.Text(Loc.Tr(key), 12, Fenverel.Core.UI.KkFont.Body, KkColors.TextSecondary,
                      TextAnchor.MiddleRight);
            KkUi.Place(l, 680, y, 120, 17);
            return l;
        }

        /// <summary>
        /// Notes start empty in gold; PaintNotes fills in their text, colour and tappability.
        /// </summary>
        static Label Note(float y)
        {
            var n = Kk.Text("", 10, KkFont.BodyMedium, KkColors.Gold300, TextAnchor.MiddleRight);
            KkUi.Place(n, ColX, y, 250, 17);
            Kk.Fit(n, 7);
            return n;
        }
        /// <summary>
        /// A horizontal ScrollView; tiles size and scroll themselves.
        /// </summary>
        static VisualElement Strip(string name, float x, float y, float w)
        {
            // The viewport width is kept in userData because Fill reads it back, so Fill only
            // works on strips made here.
            var strip = new ScrollView(ScrollViewMode.Horizontal) { name = name };
            KkUi.Place(strip, x, y, w, Tile);
            strip.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            strip.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            strip.touchScrollBehavior = ScrollView.TouchScrollBehavior.Elastic;
            strip.mouseWheelScrollSize = 40;
            strip.userData = w;
            return strip;
        }

        /// <summary>
        /// Lays tiles out right to left inside a content box at least as wide as the viewport, then
        /// scrolls to centre the focus tile. Example: ten 44-wide tiles in a 252 viewport give 440
        /// + 9 × 8 = 512 total, so width is 512. Tile 0 sits at x 468, target is 490, scroll range
        /// is 260, and the offset is clamp(490 − 126, 0, 260) = 260.
        /// </summary>
        static void Fill(VisualElement strip, List<VisualElement> tiles, List<float> widths, int focus = 0)
        {
            var sv = (ScrollView)strip;
            float vw = (float)sv.userData;
            var content = sv.contentContainer;
            // Stops the tweens first, before the children are removed.
            KkMotion.StopTree(content);   // clear() would strand a pending scale tween on a detached child
            content.Clear();
            float total = 0f;
            // A gap is added only between tiles, not before the first one.
            for (int i = 0; i < tiles.Count; i++) total += widths[i] + (i > 0 ? TileGap : 0);
            float width = Mathf.Max(total, vw);   // content shorter than the viewport parks at zero
            content.style.width = width;
            content.style.height = Tile;
            float x = width, target = width;
            for (int i = 0; i < tiles.Count; i++)
            {
                x -= widths[i];
                // The target is the focus tile's centre, measured before the gap is subtracted.
                if (i == focus) target = x + widths[i] / 2f;
                // Centres each tile vertically from its own style height; with tiles of height
                // Tile, y is 0.
                Kk.Abs(tiles[i], x, (Tile - tiles[i].style.height.value.value) / 2f, widths[i], tiles[i].style.height.value.value);
                content.Add(tiles[i]);
                x -= TileGap;
            }
            float scroll = Mathf.Max(0, width - vw);
            float offset = Mathf.Clamp(target - vw / 2f, 0, scroll);
            // Applied through the scheduler rather than immediately, after the width set above has
            // been applied.
            sv.schedule.Execute(() => sv.scrollOffset = new Vector2(offset, 0));
        }

        // ===== PAINT =====
        void PaintAll()
        {
            PaintShelves();
            PaintPhotos();
            PaintFrames();
            PaintBacks();
            PaintNotes();
            PaintPreview();
        }

        /// <summary>
        /// Row-reverse puts shelf 0 on the right. flexGrow 1 with basis 0 gives every pill an equal
        /// share of the 252 width.
        /// </summary>
        void PaintShelves()
        {
            _shelfTabs.Clear();
            _shelfTabs.style.flexDirection = FlexDirection.RowReverse;
            for (int i = 0; i < Shelves.Length; i++)
            {
                int index = i;
                bool sel = i == _shelf;
                var pill = sel ? KkUi.Coral(999).Stroke(KkColors.GlassStroke, 1)
                               : Kk.Solid(KkColors.GlassFill, 999, KkColors.GlassStroke, 1);
                pill.name = "shelf-" + i;
                pill.style.flexGrow = 1; pill.style.flexBasis = 0;
                pill.style.height = 24; pill.style.alignItems = Align.Center;
                pill.style.justifyContent = Justify.Center;
                if (i > 0) pill.style.marginRight = 6;
                var label = Kk.Text(T(Shelves[i].Item1), 10, KkFont.BodyMedium, sel ? KkColors.TextPrimary : KkColors.TextSecondary);
                Kk.Fit(label, 7);
                pill.Add(label);
                Kk.Tap(pill, () =>
                {
                    // Tapping the shelf already shown does nothing.
                    if (_shelf == index) return;
                    _shelf = index;
                    PaintShelves();
                    PaintPhotos();
                }, Cue.CardSelect);
                _shelfTabs.Add(pill);
            }
        }

        /// <summary>
        /// Tile 0 is always the own-photo tile, followed by the current shelf's avatars. The focus
        /// is the pending or worn avatar's index plus one to skip tile 0; when the id is not on
        /// this shelf, IndexOf returns −1, so the focus falls to tile 0.
        /// </summary>
        void PaintPhotos()
        {
            var tiles = new List<VisualElement>();
            var widths = new List<float>();
            bool custom = AvatarCatalog.IsCustom(_avatar);
            VisualElement content;
            if (_uploading) content = Kk.Text("…", 16, KkFont.BodySemiBold, KkColors.Gold300);
            else if (custom) content = AvatarImages.Face(_avatar, 36);
            else content = KkUi.Icon("plus", 18);
            // gallery, camera and remove
            var own = ItemTile(content, custom, OwnPhoto, glass: !custom);
            own.name = "photo-custom";
            tiles.Add(own); widths.Add(Tile);
            foreach (var id in Shelves[_shelf].Item2)
            {
                var pick = id;
                // The current avatar is never dimmed or priced, even if it is subscriber-only or
                // not in the shop's owned list.
                bool locked = AvatarCatalog.IsSubscriberOnly(id) && !Subscribed && id != _avatar;
                bool buyable = !AvatarShop.Owns(id) && id != _avatar;
                var tile = ItemTile(AvatarImages.Face(id, 36), id == _avatar, () => SelectAvatar(pick));
                tile.name = "avatar-" + id;
                if (locked) tile.style.opacity = 0.45f;
                if (buyable) tile.Add(PriceChip());
                tiles.Add(tile); widths.Add(Tile);
            }
            Fill(_photoStrip, tiles, widths, Mathf.Max(0, Array.IndexOf(Shelves[_shelf].Item2, _buyId ?? _avatar) + 1));
        }

        /// <summary>
        /// Gem and figure over a translucent ribbon across the tile's foot.
        /// </summary>
        static VisualElement PriceChip()
        {
            // Sits slightly below the tile's bottom edge (bottom −3). Every avatar shows the
            // single AvatarShop.Price.
            var chip = Kk.Solid(new Color(0.07f, 0.02f, 0.05f, 0.88f), 6, KkColors.Gold300);
            chip.pickingMode = PickingMode.Ignore;   // the tile owns the tap
            chip.style.position = Position.Absolute;
            chip.style.bottom = -3; chip.style.left = 1; chip.style.right = 1; chip.style.height = 14;
            chip.style.flexDirection = FlexDirection.Row;
            chip.style.alignItems = Align.Center; chip.style.justifyContent = Justify.Center;
            chip.Add(KkUi.Icon("gem", 9));
            var figure = Kk.Text(AvatarShop.Price.ToString(), 8, KkFont.BodySemiBold, KkColors.Gold300);
            figure.pickingMode = PickingMode.Ignore;
            figure.style.marginLeft = 2;
            chip.Add(figure);
            return chip;
        }

        /// <summary>
        /// Order: Hilal (only when Owns reports it), Basic, then the subscriber frames, then a
        /// 60-wide tile that opens the store. Frame tiles preview the working avatar, so changing
        /// the avatar repaints this strip too.
        /// </summary>
        void PaintFrames()
        {
            var tiles = new List<VisualElement>();
            var widths = new List<float>();
            var shown = new List<ProfileFrame>();
            if (Owns(ProfileFrames.Hilal.Id)) shown.Add(ProfileFrames.Hilal);
            shown.Add(ProfileFrames.Basic);
            shown.AddRange(ProfileFrames.SubscriberFrames);
            foreach (var frame in shown)
            {
                var id = frame.Id;
                var tile = ItemTile(FramedAvatar(frame, _avatar, 42), id == _frame, () => SelectFrame(id));
                tile.name = "frame-" + id;
                // Unsubscribed players still see subscriber frames, dimmed, unless one is the
                // working choice.
                if (frame.Subscriber && !Subscribed && id != _frame) tile.style.opacity = 0.45f;
                tiles.Add(tile); widths.Add(Tile);
            }
            var more = Kk.Solid(KkColors.GlassFill, 12, KkColors.GlassStroke, 1);
            more.name = "more-in-store";
            more.style.height = Tile;
            more.style.alignItems = Align.Center; more.style.justifyContent = Justify.Center;
            var open = Kk.Text(T("profile.editor.more_in_store"), 10, KkFont.BodyMedium, KkColors.CoralLight, wrap: true);
            open.style.paddingLeft = 4; open.style.paddingRight = 4;
            Kk.Fit(open, 7);
            more.Add(open);
            Kk.Tap(more, () =>
            {
                OpenStore?.Invoke();
            }, Cue.UiTap);
            tiles.Add(more); widths.Add(60);
            // An unknown _frame gives −1, which becomes focus 0.
            Fill(_frameStrip, tiles, widths, Mathf.Max(0, shown.FindIndex(f => f.Id == _frame)));
        }

        /// <summary>
        /// A plain row rather than a scroll strip. Only free or owned backs are shown, and picking
        /// one carries no subscription check.
        /// </summary>
        void PaintBacks()
        {
            _backRow.Clear();
            foreach (var back in ProfileCardBacks.All)
            {
                if (!back.Free && !Owns(back.Id)) continue;
                var id = back.Id;
                var tile = ItemTile(CardBackArt(back, 26), id == _back, () => { _back = id; PaintBacks(); PaintPreview(); }, width: 34);
                tile.name = "back-" + id;
                tile.style.marginLeft = 8f;
                _backRow.Add(tile);
            }
        }

        /// <summary>
        /// The pending purchase takes priority over any photo problem on the shared line. Taps on
        /// the notes are handled in WireNotes.
        /// </summary>
        void PaintNotes()
        {
            // The purchase result rides the avatar note line: buying is not a Save.
            if (_buyId != null)
            {
                _photoNote.text = _buyProblem != null ? T(_buyProblem)
                                                      : T("profile.editor.buy_prompt", AvatarShop.Price);
                _photoNote.style.color = _buyProblem != null ? KkColors.StateDanger : KkColors.Gold300;
                // Tappable, because a tap here is the purchase.
                _photoNote.pickingMode = PickingMode.Position;
            }
            else if (_photoProblem == null) _photoNote.text = "";
            else if (_photoProblem == "SUBSCRIPTION_REQUIRED")
            {
                _photoNote.text = T("profile.editor.photo_subscribers");
                _photoNote.style.color = KkColors.Gold300;
            }
            else
            {
                _photoNote.text = T("profile.editor.photo_failed");
                _photoNote.style.color = KkColors.StateDanger;
            }
            // Still tappable for a locked visitor: the note opens the offer.
            if (_buyId == null) _photoNote.pickingMode = _photoProblem == "SUBSCRIPTION_REQUIRED"
                                                             ? PickingMode.Position : PickingMode.Ignore;
            // The frame note is independent of the photo note and is tappable only while locked.
            _frameNote.text = _frameLocked ? T("profile.editor.frame_subscribers") : "";
            _frameNote.pickingMode = _frameLocked ? PickingMode.Position : PickingMode.Ignore;
        }

        // ===== shared tile =====
        static VisualElement ItemTile(VisualElement child, bool selected, Action onTap, bool glass = false, float width = Tile)
        {
            var tile = Kk.Solid(glass ? KkColors.GlassFill : new Color(0, 0, 0, 0), 12,
                                selected ? KkColors.Coral : (glass ? KkColors.GlassStroke : new Color(0, 0, 0, 0)),
                                selected ? 2f : (glass ? 1f : 0f));
            tile.style.width = width;
            tile.style.height = Tile;
            tile.style.alignItems = Align.Center; tile.style.justifyContent = Justify.Center;
            // flex-shrink 0: the tile keeps its size and the row scrolls sideways for what does not fit.
            tile.style.flexShrink = 0;
            tile.Add(child);
            Kk.Tap(tile, onTap, selected ? Cue.UiTap : Cue.CardSelect);
            return tile;
        }

        /// <summary>
        /// Also used outside this screen. The face is drawn at size / 1.5 (42 gives 28). In the
        /// fallback, the ring has radius size / 2 and the face is size × 26 / 36, about 30.3 for
        /// 42.
        /// </summary>
        public static VisualElement FramedAvatar(ProfileFrame frame, string avatarId, float size)
        {
            var file = FrameTextures.Framed(frame.Id,
                                            AvatarImages.Face(avatarId, size / 1.5f), size / 1.5f, animate: false);
            if (file != null) return file;
            var fallback = new KkBox(frame.Light, frame.Dark, size / 2f);
            fallback.style.width = size; fallback.style.height = size;
            fallback.style.alignItems = Align.Center; fallback.style.justifyContent = Justify.Center;
            fallback.style.flexShrink = 0;
            fallback.Add(AvatarImages.Face(avatarId, size * 26f / 36f));
            return fallback;
        }

        static VisualElement CardBackArt(ProfileCardBack back, float width)
        {
            var art = Kk.Image(KkUi.Tex(back.Art));
            art.style.width = width;
            // Keeps a 26 by 36 aspect ratio: width 14 gives a height of about 19.4. The corner
            // radius scales as width × 4 / 26 with a floor of 2, so 26 gives 4 and 14 gives 2.
            art.style.height = width * 36f / 26f;   // 26 x 36
            art.style.flexShrink = 0;
            Kk.Radius(art, Mathf.Max(2, width * 4f / 26f));
            art.style.overflow = Overflow.Hidden;
            return art;
        }

        // ===== INTERACTION =====
        void SelectAvatar(string id)
        {
            if (!AvatarCatalog.IsDrawable(id)) return;
            var profile = ProfileStore.Current;
            if (AvatarCatalog.IsSubscriberOnly(id))
            {
                // The saved avatar stays selectable even if the subscription has lapsed.
                if (profile != null && id == profile.AvatarId) { /* saved between renders */ }
                else if (!Subscribed)
                {
                    _photoProblem = "SUBSCRIPTION_REQUIRED";
                    Feedback.Play(Cue.Notice);
                    PaintNotes();
                    KkMotion.Shake(_photoNote, 4f, 3, 0.36f);
                    Vip.Upsell(Router, "avatars_frames");
                    return;
                }
            }
            // Compares against the saved profile, not _avatar, so returning to the saved avatar
            // never prompts a purchase.
            if (!AvatarShop.Owns(id) && id != (profile != null ? profile.AvatarId : null))
            {
                // Preview only: nothing is spent until the price note is tapped.
                _buyId = id; _buyProblem = null;
                _photoProblem = null;
                Feedback.Play(Cue.UiTap);
                PaintNotes();
                return;
            }
            _buyId = null; _buyProblem = null;   // owned or current: the note clears
            _avatar = id;
            _photoProblem = null;
            PaintPhotos(); PaintFrames(); PaintNotes(); PaintPreview();
        }

        /// <summary>
        /// Buys the pending pick; the price note carries this press.
        /// </summary>
        async void BuyPending()
        {
            // Captured before the await; the id bought is the id worn, even if the pending pick
            // changes while the purchase is in flight.
            var id = _buyId;
            if (id == null) return;
            var verdict = await AvatarShop.Buy(id);
            // AlreadyOwned counts as success and is worn just like a fresh purchase.
            if (verdict == AvatarBuy.Bought || verdict == AvatarBuy.AlreadyOwned)
            {
                Feedback.Play(Cue.Coins);
                _buyId = null; _buyProblem = null;
                _avatar = id;   // it is wearing it now
                PaintPhotos(); PaintFrames(); PaintNotes(); PaintPreview();
                return;
            }
            // Any verdict other than Offline or Insufficient shows the refused text.
            _buyProblem = verdict == AvatarBuy.Offline ? "profile.editor.buy_offline"
                        : verdict == AvatarBuy.Insufficient ? "profile.editor.buy_short"
                        : "profile.editor.buy_refused";
            Feedback.Play(Cue.Notice);
            PaintNotes();
            KkMotion.Shake(_photoNote, 4f, 3, 0.36f);
        }

        /// <summary>
        /// ById returns a different frame for an id it does not know, and that mismatch makes the
        /// tap a no-op.
        /// </summary>
        void SelectFrame(string id)
        {
            var frame = ProfileFrames.ById(id);
            if (frame.Id != id) return;
            // The saved frame stays selectable without a subscription; any other subscriber frame
            // raises the upsell.
            if (frame.Subscriber && id != ProfileStore.FrameId && !Subscribed)
            {
                _frameLocked = true;
                Feedback.Play(Cue.Notice);
                PaintNotes();
                KkMotion.Shake(_frameNote, 4f, 3, 0.36f);
                Vip.Upsell(Router, "avatars_frames");
                return;
            }
            _frame = id;
            _frameLocked = false;
            PaintFrames(); PaintNotes(); PaintPreview();
        }

        static string NameHelper()
        {
            // Falls back to 30 days when the account link is unknown. A value of 0 or less shows
            // the free-rename rule.
            int days = AccountLink.Known ? AccountLink.NameChangeDays : 30;
            return days > 0 ? Loc.Tr("name_rule.every_days", days) : Loc.Tr("name_rule.free");
        }

        /// <summary>
        /// Locked until the date the account link reports for the next name change.
        /// </summary>
        void PaintNameLock()
        {
            // Locked only for a signed-in remote session with a next-change date; the field is
            // dimmed to 0.75 and shows that date.
            DateTime? until = Session.SignedInRemote ? AccountLink.NameChangeAvailableAt : null;
            _name.Field.SetEnabled(until == null);
            _name.style.opacity = until == null ? 1f : 0.75f;
            if (until != null) _name.SetError(false, T("name_rule.locked_until", NameDate(until.Value)));
        }

        /// <summary>MMM d for left-to-right, d MMM in Arabic for right-to-left.</summary>
        public static string NameDate(DateTime utc)
        {
            // The invariant culture gives English month abbreviations in left-to-right mode.
            // Right-to-left picks the name at index Month − 1, so 5 March gives "5 " followed by
            // the third entry.
            var local = utc.ToLocalTime();
            if (!Loc.IsRtl) return local.ToString("MMM d", CultureInfo.InvariantCulture);
            string[] ar = { "يناير", "فبراير", "مارس", "أبريل", "مايو", "يونيو", "يوليو", "أغسطس", "سبتمبر", "أكتوبر", "نوفمبر", "ديسمبر" };
            return local.Day + " " + ar[local.Month - 1];
        }

        /// <summary>Gallery or camera, for signed-in subscribers.</summary>
        void OwnPhoto()
        {
            if (_uploading) return;
            // Players who are signed out or not subscribed get the locked note instead of the
            // sheet.
            if (!Session.SignedInRemote || !Subscribed) { OwnPhotoLocked(); return; }
            _photoProblem = null;
            PaintNotes();
            var choices = new List<ChoiceSheet.Choice>
            {
                new ChoiceSheet.Choice(T("profile_photo.gallery"), "photo", () => TakePhoto(camera: false)),
                new ChoiceSheet.Choice(T("profile_photo.camera"), "camera", () => TakePhoto(camera: true)),
            };
            // Only a custom photo can be removed.
            if (AvatarCatalog.IsCustom(_avatar))
                choices.Add(new ChoiceSheet.Choice(T("profile_photo.remove"), "trash", RemovePhoto, danger: true));
            Router.Open(new ChoiceSheet(T("profile_photo.title"), null, T("link.cancel"), choices));
        }

        /// <summary>
        /// Goes through SelectAvatar, so the same gates and repaints apply, and nothing is saved
        /// until Submit.
        /// </summary>
        void RemovePhoto()
        {
            if (!Alive) return;
            // Back to the free default; saved with the name and frame on Save.
            SelectAvatar("p_free_01");
            Toast(T("profile_photo.removed"));
        }

        /// <summary>
        /// Only signed-in players get the upsell; others see the note and the shake.
        /// </summary>
        void OwnPhotoLocked()
        {
            _photoProblem = "SUBSCRIPTION_REQUIRED";
            Feedback.Play(Cue.Notice);
            PaintNotes();
            KkMotion.Shake(_photoNote, 4f, 3, 0.36f);
            if (Session.SignedInRemote) Vip.Upsell(Router, "photo");
        }

        /// <summary>
        /// Picker exceptions are logged and dropped. A camera failure shows a toast, while a
        /// gallery failure and a cancel both end silently.
        /// </summary>
        async void TakePhoto(bool camera)
        {
            if (_uploading || !Alive) return;
            PickedFile picked;
            try { picked = camera ? await NativePicker.TakePhoto() : await NativePicker.PickImage(); }
            catch (Exception e) { Debug.LogWarning($"[E3] picker: {e.Message}"); return; }
            // The screen may have closed while the picker was open.
            if (!Alive) return;
            if (picked.Status == PickStatus.Failed && camera)
            {
                Feedback.Play(Cue.Notice);
                Toast(T("profile_photo.camera_failed"));
                return;
            }
            if (picked.Status != PickStatus.Ok) return;   // cancelled
            await UploadPhoto(picked.Path);
        }

        /// <summary>
        /// The "…" tile appears before the await. On success, the new avatar is stored at once,
        /// with the other fields taken from the stored profile rather than the editor's unsaved
        /// name and frame.
        /// </summary>
        async Awaitable UploadPhoto(string path)
        {
            _uploading = true;
            PaintPhotos();
            var result = await AvatarUploader.Upload(path);
            if (!Alive) return;   // the overlay closed mid-upload
            _uploading = false;
            if (result.Ok)
            {
                _avatar = result.AvatarId;
                var p = ProfileStore.Current;
                if (p != null) ProfileStore.Save(new PlayerProfile(p.Name, result.AvatarId, p.CountryCode, p.FrameId, p.CardBackId));
                Feedback.Play(Cue.Coins);
            }
            else { _photoProblem = result.Key; Feedback.Play(Cue.Notice); }
            PaintPhotos(); PaintFrames(); PaintNotes(); PaintPreview();
        }

        /// <summary>
        /// Validates locally, locks the button, writes through the server, then either leaves with
        /// Back or shows the problem under the name field.
        /// </summary>
        async void Submit()
        {
            if (_saving) return;
            // An invalid name never reaches the server; the error stays until the next keystroke
            // clears it.
            if (!NameRules.IsValid(_name.Value)) { Feedback.Play(Cue.InvalidInput); _name.SetError(true); return; }
            var current = ProfileStore.Current;
            _saving = true;
            _save.Enabled = false;
            ProfileSave verdict;
            try
            {
                // The name and frame ride the server write, so this Confirm is the one that holds.
                verdict = await ProfileStore.SaveConfirmed(new PlayerProfile(
                    _name.Value, _avatar, current != null ? current.CountryCode : "SA",
                    _frame, _back));
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                // Any thrown error is treated as a refusal, so it shows the save-failed text.
                verdict = ProfileSave.Refused;
            }
            finally
            {
                _saving = false;
                // The button is re-enabled only if the screen is still alive.
                if (Alive) _save.Enabled = true;
            }
            if (!Alive) return;
            if (verdict == ProfileSave.Saved) { Feedback.Play(Cue.Coins); Back(); return; }
            Feedback.Play(Cue.Notice);
            // A server rejection for renaming too soon shows the next allowed date and disables
            // the field like PaintNameLock does; without a date it falls through to the plain
            // text.
            if (verdict == ProfileSave.NameTooSoon && AccountLink.NameChangeAvailableAt != null)
            {
                _name.SetError(true, T("name_rule.too_soon", NameDate(AccountLink.NameChangeAvailableAt.Value)));
                _name.Field.SetEnabled(false);
            }
            else _name.SetError(true, SaveProblemKey(verdict) == null ? null : T(SaveProblemKey(verdict)));
        }

        /// <summary>
        /// Maps each failure verdict to a localisation key. It returns null for Written and
        /// anything unlisted, so the error shows without text.
        /// </summary>
        public static string SaveProblemKey(ProfileSave verdict)
        {
            switch (verdict)
            {
                case ProfileSave.Offensive: return "profile_edit.name_offensive";
                case ProfileSave.Unreachable: return "social.unreachable";
                case ProfileSave.Refused: return "profile_edit.save_failed";
                case ProfileSave.NameTooSoon: return "name_rule.too_soon_plain";
                default: return null;
            }
        }

        /// <summary>
        /// Repaints when a sheet on top, such as a purchase, closes.
        /// </summary>
        public override void OnResume() => PaintAll();

        /// <summary>
        /// Registered once in Build. Both handlers read _buyId, _photoProblem and _frameLocked at
        /// tap time, so PaintNotes only needs to change text and pickingMode.
        /// </summary>
        void WireNotes()
        {
            _photoNote.RegisterCallback<PointerUpEvent>(_ =>
            {
                // A pending purchase takes priority over the upsell, matching the text PaintNotes
                // shows.
                if (_buyId != null) { BuyPending(); }
                else if (_photoProblem == "SUBSCRIPTION_REQUIRED")
                { Feedback.Play(Cue.UiTap); Vip.Upsell(Router, "photo"); }
            });
            _frameNote.RegisterCallback<PointerUpEvent>(_ =>
            {
                if (!_frameLocked) return;
                Feedback.Play(Cue.UiTap);
                Vip.Upsell(Router, "avatars_frames");
            });
        }
    }
}
