/*
 * Receives each non-None haptic that Feedback passes on while haptics are enabled.
 */
using UnityEngine;

namespace Fenverel.Core.Audio
{
    public static class Haptics
    {
        public static void Play(Haptic haptic)
        {
        }
    }
}
