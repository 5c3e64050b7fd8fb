/*
 * Drives oil in three stages: a launched blob, the splash where it lands, and a puddle that
 * spreads from the impact. OilBlobFlight keeps its visuals hidden until the object has moved
 * RevealDistance from its first-frame position. After that, each LateUpdate wobbles, stretches and
 * ripples the blob and places its rim, glint and streak toward the camera. OilSplat.Create finds
 * the ground, plays a fading sheet and a droplet burst, and records the spot in a static list.
 * Patch and Create pair a puddle with a nearby splash in either order, and Grow hands the puddle
 * to PuddleGrow, which scales it up from PuddleStart.
 */
using UnityEngine;
using RoR2;
using System.Collections.Generic;
using On;

namespace JiraiyaMod {
    // the launch: the oil shows only once it has travelled clear of where it started, then wobbles,
    // stretches and glints in flight
    public sealed class OilBlobFlight : MonoBehaviour {
        Transform vis; Transform body; Transform glintT; Transform streakT; Transform rim; Transform shellT;
        /// <summary>
        /// live is this drop's own copy of the tear mesh, so rippling its vertices leaves other
        /// drops alone; baseV keeps the rest shape, curV is the reused output buffer, and k1 to k3
        /// are wave vectors of length 3, 4 and 5.
        /// </summary>
        Mesh live; Vector3[] baseV; Vector3[] curV; Vector3 k1, k2, k3;
        TrailRenderer tr; ParticleSystem drops;
        /// <summary>
        /// phase and spin start random so drops launched together do not wobble in step.
        /// </summary>
        Vector3 start; bool shown; float shownAt; float phase; float spin;

        void Awake() {
            OilBlob.BuildParts(transform, out vis, out body, out glintT, out streakT, out tr, out drops, out rim, out shellT);
            vis.gameObject.SetActive(false); // hidden until it has travelled clear
            phase = Random.value * 6.28f;
            spin = Random.value * 360f;
            if (OilBlob.RippleAmp > 0f) { // each drop rolls its own noise pattern
                live = Object.Instantiate(OilBlob.Tear());
                baseV = live.vertices; curV = new Vector3[baseV.Length];
                body.GetComponent<MeshFilter>().sharedMesh = live;
                if (shellT) shellT.GetComponent<MeshFilter>().sharedMesh = live;
                k1 = Random.onUnitSphere * 3f; k2 = Random.onUnitSphere * 4f; k3 = Random.onUnitSphere * 5f;
            }
        }

        void OnDisable() { }

        void Ripple(float t) { // undulate the mesh around its sphere radius; the normals must follow it
            if (live == null) return;
            float a = OilBlob.RippleAmp, w = t * OilBlob.RippleHz * 6.2831853f;
            for (int i = 0; i < baseV.Length; i++) {
                Vector3 p = baseV[i];
                // The weights 0.5, 0.3 and 0.2 add to 1, so h stays within -1 to 1 and each vertex
                // moves between 1-a and 1+a of its rest radius; with a=0.1 that is 0.9 to 1.1.
                float h = Mathf.Sin(Vector3.Dot(p, k1) + w) * 0.5f
                        + Mathf.Sin(Vector3.Dot(p, k2) - w * 1.3f) * 0.3f
                        + Mathf.Sin(Vector3.Dot(p, k3) + w * 0.7f) * 0.2f;
                curV[i] = p * (1f + a * h);
            }
            live.vertices = curV; live.RecalculateNormals();
        }

        void Start() {
            // Start runs before this object's first LateUpdate, so the reveal distance is measured
            // from where the blob was on its first frame.
            start = transform.position;
        }

        void LateUpdate() {
            if (!shown) {
                // Squared lengths are compared so no square root is needed.
                if ((transform.position - start).sqrMagnitude < OilBlob.RevealDistance * OilBlob.RevealDistance) return;
                shown = true;
                shownAt = Time.time;
                vis.gameObject.SetActive(true);
                if (tr) { tr.Clear(); tr.emitting = true; }
                drops.Play(); // the sling begins the instant it is revealed
            }
            float s = OilBlob.Size, t = Time.time - shownAt;
            phase += Time.deltaTime * OilBlob.WobbleHz * 6.2831853f;
            spin += Time.deltaTime * OilBlob.WobbleSpin;
            float shear = OilBlob.WobbleAmp * Mathf.Sin(phase);
            // The launch stretch decays as e^(-14t), halving about every 0.05 s, on top of a small
            // 0.08 sine jitter.
            float narrow = 1f + OilBlob.LaunchStretch * Mathf.Exp(-t * 14f) + 0.08f * Mathf.Sin(phase * 1.7f + 1f);
            Ripple(t);
            body.localRotation = Quaternion.AngleAxis(spin, Vector3.forward);
            body.localPosition = Vector3.zero;
            // x and y are divided by sqrt(narrow) while z is multiplied by it, so the product of
            // the three is s³(1-shear²). Stretching keeps the volume, and shear only trades x
            // against y; with narrow=4, x and y halve while z quadruples.
            Vector3 pulse = new Vector3((1f + shear) / Mathf.Sqrt(narrow), (1f - shear) / Mathf.Sqrt(narrow), narrow) * s;
            // When a shell exists, body and shell share the same mesh and pulse, and they differ
            // only by CoreScale versus ShellScale.
            body.localScale = pulse * (shellT ? OilBlob.CoreScale : 1f); // the hollow sheet is the shell
            if (shellT) {
                shellT.localRotation = body.localRotation; shellT.localPosition = Vector3.zero;
                shellT.localScale = pulse * OilBlob.ShellScale;
            }
            Camera cam = OilBlob.View();
            if (cam) { // every glint rides along the camera ray each frame, so it never gets left behind
                Vector3 c = body.position;
                Vector3 toCam = (cam.transform.position - c).normalized;
                float maxR = s * 0.5f * OilBlob.GlintOut; // no glint is sent further out than this
                if (rim) {
                    // plane is the half-size widened by the current shear; with s=1 and shear 0.2
                    // it is 0.6, so the rim spans the widest wobble.
                    float plane = s * 0.5f * Mathf.Max(1f + Mathf.Abs(shear), 1f); // the part of the sphere facing the camera
                    rim.position = c + toCam * plane * OilBlob.RimForward;
                    rim.rotation = Quaternion.LookRotation(-toCam, Vector3.up);
                    rim.localScale = Vector3.one * plane * 2f * OilBlob.RimOuter;
                }
                // The glint is pushed up by GlintLift and toward the camera's left. The streak
                // below goes lower and to the right and is rolled 35°, so the two highlights never
                // overlap.
                Vector3 gDir = (toCam + Vector3.up * OilBlob.GlintLift - cam.transform.right * 0.3f).normalized;
                glintT.position = c + gDir * maxR;
                glintT.rotation = Quaternion.LookRotation(-toCam, Vector3.up);
                glintT.localScale = new Vector3(1.1f, 1f, 0.3f) * s * OilBlob.GlintSize;
                Vector3 sDir = (toCam - Vector3.up * 0.35f + cam.transform.right * 0.55f).normalized;
                streakT.position = c + sDir * maxR;
                streakT.rotation = Quaternion.LookRotation(-toCam, Vector3.up) * Quaternion.Euler(0f, 0f, 35f);
                streakT.localScale = new Vector3(1.8f, 0.35f, 0.2f) * s * OilBlob.StreakSize;
            }
        }

        void OnDestroy() {
            if (live) Object.Destroy(live);
            // A blob destroyed before it was revealed never started its trail or droplets, so
            // nothing needs handing off and they go with the object.
            if (!vis || !shown) return;
            if (drops) { // let each droplet already in the air play out
                // Detaching with world position kept leaves the droplets where the blob died
                // instead of vanishing with it.
                drops.transform.SetParent(null, true);
                drops.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                Object.Destroy(drops.gameObject, OilBlob.DropLife + 0.1f);
            }
            if (tr) { // the tail must finish drawing before it is removed
                tr.transform.SetParent(null, true);
                tr.emitting = false;
                Object.Destroy(tr.gameObject, OilBlob.TrailTime + 0.05f);
            }
        }
    }

    // landing oil: a splash sheet and droplets now, and a puddle nearby grows out from the impact
    public sealed class OilSplat : MonoBehaviour {
        /// <summary>
        /// Both lists are static and shared by every splat and puddle, and they are what lets a
        /// splash and a puddle find each other whichever comes first.
        /// </summary>
        static readonly List<KeyValuePair<Vector3, float>> recent = new List<KeyValuePair<Vector3, float>>(); // splash spot, time
        static readonly List<KeyValuePair<GameObject, float>> patches = new List<KeyValuePair<GameObject, float>>(); // puddle, creation time
        MeshRenderer sheetR; MaterialPropertyBlock block; float born;

        public static void Create(Vector3 p, float patchRadius) {
            Vector3 n = Vector3.up;
            // The ray starts 1.2 above p and reaches 2.8 below it; on a miss the splat keeps p and
            // a straight-up normal.
            if (Physics.Raycast(p + Vector3.up * 1.2f, Vector3.down, out RaycastHit h, 4f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) { p = h.point; n = h.normal; }

            GameObject go = new GameObject("Jiraiya oil splat");
            go.transform.position = p;
            go.transform.rotation = Quaternion.FromToRotation(Vector3.up, n) * Quaternion.Euler(0f, Random.value * 360f, 0f);
            // The whole splat, with its sheet and droplets, is removed after 1.4 s.
            Object.Destroy(go, 1.4f);
            OilSplat sp = go.AddComponent<OilSplat>();
            sp.born = Time.time;
            GameObject shW = new GameObject("oil splash sheet");
            shW.transform.SetParent(go.transform, false);
            shW.transform.localPosition = Vector3.up * 0.16f; // lifted just off the surface
            shW.AddComponent<MeshFilter>().sharedMesh = OilBlob.Sheet();
            sp.sheetR = shW.AddComponent<MeshRenderer>();
            sp.sheetR.sharedMaterial = Vfx.GlowMaterial;
            sp.sheetR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            sp.block = new MaterialPropertyBlock();
            // Posing at t=0 makes the first rendered frame show the sheet at its starting size and
            // colour.
            sp.Pose(0f);

            ParticleSystem ps = OilBlob.MeshDrops(go.transform, "splat droplets", 48);
            ParticleSystem.MainModule mm = ps.main;
            mm.loop = false;
            mm.gravityModifier = OilBlob.SplatGravity;
            ps.Play();
            Quaternion align = Quaternion.FromToRotation(Vector3.up, n);
            for (int i = 0; i < OilBlob.SplatDrops; i++) {
                float a = Random.value * Mathf.PI * 2f;
                Quaternion cone = align;
                // The upward part is drawn between 0.4 and 1.6 times SplatUp before normalising,
                // so a larger SplatUp gives a steeper cone; align then turns the surface normal
                // into up.
                Vector3 bias = new Vector3(Mathf.Cos(a), Random.Range(OilBlob.SplatUp * 0.4f, OilBlob.SplatUp * 1.6f), Mathf.Sin(a));
                Vector3 d = cone * bias.normalized;
                ps.Emit(new ParticleSystem.EmitParams {
                    position = p + n * 0.2f,
                    velocity = d * Random.Range(OilBlob.SplatSpeedMin, OilBlob.SplatSpeedMax),
                    startLifetime = Random.Range(OilBlob.SplatLife * 0.6f, OilBlob.SplatLife),
                    startSize = Random.Range(OilBlob.SplatSizeMin, OilBlob.SplatSizeMax)
                }, 1);
            }

            // a puddle created just before this splat, close by, grows out from it
            recent.Add(new KeyValuePair<Vector3, float>(p, Time.time));
            // Iterating backwards lets RemoveAt run without skipping entries. Entries that are
            // destroyed or older than 0.4 s are dropped. A puddle within 2.5 is grown by its own
            // age and then removed so it cannot be grown twice.
            for (int i = patches.Count - 1; i >= 0; i--) {
                KeyValuePair<GameObject, float> q = patches[i];
                if (!q.Key || Time.time - q.Value > 0.4f) { patches.RemoveAt(i); continue; }
                if (Vector3.Distance(q.Key.transform.position, p) < 2.5f) { Grow(q.Key, Time.time - q.Value); patches.RemoveAt(i); }
            }
        }

        void Pose(float t) { // the sheet spreads out and fades
            float g = Mathf.Clamp01(t / OilBlob.SheetGrow);
            // Quadratic ease-out: at g=0.5 the sheet is already 0.75 of the way to SheetRadius.
            float grow = 1f - (1f - g) * (1f - g);
            // Fading begins halfway through SheetGrow and reaches zero SheetFade seconds later.
            float fade = 1f - Mathf.Clamp01((t - OilBlob.SheetGrow * 0.5f) / OilBlob.SheetFade);
            float rr = Mathf.Lerp(OilBlob.SheetStart, OilBlob.SheetRadius, grow);
            sheetR.transform.localScale = new Vector3(rr, 1f, rr);
            Color c = Color.Lerp(new Color(OilBlob.ShellInR * 1.4f, OilBlob.ShellInG * 1.4f, OilBlob.ShellInB * 1.4f),
                    new Color(OilBlob.PoolR, OilBlob.PoolG, OilBlob.PoolB), Mathf.Clamp01(grow * 0.7f + (1f - fade) * 0.6f));
            // Squaring fade makes the alpha drop faster than the colour shift.
            c.a = OilBlob.SheetAlpha * fade * fade;
            block.SetColor("_TintColor", c); block.SetColor("_Color", c);
            sheetR.SetPropertyBlock(block);
            // Disabling the renderer also stops Update from posing it again.
            if (fade <= 0f) sheetR.enabled = false;
        }

        void Update() {
            if (sheetR && sheetR.enabled) Pose(Time.time - born);
        }

        public static void Patch(GameObject visual) { // puddle created a little after its own splat: grow it
            if (!visual) return;
            for (int i = recent.Count - 1; i >= 0; i--) {
                // Splashes older than 0.5 s are pruned during the scan. The scan starts from the
                // newest entry, and the first one within 2.5 decides the growth.
                if (Time.time - recent[i].Value > 0.5f) { recent.RemoveAt(i); continue; }
                if (Vector3.Distance(recent[i].Key, visual.transform.position) < 2.5f) { Grow(visual, Time.time - recent[i].Value); return; }
            }
            // No splash is known yet, so the puddle waits here for a splash arriving within 0.4 s.
            patches.Add(new KeyValuePair<GameObject, float>(visual, Time.time));
            // At most 32 puddles are kept waiting, and the oldest is dropped first.
            if (patches.Count > 32) patches.RemoveAt(0);
        }

        static void Grow(GameObject visual, float already) {
            PuddleGrow pg = visual.GetComponent<PuddleGrow>() ?? visual.AddComponent<PuddleGrow>();
            // Taking 0.03 s off the elapsed time, floored at zero, makes the puddle start just
            // slightly behind the splash.
            pg.Begin(Mathf.Max(0f, already - 0.03f));
        }

    }

    // puddles grow out from the impact instead of materialising fully formed
    public sealed class PuddleGrow : MonoBehaviour {
        Vector3 full; float t0; bool init;
        public void Begin(float already) {
            // The full scale is captured only on the first Begin, so a later Begin restarts growth
            // toward the true size rather than toward a shrunken one.
            if (!init) { full = transform.localScale; init = true; }
            t0 = Time.time - already;
            Apply();
        }
        void Apply() {
            float f = Mathf.Clamp01((Time.time - t0) / Mathf.Max(0.01f, OilBlob.PuddleGrow));
            // Cubic ease-out: at f=0.5 the puddle is already 0.875 of the way to full size.
            float e = 1f - (1f - f) * (1f - f) * (1f - f); // quick at first, settling at the end
            float k = Mathf.Lerp(OilBlob.PuddleStart, 1f, e);
            transform.localScale = new Vector3(full.x * k, full.y, full.z * k);
            // Once growth completes the component removes itself and leaves the puddle at full
            // scale; y is never scaled.
            if (f >= 1f) Destroy(this);
        }
        void LateUpdate() { if (init) Apply(); } // keep the grow applied every frame until it is done
    }
}
