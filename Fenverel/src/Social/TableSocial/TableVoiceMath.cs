/*
 * Computes the per-peer voice volume and the master volume caption, clamping every level to 0..1
 * first.
 */
using System;

namespace Fenverel.Social.TableSocial
{
    /// <summary>The voice settings' pure arithmetic, kept off the controller and widget so it is testable.</summary>
    public static class TableVoiceMath
    {
        public const float DefaultMaster = 0.8f;

        /// <summary>
        ///     What reaches the decoder for one peer: their mute and their own level, under the shared master.
        /// </summary>
        public static float Effective(bool muted, float seatVolume, float master)
        {
            // Example: seat 1.5 and master 0.8 give 1 × 0.8 = 0.8; muted gives 0 whatever the
            // levels.
            return muted ? 0f : Clamp01(seatVolume) * Clamp01(master);
        }

        /// <summary>The master level as its caption: "85%".</summary>
        public static string Percent(float master)
        {
            // Example: 1.2 clamps to 1 and shows "100%".
            return (int)Math.Round(Clamp01(master) * 100f, MidpointRounding.AwayFromZero) + "%";
        }

        private static float Clamp01(float v)
        {
            return v < 0f ? 0f : v > 1f ? 1f : v;
        }
    }
}
