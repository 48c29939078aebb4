/*
 * Renders the daily gems chip by rebuilding all of its content in Paint. Paint runs once at
 * construction. On attach it runs again after subscribing to VipDailyGems.Changed, and it runs on
 * every Changed event until detach unsubscribes. Attach also asks VipDailyGems to refresh. Claim
 * sets a busy flag that makes Paint show a loading label with no action, then repaints once the
 * awaited claim returns.
 */
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Store
{
    /// <summary>
    /// Daily gems chip: members get a gold claim button while the day's gems are ready; everyone
    /// else sees a locked hint that can open the plans through <c>onLocked</c>.
    /// </summary>
    public sealed class VipDailyGemsChip : VisualElement
    {
        private readonly float _w;
        private readonly float _h;
        private readonly System.Action _onLocked;
        /// <summary>
        /// Set only while a claim is awaited. It blocks a second claim and makes Paint draw the
        /// loading state.
        /// </summary>
        private bool _busy;

        public VipDailyGemsChip(float width, float height, System.Action onLocked)
        {
            _w = width;
            _h = height;
            _onLocked = onLocked;
            name = "vip-gems-chip";
            style.width = width;
            style.height = height;
            pickingMode = PickingMode.Ignore;
            RegisterCallback<AttachToPanelEvent>(_ =>
            {
                VipDailyGems.Changed += Paint;
                Paint();
                VipDailyGems.Refresh();
            });
            RegisterCallback<DetachFromPanelEvent>(_ => VipDailyGems.Changed -= Paint);
            Paint();
        }

        private void Paint()
        {
            // Running animations are stopped before Clear, so none keep running on removed
            // children.
            KkMotion.StopTree(this);
            Clear();

            if (Vip.Active)
            {
                // A member with nothing ready and no claim in flight gets an empty chip.
                if (!VipDailyGems.Ready && !_busy) return;
                var claim = VipLook.GoldButton(Loc.Tr(_busy ? "subscriptions.loading" : "vip.daily.claim", VipDailyGems.Gems),
                    _busy ? null : new System.Action(Claim), _w, _h, 11.5f);
                Add(claim);
                return;
            }

            var locked = Kk.Solid(KkColors.Hex(0x3A2410, .85f), _h / 2, KkColors.WithAlpha(VipLook.FoilLow, .8f), 1);
            Kk.Fill(locked);
            KkUi.FigmaRow(locked);
            locked.style.alignItems = Align.Center;
            locked.style.justifyContent = Justify.Center;
            locked.style.paddingLeft = locked.style.paddingRight = 8;
            locked.pickingMode = PickingMode.Position;
            locked.Add(KkUi.Icon("lock", _h * .46f));
            locked.Add(KkUi.Gap(4, 0));
            locked.Add(KkUi.Icon("gem", _h * .56f));
            locked.Add(KkUi.Gap(4, 0));

            var text = Kk.Text(Loc.Tr("vip.daily.locked_short", VipDailyGems.Gems), _h * .4f, KkFont.BodyMedium, VipLook.FoilMid, TextAnchor.MiddleRight, false);
            text.style.flexShrink = 1;
            // Leaves room for the icons, gaps and padding: for a 160 by 30 chip, the text may take
            // at most 160 - 30 - 30 = 100.
            text.style.maxWidth = _w - _h - 30;
            Kk.Fit(text, 7);
            locked.Add(text);

            if (_onLocked != null) Kk.Tap(locked, _onLocked, Cue.UiTap);
            Add(locked);
        }

        private async void Claim()
        {
            if (_busy) return;
            _busy = true;
            Paint();
            var (outcome, _) = await VipDailyGems.Claim();
            _busy = false;
            // If the chip was detached during the await, it plays no cue and does not repaint.
            if (panel == null) return;
            Feedback.Play(outcome == VipGemsClaim.Claimed ? Cue.Confirm : Cue.InvalidInput);
            Paint();
        }
    }
}
