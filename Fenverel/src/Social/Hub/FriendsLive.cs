using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using Fenverel.Core.UI;
using Fenverel.Shell.Data;
using UnityEngine;
using UnityEngine.UIElements;
using static Fenverel.Core.UI.Kk;
using static Fenverel.Core.Loc.Loc;

namespace Fenverel.Social.Hub
{
    /// <summary>The always-on edge: one socket per session, the summary for the sidebar dot, and slide-in banners for
    /// messages, room invites and friend requests. Init runs once even when the session is rebuilt.</summary>
    public static class FriendsLive
    {
        private static Router _router;                                           // init memo: reconstruction repeats
        private static Stage _stage;
        private static SocketIo _socket;
        private static bool _paused, _refreshing;
        private static float _refreshedAt = -999f;                              // dedupe late connect events
        public static HubSummary Summary { get; private set; }
        public static bool Fixture { get; private set; }                        // non-network session: no socket
        public static event System.Action Changed;                                // sidebar dot / next load
        public static event System.Action<DirectMessage> MessageArrived;          // open chat appends
        public static event System.Action<string, System.DateTime> ReadUpTo;      // a friend read your thread
        public static event System.Action FriendsChanged;                         // friends screen reloads
        public static event System.Action<string, bool, System.DateTime?> PresenceChanged;   // someone came online or left
        public static event System.Action<string> ActivityChanged;                // a friend's state changed elsewhere — refresh affordances
        private static readonly Queue<Func<System.Action, VisualElement>> Waiting = new();
        private static VisualElement _layer;
        private static bool _showing;
        private static bool _presencePending;                                      // coalesce a presence burst into one refresh
        public static string OpenConversation;                                   // the open chat's userId — no banner for it

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Static isolation: the live client's statics must not leak into the next shell or test run.
            _router = null; _stage = null; _socket = null; _paused = false; _refreshing = false;
            _refreshedAt = -999f; _layer = null; Waiting.Clear(); _showing = false;
            Summary = null; Fixture = false;
            Changed = null; MessageArrived = null; ReadUpTo = null; FriendsChanged = null;
            PresenceChanged = null; ActivityChanged = null;
            _presencePending = false;
            OpenConversation = null;
            _refusals = 0; _renewing = false;
            _watch = null;
        }

        public static void Init(Router router, Stage stage)
        {
            if (_router != null) return;                                           // init memo: a second boot must not subscribe twice
            _router = router; _stage = stage;
            AuthService.SignedIn += OnSignedIn;
            Tokens.Cleared += Forget;
            AccountLink.PrivacyChanged += () => { if (_socket != null && !Fixture) Connect(); };  // going invisible drops you on the wire
            router.Changed += _ => EnsureConnected();
            // A restored connection starts the renewal tries afresh.
            Connectivity.Restored += () => { _refusals = 0; EnsureConnected(); };
            // A periodic check redials a socket that was dropped.
            if (stage != null) _watch = stage.Toasts.schedule.Execute(EnsureConnected).Every(WatchMs);
            EnsureConnected();
        }

        /// <summary>The period of the reconnect check.</summary>
        private const long WatchMs = 30000;
        private static IVisualElementScheduledItem _watch;

        /// <summary>Drops the socket while paused; on resume reconnects and refreshes the summary.</summary>
        public static void Paused(bool paused)
        {
            _paused = paused;
            if (paused) Disconnect(); else { EnsureConnected(); Refresh(true); }
        }

        /// <summary>A session without the network: the given summary stands in and no socket is opened.</summary>
        public static void UseFixture(HubSummary summary)
        {
            Fixture = true;
            Disconnect();
            Summary = summary;
            Changed?.Invoke();
        }

        private static void OnSignedIn()
        {
            Fixture = false;
            Summary = null;
            Connect();
            Refresh(true);
        }

        private static void Forget()
        {
            Disconnect();
            Summary = null;
            OpenConversation = null;
            Changed?.Invoke();
        }

        /// <summary>Refusals in a row; past this many quick renewals the next waits a back-off first.</summary>
        private static int _refusals;
        private const int QuickRenewals = 3;
        private static bool _renewing;

        private static void EnsureConnected()
        {
            if (_socket == null && !_renewing && !_paused && !Fixture && SocialApi.Available) Connect();
        }

        /// <summary>The server refused the handshake; the token is renewed and the link redialled.</summary>
        private static async void Renew(SocketIo refused, string reason)
        {
            Debug.LogWarning($"[FriendsLive] socket refused: {reason}");
            if (_socket == refused) _socket = null;
            refused.Dispose();
            _renewing = true;
            int attempt = ++_refusals;
            try
            {
                if (attempt > QuickRenewals) await Awaitable.WaitForSecondsAsync(MajlisErrors.RenewBackoff(attempt - QuickRenewals));
                if (SocialApi.Available && !_paused) await SocialApi.RenewToken();   // re-checked after the back-off
            }
            catch (Exception e) { Debug.LogWarning($"[FriendsLive] renew: {e.Message}"); }
            finally { _renewing = false; }
            EnsureConnected();
        }

        private static void Connect()
        {
            // One socket at a time: any previous one is closed first.
            Disconnect();
            if (Fixture || _paused) return;
            var s = SocialApi.Socket("/social");
            if (s == null) return;
            _socket = s;
            s.OnRefused += reason => Renew(s, reason);
            _socket.On("dm", raw => { var m = HubJson.Message(raw); if (m != null) Arrived(m); });
            _socket.On("dmRead", raw =>
            {
                var o = SocialJson.Map(raw);
                var userId = SocialJson.Text(o, "userId");
                var until = SocialJson.Time(o, "until");
                if (userId != null && until != null) ReadUpTo?.Invoke(userId, until.Value);
            });
            _socket.On("invite", raw => { var i = HubJson.Invite(raw); if (i != null) Invited(i); });
            _socket.On("friends", raw =>
            {
                var kind = SocialJson.Text(SocialJson.Map(raw), "kind");
                FriendsChanged?.Invoke();
                Refresh(true);                                                 // count chips
                if (kind == "request")
                    Banner(done => NoticeBanner("user", Tr("friends_hub.banner.request"), () => OpenHub(HubTab.Requests), done), atTable: false);
                else if (kind == "accepted")
                    Banner(done => NoticeBanner("user", Tr("friends_hub.banner.accepted"), () => OpenHub(HubTab.Friends), done), atTable: false);
            });
            _socket.On("presence", raw =>
            {
                // A friend came online or left: listeners repaint in place and the summary is recounted, coalesced.
                var o = SocialJson.Map(raw);
                var userId = SocialJson.Text(o, "userId");
                if (userId == null) return;
                var online = JsonRead.Bool(o, "online");
                PresenceChanged?.Invoke(userId, online, SocialJson.Time(o, "lastSeenAt"));   // note the instant first
                RefreshSoon();                                                               // then recount who is home
            });
            _socket.On("friendActivity", raw =>
            {
                // A friend's activity changed; listeners refresh that one friend.
                var userId = SocialJson.Text(SocialJson.Map(raw), "userId");
                if (userId != null) ActivityChanged?.Invoke(userId);
            });
            _socket.OnConnected += () => { _refusals = 0; Refresh(true); };   // connected: reset the tries and refresh the summary
            _socket.Connect();
        }

        private static void Disconnect()
        {
            if (_socket == null) return;
            _socket.Dispose();
            _socket = null;
        }

        public static async void Refresh(bool force = false)
        {
            // One refresh in flight at a time; unforced calls within 20s of the last are skipped.
            if (Fixture || _refreshing || !SocialApi.Available) return;
            if (!force && Time.realtimeSinceStartup - _refreshedAt < 20f) return;
            _refreshing = true;
            try
            {
                var r = await HubApi.Summary();
                _refreshedAt = Time.realtimeSinceStartup;
                if (!r.Ok) return;
                Summary = r.Value;
                Changed?.Invoke();
            }
            catch (Exception ex) { Debug.LogWarning($"[FriendsLive] {ex.Message}"); }
            finally { _refreshing = false; }
        }

        private static void RefreshSoon()
        {
            if (_presencePending) return;
            if (_stage == null) { Refresh(true); return; }
            _presencePending = true;
            _stage.Toasts.schedule.Execute(() => { _presencePending = false; Refresh(true); }).StartingIn(1500);
        }

        /// <summary>Home drops a conversation's share of the unread total without waiting for the network.</summary>
        public static void ReadConversation(int lines)
        {
            if (Summary == null || lines <= 0) return;
            Summary.Unread = Math.Max(0, Summary.Unread - lines);
            Summary.UnreadConversations = Math.Max(0, Summary.UnreadConversations - 1);
            Changed?.Invoke();
        }

        /// <summary>A response (accept / decline / withdraw) already changed the request count — set it locally
        /// without a summary round-trip.</summary>
        public static void RequestsChanged(int count)
        {
            if (Summary == null) return;
            Summary.Requests = Math.Max(0, count);
            Changed?.Invoke();
        }

        private static void Arrived(DirectMessage m)
        {
            var my = Session.UserId;
            MessageArrived?.Invoke(m);                                          // an open chat with this friend appends in place
            if (m.SenderId == my || m.RecipientId != my) return;                // echo from another of my tabs
            if (OpenConversation == m.SenderId) return;                         // the open chat greets it in place
            if (Summary != null) { Summary.Unread++; Changed?.Invoke(); }
            Banner(done => MessageBanner(m, done));
        }

        private static void Invited(HubInvite inv)
        {
            // At a game table the invite only informs; elsewhere it offers to join.
            if (AtTable())
            {
                Banner(done => TableInviteBanner(inv, done), atTable: true);
                return;
            }
            Banner(done => InviteBanner(inv, done));
        }

        private static bool AtTable() => _router?.Top != null && _router.Top.UsesWorld;

        private static void Banner(Func<System.Action, VisualElement> build, bool atTable = false)
        {
            if (_stage == null || _router == null) return;
            // Only table banners are shown while at a game table.
            if (!atTable && AtTable()) return;
            // Bounded, oldest first out: an away-all-morning session must not raise a hundred banners on return.
            if (Waiting.Count >= 3) Waiting.Dequeue();
            Waiting.Enqueue(build);
            if (!_showing) Next();
        }

        private static VisualElement Layer()
        {
            if (_layer != null && _layer.panel != null) return _layer;
            _layer = new VisualElement { name = "friends-live", pickingMode = PickingMode.Ignore };
            _layer.style.position = Position.Absolute;
            _layer.style.width = 844;
            _layer.style.height = 120;                                            // click-through strip at the frame's top
            _stage.Toasts.Add(_layer);
            Place();
            _stage.Resized += Place;
            return _layer;
        }

        private static void Place()
        {
            if (_layer == null || _stage == null) return;
            _layer.style.left = _stage.FrameOrigin.x;
            _layer.style.top = _stage.FrameOrigin.y;
        }

        private static void Next()
        {
            if (Waiting.Count == 0) { _showing = false; return; }
            _showing = true;
            var waiting = Waiting.Dequeue();
            bool gone = false;
            VisualElement banner = null;
            void Gone()
            {
                if (gone || banner == null) return;
                gone = true;
                KkMotion.StopTree(banner);
                var motion = KkMotion.Translate(banner, Vector2.zero, new Vector2(0, -80), 0.30f, 0, PrimeTween.Ease.InCubic);
                motion.OnComplete(banner, b => { b.RemoveFromHierarchy(); Next(); });
            }
            banner = waiting(Gone);
            float life = banner.userData is float secs ? secs : 4.2f;
            Layer().Add(banner);
            Feedback.Play(Cue.Notice);
            KkMotion.Opacity(banner, 0, 1, 0.14f, 0, PrimeTween.Ease.OutCubic);
            KkMotion.Translate(banner, new Vector2(0, -70), Vector2.zero, KkMotion.Reduced ? 0.20f : 0.5f, 0, PrimeTween.Ease.OutBack);
            banner.schedule.Execute(Gone).StartingIn((long)(life * 1000));
        }

        private static VisualElement Card(float w, float h)
        {
            // Centred horizontally at the top of the frame.
            var banner = new KkBox(KkColors.Hex(0x1F5C4E), KkColors.Hex(0x10302A), 20, 70).Stroke(KkColors.Hex(0x4BE3A6, 0.55f), 1.2f);
            KkUi.FigmaRow(banner);
            banner.style.alignItems = Align.Center;
            banner.style.paddingLeft = 8;
            banner.style.paddingRight = 8;
            Kk.Abs(banner, (844 - w) / 2, 8, w, h);                                   // centred in the 844 frame
            banner.pickingMode = PickingMode.Position;
            return banner;
        }

        /// <summary>Message: a reply button, then the sender's name and a preview, then their avatar.
        /// Tapping the banner opens the chat too.</summary>
        private static VisualElement MessageBanner(DirectMessage m, System.Action done)
        {
            var banner = Card(420, 56);
            var replyBtn = new KkButton(Tr("friends_hub.banner.reply"), () => { done(); OpenChat(m.SenderId, m.SenderName, m.SenderAvatar); },
                ButtonStyle.Primary, 74, 32, 16, 12, KkFont.BodyMedium, Cue.UiTap);
            banner.Add(replyBtn);
            banner.Add(KkUi.Gap(8, 0));
            var lines = KkUi.Column(Align.FlexEnd);                              // name over message
            lines.style.flexGrow = 1;
            lines.style.flexShrink = 1;
            var name = Text(SocialUi.PlayerName(m.SenderName), 13, KkFont.BodyMedium, KkColors.Hex(0x9DF5CF), TextAnchor.MiddleRight);
            name.style.height = 19;
            Kk.Fit(name, 8);
            lines.Add(name);
            var preview = Text(Preview(m.Text, 60), 12, KkFont.Body, KkColors.TextPrimary, TextAnchor.MiddleRight);
            preview.style.height = 18;
            Kk.Fit(preview, 8);
            lines.Add(preview);
            banner.Add(lines);
            banner.Add(KkUi.Gap(8, 0));
            var av = SocialUi.Avatar(m.SenderAvatar, 40, true);
            banner.Add(av);
            Kk.Tap(banner, () => { done(); OpenChat(m.SenderId, m.SenderName, m.SenderAvatar); }, Cue.UiTap);
            return banner;
        }

        /// <summary>Room invite away from a game table: join or later. At a game table the same invite is
        /// <see cref="TableInviteBanner"/> instead (see Invited).</summary>
        private static VisualElement InviteBanner(HubInvite inv, System.Action done)
        {
            var banner = Card(500, 64);
            banner.userData = 12f;                                             // longer-lived than a message notice
            banner.Add(new KkButton(Tr("friends_hub.banner.join"), () => { done(); Join(inv); },
                ButtonStyle.Primary, 86, 36, 18, 13, KkFont.BodyMedium, Cue.Confirm));
            banner.Add(KkUi.Gap(6, 0));
            banner.Add(new KkButton(Tr("friends_hub.banner.later"), done,
                ButtonStyle.Ghost, 66, 36, 18, 12, KkFont.Body, Cue.PanelOpen));
            banner.Add(KkUi.Gap(8, 0));
            var lines = KkUi.Column(Align.FlexEnd);
            lines.style.flexGrow = 1;
            lines.style.flexShrink = 1;
            var t = Text(Tr("friends_hub.banner.invite", SocialUi.PlayerName(inv.FromName), inv.RoomName), 13, KkFont.BodyMedium, null, TextAnchor.MiddleRight);
            t.style.height = 20;
            Kk.Fit(t, 8);
            lines.Add(t);
            var sub = Text(Tr("friends_hub.banner.invite_sub"), 11, KkFont.Body, KkColors.Hex(0x9DF5CF), TextAnchor.MiddleRight);
            sub.style.height = 16;
            Kk.Fit(sub, 7);
            lines.Add(sub);
            banner.Add(lines);
            banner.Add(KkUi.Gap(8, 0));
            banner.Add(SocialUi.Avatar(inv.FromAvatar, 44, true));
            Kk.Tap(banner, done, Cue.None);
            return banner;
        }

        /// <summary>At a game table: the invite is only shown, with an acknowledge button and no join.</summary>
        private static VisualElement TableInviteBanner(HubInvite inv, System.Action done)
        {
            var banner = Card(440, 52);
            banner.userData = 7f;
            banner.Add(new KkButton(Tr("friends_hub.banner.invite_ok"), done,
                ButtonStyle.Ghost, 66, 32, 16, 12, KkFont.Body, Cue.PanelOpen));
            banner.Add(KkUi.Gap(8, 0));
            var lines = KkUi.Column(Align.FlexEnd);
            lines.style.flexGrow = 1;
            lines.style.flexShrink = 1;
            var t = Text(Tr("friends_hub.banner.invite", SocialUi.PlayerName(inv.FromName), inv.RoomName), 13, KkFont.BodyMedium, null, TextAnchor.MiddleRight);
            t.style.height = 19;
            Kk.Fit(t, 8);
            lines.Add(t);
            var sub = Text(Tr("friends_hub.banner.invite_table_sub"), 11, KkFont.Body, KkColors.Hex(0x9DF5CF), TextAnchor.MiddleRight);
            sub.style.height = 16;
            Kk.Fit(sub, 7);
            lines.Add(sub);
            banner.Add(lines);
            banner.Add(KkUi.Gap(8, 0));
            banner.Add(SocialUi.Avatar(inv.FromAvatar, 38, true));
            Kk.Tap(banner, done, Cue.None);
            return banner;
        }

        /// <summary>Friend requests and accepts carry no avatar — an icon disc signs them.</summary>
        private static VisualElement NoticeBanner(string icon, string text, System.Action open, System.Action done)
        {
            var banner = Card(360, 48);
            var msg = Text(text, 13, KkFont.BodyMedium, null, TextAnchor.MiddleRight);
            msg.style.flexGrow = 1;
            msg.style.height = 20;
            Kk.Fit(msg, 8);
            banner.Add(msg);
            banner.Add(KkUi.Gap(8, 0));
            banner.Add(KkUi.Disc(32, false, KkUi.Icon(icon)));
            Kk.Tap(banner, () => { done(); open(); }, Cue.UiTap);
            return banner;
        }

        /// <summary>The banner's preview line: on one line, cut with '…' past <paramref name="max"/> characters.</summary>
        private static string Preview(string text, int max)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var one = text.Replace('\n', ' ');
            return one.Length <= max ? one : one.Substring(0, max) + "…";
        }

        private static void Join(HubInvite inv)
        {
            if (SocialRoutes.JoinRoomByCode != null) SocialRoutes.JoinRoomByCode(inv.Code);
        }

        private static void OpenChat(string userId, string name, string avatar)
        {
            if (_router == null) return;
            _router.CloseSheets();
            _router.Push(HubRoutes.Chat(userId, name, avatar));
        }

        private static void OpenHub(HubTab tab)
        {
            if (_router == null) return;
            if (_router.Top is FriendsHubScreen hub) hub.ShowTab(tab);          // already the tab host: switch in place
            else _router.Push(HubRoutes.Hub(tab));
        }
    }
}
