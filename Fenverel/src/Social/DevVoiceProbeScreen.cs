/*
 * Lays out a glass panel with a monospace label, then runs a scripted voice session when the
 * screen is entered. The session reads a credentials file named by an environment variable,
 * creates an engine, connects, opens the microphone for twenty seconds, closes it, waits two
 * seconds and disconnects. Every step and every engine snapshot goes through Line, which writes to
 * the console and to a shared buffer that the label shows. OnDispose disconnects whatever engine
 * the run created.
 */
using System.Collections.Generic;
using System.Text;

using Fenverel.Core.Json;
using Fenverel.Core.UI;
using Fenverel.Core.Voice;
using Fenverel.Shell;

using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social
{
    /// <summary>
    /// Joins a voice room and reports what it sees — the connection state, the microphone, the peers.
    /// <c>KK_VOICE_PROBE</c> names a JSON file holding <c>url</c> and <c>token</c>.
    /// </summary>
    public sealed class DevVoiceProbeScreen : ShellScreen
    {
        /// <summary>
        /// Holds every line written so far, so the label always shows the whole log and not just
        /// the newest line.
        /// </summary>
        readonly StringBuilder _lines = new();
        Label _log;
        IVoiceEngine _voice;

        public override void Build()
        {
            var panel = KkUi.Glass(18, null, 1);
            Kk.Abs(panel, 44, 20, 756, 350);
            panel.style.paddingLeft = 16;
            panel.style.paddingTop = 12;
            _log = Kk.Text("voice probe…", 12, KkFont.Mono, KkColors.TextPrimary, TextAnchor.UpperLeft, true);
            // Forces left-to-right layout for the log text, whatever the surrounding UI direction.
            _log.languageDirection = LanguageDirection.LTR;
            panel.Add(_log);
            Root.Add(panel);
        }

        public override void OnEnter() => Run();

        void Line(string s)
        {
            Debug.Log("[VoiceProbe] " + s);
            _lines.AppendLine(s);
            // Once the screen is no longer alive, lines still reach the console and the buffer but
            // not the label.
            if (Alive) _log.text = _lines.ToString();
        }

        /// <summary>
        /// Any exception in the sequence becomes a log line. Because the method is async void, no
        /// caller could observe the exception otherwise.
        /// </summary>
        async void Run()
        {
            try
            {
                var path = System.Environment.GetEnvironmentVariable("KK_VOICE_PROBE");
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) { Line("no KK_VOICE_PROBE file"); return; }
                // The credentials file is expected to hold a JSON object. Anything that does not
                // parse to a dictionary gives a null creds and ends the run with a message.
                var creds = VoiceCredentials.From(Json.Parse(System.IO.File.ReadAllText(path)) as Dictionary<string, object>);
                if (creds == null) { Line("bad credentials file"); return; }

                _voice = VoiceModule.Create();
                if (_voice == null) { Line("no voice engine registered"); return; }
                // Subscribes before connecting so that snapshots raised during the connection are
                // logged too.
                _voice.Changed += v => Line("snapshot link=" + v.Link + " mic=" + v.MicOn + " peers=" + v.Peers.Count + " speaking=" + v.Speaking.Count);

                Line("connecting to " + creds.Url);
                await _voice.Connect(creds.Url, creds.Token);
                Line("after connect: " + _voice.Current.Link);
                // If the connection failed, the run stops here and never touches the microphone.
                if (!_voice.Current.Connected) return;

                Line("mic devices: " + string.Join(", ", Microphone.devices));
                var ok = await _voice.SetMicrophone(true);
                Line("mic open → " + ok + " micOn=" + _voice.Current.MicOn);

                await Awaitable.WaitForSecondsAsync(20f);
                // If the screen closed during the twenty-second window, the run returns and leaves
                // teardown to OnDispose.
                if (!Alive) return;
                ok = await _voice.SetMicrophone(false);
                Line("mic closed → " + ok + " micOn=" + _voice.Current.MicOn);

                await Awaitable.WaitForSecondsAsync(2f);
                _voice.Disconnect();
                Line("disconnected: " + _voice.Current.Link);
            }
            catch (System.Exception ex) { Line("error " + ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>
        /// Run can return before an engine is created, so there may be nothing to disconnect.
        /// </summary>
        protected override void OnDispose() => _voice?.Disconnect();
    }
}
