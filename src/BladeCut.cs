using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using RoR2;

namespace JiraiyaMod
{
    // Gamabunta's blade cut.
    //
    // Between Start and End the two ends of the blade are sampled every frame. The samples are
    // subdivided along a Catmull-Rom curve and drawn as a filled ribbon in world space that fades
    // over Fade seconds. At Strike a pressure front, a flash, a camera shake and bursts on the
    // enemies in front of the summon mark the impact.
    [DefaultExecutionOrder(1100)]
    public sealed class BladeCut : MonoBehaviour
    {
        /// <summary>
        /// If either of these goes away, LateUpdate destroys the cut.
        /// </summary>
        public SummonActor Actor;
        public Visual Model;
        Transform blade;
        Vector3 tipLocal, baseLocal;

        // The whole cut window, and the fade at its rear edge.
        public const float Start = 7.9f;
        /// <summary>
        /// A 0.26 s window. Strike at 8 falls 0.1 s into it, and samples older than Fade are
        /// dropped.
        /// </summary>
        public const float End = 8.16f;
        public const float Fade = 0.15f;

        // The moment of impact.
        public const float Strike = 8f;

        // Mesh ribbons: the sheet carries the cut, the additive edge is kept hidden.
        Mesh sheet;
        Mesh edge;
        MeshRenderer sheetR, edgeR;
        Material sheetM, edgeM;

        // Kept rather than allocated per frame.
        readonly List<Sample> samples = new List<Sample>();
        /// <summary>
        /// Cleared and refilled each frame.
        /// </summary>
        readonly List<Vector3> sv = new List<Vector3>(), ev = new List<Vector3>();
        readonly List<Color> sc = new List<Color>(), ec = new List<Color>();
        readonly List<int> st = new List<int>(), et = new List<int>();
        LineRenderer[] streaks;

        readonly List<Rib> rib = new List<Rib>();
        /// <summary>
        /// Three points on the blade line at one instant: a at 40 percent of the blade length, b at
        /// the tip, c at 122 percent.
        /// </summary>
        struct Rib { public float t; public Vector3 a, b, c; }
        /// <summary>
        /// Makes sure StrikeImpact runs once.
        /// </summary>
        bool struck;

        // Diagnostics only, default off.
        public static bool LogEvents = false;

        // Dust thrown up on the ground below the blade's reach while the cut is live.
        ParticleSystem arcDust;
        float nextArc;

        public static BladeCut Attach(SummonActor actor, Visual model)
        {
            // Without the bone there is nothing to sample, so no object is made and null is
            // returned.
            Transform blade = model.Bone("2gbt00t0 blade");
            if (blade == null) return null;
            GameObject go = new GameObject("Toad Blade Cut 19");
            // No parent. LateUpdate writes the ribbon straight into its mesh in WORLD space, so
            // parenting it to the boss would double every point by whatever scale the boss carries.
            BladeCut cut = go.AddComponent<BladeCut>();
            cut.Actor = actor;
            cut.Model = model;
            cut.blade = blade;

            // The two ends of the rigged blade, taken from the mesh itself: the vertex farthest from
            // the bone is the tip, and the vertex farthest from the tip is the base.
            SkinnedMeshRenderer smr = model.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .FirstOrDefault(x => x.name.ToLower().Contains("blade"));
            // Fallback when no blade mesh is found: tip 3 units up the bone's local Y, base at the
            // bone origin.
            cut.tipLocal = Vector3.up * 3f;
            cut.baseLocal = Vector3.zero;

            if (smr)
            {
                // -1 when this bone does not skin the mesh, and the fallback ends are kept.
                int bi = System.Array.IndexOf(smr.bones, blade);
                Mesh m = smr.sharedMesh;
                if (bi >= 0 && m)
                {
                    // The bind pose maps mesh space into the bone's local space, which is what
                    // blade.TransformPoint takes.
                    Matrix4x4 bind = m.bindposes[bi];
                    // Starting at -1 lets the first vertex win, since squared lengths are never
                    // negative.
                    float far = -1f, near = -1f;
                    Vector3 t = Vector3.zero, base_ = Vector3.zero;
                    foreach (Vector3 x in m.vertices)
                    {
                        Vector3 y = bind.MultiplyPoint3x4(x);
                        if (y.sqrMagnitude > far) { far = y.sqrMagnitude; t = y; }
                    }
                    // A second pass, because the base is measured from the tip found in the first.
                    foreach (Vector3 x in m.vertices)
                    {
                        Vector3 y = bind.MultiplyPoint3x4(x);
                        float d = (y - t).sqrMagnitude;
                        if (d > near) { near = d; base_ = y; }
                    }
                    cut.tipLocal = t;
                    cut.baseLocal = base_;
                }
            }
            cut.Build();
            return cut;
        }

        static Material Mat(bool additive, Color tint)
        {
            Material m = Vfx.Transparent();
            // A destination blend of One makes it additive.
            if (additive) m.SetInt("_DstBlend", 1);
            m.mainTexture = Texture2D.whiteTexture;
            m.SetColor("_TintColor", tint);
            // The tint is set on both the tint colour and the main colour.
            m.color = tint;
            return m;
        }

        void Build()
        {
            sheet = new Mesh { name = "Blade cut sheet" };
            // Rewritten every frame.
            sheet.MarkDynamic();
            edge = new Mesh { name = "Blade cut edge" };
            edge.MarkDynamic();

            // Backing sheet, drawn first.
            GameObject so = new GameObject("cut sheet");
            // The root is never moved here and keeps its default pose, so the children draw
            // world-space vertices in place.
            so.transform.SetParent(transform, false);
            so.AddComponent<MeshFilter>().sharedMesh = sheet;
            sheetR = so.AddComponent<MeshRenderer>();
            sheetM = Mat(false, Color.white);
            sheetR.sharedMaterial = sheetM;

            GameObject go = new GameObject("cut edge");
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = edge;
            edgeR = go.AddComponent<MeshRenderer>();
            edgeM = Mat(true, Color.white);
            edgeR.sharedMaterial = edgeM;

            // A handful of thin strokes riding just inside the curve, created hidden.
            streaks = new LineRenderer[7];
            for (int i = 0; i < streaks.Length; i++)
            {
                streaks[i] = Vfx.Strand(new Color(1f, 1f, 1f, 0f), 0.12f, 14);
                streaks[i].transform.SetParent(transform, false);
                streaks[i].enabled = false;
            }
        }

        void LateUpdate()
        {
            if (!Actor || !Model || !blade) { Destroy(gameObject); return; }
            // Timed on SageController.Now against Actor.started, not on Time.time.
            float age = SageController.Now - Actor.started;
            // End 8.16 plus Fade 0.15 is 8.31. The extra 0.1 lets the last samples drain, and
            // disabling stops further frames during the 0.05 s delay.
            if (age > 8.41f) { Destroy(gameObject, 0.05f); enabled = false; return; }
            if (SummonActor.QaNoFx)
            {
                // Effects are off: hide both ribbons.
                sheetR.enabled = edgeR.enabled = false;
                return;
            }

            // Both ends of the blade in world space this frame.
            Vector3 tip = blade.TransformPoint(tipLocal);
            Vector3 base_ = blade.TransformPoint(baseLocal);
            float len = (tip - base_).magnitude;
            // Falls back to the bone's up axis when the two ends coincide.
            Vector3 dir = len > 0.01f ? (tip - base_) / len : blade.up;

            if (age >= Start && age <= End)
            {
                samples.Add(new Sample { t = age, bas = base_, dir = dir, len = len });
                // The dust follows the cut itself rather than the shoulder.
                ArcDust(tip);
                // Caps memory if frames come very fast.
                if (samples.Count > 160) samples.RemoveAt(0);
            }
            if (LogEvents && age >= 7.85f && age <= 8.25f)
            {
                // Logging only. No scene, animation, camera, or damage target is changed.
                Vector3 planted = Actor.origin;
                Vector3 toTarget = Vector3.ProjectOnPlane(Actor.target - planted, Vector3.up);
                Vector3 toBlade  = Vector3.ProjectOnPlane(tip      - planted, Vector3.up);
                Vector3 fwd      = Vector3.ProjectOnPlane(Actor.transform.forward, Vector3.up);
                Plugin.Instance.Log.LogInfo("BUNTA19_BLADE age=" + age.ToString("0.000") +
                    " tipLeftOfTarget=" + (-Vector3.SignedAngle(toTarget, toBlade, Vector3.up)).ToString("0") +
                    " tipLeftOfFwd=" + (-Vector3.SignedAngle(fwd, toBlade, Vector3.up)).ToString("0") +
                    " fwdLeftOfTarget=" + (-Vector3.SignedAngle(toTarget, fwd, Vector3.up)).ToString("0") +
                    " tipR=" + toBlade.magnitude.ToString("0.0") +
                    " tipH=" + (tip.y - planted.y).ToString("0.0"));
            }
            while (samples.Count > 0 && age - samples[0].t > Fade) samples.RemoveAt(0);

            // Samples older than Fade are gone by now, so after 8.31 the set is empty and the
            // sheet is hidden.
            BuildMeshes(age);

            if (!struck && age >= Strike) { struck = true; StrikeImpact(age); }
        }

        // Catmull-Rom through the control points. The ribbon is a pure function of the sample set,
        // never of the frame that happens to invoke it.
        static Vector3 CR(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float u)
        {
            // Uniform Catmull-Rom: u = 0 gives p1 and u = 1 gives p2.
            float u2 = u * u, u3 = u2 * u;
            return 0.5f * (2f * p1 + (-p0 + p2) * u + (2f * p0 - 5f * p1 + 4f * p2 - p3) * u2
                           + (-p0 + 3f * p1 - 3f * p2 + p3) * u3);
        }

        // Rebuild the continuous ribbon from the samples. Each gap between two samples is split into
        // pieces of at most 4 degrees of blade turn, up to 16 pieces per gap.
        void Resample()
        {
            rib.Clear();
            int n = samples.Count;
            for (int i = 0; i < n; i++)
            {
                Sample v = samples[i];
                int pieces = 1;
                // A 10 degree turn gives 3 pieces. Turns of 64 degrees or more hit the cap of 16.
                if (i > 0) pieces = Mathf.Clamp(Mathf.CeilToInt(Vector3.Angle(samples[i - 1].dir, v.dir) / 4f), 1, 16);
                // The first sample adds only itself. Later ones add their in-between points ending
                // with the sample itself, so no point is doubled.
                for (int k = (i == 0 ? pieces : 1); k <= pieces; k++)
                {
                    float f = k / (float)pieces;
                    Sample m = v;
                    if (i > 0 && k < pieces)
                    {
                        Sample o = samples[i - 1];
                        // At either end the end sample stands in for the missing neighbour.
                        Vector3 p0 = i > 1 ? samples[i - 2].bas : o.bas;
                        Vector3 p3 = i < n - 1 ? samples[i + 1].bas : v.bas;
                        m.t = Mathf.Lerp(o.t, v.t, f);
                        m.bas = CR(p0, o.bas, v.bas, p3, f);
                        // Orientation spins at a fixed angular rate, so dir is slerped rather than
                        // interpolated component-wise.
                        m.dir = Vector3.Slerp(o.dir, v.dir, f).normalized;
                        m.len = Mathf.Lerp(o.len, v.len, f);
                    }
                    rib.Add(new Rib { t = m.t,
                                    a = m.bas + m.dir * m.len * 0.40f,
                                    b = m.bas + m.dir * m.len,
                                    c = m.bas + m.dir * m.len * 1.22f });
                }
            }
        }

        void BuildMeshes(float age)
        {
            // A strip needs at least two rows.
            sheetR.enabled = samples.Count >= 2;
            edgeR.enabled = false;
            if (samples.Count < 2) return;

            Resample();
            int last = rib.Count - 1;
            float head = rib[last].t;

            sv.Clear(); sc.Clear(); st.Clear();
            for (int i = 0; i <= last; i++)
            {
                Rib v = rib[i];
                // 1 for a fresh point, 0 once it is Fade seconds old.
                float age01 = 1f - Mathf.Clamp01((age - v.t) / Fade);
                // Tapers towards the oldest end of the ribbon.
                float taper = Mathf.Sin(Mathf.Clamp01(last > 0 ? i / (float)last : 1f) * Mathf.PI * 0.5f);
                // The newest row gets 0.25 and rows 0.019 s behind it get full strength, which
                // softens the leading edge.
                float n = Mathf.Clamp01((head - v.t) / 0.025f + 0.25f);
                // At the oldest row, q and p sit 15 percent of the way from the tip toward a and
                // c.
                float scale = Mathf.Lerp(Fade, 1f, taper);
                Vector3 q = Vector3.Lerp(v.b, v.a, scale);
                Vector3 p = Vector3.Lerp(v.b, v.c, scale);
                Vector3 m = Vector3.Lerp(q, v.b, 0.75f);

                // Four vertices across the cut: transparent inner edge, soft body, bright blade line,
                // transparent outer edge.
                sv.Add(q); sv.Add(m); sv.Add(v.b); sv.Add(p);

                // Squaring the age term makes the fade fall off faster than linear.
                float gut = age01 * age01 * taper * n;
                sc.Add(new Color(0.9f, 0.95f, 1f, 0f));
                sc.Add(new Color(0.92f, 0.96f, 1f, 0.55f * gut));
                sc.Add(new Color(1f, 1f, 1f, 0.97f * gut));
                sc.Add(new Color(0.9f, 0.95f, 1f, 0f));

                if (i > 0)
                {
                    // Four vertices per row, so rows a and b are joined by three strips.
                    int a = (i - 1) * 4, b = i * 4;
                    for (int k = 0; k < 3; k++)
                    {
                        st.Add(a + k); st.Add(b + k); st.Add(a + k + 1);
                        st.Add(a + k + 1); st.Add(b + k); st.Add(b + k + 1);
                    }
                }
            }
            // Cleared first because the vertex count changes from frame to frame.
            sheet.Clear();
            sheet.SetVertices(sv); sheet.SetColors(sc); sheet.SetTriangles(st, 0);
            sheet.RecalculateBounds();
        }

        void ArcDust(Vector3 tip)
        {
            // At most one batch of 3 every 0.02 s, about 150 particles a second.
            if (SummonActor.QaNoFx || Time.time < nextArc) return;
            nextArc = Time.time + 0.02f;
            if (!arcDust) arcDust = GroundDust.Dust(transform, 120, Actor.scale);
            Vector3 planted = Actor.origin;
            Vector3 toBlade = Vector3.ProjectOnPlane(tip - planted, Vector3.up);
            // Tip within one unit of the origin horizontally, so the direction is unreliable.
            if (toBlade.sqrMagnitude < 1f) return;

            // Out beyond the blade's own reach rather than at the hip, and only a few at a time.
            Vector3 p = GroundDust.On(planted + toBlade * 1.6f, 0f);
            for (int i = 0; i < 3; i++)
                arcDust.Emit(new ParticleSystem.EmitParams {
                    position = p + Random.insideUnitSphere * 2f * Actor.scale + Vector3.up * 1f * Actor.scale,
                    velocity = toBlade.normalized * Random.Range(4f, 9f) + Vector3.up * Random.Range(1.5f, 4f),
                    startLifetime = Random.Range(0.5f, 0.9f),
                    startSize = Random.Range(2f, 3.8f) * Actor.scale,
                    rotation = Random.Range(0f, 360f) }, 1);
        }

        // Kept, but no longer the thing that says "cut". The sheets do that now.
        void Streaks(float age)
        {
            bool show = age >= Start && age <= 8.05f && samples.Count > 3;
            for (int i = 0; i < streaks.Length; i++)
            {
                LineRenderer line = streaks[i];
                line.enabled = show;
                if (!show) continue;
                // A spread of radii about the blade length, so the strokes read as a bundle rather
                // than one repeated line.
                float off = (i - 3) * 0.12f;
                float dim = Mathf.Clamp01(1f - (age - Start) / 0.3f) * 0.55f;
                line.startColor = line.endColor = new Color(0.95f, 0.98f, 1f,
                    dim * (i % 2 == 0 ? 1f : 0.6f));
                line.widthMultiplier = (i % 3 == 0 ? 0.22f : 0.1f) * Actor.scale;

                int count = line.positionCount;
                int span = samples.Count;
                for (int s = 0; s < count; s++)
                {
                    Sample v = samples[Mathf.Clamp(span - count + s, 0, span - 1)];
                    float r = v.len * (1.04f + off + Fade * Mathf.Sin(i * 1.7f));
                    line.SetPosition(s, v.bas + v.dir * r);
                }
            }
        }

        void StrikeImpact(float age)
        {
            // Visual impact only: a pressure front, bursts on the enemies in front of the summon,
            // a camera shake and a short flash.
            Vector3 planted = Actor.origin;
            Vector3 fwd = Actor.target - planted;
            fwd = Vector3.ProjectOnPlane(fwd, Vector3.up);
            // Target almost straight above or at the origin (under about 0.32 units away), so the
            // summon's facing is used instead.
            if (fwd.sqrMagnitude < 0.1f) fwd = Actor.transform.forward;
            fwd.Normalize();
            PressureFront.Create(planted, fwd, 38f, Actor.scale);

            int hits = 0;
            if (Actor.owner)
            {
                Vector3 toTarget = (Actor.target - planted).normalized;
                Vector3 from = planted + Vector3.up * 8f;
                // Same 38 radius as the pressure front.
                foreach (HurtBox hurtBox in Combat.Around(Actor.owner, from, 38f, true))
                {
                    Vector3 point = Combat.Point(hurtBox, from);
                    // Skips only enemies more than about 104.5 degrees from the target direction,
                    // a wedge of about 209 degrees.
                    if (Vector3.Dot((point - planted).normalized, toTarget) > -0.25f)
                    {
                        hits++;
                        Vfx.Burst(point, 3.2f, new Color(1f, 0.97f, 0.9f));
                        Vfx.Burst(point, 1.6f, new Color(0.75f, 0.88f, 1f));
                    }
                }
            }

            ShakeEmitter shake = new GameObject("Toad Blade Cut shake").AddComponent<ShakeEmitter>();
            shake.transform.position = planted + fwd * 12f;
            shake.duration = 0.32f;
            shake.radius = 70f;
            shake.amplitudeTimeDecay = true;
            shake.wave = new Wave { amplitude = 0.16f, frequency = 14f, cycleOffset = 0f };
            // Outlives the 0.32 s shake.
            Destroy(shake.gameObject, 0.6f);

            Light flash = new GameObject("Toad Blade Cut flash").AddComponent<Light>();
            flash.transform.position = planted + fwd * 10f + Vector3.up * 6f;
            flash.type = LightType.Point;
            flash.color = new Color(0.85f, 0.92f, 1f);
            flash.range = 40f;
            flash.intensity = 3f;
            flash.gameObject.AddComponent<LightFade>().Duration = 0.22f;

            if (LogEvents)
                Plugin.Instance.Log.LogInfo("BUNTA19_STRIKE age=" + age.ToString("0.000") +
                    " frame=" + Time.frameCount.ToString() +
                    " hitsVisual=" + hits.ToString());
        }

        void OnDestroy()
        {
            // Meshes and materials made in Build for this instance.
            if (sheet) Destroy(sheet);
            if (edge) Destroy(edge);
            if (sheetM) Destroy(sheetM);
            if (edgeM) Destroy(edgeM);
        }

        /// <summary>
        /// One frame's blade pose: time, base point, unit direction to the tip, and length.
        /// </summary>
        struct Sample { public float t; public Vector3 bas, dir; public float len; }
    }
}
