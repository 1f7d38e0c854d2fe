// Stand-in for UnityEngine.Time: real elapsed time, advanced by the player loop once a frame.
using System.Diagnostics;

namespace UnityEngine
{
    public static partial class Time
    {
        static Stopwatch sClock = Stopwatch.StartNew();
        static double sTime, sUnscaledTime, sDelta, sUnscaledDelta, sFrameStart;

        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float time { get { return (float)sTime; } }
        public static double timeAsDouble { get { return sTime; } }
        public static float deltaTime { get { return (float)sDelta; } }
        public static float unscaledTime { get { return (float)sUnscaledTime; } }
        public static double unscaledTimeAsDouble { get { return sUnscaledTime; } }
        public static float unscaledDeltaTime { get { return (float)sUnscaledDelta; } }
        public static float realtimeSinceStartup { get { return (float)sClock.Elapsed.TotalSeconds; } }
        public static double realtimeSinceStartupAsDouble { get { return sClock.Elapsed.TotalSeconds; } }

        // Called by the player at the start of every frame.
        internal static void BeginFrame()
        {
            double aNow = sClock.Elapsed.TotalSeconds;
            // Unity reports the fixed step (0.02 s) as the first frame's delta, not 0.
            sUnscaledDelta = frameCount == 0 ? 0.02 : aNow - sFrameStart;
            sFrameStart = aNow;
            sUnscaledTime += sUnscaledDelta;
            sDelta = sUnscaledDelta * timeScale;
            sTime += sDelta;
            frameCount++;
        }

        internal static void Reset()
        {
            sClock = Stopwatch.StartNew();
            sTime = sUnscaledTime = sDelta = sUnscaledDelta = sFrameStart = 0;
            frameCount = 0;
            timeScale = 1f;
        }
    }
}
