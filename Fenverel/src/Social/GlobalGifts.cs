/*
 * Shows one banner at a time for large-gift events from a single app-wide socket, whichever screen
 * the player is on. Init hooks sign-in, token clearing and every navigation so a socket gets
 * created whenever SocialApi is available. Each decoded "globalGift" event goes to Show, which
 * drops events for the room already on top and queues the rest. Next then pulls events one by one:
 * slide in, hold, slide out, then call itself again. A refused socket is disposed and the token
 * renewed before reconnecting, with a MajlisErrors.RenewBackoff wait from the fourth refusal in a
 * row.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.Content;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using Fenverel.Core.UI;
using Fenverel.Shell.Data;
using Fenverel.Store;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social
{
    /// <summary>
    /// The server-tells-everyone rail. Large gifts come back from the API as one event, and every
    /// connected client shows the same banner. Tapping it walks into the room it happened in.
    ///
    /// One socket for the whole app, kept apart from the gift one: gifts live on the room their
    /// sheet was open in, this is wherever the player happens to be.
    /// </summary>
    public static class GlobalGifts
    {
        /// <summary>
        /// Events waiting behind the banner on screen, oldest first; Show caps it at six.
        /// </summary>
        private static readonly Queue<GlobalGiftEvent> Waiting = new Queue<GlobalGiftEvent>();

        private static Router _router;
        private static Stage _stage;
        private static SocketIo _socket;
        private static VisualElement _layer;
        /// <summary>
        /// True while a Next chain is running; only Next clears it, once the queue is empty, and
        /// Show starts a chain only when it is false.
        /// </summary>
        private static bool _showing;
        /// <summary>
        /// Refusals in a row for the current credentials; a successful connect puts it back to
        /// zero.
        /// </summary>
        private static int _refusals;

        /// <summary>
        /// The first three refusals renew at once. The fourth waits RenewBackoff(1) first, the
        /// fifth RenewBackoff(2), and so on.
        /// </summary>
        private const int MaxRenewals = 3;

        /// <summary>
        /// SubsystemRegistration runs before scene load, so statics left over from an earlier play
        /// session in the editor start empty.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _router = null;
            _stage = null;
            _socket = null;
            _layer = null;
            Waiting.Clear();
            _showing = false;
            _refusals = 0;
        }

        /// <summary>
        /// Called once. Owning the socket here, rather than leaving it to whichever screen
        /// announces first, is what makes the banner survive leaving the room that did it.
        /// </summary>
        public static void Init(Router router, Stage stage)
        {
            // A second Init is ignored and keeps the first router and stage.
            if (_router != null) return;
            _router = router;
            _stage = stage;

            AuthService.SignedIn += Connect;
            Tokens.Cleared += Disconnect;
            // Any screen change retries a missing socket, so one skipped while SocialApi was
            // unavailable comes back on the next navigation.
            router.Changed += _ => EnsureConnected();
            EnsureConnected();
        }

        private static void EnsureConnected()
        {
            if (_socket == null && SocialApi.Available) Connect();
        }

        private static void Connect()
        {
            // Any current socket is dropped first, so a SignedIn while connected replaces the
            // socket rather than adding a second one.
            Disconnect();
            SocketIo socket = SocialApi.Socket("/majlis");
            _socket = socket;
            // _socket stays null when SocialApi gives no socket, which lets EnsureConnected try
            // again later.
            if (socket == null) return;

            // A good connection proves the credentials, so the renewals from a refusal can run again.
            socket.OnConnected += () => _refusals = 0;
            // The handler captures this particular socket so Renew can tell whether it is still
            // the current one.
            socket.OnRefused += reason => Renew(socket, reason);

            // The event shape is the server's, so the decoding is too.
            socket.On("globalGift", raw =>
            {
                GlobalGiftEvent e = MajlisJson.GlobalGift(raw);
                if (e != null) Show(e);
            });

            socket.Connect();
        }

        private static async void Renew(SocketIo refused, string reason)
        {
            Debug.LogWarning($"[GlobalGifts] socket refused: {reason}");
            // Only the refused socket is cleared; if Connect has already made a newer one, it is
            // left in place.
            if (_socket == refused) _socket = null;
            refused.Dispose();

            // Example: on the fourth refusal in a row, attempt is 4, which is over 3. It waits
            // RenewBackoff(1) seconds, then gives up if something else reconnected meanwhile or
            // the API went away.
            int attempt = ++_refusals;
            if (attempt > MaxRenewals)
            {
                await Awaitable.WaitForSecondsAsync(MajlisErrors.RenewBackoff(attempt - MaxRenewals));
                if (_socket != null || !SocialApi.Available) return;
            }
            // A failed renewal is only logged. The connect still goes ahead, and a new refusal
            // comes back through OnRefused with the count raised.
            try { await SocialApi.RenewToken(); }
            catch (Exception e) { Debug.LogWarning($"[GlobalGifts] renew: {e.Message}"); }
            // Re-checked after the awaits, since another Connect may have run while this one
            // waited.
            if (_socket == null && SocialApi.Available) Connect();
        }

        private static void Disconnect()
        {
            if (_socket == null) return;
            _socket.Dispose();
            _socket = null;
        }

        /// <summary>
        /// Queued rather than drawn straight away: two large gifts close together should each get
        /// their turn, and drawing on top of the banner already there would lose one of them.
        /// </summary>
        public static void Show(GlobalGiftEvent e)
        {
            // Before Init has set the stage, events are dropped rather than queued.
            if (e == null || _stage == null) return;

            // Already standing in it — the banner arriving a moment after the gift card for the same
            // giving would be a second copy of the same news.
            if (_router != null && _router.Top is MajlisRoomScreen room && room.MajlisId == e.MajlisId) return;

            // With six already waiting, a seventh pushes out the oldest.
            if (Waiting.Count >= MajlisConfig.BannerQueueMax) Waiting.Dequeue();
            Waiting.Enqueue(e);
            if (!_showing) Next();
        }

        private static VisualElement Layer()
        {
            // The layer is reused while it is attached to a panel. Once detached, a new one is
            // built and added to the stage's toast layer.
            if (_layer != null && _layer.panel != null) return _layer;

            _layer = new VisualElement { name = "global-gifts", pickingMode = PickingMode.Ignore };
            _layer.style.position = Position.Absolute;
            // The layer is a fixed 844×80 frame placed at the stage's FrameOrigin; banner and
            // travel coordinates are measured inside it.
            _layer.style.width = 844f;
            _layer.style.height = 80;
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
            // An empty queue ends the chain; the next Show starts it again.
            if (Waiting.Count == 0) { _showing = false; return; }
            _showing = true;

            GlobalGiftEvent e = Waiting.Dequeue();
            VisualElement layer = Layer();
            VisualElement banner = Banner(e);
            layer.Add(banner);

            float travel = 844f;
            // In left-to-right layouts dir is -1. The banner starts at x = -844, settles at 0 and
            // later leaves toward +844. In right-to-left layouts this is mirrored.
            float dir = Loc.IsRtl ? 1f : -1f;
            Feedback.Play(Cue.Reward);
            // Reduced motion shortens the entry from 0.6 s to 0.2 s.
            KkMotion.Translate(banner, new Vector2(dir * travel, 0), Vector2.zero,
                KkMotion.Reduced ? 0.2f : 0.6f, 0f, Ease.OutBack);

            // After 4.2 s any running tween on the banner is stopped and it slides out over 0.5 s.
            // Completing the slide-out removes it and moves on to the next event.
            banner.schedule.Execute(() =>
            {
                KkMotion.StopTree(banner);
                KkMotion.Translate(banner, Vector2.zero, new Vector2(-dir * travel, 0), 0.5f, 0f, Ease.InCubic)
                    .OnComplete(banner, b => { b.RemoveFromHierarchy(); Next(); });
            }).StartingIn(4200L);
        }

        private static VisualElement Banner(GlobalGiftEvent e)
        {
            GiftDef gift = GiftCatalog.Current.Resolve(e.GiftId, null);
            // The room name is picked by text direction, falling back to the other language and
            // then to the gift's own name.
            string topic = Loc.IsRtl ? (e.NameAr ?? e.NameEn) : (e.NameEn ?? e.NameAr);
            if (string.IsNullOrEmpty(topic)) topic = gift.Name;

            // The gold band *is* the border: a padded gold box holding a dark gradient, so the tier
            // reads at a glance. Drawn as one rounded capsule.
            KkBox band = new KkBox(KkColors.Gold500, KkColors.Hex(0x8E3A6E), 25, 0).Stroke(KkColors.Gold300, 1.5f);
            band.Stops(new[] { KkColors.Hex(0x5E1F40), KkColors.Gold700, KkColors.Gold500, KkColors.Gold700, KkColors.Hex(0x5E1F40) },
                new[] { 0f, 0.25f, 0.5f, 0.75f, 1f });
            band.FigmaRow();
            band.style.alignItems = Align.Center;
            band.style.paddingLeft = 8;
            band.style.paddingRight = 6;

            // Places the 560×50 capsule at (142, 10) within the 844×80 layer.
            band.Abs(142f, 10f, 560f, 50f);
            // The band takes taps while the layer ignores them, so touches beside the banner reach
            // the screen below.
            band.pickingMode = PickingMode.Position;

            VisualElement glow = KkUi.Glow(KkColors.WithAlpha(KkColors.Gold300, 0.5f));
            glow.Abs(120f, -20f, 320f, 90f);
            glow.pickingMode = PickingMode.Ignore;
            band.Add(glow);

            VisualElement chip = Kk.Solid(KkColors.WithAlpha(KkColors.BgDeep, 0.55f), 15f, KkColors.Gold300, 1);
            chip.FigmaRow();
            chip.style.alignItems = Align.Center;
            chip.style.height = 30;
            chip.style.paddingLeft = 10;
            chip.style.paddingRight = 10;
            chip.Add(KkUi.Icon(Loc.IsRtl ? "forward" : "back", 12f));
            chip.Add(KkUi.Gap(4, 0));
            chip.Add(Kk.Text(Loc.Tr("majlis2.banner.go"), 11, KkFont.BodyBold, KkColors.Gold300));
            band.Add(chip);
            band.Add(KkUi.Gap(6, 0));

            VisualElement art = KkUi.Icon(Gifts.Art(gift.Id), 44f);
            band.Add(art);

            Label count = Kk.Text("×" + Loc.Number(e.Quantity), 16, KkFont.BodyBlack, KkColors.TextPrimary);
            // Forced left-to-right so the "×" stays in front of the number in right-to-left
            // layouts too.
            count.languageDirection = LanguageDirection.LTR;
            band.Add(count);
            band.Add(KkUi.Gap(8, 0));

            VisualElement text = KkUi.Column(Align.FlexEnd);
            text.style.flexGrow = 1;
            text.style.flexShrink = 1;

            string who = SocialUi.PlayerName(e.Sender.Name);
            string to = string.IsNullOrEmpty(e.RecipientName) ? Loc.Tr("majlis2.banner.someone") : e.RecipientName;
            // Example: RecipientCount 3 gives the "and_others" text with the first name and 2.
            if (e.RecipientCount > 1) to = Loc.Tr("majlis2.banner.and_others", to, e.RecipientCount - 1);

            Label line = Kk.Text(Loc.Tr("majlis2.banner.line", who, topic, to), 13, KkFont.BodyBold, KkColors.TextPrimary);
            line.style.maxWidth = 300;
            line.style.height = 20;
            Kk.Fit(line, 8);
            text.Add(line);

            // The second line shows only when the event names a room topic.
            if (!string.IsNullOrEmpty(e.MajlisTopic))
            {
                Label room = Kk.Text(Loc.Tr("majlis2.banner.in", e.MajlisTopic), 10, KkFont.BodyMedium, KkColors.Gold300);
                room.style.maxWidth = 300;
                room.style.height = 15;
                Kk.Fit(room, 7);
                text.Add(room);
            }
            band.Add(text);
            band.Add(KkUi.Gap(8, 0));

            VisualElement face = Kk.Solid(new Color(0f, 0f, 0f, 0f), 20f, KkColors.Gold300, 2);
            face.style.width = 40;
            face.style.height = 40;
            face.style.alignItems = Align.Center;
            face.style.justifyContent = Justify.Center;
            face.Add(SocialUi.Avatar(e.Sender.AvatarId, 34f));
            band.Add(face);

            if (e.Sender.Vip)
            {
                VisualElement cap = VipLook.Badge(11f);
                cap.style.position = Position.Absolute;
                cap.style.top = -5;
                if (Loc.IsRtl) cap.style.right = 10; else cap.style.left = 10;
                band.Add(cap);
            }

            KkMotion.Breathe(art, 0.08f, 1.2f);

            // The room comes off the event, captured here: by the time anyone taps, the screen under
            // it may be any other screen, and Top would have walked the user to the wrong room.
            string id = e.MajlisId;
            band.Tap(() =>
            {
                if (string.IsNullOrEmpty(id) || _router == null) return;

                // The kill switch: a queued banner must not walk the user into a room the server
                // has turned off.
                if (!RemoteContent.Flag("majalis", true)) return;
                KkMotion.StopTree(band);
                band.RemoveFromHierarchy();
                _router.Push(SocialRoutes.Majlis(id));
                // Tapping removes the banner itself, so the queue moves on here without waiting
                // for the slide-out.
                Next();
            });
            return band;
        }
    }
}
