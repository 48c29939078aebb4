/*
 * The notification inbox: the newest page from NotificationsStore, one card per item, unread ones
 * marked with a dot. Tapping an item marks it read and opens its deep link through
 * NotificationsRoutes.LinkHandler; "read all" clears the count. It repaints on the store's
 * Changed until disposed. A fixture inbox shows what DevFixture put in and loads nothing.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Notifications
{
    /// <summary>
    /// Shows the store's current inbox and rebuilds it whenever the store changes. Build lays out
    /// the scroll panel and the read-all button, hooks Paint to NotificationsStore.Changed, paints
    /// once and then starts a load. Paint reads Status, Items and HasUnread from the store and
    /// redraws the whole list each time. Tapping a card goes to Open, which asks the store to mark
    /// the item read and passes any deep link to NotificationsRoutes.LinkHandler. OnDispose unhooks
    /// Paint, so the hook and the unhook must stay paired.
    /// </summary>
    public sealed class InboxScreen : ShellScreen
    {
        /// <summary>
        /// Panel size in design units; placed at x 152 with a 540 width, it leaves 152 on each side
        /// of the 844-wide area, so it sits centred.
        /// </summary>
        private const float PanelW = 540f, PanelH = 318f;
        /// <summary>
        /// When true, neither Build nor OnReconnected calls Load, so the screen shows only what is
        /// already in the store.
        /// </summary>
        private readonly bool _fixture;
        private ScrollView _scroll;
        private KkButton _readAll;

        public InboxScreen(bool fixture = false) { _fixture = fixture; }

        public override void Build()
        {
            _scroll = new ScrollView { mode = ScrollViewMode.Vertical };
            KkUi.Place(_scroll, 152f, 62f, PanelW, PanelH, 844f);
            _scroll.style.backgroundColor = KkColors.GlassFill;
            Kk.Radius(_scroll, 18f);
            Kk.Border(_scroll, KkColors.GlassStroke);
            _scroll.contentContainer.style.paddingLeft = 16f;
            _scroll.contentContainer.style.paddingRight = 16f;
            _scroll.contentContainer.style.paddingTop = 12f;
            _scroll.contentContainer.style.paddingBottom = 12f;
            Root.Add(_scroll);
            Header("notifications.title");
            // The returned task is discarded; the list and this button change only when the store
            // raises Changed.
            _readAll = new KkButton(T("notifications.read_all"), () => _ = NotificationsStore.MarkAllRead());
            KkUi.Place(_readAll, 16f, 18f, 128f, 34f, 844f);
            Root.Add(_readAll);
            // Hooked before the first Paint and before Load, so a Changed raised by the load
            // reaches this screen.
            NotificationsStore.Changed += Paint;
            Paint();
            if (!_fixture) _ = NotificationsStore.Load();
        }

        public override void OnEnter()
        {
            EnterHeader();
            KkMotion.Rise(_scroll, 0.08f);
        }

        /// <summary>
        /// Same fixture guard as in Build, so a fixture inbox is never replaced by a server load.
        /// </summary>
        public override void OnReconnected() { if (!_fixture) _ = NotificationsStore.Load(); }

        protected override void OnDispose() => NotificationsStore.Changed -= Paint;

        private void Paint()
        {
            // Paint can be called by Changed at any time, so it does nothing once the screen is no
            // longer Alive.
            if (!Alive) return;
            var content = _scroll.contentContainer;
            content.Clear();
            // Read-all can be pressed only while the store reports something unread.
            _readAll.Enabled = NotificationsStore.HasUnread;
            var status = NotificationsStore.Status;
            if (status != InboxStatus.Ready || NotificationsStore.Items.Count == 0)
            {
                // Ready with no items gives the empty note, Unavailable gives the unavailable
                // note, and any other status gives the loading note.
                string key = status == InboxStatus.Ready ? "notifications.empty"
                           : status == InboxStatus.Unavailable ? "notifications.unavailable" : "notifications.loading";
                var note = Kk.Text(T(key), 13f, KkFont.BodySemiBold, KkColors.TextSecondary, TextAnchor.MiddleCenter, wrap: true);
                note.style.marginTop = 110f;
                note.style.alignSelf = Align.Stretch;
                content.Add(note);
                return;
            }
            // Titles, bodies and times align to the right in right-to-left languages.
            var anchor = Loc.IsRtl ? TextAnchor.UpperRight : TextAnchor.UpperLeft;
            foreach (var n in NotificationsStore.Items)
            {
                var item = n;
                // Read items get a fainter fill (0.04) than unread ones (0.1), and a lighter title
                // weight below.
                var card = Kk.Solid(KkColors.Faint(item.Read ? 0.04f : 0.1f), 14f);
                card.name = "notification";
                card.style.marginBottom = 8f;
                card.style.paddingLeft = 12f;
                card.style.paddingRight = 12f;
                card.style.paddingTop = 8f;
                card.style.paddingBottom = 8f;
                var head = KkUi.Row(0f, Align.Center);
                KkUi.FigmaRow(head);
                var title = Kk.Text(Loc.Tr(item.TitleKey, item.Args), 13f, item.Read ? KkFont.BodyMedium : KkFont.BodyBold, KkColors.TextPrimary, anchor, wrap: true);
                title.style.flexGrow = 1f;
                head.Add(title);
                if (!item.Read)
                {
                    var dot = Kk.Solid(KkColors.Coral, 4f);
                    dot.style.width = 8f;
                    dot.style.height = 8f;
                    head.Add(dot);
                }
                card.Add(head);
                // The body line is added only when the item has a body key; both title and body
                // are filled from the same Args.
                if (!string.IsNullOrEmpty(item.BodyKey))
                {
                    var body = Kk.Text(Loc.Tr(item.BodyKey, item.Args), 11f, KkFont.Body, KkColors.TextSecondary, anchor, wrap: true);
                    body.style.marginTop = 4f;
                    body.style.alignSelf = Align.Stretch;
                    card.Add(body);
                }
                var when = Kk.Text(Fenverel.Shell.Profile.EditProfileScreen.NameDate(item.CreatedAt), 10f, KkFont.BodyMedium, KkColors.TextSecondary, anchor);
                when.style.marginTop = 4f;
                when.style.alignSelf = Align.Stretch;
                card.Add(when);
                Kk.Tap(card, () => Open(item), Cue.UiTap);
                content.Add(card);
            }
        }

        private void Open(AppNotification n)
        {
            // The mark-read is not awaited, so the link opens at once. With no LinkHandler set,
            // nothing opens, and its bool result is ignored here.
            _ = NotificationsStore.MarkRead(n);
            if (!string.IsNullOrEmpty(n.DeepLink)) NotificationsRoutes.LinkHandler?.Invoke(n.DeepLink);
        }
    }
}
