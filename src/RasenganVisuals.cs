/*
 * Builds Rasengan visuals at runtime in Unity. Strand meshes are read from a JSON file and cached
 * by name, shared materials and a procedural ring texture are created once, and Build and Implode
 * assemble child objects from them. Build gives a held sphere that RasenganLook animates and that
 * is destroyed after its life. Implode gives a short burst whose parts are timed by Billboard fade
 * settings and a LightFade. Materials must run before any builder reads the static material
 * fields, so each public entry point calls it first.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
namespace JiraiyaMod
{
    /// <summary>
    /// Rasengan visuals: layered strand meshes loaded from JSON, a bright core and glow, an outer wind ring,
    /// chakra-dust wisps around the sphere and the detonation burst.
    /// </summary>
    public static class RasenganVisuals
    {
        /// <summary>
        /// Parsed JSON, read lazily on the first cache miss and then kept for all later lookups.
        /// </summary>
        static StormMeshes data;
        /// <summary>
        /// Cache of built meshes keyed by entry name, so each named mesh is converted from JSON
        /// only once and is shared by every shell that uses it.
        /// </summary>
        static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();

        /// <summary>
        /// Returns the cached mesh or builds it from the JSON entry with this name; First throws
        /// InvalidOperationException when no entry matches.
        /// </summary>
        static Mesh Storm(string name)
        {
            if (meshes.TryGetValue(name, out var m)) return m;
            if (data == null) data = Media.Read<StormMeshes>(Path.Combine(Media.Assets, "VFX", "Rasengan08.json"));
            var s = data.meshes.First(x => x.name == name);
            // Positions are stored flat as x,y,z triples, so the vertex count is a third of the
            // array; the uv array must hold two floats per vertex or the loop indexes past its
            // end.
            var n = s.v.Length / 3;
            var verts = new Vector3[n];
            var uv = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                verts[i] = new Vector3(s.v[i * 3], s.v[i * 3 + 1], s.v[i * 3 + 2]);
                uv[i] = new Vector2(s.uv[i * 2], s.uv[i * 2 + 1]);
            }
            // A 32-bit index format lets a strand mesh have more than 65535 vertices.
            m = new Mesh
            {
                name = "Storm " + name,
                indexFormat = UnityEngine.Rendering.IndexFormat.UInt32
            };
            m.vertices = verts;
            m.uv = uv;
            m.triangles = s.tri;
            // Normals are not stored in the JSON, so they are computed from the triangles after
            // the triangles are assigned.
            m.RecalculateNormals();
            m.RecalculateBounds();
            return meshes[name] = m;
        }

        /// <summary>
        /// Makes a transparent material whose destination blend factor is One, so its colour is
        /// added onto what lies behind it; the tint is set both as _TintColor and as the main
        /// colour so either shader property gets it.
        /// </summary>
        static Material Additive(string tex, Color tint)
        {
            var m = Vfx.Transparent();
            m.SetInt("_DstBlend", 1);
            m.mainTexture = Vfx.Source(tex).mainTexture;
            m.SetColor("_TintColor", tint);
            m.color = tint;
            // Queue 3050 draws shells before the ring at 3055 and the glow at 3060, all inside the
            // transparent range.
            m.renderQueue = 3050;
            return m;
        }

        static Material shellA, shellB, coreM, ringM, glowAdd, gShellA, gShellB, gCore, gGlow;
        static Texture2D ring;

        static void Materials()
        {
            // shellA acts as the flag for the whole set: every material is created in the same
            // call, so one being present means all are.
            if (shellA) return;
            shellA = Additive("4efb_rsn1_01_0.png", new Color(0.22f, 0.55f, 1f, 0.9f));
            shellB = Additive("4efb_rsn1_01_0.png", new Color(0.55f, 0.82f, 1f, 0.75f));
            ringM = Vfx.Transparent();
            ringM.SetInt("_DstBlend", 1);
            ringM.mainTexture = RingTexture();
            ringM.renderQueue = 3055;
            // giant-form variants
            gShellA = Additive("4efb_rsn1_01_0.png", new Color(0.14f, 0.42f, 1f, 0.55f));
            gShellB = Additive("4efb_rsn1_01_0.png", new Color(0.32f, 0.62f, 1f, 0.45f));
            gCore = new Material(Shader.Find("Hopoo Games/Deferred/Standard"));
            gCore.color = new Color(0.45f, 0.72f, 1f);
            gCore.SetColor("_EmColor", new Color(0.35f, 0.65f, 1f));
            gCore.SetFloat("_EmPower", 1.3f);
            gCore.SetFloat("_SpecularStrength", 0f);
            glowAdd = Vfx.Transparent();
            glowAdd.SetInt("_DstBlend", 1);
            glowAdd.mainTexture = Vfx.GlowMaterial.mainTexture;
            glowAdd.renderQueue = 3060;
            coreM = new Material(Shader.Find("Hopoo Games/Deferred/Standard"));
            coreM.color = new Color(0.75f, 0.92f, 1f);
            coreM.SetColor("_EmColor", new Color(0.6f, 0.88f, 1f));
            coreM.SetFloat("_EmPower", 2.2f);
            coreM.SetFloat("_SpecularStrength", 0f);
        }

        /// <summary>Create meshes + materials ahead of time so the first Summon does not hitch.</summary>
        public static void Warm()
        {
            // Builds every material, each strand mesh that Build can ask for, and the ring texture
            // now, instead of during the first Build.
            Materials();
            foreach (var n in new[] { "4efb_rsn1_00_01", "4efb_rsn1_31_b", "4efb_rsn1_31_c" }) Storm(n);
            RingTexture();
            // Reads the glow material and discards it, so whatever work its getter does happens
            // here rather than later in Materials.
            _ = Vfx.GlowMaterial;
        }

        /// <summary>
        /// One spinning strand layer with a random starting orientation, so stacked shells never
        /// line up; all shells share the cached mesh and the given material.
        /// </summary>
        static GameObject Shell(Transform parent, string mesh, Material mat, float scale, Vector3 spin)
        {
            var o = new GameObject("Storm streak shell " + mesh);
            o.transform.SetParent(parent, false);
            o.transform.localScale = Vector3.one * scale;
            o.transform.localRotation = Random.rotation;
            o.AddComponent<MeshFilter>().sharedMesh = Storm(mesh);
            o.AddComponent<MeshRenderer>().sharedMaterial = mat;
            o.AddComponent<Spin>().Rate = spin;
            return o;
        }

        /// <summary>
        /// Procedural 128x128 white texture whose alpha draws the ring; it is built once and
        /// returned from the static field afterwards.
        /// </summary>
        static Texture2D RingTexture()
        {
            if (ring) return ring;
            const int N = 128;
            ring = new Texture2D(N, N, TextureFormat.RGBA32, true);
            var px = new Color[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    // Maps pixel centres to u and v in the range -1 to 1, so r is 1 at the edge
                    // midpoints and 0 at the centre.
                    float u = (x - (N - 1) / 2f) / ((N - 1) / 2f), v = (y - (N - 1) / 2f) / ((N - 1) / 2f);
                    float r = Mathf.Sqrt(u * u + v * v);
                    // Main annulus peaks at r = 0.84 and falls to zero 0.07 away; the sin(3θ) term
                    // gives three bright lobes that range from 0.1 to 1. At r = 0.87 the band
                    // factor is 1 - 0.03/0.07 ≈ 0.57.
                    float a = Mathf.Clamp01(1f - Mathf.Abs(r - 0.84f) / 0.07f) * (0.55f + 0.45f * Mathf.Sin(Mathf.Atan2(v, u) * 3f));
                    // ragged wind — a second, wiggly annulus
                    float wind = Mathf.Clamp01(1f - Mathf.Abs(r - 0.72f) / 0.03f) * Mathf.Clamp01(Mathf.Sin(Mathf.Atan2(v, u) * 2f + 1f));
                    px[y * N + x] = new Color(1, 1, 1, Mathf.Clamp01(a + 0.5f * wind));
                }
            ring.SetPixels(px);
            ring.Apply();
            // Clamp keeps the transparent border from wrapping into the opposite edge when sampled
            // near the quad edges.
            ring.wrapMode = TextureWrapMode.Clamp;
            return ring;
        }

        /// <summary>The sphere held before the detonation: a compressed core with a glow, spinning strand
        /// shells, an outer wind ring, chakra-dust wisps and a point light. A radius above 1.5 switches to
        /// the giant form.</summary>
        public static GameObject Build(Transform socket, Vector3 fallback, float radius, float life)
        {
            Materials();
            // Radius 2 gives core scale 1.0, glow 2.4, ring 5.4 and light range 8; radius 1 gives
            // 0.62, 1.55, 2.5 and 7.
            bool giant = radius > 1.5f; // big when you are big
            var t = new GameObject("Rasengan");
            // With a socket the sphere sits at the socket origin and follows it; without one it
            // stays fixed at the fallback world position.
            if (socket) { t.transform.SetParent(socket, false); } else { t.transform.position = fallback; }
            // compressed core inside the strands
            var core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The primitive's collider is removed so the visual core does not take part in
            // physics.
            Object.Destroy(core.GetComponent<Collider>());
            core.name = "Compressed chakra core";
            core.transform.SetParent(t.transform, false);
            core.transform.localScale = Vector3.one * radius * (giant ? 0.5f : 0.62f);
            core.GetComponent<Renderer>().sharedMaterial = giant ? gCore : coreM;
            var halo = new GameObject("Core glow");
            halo.transform.SetParent(t.transform, false);
            var glow = halo.AddComponent<Billboard>();
            glow.Size = radius * (giant ? 1.2f : 1.55f);
            glow.Material = glowAdd;
            glow.Color = giant ? new Color(0.3f, 0.6f, 1f, 0.22f) : new Color(0.55f, 0.85f, 1f, 0.5f);
            glow.Pulse = 0.08f;
            // layered strand shells spinning about different axes
            Shell(t.transform, giant ? "4efb_rsn1_31_b" : "4efb_rsn1_00_01", giant ? gShellA : shellA, radius * 1.02f, new Vector3(900f, 140f, 520f));
            Shell(t.transform, giant ? "4efb_rsn1_31_c" : "4efb_rsn1_00_01", giant ? gShellB : shellB, radius * 0.88f, new Vector3(-260f, -980f, 330f));
            // giant only: a third, weaker shell wrapping the mass so the grown sphere reads as solid, not a bare arc
            if (giant) Shell(t.transform, "4efb_rsn1_00_01", gShellA, radius * 1.12f, new Vector3(410f, 600f, -880f));
            // outer wind ring
            var ringGo = new GameObject("Outer wind ring");
            ringGo.transform.SetParent(t.transform, false);
            var rb = ringGo.AddComponent<Billboard>();
            rb.Size = radius * (giant ? 2.7f : 2.5f);
            rb.Material = ringM;
            rb.Color = giant ? new Color(0.35f, 0.6f, 1f, 0.3f) : new Color(0.55f, 0.8f, 1f, 0.45f);
            rb.SpinRate = -520f;
            // chakra-dust wisps around the sphere
            var wisps = Vfx.Particles(t.transform, new Color(0.55f, 0.88f, 1f), radius, 0.28f, 0f, 0f);
            var wm = wisps.main;
            wm.maxParticles = 80;
            wm.startSize = new ParticleSystem.MinMaxCurve(radius * 0.025f, radius * 0.06f);
            var ws = wisps.shape;
            ws.enabled = false;
            var wr = wisps.GetComponent<ParticleSystemRenderer>();
            wr.renderMode = ParticleSystemRenderMode.Stretch;
            wr.velocityScale = 0.04f;
            wr.lengthScale = 2f;
            // RasenganLook drives the wisp emission and, in giant form, adds the ground dust
            // system.
            t.AddComponent<RasenganLook>().Init(radius, wisps, giant);

            var hl = new GameObject("Rasengan hand light").AddComponent<Light>();
            hl.transform.SetParent(t.transform, false);
            hl.type = LightType.Point;
            hl.color = new Color(0.45f, 0.78f, 1f);
            hl.range = radius * (giant ? 4f : 7f);
            hl.intensity = giant ? 1.8f : 2.4f;
            // The extra 0.1 seconds lets the sphere outlive the given life slightly; destroying
            // the root removes every child with it.
            Object.Destroy(t, life + 0.1f);
            return t;
        }

        /// <summary>The detonation: a flash, an expanding blast ring, an inward chakra burst and a bright
        /// light that fades.</summary>
        public static void Implode(Vector3 p, float radius)
        {
            Materials();
            var e = new GameObject("Rasengan implosion");
            e.transform.position = p;
            // All children are destroyed with this root after 0.8 seconds, which ends the flare,
            // ring, burst and light together.
            Object.Destroy(e, 0.8f);
            var flare = new GameObject("flare");
            flare.transform.SetParent(e.transform, false);
            var f = flare.AddComponent<Billboard>();
            f.Material = glowAdd;
            f.Color = new Color(0.85f, 0.97f, 1f);
            f.Size = radius * 3.2f;
            // With no Grow, the flare shrinks as Size·(1-k²) and fades linearly over 0.22 seconds,
            // so at 0.11 seconds it is 75% size at half alpha.
            f.Shrink = 0.22f;
            var ringGo = new GameObject("ring");
            ringGo.transform.SetParent(e.transform, false);
            var rb = ringGo.AddComponent<Billboard>();
            rb.Material = ringM;
            rb.Color = new Color(0.7f, 0.88f, 1f, 0.8f);
            rb.Size = radius * 1.2f;
            // The ring grows from 1.2 to 5 times the radius over the 0.3 second Shrink window
            // while fading out.
            rb.Grow = radius * 3.8f;
            rb.Shrink = 0.3f;
            rb.SpinRate = 700f;
            var burst = Vfx.Particles(e.transform, new Color(0.6f, 0.9f, 1f), 0.2f, 0.3f, 0f, 0f);
            var bm = burst.main;
            bm.startSize = new ParticleSystem.MinMaxCurve(radius * 0.05f, radius * 0.12f);
            var bw = burst.GetComponent<ParticleSystemRenderer>();
            bw.renderMode = ParticleSystemRenderMode.Stretch;
            bw.velocityScale = 0.05f;
            bw.lengthScale = 2f;
            // 36 particles start on a sphere 1.3 radii out and move inward at 9 radii per second
            // for 0.12 seconds, covering 1.08 radii and ending about 0.22 radii from the centre.
            for (int i = 0; i < 36; i++)
            {
                var d = Random.onUnitSphere;
                burst.Emit(new ParticleSystem.EmitParams
                {
                    position = p + d * radius * 1.3f,
                    velocity = -d * radius * 9f,
                    startLifetime = 0.12f
                }, 1);
            }
            var lg = new GameObject("light").AddComponent<Light>();
            lg.transform.SetParent(e.transform, false);
            lg.type = LightType.Point;
            lg.color = new Color(0.6f, 0.85f, 1f);
            lg.range = radius * 10f;
            lg.intensity = 5f;
            lg.gameObject.AddComponent<LightFade>().Duration = 0.25f;
        }
    }

    /// <summary>Spins an object about its local axes.</summary>
    public sealed class Spin : MonoBehaviour
    {
        /// <summary>
        /// Degrees per second about each local axis, scaled by frame time.
        /// </summary>
        public Vector3 Rate;
        void Update() { transform.Rotate(Rate * Time.deltaTime, Space.Self); }
    }

    /// <summary>A camera-facing quad.</summary>
    public sealed class Billboard : MonoBehaviour
    {
        /// <summary>
        /// Read in Start, so it must be assigned before the object's first frame; the builders set
        /// it right after AddComponent.
        /// </summary>
        public Material Material;
        public Color Color = Color.white;
        public float Size = 1f, Pulse;
        public float SpinRate; // deg/sec about the view axis — wind rotation
        public float Grow;    // extra diameter over the effect
        public float Shrink;  // fade + shrink out over this many seconds (0 = off)
        MeshRenderer r;
        MaterialPropertyBlock block;
        float start, angle;
        /// <summary>
        /// One quad mesh shared by every billboard, built by the first instance to start.
        /// </summary>
        static Mesh quad;

        void Start()
        {
            if (!quad)
            {
                quad = new Mesh
                {
                    name = "Billboard08 quad",
                    vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(-.5f, .5f, 0), new Vector3(.5f, .5f, 0) },
                    uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) },
                    triangles = new[] { 0, 2, 1, 1, 2, 3 }
                };
                quad.RecalculateBounds();
            }
            gameObject.AddComponent<MeshFilter>().sharedMesh = quad;
            r = gameObject.AddComponent<MeshRenderer>();
            r.sharedMaterial = Material;
            // A per-instance property block lets billboards share one material yet show different
            // colours and alphas.
            block = new MaterialPropertyBlock();
            start = Time.time;
        }

        void LateUpdate()
        {
            var cam = Cel.View();
            // Points the quad's forward axis away from the camera so its face is seen, keeping the
            // camera's up direction.
            if (cam) transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position, cam.transform.up);
            angle += SpinRate * Time.deltaTime;
            // Rolls the quad about the view axis by the accumulated angle, which turns the ring
            // texture in place.
            transform.rotation *= Quaternion.Euler(0, 0, angle);
            float t = Time.time - start;
            // Grow only takes effect when Shrink is set, because k is the elapsed fraction of that
            // window.
            float s = Size + Grow * (Shrink > 0f ? Mathf.Clamp01(t / Shrink) : 0f);
            float a = Color.a;
            if (Shrink > 0f)
            {
                float k = Mathf.Clamp01(t / Shrink);
                if (Grow <= 0f) s = Size * (1f - k * k);
                a *= 1f - k;
            }
            // Adds an 8% size flicker when Pulse is 0.08, at about six cycles per second.
            if (Pulse > 0f) s *= 1f + Pulse * Mathf.Sin(Time.time * 37f);
            transform.localScale = Vector3.one * s;
            block.SetColor("_TintColor", new Color(Color.r, Color.g, Color.b, a));
            // Both colour names are set so the tint reaches whichever property the material's
            // shader reads.
            block.SetColor("_Color", new Color(Color.r, Color.g, Color.b, a));
            r.SetPropertyBlock(block);
        }
    }

    /// <summary>Keeps the held Rasengan alive: chakra-dust wisps spun off its surface, denser and faster
    /// while grinding, and for the giant form ground dust swirling below it when terrain is near.</summary>
    public sealed class RasenganLook : MonoBehaviour
    {
        float radius;
        ParticleSystem wisps;
        ParticleSystem dust;
        bool giant, grinding;
        float next;

        /// <summary>
        /// Must be called right after the component is added, because Update disables the component
        /// until wisps is set.
        /// </summary>
        public void Init(float r, ParticleSystem w, bool g)
        {
            radius = r;
            wisps = w;
            giant = g;
            if (giant)
            {
                dust = Vfx.Particles(transform, new Color(0.7f, 0.75f, 0.8f), 1f, 0.6f, 0f, 0f);
                var dm = dust.main;
                dm.maxParticles = 120;
                dm.startSize = new ParticleSystem.MinMaxCurve(radius * 0.08f, radius * 0.18f);
                var dsh = dust.shape;
                dsh.enabled = false;
            }
        }

        public void Grind() { grinding = true; }

        void Update()
        {
            // Once the wisp system is gone, the component stops updating.
            if (!wisps) { enabled = false; return; }
            if (Time.time < next) return;
            // Emission runs at most once per 0.03 seconds, so the wisp rate does not depend on
            // frame rate.
            next = Time.time + 0.03f;
            // The effective radius follows the world scale, so a scaled parent enlarges the
            // emission shell too.
            float ch = transform.lossyScale.x, eff = radius * ch;
            Vector3 c = transform.position;
            // wisps spun off the circumference; more, faster and partly white while grinding
            int i = 0;
            // Three wisps per tick, seven while grinding; in that case even indices 0, 2, 4 and 6
            // are white, so four of the seven are.
            while (i < (grinding ? 7 : 3))
            {
                var dir = Random.onUnitSphere;
                // The cross product with a second random direction gives a tangent perpendicular
                // to dir, so wisps skim along the surface with a small outward push.
                var tan = Vector3.Cross(dir, Random.onUnitSphere).normalized;
                wisps.Emit(new ParticleSystem.EmitParams
                {
                    position = c + dir * eff * 1.05f,
                    velocity = tan * eff * (grinding ? 16f : 10f) + dir * eff * 2f,
                    startLifetime = Random.Range(0.12f, 0.22f),
                    startColor = grinding && i % 2 == 0 ? Color.white : new Color(0.55f, 0.88f, 1f)
                }, 1);
                i++;
            }
            // Only the giant form has dust, and only when world geometry lies within 2.4 effective
            // radii straight below, ignoring trigger colliders.
            if (dust && Physics.Raycast(c, Vector3.down, out var hit, eff * 2.4f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                for (int f = 0; f < 3; f++)
                {
                    float ang = Random.value * Mathf.PI * 2f;
                    var dirh = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
                    dust.Emit(new ParticleSystem.EmitParams
                    {
                        position = hit.point + dirh * eff * Random.Range(0.5f, 1.1f) + Vector3.up * 0.2f,
                        velocity = (Vector3.Cross(Vector3.up, dirh) * 1.4f + dirh * 0.5f) * eff * 3f + Vector3.up * 0.8f,
                        startLifetime = 0.6f
                    }, 1);
                }
        }
    }
}
