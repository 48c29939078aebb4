/*
 * The inbox's entry points: the screen, the bell's unread dot and the dev route names. A tapped
 * item with a deep link goes through LinkHandler, which the app points at its shared link table.
 */
using System;
using Fenverel.Core.UI;
using UnityEngine.UIElements;

namespace Fenverel.Notifications
{
    public static class NotificationsRoutes
    {
        /// <summary>Opens an item's deep link; true when a screen took it.</summary>
        public static Func<string, bool> LinkHandler { get; set; }

        public static KkScreen Inbox() => new InboxScreen();

        public static KkScreen Named(string name)
        {
            switch (name)
            {
                case "notifications": return Inbox();
                case "notifications_demo": NotificationsStore.DevFixture(); return new InboxScreen(fixture: true);
                case "r1203_notifications": NotificationsStore.DevFixture(true); return new InboxScreen(fixture: true);
                default: return null;
            }
        }

        /// <summary>
        /// Puts an unread dot on the bell, kept in step with the store, and asks the server for the
        /// count. The returned action unhooks it.
        /// </summary>
        public static Action AttachBadge(KkIconButton bell)
        {
            var dot = Kk.Solid(KkColors.Coral, 5f, KkColors.GlassStroke, 1.5f);
            Kk.Abs(dot, 26f, 3f, 10f, 10f);
            dot.name = "unread";
            dot.pickingMode = PickingMode.Ignore;
            bell.Add(dot);
            Action paint = () => Kk.Show(dot, NotificationsStore.HasUnread);
            paint();
            NotificationsStore.Changed += paint;
            _ = NotificationsStore.RefreshBadge();
            return () => NotificationsStore.Changed -= paint;
        }
    }
}
