// Stand-in for the Unity engine: Time, advanced by the host loop one frame at a time.
namespace UnityEngine
{
    public static partial class Time
    {
        internal static double timeValue;
        internal static double fixedTimeValue;
        internal static double unscaledTimeValue;
        internal static float deltaTimeValue;
        internal static float unscaledDeltaTimeValue;
        internal static int frameCountValue;
        internal static bool inFixedStep;
        // Float steps add up with rounding errors; waits and fixed steps that are due within this count as due.
        internal const double Tolerance = 1e-5;
        private static float fixedDeltaTimeValue = 0.02f;

        // Inside FixedUpdate, time and deltaTime report the fixed step, as in Unity.
        public static float time => inFixedStep ? (float)fixedTimeValue : (float)timeValue;
        public static double timeAsDouble => inFixedStep ? fixedTimeValue : timeValue;
        public static float deltaTime => inFixedStep ? fixedDeltaTimeValue : deltaTimeValue;
        public static float fixedTime => (float)fixedTimeValue;
        public static float unscaledTime => (float)unscaledTimeValue;
        public static float unscaledDeltaTime => unscaledDeltaTimeValue;
        public static int frameCount => frameCountValue;
        public static float timeScale { get; set; } = 1f;

        public static float fixedDeltaTime
        {
            get => fixedDeltaTimeValue;
            set => fixedDeltaTimeValue = value > 0.0001f ? value : 0.0001f;
        }

        internal static void Reset()
        {
            timeValue = fixedTimeValue = unscaledTimeValue = 0.0;
            deltaTimeValue = unscaledDeltaTimeValue = 0f;
            frameCountValue = 0;
            inFixedStep = false;
            fixedDeltaTimeValue = 0.02f;
            timeScale = 1f;
        }
    }
}
