// Stand-in for UnityEngine.Debug: logs to the console and raises Application.logMessageReceived.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        static readonly object gate = new object();
        /// <summary>
        /// Settable here and true by default; in Unity it is read-only.
        /// </summary>
        public static bool isDebugBuild { get; set; } = true;
        public static bool developerConsoleVisible { get; set; }
        public static bool developerConsoleEnabled { get; set; }

        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null", null);
        /// <summary>
        /// The context object is dropped in every overload here.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null", null);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null", null);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? "");
        public static void LogException(Exception exception, Object context) => LogException(exception);

        static void Write(LogType type, string message, string stackTrace)
        {
            lock (gate)
            {
                var w = type == LogType.Log ? Console.Out : Console.Error;
                w.WriteLine(type == LogType.Log ? message : $"[{type}] {message}");
                if (type == LogType.Exception && !string.IsNullOrEmpty(stackTrace)) w.WriteLine(stackTrace);
            }
            Application.RaiseLog(message, stackTrace ?? "", type);
        }
    }
}
