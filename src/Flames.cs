/*
 * Builds procedural fire visuals out of Unity particle systems and fades them out when they end.
 * Tongues makes vertical flame billboards and Glowing makes additive motes, and Build, Wave,
 * ConvergenceBoil and WaveBirth combine these two with fixed or seeded parameters. The lick curves
 * are created on first use, the bubble and plume curves when the type initializes, and the heat
 * gradients on first access, and all of them are shared by every system built afterwards.
 * PatchFade runs separately: Release captures a visual's meshes once, and Update then fades or
 * flattens them each frame until they reach zero.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JiraiyaMod
{
    /// <summary>
    /// Shared flame building blocks: the lick gradients, the vertical-billboard tongue system,
    /// the glowing ember/smoke system and the living field built from them.
    /// </summary>
    public static class Flames
    {
        /// <summary>
        /// Each cached gradient starts null and is filled by its property on first read, so every
        /// flame using the same property shares one Gradient instance.
        /// </summary>
        private static Gradient heat;
        private static Gradient rimHeat;
        private static Gradient riding;
        private static AnimationCurve lickX;
        private static AnimationCurve lickY;

        /// <summary>The flame sprite sheet, played as a 4 x 2 tile animation.</summary>
        public static Material Flame => Vfx.Source("BurnFlame04.png");

        public static Gradient Heat => heat ?? (heat = G(
            new Color(1f, .97f, .80f), new Color(1f, .72f, .27f), new Color(.90f, .36f, .10f), .85f, .50f));

        public static Gradient RimHeat => rimHeat ?? (rimHeat = G(
            new Color(1f, .92f, .70f), new Color(1f, .62f, .20f), new Color(.88f, .32f, .08f), .78f, .45f));

        public static Gradient Riding => riding ?? (riding = G(
            new Color(1f, .95f, .75f), new Color(1f, .68f, .22f), new Color(.90f, .34f, .08f), .9f, .55f));

        /// <summary>
        /// Colour runs from a at birth through b at 45% of life to c at death. Alpha rises from 0
        /// to peak by 15%, eases to mid at 55% and is back to 0 at 90%, so the last tenth of each
        /// lifetime is invisible.
        /// </summary>
        private static Gradient G(Color a, Color b, Color c, float peak, float mid)
        {
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 0.45f), new GradientColorKey(c, 1f) },
                      new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(peak, 0.15f), new GradientAlphaKey(mid, 0.55f), new GradientAlphaKey(0f, 0.9f) });
            return g;
        }

        /// <summary>Deterministic per placement: all clients agree, positions never shuffle.</summary>
        public static System.Random Rng(Vector3 p)
        {
            // Each coordinate is scaled and rounded before hashing, so tiny drifts don't change
            // the seed. For example, x = 1.0 and x = 1.05 both round to 5 after the 5.3 scale. y
            // is scaled by only 2.1, so height must differ more than x or z before the seed
            // changes.
            return new System.Random(Mathf.RoundToInt(p.x * 5.3f) * 73856093 ^
                                     Mathf.RoundToInt(p.z * 5.3f) * 19349663 ^
                                     Mathf.RoundToInt(p.y * 2.1f) * 83492791);
        }

        /// <summary>
        /// Gives a uniform value in [a, b). Every call consumes one step of r's sequence.
        /// </summary>
        public static float R(System.Random r, float a, float b)
        {
            return a + (float)r.NextDouble() * (b - a);
        }

        /// <summary>
        /// A licking tongue system: vertical billboards rising from a circle (or a point when the
        /// radius is zero), stretched by the lick curves over their lifetime.
        /// </summary>
        public static ParticleSystem Tongues(Transform parent, string name, Vector3 local,
            float shapeRadius, int max, float rate, Vector2 width, Vector2 height, Vector2 life,
            Vector2 rise, float noise, float noiseFrequency, Gradient color, bool rim)
        {
            // Both lick curves are built together on the first call and reused by every later
            // tongue system.
            if (lickX == null)
            {
                // Width multiplier: 55% at birth, full at 22% of life, then narrowing to 62%.
                lickX = new AnimationCurve(new Keyframe(0f, .55f), new Keyframe(.22f, 1f), new Keyframe(1f, .62f));
                // Height multiplier: 40% at birth, full by 30%, slightly over full at 70%, and 80%
                // at death.
                lickY = new AnimationCurve(new Keyframe(0f, .4f), new Keyframe(.3f, 1f), new Keyframe(.7f, 1.03f), new Keyframe(1f, .8f));
            }
            GameObject o = new GameObject(name);
            o.transform.SetParent(parent, false);
            o.transform.localPosition = local;
            ParticleSystem ps = o.AddComponent<ParticleSystem>();
            // A newly added system is stopped and cleared first because Unity only allows the main
            // module's duration to be changed while the system is not playing. Play at the end
            // restarts it.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule m = ps.main;
            m.loop = true;
            m.duration = 5f;
            m.startLifetime = new ParticleSystem.MinMaxCurve(life.x, life.y);
            m.startSpeed = 0f;
            m.startSize3D = true;
            m.startSizeX = new ParticleSystem.MinMaxCurve(width.x, width.y);
            m.startSizeY = new ParticleSystem.MinMaxCurve(height.x, height.y);
            // Depth copies the width range, so each billboard keeps the proportions chosen by
            // width and height.
            m.startSizeZ = m.startSizeX;
            m.startRotation = new ParticleSystem.MinMaxCurve(-0.2f, 0.2f);
            m.startColor = Color.white;
            m.maxParticles = max;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.ShapeModule sh = ps.shape;
            if (shapeRadius > 0f)
            {
                sh.shapeType = ParticleSystemShapeType.Circle;
                // Tilting the circle by 90 degrees about x lays it flat on the ground plane.
                sh.rotation = new Vector3(90f, 0f, 0f);
                sh.radius = shapeRadius;
                // A rim system emits only from the outer 40% band of the circle, while other
                // systems fill the whole disc.
                sh.radiusThickness = rim ? 0.4f : 1f;
            }
            else
            {
                sh.enabled = false;
            }
            ParticleSystem.EmissionModule e = ps.emission;
            e.rateOverTime = rate;
            ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            // x and z are given as zero two-constant ranges so that all three axes use the same
            // curve mode as y, which the velocity module requires.
            vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.y = new ParticleSystem.MinMaxCurve(rise.x, rise.y);
            ParticleSystem.NoiseModule nz = ps.noise;
            // Noise is switched on only when noise is positive. The other settings are still
            // written, so they apply if noise is enabled later.
            nz.enabled = noise > 0f;
            nz.strength = noise;
            nz.frequency = noiseFrequency;
            nz.scrollSpeed = 0.9f;
            nz.damping = true;
            nz.quality = ParticleSystemNoiseQuality.Low;
            nz.octaveCount = 1;
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = color;
            ParticleSystem.SizeOverLifetimeModule socc = ps.sizeOverLifetime;
            socc.enabled = true;
            socc.separateAxes = true;
            // Each axis is the start size times the lick curve. For example, a width of 1.2
            // becomes 0.66 at birth and 1.2 at 22% of life.
            socc.x = new ParticleSystem.MinMaxCurve(1f, lickX);
            socc.y = new ParticleSystem.MinMaxCurve(1f, lickY);
            socc.z = socc.x;
            ParticleSystem.TextureSheetAnimationModule sheet = ps.textureSheetAnimation;
            sheet.enabled = true;
            sheet.numTilesX = 4;
            sheet.numTilesY = 2;
            sheet.animation = ParticleSystemAnimationType.WholeSheet;
            // The frame value is picked between 0 and 0.999 of the eight tiles. Stopping just
            // under 1 keeps the tile index inside the sheet.
            sheet.frameOverTime = new ParticleSystem.MinMaxCurve(0f, 0.999f);
            sheet.cycleCount = 1;
            ParticleSystemRenderer rr = ps.GetComponent<ParticleSystemRenderer>();
            rr.sharedMaterial = Flame;
            rr.renderMode = ParticleSystemRenderMode.VerticalBillboard;
            // Raising the pivot by half the particle's height puts each tongue's base at its spawn
            // point instead of its centre.
            rr.pivot = new Vector3(0f, 0.5f, 0f);
            // Half of the particles are mirrored horizontally, so neighbouring tongues look
            // different.
            rr.flip = new Vector3(0.5f, 0f, 0f);
            ps.Play();
            return ps;
        }

        /// <summary>Glowing embers / smoke / boil with the game's own additive mote material.</summary>
        public static ParticleSystem Glowing(Transform parent, string name, Vector3 local, float shapeRadius,
            int max, float rate, Vector2 size, Vector2 life, Vector2 rise, Color color, float peakAlpha,
            float noise, AnimationCurve grow = null)
        {
            GameObject o = new GameObject(name);
            o.transform.SetParent(parent, false);
            o.transform.localPosition = local;
            ParticleSystem ps = o.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule m = ps.main;
            m.loop = true;
            m.duration = 5f;
            m.startLifetime = new ParticleSystem.MinMaxCurve(life.x, life.y);
            m.startSpeed = 0f;
            // Uses one uniform size per particle, unlike the separate width and height used for
            // tongues.
            m.startSize = new ParticleSystem.MinMaxCurve(size.x, size.y);
            m.startColor = Color.white;
            m.maxParticles = max;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.ShapeModule sh = ps.shape;
            if (shapeRadius > 0f)
            {
                sh.shapeType = ParticleSystemShapeType.Circle;
                sh.rotation = new Vector3(90f, 0f, 0f);
                sh.radius = shapeRadius;
            }
            else
            {
                sh.enabled = false;
            }
            ParticleSystem.EmissionModule e = ps.emission;
            e.rateOverTime = rate;
            ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.y = new ParticleSystem.MinMaxCurve(rise.x, rise.y);
            ParticleSystem.NoiseModule nz = ps.noise;
            nz.enabled = noise > 0f;
            nz.strength = noise;
            nz.frequency = 0.8f;
            nz.scrollSpeed = 0.6f;
            nz.quality = ParticleSystemNoiseQuality.Low;
            nz.octaveCount = 1;
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            // Multiplying the colour by 0.75 darkens the end of life. Alpha goes 0 → peakAlpha at
            // 18% → 80% of peakAlpha at 60% → 0 at death.
            g.SetKeys(new[] { new GradientColorKey(color, 0f), new GradientColorKey(color * 0.75f, 1f) },
                      new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(peakAlpha, 0.18f), new GradientAlphaKey(peakAlpha * 0.8f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            // Without a grow curve, size over lifetime stays off and particles keep their start
            // size.
            if (grow != null)
            {
                ParticleSystem.SizeOverLifetimeModule sizeMod = ps.sizeOverLifetime;
                sizeMod.enabled = true;
                sizeMod.size = new ParticleSystem.MinMaxCurve(1f, grow);
            }
            ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = Vfx.GlowMaterial;
            ps.Play();
            return ps;
        }

        /// <summary>
        /// The living field: one or two core tongue systems placed around a random spin, a licking
        /// rim, embers, sometimes smoke, and bubbling hot spots, all seeded by the placement.
        /// </summary>
        public static FireField Build(GameObject o, float radius)
        {
            // Every random draw below comes from this one seeded sequence in a fixed order.
            // Adding, removing or reordering an R or NextDouble call shifts every value after it
            // for all placements.
            System.Random rng = Rng(o.transform.position);
            // Ties flame scale to the field radius within bounds. Radius 3 gives 0.714, which is
            // clamped up to 0.72; radius 5 gives 1.19, which is clamped down to 1.12.
            float scaleBoost = Mathf.Clamp(radius / 4.2f, 0.72f, 1.12f);
            float breathe = R(rng, 0.8f, 1.22f) * scaleBoost; // how high the flame burns
            float tall = R(rng, 0.85f, 1.15f);

            FireField field = o.AddComponent<FireField>();
            field.Radius = radius;

            List<ParticleSystem> cores = new List<ParticleSystem>();
            // Fields with a radius of at least 4.6 get two core systems.
            int n = radius >= 4.6f ? 2 : 1;
            float spin = R(rng, 0f, Mathf.PI * 2f);
            for (int i = 0; i < n; i++)
            {
                // The second core sits roughly opposite the first, within ±0.9 radians of spin +
                // π.
                float angle = i == 0 ? spin : spin + Mathf.PI + R(rng, -0.9f, 0.9f);
                // A single core stays within 22% of the radius from the centre. When there are
                // two, each sits 22–42% out, so they separate.
                float offset = n == 1 ? R(rng, 0f, 0.22f) : R(rng, 0.22f, 0.42f);
                Vector3 p = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius * offset;
                // The second core burns at 60–85% of the first core's height.
                float h = breathe * (i == 0 ? 1f : R(rng, 0.6f, 0.85f));
                cores.Add(Tongues(o.transform, "Living blaze core", p + Vector3.up * 0.02f,
                    radius * (n == 1 ? 0.42f : 0.28f), n == 1 ? 20 : 14,
                    R(rng, 8.5f, 12.5f) * (n == 1 ? 1f : 0.72f),
                    new Vector2(0.85f, 1.35f) * tall * scaleBoost, new Vector2(2.1f, 3.9f) * h,
                    new Vector2(1.05f, 1.6f), new Vector2(0.7f, 1.6f), 0.42f, R(rng, 0.9f, 1.3f), Heat, false));
            }
            field.Cores = cores.ToArray();
            // The rim circle spans 88% of the radius and emits from its outer band. Its rate
            // scales with radius, clamped to 0.8–1.7 times.
            field.Rim = Tongues(o.transform, "Living blaze licking rim", Vector3.up * 0.02f,
                radius * 0.88f, 26, R(rng, 10f, 15f) * Mathf.Clamp(radius / 4f, 0.8f, 1.7f),
                new Vector2(0.7f, 1.15f) * tall, new Vector2(0.8f, 1.7f) * R(rng, 0.85f, 1.12f),
                new Vector2(0.65f, 1.05f), new Vector2(0.15f, 0.45f), 0.65f, 1.6f, RimHeat, true);
            field.Embers = Glowing(o.transform, "Living blaze embers", Vector3.up * 0.6f, radius * 0.55f,
                24, R(rng, 5.5f, 9f), new Vector2(0.04f, 0.1f), new Vector2(1.2f, 2f), new Vector2(1.5f, 3f),
                new Color(1f, 0.62f, 0.15f), 1f, 0.9f);
            // The negative gravity modifier makes embers accelerate upward on top of their rise
            // velocity.
            ParticleSystem.MainModule emberMain = field.Embers.main;
            emberMain.gravityModifier = -0.2f;
            // About 65% of placements get smoke, positioned higher when breathe is larger.
            // Otherwise field.Smoke is not assigned here.
            if (rng.NextDouble() < 0.65)
            {
                field.Smoke = Glowing(o.transform, "Living blaze smoke", Vector3.up * 2.3f * breathe, 0.35f, 10,
                    R(rng, 1.6f, 2.6f), new Vector2(1f, 1.7f) * scaleBoost, new Vector2(2.2f, 3f), new Vector2(0.9f, 1.6f),
                    new Color(0.20f, 0.18f, 0.17f), 0.28f, 0.35f, plume);
            }
            // Hot spots have no rise, so they swell in place along the bubble curve. Their noise
            // of 0 leaves the noise module off.
            field.Boil = Glowing(o.transform, "Living blaze hot spots", Vector3.up * 0.1f, radius * 0.75f,
                24, R(rng, 10f, 15f) * Mathf.Clamp(radius / 4f, 0.7f, 1.5f), new Vector2(0.12f, 0.32f),
                new Vector2(0.25f, 0.45f), Vector2.zero, new Color(1f, 0.80f, 0.4f), 0.9f, 0f, bubble);
            field.Init();
            return field;
        }

        /// <summary>
        /// Riding fire: tongues and embers emitted from a box strip 0.9 radius wide under the parent.
        /// </summary>
        public static void Wave(Transform parent, float radius)
        {
            // Tongues is called with radius 0, which disables the shape. The shape is then
            // re-enabled here as a box.
            ParticleSystem.ShapeModule sh = Tongues(parent, "Goemon09 burning wave front", Vector3.up * 0.05f, 0f,
                40, 22f, new Vector2(0.8f, 1.5f), new Vector2(0.8f, 2.6f), new Vector2(0.45f, 0.8f),
                new Vector2(0.2f, 0.6f), 0.5f, 1.4f, Riding, false).shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Box;
            sh.rotation = Vector3.zero;
            // The box is 0.9 × radius wide along local x, thin in y and 4 units deep in z. Neither
            // system is returned: both live under parent.
            sh.scale = new Vector3(radius * 0.9f, 0.1f, 4f);
            ParticleSystem.ShapeModule es = Glowing(parent, "Goemon09 wave embers", Vector3.up * 0.5f, 0f, 80, 40f,
                new Vector2(0.05f, 0.12f), new Vector2(0.4f, 0.8f), new Vector2(0.5f, 1.5f),
                new Color(1f, 0.62f, 0.15f), 1f, 0.6f).shape;
            es.enabled = true;
            es.shapeType = ParticleSystemShapeType.Box;
            es.rotation = Vector3.zero;
            es.scale = new Vector3(radius * 0.9f, 0.4f, 3f);
        }

        /// <summary>A boil of tongues and bubbles at the given point.</summary>
        public static GameObject ConvergenceBoil(Vector3 point)
        {
            // The object is created at the point and is not set to destroy itself, so whoever
            // calls this is responsible for destroying the returned root.
            GameObject g = new GameObject("Goemon09 convergence boil") { transform = { position = point } };
            Tongues(g.transform, "Goemon09 convergence tongues", Vector3.up * 0.05f, 1.6f, 16, 11f,
                new Vector2(0.8f, 1.2f), new Vector2(1f, 2f), new Vector2(0.55f, 0.9f), new Vector2(0.2f, 0.6f),
                0.4f, 1.3f, RimHeat, false);
            Glowing(g.transform, "Goemon09 convergence bubbles", Vector3.up * 0.1f, 2.4f, 40, 26f,
                new Vector2(0.18f, 0.42f), new Vector2(0.25f, 0.45f), Vector2.zero, new Color(1f, 0.8f, 0.4f), 0.9f, 0f, bubble);
            return g;
        }

        /// <summary>
        /// The wave's birth: a burst of tongues thrown forward along the travel direction.
        /// Self-destructs.
        /// </summary>
        public static void WaveBirth(Vector3 point, Vector3 flat, float radius)
        {
            GameObject g = new GameObject("Goemon09 wave birth") { transform = { position = point } };
            // Removed after 1.6 s, which is more than the longest lifetime of 0.8 s emitted below.
            UnityEngine.Object.Destroy(g, 1.6f);
            // Horizontal axis perpendicular to flat. If flat points straight up, the cross product
            // is zero and every particle spawns on the travel line.
            Vector3 side = Vector3.Cross(Vector3.up, flat).normalized;
            // A rate of 0 means the system emits nothing on its own, so only the 18 manual emits
            // below appear.
            ParticleSystem ps = Tongues(g.transform, "Goemon09 birth tongues", Vector3.zero, 0f, 60, 0f,
                new Vector2(0.9f, 1.5f), new Vector2(1.2f, 2.4f), new Vector2(0.5f, 0.85f), new Vector2(0.1f, 0.4f),
                0.5f, 1.2f, Riding, false);
            for (int i = 0; i < 18; i++)
            {
                // Uses UnityEngine.Random rather than the seeded Rng, so this burst differs from
                // run to run.
                float lat = UnityEngine.Random.Range(-1f, 1f);
                ps.Emit(new ParticleSystem.EmitParams
                {
                    position = point + side * lat * radius * 0.4f + flat * UnityEngine.Random.Range(0f, 3f),
                    velocity = flat * UnityEngine.Random.Range(7f, 12f) + side * (lat * 1.5f),
                    startLifetime = UnityEngine.Random.Range(0.45f, 0.8f),
                    startSize3D = new Vector3(UnityEngine.Random.Range(0.7f, 1.3f), UnityEngine.Random.Range(0.7f, 1.6f), 1f)
                }, 1);
            }
        }

        /// <summary>
        /// Bubble size: 20% at birth, full at 80% of life, 135% at death.
        /// </summary>
        private static readonly AnimationCurve bubble = new AnimationCurve(
            new Keyframe(0f, .2f), new Keyframe(.8f, 1f), new Keyframe(1f, 1.35f));
        /// <summary>
        /// Plume size grows from 45% to 170%, so smoke spreads as it rises.
        /// </summary>
        private static readonly AnimationCurve plume = new AnimationCurve(
            new Keyframe(0f, .45f), new Keyframe(1f, 1.7f));
    }

    /// <summary>
    /// Patch ending: particles stop emitting, a living field is marked released, owned meshes
    /// fade their vertex alpha and other meshes shrink flat, then the visual is destroyed.
    /// Never a hard cut.
    /// </summary>
    public sealed class PatchFade : MonoBehaviour
    {
        /// <summary>
        /// A negative value means the patch has not been released yet; Release stores Time.time
        /// here.
        /// </summary>
        private float fadeAt = -1f;
        private float duration = 1f;
        private readonly List<Mesh> meshes = new List<Mesh>();
        private readonly List<Color[]> colors = new List<Color[]>();
        private readonly List<Transform> shrink = new List<Transform>();
        private readonly List<Vector3> scales = new List<Vector3>();

        /// <summary>
        /// Tells outside code whether Release has already started this fade.
        /// </summary>
        public bool Released => fadeAt >= 0f;

        public static void Release(GameObject visual, float seconds)
        {
            if (!visual) return;
            PatchFade fade = visual.GetComponent<PatchFade>();
            // A visual without a PatchFade is destroyed immediately, with no fade.
            if (!fade) { UnityEngine.Object.Destroy(visual); return; }
            // Later calls are ignored, so the first call's duration is the one that applies.
            if (fade.fadeAt >= 0f) return;
            fade.fadeAt = Time.time;
            fade.duration = Mathf.Max(0.05f, seconds);
            foreach (ParticleSystem p in visual.GetComponentsInChildren<ParticleSystem>())
                p.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            FireField living = visual.GetComponent<FireField>();
            if (living) living.Released = true;
            foreach (MeshFilter mf in visual.GetComponentsInChildren<MeshFilter>())
            {
                Mesh m = mf.sharedMesh;
                if (!m) continue;
                // Mesh.colors returns a copy, so the original colours saved here stay the baseline
                // for every faded frame.
                Color[] c = m.colors;
                // Only meshes marked with OwnedEffectMesh that have one colour per vertex are
                // faded by alpha. Every other mesh filter is flattened instead.
                if (c != null && c.Length == m.vertexCount && mf.GetComponent<OwnedEffectMesh>())
                {
                    fade.meshes.Add(m);
                    fade.colors.Add(c);
                }
                else
                {
                    fade.shrink.Add(mf.transform);
                    fade.scales.Add(mf.transform.localScale);
                }
            }
            // Destruction waits 3.2 s past the fade so stopped particles have time to die out.
            UnityEngine.Object.Destroy(visual, fade.duration + 3.2f);
        }

        private void Update()
        {
            if (fadeAt < 0f) return;
            // t runs from 1 down to 0 with eased ends. With a duration of 2 s and 1 s elapsed, the
            // ratio 0.5 smoothsteps to 0.5, so t = 0.5.
            float t = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.time - fadeAt) / duration));
            for (int i = 0; i < meshes.Count; i++)
            {
                Mesh m = meshes[i];
                if (!m) continue;
                Color[] c = colors[i];
                Color[] f = new Color[c.Length];
                // Alpha is scaled from the saved original every frame, not from the previous
                // frame, so the fade does not compound.
                for (int k = 0; k < f.Length; k++) { f[k] = c[k]; f[k].a *= t; }
                m.colors = f;
            }
            for (int i = 0; i < shrink.Count; i++)
            {
                if (!shrink[i]) continue;
                Vector3 s = scales[i];
                // Only x and z shrink and height is kept, so meshes collapse toward a line instead
                // of sinking.
                shrink[i].localScale = new Vector3(s.x * t, s.y, s.z * t);
            }
            // Once t reaches 0 the final state has been written, so Update stops running until the
            // object is destroyed.
            if (t <= 0f) enabled = false;
        }
    }
}
