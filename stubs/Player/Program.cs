// Stand-in for the Unity player: loads the scene, runs the player loop at 60 frames a second in real time, and reads typed commands on standard input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using UnityEngine;

namespace Fenverel.Player
{
    public static class Program
    {
        const double FrameSeconds = 1.0 / 60.0;
        static bool started, focused;
        // The voice engine (001), the store (003) and the host services register themselves at startup; naming their types loads them.
        static readonly Type[] parts = { typeof(Fenverel.Core.Voice.LiveKitVoiceEngine), typeof(Fenverel.Store.UnityIapStore), typeof(Fenverel.Host.DevicePush) };

        public static int Main(string[] args)
        {
            Boot();
            // Ctrl+C closes the player like its window: the loop ends and the app gets OnApplicationQuit.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; Application.Quit(); };
            var commands = new ConcurrentQueue<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) commands.Enqueue(line);
            }) { IsBackground = true, Name = "stdin" };
            reader.Start();

            var clock = Stopwatch.StartNew();
            double next = 0;
            float waitUntil = -1f;
            while (!StubLoop.QuitRequested)
            {
                while (Time.unscaledTime >= waitUntil && !StubLoop.QuitRequested && commands.TryDequeue(out var line))
                {
                    var output = Execute(line, out var wait);
                    if (output != null) { Console.Out.Write(output); Console.Out.Flush(); }
                    if (wait > 0f) waitUntil = Time.unscaledTime + wait;
                }
                if (StubLoop.QuitRequested) break;

                Frame();
                next += FrameSeconds;
                double ahead = next - clock.Elapsed.TotalSeconds;
                if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
                else if (ahead < -0.25) next = clock.Elapsed.TotalSeconds;
            }
            StubLoop.SendApplicationQuit();
            Console.Out.Flush();
            return StubLoop.ExitCode;
        }

        /// <summary>Starts the player on the calling thread: a development build, startup methods, then the scene.</summary>
        public static void Boot()
        {
            if (started) return;
            started = true;
            UnityEngine.Debug.isDebugBuild = true;
            StubLoop.Install();
            StubLoop.RunStartupBeforeScene();
            Scene.Build();
            StubLoop.RunStartupAfterScene();
        }

        /// <summary>Runs one frame; after the first, the player gains focus and is unpaused, as on a device.</summary>
        public static void Frame()
        {
            StubLoop.RunFrame();
            if (focused) return;
            focused = true;
            StubLoop.SendApplicationFocus(true);
            StubLoop.SendApplicationPause(false);
        }

        /// <summary>Runs the given seconds of frames at once, without waiting for the real clock.</summary>
        public static void Run(float seconds)
        {
            float until = Time.unscaledTime + seconds;
            while (Time.unscaledTime < until && !StubLoop.QuitRequested) Frame();
        }

        /// <summary>Runs one typed command and returns what it prints; `wait` hands back its seconds instead.</summary>
        public static string Execute(string line, out float waitSeconds)
        {
            waitSeconds = 0f;
            line = line.Trim();
            if (line.Length == 0) return null;
            int space = line.IndexOf(' ');
            string verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (verb)
            {
                case "screen":
                    return Ui.Screen() + "--\n";
                case "tap":
                    return (Ui.Tap(rest) ?? "tap: nothing visible shows \"" + rest + "\"") + "\n";
                case "drag":
                    return (Ui.Drag(rest) ?? "drag: give X1 Y1 X2 Y2, from a point where something is drawn") + "\n";
                case "cards":
                    return Ui.Cards() + "--\n";
                case "type":
                    return (Ui.Type(rest) ?? "type: no visible text field") + "\n";
                case "key":
                    return (Ui.Key(rest) ?? "key: unknown key \"" + rest + "\"") + "\n";
                case "wait":
                    if (float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out waitSeconds) && waitSeconds >= 0f) return null;
                    waitSeconds = 0f;
                    return "wait: give seconds, e.g. wait 1.5\n";
                case "quit":
                    Application.Quit();
                    return null;
                default:
                    return "commands: screen | cards | tap TEXT | drag X1 Y1 X2 Y2 | type TEXT | key escape | wait S | quit\n";
            }
        }
    }
}
