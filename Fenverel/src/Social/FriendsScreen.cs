/*
 * Shows the player's friends under three tabs: their friends, incoming requests, and a
 * season-points board, above a gift bar and a scrolling list. When a fixture is passed in, Build
 * fills the lists from it and every action edits them locally; otherwise the data comes from
 * SocialApi through Load, which OnEnter starts. All screen state is held in fields: the loading
 * and offline flags, the friend and request lists, the pending gifts and the selected tab. Every
 * change ends in Paint, which rebuilds the tabs, bar and list from those fields. Server actions
 * reload afterwards; fixture actions edit the lists and repaint.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell;
using Fenverel.Shell.Data;
using Fenverel.Store;
using Fenverel.Tournaments;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social
{
    /// <summary>Друзья.</summary>
    public sealed class FriendsScreen : ShellScreen
    {
        /// <summary>
        /// The segmented control shows these as Mine, Requests, Board (indices 0, 1, 2). IndexOf
        /// and the tab callback translate between that order and this enum, so the declaration
        /// order here does not matter.
        /// </summary>
        private enum Tab { Board, Requests, Mine }

        /// <summary>
        /// Null in server mode. Every action checks Server to choose between a SocialApi call and a
        /// purely local change.
        /// </summary>
        private readonly SocialFixture _fixture;
        /// <summary>
        /// Set when SocialApi is unavailable or the friends fetch fails. In Paint it overrides any
        /// tab content, and PaintBar and OpenAdd/OpenSearch use it to hide or ignore the add and
        /// search buttons.
        /// </summary>
        private bool _unreachable;
        /// <summary>
        /// Pending gifts to collect. The default value means no gifts and a CoinsEach of zero,
        /// which the bar and send pills display as 100.
        /// </summary>
        private FriendGifts _gifts;

        public FriendsScreen(SocialFixture fixture = null) { _fixture = fixture; }

        private bool Server => _fixture == null;

        private Tab _tab = Tab.Mine;
        /// <summary>
        /// Stays true until Build finds a fixture or no API, or until Load completes. While it is
        /// true, Paint shows only the loading status.
        /// </summary>
        private bool _loading = true;
        private List<FriendEntry> _friends = new List<FriendEntry>();
        private List<FriendRequestRow> _requests = new List<FriendRequestRow>();

        private VisualElement _tabsSlot;
        private KkSegmented _tabs;
        private VisualElement _add;
        private VisualElement _search;
        private VisualElement _bar;
        private Label _barText;
        private KkButton _collect;
        private VisualElement _giftIcon;
        private ScrollView _list;
        private Label _status;
        /// <summary>
        /// Starts at -1 so the first PaintTabs always builds the control. After that it records the
        /// request count shown in the Requests tab label, and the control is rebuilt only when that
        /// count changes.
        /// </summary>
        private int _tabsCount = -1;
        #region Сборка и обновление

        /// <summary>
        /// Lays out the fixed controls at absolute positions, then chooses the data source. A
        /// fixture supplies lists and gifts immediately. No fixture and no API sends the screen
        /// straight to the offline status. Otherwise loading stays on until OnEnter fetches.
        /// </summary>
        public override void Build()
        {
            Header("progress.friends.title");

            _tabsSlot = Kk.Box("tabs");
            KkUi.Place(_tabsSlot, 470, 58, 330, 36);
            Root.Add(_tabsSlot);
            // _requests is still empty here, so the Requests tab first reads 0. Paint at the end
            // of Build rebuilds the tabs if the fixture brought requests.
            PaintTabs();

            _add = new KkIconButton("plus", 16, OpenAdd);
            KkUi.Place(_add, 44, 58, 36, 36);
            Root.Add(_add);
            _search = new KkIconButton("user", 18, OpenSearch);
            KkUi.Place(_search, 88, 58, 36, 36);
            Root.Add(_search);

            BuildBar();

            _list = SocialUi.List(44, 156, 756, 226);
            Root.Add(_list);
            _status = SocialUi.Status(T("progress.friends.loading"), 756, 120);
            KkUi.Place(_status, 44, 200, 756, 120);
            Root.Add(_status);

            if (_fixture != null)
            {
                _loading = false;
                _friends = _fixture.Friends;
                _requests = _fixture.Requests;
                _gifts = _fixture.Gifts;
            }
            else if (!SocialApi.Available)
            {
                _loading = false;
                _unreachable = true;
            }
            // Draws without row animation, because OnEnter plays the entrance motion for the whole
            // screen.
            Paint(false);
        }

        /// <summary>
        /// Staggers the entrance of the header, tabs, buttons, bar, status and first rows by small
        /// delays.
        /// </summary>
        public override void OnEnter()
        {
            EnterHeader(0f);
            KkMotion.Pop(_tabsSlot, 0.12f, 0.85f, 0.26f);
            KkMotion.Pop(_add, 0.16f, 0.6f, 0.45f);
            KkMotion.Pop(_search, 0.20f, 0.6f, 0.45f);
            KkMotion.Rise(_bar, 0.14f, 16, 0.34f);
            KkMotion.Enter(_status, 0.20f, 14, 0.24f);
            RiseRows(0.22f);
            // Without a fixture, loads immediately if the API is available; otherwise it attempts
            // a reconnect first. Fixture mode never fetches.
            if (Server && SocialApi.Available) Load();
            else if (Server) ReconnectThenLoad();
            // Замер: снимок с раскрытой карточкой прямо из сцены.
            if (_fixture != null && _fixture.OpenCard != null)
                _list.schedule.Execute(() => Router.Open(
                    new PlayerCardSheet(_fixture.OpenCard.UserId, _fixture.OpenCard, null, true)))
                    .StartingIn(450);
        }

        protected override void StartAmbient()
        {
            // The gift icon breathes only if gifts are pending at the moment ambient motion
            // starts.
            if (_gifts.Count > 0) Loop(KkMotion.Breathe(_giftIcon, 0.08f, 1.8f));
        }

        /// <summary>
        /// Animates at most the first six rows, each 0.05 s after the one before. With a delay of
        /// 0.22 the sixth row starts at 0.47 s; later rows simply appear.
        /// </summary>
        private void RiseRows(float delay)
        {
            var i = 0;
            foreach (var row in _list.contentContainer.Children())
            {
                if (i >= 6) break;
                KkMotion.Rise(row, delay + 0.05f * i++, 14, 0.34f);
            }
        }

        private async void ReconnectThenLoad()
        {
            try
            {
                // If the reconnect fails or the screen has closed, nothing is loaded and the
                // loading status stays on. Exceptions are only logged.
                if (!await AuthService.Reconnect() || !Alive) return;
                Load();
            }
            catch (Exception ex) { Debug.LogWarning($"[Friends] reconnect: {ex.Message}"); }
        }

        /// <summary>
        /// Fetches friends, requests and gifts in sequence and checks Alive after each await, so
        /// fields of a closed screen are never touched. Only the friends result decides
        /// reachability. When it fails, the screen goes offline and the previous lists remain in
        /// the fields. When it succeeds, a failed requests or gifts call falls back to an empty
        /// list or default gifts.
        /// </summary>
        private async void Load()
        {
            try
            {
                var friends = await SocialApi.Friends();
                if (!Alive) return;
                var requests = await SocialApi.Requests();
                if (!Alive) return;
                var gifts = await SocialApi.FriendGifts();
                if (!Alive) return;
                // Loading ends here whether or not the friends call succeeded. It stays set only
                // if an exception skips this line.
                _loading = false;
                if (friends.Ok)
                {
                    _unreachable = false;
                    _friends = friends.Value;
                    _requests = requests.Ok ? requests.Value : new List<FriendRequestRow>();
                    _gifts = gifts.Ok ? gifts.Value : default;
                }
                else _unreachable = true;
                // Repaints with animation, since this is new data arriving on a screen that is
                // already visible.
                Paint(true);
            }
            catch (Exception ex) { Debug.LogWarning($"[Friends] {ex.Message}"); }
        }

        private void PaintTabs()
        {
            // Skips the rebuild when the label count is unchanged. A rebuild restores the
            // selection from _tab through IndexOf, so switching tabs survives it.
            if (_tabsCount == _requests.Count && _tabs != null) return;
            _tabsCount = _requests.Count;
            _tabsSlot.Clear();
            _tabs = new KkSegmented(new[] { T("progress.friends.tab_mine"),
                T("progress.friends.tab_requests", _requests.Count), T("progress.friends.tab_board") },
                IndexOf(_tab), 330, 30, i =>
                {
                    // Index 0 is Mine and 1 is Requests; any other index is Board. The change
                    // repaints with row animation.
                    _tab = i == 1 ? Tab.Requests : i == 0 ? Tab.Mine : Tab.Board;
                    Paint(true);
                }, 12);
            _tabsSlot.Add(_tabs);
        }

        private static int IndexOf(Tab t) { return t == Tab.Mine ? 0 : t == Tab.Requests ? 1 : 2; }

        /// <summary>
        /// The collect button is added first and the text-plus-icon group second. SpaceBetween
        /// pushes them to opposite ends of the 756-wide bar.
        /// </summary>
        private void BuildBar()
        {
            _bar = Kk.Solid(KkColors.WithAlpha(KkColors.Gold500, 0.12f), 14, KkColors.Gold500);
            KkUi.Place(_bar, 44, 100, 756, 48);
            KkUi.FigmaRow(_bar);
            _bar.style.alignItems = Align.Center;
            _bar.style.justifyContent = Justify.SpaceBetween;
            _bar.style.paddingLeft = 12;
            _bar.style.paddingRight = 12;
            _collect = new KkButton(T("progress.friends.collect_all"), Collect, ButtonStyle.Gold,
                130, 34, 12, 13);
            _bar.Add(_collect);
            var left = KkUi.Row(0, Align.Center);
            _barText = Kk.Text("", 13, KkFont.BodyBold, null, TextAnchor.MiddleRight);
            left.Add(_barText);
            left.Add(KkUi.Gap(8));
            _giftIcon = KkUi.Icon("gift", 26);
            left.Add(_giftIcon);
            _bar.Add(left);
            Root.Add(_bar);
        }

        private void PaintBar()
        {
            // A CoinsEach of zero, as in default gifts, is shown as 100. For example, 3 gifts at
            // CoinsEach 0 pass 3 and 100 to the gifts_today text.
            var each = _gifts.CoinsEach == 0 ? 100 : _gifts.CoinsEach;
            _barText.text = T("progress.friends.gifts_today", _gifts.Count, each);
            // Collect stays disabled while nothing is pending; Collect also checks the count
            // itself.
            _collect.Enabled = _gifts.Count > 0;
            Kk.Show(_add, !_unreachable);
            Kk.Show(_search, !_unreachable);
        }

        /// <summary>
        /// Status precedence is loading, then offline, then the selected tab's empty state. A null
        /// status means rows were added, and the status label is hidden.
        /// </summary>
        private void Paint(bool animate)
        {
            PaintTabs();
            PaintBar();
            var container = _list.contentContainer;
            // Rows are rebuilt on every paint, so each row's handlers always capture the entry
            // currently in the list.
            container.Clear();
            string status = null;
            if (_loading) status = "progress.friends.loading";
            else if (_unreachable) status = "progress.friends.offline";
            else switch (_tab)
            {
                case Tab.Requests:
                    if (_requests.Count == 0) status = "progress.friends.no_requests";
                    else foreach (var r in _requests) container.Add(RequestRow(r));
                    break;
                case Tab.Mine:
                    if (_friends.Count == 0) status = "progress.friends.empty";
                    else foreach (var f in _friends) container.Add(FriendRow(f));
                    break;
                default:
                    if (_friends.Count == 0) status = "progress.friends.empty";
                    else
                    {
                        // Sorts a copy so the Mine tab keeps the order it received. The order is
                        // descending by points: 120, 300, 50 become ranks 1–3 as 300, 120, 50.
                        // List.Sort is not stable, so friends with equal points may swap.
                        var ordered = new List<FriendEntry>(_friends);
                        ordered.Sort((a, b) => b.SeasonPoints.CompareTo(a.SeasonPoints));
                        for (var i = 0; i < ordered.Count; i++) container.Add(BoardRow(i + 1, ordered[i]));
                    }
                    break;
            }
            _status.text = status != null ? T(status) : "";
            Kk.Show(_status, status != null);
            if (animate)
            {
                // Only the status entrance and row rise play here; RiseRows(0) starts the first
                // row at once.
                if (status != null) KkMotion.Enter(_status, 0, 8, 0.24f);
                RiseRows(0);
            }
        }

        #endregion

        #region Строки

        private string Subtitle(FriendEntry f)
        {
            // An offline friend shows a last-seen line computed against local time. If that
            // returns null, the long-ago text is used instead.
            if (!f.Online) return f.LastSeenLine(DateTime.Now) ?? T("progress.friends.s_seen_long");
            // Что сейчас проходит — между «В сети» и предложением сыграть.
            return FriendPlaying.OnlineLine(f);
        }

        /// <summary>
        /// Adds children in this order: action pill, gift pill or sent chip, spacer, then the
        /// name-and-avatar group, which opens the player card when tapped.
        /// </summary>
        private VisualElement FriendRow(FriendEntry f)
        {
            var row = SocialUi.Row(44);
            var joinable = f.Action == FriendAction.Join;
            // The label key comes from the action's enum name in lower case, e.g. Challenge gives
            // progress.friends.a_challenge, so every FriendAction value needs such a key.
            var actionKey = "progress.friends.a_" + f.Action.ToString().ToLowerInvariant();
            // «Вступить» — заказная секция или активная комната с кодом; «Следить» —
            // идущий матч с кодом просмотра; остальное — напоминание (они обязаны уметь
            // что-то показать, пустая кнопка — дефект).
            var canAct = f.Action == FriendAction.Challenge || f.Action == FriendAction.Remind
                         || (f.Action == FriendAction.Watch && SocialRoutes.CanWatch(f))
                         || (joinable && f.RoomCode != null);
            // Challenge and Remind are always actionable. Watch is actionable only when
            // SocialRoutes.CanWatch agrees, and Join only when a room code exists. Otherwise the
            // pill gets no handler and highlighting marks only Join.
            var action = SocialUi.Pill(T(actionKey), canAct ? (Action)(() => Act(f)) : null,
                filled: joinable);
            // A pill without an action still answers taps with the denied sound instead of doing
            // nothing.
            if (!canAct) Kk.Tap(action, () => Feedback.Play(Cue.Blocked), Cue.None);
            row.Add(action);
            row.Add(KkUi.Gap(6));
            // SendGift sets GiftSent before repainting, which replaces the send pill with this
            // green sent chip.
            if (f.GiftSent)
            {
                var sent = Kk.Solid(KkColors.WithAlpha(KkColors.StateSuccess, 0.12f),
                    14, KkColors.StateSuccess);
                KkUi.FigmaRow(sent);
                sent.style.alignItems = Align.Center;
                sent.style.height = 28;
                sent.style.paddingLeft = 10;
                sent.style.paddingRight = 10;
                sent.Add(Kk.Text(T("progress.friends.sent"), 12, KkFont.BodyBold,
                    KkColors.StateSuccess, TextAnchor.MiddleRight));
                sent.Add(KkUi.Gap(4));
                sent.Add(Kk.Text("✓", 12, KkFont.BodyBold, KkColors.StateSuccess,
                    TextAnchor.MiddleRight));
                row.Add(sent);
            }
            else
            {
                // Declared before assignment so the lambda captures the variable and SendGift
                // receives the created pill for its bounce. The coin label uses the same
                // zero-to-100 rule as PaintBar.
                VisualElement pill = null;
                pill = SocialUi.Pill(T("progress.friends.send", _gifts.CoinsEach == 0 ? 100 : _gifts.CoinsEach),
                    () => SendGift(f, pill), false, KkColors.Gold500, 28, 12, null, "gold");
                row.Add(pill);
            }
            row.Add(SocialUi.Spacer());
            var who = KkUi.Row(0, Align.Center);
            // Баддик и вип: отдельным пятном нельзя — в короткой строке оно выпадает
            // за края списка. Имя + баддик укладываются
            // вместе; пока значка нет, вип рисуется сам.
            VisualElement tag = null;
            // A buddy gets a gold tag passing "+20%" into the buddy text.
            if (f.Buddy)
            {
                tag = Kk.Solid(KkColors.WithAlpha(KkColors.Gold500, 0.14f), 10, KkColors.WithAlpha(KkColors.Gold500, 0.6f));
                tag.style.paddingLeft = 6;
                tag.style.paddingRight = 6;
                tag.style.height = 20;
                tag.style.justifyContent = Justify.Center;
                tag.Add(Kk.Text(T("progress.friends.buddy", "+" + 20 + "%"), 10, KkFont.BodyHeavy,
                    KkColors.Gold300, TextAnchor.MiddleCenter));
            }
            // The VIP badge becomes the tag only when there is no buddy tag. ChampionLook.With
            // then receives that tag, possibly null, along with the champion flag.
            if (tag == null && f.Vip) tag = VipLook.Badge(15);
            tag = ChampionLook.With(tag, f.Champion, 16);
            // The subtitle is green while the friend is online and secondary-colored otherwise.
            who.Add(SocialUi.Who(SocialUi.PlayerName(f.Name), Subtitle(f), 260,
                f.Online ? KkColors.StateSuccess : KkColors.TextSecondary, tag, f.Vip));
            who.Add(KkUi.Gap(8));
            who.Add(SocialUi.Avatar(f.AvatarId, 34, f.Online));
            Kk.Tap(who, () => OpenCard(f.UserId, null));
            row.Add(who);
            return row;
        }

        /// <summary>
        /// Block, decline and accept each pass this row to the actions below. The subtitle is "#"
        /// plus the public id, left out when the id is empty.
        /// </summary>
        private VisualElement RequestRow(FriendRequestRow r)
        {
            var row = SocialUi.Row(44);
            row.Add(new KkButton(T("progress.friends.block"),
                () => BlockRequest(r), ButtonStyle.Secondary, 70, 30, 10, 12));
            row.Add(KkUi.Gap(6));
            row.Add(new KkButton(T("progress.friends.decline"),
                () => Answer(r, false), ButtonStyle.Ghost, 80, 30, 10, 12));
            row.Add(KkUi.Gap(6));
            row.Add(new KkButton(T("progress.friends.accept"),
                () => Answer(r, true), ButtonStyle.Gold, 80, 30, 10, 12));
            row.Add(SocialUi.Spacer());
            var who = KkUi.Row(0, Align.Center);
            who.Add(SocialUi.Who(SocialUi.PlayerName(r.Name),
                string.IsNullOrEmpty(r.PublicId) ? null : "#" + r.PublicId, 260));
            who.Add(KkUi.Gap(8));
            who.Add(SocialUi.Avatar(r.AvatarId, 34));
            Kk.Tap(who, () => OpenCard(r.UserId, null));
            row.Add(who);
            return row;
        }

        private VisualElement BoardRow(int rank, FriendEntry f)
        {
            // The top three ranks get a gold background here and a gold rank number below.
            var row = SocialUi.Row(42, rank <= 3 ? KkColors.WithAlpha(KkColors.Gold500, 0.14f) : (Color?)null);

            var left = KkUi.Row(0, Align.Center);
            var pts = Kk.Text(Loc.Number(f.SeasonPoints), 14, KkFont.BodyHeavy, KkColors.Gold300, TextAnchor.MiddleRight);
            // Forces left-to-right so the formatted number keeps its digit order in right-to-left
            // layouts.
            pts.languageDirection = LanguageDirection.LTR;
            left.Add(pts);
            // Counts up from 0 over 0.8 s, starting 0.04 s later per rank: rank 1 at 0.14 s, rank
            // 10 at 0.5 s.
            KkMotion.CountUp(pts, 0, f.SeasonPoints, 0.8f, Loc.Number, delay: 0.1f + 0.04f * rank);
            left.Add(KkUi.Gap(4));
            left.Add(KkUi.Icon("trophy", 14));
            row.Add(left);
            row.Add(SocialUi.Spacer());

            var who = KkUi.Row(0, Align.Center);
            who.Add(SocialUi.Who(SocialUi.PlayerName(f.Name), null, 220, null,
                ChampionLook.With(f.Vip ? VipLook.Badge(14) : null, f.Champion, 15), f.Vip));
            who.Add(KkUi.Gap(8));
            who.Add(SocialUi.Avatar(f.AvatarId, 30));
            who.Add(KkUi.Gap(10));
            var rk = Kk.Text(rank.ToString(), 14, KkFont.BodyHeavy,
                rank <= 3 ? KkColors.Gold300 : KkColors.TextSecondary, TextAnchor.MiddleCenter);
            rk.style.width = 22;
            who.Add(rk);
            Kk.Tap(who, () => OpenCard(f.UserId, null));
            row.Add(who);
            return row;
        }

        #endregion

        #region Действия

        /// <summary>
        /// Join uses JoinRoomByCode when a route is registered; otherwise it copies the room code
        /// to the clipboard and toasts it. Watch hands Toast to SocialRoutes as its message
        /// callback.
        /// </summary>
        private void Act(FriendEntry f)
        {
            switch (f.Action)
            {
                case FriendAction.Join:
                    if (SocialRoutes.JoinRoomByCode != null)
                    {
                        SocialRoutes.JoinRoomByCode(f.RoomCode);
                        return;
                    }
                    GUIUtility.systemCopyBuffer = f.RoomCode;
                    Toast(T("profile.player_id_copied") + " · " + f.RoomCode);
                    break;
                case FriendAction.Watch: SocialRoutes.Watch(f, Toast); break;
                case FriendAction.Challenge: Nudge(f, FriendNudge.Challenge); break;
                case FriendAction.Remind: Nudge(f, FriendNudge.Remind); break;
            }
        }

        /// <summary>Вызов в бой / ты нужен: без сервера — просто квита.</summary>
        private async void Nudge(FriendEntry f, FriendNudge kind)
        {
            // Fixture mode shows the success toast without any call.
            if (!Server) { Toast(T("progress.friends.nudged")); return; }
            try
            {
                var res = await SocialApi.Nudge(f.UserId, kind);
                if (!Alive) return;
                // Success and Conflict (already nudged) get their own messages; any other failure
                // shows the general failure toast.
                Toast(T(res.Ok ? "progress.friends.nudged"
                    : res.Failure == Core.Net.ApiFailure.Conflict ? "progress.friends.nudged_already"
                    : "progress.friends.failed"));
            }
            catch (Exception ex) { Debug.LogWarning($"[Friends] nudge: {ex.Message}"); }
        }

        /// <summary>
        /// The bounce plays at once, before any server reply. On success the entry itself is
        /// flagged and the screen repaints without reloading.
        /// </summary>
        private async void SendGift(FriendEntry f, VisualElement pill)
        {
            if (pill != null) KkMotion.Bounce(pill, 0.12f, 0.36f);
            if (!Server)
            {
                f.GiftSent = true;
                Feedback.Play(Cue.Coins);
                Paint(false);
                return;
            }
            try
            {
                var res = await SocialApi.SendDailyGift(f.UserId);
                if (!Alive) return;
                if (!res.Ok) { Feedback.Play(Cue.Blocked); Toast(T("progress.friends.failed")); return; }
                f.GiftSent = true;
                Feedback.Play(Cue.Coins);
                Paint(false);
            }
            catch (Exception ex) { Debug.LogWarning($"[Friends] gift: {ex.Message}"); }
        }

        private async void Collect()
        {
            // With nothing pending, only the denied sound plays.
            if (_gifts.Count == 0) { Feedback.Play(Cue.Blocked); return; }
            if (!Server)
            {
                // The local total counts at least 1 coin per gift: 3 gifts give 3 at CoinsEach 0
                // and 150 at CoinsEach 50.
                var total = _gifts.Count * Math.Max(1, _gifts.CoinsEach);
                _gifts = default;
                Feedback.Play(Cue.Reward);
                Toast(T("progress.friends.collected", total));
                Paint(false);
                return;
            }
            try
            {
                var res = await SocialApi.CollectGifts();
                if (!Alive) return;
                // On failure the screen toasts and reloads to pick up the real gift state.
                if (res.Ok)
                {
                    // Сервер выплатил по факту отправки — локальный счётчик к нулю.
                    _gifts = default;
                    Paint(false);
                    // The large-collect sound, icon bounce and amount toast appear only when the
                    // server reports a positive amount. A zero result just clears the bar.
                    if (res.Value > 0)
                    {
                        Feedback.Play(Cue.Reward);
                        KkMotion.Bounce(_giftIcon, 0.25f, 0.5f);
                        Toast(T("progress.friends.collected", res.Value));
                    }
                }
                else { Toast(T("progress.friends.failed")); Load(); }
            }
            catch (Exception ex) { Debug.LogWarning($"[Friends] collect: {ex.Message}"); }
        }

        /// <summary>
        /// The fixture path removes the row and repaints. The server path reloads after every
        /// reply, success or not, so lists and tab counts come back from the server.
        /// </summary>
        private async void Answer(FriendRequestRow r, bool accept)
        {
            if (!Server)
            {
                _requests.Remove(r);
                Paint(false);
                return;
            }
            try
            {
                // A single call path: accept and decline differ only in the endpoint and in the
                // extra now-friends toast on a successful accept.
                var res = accept ? await SocialApi.Accept(r.UserId) : await SocialApi.Decline(r.UserId);
                if (!Alive) return;
                if (!res.Ok) Toast(T("progress.friends.failed"));
                else if (accept) Toast(T("progress.friends.now_friends"));
                Load();
            }
            catch (Exception ex) { Debug.LogWarning($"[Friends] answer: {ex.Message}"); }
        }

        /// <summary>
        /// Mirrors Answer. Locally the row is removed with the blocked toast; on the server the
        /// result is toasted and the screen reloads.
        /// </summary>
        private async void BlockRequest(FriendRequestRow r)
        {
            if (!Server)
            {
                _requests.Remove(r);
                Toast(T("progress.friends.blocked"));
                Paint(false);
                return;
            }
            try
            {
                var res = await SocialApi.Block(r.UserId);
                if (!Alive) return;
                Toast(T(res.Ok ? "progress.friends.blocked" : "progress.friends.failed"));
                Load();
            }
            catch (Exception ex) { Debug.LogWarning($"[Friends] block: {ex.Message}"); }
        }

        /// <summary>
        /// In fixture mode, when no card is known, it builds a placeholder with the name looked up
        /// locally, level 7 and a friend relation. In server mode, PlayerCardSheet.Show gets a
        /// callback that reloads while the screen is alive.
        /// </summary>
        private void OpenCard(string userId, PlayerCard known)
        {
            if (!Server)
            {
                var card = known ?? new PlayerCard { UserId = userId, Name = NameOf(userId),
                                                     Level = 7, Relation = Relation.Friend };
                Router.Open(new PlayerCardSheet(userId, card, null, true));
                return;
            }
            if (!PlayerCardSheet.Show(Router, userId, known, () => { if (Alive) Load(); }))
                Feedback.Play(Cue.Blocked);   // без карточки что-то пошло не так — не молчать
        }

        private string NameOf(string userId)
        {
            // Looks in friends first, then in requests, then falls back to a generic player label.
            foreach (var f in _friends) if (f.UserId == userId) return SocialUi.PlayerName(f.Name);
            foreach (var r in _requests) if (r.UserId == userId) return SocialUi.PlayerName(r.Name);
            return T("progress.friends.player");
        }

        private void OpenAdd()
        {
            if (_unreachable) return;
            // Ignored while offline. The sheet gets the server flag and a callback that toasts the
            // sent request only if the screen is still alive.
            Router.Open(new AddFriendSheet(Server, () => { if (Alive) Toast(T("progress.friends.request_sent")); }));
        }

        private void OpenSearch()
        {
            if (_unreachable) return;
            // Search results open through the same OpenCard path. The refresh callback reloads
            // only in server mode and only while the screen is alive.
            Router.Open(new FriendSearchSheet(Server, (id, card) => OpenCard(id, card),
                () => { if (Alive && Server) Load(); }));
        }

        #endregion
    }
}
