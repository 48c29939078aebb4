/*
 * Paints one member's subscription state into a fixed set of labels that are created once and then
 * shown, hidden and retextured on each repaint. The status comes from the optional debug delegate
 * or, without it, from the SubscriptionService snapshot. Paint runs on attach, on every Changed
 * event, once a minute while attached, and from Refresh when a debug status is set. Detaching
 * unsubscribes and pauses the timer. Two fields carry state between paints: _paintedKey drives the
 * top-line fade-in, and _shownDays is where the next day count-up starts.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell.Data;
using Fenverel.Store;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Shell.Profile
{
    /// <summary>个人档案的「订阅」卡：区块标题「订阅 vip图标」+ 剩余文案 + 大号的 <b>Nd</b> + 状态标签，
    /// 订阅中时给到期日和底部提示，点整张卡跳「会员订阅」。数据来自 <see cref="SubscriptionService"/>
    /// 的快照（挂上面板时拉取一次），登录成功 / 支付成功后由 Profile 面板 <c>Refresh</c>。</summary>
    public sealed class ProfileSubscriptionCard : VisualElement
    {
        public const float Width = 466f;
        public const float Height = 64f;

        private readonly Action _openPlans;
        private readonly Func<SubscriptionStatus> _dev;
        private readonly VisualElement _badgeSlot;
        private readonly Label _line;
        private readonly Label _big;
        private readonly Label _tag;
        private readonly VisualElement _dateRow;
        private readonly Label _date;
        private readonly Label _note;
        private readonly KkButton _action;
        private IVisualElementScheduledItem _tick;
        /// <summary>
        /// Last painted key, either "loading" or the day state's name; Paint fades the top line in
        /// only when this changes.
        /// </summary>
        private string _paintedKey;
        /// <summary>
        /// -1 means no day number is currently shown, so the next count-up starts from 0.
        /// </summary>
        private int _shownDays = -1;

        /// <summary>
        /// A non-null devStatus replaces the service snapshot and stops every call to
        /// SubscriptionService.Refresh from this card.
        /// </summary>
        public ProfileSubscriptionCard(Action openPlans, Func<SubscriptionStatus> devStatus = null)
        {
            _openPlans = openPlans;
            _dev = devStatus;
            name = "subscription-card";
            style.backgroundColor = KkColors.GlassFill;
            Kk.Radius(this, 18f);
            Kk.Border(this, KkColors.GlassStroke, 1f);

            // ── 区块标题：徽章 +「订阅」+ vip图标，整行靠右摆放
            var header = KkUi.Row(0f, Align.Center);
            KkUi.PlaceRight(header, right: 14f, y: 8f);
            header.style.height = 22f;
            _badgeSlot = Kk.Box("badge");
            header.Add(_badgeSlot);
            header.Add(KkUi.Gap(6f));
            header.Add(Kk.Text(Loc.Tr("report23.sub.title"), 14f, KkFont.BodyBold, KkColors.TextPrimary, align: TextAnchor.MiddleRight));
            header.Add(KkUi.Gap(6f));
            header.Add(VipLook.Crown(20f));
            Add(header);

            _line = Kk.Text("", 10.5f, KkFont.BodyMedium, KkColors.TextSecondary, align: TextAnchor.MiddleRight);
            KkUi.Place(_line, 300f, 34f, 152f, 20f, Width);
            Kk.Fit(_line, 7f);
            Add(_line);

            _big = Kk.Text("", 24f, KkFont.UrbanistBlack, KkColors.Gold300, align: TextAnchor.MiddleCenter);
            KkUi.Place(_big, 184f, 6f, 112f, 34f, Width);
            Kk.Fit(_big, 11f);
            Add(_big);
            _tag = Kk.Text("", 9.5f, KkFont.BodyMedium, KkColors.Coral, align: TextAnchor.MiddleCenter);
            KkUi.Place(_tag, 172f, 40f, 136f, 16f, Width);
            Kk.Fit(_tag, 6.5f);
            Add(_tag);

            // 「到期日」一行：日期文字在左，小号日历图标在右侧
            _dateRow = Kk.Box("date");
            KkUi.Place(_dateRow, 14f, 8f, 166f, 20f, Width);
            var calendar = KkUi.Icon("calendar", 15f);
            KkUi.Place(calendar, 151f, 2.5f, 15f, 15f, 166f);
            _dateRow.Add(calendar);
            _date = Kk.Text("", 9.5f, KkFont.BodyMedium, KkColors.TextPrimary, align: TextAnchor.MiddleRight);
            KkUi.Place(_date, 0f, 0f, 146f, 20f, 166f);
            Kk.Fit(_date, 6.5f);
            _dateRow.Add(_date);
            Add(_dateRow);

            _note = Kk.Text(Loc.Tr("report23.sub.auto_note"), 8.5f, KkFont.Body, KkColors.TextSecondary, TextAnchor.UpperRight, true);
            KkUi.Place(_note, 14f, 30f, 166f, 26f, Width);
            Kk.Fit(_note, 6f);
            Add(_note);

            _action = new KkButton(Loc.Tr("report23.sub.plans"), Open, ButtonStyle.Secondary, 128f, 36f, 12f, 12.5f, KkFont.BodyBold);
            KkUi.Place(_action, 14f, 14f, 128f, 36f, Width);
            Add(_action);

            // 整卡和「开通会员」按钮都进订阅页。
            Kk.Tap(this, Open);

            // Paint runs at once so the card is filled before the first minute tick. A new
            // scheduled item is created on every attach.
            RegisterCallback<AttachToPanelEvent>(_ =>
            {
                SubscriptionService.Changed += Paint;
                _tick = schedule.Execute(Paint).Every(60_000L);  // 剩余文案/最后一天标签每分钟重算
                Paint();
                if (_dev == null) SubscriptionService.Refresh();  // 只在没有调试状态时拉取
            });
            // Unsubscribing keeps service events from repainting a card that is no longer on a
            // panel.
            RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                SubscriptionService.Changed -= Paint;
                if (_tick != null) _tick.Pause();
            });
        }

        private void Open() => _openPlans?.Invoke();

        /// <summary>由 Profile 面板在登录成功 / 支付成功 / 返回时调用；有调试状态时直接重画。</summary>
        public void Refresh()
        {
            // Without a debug status this method never calls Paint itself; the repaint comes from
            // the Changed subscription or the minute tick.
            if (_dev == null) SubscriptionService.Refresh();
            else Paint();
        }

        /// <summary>
        /// The debug delegate, when present, always wins over the service snapshot.
        /// </summary>
        private SubscriptionStatus Status => _dev != null ? _dev() : SubscriptionService.Mine;

        /// <summary>
        /// The key suffix comes from SubscriptionDays.Form(n), which chooses the wording variant; n
        /// is also passed as the format argument.
        /// </summary>
        public static string DaysText(int n) => Loc.Tr($"subscriptions.remaining.day.{SubscriptionDays.Form(n)}", n);
        private static string HoursText(int n) => Loc.Tr($"subscriptions.remaining.hour.{SubscriptionDays.Form(n)}", n);

        /// <summary>底部提示：套餐档（周/月/年）+「自动续订」或沙盒说明；没有套餐档时只给后者。</summary>
        private static string NoteText(SubscriptionStatus status)
        {
            string period = status.Period switch
            {
                SubscriptionPeriod.Week => Loc.Tr("report23.sub.plan_week"),
                SubscriptionPeriod.Month => Loc.Tr("report23.sub.plan_month"),
                SubscriptionPeriod.Year => Loc.Tr("report23.sub.plan_year"),
                _ => null,
            };
            string auto = Loc.Tr(status.Sandbox ? "report23.sub.sandbox_note" : "report23.sub.auto_note");
            // For example, a non-sandbox Month plan joins plan_month and auto_note with " · ". A
            // period outside the three cases leaves only the second part.
            return period != null ? period + " · " + auto : auto;
        }

        private void Paint()
        {
            SubscriptionStatus status = Status;
            // Loading applies only to a signed-in member with no snapshot and no debug status.
            // When signed out, a null status falls through and paints as the None state.
            bool loading = status == null && _dev == null && Session.SignedInRemote;
            // A null status maps to None with 0 days and 0 hours. Otherwise the computation uses
            // the status's server-adjusted view of the local clock.
            SubscriptionDaysLeft days = status == null
                ? new SubscriptionDaysLeft(SubscriptionDayState.None, 0, 0)
                : SubscriptionDays.Compute(status.Active, status.ExpiresAt, status.LastExpiredAt, status.ServerNow(DateTime.Now));

            // The badge is rebuilt on every paint so that it tracks the Running flag.
            _badgeSlot.Clear();
            if (days.Running) _badgeSlot.Add(VipLook.Badge(16f, true));

            // The key depends on the state, not the day count, so a drop from 5 to 4 days in
            // Active does not fade the line again.
            string key = loading ? "loading" : days.State.ToString();
            bool fresh = key != _paintedKey;
            _paintedKey = key;

            Kk.Show(_dateRow, days.Running);
            Kk.Show(_note, days.Running);
            // The button is shown for None and Expired, and hidden while loading or running.
            Kk.Show(_action, !loading && !days.Running); // 加载中不给「开通会员」
            Kk.Show(_tag, days.State == SubscriptionDayState.LastDay || days.State == SubscriptionDayState.Expired);
            // The Expired state hides the date row, so the tag moves up from 40 to 24.
            _tag.style.top = days.State == SubscriptionDayState.Expired ? 24 : 40; // 有/无到期日行两种位置

            Kk.Border(this, days.Running ? KkColors.WithAlpha(KkColors.Gold500, 0.7f)
                : days.State == SubscriptionDayState.Expired ? KkColors.WithAlpha(KkColors.StateDanger, 0.7f)
                : KkColors.GlassStroke, 1f);

            if (loading)
            {
                _line.text = Loc.Tr("report23.sub.loading");
                _line.style.color = KkColors.TextSecondary;
                _big.text = "—";
                _big.style.color = KkColors.TextSecondary;
                // Resetting to -1 makes the next real number count up from 0.
                _shownDays = -1;
                return;
            }

            switch (days.State)
            {
                case SubscriptionDayState.Active:
                case SubscriptionDayState.LastDay: // 最后一天数字变红，剩余小时放在标签行
                {
                    _line.text = Loc.Tr("report23.sub.left_label");
                    _line.style.color = KkColors.TextSecondary;
                    _big.style.color = days.State == SubscriptionDayState.LastDay ? KkColors.Coral : KkColors.Gold300;
                    // 天数变了才重新计数，从上次显示的值（首次从 0）数到新值
                    if (_shownDays != days.Days)
                    {
                        // For example, a first paint with 30 days counts 0 to 30, and a later
                        // paint with 29 counts 30 to 29. The two values are equal only when
                        // nothing was shown and the count is 0, and then the text is set directly.
                        int from = _shownDays < 0 ? 0 : _shownDays;
                        _shownDays = days.Days;
                        // Stopping earlier tweens on _big keeps an unfinished count-up from
                        // overwriting the new text.
                        Tween.StopAll(_big);
                        if (from == days.Days) _big.text = DaysText(days.Days);
                        else KkMotion.CountUp(_big, from, days.Days, 0.8f, v => DaysText((int)Math.Max(1, v)), delay: 0.15f);
                    }
                    _date.text = Loc.Tr("report23.sub.expires", SubscriptionFormat.Date(status.ExpiresAt));
                    // The tag text is filled in Active too, but the tag is visible only in LastDay
                    // and Expired.
                    _tag.text = Loc.Tr("report23.sub.last_day", HoursText(days.Hours));
                    _note.text = NoteText(status);
                    _tag.style.color = KkColors.Coral;
                    break;
                }

                case SubscriptionDayState.Expired:
                    _line.text = Loc.Tr("report23.sub.expired");
                    _line.style.color = KkColors.StateDanger;
                    _big.text = "";
                    _shownDays = -1;
                    // The expiry date is preferred, with the last expiry as the fallback; if
                    // neither is set the tag stays empty.
                    DateTime? since = status.ExpiresAt ?? status.LastExpiredAt;
                    _tag.text = since.HasValue ? Loc.Tr("report23.sub.expired_on", SubscriptionFormat.Date(since)) : "";
                    _tag.style.color = KkColors.TextSecondary;
                    // The button label becomes renew here, and the default branch resets it to
                    // plans.
                    _action.SetText(Loc.Tr("report23.sub.renew"));
                    break;

                default: // 没开通
                    _line.text = Loc.Tr("report23.sub.none");
                    _line.style.color = KkColors.TextPrimary;
                    _big.text = "";
                    _shownDays = -1;
                    _action.SetText(Loc.Tr("report23.sub.plans"));
                    break;
            }

            // Fading only on a key change keeps the minute ticks from flashing the top line.
            if (fresh)
                KkMotion.Opacity(_line, 0f, 1f, 0.24f, 0f, Ease.OutCubic); // 顶行文案切换时淡入
        }
    }
}
