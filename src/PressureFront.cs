/*
 * Draws the expanding pressure arc of a blade cut, along with ground dust. Create spawns an object
 * that builds a dynamic 44×5 vertex-colored mesh, and each Update rewrites that mesh. Every column
 * lies on a ground-snapped arc whose radius eases from 10·scale out to the reach. The columns are
 * revealed one after another by a sweeping angle, faded in and out over time, and faded when close
 * to the camera. GroundDust provides the ground snapping plus shared materials used to build dust
 * particle systems and flat band line renderers.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace JiraiyaMod
{
    public sealed class PressureFront : MonoBehaviour
    {
        /// <summary>
        /// Tuning values shared by every instance, in seconds, world units or degree-free factors:
        /// Run is the expansion time, Life is when fading finishes, and Tilt makes the arc taller
        /// toward its positive-angle end.
        /// </summary>
        public static float Run = 0.22f, Life = 0.42f, Height = 8f, Tilt = 0.45f, Alpha = 0.32f;
        public static float Lean = 3f, Reveal = 0.09f, EndMin = 0.06f, EndPow = 1.4f;
        /// <summary>
        /// Per-row alpha and height fractions, from the ground row (0) to the top row (4). Alpha
        /// peaks on the middle row.
        /// </summary>
        static readonly float[] rowA = { 0f, 0.75f, 1f, 0.45f, 0f }, rowH = { 0f, 0.22f, 0.5f, 0.8f, 1f };
        Vector3 origin, fwd;
        float reach, started, scale;
        ParticleSystem dust;
        float nextDust;
        Mesh mesh;
        Material mat;
        const int Cols = 44, Rows = 5;
        /// <summary>
        /// Column-major vertex buffer: index is column·Rows + row. It stays all zero until the
        /// first Update.
        /// </summary>
        readonly Vector3[] v = new Vector3[Cols * Rows];
        readonly Color[] col = new Color[Cols * Rows];
        public static void Create(Vector3 origin, Vector3 fwd, float reach, float scale)
        {
            var f = new GameObject("Toad Blade Cut pressure front").AddComponent<PressureFront>();
            f.origin = origin; f.fwd = fwd; f.reach = reach; f.scale = scale;
            f.started = Time.time; f.Build();
        }
        /// <summary>
        /// acos(−0.25) is about 104.5°, so the arc spans roughly 209° around fwd.
        /// </summary>
        static float Half => (Mathf.Acos(-0.25f) * Mathf.Rad2Deg);
        void Build()
        {
            dust = GroundDust.Dust(transform, 260, scale);
            // The object, and with it the dust child, is removed after 1.8 s, whatever state the
            // animation is in.
            Destroy(gameObject, 1.8f);
            mesh = new Mesh { name = "Slash pressure crescent" }; mesh.MarkDynamic();
            var host = new GameObject("pressure crescent");
            host.transform.SetParent(transform, false);
            host.AddComponent<MeshFilter>().sharedMesh = mesh;
            mat = Vfx.Transparent(); mat.mainTexture = Texture2D.whiteTexture;
            mat.SetColor("_TintColor", Color.white); mat.color = Color.white;
            host.AddComponent<MeshRenderer>().sharedMaterial = mat;
            var tris = new List<int>();
            for (int i = 0; i < Cols - 1; i++)
                for (int j = 0; j < Rows - 1; j++)
                {
                    int a = i * Rows + j, b = (i + 1) * Rows + j;
                    // Two triangles per grid cell join neighbouring columns, giving 43·4·2 = 344
                    // triangles.
                    tris.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                }
            mesh.vertices = v; mesh.colors = col; mesh.SetTriangles(tris, 0);
        }
        Vector3 At(float ang, float r)
            => GroundDust.On(origin + Quaternion.AngleAxis(ang, Vector3.up) * fwd * r, 0.18f);
        void Update()
        {
            float age = Time.time - started;
            float p = age / Run;
            // Ease-out over Run: at p = 0.5, e = 1 − 0.5^2.4 ≈ 0.81.
            float e = 1f - Mathf.Pow(1f - Mathf.Clamp01(p), 2.4f);
            float front = Mathf.Lerp(10f * scale, reach, e);
            // Ramps in over 0.03 s, then smoothly fades from Run·0.55 ≈ 0.121 s down to zero at
            // Life = 0.42 s.
            float life = Mathf.Clamp01(age / 0.03f)
                * (1f - Mathf.SmoothStep(0, 1, (age - Run * 0.55f) / (Life - Run * 0.55f)));
            float half = Half;
            // The sweep angle runs from −half−20° to half+40° within Reveal seconds, so by then
            // every column has passed its reveal point.
            float cut = Mathf.Lerp(-half - 20f, half + 40f, Mathf.Clamp01(age / Reveal));
            var cam = Camera.main;
            if (!SummonActor.QaNoFx && life > 0f)
            {
                for (int i = 0; i < Cols; i++)
                {
                    float t = i / (float)(Cols - 1);
                    float ang = Mathf.Lerp(-half, half, t);
                    float shape = Mathf.Pow(Mathf.Sin(t * Mathf.PI), EndPow);
                    // A column turns visible as cut passes −ang and ramps to full over 25°, so
                    // positive-angle columns appear first.
                    float revealed = Mathf.Clamp01((cut - -ang) / 25f);
                    // Height is skewed by Tilt across the arc, shrinks by up to 35% as the front
                    // expands, and tapers toward both ends down to EndMin.
                    float h = Height * scale * (1f + Tilt * (ang / half)) * (1f - 0.35f * e) * (EndMin + (1f - EndMin) * shape);
                    Vector3 ahead = Quaternion.AngleAxis(ang, Vector3.up) * fwd;
                    Vector3 basePos = At(ang, front);
                    // Alpha is zero within 8 units of the camera and full beyond 18.
                    float fade = 1f; if (cam) fade = Mathf.Clamp01((Vector3.Distance(cam.transform.position, basePos + Vector3.up * h * 0.4f) - 8f) / 10f);
                    for (int j = 0; j < Rows; j++)
                    {
                        // Upper rows lean outward along the column's direction, quadratically with
                        // height.
                        v[i * Rows + j] = basePos + Vector3.up * (h * rowH[j]) + ahead * (Lean * scale * rowH[j] * rowH[j]);
                        float a = Alpha * rowA[j] * shape * revealed * life * fade;
                        col[i * Rows + j] = new Color(0.93f, 0.96f, 1f, a);
                    }
                }
                // Bounds must be recomputed because the vertices move each frame; otherwise the
                // mesh would be culled against stale bounds.
                mesh.vertices = v; mesh.colors = col; mesh.RecalculateBounds();
            }
            else if (mesh.vertexCount > 0)
            {
                // Hides the mesh by zeroing alpha rather than clearing geometry.
                for (int i = 0; i < col.Length; i++) col[i].a = 0f;
                mesh.colors = col;
            }
            // Emits up to 8 particles every 0.02 s while the front is still expanding, skipping
            // angles the sweep has not reached yet.
            if (!SummonActor.QaNoFx && p < 1.05f && Time.time >= nextDust)
            {
                nextDust = Time.time + 0.02f;
                for (int i = 0; i < 8; i++)
                {
                    float ang = Random.Range(-half, half);
                    if (Mathf.Clamp01((cut + ang) / 25f) <= 0f) continue;
                    Vector3 p2 = At(ang, front * Random.Range(0.94f, 1.02f));
                    Vector3 dir = Quaternion.AngleAxis(ang, Vector3.up) * fwd;
                    dust.Emit(new ParticleSystem.EmitParams
                    {
                        position = p2 + Vector3.up * 1.2f * scale,
                        velocity = dir * Random.Range(6f, 13f) + Vector3.up * Random.Range(2f, 5f),
                        startLifetime = Random.Range(0.6f, 1.1f),
                        startSize = Random.Range(2.4f, 4.6f) * scale
                    }, 1);
                }
            }
        }
        /// <summary>
        /// The mesh and material were created per instance in Build, so they are released here.
        /// </summary>
        void OnDestroy()
        {
            if (mesh) Destroy(mesh);
            if (mat) Destroy(mat);
        }
    }

    public static class GroundDust
    {
        /// <summary>
        /// Snaps p to the ground under it. If the first hit is more than 4 above p, a second ray
        /// cast from just below that hit is used instead, so a point under an overhang lands on the
        /// lower floor. With no hit, p is only raised by lift.
        /// </summary>
        public static Vector3 On(Vector3 p, float lift)
        {
            if (Physics.Raycast(p + Vector3.up * 14f, Vector3.down, out var h, 40f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                if (h.point.y - p.y > 4f && Physics.Raycast(h.point - Vector3.up * 0.6f, Vector3.down, out var h2, 30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    h = h2;
                return h.point + h.normal * lift;
            }
            return p + Vector3.up * lift;
        }

        static Texture2D band;
        static Material bandMat, dustMat;
        /// <summary>
        /// Built lazily and shared by every band: an 8×64 texture whose alpha follows sin² across
        /// its height, zero at both edges and 1 in the middle.
        /// </summary>
        static Material BandMat
        {
            get
            {
                if (!bandMat)
                {
                    band = new Texture2D(8, 64, TextureFormat.RGBA32, false);
                    var px = new Color[512];
                    for (int y = 0; y < 64; y++)
                    {
                        float a = Mathf.Pow(Mathf.Sin(y / 63f * Mathf.PI), 2f);
                        for (int x = 0; x < 8; x++) px[y * 8 + x] = new Color(1, 1, 1, a);
                    }
                    band.SetPixels(px); band.Apply(); band.wrapMode = TextureWrapMode.Clamp;
                    bandMat = Vfx.Transparent(); bandMat.mainTexture = band;
                }
                return bandMat;
            }
        }
        public static LineRenderer Band(Color c, float width, int n)
        {
            // Rotating the object so its z axis points up, together with TransformZ alignment,
            // makes the ribbon lie flat on the ground. The caller fills the n world-space
            // positions.
            var lr = new GameObject("ground band") { transform = { rotation = Quaternion.LookRotation(Vector3.up) } }.AddComponent<LineRenderer>();
            lr.alignment = LineAlignment.TransformZ; lr.sharedMaterial = BandMat;
            lr.textureMode = LineTextureMode.Stretch;
            lr.startColor = lr.endColor = c; lr.widthMultiplier = width;
            lr.positionCount = n; lr.useWorldSpace = true; lr.numCornerVertices = 2;
            return lr;
        }
        /// <summary>
        /// Creates a dust system under parent that emits nothing by itself: its rate is zero and
        /// its shape is off, so particles appear only through Emit. World-space simulation leaves
        /// emitted dust in place when the parent moves. The material is created once and shared.
        /// </summary>
        public static ParticleSystem Dust(Transform parent, int max, float scale)
        {
            if (!dustMat)
            {
                dustMat = Vfx.Transparent();
                var m = Vfx.Source("1efc_smk09_0.png");
                dustMat.mainTexture = m.mainTexture;
            }
            var go = new GameObject("ground dust"); go.transform.SetParent(parent, false);
            // Stopped and cleared straight away so the system is configured while idle, then
            // started at the end.
            var p = go.AddComponent<ParticleSystem>(); p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = p.main; main.loop = false; main.playOnAwake = false; main.maxParticles = max;
            main.simulationSpace = ParticleSystemSimulationSpace.World; main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new Color(0.72f, 0.64f, 0.52f);
            var emission = p.emission; emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            var shape = p.shape; shape.enabled = false;
            var lim = p.limitVelocityOverLifetime; lim.enabled = true;
            lim.limit = new ParticleSystem.MinMaxCurve(400f); lim.drag = new ParticleSystem.MinMaxCurve(2.2f);
            lim.multiplyDragByParticleVelocity = true;
            var size = p.sizeOverLifetime; size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0, 0.45f), new Keyframe(1, 1.7f)));
            var col = p.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.6f, 0.12f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = dustMat; r.maxParticleSize = 3f;
            p.Play(); return p;
        }
    }
}
