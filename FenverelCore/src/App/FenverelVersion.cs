/*
 * Holds the release version string, the store build code and the build number to report. That
 * number is Build unless a dev build overrides it from the command line or the environment; it is
 * worked out on first read and then cached.
 */
using System;
using UnityEngine;

namespace Fenverel.Core.App
{
    /// <summary>The shared version: one number for every title.</summary>
    public static class FenverelVersion
    {
        /// <summary>Release semver.</summary>
        public const string Version = "1.2.16";

        /// <summary>The store's version code.</summary>
        public const int Build = 65;

        /// <summary>The platform name the server keys its version policy and headers by.</summary>
        public static string Platform => Application.platform == RuntimePlatform.IPhonePlayer ? "ios"
            : Application.platform == RuntimePlatform.Android ? "android" : "other";

        /// <summary>
        /// Zero until the first read and always positive after it, since both Build and any
        /// accepted override are positive.
        /// </summary>
        private static int _reported;

        /// <summary>The build number this product reports. A dev build may override it with the launch argument
        /// -kk-as-build N or the environment variable KK_AS_BUILD; anything that is not a positive number is ignored.</summary>
        public static int Reported
        {
            get
            {
                if (_reported > 0) return _reported;
                _reported = Build;
                if (Fenverel.Core.Platform.DevBuild.Allowed)
                {
                    // The launch argument wins over the environment variable.
                    var args = Environment.GetCommandLineArgs();
                    var index = Array.IndexOf(args, "-kk-as-build");
                    // Example: the arguments -kk-as-build 70 give 70. With no flag, or with the
                    // flag as the last argument, KK_AS_BUILD is read instead, and text, zero or a
                    // negative number give Build.
                    if (!int.TryParse(index >= 0 && index + 1 < args.Length ? args[index + 1] : Environment.GetEnvironmentVariable("KK_AS_BUILD"), out var v) || v <= 0) v = Build;
                    _reported = v;
                }
                return _reported;
            }
        }
    }
}
