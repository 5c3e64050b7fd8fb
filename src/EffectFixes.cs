/*
 * Procedural visual effects for a character model, mostly found by bone name through Visual.Bone.
 * PipeSmoke puffs particles from a pipe bone at a fixed interval, and SlashTrail hangs two trail
 * renderers at the tip of a blade bone that callers switch on with Emit. LineFade and LightFade
 * fade the colour or intensity they read at Start, SongWave redraws an expanding, rippling ring
 * each frame, ChakraSpin spins its object and OwnedEffectMesh frees a generated mesh when it is
 * destroyed.
 */
using RoR2;
using System.Linq;
using UnityEngine;

namespace JiraiyaMod
{
    /// <summary>
    /// Order 1300 runs this LateUpdate after scripts with lower order values, so the puff position
    /// uses the pipe bone's pose after they have run.
    /// </summary>
    [DefaultExecutionOrder(1300)]
    public sealed class PipeSmoke : MonoBehaviour
    {
        private Transform pipe;
        private ParticleSystem smoke;
        private float next;
        private void Start()
        {
            var v = GetComponent<Visual>();
            pipe = v ? v.Bone("2gbt00t0 pipe") : null;
            // The smoke lives on its own unparented object, so puffs already emitted stay where
            // they were emitted when the model moves.
            var host = new GameObject("Gamabunta pipe smoke");
            smoke = Vfx.Particles(host.transform, new Color(0.78f, 0.78f, 0.8f), 0.1f, 2.6f, 0f, 0f);
            var m = smoke.main;
            m.maxParticles = 40;
            m.startSize = new ParticleSystem.MinMaxCurve(0.5f, 0.9f);
            var sol = smoke.sizeOverLifetime;
            sol.enabled = true;
            // The size multiplier grows from 0.4 to 2.6 over a puff's life, so a 0.5 start size
            // ends at 1.3 and a 0.9 start size at 2.34.
            sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.4f), new Keyframe(1f, 2.6f)));
            var n = smoke.noise;
            n.enabled = true;
            n.strength = 0.6f;
            n.frequency = 0.35f;
            n.scrollSpeed = 0.3f;
        }
        private void LateUpdate()
        {
            // One puff every 0.22 s is about 4.5 a second; with lifetimes of at most 3 s, roughly
            // 14 are alive at once, well under the 40 cap.
            if (!pipe || !smoke || Time.time < next) return;
            next = Time.time + 0.22f;
            Vector3 p = pipe.TransformPoint(new Vector3(0f, 4.016f, 0f));
            smoke.Emit(new ParticleSystem.EmitParams { position = p, velocity = Vector3.up * Random.Range(0.8f, 1.5f) + Random.insideUnitSphere * 0.25f, startLifetime = Random.Range(2.2f, 3f) }, 1);
        }
        /// <summary>
        /// The 3 s delay lets puffs with lifetimes up to 3 s finish before their object is removed.
        /// </summary>
        private void OnDestroy() { if (smoke) Destroy(smoke.transform.parent ? smoke.transform.parent.gameObject : smoke.gameObject, 3f); }
    }

    public sealed class SlashTrail : MonoBehaviour
    {
        private TrailRenderer outer, inner;
        public static SlashTrail Attach(Visual model, float scale)
        {
            var blade = model.Bone("2gbt00t0 blade");
            if (!blade) return null;
            var mesh = model.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => r.name.ToLower().Contains("blade"));
            // Used when no blade mesh, blade bone index or shared mesh is found.
            Vector3 local = Vector3.up * 3f;
            if (mesh)
            {
                int bone = System.Array.IndexOf(mesh.bones, blade);
                var m = mesh.sharedMesh;
                if (bone >= 0 && m)
                {
                    Matrix4x4 bp = m.bindposes[bone];
                    float best = -1f;
                    // Each vertex is moved into the blade bone's space by its bind pose, and the
                    // one farthest from the bone origin is taken as the blade tip.
                    foreach (Vector3 v in m.vertices)
                    {
                        Vector3 cand = bp.MultiplyPoint3x4(v);
                        if (cand.sqrMagnitude > best)
                        {
                            best = cand.sqrMagnitude;
                            local = cand;
                        }
                    }
                }
            }
            var go = new GameObject("Gamabunta slash trail"); go.transform.SetParent(blade, false);
            var t = go.AddComponent<SlashTrail>();
            t.outer = MakeTrail(go.transform, local, 6.5f * scale, new Color(1f, 1f, 1f, 0.85f), 0.32f);
            // The inner trail sits 62% of the way to the tip and is narrower and shorter-lived
            // than the outer one.
            t.inner = MakeTrail(go.transform, local * 0.62f, 4.5f * scale, new Color(0.75f, 0.9f, 1f, 0.55f), 0.26f);
            return t;
        }
        private static TrailRenderer MakeTrail(Transform parent, Vector3 local, float width, Color color, float time)
        {
            var go = new GameObject("trail"); go.transform.SetParent(parent, false); go.transform.localPosition = local;
            TrailRenderer tr = go.AddComponent<TrailRenderer>();
            tr.sharedMaterial = Vfx.GlowMaterial;
            tr.time = time; tr.minVertexDistance = 0.2f; tr.widthMultiplier = width;
            tr.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.1f));
            tr.colorGradient = new Gradient
            {
                colorKeys = new[] { new GradientColorKey(color, 0f), new GradientColorKey(color, 1f) },
                alphaKeys = new[] { new GradientAlphaKey(color.a, 0f), new GradientAlphaKey(0f, 1f) }
            };
            // Trails start off; Emit(true) starts drawing them.
            tr.emitting = false;
            return tr;
        }
        public void Emit(bool on) { if (outer) outer.emitting = on; if (inner) inner.emitting = on; }
    }

    public sealed class LineFade : MonoBehaviour
    {
        public float Duration = 2f;
        private LineRenderer l; private float start; private Color c0;
        private void Start() { l = GetComponent<LineRenderer>(); start = Time.time; c0 = l.startColor; }
        private void Update()
        {
            // Fades linearly; with Duration 2 and 0.5 s elapsed, f is 0.75. The line is never
            // destroyed here.
            float f = Mathf.Clamp01(1f - (Time.time - start) / Duration);
            Color c = new Color(c0.r, c0.g, c0.b, c0.a * f);
            l.startColor = l.endColor = c;
        }
    }
    public sealed class LightFade : MonoBehaviour
    {
        public float Duration = 0.5f;
        private UnityEngine.Light light; private float start, peak;
        private void Start() { light = GetComponent<UnityEngine.Light>(); start = Time.time; peak = light.intensity; }
        /// <summary>
        /// The falloff is squared, so halfway through, intensity is a quarter of peak. The light's
        /// object is destroyed once Duration has passed.
        /// </summary>
        private void Update() { float f = (Time.time - start) / Duration; light.intensity = peak * Mathf.Clamp01(1f - f) * Mathf.Clamp01(1f - f); if (f >= 1f) Destroy(light.gameObject); }
    }
    /// <summary>
    /// Degrees per second about each local axis.
    /// </summary>
    public sealed class ChakraSpin : MonoBehaviour { void Update() { transform.Rotate(new Vector3(170f, 290f, 220f) * Time.deltaTime, Space.Self); } }
    /// <summary>Owns temporary procedural geometry and destroys it together with the component.</summary>
    public sealed class OwnedEffectMesh : MonoBehaviour
    {
        public Mesh mesh;
        private void OnDestroy() { if (mesh) Destroy(mesh); }
    }

    public sealed class SongWave : MonoBehaviour
    {
        public LineRenderer line; public Vector3 center; public float radius; public int axis;
        private float age;
        private void Update()
        {
            age += Time.deltaTime;
            // The radius grows from 1 to radius over 1.3 s; alpha stays full until 1.1 s, then
            // reaches zero at 1.7 s.
            float expand = Mathf.Lerp(1f, radius, Mathf.Clamp01(age / 1.3f));
            float alpha = Mathf.Clamp01((1.7f - age) / 0.6f);
            line.startColor = line.endColor = new Color(0.65f, 0.35f, 1f, alpha * 0.75f);
            for (int i = 0; i < line.positionCount; i++)
            {
                // The angle runs from 0 to 2π inclusive, so the first and last points coincide and
                // the ring closes.
                float a = i / (float)(line.positionCount - 1) * Mathf.PI * 2f;
                float r = expand + Mathf.Sin(a * 18f - age * 24f) * 0.2f;
                // The ring lies in the x–z plane, with 18 radial ripples and 12 vertical waves,
                // each ±0.2; axis 1 puts it in x–y and axis 2 in y–z.
                Vector3 p = new Vector3(Mathf.Sin(a) * r, Mathf.Cos(a * 12f - age * 12f) * 0.2f, Mathf.Cos(a) * r);
                if (axis == 1) p = new Vector3(p.x, p.z, p.y);
                if (axis == 2) p = new Vector3(p.y, p.x, p.z);
                line.SetPosition(i, center + p);
            }
        }
    }
}
