// Stand-in for the Unity engine: Time, advanced by EngineLoop.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// Widened from the float time, without Unity's double precision.
        /// </summary>
        public static double timeAsDouble => time;
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float fixedTime { get; internal set; }
        /// <summary>
        /// Unity smooths this over frames; here it is deltaTime unchanged.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static double realtimeSinceStartupAsDouble => realtimeSinceStartup;
        public static float timeSinceLevelLoad { get; internal set; }
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static bool inFixedTimeStep { get; internal set; }

        internal static void Reset()
        {
            // A new scene: the clocks since the game's start (time, frameCount, ...) keep running.
            deltaTime = unscaledDeltaTime = timeSinceLevelLoad = 0f;
            fixedDeltaTime = 0.02f; timeScale = 1f; inFixedTimeStep = false;
        }
    }
}
