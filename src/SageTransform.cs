/*
 * Plays a timed transformation effect on a character body. It begins with a gathering swirl of
 * particles and a shrinking ground ring, then two bone parts appear and drop onto the shoulders. A
 * burst follows with a flash, sparks, an expanding ring and a light, and then an aura that fades.
 * Begin ends any existing instance on the body, attaches a new one and starts an overlay timed by
 * the clock P, which is real elapsed time unless Progress is set. Update fires each stage once as
 * P passes its constant, and LateUpdate reposes the spawned model's bones. Finish either
 * completes, forcing the burst and letting the awaken overlay play out, or tears everything down.
 */
using RoR2;
using System.Linq;
using UnityEngine;

namespace JiraiyaMod
{
    /// <summary>
    /// Execution order 1150 makes Update and LateUpdate run after components with lower order
    /// values, so the bone copies below read poses those components have already set.
    /// </summary>
    [DefaultExecutionOrder(1150)]
    public sealed class SageTransform : MonoBehaviour
    {
        public const float MaAt = 1.0f;
        public const float PaAt = 1.15f;
        public const float DropTime = 0.15f;
        public const float BurstAt = 1.9f;
        public const float Length = 2.5f;
        /// <summary>
        /// SealAt also caps the gather overlay's own clock and sets the poof smoke parameter.
        /// </summary>
        public const float SealAt = 0.6f;

        CharacterBody body;
        Visual v;
        float started;
        /// <summary>
        /// A value of zero or more replaces the wall clock as P. Finish(true) pins it to Length.
        /// </summary>
        public float Progress = -1f;
        /// <summary>
        /// A value of zero or more marks completion, which switches AwakenTime to a plain count up
        /// to 0.7.
        /// </summary>
        float completedP = -1f;
        /// <summary>
        /// Per-frame cache for AwakenTime. awakenLast holds the frame number of the last advance.
        /// </summary>
        float awakenShown, awakenLast = -1f;
        Visual.Overlay gather, awaken;
        Visual toads;
        GameObject energy;
        ParticleSystem wisps, dust, aura;
        LineRenderer ring;
        Transform[] arrBones;
        Transform nl, nr, gl, gr, ma, pa;
        Quaternion dl, dr;
        /// <summary>
        /// Time.time at which each part arrived, or -1 before it arrives. Arrive uses these to pick
        /// its drop and bounce values.
        /// </summary>
        float maWall = -1, paWall = -1;
        bool burst, maPoof, paPoof, finished;
        float finishedAt;
        public bool Paused;

        float P => Progress >= 0f ? Progress : Time.time - started;
        public float Age => P;
        public bool Burst => burst;

        public static SageTransform Begin(CharacterBody body, Visual v)
        {
            // Finish(false) strips the old instance's overlays and objects at once. Destroy itself
            // only takes effect at the end of the frame.
            foreach (var d in body.GetComponents<SageTransform>()) d.Finish(false);
            var s = body.gameObject.AddComponent<SageTransform>();
            s.body = body; s.v = v; s.started = Time.time;
            // The overlay runs on its own clock capped at SealAt unless P is larger. With x = 1.0
            // and P = 0.4 it shows 0.6; with P = 1.2 it shows 1.2.
            s.gather = v.BeginOverlay("Transform08", null, 999f, x => Mathf.Max(s.P, Mathf.Min(x, SealAt)));
            s.gather.fadeIn = DropTime; s.gather.fadeOut = 0.04f; s.gather.armsOnlyWhenMoving = true;
            s.BuildEnergy();
            return s;
        }

        void BuildEnergy()
        {
            energy = new GameObject("Sage08 natural energy");
            energy.transform.SetParent(body.transform, false);
            energy.transform.position = body.footPosition;
            wisps = Vfx.Particles(energy.transform, new Color(1, .98f, .86f), 1.0f, .7f, 0f, 0f);
            // Local simulation space keeps the swirl centred on the body as it moves. Shape
            // emission is off because Gather supplies each particle's position and velocity.
            var m = wisps.main; m.simulationSpace = ParticleSystemSimulationSpace.Local; m.maxParticles = 240; m.startSize = new ParticleSystem.MinMaxCurve(.035f, .08f);
            var sh = wisps.shape; sh.enabled = false;
            var sheet = wisps.textureSheetAnimation; sheet.enabled = false;
            var vel = wisps.velocityOverLifetime; vel.enabled = false;
            var r = wisps.GetComponent<ParticleSystemRenderer>(); r.renderMode = ParticleSystemRenderMode.Stretch; r.velocityScale = .05f; r.lengthScale = 3.2f; r.sharedMaterial = Vfx.GlowMaterial;
            dust = Vfx.Particles(energy.transform, new Color(.72f, .66f, .55f), 1.0f, .8f, 0f, 0f);
            var dm = dust.main; dm.simulationSpace = ParticleSystemSimulationSpace.Local; dm.maxParticles = 120; dm.startSize = new ParticleSystem.MinMaxCurve(.35f, .8f);
            var dsh = dust.shape; dsh.enabled = false;
            dust.GetComponent<ParticleSystemRenderer>().sharedMaterial = Vfx.SoftGroundGlow;
            // The ring is 48 points in local space. Gather rewrites its radius and alpha every
            // frame.
            ring = Vfx.Strand(new Color(.92f, 1, .75f, .55f), .1f, 48); ring.transform.SetParent(energy.transform, false); ring.useWorldSpace = false; ring.loop = true;
        }

        Vector3 Foot => body.footPosition;

        void Update()
        {
            // Any lost reference, a dying visual or a dead body ends the effect without
            // completion.
            if (!body || !v || v.Dying || !body.healthComponent.alive) { Finish(false); return; }
            float a = Age;
            if (finished)
            {
                // After completion the component waits until the buff shows up, or 1.2 s pass,
                // before dropping the preview and removing itself.
                if (body.HasBuff(Plugin.SageBuff) || Time.time - finishedAt > 1.2f) { v.PreviewSage = false; Destroy(this); }
                return;
            }
            if (!burst && a < BurstAt) Gather(a);

            if (!maPoof && a >= MaAt) { maPoof = true; maWall = Time.time; SpawnToads(); Poof(true); }
            // Checks run in this order, so even when one frame crosses both times the toads spawn
            // before the second poof reads their bones.
            if (!paPoof && a >= PaAt) { paPoof = true; paWall = Time.time; Poof(false); }
            if (!burst && a >= BurstAt) DoBurst();
            // Aura emission falls linearly from 60 to 0 over the 0.8 s after BurstAt and is halved
            // while paused.
            if (burst && aura) { var em = aura.emission; em.rateOverTime = 60f * (1 - Mathf.Clamp01((a - BurstAt) / .8f)) * (Paused ? .5f : 1); }
        }

        void Gather(float a)
        {
            // part ramps in over the first 0.5 s and falls to half across the DropTime window
            // ending at BurstAt. It is cut to 0.35 while paused.
            float part = Mathf.Clamp01(Mathf.Max(a, Time.time - started) / .5f) * (1 - Mathf.Clamp01((a - BurstAt + .15f) / DropTime) * .5f) * (Paused ? .35f : 1);
            // The rate goes from 45 to 105 per second as a nears 1.5. At 60 fps with a = 1.5 and
            // part = 1, 1.75 rounds to 2 particles this frame.
            int n = Mathf.RoundToInt(Time.deltaTime * (45 + 60 * Mathf.Clamp01(a / 1.5f)) * part);
            for (int i = 0; i < n; i++)
            {
                float ang = Random.value * Mathf.PI * 2, rad = Random.Range(2.6f, 3.8f);
                Vector3 p = new Vector3(Mathf.Cos(ang) * rad, Random.Range(.1f, 2.4f), Mathf.Sin(ang) * rad);
                // Each wisp gets an inward speed plus a tangential push taken from the cross
                // product with up, so the particles spiral in.
                var outward = new Vector3(p.x, 0, p.z).normalized; var tan = Vector3.Cross(Vector3.up, -outward);
                wisps.Emit(new ParticleSystem.EmitParams
                {
                    position = p,
                    velocity = -outward * Random.Range(3.5f, 5f) + tan * Random.Range(2.5f, 4f) + Vector3.up * Random.Range(-.4f, .6f),
                    startLifetime = Random.Range(.55f, .75f),
                    startColor = Random.value < .45f ? new Color(1, 1, .92f) : new Color(.93f, .98f, .72f)
                }, 1);
            }
            // A weak, ground-level drawn current.
            if (Random.value < Time.deltaTime * 25f * part)
            {
                float ang = Random.value * Mathf.PI * 2; var p = new Vector3(Mathf.Cos(ang) * 2.8f, .1f, Mathf.Sin(ang) * 2.8f);
                dust.Emit(new ParticleSystem.EmitParams { position = p, velocity = -p.normalized * 2.2f + Vector3.up * .4f, startLifetime = .8f }, 1);
            }
            // The radius shrinks from 2.9 to 1.1 and restarts about every 0.77 s. The sine on the
            // alpha fades each pass in and out.
            float r = Mathf.Lerp(2.9f, 1.1f, Mathf.Repeat(a * 1.3f, 1f));
            for (int i=0;i<ring.positionCount;i++){float q=(float)i/ring.positionCount*Mathf.PI*2;ring.SetPosition(i,new Vector3(Mathf.Cos(q)*r,.06f,Mathf.Sin(q)*r));}
            ring.endColor = ring.startColor=new Color(.92f,1,.75f,.5f*part*Mathf.Sin(Mathf.Repeat(a*1.3f,1)*Mathf.PI));
        }

        void SpawnToads()
        {
            // Show only the two frog body meshes and copy the clavicle bones from the normal model.
            toads = Visual.Spawn("Sage", v.Presentation);
            // Renderers are enabled only when their name contains one of the two body names, so
            // only those meshes show.
            foreach (var r in toads.GetComponentsInChildren<Renderer>()) r.enabled = r.name.Contains("2fskbody") || r.name.Contains("2simbody");
            toads.Play("Sage_Idle", 0, true);
            var src = v.normal.GetComponentsInChildren<Transform>(true);
            arrBones = toads.GetComponentsInChildren<Transform>(true);
            nl = src.FirstOrDefault(t => t.name == "2jry00t0 l clavicle");
            nr = src.FirstOrDefault(t => t.name == "2jry00t0 r clavicle");
            gl = arrBones.FirstOrDefault(t => t.name == "2jrv00t0 l clavicle");
            gr = arrBones.FirstOrDefault(t => t.name == "2jrv00t0 r clavicle");
            ma = arrBones.FirstOrDefault(t => t.name == "2jrv00t0 sim_trall");
            pa = arrBones.FirstOrDefault(t => t.name == "2jrv00t0 fsk_trall");
            // dl and dr hold the rest-pose rotation difference from the normal clavicle to the
            // spawned one. Multiplying the live normal rotation by it gives the matching spawned
            // rotation.
            dl = Quaternion.Inverse(Visual.RestRotation("Normal", "2jry00t0 l clavicle")) * Visual.RestRotation("Sage", "2jrv00t0 l clavicle");
            dr = Quaternion.Inverse(Visual.RestRotation("Normal", "2jry00t0 r clavicle")) * Visual.RestRotation("Sage", "2jrv00t0 r clavicle");
            // Both parts start at zero scale. Arrive keeps them hidden until their arrival time is
            // set.
            foreach (var t in new[] { ma, pa }) if (t) t.localScale = Vector3.zero;
        }

        void LateUpdate()
        {
            if (!toads || burst) return;
            // Clavicles follow the normal model each frame, but only until the burst destroys the
            // spawned model.
            if (nl && gl) { gl.position = nl.position; gl.rotation = nl.rotation * dl; }
            if (nr && gr) { gr.position = nr.position; gr.rotation = nr.rotation * dr; }
            Arrive(ma, maWall); Arrive(pa, paWall);
        }

        void Arrive(Transform t, float at)
        {
            if (!t) return;
            float age = at < 0 ? -1f : Time.time - at;
            if (age < 0) { t.localScale = Vector3.zero; return; }
            // Over DropTime the height factor falls as 1 − u². At age 0.075, u = 0.5 gives a drop
            // factor of 0.75, an offset of about 0.64 and a scale of 0.85. After that the scale
            // wobbles as a decaying cosine around 1.
            float drop = age < DropTime ? 1 - age / DropTime * (age / DropTime) : 0;
            float s = age < DropTime ? Mathf.Lerp(.7f, 1.0f, age / DropTime) : 1 + .16f * Mathf.Exp(-(age - DropTime) * 9) * Mathf.Cos((age - DropTime) * 22);
            // Both changes apply to the bone's pose as it stands this frame.
            t.position += Vector3.up * (.85f * drop); t.localScale *= s;
        }

        void Poof(bool maSide)
        {
            var t = maSide ? nl : nr;
            // The left clavicle is used for ma and the right for pa. Without a bone, the smoke
            // falls back to a point above the body's core.
            var p = t ? t.position + Vector3.up * .55f : body.corePosition + Vector3.up * 1.2f;
            Vfx.Smoke(p, SealAt);
            Sfx04.Native("Play_Jiraiya07_KichiIn", p, .45f);
        }

        void DoBurst()
        {
            burst = true;
            Vector3 pos = body.corePosition + Vector3.up * .3f;
            v.PreviewSage = true;
            v.SageFlash();
            awaken = v.BeginOverlay(null, "Sage_Awaken08", 999f, x => AwakenTime());
            // The start is moved back by the fade-in time, and the clock comes from AwakenTime
            // rather than the overlay's own time.
            awaken.fadeIn = .01f; awaken.started -= awaken.fadeIn; awaken.fadeOut = DropTime;
            awaken.armsOnlyWhenMoving = true; awaken.maxRollWhenMoving = 1.5f;
            if (toads) { Destroy(toads.gameObject); toads = null; }
            if (energy)
            {
                // Emission is stopped so live particles finish. The object is removed one second
                // later.
                foreach (var p in energy.GetComponentsInChildren<ParticleSystem>()) p.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                if (ring) ring.enabled = false;
                Destroy(energy, 1f);
            }
            var blastObj = new GameObject("Sage08 transformation burst");
            blastObj.transform.SetParent(body.transform, false); blastObj.transform.position = pos;
            Destroy(blastObj, 1.6f);
            var flash = Vfx.Particles(blastObj.transform, new Color(1, .97f, .85f), .2f, .22f, 0, 0);
            var fm = flash.main; fm.simulationSpace = ParticleSystemSimulationSpace.Local; fm.startSize = new ParticleSystem.MinMaxCurve(4.5f, 6.0f);
            flash.transform.localPosition = Vector3.up * .3f;
            flash.GetComponent<ParticleSystemRenderer>().sharedMaterial = Vfx.SoftGroundGlow;
            flash.Emit(4);
            var spark = Vfx.Particles(blastObj.transform, new Color(1, .85f, .45f), .4f, .45f, 0, 0);
            var sm = spark.main; sm.maxParticles = 120; sm.startSize = new ParticleSystem.MinMaxCurve(.12f, .3f);
            for (int i = 0; i < 70; i++)
            {
                // Folding y to a non-negative value scaled by 0.6 sends the 70 sparks outward and
                // upward in a flattened dome.
                Vector3 d = Random.onUnitSphere; d.y = Mathf.Abs(d.y) * .6f;
                spark.Emit(new ParticleSystem.EmitParams { position = pos, velocity = d * Random.Range(8f, 15f), startLifetime = Random.Range(.25f, .45f) }, 1);
            }
            var wave = Vfx.Strand(new Color(1, .92f, .65f, .9f), .35f, 64); wave.transform.SetParent(blastObj.transform, false); wave.loop = true;
            // The ring centre is fixed in world space at the feet plus 0.15 up, so it stays put if
            // the body moves.
            var rg = wave.gameObject.AddComponent<RingGrow>(); rg.Center = Foot + Vector3.up * DropTime; rg.Radius = 6.5f; rg.Duration = .42f;
            var lo = new GameObject("Sage08 burst light"); lo.transform.SetParent(blastObj.transform, false);
            var l = lo.AddComponent<Light>(); l.type = LightType.Point; l.color = new Color(1, .85f, .55f); l.range = 14; l.intensity = 8;
            lo.AddComponent<LightFade>().Duration = .5f;
            Vfx.Smoke(pos, 2.2f); Sfx04.Play("Smoke", pos, .7f); Sfx04.Native("Play_mage_m2_impact", pos, .55f);
            // The aura starts at a rate of 60. Update winds it down afterwards.
            aura = Vfx.Particles(body.transform, new Color(1, .78f, .42f), .7f, .6f, 60, 1.4f);
            var am = aura.main; am.simulationSpace = ParticleSystemSimulationSpace.Local; am.startSize = new ParticleSystem.MinMaxCurve(.12f, .32f);
            var ash = aura.shape; ash.position = Vector3.up * 1.1f;
            aura.GetComponent<ParticleSystemRenderer>().sharedMaterial = Vfx.GlowMaterial;
        }

        public void Finish(bool completed)
        {
            // Once completed, only an ending without completion (death, a new transformation)
            // still runs, to clean up.
            if (finished && completed) return;
            if (completed)
            {
                if (!burst) DoBurst();
                // Freezing P at Length stops further stage changes. completedP keeps the progress
                // reached, never below BurstAt.
                completedP = Mathf.Max(P, BurstAt); Progress = Length;
                // The length lets the awaken clock climb to 0.7 and then fade. With AwakenTime at
                // 0.3, it adds max(0.15, 0.4) + 0.15 = 0.55 s from now.
                if (awaken != null) { float at = AwakenTime(); awaken.length = Time.time - awaken.started + Mathf.Max(DropTime, .7f - at) + DropTime; }
                if (aura) { var em = aura.emission; em.rateOverTime = 0; Destroy(aura.gameObject, 1f); aura = null; }
                finished = true; finishedAt = Time.time;
                return;
            }
            // The preview stays on if the buff is already present.
            if (v) { v.EndOverlay(gather, .12f); v.EndOverlay(awaken, .12f); if (!body || !body.HasBuff(Plugin.SageBuff)) v.PreviewSage = false; }
            if (toads) Destroy(toads.gameObject);
            if (energy) Destroy(energy);
            if (aura) Destroy(aura.gameObject);
            finished = true; Destroy(this);
        }

        float AwakenTime()
        {
            // The overlay callback and Finish can both ask in one frame. Caching keeps the value
            // from advancing twice.
            if (Time.frameCount == awakenLast) return awakenShown;
            awakenLast = Time.frameCount;
            if (completedP >= 0)
                awakenShown = Mathf.Min(.7f, awakenShown + Time.deltaTime);
            else
                awakenShown = Mathf.MoveTowards(awakenShown, Paused ? 0 : Mathf.Max(0, P - BurstAt), Time.deltaTime * (Paused ? 1.6f : 1.2f));
            return awakenShown;
        }

        void OnDestroy()
        {
            if (aura) Destroy(aura.gameObject);
            if (toads) Destroy(toads.gameObject);
            if (energy) Destroy(energy);
            // This clears the preview only when no Finish has already handled it and the buff is
            // absent.
            if (!finished && v && body && !body.HasBuff(Plugin.SageBuff)) v.PreviewSage = false;
        }
    }

    public sealed class RingGrow : MonoBehaviour
    {
        public Vector3 Center;
        public float Radius = 6, Duration = .4f;
        LineRenderer l;
        float start;
        Color c0;
        /// <summary>
        /// The ring switches to world space and keeps its first colour as the base for fading.
        /// </summary>
        void Start() { l = GetComponent<LineRenderer>(); l.useWorldSpace = true; start = Time.time; c0 = l.startColor; }
        void Update()
        {
            float t = Mathf.Clamp01((Time.time - start) / Duration);
            // Ease-out growth: at t = 0.5 the radius is 0.75·Radius.
            float r = Radius * (1 - (1 - t) * (1 - t));
            for (int i = 0; i < l.positionCount; i++)
            {
                float q = (float)i / l.positionCount * Mathf.PI * 2;
                l.SetPosition(i, Center + new Vector3(Mathf.Cos(q), 0, Mathf.Sin(q)) * r);
            }
            // Alpha fades linearly to zero while the width narrows from 0.35 to 0.08. The object
            // removes itself at t = 1.
            var c = new Color(c0.r, c0.g, c0.b, c0.a * (1 - t)); l.startColor = l.endColor = c; l.widthMultiplier = Mathf.Lerp(.35f, .08f, t);
            if (t >= 1) Destroy(gameObject);
        }
    }

    /// <summary>
    /// Holds a SummonActor reference on the GameObject it is attached to.
    /// </summary>
    public sealed class GuardLink : MonoBehaviour { public SummonActor Actor; }
}
