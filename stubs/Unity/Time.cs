// Stand-in for UnityEngine.Time: frame and fixed-step clocks, advanced by the frame loop
// (UnityEngine.StandIn.Engine.Frame). Real time is the sum of the frames' unscaled steps.
namespace UnityEngine
{
    public static class Time
    {
        private static float _deltaTime;

        public static float deltaTime => EngineWorld.InFixedStep ? fixedDeltaTime : _deltaTime;

        public static float unscaledDeltaTime { get; private set; }

        /// <summary>
        /// Game code can only read it here, while Unity also lets fixedDeltaTime be set.
        /// </summary>
        public static float fixedDeltaTime { get; private set; } = 0.02f;

        public static float time { get; private set; }

        public static float fixedTime { get; internal set; }

        public static float unscaledTime { get; private set; }

        public static double realtimeSinceStartupAsDouble { get; private set; }

        public static int frameCount { get; private set; }

        /// <summary>
        /// Any value is taken here, while Unity refuses a negative timeScale.
        /// </summary>
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float unscaledStep)
        {
            frameCount++;
            unscaledDeltaTime = unscaledStep;
            _deltaTime = unscaledStep * timeScale;
            time += _deltaTime;
            unscaledTime += unscaledStep;
            realtimeSinceStartupAsDouble += unscaledStep;
        }

        internal static void Reset()
        {
            _deltaTime = 0f;
            unscaledDeltaTime = 0f;
            fixedDeltaTime = 0.02f;
            time = 0f;
            fixedTime = 0f;
            unscaledTime = 0f;
            realtimeSinceStartupAsDouble = 0d;
            frameCount = 0;
            timeScale = 1f;
        }
    }
}
