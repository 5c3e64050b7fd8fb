/*
 * Animates a stream of 18 droplets falling from a source point to a destination and plays one
 * splash when the first droplet lands. Create starts each fall and keeps all of them in a shared
 * list, capped at 24, with the oldest destroyed to make room. Update places every droplet along an
 * accelerating path each frame and destroys the object after the last one lands or as soon as the
 * owner dies.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace JiraiyaMod
{
    /// <summary>
    /// Oil droplets falling from a source point to a destination, splashing when they arrive. At most 24 falls run
    /// at once; the oldest is removed to make room.
    /// </summary>
    public sealed class OilFall : MonoBehaviour
    {
        /// <summary>
        /// Kept in creation order, so index 0 is always the oldest.
        /// </summary>
        private static readonly List<OilFall> active = new List<OilFall>();
        private readonly ParticleSystem.Particle[] drops = new ParticleSystem.Particle[18];

        private Vector3 source;
        private Vector3 destination;
        private CharacterBody owner;
        private ParticleSystem particles;
        private float started;
        private float duration;
        private bool splash;

        public static void Create(CharacterBody owner, Vector3 source, Vector3 destination)
        {
            // Drops entries whose objects Unity has already destroyed.
            active.RemoveAll(x => !x);
            if (active.Count >= 24)
            {
                var oldest = active[0];
                active.RemoveAt(0);
                Destroy(oldest.gameObject);
            }

            var run = new GameObject("Falling oil droplets").AddComponent<OilFall>();
            run.owner = owner;
            run.source = source;
            run.destination = destination;
            run.started = Time.time;
            // Free-fall time under 32 m/s², clamped to 0.3..1.5 s; a 16 m drop gives sqrt(32/32) =
            // 1 s.
            run.duration = Mathf.Clamp(Mathf.Sqrt(2f * (source.y - destination.y) / 32f), 0.3f, 1.5f);
            active.Add(run);
        }

        private void Start()
        {
            particles = Vfx.Particles(transform, new Color(0.25f, 0.14f, 0.04f), 1f, 2f, 0f, 0f);
            var main = particles.main;
            main.maxParticles = 18;
            var shape = particles.shape;
            shape.enabled = false;

            var drop = particles.GetComponent<ParticleSystemRenderer>();
            drop.renderMode = ParticleSystemRenderMode.Mesh;
            var prefab = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            prefab.SetActive(false);
            drop.mesh = prefab.GetComponent<MeshFilter>().sharedMesh;
            drop.sharedMaterial = Flow.OilMaterial;
            Destroy(prefab);
        }

        private void Update()
        {
            // The effect ends as soon as the owner dies or the run ends.
            if (!owner || !owner.healthComponent.alive || !Run.instance)
            {
                Destroy(gameObject);
                return;
            }

            float age = Time.time - started;
            int count = 0;
            for (int i = 0; i < drops.Length; i++)
            {
                // Droplets start 0.012 s apart, so the last one starts 0.204 s after the first.
                float reach = (age - i * 0.012f) / duration;
                if (reach < 0f || reach > 1f)
                {
                    continue;
                }
                // Squaring the progress makes distance grow with time squared, so droplets speed
                // up like falling objects.
                float squared = reach * reach;
                // Fixed per droplet and zero at both ends, so every droplet starts and lands on
                // its point.
                Vector3 jitter = new Vector3(Mathf.Sin(i * 2.4f), 0f, Mathf.Cos(i * 1.7f)) * 0.5f
                    * Mathf.Sin(reach * Mathf.PI);
                drops[count++] = new ParticleSystem.Particle
                {
                    position = Vector3.Lerp(source, destination, squared) + jitter,
                    startSize = 0.12f + (i % 4) * 0.055f,
                    startColor = new Color(0.23f, 0.13f, 0.035f),
                    remainingLifetime = 1f,
                    startLifetime = 1f
                };
            }
            // Rebuilds the live particles every frame from the in-flight droplets packed at the
            // front of the array.
            particles.SetParticles(drops, count);

            // The flag keeps this to a single splash.
            if (age >= duration && !splash)
            {
                splash = true;
                Vfx.Burst(destination, 0.8f, new Color(0.23f, 0.14f, 0.04f));
            }
            // The extra 0.25 s outlasts the 0.204 s stagger, so every droplet lands first.
            if (age > duration + 0.25f)
            {
                Destroy(gameObject);
            }
        }

        private void OnDestroy() => active.Remove(this);
    }
}
