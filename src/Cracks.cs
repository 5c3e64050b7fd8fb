using System.Collections.Generic;
using UnityEngine;
using RoR2;

namespace JiraiyaMod
{
    // Ground fissures for Gamabunta's landing, built as mesh bands that run outward from the impact
    // and fork partway along. Each ring of a band is draped on the ground by a ray cast. The bands
    // run out to full reach over Open seconds and fade out over the end of Life.
    public sealed class Cracks : MonoBehaviour
    {
        /// <summary>
        /// Total seconds on screen. Update starts the opacity fade at Life - 1.5, so with 5.5 the
        /// cracks hold full opacity until 4.0 s, and the object is destroyed at Life + 0.2.
        /// </summary>
        public static float Life = 5.5f;       // total visible seconds
        /// <summary>
        /// Update divides the age by this, so it must stay above zero.
        /// </summary>
        public static float Open = 0.16f;      // seconds for the cracks to run out to full reach

        static Material mat;
        static Texture2D tex;
        /// <summary>
        /// Shared by every instance. It holds the seed of the last edge strand so the halo call
        /// that follows can replay it.
        /// </summary>
        static int seed;

        Mesh mesh;
        Color[] colors;
        float[] along;
        float[] baseA;
        float started;
        float maxLen;
        bool settled;

        // A white strip whose alpha fades in and out across its height; the vertex colours tint it.
        static Material Mat
        {
            get
            {
                // Unity's bool test is also false once the material has been destroyed, and the
                // material is then rebuilt. OnDestroy frees only the mesh, so texture and material
                // outlive every instance.
                if (!mat)
                {
                    tex = new Texture2D(8, 64, TextureFormat.RGBA32, false);
                    // 8 wide by 64 high, indexed y * 8 + x.
                    Color[] px = new Color[512];
                    for (int y = 0; y < 64; y++)
                    {
                        // Zero at rows 0 and 63 and one at the middle. The 1.6 power narrows the
                        // bright core: at row 16 the sine is 0.72 and the alpha 0.59.
                        float t = Mathf.Sin(y / 63f * Mathf.PI);
                        float g = Mathf.Pow(t, 1.6f);
                        for (int x = 0; x < 8; x++) px[y * 8 + x] = new Color(1f, 1f, 1f, g);
                    }
                    tex.SetPixels(px);
                    tex.Apply();
                    // Clamp keeps the transparent end rows from wrapping into each other at V = 0
                    // and V = 1.
                    tex.wrapMode = TextureWrapMode.Clamp;
                    mat = Vfx.Transparent();
                    mat.mainTexture = tex;
                    // Just under the Transparent queue (3000), so the cracks draw before ordinary
                    // transparent effects.
                    mat.renderQueue = 2990;
                }
                return mat;
            }
        }

        /// <summary>
        /// g is the impact point, and scale multiplies every radius, length and width.
        /// </summary>
        public static Cracks Create(Vector3 g, float scale)
        {
            GameObject go = new GameObject("Gamabunta landing fissures");
            Cracks c = go.AddComponent<Cracks>();
            c.Build(g, scale);
            return c;
        }

        void Build(Vector3 g, float scale)
        {
            started = Time.time;
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<Color> cl = new List<Color>();
            List<float> al = new List<float>();
            List<int> t = new List<int>();

            // The int overload excludes the upper bound, so there are 9 to 12 bands.
            int bands = Random.Range(9, 13);
            float baseAng = Random.value * 360f;
            for (int b = 0; b < bands; b++)
            {
                // Evenly spaced around the pool so nothing is left unmarked, with enough play in the
                // angle that it does not look laid out.
                float ang = baseAng + b * 360f / bands + Random.Range(-14f, 14f);
                // Band length beyond its start radius.
                float a0 = Random.Range(11f, 20f) * scale;
                // Bands start this far from the impact, which leaves an unmarked core.
                float r0 = Random.Range(2.5f, 4.5f) * scale;
                // A narrow, very dark crack, then a wider and fainter halo along the same path.
                Strand(g, ang, r0, a0, Random.Range(1.9f, 2.6f) * scale, v, uv, cl, al, t, true, new Color(0.025f, 0.02f, 0.018f, 1f));
                // The halo passes branch false, so it has no forks of its own. Strand reseeds
                // Unity's global Random, so the next band's angle and lengths follow from that
                // seed.
                Strand(g, ang, r0, a0, Random.Range(4.8f, 6.2f) * scale, v, uv, cl, al, t, false, new Color(0.10f, 0.08f, 0.06f, 0.60f), true);
            }

            mesh = new Mesh { name = "fissures" };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            // The built colours. Update rewrites their alpha every frame and keeps the original
            // alpha in baseA.
            colors = cl.ToArray();
            mesh.colors = colors;
            mesh.SetTriangles(t, 0);
            mesh.RecalculateBounds();

            // Per-vertex distance from the point of origin, used to ration the fade-in and fade-out.
            along = al.ToArray();
            // Distance of the farthest ring. Reach grows to this value over Open.
            foreach (float d in along) maxLen = Mathf.Max(maxLen, d);

            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            gameObject.AddComponent<MeshRenderer>().sharedMaterial = Mat;
            // The extra 0.2 s lets the frames at zero alpha render before the object goes.
            Destroy(gameObject, Life + 0.2f);
            // Apply the starting colours straight away rather than waiting a frame.
            Update();
        }

        // One band of geometry: `n` segments, each ring draped on whatever is under it, with up to
        // two forks partway down its length when `branch` is set.
        static void Strand(Vector3 g, float ang, float r0, float len, float width,
            List<Vector3> v, List<Vector2> uv, List<Color> c, List<float> al, List<int> t,
            bool branch, Color tint, bool halo = false, float turn = 0f)
        {
            // The glow pass drapes a strand with the SAME seed as the edge it sits on, so the two
            // strands follow an identical path and the glow reads as light seeping out from behind
            // the crack.
            if (halo)
            {
                // Same seed, same draws in the same order, so the angles and segment lengths
                // repeat exactly.
                Random.InitState(seed);
            }
            else
            {
                // Never zero, below 2^30.
                seed = Random.Range(1, 1 << 30);
                Random.InitState(seed);
            }
            // 9 segments give 10 rings, 20 vertices and 18 triangles per strand.
            const int n = 9;
            Vector3 dir = Quaternion.Euler(0f, ang, 0f) * Vector3.forward;
            Vector3 p = g + dir * r0;
            // A fork's heading is turned from the direction it starts in.
            float a = ang + turn;
            // Distance is accumulated along the path starting at r0, not measured in a straight
            // line.
            float along = r0;

            Vector3[] pts = new Vector3[n + 1];
            Vector3[] nrm = new Vector3[n + 1];
            bool[] hit = new bool[n + 1];
            float[] ar = new float[n + 1];

            for (int i = 0; i <= n; i++)
            {
                if (i > 0)
                {
                    // A modest outward bias keeps each band running away from the centre while it
                    // still wanders from side to side.
                    a += Random.Range(-28f, 28f);
                    // Each segment is 80 to 120 percent of an even share. With len 15 that is 1.33
                    // to 2.0.
                    float seg = len / n * Random.Range(0.8f, 1.2f);
                    Vector3 step = Quaternion.Euler(0f, a, 0f) * Vector3.forward;
                    Vector3 outward = p - g;
                    outward.y = 0f;
                    outward.Normalize();
                    // Even a heading at right angles to outward ends up only about 48 degrees off
                    // straight out.
                    step = (step + outward * 0.9f).normalized;
                    p += step * seg;
                    along += seg;
                }

                RaycastHit hh;
                // The window runs from 6 above to 8 below p. A normal.y above 0.35 rejects
                // surfaces steeper than about 69.5 degrees.
                hit[i] = Physics.Raycast(p + Vector3.up * 6f, Vector3.down, out hh,
                    14f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    && hh.normal.y > 0.35f;

                if (hit[i])
                {
                    pts[i] = hh.point;
                    nrm[i] = hh.normal;
                    // The next ring searches from the height of this hit, so the window follows
                    // slopes.
                    p.y = hh.point.y;
                }
                else
                {
                    // No walkable ground here: the ring stays where it is and is left transparent.
                    pts[i] = p;
                    nrm[i] = Vector3.up;
                }
                ar[i] = along;
            }

            int start = v.Count;
            for (int i = 0; i <= n; i++)
            {
                // Across the strand at this point, taken from the segment that follows it (or the
                // one before it at the far end).
                Vector3 along2 = i < n ? pts[i + 1] - pts[i] : pts[i] - pts[i - 1];
                // Perpendicular to the path within the ground plane at this ring.
                Vector3 across = Vector3.Cross(nrm[i], along2).normalized;

                float k = i / (float)n;
                // Narrows from full width to 12 percent at the tip, with 25 percent jitter either
                // way. Halfway along the factor is about 0.50.
                float w = width * Mathf.Lerp(1f, 0.12f, Mathf.Pow(k, 0.8f)) * Random.Range(0.75f, 1.25f);

                // Lifted a hair off the rock so it cannot lose a depth fight with it.
                Vector3 back = pts[i] + nrm[i] * 0.06f;
                v.Add(back - across * w * 0.5f);
                v.Add(back + across * w * 0.5f);
                uv.Add(new Vector2(0f, 0f));
                uv.Add(new Vector2(1f, 1f));
                // Rings without ground stay fully transparent, so their quads fade out.
                float aa = hit[i] ? tint.a : 0f;
                Color col = new Color(tint.r, tint.g, tint.b, aa);
                c.Add(col); c.Add(col);
                // Both vertices of a ring share its distance for the reach ramp.
                al.Add(ar[i]); al.Add(ar[i]);
            }

            for (int i = 0; i < n; i++)
            {
                // Each ring adds two vertices, so ring i of this strand starts at start + 2i. The
                // quad joins rings i and i+1.
                int a0 = start + i * 2;
                t.Add(a0); t.Add(a0 + 2); t.Add(a0 + 1);
                t.Add(a0 + 1); t.Add(a0 + 2); t.Add(a0 + 3);
            }
            // V runs across the band and picks up the texture's fade; U stays at the centre.
            for (int i = start; i < v.Count; i += 2)
            {
                uv[i] = new Vector2(0.5f, 0f);
                uv[i + 1] = new Vector2(0.5f, 1f);
            }

            // Forks partway down, one to each side.
            if (branch)
            {
                for (int s = 0; s < 2; s++)
                {
                    // Each side forks with 55 percent odds.
                    if (Random.value < 0.45f) continue;
                    // The upper bound is exclusive, so a fork starts at ring 3, 4 or 5.
                    int at = Random.Range(3, n - 3);
                    float spread = Random.Range(25f, 45f);
                    Vector3 from = pts[at] - g;
                    from.y = 0f;
                    // The fork starts on the parent's ring and heads outward from the impact, turned
                    // 18 to 35 degrees to its side.
                    float ba = Mathf.Atan2(from.x, from.z) * Mathf.Rad2Deg;
                    float sideTurn = (s == 0 ? 1f : -1f) * Random.Range(18f, 35f);
                    // The fork rolls its own seed; the parent's is restored afterwards so the halo
                    // pass can replay it.
                    int keep = seed;
                    // Forks never fork again, and they inherit halo from the strand that spawns
                    // them.
                    Strand(g, ba, from.magnitude, len * Random.Range(0.30f, 0.45f), width * 0.45f,
                        v, uv, c, al, t, false, tint, halo, sideTurn);
                    // The recursive call overwrote seed with the fork's own.
                    seed = keep;
                }
            }
        }

        void Update()
        {
            // The mesh has already been destroyed.
            if (!mesh) return;

            float age = Time.time - started;
            // Reach runs along the bands over Open; opacity is held at full for most of the life and
            // falls over the last 1.5 seconds.
            float reach = maxLen * Mathf.Clamp01(age / Open);
            // With Life 5.5 this is 1 until age 4.0, then falls linearly to 0 at 5.5.
            float fade = Mathf.Clamp01((Life - age) / 1.5f);
            // Captured once, before any alpha is rewritten.
            if (baseA == null)
            {
                baseA = new float[colors.Length];
                for (int i = 0; i < colors.Length; i++) baseA[i] = colors[i].a;
            }
            // Once fully open and not yet fading, the colours do not change, so skip the upload.
            if (age > Open + 0.2f && fade >= 1f && settled) return;
            // settled turns true one frame late, so one full upload runs after opening ends before
            // the skip takes effect.
            settled = age > Open + 0.2f;

            for (int i = 0; i < baseA.Length; i++)
            {
                Color c = colors[i];
                // Ramps over 1.5 units behind the reach front. Vertices within 1.5 of maxLen never
                // reach full alpha, so band tips stay faded.
                c.a = baseA[i] * fade * Mathf.Clamp01((reach - along[i]) / 1.5f);
                colors[i] = c;
            }
            mesh.colors = colors;
        }

        void OnDestroy()
        {
            // The material is shared, so only the per-instance mesh is freed.
            if (mesh) Destroy(mesh);
        }
    }
}
