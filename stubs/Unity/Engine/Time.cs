// Stand-in for UnityEngine.Time: player time advanced one frame at a time by StubLoop.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch sinceFrame = Stopwatch.StartNew();
        static double clock, lastRealtime;

        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int captureFramerate { get; set; }
        public static int frameCount { get; private set; }

        // Player clock: one frame's length per frame, plus the real time spent inside the current frame.
        public static double realtimeSinceStartupAsDouble
        {
            get
            {
                lock (sinceFrame)
                {
                    double now = clock + sinceFrame.Elapsed.TotalSeconds;
                    if (now < lastRealtime) now = lastRealtime;
                    lastRealtime = now;
                    return now;
                }
            }
        }
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;

        internal static void Advance()
        {
            // Without captureFramerate each frame counts as 1/60 s here, whereas Unity measures
            // the real time the frame took.
            float dt = captureFramerate > 0 ? 1f / captureFramerate : 1f / 60f;
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
            lock (sinceFrame)
            {
                clock += dt;
                if (clock < lastRealtime) clock = lastRealtime;
                sinceFrame.Restart();
            }
        }
    }
}
