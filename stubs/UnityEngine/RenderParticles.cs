// Stand-in for Unity's particle system (ParticleSystemModule). The modules are struct handles onto
// the system, as in Unity, so `var m = ps.main; m.startSize = 2;` stores on the system. Settings are
// kept and nothing is simulated or drawn, except the live particles themselves: Emit and
// SetParticles add particles that live for their lifetime (game time), capped by maxParticles.
using System; using System.Collections.Generic;
namespace UnityEngine {
  /// <summary>
  /// Only some of Unity's values are named here. A new renderer's renderMode is 0, which is
  /// Billboard in Unity and has no name in this enum.
  /// </summary>
  public enum ParticleSystemRenderMode { Stretch = 1, VerticalBillboard = 3, Mesh = 4 }
  public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
  public enum ParticleSystemSimulationSpace { Local, World }
  public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5, Circle = 10 }
  /// <summary>
  /// In Unity, Planes is 0 and is the default collision type. Here 0 has no name, though a new
  /// system's type is still 0.
  /// </summary>
  public enum ParticleSystemCollisionType { World = 1 }
  public enum ParticleSystemCollisionMode { Collision3D }
  public enum ParticleSystemCollisionQuality { Medium = 1 }
  public enum ParticleSystemNoiseQuality { Low }
  public enum ParticleSystemAnimationType { WholeSheet }

  public class ParticleSystemRenderer : Renderer {
    public ParticleSystemRenderMode renderMode { get; set; }
    public Mesh mesh { get; set; }
    public float lengthScale { get; set; } = 2f;
    public float velocityScale { get; set; }
    public float maxParticleSize { get; set; } = .5f;
    public Vector3 flip { get; set; }
    public Vector3 pivot { get; set; }
  }

  public class ParticleSystem : Component {
    // Module settings, kept as value fields so a copied system (Instantiate) has its own.
    internal struct MainData { public float duration; public bool loop, playOnAwake, startSize3D, startRotation3D; public MinMaxCurve startLifetime, startSpeed, startSize, startSizeX, startSizeY, startSizeZ, startRotation, gravityModifier; public MinMaxGradient startColor; public int maxParticles; public ParticleSystemSimulationSpace simulationSpace; }
    internal MainData M = new MainData { duration = 5, loop = true, playOnAwake = true, startLifetime = 5, startSpeed = 5, startSize = 1, startSizeX = 1, startSizeY = 1, startSizeZ = 1, startColor = Color.white, maxParticles = 1000 };
    internal struct EmissionData { public MinMaxCurve rateOverTime; }
    internal EmissionData E = new EmissionData { rateOverTime = 10 };
    internal struct ShapeData { public bool enabled; public ParticleSystemShapeType shapeType; public float radius, angle, radiusThickness; public Vector3 rotation, position, scale; }
    internal ShapeData S = new ShapeData { enabled = true, shapeType = ParticleSystemShapeType.Cone, radius = 1, angle = 25, radiusThickness = 1, scale = Vector3.one };
    internal struct AxesData { public bool enabled, separateAxes; public MinMaxCurve x, y, z; public ParticleSystemSimulationSpace space; }
    internal AxesData V, R, Z = new AxesData { x = 1, y = 1, z = 1 };
    internal struct ColorData { public bool enabled; public MinMaxGradient color; }
    internal ColorData C;
    internal struct NoiseData { public bool enabled, damping; public MinMaxCurve strength, scrollSpeed; public float frequency; public ParticleSystemNoiseQuality quality; public int octaveCount; }
    internal NoiseData N = new NoiseData { strength = 1, frequency = .5f, damping = true, octaveCount = 1 };
    internal struct CollisionData { public bool enabled; public ParticleSystemCollisionType type; public ParticleSystemCollisionMode mode; public LayerMask collidesWith; public MinMaxCurve lifetimeLoss, bounce, dampen; public ParticleSystemCollisionQuality quality; public float radiusScale; }
    internal CollisionData K = new CollisionData { collidesWith = -1, bounce = 1, radiusScale = 1 };
    internal struct SheetData { public bool enabled; public MinMaxCurve frameOverTime; public int numTilesX, numTilesY, cycleCount; public ParticleSystemAnimationType animation; }
    internal SheetData T = new SheetData { numTilesX = 1, numTilesY = 1, cycleCount = 1, frameOverTime = 1 };
    internal struct LimitData { public bool enabled, multiplyDragByParticleVelocity; public MinMaxCurve limit, drag; }
    internal LimitData L = new LimitData { limit = 1 };

    internal bool playing = true;
    internal List<Particle> live = new List<Particle>();
    /// <summary>
    /// One generator with a fixed seed serves every system, so the same values come up on every
    /// run. Unity seeds each system separately unless told otherwise.
    /// </summary>
    static readonly System.Random rng = new System.Random(1);

    internal override void Added() { if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>(); }

    public MainModule main => new MainModule(this);
    public EmissionModule emission => new EmissionModule(this);
    public ShapeModule shape => new ShapeModule(this);
    public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
    public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
    public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
    public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
    public NoiseModule noise => new NoiseModule(this);
    public CollisionModule collision => new CollisionModule(this);
    public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);
    public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);

    public int particleCount { get { live.RemoveAll(p => p.death <= Time.time); return live.Count; } }
    /// <summary>
    /// Unity's Play takes withChildren, true by default, and starts child systems too. This one
    /// takes no argument and touches only this system.
    /// </summary>
    public void Play() => playing = true;
    /// <summary>
    /// Unity gives both arguments defaults (true and StopEmitting), so callers of this stub must
    /// pass both.
    /// </summary>
    public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) {
      foreach (var ps in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this }) { ps.playing = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.live.Clear(); }
    }
    /// <summary>
    /// Particles get zero position and velocity, because startSpeed and the shape module are
    /// ignored here. In Unity they are applied at emission.
    /// </summary>
    public void Emit(int count) { for (int i = 0; i < count; i++) Add(new Particle { startLifetime = M.startLifetime.Pick(), startSize = M.startSize.Pick(), startColor = M.startColor.color }); }
    public void Emit(EmitParams emitParams, int count) {
      // Unset position and velocity stay zero here, rather than coming from the shape and
      // startSpeed as in Unity. Rotation, rotation3D and startSize3D are ignored.
      for (int i = 0; i < count; i++) Add(new Particle { position = emitParams.position, velocity = emitParams.velocity, startLifetime = emitParams.lifetimeSet ? emitParams.startLifetime : M.startLifetime.Pick(),
        startSize = emitParams.sizeSet ? emitParams.startSize : M.startSize.Pick(), startColor = emitParams.colorSet ? emitParams.startColor : M.startColor.color });
    }
    /// <summary>
    /// In Unity, a particle passed with a remainingLifetime of zero or less is dead. Here Add gives
    /// it its full startLifetime instead.
    /// </summary>
    public void SetParticles(Particle[] particles, int size) { live.Clear(); for (int i = 0; i < size && i < particles.Length; i++) Add(particles[i]); }
    void Add(Particle p) {
      if (particleCount >= M.maxParticles) return;
      if (p.remainingLifetime <= 0) p.remainingLifetime = p.startLifetime;
      p.death = Time.time + p.remainingLifetime; live.Add(p);
    }

    public struct MinMaxCurve {
      internal float min, max; internal AnimationCurve curve;
      public MinMaxCurve(float constant) { min = max = constant; curve = null; }
      public MinMaxCurve(float min, float max) { this.min = min; this.max = max; curve = null; }
      public MinMaxCurve(float multiplier, AnimationCurve curve) { min = max = multiplier; this.curve = curve; }
      public float constant { get => max; set => min = max = value; }
      public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
      /// <summary>
      /// Any curve is ignored, and the value is drawn uniformly between min and max. A value built
      /// from a curve therefore yields just its multiplier, where Unity would evaluate the curve.
      /// </summary>
      internal float Pick() => min + (float)rng.NextDouble() * (max - min);
    }
    public struct MinMaxGradient {
      internal Color color; internal Gradient gradient;
      public MinMaxGradient(Color color) { this.color = color; gradient = null; }
      /// <summary>
      /// Emit reads only color, so a start color built from a gradient comes out white here, where
      /// Unity samples the gradient.
      /// </summary>
      public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
      public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
      public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
    }
    public struct EmitParams {
      internal bool lifetimeSet, sizeSet, colorSet; float life, size; Color col;
      public Vector3 position, velocity, startSize3D, rotation3D;
      public float rotation;
      public float startLifetime { get => life; set { life = value; lifetimeSet = true; } }
      public float startSize { get => size; set { size = value; sizeSet = true; } }
      public Color startColor { get => col; set { col = value; colorSet = true; } }
    }
    public struct Particle {
      internal float death; internal Vector3 velocity;
      public Vector3 position;
      public float startSize, startLifetime, remainingLifetime;
      public Color startColor;
    }

    public struct MainModule {
      readonly ParticleSystem s; internal MainModule(ParticleSystem s) { this.s = s; }
      public float duration { get => s.M.duration; set => s.M.duration = value; }
      public bool loop { get => s.M.loop; set => s.M.loop = value; }
      public bool playOnAwake { get => s.M.playOnAwake; set => s.M.playOnAwake = value; }
      public MinMaxCurve startLifetime { get => s.M.startLifetime; set => s.M.startLifetime = value; }
      public MinMaxCurve startSpeed { get => s.M.startSpeed; set => s.M.startSpeed = value; }
      public bool startSize3D { get => s.M.startSize3D; set => s.M.startSize3D = value; }
      public MinMaxCurve startSize { get => s.M.startSize; set => s.M.startSize = value; }
      public MinMaxCurve startSizeX { get => s.M.startSizeX; set => s.M.startSizeX = value; }
      public MinMaxCurve startSizeY { get => s.M.startSizeY; set => s.M.startSizeY = value; }
      public MinMaxCurve startSizeZ { get => s.M.startSizeZ; set => s.M.startSizeZ = value; }
      public bool startRotation3D { get => s.M.startRotation3D; set => s.M.startRotation3D = value; }
      public MinMaxCurve startRotation { get => s.M.startRotation; set => s.M.startRotation = value; }
      public MinMaxGradient startColor { get => s.M.startColor; set => s.M.startColor = value; }
      public MinMaxCurve gravityModifier { get => s.M.gravityModifier; set => s.M.gravityModifier = value; }
      public ParticleSystemSimulationSpace simulationSpace { get => s.M.simulationSpace; set => s.M.simulationSpace = value; }
      public int maxParticles { get => s.M.maxParticles; set => s.M.maxParticles = value; }
    }
    public struct EmissionModule {
      readonly ParticleSystem s; internal EmissionModule(ParticleSystem s) { this.s = s; }
      public MinMaxCurve rateOverTime { get => s.E.rateOverTime; set => s.E.rateOverTime = value; }
    }
    public struct ShapeModule {
      readonly ParticleSystem s; internal ShapeModule(ParticleSystem s) { this.s = s; }
      public bool enabled { get => s.S.enabled; set => s.S.enabled = value; }
      public ParticleSystemShapeType shapeType { get => s.S.shapeType; set => s.S.shapeType = value; }
      public float radius { get => s.S.radius; set => s.S.radius = value; }
      public float radiusThickness { get => s.S.radiusThickness; set => s.S.radiusThickness = value; }
      public float angle { get => s.S.angle; set => s.S.angle = value; }
      public Vector3 position { get => s.S.position; set => s.S.position = value; }
      public Vector3 rotation { get => s.S.rotation; set => s.S.rotation = value; }
      public Vector3 scale { get => s.S.scale; set => s.S.scale = value; }
    }
    public struct VelocityOverLifetimeModule {
      readonly ParticleSystem s; internal VelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
      public bool enabled { get => s.V.enabled; set => s.V.enabled = value; }
      public ParticleSystemSimulationSpace space { get => s.V.space; set => s.V.space = value; }
      public MinMaxCurve x { get => s.V.x; set => s.V.x = value; }
      public MinMaxCurve y { get => s.V.y; set => s.V.y = value; }
      public MinMaxCurve z { get => s.V.z; set => s.V.z = value; }
    }
    public struct RotationOverLifetimeModule {
      readonly ParticleSystem s; internal RotationOverLifetimeModule(ParticleSystem s) { this.s = s; }
      public bool enabled { get => s.R.enabled; set => s.R.enabled = value; }
      public bool separateAxes { get => s.R.separateAxes; set => s.R.separateAxes = value; }
      public MinMaxCurve x { get => s.R.x; set => s.R.x = value; }
      public MinMaxCurve y { get => s.R.y; set => s.R.y = value; }
      public MinMaxCurve z { get => s.R.z; set => s.R.z = value; }
    }
    public struct SizeOverLifetimeModule {
      readonly ParticleSystem s; internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
      public bool enabled { get => s.Z.enabled; set => s.Z.enabled = value; }
      public bool separateAxes { get => s.Z.separateAxes; set => s.Z.separateAxes = value; }
      public MinMaxCurve size { get => s.Z.x; set => s.Z.x = value; }
      public MinMaxCurve x { get => s.Z.x; set => s.Z.x = value; }
      public MinMaxCurve y { get => s.Z.y; set => s.Z.y = value; }
      public MinMaxCurve z { get => s.Z.z; set => s.Z.z = value; }
    }
    public struct ColorOverLifetimeModule {
      readonly ParticleSystem s; internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
      public bool enabled { get => s.C.enabled; set => s.C.enabled = value; }
      public MinMaxGradient color { get => s.C.color; set => s.C.color = value; }
    }
    public struct NoiseModule {
      readonly ParticleSystem s; internal NoiseModule(ParticleSystem s) { this.s = s; }
      public bool enabled { get => s.N.enabled; set => s.N.enabled = value; }
      public MinMaxCurve strength { get => s.N.strength; set => s.N.strength = value; }
      public float frequency { get => s.N.frequency; set => s.N.frequency = value; }
      public MinMaxCurve scrollSpeed { get => s.N.scrollSpeed; set => s.N.scrollSpeed = value; }
      public bool damping { get => s.N.damping; set => s.N.damping = value; }
      public ParticleSystemNoiseQuality quality { get => s.N.quality; set => s.N.quality = value; }
      public int octaveCount { get => s.N.octaveCount; set => s.N.octaveCount = value; }
    }
    public struct CollisionModule {
      readonly ParticleSystem s; internal CollisionModule(ParticleSystem s) { this.s = s; }
      public bool enabled { get => s.K.enabled; set => s.K.enabled = value; }
      public ParticleSystemCollisionType type { get => s.K.type; set => s.K.type = value; }
      public ParticleSystemCollisionMode mode { get => s.K.mode; set => s.K.mode = value; }
      public LayerMask collidesWith { get => s.K.collidesWith; set => s.K.collidesWith = value; }
      public MinMaxCurve lifetimeLoss { get => s.K.lifetimeLoss; set => s.K.lifetimeLoss = value; }
      public MinMaxCurve bounce { get => s.K.bounce; set => s.K.bounce = value; }
      public MinMaxCurve dampen { get => s.K.dampen; set => s.K.dampen = value; }
      public ParticleSystemCollisionQuality quality { get => s.K.quality; set => s.K.quality = value; }
      public float radiusScale { get => s.K.radiusScale; set => s.K.radiusScale = value; }
    }
    public struct TextureSheetAnimationModule {
      readonly ParticleSystem s; internal TextureSheetAnimationModule(ParticleSystem s) { this.s = s; }
      public bool enabled { get => s.T.enabled; set => s.T.enabled = value; }
      public int numTilesX { get => s.T.numTilesX; set => s.T.numTilesX = value; }
      public int numTilesY { get => s.T.numTilesY; set => s.T.numTilesY = value; }
      public ParticleSystemAnimationType animation { get => s.T.animation; set => s.T.animation = value; }
      public MinMaxCurve frameOverTime { get => s.T.frameOverTime; set => s.T.frameOverTime = value; }
      public int cycleCount { get => s.T.cycleCount; set => s.T.cycleCount = value; }
    }
    public struct LimitVelocityOverLifetimeModule {
      readonly ParticleSystem s; internal LimitVelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
      public bool enabled { get => s.L.enabled; set => s.L.enabled = value; }
      public MinMaxCurve limit { get => s.L.limit; set => s.L.limit = value; }
      public MinMaxCurve drag { get => s.L.drag; set => s.L.drag = value; }
      public bool multiplyDragByParticleVelocity { get => s.L.multiplyDragByParticleVelocity; set => s.L.multiplyDragByParticleVelocity = value; }
    }
  }
}
