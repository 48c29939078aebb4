/*
 * Builds a fixed 340 by 196 card with a player title, an optional clipped preview line, one wide
 * main button and a row of report, block and cancel buttons. Every button calls Close before its
 * callback. The online flag changes both the title format and the main button's label, but the
 * main button always runs the same callback.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social.Hub
{
    /// <summary>在线=复制 / 离线=名片 + 消息预览 + 举报 / 拉黑 / 取消。</summary>
    public sealed class DmActionsSheet : SocialSheet
    {
        private readonly string _name;
        private readonly string _line;
        private readonly Action _first, _report, _block;
        private readonly bool _onLine;

        public DmActionsSheet(string name, string line, Action first, Action report, Action block, bool onLine = false)
        {
            _name = name; _line = line; _first = first; _report = report; _block = block; _onLine = onLine;
        }

        protected override void Build()
        {
            MakeCard(340, 196);
            // Online, the display name is put into a localized title format; offline, the bare
            // display name is shown.
            var name = Kk.Text(_onLine ? T("friends_hub.dm.actions_title", SocialUi.PlayerName(_name)) : SocialUi.PlayerName(_name),
                15, KkFont.Rounded, KkColors.TextPrimary, TextAnchor.MiddleCenter, false);
            Kk.Abs(name, 18, 14, 304, 22);
            Kk.Fit(name, 9);
            Card.Add(name);
            // A null or empty line skips the preview, which leaves a gap between the title and the
            // main button.
            if (!string.IsNullOrEmpty(_line))
            {
                // Lines over 120 characters keep their first 120 and gain an ellipsis, so a
                // 150-character line shows as 121.
                var preview = Kk.Text(_line.Length > 120 ? _line.Substring(0, 120) + "…" : _line,
                    12, KkFont.Rounded, KkColors.TextSecondary, TextAnchor.MiddleCenter, true);
                Kk.Abs(preview, 18, 38, 304, 42); Kk.Fit(preview, 8);
                Card.Add(preview);
            }
            var first = new KkButton(T(_onLine ? "friends_hub.dm.copy" : "friends_hub.dm.card"),
                () => { Close(); _first(); }, ButtonStyle.Primary, 300, 38);
            Kk.Abs(first, 20, 88, 300, 38);
            Card.Add(first);

            var row = KkUi.Row(0, Align.Center);
            Kk.Abs(row, 20, 138, 300, 38);
            // Three 96-wide buttons in a 300-wide row leave 12 pixels, split into two 6-pixel
            // gaps.
            row.style.justifyContent = Justify.SpaceBetween;
            row.Add(new KkButton(T("friends_hub.dm.report"), () => { Close(); _report(); }, ButtonStyle.Ghost, 96, 38));
            row.Add(new KkButton(T("friends_hub.dm.block"), () => { Close(); _block(); }, ButtonStyle.Primary, 96, 38));
            row.Add(new KkButton(T("friends_hub.dm.cancel"), () => Close(), ButtonStyle.Ghost, 96, 38,
                14, 13, KkFont.RoundedBold, Cue.UiBack));
            Card.Add(row);
        }
    }
}
