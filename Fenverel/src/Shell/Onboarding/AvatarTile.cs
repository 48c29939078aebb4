/*
 * Builds the avatar picker: a sheet with a shelf switcher over a wrapping grid that holds one tile
 * per free avatar on the chosen shelf. Switching shelves clears the grid and rebuilds it with a
 * staggered pop. Tapping a tile reports its id through the picked callback and closes the sheet.
 * Each tile draws a photo, a ring and a check badge, and SetSelected moves these between the idle
 * and chosen looks, either at once or by tween.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Shell.Data;
using Loc = Fenverel.Core.Loc;

namespace Fenverel.Shell.Onboarding {
    /// A single tile in the avatar library grid.
    public sealed class AvatarTile : VisualElement {
        VisualElement _photo;
        readonly VisualElement _ring, _check;
        /// <summary>
        /// Holds the look last applied by SetSelected; the tap handler and repeated animated calls
        /// read it.
        /// </summary>
        bool _selected;

        public AvatarTile(string id, System.Action onTap) {
            style.width = 72;
            style.height = 72;
            // The centred origin makes the selection pop in SetSelected scale about the middle of
            // the tile rather than a corner.
            style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(50));

            _photo = KkUi.Avatar(AvatarCatalog.Texture(id), 64);
            Kk.Abs(_photo, 4, 4, 64, 64);
            Add(_photo);

            _ring = Kk.Solid(new Color(0, 0, 0, 0), 36, KkColors.GlassStroke, 1.5f);
            Kk.Abs(_ring, 0, 0, 72, 72);
            Add(_ring);

            _check = KkUi.Disc(22, true, KkUi.Icon("check_white", 12));
            // The badge sits at x 52 in right-to-left layouts and at -2 otherwise. It starts at
            // zero scale, so it stays hidden until the tile is selected.
            Kk.Abs(_check, Loc.Loc.IsRtl ? 52 : -2, 50, 22, 22);
            _check.style.scale = new Scale(Vector2.zero);
            Add(_check);

            Kk.Tap(this, () => {
                // A tap on the tile already chosen plays Cue.UiTap; any other tap plays Cue.CardSelect.
                Feedback.Play(_selected ? Cue.UiTap : Cue.CardSelect);
                onTap();
            });
        }

        public void SetAvatar(string id) {
            _photo.style.backgroundImage = new StyleBackground(AvatarCatalog.Texture(id));
        }

        public void SetSelected(bool on, bool animate) {
            // Only animated calls return early when nothing changes. A non-animated call always
            // applies, so the first setup paints the ring even when the tile starts unselected.
            if (on == _selected && animate) return;
            _selected = on;
            Kk.Border(_ring, on ? KkColors.Coral : KkColors.GlassStroke, on ? 3 : 1.5f);
            // Chosen tiles rise 4 pixels; idle tiles sit at 0.
            float lift = on ? -4 : 0;
            if (!animate) {
                _check.style.scale = new Scale(on ? Vector2.one : Vector2.zero);
                style.translate = new Translate(0, lift);
                return;
            }
            // Stopping the badge tweens first keeps a quick deselect from fighting a scale-in that
            // is still running.
            PrimeTween.Tween.StopAll(_check);
            KkMotion.ScaleTo(_check, on ? 0 : 1, on ? 1 : 0, 0.24f, 0, on ? PrimeTween.Ease.OutBack : PrimeTween.Ease.InCubic);
            // Starting from the resolved translate rather than a fixed value lets a reversal
            // mid-flight continue from where the tile currently is.
            float from = resolvedStyle.translate.y;
            PrimeTween.Tween.Custom(this, from, lift, 0.36f, (t, v) => t.style.translate = new Translate(0, v), PrimeTween.Ease.OutBack);
            if (on) KkMotion.ScaleTo(this, 0.9f, 1, 0.36f, 0, PrimeTween.Ease.OutBack);
        }
    }

    /// The 520x300 library sheet. Tapping a tile selects and closes.
    public sealed class AvatarLibrarySheet : Sheet {
        readonly string _selected;
        readonly System.Action<string> _picked;
        VisualElement _grid;
        int _shelf;

        public AvatarLibrarySheet(string selected, System.Action<string> picked) {
            _selected = selected;
            _picked = picked;
            // The sheet opens on the shelf that holds the current avatar.
            _shelf = AvatarCatalog.ShelfOf(selected);
        }

        protected override void Build() {
            const float cardW = 520, cardH = 300;
            float x = (Stage.DesignWidth - cardW) / 2f, y = 45;
            Panel.Add(Kk.Shadow(x, y, cardW, cardH, 24, 10, 0.6f));
            var card = new KkBox(KkColors.BgSurface2, KkColors.BgDeep, 22, 90).Stroke(KkColors.GlassStroke);
            Kk.Abs(card, x, y, cardW, cardH);
            card.pickingMode = PickingMode.Position;
            Panel.Add(card);

            var title = Kk.Text(Loc.Loc.Tr("onboarding.profile.pick_avatar"), 20, KkFont.Title, null, TextAnchor.MiddleRight);
            KkUi.Place(title, 140, 14, 360, 30, cardW);
            card.Add(title);

            var close = new KkIconButton("close", 14, () => Close(), 32, 11, Cue.UiBack);
            KkUi.Place(close, 16, 14, 32, 32, cardW);
            card.Add(close);

            var labels = new string[AvatarCatalog.Shelves.Length];
            for (int i = 0; i < labels.Length; i++) labels[i] = Loc.Loc.Tr(AvatarCatalog.Shelves[i].tagKey);
            // Changing the segment rebuilds the grid with the pop animation. The first Fill, in
            // Build, runs without it.
            var seg = new KkSegmented(labels, _shelf, 300, 30, i => {
                _shelf = i;
                Fill(animate: true);
            }, 12, readingOrder: true);
            KkUi.Place(seg, 110, 54, 300, 36, cardW);
            card.Add(seg);

            var scroll = new ScrollView(ScrollViewMode.Vertical) { name = "grid-scroll" };
            Kk.Abs(scroll, 20, 104, 480, 180);
            scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            scroll.touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped;
            scroll.mouseWheelScrollSize = 40;
            card.Add(scroll);
            // Tiles go into the scroll's content container. It wraps rows at 480 px and reverses
            // the row order in right-to-left layouts.
            _grid = scroll.contentContainer;
            _grid.name = "grid";
            _grid.style.width = 480;
            _grid.style.flexDirection = Loc.Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            _grid.style.flexWrap = Wrap.Wrap;
            _grid.style.justifyContent = Justify.Center;
            _grid.style.paddingTop = 6;

            Fill(animate: false);
        }

        void Fill(bool animate) {
            _grid.Clear();
            // The clamp keeps any out-of-range _shelf inside the bounds of the Shelves array.
            string[] ids = AvatarCatalog.Shelves[Mathf.Clamp(_shelf, 0, AvatarCatalog.Shelves.Length - 1)].ids;
            int i = 0;
            for (int n = 0; n < ids.Length; n++) {
                string id = ids[n];
                // Paid avatars are skipped, and i counts only the tiles that are shown, so the pop
                // stagger has no gaps: the third free tile starts after 0.05 s no matter what was
                // skipped before it.
                if (AvatarCatalog.IsPaid(id)) continue;
                var tile = new AvatarTile(id, () => {
                    _picked(id);
                    Close();
                });
                tile.style.marginLeft = 6;
                tile.style.marginRight = 6;
                tile.style.marginBottom = 8;
                // _selected is the id passed at construction and never changes, so only that
                // avatar shows the check.
                tile.SetSelected(id == _selected, false);
                _grid.Add(tile);
                if (animate) KkMotion.Pop(tile, i * 0.025f, 0.7f, 0.35f);
                i++;
            }
        }
    }
}
