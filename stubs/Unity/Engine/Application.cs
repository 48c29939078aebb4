// Stand-in for UnityEngine.Application, Screen, SleepTimeout, QualitySettings and RuntimePlatform.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17 }
    public enum UserAuthorization { WebCam = 1, Microphone = 2 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event Action<string> deepLinkActivated;
        public static event Action quitting;

        /// <summary>
        /// isEditor is fixed at false and isPlaying at true here, while Unity reports the context
        /// it is actually running in.
        /// </summary>
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isFocused => focused;
        internal static bool focused = true;
        public static string version { get; set; } = "1.0";
        public static string absoluteURL { get; set; } = "";
        public static int targetFrameRate { get; set; } = -1;
        public static RuntimePlatform platform { get; set; } =
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        public static string persistentDataPath => Folder("persistent");
        public static string temporaryCachePath => Folder("cache");
        public static string dataPath => Folder("data");

        static string Folder(string name)
        {
            var path = Path.Combine(StubLoop.DataFolder, name);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Prints the address to the console instead of opening it, as Unity would.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("[OpenURL] " + url);

        public static void Quit() => Quit(0);
        /// <summary>
        /// Only records the exit code and a quit request for StubLoop to act on; Unity's Quit shuts
        /// the player down.
        /// </summary>
        public static void Quit(int exitCode)
        {
            StubLoop.ExitCode = exitCode;
            StubLoop.QuitRequested = true;
        }

        public static AsyncOperation RequestUserAuthorization(UserAuthorization mode) => AsyncOperation.Done();
        public static bool HasUserAuthorization(UserAuthorization mode) => mode != UserAuthorization.Microphone || !StubLoop.MicrophoneRefused;

        internal static void RaiseQuitting() => quitting?.Invoke();

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            var handler = logMessageReceived;
            if (handler == null) return;
            if (StubLoop.IsMainThread) handler(condition, stackTrace, type);
            else StubLoop.Post(() => handler(condition, stackTrace, type));
        }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1080;
        public static int height { get; set; } = 1920;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
        public static Rect safeArea => new Rect(0f, 0f, width, height);
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
    }
}
