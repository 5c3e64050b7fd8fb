using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace JiraiyaMod {
    /// <summary>
    /// The molten tide. One burning carpet spreads over the ground from the
    /// source, following the terrain and widening as it goes, with flames,
    /// embers and smoke rising off it. It eases out toward 11 m from the
    /// source and fades away once stopped.
    /// </summary>
    public sealed class Flood : MonoBehaviour {
        const int Rows = 30, Cols = 27;
        const float MaxLength = 11f, Back = 2.6f;
        float stopAt = -1f;
        Vector3 origin, flat, side;
        float started, seed;
        float emitDebt;
        Mesh mesh;
        ParticleSystem tongues, embers, smoke;
        // Ground heights, sampled in Create on a 1 m grid around the origin
        // so the surface is ready in the frame the flood appears.
        readonly float[] ground = new float[GD * GL];
        // Bilinear lookup into the sampled grid keeps the surface off the
        // raw 1 m steps.
        const int GD = 20, GL = 19;
        const float GridStep = 1f;
        float Ground(float d, float l) {
            // The grid starts 4 m behind and 9 m to the side of the origin, hence the offsets. The
            // clamp keeps r + 1 and s + 1 in range, and points off the grid take edge values. For
            // example, d = 3.5 gives a = 7.5, r = 7, u = 0.5.
            float a = Mathf.Clamp((d + 4f) / GridStep, 0f, GD - 1.001f);
            float c = Mathf.Clamp((l + 9f) / GridStep, 0f, GL - 1.001f);
            int r = (int)a, s = (int)c;
            float u = a - r, v = c - s;
            float w0 = Mathf.Lerp(ground[r * GL + s], ground[r * GL + s + 1], v);
            float w1 = Mathf.Lerp(ground[(r + 1) * GL + s], ground[(r + 1) * GL + s + 1], v);
            return Mathf.Lerp(w0, w1, u);
        }

        public Vector3 Flat { get { return flat; } }

        /// <summary>
        /// Nothing but Stop leads to the flood being destroyed, so the caller must call it.
        /// </summary>
        public static Flood Create(Vector3 point, Vector3 flat) {
            var f = new GameObject("Goemon09 molten flood").AddComponent<Flood>();
            f.origin = point;
            f.flat = flat.normalized;
            // flat must not be vertical, or side is zero and the sheet collapses into a line.
            f.side = Vector3.Cross(Vector3.up, f.flat).normalized;
            f.started = Time.time;
            f.seed = UnityEngine.Random.Range(0f, 50f);
            for (int i = 0; i < GD; i++)
                for (int j = 0; j < GL; j++) {
                    Vector3 s = point + f.flat * (-4f + i * GridStep) + f.side * (-9f + j * GridStep);
                    // Each ray starts 6 m above its sample and runs 14 m down on the world layer,
                    // so ground from 6 m above to 8 m below is found. A miss falls back to the
                    // origin's height.
                    f.ground[i * GL + j] = Physics.Raycast(s + Vector3.up * 6f, Vector3.down,
                        out var h, 14f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? h.point.y : point.y;
                }
            return f;
        }

        static Material molten;
        static Texture2D moltenTex;

        /// <summary>
        /// A cooled rind cracking to reveal white-hot lava, on a transparent
        /// material built on first use. The mesh's vertex colour carries the
        /// per-vertex brightness and alpha.
        /// </summary>
        public static Material Molten {
            get {
                // Unity's null check also rebuilds the material if it has been destroyed.
                if (!molten) {
                    moltenTex = MoltenTexture();
                    molten = Vfx.Transparent();
                    molten.mainTexture = moltenTex;
                    molten.renderQueue = 3004;
                }
                return molten;
            }
        }

        static Texture2D MoltenTexture() {
            const int N = 256;
            var t = new Texture2D(N, N, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
            var px = new Color[N * N];
            var amber = new Color(0.95f, 0.50f, 0.10f);
            var white = new Color(1.0f, 0.78f, 0.30f);
            var hot = new Color(1.0f, 0.95f, 0.72f);
            var crack = new Color(0.42f, 0.14f, 0.03f);
            var rind = new Color(0.66f, 0.25f, 0.05f);
            for (int y = 0; y < N; y++) {
                for (int x = 0; x < N; x++) {
                    float u = (float)x / N, v = (float)y / N;
                    // Ridged tiled noise: the dark is cooled crust in a web,
                    // the highlights are where the fissures run deep enough
                    // to show fire, bright along their spine.
                    float ridge = Tile(u, v, 4f, 1.5f, 0f) * 0.65f + Tile(u, v, 9f, 3f, 7f) * 0.35f;
                    float fine = Tile(u, v, 6f, 2f, 19f) * 0.7f + Tile(u, v, 13f, 4f, 31f) * 0.3f;
                    float patch = Tile(u, v, 3f, 1f, 47f);
                    var c = Color.Lerp(rind, amber, Mathf.SmoothStep(0f, 1f, (patch - 0.30f) / 0.25f));
                    // Fissures turn white between ridge 0.58 and 0.64 and white-hot between 0.71
                    // and 0.76. Cracks darken where fine drops below 0.33.
                    c = Color.Lerp(c, white, Mathf.SmoothStep(0f, 1f, (ridge - 0.58f) / 0.06f));
                    c = Color.Lerp(c, hot, Mathf.SmoothStep(0f, 1f, (ridge - 0.71f) / 0.05f));
                    c = Color.Lerp(c, crack, Mathf.SmoothStep(0f, 1f, (0.33f - fine) / 0.06f));
                    c.a = 1f; px[y * N + x] = c;
                }
            }
            // The texture was created with a mip chain, so its mipmaps are rebuilt from the new
            // pixels.
            t.SetPixels(px); t.Apply(true);
            return t;
        }

        static float Tile(float u, float v, float fu, float fv, float o) {
            float x = u * fu, y = v * fv;
            // Blending four shifted samples makes u = 1 match u = 0 and v = 1 match v = 0, so the
            // texture tiles without a seam under Repeat wrap.
            float a = Mathf.PerlinNoise(x + o, y + o), b = Mathf.PerlinNoise(x - fu + o, y + o);
            float c = Mathf.PerlinNoise(x + o, y - fv + o), d = Mathf.PerlinNoise(x - fu + o, y - fv + o);
            return Mathf.Lerp(Mathf.Lerp(a, b, u), Mathf.Lerp(c, d, u), v);
        }

        readonly Vector3[] verts = new Vector3[Rows * Cols];
        readonly Vector2[] uv = new Vector2[Rows * Cols];
        readonly Color[] cols = new Color[Rows * Cols];

        void Start() {
            mesh = new Mesh { name = "Goemon09 flood" };
            mesh.MarkDynamic();
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            gameObject.AddComponent<MeshRenderer>().sharedMaterial = Molten;

            var tris = new int[(Rows - 1) * (Cols - 1) * 6];
            int n = 0;
            for (int i = 0; i < Rows - 1; i++)
                for (int j = 0; j < Cols - 1; j++) {
                    int k = i * Cols + j;
                    tris[n++] = k; tris[n++] = k + Cols; tris[n++] = k + 1;
                    tris[n++] = k + 1; tris[n++] = k + Cols; tris[n++] = k + Cols + 1;
                }
            // Vertices go in before triangles, since Unity rejects triangle indices beyond the
            // current vertex count.
            mesh.vertices = verts; mesh.uv = uv; mesh.colors = cols; mesh.triangles = tris;

            // Flame tongues, emitted along the surface from LateUpdate.
            tongues = Flames.Tongues(transform, "Goemon09 flood tongues", Vector3.zero, 0f, 140,
                0f, new Vector2(0.8f, 1.3f), new Vector2(0.9f, 2.0f), new Vector2(0.45f, 0.8f), new Vector2(0.10f, 0.4f),
                0.45f, 1.4f, Flames.Riding, false);

            // Hot flecks blown off the front.
            embers = Flames.Glowing(transform, "Goemon09 flood ember spray", Vector3.zero, 0f, 220,
                0f, new Vector2(0.05f, 0.13f), new Vector2(0.45f, 0.9f), Vector2.zero, new Color(1f, 0.66f, 0.2f), 1f, 0.4f);
            var sm = embers.main; sm.gravityModifier = 0.55f;

            // Rising smoke above the burning ground, a slow trickle.
            smoke = Flames.Glowing(transform, "Goemon09 flood smoke", Vector3.zero, 0f, Rows,
                0f, new Vector2(0.8f, 1.4f), new Vector2(0.9f, 1.3f), new Vector2(1.1f, 1.6f), new Color(0.22f, 0.19f, 0.17f), 0.42f, 0.3f,
                new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(1f, 1.6f)));
        }

        public void Stop() {
            // Only the first call sets the stop time, so repeated calls do not restart the fade.
            if (stopAt < 0f) stopAt = Time.time;
            if (tongues) tongues.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        // Leading edge: eases out toward MaxLength, with a slight wobble
        // once it is under way.
        float Front(float age) {
            // Age 0 gives 0 and age 1 about 10 m. The wobble ramps in between 0.4 s and 1.4 s and
            // can carry the front up to 0.7 m past MaxLength.
            return MaxLength * (1f - Mathf.Exp(-age * 2.4f)) + 0.7f * Mathf.Sin(age * 3.1f) * Mathf.Clamp01(age - 0.4f);
        }

        // Half-width at a given distance from the source: narrow at the
        // source, widening along the flow, with slow noise on the edge.
        float Half(float d, float t) {
            // At d = 0 this is 1.6 m times 0.82 to 1.12; at d = 12 it is 8.2 m times the same,
            // about 6.7 to 9.2 m.
            return (1.6f + Mathf.Max(0f, d) * 0.55f) * (0.82f + 0.3f *
                Mathf.PerlinNoise(d * 0.28f + seed, t * 0.45f));
        }

        void LateUpdate() {
            float t = Time.time, age = t - started;
            float front = Front(age);
            // Before Stop this is 1; after it, it falls to 0 over 0.8 s.
            float fade = stopAt < 0f ? 1f : 1f - Mathf.Clamp01((t - stopAt) / 0.8f);
            if (stopAt >= 0f && fade <= 0f) {
                GetComponent<MeshRenderer>().enabled = false;
                // The 1.6 s delay outlasts the longest particle lifetime set here, the 1.3 s of
                // the smoke.
                enabled = false; Destroy(gameObject, 1.6f);
                return;
            }

            for (int i = 0; i < Rows; i++) {
                // Rows span d = -2.6 to 12 m, about 0.5 m apart.
                float d = -2.6f + 14.6f * i / (Rows - 1);
                float half = Half(d, t);
                float spine = 0.28f + 0.30f * Mathf.PerlinNoise(d * 0.42f + t * 0.7f, seed + 3f);
                for (int j = 0; j < Cols; j++) {
                    float x = (j / (float)(Cols - 1)) * 2f - 1f;
                    float wd = x * half;
                    // The front is one lobed noise line: where it runs ahead
                    // it bulges into tongues, where it hangs back it sits
                    // level. Both noises are low-frequency.
                    float along = front - d - 1.3f * Mathf.PerlinNoise(x * 2.2f + seed, t * 1.25f) - 4.5f * Mathf.PerlinNoise(x * 1.9f + seed + 40f, t * 0.3f);
                    // Fades in from the back edge behind the source rather
                    // than starting there at full strength.
                    var back = d + 2.2f - 1.1f * Mathf.PerlinNoise(x * Back + seed + 9f, t * 1.1f);
                    float bite = Mathf.SmoothStep(0f, 1f, along / 1.4f);
                    float near = Mathf.SmoothStep(0f, 1f, back / 1.6f);
                    // Thinner at the lateral edges.
                    float edge = Mathf.SmoothStep(0f, 1f, (1f - Mathf.Abs(x)) / spine);
                    // Further down the flow the sheet tatters.
                    float tatter = Mathf.SmoothStep(0f, 1f, (Mathf.PerlinNoise(x * 3.4f + seed + 60f + d * 0.04f,
                        d * 0.07f - t * 0.22f) - 0.36f) / 0.16f);
                    // The sheet is solid up to d = 2.5 m and fully tattered from 6.5 m on.
                    float grip = Mathf.Lerp(1f, tatter, Mathf.SmoothStep(0f, 1f, (d - 2.5f) / 4f));
                    // Clamp01(fade * 1.4) keeps alpha full until fade falls under about 0.71, some
                    // 0.23 s after Stop.
                    float a = bite * near * edge * grip * Mathf.Clamp01(fade * 1.4f);
                    // A bright band just behind the front.
                    float flank = 0.55f * (0.5f + 0.5f *
                        Mathf.PerlinNoise(x * 3.3f + seed, t * 1.7f)) * Mathf.Exp(-Mathf.Pow((along - 0.75f) / 0.7f, 2f));
                    // Pulses running down the flow, faded in away from the
                    // source.
                    float feed = 2.4f * Mathf.PerlinNoise(x * 1.6f + seed + 17f, t * 0.35f);
                    // Pulses travel down the flow at 5.2 / 0.85, about 6.1 m/s, about 7.4 m apart.
                    // The cube keeps only narrow crests.
                    float vein = 0.30f * Mathf.PerlinNoise(x * 2.8f + t * 0.6f, d * 0.25f + seed) *
                        Mathf.Pow(Mathf.Max(0f, Mathf.Sin(d * 0.85f - t * 5.2f + feed)), 3f) * Mathf.SmoothStep(0f, 1f, (d - 0.5f) / 2.5f);
                    // A semicircular profile: 1 on the centre line, 0 at the edges.
                    float dev = Mathf.Sqrt(Mathf.Max(0f, 1f - x * x));
                    // Raised where it glows, in a rounded bulge across the
                    // width.
                    float lit = Mathf.Min(0.8f, 0.04f + (flank + vein) * dev * grip) *
                        Mathf.Lerp(0.25f, 1f, fade) * Mathf.Clamp01(bite * 1.6f + 0.2f);
                    // Brightness follows the glow; the darker parts are also
                    // more transparent.
                    float e = Mathf.Clamp01((flank + vein) / 0.32f);
                    // Brightness is full once flank + vein reaches 0.32, and the darkest parts
                    // keep 62% of their alpha.
                    float v = Mathf.Lerp(0.42f, 1.15f, e);
                    a *= Mathf.Lerp(0.62f, 1f, e);
                    int k = i * Cols + j;
                    // Rows ahead of the front stack just past it instead of lying over ground not
                    // yet reached. There along is below -0.6, so bite, and with it alpha, is zero.
                    float hx = Mathf.Min(d, front + 0.6f);
                    Vector3 p = origin + flat * hx + side * wd;
                    p.y = Ground(hx, wd) + 0.05f + lit;
                    verts[k] = p;
                    cols[k] = new Color(v, v, v, a * 0.96f);
                    // The texture scrolls along the flow and sways slightly
                    // across it.
                    uv[k] = new Vector2(wd / 5.5f + 0.07f * Mathf.Sin(d * 0.6f + t), d / 6.5f - t * 1.05f);
                }
            }
            // Bounds follow the moved vertices so culling uses the current sheet.
            mesh.vertices = verts; mesh.uv = uv; mesh.colors = cols; mesh.RecalculateBounds();
            // Fade drops below 0.95 just 0.04 s after Stop, so new emission ends almost at once.
            if (fade < 0.95f) return;

            // Particles only while the flood is at full strength: tongues on
            // the surface and near the front, embers off the front, and the
            // occasional puff of smoke near the source.
            emitDebt += Time.deltaTime * Mathf.Lerp(12f, 22f, Mathf.Clamp01(front / 8f));
            // The fraction carries over, so the rate holds at any frame rate. At 16 per second and
            // 60 fps, one tongue comes about every fourth frame.
            int n = (int)emitDebt; emitDebt -= n;
            for (int q = 0; q < n; q++) {
                bool up = UnityEngine.Random.value < 0.35f;
                float x = UnityEngine.Random.Range(-0.85f, 0.85f);
                // Max keeps the range valid while the front is under 2 m.
                float d = up ? front - UnityEngine.Random.Range(0.6f, 1.8f) : UnityEngine.Random.Range(0.5f, Mathf.Max(1f, front - 1f));
                Vector3 pos = Surface(d, x, t);
                tongues.Emit(new ParticleSystem.EmitParams {
                    position = pos, velocity = flat * UnityEngine.Random.Range(up ? 3f : 1.5f, up ? 6f : 3.5f),
                    startLifetime = UnityEngine.Random.Range(0.45f, 0.8f),
                    startSize3D = new Vector3(UnityEngine.Random.Range(0.6f, 1.3f), UnityEngine.Random.Range(0.55f, up ? 1.5f : 1.8f), 1f)
                }, 1);
            }
            for (int q = 0; q < 6; q++) {
                float x = UnityEngine.Random.Range(-0.7f, 0.7f);
                Vector3 pos = Surface(front - UnityEngine.Random.Range(0.4f, 1.5f), x, t) + Vector3.up * 0.25f;
                embers.Emit(new ParticleSystem.EmitParams {
                    position = pos,
                    velocity = flat * UnityEngine.Random.Range(6f, MaxLength) + side * x * UnityEngine.Random.Range(1f, 3f) + Vector3.up * UnityEngine.Random.Range(0.6f, 2f),
                    startLifetime = UnityEngine.Random.Range(0.45f, 0.85f)
                }, 1);
            }
            // About 4.5 puffs per second on average.
            if (UnityEngine.Random.value < Time.deltaTime * 4.5f) {
                Vector3 pos = Surface(UnityEngine.Random.Range(0.5f, 3.5f), UnityEngine.Random.Range(-0.4f, 0.4f), t) + Vector3.up * 0.4f;
                smoke.Emit(new ParticleSystem.EmitParams {
                    position = pos, velocity = Vector3.up * UnityEngine.Random.Range(1.1f, 1.6f) + flat * 0.6f,
                    startLifetime = UnityEngine.Random.Range(0.9f, 1.3f)
                }, 1);
            }
        }

        /// <summary>
        /// Particles sit 8 cm above the ground, without the glow lift the vertices get.
        /// </summary>
        Vector3 Surface(float d, float x, float t) {
            float wd = x * Half(d, t);
            Vector3 p = origin + flat * d + side * wd;
            p.y = Ground(d, wd) + .08f; return p;
        }

        /// <summary>
        /// A mesh made with new Mesh is not freed with the GameObject, so it is destroyed here.
        /// </summary>
        void OnDestroy() { if (mesh) Destroy(mesh); }
    }
}
