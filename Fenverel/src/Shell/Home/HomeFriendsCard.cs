/*
 * The online-friends card at the top of Home's left column: a people disc, the online count from
 * FriendsLive's summary, up to four faces and a requests dot. It repaints on FriendsLive.Changed
 * while attached. A tap opens the hub on Requests when some wait, else on Friends.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Shell.Data;
using Fenverel.Social.Hub;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
using Loc = Fenverel.Core.Loc.Loc;

namespace Fenverel.Shell.Home
{
    /// Home's online-friends card.
    public sealed class HomeFriendsCard : VisualElement
    {
        /// <summary>
        /// Avatar size in pixels; each face slot also takes a 6 gap, so faces sit 34 apart.
        /// </summary>
        private const float Face = 28f;
        /// <summary>
        /// Kept because Paint places faces against the card width long after construction.
        /// </summary>
        private readonly float _width;
        private readonly VisualElement _faces, _dot, _disc;
        private readonly Label _count;

        public HomeFriendsCard(float width, float height, Action<HubTab> onOpenTab)
        {
            _width = width;
            name = "home-friends";
            style.width = width;
            style.height = height;
            var frame = HomeNight.Glass(18f, HomeNight.PanelRaised);
            frame.Fill();
            frame.pickingMode = PickingMode.Ignore;
            Add(frame);

            _disc = HomeNight.Disc(36f, KkColors.Hex(0x27324C), KkColors.Faint(0.25f), "hm_people", 18f);
            // A 36 disc at width - 48 leaves a 12 margin on the right, matching the 12 top margin.
            KkUi.Place(_disc, width - 48f, 12f, 36f, 36f, width);
            Add(_disc);
            _count = Kk.Text("", 13f, KkFont.BodyBold, KkColors.TextPrimary, TextAnchor.MiddleRight, false);
            // The label runs from x 12 to width - 56, stopping short of the disc.
            KkUi.Place(_count, 12f, 18f, width - 68f, 24f, width);
            Add(_count);
            _dot = HomeNight.Dot(HomeNight.Gold, 10f);
            KkUi.Place(_dot, width - 20f, 10f, 10f, 10f, width);
            Add(_dot);

            _faces = Kk.Box("faces");
            KkUi.Place(_faces, 12f, 62f, width - 24f, Face + 8f, width);
            _faces.pickingMode = PickingMode.Ignore;
            Add(_faces);

            // A null summary fails the pattern, so the tap opens Friends.
            Kk.Tap(this, () => onOpenTab?.Invoke(FriendsLive.Summary is { Requests: > 0 } ? HubTab.Requests : HubTab.Friends), Cue.UiTap);
            // Subscribing on attach and unsubscribing on detach means only a card on a panel
            // repaints.
            RegisterCallback<AttachToPanelEvent>(_ => { FriendsLive.Changed += Paint; Paint(); });
            RegisterCallback<DetachFromPanelEvent>(_ => FriendsLive.Changed -= Paint);
            // Painting here gives the card its text before it is ever attached.
            Paint();
        }

        private void Paint()
        {
            var s = FriendsLive.Summary;
            int online = s?.Online ?? 0;
            // Zero friends wins over the online count; with friends, 0 and 1 online have their own
            // strings and 2 or more go through the numbered one.
            _count.text = (s?.Friends ?? 0) == 0 ? Loc.Tr("friends_hub.home.no_friends")
                        : online == 0 ? Loc.Tr("friends_hub.home.online_none")
                        : online == 1 ? Loc.Tr("friends_hub.home.online_one")
                        : Loc.Tr("friends_hub.home.online", Loc.Number(online));
            _dot.Show(s != null && s.Requests > 0);
            // Faces are rebuilt on each repaint, so old ones are cleared first.
            _faces.Clear();
            if (s?.Faces == null) return;
            int i = 0;
            foreach (var f in s.Faces)
            {
                // Offline entries are skipped before the cap check, so they never use one of the
                // four slots.
                if (!f.Online) continue;
                if (i == 4) break;
                var face = AvatarImages.Face(f.AvatarId, Face);
                // Faces fill from the right edge of the faces box leftward: with a 200-wide card,
                // slot 0 is at x 148, slot 1 at 114, slot 2 at 80.
                KkUi.Place(face, _width - 24f - Face - i * (Face + 6f), 4f, Face, Face, _width - 24f);
                _faces.Add(face);
                i++;
            }
        }

        /// Fades the faces in after the card's own rise.
        public void Enter(float delay)
        {
            // Opacity goes to 0 at once so faces stay hidden during the delay.
            _faces.style.opacity = 0f;
            Tween.Custom(_faces, 0f, 1f, 0.3f, (e, v) => e.style.opacity = v, Ease.OutSine, startDelay: delay + 0.2f);
            KkMotion.Pop(_disc, delay + 0.1f, 0.6f, 0.4f);
        }

        /// Hands the requests dot's slow pulse to the screen's loop list.
        public void Ambient(Func<Tween, Tween> loop)
        {
            // cycles -1 with Yoyo pulses between 1 and 0.45 indefinitely, and the tween goes to
            // loop so the screen decides when it stops.
            loop(Tween.Custom(_dot, 1f, 0.45f, 0.9f, (e, v) => e.style.opacity = v, Ease.InOutSine, cycles: -1, cycleMode: CycleMode.Yoyo));
        }
    }
}
