/*
 * Keeps one speaking ring and one muted badge per seat in two arrays indexed by seat number.
 * AddRing and AddBadge, or AddAll for every origin, place each mark at the seat origin plus a
 * fixed offset and attach it to the given root. After that, Paint is called with the controller to
 * bring every mark in line with who is speaking and who is muted. A seat with no mark added is
 * skipped by both Paint and the test readers.
 */
using System;
using Fenverel.Core.UI;
using Fenverel.Table;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social.TableSocial
{
    /// <summary>The per-seat speaking ring and muted badge, built once per table and then
    /// only shown and hidden. Each ring is a heavy line with a soft halo around it.</summary>
    public sealed class SeatVoiceMarks
    {
        public const float RingSize = 68f;
        public const float BadgeSize = 20f;

        public static readonly Vector2 RingOffset = new Vector2(16f, -4f);

        /// <summary>Just inside the frame's corner.</summary>
        public static readonly Vector2 BadgeOffset = new Vector2(64f, 40f);

        readonly RingElement[] _rings;
        readonly VisualElement[] _badges;

        /// <summary>
        /// Both arrays are sized here, so the seat passed to AddRing or AddBadge must be below this
        /// count or the array store throws.
        /// </summary>
        public SeatVoiceMarks(int seats)
        {
            _rings = new RingElement[seats];
            _badges = new VisualElement[seats];
        }

        public int Seats => _rings.Length;

        public RingElement AddRing(VisualElement root, int seat, Vector2 origin)
        {
            var ring = new RingElement(RingSize, 32.75f);
            ring.name = $"voice-ring-{seat}";
            ring.pickingMode = PickingMode.Ignore;
            // Example: a seat origin of (100, 200) puts the ring's top-left at left 116, top 196.
            ring.style.left = origin.x + RingOffset.x;
            ring.style.top = origin.y + RingOffset.y;
            ring.Set(KkColors.VoiceSpeaking, 2.5f, 1f, KkColors.Hex(0x3FBF7F, 0.4f));
            Kk.Show(ring, false);
            root.Add(ring);
            _rings[seat] = ring;
            return ring;
        }

        public VisualElement AddBadge(VisualElement root, int seat, Vector2 origin)
        {
            var badge = Kk.Solid(KkColors.StateDanger, 10f, null, 1f);
            badge.name = $"voice-muted-{seat}";
            badge.pickingMode = PickingMode.Ignore;
            Kk.Abs(badge, origin.x + BadgeOffset.x, origin.y + BadgeOffset.y,
                BadgeSize, BadgeSize);
            badge.style.alignItems = Align.Center;
            badge.style.justifyContent = Justify.Center;
            badge.Add(KkUi.Icon("mic_off", 12f));
            Kk.Show(badge, false);
            root.Add(badge);
            _badges[seat] = badge;
            return badge;
        }

        /// <summary>One ring and one badge per seat origin given, up to the seat count.</summary>
        public void AddAll(VisualElement root, Vector2[] origins)
        {
            // Stops at the shorter of the two lengths: extra origins are ignored, and seats beyond
            // the origins get no marks.
            for (var i = 0; i < origins.Length && i < Seats; i++)
            {
                AddRing(root, i, origins[i]);
                AddBadge(root, i, origins[i]);
            }
        }

        /// <summary>The seat is muted locally, or the host has blocked its mic.</summary>
        public static bool Muted(TableSocialController s, int seat)
            => s.Muted.Contains(seat) || s.SeatMicLocked(seat);

        public void Paint(TableSocialController s)
        {
            for (var i = 0; i < Seats; i++)
            {
                // Rings are set on every paint with no animation.
                if (_rings[i] != null) Kk.Show(_rings[i], s.Speaking(i));

                var badge = _badges[i];
                if (badge == null) continue;
                var muted = Muted(s, i);
                // Compares the wanted state with what is displayed, so a badge that is already
                // showing for a muted seat is left alone and the pop plays only when the badge
                // first appears.
                if (muted == (badge.style.display != DisplayStyle.None)) continue;
                Kk.Show(badge, muted);
                if (muted) KkMotion.Pop(badge, 0f, 0.6f, 0.26f);
            }
        }

        // For tests: what is actually on screen, never the controller's opinion.
        public bool RingShown(int seat) => _rings[seat] != null && _rings[seat].style.display != DisplayStyle.None;
        public bool BadgeShown(int seat) => _badges[seat] != null && _badges[seat].style.display != DisplayStyle.None;
    }
}
