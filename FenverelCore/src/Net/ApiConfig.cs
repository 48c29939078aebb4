/*
 * Picks the server address, using a development override from the command line or environment when
 * the build permits one. It also holds the timeout, storage keys and paths that the network code
 * shares.
 */
using System;

namespace Fenverel.Core.Net
{
    public static class ApiConfig
    {
        public const string Production = "https://api.game-service.example";

        static string _devBase;
        public static string BaseUrl => _devBase ?? Production;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ReadDevBase()
        {
            // Cleared first so an override from an earlier play session never carries over, even
            // when the build disallows one.
            _devBase = null;
            if (!Platform.DevBuild.Allowed) return;
            _devBase = DevBase(Environment.GetCommandLineArgs(), Environment.GetEnvironmentVariable("KK_API"));
            if (_devBase != null) UnityEngine.Debug.LogWarning("[Api] development API: " + _devBase);
        }

        public static string DevBase(string[] args, string env)
        {
            // The flag needs a following argument, and its last occurrence wins. The environment
            // variable is used only when the flag is absent or blank.
            string raw = null;
            if (args != null)
                for (int i = 0; i < args.Length - 1; i++)
                    if (args[i] == "-kk-api") raw = args[i + 1];
            if (string.IsNullOrWhiteSpace(raw)) raw = env;
            if (string.IsNullOrWhiteSpace(raw)) return null;

            // Surrounding spaces and trailing slashes are removed. A value without an http or
            // https scheme yields null, so BaseUrl falls back to production.
            raw = raw.Trim().TrimEnd('/');
            if (!raw.StartsWith("http://", StringComparison.Ordinal)
                && !raw.StartsWith("https://", StringComparison.Ordinal)) return null;
            return raw;
        }
        public const int TimeoutSeconds = 12;

        public const string SecureAccess = "kk.auth.access";
        public const string SecureRefresh = "kk.auth.refresh";
        public const string PrefsDeviceId = "auth.deviceId.v1";

        public const string PathRefresh = "/auth/refresh";

        /// <summary>
        /// A path as the API returns it, absolute against the API. A full URL passes through.
        /// </summary>
        public static string FileUrl(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            // Paths are appended with no separator, so they must start with a slash.
            return path.StartsWith("http", StringComparison.Ordinal) ? path : BaseUrl + path;
        }
    }
}
