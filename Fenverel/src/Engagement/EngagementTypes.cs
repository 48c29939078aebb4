/*
 * Holds the plain data for notification preferences: one entry per category, plus quiet hours and
 * locale.
 */
using System.Collections.Generic;

namespace Fenverel.Engagement
{
    /// <summary>One notification category and its switch state.</summary>
    public sealed class CategoryPref
    {
        public string Key;
        public bool Enabled;
        public bool Locked;
    }

    /// <summary>Notification categories with quiet hours and locale.</summary>
    public sealed class NotificationPrefs
    {
        public readonly List<CategoryPref> Categories = new List<CategoryPref>();
        public bool QuietEnabled = true;
        /// <summary>
        /// Quiet hours default to minute 60 through minute 540 (9 * 60).
        /// </summary>
        public int QuietStartMin = 60;
        public int QuietEndMin = 9 * 60;
        public string Locale = "ar";
    }
}
