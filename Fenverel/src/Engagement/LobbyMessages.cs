/*
 * Queues lobby popups for one session and shows them one at a time, each in a LobbyMessageSheet.
 * LobbyShown fills the queue once. Device-built messages go in first: a welcome-back after three
 * or more days away, and a notice when the subscription ends within three days. The server's list
 * follows. After a short pause it hands off to ShowNext. ShowNext opens a sheet only when no other
 * sheet is up and the top screen is the lobby, counts it against the limit of three, and reports
 * it seen. The sheet's Closed event clears the showing flag and tries the next one half a second
 * later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Domain;
using PrimeTween;
using UnityEngine;
using UnityEngine.Networking;
using Ease = PrimeTween.Ease;

namespace Fenverel.Engagement
{
    /// <summary>بطاقة المركز — برواز KK، صورة اختيارية، وزر واضح؛ بلا ضجيج.</summary>
    public sealed class LobbyMessageSheet : Sheet
    {
        /// <summary>
        /// Card width; the centred OK button's x of 110 comes from (440 - 220) / 2.
        /// </summary>
        private const float W = 440f;
        private const float ImageH = 120f;
        private readonly LobbyMessage _message;
        private readonly Action<string> _open;
        private Texture2D _image;
        private bool _closed;

        public LobbyMessageSheet(LobbyMessage message, Action<string> open)
        {
            _message = message;
            _open = open;
        }

        protected override void Build()
        {
            // Only https URLs count as an image, so any other value means no request and a shorter
            // card.
            var hasImage = !string.IsNullOrEmpty(_message.ImageUrl) &&
                _message.ImageUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            // The image adds 130 (120 for the picture plus a 10 gap): total is 340 with an image
            // and 210 without, so y0 = (390 - total) / 2 gives 25 or 90.
            var total = 210f + (hasImage ? 130f : 0f);
            var sy = 202f;
            var y0 = (390f - total) / 2f;

            Panel.Add(Kk.Shadow(sy, y0, W, total, 24f, 10f, 0.6f));
            var bg = new KkBox(KkColors.BgSurface2, KkColors.BgDeep, 24f, 90f)
                .Stroke(KkColors.Gold500).Highlight(KkColors.Faint(0.10f));
            Kk.Abs(bg, sy, y0, W, total);
            bg.pickingMode = UnityEngine.UIElements.PickingMode.Position;
            bg.name = "lobby-message";
            Panel.Add(bg);

            // Running top offset inside the card; the image row pushes title and body down by 130.
            var cy = 18f;
            if (hasImage)
            {
                var frame = Kk.Solid(KkColors.Faint(0.06f), 16f);
                Kk.Abs(frame, 18f, cy, 404f, ImageH);
                frame.style.overflow = UnityEngine.UIElements.Overflow.Hidden;
                bg.Add(frame);
                // Not awaited, so the card shows at once with an empty frame and the picture fades
                // in when it arrives.
                LoadImage(frame);
                cy += 130f;
            }

            var title = Kk.Text(_message.Title ?? "", 22, KkFont.Body, KkColors.TextPrimary);
            Kk.Abs(title, 18f, cy, 404f, 32f);
            Kk.Fit(title, 12f);
            bg.Add(title);

            var body = Kk.Text(_message.Body ?? "", 14, KkFont.Body, KkColors.TextSecondary,
                UnityEngine.TextAnchor.UpperCenter, wrap: true);
            Kk.Abs(body, 24f, cy + 40f, 392f, 76f);
            Kk.Fit(body, 10f);
            bg.Add(body);

            var hasLink = !string.IsNullOrEmpty(_message.DeepLink);
            // The message's own button text wins; otherwise the default key depends on whether
            // there is a link.
            var label = string.IsNullOrEmpty(_message.Button)
                ? Loc.Tr(hasLink ? "notif.lobby.open" : "notif.lobby.ok")
                : _message.Button;
            // Buttons sit 58 above the card's bottom edge, e.g. 340 - 58 = 282 with an image.
            var by = total - 58f;
            // With a link there are two buttons: the gold one runs Act, and "later" only closes,
            // sending no click report.
            if (hasLink)
            {
                var go = new KkButton(label, Act, ButtonStyle.Gold, 200f, 42f, 14f, 14f,
                    KkFont.BodyBold, Cue.PanelOpen);
                Kk.Abs(go, Kk.Dx(222f, 200f, W), by, 200f, 42f);
                bg.Add(go);
                var later = new KkButton(Loc.Tr("notif.lobby.later"), () => Close(), ButtonStyle.Ghost,
                    180f, 42f, 14f, 13f, KkFont.Body);
                Kk.Abs(later, Kk.Dx(18f, 180f, W), by, 180f, 42f);
                bg.Add(later);
            }
            else
            {
                // Without a link the single button only closes; it neither reports a click nor
                // opens anything.
                var ok = new KkButton(label, () => Close(), ButtonStyle.Gold, 220f, 42f,
                    14f, 14f, KkFont.BodyBold, Cue.PanelOpen);
                Kk.Abs(ok, 110f, by, 220f, 42f);
                bg.Add(ok);
            }
        }

        /// <summary>
        /// Reports the click, closes the sheet, then passes the link to the open callback. Closing
        /// fires the Closed handler set in ShowNext before the link is opened.
        /// </summary>
        private void Act()
        {
            EngagementApi.LobbyClicked(_message);
            var link = _message.DeepLink;
            Close();
            if (!string.IsNullOrEmpty(link)) _open?.Invoke(link);
        }

        /// <summary>
        /// async void, so every failure is caught and logged here. On a failed request it returns
        /// quietly and leaves the frame empty.
        /// </summary>
        private async void LoadImage(UnityEngine.UIElements.VisualElement frame)
        {
            try
            {
                // The true argument asks Unity for a non-readable texture, which keeps no CPU-side
                // copy.
                using var request = UnityWebRequestTexture.GetTexture(_message.ImageUrl, true);
                // Timeout is in seconds.
                request.timeout = 20;
                var op = request.SendWebRequest();
                while (!op.isDone) await Awaitable.NextFrameAsync();
                if (request.result != UnityWebRequest.Result.Success) return;
                var texture = DownloadHandlerTexture.GetContent(request);
                // The sheet closed during the download, so nothing will show or free this texture;
                // it is destroyed at once.
                if (_closed) { UnityEngine.Object.Destroy(texture); return; }
                // Kept so OnClose can destroy the texture this sheet owns.
                _image = texture;
                var shown = Kk.Fill(Kk.Image(texture, UnityEngine.ScaleMode.ScaleAndCrop));
                frame.Add(shown);
                KkMotion.Opacity(shown, 0f, 1f, 0.24f, 0f, Ease.OutCubic);
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[Engagement] popup image: " + e.Message); }
        }

        protected override void OnClose()
        {
            // Setting _closed before freeing makes an in-flight download discard its result
            // instead of attaching to a closed sheet.
            _closed = true;
            if (_image != null) UnityEngine.Object.Destroy(_image);
            _image = null;
            base.OnClose();
        }
    }

    /// <summary>
    /// رسائل المركز: شخصية محلية + من الخادم. تظهر واحدة بعد أخرى، بحدّ ثلاث في الجلسة.
    /// </summary>
    public static class LobbyMessages
    {
        /// <summary>
        /// FIFO: contextual messages are queued before server ones, so with the cap of three they
        /// take the first slots.
        /// </summary>
        private static readonly System.Collections.Generic.Queue<LobbyMessage> Pending = new();
        /// <summary>
        /// _fetched blocks refetching until Forget; _busy stops overlapping LobbyShown calls;
        /// _showing is true while a sheet is open.
        /// </summary>
        private static bool _fetched, _busy, _showing;
        /// <summary>
        /// Counts sheets opened, not read; reset only by Forget and ResetStatics.
        /// </summary>
        private static int _shown;

        /// <summary>هل الشاشة الأعلى هي الصالة؟</summary>
        public static Func<KkScreen, bool> IsLobby = _ => false;
        /// <summary>فتح الرابط العميق.</summary>
        public static Func<string, bool> OpenLink = _ => false;
        /// <summary>تاريخ انتهاء VIP؛ فارغ يعني لا تاريخ معروفاً.</summary>
        public static Func<DateTime?> VipExpiresAt = () => null;

        /// <summary>
        /// _openRead makes PreviousOpen read and overwrite the stored stamp only once per run.
        /// </summary>
        private static DateTime? _previousOpen;
        private static bool _openRead;

        /// <summary>
        /// Runs before the first scene loads and puts every static and hook back to its default, so
        /// nothing from an earlier play session in the same domain carries over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Pending.Clear();
            _fetched = false;
            _busy = false;
            _showing = false;
            _shown = 0;
            _previousOpen = null;
            _openRead = false;
            IsLobby = _ => false;
            OpenLink = _ => false;
            VipExpiresAt = () => null;
        }

        /// <summary>تاريخ الدخول السابق. يُقرأ مرّة واحدة ثم يُحفظ وقت الدخول الحالي.</summary>
        private static DateTime? PreviousOpen()
        {
            // Later calls return the cached value and leave the stored stamp alone, so "previous"
            // keeps meaning the time before this run.
            if (_openRead) return _previousOpen;
            _openRead = true;
            try
            {
                // RoundtripKind keeps the UTC marker written by the "o" format. A missing or
                // unparsable stamp leaves _previousOpen null, so no welcome message appears.
                if (DateTime.TryParse(PlayerPrefs.GetString("engagement.lastOpen.v1", ""),
                        CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var when))
                    _previousOpen = when;
                // القراءة أولاً ثم الحفظ: هذه الجلسة هي التي سنعدّها الجلسة التالية.
                PlayerPrefs.SetString("engagement.lastOpen.v1",
                    DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                // If reading or saving throws, _openRead stays true and there is no retry this
                // run.
                PlayerPrefs.Save();
            }
            catch (Exception e) { Debug.LogWarning("[Engagement] last open: " + e.Message); }
            return _previousOpen;
        }

        /// <summary>نداء الصالة. يصلح لأن ينادى في كل مرّة؛ الجلب يحدث مرّة واحدة.</summary>
        public static async void LobbyShown(Router router)
        {
            // A repeat call while a fetch or popup is in progress is dropped. Once fetched, later
            // calls just wait and retry ShowNext.
            if (router == null || _busy || _showing) return;
            _busy = true;
            try
            {
                if (!_fetched)
                {
                    // Set before any await, so a failed server fetch is not retried. Contextual
                    // messages already queued survive the failure.
                    _fetched = true;
                    var previousOpen = PreviousOpen();
                    // الرسائل المحلية أوّلاً: حين يكون العدّ محدوداً تتقدّم على رسائل الخادم.
                    foreach (var message in Contextual(previousOpen, DateTime.UtcNow))
                        Pending.Enqueue(message);
                    // The server gets the same previous-open time used for the welcome check.
                    foreach (var message in await EngagementApi.LobbyMessages(previousOpen))
                        Pending.Enqueue(message);
                }
                // ترك المشهد يدخل نهائياً قبل أن يطفو شيء فوقه.
                await Awaitable.WaitForSecondsAsync(EngagementConfig.FirstPopupDelay);
            }
            catch (Exception e) { Debug.LogWarning("[Engagement] lobby messages: " + e.Message); }
            finally { _busy = false; }
            // Runs after finally even when the fetch threw, so whatever was queued can still show.
            ShowNext(router);
        }

        /// <summary>
        /// رسائل شخصية تُحسب هنا من وقت الجهاز: ترحيب بعد غياب، وتنبيه قرب انتهاء VIP.
        /// </summary>
        public static List<LobbyMessage> Contextual(DateTime? previousOpen, DateTime nowUtc)
        {
            var messages = new List<LobbyMessage>();
            // No known previous open means no welcome.
            if (previousOpen is { } before)
            {
                // Floored whole days: last open 4.5 days ago gives 4 and a welcome quoting 4; 2.9
                // days gives 2 and nothing.
                var days = (int)Math.Floor((nowUtc - before.ToUniversalTime()).TotalDays);
                if (days >= EngagementConfig.WelcomeBackAfterDays)
                    messages.Add(new LobbyMessage
                    {
                        Id = "welcome", Local = true,
                        Title = Loc.Tr("notif.lobby.welcome_title"),
                        Body = Loc.Tr("notif.lobby.welcome_body", days),
                        Button = Loc.Tr("notif.lobby.ok")
                    });
            }

            var expires = VipExpiresAt();
            // OncePerDay marks the day before the window is checked, so if the expiry is outside
            // the window on the first check, no VIP message appears later that day either.
            if (expires is { } until && OncePerDay("vip", nowUtc))
            {
                var left = (until.ToUniversalTime() - nowUtc).TotalDays;
                // Window is (0, 3] days: 2.4 left gives whole 2 and the "days" body; 0.5 gives 0
                // and the "today" body; already expired or more than 3 gives nothing.
                if (left > 0 && left <= EngagementConfig.VipWarnDays)
                {
                    var whole = (int)Math.Floor(left);
                    messages.Add(new LobbyMessage
                    {
                        Id = "vip", Local = true,
                        Title = Loc.Tr("notif.lobby.vip_title"),
                        Body = whole >= 1 ? Loc.Tr("notif.lobby.vip_body_days", whole) : Loc.Tr("notif.lobby.vip_body_today"),
                        Button = Loc.Tr("notif.lobby.vip_renew"),
                        DeepLink = "/store/plans"
                    });
                }
            }
            return messages;
        }

        /// <summary>
        /// Stores the device-local date under a per-topic key. It returns true only on the first
        /// call of each local day, and false if storage throws.
        /// </summary>
        private static bool OncePerDay(string what, DateTime nowUtc)
        {
            try
            {
                var key = "engagement.context." + what;
                // Local date, so the day rolls over at the device's midnight rather than at UTC
                // midnight.
                var day = nowUtc.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                if (PlayerPrefs.GetString(key, "") == day) return false;
                PlayerPrefs.SetString(key, day);
                PlayerPrefs.Save();
                return true;
            }
            catch (Exception) { return false; }
        }

        private static void ShowNext(Router router)
        {
            if (_showing || Pending.Count == 0 || _shown >= EngagementConfig.MaxPopupsPerSession) return;
            // لا رسالة فوق ورقة أخرى ولا فوق شاشة ليست الصالة.
            if (router.HasSheet || !IsLobby(router.Top)) return;
            var message = Pending.Dequeue();
            _showing = true;
            // Counted on opening, so at most three sheets open per session whatever the player
            // does with them.
            _shown++;
            // The return value of OpenLink is dropped.
            var sheet = new LobbyMessageSheet(message, link => OpenLink(link));
            // Closing clears _showing and chains to the next message; this is the only place
            // _showing goes false after a sheet opens.
            sheet.Closed += () => { _showing = false; Continue(router); };
            router.Open(sheet);
            // Reported after Open, once per sheet shown.
            EngagementApi.LobbySeen(message);
        }

        /// <summary>
        /// If the wait throws, the chain stops. Otherwise ShowNext rechecks everything, and if the
        /// lobby is no longer on top the rest waits for the next LobbyShown.
        /// </summary>
        private static async void Continue(Router router)
        {
            try { await Awaitable.WaitForSecondsAsync(EngagementConfig.NextPopupDelay); } catch (Exception) { return; }
            ShowNext(router);
        }

        /// <summary>يُنسى ما جُلب وما عُرض، فيُجلب من جديد عند نداء الصالة التالي.</summary>
        public static void Forget()
        {
            // _showing and the cached previous-open time are left as they are. A refetch reuses
            // the same previous open, and the day stamp blocks a second VIP notice that day.
            Pending.Clear();
            _fetched = false;
            _shown = 0;
        }
    }
}
