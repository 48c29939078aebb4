/*
 * A rotating card for recent tournament champions, drawn with Unity UI Toolkit. `Set` stores the
 * rows and keeps the shown tournament in view across refreshes. It also creates one scheduled
 * tick, which runs only while there are at least two rows. Each tick fades `_content` out, moves
 * `_index` on, rebuilds the content in `Paint` and fades it back in. `Paint` always reads the
 * current row through the clamped `Current`, so a tap on the card and a redraw both see the same
 * showcase.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Tournaments;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Shell.Home
{
    /// Rotating card for the most recent champions.
    public sealed class HomeChampionCard : VisualElement
    {
        /// <summary>
        /// Used both as the first delay and as the period, so the first champion also stays for a
        /// full 6000 ms before the card rotates.
        /// </summary>
        public const int RotateMs = 6000;

        private const float Face = 26;

        /// <summary>
        /// The horizontal offset between two overlapping faces. It also sets the top of the
        /// tournament line in `Paint`.
        /// </summary>
        private const float PairStep = 16;
        private const float Dot = 4;
        private const float DotGap = 3;

        /// <summary>
        /// True only when both ids are non-empty and equal, so two empty or null ids give false.
        /// </summary>
        public static bool OpensMyProfile(string championUserId, string myUserId)
        {
            return !string.IsNullOrEmpty(championUserId) && !string.IsNullOrEmpty(myUserId) && championUserId == myUserId;
        }

        private readonly float _width;
        private readonly float _height;
        private readonly Action<ChampionPlayer> _onPlayer;
        private readonly Action<ChampionShowcase> _onOpen;

        /// <summary>
        /// Filled only by `Set`. `_index` points into this list.
        /// </summary>
        private readonly List<ChampionShowcase> _rows = new List<ChampionShowcase>();

        private readonly VisualElement _content;
        private IVisualElementScheduledItem _tick;
        private int _index;

        public HomeChampionCard(float width, float height, Action<ChampionPlayer> onPlayer, Action<ChampionShowcase> onOpen)
        {
            _width = width;
            _height = height;
            _onPlayer = onPlayer;
            _onOpen = onOpen;

            name = "home-champion";
            style.width = width;
            style.height = height;

            var frame = Kk.Solid(KkColors.Hex(0x101A31, 0.95f), height / 2, KkColors.Hex(0xF2C14E, 0.55f));
            frame.Fill();
            frame.pickingMode = PickingMode.Ignore;
            Add(frame);

            _content = Kk.Box("content");
            _content.Fill();
            _content.pickingMode = PickingMode.Ignore;
            Add(_content);

            // A tap on the card opens the showcase shown at that moment. With no rows it does
            // nothing.
            this.Tap(() =>
            {
                var shown = Current;
                if (shown != null) _onOpen?.Invoke(shown);
            });
        }

        public int Count => _rows.Count;

        /// <summary>
        /// The clamp keeps the read in range even if `_index` is out of step with `_rows`.
        /// </summary>
        public ChampionShowcase Current => _rows.Count == 0
            ? null
            : _rows[Mathf.Clamp(_index, 0, _rows.Count - 1)];

        public void Set(List<ChampionShowcase> rows)
        {
            // Remembers the shown tournament so that a refresh keeps the same champion in view. If
            // that tournament appears more than once, the loop below keeps the last match; if it
            // has gone, the card starts again at row 0.
            var before = Current != null ? Current.TournamentId : null;

            _rows.Clear();
            if (rows != null) _rows.AddRange(rows);

            _index = 0;
            if (before != null)
            {
                for (var i = 0; i < _rows.Count; i++)
                {
                    if (_rows[i].TournamentId == before) _index = i;
                }
            }

            Paint();

            // The scheduler is created only once. Later calls just pause or resume it.
            if (_tick == null)
            {
                _tick = schedule
                    .Execute(Next)
                    .Every(RotateMs)
                    .StartingIn(RotateMs);
            }
            if (_rows.Count > 1) _tick.Resume();
            else _tick.Pause();
        }

        private void Next()
        {
            // Skips the tick when there is nothing to rotate or when the card is not attached to a
            // panel.
            if (_rows.Count < 2 || panel == null) return;
            // Stops tweens still running on the content, so quick ticks do not stack fades.
            KkMotion.StopAll(_content);
            KkMotion.Opacity(_content, 1, 0, 0.28f, 0f, Ease.InCubic).OnComplete<HomeChampionCard>(this, delegate(HomeChampionCard card)
            {
                // The index wraps around: with 3 rows, 2 goes back to 0. `Math.Max` keeps the
                // modulo off zero if the rows were cleared during the fade.
                card._index = (card._index + 1) % Math.Max(1, card._rows.Count);
                card.Paint();
                KkMotion.Opacity(card._content, 0, 1, 0.36f, 0f, Ease.OutCubic);
            }, true);
        }

        private void Paint()
        {
            // Rebuilds every child from scratch, so stale faces and dots never linger.
            _content.Clear();
            var s = Current;
            if (s == null) return;
            var rtl = Fenverel.Core.Loc.Loc.IsRtl;

            // At most two faces are drawn. Stack width: one player gives 26, two give 26 + 16 =
            // 42.
            var shown = Math.Min(2, s.Players.Count);
            var faces = Face + (shown - 1) * PairStep;

            // Runs backwards so player 0 is added last and drawn on top. On a 300-wide card, face
            // 0 sits at x = 271 and face 1 at x = 255.
            for (var i = shown - 1; i >= 0; i--)
            {
                var p = s.Players[i];
                var face = Kk.Box("face");
                KkUi.Place(face, _width - 3 - Face - i * PairStep, (_height - Face) / 2, Face, Face, _width);

                var ava = Fenverel.Shell.Data.AvatarImages.Face(p.AvatarId, Face);
                ava.Fill();
                face.Add(ava);

                var ring = Kk.Solid(Color.clear, 13, ChampionLook.Rim, 1.2f);
                ring.Fill();
                ring.pickingMode = PickingMode.Ignore;
                face.Add(ring);

                var player = p;
                face.Tap(() => _onPlayer?.Invoke(player));
                _content.Add(face);
            }

            var badge = ChampionLook.Badge(12);
            // The badge sits just left of the face stack, at the bottom edge.
            KkUi.Place(badge, _width - 3 - faces - 2, _height - 13, 12, 12, _width);
            _content.Add(badge);

            // The dots row width, for example 3 rows give 3·4 + 2·3 = 18. With a single row it is
            // 0 and no dots are drawn.
            var dotsWidth = _rows.Count > 1 ? _rows.Count * Dot + (_rows.Count - 1) * DotGap : 0;
            if (dotsWidth > 0)
            {
                var dots = Kk.Box("dots");
                // In RTL the order is reversed and the gap moves to the right margin, so the dots
                // keep the same spacing.
                dots.style.flexDirection = rtl ? FlexDirection.RowReverse : FlexDirection.Row;
                dots.style.alignItems = Align.Center;
                dots.pickingMode = PickingMode.Ignore;
                KkUi.Place(dots, 10, (_height - Dot) / 2, dotsWidth, Dot, _width);
                for (var i = 0; i < _rows.Count; i++)
                {
                    var dot = Kk.Solid(i == _index ? ChampionLook.Rim : KkColors.Faint(0.28f), Dot / 2);
                    dot.style.width = Dot;
                    dot.style.height = Dot;
                    if (i > 0) dot.style.marginLeft = rtl ? 0 : DotGap;
                    if (i > 0) dot.style.marginRight = rtl ? DotGap : 0;
                    dot.pickingMode = PickingMode.Ignore;
                    dots.Add(dot);
                }
                _content.Add(dots);
            }

            // The text fills the band between the dots and the faces. With 3 rows it starts at 10
            // + 18 + 7 = 35 and ends 7 px before the face stack.
            var textLeft = dotsWidth > 0 ? 10 + dotsWidth + 7 : 11;
            var textRight = _width - 3 - faces - 7;
            var anchor = TextAnchor.MiddleRight;
            var title = Kk.Text(Fenverel.Core.Loc.Loc.Tr("r1203.champion.home_title") + " · " + Names(s),
                10.5f, KkFont.SemiBoldKufam, ChampionLook.Rim, anchor);
            KkUi.Place(title, textLeft, 3, textRight - textLeft, 14, _width);
            title.Fit(7);
            title.pickingMode = PickingMode.Ignore;
            _content.Add(title);

            var line = Kk.Text(s.TournamentName ?? "", 9.5f, KkFont.Kufam, KkColors.Hex(0xB9C4DA), anchor);
            KkUi.Place(line, textLeft, PairStep, textRight - textLeft, 13, _width);
            line.Fit(7);
            line.pickingMode = PickingMode.Ignore;
            _content.Add(line);
        }

        /// <summary>
        /// Returns "" for a null showcase or one with no players. It gives one name, or a localized
        /// pair of the first two; any further players are left out.
        /// </summary>
        public static string Names(ChampionShowcase s)
        {
            if (s == null || s.Players.Count == 0) return "";
            return s.Players.Count == 1
                ? s.Players[0].Name
                : Fenverel.Core.Loc.Loc.Tr("r1203.champion.pair", s.Players[0].Name, s.Players[1].Name);
        }
    }
}
