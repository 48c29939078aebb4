/*
 * Builds a 48-high, right-aligned row of friend cells for a multiplayer entry screen. When
 * SocialApi is available it loads friends asynchronously; otherwise it shows a single empty-notice
 * line straight away. The loaded list is sorted with online friends first, cut to as many cells as
 * the fixed width allows, and each cell pops in with a staggered delay.
 */
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social
{
    /// <summary>멀티 진입부의 친구 줄 — 접속 중 친구가 앞에 온다. 서버 미설정·실패·
    /// 친구 없음이면 빈 안내 한 줄만 남는다.</summary>
    public sealed class FriendsStripContent : VisualElement
    {
        readonly float _width;

        public FriendsStripContent(float width)
        {
            _width = width;
            pickingMode = PickingMode.Ignore;
            style.width = width;
            style.height = 48;
            KkUi.FigmaRow(this);
            style.alignItems = Align.Center;
            style.justifyContent = Justify.FlexEnd;
            if (SocialApi.Available) Load();
            else Empty();
        }

        void Empty()
        {
            Clear();
            Add(Kk.Text(Loc.Tr("profile.no_friends"), 12, color: KkColors.TextSecondary));
        }

        async void Load()
        {
            // async void라 예외가 밖으로 새지 않도록 여기서 경계를 둔다.
            try
            {
                var r = await SocialApi.Friends();
                // The element may have been removed while awaiting, so it is not rebuilt once it
                // is detached from both panel and parent.
                if (panel == null && parent == null) return; // 응답 사이 떠난 입구
                // A failed request and an empty friend list are treated the same way: both show
                // only the empty notice.
                if (!r.Ok || r.Value.Count == 0) { Empty(); return; }
                var all = r.Value;
                // Online friends come before offline ones, and friends with the same online state
                // are ordered by ascending Presence.
                all.Sort((a, b) => a.Online != b.Online ? (a.Online ? -1 : 1)
                    : a.Presence.CompareTo(b.Presence));
                Clear();
                // Each cell takes 58 width plus 2+2 margin, so 62 per slot; a width of 300 fits 4
                // cells, and at least one is shown whenever the list is non-empty.
                int n = Mathf.Min(all.Count, Mathf.Max(1, (int)(_width / 62f)));
                // Cells are added from the last index down, so index 0, the top-sorted friend, is
                // added last and sits at the flex-end side of the row.
                for (int i = n - 1; i >= 0; i--) // 오른쪽→왼쪽 펼침의 거울
                {
                    var f = all[i];
                    var cell = Kk.Box();
                    cell.style.alignItems = Align.Center;
                    cell.style.width = 58;
                    cell.style.marginLeft = 2;
                    cell.style.marginRight = 2;
                    cell.Add(SocialUi.Avatar(f.AvatarId, 30, online: f.Online));
                    var label = Kk.Text(SocialUi.PlayerName(f.Name), 10f,
                        KkFont.BodyBold, KkColors.TextPrimary, TextAnchor.MiddleCenter);
                    label.style.width = 58;
                    label.style.height = 14;
                    Kk.Fit(label, 7);
                    cell.Add(label);
                    Add(cell);
                    // The first cell added gets no delay and index 0 gets the longest, for example
                    // 0.12s when n is 4.
                    KkMotion.Pop(cell, 0.04f * (n - 1 - i));
                }
            }
            catch (System.Exception e)
            {
                // Only the message is logged, and the strip keeps whatever children it had when
                // the exception was thrown.
                UnityEngine.Debug.LogWarning("[FriendsStrip] " + e.Message);
            }
        }
    }
}
