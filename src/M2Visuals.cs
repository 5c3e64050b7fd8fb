/*
 * Builds the flame projectile visuals and the impact burst out of particle systems, trail,
 * billboards and point lights. FireTemplate builds one prototype on first use and caches it in a
 * static field, parked under an inactive holder that survives scene loads. FireShot clones that
 * prototype under a caller's transform, and Warm only forces the first build so it can be paid
 * early. FireBurst builds a new effect at a world point on every call and schedules it to destroy
 * itself.
 */
using System;
using System.Runtime.Serialization.Json;
using UnityEngine;

namespace JiraiyaMod
{
    public static class M2Visuals
    {
        /// <summary>
        /// The one cached prototype root that every FireShot copies; it lives under the holder for
        /// the rest of the process.
        /// </summary>
        static GameObject fireTemplate;
        public static void Warm() { FireTemplate(); }
        static GameObject FireTemplate()
        {
            // Unity's bool conversion is false both for null and for a destroyed object, so a
            // destroyed template is rebuilt instead of cloned.
            if (fireTemplate) return fireTemplate;
            // The holder is inactive, so the template's components do not run while it sits there,
            // and DontDestroyOnLoad keeps it across scene changes.
            var holder = new GameObject("Jiraiya fire shot template holder"); holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder);
            var root = new GameObject("Jiraiya flame shot"); root.transform.SetParent(holder.transform, false);
            // This is set on the template so every clone carries the same distance value.
            var reveal = root.AddComponent<RevealAfter>(); reveal.Distance = 3f;
            var visual = new GameObject("visual"); visual.transform.SetParent(root.transform, false);
            var flame = Vfx.Particles(visual.transform, new UnityEngine.Color(1f, .58f, .12f), .12f, .14f, 40f, .30f);
            // Local simulation space makes the flame particles move with the projectile instead of
            // being left behind in world space.
            var fm = flame.main; fm.maxParticles = 12; fm.simulationSpace = ParticleSystemSimulationSpace.Local; fm.startSize = new ParticleSystem.MinMaxCurve(.38f, .60f);
            var fv = flame.velocityOverLifetime; fv.enabled = false;
            // The two constants make each particle pick a random fixed frame across the whole
            // sheet; the .99 keeps the value below 1.
            var fx = flame.textureSheetAnimation; fx.frameOverTime = new ParticleSystem.MinMaxCurve(0f, .99f); fx.animation = ParticleSystemAnimationType.WholeSheet;
            // Each particle starts at 70% size, reaches full size at 40% of its life and shrinks
            // to 30% by the end.
            var fs = flame.sizeOverLifetime; fs.enabled = true; fs.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0, .7f), new Keyframe(.4f, 1.0f), new Keyframe(1, .3f)));
            // The trail starts with emitting off, so it draws nothing until something switches it
            // on.
            var trail = visual.AddComponent<TrailRenderer>(); trail.sharedMaterial = Vfx.GlowMaterial; trail.startColor = new UnityEngine.Color(1f, .62f, .20f, .7f); trail.endColor = new UnityEngine.Color(.9f, .25f, .04f, 0f); trail.startWidth = .38f; trail.endWidth = .02f; trail.time = .07f; trail.minVertexDistance = .10f; trail.emitting = false;
            var core = new GameObject("hot core"); core.transform.SetParent(visual.transform, false);
            var hot = core.AddComponent<Billboard>(); hot.Material = Vfx.GlowMaterial; hot.Color = new UnityEngine.Color(1f, .86f, .48f, .8f); hot.Size = .55f; hot.Pulse = .08f;
            var embers = Vfx.Particles(visual.transform, new UnityEngine.Color(1f, .78f, .32f), .2f, .45f, 30f, 1f);
            // A negative gravity modifier makes the embers drift slowly upward.
            var em = embers.main; em.maxParticles = 30; em.startSize = new ParticleSystem.MinMaxCurve(.04f, .09f); em.gravityModifier = -.15f; embers.GetComponent<ParticleSystemRenderer>().sharedMaterial = Vfx.GlowMaterial;
            var eo = embers.velocityOverLifetime; eo.enabled = false;
            var ef = embers.textureSheetAnimation; ef.enabled = false;
            var lightObj = new GameObject("flame light"); lightObj.transform.SetParent(visual.transform, false); var light = lightObj.AddComponent<Light>(); light.type = LightType.Point; light.color = new UnityEngine.Color(1f, .55f, .18f); light.range = 5f; light.intensity = 2f;
            // The visual child is stored inactive, so each clone starts with its flame, trail,
            // core and light hidden.
            visual.SetActive(false); fireTemplate = root; return root;
        }
        public static GameObject FireShot(Transform parent)
        {
            // Passing false keeps local space, and zeroing localPosition puts the shot on the
            // parent's origin; SetActive(true) makes sure the copy is live.
            var shot = UnityEngine.Object.Instantiate(FireTemplate(), parent, false); shot.transform.localPosition = Vector3.zero; shot.SetActive(true); return shot;
        }
        public static void FireBurst(Vector3 p, float radius)
        {
            // The 1.2 second destroy on the root removes the flash, particles and light together.
            var root = new GameObject("Jiraiya flame shot ignite"); root.transform.position = p; UnityEngine.Object.Destroy(root, 1.2f);
            var flashObj = new GameObject("flash"); flashObj.transform.SetParent(root.transform, false); flashObj.transform.localPosition = Vector3.up * .4f; var flash = flashObj.AddComponent<Billboard>();
            // The flash scales with the radius, so a radius of 2 gives a 3 unit billboard.
            flash.Material = Vfx.SoftGroundGlow; flash.Color = new UnityEngine.Color(1f, .8f, .42f, 1f); flash.Size = radius * 1.5f; flash.Shrink = .28f;
            var fire = Vfx.Particles(root.transform, new UnityEngine.Color(1f, .55f, .08f), radius * .35f, .55f, 0f, 3f);
            // This emits 26 particles at once, within the cap of 40, instead of relying on a
            // continuous rate.
            var fm = fire.main; fm.maxParticles = 40; fire.Emit(26);
            var spark = Vfx.Particles(root.transform, new UnityEngine.Color(1f, .8f, .35f), .3f, .7f, 0f, 0f);
            var sm = spark.main; sm.maxParticles = 60; sm.startSize = new ParticleSystem.MinMaxCurve(.06f, .14f); sm.gravityModifier = .6f; spark.GetComponent<ParticleSystemRenderer>().sharedMaterial = Vfx.GlowMaterial;
            var sx = spark.textureSheetAnimation; sx.enabled = false;
            var sv = spark.velocityOverLifetime; sv.enabled = false;
            // The loop fires 36 sparks, one Emit call each, so every spark gets its own direction,
            // speed and lifetime.
            for (int j = 0; j < 36; j++)
            {
                // Folding y as |y|*.8+.2 keeps every spark aimed upward, between .2 and 1; for
                // example y=-.5 becomes .6, and the vector is no longer unit length.
                var dir = UnityEngine.Random.onUnitSphere; dir.y = Mathf.Abs(dir.y) * .8f + .2f;
                spark.Emit(new ParticleSystem.EmitParams { position = p + Vector3.up * .3f, velocity = dir * UnityEngine.Random.Range(4f, 9f), startLifetime = UnityEngine.Random.Range(.35f, .7f) }, 1);
            }
            var lightObj = new GameObject("ignite light"); lightObj.transform.SetParent(root.transform, false); lightObj.transform.localPosition = Vector3.up * 1.2f; var light = lightObj.AddComponent<Light>();
            // Light reach scales with the blast, so a radius of 2 gives a range of 8.
            light.type = LightType.Point; light.color = new UnityEngine.Color(1f, .58f, .2f); light.range = radius * 4f; light.intensity = 6f;
            var fade = lightObj.AddComponent<LightFade>(); fade.Duration = .4f;
        }
    }
}
