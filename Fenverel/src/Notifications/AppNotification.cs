/*
 * One inbox item as NotificationsStore parses it from the server. Only Read changes after parsing.
 */
using System;

namespace Fenverel.Notifications
{
    public sealed class AppNotification
    {
        public string Id { get; set; }
        public string Kind { get; set; }
        public string TitleKey { get; set; }
        public string BodyKey { get; set; }
        public string[] Args { get; set; }
        public string DeepLink { get; set; }
        public bool Read { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
