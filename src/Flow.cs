/*
 * Draws a stream from StartPoint toward EndPoint as a deforming tube or ribbon mesh, with accent
 * lines and particle sprays, in a look chosen by Kind, Jet and Beam. Create sets those values, and
 * Start later builds the materials, textures, triangle layout, particle systems and accent strands
 * once, so they must be final before the first frame. Each LateUpdate re-reads the mouth through
 * the bound source, then rebuilds every vertex, color and UV from Center and Radius. Those sample
 * a sagging straight line, or for beams a quadratic or cubic Bezier through Curve and Tangent.
 * Before each camera renders, PrepareRender repeats the rebuild without spray if the mouth has
 * moved.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace JiraiyaMod
{
    /// <summary>
    /// Order 1250 makes this script's LateUpdate run after scripts with a lower order value, so
    /// anything they move in the same frame is read before the mesh is rebuilt.
    /// </summary>
    [DefaultExecutionOrder(1250)]
    public sealed class Flow : MonoBehaviour
    {
        /// <summary>
        /// When a source is bound, StartPoint is overwritten from the socket every frame. EndPoint
        /// is the target: straight streams lerp toward it, and beams end the Bezier on it.
        /// </summary>
        public Vector3 StartPoint, EndPoint;
        /// <summary>
        /// Reach is the fraction of the path drawn, fed to the lerp or to Curve as the end
        /// parameter. Width scales radii, offsets and particle sizes, and under 0.01 it hides the
        /// stream. MouthRadius is read only by the Jet profile, floored at 0.05.
        /// </summary>
        public float Width = 1, Reach = 1, MouthRadius = 1;
        public int Kind;       // 0 oil, 1 wind, 2 flame
        public bool Jet, Beam;
        /// <summary>
        /// Added to the StartPoint–EndPoint midpoint to form the quadratic control point. Only
        /// beams with Cubic off use it.
        /// </summary>
        public Vector3 Bend;   // lateral control point for curved/diverted streams
        private Visual sourceModel;      // channel follows animated mouth
        private CharacterBody sourceBody;
        private string sourceRole;
        /// <summary>
        /// Rows*Sides ring vertices plus two centre points: index 784 sits at StartPoint and 785 at
        /// the drawn end, and only the oil caps use them. The literal sizes must stay in step with
        /// Rows and Sides.
        /// </summary>
        private readonly Vector3[] vertices = new Vector3[49 * 16 + 2];
        private readonly Color[] colors = new Color[49 * 16 + 2];
        private readonly Vector2[] uv = new Vector2[49 * 16 + 2];
        private const int Rows = 49, Sides = 16;
        private FlameCore flameCore;  // bright cap so the flame reads as burning, not merely as orange lines
        private Mesh mesh;
        private MeshRenderer surface;
        private ParticleSystem spray, detail;
        private float nextSpray;
        private Material material;
        /// <summary>
        /// Lazily built, shared by every instance, and never destroyed in OnDestroy. Unity's null
        /// check makes them rebuild if they are destroyed elsewhere.
        /// </summary>
        private static Material oil, golden, jetMat;
        private Texture2D windTexture;
        /// <summary>
        /// When set, Curve and Tangent use C1 and C2 as the two inner cubic control points and
        /// ignore Bend.
        /// </summary>
        public bool Cubic;                  // cubic curve below
        public Vector3 C1, C2;
        /// <summary>
        /// Until this is called, RefreshSource returns false and StartPoint keeps whatever value it
        /// was given.
        /// </summary>
        public void BindSource(Visual model, CharacterBody body, string role) { sourceModel = model; sourceBody = body; sourceRole = role; }
        /// <summary>
        /// Returns true only if the socket moved the start by more than 1e-5 units (the square root
        /// of 1e-10), so a static mouth skips the extra render-time rebuild.
        /// </summary>
        private bool RefreshSource()
        {
            if (!sourceModel || !sourceBody) return false;
            var old = StartPoint;
            StartPoint = sourceModel.Socket(sourceRole, StartPoint);
            return (StartPoint - old).sqrMagnitude > 1e-10f;
        }
        private void OnWillRenderObject() { PrepareRender(); }   // precedes every camera, including PiP/secondary cameras
        /// <summary>
        /// The mesh is null before Start, so this does nothing until setup is done. It passes false
        /// so that cameras never multiply the particle emission.
        /// </summary>
        public void PrepareRender() { if (mesh && sourceModel && RefreshSource()) UpdateSurface(false); }
        public static Material OilMaterial
        {
            get
            {
                if (!oil)
                {
                    // Created once per process; every non-beam, non-jet oil stream and its
                    // droplets share this instance.
                    oil = new Material(Shader.Find("Hopoo Games/Deferred/Standard"));
                    oil.color = new Color(0.38f, 0.23f, 0.08f);
                    oil.SetFloat("_SpecularStrength", 0.9f); oil.SetFloat("_SpecularExponent", 16f);
                    oil.mainTexture = OilTexture();
                }
                return oil;
            }
        }
        public static Material JetMaterial
        {
            get
            {
                if (!jetMat)
                {   // pressurized oil reads as warm lacquer, not flat black, before the burn colors it
                    jetMat = new Material(Shader.Find("Hopoo Games/Deferred/Standard"));
                    jetMat.color = new Color(0.58f, 0.36f, 0.11f);
                    jetMat.SetFloat("_SpecularStrength", 1f); jetMat.SetFloat("_SpecularExponent", 36f);
                    jetMat.SetColor("_EmColor", new Color(0.30f, 0.16f, 0.03f)); jetMat.SetFloat("_EmPower", 0.6f);
                    jetMat.mainTexture = OilTexture();
                }
                return jetMat;
            }
        }
        public static Material GoldenOil
        {
            get
            {   // charged flow's own material - warm amber self-light so the lit beam reads as lit, not as a brown tube
                if (!golden)
                {
                    golden = new Material(Shader.Find("Hopoo Games/Deferred/Standard"));
                    golden.color = new Color(0.88f, 0.58f, 0.13f);
                    golden.SetFloat("_SpecularStrength", 1f); golden.SetFloat("_SpecularExponent", 56f);
                    golden.SetColor("_EmColor", new Color(0.55f, 0.30f, 0.04f)); golden.SetFloat("_EmPower", 0.8f);
                    golden.mainTexture = OilTexture();
                }
                return golden;
            }
        }
        /// <summary>
        /// Each call allocates a new texture, so each of the three shared materials gets its own
        /// copy.
        /// </summary>
        private static Texture2D OilTexture()
        {   // two octaves of darker patches and smooth bands: a flat tinted slab is the single biggest thing that
            // reads as "plastic", so every surface the player watches gets texture
            const int n = 64;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, true);
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // The weights keep brightness between about 0.72 and 0.98. The y scale is
                    // smaller than the x scale, which stretches the patches into bands along one
                    // texture axis.
                    float v = 0.72f + 0.20f * Mathf.PerlinNoise(x * 0.16f, y * 0.035f)
                            + 0.06f * Mathf.PerlinNoise(x * 0.31f, y * 0.11f);
                    px[y * n + x] = new Color(v, v, v, 1f);
                }
            t.SetPixels(px); t.Apply(); t.wrapMode = TextureWrapMode.Repeat;
            return t;
        }
        /// <summary>
        /// Start has not run yet when this returns, so callers can still set Jet, Bend, Cubic or
        /// the points before the surface is built.
        /// </summary>
        public static Flow Create(int kind, float width, bool beam = false)
        {
            string label = kind == 0 ? "Pressurized oil flow" : kind == 1 ? "Fukasaku wind pressure" : "Shima turbulent flame";
            var go = new GameObject(label);
            var f = go.AddComponent<Flow>();
            f.Kind = kind; f.Width = width; f.Beam = beam;   // Start() builds the surface once all settings are final
            return f;
        }
        private void Start()
        {
            // Only flame gets the child core. A non-null flameCore is what makes UpdateSurface
            // reshape it each frame.
            if (Kind == 2) { var cobj = new GameObject("Shima connected flame core"); cobj.transform.SetParent(transform, false); flameCore = cobj.AddComponent<FlameCore>(); }
            BuildAccents();
            mesh = new Mesh(); mesh.name = "Deforming flow surface"; mesh.MarkDynamic();
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            surface = gameObject.AddComponent<MeshRenderer>();
            // Non-beam oil takes a shared static material, and every other case takes its own
            // material. OnDestroy destroys the material exactly when Kind is not 0 or Beam is set,
            // which matches this split.
            material = Kind == 0
                ? (Beam ? Vfx.Transparent() : Jet ? JetMaterial : OilMaterial)
                : (Kind == 1 || Beam) ? new Material(Vfx.GlowMaterial) : new Material(Vfx.Source("BurnFlame04.png"));
            surface.sharedMaterial = material;
            // Flame beam texture: alpha follows sin^1.4 across the 32 columns, so columns 0 and 31
            // are fully transparent and the centre is opaque. Noise scales it between 0.45 and 1
            // down the 64 rows, and the texture repeats as UVs scroll.
            if (Beam && Kind == 2) { windTexture = new Texture2D(32, 64, TextureFormat.RGBA32, false); var wp = new Color[32 * 64]; for (int row = 0; row < 64; row++) for (int col = 0; col < 32; col++) { float w = Mathf.Pow(Mathf.Sin(col / 31f * Mathf.PI), 1.4f) * (0.45f + 0.55f * Mathf.PerlinNoise(col * 0.21f, row * 0.13f)); wp[row * 32 + col] = new Color(1, 1, 1, w); } windTexture.SetPixels(wp); windTexture.Apply(); windTexture.wrapMode = TextureWrapMode.Repeat; material.mainTexture = windTexture; }
            // Wind texture, one row per side: alpha is sin² across 64 columns with a noise factor
            // from 0.55 to 1. A wind beam also lands here, because the block above is flame only.
            if (Kind == 1) { windTexture = new Texture2D(64, Sides, TextureFormat.RGBA32, false); var wp = new Color[64 * Sides]; for (int row = 0; row < Sides; row++) for (int col = 0; col < 64; col++) { float coreMask = Mathf.Pow(Mathf.Sin(col / 63f * Mathf.PI), 2f) * (0.55f + 0.45f * Mathf.PerlinNoise(col * 0.08f, row * 0.22f)); wp[row * 64 + col] = new Color(1, 1, 1, coreMask); } windTexture.SetPixels(wp); windTexture.Apply(); windTexture.wrapMode = TextureWrapMode.Repeat; material.mainTexture = windTexture; }
            var tris = new List<int>();
            // 48 bands between 49 rings. Oil steps through every quad and makes a closed tube.
            // Other kinds step by 2 and draw only quads starting on an even side, giving eight
            // separate strips whose paired vertices UpdateSurface places next to each other.
            for (int row = 0; row < Rows - 1; row++) for (int i = 0; i < Sides; i += Kind == 0 ? 1 : 2)
            {
                // The modulo wraps the last side back to vertex 0 of the same ring; for example, i
                // = 15 pairs with 0.
                int a = row * Sides + i, b = row * Sides + (i + 1) % Sides;
                tris.AddRange(new[] { a, a + Sides, b, b, a + Sides, b + Sides });
            }
            if (Kind == 0)           // closed nozzle cap prevents object-projected clones from looking like hollow cards
            {
                // Fans from centre 784 to ring 0 and from centre 785 to ring 48. The two fans use
                // opposite vertex order (centre, j, i versus centre, i, j), so the caps face
                // opposite ways.
                for (int i = 0; i < Sides; i++) { int j = (i + 1) % Sides; tris.AddRange(new[] { Rows * Sides, j, i, Rows * Sides + 1, 48 * Sides + i, 48 * Sides + j }); }
            }
            // The vertices are still all zero here. Setting them before the triangles keeps every
            // index within the vertex count Unity checks against.
            mesh.vertices = vertices; mesh.triangles = tris.ToArray();
            spray = Vfx.Particles(transform, Kind == 0 ? Beam ? new Color(0.55f, 0.35f, 0.08f) : new Color(0.27f,0.16f,0.045f) : Kind == 1 ? new Color(0.75f,0.90f,0.95f) : new Color(1f,0.5f,0.08f), Width, 0.5f);
            var main = spray.main; main.maxParticles = Beam ? 96 : 48;
            // The size range scales with Width: a flame beam of Width 2 gives 1.5–3.2, and oil or
            // wind of Width 2 gives 0.24–0.64.
            main.startSize = new ParticleSystem.MinMaxCurve(Width * (Kind == 2 ? (Beam ? 0.75f : 0.65f) : 0.12f),
                                                            Width * (Kind == 2 ? (Beam ? 1.6f : 1.3f) : 0.32f));
            // Every particle comes from an explicit Emit call that sets its position, so the
            // emitter shape is switched off.
            var shape = spray.shape; shape.enabled = false;
            // This particle cap overrides the Beam value above. For an oil beam that is also a
            // jet, the 1.6 gravity set below replaces this 1.3.
            if (Jet) { main.gravityModifier = 1.3f; main.maxParticles = 160; }   // near muzzle: heavy droplets read as stream, not vapor
            if (Kind == 0)
            {   // droplets are drawn as sphere meshes in the stream's own oil material
                var pr = spray.GetComponent<ParticleSystemRenderer>(); pr.renderMode = ParticleSystemRenderMode.Mesh;
                // The primitive exists only to borrow Unity's built-in sphere mesh. Destroying the
                // GameObject leaves that shared mesh asset in place for the renderer.
                var cap = GameObject.CreatePrimitive(PrimitiveType.Sphere); cap.SetActive(false);   // mesh only; never rendered itself
                pr.mesh = cap.GetComponent<MeshFilter>().sharedMesh; pr.sharedMaterial = Beam ? GoldenOil : (Jet ? JetMaterial : OilMaterial);
                Object.Destroy(cap);
                if (Beam) main.gravityModifier = 1.6f;
                if (Jet)
                {   // pressurized droplets collide with the world only, so they are not caught on enemy bodies
                    // lifetimeLoss 1 ends a droplet's life on its first contact with the world
                    // layers.
                    var col = spray.collision; col.enabled = true; col.type = ParticleSystemCollisionType.World;
                    col.mode = ParticleSystemCollisionMode.Collision3D; col.collidesWith = RoR2.LayerIndex.world.mask;
                    col.lifetimeLoss = 1f; col.quality = ParticleSystemCollisionQuality.Medium; col.radiusScale = 0.6f;
                    var soOpts = spray.sizeOverLifetime; soOpts.enabled = true;   // tail necks and disappear instead of popping
                    // Size multiplier over life: 0.7 at birth, 1 at 25%, 0.85 at 70%, 0.1 at
                    // death.
                    soOpts.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, .7f), new Keyframe(.25f, 1f), new Keyframe(.7f, .85f), new Keyframe(1f, .1f)));
                }
            }
            if (Beam && Kind == 0)
            {   // bright flecks falling off the burning oil beam
                // Falling flecks drawn with the glow material. The detail system is emitted only
                // from UpdateSurface.
                detail = Vfx.Particles(transform, new Color(1f,0.78f,0.30f), Width, 0.8f); var dp = detail.main;
                dp.maxParticles = 140; dp.gravityModifier = 1.4f;
                dp.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.24f);
                var ds = detail.shape; ds.enabled = false;
                detail.GetComponent<ParticleSystemRenderer>().sharedMaterial = Vfx.GlowMaterial;
            }
            if (Beam && Kind != 0)
            {   // additive puffs along the axis carry the wind/flame glow
                // Only one of these two blocks runs, so detail holds a single system. Wind gets
                // velocity-stretched streaks, and flame gets small embers with negative gravity
                // and noise so they drift upward.
                detail = Vfx.Particles(transform, Kind == 1 ? new Color(0.9f,0.97f,1f) : new Color(1f,0.62f,0.15f), Width, Kind == 1 ? 0.22f : 0.7f);
                var d2 = detail.main; d2.maxParticles = 160; var ds2 = detail.shape; ds2.enabled = false;
                var dpr = detail.GetComponent<ParticleSystemRenderer>(); dpr.sharedMaterial = Vfx.GlowMaterial;
                var tsa = detail.textureSheetAnimation; tsa.enabled = false;
                var vold = detail.velocityOverLifetime; vold.enabled = false;
                if (Kind == 1) { dpr.renderMode = ParticleSystemRenderMode.Stretch; dpr.velocityScale = 0.05f; dpr.lengthScale = 1.5f; d2.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.26f); }
                else { d2.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.13f); d2.gravityModifier = -0.35f; var noiseMod = detail.noise; noiseMod.enabled = true; noiseMod.strength = 1.2f; noiseMod.frequency = 0.8f; }
            }
        }
        /// <summary>
        /// Example: Start (0,0,0), End (10,0,0), Bend (0,2,0) gives a control of (5,2,0). The curve
        /// then passes (5,1,0) at s = 0.5, half the Bend.
        /// </summary>
        private Vector3 Control => (StartPoint + EndPoint) * 0.5f + Bend;
        // the cubic's own in/out tangents (C1/C2) shape the stream instead of the single Bend control
        private Vector3 Curve(float s)
        {
            float t = 1 - s;
            if (Cubic) return t * t * t * StartPoint + 3 * t * t * s * C1 + 3 * t * s * s * C2 + s * s * s * EndPoint;
            return t * t * StartPoint + 2 * t * s * Control + s * s * EndPoint;      // quadratic Bezier from mouth to target
        }
        /// <summary>
        /// Analytic derivative of Curve, normalized. Callers use it to orient cross-sections and
        /// particle velocities.
        /// </summary>
        private Vector3 Tangent(float s)
        {
            float t = 1 - s;
            Vector3 d = Cubic ? 3 * t * t * (C1 - StartPoint) + 6 * t * s * (C2 - C1) + 3 * s * s * (EndPoint - C2)
                              : 2 * (1 - s) * (Control - StartPoint) + 2 * s * (EndPoint - Control);
            // When the derivative nearly vanishes, as at s = 0 with C1 on StartPoint, the chord
            // direction is used instead.
            return d.sqrMagnitude > 1e-6f ? d.normalized : (EndPoint - StartPoint).normalized;
        }
        private LineRenderer core;       // bright center so the surface never reads as a tube of flat slime unbroken by accent lines
        private LineRenderer[] rings;    // wind pulses traveling along the stream
        /// <summary>
        /// Oil (jet or not) gets only a core strand and returns early. Wind gets a core plus four
        /// looping rings, and flame gets only the core.
        /// </summary>
        private void BuildAccents()
        {
            if (Jet && Kind == 0) { core = Vfx.Strand(new Color(1f, 0.80f, 0.42f, 0.70f), 0.2f, 28); core.transform.SetParent(transform, false); return; }   // molten streak riding the pressurized jet
            if (Kind == 0) { core = Vfx.Strand(new Color(1f, 0.95f, 0.75f, 0.85f), 0.2f, 28); core.transform.SetParent(transform, false); return; }
            core = Vfx.Strand(Kind == 1 ? new Color(0.92f, 0.97f, 1f, 0.85f) : new Color(1f, 0.78f, 0.34f, 1f), 0.4f, 28);
            core.transform.SetParent(transform, false);
            if (Kind == 1)
            {
                rings = new LineRenderer[4];
                for (int k = 0; k < rings.Length; k++) { rings[k] = Vfx.Strand(new Color(0.9f,0.96f,1f,0.5f), 0.09f, 25); rings[k].transform.SetParent(transform, false); rings[k].loop = true; }
            }
        }
        private void UpdateAccents(Vector3 end, Vector3 right, Vector3 up)
        {
            if (core)
            {
                // Hidden below Width 0.05, which is stricter than the 0.01 that hides the surface.
                core.enabled = Width > 0.05f;
                for (int i = 0; i < core.positionCount; i++)
                {   // accent rides the same channel as the surface
                    float u = i / (float)(core.positionCount - 1);
                    // Oil strands are raised above the centre by 0.6 of the radius (1.05 for a
                    // jet), so they ride the top of the tube rather than inside it.
                    core.SetPosition(i, Center(u, end, right, up) + (Kind == 0 ? Vector3.up * Radius(u, 0f) * (Jet ? 1.05f : 0.6f) : Vector3.zero));
                }
                // Two fast sines make the multiplier flicker between 0.72 and 1.28.
                float flare = 1f + 0.18f * Mathf.Sin(Time.time * 31f) + 0.10f * Mathf.Sin(Time.time * 57f);
                // Example: flame of Width 2 has a base multiplier of 0.6, so it swings between
                // about 0.43 and 0.77.
                core.widthMultiplier = Width * (Kind == 2 ? 0.3f : Kind == 0 ? (Jet ? 0.11f : 0.05f) : 0.18f) * flare;
            }
            if (rings != null)
            {
                for (int k = 0; k < rings.Length; k++)
                {   // samples the live streamline so both sculpted and plain channels share the same ring behavior
                    var ring = rings[k];
                    // The four rings are spaced a quarter cycle apart. Each repeats every 1/2.6 ≈
                    // 0.38 s, and u is squeezed into 0.04–0.96 so rings never sit on the pinned
                    // endpoints.
                    float u = Mathf.Repeat(Time.time * 2.6f + k / (float)rings.Length, 1f) * 0.92f + 0.04f;
                    var center = Center(u, end, right, up);
                    // Tangent is sampled at u*Reach because the drawn part of the curve spans only
                    // 0 to Reach in curve parameter.
                    var tangent = Tangent(u * Reach);
                    var rightAxis = Vector3.Cross(tangent, Vector3.up).normalized;
                    // A vertical tangent crossed with up gives almost zero, so the stream's global
                    // right axis is used instead.
                    if (rightAxis.sqrMagnitude < 0.1f) rightAxis = right;
                    var upAxis = Vector3.Cross(rightAxis, tangent);
                    float radius = Radius(u, 0f) * 1.25f;
                    ring.enabled = Width > 0.05f;
                    for (int p = 0; p < ring.positionCount; p++)
                    {
                        float angle = p / (float)ring.positionCount * Mathf.PI * 2;
                        ring.SetPosition(p, center + (rightAxis * Mathf.Cos(angle) + upAxis * Mathf.Sin(angle)) * radius);
                    }
                    // Alpha follows sin(uπ), peaking at 0.55 mid-stream and vanishing at both
                    // ends, while the width grows from 0.06 to 0.16 along the stream.
                    var color = new Color(0.9f,0.96f,1f,0.55f * Mathf.Sin(u * Mathf.PI)); ring.startColor = ring.endColor = color;
                    ring.widthMultiplier = 0.06f + 0.1f * u;
                }
            }
        }
        private Vector3 Center(float u, Vector3 end, Vector3 right, Vector3 up)
        {
            // taper is zero at u = 0 and u = 1, so every offset below leaves both endpoints
            // pinned. The two noise terms scroll with time in the range ±0.5.
            float taper = Mathf.Sin(u * Mathf.PI);
            float meander = Mathf.PerlinNoise(u * 6f - Time.time * 2.7f, 3.1f) - 0.5f;
            float meander2 = Mathf.PerlinNoise(8.7f, u * 8f - Time.time * 3.1f) - 0.5f;
            if (Beam)   // the beam follows the curved channel instead of going on as a floating straight tube
            {
                float amp = Kind == 1 ? 0.08f : (Kind == 0 ? 0.24f : 0.22f);
                // The offset amplitude per kind is 0.08 for wind, 0.24 for oil and 0.22 for flame,
                // times Width at the middle.
                return Curve(u * Reach) + (right * meander + up * meander2) * Width * amp * taper;
            }
            // Straight streams sag downward by 4.5% of their length at the middle. For example, a
            // 10-unit stream drops 0.45 at u = 0.5.
            return Vector3.Lerp(StartPoint, end, u) + (-Vector3.up * Vector3.Distance(StartPoint, end) * 0.045f + right * meander * Width * 0.2f + up * meander2 * Width * 0.18f) * taper;
        }
        private float Radius(float u, float wave)
        {   // pressurized origin: a narrow nozzle blooms into the stream within a short distance
            if (Jet)
            {   // lateral meander + radius breakup, origin forced to the nozzle aperture
                float meander = (Mathf.PerlinNoise(u * 17f - Time.time * 6.5f, 1.7f) - 0.5f) * 2f;
                // Ignoring noise, the jet grows from 0.055W at the root to about 0.41W at u =
                // 0.66. The end taper then scales it by 0.55 at u = 1, leaving about 0.31W.
                float rr = Width * (0.055f + 0.5f * Mathf.Pow(u, 0.85f)) * (1f + (0.08f + 0.45f * u) * wave + (0.06f + 0.3f * u) * meander)
                           * (1f - 0.45f * Mathf.SmoothStep(0f, 1f, (u - 0.66f) / 0.34f));   // taper toward the end
                // The radius blends from the floored mouth radius to rr within u 0.08. Min means
                // the mouth can only narrow the root: with MouthRadius 0.02 and Width 2, the root
                // becomes 0.05 instead of about 0.11.
                float wanted = Mathf.Lerp(Mathf.Max(0.05f, MouthRadius), rr, Mathf.SmoothStep(0f, 1f, u / 0.08f));
                return Mathf.Min(rr, wanted);                                              // never exceeds the real flow
            }
            if (!Beam)
            {
                // Ignoring wave, wind widens from 0.65W to 0.975W along the stream, while oil and
                // flame shrink from 0.36W to 0.144W.
                float full = Width * (Kind == 1 ? 0.65f : 0.36f) * (Kind == 1 ? 1f + u * 0.5f : 1f - 0.6f * u) * (1 + (0.12f + 0.26f * u * u) * wave);
                // Streams up to Width 1.4 start pinched at 0.035W (oil) or 0.018W and reach the
                // full radius by u = 0.14. Wider streams use the full radius from the root.
                return Width <= 1.4f ? Mathf.Lerp(Width * (Kind == 0 ? 0.035f : 0.018f), full, Mathf.SmoothStep(0, 1, u / 0.14f)) : full;
            }
            // Beam radius grows along u for every kind. Flame widens most, reaching 1.8 × 0.3W =
            // 0.54W at the tip before wave.
            float r = Kind == 0 ? Width * 0.15f * (0.85f + 0.55f * u * u) * (1 + 0.1f * wave)
                    : Kind == 2 ? Width * 0.3f * (0.6f + 1.2f * u) * (1 + (0.15f + 0.3f * u) * wave)
                                : Width * 0.3f * (0.45f + 1.1f * u) * (1 + 0.1f * wave);
            // The beam root starts at 0.1W for oil and 0.04W for the others, and reaches r by u =
            // 0.1.
            return Mathf.Lerp(Width * (Kind == 0 ? 0.1f : 0.04f), r, Mathf.SmoothStep(0, 1, u / 0.1f));
        }
        private void LateUpdate()
        {
            // Updates the start first so the rebuilt mesh, accents and spray all use this frame's
            // mouth position.
            RefreshSource();
            UpdateSurface(true);
        }
        private void UpdateSurface(bool emitSpray)
        {
            // The drawn end: beams evaluate Curve at Reach, and straight streams lerp. For
            // example, Reach 0.5 stops a straight stream at the midpoint.
            Vector3 end = Beam ? Curve(Reach) : Vector3.Lerp(StartPoint, EndPoint, Reach);
            Vector3 dir = end - StartPoint;
            // This triggers when the drawn length is under about 0.032 or Width is under 0.01. It
            // returns before any vertices are written, so the mesh keeps its last shape while
            // hidden.
            if (dir.sqrMagnitude < .001f || Width < .01f) { surface.enabled = false; if (core) core.enabled = false; if (rings != null) foreach (var ring in rings) ring.enabled = false; return; }   // restore invariant before early return
            surface.enabled = true;
            // For beams, the core covers only a 1.2-unit segment along the initial tangent;
            // otherwise it spans the whole straight stream.
            if (flameCore != null) flameCore.Shape(StartPoint, Beam ? StartPoint + Tangent(0f) * 1.2f : end, Width);
            // This frame serves straight streams and the accents: right is horizontal and
            // perpendicular to the chord, and up completes the frame. A near-vertical chord falls
            // back to the world x axis.
            var right = Vector3.Cross(dir.normalized, Vector3.up).normalized;
            if (right.sqrMagnitude < .1f) right = Vector3.right;
            var up = Vector3.Cross(right, dir.normalized);
            for (int i = 0; i < Rows; i++)
            {
                float u = i / (Rows - 1f), wave = (Mathf.PerlinNoise(u * 11f - Time.time * 3.7f, 4.2f) - .5f) * 2f, taper = Mathf.Sin(u * Mathf.PI);
                Vector3 pushRight = right, pushUp = up;
                // Beams rebuild the frame per row from the curve tangent, so each ring stays
                // perpendicular to the stream through bends.
                if (Beam) { var tangent = Tangent(u * Reach); pushRight = Vector3.Cross(tangent, Vector3.up).normalized; if (pushRight.sqrMagnitude < .1f) pushRight = right; pushUp = Vector3.Cross(pushRight, tangent); }
                var c = Center(u, end, pushRight, pushUp); float r = Radius(u, wave);
                for (int j = 0; j < Sides; j++)
                {
                    // Oil spaces 16 angles 22.5° apart. Other kinds pair sides j = 2m and 2m+1
                    // around a base angle of m·45°, offset by ∓0.12 rad, so each strip is 0.24 rad
                    // wide. The whole pattern twists 7 rad along the stream and spins at 6 rad/s,
                    // or 14 for a wind beam.
                    int vi = i * Sides + j; float t = Kind == 0 ? j / (float)Sides * Mathf.PI * 2 : (j / 2) * Mathf.PI * .25f + (j % 2 == 0 ? -.12f : .12f) + u * 7f - Time.time * ((Beam && Kind == 1) ? 14 : 6);
                    // sine modulation around the full circle
                    float meander = Jet ? (0.14f + 0.55f * u) : 0.045f;
                    // Non-jet radii vary by ±2.25%. Jet radii vary by ±(0.14 + 0.55u), so at the
                    // tip a ring can shrink to 0.31 or swell to 1.69 times.
                    float s = 1f + meander * ((Mathf.PerlinNoise(Mathf.Cos(t) * 2f + 4f + (Jet ? Mathf.Sin(t*3f) : 0f), u * (Jet?14:9) - Time.time * (Jet ? 9 : 3))) - .5f) * (Jet ? 2 : 1);
                    float lateral = Beam && Kind == 0 ? 1f + 1.7f * u * u : 1f;           // flame fans outward from the core
                    float vertical = Beam && Kind == 0 ? 1f - 0.4f * u : 1f;              // ...wider sideways, tighter up/down
                    vertices[vi] = c + (pushRight * Mathf.Cos(t) * lateral + pushUp * Mathf.Sin(t) * vertical) * r * s;
                    // Oil wraps u once around the circumference. Ribbons use u 0/1 across each
                    // strip's two vertices, and v scrolls along the length.
                    uv[vi] = new Vector2(Kind == 0 ? j / (float)Sides : j % 2, Jet ? u*7f - Time.time*14f : u * 3f - Time.time * ((Beam && Kind == 1) ? 9 : 3));
                    // Non-beam alpha reaches zero over the last 10% of the stream. Beams replace
                    // it below with alpha starting at 0.4 of the kind factor at the root and
                    // keeping at least 0.25 at the tip.
                    var thinTaper = (Kind == 1 ? (Beam ? 0.55f : 0.4f) : 0.6f) * (0.55f + 0.45f * Mathf.Sin(u * Mathf.PI)) * Mathf.Clamp01((1f - u) / 0.1f);
                    if (Beam) thinTaper = (Kind == 1 ? 0.55f : Kind == 2 ? 0.85f : 1f) * Mathf.Clamp01(u / 0.05f + 0.4f) * Mathf.Clamp01((1f - u) / 0.06f + 0.25f);
                    // Only wind carries the taper here. The oil and flame branches below overwrite
                    // these colors where they apply.
                    colors[vi] = Kind == 1 ? new Color(0.88f,0.93f,0.97f,thinTaper) : Color.white;
                    if (Beam && Kind == 0)
                    {   // burning oil: a hot streak along the top, fading toward the ends
                        // sin(t)³ is positive only on the upper half of the ring, so the bright
                        // yellow shifts toward the top and the bottom stays orange.
                        var wind = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t)), 3f);
                        var flameColor = Color.Lerp(new Color(1f,0.62f,0.14f), new Color(1f,0.93f,0.62f), wind);
                        // Alpha ramps from 0.22 toward 0.62 between u 0.05 and 0.40, and the end
                        // factor keeps at least 0.3 at the tip.
                        flameColor.a = (0.22f + 0.40f * Mathf.SmoothStep(0f, 1f, (u - 0.05f) / 0.35f)) * (0.8f + 0.2f * wind) * Mathf.Clamp01((1f - u) / 0.06f + 0.3f);
                        colors[vi] = flameColor;
                    }
                    if (Beam && Kind != 0)
                    {   // a twisting vortex around the stream's path instead of a tube that wobbles in place
                        // j/2 is integer division, so each pair shares a spin angle. The sign flip
                        // below puts the two vertices on opposite sides of the centre, which makes
                        // each strip a band through the axis that turns with time.
                        float spin = j / 2 * Mathf.PI / 8f + u * 1.5f - Time.time * (Kind == 1 ? 5 : 2);
                        vertices[vi] = c + (pushRight * Mathf.Cos(spin) + pushUp * Mathf.Sin(spin)) * r * s * (j % 2 == 0 ? -1 : 1);
                        uv[vi] = new Vector2(j % 2, u * (Kind == 1 ? 2.5f : 1.6f) - Time.time * (Kind == 1 ? 7f : 2.8f));
                        // Fades fully in by u = 0.04 and keeps at least 0.2 of its alpha at the
                        // tip.
                        float headFade = Mathf.Clamp01(u / 0.04f) * Mathf.Clamp01((1f - u) / 0.08f + 0.2f);
                        colors[vi] = Kind == 1
                            ? new Color(0.86f,0.94f,1f, 0.26f * headFade)   // coiled vortex = "wind is going somewhere"
                            : new Color(1f, Mathf.Lerp(0.66f, 0.2f, Mathf.Sqrt(u)), Mathf.Lerp(0.16f, 0.02f, Mathf.Sqrt(u)), 0.44f * headFade);
                    }
                    else if (Kind == 2)
                    {
                        // A 4×2 flipbook advancing 18 cells per second, with rows phase-shifted by
                        // 0.3 cells each. j%2 picks the left or right edge of the cell, and u runs
                        // down its height.
                        int cell = (int)(Time.time * 18f + i * .3f) % 8; uv[vi] = new Vector2((cell % 4 + j % 2) * .25f, (cell / 4 + u) * .5f);
                        colors[vi] = Beam ? new Color(1f, Mathf.Lerp(.95f,.7f,u), Mathf.Lerp(.8f,.5f,u), thinTaper) : new Color(1,1,1,thinTaper);
                    }
                }
            }
            // Written for every kind to keep the arrays consistent, though only oil triangles
            // reference these two vertices.
            vertices[Rows * Sides] = StartPoint; vertices[Rows * Sides + 1] = end;
            colors[Rows * Sides] = colors[Rows * Sides + 1] = Beam && Kind == 0 ? new Color(0.9f,0.55f,0.12f,0.30f) : Color.white;
            // Normals and bounds are recalculated after every move, so lighting and culling follow
            // the new shape.
            mesh.vertices = vertices; mesh.colors = colors; mesh.uv = uv; mesh.RecalculateNormals(); mesh.RecalculateBounds();
            UpdateAccents(end, right, up);
            // Emission runs only from LateUpdate and at most once per 0.045 s, about 22 bursts per
            // second, however fast frames come.
            if (emitSpray && Time.time >= nextSpray)
            {
                nextSpray = Time.time + .045f;   // steady emission cadence
                if (Beam && Kind == 1)
                    for (int k = 0; k < 3; k++)  // ground-scour: droplets thrown off the end radially
                    {
                        // Horizontal directions, so the wind beam throws droplets outward along
                        // the ground around the end.
                        var radial = Vector3.ProjectOnPlane(Random.onUnitSphere, Vector3.up).normalized;
                        spray.Emit(new ParticleSystem.EmitParams { position = end + radial * Random.Range(0.2f, 1f) + Vector3.up * 0.3f,
                            velocity = radial * Random.Range(8f, 15f) + Vector3.up * Random.Range(0.5f, 2f),
                            startLifetime = Random.Range(0.3f, 0.5f), startSize = Random.Range(0.6f, 1.3f) }, 1);
                    }
                // Per burst: flame 14 (beam) or 8, oil beam 10, wind beam 4, and 2 for non-beam
                // oil or wind.
                for (int k = 0; k < (Kind == 2 ? (Beam ? 14 : 8) : (Beam ? (Kind == 0 ? 10 : 4) : 2)); k++)
                {   // beam oil: flicker hugs the heavier body (weighted toward the root)
                    // Oil beam picks u in 0.05–0.6, leaving the tip sparse. Other kinds spread
                    // across 0.1–0.95.
                    float u = (Kind == 0 && Beam) ? Random.Range(0.05f, 0.6f) : Random.Range(.1f, .95f);
                    var tangent = Beam ? Tangent(u * Reach) : dir.normalized;
                    var ep = Beam && Kind == 0
                        ? new ParticleSystem.EmitParams { position = Center(u, end, right, up) - Vector3.up * Radius(u, 0f) * .6f,
                            velocity = tangent * Random.Range(2f, 5f) - Vector3.up * Random.Range(.5f, 2) + Random.insideUnitSphere * .8f,
                            startLifetime = Random.Range(.45f, .8f), startSize = Random.Range(.18f, .42f) }             // tongues thinner than the core
                        : new ParticleSystem.EmitParams { position = Center(u, end, right, up),
                        velocity = tangent * Random.Range(5f, 12f) * (Beam && Kind == 1 ? 2.5f : 1f) + Random.insideUnitSphere * Width * 2f, startLifetime = Random.Range(.22f, .4f) };
                    spray.Emit(ep, 1);
                }
                if (Kind == 0 && Jet)
                {   // droplets shed from the jet's surface
                    for (int k = 0; k < 3; k++)
                    {
                        float u = Random.Range(.4f, .97f);
                        // The vertical component runs −0.6 to 1, biasing the shed direction upward
                        // before normalizing.
                        var cc = Center(u, end, right, up); var off = (right * Random.Range(-1f, 1f) + up * Random.Range(-.6f, 1f)).normalized;
                        spray.Emit(new ParticleSystem.EmitParams { position = cc + off * Radius(u, 0f) * Random.Range(.9f, 1.3f),
                            velocity = dir.normalized * Random.Range(6f, 13f) + off * Random.Range(1.5f, 4.5f) * u - Vector3.up * Random.Range(0f, 2f),
                            startLifetime = Random.Range(.35f, .7f), startSize = Width * Random.Range(.035f, .09f) * (.5f + u) }, 1);
                    }
                    for (int k = 0; k < 2; k++)   // fat flecks carrying mass deep into the stream
                    {
                        float u = Random.Range(.62f, .98f);
                        var cc = Center(u, end, right, up); var off = Random.insideUnitSphere;
                        spray.Emit(new ParticleSystem.EmitParams { position = cc + off * Radius(u, 0f),
                            velocity = dir.normalized * Random.Range(7f, 13f) + off * Random.Range(2f, 5f) - Vector3.up * Random.Range(1f, 3f),
                            startLifetime = Random.Range(.4f, .75f), startSize = Width * Random.Range(.09f, .2f) }, 1);
                    }
                    for (int k = 0; k < 3; k++)   // end breakup only: beads leave sparse and separate
                    {
                        var off = Vector3.ProjectOnPlane(Random.onUnitSphere, Vector3.up).normalized;
                        spray.Emit(new ParticleSystem.EmitParams { position = end + Vector3.up * .6f, velocity = off * Random.Range(4f, 9f) + dir.normalized * Random.Range(1f, 4f) + Vector3.up * Random.Range(3f, 7f), startLifetime = Random.Range(.4f, .7f), startSize = Width * Random.Range(.05f, .11f) }, 1);   // sparse oil beads above the end
                    }
                }
                else if (Kind == 0)
                    spray.Emit(new ParticleSystem.EmitParams { position = end, velocity = Vector3.up * Random.Range(2f, 5f) + Random.insideUnitSphere * Width * 2f, startLifetime = .32f }, Beam ? 4 : 2);
                // Detail exists only for beams. Per burst it emits 8 flecks for oil and 12 for
                // wind or flame.
                if (detail != null)
                    for (int k = 0; k < (Kind == 1 ? 12 : (Kind == 0 ? 8 : 12)); k++)
                    {
                        float u = Kind == 0? Random.Range(0.08f, 0.75f) : Random.Range(0.05f, 1f);
                        var tangent = Tangent(u * Reach);
                        if (Kind == 0)
                        {
                            // The sideways spread is scaled by the same 1 + 1.7u² fan the oil beam
                            // surface uses, and flecks start half a radius below the centre.
                            detail.Emit(new ParticleSystem.EmitParams { position = Center(u, end, right, up)
                                    + Vector3.Cross(tangent, Vector3.up).normalized * Random.Range(-1f, 1f)
                                    * Radius(u, 0f) * (1 + 1.7f * u * u) - Vector3.up * Radius(u, 0f) * .5f,
                                velocity = tangent * Random.Range(1.5f, 4f) - Vector3.up * Random.Range(.5f, 2.5f),
                                startLifetime = Random.Range(.5f, .9f) }, 1);
                        }
                        else
                        {
                            // Wind streaks cross quickly at 32–48 units per second and last under
                            // 0.16 s. Flame puffs drift slower, rise 1–3 units per second and live
                            // up to 0.9 s.
                            var ep = Kind == 1
                                ? new ParticleSystem.EmitParams { position = Center(u, end, right, up) + Random.insideUnitSphere * Radius(u, 0f) * 0.8f,
                                    velocity = tangent * Random.Range(32f, 48f),          // screams past as a beam
                                    startLifetime = Random.Range(0.08f, 0.16f) }
                                : new ParticleSystem.EmitParams { position = Center(u, end, right, up) + Random.insideUnitSphere * Radius(u, 0f) * 0.7f,
                                    velocity = tangent * Random.Range(4f, 9f) + Vector3.up * Random.Range(1f, 3f) + Random.insideUnitSphere * 2f,
                                    startLifetime = Random.Range(0.45f, 0.9f) };
                            detail.Emit(ep, 1);
                        }
                    }
            }
        }
        /// <summary>
        /// Frees the mesh built in Start, this instance's material and any generated texture. The
        /// static oil materials stay alive for other streams.
        /// </summary>
        private void OnDestroy() { if (mesh) Object.Destroy(mesh); if (material && (Kind != 0 || Beam)) Object.Destroy(material); if (windTexture) Object.Destroy(windTexture); }   // oil reuses shared material singleton
    }
}
