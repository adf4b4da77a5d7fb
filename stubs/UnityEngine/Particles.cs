// Stand-in for the Unity engine: particle systems, their modules and renderer as plain data holders.
using System;

namespace UnityEngine
{
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box, Circle }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }

    // Particles are counted for real: each emitted particle lives for the mean start lifetime. The
    // simulation catches up with Time.time whenever the system is touched.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                constantMin = constantMax = multiplier; curveMultiplier = multiplier; this.curve = curve;
            }

            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            internal float Mean => curve != null ? curveMultiplier * curve.Evaluate(0.5f) : (constantMin + constantMax) * 0.5f;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;

            public MinMaxGradient(Color color) : this(color, color) { }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { colorMin = colorMax = Color.white; this.gradient = gradient; }

            public Color color { get => colorMax; set => colorMin = colorMax = value; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public float time;
            public int count;
            public Burst(float time, int count) { this.time = time; this.count = count; }
        }

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public float duration { get => ps._duration; set => ps._duration = value; }
            public bool loop { get => ps._loop; set => ps._loop = value; }
            public bool playOnAwake { get => ps._playOnAwake; set => ps._playOnAwake = value; }
            public MinMaxCurve startLifetime { get => ps._startLifetime; set => ps._startLifetime = value; }
            public MinMaxCurve startSpeed { get => ps._startSpeed; set => ps._startSpeed = value; }
            public MinMaxCurve startSize { get => ps._startSize; set => ps._startSize = value; }
            public MinMaxGradient startColor { get => ps._startColor; set => ps._startColor = value; }
            public MinMaxCurve gravityModifier { get => ps._gravityModifier; set => ps._gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps._simulationSpace; set => ps._simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => ps._scalingMode; set => ps._scalingMode = value; }
            public int maxParticles { get => ps._maxParticles; set => ps._maxParticles = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps._emissionEnabled; set => ps._emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => ps._rateOverTime; set => ps._rateOverTime = value; }
            /// <summary>
            /// The distance rate is stored, but Advance never reads it. A moving system therefore
            /// emits nothing extra, whereas Unity emits particles for each unit the system travels.
            /// </summary>
            public MinMaxCurve rateOverDistance { get => ps._rateOverDistance; set => ps._rateOverDistance = value; }
            public void SetBursts(Burst[] bursts) => ps._bursts = (Burst[])(bursts ?? new Burst[0]).Clone();
        }

        /// <summary>
        /// Shape, colour over lifetime and size over lifetime settings are only stored. A particle
        /// here is nothing but a death time, so these settings change no count, while in Unity they
        /// decide where particles spawn and how they look.
        /// </summary>
        public struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps._shapeEnabled; set => ps._shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => ps._shapeType; set => ps._shapeType = value; }
            public float angle { get => ps._shapeAngle; set => ps._shapeAngle = value; }
            public float radius { get => ps._shapeRadius; set => ps._shapeRadius = value; }
            public float radiusThickness { get => ps._shapeRadiusThickness; set => ps._shapeRadiusThickness = value; }
            public Vector3 scale { get => ps._shapeScale; set => ps._shapeScale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps._colorOverLifetimeEnabled; set => ps._colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => ps._colorOverLifetime; set => ps._colorOverLifetime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps._sizeOverLifetimeEnabled; set => ps._sizeOverLifetimeEnabled = value; }
            public MinMaxCurve size { get => ps._sizeOverLifetime; set => ps._sizeOverLifetime = value; }
        }

        // Module settings (the module structs write through to these).
        float _duration = 5f;
        bool _loop = true, _playOnAwake = true;
        MinMaxCurve _startLifetime = 5f, _startSpeed = 5f, _startSize = 1f, _gravityModifier = 0f;
        MinMaxGradient _startColor = Color.white;
        ParticleSystemSimulationSpace _simulationSpace;
        ParticleSystemScalingMode _scalingMode = ParticleSystemScalingMode.Local;
        int _maxParticles = 1000;
        bool _emissionEnabled = true;
        MinMaxCurve _rateOverTime = 10f, _rateOverDistance = 0f;
        Burst[] _bursts = new Burst[0];
        bool _shapeEnabled = true;
        ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        float _shapeAngle = 25f, _shapeRadius = 1f, _shapeRadiusThickness = 1f;
        Vector3 _shapeScale = Vector3.one;
        bool _colorOverLifetimeEnabled, _sizeOverLifetimeEnabled;
        MinMaxGradient _colorOverLifetime = Color.white;
        MinMaxCurve _sizeOverLifetime = 1f;

        // Simulation state. The array of death times is replaced, never written in place, so a
        // clone that shares it is unaffected.
        float[] _deaths = new float[0];
        bool _clockSet, _emitting, _paused;
        float _elapsed, _simTime, _rateCarry;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        public bool isPlaying { get { Advance(); return !_paused && (_emitting || _deaths.Length > 0); } }
        public bool isEmitting { get { Advance(); return _emitting; } }
        public bool isPaused => _paused;
        public bool isStopped => !isPlaying && !_paused;
        public int particleCount { get { Advance(); return _deaths.Length; } }

        // As in Unity, a system set to play on awake starts when its object becomes active.
        void OnEnable() { if (_playOnAwake) Play(false); }

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.Advance();
                if (!ps._emitting && !ps._paused) { ps._elapsed = 0f; ps._rateCarry = 0f; }
                ps._emitting = true;
                ps._paused = false;
            }
        }

        public void Stop() => Stop(true);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.Advance();
                ps._emitting = false;
                ps._paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps._deaths = new float[0];
            }
        }

        public void Pause() => Pause(true);
        public void Pause(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren)) { ps.Advance(); ps._paused = true; }
        }

        public void Clear() => Clear(true);
        public void Clear(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren)) { ps.Advance(); ps._deaths = new float[0]; }
        }

        public void Emit(int count)
        {
            Advance();
            Spawn(count, Time.time);
        }

        ParticleSystem[] Systems(bool withChildren)
            => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        void Spawn(int count, float birth)
        {
            count = Math.Min(count, _maxParticles - _deaths.Length);
            if (count <= 0) return;
            // Every particle from one spawn gets the same lifetime: the mean of the start
            // lifetime, or a curve taken at its midpoint. Unity picks each particle's lifetime
            // between the minimum and maximum. With min 2 and max 4, all particles here live 3
            // seconds.
            float death = birth + Math.Max(0f, _startLifetime.Mean);
            float[] next = new float[_deaths.Length + count];
            Array.Copy(_deaths, next, _deaths.Length);
            for (int i = _deaths.Length; i < next.Length; i++) next[i] = death;
            _deaths = next;
        }

        void Advance()
        {
            float now = Time.time;
            if (!_clockSet) { _clockSet = true; _simTime = now; return; }
            float dt = now - _simTime;
            if (dt <= 0f) return;
            _simTime = now;
            if (_paused) return;
            if (_emitting)
            {
                float from = _elapsed, to = _elapsed + dt, cycle = Math.Max(_duration, 1e-4f);
                if (!_loop && to >= cycle) { to = cycle; _emitting = false; }
                if (_emissionEnabled)
                {
                    // The rate is taken as its mean and held constant through the whole cycle,
                    // whereas Unity evaluates a curve rate against the system's time within the
                    // duration.
                    _rateCarry += Math.Max(0f, _rateOverTime.Mean) * (to - from);
                    int n = (int)_rateCarry;
                    _rateCarry -= n;
                    Spawn(n, now);
                    for (int k = Math.Max((int)(from / cycle), (int)(to / cycle) - 2); k <= (int)(to / cycle); k++)
                        foreach (Burst b in _bursts)
                        {
                            float at = k * cycle + b.time;
                            if (at >= from && at < to)
                                Spawn(b.count, now - (to - at));
                        }
                }
                _elapsed = to;
            }
            int alive = 0;
            foreach (float d in _deaths) if (d > now) alive++;
            if (alive == _deaths.Length) return;
            float[] rest = new float[alive];
            alive = 0;
            foreach (float d in _deaths) if (d > now) rest[alive++] = d;
            _deaths = rest;
        }
    }
}
