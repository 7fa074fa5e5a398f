// Stand-in for Unity's particle system: it keeps its module settings and whether it plays. The
// modules are views that write through to their system, as in Unity; no particle is simulated.
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere, Box }

    public sealed class ParticleSystem : Component
    {
        // Settings, by module. Plain fields, so a cloned system gets its own copy.
        private bool _loop = true, _playOnAwake = true;
        private float _duration = 5f;
        private int _maxParticles = 1000;
        private MinMaxCurve _startLifetime = 5f, _startSize = 1f, _startRotation, _startSpeed = 5f, _gravityModifier;
        private ParticleSystemSimulationSpace _simulationSpace;
        private ParticleSystemScalingMode _scalingMode;
        private MinMaxGradient _startColor;
        private MinMaxCurve _rateOverTime = 10f;
        private bool _shapeEnabled = true, _velocityEnabled, _rotationEnabled, _noiseEnabled, _colorEnabled;
        private bool _collisionEnabled, _subEmittersEnabled, _lightsEnabled, _trailsEnabled;
        private ParticleSystemShapeType _shapeType;
        private Vector3 _shapeScale = Vector3.one;
        private ParticleSystemSimulationSpace _velocitySpace;
        private MinMaxCurve _velocityX, _velocityY, _velocityZ, _rotationZ, _noiseStrength, _noiseScrollSpeed;
        private float _noiseFrequency = 0.5f;
        private MinMaxGradient _colorOverLifetime;

        /// <summary>
        /// Nothing reads the play-on-awake setting, so a system starts stopped here, while Unity
        /// starts playing one with playOnAwake set when it awakes.
        /// </summary>
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Play and Stop only flip isPlaying: child systems are left alone and Stop's arguments are
        /// ignored, while Unity plays or stops the children too by default.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) => isPlaying = false;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);
        public LightsModule lights => new LightsModule(this);
        public TrailModule trails => new TrailModule(this);

        public struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public bool loop { get => s._loop; set => s._loop = value; }
            public bool playOnAwake { get => s._playOnAwake; set => s._playOnAwake = value; }
            /// <summary>
            /// The duration is set even while the system plays; Unity refuses that and logs an
            /// error.
            /// </summary>
            public float duration { get => s._duration; set => s._duration = value; }
            public int maxParticles { get => s._maxParticles; set => s._maxParticles = value; }
            public MinMaxCurve startLifetime { get => s._startLifetime; set => s._startLifetime = value; }
            public MinMaxCurve startSize { get => s._startSize; set => s._startSize = value; }
            public MinMaxCurve startRotation { get => s._startRotation; set => s._startRotation = value; }
            public MinMaxCurve startSpeed { get => s._startSpeed; set => s._startSpeed = value; }
            public MinMaxCurve gravityModifier { get => s._gravityModifier; set => s._gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s._simulationSpace; set => s._simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s._scalingMode; set => s._scalingMode = value; }
            public MinMaxGradient startColor { get => s._startColor; set => s._startColor = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public MinMaxCurve rateOverTime { get => s._rateOverTime; set => s._rateOverTime = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s._shapeEnabled; set => s._shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s._shapeType; set => s._shapeType = value; }
            public Vector3 scale { get => s._shapeScale; set => s._shapeScale = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s._velocityEnabled; set => s._velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => s._velocitySpace; set => s._velocitySpace = value; }
            public MinMaxCurve x { get => s._velocityX; set => s._velocityX = value; }
            public MinMaxCurve y { get => s._velocityY; set => s._velocityY = value; }
            public MinMaxCurve z { get => s._velocityZ; set => s._velocityZ = value; }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal RotationOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s._rotationEnabled; set => s._rotationEnabled = value; }
            public MinMaxCurve z { get => s._rotationZ; set => s._rotationZ = value; }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem s;
            internal NoiseModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s._noiseEnabled; set => s._noiseEnabled = value; }
            public MinMaxCurve strength { get => s._noiseStrength; set => s._noiseStrength = value; }
            public float frequency { get => s._noiseFrequency; set => s._noiseFrequency = value; }
            public MinMaxCurve scrollSpeed { get => s._noiseScrollSpeed; set => s._noiseScrollSpeed = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s._colorEnabled; set => s._colorEnabled = value; }
            public MinMaxGradient color { get => s._colorOverLifetime; set => s._colorOverLifetime = value; }
        }

        public struct CollisionModule
        {
            private readonly ParticleSystem s;
            internal CollisionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s._collisionEnabled; set => s._collisionEnabled = value; }
        }

        public struct SubEmittersModule
        {
            private readonly ParticleSystem s;
            internal SubEmittersModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s._subEmittersEnabled; set => s._subEmittersEnabled = value; }
        }

        public struct LightsModule
        {
            private readonly ParticleSystem s;
            internal LightsModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s._lightsEnabled; set => s._lightsEnabled = value; }
        }

        public struct TrailModule
        {
            private readonly ParticleSystem s;
            internal TrailModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s._trailsEnabled; set => s._trailsEnabled = value; }
        }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public float constant => constantMax;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient };
        }
    }

    public class ParticleSystemRenderer : Renderer { }

    public class Gradient
    {
        private GradientColorKey[] _colorKeys = new GradientColorKey[0];
        private GradientAlphaKey[] _alphaKeys = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            // The arrays are kept by reference, so later writes to them change this gradient;
            // Unity copies the keys on SetKeys.
            _colorKeys = colorKeys;
            _alphaKeys = alphaKeys;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }
}
