/*
 * Builds and animates a procedural hair effect around a character body through a sequence of
 * public calls: BeginJizo grows a cocoon shell with hair locks flowing onto it, Contract squeezes
 * it, Erupt fires spear locks out of it, BeginHell streams crest and forward fibres in while the
 * shell collapses, and Retract withdraws everything. These calls mostly switch three state
 * machines (mode, the shell state sm and the fibre state spm) and stamp their start times. While
 * any state is active, LateUpdate advances the shell, then the fibres, then the locks, rebuilding
 * each mesh from the current bone positions. Needle, Volley, Lunge, Flinch and Pierce add
 * particles and ground sticks, taking their emit points from grown fibres. Meshes, particle
 * systems and lights are created lazily by the Ensure methods and destroyed in OnDestroy.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace JiraiyaMod
{
    /// <summary>
    /// Needle 2.1 runtime on the player: the cocoon shell, its hair locks, the crest and forward
    /// fibre fans, the erupt spears and the needle volley FX. Lifecycle:
    ///
    ///   Off -> Jizo (shell grows, locks flow onto it) -> Contract -> Erupt (spears up from the
    ///   shell, hold, retract, shell collapses) -> Hell (fibres stream in, volleys fire) -> Retract.
    ///
    /// Every mesh is procedural. The shell lives in the visual's presentation space; fibres and
    /// locks are written in world space.
    /// </summary>
    [DefaultExecutionOrder(1150)]
    public sealed class NeedleHair : MonoBehaviour
    {
        public bool SprintRelease;
        /// <summary>
        /// Aim is a world direction that BeginHell sets and normalises; it pitches the forward fan
        /// and steers volley effects. BeginJizo and BeginHell keep Facing horizontal, and several
        /// readers fall back to world forward when it is near zero.
        /// </summary>
        public Vector3 Aim = Vector3.forward, Facing = Vector3.forward;
        /// <summary>
        /// Presentation-space point a little above the head bone, refreshed while the shell grows
        /// or collapses; shell vertices above its height grow out of it instead of out of the axis.
        /// </summary>
        private Vector3 scalpLocal;
        private CharacterBody body;
        private Visual visual;
        private NeedlePose pose;
        /// <summary>
        /// Overall phase; LateUpdate sets it back to Off only after a Retract, once both the shell
        /// and the fibres have finished.
        /// </summary>
        private HairState mode;
        private float modeAt;
        /// <summary>
        /// sage selects the larger variant: bigger shell scale, the sage fibre layout and the toad
        /// effects. firing, set through Firing, leans and pulses the fibres. fromCocoon records
        /// whether BeginHell found a shell to stream fibres out of.
        /// </summary>
        private bool sage, firing, fromCocoon;

        // shell: body-local rest positions, bases and normals (built once)
        private GameObject shellGo;
        private Mesh shellMesh;
        /// <summary>
        /// P holds the shell's initial vertex positions, B one base point per vertex and Nn the
        /// normals, all in presentation space; work is the per-frame output copied into the mesh.
        /// </summary>
        private Vector3[] P, B, Nn, work;
        /// <summary>
        /// Per-vertex height fraction that orders growth and collapse and bins vertices into the RH
        /// bands.
        /// </summary>
        private float[] H;
        /// <summary>
        /// Flags from the asset's per-vertex code (1 and 2). Only Sp vertices stretch between B and
        /// P, and both kinds are left out of the radius rings and the erupt root search.
        /// </summary>
        private bool[] Sp, In;
        /// <summary>
        /// top is the shell height and yc the z offset of its vertical axis; radial math is done
        /// about the point (0, y, yc).
        /// </summary>
        private float top, yc;
        /// <summary>
        /// Forces one more vertex pass even while the shell is Steady.
        /// </summary>
        private bool shellOn, shellDirty;
        /// <summary>
        /// Shell state and the time it was entered; every timed animation in UpdateShell counts
        /// from smAt.
        /// </summary>
        private ShellState sm;
        private float smAt;
        /// <summary>
        /// Presentation-space head position that collapsing vertices shrink toward.
        /// </summary>
        private Vector3 collapseLocal;
        /// <summary>
        /// Up to six recent impacts: xyz is a presentation-space surface point and w its time;
        /// Flinch reuses the slots in turn.
        /// </summary>
        private readonly Vector4[] flinch = new Vector4[6];
        private int flinchCursor;
        /// <summary>
        /// lastHealth is the health seen on the previous Jizo frame and is used to detect damage.
        /// shiverAt starts at -9, so the shiver wave reads as zero until the first hit.
        /// </summary>
        private float lastHealth, shiverAt = -9f;
        /// <summary>
        /// Mean shell radius per polar cell, RH bands by RT angular bins, indexed band * RT + bin;
        /// Surface reads it to place points on the shell.
        /// </summary>
        private float[] ringR;
        /// <summary>
        /// 24 angular bins of 15 degrees each and 10 height bands.
        /// </summary>
        private const int RT = 24, RH = 10;
        /// <summary>
        /// Cached polar angle and radius of each base point about the shell axis, used by the erupt
        /// root search.
        /// </summary>
        private float[] vth, vr;
        /// <summary>
        /// eVer and eN record the EruptVersion and EruptSpears that eIdx was built for, so
        /// EruptRoots rebuilds only when one of those tunables changes.
        /// </summary>
        private int eVer = -1, eN = -1; private int[] eIdx; // erupt-mode eIdx cache key

        // locks: cubic tube stalks (cocoon hair flow, pokes, erupt spears)
        private GameObject lockGo;
        private Mesh lockMesh;
        /// <summary>
        /// Fixed pool of 150 tubes shared by the cocoon hair locks, the poke stalks and the erupt
        /// spears; FreeLock hands out the slots.
        /// </summary>
        private readonly Lock[] locks = new Lock[150];
        /// <summary>
        /// World-space vertex buffer for all locks, LV entries per lock in pool order.
        /// </summary>
        private Vector3[] lv;
        /// <summary>
        /// Each lock is LR = 7 rings of LS = 5 sides plus one tip vertex, so LV = 7 * 5 + 1 = 36.
        /// </summary>
        private const int LR = 7, LS = 5, LV = 36;
        /// <summary>
        /// One tube along a cubic Bezier. It is drawn only while on, and it grows or shrinks by
        /// moving len toward want.
        /// </summary>
        private sealed class Lock
        {
            /// <summary>
            /// Control points of the cubic; the drawn tube starts at a.
            /// </summary>
            public Vector3 a, b, c, d; // world-space start, cubic
            /// <summary>
            /// width is the base radius. len and want are fractions of the curve parameter, so a
            /// len of 0.5 draws the tube from a up to parameter 0.5.
            /// </summary>
            public float width, len, want; // tube radius, current/target length
            public float born;
            /// <summary>
            /// until is the time at which want drops to 0, and a negative value means no timeout.
            /// speed is the growth rate in curve fractions per second, so 12 reaches full length in
            /// about 0.08 s.
            /// </summary>
            public float until = -1f, speed = 12f;
            /// <summary>
            /// taper is the exponent of the radius falloff toward the tip and flat squashes one
            /// cross-section axis. retract, when above zero, replaces speed while the tube shrinks.
            /// </summary>
            public float taper = 0.8f, flat = 0.6f, retract;
            /// <summary>
            /// camThin fades the tube's radius near the camera between CamThinIn and CamThinOut.
            /// </summary>
            public bool on, world, camThin;
        }

        /// <summary>
        /// Returns the first idle lock with its shape settings reset. When all 150 are busy it
        /// takes the one with the oldest born time, so a new effect overwrites the stalest lock.
        /// Callers set on, born, the curve, width and the timing themselves.
        /// </summary>
        private Lock FreeLock()
        {
            Lock oldest = null;
            foreach (var l in locks)
            {
                if (!l.on) { l.retract = 0f; l.taper = 0.8f; l.flat = 0.6f; l.camThin = false; return l; }
                if (oldest == null || l.born < oldest.born) oldest = l;
            }
            // no free slot: recycle the oldest lock
            oldest.retract = 0f; oldest.taper = 0.8f; oldest.flat = 0.6f; oldest.camThin = false;
            return oldest;
        }

        // spikes: the shared crest/forward fibre pool
        private GameObject spikeGo;
        private Mesh spikeMesh;
        /// <summary>
        /// Layout the pool was last built for: 1 when EnsureSpikes got fan (the sage variant),
        /// otherwise 0. The initial -1 forces the first build.
        /// </summary>
        private int spikeLayout = -1; // 0 = mane, 1 = fan
        /// <summary>
        /// One Spike per fibre descriptor, in CrestDesc order; an index into this list is also the
        /// blade's index in the mesh.
        /// </summary>
        private readonly List<Spike> spikes = new List<Spike>();
        /// <summary>
        /// SV vertices and normals per blade, rewritten by Blade on every frame the fibres are
        /// shown.
        /// </summary>
        private Vector3[] sv, sn;
        /// <summary>
        /// Look rotation computed by Frame.
        /// </summary>
        private Quaternion frame = Quaternion.identity;
        /// <summary>
        /// anchor is the head-relative fallback root and emit point.
        /// </summary>
        private Vector3 anchor, faceRef = Vector3.forward;
        /// <summary>
        /// Fibre state and its start time; the stream-in delays in UpdateSpikes count from spmAt.
        /// </summary>
        private NeedleHair.SpikeState spm;
        private float spmAt;
        /// <summary>
        /// Rotating index for the crest fallback in TipFrom and CrestFrom.
        /// </summary>
        private int needleCursor;
        /// <summary>
        /// Times of the last volley and of each toad beat. -9 puts them far enough in the past that
        /// their exponential decays read as zero.
        /// </summary>
        private float volleyAt = -9f, fskAt = -9f, simAt = -9f;
        /// <summary>
        /// Counts sage volleys so that successive volleys fire from alternate toad heads.
        /// </summary>
        private int beat;
        /// <summary>
        /// Blade vertex count: four root-to-far quads (16) plus four far-to-tip triangles (12).
        /// </summary>
        private const int SV = 28;

        /// <summary>
        /// Runtime state of one fibre; its shape comes from the descriptor d and its pose is
        /// recomputed every frame.
        /// </summary>
        private sealed class Spike
        {
            public NeedleSpike d;
            /// <summary>
            /// e is the grow envelope, from 0 (hidden) to 1 (fully out); delay staggers the
            /// stream-in start.
            /// </summary>
            public float e, delay;
            /// <summary>
            /// startRoot and startDir are the shell point and direction a streamed fibre departs
            /// from. root and tip are its current world-space ends, which the emit helpers read.
            /// </summary>
            public Vector3 startRoot, startDir, tip, root;
            public bool streamed;
            /// <summary>
            /// recoilAt briefly shortens the fibre after it emits a shot. camK is the eased length
            /// factor that keeps forward fibres out of the camera's line of sight.
            /// </summary>
            public float recoilAt = -9f, camK = 1f;
        }

        // crest / forward-fan frame state
        private int crestBuilt = -1;
        /// <summary>
        /// False until the first forward-frame update after BeginHell, which then snaps fwdF to its
        /// target instead of easing toward it.
        /// </summary>
        private bool fwdInit;
        private Vector3 fwdF = Vector3.forward; // smoothed unit pitched forward (+up)
        /// <summary>
        /// cHead is a root point ahead of and above the head bone, cUp the crest's up axis and
        /// cTail the tail direction in the plane normal to cUp.
        /// </summary>
        private Vector3 cHead, cUp;
        private Vector3 cTail;
        /// <summary>
        /// False when the mantle frame or the head bone is missing; forward fibres then collapse to
        /// the anchor.
        /// </summary>
        private bool cHeadOk;
        /// <summary>
        /// Mantle frame taken from the skeleton: neck, spine1, spine and pelvis positions, a
        /// shoulder-to-shoulder right axis, a neck-to-pelvis tail axis and an up axis. mHalf is
        /// half the upper-arm separation, and mOk says whether all six bones were found.
        /// </summary>
        private Vector3 mN, mS1, mS, mP, mRight, mTail, mUp;
        private float mHalf;
        private bool mOk;
        /// <summary>
        /// fwdCursor and leadCursor rotate the emit point through the forward and lead fibres.
        /// </summary>
        private int fwdCursor;
        private int leadCursor;
        /// <summary>
        /// Indices into spikes of the forward fibres (layer 3 and up) and of the lead fibres (layer
        /// 5).
        /// </summary>
        private int[] fwdIdx = new int[0], leadIdx = new int[0];
        /// <summary>
        /// Scratch vertices and normals for the merged lead-tip mesh, 12 per lead fibre.
        /// </summary>
        private Vector3[] tv = new Vector3[0], tn = new Vector3[0];
        /// <summary>
        /// FwdTipEm value last pushed to the tip material; -1 makes the first flush set it.
        /// </summary>
        private float tipEmSet = -1f;
        /// <summary>
        /// Last time the verbose crest log ran, which limits it to once per second.
        /// </summary>
        private float crestLogAt = -9f;

        // toad glow
        private Renderer[] toadR;
        /// <summary>
        /// Their original emission colours, kept so the glow can be undone.
        /// </summary>
        private Color[] toadEm0;
        private MaterialPropertyBlock toadMpb;
        /// <summary>
        /// True while the glow overrides are applied, so that switching off restores the colours
        /// exactly once.
        /// </summary>
        private bool toadGlowOn;
        /// <summary>
        /// Two point lights, one per toad head, created on first use.
        /// </summary>
        private Light[] toadLights;

        // merged lead tips (one mesh, one material)
        private GameObject tipGo;
        private Mesh tipMesh;
        /// <summary>
        /// Number of lead tips written so far this frame; LeadTipsFlush resets it to 0.
        /// </summary>
        private int tipCount;
        /// <summary>
        /// Static, so all instances share it; created once from the hair material.
        /// </summary>
        private static Material tipMat;
        /// <summary>
        /// Current ponytail scale factor, eased toward the requested value.
        /// </summary>
        private float ponyCur = 1f;

        // particle FX host (reused streak/dust/sparks)
        private GameObject fxGo;
        /// <summary>
        /// Particle systems under fxGo, fed only by hand through Emit.
        /// </summary>
        private ParticleSystem streaks, sparks, dust, cores;
        /// <summary>
        /// Static, so these materials are shared by all instances.
        /// </summary>
        private static Material coreMat, streakMat;
        /// <summary>
        /// Ponytail bone currently being scaled, kept so its scale can be restored.
        /// </summary>
        private Transform ponyT;
        private bool assisting;

        /// <summary>
        /// Returns the body's NeedleHair, adding one when there is none; Awake also fills in the
        /// body from the same game object.
        /// </summary>
        public static NeedleHair For(CharacterBody b)
        {
            var c = b.GetComponent<NeedleHair>();
            if (!c) { c = b.gameObject.AddComponent<NeedleHair>(); c.body = b; }
            return c;
        }

        private void Awake()
        {
            if (!body) body = GetComponent<CharacterBody>();
        }

        /// <summary>
        /// World-space pivot of the cocoon: the body's feet raised 0.8, or 0.95 for the sage
        /// variant. Without a body it falls back to this transform.
        /// </summary>
        public Vector3 CocoonCenter => body ? body.footPosition + Vector3.up * (sage ? 0.95f : 0.8f) : transform.position;

        // ------------------------------------------------------------------ build

        public static float Grow = 0.4f;
        /// <summary>
        /// Collapse and Stream are phase lengths in seconds. GroundGap is the margin grounded
        /// blades keep above the feet, and FlinchR the dent radius.
        /// </summary>
        public static float Collapse = 0.26f, Stream = 0.3f, WaveDeg = 5f, GroundGap = 0.04f, FlinchR = 0.5f;
        /// <summary>
        /// GrowBand is the width of the growth front in H units, GrowCore the starting radius
        /// fraction for rings that grow out of the axis, and ScalpUp the scalp point's lift above
        /// the head bone.
        /// </summary>
        public static float GrowBand = 0.32f, GrowCore = 0.3f, ScalpUp = 0.08f;
        /// <summary>
        /// Builds the shell mesh and its lookup tables once, and only after NeedleAssets reports
        /// ready. Per-vertex arrays are unpacked from flat float triples. When the asset has a
        /// second triangle list the mesh gets a second submesh with the inner material. The object
        /// stays hidden until UpdateShell activates it. The method then bins the outer vertices
        /// into radius rings, caches their polar coordinates and picks the erupt roots.
        /// </summary>
        private void EnsureShell()
        {
            if (shellGo || !NeedleAssets.Ok) return;
            var s = NeedleAssets.Shell;
            // Vertex count: the asset positions are stored as flat x, y, z triples.
            int n = s.v.Length / 3;
            P = new Vector3[n]; B = new Vector3[n]; Nn = new Vector3[n]; work = new Vector3[n];
            H = new float[n]; Sp = new bool[n]; In = new bool[n];
            var uv = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                P[i] = new Vector3(s.v[i * 3], s.v[i * 3 + 1], s.v[i * 3 + 2]);
                B[i] = new Vector3(s.b[i * 3], s.b[i * 3 + 1], s.b[i * 3 + 2]);
                Nn[i] = new Vector3(s.n[i * 3], s.n[i * 3 + 1], s.n[i * 3 + 2]);
                H[i] = s.h[i]; Sp[i] = s.s[i] == 1; In[i] = s.s[i] == 2;
                uv[i] = new Vector2(s.uv[i * 2], s.uv[i * 2 + 1]);
            }
            top = s.top; yc = s.yc;
            // 32-bit indices, so the mesh is not limited to 65535 vertices.
            shellMesh = new Mesh { indexFormat = IndexFormat.UInt32 };
            // Marked dynamic because the vertices are rewritten on many consecutive frames.
            shellMesh.name = "needle21 shell"; shellMesh.MarkDynamic();
            shellMesh.vertices = P; shellMesh.normals = Nn; shellMesh.uv = uv;
            if (s.tri2 != null && s.tri2.Length > 0)
            {
                shellMesh.subMeshCount = 2;
                shellMesh.SetTriangles(s.tri, 0);
                shellMesh.SetTriangles(s.tri2, 1);
            }
            else shellMesh.triangles = s.tri;
            shellMesh.bounds = new Bounds(new Vector3(0f, top * 0.5f, yc), Vector3.one * 6f);

            shellGo = new GameObject("Needle Jizo shell");
            shellGo.AddComponent<MeshFilter>().sharedMesh = shellMesh;
            var mr = shellGo.AddComponent<MeshRenderer>();
            mr.sharedMaterials = shellMesh.subMeshCount > 1
                ? new[] { NeedleAssets.HairMaterial(), NeedleAssets.InnerMaterial() }
                : new[] { NeedleAssets.HairMaterial() };
            mr.shadowCastingMode = ShadowCastingMode.On;
            // Hidden until UpdateShell sees a shell state other than Off.
            shellGo.SetActive(false);

            // surface rings: mean |(x,z-yc)| per (bin,band) polar cell over every outer vertex
            ringR = new float[RH * RT];
            // Sample counts per cell; a cell with no outer vertex falls back to a radius of 0.45.
            int[] cnt = new int[RH * RT];
            for (int i = 0; i < n; i++)
            {
                if (Sp[i] || In[i]) continue;
                Vector3 q = B[i];
                // Atan2 gives -PI..PI; adding PI and dividing by 2PI maps that to 0..1, and
                // multiplying by RT gives the bin. An angle of 0 lands in bin 12 of 24.
                int bi = Mathf.Clamp((int)((Mathf.Atan2(q.z - yc, q.x) + Mathf.PI) / (2f * Mathf.PI) * RT), 0, RT - 1);
                // Height band from H: H = 0.55 falls in band 5 of 10.
                int bh = Mathf.Clamp((int)(H[i] * RH), 0, RH - 1);
                ringR[bh * RT + bi] += new Vector2(q.x, q.z - yc).magnitude; cnt[bh * RT + bi]++;
            }
            // Turns the per-cell sums into mean radii.
            for (int c = 0; c < ringR.Length; c++) ringR[c] = cnt[c] > 0 ? ringR[c] / cnt[c] : 0.45f;
            vth = new float[n]; vr = new float[n];
            for (int i = 0; i < n; i++) { Vector3 q = B[i]; vth[i] = Mathf.Atan2(q.z - yc, q.x); vr[i] = new Vector2(q.x, q.z - yc).magnitude; }
            // Clearing eIdx makes EruptRoots rebuild against the newly built shell.
            eIdx = null;
            EruptRoots();
        }

        /// <summary>Erupt-mode root choice: each spear starts at the outer shell vertex nearest a golden-angle
        /// spiral target; recomputed when EruptVersion/EruptSpears change.</summary>
        public static int EruptVersion = 1, EruptSpears = 60;
        public static float EruptTopH = 0f, EruptHemH = 0.86f; // spiral height span (fraction of the shell height)
        /// <summary>
        /// Picks EruptSpears outer shell vertices as spear roots. Target j sits at a height
        /// fraction spread evenly from EruptTopH to EruptHemH, and at j times the golden angle
        /// (about 2.4 rad), so successive roots spiral around the shell without lining up. The
        /// chosen vertex minimises the angle gap weighted by the vertex's radius, plus the height
        /// gap. The radius is clamped to at least 0.12 so the angle term keeps weight near the
        /// axis. With 60 spears the first target is at h = 0.86 * 0.5 / 60 ≈ 0.007, next to the
        /// top.
        /// </summary>
        private void EruptRoots()
        {
            // The shell tables exist only after EnsureShell; before that there is nothing to
            // choose from.
            if (B == null || vth == null) return;
            if (eIdx != null && eVer == EruptVersion && eN == EruptSpears) return;
            eVer = EruptVersion; eN = EruptSpears;
            int K = EruptSpears; eIdx = new int[K];
            float gold = Mathf.PI * (3f - Mathf.Sqrt(5f));
            for (int j = 0; j < K; j++)
            {
                float h = Mathf.Lerp(EruptTopH, EruptHemH, (j + .5f) / K), th = Mathf.Repeat(j * gold + Mathf.PI, 2 * Mathf.PI) - Mathf.PI;
                float rT = top * (1f - h); int best = 0; float bd = 1e9f;
                for (int i = 0; i < B.Length; i++)
                {
                    if (Sp[i] || In[i]) continue;
                    // Both angles are wrapped into -PI..PI, so a target at 179 degrees and a
                    // vertex at -179 differ by 2 degrees, not 358.
                    float dt = Mathf.Repeat(vth[i] - th + Mathf.PI, 2 * Mathf.PI) - Mathf.PI, dr = Mathf.Max(vr[i], .12f), dy = B[i].y - rT;
                    float d = dt * dt * dr * dr + dy * dy; if (d < bd) { bd = d; best = i; }
                }
                eIdx[j] = best;
            }
        }

        /// <summary>
        /// Point on the averaged shell surface in presentation space at polar angle th (radians
        /// about the axis) and height fraction h. h = 0 is the top (y = top), h = 1 the base, and
        /// lift pushes the point outward. The radius comes from the ring cell the angle and height
        /// fall into, so results step from cell to cell without interpolation. Needs EnsureShell to
        /// have filled ringR.
        /// </summary>
        private Vector3 Surface(float th, float h, float lift = 0f)
        {
            int bi = Mathf.Clamp((int)(Mathf.Repeat(th + Mathf.PI, 2 * Mathf.PI) / (2f * Mathf.PI) * RT), 0, RT - 1);
            int bh = Mathf.Clamp((int)(h * RH), 0, RH - 1);
            float r = ringR[bh * RT + bi] + lift;
            return new Vector3(Mathf.Cos(th) * r, top * (1f - h), yc + Mathf.Sin(th) * r);
        }

        /// <summary>
        /// Space the shell is parented to: the visual's presentation transform, or this object
        /// while no visual has been found.
        /// </summary>
        private Transform Pres => visual ? visual.Presentation : transform;

        // ------------------------------------------------------------ scripted shell

        private void ShellMode(ShellState m) { sm = m; smAt = Time.time; shellDirty = true; }
        /// <summary>
        /// Advances the shell state machine and writes every vertex into work. Each vertex starts
        /// from its rest position and passes through these steps in order: spike hardening, shiver,
        /// contraction and erupt lengthening (spike vertices only); the erupt swell about the axis;
        /// flinch dents; the grow-out from the axis or scalp; the contraction squeeze; the collapse
        /// toward the head. The grow and collapse lerps come late, so they act on the already
        /// deformed shape. When a timed phase runs out it hands over to the next state.
        /// </summary>
        private void UpdateShell()
        {
            if (!shellGo) return;
            bool need = sm != ShellState.Off;
            if (shellGo.activeSelf != need) shellGo.SetActive(need);
            if (!need) return;
            var pr = Pres;
            // Reparents on first show or after the visual changes, and resets the local pose so
            // shell coordinates match presentation space.
            if (shellGo.transform.parent != pr)
            {
                shellGo.transform.SetParent(pr, false);
                shellGo.transform.localPosition = Vector3.zero;
                shellGo.transform.localRotation = Quaternion.identity;
            }
            // Scale follows the current mode, so a sage cocoon after a base one, or the reverse,
            // does not keep the earlier scale.
            shellGo.transform.localScale = Vector3.one * (sage ? 1.06f : 1f);
            float t = Time.time - smAt;
            // flinch ripple: a shiver wave after damage, plus impact dents (per-vertex envelope, deterministic)
            float now = Time.time;
            // Shiver amplitude decays from 0.045 at a hit by a factor of e every 0.1 s. It drops
            // under the 0.002 cut-off after about 0.31 s.
            float wave = Mathf.Exp(-(now - shiverAt) * 10f) * 0.045f;
            bool anyFlinch = false;
            for (int f = 0; f < flinch.Length; f++) if (now - flinch[f].w < 0.45f) anyFlinch = true;
            // Skips the vertex pass when nothing moves: a rebuild is needed only in a timed state,
            // during a live shiver or dent, or when the dirty flag is set.
            if (!(sm == ShellState.Grow || sm == ShellState.Contract || sm == ShellState.Collapse || sm == ShellState.Erupt || wave > 0.002f || anyFlinch || shellDirty)) return;
            // Outside Steady the flag stays set, so the frame after a timed state hands over still
            // rebuilds; in Steady one pass clears it.
            shellDirty = sm != ShellState.Steady;

            // End value of the growth clock: 1 + GrowBand + Harden = 1.56 by default. That is just
            // far enough for a vertex with H = 1 to finish both its growth front and its spike
            // hardening.
            float g = 1f + GrowBand + Harden;
            // The growth clock eases from 0 to g over Grow seconds and holds at g outside Grow, so
            // other states see the fully grown shape.
            float gt = sm == ShellState.Grow ? Mathf.SmoothStep(0f, g, Mathf.Clamp01(t / Grow)) : g;
            // Contraction factor, easing from 0 to 1 over 0.18 s.
            float ck = sm == ShellState.Contract ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / .18f)) : 0f;
            float eval = 0f;
            // Erupt envelope: rises to 1 over EruptRise, holds until EruptHold, then fades over
            // 0.1 s. At t = 0.35 it is 0.5.
            if (sm == ShellState.Erupt) eval = t < EruptRise ? t / EruptRise : t < EruptHold ? 1f : Mathf.Clamp01(1f - (t - EruptHold) / .1f);
            // The head bone is tracked only while growing or collapsing, so those phases follow
            // the body; other states keep the last point.
            if (sm == ShellState.Collapse || sm == ShellState.Grow)
            {
                if (visual)
                {
                    var hb = visual.Bone("2jry00t0 head") ?? visual.Bone("2jrv00t0 head");
                    if (hb) { collapseLocal = pr.InverseTransformPoint(hb.position); scalpLocal = collapseLocal + Vector3.up * ScalpUp; }
                }
            }

            int n = P.Length;
            bool bodyDone = true;
            for (int i = 0; i < n; i++)
            {
                Vector3 q = P[i], r = B[i];
                float hw = H[i];
                // Spike vertices harden in behind the growth front: a stays 0 until gt passes
                // GrowBand + H, then eases to 1 over Harden. With H = 0.5 that runs from gt 0.82
                // to 1.06.
                float a = Sp[i] ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((gt - GrowBand - hw) / Harden)) : 1f;
                if (Sp[i])
                {
                    float amp = 1f;
                    // A per-vertex phase (i * 1.7) keeps neighbouring spikes out of step.
                    if (wave > 0.002f) amp += Mathf.Sin(now * 61f + i * 1.7f) * wave * 3f;
                    // Full contraction shortens spikes to 45%.
                    if (ck > 0f) amp *= 1f - .55f * ck;
                    // A full erupt envelope lengthens spikes by 1 + EruptSpikeK = 2.6 times.
                    if (eval > 0f) amp *= 1f + EruptSpikeK * eval;
                    // Scales the spike's offset from its base: a = 0 lays the spike flat onto B,
                    // and amp above 1 lengthens it.
                    q = r + (q - r) * (a * amp);
                }
                if (eval > 0f)
                {
                    var v = new Vector3(0f, q.y, yc);
                    // The swell pushes the vertex away from the axis at its own height, by 4% at
                    // full erupt.
                    q = v + (q - v) * (1f + EruptSwell * eval);
                }
                if (anyFlinch)
                {
                    for (int f = 0; f < flinch.Length; f++)
                    {
                        float age = now - flinch[f].w;
                        if (age >= .45f) continue;
                        var c = new Vector3(flinch[f].x, flinch[f].y, flinch[f].z);
                        float d = (r - c).magnitude; if (d > FlinchR) continue;
                        // Dent strength falls linearly to zero at FlinchR and decays as exp(-9 *
                        // age). At the dent centre, 0.1 s after a hit, it is about 0.41.
                        float e = Mathf.Exp(-age * 9f) * (1f - d / FlinchR);
                        // Spikes near a hit fold toward their bases by up to 75% and jitter; other
                        // vertices are pushed inward along their normal by up to 0.06.
                        if (Sp[i]) q = r + (q - r) * (1f - .75f * e) + new Vector3(Mathf.Sin(now * 70f + i), Mathf.Cos(now * 63f + i * 1.3f), Mathf.Sin(now * 57f + i * .7f)) * .03f * e;
                        else q -= Nn[i] * .06f * e;
                    }
                }
                if (sm == ShellState.Grow)
                {
                    // Above the scalp height the shell grows out of the scalp point; below it,
                    // each ring grows out of the axis.
                    bool atScalp = r.y > scalpLocal.y;
                    float topDist = Mathf.Clamp01(1f - scalpLocal.y / Mathf.Max(.1f, top));
                    // Below the scalp a vertex starts when gt reaches its H and finishes GrowBand
                    // later. Above it, all vertices share one clock that ends when gt reaches
                    // topDist + GrowBand, where topDist is the fraction of the shell height above
                    // the scalp.
                    float lt = atScalp ? Mathf.Clamp01(gt / (topDist + GrowBand)) : Mathf.Clamp01((gt - hw) / GrowBand);
                    lt = lt * lt * (3f - 2f * lt);
                    if (lt < 1f)
                    {
                        // centre-seed origin: rings grow out from a small radius around the axis
                        // (GrowCore -> 1), heights advance bottom-up; above the scalp they grow from it
                        Vector3 src = atScalp ? scalpLocal : new Vector3(0f, r.y, yc);
                        // Scales about the source from 5% (scalp) or GrowCore (axis) up to full
                        // size.
                        q = src + (q - src) * Mathf.Lerp(atScalp ? .05f : GrowCore, 1f, lt);
                    }
                }
                // Contraction squeezes x and the z offset from the axis by up to 6%, leaving
                // height alone.
                if (ck > 0f) q = new Vector3(q.x * (1f - .06f * ck), q.y, yc + (q.z - yc) * (1f - .06f * ck));
                if (sm == ShellState.Collapse)
                {
                    // Collapse is staggered: a vertex waits (1 - H) * 0.12 s, then takes Collapse
                    // seconds. A vertex with H = 0 waits the full 0.12 s and finishes at 0.38 s.
                    float l = Mathf.Clamp01((t - (1f - hw) * .12f) / Collapse);
                    l = l * l * (3f - 2f * l);
                    if (l < 1f) bodyDone = false;
                    // The target is 8% of the vertex's offset from the head point, so the shell
                    // shrinks into the head rather than to a single point.
                    q = Vector3.Lerp(q, collapseLocal + (q - collapseLocal) * .08f, l);
                }
                work[i] = q;
            }
            shellMesh.vertices = work;

            // The shell turns off only after every vertex has finished and 0.15 s past the nominal
            // collapse time have passed.
            if (sm == ShellState.Collapse && bodyDone && t > Collapse + .15f) { ShellMode(ShellState.Off); shellGo.SetActive(false); }
            // Grow hands over to Steady shortly after its clock saturates, with a forced rebuild
            // so the final shape is written.
            if (sm == ShellState.Grow && t > Grow + .05f) { ShellMode(ShellState.Steady); shellDirty = true; }
            // Erupt sheds into Collapse at EruptShed (0.38 s by default).
            if (sm == ShellState.Erupt && t >= EruptShed) ShellMode(ShellState.Collapse);
        }

        // --------------------------------------------------------------- locks

        public static float Harden = 0.24f;
        /// <summary>
        /// Camera distances between which camThin lock rings go from zero to full radius.
        /// </summary>
        public static float CamThinIn = 4f, CamThinOut = 11f;
        /// <summary>
        /// Creates the 150 lock slots and one mesh holding all of them, once. Topology is fixed
        /// here: in each lock, quads join ring r to ring r + 1 around its LS sides, and the last
        /// ring fans into the single tip vertex at offset LR * LS. Afterwards only positions
        /// change, so UpdateLocks rewrites lv in place. UVs shift each lock by 0.13 in u so
        /// neighbouring tubes do not repeat the same texture band.
        /// </summary>
        private void EnsureLocks()
        {
            if (lockGo) return;
            for (int i = 0; i < locks.Length; i++) locks[i] = new Lock();
            lockMesh = new Mesh(); lockMesh.name = "needle21 locks"; lockMesh.MarkDynamic();
            int vc = locks.Length * LV;
            lv = new Vector3[vc];
            var uv = new Vector2[vc];
            var tri = new List<int>();
            for (int l = 0; l < locks.Length; l++)
            {
                int b = l * LV;
                for (int ring = 0; ring < LR; ring++)
                    for (int s = 0; s < LS; s++)
                    {
                        uv[b + ring * LS + s] = new Vector2((s / (float)(LS - 1)) * .25f + l * .13f, ring / (float)LR);
                        if (ring < LR - 1)
                        {
                            // (s + 1) % LS wraps the last side back to the first, which closes the
                            // tube.
                            int i0 = b + ring * LS + s, i1 = b + ring * LS + (s + 1) % LS;
                            tri.Add(i0); tri.Add(i0 + LS); tri.Add(i1);
                            tri.Add(i1); tri.Add(i0 + LS); tri.Add(i1 + LS);
                        }
                        else
                        {
                            int lap = b + ring * LS + s, nx = b + ring * LS + (s + 1) % LS;
                            // The last ring fans into the tip vertex at b + LR * LS.
                            tri.Add(lap); tri.Add(b + LR * LS); tri.Add(nx);
                        }
                    }
                uv[b + LR * LS] = new Vector2(.12f, 1f);
            }
            lockMesh.vertices = lv; lockMesh.uv = uv; lockMesh.SetTriangles(tri, 0);
            // Huge bounds, because the vertices are world positions that can lie anywhere.
            lockMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 5000f);
            lockGo = new GameObject("Needle locks");
            lockGo.AddComponent<MeshFilter>().sharedMesh = lockMesh;
            lockGo.AddComponent<MeshRenderer>().sharedMaterial = NeedleAssets.HairMaterial();
        }

        private static Vector3 Bez(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float t)
        {
            float u = 1f - t;
            return u * u * u * a + 3 * u * u * t * b + 3 * u * t * t * c + t * t * t * d;
        }

        /// <summary>
        /// Advances every lock's length and rebuilds its tube in world space. A lock at len L is
        /// drawn along the curve from parameter 0 to L, so growing extends the tip along the path
        /// instead of scaling the whole curve. Idle or fully retracted locks have all their
        /// vertices set to the origin, which makes their triangles degenerate. The lock object is
        /// hidden when nothing is drawn, and normals are recalculated only after a write.
        /// </summary>
        private void UpdateLocks()
        {
            if (!lockGo) return;
            // The step is clamped to 50 ms, so a frame hitch cannot push a lock most of the way
            // out at once.
            float dt = Mathf.Min(Time.deltaTime, .05f);
            bool any = false;
            // camera-thin locks fade their rings to nothing close to the lens
            Camera cam = Cel.View(); bool haveCam = cam; Vector3 camP = haveCam ? cam.transform.position : Vector3.zero;
            for (int i = 0; i < locks.Length; i++)
            {
                var l = locks[i]; int b = i * LV;
                // After its timeout a lock starts retracting, and it switches itself off once len
                // reaches zero.
                if (l.on && l.until >= 0 && Time.time >= l.until) l.want = 0;
                if (l.on)
                {
                    // Shrinking uses the retract rate when one is set, otherwise the growth speed.
                    // An erupt spear retracts at 1 / 0.09 ≈ 11 per second, about 0.09 s from full.
                    l.len = Mathf.MoveTowards(l.len, l.want, dt * (l.want <= 0 && l.retract > 0 ? l.retract : l.speed));
                    if (l.want <= 0 && l.len <= .001f) l.on = false;
                }
                if (!l.on || l.len <= .001f) { for (int k = 0; k < LV; k++) lv[b + k] = Vector3.zero; continue; }
                any = true;
                Vector3 dir = Vector3.up;
                for (int ring = 0; ring <= LR; ring++)
                {
                    // Ring parameter along the drawn part of the curve.
                    float s = ring / (float)LR * l.len;
                    Vector3 c = Bez(l.a, l.b, l.c, l.d, s);
                    if (ring == LR) { lv[b + LV - 1] = c; break; } // tip cap
                    // Tangent by a forward difference 0.02 ahead; a zero-length difference reuses
                    // the previous ring's tangent.
                    Vector3 e = Bez(l.a, l.b, l.c, l.d, Mathf.Min(1f, s + .02f)) - c;
                    if (e.sqrMagnitude < 1e-7f) e = dir; e.Normalize(); dir = e;
                    // Side axis is the tangent crossed with world up, or with world right when the
                    // tangent is nearly vertical, so the cross product never degenerates.
                    Vector3 r0 = Vector3.Cross(e, Mathf.Abs(e.y) > .9f ? Vector3.right : Vector3.up).normalized;
                    Vector3 r1 = Vector3.Cross(e, r0);
                    // Radius falls from width at the root to zero at the tip with exponent taper.
                    // With taper 0.8, ring 4 of 7 gets about 0.51 of the width.
                    float rad = l.width * Mathf.Pow(1f - ring / (float)LR, l.taper);
                    if (l.camThin && haveCam)
                    {
                        float cd = (c - camP).magnitude;
                        // Smoothstep from zero radius at CamThinIn (4) to full radius at
                        // CamThinOut (11); at 7.5, k is 0.5 and the radius halves.
                        if (cd < CamThinOut) { float k = Mathf.Clamp01((cd - CamThinIn) / (CamThinOut - CamThinIn)); rad *= k * k * (3f - 2f * k); }
                    }
                    for (int k = 0; k < LS; k++)
                    {
                        // Each ring's sides are rotated 0.4 rad from the previous ring's, giving
                        // the tube a twist.
                        float a = k / (float)LS * Mathf.PI * 2f + ring * .4f;
                        // flat scales one cross axis: 0.6 makes an oval section, 1 a round one.
                        lv[b + ring * LS + k] = c + r0 * (Mathf.Cos(a) * rad) + r1 * (Mathf.Sin(a) * rad * l.flat);
                    }
                }
            }
            lockGo.SetActive(any);
            if (!any) return;
            lockMesh.vertices = lv; lockMesh.RecalculateNormals();
        }

        // -------------------------------------------------------------- fibres

        public static int CrestVersion = 1, CrestSeed = 23;
        /// <summary>
        /// Crest counts; the S variants are used for the sage layout.
        /// </summary>
        public static int CrestClusters = 30, CrestClustersS = 52, CrestSubs = 2, CrestSubsS = 3;
        public static float CrestS0 = -0.32f, CrestS1 = 0.3f, CrestS1S = 0.52f;
        public static float CrestLen = 1.3f, CrestLenS = 2f, CrestW = 0.15f, CrestWS = 0.14f, CrestBelly = 0.72f, CrestBellyS = 0.55f;
        public static float CrestTilt0 = 14f, CrestTilt1 = 58f, CrestSplay = 48f, CrestSideLenK = 0.6f, CrestEndLenK = 0.62f, CrestPeak = 0.35f;
        public static float CrestFace = 0.35f, CrestFromK = 0.88f, CrestTiltAddS = 8f;
        public static float CrestHW0 = 0.09f, CrestHW1 = 0.19f, CrestLift = 0.08f, CrestHeadLift = 0.1f, CrestHeadFwd = 0.06f, CrestWorldUp = 0.5f;
        public static float CrestWidthK = 1.35f, CrestThick = 0.3f, CrestPulseDeg = 4f, CrestPulseLen = 0.05f, CrestRecoil = 0.1f, CrestFireLean = 4f;

        /// <summary>
        /// FwdOn decides at descriptor build whether forward fibres are added.
        /// </summary>
        public static bool FwdOn = true;
        public static int FwdSeed = 24, FwdClusters = 13, FwdClustersS = 23, FwdSubs = 2, FwdSubsS = 3;
        public static float FwdLen = 0.95f, FwdLenS = 1.4f, FwdW = 0.11f, FwdWS = 0.105f, FwdBelly = 0.7f, FwdBellyS = 0.55f;
        public static float FwdSideLenK = 0.8f, FwdBackLift = 20f, FwdLift0 = 72f, FwdLift1 = 10f, FwdSplay = 58f, FwdCurl = 0.22f;
        public static float FwdHW = 0.18f, FwdBack = 0.2f, FwdSideDrop = 0.05f, FwdRootUp = 0.04f;
        public static float FwdPitchK = 0.8f, FwdPitchMin = -25f, FwdPitchMax = 32f, FwdSmooth = 9f, FwdFireDrop = 5f, FwdFromK = 0.97f;
        public static float FwdWidthK = 1.45f, FwdThick = 0.3f, FwdFace = 0.35f, FwdCrossDeg = 6f, FwdA0 = 0.45f;
        public static int FwdLead = 4, FwdLeadS = 6;
        public static float FwdLeadU = 0.9f, FwdLeadEl = 66f, FwdLeadSplay = 16f, FwdLeadLen = 1.6f, FwdLeadLenS = 2.1f, FwdLeadW = 1f;
        public static float FwdLeadCurl = 0.25f, FwdLeadUp = 0.06f, FwdLeadBack = 0.12f, FwdLeadShare = 0.5f, FwdLeadCrossDeg = 5f;
        public static float FwdTipScale = 1.05f, FwdLeadElStep = 7f, FwdTipFrom = 0.8f, FwdCamNear = 2.4f;

        /// <summary>
        /// Build the one persistent fibre pool. <paramref name="fan"/> swaps the descriptor seed
        /// (base vs sage crest); index buffers, draw and emit points stay shared.
        /// </summary>
        private void EnsureSpikes(bool fan)
        {
            // The descriptors need the asset data; without it nothing is built and UpdateSpikes
            // keeps returning early.
            if (!NeedleAssets.Ok) return;
            int want = fan ? 1 : 0;
            // Rebuilds only on the first call, on a layout switch or when CrestVersion changes.
            if (spikeLayout == want && spikeGo && crestBuilt == CrestVersion) return;
            spikeLayout = want; crestBuilt = CrestVersion;
            spikes.Clear();
            foreach (var d in CrestDesc(fan)) spikes.Add(new Spike { d = d });
            int N = spikes.Count;
            // Forward and lead indices are collected once per build and read by the emit helpers
            // and logging.
            var fw = new List<int>(); for (int i = 0; i < N; i++) if (spikes[i].d.layer >= 3) fw.Add(i);
            fwdIdx = fw.ToArray();
            var ld = new List<int>(); for (int i = 0; i < N; i++) if (spikes[i].d.layer == 5) ld.Add(i);
            leadIdx = ld.ToArray();
            // Each fibre owns SV consecutive vertices and 36 indices; LV, also 36, doubles as that
            // index count (4 quads * 6 + 4 triangles * 3).
            sv = new Vector3[N * SV]; sn = new Vector3[N * SV];
            var uv = new Vector2[N * SV];
            var tri = new int[N * LV];
            for (int i = 0; i < N; i++)
            {
                int b = i * SV, t = i * LV;
                for (int k = 0; k < 4; k++)
                {
                    int v = b + k * 4;
                    // Near tube: four quads whose v runs from 0 to 0.42, each side a quarter of u,
                    // shifted by 0.071 per fibre.
                    uv[v] = new Vector2(k * .25f + i * .071f, 0); uv[v + 1] = new Vector2(k * .25f + .25f + i * .071f, 0);
                    uv[v + 2] = new Vector2(k * .25f + .25f + i * .071f, .42f); uv[v + 3] = new Vector2(k * .25f + i * .071f, .42f);
                    tri[t++] = v; tri[t++] = v + 1; tri[t++] = v + 2; tri[t++] = v; tri[t++] = v + 2; tri[t++] = v + 3;
                }
                for (int k = 0; k < 4; k++) // far tube of the bundle
                {
                    int v = b + 16 + k * 3;
                    // Far tube: triangles closing at v = 1, with the apex centred in its quarter.
                    uv[v] = new Vector2(k * .25f + i * .071f, .42f); uv[v + 1] = new Vector2(k * .25f + .25f + i * .071f, .42f); uv[v + 2] = new Vector2(k * .25f + .125f + i * .071f, 1);
                    tri[t++] = v; tri[t++] = v + 1; tri[t++] = v + 2;
                }
            }
            // The mesh object is kept across rebuilds and only refilled.
            if (!spikeMesh) { spikeMesh = new Mesh(); spikeMesh.name = "needle21 mane"; spikeMesh.MarkDynamic(); }
            // rebuilt on every layout switch: drop the old buffers before assigning the new sizes
            spikeMesh.Clear();
            spikeMesh.vertices = sv; spikeMesh.normals = sn; spikeMesh.uv = uv; spikeMesh.triangles = tri;
            // World-space vertices, so wide bounds keep the mesh from being culled.
            spikeMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 5000f);
            if (!spikeGo)
            {
                spikeGo = new GameObject("Needle mane");
                spikeGo.AddComponent<MeshFilter>().sharedMesh = spikeMesh;
                spikeGo.AddComponent<MeshRenderer>().sharedMaterial = NeedleAssets.HairMaterial();
                // Hidden until BeginHell activates it.
                spikeGo.SetActive(false);
            }
        }

        /// <summary>
        /// Places the anchor at the head bone, or 0.75 above the feet without one, plus the
        /// layout's anchor offset rotated into presentation space. It also sets frame: the mane
        /// layout looks halfway between Facing and Aim, and the fan layout looks along Facing.
        /// </summary>
        private void Frame()
        {
            var pr = Pres;
            var head = visual ? visual.Bone("2jry00t0 head") : null;
            float[] fr = spikeLayout == 1 ? NeedleAssets.Hair.fanAnchor : NeedleAssets.Hair.maneAnchor;
            Vector3 o = head ? head.position : body.footPosition + Vector3.up * .75f;
            anchor = o + pr.rotation * new Vector3(fr[0], fr[1], fr[2]);
            Vector3 f = Facing.sqrMagnitude > .01f ? Facing : Vector3.forward;
            if (spikeLayout == 0)
            {
                Vector3 aim = Vector3.Slerp(f, Aim.sqrMagnitude > .01f ? Aim.normalized : f, .5f);
                frame = Quaternion.LookRotation(aim, Vector3.up);
                faceRef = frame * Vector3.forward;
            }
            else { frame = Quaternion.LookRotation(f, Vector3.up); faceRef = Vector3.up; }
        }

        /// <summary>
        /// Builds the fibre descriptors from a seeded System.Random, so the same seed and tunables
        /// give the same layout on every build; the sage layout uses the seed plus 100. Each
        /// cluster has one main fibre (layer 1) and subs shorter, thinner companions (layer 2).
        /// Clusters walk along the spine coordinate from CrestS0 to the layout's S1 with jitter,
        /// and alternate sides through a golden-ratio sequence for the across coordinate. Forward
        /// descriptors are appended after the crest when FwdOn is set.
        /// </summary>
        private List<NeedleSpike> CrestDesc(bool s)
        {
            var rng = new System.Random(CrestSeed + (s ? 100 : 0));
            // Uniform float in [a, b) drawn from rng in call order, so adding or removing a call
            // shifts every later value.
            float R(float a, float b) => a + (float)rng.NextDouble() * (b - a);
            var o = new List<NeedleSpike>();
            int clusters = s ? CrestClustersS : CrestClusters;
            int subs = s ? CrestSubsS : CrestSubs;
            float s1 = s ? CrestS1S : CrestS1, len = s ? CrestLenS : CrestLen, wd = s ? CrestWS : CrestW, bel = s ? CrestBellyS : CrestBelly;
            for (int i = 0; i < clusters; i++)
            {
                // Cluster i falls in the i-th of equal slots along the spine, jittered between 0.2
                // and 0.8 of the slot.
                float k = (i + R(.2f, .8f)) / clusters;
                float sSk = Mathf.Lerp(CrestS0, s1, k);
                // The golden-ratio step 0.618 spreads successive clusters across -1..1 without
                // runs on one side; cluster 0 sits at 0.31 * 2 - 1 = -0.38.
                float sComb = Mathf.Repeat(i * 0.618034f + .31f, 1f) * 2f - 1f;
                sComb = Mathf.Clamp(sComb + R(-.08f, .08f), -1f, 1f);
                float sAbs = Mathf.Abs(sComb);
                // The length taper along the spine peaks at k = CrestPeak: it is CrestEndLenK
                // (0.62) at both ends and 1 at k = 0.35.
                float taper = k < CrestPeak ? Mathf.Lerp(CrestEndLenK, 1f, k / CrestPeak) : Mathf.Lerp(1f, CrestEndLenK, (k - CrestPeak) / (1f - CrestPeak));
                // Side fibres shorten toward CrestSideLenK with |comb|^1.3, down to 0.6 at the
                // very edge.
                float l = len * taper * Mathf.Lerp(1f, CrestSideLenK, Mathf.Pow(sAbs, 1.3f)) * R(.92f, 1.08f);
                // Tilt back from vertical grows from 14 to 58 degrees along the spine, plus 8 for
                // sage.
                float tilt = Mathf.Lerp(CrestTilt0, CrestTilt1, k) + (s ? CrestTiltAddS : 0f) + R(-4, 4);
                float splay = sComb * CrestSplay + R(-3, 3);
                // UpdateSpikes reads r[0] as the spine coordinate, r[1] as the across coordinate
                // and r[2] as a lift, and d[0] and d[1] as tilt and splay in degrees.
                o.Add(new NeedleSpike { r = new float[] { sSk, sComb, 0f }, d = new float[] { tilt, splay, 3f }, l = l, w = wd * Mathf.Lerp(1f, 0.82f, sAbs) * R(.9f, 1.10f), roll = R(-.35f, .35f), bend = R(-.03f, .03f), layer = 1, m = bel, c = new float[3] });
                for (int j = 0; j < subs; j++)
                    o.Add(new NeedleSpike { r = new float[] { sSk + R(-.035f, .035f), Mathf.Clamp(sComb + R(-.14f, .14f), -1.1f, 1.1f), R(-.01f, .02f) }, d = new float[] { tilt + R(-8, 8), splay + R(-9, 9), 3f }, l = l * R(.6f, .86f), w = wd * R(.42f, .62f), roll = R(-.6f, .6f), bend = R(-.05f, .05f), layer = 2, m = bel * .9f, c = new float[] { 0, 0, 0 } });
            }
            if (FwdOn) FwdDesc(o, s);
            return o;
        }

        // -------------------------------------------------- forward fibres (layers 3, 4 + lead 5)
        private void FwdDesc(List<NeedleSpike> o, bool s)
        {
            // Separate seed, so changing the forward tunables does not reshuffle the crest.
            var rng = new System.Random(FwdSeed + (s ? 100 : 0));
            float R(float a, float b) => a + (float)rng.NextDouble() * (b - a);
            int n = s ? FwdClustersS : FwdClusters;
            int subs = s ? FwdSubsS : FwdSubs;
            float len = s ? FwdLenS : FwdLen, wd = s ? FwdWS : FwdW, bel = s ? FwdBellyS : FwdBelly;
            for (int i = 0; i < n; i++)
            {
                // Clusters spread evenly across -1..1; with 13 clusters the first sits at about
                // -0.92.
                float v = n > 1 ? Mathf.Lerp(-1f, 1f, (i + .5f) / n) : 0f;
                v = Mathf.Clamp(v + R(-.06f, .06f), -1f, 1f);
                float va = Mathf.Abs(v);
                // Golden-ratio value in 0..1, used as the root's back offset and also to shorten
                // and lift the fibre.
                float taper = Mathf.Repeat(i * 0.618034f + .17f, 1f);

                float l = len * Mathf.Lerp(1f, FwdSideLenK, va) * Mathf.Lerp(1f, 0.82f, taper) * R(.9f, 1.1f);
                // Elevation is 72 degrees at the centre, falling to 10 at the edges, and raised by
                // up to 20 for fibres rooted further back. The first base cluster at v ≈ -0.92,
                // with taper 0.17, gets about 19 degrees before jitter.
                float lift = Mathf.Lerp(FwdLift0, FwdLift1, Mathf.Pow(va, 1.2f)) + taper * FwdBackLift + R(-4, 4);
                float splay = v * FwdSplay + R(-3, 3);
                o.Add(new NeedleSpike{
                    r = new float[] { taper, v, 0f }, d = new float[] { lift, splay, 0f },
                    l = l, w = wd * Mathf.Lerp(1f, 0.85f, va) * R(.9f, 1.1f),
                    roll = R(-.3f, .3f), bend = R(-.03f, .03f), layer = 3, m = bel, c = new float[3] });
                for (int j = 0; j < subs; j++)
                    o.Add(new NeedleSpike{
                        r = new float[] { Mathf.Clamp01(taper + R(-.15f, .15f)), Mathf.Clamp(v + R(-.12f, .12f), -1.1f, 1.1f), R(-.01f, .02f) },
                        d = new float[] { lift + R(-7, 7), splay + R(-8, 8), 0f }, l = l * R(.6f, .86f), w = wd * R(.42f, .62f),
                        roll = R(-.6f, .6f), bend = R(-.05f, .05f), layer = 4, m = bel * .9f, c = new float[] { 0, 0, 0 } });
            }

            // lead fibres (layer 5): spread across the fan, alternating elevation, each with its own tip prism
            int ln = s ? FwdLeadS : FwdLead;
            // Lead fibres spread evenly across -FwdLeadU..FwdLeadU, with a random back offset and
            // an elevation zigzag around FwdLeadEl.
            for (int j = 0; j < ln; j++)
            {
                float sLd = ln > 1 ? Mathf.Lerp(-FwdLeadU, FwdLeadU, (float)j / (ln - 1)) : 0f;
                float rLd = R(0f, 1f);
                // Even j go up by FwdLeadElStep and odd j go down. With more than four leads only
                // every third keeps the full step, so six leads get +7, -3.5, +3.5, -7, +3.5, -3.5
                // degrees.
                float zig = (j % 2 == 0 ? 1f : -1f) * FwdLeadElStep * (ln > 4 ? (j % 3 == 0 ? 1f : .5f) : 1f);
                o.Add(new NeedleSpike {
                    r = new float[] { rLd, sLd, 0f }, d = new float[] { FwdLeadEl + zig + R(-2, 2), sLd * FwdLeadSplay + R(-2, 2), 0f },
                    l = (s ? FwdLeadLenS : FwdLeadLen) * R(.94f, 1.06f), w = wd * FwdLeadW * R(.95f, 1.05f),
                    roll = R(-.2f, .2f), bend = R(-.02f, .02f), layer = 5, m = bel, c = new float[3] });
            }
        }

        /// <summary>
        /// Diagnostic log of the forward fan. It reports counts and the mean main-fibre length, and
        /// the furthest tip reach ahead, above and sideways measured from cHead. With a camera it
        /// adds the screen-space tip heights and the tip nearest the screen centre. Values start at
        /// ±9 sentinels, which appear in the output when no tip qualifies.
        /// </summary>
        private void FwdLog()
        {
            if (fwdIdx.Length == 0 || !cHeadOk) return;
            int n3 = 0; float sumLen = 0f;
            float reach = -9f, up = -9f, wMin = 9f, wMax = -9f, yMax = -9f, cross = 9f, crestMax = -9f;
            var cam = Cel.View();
            foreach (int i in fwdIdx)
            {
                var sp = spikes[i];
                if (sp.d.layer == 3) { n3++; sumLen += sp.d.l; }
                var o = sp.tip - cHead;
                reach = Mathf.Max(reach, Vector3.Dot(o, fwdF));
                up = Mathf.Max(up, Vector3.Dot(o, Vector3.up));
                float sd = Vector3.Dot(o, Vector3.Cross(Vector3.up, fwdF).normalized);
                wMin = Mathf.Min(wMin, sd); wMax = Mathf.Max(wMax, sd);
                // Viewport points behind the camera (z ≤ 0) are skipped. The crosshair distance
                // scales y by height over width, so it is measured in screen-width units.
                if (cam) { var v = cam.WorldToViewportPoint(sp.tip); if (v.z > 0) { yMax = Mathf.Max(yMax, v.y); cross = Mathf.Min(cross, new Vector2(v.x - .5f, (v.y - .5f) * cam.pixelHeight / Mathf.Max(1, cam.pixelWidth)).magnitude); } }
            }
            if (cam) foreach (var sp in spikes) if (sp.d.layer < 3) { var v = cam.WorldToViewportPoint(sp.tip); if (v.z > 0) crestMax = Mathf.Max(crestMax, v.y); }
            float leadMax = -9f;
            if (cam) foreach (int i in leadIdx) { var v = cam.WorldToViewportPoint(spikes[i].tip); if (v.z > 0) leadMax = Mathf.Max(leadMax, v.y); }
            Plugin.Instance.Log.LogInfo($"NEEDLE24 lead screenYmax={leadMax:0.000} n={leadIdx.Length}");
            Plugin.Instance.Log.LogInfo($"NEEDLE24 fwd {(sage ? "sage" : "base")} blades={fwdIdx.Length} clusters={n3} meanLen={(n3 > 0 ? sumLen / n3 : 0f):0.00} reachAhead={reach:0.00} upAboveHead={up:0.00} width={wMax - wMin:0.00} aimPitch={Mathf.Asin(Mathf.Clamp(Aim.normalized.y, -1f, 1f)) * 57.29578f:0} hairPitch={Mathf.Asin(Mathf.Clamp(fwdF.y, -1f, 1f)) * 57.29578f:0} screenTipYmax={yMax:0.000} crestTipYmax={crestMax:0.000} tipToCrosshairMin={cross:0.000} firing={firing}");
        }

        /// <summary>
        /// Unit direction for the forward fan: the horizontal heading of Aim (else Facing, else
        /// world forward), tilted by the aim's pitch times FwdPitchK and clamped to
        /// FwdPitchMin..FwdPitchMax. Aiming 45 degrees up gives 36, clamped to 32; aiming 20 down
        /// gives -16.
        /// </summary>
        private Vector3 FwdTarget()
        {
            Vector3 d = Aim.sqrMagnitude > .01f ? Aim.normalized : (Facing.sqrMagnitude > .01f ? Facing : Vector3.forward);
            Vector3 f = Vector3.ProjectOnPlane(d, Vector3.up);
            // Aiming straight up or down leaves no horizontal heading, so Facing is used instead.
            if (f.sqrMagnitude < 1e-4f) f = Facing.sqrMagnitude > .01f ? Facing : Vector3.forward;
            f.Normalize();
            float pitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(d.y, -1f, 1f)) * Mathf.Rad2Deg * FwdPitchK, FwdPitchMin, FwdPitchMax) * Mathf.Deg2Rad;
            return (f * Mathf.Cos(pitch) + Vector3.up * Mathf.Sin(pitch)).normalized;
        }

        // ----------------------------------------------- crest mantle frame (bone-derived)

        private void CrestFrame()
        {
            // The crest frame is built on the mantle. Up blends the body's up axis with world up
            // by CrestWorldUp (half and half by default), and the tail axis is flattened into the
            // plane normal to that up. cHead sits CrestHeadFwd ahead of the head bone, away from
            // the neck, and CrestHeadLift above it.
            MantleFrame();
            cHeadOk = false;
            if (!mOk) return;
            cUp = (mUp * (1f - CrestWorldUp) + Vector3.up * CrestWorldUp).normalized;
            cTail = Vector3.ProjectOnPlane(mTail, cUp); cTail = cTail.sqrMagnitude > 1e-4f ? cTail.normalized : mTail;
            var head = visual.Bone("2jry00t0 head");
            if (head)
            {
                Vector3 toFace = head.position - mN; toFace = toFace.sqrMagnitude > 1e-4f ? toFace.normalized : -cTail;
                cHead = head.position + toFace * CrestHeadFwd + cUp * CrestHeadLift; cHeadOk = true;
            }
        }

        /// <summary>
        /// Root for a crest fibre at spine coordinate s, across coordinate u (about -1..1) and
        /// lift. The half width is CrestHW0 ahead of the neck and widens to CrestHW1 by s = 0.3.
        /// For s below 0 the centreline runs from just above the neck to cHead and reaches cHead at
        /// s = CrestS0 (-0.32), so s = -0.16 lands halfway. Otherwise it follows SpineAt, lifted by
        /// CrestLift.
        /// </summary>
        private Vector3 CrestRoot(float s, float u, float lift)
        {
            // centreline: from the neck toward the head for s < 0, else down the spine (neck .. pelvis)
            float half = s < 0f ? CrestHW0 : Mathf.Lerp(CrestHW0, CrestHW1, Mathf.Clamp01(s / .3f));
            Vector3 spine;
            if (s < 0f && cHeadOk)
            {
                float k = Mathf.Clamp01(-s / Mathf.Max(.01f, -CrestS0));
                spine = Vector3.Lerp(mN + mUp * CrestLift, cHead, k);
            }
            else spine = SpineAt(s) + mUp * CrestLift;
            return spine + mRight * (u * half) + cUp * lift;
        }

        /// <summary>
        /// Builds the mantle frame from six bones and leaves mOk false if any is missing. The right
        /// axis runs from the left to the right upper arm and is flipped to agree with the
        /// presentation's right. Tail runs from neck to pelvis, and up is their cross product,
        /// flipped to point upward. Degenerate spans fall back to presentation axes.
        /// </summary>
        private void MantleFrame()
        {
            mOk = false;
            if (!visual) return;
            Transform neck = visual.Bone("2jry00t0 neck"), spine1 = visual.Bone("2jry00t0 spine1"), spine3 = visual.Bone("2jry00t0 spine");
            Transform pel = visual.Bone("2jry00t0 pelvis"), al = visual.Bone("2jry00t0 l upperarm"), ar = visual.Bone("2jry00t0 r upperarm");
            if (!neck || !spine1 || !spine3 || !pel || !al || !ar) return;
            mN = neck.position; mS1 = spine1.position; mS = spine3.position; mP = pel.position;
            var pr = Pres;
            mRight = ar.position - al.position; mHalf = mRight.magnitude * .5f;
            if (mRight.sqrMagnitude < 1e-4f) mRight = pr.right;
            mRight.Normalize(); if (Vector3.Dot(mRight, pr.right) < 0f) mRight = -mRight;
            mTail = mP - mN; if (mTail.sqrMagnitude < 1e-4f) mTail = -pr.forward; mTail.Normalize();
            mUp = Vector3.Cross(mRight, mTail).normalized; if (mUp.y < 0f) mUp = -mUp;
            mOk = true;
        }

        /// <summary>
        /// Point on the spine polyline. s in 0..1 is split into thirds: neck to spine1, spine1 to
        /// spine, spine to pelvis; s = 0.5 is the midpoint of the middle segment. Negative s
        /// extends past the neck along the spine1-to-neck direction by -s units, and s above 1
        /// clamps to the pelvis.
        /// </summary>
        private Vector3 SpineAt(float s)
        {
            if (s < 0f) return mN + (mN - mS1).normalized * -s;
            float u = Mathf.Clamp01(s) * 3f;
            if (u < 1f) return Vector3.Lerp(mN, mS1, u);
            if (u < 2f) return Vector3.Lerp(mS1, mS, u - 1f);
            return Vector3.Lerp(mS, mP, u - 2f);
        }

        /// <summary>
        /// Emit point when forward fibres exist but none is grown: 0.35 ahead of cHead along the
        /// fan with 0.08 jitter, or 0.3 ahead of the anchor when there is no crest frame.
        /// </summary>
        private Vector3 FwdFallback()
        {
            if (!cHeadOk) return anchor + Facing * .3f;
            return cHead + fwdF * .35f + Random.insideUnitSphere * .08f;
        }

        /// <summary>
        /// Picks a grown forward fibre to emit from and marks its recoil. With probability
        /// FwdLeadShare it first tries the lead fibres in turn. Otherwise, or when no lead is at
        /// least 98% grown, it strides through all forward fibres. The point is FwdFromK (97%) of
        /// the way from root to tip, plus jitter. Returns false with p at zero when nothing is
        /// grown.
        /// </summary>
        private bool FwdFrom(out Vector3 p, float jitter)
        {
            p = Vector3.zero; int n = fwdIdx.Length; if (n == 0) return false;
            if (leadIdx.Length > 0 && Random.value < FwdLeadShare)
            {
                for (int a = 0; a < leadIdx.Length; a++)
                {
                    leadCursor = (leadCursor + 1) % leadIdx.Length;
                    var lds = spikes[leadIdx[leadCursor]];
                    if (lds.e < .98f) continue;
                    lds.recoilAt = Time.time;
                    p = Vector3.Lerp(lds.root, lds.tip, FwdFromK) + (jitter > 0 ? Random.insideUnitSphere * jitter : Vector3.zero);
                    return true;
                }
            }
            for (int a = 0; a < n; a++)
            {
                // A stride of 7 (3 for seven fibres or fewer) scatters successive shots across the
                // fan; each wrap steps one further, so a fan whose size the stride divides is still
                // covered whole.
                int stride = n > 7 ? 7 : 3;
                // With 14 fibres and the cursor at 0, it runs 7, 1 (7 + 7 + 1 wraps to 1), 8, 2,
                // 9, ... and so visits all 14.
                fwdCursor = fwdCursor + stride >= n ? (fwdCursor + stride + 1) % n : fwdCursor + stride;
                var s = spikes[fwdIdx[fwdCursor]];
                if (s.e < .98f) continue;
                s.recoilAt = Time.time;
                p = Vector3.Lerp(s.root, s.tip, FwdFromK) + (jitter > 0 ? Random.insideUnitSphere * jitter : Vector3.zero);
                return true;
            }
            return false;
        }

        /// <summary>Emit origin on a grown fibre: the forward fan first, else the crest.</summary>
        private Vector3 TipFrom()
        {
            // Jitter-free emit point. It uses a grown forward fibre, or the forward fallback when
            // forward fibres exist. Only a layout without forward fibres uses the crest: the
            // cursor steps by 5, needs more than 60% growth and returns the point CrestFromK (88%)
            // along the fibre. With nothing grown it returns the anchor.
            if (FwdFrom(out var fp, 0f)) return fp;
            if (fwdIdx.Length > 0) return FwdFallback();
            // crest fallback when there are no forward fibres
            int n = spikes.Count;
            for (int tries = 0; tries < n; tries++)
            {
                needleCursor = (needleCursor + 5) % n;
                var s = spikes[needleCursor];
                if (s.d.layer < 1 || s.e <= .6f) continue;
                s.recoilAt = Time.time;
                return Vector3.Lerp(s.root, s.tip, CrestFromK);
            }
            return anchor;
        }

        /// <summary>
        /// Emit origin for Needle. Under sage, a ToadShare (0.15) fraction of shots leave from a
        /// toad head when a toad beat happened within the last 0.09 s, taking the head whose beat
        /// is newer. Otherwise it follows TipFrom's order with 0.03 jitter and a crest stride of 7,
        /// and falls back to a randomised point around the anchor.
        /// </summary>
        private Vector3 CrestFrom()
        {
            float t = Time.time;
            if (sage && Random.value < ToadShare && t - Mathf.Max(fskAt, simAt) < .09f && visual && visual.sage)
            {
                var hb = visual.sage.FindBone("2jrv00t0 " + (fskAt > simAt ? "fsk" : "sim") + "_head");
                if (hb) return hb.position + Facing * .12f;
            }
            if (FwdFrom(out var fp, .03f)) return fp;
            if (fwdIdx.Length > 0) return FwdFallback();
            int n = spikes.Count;
            for (int tries = 0; tries < n; tries++)
            {
                needleCursor = (needleCursor + 7) % n;
                var s = spikes[needleCursor];
                if (s.d.layer < 1 || s.e <= .6f) continue;
                s.recoilAt = t;
                return Vector3.Lerp(s.root, s.tip, CrestFromK) + Random.insideUnitSphere * .04f;
            }
            return anchor + Facing * .25f + Vector3.up * .15f + Random.insideUnitSphere * .22f;
        }
        // ----------------------------------- sage: share of shots that start at a toad head

        public static float ToadShare = 0.15f;
        /// <summary>
        /// StreakVel and StreakLen are also the stretch scales EnsureFx sets on the streak
        /// renderer, and the muzzle offsets in Volley and Needle are computed from them.
        /// </summary>
        public static float StreakW = 0.045f, SageStreakW = 0.05f, StreakVel = .0105f, StreakLen = 1.2f;
        /// <summary>
        /// Streak counts per toad shot.
        /// </summary>
        public static int ToadNeedles = 3, ToadSpears = 2;
        public static float ToadSpearLen = 6.5f, ToadSpearW = 0.035f;

        /// <summary>Volley cosmetics: marks the volley time; under sage the toad heads alternate and the firing one flashes.</summary>
        public void Volley(int count)
        {
            // Stamps the volley time, which drives the fibre pulse in UpdateSpikes. The toad part
            // runs only for the fan layout under sage with the toad rig present. Each call bumps
            // beat: even beats stamp fskAt and fire from the fsk head, odd beats stamp simAt and
            // use the sim head, so shots alternate.
            volleyAt = Time.time;
            if (spikeLayout != 1 || !sage || !visual || !visual.sage) return;
            beat++;
            bool sim = beat % 2 == 0;
            if (sim) fskAt = Time.time; else simAt = Time.time;
            var hb = visual.sage.FindBone("2jrv00t0 " + (sim ? "fsk" : "sim") + "_head");
            if (!hb || !fxGo) return;
            // toad shot: a ring of sparks, two core flashes, then spear and needle streaks from the head
            Vector3 f = hb.position + Facing * .14f;
            Vector3 ax = Aim.sqrMagnitude > .01f ? Aim.normalized : Facing;
            // Orthonormal basis around the aim for the spark ring: rt to the side, up
            // perpendicular to both.
            Vector3 rt = Vector3.Cross(ax, Vector3.up).normalized, up = Vector3.Cross(rt, ax);
            for (int a = 0; a < 10; a++)
            {
                float an = a / 10f * Mathf.PI * 2f;
                Vector3 rr = rt * Mathf.Cos(an) + up * Mathf.Sin(an);
                // Ten sparks in a ring, flying outward at 2.6 to 3.6 and forward at 2.2.
                sparks.Emit(new ParticleSystem.EmitParams { position = f + rr * .05f, velocity = rr * UnityEngine.Random.Range(2.6f, 3.6f) + ax * 2.2f, startLifetime = .16f, startSize = .07f, startColor = new Color(1f, .72f, .3f, .85f) }, 1);
            }
            for (int rep = 0; rep < 2; rep++)
                cores.Emit(new ParticleSystem.EmitParams { position = f + Random.insideUnitSphere * .05f, velocity = (ax + Random.insideUnitSphere * .04f).normalized * CoreSpeed, startLifetime = .07f, startSize = CoreSize * 1.1f, startColor = new Color(1f, .86f, .6f, 1f) }, 1);
            for (int i = 0; i < ToadSpears; i++) // decorative streaks, no damage
            {
                Vector3 di = (ax + Random.insideUnitSphere * .03f).normalized;
                // The streak centre is moved forward by half its stretched length (speed *
                // StreakVel + width * StreakLen), so its tail starts at the head: 360 * 0.0105 +
                // 0.05 * 1.2 = 3.84, half of which is 1.92.
                float back = .5f * (SageSpeed * StreakVel + SageStreakW * StreakLen);
                streaks.Emit(new ParticleSystem.EmitParams { position = f + di * back + Random.insideUnitSphere * .03f, velocity = di * SageSpeed, startLifetime = .12f + i * .02f, startSize = SageStreakW * .9f, startColor = new Color(1f, .95f, .85f, .95f) }, 1);
            }
            for (int i = 0; i < ToadNeedles; i++) // toad needles: straight lines
            {
                Vector3 di = (ax + Random.insideUnitSphere * .035f).normalized;
                float back = .5f * (SageSpeed * StreakVel + SageStreakW * StreakLen);
                streaks.Emit(new ParticleSystem.EmitParams { position = f + di * back + Random.insideUnitSphere * .03f, velocity = di * SageSpeed, startLifetime = .12f, startSize = SageStreakW, startColor = new Color(1f, .9f, .7f, .95f) }, 1);
            }
        }

        public static float ToadGlow = .6f, ToadGlowBeat = .55f;

        /// <summary>
        /// Sets the toads' emission through a property block, leaving the shared materials
        /// untouched. Renderers and their original emission colours are collected once. While
        /// active the colour is warm white times (ToadGlow + ToadGlowBeat * beat) * assist: 1.15
        /// right after a beat at full assist, 0.36 idle at assist 0.6. On switching off the
        /// original colours are written back once, and later calls return early.
        /// </summary>
        private void ToadGlowUpdate(float assist)
        {
            if (!visual || !visual.sage) return;
            if (toadR == null)
            {
                var list = new List<Renderer>();
                // Inactive children are included, so the list is complete even while the sage rig
                // is hidden.
                foreach (var r in ((Component)visual.sage).GetComponentsInChildren<Renderer>(true))
                    if (r.name.Contains("2fskbody") || r.name.Contains("2simbody")) list.Add(r);
                toadR = list.ToArray(); toadEm0 = new Color[toadR.Length];
                for (int i = 0; i < toadR.Length; i++) { var m = toadR[i].sharedMaterial; toadEm0[i] = m && m.HasProperty("_EmColor") ? m.GetColor("_EmColor") : Color.black; }
                toadMpb = new MaterialPropertyBlock();
            }
            bool active = assist > .001f && ((Component)visual.sage).gameObject.activeInHierarchy;
            if (!active && !toadGlowOn) return;
            for (int i = 0; i < toadR.Length; i++)
            {
                var r = toadR[i]; if (!r) continue;
                r.GetPropertyBlock(toadMpb);
                if (active)
                {
                    var m = r.sharedMaterial;
                    // Each toad pulses with its own beat, chosen by renderer name.
                    float b = ((Component)r).name.Contains("2fsk") ? BeatFsk : BeatSim;
                    float gg = (ToadGlow + ToadGlowBeat * b) * assist;
                    if (m && m.mainTexture) toadMpb.SetTexture("_EmTex", m.mainTexture);
                    toadMpb.SetColor("_EmColor", new Color(1f, .95f, .88f) * gg);
                    toadMpb.SetFloat("_EmPower", 1f);
                }
                else toadMpb.SetColor("_EmColor", toadEm0[i]);
                r.SetPropertyBlock(toadMpb);
            }
            toadGlowOn = active;
        }

        /// <summary>
        /// Beat pulse: 1 at the toad's last shot, decaying as exp(-9 t), about 0.41 after 0.1 s.
        /// </summary>
        public float BeatFsk => Mathf.Exp(-(Time.time - fskAt) * 9f);
        public float BeatSim => Mathf.Exp(-(Time.time - simAt) * 9f);

        /// <summary>Per-pierce spark spray (3 soft sparks), one per hit enemy.</summary>
        public void Pierce(Vector3 p, Vector3 dir)
        {
            // Three sparks per call, biased along dir; does nothing until EnsureFx has run.
            if (!sparks) return;
            for (int i = 0; i < 3; i++)
                sparks.Emit(new ParticleSystem.EmitParams { position = p, velocity = (dir * .6f + Random.insideUnitSphere).normalized * Random.Range(2f, 5f), startLifetime = .14f, startSize = Random.Range(.04f, .07f), startColor = new Color(1f, .97f, .9f, .6f) }, 1);
        }

        public static float ToadLightRange = 1.4f, ToadLightBase = 3f, ToadLightBeat = 3f;

        /// <summary>Warm light at each toad head, pulsing with the shot beat.</summary>
        private void ToadLights(float assist)
        {
            // Turns the lights off, without destroying them, when there is no assist or the sage
            // rig is inactive. Otherwise each toad head gets a shadowless warm point light 0.32
            // behind it and 0.22 up, with intensity (ToadLightBase + ToadLightBeat * beat) *
            // assist, so 6 right after a shot at full assist.
            if (assist <= .001f || !visual || !visual.sage || !((Component)visual.sage).gameObject.activeInHierarchy)
            {
                if (toadLights != null) foreach (var li in toadLights) if (li) li.enabled = false;
                return;
            }
            if (toadLights == null) toadLights = new Light[2];
            for (int i = 0; i < 2; i++)
            {
                var hb = visual.sage.FindBone("2jrv00t0 " + (i == 0 ? "fsk" : "sim") + "_head");
                if (!hb) continue;
                if (!toadLights[i])
                {
                    var go = new GameObject("Needle22 toad light");
                    toadLights[i] = go.AddComponent<Light>(); toadLights[i].type = LightType.Point;
                    toadLights[i].shadows = LightShadows.None; toadLights[i].color = new Color(1f, .86f, .66f);
                }
                var li = toadLights[i];
                li.enabled = true;
                li.transform.position = hb.position - Facing * .32f + Vector3.up * .22f;
                li.range = ToadLightRange;
                li.intensity = (ToadLightBase + ToadLightBeat * (i == 0 ? BeatFsk : BeatSim)) * assist;
            }
        }

        /// <summary>
        /// Ponytail scale while the fibres are out.
        /// </summary>
        public static float PonyK = 0.3f;

        /// <summary>
        /// Per-frame fibre pass. It refreshes the anchor and crest frames, advances each fibre's
        /// envelope, computes root, direction and length, and writes the blade through Blade.
        /// Forward fibres (layer 3 and up) share one eased forward frame around the head; crest
        /// fibres root along the spine mantle. A lead fibre adds its tip prism right after its
        /// blade is written, because LeadTip reads that blade's vertices back. When every envelope
        /// has reached its end, the state moves from In to Steady or from Out to Off.
        /// </summary>
        private void UpdateSpikes()
        {
            if (!spikeGo) return;
            bool on = spm != SpikeState.Off;
            if (spikeGo.activeSelf != on) spikeGo.SetActive(on);
            // The lead-tip mesh is hidden together with the fibres.
            if (!on) { if (tipGo && tipGo.activeSelf) tipGo.SetActive(false); return; }

            Frame();
            float t = Time.time - spmAt, now = Time.time;
            // grounded blades clamp to the feet + this margin (no sinking into floors)
            float ground = body ? body.footPosition.y + GroundGap : -1e9f;
            bool all = true;
            CrestFrame();
            // Crest blades face between the shoulder axis and the tail, CrestFace (35%) of the way
            // toward the tail.
            faceRef = mOk ? Vector3.Lerp(mRight, cTail, CrestFace).normalized : Vector3.right;
            // Pulse drive: 1 at a volley while firing, decaying as exp(-12 t); 0 when not firing.
            float emDrive = (firing ? Mathf.Exp(-(now - volleyAt) * 12f) : 0f);
            // Half-width limit of the crest: half the shoulder span times CrestWidthK.
            float wx = mHalf * CrestWidthK;
            // Number of samples in the camera check along a forward fibre (10).
            const int RC = RH;

            // ---------------- FORWARD fibres (layers 3-5): one shared frame ----------------
            Vector3 tgt = FwdTarget();
            // The first frame snaps; later frames ease with a frame-rate independent factor 1 -
            // exp(-9 dt), about 0.14 at 60 fps.
            if (!fwdInit) { fwdF = tgt; fwdInit = true; }
            else fwdF = Vector3.Slerp(fwdF, tgt, 1f - Mathf.Exp(-FwdSmooth * Mathf.Min(Time.deltaTime, .1f))).normalized;
            // The fan's up axis is world up made perpendicular to the fan, and its side axis is up
            // crossed with forward.
            Vector3 fwdU = Vector3.ProjectOnPlane(Vector3.up, fwdF).normalized;
            Vector3 fwdS = Vector3.Cross(fwdU, fwdF).normalized;
            float hwf = mHalf * FwdWidthK;
            var camF = Cel.View();
            bool hasCamF = camF;
            Vector3 camPosF = hasCamF ? camF.transform.position : Vector3.zero;
            Vector3 camFwdF = hasCamF ? camF.transform.forward : Vector3.forward;

            for (int i = 0; i < spikes.Count; i++)
            {
                var sp = spikes[i]; var d = sp.d;
                // per-fibre stream envelope
                if (spm == SpikeState.In)
                {
                    // Each fibre starts after its delay and smoothsteps to full over Stream
                    // seconds (0.3).
                    float a = Mathf.Clamp01((t - sp.delay) / Stream); sp.e = a * a * (3 - 2 * a);
                    if (sp.e < 1f) all = false;
                }
                else if (spm == SpikeState.Out) { sp.e = Mathf.MoveTowards(sp.e, 0f, Time.deltaTime / .26f); if (sp.e > 0f) all = false; }
                else if (spm == SpikeState.Steady) sp.e = 1f;

                if (d.layer >= 3)
                {
                    // forward fibres: rooted around the head, aimed along the smoothed forward frame,
                    // sideways reach clamped to the fan width, shortened where they would cross the view
                    if (!mOk || !cHeadOk) { sp.root = anchor; sp.tip = anchor; sp.e = 0; Blade(i, anchor, Vector3.up, 0, 0, 0, 0, ground, Vector3.zero, .66f, Vector3.up, FwdThick); continue; }
                    float sd = d.r[0], sc = d.r[1]; bool lead = d.layer == 5;
                    // Roots spread across the head by the across coordinate and move back along
                    // the tail and up. Main and sub fibres also drop at the sides by FwdSideDrop *
                    // sc^2; leads use their own back and up offsets.
                    Vector3 headroot = lead ? cHead + fwdS * (sc * FwdHW) + cTail * (sd * FwdLeadBack) + cUp * FwdLeadUp
                        : cHead + fwdS * (sc * FwdHW) + cTail * ((FwdA0 + (1f - FwdA0) * sd) * FwdBack) + cUp * (d.r[2] + FwdRootUp - FwdSideDrop * sc * sc);
                    // Under sage each side pulses with its toad's beat at 70% (a positive across
                    // coordinate takes the fsk beat) whenever that is stronger than the volley
                    // drive.
                    float eD = sage ? Mathf.Max(emDrive, ((sc > 0 ? BeatFsk : BeatSim) * .7f)) : emDrive;
                    // Elevation drops by FwdFireDrop degrees while firing.
                    float psi = (d.d[0] - (firing ? FwdFireDrop : 0f)) * .017453292f;
                    // Length grows by CrestPulseLen with the pulse and drops by CrestRecoil (10%)
                    // right after this fibre emits, recovering as exp(-14 t).
                    float L = d.l * (1f + CrestPulseLen * eD) * (1f - CrestRecoil * Mathf.Exp(-(now - sp.recoilAt) * 14f));
                    float th = d.d[1] * .017453292f;
                    float lat = sc * FwdHW + L * Mathf.Sin(th) * Mathf.Cos(psi);
                    // If the tip would land beyond the fan's half width hwf, the splay is solved
                    // so that the sideways offset lands on the edge; cos psi is floored at 0.2 to
                    // keep the ratio bounded.
                    if (Mathf.Abs(lat) > hwf && L > .01f)
                        th = Mathf.Asin(Mathf.Clamp((Mathf.Sign(lat) * hwf - sc * FwdHW) / (L * Mathf.Max(.2f, Mathf.Cos(psi))), -1f, 1f));
                    Vector3 fw0 = fwdF * Mathf.Cos(th) + fwdS * Mathf.Sin(th); fw0 = fw0.normalized;
                    Vector3 dir = (fw0 * Mathf.Cos(psi) + fwdU * Mathf.Sin(psi)).normalized;
                    // Curl pulls the tip back toward the flattened heading fw0, more strongly for
                    // leads.
                    Vector3 curl = (fw0 - dir) * (lead ? FwdLeadCurl : FwdCurl);
                    if (camF && L > .05f)
                    {
                        Vector3 cd = dir + curl;
                        float k = .3f;
                        // Scans from the tip (fraction 1) down to 0.3 for the furthest sample that
                        // is both at least FwdCrossDeg off the camera's view axis and FwdCamNear
                        // away. If none qualifies, the fibre is cut to 30%.
                        for (int s0 = RC; s0 >= 3; s0--)
                        {
                            float su = s0 / (float)RC;
                            Vector3 pncam = headroot + cd * (L * su) - camPosF;
                            if (Vector3.Angle(pncam, camFwdF) >= (lead ? FwdLeadCrossDeg : FwdCrossDeg) && pncam.magnitude >= FwdCamNear) { k = su; break; }
                        }
                        // The cut eases at 3 per second, so fibres do not pop as the camera moves.
                        sp.camK = Mathf.MoveTowards(sp.camK, k, Time.deltaTime * 3f);
                        L *= sp.camK;
                    }
                    // root keeps the target root even while streaming, because the emit helpers
                    // read it.
                    sp.root = headroot;
                    if (spm == SpikeState.In && sp.streamed)
                    {
                        // Streamed fibres fly out of their shell point: root and direction blend
                        // from the start values, and length grows from 0.15.
                        headroot = Vector3.Lerp(sp.startRoot, headroot, sp.e);
                        dir = Vector3.Slerp(sp.startDir, dir, sp.e).normalized;
                        L = Mathf.Lerp(.15f, L, sp.e);
                    }
                    else if (spm != SpikeState.Steady) L *= sp.e;
                    // During Out the width shrinks with the envelope but not below 30%.
                    Blade(i, headroot, dir, L, d.w * (spm == SpikeState.Out ? Mathf.Max(.3f, sp.e) : 1f), d.roll, d.bend, ground, curl, d.m > 0 ? d.m : .66f, (fwdS * (1f - FwdFace) + fwdU * FwdFace).normalized, FwdThick);
                    // Must follow Blade for this index, because LeadTip reads the blade back from
                    // sv.
                    if (lead) LeadTip(i);
                    continue;
                }

                // crest layers: rooted along the spine mantle
                Vector3 root, dirC; float lc;
                if (mOk)
                {
                    float s = d.r[0], comb = d.r[1];
                    float hw = s < 0 ? CrestHW0 : Mathf.Lerp(CrestHW0, CrestHW1, Mathf.Clamp01(s / .3f));
                    root = CrestRoot(s, comb, d.r[2]);
                    float em = sage ? Mathf.Max(emDrive, ((comb > 0 ? BeatFsk : BeatSim) * .7f)) : emDrive;
                    // Crest tilt leans by CrestFireLean while firing and by up to CrestPulseDeg
                    // with the pulse.
                    float psiC = (d.d[0] - (firing ? CrestFireLean : 0f) - CrestPulseDeg * em) * .017453292f;
                    lc = d.l * (1f + CrestPulseLen * em) * (1f - CrestRecoil * Mathf.Exp(-(now - sp.recoilAt) * 14f));
                    float sweep = Mathf.Sin(d.d[1] * .017453292f);
                    float latc = comb * hw + lc * sweep;
                    // Same edge clamp as the forward fan: if the sideways reach exceeds wx, sweep
                    // is set so the tip lands on the edge.
                    if (Mathf.Abs(latc) > wx && lc > .01f) sweep = Mathf.Clamp((Mathf.Sign(latc) * wx - comb * hw) / lc, -1f, 1f);
                    // Direction is the tilt between cUp and cTail, mixed with mRight in the ratio
                    // sqrt(1 - sweep^2) to sweep, then normalised.
                    dirC = (cUp * Mathf.Cos(psiC) + cTail * Mathf.Sin(psiC)); dirC = dirC.normalized * Mathf.Sqrt(Mathf.Max(0f, 1f - sweep * sweep)) + mRight * sweep; dirC = dirC.normalized;
                }
                else { root = anchor; dirC = Vector3.up; lc = d.l * .5f; }
                // The stored root is the target root, even while the drawn root is still streaming
                // from the shell.
                sp.root = root;
                if (spm == SpikeState.In && sp.streamed)
                {
                    root = Vector3.Lerp(sp.startRoot, root, sp.e); dirC = Vector3.Slerp(sp.startDir, dirC, sp.e).normalized;
                    // Streamed crest fibres grow from a length of 0.22.
                    lc = Mathf.Lerp(.22f, lc, sp.e);
                }
                else if (spm != SpikeState.Steady) lc *= sp.e;
                Blade(i, root, dirC, lc, d.w * (spm == SpikeState.Out ? Mathf.Max(.3f, sp.e) : 1f), d.roll, d.bend, ground, Vector3.zero, d.m > 0 ? d.m : .66f, faceRef, CrestThick);
            }

            // The mesh is written once, after all blades.
            spikeMesh.vertices = sv; spikeMesh.normals = sn;
            LeadTipsFlush();
            // Verbose diagnostics, at most once per second and only in Steady.
            if (NeedleSkill.Verbose && mOk && spm == SpikeState.Steady && now - crestLogAt > 1.0f)
            {
                crestLogAt = now; float xmin = 1e9f, xmax = -1e9f, ymax = -1e9f, ymin = 1e9f;
                foreach (var p in spikes) if (p.d.layer < 3) { float bx = Vector3.Dot(p.tip - mN, mRight); xmin = Mathf.Min(xmin, bx); xmax = Mathf.Max(xmax, bx); ymax = Mathf.Max(ymax, Vector3.Dot(p.tip - mN, cUp)); ymin = Mathf.Min(ymin, Vector3.Dot(p.root - mN, cUp)); }
                Plugin.Instance.Log.LogInfo($"NEEDLE23 crest {(sage ? "sage" : "base")} blades={spikes.Count} width={xmax - xmin:0.00} upperarmSep={2 * mHalf:0.00} heightAboveRoots={ymax - ymin:0.00} firing={firing}");
                FwdLog();
            }
            // The state advances only when every fibre has finished; on the way to Off the mesh is
            // hidden.
            if (spm == SpikeState.In && all) spm = SpikeState.Steady;
            if (spm == SpikeState.Out && all) { spm = SpikeState.Off; spikeGo.SetActive(false); }
        }

        /// <summary>
        /// Writes blade k as two tubes that share a four-point ring at 42% of the length: a tapered
        /// box from the root section to that ring, and a four-sided point from the ring to the tip.
        /// The section axes come from faceRef crossed with the direction, falling back to world up
        /// or right when they are nearly parallel, and are rotated by roll. Bend offsets the blade
        /// along the back axis. The curl offset cw grows with the square of the length fraction:
        /// the far ring gets 0.42^2 = 0.1764 of it and the tip all of it. The tip is stored on the
        /// spike for the emit helpers.
        /// </summary>
        private void Blade(int k, Vector3 r, Vector3 d, float L, float w, float roll, float bend, float ground, Vector3 cw, float m, Vector3 faceRef, float thick = .18f)
        {
            int b = k * SV;
            Vector3 fa = Mathf.Abs(Vector3.Dot(d, faceRef)) < .95f ? Vector3.Cross(faceRef, d) : Mathf.Abs(d.y) < .95f ? Vector3.Cross(Vector3.up, d) : Vector3.Cross(Vector3.right, d);
            fa.Normalize();
            Vector3 ba = Vector3.Cross(d, fa).normalized;
            float cr = Mathf.Cos(roll), sr = Mathf.Sin(roll);
            Vector3 f1 = fa * cr + ba * sr, b1 = ba * cr - fa * sr; fa = f1; ba = b1;
            Vector3 far = r + d * L * .42f + ba * (bend * L) + cw * (L * .1764f), tip = r + d * L + ba * (bend * L * 2.2f) + cw * L;
            // clamped segment: the bent tip can burrow the ground even when the root is well
            // above it - lift it to the floor
            if (tip.y < ground) tip.y = ground; if (far.y < ground) far.y = ground;
            spikes[k].tip = tip;
            // m scales the far ring relative to the root section, so m below 1 narrows the blade
            // before its point.
            float b0half = .5f * m, bbhalf = thick * m;
            Vector3 rt = r + fa * w * .5f, rf = r + ba * w * thick, lt = r - fa * w * .5f, lb = r - ba * w * thick;
            Vector3 ft = far + fa * w * b0half, fb = far + ba * w * bbhalf, mt = far - fa * w * b0half, mb = far - ba * w * bbhalf;
            // Quad normals point away from the root, triangle normals away from the far ring's
            // centre.
            Quad(b, rt, rf, fb, ft, r);
            Quad(b + 4, rf, lt, mb, fb, r);
            Quad(b + 8, lt, lb, mt, mb, r);
            Quad(b + 12, lb, rt, ft, mt, r);
            Tri(b + 16, ft, fb, tip, far);
            Tri(b + 19, fb, mb, tip, far);
            Tri(b + 22, mb, mt, tip, far);
            Tri(b + 25, mt, ft, tip, far);
        }

        /// <summary>Collect a lead fibre's tip prism into the merged tip mesh: its far-tube ring pulled toward the
        /// tip, scaled about the centroid, closed by an apex just beyond the tip.</summary>
        public static float FwdTipEm = 0.65f; // lead-tip emission scale
        /// <summary>
        /// Appends lead fibre k's tip prism to the merged tip buffers, after Blade has written that
        /// fibre. The far ring is read back from sv at offsets 16, 17, 20 and 23 and the tip from
        /// 18, matching Blade's layout. tf maps FwdTipFrom from a fraction of the whole blade to a
        /// fraction of the ring-to-tip segment, which starts at 0.42: the default 0.8 gives (0.8 -
        /// 0.42) / 0.58 ≈ 0.66. The ring is pulled that far toward the tip, scaled by FwdTipScale
        /// about its centre, and closed by four triangles to an apex 0.004 beyond the tip.
        /// </summary>
        private void LeadTip(int k)
        {
            // Buffer size follows the lead count; when it changes, the mesh is dropped so
            // LeadTipsFlush builds one whose triangle list matches.
            if (tv.Length != leadIdx.Length * 12) { tv = new Vector3[leadIdx.Length * 12]; tn = new Vector3[leadIdx.Length * 12]; if (tipMesh) Destroy(tipMesh); tipMesh = null; }
            if (tipCount >= leadIdx.Length) return; // more lead fibres than pool - never clobber
            int b = k * SV; int t = tipCount * 12; tipCount++;
            Vector3 pr = sv[b + 18]; // tip vertex
            Vector3[] ft = new Vector3[4] { sv[b + 16], sv[b + 17], sv[b + 20], sv[b + 23] }; // far ring (vertex layout from Blade())
            float tf = Mathf.Clamp01((FwdTipFrom - .42f) / (1f - .42f));
            Vector3 ctr0 = Vector3.zero; var outr = new Vector3[4];
            for (int j = 0; j < 4; j++) { outr[j] = Vector3.Lerp(ft[j], pr, tf); ctr0 += outr[j]; }
            ctr0 *= .25f;
            Vector3 ctr = ctr0;
            for (int j = 0; j < 4; j++) outr[j] = ctr + (outr[j] - ctr) * FwdTipScale;
            Vector3 apex = pr, aup = pr - ctr;
            Vector3 apex2 = apex + aup.normalized * 0.004f;
            for (int j = 0; j < 4; j++)
            {
                Vector3 u0 = outr[j], u1 = outr[(j + 1) % 4];
                tv[t] = u0; tv[t + 1] = u1; tv[t + 2] = apex2;
                // Each face normal is flipped to point away from the ring centre.
                Vector3 n = Vector3.Cross(u1 - u0, apex2 - u0); if (Vector3.Dot(n, (u0 + u1) * 0.5f - ctr) < 0f) n = -n; n.Normalize();
                tn[t] = tn[t + 1] = tn[t + 2] = n;
                t += 3;
            }
        }

        /// <summary>
        /// Publishes this frame's tip prisms after all blades are written, then resets tipCount for
        /// the next frame. The object and mesh are created on first need. The triangle list is
        /// simply 0, 1, 2, ..., since every three vertices form one face. Unused slots are zeroed,
        /// so leads that wrote no prism this frame draw nothing. The emission tint is pushed to the
        /// shared material only when FwdTipEm has changed.
        /// </summary>
        private void LeadTipsFlush()
        {
            bool any = leadIdx.Length > 0 && spikeGo && spikeGo.activeSelf && tipCount > 0;
            if (any && !tipGo)
            {
                tipGo = new GameObject("Needle lead tips");
                tipGo.AddComponent<MeshFilter>(); tipGo.AddComponent<MeshRenderer>();
            }
            if (tipGo && tipGo.activeSelf != any) tipGo.SetActive(any);
            if (any)
            {
                // own material: a copy of the hair material with an emissive tint
                if (!tipMat) { tipMat = new Material(NeedleAssets.HairMaterial()); tipMat.name = "needle24 lead tips"; }
                if (tipEmSet != FwdTipEm && tipMat.HasProperty("_EmColor")) { tipEmSet = FwdTipEm; tipMat.SetColor("_EmColor", new Color(NeedleAssets.HairEmR, NeedleAssets.HairEmG, NeedleAssets.HairEmB) * FwdTipEm); }
                if (!tipMesh)
                {
                    tipMesh = new Mesh(); tipMesh.name = "needle24 lead tips"; tipMesh.MarkDynamic();
                    tipMesh.vertices = tv; tipMesh.normals = tn;
                    var ti = new int[tv.Length]; for (int q = 0; q < ti.Length; q++) ti[q] = q;
                    tipMesh.triangles = ti;
                    tipMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 5000f);
                    tipGo.GetComponent<MeshFilter>().sharedMesh = tipMesh;
                    tipGo.GetComponent<MeshRenderer>().sharedMaterial = tipMat;
                }
                for (int q = tipCount * 12; q < tv.Length; q++) tv[q] = Vector3.zero; // unused prism slots collapse
                tipMesh.vertices = tv; tipMesh.normals = tn;
            }
            tipCount = 0;
        }

        /// <summary>
        /// Writes four corners at v with one flat normal taken from the first and last edges,
        /// flipped to face away from axisP.
        /// </summary>
        private void Quad(int v, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 axisP)
        {
            sv[v] = a; sv[v + 1] = b; sv[v + 2] = c; sv[v + 3] = d;
            Vector3 nrm = Vector3.Cross(b - a, d - a);
            if (Vector3.Dot(nrm, (a + b) * .5f - axisP) < 0f) nrm = -nrm;
            nrm.Normalize();
            sn[v] = sn[v + 1] = sn[v + 2] = sn[v + 3] = nrm;
        }

        /// <summary>
        /// Triangle version of Quad: one flat normal flipped to face away from axisP.
        /// </summary>
        private void Tri(int v, Vector3 a, Vector3 b, Vector3 c, Vector3 axisP)
        {
            sv[v] = a; sv[v + 1] = b; sv[v + 2] = c;
            Vector3 nrm = Vector3.Cross(b - a, c - a);
            if (Vector3.Dot(nrm, (a + b) * .5f - axisP) < 0f) nrm = -nrm;
            nrm.Normalize();
            sn[v] = sn[v + 1] = sn[v + 2] = nrm;
        }

        // ------------------------------------------------------ particle FX

        // --- erupt: long and short spears up from the shell, hold, retract, shell collapses ---
        public static float EruptLongK = .90f, EruptShortK = .50f, EruptLongW = .19f, EruptShortW = .14f;
        /// <summary>
        /// Times in seconds: EruptHold is when spears start retracting, and EruptShed is when the
        /// shell starts to collapse.
        /// </summary>
        public static float EruptTaper = 1.3f, EruptGrow = 0.075f, EruptHold = 0.3f, EruptRetract = 0.09f, EruptShed = 0.38f, EruptRise = 0.05f;
        /// <summary>
        /// EruptNormalK blends the spear direction between the vertex normal (1) and the radial
        /// direction (0); EruptSink starts each spear this far inside the shell.
        /// </summary>
        public static float EruptSpikeK = 1.6f, EruptSwell = 0.04f, EruptNormalK = 1f, EruptSink = 0.1f, EruptWK = 1.15f;
        /// <summary>
        /// Size of the stick left where a spear meets a wall.
        /// </summary>
        public static float EruptStickLen = 0.95f, EruptStickW = 0.055f;
        /// <summary>
        /// Creates the FX host and its particle systems once: stretched streaks, sparks and cores,
        /// plus ground dust from GroundDust. Streaks use StreakVel and StreakLen as stretch scales,
        /// which the muzzle offsets in Volley and Needle rely on.
        /// </summary>
        private void EnsureFx()
        {
            if (fxGo) return;
            fxGo = new GameObject("Needle21 fx");
            streaks = Particles("needle streaks", Streak(), 500, ParticleSystemRenderMode.Stretch);
            var sr = streaks.GetComponent<ParticleSystemRenderer>();
            sr.velocityScale = StreakVel; sr.lengthScale = StreakLen;
            dust = GroundDust.Dust(fxGo.transform, 220, .22f);
            sparks = Particles("needle sparks", Streak(), 300, ParticleSystemRenderMode.Stretch);
            var ss = sparks.GetComponent<ParticleSystemRenderer>(); ss.velocityScale = .035f; ss.lengthScale = 1f;
            cores = Particles("needle cores", CoreMat(), 400, ParticleSystemRenderMode.Stretch);
            var cs = cores.GetComponent<ParticleSystemRenderer>(); cs.velocityScale = CoreVel; cs.lengthScale = 1f;
        }
        public static int TipSparks = 2;
        public static float TipSparkSpeed = 26f, TipSparkSize = 0.06f, CoreReach = 6f, CoreSize = 0.075f;
        public static float CoreBoost = 2.6f;
        public static float CoreVel = .028f, CoreSpeed = 45f;
        /// <summary>
        /// Sage shot speed; base shots use 240 in Needle.
        /// </summary>
        public static float SageSpeed = 360f;
        public static int SageExtra = 5;
        /// <summary>
        /// Shared additive material for core flashes, built once from the transparent base with the
        /// streak texture. Queue 3050 draws it after Unity's standard transparent queue of 3000.
        /// </summary>
        private static Material CoreMat()
        {
            if (!coreMat)
            {
                coreMat = Vfx.Transparent();
                coreMat.SetInt("_DstBlend", 1); // additive
                coreMat.SetFloat("_Boost", CoreBoost);
                coreMat.mainTexture = Streak().mainTexture; coreMat.SetColor("_TintColor", new Color(1f, .99f, .95f, 1f));
                coreMat.renderQueue = 3050;
            }
            return coreMat;
        }
        /// <summary>
        /// Shared material with a procedural 32 x 8 streak texture. Alpha across the rows follows
        /// sin^2, so the top and bottom rows are clear. Along x it is scaled by clamp(3s) *
        /// clamp(1.4(1 - s)), for example 0.7 at s = 0.5.
        /// </summary>
        private static Material Streak()
        {
            if (!streakMat)
            {
                // soft streak texture: alpha peaks across the middle rows and fades toward both ends
                var t = new Texture2D(32, 8, TextureFormat.RGBA32, false);
                for (int y = 0; y < 8; y++) for (int x = 0; x < 32; x++)
                {
                    float s = x / 31f;
                    float a = Mathf.Pow(Mathf.Sin(y / 7f * Mathf.PI), 2f) * Mathf.Clamp01(s * 3f) * Mathf.Clamp01((1f - s) * 1.4f);
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
                t.Apply(); t.wrapMode = TextureWrapMode.Clamp;
                streakMat = Vfx.Transparent(); streakMat.mainTexture = t;
            }
            return streakMat;
        }
        /// <summary>
        /// Child particle system driven only by manual Emit: stopped and cleared, not looping, with
        /// no emission rate and no shape. It simulates in world space, so particles stay where they
        /// were emitted. Alpha fades from 1 to 0.85 at 60% of the lifetime, then to 0.
        /// </summary>
        private ParticleSystem Particles(string n, Material m, int max, ParticleSystemRenderMode rm)
        {
            var go = new GameObject(n); go.transform.SetParent(fxGo.transform, false);
            var ps = go.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var mn = ps.main; mn.loop = false; mn.playOnAwake = false; mn.maxParticles = max; mn.simulationSpace = ParticleSystemSimulationSpace.World;
            var em = ps.emission; em.rateOverTime = 0f;
            var sh = ps.shape; sh.enabled = false;
            var co = ps.colorOverLifetime; co.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(.85f, .6f), new GradientAlphaKey(0f, 1f) });
            co.color = grad; // colorless: fade alpha only
            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = m; r.renderMode = rm;
            if (rm == ParticleSystemRenderMode.Stretch) { r.velocityScale = .028f; r.lengthScale = 1.5f; }
            r.maxParticleSize = .5f;
            ps.Play();
            return ps;
        }

        // ------------------------------------------------------------ lifecycle

        private void Ensure()
        {
            // Builds the shell, locks and FX when not yet built, then finds the visual and its
            // NeedlePose, adding the pose when absent. Each step returns early once done, so the
            // public calls can run it every time.
            EnsureShell(); EnsureLocks(); EnsureFx();
            if (!visual) visual = Visual.Find(body);
            if (visual && !pose) pose = visual.GetComponent<NeedlePose>() ?? visual.gameObject.AddComponent<NeedlePose>();
        }

        /// <summary>Build the shell, locks, FX and base fibres ahead of the first cast.</summary>
        public void Prewarm()
        {
            // Failures are logged as a warning instead of being thrown.
            try { Ensure(); EnsureSpikes(false); }
            catch (Exception e) { Plugin.Instance.Log.LogWarning($"NEEDLE21 prewarm {e.Message}"); }
        }

        private void Mode(HairState m) { mode = m; modeAt = Time.time; }

        // -------------------------------------------------------------- API

        /// <summary>Start the cocoon: the shell grows over the body and the hair locks flow onto it.</summary>
        public void BeginJizo(bool s)
        {
            // Resets Facing from the flattened character direction, starts the shell growing,
            // hides any fibres and records the current health, which LateUpdate compares against
            // to detect damage. FlowLocks relies on the shell built by Ensure.
            Ensure();
            sage = s;
            if (body.characterDirection)
            {
                var f0 = Vector3.ProjectOnPlane(body.characterDirection.forward, Vector3.up);
                if (f0.sqrMagnitude > .01f) Facing = f0.normalized;
            }
            Mode(HairState.Jizo);
            ShellMode(ShellState.Grow);
            spm = SpikeState.Off;
            if (spikeGo) spikeGo.SetActive(false);
            if (pose) { pose.Set(NeedlePose.Mode.Jizo); pose.Assist = 0f; }
            lastHealth = body.healthComponent ? body.healthComponent.health : 0f;
            FlowLocks();
        }

        /// <summary>Hair and ponytail locks run from their bones down over the growing shell.</summary>
        private void FlowLocks()
        {
            // Sends 14 hair locks from head and hair bones, and 5 ponytail locks, down over the
            // growing shell. Each curve runs from its bone to surface points at height fractions
            // 0.08, 0.55 and 0.97 (0.3, 0.62 and 0.98 for the ponytail), lifted a few hundredths
            // off the shell. A lock whose bone is missing starts from a point on the axis near the
            // top.
            if (!shellGo || !visual) return;
            var pr = Pres;
            string[] hair = { "2jry00t0 head", "2jry00t0 hairl01", "2jry00t0 hairr01", "2jry00t0 pony02", "2jry00t0 hair06", "2jry00t0 head", "2jry00t0 pony01", "2jry00t0 hairl01", "2jry00t0 hairr01", "2jry00t0 pony03", "2jry00t0 head", "2jry00t0 head", "2jry00t0 hairl05", "2jry00t0 hairr05" };
            // Facing angle in presentation space, in the same atan2(z, x) convention as Surface.
            Vector3 fl = pr.InverseTransformDirection(body.characterDirection ? body.characterDirection.forward : pr.forward);
            float faceDeg = Mathf.Atan2(fl.z, fl.x) * Mathf.Rad2Deg;
            for (int i = 0; i < hair.Length; i++)
            {
                // Hair locks are spaced evenly around the shell starting at -90 degrees, with
                // ±0.15 rad jitter. Any that land within 32 degrees of the face are moved 0.7 rad
                // (about 40 degrees) aside.
                float th = -Mathf.PI * .5f + (i + .5f) / hair.Length * Mathf.PI * 2f + Random.Range(-.15f, .15f);
                if (Mathf.Abs(Mathf.DeltaAngle(th * Mathf.Rad2Deg, faceDeg)) < 32f) th += .7f; // keep the face clear
                var bone = visual.Bone(hair[i]);
                Vector3 from = bone ? bone.position : pr.TransformPoint(new Vector3(0f, top - .15f, yc));
                var l = FreeLock();
                l.on = true; l.born = Time.time; l.world = true;
                l.a = from;
                l.b = pr.TransformPoint(Surface(th, .08f, .05f));
                l.c = pr.TransformPoint(Surface(th, .55f, .06f));
                l.d = pr.TransformPoint(Surface(th, .97f, .05f));
                l.width = Random.Range(.07f, .1f) * (sage ? 1.1f : 1f);
                l.len = 0f; l.want = 1f;
                // Reaches full length in Grow / 1.1 ≈ 0.36 s, holds until Grow + 0.08, then
                // retracts at the same speed, because FreeLock reset retract to 0.
                l.speed = 1f / Grow * 1.1f;
                l.until = Time.time + Grow + .08f;
            }
            string[] pony = { "2jry00t0 pony01", "2jry00t0 pony02", "2jry00t0 pony03", "2jry00t0 pony02", "2jry00t0 pony04" };
            for (int k = 0; k < pony.Length; k++)
            {
                // Ponytail locks fan out behind the face direction, 22 degrees apart: k = 0..4
                // gives -44 to +44 around straight back.
                float th = (faceDeg + 180f + (k - 2) * 22 + Random.Range(-6f, 6f)) * Mathf.Deg2Rad; // down the back
                var bone = visual.Bone(pony[k]);
                Vector3 from = bone ? bone.position : pr.TransformPoint(new Vector3(0f, top - .3f, yc));
                var l = FreeLock();
                l.on = true; l.born = Time.time; l.world = true;
                l.a = from;
                l.b = pr.TransformPoint(Surface(th, .3f, .07f));
                l.c = pr.TransformPoint(Surface(th, .62f, .07f));
                l.d = pr.TransformPoint(Surface(th, .98f, .06f));
                l.width = Random.Range(.12f, .15f) * (sage ? 1.1f : 1f);
                l.len = 0f; l.want = 1f;
                // Faster than the hair locks: full length in 0.75 * Grow = 0.3 s.
                l.speed = 1f / (Grow * .75f);
                l.until = Time.time + Grow + .12f;
            }
        }

        public void Established() { }

        /// <summary>Shell squeezes in before the erupt.</summary>
        public void Contract()
        {
            Ensure();
            Mode(HairState.Contract);
            if (sm == ShellState.Off) ShellMode(ShellState.Steady);
            ShellMode(ShellState.Contract);
        }

        /// <summary>Spears burst from the shell out to <paramref name="r"/> (stopping at walls, leaving sticks there),
        /// a dust ring rolls out along the ground, and the shell swells then collapses.</summary>
        public void Erupt(float r)
        {
            // Fires one spear lock per erupt root, then rolls a ground dust ring, and switches the
            // shell to Erupt, or straight to Collapse when there is no shell. Each spear starts at
            // its root vertex's current deformed position when work matches the mesh, otherwise at
            // the rest position, and points along the outward normal. Every third spear (j % 3 ==
            // 0) is long and reaches r * 0.9; the rest reach r * 0.5, so 60 spears give 20 long
            // ones. When world geometry lies within reach, the spear stops 0.3 past the hit and a
            // stick is added there through NeedleGround.
            Mode(HairState.Erupt);
            var pr = Pres;
            Vector3 center = CocoonCenter;
            // An erupt without a prior cocoon brings the shell up first.
            if (shellGo && sm == ShellState.Off) ShellMode(ShellState.Steady);
            int spears = 0;
            EruptRoots();
            Vector3 core = new Vector3(0f, top * .45f, yc);
            for (int j = 0; j < EruptSpears && shellGo && eIdx != null && j < eIdx.Length; j++)
            {
                int vi = eIdx[j];
                Vector3 lp = work != null && work.Length == P.Length ? work[vi] : P[vi];
                Vector3 nl = Nn[vi];
                // Normals are flipped to face away from a core point at 45% of the shell height.
                if (Vector3.Dot(nl, B[vi] - core) < 0f) nl = -nl;
                Vector3 radial = (B[vi] - core).normalized;
                nl = (nl * EruptNormalK + radial * (1f - EruptNormalK)).normalized;
                Vector3 root = pr.TransformPoint(lp);
                Vector3 dir = pr.TransformDirection(nl).normalized;
                bool isLong = j % 3 == 0;
                float reach = r * (isLong ? EruptLongK : EruptShortK);
                // The ray starts 0.05 out, so it does not hit at the root itself.
                if (Physics.Raycast(root + dir * .05f, dir, out var hit, reach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    reach = hit.distance + .3f;
                    NeedleGround.Add(hit.point, dir, EruptStickLen, EruptStickW, EruptGrow * .8f, false, hit.normal, DropEntryMin, DropEntryMax);
                }
                // The root sinks EruptSink inside the shell.
                Vector3 a = root - dir * EruptSink;
                var l = FreeLock();
                l.on = true; l.born = Time.time;
                // Straight cubic, with control points at thirds along dir.
                l.a = a; l.b = a + dir * reach * .33f; l.c = a + dir * reach * .66f; l.d = a + dir * reach;
                l.camThin = true;
                l.width = (isLong ? EruptLongW : EruptShortW) * EruptWK;
                l.taper = EruptTaper; l.flat = 1f;
                l.len = 0f; l.want = 1f;
                l.speed = 1f / EruptGrow;
                // Spears grow in EruptGrow (0.075 s). They start retracting between EruptHold -
                // 0.02 and EruptHold + 0.02, in 0.01 steps by j % 5, so they do not all withdraw
                // on one frame, and they retract in EruptRetract (0.09 s).
                l.until = Time.time + EruptHold - .02f + j % 5 * .01f;
                l.retract = 1f / EruptRetract;
                spears++;
                for (int k = 0; k < 2; k++)
                    sparks.Emit(new ParticleSystem.EmitParams { position = root + dir * .05f, velocity = (dir + Random.insideUnitSphere * .5f).normalized * Random.Range(3f, 7f), startLifetime = .14f, startSize = Random.Range(.05f, .08f), startColor = new Color(1f, .97f, .9f, .7f) }, 1);
            }
            for (int k = 0; k < 36; k++)
            {
                float an = k / 36f * Mathf.PI * 2f;
                Vector3 w = new Vector3(Mathf.Cos(an), 0f, Mathf.Sin(an));
                // 36 dust puffs evenly around the centre, 2 to 4 out, moving outward at 14 to 24
                // with a slight upward push.
                dust.Emit(new ParticleSystem.EmitParams { position = GroundDust.On(center + w * Random.Range(2f, 4f), .6f), velocity = w * Random.Range(14f, 24f) + Vector3.up * Random.Range(1f, 3f), startLifetime = Random.Range(.35f, .6f), startSize = Random.Range(1.4f, 2.4f), rotation = Random.Range(0f, 360f) }, 1);
            }
            ShellMode(shellGo ? ShellState.Erupt : ShellState.Collapse);
            if (NeedleSkill.Verbose) Plugin.Instance.Log.LogInfo($"NEEDLE22 erupt spears={spears} shell={(shellGo ? shellGo.activeSelf : false)}");
        }

        /// <summary>Start the hell phase: build the fibre layout and stream it in (from the cocoon shell if one is up).</summary>
        public void BeginHell(bool s, Vector3 aim)
        {
            // Rebuilds the fibre pool if the layout changed, resets every envelope and its stream
            // data, starts the In state and then collapses the shell. fromCocoon must be read
            // before the shell is told to collapse, since it decides whether fibres stream out of
            // the shell. fwdInit is cleared so the forward frame snaps to the new aim on the next
            // update.
            Ensure();
            sage = s; Aim = aim.normalized;
            var f0 = Vector3.ProjectOnPlane(aim, Vector3.up);
            if (f0.sqrMagnitude > .01f) Facing = f0.normalized;
            fromCocoon = sm != ShellState.Off;
            EnsureSpikes(s);
            Frame();
            fwdInit = false;
            var pr = Pres;
            int vn = P != null ? P.Length : 0;
            foreach (var sp in spikes)
            {
                sp.e = 0f;
                // Without a shell, fibres stagger by layer instead: 0.04 s per layer plus up to
                // 0.06 s, so a layer 5 lead waits 0.2 to 0.26 s.
                sp.streamed = fromCocoon && vn > 0;
                if (sp.streamed)
                {
                    int idx = Random.Range(0, vn);
                    // Up to six retries to land on a spike vertex; after that the last pick is
                    // used whatever its kind.
                    for (int tries = 0; tries < 6 && !Sp[idx]; tries++) idx = Random.Range(0, vn);
                    sp.startRoot = pr.TransformPoint(B[idx]);
                    // The start direction runs along the spike (rest tip minus base), or along the
                    // normal when the spike has no length.
                    sp.startDir = pr.TransformDirection((P[idx] - B[idx]).sqrMagnitude > 1e-6f ? (P[idx] - B[idx]).normalized : Nn[idx]);
                    // Streamed delays: 0 to 0.09 s at random, plus up to 0.04 s scaled by 1 - H.
                    sp.delay = Random.Range(0f, .09f) + .04f * (1f - H[idx]);
                }
                else sp.delay = sp.d.layer * .04f + Random.Range(0f, .06f);
            }
            spm = SpikeState.In; spmAt = Time.time;
            spikeGo.SetActive(true);
            // The shell collapses while the fibres stream out of it.
            if (sm != ShellState.Off) ShellMode(ShellState.Collapse);
            Mode(HairState.Hell);
            if (pose) { pose.Set(NeedlePose.Mode.Fours); pose.Assist = 0f; }
        }
        /// <summary>Sets whether the volley is currently firing.</summary>
        public void Firing(bool on) { firing = on; }
        /// <summary>One extra forward flash + sparks for the release sprint cast.</summary>
        public void FinishRelease()
        {
            // Flashes 18 sparks along Aim from the centroid of the forward fibre tips that are
            // more than 60% grown, or from the anchor when none is.
            Vector3 o = anchor; // flash at the forward fibre tips when they are grown
            if (fwdIdx.Length > 0 && cHeadOk)
            {
                Vector3 s = Vector3.zero; int c = 0;
                foreach (int i in fwdIdx) if (spikes[i].e > .6f) { s += spikes[i].tip; c++; }
                if (c > 0) o = s / c;
            }
            for (int i = 0; i < 18; i++)
                sparks.Emit(new ParticleSystem.EmitParams { position = o, velocity = (Aim + Random.insideUnitSphere * .5f).normalized * Random.Range(6f, 12f), startLifetime = .30f, startSize = .07f, startColor = new Color(1f, 1f, 1f, .6f) }, 1);
        }

        /// <summary>Withdraw on release end or body death: the shell collapses and the fibres stream out.</summary>
        public void Retract()
        {
            // Does nothing when already Off. Stops firing, collapses the shell unless it is off or
            // already collapsing, and streams the fibres out; LateUpdate sets mode to Off once
            // both have finished.
            if (mode == HairState.Off) return;
            Mode(HairState.Retract);
            firing = false;
            if (sm != ShellState.Off && sm != ShellState.Collapse) ShellMode(ShellState.Collapse);
            if (spm != SpikeState.Off) spm = SpikeState.Out;
            if (pose) { pose.Set(NeedlePose.Mode.Off); pose.Assist = 0f; }
        }

        /// <summary>Poke: 2-4 stalks from shell surface points reach past the target, then retract,
        /// with a few sparks and sticks dropped behind the target.</summary>
        public static float PokeSpread = .2f, PokeSpreadH = .07f;
        public static float PokeW = .085f;
        /// <summary>
        /// Pokes 2 to 4 stalks out of the shell toward p: two to start with, one more when p is
        /// over 3 from the cocoon centre, and one more on a coin flip. p is converted to a polar
        /// angle and a height fraction (clamped to 0.15..0.85) in Surface's convention, so the
        /// stalks leave the side of the shell that faces it. It also emits sparks, plays the stab
        /// sound, starts the shiver and drops sticks behind p.
        /// </summary>
        public void Lunge(Vector3 p, bool s)
        {
            Ensure();
            if (!shellGo) return;
            var pr = Pres;
            Vector3 lp = pr.InverseTransformPoint(p);
            float th = Mathf.Atan2(lp.z - yc, lp.x), hh = Mathf.Clamp(1f - lp.y / Mathf.Max(.1f, top), .15f, .85f);
            int n = Mathf.Clamp(2 + (Vector3.Distance(p, CocoonCenter) > 3f ? 1 : 0) + (Random.value < .5f ? 1 : 0), 2, 4);
            for (int s0 = 0; s0 < n; s0++)
            {
                // Stalks are spaced PokeSpread (0.2 rad) apart, centred on the target angle: n = 3
                // gives -0.2, 0 and +0.2 rad.
                float th2 = th + (s0 - (n - 1) * .5f) * PokeSpread + Random.Range(-.05f, .05f);
                // Heights alternate above and below the target height; the first stalk moves only
                // 40% as far.
                float h = Mathf.Clamp(hh + (s0 % 2 * 2 - 1) * PokeSpreadH * (s0 > 0 ? 1f : .4f), .12f, .88f);
                Vector3 p0 = pr.TransformPoint(Surface(th2, h));
                var l = FreeLock();
                l.on = true; l.born = Time.time; l.a = p0; Vector3 off = p - p0;
                // Arched cubic: the first control point is 30% along and 0.12 up, the second 70%
                // along, and the end 0.3 past the target with jitter.
                l.b = p0 + off * .3f + Vector3.up * .12f; l.c = p0 + off * .7f;
                l.d = p + off.normalized * .3f + Random.insideUnitSphere * .18f;
                l.width = PokeW * (s ? 1.2f : 1f) * Random.Range(.85f, 1.1f);
                l.len = 0f; l.want = 1f;
                l.speed = 1f / .09f;
                // Grows in 0.09 s and, after 0.12 s plus 0.02 per stalk, retracts at the same
                // rate, since retract is 0.
                l.until = Time.time + .12f + s0 * .02f; l.retract = 0f;
            }
            Vector3 away = (p - a0(pr, th, hh)).normalized;
            for (int i = 0; i < 10; i++)
                sparks.Emit(new ParticleSystem.EmitParams { position = p, velocity = (away + Random.insideUnitSphere * .8f).normalized * Random.Range(3f, 8f), startLifetime = Random.Range(.12f, .25f), startSize = Random.Range(.04f, .08f) * (s ? 1.3f : 1f), startColor = new Color(1f, .97f, .92f, .55f) }, 1);
            Sfx20.Play("Stab", p, .9f);
            shiverAt = Time.time;
            // The first stick always drops and the others on a coin flip, behind p along the line
            // from the cocoon centre.
            for (int i = 0; i < n; i++)
                if (Random.value < .5f || i == 0) DropStick(p + Random.insideUnitSphere * .3f, p - CocoonCenter, EruptStickLen * .75f, EruptStickW, .12f + i * .03f, s);
        }

        /// <summary>
        /// World point on the shell surface at the given angle and height fraction; Lunge uses it
        /// to aim the sparks away from the shell.
        /// </summary>
        private Vector3 a0(Transform pr, float th, float h) => pr.TransformPoint(Surface(th, h));

        /// <summary>Shot reaction: the shell dents at the impact point and sheds a burst of sparks there.</summary>
        public void Flinch(Vector3 world)
        {
            // Records a dent at the shell surface point facing the impact, using the hit's angle
            // and height in presentation space with a 0.02 lift. The dent goes into the six-slot
            // flinch ring, overwriting the oldest, and the shell is flagged for a rebuild. Needs
            // the shell to be shown.
            Ensure();
            if (!shellGo || sm == ShellState.Off) return;
            var pr = Pres;
            Vector3 lp = pr.InverseTransformPoint(world);
            float th = Mathf.Atan2(lp.z - yc, lp.x);
            float h = Mathf.Clamp01(1f - lp.y / Mathf.Max(.1f, top));
            Vector3 s = Surface(th, h, .02f);
            flinch[flinchCursor] = new Vector4(s.x, s.y, s.z, Time.time);
            flinchCursor = (flinchCursor + 1) % flinch.Length;
            shellDirty = true;
            Vector3 p = pr.TransformPoint(s);
            Vector3 away = (p - pr.TransformPoint(new Vector3(0f, s.y, yc))).normalized;
            for (int i = 0; i < 9; i++)
                sparks.Emit(new ParticleSystem.EmitParams { position = p + away * .05f, velocity = (away * 1.2f + Random.insideUnitSphere).normalized * Random.Range(4f, 9f), startLifetime = Random.Range(.10f, .20f), startSize = Random.Range(.04f, .07f), startColor = new Color(1f, .96f, .85f, .75f) }, 1);
        }

        public static float StickLen = 1f, StickW = 0.06f, SageStickLen = 1f, SageStickW = 0.055f, SageStickJitter = 3f;
        public static int SageStickExtra = 2, BaseStickExtra = 1;
        /// <summary>
        /// DropBehindMin/Max and DropSide place the ground ray for DropStick; the entry angles are
        /// passed on to NeedleGround.
        /// </summary>
        public static float DropBehindMin = 0.3f, DropBehindMax = 2.4f, DropSide = 0.8f, DropEntryMin = 35f, DropEntryMax = 60f;

        /// <summary>One residue stick dropped onto the ground behind the given point along <paramref name="dir"/>.</summary>
        public static void DropStick(Vector3 p, Vector3 dir, float len, float w, float delay, bool s)
        {
            // Drops one stick behind p along dir, flattened to the ground plane. A ray is cast
            // straight down for up to 8 from 1.2 above a point 0.3 to 2.4 further along that
            // direction and up to 0.8 to either side; nothing is added when the ray misses the
            // world.
            Vector3 back = Vector3.ProjectOnPlane(dir, Vector3.up);
            back = back.sqrMagnitude > 1e-4f ? back.normalized : Vector3.forward;
            Vector3 side = Vector3.Cross(Vector3.up, back);
            if (Physics.Raycast(p + back * Random.Range(DropBehindMin, DropBehindMax) + side * Random.Range(-DropSide, DropSide) + Vector3.up * 1.2f, Vector3.down, out var hit, 8f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                NeedleGround.Add(hit.point, back, len, w, delay, s, hit.normal, DropEntryMin, DropEntryMax);
        }

        /// <summary>One needle shot toward <paramref name="end"/>: tip sparks, the flying streak and cores,
        /// extra streaks, and the impact sticks and puffs by hit kind.</summary>
        public void Needle(Vector3 dir, Vector3 end, int kind, bool s, float dist0 = -1f, Vector3 nrm = default)
        {
            // Emits one shot from CrestFrom's point toward end and schedules impact sticks to
            // appear at arrival time, distance / speed; 24 at the base speed of 240 gives 0.1 s.
            // Kind 2 puts a stick at end, kind 1 drops one behind it, and other kinds add neither.
            // Extra sticks are cast from behind the shoulder along jittered directions, except for
            // sage kind-1 shots. Then come the flying streak, the core flashes and the extra
            // streaks.
            if (!fxGo) return;
            Vector3 f = spikes.Count > 0 ? CrestFrom() : anchor;
            Vector3 dv = end - f;
            Vector3 dn = dv.normalized;
            for (int i = 0; i < TipSparks; i++)
                sparks.Emit(new ParticleSystem.EmitParams { position = f, velocity = (dn + Random.insideUnitSphere * .12f).normalized * Random.Range(TipSparkSpeed * .7f, TipSparkSpeed), startLifetime = .09f, startSize = TipSparkSize, startColor = new Color(1f, .99f, .95f, .9f) }, 1);
            Vector3 dd = end - f;
            float dist = dd.magnitude;
            // A target within 0.1 of the emit point gets only the tip sparks.
            if (dist < .1f) return;
            float speed = s ? SageSpeed : 240f;
            int extra = s ? SageExtra : 2;
            // impact: stick at the point (kind 2) / stick dropped behind it (kind 1)
            if (kind == 2) NeedleGround.Add(end, dir, s ? SageStickLen : StickLen, s ? SageStickW : StickW, dist / speed, s, nrm, -1f, -1f);
            if (kind == 1) DropStick(end, dir, s ? SageStickLen : StickLen, s ? SageStickW : StickW, dist / speed + .05f, s);
            if (body && !(s && kind == 1))
            {
                Vector3 o = body.corePosition + Vector3.up * .55f - Facing * .25f;
                float range = s ? NeedleSkill.SageRange : NeedleSkill.Range;
                int cnt = s ? SageStickExtra : BaseStickExtra;
                for (int sidx = 0; sidx < cnt; sidx++)
                {
                    // Random roll about dir, times a tilt of 0.4 up to SageStickJitter degrees off
                    // it.
                    var q = Quaternion.AngleAxis(Random.Range(0f, 360f), dir) * Quaternion.AngleAxis(Random.Range(.4f, SageStickJitter), Vector3.Cross(dir, Vector3.up).sqrMagnitude > .001f ? Vector3.Cross(dir, Vector3.up).normalized : Vector3.right);
                    var fan = q * dir;
                    if (Physics.Raycast(o, fan, out var rh, range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        NeedleGround.Add(rh.point, fan, (s ? SageStickLen : StickLen) * .85f, (s ? SageStickW : StickW) * .9f, rh.distance / speed + Random.Range(0f, .03f), s, rh.normal, -1f, -1f);
                    else if (!s && kind == 1) DropStick(end + Random.insideUnitSphere * .4f, fan, StickLen * .85f, StickW * .9f, dist / speed + .08f, false);
                }
            }
            Vector3 df = dd / dist; // the flying streak
            // The streak is offset by half its stretched length so its tail starts at the emit
            // point. Base numbers: 240 * 0.0105 + 0.045 * 1.2 ≈ 2.57, so the offset is about 1.29.
            float cgrip = .5f * (speed * StreakVel + (s ? SageStreakW : StreakW) * StreakLen);
            // Lifetime covers the remaining distance at speed, clamped to 0.02..0.4 s.
            streaks.Emit(new ParticleSystem.EmitParams { position = f + df * cgrip, velocity = df * speed, startLifetime = Mathf.Clamp((dist - cgrip) / speed, .02f, .4f), startSize = s ? SageStreakW : StreakW, startColor = new Color(1f, 1f, 1f, .95f) }, 1);
            for (int rep = 0; rep < (s ? 2 : 1); rep++) // core flashes: one from the emit point, a second from another fibre under sage
            {
                Vector3 orig = rep == 0 ? f : TipFrom();
                float cspeed = CoreSpeed * (s ? 1.2f : 1f);
                dd = end - orig;
                Vector3 cd = dd.normalized;
                float cg = .5f * (cspeed * CoreVel + CoreSize);
                // Core lifetime covers up to CoreReach at the core speed, clamped to 0.03..0.12 s.
                cores.Emit(new ParticleSystem.EmitParams { position = orig + cd * cg, velocity = cd * cspeed, startLifetime = Mathf.Clamp(Mathf.Min(dist, CoreReach) / cspeed, .03f, .12f), startSize = s ? CoreSize * 1.1f : CoreSize, startColor = Color.white }, 1);
            }
            for (int i = 0; i < extra; i++) // extra thinner streaks, same speed, slight spread
            {
                Vector3 o = TipFrom() + Random.insideUnitSphere * .04f;
                // Extra streak i aims at a jittered point around end whose spread grows as 0.4 +
                // 0.25 * i.
                dd = end + Random.insideUnitSphere * (.4f + .25f * i) - o;
                Vector3 d2 = dd.normalized;
                float grip = .5f * (speed * StreakVel + (s ? SageStreakW : StreakW) * .8f * StreakLen);
                streaks.Emit(new ParticleSystem.EmitParams { position = o + d2 * grip, velocity = d2 * speed, startLifetime = Mathf.Clamp((dist - grip) / speed, .02f, .4f), startSize = (s ? SageStreakW : StreakW) * .8f, startColor = new Color(1f, 1f, 1f, .8f) }, 1);
            }
            if (kind == 1) // spark flash at the point
                sparks.Emit(new ParticleSystem.EmitParams { position = end, velocity = -dir * Random.Range(1f, 3f) + Random.insideUnitSphere * 2f, startLifetime = .16f, startSize = Random.Range(.04f, .07f), startColor = new Color(1f, .98f, .94f, .5f) }, 1);
            else if (kind == 2) // ground puff at the stick
            {
                sparks.Emit(new ParticleSystem.EmitParams { position = end, velocity = (Vector3.up + Random.insideUnitSphere) * 3f, startLifetime = .14f, startSize = .05f, startColor = new Color(1f, .98f, .9f, .45f) }, 1);
                if (Random.value < .35f) // rare small dust puff
                    dust.Emit(new ParticleSystem.EmitParams { position = end + Vector3.up * .15f, velocity = Vector3.up * Random.Range(.4f, 1.2f) + Random.insideUnitSphere * .6f, startLifetime = Random.Range(.30f, .45f), startSize = Random.Range(.35f, .6f), startColor = new Color(.72f, .64f, .52f, .35f), rotation = Random.Range(0f, 360f) }, 1);
            }
        }

        // --------------------------------------------------------- pony scale

        /// <summary>Scales the ponytail bone toward <paramref name="want"/> while the fibres are out and
        /// restores it once they are gone.</summary>
        private void Pony(float want)
        {
            // Picks up the ponytail bone only when asked to shrink it, restoring any previously
            // held bone first. The scale eases toward want at 5 per second, so reaching PonyK
            // (0.3) takes 0.14 s. Once back at 1 the bone is reset to exactly one and released, so
            // idle frames stop touching it.
            if (want < 1f && visual)
            {
                var t0 = visual.Bone("2jry00t0 pony02");
                if (t0 != ponyT) { if (ponyT) ponyT.localScale = Vector3.one; ponyT = t0; ponyCur = 1f; }
            }
            if (!ponyT) return;
            ponyCur = Mathf.MoveTowards(ponyCur, want, Time.deltaTime * 5f);
            if (want >= 1f && ponyCur >= 0.999f) { ponyT.localScale = Vector3.one; ponyT = null; ponyCur = 1f; }
            else ponyT.localScale = Vector3.one * ponyCur;
        }

        /// <summary>
        /// Runs after Unity's animation update, so bones are already posed when the meshes are
        /// built. When every state is off it only winds down the toad lights, the glow and the
        /// ponytail. Otherwise it retracts on death, records damage as a shiver during Jizo and
        /// feeds the pose. It then updates the shell, fibres and locks, and finally lets mode fall
        /// back to Off after a finished Retract.
        /// </summary>
        private void LateUpdate()
        {
            if (mode == HairState.Off && sm == ShellState.Off && spm == SpikeState.Off)
            {
                if (toadLights != null) ToadLights(0f);
                if (toadGlowOn) ToadGlowUpdate(0f);
                if (ponyT) Pony(1f);
                return;
            }
            // A dead or missing body triggers Retract once.
            if (!body || !body.healthComponent || !body.healthComponent.alive)
                if (mode != HairState.Off && mode != HairState.Retract) Retract();
            if (!visual) visual = Visual.Find(body);
            if (mode == HairState.Jizo && body && body.healthComponent)
            {
                float hp = body.healthComponent.health;
                // A drop of more than 0.5 health counts as a hit and starts the shiver.
                if (hp < lastHealth - .5f) shiverAt = Time.time;
                lastHealth = hp;
            }
            if (pose)
            {
                pose.AimPitch = Mathf.Asin(Mathf.Clamp(Aim.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
                bool bloomAssist = mode == HairState.Hell && sage;
                // Pose assist is 1 while firing in sage Hell, 0.6 otherwise in sage Hell, and 0 in
                // every other case.
                pose.Assist = bloomAssist && firing ? 1f : bloomAssist ? .6f : 0f;
                pose.BeatFsk = BeatFsk; pose.BeatSim = BeatSim;
            }
            ToadLights(mode == HairState.Hell && sage ? (firing ? 1f : .6f) : 0f);
            ToadGlowUpdate(mode == HairState.Hell && sage ? (firing ? 1f : .6f) : 0f);
            UpdateShell();
            UpdateSpikes();
            UpdateLocks();
            Pony(spm != SpikeState.Off ? PonyK : 1f);
            if (mode == HairState.Retract && sm == ShellState.Off && spm == SpikeState.Off) mode = HairState.Off;
        }
        /// <summary>
        /// Restores the ponytail scale and destroys what this instance created at runtime: the toad
        /// lights, the hosted objects and the meshes. The static materials are left alone.
        /// </summary>
        private void OnDestroy()
        {
            if (ponyT) ponyT.localScale = Vector3.one;
            if (assisting && visual) visual.EmittingGoemon = false;
            if (toadLights != null) foreach (var li in toadLights) if (li) UnityEngine.Object.Destroy(li.gameObject);
            foreach (var go in new[] { shellGo, lockGo, spikeGo, fxGo, tipGo })
                if (go) Destroy(go);
            if (tipMesh) Destroy(tipMesh);
            if (shellMesh) Destroy(shellMesh);
            if (lockMesh) Destroy(lockMesh);
            if (spikeMesh) Destroy(spikeMesh);
        }

        /// <summary>
        /// Overall phase; when it is Off and the shell and fibres are off too, LateUpdate does only
        /// cleanup.
        /// </summary>
        private enum HairState { Off, Jizo, Contract, Erupt, Hell, Retract }
        /// <summary>
        /// Grow, Collapse and Erupt hand over by themselves when their time runs out; Steady and
        /// Contract hold until a call changes them.
        /// </summary>
        private enum ShellState { Off, Grow, Steady, Contract, Collapse, Erupt }
        /// <summary>
        /// In and Out end only when every fibre's envelope has completed.
        /// </summary>
        private enum SpikeState { Off, In, Steady, Out }
    }
}
