/*
 * Draws one of three stream effects from StartPoint toward EndPoint and, in the same file, a spray
 * effect for the point where streams meet. GoemonBeam takes StartPoint, EndPoint, Reach and
 * Pressure from whoever drives it, builds two ribbon meshes and its particle systems in Start,
 * then rebuilds both meshes each LateUpdate so they face the view camera and scroll their
 * textures. Particle emission is throttled to fixed intervals, not once per frame. MergeBurst
 * follows a point and throws spray and mist along a direction until Stop ends emission and
 * schedules its own removal.
 */
using RoR2;
using UnityEngine;

namespace JiraiyaMod
{
    /// <summary>
    /// Goemon 08's toon stream: a tapered, camera-facing ribbon with a narrower hot core inside it, plus muzzle and
    /// detail particles (and travelling rings for the wind stream).
    /// </summary>
    [DefaultExecutionOrder(1250)]
    public sealed class GoemonBeam : MonoBehaviour
    {
        /// <summary>
        /// Indexes the width tables, so it must be 0, 1 or 2; Create names 0 the oil beam, 1 the
        /// wind beam, and 2 or any other value the fire beam.
        /// </summary>
        public int Kind;
        public Vector3 StartPoint;
        public Vector3 EndPoint;
        /// <summary>
        /// Fraction of the start-to-end distance that is drawn, clamped to 0..1 in LateUpdate.
        /// </summary>
        public float Reach;
        /// <summary>
        /// Multiplies ribbon width, ring radius and muzzle particle size; at 0.01 or below nothing
        /// is drawn.
        /// </summary>
        public float Pressure = 1f;

        /// <summary>
        /// 28 segments give 29 left/right vertex pairs, so each ribbon has 58 vertices and 168
        /// triangle indices.
        /// </summary>
        private const int Segs = 28;

        private Visual model;
        private CharacterBody owner;
        private string role;
        private Mesh sheath;
        private Mesh core;
        private ParticleSystem muzzle;
        private ParticleSystem detail;
        private Material coreMat;
        private LineRenderer[] rings;
        private float nextEmit;
        /// <summary>
        /// Buffers reused every frame: vertex 2i is the left edge and 2i+1 the right edge of
        /// cross-section i.
        /// </summary>
        private Vector3[] sv = new Vector3[(Segs + 1) * 2];
        private Vector3[] cv = new Vector3[(Segs + 1) * 2];
        private Vector2[] suv = new Vector2[(Segs + 1) * 2];
        private Vector2[] cuv = new Vector2[(Segs + 1) * 2];
        private Color[] col = new Color[(Segs + 1) * 2];
        /// <summary>
        /// Random phase from Create, offsetting the width ripple so that separate beams do not
        /// pulse together.
        /// </summary>
        private float seed;
        private MeshRenderer[] ribbons;

        /// <summary>
        /// Width tables indexed by Kind: waist at the muzzle, body width, and width at the end of
        /// the flare.
        /// </summary>
        private static readonly float[] w0 = { 0.30f, 0.25f, 0.25f };
        private static readonly float[] wMid = { 1.20f, 1.00f, 1.00f };
        private static readonly float[] wFlare = { 1.35f, 1.15f, 1.25f };
        private const float FlareLength = 1.6f;

        /// <summary>
        /// Width at `d` metres along the beam out of a `full`-metre reach: a smooth rise from the waist width to the
        /// body width, then a smooth flare over the last 1.6 metres.
        /// </summary>
        private static float Width(int k, float d, float full)
        {
            // Example for oil over a 10 m reach: d = 0 gives 0.30; d = 4.2 is halfway to 8.4,
            // SmoothStep gives 0.5, so 0.75; d = 8.4 gives 1.20; d = 10 gives 1.35. With a 2 m
            // reach the rise ends at 1 m because of the Max, while the flare already begins at 0.4
            // m.
            return Mathf.Lerp(
                Mathf.Lerp(w0[k], wMid[k], Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(d / Mathf.Max(1f, full - FlareLength)))),
                wFlare[k],
                Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((d - (full - FlareLength)) / FlareLength)));
        }

        public static GoemonBeam Create(int kind, Visual model, CharacterBody owner, string role)
        {
            string name = kind == 1 ? "Goemon08 wind beam" : kind == 0 ? "Goemon08 oil beam" : "Goemon08 fire beam";
            var go = new GameObject(name);
            var beam = go.AddComponent<GoemonBeam>();
            beam.Kind = kind;
            beam.model = model;
            beam.owner = owner;
            beam.role = role;
            beam.seed = Random.value * 10f;
            return beam;
        }

        private void Start()
        {
            sheath = Ribbon("cel sheath", Kind == 0 ? Cel.Oil : Kind == 1 ? Cel.Wind : Cel.Fire);
            // A copy, so the tint below changes only this beam and leaves the shared Cel.Core
            // material untouched.
            coreMat = new Material(Cel.Core);
            var hot = Kind == 0 ? new Color(1f, 0.94f, 0.72f, 1f) : Kind == 1 ? new Color(1f, 1f, 1f, 1f) : new Color(1f, 0.72f, 0.32f, 1f);
            coreMat.SetColor("_TintColor", hot);
            coreMat.color = hot;
            core = Ribbon("hot core", coreMat);

            muzzle = Vfx.Particles(transform, Kind == 0 ? new Color(1f, 0.8f, 0.35f)
                : Kind == 1 ? new Color(0.92f, 0.97f, 1f) : new Color(1f, 0.55f, 0.1f), 0.3f, 0.25f, 0f, 0f);
            var main = muzzle.main;
            main.maxParticles = 120;
            var shape = muzzle.shape;
            // With the shape module off, EmitParams set each particle's position directly.
            shape.enabled = false;

            detail = Vfx.Particles(transform, Kind == 0 ? new Color(1f, 0.78f, 0.3f)
                : Kind == 1 ? new Color(0.92f, 0.98f, 1f) : new Color(1f, 0.62f, 0.15f), 1f, 0.6f, 0f, 0f);
            var dm = detail.main;
            dm.maxParticles = 220;
            var ds = detail.shape;
            ds.enabled = false;
            var detailR = detail.GetComponent<ParticleSystemRenderer>();
            detailR.sharedMaterial = Vfx.GlowMaterial;
            var sheet = detail.textureSheetAnimation;
            sheet.enabled = false;
            var vel = detail.velocityOverLifetime;
            vel.enabled = false;

            // Wind gets stretched streaks and four ring strands; fire gets rising, noisy embers;
            // oil gets falling sphere-mesh droplets.
            if (Kind == 1)
            {
                detailR.renderMode = ParticleSystemRenderMode.Stretch;
                detailR.velocityScale = 0.06f;
                detailR.lengthScale = 2f;
                dm.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.22f);
                rings = new LineRenderer[4];
                for (int i = 0; i < 4; i++)
                {
                    rings[i] = Vfx.Strand(new Color(0.9f, 0.96f, 1f, 0.6f), 0.08f, 25);
                    rings[i].transform.SetParent(transform, false);
                    rings[i].loop = true;
                }
            }
            else if (Kind == 2)
            {
                dm.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.16f);
                // Negative gravity makes fire particles drift upward.
                dm.gravityModifier = -0.4f;
                var noise = detail.noise;
                noise.enabled = true;
                noise.strength = 1.4f;
                noise.frequency = 0.9f;
            }
            else
            {
                dm.gravityModifier = 1.5f;
                dm.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.26f);
                detailR = detail.GetComponent<ParticleSystemRenderer>();
                detailR.renderMode = ParticleSystemRenderMode.Mesh;
                // Only the sphere's mesh is wanted; the inactive primitive is destroyed right
                // away, while the renderer keeps its reference to the sphere mesh.
                var prefab = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                prefab.SetActive(false);
                detailR.mesh = prefab.GetComponent<MeshFilter>().sharedMesh;
                detailR.sharedMaterial = Flow.GoldenOil;
                Destroy(prefab);
            }
        }

        private Mesh Ribbon(string name, Material m)
        {
            var child = new GameObject(name);
            child.transform.SetParent(transform, false);
            var mesh = new Mesh { name = "Goemon08 " + name };
            mesh.MarkDynamic();
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = child.AddComponent<MeshRenderer>();
            r.sharedMaterial = m;
            // Two triangles per segment joining pair i to pair i+1.
            var tris = new int[Segs * 6];
            for (int i = 0; i < Segs; i++)
            {
                int v = i * 2;
                tris[i * 6 + 0] = v;
                tris[i * 6 + 1] = v + 2;
                tris[i * 6 + 2] = v + 1;
                tris[i * 6 + 3] = v + 1;
                tris[i * 6 + 4] = v + 2;
                tris[i * 6 + 5] = v + 3;
            }
            // Zeroed vertices go in before the triangles, because Unity rejects triangle indices
            // beyond the current vertex count.
            mesh.vertices = new Vector3[(Segs + 1) * 2];
            mesh.uv = new Vector2[(Segs + 1) * 2];
            mesh.triangles = tris;
            return mesh;
        }

        private void LateUpdate()
        {
            if (model && owner)
            {
                // StartPoint is passed in and replaced by the socket position for this role while
                // the model and owner both exist.
                StartPoint = model.Socket(role, StartPoint);
            }
            var span = EndPoint - StartPoint;
            float full = span.magnitude;
            float length = full * Mathf.Clamp01(Reach);
            // When hidden, the renderers are switched off and the method returns before any
            // emission, so no particles appear either.
            bool visible = length > 0.05f && Pressure > 0.01f;
            if (ribbons == null)
            {
                // Looked up once, after Start has created the two ribbon children.
                ribbons = GetComponentsInChildren<MeshRenderer>();
            }
            foreach (var r in ribbons)
            {
                if (r)
                {
                    r.enabled = visible;
                }
            }
            if (rings != null)
            {
                foreach (var r in rings)
                {
                    r.enabled = visible;
                }
            }
            if (!visible)
            {
                return;
            }

            // Safe to divide: being visible needs length above 0.05, so full is also above 0.05.
            var axis = span / full;
            var cam = Cel.View();
            // Without a camera, the ribbons face a point 8 m behind the start and 3 m up.
            var camPoint = cam ? cam.transform.position : StartPoint - axis * 8f + Vector3.up * 3f;
            float t = Time.time;
            for (int i = 0; i <= Segs; i++)
            {
                float u = i / (float)Segs;
                var centre = StartPoint + axis * (length * u);
                // Perpendicular both to the beam and to the line toward the camera, so the flat
                // strip turns about its axis to face the viewer.
                var side = Vector3.Cross(axis, (camPoint - centre).normalized);
                if (side.sqrMagnitude < 0.0001f)
                {
                    // Used when the camera lies on the beam axis and the first cross product is
                    // nearly zero.
                    side = Vector3.Cross(axis, Vector3.up);
                }
                side.Normalize();
                // The width profile is taken over the full reach and squeezed onto the drawn
                // length, so a half-extended beam already flares at its tip.
                float d = full * u;
                float w = Width(Kind, d, full) * Pressure;
                // A ripple of plus or minus 6 percent that travels along the beam.
                w *= 1f + 0.06f * Mathf.Sin(d * 1.1f - t * 16f + seed);
                // Tapered down as it nears the tip so the line does not stop hard.
                float fade = Mathf.Clamp01((1f - u) * length / 0.5f);
                // Narrows the last 0.5 m of drawn length to 60 percent at the tip; with 10 m
                // drawn, u = 0.98 gives fade 0.4 and a width factor of 0.76.
                w *= Mathf.Lerp(0.6f, 1f, fade);

                sv[i * 2] = centre - side * w * 0.5f;
                sv[i * 2 + 1] = centre + side * w * 0.5f;
                // The texture repeats every 3 m and moves outward at 12.6 m/s; U spans the width,
                // so the banding runs across the strip.
                float v = d / 3f - t * 4.2f;
                suv[i * 2] = new Vector2(0f, v);
                suv[i * 2 + 1] = new Vector2(1f, v);

                // The core: a narrower strip inside the sheath whose texture scrolls faster.
                float iw = w * (Kind == 0 ? 0.51f : 0.34f);
                cv[i * 2] = centre - side * iw * 0.5f;
                cv[i * 2 + 1] = centre + side * iw * 0.5f;
                // The core repeats every 2 m and moves outward at 17 m/s, faster than the sheath.
                float cv0 = d / 2f - t * 8.5f;
                cuv[i * 2] = new Vector2(0f, cv0);
                cuv[i * 2 + 1] = new Vector2(1f, cv0);
            }
            for (int i = 0; i <= Segs; i++)
            {
                float u = i / (float)Segs;
                // Vertex alpha rises over the first 4 percent and falls over the last 1.2 m of
                // full reach, down to 0.05 at the tip; both ribbons share it.
                float fade = Mathf.Clamp01(u / 0.04f) * Mathf.Clamp01((1f - u) * full / 1.2f + 0.05f);
                col[i * 2] = col[i * 2 + 1] = new Color(1f, 1f, 1f, fade);
            }
            sheath.vertices = sv;
            sheath.uv = suv;
            sheath.colors = col;
            sheath.RecalculateBounds();
            core.vertices = cv;
            core.uv = cuv;
            core.colors = col;
            core.RecalculateBounds();

            if (rings != null)
            {
                for (int i = 0; i < rings.Length; i++)
                {
                    // Each ring runs from 5 to 95 percent of the drawn length 2.4 times a second,
                    // and the four rings are spaced a quarter cycle apart.
                    float u = Mathf.Repeat(t * 2.4f + i / (float)rings.Length, 1f) * 0.9f + 0.05f;
                    var centre = StartPoint + axis * (length * u);
                    // The ring plane is built from a horizontal perpendicular, or from world right
                    // when the beam points nearly straight up.
                    var perp = Vector3.Cross(axis, Vector3.up).normalized;
                    if (perp.sqrMagnitude < 0.1f)
                    {
                        perp = Vector3.right;
                    }
                    var across = Vector3.Cross(perp, axis);
                    // Uses the wind width table directly, since only the wind kind creates rings.
                    float radius = Width(1, full * u, full) * 0.6f * Pressure;
                    var ring = rings[i];
                    for (int p = 0; p < ring.positionCount; p++)
                    {
                        float a = p / (float)ring.positionCount * Mathf.PI * 2f;
                        ring.SetPosition(p, centre + (perp * Mathf.Cos(a) + across * Mathf.Sin(a)) * radius);
                    }
                    // Alpha follows sin(u·π): 0.6 midway and near zero at both ends; width grows
                    // from about 0.055 to 0.145.
                    ring.startColor = ring.endColor = new Color(0.9f, 0.96f, 1f, 0.6f * Mathf.Sin(u * Mathf.PI));
                    ring.widthMultiplier = 0.05f + 0.1f * u;
                }
            }

            // Emission runs at most every 0.04 s, about 25 ticks a second, whatever the frame
            // rate.
            if (Time.time < nextEmit)
            {
                return;
            }
            nextEmit = Time.time + 0.04f;
            for (int i = 0; i < 4; i++)
            {
                // Four particles per tick, 0.15 m past the start, thrown forward within a jittered
                // cone.
                var direction = (axis + Random.insideUnitSphere * 0.35f).normalized;
                muzzle.Emit(new ParticleSystem.EmitParams
                {
                    position = StartPoint + axis * 0.15f,
                    velocity = direction * Random.Range(6f, 12f),
                    startLifetime = Random.Range(0.12f, 0.22f),
                    startSize = Random.Range(0.18f, 0.4f) * Pressure
                }, 1);
            }
            // Detail particles per tick: 14 for wind, 10 for fire, 6 for oil, spread randomly
            // along the drawn length.
            int bursts = Kind == 1 ? 14 : Kind == 2 ? 10 : 6;
            for (int i = 0; i < bursts; i++)
            {
                float u = Random.Range(0.04f, 1f);
                var centre = StartPoint + axis * (length * u);
                float spread = Width(Kind, full * u, full) * 0.3f;
                if (Kind == 1)
                {
                    detail.Emit(new ParticleSystem.EmitParams
                    {
                        position = centre + Random.insideUnitSphere * spread,
                        velocity = axis * Random.Range(34f, 50f),
                        startLifetime = Random.Range(0.08f, 0.16f)
                    }, 1);
                }
                else if (Kind == 2)
                {
                    // Forward, upward and random velocity, which with the negative gravity set in
                    // Start gives rising embers.
                    detail.Emit(new ParticleSystem.EmitParams
                    {
                        position = centre + Random.insideUnitSphere * spread,
                        velocity = axis * Random.Range(5f, 10f) + Vector3.up * Random.Range(1f, 3.5f) + Random.insideUnitSphere * 2f,
                        startLifetime = Random.Range(0.4f, 0.9f)
                    }, 1);
                }
                else
                {
                    // Kept nearer the centre line and pushed downward; the 1.5 gravity set in
                    // Start makes the drops fall.
                    detail.Emit(new ParticleSystem.EmitParams
                    {
                        position = centre + Random.insideUnitSphere * spread * 0.6f,
                        velocity = axis * Random.Range(3f, 7f) - Vector3.up * Random.Range(0.5f, 2.5f) + Random.insideUnitSphere,
                        startLifetime = Random.Range(0.5f, 0.9f)
                    }, 1);
                }
            }
        }

        /// <summary>
        /// Only the meshes and the copied material belong to this beam; the shared Cel materials
        /// stay.
        /// </summary>
        private void OnDestroy()
        {
            // Meshes and materials made at runtime are not removed with the GameObject, so they
            // are destroyed here.
            if (sheath)
            {
                Destroy(sheath);
            }
            if (core)
            {
                Destroy(core);
            }
            if (coreMat)
            {
                Destroy(coreMat);
            }
        }
    }

    /// <summary>Where streams merge: a spray sheet and a mist thrown along a flat direction.</summary>
    public sealed class MergeBurst : MonoBehaviour
    {
        public Vector3 Point;
        /// <summary>
        /// Direction the spray is thrown along; it is also crossed with world up to find the
        /// sideways spread.
        /// </summary>
        public Vector3 Flat = Vector3.forward;
        /// <summary>
        /// Scales only particle velocities.
        /// </summary>
        public float Strength = 1f;

        private ParticleSystem spray;
        private ParticleSystem mist;
        private float next;

        public static MergeBurst Create(Vector3 p)
        {
            var burst = new GameObject("Goemon08 merge burst").AddComponent<MergeBurst>();
            burst.Point = p;
            burst.transform.position = p;
            return burst;
        }

        private void Start()
        {
            spray = Vfx.Particles(transform, new Color(1f, 0.78f, 0.32f), 1f, 0.55f, 0f, 0f);
            var main = spray.main;
            main.maxParticles = 200;
            main.gravityModifier = 1.6f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.32f);
            var shape = spray.shape;
            shape.enabled = false;
            var sheet = spray.textureSheetAnimation;
            sheet.enabled = false;
            var vel = spray.velocityOverLifetime;
            vel.enabled = false;
            spray.GetComponent<ParticleSystemRenderer>().sharedMaterial = Vfx.GlowMaterial;

            mist = Vfx.Particles(transform, new Color(0.92f, 0.97f, 1f), 1f, 0.25f, 0f, 0f);
            var mainM = mist.main;
            mainM.maxParticles = 120;
            mainM.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.24f);
            var shapeM = mist.shape;
            shapeM.enabled = false;
            var r = mist.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.06f;
            r.lengthScale = 2f;
        }

        /// <summary>
        /// Existing particles keep running; the 1.2 s delay outlasts the longest spray lifetime of
        /// 0.6 s.
        /// </summary>
        public void Stop()
        {
            if (spray)
            {
                spray.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            if (mist)
            {
                mist.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            enabled = false;
            Destroy(gameObject, 1.2f);
        }

        private void LateUpdate()
        {
            transform.position = Point;
            var right = Vector3.Cross(Vector3.up, Flat).normalized;
            if (Time.time < next)
            {
                return;
            }
            next = Time.time + 0.035f;
            var position = Point - Vector3.up * 0.22f;
            // Six spray particles per 0.035 s tick from 0.22 m below the point; the sideways
            // offset and sideways velocity share one random value, so the edges fan outward into a
            // sheet.
            for (int i = 0; i < 6; i++)
            {
                float spread = Random.Range(-1f, 1f);
                spray.Emit(new ParticleSystem.EmitParams
                {
                    position = position + right * spread * 0.8f,
                    velocity = (Flat * Random.Range(8f, 15f) + right * spread * Random.Range(1f, 3f) + Vector3.up * Random.Range(0.3f, 1.2f)) * Strength,
                    startLifetime = Random.Range(0.3f, 0.6f),
                    startColor = Random.value < 0.3f ? new Color(1f, 0.55f, 0.12f) : new Color(1f, 0.85f, 0.45f)
                }, 1);
            }
            for (int i = 0; i < 3; i++)
            {
                float spread = Random.Range(-1f, 1f);
                // Three faster, shorter-lived mist streaks per tick, from a narrower 0.6 m band.
                mist.Emit(new ParticleSystem.EmitParams
                {
                    position = position + right * spread * 0.6f,
                    velocity = (Flat * Random.Range(14f, 22f) + right * spread * Random.Range(1f, 3f) + Vector3.up * Random.Range(0.1f, 0.6f)) * Strength,
                    startLifetime = Random.Range(0.12f, 0.22f)
                }, 1);
            }
        }
    }
}
