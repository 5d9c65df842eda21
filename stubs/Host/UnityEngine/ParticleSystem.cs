// Stand-in for the host engine's particle system (ParticleSystem, its modules, MinMaxCurve/MinMaxGradient, Burst and
// ParticleSystemRenderer). The modules are views on the system, as in the engine: a copy of `ps.main` writes through
// to the system, and every value set is kept. Play/Stop/Pause/Clear/Emit keep the playing state and the particle
// count (Emit adds up to main.maxParticles); no particle is simulated or drawn.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 7, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum ParticleSystemAnimationType { WholeSheet, SingleRow }
    public enum ParticleSystemNoiseQuality { Low, Medium, High }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public sealed class ParticleSystem : Component
    {
        // The values set on the modules, by "module.property"; a module's property reads its default until it is set.
        Dictionary<string, object> values = new Dictionary<string, object>();
        internal T Get<T>(string key, T fallback) => values.TryGetValue(key, out var v) ? (T)v : fallback;
        internal void Set(string key, object value) => values[key] = value;
        internal override void OnCloned() => values = new Dictionary<string, object>(values);

        bool playing, emitting;
        int count;
        public bool isPlaying => playing;
        public bool isEmitting => emitting;
        public int particleCount => count;

        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var ps in Systems(withChildren)) ps.playing = ps.emitting = true; }
        public void Stop() => Stop(true);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps.playing = ps.emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.count = 0;
            }
        }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var ps in Systems(withChildren)) ps.count = 0; }
        // Emitted particles stay until cleared (nothing is simulated); the pool holds at most main.maxParticles.
        public void Emit(int n) => count = Math.Min(main.maxParticles, count + Math.Max(0, n));

        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);

        // Each module reads and writes the system's values under its own name; G/S take the property's name.
        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            T G<T>(T d, [CallerMemberName] string n = null) => ps.Get("main." + n, d);
            void S(object v, [CallerMemberName] string n = null) => ps.Set("main." + n, v);
            public float duration { get => G(5f); set => S(value); }
            public bool loop { get => G(true); set => S(value); }
            public MinMaxCurve startDelay { get => G<MinMaxCurve>(0f); set => S(value); }
            public MinMaxCurve startLifetime { get => G<MinMaxCurve>(5f); set => S(value); }
            public MinMaxCurve startSpeed { get => G<MinMaxCurve>(5f); set => S(value); }
            public MinMaxCurve startSize { get => G<MinMaxCurve>(1f); set => S(value); }
            public MinMaxCurve startRotation { get => G<MinMaxCurve>(0f); set => S(value); }
            public MinMaxGradient startColor { get => G<MinMaxGradient>(Color.white); set => S(value); }
            public MinMaxCurve gravityModifier { get => G<MinMaxCurve>(0f); set => S(value); }
            public int maxParticles { get => G(1000); set => S(value); }
            public ParticleSystemSimulationSpace simulationSpace { get => G(ParticleSystemSimulationSpace.Local); set => S(value); }
            public ParticleSystemScalingMode scalingMode { get => G(ParticleSystemScalingMode.Local); set => S(value); }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            T G<T>(T d, [CallerMemberName] string n = null) => ps.Get("emission." + n, d);
            void S(object v, [CallerMemberName] string n = null) => ps.Set("emission." + n, v);
            public MinMaxCurve rateOverTime { get => G<MinMaxCurve>(10f); set => S(value); }
            public float rateMultiplier { get => rateOverTime.constant; set { var r = rateOverTime; r.constant = value; rateOverTime = r; } }
            public void SetBursts(Burst[] bursts) => ps.Set("emission.bursts", (Burst[])bursts?.Clone() ?? new Burst[0]);
        }

        public struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            T G<T>(T d, [CallerMemberName] string n = null) => ps.Get("shape." + n, d);
            void S(object v, [CallerMemberName] string n = null) => ps.Set("shape." + n, v);
            public bool enabled { get => G(true); set => S(value); }
            public ParticleSystemShapeType shapeType { get => G(ParticleSystemShapeType.Cone); set => S(value); }
            public float angle { get => G(25f); set => S(value); }
            public float radius { get => G(1f); set => S(value); }
            public float radiusThickness { get => G(1f); set => S(value); }
            public Vector3 rotation { get => G(Vector3.zero); set => S(value); }
            public Vector3 scale { get => G(Vector3.one); set => S(value); }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            T G<T>(T d, [CallerMemberName] string n = null) => ps.Get("velocityOverLifetime." + n, d);
            void S(object v, [CallerMemberName] string n = null) => ps.Set("velocityOverLifetime." + n, v);
            public bool enabled { get => G(false); set => S(value); }
            public ParticleSystemSimulationSpace space { get => G(ParticleSystemSimulationSpace.Local); set => S(value); }
            public MinMaxCurve x { get => G<MinMaxCurve>(0f); set => S(value); }
            public MinMaxCurve y { get => G<MinMaxCurve>(0f); set => S(value); }
            public MinMaxCurve z { get => G<MinMaxCurve>(0f); set => S(value); }
            public MinMaxCurve radial { get => G<MinMaxCurve>(0f); set => S(value); }
            public MinMaxCurve orbitalY { get => G<MinMaxCurve>(0f); set => S(value); }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal LimitVelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            T G<T>(T d, [CallerMemberName] string n = null) => ps.Get("limitVelocityOverLifetime." + n, d);
            void S(object v, [CallerMemberName] string n = null) => ps.Set("limitVelocityOverLifetime." + n, v);
            public bool enabled { get => G(false); set => S(value); }
            public MinMaxCurve limit { get => G<MinMaxCurve>(1f); set => S(value); }
            public float dampen { get => G(0f); set => S(value); }
            public MinMaxCurve drag { get => G<MinMaxCurve>(0f); set => S(value); }
            public bool multiplyDragByParticleSize { get => G(true); set => S(value); }
            public bool multiplyDragByParticleVelocity { get => G(false); set => S(value); }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem ps;
            internal NoiseModule(ParticleSystem ps) { this.ps = ps; }
            T G<T>(T d, [CallerMemberName] string n = null) => ps.Get("noise." + n, d);
            void S(object v, [CallerMemberName] string n = null) => ps.Set("noise." + n, v);
            public bool enabled { get => G(false); set => S(value); }
            public MinMaxCurve strength { get => G<MinMaxCurve>(1f); set => S(value); }
            public float frequency { get => G(0.5f); set => S(value); }
            public MinMaxCurve scrollSpeed { get => G<MinMaxCurve>(0f); set => S(value); }
            public ParticleSystemNoiseQuality quality { get => G(ParticleSystemNoiseQuality.High); set => S(value); }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            T G<T>(T d, [CallerMemberName] string n = null) => ps.Get("colorOverLifetime." + n, d);
            void S(object v, [CallerMemberName] string n = null) => ps.Set("colorOverLifetime." + n, v);
            public bool enabled { get => G(false); set => S(value); }
            public MinMaxGradient color { get => G<MinMaxGradient>(Color.white); set => S(value); }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            T G<T>(T d, [CallerMemberName] string n = null) => ps.Get("sizeOverLifetime." + n, d);
            void S(object v, [CallerMemberName] string n = null) => ps.Set("sizeOverLifetime." + n, v);
            public bool enabled { get => G(false); set => S(value); }
            public MinMaxCurve size { get => G<MinMaxCurve>(1f); set => S(value); }
        }

        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal RotationOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            T G<T>(T d, [CallerMemberName] string n = null) => ps.Get("rotationOverLifetime." + n, d);
            void S(object v, [CallerMemberName] string n = null) => ps.Set("rotationOverLifetime." + n, v);
            public bool enabled { get => G(false); set => S(value); }
            public MinMaxCurve z { get => G<MinMaxCurve>(0f); set => S(value); }
        }

        public struct TextureSheetAnimationModule
        {
            readonly ParticleSystem ps;
            internal TextureSheetAnimationModule(ParticleSystem ps) { this.ps = ps; }
            T G<T>(T d, [CallerMemberName] string n = null) => ps.Get("textureSheetAnimation." + n, d);
            void S(object v, [CallerMemberName] string n = null) => ps.Set("textureSheetAnimation." + n, v);
            public bool enabled { get => G(false); set => S(value); }
            public int numTilesX { get => G(1); set => S(value); }
            public int numTilesY { get => G(1); set => S(value); }
            public ParticleSystemAnimationType animation { get => G(ParticleSystemAnimationType.WholeSheet); set => S(value); }
            public MinMaxCurve frameOverTime { get => G<MinMaxCurve>(0f); set => S(value); }
            public MinMaxCurve startFrame { get => G<MinMaxCurve>(0f); set => S(value); }
        }

        // A value that is a constant, a random pick between two constants, or a curve scaled by a multiplier.
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float constant { get => constantMax; set { constantMax = value; mode = ParticleSystemCurveMode.Constant; } }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        // A colour, or a gradient over the particle's life.
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Gradient gradient { get; set; }

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        // `count` particles emitted at `time` seconds into the system's cycle.
        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public Burst(float time, short count) : this() { this.time = time; this.count = count; }
        }
    }

    // Keeps how the particles would be drawn; nothing is drawn.
    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
    }
}
