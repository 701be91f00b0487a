// Stands in for Unity's ParticleSystem modules: each module is a struct over its system, and every
// setter writes the value into the system, where the getters read it back.
namespace UnityEngine;

public partial class ParticleSystem
{
    private Burst[] bursts = new Burst[0];

    private float mainDuration = 5f;
    private bool mainLoop = true;
    private int mainMaxParticles = 1000;
    private bool mainPlayOnAwake = true;
    private ParticleSystemScalingMode mainScaling = ParticleSystemScalingMode.Local;
    private ParticleSystemSimulationSpace mainSpace;
    private MinMaxGradient mainStartColor = Color.white;
    private MinMaxCurve mainStartDelay;
    private MinMaxCurve mainStartLifetime = 5f;
    private MinMaxCurve mainStartRotation;
    private MinMaxCurve mainStartSize = 1f;
    private MinMaxCurve mainStartSpeed = 5f;
    private MinMaxCurve mainGravity;

    private bool emissionEnabled = true;
    private MinMaxCurve emissionRate = 10f;

    private bool shapeEnabled = true;
    private ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
    private float shapeAngle = 25f;
    private float shapeRadius = 1f;
    private float shapeRadiusThickness = 1f;
    private Vector3 shapePosition;
    private Vector3 shapeRotation;
    private Vector3 shapeScale = Vector3.one;

    private bool velocityEnabled;
    private ParticleSystemSimulationSpace velocitySpace;
    private MinMaxCurve velocityX;
    private MinMaxCurve velocityY;
    private MinMaxCurve velocityZ;
    private MinMaxCurve velocityOrbitalY;
    private MinMaxCurve velocityRadial;

    private bool colorOverEnabled;
    private MinMaxGradient colorOverColor = Color.white;

    private bool sizeOverEnabled;
    private MinMaxCurve sizeOverSize = 1f;

    private bool rotationOverEnabled;
    private MinMaxCurve rotationOverZ;

    private bool noiseEnabled;
    private MinMaxCurve noiseStrength = 1f;
    private float noiseFrequency = 0.5f;
    private MinMaxCurve noiseScrollSpeed;
    private bool noiseDamping = true;
    private int noiseOctaves = 1;
    private ParticleSystemNoiseQuality noiseQuality = ParticleSystemNoiseQuality.High;

    private bool trailEnabled;
    private float trailRatio = 1f;
    private MinMaxCurve trailLifetime = 1f;
    private bool trailDieWithParticles = true;
    private bool trailInheritColor = true;
    private MinMaxCurve trailWidth = 1f;

    private bool sheetEnabled;
    private int sheetTilesX = 1;
    private int sheetTilesY = 1;
    private ParticleSystemAnimationType sheetAnimation;
    private MinMaxCurve sheetFrames = new MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
    private int sheetCycles = 1;

    private bool inheritEnabled;
    private ParticleSystemInheritVelocityMode inheritMode;
    private float inheritMultiplier;

    private bool limitEnabled;
    private MinMaxCurve limitLimit = 1f;
    private float limitDampen;

    /// <summary>
    /// Every access builds a new module over this same system, so a module held in a local keeps
    /// writing to it, as in Unity; the module setters here only store values, whereas in Unity they
    /// change how the system emits and moves particles.
    /// </summary>
    public MainModule main => new MainModule(this);

    public EmissionModule emission => new EmissionModule(this);

    public ShapeModule shape => new ShapeModule(this);

    public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

    public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

    public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

    public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);

    public NoiseModule noise => new NoiseModule(this);

    public TrailModule trails => new TrailModule(this);

    public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);

    public InheritVelocityModule inheritVelocity => new InheritVelocityModule(this);

    public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);

    public struct MainModule
    {
        private readonly ParticleSystem ps;

        internal MainModule(ParticleSystem ps) => this.ps = ps;

        public float duration { get => ps.mainDuration; set => ps.mainDuration = value; }
        public bool loop { get => ps.mainLoop; set => ps.mainLoop = value; }
        public int maxParticles { get => ps.mainMaxParticles; set => ps.mainMaxParticles = value; }
        public bool playOnAwake { get => ps.mainPlayOnAwake; set => ps.mainPlayOnAwake = value; }
        public ParticleSystemScalingMode scalingMode { get => ps.mainScaling; set => ps.mainScaling = value; }
        public ParticleSystemSimulationSpace simulationSpace { get => ps.mainSpace; set => ps.mainSpace = value; }
        public MinMaxGradient startColor { get => ps.mainStartColor; set => ps.mainStartColor = value; }
        public MinMaxCurve startDelay { get => ps.mainStartDelay; set => ps.mainStartDelay = value; }
        public MinMaxCurve startLifetime { get => ps.mainStartLifetime; set => ps.mainStartLifetime = value; }
        public MinMaxCurve startRotation { get => ps.mainStartRotation; set => ps.mainStartRotation = value; }
        public MinMaxCurve startSize { get => ps.mainStartSize; set => ps.mainStartSize = value; }
        public MinMaxCurve startSpeed { get => ps.mainStartSpeed; set => ps.mainStartSpeed = value; }
        public MinMaxCurve gravityModifier { get => ps.mainGravity; set => ps.mainGravity = value; }
    }

    public struct EmissionModule
    {
        private readonly ParticleSystem ps;

        internal EmissionModule(ParticleSystem ps) => this.ps = ps;

        public bool enabled { get => ps.emissionEnabled; set => ps.emissionEnabled = value; }
        public MinMaxCurve rateOverTime { get => ps.emissionRate; set => ps.emissionRate = value; }

        /// <summary>
        /// The array is cloned, so later changes to the caller's array have no effect, and a null
        /// array throws here; this module offers no GetBursts or burstCount to read the bursts
        /// back, unlike Unity's.
        /// </summary>
        public void SetBursts(Burst[] bursts) => ps.bursts = (Burst[])bursts.Clone();
    }

    public struct ShapeModule
    {
        private readonly ParticleSystem ps;

        internal ShapeModule(ParticleSystem ps) => this.ps = ps;

        public bool enabled { get => ps.shapeEnabled; set => ps.shapeEnabled = value; }
        public ParticleSystemShapeType shapeType { get => ps.shapeType; set => ps.shapeType = value; }
        public float angle { get => ps.shapeAngle; set => ps.shapeAngle = value; }
        public float radius { get => ps.shapeRadius; set => ps.shapeRadius = value; }
        public float radiusThickness { get => ps.shapeRadiusThickness; set => ps.shapeRadiusThickness = value; }
        public Vector3 position { get => ps.shapePosition; set => ps.shapePosition = value; }
        public Vector3 rotation { get => ps.shapeRotation; set => ps.shapeRotation = value; }
        public Vector3 scale { get => ps.shapeScale; set => ps.shapeScale = value; }
    }

    public struct VelocityOverLifetimeModule
    {
        private readonly ParticleSystem ps;

        internal VelocityOverLifetimeModule(ParticleSystem ps) => this.ps = ps;

        public bool enabled { get => ps.velocityEnabled; set => ps.velocityEnabled = value; }
        public ParticleSystemSimulationSpace space { get => ps.velocitySpace; set => ps.velocitySpace = value; }
        public MinMaxCurve x { get => ps.velocityX; set => ps.velocityX = value; }
        public MinMaxCurve y { get => ps.velocityY; set => ps.velocityY = value; }
        public MinMaxCurve z { get => ps.velocityZ; set => ps.velocityZ = value; }
        public MinMaxCurve orbitalY { get => ps.velocityOrbitalY; set => ps.velocityOrbitalY = value; }
        public MinMaxCurve radial { get => ps.velocityRadial; set => ps.velocityRadial = value; }
    }

    public struct ColorOverLifetimeModule
    {
        private readonly ParticleSystem ps;

        internal ColorOverLifetimeModule(ParticleSystem ps) => this.ps = ps;

        public bool enabled { get => ps.colorOverEnabled; set => ps.colorOverEnabled = value; }
        public MinMaxGradient color { get => ps.colorOverColor; set => ps.colorOverColor = value; }
    }

    public struct SizeOverLifetimeModule
    {
        private readonly ParticleSystem ps;

        internal SizeOverLifetimeModule(ParticleSystem ps) => this.ps = ps;

        public bool enabled { get => ps.sizeOverEnabled; set => ps.sizeOverEnabled = value; }
        public MinMaxCurve size { get => ps.sizeOverSize; set => ps.sizeOverSize = value; }
    }

    public struct RotationOverLifetimeModule
    {
        private readonly ParticleSystem ps;

        internal RotationOverLifetimeModule(ParticleSystem ps) => this.ps = ps;

        public bool enabled { get => ps.rotationOverEnabled; set => ps.rotationOverEnabled = value; }
        public MinMaxCurve z { get => ps.rotationOverZ; set => ps.rotationOverZ = value; }
    }

    public struct NoiseModule
    {
        private readonly ParticleSystem ps;

        internal NoiseModule(ParticleSystem ps) => this.ps = ps;

        public bool enabled { get => ps.noiseEnabled; set => ps.noiseEnabled = value; }
        public MinMaxCurve strength { get => ps.noiseStrength; set => ps.noiseStrength = value; }
        public float frequency { get => ps.noiseFrequency; set => ps.noiseFrequency = value; }
        public MinMaxCurve scrollSpeed { get => ps.noiseScrollSpeed; set => ps.noiseScrollSpeed = value; }
        public bool damping { get => ps.noiseDamping; set => ps.noiseDamping = value; }
        public int octaveCount { get => ps.noiseOctaves; set => ps.noiseOctaves = value; }
        public ParticleSystemNoiseQuality quality { get => ps.noiseQuality; set => ps.noiseQuality = value; }
    }

    public struct TrailModule
    {
        private readonly ParticleSystem ps;

        internal TrailModule(ParticleSystem ps) => this.ps = ps;

        public bool enabled { get => ps.trailEnabled; set => ps.trailEnabled = value; }
        public float ratio { get => ps.trailRatio; set => ps.trailRatio = value; }
        public MinMaxCurve lifetime { get => ps.trailLifetime; set => ps.trailLifetime = value; }
        public bool dieWithParticles { get => ps.trailDieWithParticles; set => ps.trailDieWithParticles = value; }
        public bool inheritParticleColor { get => ps.trailInheritColor; set => ps.trailInheritColor = value; }
        public MinMaxCurve widthOverTrail { get => ps.trailWidth; set => ps.trailWidth = value; }
    }

    public struct TextureSheetAnimationModule
    {
        private readonly ParticleSystem ps;

        internal TextureSheetAnimationModule(ParticleSystem ps) => this.ps = ps;

        public bool enabled { get => ps.sheetEnabled; set => ps.sheetEnabled = value; }
        public int numTilesX { get => ps.sheetTilesX; set => ps.sheetTilesX = value; }
        public int numTilesY { get => ps.sheetTilesY; set => ps.sheetTilesY = value; }
        public ParticleSystemAnimationType animation { get => ps.sheetAnimation; set => ps.sheetAnimation = value; }
        public MinMaxCurve frameOverTime { get => ps.sheetFrames; set => ps.sheetFrames = value; }
        public int cycleCount { get => ps.sheetCycles; set => ps.sheetCycles = value; }
    }

    public struct InheritVelocityModule
    {
        private readonly ParticleSystem ps;

        internal InheritVelocityModule(ParticleSystem ps) => this.ps = ps;

        public bool enabled { get => ps.inheritEnabled; set => ps.inheritEnabled = value; }
        public ParticleSystemInheritVelocityMode mode { get => ps.inheritMode; set => ps.inheritMode = value; }
        public float curveMultiplier { get => ps.inheritMultiplier; set => ps.inheritMultiplier = value; }
    }

    public struct LimitVelocityOverLifetimeModule
    {
        private readonly ParticleSystem ps;

        internal LimitVelocityOverLifetimeModule(ParticleSystem ps) => this.ps = ps;

        public bool enabled { get => ps.limitEnabled; set => ps.limitEnabled = value; }
        public MinMaxCurve limit { get => ps.limitLimit; set => ps.limitLimit = value; }
        public float dampen { get => ps.limitDampen; set => ps.limitDampen = value; }
    }
}
