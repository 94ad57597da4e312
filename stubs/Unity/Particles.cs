// Stand-in for the engine's particles (UnityEngine.ParticleSystem, its modules, MinMaxCurve/MinMaxGradient,
// ParticleSystemRenderer and the particle enums). The modules are write-through classes, as Il2CppInterop
// generates them: `ps.main.loop = x` writes the system's own state. Particles are simulated as far as
// their count goes: born at the emission rate (and by Emit), each living its start lifetime, up to
// maxParticles; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemCurveMode { Constant, TwoConstants }
    public enum ParticleSystemShapeType { Sphere, Cone, Circle }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemScalingMode { Hierarchy, Local }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderer(IntPtr pointer) : base(pointer) { }
    }

    public sealed partial class ParticleSystem : Component
    {
        // The system's state; the modules read and write it.
        private bool _loop = true, _playOnAwake = true;
        private float _duration = 5f, _gravity, _noiseStrength = 1f;
        private MinMaxCurve _lifetime = new(5f), _speed = new(5f), _size = new(1f), _rate = new(10f);
        private MinMaxGradient _color = new(Color.white);
        private int _maxParticles = 1000;
        private ParticleSystemSimulationSpace _space;
        private ParticleSystemScalingMode _scaling = ParticleSystemScalingMode.Local;
        private bool _emissionOn = true, _shapeOn = true;
        private ParticleSystemShapeType _shape = ParticleSystemShapeType.Cone;
        private float _radius = 1f;

        // The simulation.
        private bool _awake, _playing, _emitting;
        private float _playStart, _simTime, _carry;
        private List<float> _deaths = new();

        public ParticleSystem(IntPtr pointer) : base(pointer) { }

        internal override void ResetEngineState()
        {
            _awake = _playing = _emitting = false;
            _carry = 0f;
            _deaths = new List<float>();
        }

        /// <summary>Brings the simulation up to the current time. On its first look at an active object in
        /// a scene the system wakes: it gets its renderer (the engine adds one with the system) and plays
        /// when playOnAwake is set.</summary>
        private void Sync()
        {
            if (!_awake && Owner != null && Owner.activeInHierarchy && Owner.scene.IsValid())
            {
                _awake = true;
                if (Owner.GetComponent<ParticleSystemRenderer>() == null) Owner.AddComponent(typeof(ParticleSystemRenderer));
                if (_playOnAwake) Begin();
            }
            float now = Time.time;
            if (_emitting && now > _simTime)
            {
                float end = _loop ? now : Math.Min(now, _playStart + _duration);
                // Each particle lives the mean of startLifetime, while Unity draws each lifetime
                // from the range in TwoConstants mode. The rate is also taken as a mean, and
                // curves and gradients are not kept at all.
                float life = _lifetime.Mean, rate = _emissionOn ? _rate.Mean : 0f;
                // Only births within the last lifetime can still be alive.
                float from = Math.Max(_simTime, end - life);
                if (rate > 0f && end > from)
                {
                    _carry += (end - from) * rate;
                    int n = (int)_carry;
                    _carry -= n;
                    for (int k = 1; k <= n; k++) Born(from + (end - from) * k / n, life);
                }
                if (!_loop && now >= _playStart + _duration) _emitting = false;
            }
            _simTime = Math.Max(_simTime, now);
            _deaths.RemoveAll(d => d <= now);
            if (!_emitting && _deaths.Count == 0) _playing = false;
        }

        private void Born(float at, float life)
        {
            _deaths.RemoveAll(d => d <= at);
            if (_deaths.Count < _maxParticles) _deaths.Add(at + life);
        }

        private void Begin()
        {
            _playing = _emitting = true;
            _playStart = _simTime = Time.time;
            _carry = 0f;
        }

        private IEnumerable<ParticleSystem> Systems(bool withChildren) =>
            withChildren && Owner != null ? (IEnumerable<ParticleSystem>)GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (var s in Systems(withChildren))
            {
                s.Sync();
                if (!s._emitting) s.Begin();
            }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var s in Systems(withChildren))
            {
                s.Sync();
                s._emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s._deaths.Clear();
                s.Sync();
            }
        }

        /// <summary>Emits <paramref name="count"/> particles at once (as many as maxParticles leaves room for).</summary>
        public void Emit(int count)
        {
            Sync();
            for (int i = 0; i < count; i++) Born(Time.time, _lifetime.Mean);
        }

        public bool isPlaying { get { Sync(); return _playing; } }
        public int particleCount { get { Sync(); return _deaths.Count; } }

        public MainModule main => new(this);
        public EmissionModule emission => new(this);
        public ShapeModule shape => new(this);
        public NoiseModule noise => new(this);

        public sealed class MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }

            public bool loop { get => _ps._loop; set { _ps.Sync(); _ps._loop = value; } }
            public bool playOnAwake { get => _ps._playOnAwake; set => _ps._playOnAwake = value; }
            public float duration { get => _ps._duration; set { _ps.Sync(); _ps._duration = value; } }
            public MinMaxCurve startLifetime { get => _ps._lifetime.Copy(); set { _ps.Sync(); _ps._lifetime = value.Copy(); } }
            public MinMaxCurve startSpeed { get => _ps._speed.Copy(); set => _ps._speed = value.Copy(); }
            public MinMaxCurve startSize { get => _ps._size.Copy(); set => _ps._size = value.Copy(); }
            public MinMaxGradient startColor { get => _ps._color.Copy(); set => _ps._color = value.Copy(); }
            /// <summary>
            /// Only the mean is stored, so a TwoConstants value reads back as a single constant
            /// here, while Unity keeps the curve as it was assigned.
            /// </summary>
            public MinMaxCurve gravityModifier { get => new(_ps._gravity); set => _ps._gravity = value.Mean; }
            public int maxParticles { get => _ps._maxParticles; set { _ps.Sync(); _ps._maxParticles = Math.Max(0, value); } }
            public ParticleSystemSimulationSpace simulationSpace { get => _ps._space; set => _ps._space = value; }
            public ParticleSystemScalingMode scalingMode { get => _ps._scaling; set => _ps._scaling = value; }
        }

        public sealed class EmissionModule
        {
            private readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps._emissionOn; set { _ps.Sync(); _ps._emissionOn = value; } }
            public MinMaxCurve rateOverTime { get => _ps._rate.Copy(); set { _ps.Sync(); _ps._rate = value.Copy(); } }
            public float rateOverTimeMultiplier { get => _ps._rate.Multiplier; set { _ps.Sync(); _ps._rate = _ps._rate.Scaled(value); } }
        }

        public sealed class ShapeModule
        {
            private readonly ParticleSystem _ps;
            internal ShapeModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps._shapeOn; set => _ps._shapeOn = value; }
            public ParticleSystemShapeType shapeType { get => _ps._shape; set => _ps._shape = value; }
            public float radius { get => _ps._radius; set => _ps._radius = value; }
        }

        public sealed class NoiseModule
        {
            private readonly ParticleSystem _ps;
            internal NoiseModule(ParticleSystem ps) { _ps = ps; }

            public float strengthMultiplier { get => _ps._noiseStrength; set => _ps._noiseStrength = value; }
        }

        /// <summary>A value or a range of values (curves are not kept here). A class, as Il2CppInterop makes
        /// it: a module hands out a copy, and a change is written back by assigning it.</summary>
        public sealed class MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            /// <summary>
            /// constant and constantMax are separate properties here, but in Unity they are one
            /// value, so setting one changes the other. Here, setting constant in Constant mode
            /// leaves constantMax as it was.
            /// </summary>
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }

            public MinMaxCurve(float constant) { this.constant = constant; constantMax = constant; }

            public MinMaxCurve(float min, float max)
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
            }

            public static implicit operator MinMaxCurve(float constant) => new(constant);

            internal MinMaxCurve Copy() => (MinMaxCurve)MemberwiseClone();
            internal float Mean => mode == ParticleSystemCurveMode.TwoConstants ? (constantMin + constantMax) / 2f : constant;
            internal float Multiplier => mode == ParticleSystemCurveMode.TwoConstants ? constantMax : constant;

            /// <summary>Scaled so that its multiplier becomes <paramref name="multiplier"/>.</summary>
            internal MinMaxCurve Scaled(float multiplier)
            {
                if (mode != ParticleSystemCurveMode.TwoConstants) return new MinMaxCurve(multiplier);
                float k = constantMax != 0f ? multiplier / constantMax : 0f;
                return constantMax != 0f ? new MinMaxCurve(constantMin * k, multiplier) : new MinMaxCurve(multiplier, multiplier);
            }
        }

        /// <summary>A colour (gradients are not kept here); a class, as MinMaxCurve.</summary>
        public sealed class MinMaxGradient
        {
            public Color color { get; set; }

            public MinMaxGradient(Color color) { this.color = color; }

            public static implicit operator MinMaxGradient(Color color) => new(color);

            internal MinMaxGradient Copy() => (MinMaxGradient)MemberwiseClone();
        }
    }
}
