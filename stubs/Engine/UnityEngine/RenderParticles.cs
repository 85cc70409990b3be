// Stand-in for UnityEngine's ParticleSystem: module settings held, particle counts aged each frame (bursts, rate, lifetime, stop action), nothing drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }
            public AnimationCurve curveMin { get; set; }
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curve = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return curve != null ? curve.Evaluate(time) * curveMultiplier : 0f;
                    case ParticleSystemCurveMode.TwoCurves: return Mathf.Lerp(curveMin?.Evaluate(time) ?? 0f, curve?.Evaluate(time) ?? 0f, lerpFactor) * curveMultiplier;
                    default: return constantMax;
                }
            }
        }

        public struct MinMaxGradient
        {
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public MinMaxGradient(Color color) : this() { colorMax = color; colorMin = color; }
            public MinMaxGradient(Color min, Color max) : this() { colorMin = min; colorMax = max; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
            public Burst(float _time, short _count) : this() { time = _time; count = _count; cycleCount = 1; repeatInterval = 0.01f; }
            public Burst(float _time, short _minCount, short _maxCount) : this() { time = _time; count = new MinMaxCurve(_minCount, _maxCount); cycleCount = 1; repeatInterval = 0.01f; }
        }

        public struct MainModule
        {
            readonly ParticleSystem p;
            internal MainModule(ParticleSystem p) { this.p = p; }
            public bool loop { get => p._loop; set => p._loop = value; }
            public bool playOnAwake { set => p._playOnAwake = value; }
            public float duration { get => p._duration; set => p._duration = Mathf.Max(0.05f, value); }
            public MinMaxCurve startLifetime { get => p._startLifetime; set => p._startLifetime = value; }
            public MinMaxCurve startSpeed { get => p._startSpeed; set => p._startSpeed = value; }
            public MinMaxCurve startSize { set { } }
            public MinMaxGradient startColor { set { } }
            public MinMaxCurve gravityModifier { set { } }
            public ParticleSystemSimulationSpace simulationSpace { set { } }
            public ParticleSystemScalingMode scalingMode { set { } }
            public ParticleSystemStopAction stopAction { set => p._stopAction = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem p;
            internal EmissionModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p._emissionEnabled; set => p._emissionEnabled = value; }
            public MinMaxCurve rateOverTime { set => p._rateOverTime = value; }
            public void SetBursts(Burst[] bursts) => p._bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            readonly ParticleSystem p;
            internal ShapeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p._shapeEnabled; }
            public ParticleSystemShapeType shapeType { get => p._shapeType; set => p._shapeType = value; }
            public float angle { set { } }
            public float radius { get => p._shapeRadius; set => p._shapeRadius = value; }
            public Vector3 scale { get => p._shapeScale; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem p;
            internal SizeOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { set { } }
            public MinMaxCurve size { set { } }
        }

        bool _loop = true, _playOnAwake = true, _emissionEnabled = true, _shapeEnabled = true;
        float _duration = 5f, _simulationSpeed = 1f, _shapeRadius = 1f;
        int _maxParticles = 1000;
        MinMaxCurve _startLifetime = 5f, _startSpeed = 5f, _rateOverTime = 10f;
        ParticleSystemStopAction _stopAction;
        ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        Vector3 _shapeScale = Vector3.one;
        Burst[] _bursts = new Burst[0];

        [NonSerialized] bool _woken, _playing, _emitting, _paused;
        [NonSerialized] float _time, _rateCarry;
        [NonSerialized] List<float> _deaths = new List<float>();
        static readonly List<ParticleSystem> all = new List<ParticleSystem>();
        static readonly System.Random Dice = new System.Random(1);

        public ParticleSystem() { all.Add(this); RenderLoop.Hook(); }
        internal override void Destroyed() => all.Remove(this);

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public bool isPlaying => _playing && !_paused;
        public int particleCount => Deaths.Count;
        List<float> Deaths => _deaths ?? (_deaths = new List<float>());

        IEnumerable<ParticleSystem> Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (ParticleSystem s in Family(withChildren))
            {
                s._woken = true; s._paused = false;
                if (s._playing && s._emitting) continue;
                s._playing = s._emitting = true; s._time = 0f; s._rateCarry = 0f;
            }
        }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem s in Family(withChildren))
            {
                s._woken = true; s._emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { s.Deaths.Clear(); s.Finish(); }
            }
        }
        public void Emit(int count)
        {
            for (int i = 0; i < count && Deaths.Count < _maxParticles; i++)
                Deaths.Add(_time + _startLifetime.Evaluate(0f, (float)Dice.NextDouble()));
        }

        void Finish()
        {
            if (!_playing) return;
            _playing = false;
            if (_stopAction == ParticleSystemStopAction.Destroy) Object.Destroy(gameObject);
            else if (_stopAction == ParticleSystemStopAction.Disable) gameObject.SetActive(false);
            else if (_stopAction == ParticleSystemStopAction.Callback) Physics.Send(gameObject, "OnParticleSystemStopped", null);
        }

        // Once a frame: bursts and rate emit, particles outlive their lifetime, a finished system stops.
        internal static void StepAll()
        {
            all.RemoveAll(s => s == null);
            foreach (ParticleSystem s in all.ToArray())
                if (s != null && s.gameObject.activeInHierarchy) s.Step(Time.deltaTime * s._simulationSpeed);
        }

        void Step(float dt)
        {
            if (!_woken) { _woken = true; if (_playOnAwake) Play(false); }
            if (!_playing || _paused) return;
            float before = _time;
            _time += dt;
            if (_emitting && _emissionEnabled)
            {
                float cycleStart = _loop ? Mathf.Floor(before / _duration) * _duration : 0f;
                foreach (Burst b in _bursts)
                    for (float at = cycleStart + b.time; at <= _time; at += _loop ? _duration : float.MaxValue)
                        if (at >= before && (at > before || before == 0f)) Emit(Mathf.RoundToInt(b.count.Evaluate(0f, (float)Dice.NextDouble())));
                _rateCarry += _rateOverTime.Evaluate(0f, (float)Dice.NextDouble()) * dt;
                int n = (int)_rateCarry;
                _rateCarry -= n;
                Emit(n);
            }
            Deaths.RemoveAll(d => d <= _time);
            if (!_loop && _time >= _duration) _emitting = false;
            if (!_emitting && Deaths.Count == 0) Finish();
        }
    }
}
