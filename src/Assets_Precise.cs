/*
 * Holds a timed three-beam emission on a body, a mesh bent along a line, a reader for a packed
 * binary model file, a motion estimator and a delayed reveal. The emission component is added by
 * Begin, steered each LateUpdate toward a smoothed ground point taken from the body's aim, and
 * fires Ignite once at fireAt. Ignite records its point in a static list that FindBirth searches.
 * Stop tears everything down and runs once, whether called by Begin, by LateUpdate or from
 * OnDestroy. The pack reader decodes byte-plane pools lazily. The motion component estimates
 * velocity and jumps from position changes when the body is not under local authority.
 */
namespace JiraiyaMod
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Text;
    using BepInEx;
    using BepInEx.Configuration;
    using HG;
    using On.RoR2.CameraModes;
    using R2API;
    using RoR2;
    using RoR2.CameraModes;
    using RoR2.ConVar;
    using RoR2.Networking;
    using UnityEngine;
    using UnityEngine.Events;
    using UnityEngine.Networking;

    /// <summary>Single 2.85-second fire-breathing state whose drawing and targeting speed is frame-rate independent.</summary>
    [DefaultExecutionOrder(1200)]
    public sealed class GoemonPresentation : MonoBehaviour
    {
        /// <summary>
        /// Record of one ignition, appended in Ignite with the smoothed ground point and the
        /// Time.time of that moment.
        /// </summary>
        public struct Birth
        {
            public CharacterBody owner;
            public Vector3 point;
            public float time;
        }

        /// <summary>
        /// LateUpdate stops the emission once Age reaches this, and the pose overlay in Begin runs
        /// 0.32 seconds beyond it.
        /// </summary>
        public const float EmissionSeconds = 2.85f;
        public const float FrontSpeed = 28f;
        /// <summary>
        /// Horizontal distance ahead of the body used by the fallback ground probes in GroundPoint.
        /// </summary>
        public const float Distance = 16f;
        /// <summary>
        /// Shared by every instance. Entries whose owner is destroyed or which are older than 4
        /// seconds are pruned only when FindBirth runs.
        /// </summary>
        public static readonly List<Birth> Births = new List<Birth>();
        /// <summary>
        /// Index i pairs beam i with a bone name in Begin and LateUpdate, so this must keep one
        /// entry per beam in the 3-iteration loops.
        /// </summary>
        private static readonly string[] roles = { "mouth", "pa_mouth", "ma_mouth" };
        private CharacterBody body;
        private Visual model;
        private GoemonBeam[] flows;
        private Flood flood;
        private MergeBurst merge;
        private Visual.Overlay pose;
        /// <summary>
        /// fireAt is the Age at which Ignite runs. inhale is the earlier Age at which beams start
        /// to reach.
        /// </summary>
        private float inhale, started, fireAt;
        private bool stopped, ignited, hasGround, airborne;
        private Vector3 ground;
        private GameObject pool;
        public float Age { get { return Time.time - started; } }
        public Vector3 Convergence { get { return ground; } }
        public bool Ignited { get { return ignited; } }

        /// <summary>
        /// Returns the closest stored birth for this owner that is no older than window seconds and
        /// lies within 55 units of near. For example, with matches 10 and 30 units away, the
        /// 10-unit one wins. When nothing matches, found stays default and the result is false.
        /// </summary>
        public static bool FindBirth(CharacterBody owner, Vector3 near, float window,
                                     out Birth found)
        {
            found = default(Birth);
            float best = float.MaxValue;
            // Pruning runs before the search, so any window above 4 seconds acts as 4.
            Births.RemoveAll(b => !(bool)b.owner || Time.time - b.time > 4f);
            foreach (Birth b in Births)
            {
                if (b.owner != owner || Time.time - b.time > window)
                    continue;
                float d = (b.point - near).sqrMagnitude;
                // Squared distances are compared, so 55 units becomes 3025.
                if (d < best && d < 55f * 55f)
                {
                    best = d;
                    found = b;
                }
            }
            return best < float.MaxValue;
        }

        /// <summary>
        /// Stops every existing presentation on the body first, so only the new one drives beams
        /// and the overlay. fireAt is floored at 0.12, and inhale is 55% of it clamped to 0.1..0.3.
        /// The default 0.58 gives 0.319, clamped to 0.3.
        /// </summary>
        public static GoemonPresentation Begin(CharacterBody body, Visual model, float fireAt = 0.58f)
        {
            foreach (GoemonPresentation old in body.GetComponents<GoemonPresentation>())
                old.Stop();
            GoemonPresentation p = body.gameObject.AddComponent<GoemonPresentation>();
            p.body = body; p.model = model; p.started = Time.time;
            p.fireAt = Mathf.Max(0.12f, fireAt); p.inhale = Mathf.Clamp(0.55f * p.fireAt, 0.1f, 0.3f);
            float inh = p.inhale;
            float E = EmissionSeconds;
            p.flows = new GoemonBeam[3];
            for (int i = 0; i < 3; i++)
            {
                // Beams start at zero reach so nothing shows until LateUpdate passes inhale.
                p.flows[i] = GoemonBeam.Create(i, model, body, roles[i]);
                p.flows[i].Reach = 0f;
            }
            if ((bool)model)
            {
                model.EmittingGoemon = true;
                // The delegate remaps overlay time a to clip time so the clip's first 0.30 s fill
                // the inhale, 0.30 to 2.85 fill the emission, and time then runs 1:1. With inh
                // 0.3: a 0.3 gives 0.30, a 2.85 gives 0.30 + 2.55 = 2.85, and a 3.0 gives 3.0, so
                // the curve is continuous at both joints.
                p.pose = model.BeginOverlay(null, "Sage_Goemon08", E + 0.32f,
                                            delegate(float a)
                                            {
                                                return a < inh ? a / inh * 0.30f
                                                     : a < E ? 0.30f + (a - inh) / (E - inh) * 2.55f
                                                     : EmissionSeconds + (a - E);
                                            });
                p.pose.fadeIn = 0.1f; p.pose.fadeOut = 0.3f; p.pose.maxExtraLeanWhenMoving = 32f;
            }
            return p;
        }

        /// <summary>
        /// Picks the beams' target. Aim rising above y 0.2 gives a mid-air point 9 units along the
        /// aim. Otherwise a 26-unit ray along the aim is accepted when it hits a surface with
        /// normal y above 0.45 at least 12 units away horizontally. Failing that, a ray drops 24
        /// units from 3 units above the spot 16 ahead. The last resort is the foot position plus 16
        /// units ahead.
        /// </summary>
        public static Vector3 GroundPoint(CharacterBody body, out bool air)
        {
            Vector3 aim = Combat.Aim(body).normalized;
            Vector3 flat = Vector3.ProjectOnPlane(aim, Vector3.up);
            // Aiming almost straight up or down leaves no horizontal direction, so the body's
            // forward is used.
            if (flat.sqrMagnitude < 0.01f)
                flat = body.transform.forward;
            flat.Normalize();
            air = false;
            Vector3 origin = body.corePosition;
            if (aim.y > 0.2f)
            {
                air = true;
                return origin + aim * 9f;
            }
            RaycastHit hit;
            if (Physics.Raycast(origin, aim, out hit, 26f, LayerIndex.world.mask,
                                QueryTriggerInteraction.Ignore)
                && hit.normal.y > 0.45f && Vector3.ProjectOnPlane(hit.point - origin, Vector3.up).magnitude >= 12f)
                return hit.point;
            if (Physics.Raycast(origin + flat * Distance + Vector3.up * 3f, Vector3.down, out hit,
                                24f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                return hit.point;
            return body.footPosition + flat * Distance;
        }

        /// <summary>Follow jump curves and slopes for the entire emission, not only initially.</summary>
        private void LateUpdate()
        {
            if (stopped)
                return;
            if (!body || !body.healthComponent.alive || !Run.instance || !model || model.Dying
                || !body.HasBuff(Plugin.SageBuff) || Age >= EmissionSeconds)
            {
                Stop();
                return;
            }
            Vector3 target = GroundPoint(body, out airborne);
            // The first sample snaps into place. Later ones ease in with factor 1 - exp(-8·dt),
            // which is about 0.125 at 60 fps and keeps the follow rate independent of frame rate.
            ground = hasGround ? Vector3.Lerp(ground, target, 1f - Mathf.Exp(-Time.deltaTime * 8f)) : target;
            hasGround = true;
            if (!ignited && Age >= fireAt)
                Ignite();
            Vector3 aim = Vector3.ProjectOnPlane(Combat.Aim(body), Vector3.up).normalized;
            if (aim.sqrMagnitude < 0.01f)
                aim = body.transform.forward;
            // Pressure stays 1 until the last 0.3 s, then eases to 0. At Age 2.7, (2.85 - 2.7) /
            // 0.3 = 0.5, and smoothstep gives 0.5.
            float pressure = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((EmissionSeconds - Age) / 0.3f));
            Vector3 end = ground + Vector3.up * 0.35f;
            // Advance runs 0→1 from inhale to fireAt, with the span floored at 0.06. With inhale
            // 0.3 and fireAt 0.58, Age 0.44 gives advance 0.5 and eased 1 - 0.5^2.4 ≈ 0.81, so
            // beams cover most of the distance early.
            float advance = Mathf.Clamp01((Age - inhale) / Mathf.Max(0.06f, fireAt - inhale));
            float eased = 1f - Mathf.Pow(1f - advance, 2.4f);
            // Fades beam pressure in over the first 0.1 s after inhale.
            float start = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Age - inhale) / 0.1f));
            for (int i = 0; i < 3; i++)
            {
                Transform bone = model.Bone(roles[i]);
                // Any mouth bone that is missing, inactive or no longer under model.sage ends the
                // whole presentation rather than one beam.
                if (!bone || !bone.gameObject.activeInHierarchy || !bone.IsChildOf(model.sage.transform))
                {
                    Stop();
                    return;
                }
                GoemonBeam flow = flows[i];
                flow.StartPoint = model.Socket(roles[i], bone.position);
                flow.EndPoint = end;
                flow.Reach = Age < inhale ? 0f : eased;
                // After ignition, each beam flickers ±6% at 19 rad/s, offset 2 rad per beam so
                // they do not pulse together.
                flow.Pressure = pressure * start * (ignited
                    ? 1f + 0.06f * Mathf.Sin(Time.time * 19f + i * 2f) : 1f);
            }
            // The merge burst is created once the beams nearly arrive and is then kept in step
            // with the end point. Its strength never drops below 0.2 even as pressure fades.
            if (eased > 0.97f && Age >= inhale)
            {
                if (!merge)
                    merge = MergeBurst.Create(end);
                merge.Point = end;
                merge.Flat = aim;
                merge.Strength = Mathf.Max(0.2f, pressure);
            }
            // A flood exists only if the body was grounded at ignition. It is replaced when the
            // horizontal aim turns more than 25 degrees from its direction, and never created here
            // if missing.
            if (flood && !airborne && Vector3.Angle(aim, flood.Flat) > 25f)
            {
                flood.Stop();
                flood = Flood.Create(ground, aim);
            }
            // The pool trails the smoothed ground point rather than the raw target.
            if ((bool)pool)
                pool.transform.position = ground;
        }

        /// <summary>Single contolled moment: eruption, impact, and convergence appearance.</summary>
        public void Ignite()
        {
            // Ignite runs once per presentation and not after Stop.
            if (ignited || stopped)
                return;
            ignited = true;
            // Ignite is public and may run before any LateUpdate has set the ground, so the point
            // is computed directly here.
            if (!hasGround)
            {
                ground = GroundPoint(body, out airborne);
                hasGround = true;
            }
            // Registers the point for later FindBirth lookups.
            Births.Add(new Birth { owner = body, point = ground, time = Time.time });
            Vector3 aim = Vector3.ProjectOnPlane(Combat.Aim(body), Vector3.up).normalized;
            Vfx.Ignition(ground, aim, airborne);
            Sfx04.Play("Fire", ground + Vector3.up, 1.0f);
            pool = Vfx.ConvergencePool(ground);
            if (!airborne)
                flood = Flood.Create(ground, aim);
        }

        /// <summary>
        /// Idempotent teardown. Destroy(this) triggers OnDestroy, which calls Stop again and
        /// returns at the flag.
        /// </summary>
        public void Stop()
        {
            if (stopped)
                return;
            stopped = true;
            if ((bool)model)
            {
                model.EmittingGoemon = false;
                // Before 2.8 s the overlay is faded out over 0.15 s. Later it is left to finish
                // its own E + 0.32 length.
                if (Age < 2.8f)
                    model.EndOverlay(pose, 0.15f);
            }
            if ((bool)flood)
                flood.Stop();
            if ((bool)merge)
                merge.Stop();
            if (flows != null)
                foreach (GoemonBeam f in flows)
                    if (f)
                    {
                        // Deactivating first hides beams this frame, since Unity defers Destroy to
                        // the end of the frame.
                        f.gameObject.SetActive(false);
                        Destroy(f.gameObject);
                    }
            if ((bool)pool)
            {
                // Emission stops, and destruction waits 1.2 s so live particles can finish.
                foreach (ParticleSystem p in pool.GetComponentsInChildren<ParticleSystem>())
                    p.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                Destroy(pool, 1.2f);
                pool = null;
            }
            Destroy(this);
        }

        /// <summary>
        /// Covers removal of the component or its object without a Stop call.
        /// </summary>
        private void OnDestroy() { Stop(); }
    }

    /// <summary>The remainder of the native source-pony mane in the exact same mesh and UV space.</summary>
    public sealed class HairTendril : MonoBehaviour
    {
        private Mesh mesh;
        /// <summary>
        /// source keeps the original mesh-space vertices. vertices is the tripled buffer that Shape
        /// rewrites.
        /// </summary>
        private Vector3[] source;
        private Vector3[] vertices;
        private Vector2[] uv;
        private int[] triangles;

        /// <summary>
        /// AddComponent runs Awake immediately, so the mesh is built before Create returns.
        /// </summary>
        public static HairTendril Create()
        {
            GameObject go = new GameObject("Wild source-hair tendril");
            return go.AddComponent<HairTendril>();
        }

        private void Awake()
        {
            // Builds three stacked copies of the surface's shared mesh. UVs repeat per copy, and
            // triangle indices shift by copy·vertexCount: with 100 vertices, index 5 in copy 2
            // becomes 205.
            SkinnedMeshRenderer renderer = Visual.NativePonySurface();
            source = renderer.sharedMesh.vertices;
            Vector2[] uvs = renderer.sharedMesh.uv;
            int[] tris = renderer.sharedMesh.triangles;
            vertices = new Vector3[source.Length * 3];
            uv = new Vector2[vertices.Length];
            triangles = new int[tris.Length * 3];
            for (int copy = 0; copy < 3; copy++)
            {
                for (int i = 0; i < source.Length; i++)
                    uv[copy * source.Length + i] = uvs[i];
                for (int i = 0; i < tris.Length; i++)
                    triangles[copy * tris.Length + i] = tris[i] + copy * source.Length;
            }
            mesh = new Mesh { name = "Deformed native spiky hair extension" };
            // Marked dynamic because Shape replaces every vertex on each call.
            mesh.MarkDynamic();
            mesh.vertices = vertices;
            mesh.uv = uv;
            mesh.triangles = triangles;
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = gameObject.AddComponent<MeshRenderer>();
            // The material is shared with the source renderer, not copied.
            mr.sharedMaterial = renderer.sharedMaterial;
        }

        /// <summary>
        /// Stretches each copy from start to end = Lerp(start, target, reach). A vertex's t along
        /// the strand comes from its distance along longitudinal divided by 1.38, clamped to 0..1.
        /// sin(πt) peaks mid-strand and scales the wobble, and t past 0.78 adds a loop scaled by
        /// reach.
        /// </summary>
        public void Shape(Vector3 start, Vector3 target, float reach, int seed)
        {
            Vector3 end = Vector3.Lerp(start, target, reach);
            Vector3 forward = (end - start).normalized;
            // Zero reach or start equal to target leaves no direction, so world forward is used.
            if (forward.sqrMagnitude < 0.01f)
                forward = Vector3.forward;
            Vector3 side = Vector3.Cross(forward, Vector3.up).normalized;
            // A vertical forward makes the cross product vanish, so world right stands in.
            if (side.sqrMagnitude < 0.1f)
                side = Vector3.right;
            Vector3 up = Vector3.Cross(side, forward).normalized;
            // Fixed mesh-space frame. longitudinal and lateral are perpendicular unit diagonals in
            // the y-z plane.
            Vector3 center = new Vector3(0f, 1.683f, -0.139f);
            Vector3 longitudinal = new Vector3(0f, -0.7071f, -0.7071f);
            Vector3 lateral = new Vector3(0f, -0.7071f, 0.7071f);
            for (int copy = 0; copy < 3; copy++)
            {
                for (int i = 0; i < source.Length; i++)
                {
                    Vector3 local = source[i] - center;
                    float t = Mathf.Clamp01(Vector3.Dot(local, longitudinal) / 1.38f);
                    float envelope = Mathf.Sin(t * Mathf.PI);
                    Vector3 point = Vector3.Lerp(start, end, t) +
                        new Vector3(Mathf.Sin(t * 9.0f + Time.time * 4.0f + seed), 1.3f,
                        Mathf.Cos(t * 7.0f + seed)) * 0.35f * envelope;
                    float overshoot = Mathf.Clamp01((t - 0.78f) / 0.22f) * reach;
                    point += (side * Mathf.Sin(overshoot * Mathf.PI * 2.0f) +
                        up * (1.0f - Mathf.Cos(overshoot * Mathf.PI * 2.0f))) * overshoot * 0.28f;
                    // Copy 0 stays centred while copies 1 and 2 are pushed to opposite sides, most
                    // at mid-strand.
                    float spread = copy == 0 ? 0f :
                        envelope * (copy == 1 ? 0.16f : -0.14f);
                    // Thickness tapers to 30% at the tip and grows with reach until reach reaches
                    // 1/6. Copy 0 at t 0.5 and reach 0.1 gives 1.2 · 0.65 · 0.6 = 0.468.
                    float radius = (copy == 0 ? 1.2f : 0.65f) *
                        Mathf.Lerp(1f, 0.3f, t) * Mathf.Clamp01(reach * 6f);
                    vertices[copy * source.Length + i] = point +
                        side * (local.x * radius + spread) + up *
                        (Vector3.Dot(local, lateral) * radius +
                        Mathf.Sin(t * 17.0f + copy) * Mathf.Abs(spread) * 0.3f);
                }
            }
            mesh.vertices = vertices;
            // Vertices move arbitrarily, so normals and bounds are rebuilt. Stale bounds would
            // cull the mesh wrongly.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }

        private void OnDestroy()
        {
            // The mesh was created at runtime and is owned here, so it is freed with the
            // component.
            if ((bool)mesh)
                Destroy(mesh);
        }
    }

    /// <summary>Reader for the packed model and animation file.</summary>
    public static class JiraiyaPack
    {
        public const string FileName = "JiraiyaModels.bin";

        /// <summary>Loads a single model by name from JiraiyaModels.bin.</summary>
        public static ModelData Model(string jsonName)
        {
            string name = Path.GetFileNameWithoutExtension(jsonName);
            string dir = Path.Combine(Media.Assets, FileName);
            Dictionary<string, ModelData> pack = Load(dir, name);
            ModelData model;
            if (!pack.TryGetValue(name, out model))
                throw new InvalidDataException(FileName + ": model missing: " + name);
            return model;
        }

        /// <summary>Build the model set, decoding every float and int pool that the wanted
        /// models point at, at most once each. Pass only null for everything.</summary>
        public static Dictionary<string, ModelData> Load(string file, string only = null)
        {
            byte[] bytes = File.ReadAllBytes(file);
            using (BinaryReader r = new BinaryReader(new MemoryStream(bytes, false), Encoding.UTF8))
            {
                if (r.ReadByte() != 'Y' || r.ReadByte() != 'S' || r.ReadByte() != 'P'
                    || r.ReadByte() != '1')
                    throw new InvalidDataException(FileName + ": bad magic");
                int version = r.ReadInt32();
                if (version != 1)
                    throw new InvalidDataException(FileName + ": version " + version);
                int[] fLen, fStride, iLen, iStride;
                ReadHeads(r, out fLen, out fStride);
                ReadHeads(r, out iLen, out iStride);
                // Each Planes constructor reads its word count and skips past its block, leaving
                // the reader at the next section.
                Planes fPlanes = new Planes(r, bytes, fLen, fStride);
                Planes iPlanes = new Planes(r, bytes, iLen, iStride);
                float[][] fPool = new float[fLen.Length][];
                int[][] iPool = new int[iLen.Length][];
                // Lazy cache: a pool is decoded the first time any wanted mesh or track names it,
                // then reused.
                Func<int, float[]> floatPool = e =>
                {
                    if (fPool[e] == null)
                    {
                        float[] values = new float[fLen[e]];
                        fPlanes.Decode(e, values);
                        fPool[e] = values;
                    }
                    return fPool[e];
                };
                Func<int, int[]> intPool = e =>
                {
                    if (iPool[e] == null)
                    {
                        int[] values = new int[iLen[e]];
                        iPlanes.Decode(e, values);
                        iPool[e] = values;
                    }
                    return iPool[e];
                };
                Dictionary<string, ModelData> all = new Dictionary<string, ModelData>();

                int nModels = r.ReadInt32();

                for (int header = 0; header < nModels; header++)
                {
                    string modelName = r.ReadString();
                    // A null filter keeps every model.
                    bool wanted = only == null || modelName == only;
                    ModelData model = new ModelData();
                    model.bones = new BoneData[r.ReadInt32()];

                    for (int i = 0; i < model.bones.Length; i++)
                    {
                        BoneData b = new BoneData();
                        b.name = r.ReadString();
                        b.parent = r.ReadInt32();
                        b.rest = new PoseData { p = Floats(r, 3), q = Floats(r, 4), s = Floats(r, 3) };
                        model.bones[i] = b;
                    }

                    model.meshes = new MeshData[r.ReadInt32()];

                    for (int i = 0; i < model.meshes.Length; i++)
                    {
                        MeshData m = new MeshData();
                        m.name = r.ReadString();
                        // A nonzero flag byte means a texture name follows.
                        if (r.ReadByte() != 0)
                            m.texture = r.ReadString();
                        m.color = Floats(r, r.ReadInt32());
                        // Pool indices. A negative index means the stream is absent, and
                        // CopyF/CopyI return null.
                        int pv = r.ReadInt32(), pn = r.ReadInt32(), puv = r.ReadInt32(),
                            pw = r.ReadInt32(), pi = r.ReadInt32(),
                            pt = r.ReadInt32();

                        if (wanted)
                        {
                            m.v = CopyF(floatPool, pv);
                            m.n = CopyF(floatPool, pn);
                            m.uv = CopyF(floatPool, puv);
                            m.bw = CopyF(floatPool, pw);
                            m.bi = CopyI(intPool, pi);
                            m.tri = CopyI(intPool, pt);
                        }

                        model.meshes[i] = m;
                    }

                    model.clips = new ClipData[r.ReadInt32()];
                    
                    for (int i = 0; i < model.clips.Length; i++)
                    {
                        ClipData c = new ClipData();
                        c.name = r.ReadString();
                        c.duration = r.ReadSingle();
                        c.loop = r.ReadByte() != 0;
                        int frameCount = r.ReadInt32();
                        int boneCount = r.ReadInt32();

                        if (wanted)
                        {
                            c.frames = new FrameData[frameCount];
                            for (int f = 0; f < frameCount; f++)
                            {
                                FrameData pose = new FrameData();
                                pose.bones = new PoseData[boneCount];
                                for (int b = 0; b < boneCount; b++)
                                    pose.bones[b] = new PoseData { p = new float[3], q = new float[4], s = new float[3] };
                                c.frames[f] = pose;
                            }
                        }

                        for (int b = 0; b < boneCount; b++)
                        {
                            // Ten channels per bone: 0–2 position, 3–6 rotation, 7–9 scale, as the
                            // write below splits them.
                            for (int ch = 0; ch < 10; ch++)
                            {
                                byte mode = r.ReadByte();
                                float baseValue = 0f;
                                float[] track = null;
                                int at = -1;

                                // Mode 0 stores one constant used for every frame. Any other mode
                                // stores a float pool index, and that pool's length must equal
                                // frameCount.
                                if (mode == 0)
                                    baseValue = r.ReadSingle();
                                else
                                {
                                    at = r.ReadInt32();
                                    if (fLen[at] != frameCount)
                                    throw new InvalidDataException("JiraiyaModels.bin: track length " + c.name);
                                }

                                // The length check runs even for unwanted models, so a bad track
                                // fails the whole load.
                                if (!wanted)
                                    continue;
                                if (at >= 0)
                                    track = floatPool(at);

                                for (int f = 0; f < frameCount; f++)
                                {
                                    PoseData pose = c.frames[f].bones[b];
                                    float value = track == null ? baseValue : track[f];
                                    if (ch < 3) 
                                        pose.p[ch] = value;
                                    else if (ch < 7) 
                                        pose.q[ch - 3] = value;
                                    else 
                                        pose.s[ch - 7] = value;
                                }
                            }
                        }
                        model.clips[i] = c;
                    }
                    // Keyed by name, so a later duplicate name replaces the earlier model.
                    if (wanted)
                        all[modelName] = model;
                }
                // The stream must be consumed exactly, which catches layout mismatches that still
                // parsed.
                if (r.BaseStream.Position != bytes.Length)
                    throw new InvalidDataException(FileName + ": trailing bytes");
                return all;
            }
        }

        /// <summary>
        /// A count followed by that many (length, stride) pairs.
        /// </summary>
        private static void ReadHeads(BinaryReader r, out int[] len, out int[] stride)
        {
            int n = r.ReadInt32();
            len = new int[n];
            stride = new int[n];
            for (int i = 0; i < n; i++)
            {
                len[i] = r.ReadInt32();
                stride[i] = r.ReadInt32();
            }
        }

        private static float[] Floats(BinaryReader r, int n)
        {
            float[] a = new float[n];
            for (int i = 0; i < n; i++)
                a[i] = r.ReadSingle();
            return a;
        }

        private static float[] CopyF(Func<int, float[]> pool, int index)
        {
            // Callers get their own copy, so editing a mesh never alters the cached pool.
            return index < 0 ? null : (float[])pool(index).Clone();
        }

        private static int[] CopyI(Func<int, int[]> pool, int index)
        {
            return index < 0 ? null : (int[])pool(index).Clone();
        }

        /// <summary>Shared by both pools. Rebuilds each 32-bit word from four byte planes,
        /// then undoes the per-entry stride delta.</summary>
        private sealed class Planes
        {
            /// <summary>
            /// b is the whole file. The block at baseAt holds four planes of total bytes each, and
            /// plane k holds byte k of every word.
            /// </summary>
            private readonly byte[] b;
            private readonly int baseAt, total;
            private readonly int[] start, len, stride;

            public Planes(BinaryReader r, byte[] bytes, int[] len, int[] stride)
            {
                total = r.ReadInt32();
                baseAt = (int)r.BaseStream.Position;
                // Uses a 64-bit product so a huge total cannot overflow before the bounds test.
                if (baseAt + 4L * total > bytes.Length)
                    throw new EndOfStreamException(JiraiyaPack.FileName);
                r.BaseStream.Position = baseAt + 4L * total;
                b = bytes;
                this.len = len;
                this.stride = stride;
                start = new int[len.Length];
                int at = 0;
                // Starts are prefix sums of the lengths: lengths [3,5] give starts [0,3], and
                // total must then be 8.
                for (int i = 0; i < len.Length; i++)
                {
                    start[i] = at;
                    at += len[i];
                }
                if (at != total) throw new InvalidDataException(JiraiyaPack.FileName + ": pool size");
            }

            /// <summary>Decode into dst, a float[] or an int[].</summary>
            public void Decode(int e, Array dst)
            {
                int n = len[e], st = stride[e], at = start[e];
                uint[] word = new uint[n];
                for (int j = 0; j < n; j++)
                {
                    int o = baseAt + at + j;
                    word[j] = b[o] | ((uint)b[o + total] << 8) | ((uint)b[o + 2 * total] << 16) | ((uint)b[o + 3 * total] << 24);
                }
                if (st > 0)
                    for (int j = st; j < n; j++) word[j] += word[j - st];
                Buffer.BlockCopy(word, 0, dst, 0, n * 4);
            }
        }
    }

    /// <summary>Derives velocity, grounding and jump counts from the body's position so the
    /// same readings are available for characters controlled elsewhere.</summary>
    public sealed class JiraiyaRemoteMotion : MonoBehaviour
    {
        /// <summary>
        /// When set, every instance reports position-derived values even under local authority.
        /// </summary>
        public static bool ForceRemote;
        private CharacterBody body;
        private CharacterMotor motor;
        /// <summary>
        /// Ring buffer of the last 8 measured vertical speeds. recentAt is the next slot to write.
        /// </summary>
        private readonly float[] recentVy = new float[8];
        private Vector3 lastPosition;
        private Vector3 raw;
        private Vector3 smooth;
        private float lastJumpAt = -10f;
        private int recentAt;
        private bool primed;
        private bool wasGrounded = true;
        public int JumpCount { get; private set; }
        public int JumpSerial { get; private set; }
        public float LastJumpAt { get { return lastJumpAt; } }

        /// <summary>
        /// Returns the existing component or adds one, and returns null for a missing body.
        /// </summary>
        public static JiraiyaRemoteMotion For(CharacterBody b)
        {
            if (!b)
                return null;
            JiraiyaRemoteMotion existing = b.GetComponent<JiraiyaRemoteMotion>();
            return existing ? existing : b.gameObject.AddComponent<JiraiyaRemoteMotion>();
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
        }

        public bool Owner { get { return motor ? motor.hasEffectiveAuthority : body && body.hasEffectiveAuthority; } }
        public bool Remote { get { return ForceRemote || !Owner; } }
        /// <summary>
        /// Remote reads use the smoothed estimate. Local reads use the motor, or zero without one.
        /// </summary>
        public Vector3 Velocity { get { return Remote ? smooth : motor ? motor.velocity : Vector3.zero; } }
        public Vector3 RawVelocity { get { return Remote ? raw : motor ? motor.velocity : Vector3.zero; } }

        public bool Grounded
        {
            // Uses the motor whenever present, even when remote. The raycast probe serves only
            // bodies without one.
            get { return motor ? motor.isGrounded : Probe(); }
        }

        public int Jumps { get { return Remote ? JumpCount : motor ? motor.jumpCount : 0; } }
        public bool Sprinting { get { return body && body.isSprinting; } }

        private bool Probe()
        {
            // Starts 0.3 above the feet and casts 0.55 down, so ground counts up to 0.25 below the
            // feet.
            return body
                && Physics.Raycast(body.footPosition + Vector3.up * 0.3f, Vector3.down,
                                   0.55f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Re-primes so the first step after enabling is not measured against a stale position.
        /// </summary>
        private void OnEnable() { primed = false; }

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (dt <= 0f)
                return;
            Vector3 position = transform.position;
            if (!primed)
            {
                primed = true;
                lastPosition = position;
                raw = smooth = Vector3.zero;
                return;
            }
            Vector3 measured = (position - lastPosition) / dt;
            lastPosition = position;
            // A speed above 150 units/s is treated as a teleport, and the estimate resets instead
            // of spiking.
            if (measured.sqrMagnitude > 150f * 150f)
            {
                raw = smooth = Vector3.zero;
                return; // scene discontinuity
            }
            raw = measured;
            // Blend factor 1 - exp(-22·dt), about 0.36 at a 0.02 s step.
            smooth = Vector3.Lerp(smooth, measured, 1f - Mathf.Exp(-dt * 22f));
            bool grounded = Grounded;
            // On landing, vertical speed snaps to the measurement so the fall does not linger in
            // the estimate.
            if (grounded && !wasGrounded)
                smooth.y = measured.y;
            wasGrounded = grounded;
            // The minimum is taken before this sample is stored, so it reflects only earlier
            // steps.
            float recentMinimum = float.MaxValue;
            for (int i = 0; i < recentVy.Length; i++)
                recentMinimum = Mathf.Min(recentMinimum, recentVy[i]);
            // Resetting waits 0.2 s after a jump so frames still grounded at takeoff do not clear
            // the count. A jump is counted when airborne, rising above 2 and at least 7 above the
            // recent minimum: samples with minimum -1 and a measured 7 give a difference of 8.
            // JumpSerial is never reset.
            if (grounded)
            {
                if (Time.time - lastJumpAt > 0.2f)
                    JumpCount = 0; // robust even if JumpCount did not replicate
            }
            else if (measured.y > 2.0f && measured.y - recentMinimum > 7f
                     && Time.time - lastJumpAt > 0.25f)
            {
                JumpCount++;
                JumpSerial++;
                lastJumpAt = Time.time;
                // One jump consumes one rising edge; do not count its later sample again.
                for (int i = 0; i < recentVy.Length; i++)
                    recentVy[i] = measured.y;
            }
            // Stored after the jump check, so it overwrites one slot of a refilled buffer.
            recentVy[recentAt] = measured.y;
            recentAt = (recentAt + 1) % recentVy.Length;
        }
    }

    /// <summary>Emerges once, and only after clear departure from the entry point.</summary>
    public sealed class RevealAfter : MonoBehaviour
    {
        /// <summary>
        /// Distance the object must move from where it started before the child appears.
        /// </summary>
        public float Distance = 3f;
        private Vector3 start;
        private bool shown;
        private Transform vis;

        private void Start()
        {
            start = transform.position;
            // Without a child named "visual", LateUpdate returns at once every frame and nothing
            // is revealed.
            vis = transform.Find("visual");
        }

        private void LateUpdate()
        {
            if (shown || !vis)
                return;
            // Squared comparison: the default 3 becomes 9.
            if ((transform.position - start).sqrMagnitude >= Distance * Distance)
            {
                shown = true;
                vis.gameObject.SetActive(true);
                foreach (ParticleSystem p in vis.GetComponentsInChildren<ParticleSystem>())
                    p.Play();
                TrailRenderer tr = vis.GetComponent<TrailRenderer>();
                if (tr)
                {
                    // Clearing first drops old points so the trail begins at the reveal position.
                    tr.Clear();
                    tr.emitting = true;
                }
                // Disabled after the single reveal, so LateUpdate stops running.
                enabled = false;
            }
        }
    }
}
