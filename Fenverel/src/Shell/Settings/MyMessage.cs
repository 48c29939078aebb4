/*
 * Holds one message the player sent, support or feedback, with its optional reply. From builds it
 * from a parsed JSON dictionary, and Label turns it into a localized label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Fenverel.Core.Json;
using Fenverel.Core.Loc;

#nullable disable

namespace Fenverel.Shell.Settings
{
    /// <summary>رسالة أرسلها المستخدم (دعم أو ملاحظة) مع الرّدّ إن وُجد.</summary>
    public sealed class MyMessage
    {
        public string Kind;
        public string Topic;
        public string Category;
        public string Text;
        public string Reply;
        public DateTime At;
        public DateTime? RepliedAt;

        /// <summary>
        /// Returns null for a null dictionary or one without text, so such entries produce no
        /// message. A missing kind defaults to feedback.
        /// </summary>
        public static MyMessage From(Dictionary<string, object> j)
        {
            if (j == null) return null;
            string text = JsonRead.Str(j, "text", null);
            if (text == null) return null;

            var message = new MyMessage
            {
                Kind = JsonRead.Str(j, "kind", null) ?? "feedback",
                Topic = JsonRead.Str(j, "topic", null),
                Category = JsonRead.Str(j, "category", null),
                Text = text,
                Reply = JsonRead.Str(j, "reply", null),
            };
            // A missing or unparseable createdAt falls back to the current UTC time, whereas a bad
            // repliedAt leaves RepliedAt null.
            message.At = Time(JsonRead.Str(j, "createdAt", null)) ?? DateTime.UtcNow;
            message.RepliedAt = Time(JsonRead.Str(j, "repliedAt", null));
            return message;
        }

        private static DateTime? Time(string iso)
        {
            // A string without an offset is taken as UTC, and one with an offset is converted to
            // UTC; empty or unparseable input gives null.
            if (string.IsNullOrEmpty(iso) || !DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at))
                return null;
            return at;
        }

        /// <summary>
        /// Support messages use their topic key, with other as fallback. Feedback keeps only idea
        /// or problem, so category bug gives feedback.other.
        /// </summary>
        public string Label => Kind == "support"
            ? Loc.Tr("support.topic." + (Topic ?? "other"))
            : Loc.Tr("feedback." + (Category == "idea" || Category == "problem" ? Category : "other"));
    }
}
