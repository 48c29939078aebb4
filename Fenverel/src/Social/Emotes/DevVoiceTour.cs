/*
 * Builds a developer screen that plays every announcer line once, in order. Build collects one
 * entry per VoiceLineKind value and one per QuickMessage, each pairing display text with a
 * callback that speaks it, then starts a 16 ms poll. The poll calls Next once the current time
 * passes _at. Next shows the text, updates the counter, speaks the line and pushes _at forward by
 * Gap.
 */
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Shell;
using Fenverel.Social.TableSocial;
using Fenverel.Table;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social.Emotes
{
    /// Auto-plays every announcer line once, one after another, for a recording.
    ///
    /// These are the same TableVoice.Say / Announcer.SayQuick calls a player hears.
    public sealed class DevVoiceTour : ShellScreen
    {
        private const float Gap = 1.7f;            // seconds between lines

        /// <summary>
        /// Filled once in Build and walked by index in Next, so its order is the playback order.
        /// </summary>
        private readonly List<(string Text, System.Action Say)> _lines = new();
        /// <summary>
        /// Starts at -1 so the first Next shows entry 0; a value equal to Count means the tour has
        /// ended.
        /// </summary>
        private int _i = -1;

        private Label _now;
        private Label _count;
        /// <summary>
        /// Time.time at which the next line is due; the poll compares the clock against it.
        /// </summary>
        private float _at;

        public override void Build()
        {
            Header("emotes.voice_tour");

            foreach (VoiceLineKind kind in System.Enum.GetValues(typeof(VoiceLineKind)))
            {
                var line = new VoiceLine(kind, 1);
                // Each kind is built with the same fixed arguments, giving exactly one entry per
                // enum value.
                _lines.Add((TableVoice.Text(line, 4), () => TableVoice.Say(line, 4)));
            }
            foreach (var qm in QuickMessage.All)
            {
                // Copied to a local so each lambda holds its own message.
                var m = qm;
                _lines.Add((m.Label, () => Announcer.SayQuick(m.Name)));
            }

            var stage = Kk.Glass(24f, 0.5f);
            KkUi.Place(stage, 122f, 96f, 600f, 210f);
            stage.style.alignItems = Align.Center;
            stage.style.justifyContent = Justify.Center;

            _now = Kk.Text("", 54f, KkFont.Body, KkColors.TextPrimary, TextAnchor.MiddleCenter);
            _now.style.width = 560f;
            _now.style.height = 100f;
            Kk.Fit(_now);
            stage.Add(_now);

            _count = Kk.Text("", 14f, KkFont.Number, KkColors.Gold300, TextAnchor.MiddleCenter);
            _count.languageDirection = UnityEngine.UIElements.LanguageDirection.LTR;
            stage.Add(_count);
            Root.Add(stage);

            var note = Kk.Text(T("emotes.voice_tour_note"), 13f, KkFont.Number, KkColors.TextSecondary, TextAnchor.MiddleCenter);
            KkUi.Place(note, 122f, 320f, 600f, 30f);
            Root.Add(note);

            // The first line starts 0.6 s after the screen is built.
            _at = Time.time + 0.6f;
            Root.schedule.Execute(() =>
            {
                // Does nothing once the screen is gone or every line has played; the scheduled
                // item itself keeps firing.
                if (!Alive || _i >= _lines.Count) return;
                if (Time.time >= _at) Next();
            }).Every(16);
        }

        private void Next()
        {
            if (!Alive) return;
            _i++;
            if (_i >= _lines.Count) return;                     // finished - stays open

            var (text, say) = _lines[_i];
            _now.text = text;
            _count.text = $"{_i + 1} / {_lines.Count}";
            KkMotion.Pop(_now, 0f, 0.86f, 0.26f);
            say();
            // The next line is due Gap seconds after this one starts, whatever the clip length.
            // Example: a line spoken at t=10 schedules the next at 11.7.
            _at = Time.time + Gap;
        }
    }
}
