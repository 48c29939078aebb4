/*
 * Shows which players are waiting at an online table: a gold clock badge on each waiting seat and
 * one brief toast naming whoever just arrived. The constructor builds every badge and the hidden
 * toast up front, subscribes Apply to the table's WaitingChanged event and runs it once, so
 * waiters already present at construction are announced as new. Apply compares the current waiting
 * list with the ids already announced, refreshes the badges and restarts the toast for fresh
 * arrivals. Tick counts the toast down and hides it. The owner must call Tick every frame and
 * Dispose when the table leaves the screen.
 */
using System.Collections.Generic;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Table
{
    /// How a just-arrived waiter is marked while that table is on screen: a small gold badge on
    /// their seat and a single toast, which goes by itself. Read a second time the mark would be
    /// noise, so it is once per waiter.
    public sealed class OnlineWaitersBanner
    {
        /// <summary>
        /// Time the toast stays up after the latest arrivals, counted down by Tick in the same
        /// units as the dt it is given.
        /// </summary>
        public const float ShowFor = 5f;

        /// <summary>
        /// Offset of a badge from its seat's origin; a seat origin of (100, 50) puts the badge's
        /// corner at (110, 90).
        /// </summary>
        private static readonly Vector2 BadgeAt = new Vector2(10f, 40f);
        private const float Top = 172f;
        private const float Width = 380f;
        private const float BadgeSize = 20f;

        public readonly VisualElement Root;
        private readonly IOnlineTable _online;
        private readonly Vector2[] _origins;
        private readonly VisualElement _notice;
        private readonly Label _text;
        private readonly VisualElement[] _badges;
        /// <summary>
        /// Ids already toasted. Apply prunes this set to the current waiters, so someone who leaves
        /// and comes back is announced again.
        /// </summary>
        private readonly HashSet<string> _announced = new HashSet<string>();
        /// <summary>
        /// Waiters the toast currently speaks for: only the latest batch of arrivals, minus any who
        /// have since left.
        /// </summary>
        private readonly List<(int Seat, string Id, string Name)> _shown = new List<(int, string, string)>();
        /// <summary>
        /// Remaining toast time; zero or below means no countdown is running and Tick does nothing.
        /// </summary>
        private float _hideIn;

        public OnlineWaitersBanner(IOnlineTable online, int seatCount)
        {
            _online = online;
            _origins = SeatCast.Origins(seatCount);

            Root = Kk.Fill(Kk.Box("online-waiters"));

            _badges = new VisualElement[seatCount];
            // Seat 0 never gets a badge, so _badges[0] stays null and every loop over the badges
            // starts at 1.
            for (int s = 1; s < seatCount; s++)
            {
                var badge = Kk.Solid(KkColors.Gold500, 10, KkColors.BgDeep, 1.5f);
                Kk.Abs(badge, _origins[s].x + BadgeAt.x, _origins[s].y + BadgeAt.y, BadgeSize, BadgeSize);
                badge.style.alignItems = Align.Center;
                badge.style.justifyContent = Justify.Center;
                var icon = KkUi.Icon("clock", 12);
                icon.style.unityBackgroundImageTintColor = KkColors.BgDeep;
                badge.Add(icon);
                Kk.Show(badge, false);
                Root.Add(badge);
                _badges[s] = badge;
            }

            _notice = Kk.Solid(KkColors.WithAlpha(KkColors.BgDeep, 0.92f), 12, KkColors.GlassStroke, 1);
            Kk.Abs(_notice, 232f, Top, Width, 26);
            _notice.style.paddingLeft = 12;
            _notice.style.paddingRight = 12;
            _text = Kk.Text("", 11, KkFont.Body, KkColors.Gold300, TextAnchor.MiddleCenter);
            Kk.Fill(_text);
            _text.style.left = 12;
            _text.style.right = 12;
            Kk.Fit(_text, 7);
            _notice.Add(_text);
            Kk.Show(_notice, false);
            Root.Add(_notice);

            _online.WaitingChanged += Apply;
            Apply();
        }

        /// The single toast for the waiters who just arrived; one of them gets a name, the rest a
        /// count, and nothing at all when nobody is new.
        public static string TextFor(IReadOnlyList<(int Seat, string Id, string Name)> list)
        {
            return list.Count == 0 ? null
                : list.Count == 1 ? Loc.Tr("rooms.table_waiting_one", list[0].Item3)
                : Loc.Tr("rooms.table_waiting_many", list.Count);
        }

        private void Apply()
        {
            var now = _online.Waiting;
            var ids = new HashSet<string>();
            foreach (var w in now) ids.Add(w.uid);
            // Example: with A and B announced, B leaves and the set becomes {A}; when B returns,
            // Add succeeds below and B counts as fresh again.
            _announced.IntersectWith(ids);

            var fresh = new List<(int Seat, string Id, string Name)>();
            foreach (var w in now)
            {
                if (_announced.Add(w.uid)) fresh.Add(w);
            }

            // A new batch replaces the old names rather than adding to them and restarts the
            // countdown. With no arrivals the toast only loses those who left, so a one-name toast
            // whose waiter leaves becomes empty and is hidden below.
            _shown.RemoveAll(w => !ids.Contains(w.Id));
            if (fresh.Count > 0)
            {
                _shown.Clear();
                _shown.AddRange(fresh);
                _hideIn = ShowFor;
            }

            for (int s = 1; s < _badges.Length; s++)
            {
                bool has = false;
                foreach (var w in now) if (w.seat == s) has = true;
                bool lit = _badges[s].style.display != DisplayStyle.None;
                Kk.Show(_badges[s], has);
                // Only when the badge first appears.
                if (has && !lit) KkMotion.Pop(_badges[s], 0f, 0.5f, 0.24f);
            }

            var text = TextFor(_shown);
            if (text == null)
            {
                Hide();
                return;
            }
            _text.text = text;
            // The toast pops again when it was hidden or when someone new arrived; a departure
            // alone only changes its text.
            if (_notice.style.display == DisplayStyle.None || fresh.Count > 0)
            {
                Kk.Show(_notice, true);
                Root.BringToFront();
                KkMotion.Pop(_notice, 0f, 0.9f, 0.24f);
            }
        }

        private void Hide()
        {
            // Cleared before the shrink starts, so the completion check sees an empty list unless
            // Apply has refilled it in the meantime.
            _shown.Clear();
            if (_notice.style.display == DisplayStyle.None) return;
            KkMotion.PopOut(_notice, 0.14f).OnComplete(_notice, n =>
            {
                // A toast for a new waiter may have started while this one was shrinking.
                if (_shown.Count == 0) Kk.Show(n, false);
            });
        }

        public void Tick(float dt)
        {
            if (_hideIn <= 0) return;
            _hideIn -= dt;
            if (_hideIn <= 0) Hide();
        }

        public void Dispose()
        {
            // Unsubscribing stops the table's event from calling Apply on elements that are about
            // to be removed.
            _online.WaitingChanged -= Apply;
            KkMotion.StopTree(Root);
            Root.RemoveFromHierarchy();
        }
    }
}
