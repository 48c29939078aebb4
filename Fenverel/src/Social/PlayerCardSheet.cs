/*
 * Shows one user's profile card inside a sheet. It starts from any snapshot the caller passes and
 * replaces it with a server fetch when one arrives. Paint rebuilds the whole body from _card and
 * the _busy, _confirm and _failed flags, so each state change is followed by a Paint call.
 * Relation buttons go through Step, which checks that the card is still in the expected relation,
 * calls the API and on success moves the snapshot to the target relation; a Conflict triggers a
 * refetch. Block and Report close the sheet, and fixture mode skips every network call and applies
 * outcomes locally.
 */
using System;
using Fenverel.Core.UI;
using Fenverel.Shell;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social
{
    /// <summary>详情卡（04 良民规范 §3 玩家卡 + 各关系变体）。关系是服务器说了算的单一事实：
    /// 卡面永远显示刚拿到的快照（slogan + 徽章 + 等级 + 战绩），一切操作按「加载回来的
    /// 关系」走 —— 陌生人可加好友 / 请求中可撤回 / 收到的请求可同意拒绝 / 好友可聊天可删。</summary>
    public sealed class PlayerCardSheet : SocialSheet
    {
        /// <summary>
        /// Used to fetch the card before any snapshot exists, and as the fallback id in the
        /// self-check when the card carries no UserId.
        /// </summary>
        private readonly string _userId;
        /// <summary>
        /// Null until a snapshot exists; while null, Paint shows only the loading or failure state.
        /// It is replaced whole, by a fetch result or by With(to), and never edited in place.
        /// </summary>
        private PlayerCard _card;
        /// <summary>
        /// Invoked after a successful relation change or block so the caller can refresh its own
        /// lists.
        /// </summary>
        private readonly Action _changed;
        /// <summary>
        /// When true, Build skips Load, and Step and Block apply their outcome without calling the
        /// server.
        /// </summary>
        private readonly bool _fixture;
        /// <summary>
        /// True while a relation or block request is in flight. Btn disables its buttons, and Step
        /// and Block return early, so a second tap cannot send the request twice.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Two-tap removal: the first tap on remove sets this and repaints with a confirmation
        /// strip. Step clears it once any relation call settles.
        /// </summary>
        private bool _confirm;
        /// <summary>
        /// Set only when the fetch failed and there was no snapshot to fall back on; it switches
        /// the empty body to the failure text plus a close button.
        /// </summary>
        private bool _failed;
        private VisualElement _body;

        /// <summary>「私聊」的出口，由壳层在启动时挂上去。为空时卡片里不出私聊按钮，而不是按了没反应。</summary>
        public static Action<string, string, string> OpenChat;

        public PlayerCardSheet(string userId, PlayerCard known = null, Action changed = null,
                               bool fixture = false)
        {
            _userId = userId;
            _card = known;
            _changed = changed;
            _fixture = fixture;
        }

        /// <summary>壳层入口：点排行里的昵称 / 留言板上的发信人开这张卡。
        /// 没网上不开（卡片要问服务器谁是好友）；返回是否真的开了 —— 调用方据此决定要不要补一声反馈。</summary>
        public static bool Show(Core.UI.Router router, string userId, PlayerCard known = null,
                                Action changed = null)
        {
            // Returns false without opening anything when there is no router, no user id, or
            // SocialApi is unavailable, so the caller can show its own feedback.
            if (router == null || string.IsNullOrEmpty(userId) || !SocialApi.Available) return false;
            router.Open(new PlayerCardSheet(userId, known, changed));
            return true;
        }

        protected override void Build()
        {
            // The body positions below assume this 380-wide, 334-tall card, e.g. the 70px avatar
            // at x=155 centres as 155+35=190=380/2.
            MakeCard(380, 334);
            _body = Kk.Fill(Kk.Box("body"));
            Card.Add(_body);
            Paint();
            // Paint runs first so a snapshot passed in by the caller shows immediately, before the
            // fetch returns.
            if (!_fixture) Load();
        }

        private async void Load()
        {
            try
            {
                var r = await SocialApi.Card(_userId);
                // The sheet may have been closed during the await; returning here avoids
                // repainting a closed sheet.
                if (!Open) return;
                if (r.Ok) _card = r.Value;
                else if (_card == null) _failed = true;
                // 已经有一份快照（列表透过来的）就别用二次拉取的失败去盖掉它。
                Paint();
                KkMotion.Enter(_body, 0f, 8f, 0.24f);
            }
            catch (Exception e)
            {
                // The exception is only logged: _failed is not set, so the body keeps whatever was
                // last painted.
                Debug.LogWarning("[PlayerCard] " + e.Message);
            }
        }

        // ---------------- 绘制 ----------------

        private void Paint()
        {
            // Paint always rebuilds from scratch, so every element below reflects the current
            // _card and flags.
            _body.Clear();
            if (_card == null)
            {
                var loading = SocialUi.Status(T(_failed
                    ? "progress.friends.card_failed" : "progress.friends.loading"), 340f, 60f);
                Kk.Abs(loading, 20f, 120f, 340f, 60f);
                _body.Add(loading);
                // The close button appears only in the failure state; while loading, the text
                // alone is shown.
                if (_failed) _body.Add(Kk.Abs(new KkButton(T("progress.friends.close"),
                    () => Close(false), ButtonStyle.Ghost,
                    120f, 38f, 14f, 13f), 130f, 200f, 120f, 38f));
                return;
            }

            var c = _card;

            // 头像 + 边框
            var frame = new KkBox(KkColors.Hex(0xFFF1C7, 1f), KkColors.Hex(0xD9A441, 1f),
                                  35f, 90f, false);
            Kk.Abs(frame, 155f, 14f, 70f, 70f);
            var face = Shell.Data.AvatarImages.Face(c.AvatarId, 64f);
            Kk.Abs(face, 3f, 3f, 64f, 64f);
            frame.Add(face);
            _body.Add(frame);

            // 昵称 + 订阅徽章
            var nameRow = Kk.Box("name");
            Kk.Abs(nameRow, 20f, 88f, 340f, 32f);
            // Under a right-to-left language the row is reversed so the badges sit on the
            // reading-end side of the name.
            nameRow.style.flexDirection = Core.Loc.Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            nameRow.style.justifyContent = Justify.Center;
            nameRow.style.alignItems = Align.Center;
            // 名字限宽；放不下先按盒宽缩字号，降到地板了才剪裁。
            var name = Kk.Text(c.Name, 24f, KkFont.NunitoBold, KkColors.TextPrimary);
            name.style.maxWidth = 240f;
            name.style.height = 32f;
            Kk.Fit(name, 12f);
            Store.VipLook.Name(name, c.Subscriber);
            nameRow.Add(name);
            if (c.Subscriber)
            {
                nameRow.Add(KkUi.Gap(6f));
                nameRow.Add(SocialUi.SubscriberBadge(10f));
            }
            if (c.Champion)  // 冠军徽标
            {
                nameRow.Add(KkUi.Gap(6f));
                nameRow.Add(Fenverel.Tournaments.ChampionLook.Badge(20f));
            }
            _body.Add(nameRow);

            // The "champion of" caption needs both the champion flag and a non-empty ChampionOf;
            // the badge alone needs only the flag.
            if (c.Champion && !string.IsNullOrEmpty(c.ChampionOf))
            {
                var of = Kk.Text(T("r1203.champion.of", c.ChampionOf), 11f, KkFont.QuicksandBold,
                                 Fenverel.Tournaments.ChampionLook.Rim, TextAnchor.MiddleCenter, true);
                of.name = "champion-of";
                KkUi.Place(of, 236f, 26f, 128f, 44f, 380f);
                Kk.Fit(of, 7f);
                _body.Add(of);
            }

            // 等级
            var lvRow = Kk.Box("level");
            Kk.Abs(lvRow, 20f, 122f, 340f, 22f);
            lvRow.style.flexDirection = Core.Loc.Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            lvRow.style.justifyContent = Justify.Center;
            lvRow.style.alignItems = Align.Center;
            lvRow.Add(ShellArt.TitleBadge(c.TitleIndex, 11f, 130f));
            lvRow.Add(KkUi.Gap(8f));
            // A non-empty PublicId such as "A12" appends " · #A12" to the level text; null or
            // empty appends nothing.
            var stat = c.PublicId is { Length: > 0 } ? " · #" + c.PublicId : "";
            lvRow.Add(Kk.Text(T("home.level", c.Level) + stat, 12f, KkFont.NunitoSemi,
                              KkColors.Gold300));
            _body.Add(lvRow);

            // 个人战绩三列
            var stats = Kk.Box("stats");
            Kk.Abs(stats, 30f, 152f, 320f, 44f);
            stats.style.flexDirection = Core.Loc.Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            stats.style.justifyContent = Justify.SpaceAround;
            stats.Add(Stat(T("progress.friends.card_matches"), c.MatchesPlayed, ""));
            stats.Add(Stat(T("progress.friends.card_wins"), c.MatchesWon, ""));
            // WinRatePercent is nullable: with no value, StatDash shows a dash instead of a
            // count-up to 0%.
            stats.Add(c.WinRatePercent is { } rate
                ? Stat(T("progress.friends.card_rate"), rate, "%") : StatDash());
            _body.Add(stats);

            // 关系状态行
            var word = c.Relation switch
            {
                Relation.Requested => T("progress.friends.status_pending", c.Name),
                Relation.Incoming => T("progress.friends.status_incoming", c.Name),
                Relation.Friend when _confirm => T("progress.friends.remove_confirm", c.Name),
                Relation.Friend => T("progress.friends.status_friend"),
                _ => null,
            };
            // Relation.None yields no text, so strangers get no status strip at all.
            if (word != null)
            {
                // Only a settled friendship gets the green tint; the removal confirmation uses the
                // neutral glass colours like the pending states.
                var good = c.Relation == Relation.Friend && !_confirm;
                var shade = Kk.Solid(good ? KkColors.Hex(0x48C774, 0.14f) : KkColors.GlassDark,
                    12f, good ? KkColors.StateSuccess : KkColors.GlassStroke, 1f);
                Kk.Abs(shade, 40f, 204f, 300f, 24f);
                // 删除确认的字多一倍：按盒宽缩字号，别让它折成两行把细条撑高。
                var label = Kk.Text(word, 12f, KkFont.NunitoSemi, KkColors.TextPrimary);
                Kk.Fill(label);
                Kk.Fit(label, 8f);
                shade.Add(label);
                _body.Add(shade);
                KkMotion.Pop(shade, 0.05f, 0.92f, 0.26f);  // 状态条换进来时轻轻弹一下
            }

            // 操作按钮（关系定动作）
            var actions = KkUi.Row(0f);
            Kk.Abs(actions, 10f, 236f, 360f, 40f);
            actions.style.justifyContent = Justify.Center;
            actions.Add(new KkButton(T("progress.friends.close"), () => Close(false),
                ButtonStyle.Ghost, 96f, 38f, 14f, 13f));
            // Falls back to the requested id when the snapshot has no UserId. IsMine returns false
            // if either id is empty, so relation buttons then still appear.
            var mine = IsMine(c.UserId ?? _userId, Shell.Data.Session.UserId);
            if (!mine) switch (c.Relation)  // 自己的卡不给关系按钮
            {
                case Relation.None:
                    actions.Add(KkUi.Gap(10f));
                    actions.Add(Btn(T("progress.friends.add_friend"), 170f, ButtonStyle.Primary,
                        () => Step(Relation.None, SocialApi.RequestByUserId, Relation.Requested,
                            "progress.friends.request_sent")));
                    break;
                case Relation.Requested:
                    actions.Add(KkUi.Gap(10f));
                    actions.Add(Btn(T("progress.friends.cancel_request"), 150f, ButtonStyle.DangerOutline,
                        () => Step(Relation.Requested, SocialApi.CancelRequest, Relation.None,
                            "progress.friends.request_cancelled")));
                    break;
                case Relation.Incoming:
                    actions.Add(KkUi.Gap(8f));
                    actions.Add(Btn(T("progress.friends.decline"), 110f, ButtonStyle.Danger,
                        () => Step(Relation.Incoming, SocialApi.Decline, Relation.None,
                            "progress.friends.declined")));
                    actions.Add(KkUi.Gap(8f));
                    actions.Add(Btn(T("progress.friends.accept"), 110f, ButtonStyle.Primary,
                        () => Step(Relation.Incoming, SocialApi.Accept, Relation.Friend,
                            "progress.friends.now_friends")));
                    break;
                case Relation.Friend:
                    // Chat is hidden while removal is being confirmed, and also when no OpenChat
                    // handler has been set.
                    if (!_confirm && OpenChat != null)
                    {
                        actions.Add(KkUi.Gap(8f));
                        actions.Add(Btn(T("friends_hub.act.chat"), 110f, ButtonStyle.Primary,
                            () =>
                            {
                                var kept = _card;  // 关卡之前先拿住快照
                                Close(false);
                                // Uses the snapshot captured before Close, not _card, so the chat
                                // opens with the values the card showed.
                                OpenChat(kept.UserId, kept.Name, kept.AvatarId);
                            }));
                    }
                    actions.Add(KkUi.Gap(8f));
                    // In confirm mode the button widens from 120 to 170 and switches style, so the
                    // second tap is visibly different.
                    actions.Add(Btn(T("progress.friends.remove"), _confirm ? 170 : 120,
                        _confirm ? ButtonStyle.Primary : ButtonStyle.DangerOutline,
                        () =>
                        {
                            if (!_confirm) { _confirm = true; Paint(); return; }  // 第一下只要求确认
                            Step(Relation.Friend, SocialApi.Unfriend, Relation.None,
                                "progress.friends.removed");
                        }));
                    break;
            }
            _body.Add(actions);
            if (mine) return;  // 自己的卡：不铺举报拉黑那排

            // 举报 / 屏蔽
            var danger = KkUi.Row(0f);
            Kk.Abs(danger, 10f, 286f, 360f, 32f);
            danger.style.justifyContent = Justify.Center;
            // Report and Block are created directly as KkButtons rather than through Btn, so _busy
            // does not disable them.
            danger.Add(new KkButton(T("social.report"), Report, ButtonStyle.Danger,
                110f, 30f, 12f, 12f, cue: Core.Audio.Cue.UiTap));
            danger.Add(KkUi.Gap(8f));
            danger.Add(new KkButton(T("social.block"), Block, ButtonStyle.Ghost,
                110f, 30f, 12f, 12f, cue: Core.Audio.Cue.UiTap));
            _body.Add(danger);
        }

        // ---------------- 关系操作 ----------------

        /// <summary>这张卡是不是这个账号自己的。任一边为空都算「不是」，权威一律交给服务器。</summary>
        public static bool IsMine(string cardUserId, string myUserId)
            => !string.IsNullOrEmpty(cardUserId) && !string.IsNullOrEmpty(myUserId)
               && cardUserId == myUserId;

        // 忙的时候整排按钮哑掉：上一响没落地就再敲一次，会把请求发两遍。
        private KkButton Btn(string label, float width, ButtonStyle style, Action tap)
            => new(label, tap, style, width, 38f, 14f, 13f, cue: Core.Audio.Cue.UiTap) { Enabled = !_busy };

        /// <summary>
        /// Shows the value through Loc.Number plus the suffix, e.g. 57 with "%" gives "57%", then
        /// animates the text counting up from 0 to the value over 0.8s after a 0.1s delay.
        /// </summary>
        private static VisualElement Stat(string label, long value, string suffix)
        {
            var cell = Kk.Box();
            cell.style.alignItems = Align.Center;
            cell.style.width = 96f;
            var num = Kk.Text(Core.Loc.Loc.Number(value) + suffix, 18f, KkFont.QuicksandBold,
                KkColors.TextPrimary);
            num.languageDirection = LanguageDirection.LTR;  // 数字格式不跟着阿拉伯语的方向排
            num.style.height = 26f;
            cell.Add(num);
            // 数字从零滚到终点
            KkMotion.CountUp(num, 0, value, 0.8f, n => Core.Loc.Loc.Number(n) + suffix, delay: 0.1f);
            cell.Add(Kk.Text(label, 10f, KkFont.NunitoSemi, KkColors.TextSecondary));
            return cell;
        }

        // 没有胜率时的兜底（显示「—」而不是 0%）
        private static VisualElement StatDash()
        {
            // Same layout as Stat with a fixed dash; its label is read directly from the rate key.
            var cell = Kk.Box();
            cell.style.alignItems = Align.Center;
            cell.style.width = 96f;
            var num = Kk.Text("—", 18f, KkFont.QuicksandBold, KkColors.TextPrimary);
            num.style.height = 26f;
            cell.Add(num);
            cell.Add(Kk.Text(Core.Loc.Loc.Tr("progress.friends.card_rate"), 10f, KkFont.NunitoSemi,
                KkColors.TextSecondary));
            return cell;
        }

        /// <summary>一次关系操作：演示模式下直接把期望的关系落到快照里；否则问服务器，成功才落，
        /// 失败就提示（撞车时再读一次卡片同步）。</summary>
        private async void Step(Relation from, Func<string, Awaitable<Res<bool>>> call,
                                Relation to, string toast)
        {
            // The card is captured so the whole operation, including its With(to), works on the
            // snapshot the tap was made against.
            var card = _card;
            // A relation that no longer matches means the tap came from an outdated paint, and a
            // busy flag means a request is already pending; either way nothing is sent.
            if (card == null || _busy || card.Relation != from) return;
            if (_fixture)
            {
                // Fixture mode applies the target relation immediately; no sound is played and
                // _changed is not invoked.
                _card = card.With(to);
                _confirm = false;
                Paint();
                Toast(T(toast));
                return;
            }
            _busy = true;
            // The repaint with _busy set greys out the relation buttons until the call settles.
            Paint();
            try
            {
                var r = await call(card.UserId);
                if (!Open) return;
                // Both flags are cleared before either branch repaints, so buttons come back
                // enabled and any removal confirmation is dropped.
                _busy = false;
                _confirm = false;
                if (r.Ok)
                {
                    // The new relation is applied to the captured card; e.g. accepting an Incoming
                    // request turns it into Friend, so the next Paint offers chat and remove.
                    _card = card.With(to);
                    Core.Audio.Feedback.Play(Core.Audio.Cue.MatchWin);  // 关系生效：一段小胜利
                    Toast(T(toast));
                    _changed?.Invoke();  // 面板里那排好友头像跟着刷新，不用重进
                    Paint();
                }
                else
                {
                    Core.Audio.Feedback.Play(Core.Audio.Cue.InvalidInput);
                    // Conflict gets its own message; any other failure gets the generic one.
                    Toast(T(r.Failure == Core.Net.ApiFailure.Conflict
                        ? "progress.friends.relation_changed" : "progress.friends.failed"));
                    // 撞车（旧快照上动了一步）：读一次回来同步，别留一张过期的按钮。
                    if (r.Failure == Core.Net.ApiFailure.Conflict)
                    {
                        // If the refetch fails, the old snapshot stays and the repaint shows its
                        // buttons again.
                        var fresh = await SocialApi.Card(card.UserId);
                        if (!Open) return;
                        if (fresh.Ok) { _card = fresh.Value; }
                    }
                    Paint();
                }
            }
            catch (Exception e)
            {
                _busy = false;  // 忙标志不释放就永久哑掉
                Debug.LogWarning("[PlayerCard] " + e.Message);
            }
        }

        private void Report()
        {
            // Works from the current snapshot; with no card loaded the tap does nothing.
            var c = _card;
            if (c == null) return;
            Close(false);
            // Opens the report sheet for this player with the name and avatar from the snapshot.
            Router.Open(new ReportSheet(c.UserId, c.Name, c.AvatarId, ReportSheet.Kind.Player));
        }

        // 屏蔽成功后通知列表刷新，关掉这张卡，在下面那层上提示一声。
        private async void Block()
        {
            var c = _card;
            // _busy is shared with Step, so a block cannot start while a relation call is pending,
            // and the reverse.
            if (c == null || _busy) return;
            if (_fixture)
            {
                // Fixture mode only shows the toast; the card stays open and _changed is not
                // invoked.
                Toast(T("social.blocked_done"));
                return;
            }
            _busy = true;
            try
            {
                // Nothing is repainted while the call is pending, and on failure the card stays
                // open after the error toast.
                var r = await SocialApi.Block(c.UserId);
                if (!Open) return;
                _busy = false;
                if (!r.Ok)
                {
                    Core.Audio.Feedback.Play(Core.Audio.Cue.InvalidInput);
                    Toast(T("progress.friends.failed"));
                    return;
                }
                _changed?.Invoke();
                var router = Router;  // 关卡之前先拿住 router
                Close(false);
                // The toast goes on whatever sheet is now on top after this one closed; with no
                // sheet left, no toast is shown.
                if (router.Top != null)
                    KkToast.Show(router.Top.Root, T("social.blocked_done"), 330f);
            }
            catch (Exception e)
            {
                _busy = false;  // 同上：吃掉异常前先把忙标志放下
                Debug.LogWarning("[PlayerCard] block: " + e.Message);
            }
        }
    }
}
