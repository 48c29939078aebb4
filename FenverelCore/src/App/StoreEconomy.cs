/*
 * Decides once per launch whether play runs without stakes, with a test override that is checked
 * on every read and never cached.
 */
namespace Fenverel.Core.App
{
    using System;

    /// <summary>The "ship without stakes" switch.</summary>
    public static class StoreEconomy
    {
        /// <summary>
        /// Set it to force the answer; setting it back to null restores the launch-time value.
        /// </summary>
        public static bool? ForTests;

        /// <summary>Read once per launch: the command-line scan never runs per frame.</summary>
        private static bool? _preview;

        /// <summary>Ship without stakes: forced by tests, or in a dev build turned on by the launch argument
        /// -kk-no-stakes or the environment variable KK_NO_STAKES=1. Always false otherwise.</summary>
        public static bool NoStakes
        {
            get
            {
                if (ForTests.HasValue) return ForTests.Value;
                if (_preview == null)
                {
                    // Only dev builds read launch arguments or environment variables.
                    _preview = false;
                    // In any other build the cached value stays false.
                    if (Platform.DevBuild.Allowed)
                    {
                        var args = Environment.GetCommandLineArgs();
                        _preview = Array.IndexOf(args, "-kk-no-stakes") >= 0
                            || Environment.GetEnvironmentVariable("KK_NO_STAKES") == "1";
                    }
                }
                return _preview.Value;
            }
        }
    }
}
