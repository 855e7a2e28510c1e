// Stand-in for the Unity engine (UnityEngine.Time): headless, written from the scripts' calls.
// Every clock is the simulated one that Engine.Step advances; timeScale scales deltaTime and time.
namespace UnityEngine
{
    public static class Time
    {
        internal static double s_Time;          // scaled
        internal static double s_Unscaled;

        public static float time { get { return (float)s_Time; } }
        public static float unscaledTime { get { return (float)s_Unscaled; } }
        public static float realtimeSinceStartup { get { return (float)s_Unscaled; } }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static int frameCount { get; internal set; }

        internal static void ResetClock()
        {
            s_Time = s_Unscaled = 0;
            deltaTime = unscaledDeltaTime = 0f;
            timeScale = 1f;
            frameCount = 0;
        }
    }
}
