/*
 * Builds a fixed-size action sheet for one chat message: a title naming the sender, a preview of
 * the message, a full-width profile button, and a row of report, block and cancel buttons. The
 * three callbacks come from the caller, and every button closes the sheet before running its
 * callback.
 */
using System;

using Fenverel.Core.Audio;
using Fenverel.Core.UI;

using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social
{
    /// <summary>What can be done with one chat message: open the sender's profile, report, block or cancel.</summary>
    public sealed class ChatActionsSheet : SocialSheet
    {
        readonly ChatMessage _m;
        readonly Action _profile, _report, _block;

        public ChatActionsSheet(ChatMessage m, Action profile, Action report, Action block)
        {
            _m = m; _profile = profile; _report = report; _block = block;
        }

        protected override void Build()
        {
            MakeCard(340, 196);
            Card.Add(Kk.Abs(Kk.Text(T("chat.actions_title", SocialUi.PlayerName(_m.Name)), 15, KkFont.Title, KkColors.TextPrimary, TextAnchor.MiddleCenter), 18, 14, 304, 22).Fit(9));
            // Long messages are cut so the preview fits. A 200-character message shows its first
            // 120 characters followed by an ellipsis. A message of 120 characters or fewer is
            // shown whole.
            Card.Add(Kk.Abs(Kk.Text(_m.Text.Length > 120 ? _m.Text.Substring(0, 120) + "…" : _m.Text, 12, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleCenter, true), 18, 38, 304, 42).Fit(8));

            Card.Add(Kk.Abs(new KkButton(T("chat.profile"), () => { Close(); _profile(); }, ButtonStyle.Secondary, 300, 38), 20, 88, 300, 38));

            var row = KkUi.Row(0);
            Kk.Abs(row, 20, 138, 300, 38);
            // Three buttons 96 wide in a row 300 wide leave 12 spare, so SpaceBetween puts a
            // 6-pixel gap between each pair.
            row.style.justifyContent = Justify.SpaceBetween;
            row.Add(new KkButton(T("chat.report"), () => { Close(); _report(); }, ButtonStyle.Danger, 96f, 38));
            row.Add(new KkButton(T("chat.block"), () => { Close(); _block(); }, ButtonStyle.Secondary, 96f, 38));
            // Cancel runs no callback and passes Cue.UiTap as its sound, unlike the other buttons.
            row.Add(new KkButton(T("chat.cancel"), () => Close(), ButtonStyle.Ghost, 96f, 38, cue: Cue.UiTap));
            Card.Add(row);
        }
    }
}
