// Stand-in for Unity's Time: game time advances 1/60 s per frame run by EngineLoop.
namespace UnityEngine
{
    /// <summary>Frame time: every clock advances by the frame's game time, so runs repeat.</summary>
    public static class Time
    {
        internal static double s_Time;
        internal static double s_Unscaled;
        static float s_DeltaTime;
        static float s_UnscaledDeltaTime;
        static float s_TimeScale = 1f;

        public static float time
        {
            get { return (float)s_Time; }
        }

        public static float unscaledTime
        {
            get { return (float)s_Unscaled; }
        }

        public static float deltaTime
        {
            get { return s_DeltaTime; }
        }

        public static float unscaledDeltaTime
        {
            get { return s_UnscaledDeltaTime; }
        }

        public static int frameCount { get; private set; }

        public static float realtimeSinceStartup
        {
            // Summed unscaled frame time here, not a wall clock as in Unity, so it moves only when
            // Advance runs.
            get { return (float)s_Unscaled; }
        }

        public static double realtimeSinceStartupAsDouble
        {
            get { return s_Unscaled; }
        }

        public static float timeScale
        {
            get { return s_TimeScale; }
            set { s_TimeScale = value; }
        }

        internal static void Advance(float dt)
        {
            frameCount++;
            s_UnscaledDeltaTime = dt;
            s_DeltaTime = dt * s_TimeScale;
            s_Unscaled += dt;
            s_Time += s_DeltaTime;
        }

        internal static void ResetTime()
        {
            s_Time = 0;
            s_Unscaled = 0;
            s_DeltaTime = 0f;
            s_UnscaledDeltaTime = 0f;
            s_TimeScale = 1f;
            frameCount = 0;
        }
    }
}
