// Stand-in for UnityEngine's Time: the clocks the frame loop (EngineLoop) advances. Inside a fixed step,
// time and deltaTime read the fixed clock, as in Unity. The "real" clock is the unscaled simulated one.
namespace UnityEngine
{
    public static class Time
    {
        internal static double _time;
        internal static double _unscaledTime;
        internal static double _fixedTime;
        internal static double _realtime;
        internal static float _deltaTime;
        internal static float _unscaledDeltaTime;
        internal static int _frameCount;
        internal static bool _inFixedStep;
        private static float _timeScale = 1f;

        public static float time => (float)timeAsDouble;

        public static double timeAsDouble => _inFixedStep ? _fixedTime : _time;

        public static float deltaTime => _inFixedStep ? fixedDeltaTime : _deltaTime;

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static float fixedTime => (float)_fixedTime;

        public static float unscaledTime => (float)_unscaledTime;

        public static float unscaledDeltaTime => _unscaledDeltaTime;

        public static float timeScale
        {
            get { return _timeScale; }
            set { _timeScale = value < 0f ? 0f : value; }
        }

        public static int frameCount => _frameCount;

        public static float realtimeSinceStartup => (float)_realtime;

        public static double realtimeSinceStartupAsDouble => _realtime;

        // One frame of dt seconds (unscaled).
        internal static void BeginFrame(float dt)
        {
            _frameCount++;
            _unscaledDeltaTime = dt;
            _deltaTime = dt * _timeScale;
            _unscaledTime += dt;
            _realtime += dt;
            _time += _deltaTime;
        }
    }
}
