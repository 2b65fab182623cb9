// Stand-in for UnityEngine's ParticleSystem (with its modules, MinMaxCurve, MinMaxGradient, Burst, EmitParams and
// enums) and ParticleSystemRenderer. The modules are views that read and write the system's own fields. Nothing is
// drawn, but the particle count is really kept on the game clock (Time.time): emission by rate and bursts, each
// particle living its start lifetime, up to maxParticles; Play/Stop/Pause/Clear/Simulate/Emit act on it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemCurveMode
    {
        Constant = 0,
        Curve = 1,
        TwoCurves = 2,
        TwoConstants = 3
    }

    public enum ParticleSystemGradientMode
    {
        Color = 0,
        Gradient = 1,
        TwoColors = 2,
        TwoGradients = 3,
        RandomColor = 4
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4,
        Box = 5,
        Mesh = 6,
        ConeVolume = 8,
        Circle = 10,
        SingleSidedEdge = 12,
        MeshRenderer = 13,
        SkinnedMeshRenderer = 14,
        BoxShell = 15,
        BoxEdge = 16,
        Donut = 17,
        Rectangle = 18
    }

    public enum ParticleSystemScalingMode
    {
        Hierarchy = 0,
        Local = 1,
        Shape = 2
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
        Stretch = 1,
        HorizontalBillboard = 2,
        VerticalBillboard = 3,
        Mesh = 4,
        None = 5
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // Simulation steps are at most this long, so particles born and dead within one long frame are counted right.
        private const float Step = 0.02f;

        // ---- main module
        internal float _duration = 5f;
        internal bool _loop = true;
        internal bool _playOnAwake = true;
        internal MinMaxCurve _startDelay = 0f;
        internal MinMaxCurve _startLifetime = 5f;
        internal MinMaxCurve _startSpeed = 5f;
        internal MinMaxCurve _startSize = 1f;
        internal MinMaxGradient _startColor = Color.white;
        internal MinMaxCurve _gravityModifier = 0f;
        internal ParticleSystemSimulationSpace _simulationSpace = ParticleSystemSimulationSpace.Local;
        internal ParticleSystemScalingMode _scalingMode = ParticleSystemScalingMode.Local;
        internal int _maxParticles = 1000;

        // ---- emission module (the burst array is replaced, never changed in place)
        internal bool _emissionEnabled = true;
        internal MinMaxCurve _rateOverTime = 10f;
        internal Burst[] _bursts = new Burst[0];

        // ---- shape module
        internal bool _shapeEnabled = true;
        internal ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        internal float _radius = 1f;
        internal float _angle = 25f;
        internal float _radiusThickness = 1f;
        internal float _arc = 360f;
        internal Vector3 _shapeRotation = Vector3.zero;
        internal Vector3 _shapeScale = Vector3.one;

        // ---- colour, size and velocity over lifetime
        internal bool _colorOverLifetimeEnabled;
        internal MinMaxGradient _colorOverLifetime = Color.white;
        internal bool _sizeOverLifetimeEnabled;
        internal MinMaxCurve _sizeOverLifetime = 1f;
        internal bool _velocityOverLifetimeEnabled;
        internal ParticleSystemSimulationSpace _velocitySpace = ParticleSystemSimulationSpace.Local;
        internal MinMaxCurve _velocityX = 0f;
        internal MinMaxCurve _velocityY = 0f;
        internal MinMaxCurve _velocityZ = 0f;

        // ---- playback. Valid for the instance _stateFor only: a copy of this component starts afresh.
        private int _stateFor;
        private bool _autoPending;
        private bool _playing;
        private bool _paused;
        private bool _emitting;
        private float _time;          // playback time since Play, start delay included
        private float _delay;         // the start delay drawn at Play
        private float _clock;         // particle clock: runs unless paused
        private float _lastSync;      // Time.time of the last update
        private float _rateCarry;     // fractional particles owed by the rate
        private int _emittedTotal;    // drives the spread of lifetimes and counts between their min and max
        private List<float> _deaths = new List<float>();

        public MainModule main
        {
            get { return new MainModule(this); }
        }

        public EmissionModule emission
        {
            get { return new EmissionModule(this); }
        }

        public ShapeModule shape
        {
            get { return new ShapeModule(this); }
        }

        public ColorOverLifetimeModule colorOverLifetime
        {
            get { return new ColorOverLifetimeModule(this); }
        }

        public SizeOverLifetimeModule sizeOverLifetime
        {
            get { return new SizeOverLifetimeModule(this); }
        }

        public VelocityOverLifetimeModule velocityOverLifetime
        {
            get { return new VelocityOverLifetimeModule(this); }
        }

        public bool isPlaying
        {
            get
            {
                Sync();
                return _playing;
            }
        }

        public bool isPaused
        {
            get
            {
                Sync();
                return _paused;
            }
        }

        public bool isStopped
        {
            get
            {
                Sync();
                return !_playing && !_paused;
            }
        }

        public int particleCount
        {
            get
            {
                Sync();
                return _deaths.Count;
            }
        }

        // The playback position: seconds since the start of the current cycle.
        public float time
        {
            get
            {
                Sync();
                float t = Math.Max(0f, _time - _delay);
                return _loop && _duration > 0f ? t % _duration : Math.Min(t, _duration);
            }
            set
            {
                Sync();
                _time = _delay + Math.Max(0f, value);
            }
        }

        public void Play()
        {
            Play(true);
        }

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.PlayOne();
            }
        }

        public void Stop()
        {
            Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        public void Stop(bool withChildren)
        {
            Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        }

        // Emission ends at once; the particles already out live on, unless they are cleared too.
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.Sync();
                ps._autoPending = false;
                ps._playing = false;
                ps._paused = false;
                ps._emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    ps._deaths.Clear();
                }
            }
        }

        public void Pause()
        {
            Pause(true);
        }

        public void Pause(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.Sync();
                if (ps._playing)
                {
                    ps._playing = false;
                    ps._paused = true;
                }
            }
        }

        public void Clear()
        {
            Clear(true);
        }

        public void Clear(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.Sync();
                ps._deaths.Clear();
            }
        }

        public void Simulate(float t)
        {
            Simulate(t, true, true, true);
        }

        public void Simulate(float t, bool withChildren)
        {
            Simulate(t, withChildren, true, true);
        }

        public void Simulate(float t, bool withChildren, bool restart)
        {
            Simulate(t, withChildren, restart, true);
        }

        // Fast-forwards by t seconds (from the start when restart is set, or when it was stopped) and leaves the
        // system paused there, as Unity does.
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            // fixedTimeStep is ignored here: the time is always cut into steps of at most Step,
            // while Unity steps by Time.fixedDeltaTime when fixedTimeStep is set.
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.Sync();
                ps._autoPending = false;
                if (restart || (!ps._playing && !ps._paused))
                {
                    ps._deaths.Clear();
                    ps.Restart();
                }
                ps._playing = true;
                ps._paused = false;
                ps.Advance(Math.Max(0f, t));
                if (ps._playing)
                {
                    ps._playing = false;
                    ps._paused = true;
                }
            }
        }

        public void Emit(int count)
        {
            Sync();
            for (int i = 0; i < count; i++)
            {
                Spawn(Pick(_startLifetime));
            }
        }

        public void Emit(EmitParams emitParams, int count)
        {
            Sync();
            for (int i = 0; i < count; i++)
            {
                // Only startLifetime from the EmitParams is used here; position, velocity,
                // startSize and startColor are kept on the struct but have no effect, while Unity
                // gives them to the emitted particles.
                Spawn(emitParams.HasLifetime ? emitParams.startLifetime : Pick(_startLifetime));
            }
        }

        private List<ParticleSystem> Systems(bool withChildren)
        {
            List<ParticleSystem> list = new List<ParticleSystem> { this };
            if (withChildren)
            {
                foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (ps != this && ps.gameObject.activeInHierarchy)
                    {
                        list.Add(ps);
                    }
                }
            }
            return list;
        }

        private void PlayOne()
        {
            Sync();
            _autoPending = false;
            if (_paused)
            {
                _paused = false;
                _playing = true;
                return;
            }
            if (_playing)
            {
                return;
            }
            Restart();
            _playing = true;
        }

        private void Restart()
        {
            _time = 0f;
            _rateCarry = 0f;
            _emitting = true;
            _delay = Math.Max(0f, Pick(_startDelay));
        }

        // Brings the playback up to Time.time. A system met for the first time (or copied from another) starts
        // empty, and plays if it plays on awake and its object is active.
        private void Sync()
        {
            float now = Time.time;
            int id = GetInstanceID();
            if (_stateFor != id)
            {
                _stateFor = id;
                _deaths = new List<float>();
                _playing = false;
                _paused = false;
                _emitting = false;
                _clock = 0f;
                _emittedTotal = 0;
                _lastSync = now;
                _autoPending = _playOnAwake;
            }
            if (_autoPending && gameObject.activeInHierarchy)
            {
                _autoPending = false;
                Restart();
                _playing = true;
            }
            float dt = now - _lastSync;
            _lastSync = now;
            if (dt > 0f)
            {
                Advance(dt);
            }
        }

        // Moves the particle clock on by dt (and the playback, while playing). Only emitting spans are stepped; a
        // looping system skips what lies further back than any particle now alive can have been born.
        private void Advance(float dt)
        {
            if (_paused)
            {
                return;
            }
            if (_playing && _emitting && _loop)
            {
                float skip = dt - (_duration + LongestLifetime() + Step);
                if (skip > 0f)
                {
                    _clock += skip;
                    _time += skip;
                    dt -= skip;
                }
            }
            while (dt > 0f)
            {
                if (_playing && _emitting)
                {
                    float step = Math.Min(Step, dt);
                    dt -= step;
                    EmitOver(_time, _time + step);
                    _clock += step;
                    _time += step;
                }
                else
                {
                    _clock += dt;
                    if (_playing)
                    {
                        _time += dt;
                    }
                    dt = 0f;
                }
                _deaths.RemoveAll(d => d <= _clock);
                if (_playing && !_loop && _time - _delay >= _duration)
                {
                    _emitting = false;
                    if (_deaths.Count == 0)
                    {
                        _playing = false;
                    }
                }
            }
        }

        private float LongestLifetime()
        {
            float longest = 0f;
            foreach (float d in _deaths)
            {
                longest = Math.Max(longest, d - _clock);
            }
            MinMaxCurve c = _startLifetime;
            switch (c.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    return Math.Max(longest, c.constant);
                case ParticleSystemCurveMode.TwoConstants:
                    return Math.Max(longest, Math.Max(c.constantMin, c.constantMax));
                default:
                    float top = 0f;
                    foreach (AnimationCurve curve in new[] { c.curveMin, c.curveMax })
                    {
                        if (curve != null)
                        {
                            foreach (Keyframe k in curve.keys)
                            {
                                top = Math.Max(top, k.value);
                            }
                        }
                    }
                    return Math.Max(longest, top * Math.Abs(c.curveMultiplier));
            }
        }

        // Emission for the playback span [from, to): the rate, and every burst whose time falls in it.
        private void EmitOver(float from, float to)
        {
            float a = from - _delay;
            float b = to - _delay;
            if (b <= 0f || _duration <= 0f)
            {
                return;
            }
            a = Math.Max(0f, a);
            if (!_loop)
            {
                b = Math.Min(b, _duration);
                if (a >= b)
                {
                    return;
                }
            }
            if (!_emissionEnabled)
            {
                return;
            }
            float rate = Math.Max(0f, _rateOverTime.Value((a % _duration) / _duration, 0.5f));
            _rateCarry += rate * (b - a);
            while (_rateCarry >= 1f)
            {
                _rateCarry -= 1f;
                Spawn(Pick(_startLifetime));
            }
            int first = (int)Math.Floor(a / _duration);
            int last = (int)Math.Floor(b / _duration);
            for (int cycle = first; cycle <= last; cycle++)
            {
                float lo = a - cycle * _duration;
                float hi = b - cycle * _duration;
                foreach (Burst burst in _bursts)
                {
                    // A cycle count of 0 plays the burst once here; in Unity a cycle count of 0
                    // repeats the burst without end.
                    int repeats = Math.Max(1, burst.cycleCount);
                    for (int k = 0; k < repeats; k++)
                    {
                        float at = burst.time + k * burst.repeatInterval;
                        if (at >= _duration && k > 0)
                        {
                            break;
                        }
                        if (at >= lo && at < hi)
                        {
                            int n = (int)Math.Round(Pick(burst.count));
                            for (int i = 0; i < n; i++)
                            {
                                Spawn(Pick(_startLifetime));
                            }
                        }
                    }
                }
            }
        }

        private void Spawn(float lifetime)
        {
            if (_deaths.Count >= _maxParticles || lifetime <= 0f)
            {
                return;
            }
            _deaths.Add(_clock + lifetime);
        }

        // A value of the curve at the current cycle position; two-value forms spread evenly between min and max.
        private float Pick(MinMaxCurve c)
        {
            _emittedTotal++;
            // Unity draws a random value between min and max. Here the value comes from a fixed
            // sequence driven by the emission count, so the same calls always give the same
            // lifetimes and burst counts. For example, an _emittedTotal of 1 gives a spread of
            // about 0.618, and 2 gives about 0.236.
            float spread = (float)(_emittedTotal * 0.6180339887 % 1.0);
            float cycle = _duration > 0f ? Math.Max(0f, _time - _delay) % _duration / _duration : 0f;
            return c.Value(cycle, spread);
        }

        // ----------------------------------------------------------------- value types

        public struct MinMaxCurve
        {
            private ParticleSystemCurveMode _mode;
            private float _curveMultiplier;
            private AnimationCurve _curveMin;
            private AnimationCurve _curveMax;
            private float _constantMin;
            private float _constantMax;

            public MinMaxCurve(float constant)
            {
                _mode = ParticleSystemCurveMode.Constant;
                _curveMultiplier = 0f;
                _curveMin = null;
                _curveMax = null;
                _constantMin = 0f;
                _constantMax = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                _mode = ParticleSystemCurveMode.TwoConstants;
                _curveMultiplier = 0f;
                _curveMin = null;
                _curveMax = null;
                _constantMin = min;
                _constantMax = max;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                _mode = ParticleSystemCurveMode.Curve;
                _curveMultiplier = multiplier;
                _curveMin = null;
                _curveMax = curve;
                _constantMin = 0f;
                _constantMax = 0f;
            }

            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max)
            {
                _mode = ParticleSystemCurveMode.TwoCurves;
                _curveMultiplier = multiplier;
                _curveMin = min;
                _curveMax = max;
                _constantMin = 0f;
                _constantMax = 0f;
            }

            public ParticleSystemCurveMode mode
            {
                get { return _mode; }
                set { _mode = value; }
            }

            public float constant
            {
                get { return _constantMax; }
                set { _constantMax = value; }
            }

            public float constantMin
            {
                get { return _constantMin; }
                set { _constantMin = value; }
            }

            public float constantMax
            {
                get { return _constantMax; }
                set { _constantMax = value; }
            }

            public AnimationCurve curve
            {
                get { return _curveMax; }
                set { _curveMax = value; }
            }

            public AnimationCurve curveMin
            {
                get { return _curveMin; }
                set { _curveMin = value; }
            }

            public AnimationCurve curveMax
            {
                get { return _curveMax; }
                set { _curveMax = value; }
            }

            public float curveMultiplier
            {
                get { return _curveMultiplier; }
                set { _curveMultiplier = value; }
            }

            internal float Value(float time, float lerp)
            {
                switch (_mode)
                {
                    case ParticleSystemCurveMode.Constant:
                        return _constantMax;
                    case ParticleSystemCurveMode.TwoConstants:
                        return _constantMin + (_constantMax - _constantMin) * lerp;
                    case ParticleSystemCurveMode.Curve:
                        return (_curveMax != null ? _curveMax.Evaluate(time) : 0f) * _curveMultiplier;
                    default:
                        float lo = _curveMin != null ? _curveMin.Evaluate(time) : 0f;
                        float hi = _curveMax != null ? _curveMax.Evaluate(time) : 0f;
                        return (lo + (hi - lo) * lerp) * _curveMultiplier;
                }
            }

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }
        }

        public struct MinMaxGradient
        {
            private ParticleSystemGradientMode _mode;
            private Gradient _gradientMin;
            private Gradient _gradientMax;
            private Color _colorMin;
            private Color _colorMax;

            public MinMaxGradient(Color color)
            {
                _mode = ParticleSystemGradientMode.Color;
                _gradientMin = null;
                _gradientMax = null;
                _colorMin = default;
                _colorMax = color;
            }

            public MinMaxGradient(Color min, Color max)
            {
                _mode = ParticleSystemGradientMode.TwoColors;
                _gradientMin = null;
                _gradientMax = null;
                _colorMin = min;
                _colorMax = max;
            }

            public MinMaxGradient(Gradient gradient)
            {
                _mode = ParticleSystemGradientMode.Gradient;
                _gradientMin = null;
                _gradientMax = gradient;
                _colorMin = default;
                _colorMax = default;
            }

            public MinMaxGradient(Gradient min, Gradient max)
            {
                _mode = ParticleSystemGradientMode.TwoGradients;
                _gradientMin = min;
                _gradientMax = max;
                _colorMin = default;
                _colorMax = default;
            }

            public ParticleSystemGradientMode mode
            {
                get { return _mode; }
                set { _mode = value; }
            }

            public Color color
            {
                get { return _colorMax; }
                set { _colorMax = value; }
            }

            public Color colorMin
            {
                get { return _colorMin; }
                set { _colorMin = value; }
            }

            public Color colorMax
            {
                get { return _colorMax; }
                set { _colorMax = value; }
            }

            public Gradient gradient
            {
                get { return _gradientMax; }
                set { _gradientMax = value; }
            }

            public Gradient gradientMin
            {
                get { return _gradientMin; }
                set { _gradientMin = value; }
            }

            public Gradient gradientMax
            {
                get { return _gradientMax; }
                set { _gradientMax = value; }
            }

            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient(color);
            }

            public static implicit operator MinMaxGradient(Gradient gradient)
            {
                return new MinMaxGradient(gradient);
            }
        }

        public struct Burst
        {
            private float _time;
            private MinMaxCurve _count;
            private int _cycleCount;
            private float _repeatInterval;

            public Burst(float _time, short _count)
                : this(_time, new MinMaxCurve(_count))
            {
            }

            public Burst(float _time, MinMaxCurve _count)
            {
                this._time = _time;
                this._count = _count;
                _cycleCount = 1;
                _repeatInterval = 0.01f;
            }

            public float time
            {
                get { return _time; }
                set { _time = value; }
            }

            public MinMaxCurve count
            {
                get { return _count; }
                set { _count = value; }
            }

            public int cycleCount
            {
                get { return _cycleCount; }
                set { _cycleCount = value; }
            }

            public float repeatInterval
            {
                get { return _repeatInterval; }
                set { _repeatInterval = value; }
            }
        }

        // The values given override the module's for the emitted particles; the rest come from the modules.
        public struct EmitParams
        {
            private Vector3 _position;
            private Vector3 _velocity;
            private float _startLifetime;
            private float _startSize;
            private Color32 _startColor;
            private bool _hasLifetime;

            internal bool HasLifetime
            {
                get { return _hasLifetime; }
            }

            public Vector3 position
            {
                get { return _position; }
                set { _position = value; }
            }

            public Vector3 velocity
            {
                get { return _velocity; }
                set { _velocity = value; }
            }

            public float startLifetime
            {
                get { return _startLifetime; }
                set
                {
                    _startLifetime = value;
                    _hasLifetime = true;
                }
            }

            public float startSize
            {
                get { return _startSize; }
                set { _startSize = value; }
            }

            public Color32 startColor
            {
                get { return _startColor; }
                set { _startColor = value; }
            }
        }

        // ----------------------------------------------------------------- modules

        public struct MainModule
        {
            private readonly ParticleSystem _ps;

            internal MainModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            // As in Unity, the duration can only change while the system is not playing.
            public float duration
            {
                get { return _ps._duration; }
                set
                {
                    if (_ps.isPlaying)
                    {
                        Debug.LogWarning("Setting the duration while system is still playing is not supported. Please wait until the system has stopped and all particles have expired or call Stop with ParticleSystemStopBehavior.StopEmittingAndClear to stop the system and clear all particles.");
                        return;
                    }
                    _ps._duration = Math.Max(0.05f, value);
                }
            }

            public bool loop
            {
                get { return _ps._loop; }
                set { _ps._loop = value; }
            }

            public bool playOnAwake
            {
                get { return _ps._playOnAwake; }
                set { _ps._playOnAwake = value; }
            }

            public MinMaxCurve startDelay
            {
                get { return _ps._startDelay; }
                set { _ps._startDelay = value; }
            }

            public MinMaxCurve startLifetime
            {
                get { return _ps._startLifetime; }
                set { _ps._startLifetime = value; }
            }

            public MinMaxCurve startSpeed
            {
                get { return _ps._startSpeed; }
                set { _ps._startSpeed = value; }
            }

            public MinMaxCurve startSize
            {
                get { return _ps._startSize; }
                set { _ps._startSize = value; }
            }

            public MinMaxGradient startColor
            {
                get { return _ps._startColor; }
                set { _ps._startColor = value; }
            }

            public MinMaxCurve gravityModifier
            {
                get { return _ps._gravityModifier; }
                set { _ps._gravityModifier = value; }
            }

            public ParticleSystemSimulationSpace simulationSpace
            {
                get { return _ps._simulationSpace; }
                set { _ps._simulationSpace = value; }
            }

            public ParticleSystemScalingMode scalingMode
            {
                get { return _ps._scalingMode; }
                set { _ps._scalingMode = value; }
            }

            public int maxParticles
            {
                get { return _ps._maxParticles; }
                set { _ps._maxParticles = Math.Max(0, value); }
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;

            internal EmissionModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            public bool enabled
            {
                get { return _ps._emissionEnabled; }
                set { _ps._emissionEnabled = value; }
            }

            public MinMaxCurve rateOverTime
            {
                get { return _ps._rateOverTime; }
                set { _ps._rateOverTime = value; }
            }

            public int burstCount
            {
                get { return _ps._bursts.Length; }
            }

            public void SetBursts(Burst[] bursts)
            {
                _ps._bursts = bursts != null ? (Burst[])bursts.Clone() : new Burst[0];
            }

            public int GetBursts(Burst[] bursts)
            {
                int n = Math.Min(bursts.Length, _ps._bursts.Length);
                Array.Copy(_ps._bursts, bursts, n);
                return n;
            }

            public Burst GetBurst(int index)
            {
                return _ps._bursts[index];
            }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _ps;

            internal ShapeModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            public bool enabled
            {
                get { return _ps._shapeEnabled; }
                set { _ps._shapeEnabled = value; }
            }

            public ParticleSystemShapeType shapeType
            {
                get { return _ps._shapeType; }
                set { _ps._shapeType = value; }
            }

            public float radius
            {
                get { return _ps._radius; }
                set { _ps._radius = Math.Max(0.0001f, value); }
            }

            public float angle
            {
                get { return _ps._angle; }
                set { _ps._angle = Math.Clamp(value, 0f, 90f); }
            }

            public float radiusThickness
            {
                get { return _ps._radiusThickness; }
                set { _ps._radiusThickness = Math.Clamp(value, 0f, 1f); }
            }

            public float arc
            {
                get { return _ps._arc; }
                set { _ps._arc = Math.Clamp(value, 0f, 360f); }
            }

            public Vector3 rotation
            {
                get { return _ps._shapeRotation; }
                set { _ps._shapeRotation = value; }
            }

            public Vector3 scale
            {
                get { return _ps._shapeScale; }
                set { _ps._shapeScale = value; }
            }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _ps;

            internal ColorOverLifetimeModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            public bool enabled
            {
                get { return _ps._colorOverLifetimeEnabled; }
                set { _ps._colorOverLifetimeEnabled = value; }
            }

            public MinMaxGradient color
            {
                get { return _ps._colorOverLifetime; }
                set { _ps._colorOverLifetime = value; }
            }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem _ps;

            internal SizeOverLifetimeModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            public bool enabled
            {
                get { return _ps._sizeOverLifetimeEnabled; }
                set { _ps._sizeOverLifetimeEnabled = value; }
            }

            public MinMaxCurve size
            {
                get { return _ps._sizeOverLifetime; }
                set { _ps._sizeOverLifetime = value; }
            }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem _ps;

            internal VelocityOverLifetimeModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            public bool enabled
            {
                get { return _ps._velocityOverLifetimeEnabled; }
                set { _ps._velocityOverLifetimeEnabled = value; }
            }

            public ParticleSystemSimulationSpace space
            {
                get { return _ps._velocitySpace; }
                set { _ps._velocitySpace = value; }
            }

            public MinMaxCurve x
            {
                get { return _ps._velocityX; }
                set { _ps._velocityX = value; }
            }

            public MinMaxCurve y
            {
                get { return _ps._velocityY; }
                set { _ps._velocityY = value; }
            }

            public MinMaxCurve z
            {
                get { return _ps._velocityZ; }
                set { _ps._velocityZ = value; }
            }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode = ParticleSystemRenderMode.Billboard;
    }
}
