using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace JiraiyaMod
{
    /// <summary>
    /// NEEDLE22: one world-space streak per landed needle. Each slot is two rings of
    /// four vertices plus an embedded tip and a pointed rear end; the streak grows in
    /// after its delay, then shrinks and thins as it fades. One dynamic mesh holds all
    /// slots (Cap), recycling the oldest when full.
    /// </summary>
    public sealed class NeedleGround : MonoBehaviour
    {
        /// <summary>
        /// d points into the surface from p. side and up form the frame for the rings. born and die
        /// are Time.time values.
        /// </summary>
        private struct Needle { public Vector3 p, d, side, up; public float born, die, len, w; public bool on; }

        /// <summary>
        /// Cap is read when the field is built; changing it afterwards breaks the pool indexing in
        /// Add and LateUpdate.
        /// </summary>
        public static int Cap = 1500, Added, Recycled;
        public static float Life = 11.5f, SageLife = 13.5f, Fade = 1.5f, Embed = 0.18f;
        public static float MinDelay = 0.00f;     // floor on the spawn delay
        public static float MinEntry = 38f;        // limits how far the legacy entry direction may tilt away from the surface normal
        public static float Jitter = 12f;         // random rotation around the surface normal, per needle
        public static float Droop = 0.18f;        // upward lift for hits on steep surfaces (legacy sampler)
        public static float TailK = 0.22f;        // where the rear ring sits along the streak, from the pointed end

        static NeedleGround inst;
        Needle[] pool;
        int cursor, live;
        Mesh mesh;
        Vector3[] v, nr;
        bool dirty;
        float nextAnimate;

        /// <summary>
        /// Per slot: rear ring (0-3), ring at the hit point (4-7), embedded tip (8), rear point
        /// (9).
        /// </summary>
        const int NV = 10;

        static NeedleGround Get()
        {
            if (inst) return inst;
            var go = new GameObject("Jiraiya needle field");
            inst = go.AddComponent<NeedleGround>();
            inst.Build();
            return inst;
        }

        void Build()
        {
            pool = new Needle[Cap];
            v = new Vector3[Cap * NV];
            nr = new Vector3[Cap * NV];
            var uv = new Vector2[Cap * NV];
            // 16 triangles per slot: 8 on the sides plus 4 for each end cone. Cap 1500 gives 15000
            // vertices and 72000 indices.
            var tri = new int[Cap * 16 * 3];
            int ti = 0;
            for (int s = 0; s < Cap; s++)
            {
                int b = s * NV;
                for (int j = 0; j < 4; j++)
                {
                    // The 0.013 per-slot u offset makes each streak sample a different part of the
                    // repeating strand texture.
                    uv[b + j] = new Vector2(j * 0.25f + s * 0.013f, 0f);
                    uv[b + 4 + j] = new Vector2(j * 0.25f + s * 0.013f, 0.8f);
                }
                uv[b + 8] = new Vector2(0.10f + s * 0.013f, 1f);
                uv[b + 9] = new Vector2(0.12f + s * 0.013f, 0f);
                for (int j = 0; j < 4; j++)
                {
                    int a0 = b + j, a1 = b + (j + 1) % 4, b0 = b + 4 + (j + 1) % 4, b1 = b + 4 + j;
                    tri[ti++] = a0; tri[ti++] = a1; tri[ti++] = b0;
                    tri[ti++] = a0; tri[ti++] = b0; tri[ti++] = b1;
                }
                for (int j = 0; j < 4; j++) { tri[ti++] = b + 4 + j; tri[ti++] = b + 4 + (j + 1) % 4; tri[ti++] = b + 8; }
                for (int j = 0; j < 4; j++) { tri[ti++] = b + 9; tri[ti++] = b + (j + 1) % 4; tri[ti++] = b + j; }
            }
            mesh = new Mesh { name = "needle22 field" };
            // 32-bit indices let Cap exceed 6553 (65535 / 10 vertices).
            mesh.indexFormat = IndexFormat.UInt32;
            mesh.MarkDynamic();
            mesh.vertices = v; mesh.normals = nr; mesh.uv = uv; mesh.triangles = tri;
            // Vertices are world positions on an object at the origin, so wide fixed bounds keep
            // the mesh from being culled.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 20000f);
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = gameObject.AddComponent<MeshRenderer>();
            mr.sharedMaterial = NeedleAssets.HairMaterial();
            mr.shadowCastingMode = ShadowCastingMode.Off;
        }

        /// <summary>
        /// A zero dir is ignored. Without a normal, dir is used as given.
        /// </summary>
        public static void Add(Vector3 hit, Vector3 dir, float len, float w, float delay, bool sage, Vector3 n = default, float entryMin = -1f, float entryMax = -1f)
        {
            if (dir.sqrMagnitude < 1e-6f) return;
            var me = Get();
            var d = dir.normalized;
            if (n.sqrMagnitude > 0.5f && entryMin >= 0f)
            {
                // the streak runs into the surface at a per-needle angle in [entryMin, entryMax] from the surface plane,
                // along the attack direction projected on the surface, scattered around the normal.
                n.Normalize();
                // When the attack runs along the normal, a random in-plane direction is used.
                Vector3 jn = Vector3.ProjectOnPlane(d, n); if (jn.sqrMagnitude < 1e-4f) jn = Vector3.ProjectOnPlane(Random.onUnitSphere, n); jn.Normalize();
                jn = Quaternion.AngleAxis(Random.Range(-Jitter, Jitter), n) * jn; // per-needle scatter around the normal
                float a = Random.Range(entryMin, entryMax) * Mathf.Deg2Rad;
                // a is measured from the surface plane: at 30°, d = -n × 0.5 + jn × 0.866.
                d = (-n * Mathf.Sin(a) + jn * Mathf.Cos(a)).normalized;
            }
            else if (n.sqrMagnitude > 0.5f)
            // legacy band sampler
            {
                n.Normalize();
                Vector3 anti = -n;
                Vector3 jn = Vector3.ProjectOnPlane(d, n); if (jn.sqrMagnitude < 1e-4f) jn = Vector3.ProjectOnPlane(Random.onUnitSphere, n); jn.Normalize();
                // The tilt from the anti-normal is capped at 52° before jitter and 63.4° after,
                // with MinEntry 38.
                float a = Mathf.Clamp(Vector3.Angle(d, anti), 0f, 90f - MinEntry) + Random.Range(-Jitter, Jitter);
                a = Mathf.Clamp(a, 0f, 90f - MinEntry * 0.7f) * Mathf.Deg2Rad;
                d = (anti * Mathf.Cos(a) + jn * Mathf.Sin(a)).normalized; // in-plane tilt away from the normal
                if (Mathf.Abs(n.y) < 0.6f) { d = (d + Vector3.up * Droop).normalized; } // steep surfaces only: lift the streak a little
                d = Quaternion.AngleAxis(Random.Range(-Jitter, Jitter), n) * d;
            }
            // Near-vertical streaks cross with right instead of up to avoid a zero vector.
            var side = Vector3.Cross(d, Mathf.Abs(d.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
            var up = Vector3.Cross(side, d);
            // Overwriting an active slot counts as recycled and leaves live unchanged.
            if (me.pool[me.cursor].on) Recycled++; else me.live++;
            float born = Time.time + Mathf.Max(MinDelay, delay);
            // Length is scattered by ±15% per needle.
            me.pool[me.cursor] = new Needle { p = hit, d = d, side = side, up = up, born = born, die = born + (sage ? SageLife : Life), len = len * Random.Range(0.85f, 1.15f), w = w, on = true };
            me.cursor = (me.cursor + 1) % Cap;
            me.dirty = true; Added++;
        }

        public static int Live => inst ? inst.live : 0;

        /// <summary>
        /// The first pass expires slots. The mesh is rewritten only on changes or while a slot is
        /// delayed, growing or fading.
        /// </summary>
        void LateUpdate()
        {
            if (live <= 0 && !dirty) return;
            float now = Time.time;
            bool animating = false;
            for (int s = 0; s < Cap; s++)
            {
                ref Needle n = ref pool[s]; if (!n.on) continue;
                if (now >= n.die) { n.on = false; live--; dirty = true; continue; }
                if (now < n.born || now > n.die - Fade || now < n.born + 0.12f) animating = true;
            }
            if (!dirty && !animating) return;
            dirty = false;
            for (int s = 0; s < Cap; s++)
            {
                int b = s * NV;
                ref Needle n = ref pool[s];
                // Inactive and delayed slots collapse to zero-size triangles.
                if (!n.on || now < n.born) { for (int j = 0; j < NV; j++) v[b + j] = Vector3.zero; continue; }
                float o = now - n.born;
                // Overshoot eases from 1.18 to 1.0 over 0.12 s. At 0.06 s it is 1.09.
                float grow = o < 0.12f ? 1.18f - 0.18f * (o / 0.12f) : 1f;  // quick growth, settling
                float life = Mathf.Clamp01((n.die - now) / Fade);
                // Smoothstep over the last Fade seconds: with 0.75 s left of 1.5, life is 0.5.
                life = life * life * (3f - 2f * life);                      // whole-segment fade
                float len = n.len * grow * life;  // streak shrinks as it fades
                // Width never drops below 35%.
                float w = n.w * (0.35f + 0.65f * life);
                Vector3 tip = n.p;
                Vector3 tail = tip - n.d * len;                             // pointed rear end
                Vector3 embed = tip + n.d * Embed;
                Vector3 crest = tail + n.d * (len * TailK);
                for (int j = 0; j < 4; j++) // rear ring thinner than the ring at the hit point
                {
                    // The 0.785 offset (about π/4) places the ring corners on the diagonals
                    // between side and up.
                    float a = j * Mathf.PI * 0.5f + 0.785f;
                    Vector3 r = n.side * Mathf.Cos(a) + n.up * Mathf.Sin(a);
                    v[b + j] = crest + r * (w * 0.42f);
                    v[b + 4 + j] = tip + r * (w * 0.50f);
                    nr[b + j] = r; nr[b + 4 + j] = r;
                }
                v[b + 8] = embed; nr[b + 8] = n.d;                       // tip embedded past the hit point
                v[b + 9] = tail; nr[b + 9] = -n.d;                       // rear point
            }
            mesh.vertices = v; mesh.normals = nr;
        }

        void OnDestroy()
        {
            if (mesh) Destroy(mesh);
            // Clearing inst lets the next Add build a new field.
            if (inst == this) inst = null;
        }
    }
}
