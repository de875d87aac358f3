// Stand-in for Unity's particle system (UnityEngine.ParticleSystemModule): the system and its modules
// hold the values the code sets and no particles are simulated. Modules are handles, as in the engine:
// a module copy read from ps.main writes through to its system. A new system plays at once (play on
// awake); isPlaying stays true until Stop, or for a non-looping system until its duration plus the
// longest start lifetime has passed in game time.
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public enum ParticleSystemSimulationSpace { Local, World, Custom }

    /// <summary>
    /// Only six shapes are defined in this stub, keeping the numbers they have in Unity; Unity's
    /// enum has more, such as Mesh.
    /// </summary>
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }

    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public enum ParticleSystemNoiseQuality { Low, Medium, High }

    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode = ParticleSystemRenderMode.Billboard;
        public float velocityScale;
        public float lengthScale = 2f;
        public Material trailMaterial;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        /// <summary>A constant, a random range of two constants, or a curve scaled by a multiplier.</summary>
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curveMin, curveMax;

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this()
            {
                mode = ParticleSystemCurveMode.Curve;
                curveMultiplier = multiplier;
                curveMax = curve;
            }

            public float constant { get => constantMax; set => constantMax = value; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            /// <summary>The largest value the curve can give.</summary>
            internal float Max
            {
                get
                {
                    switch (mode)
                    {
                        case ParticleSystemCurveMode.Curve:
                        case ParticleSystemCurveMode.TwoCurves:
                            var keys = curveMax?.keys;
                            return keys == null || keys.Length == 0 ? 0f : keys.Max(k => k.value) * curveMultiplier;
                        default: return constantMax;
                    }
                }
            }
        }

        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public int cycleCount;
            public float repeatInterval;
            public Burst(float _time, short _count) { time = _time; count = _count; cycleCount = 1; repeatInterval = 0.01f; }
        }

        sealed class Data
        {
            internal float duration = 5f;
            internal bool loop = true, playOnAwake = true;
            internal MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier = 0f;
            internal int maxParticles = 1000;
            internal ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;

            internal bool emissionEnabled = true;
            internal MinMaxCurve rateOverTime = 10f;
            internal Burst[] bursts = new Burst[0];

            internal bool shapeEnabled = true;
            internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            internal float shapeRadius = 1f;
            internal Vector3 shapeScale = Vector3.one;

            internal bool sizeEnabled;
            internal MinMaxCurve size = 1f;

            internal bool velocityEnabled;
            internal ParticleSystemSimulationSpace velocitySpace = ParticleSystemSimulationSpace.Local;
            internal MinMaxCurve vx = 0f, vy = 0f, vz = 0f, orbitalX = 0f, orbitalY = 0f, orbitalZ = 0f, radial = 0f;

            internal bool limitEnabled;
            internal MinMaxCurve limit = 1f;
            internal float dampen;

            internal bool noiseEnabled;
            internal MinMaxCurve noiseStrength = 1f, scrollSpeed = 0f;
            internal float frequency = 0.5f;
            internal ParticleSystemNoiseQuality quality = ParticleSystemNoiseQuality.High;

            internal bool trailsEnabled;
            internal MinMaxCurve trailLifetime = 1f, widthOverTrail = 1f;
            internal bool inheritParticleColor = true, dieWithParticles = true;

            internal Data Copy()
            {
                var c = (Data)MemberwiseClone();
                c.bursts = (Burst[])bursts.Clone();
                return c;
            }
        }

        Data d = new Data();
        bool playing = true;
        float playStart = Time.time;

        internal override void ResetForCopy() { base.ResetForCopy(); d = d.Copy(); playing = d.playOnAwake; playStart = Time.time; }

        float Elapsed => Time.time - playStart;

        public bool isPlaying => playing && (d.loop || Elapsed < d.duration + d.startLifetime.Max);
        /// <summary>
        /// In this stub isStopped is simply the negation of isPlaying, so it turns true as soon as
        /// Stop is called. In Unity a paused system is neither playing nor stopped, and after Stop
        /// with StopEmitting the system is not yet stopped while its particles are still alive.
        /// </summary>
        public bool isStopped => !isPlaying;
        /// <summary>Seconds into the current cycle.</summary>
        public float time => !playing ? 0f : d.loop ? Mathf.Repeat(Elapsed, Mathf.Max(d.duration, 1e-4f)) : Mathf.Min(Elapsed, d.duration);

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public TrailModule trails => new TrailModule(this);

        /// <summary>Starts (restarts after a stop) this system and, by default, the ones below it.</summary>
        public void Play(bool withChildren = true)
        {
            if (!isPlaying) { playing = true; playStart = Time.time; }
            if (withChildren) foreach (var c in Children) c.Play(false);
        }

        /// <summary>
        /// stopBehavior is only passed on to the children. No particles exist here, so StopEmitting
        /// and StopEmittingAndClear both end playback at once. In Unity, StopEmitting lets live
        /// particles finish, and StopEmittingAndClear removes them.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            playing = false;
            if (withChildren) foreach (var c in Children) c.Stop(false, stopBehavior);
        }

        System.Collections.Generic.IEnumerable<ParticleSystem> Children =>
            GetComponentsInChildren<ParticleSystem>(true).Where(p => !ReferenceEquals(p, this));

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }

            /// <summary>Cannot change while the system plays (the engine logs an error and keeps the old value).</summary>
            public float duration
            {
                get => ps.d.duration;
                set
                {
                    if (ps.isPlaying) { Debug.LogError("Setting the duration property is not supported while the system is playing."); return; }
                    ps.d.duration = Mathf.Max(0.05f, value);
                }
            }
            public bool loop { get => ps.d.loop; set => ps.d.loop = value; }
            public bool playOnAwake { get => ps.d.playOnAwake; set => ps.d.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => ps.d.startLifetime; set => ps.d.startLifetime = value; }
            public MinMaxCurve startSpeed { get => ps.d.startSpeed; set => ps.d.startSpeed = value; }
            public MinMaxCurve startSize { get => ps.d.startSize; set => ps.d.startSize = value; }
            public MinMaxCurve gravityModifier { get => ps.d.gravityModifier; set => ps.d.gravityModifier = value; }
            public int maxParticles { get => ps.d.maxParticles; set => ps.d.maxParticles = Mathf.Max(0, value); }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.d.simulationSpace; set => ps.d.simulationSpace = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.d.emissionEnabled; set => ps.d.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => ps.d.rateOverTime; set => ps.d.rateOverTime = value; }
            public void SetBursts(Burst[] bursts) => ps.d.bursts = (Burst[])(bursts ?? new Burst[0]).Clone();
        }

        public struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.d.shapeEnabled; set => ps.d.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => ps.d.shapeType; set => ps.d.shapeType = value; }
            public float radius { get => ps.d.shapeRadius; set => ps.d.shapeRadius = value; }
            public Vector3 scale { get => ps.d.shapeScale; set => ps.d.shapeScale = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.d.sizeEnabled; set => ps.d.sizeEnabled = value; }
            public MinMaxCurve size { get => ps.d.size; set => ps.d.size = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.d.velocityEnabled; set => ps.d.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => ps.d.velocitySpace; set => ps.d.velocitySpace = value; }
            public MinMaxCurve x { get => ps.d.vx; set => ps.d.vx = value; }
            public MinMaxCurve y { get => ps.d.vy; set => ps.d.vy = value; }
            public MinMaxCurve z { get => ps.d.vz; set => ps.d.vz = value; }
            public MinMaxCurve orbitalX { get => ps.d.orbitalX; set => ps.d.orbitalX = value; }
            public MinMaxCurve orbitalY { get => ps.d.orbitalY; set => ps.d.orbitalY = value; }
            public MinMaxCurve orbitalZ { get => ps.d.orbitalZ; set => ps.d.orbitalZ = value; }
            public MinMaxCurve radial { get => ps.d.radial; set => ps.d.radial = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal LimitVelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.d.limitEnabled; set => ps.d.limitEnabled = value; }
            public MinMaxCurve limit { get => ps.d.limit; set => ps.d.limit = value; }
            public float dampen { get => ps.d.dampen; set => ps.d.dampen = value; }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem ps;
            internal NoiseModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.d.noiseEnabled; set => ps.d.noiseEnabled = value; }
            public MinMaxCurve strength { get => ps.d.noiseStrength; set => ps.d.noiseStrength = value; }
            public float frequency { get => ps.d.frequency; set => ps.d.frequency = value; }
            public MinMaxCurve scrollSpeed { get => ps.d.scrollSpeed; set => ps.d.scrollSpeed = value; }
            public ParticleSystemNoiseQuality quality { get => ps.d.quality; set => ps.d.quality = value; }
        }

        public struct TrailModule
        {
            readonly ParticleSystem ps;
            internal TrailModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.d.trailsEnabled; set => ps.d.trailsEnabled = value; }
            public MinMaxCurve lifetime { get => ps.d.trailLifetime; set => ps.d.trailLifetime = value; }
            public MinMaxCurve widthOverTrail { get => ps.d.widthOverTrail; set => ps.d.widthOverTrail = value; }
            public bool inheritParticleColor { get => ps.d.inheritParticleColor; set => ps.d.inheritParticleColor = value; }
            public bool dieWithParticles { get => ps.d.dieWithParticles; set => ps.d.dieWithParticles = value; }
        }
    }
}
