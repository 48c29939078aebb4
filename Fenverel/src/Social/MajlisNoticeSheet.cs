/*
 * Shows a room announcement in a 420×200 card with a localized title and wrapped, right-anchored
 * text, and tracks which chat lines were removed. MajlisChatRemovals records each removal id from
 * a raw event, deletes matching lines from the live chat, and strips them from later pages through
 * Filter; system lines always stay.
 */
using System.Collections.Generic;
using Fenverel.Core.Json;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social
{
    public sealed class MajlisNoticeSheet : SocialSheet
    {
        readonly string _text;
        public MajlisNoticeSheet(string text) { _text = text; }

        protected override void Build()
        {
            MakeCard(420, 200);
            Title(Loc.Tr("majlis2.announcement.title"), 14, 18);

            var msg = Kk.Text(_text, 13, KkFont.BodySemiBold, KkColors.Gold300,
                              TextAnchor.UpperRight, wrap: true);
            // Right edge 24+372=396 and bottom 50+130=180 both stay inside the 420×200 card.
            Kk.Abs(msg, 24, 50, 372, 130);
            Card.Add(msg);
        }
    }
    public sealed class MajlisChatRemovals
    {
        readonly string _majlisId;
        readonly HashSet<string> _removed = new HashSet<string>();

        public MajlisChatRemovals(string majlisId) { _majlisId = majlisId; }

        public bool IsRemoved(string lineId) { return lineId != null && _removed.Contains(lineId); }
        public bool Apply(List<MajlisLine> chat, object raw)
        {
            var j = SocialJson.Map(raw);
            if (j == null) return false;
            var majlisId = JsonRead.Str(j, "majlisId", null);
            // Events for another room are ignored, but a missing id on either side lets the event
            // through.
            if (majlisId != null && _majlisId != null && majlisId != _majlisId) return false;

            var id = JsonRead.Str(j, "id", null);
            if (string.IsNullOrEmpty(id)) return false;

            // The id is recorded even when no line matches yet, so Filter drops it from pages
            // loaded later.
            _removed.Add(id);
            // Returns true only if at least one non-system line was actually removed.
            return chat != null && chat.RemoveAll(l => l != null && l.Id == id && l.Kind != MajlisLineKind.System) > 0;
        }

        public void Filter(List<MajlisLine> page)
        {
            if (page == null || _removed.Count == 0) return;
            page.RemoveAll(l => l != null && l.Kind != MajlisLineKind.System && IsRemoved(l.Id));
        }
    }
}
