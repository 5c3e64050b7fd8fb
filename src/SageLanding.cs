/*
 * Protects a body with an active SageController from fall damage and turns hard landings into a
 * short crouch with a ground effect. Install's server hook calls HeavyLanding when the vertical
 * landing speed beats jump power by more than 20. Impact records a start time, counts the landing
 * and spawns a LandingImpact at the feet. For up to 0.55 seconds after that, LateUpdate bends the
 * skeleton into a crouch that fades out. LandingImpact animates its ring and cracks and removes
 * itself after 1.1 seconds.
 */
using R2API;
using RoR2;
using UnityEngine;

namespace JiraiyaMod
{
    [DefaultExecutionOrder(1080)]
    public sealed class SageLanding : MonoBehaviour
    {
        CharacterBody body;
        /// <summary>
        /// -100 marks "no landing": the age it gives is far beyond the 0.55 second window, so
        /// LateUpdate does nothing until Impact sets a real start time.
        /// </summary>
        float started = -100f;
        public int Count { get; private set; }

        public static void Install()
        {
            On.RoR2.GlobalEventManager.IsImmuneToFallDamage += (orig,self,b)=>orig(self,b)||(b&&b.GetComponent<SageController>()&&b.GetComponent<SageController>().Active);
            On.RoR2.GlobalEventManager.OnCharacterHitGroundServer += (orig, self, b, info) =>
            {
                var sage = b ? b.GetComponent<SageController>() : null;
                // For example, with jumpPower 15 a landing needs a vertical speed above 35, up or
                // down. HeavyLanding runs before orig.
                if (sage && sage.Active && Mathf.Abs(info.velocity.y) > b.jumpPower + 20f) sage.HeavyLanding();
                orig(self, b, info);
            };
        }

        public void Impact()
        {
            // body is only assigned here, so LateUpdate stays idle for a body that has never had
            // an Impact.
            body = GetComponent<CharacterBody>();
            if (!body || !body.GetComponent<SageController>().Active) return;
            started = Time.time; Count++;
            LandingImpact.Create(body.footPosition, 3f, false);
        }

        void LateUpdate()
        {
            float age = Time.time - started;
            if (age > .55f || !body) return;
            // If the body loses the active state or dies mid-crouch, the start time is reset so
            // the pose stops at once instead of finishing its fade.
            if (!body.GetComponent<SageController>().Active || !body.healthComponent.alive) { started = -100f; return; }
            var visual = Visual.Find(body);
            if (!visual || visual.Dying) return;
            float length = body.inputBank.moveVector.sqrMagnitude>.05f||visual.Current=="Run"||visual.Current=="Walk"?.16f:.55f;
            // A moving body gets length 0.16 and a standing one 0.55. Weight holds at 1 for the
            // first 35% of length and then falls linearly to 0. For length 0.55 the divisor is
            // 0.3575, so weight is 1 up to age 0.1925 and 0 at 0.55.
            float weight = Mathf.Clamp01((length - age) / (length * .65f));
            if (weight <= 0f) return;
            var root = visual.Bone("2jrv00t0 trall"); var spine = visual.Bone("2jrv00t0 spine");
            if (!root || !spine) return;
            root.position -= Vector3.up * (.29f * weight);
            spine.rotation = Quaternion.AngleAxis(18f * weight, visual.Presentation.right) * spine.rotation;
            foreach (int side in new[] { -1, 1 })
            {
                string s = side > 0 ? "r" : "l";
                var foot = visual.Bone("2jrv00t0 " + s + " foot"); var hand = visual.Bone("2jrv00t0 " + s + " hand");
                if (!foot || !hand) continue;
                // Each target is blended from the bone's current position by weight, so the limbs
                // ease back to the animation as weight drops.
                var goal = body.footPosition + visual.Presentation.right * side * .55f + visual.Presentation.forward * .04f + Vector3.up * .1f;
                // The foot's rotation is saved and put back around Solve, so only its position
                // follows the target.
                Quaternion keep = foot.rotation; BuntaGround.Solve(visual.Bone("2jrv00t0 " + s + " thigh"), visual.Bone("2jrv00t0 " + s + " calf"), foot, Vector3.Lerp(foot.position, goal, weight)); foot.rotation = keep;
                goal = body.footPosition + visual.Presentation.right * side * .85f + Vector3.up * .82f + visual.Presentation.forward * .16f;
                BuntaGround.Solve(visual.Bone("2jrv00t0 " + s + " upperarm"), visual.Bone("2jrv00t0 " + s + " forearm"), hand, Vector3.Lerp(hand.position, goal, weight));
            }
        }
    }

    public sealed class LandingImpact : MonoBehaviour
    {
        LineRenderer ring; LineRenderer[] cracks; float started, radius;
        public static void Create(Vector3 point, float radius, bool giant)
        {
            var impact = new GameObject("Weighted ground impact").AddComponent<LandingImpact>();
            impact.transform.position = point; impact.radius = radius; impact.started = Time.time;
            // A ground hit within 0.5 below the point tilts the effect to the surface normal.
            // Without a hit the effect stays upright.
            if (Physics.Raycast(point + Vector3.up * .4f, Vector3.down, out RaycastHit surface, .9f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) impact.transform.rotation = Quaternion.FromToRotation(Vector3.up, surface.normal);
            impact.ring = Vfx.Strand(new Color(.53f, .45f, .34f, .45f), giant ? .5f : .18f, 65);
            impact.cracks = new LineRenderer[giant ? 10 : 7];
            for (int i = 0; i < impact.cracks.Length; i++) impact.cracks[i] = Vfx.Strand(new Color(.08f, .06f, .04f, .55f), giant ? .12f : .035f, 5);
            var dust = Vfx.Particles(impact.transform, new Color(.49f, .43f, .34f), radius * .4f, .6f, 0f, radius * 1.8f);
            var dustMain = dust.main; dustMain.maxParticles = 36; dustMain.startSize = new ParticleSystem.MinMaxCurve(radius * .035f, radius * .09f);
            var dustShape = dust.shape; dustShape.shapeType = ParticleSystemShapeType.Circle; dustShape.rotation = new Vector3(90,0,0); dustShape.radius = radius * .25f;
            dust.Emit(28);
            var splash = Vfx.Particles(impact.transform, new Color(.28f, .23f, .17f), radius * .2f, .65f, 0f, radius);
            var splashMain=splash.main; splashMain.maxParticles=20; splashMain.startSize=new ParticleSystem.MinMaxCurve(.06f,.16f); splashMain.gravityModifier=1.4f; splash.Emit(18);
            if (!giant) { Sfx04.Native("Play_parent_attack1_impact", point, .65f); Sfx04.Native("Play_mage_m2_impact", point, .7f); }
            var shake = impact.gameObject.AddComponent<ShakeEmitter>(); shake.duration = .35f; shake.radius = giant ? 65f : 18f; shake.amplitudeTimeDecay = true; shake.wave = new Wave { amplitude = giant ? .28f : .13f, frequency = 10f, cycleOffset = 0f };
            Destroy(impact.gameObject, 1.1f);
        }

        void Update()
        {
            float t = Time.time - started;
            // The ring radius eases from a quarter of radius up to the full radius over 0.5
            // seconds, and its alpha reaches zero at 0.7 seconds.
            float r = radius * Mathf.SmoothStep(.25f, 1f, t / .5f);
            ring.endColor = ring.startColor = new Color(.53f, .45f, .34f, .4f * Mathf.Clamp01(1f - t / .7f));
            // The 65 points use the angle i/64 of a full turn, so the last point repeats the first
            // and closes the loop.
            for (int i = 0; i < 65; i++) { float a = i / 64f * Mathf.PI * 2f; ring.SetPosition(i, transform.TransformPoint(new Vector3(Mathf.Cos(a) * r, .07f, Mathf.Sin(a) * r))); }
            for (int c = 0; c < cracks.Length; c++)
            {
                // Cracks keep full alpha until 0.6 seconds and vanish at 1.05, before the destroy
                // at 1.1 seconds.
                var line = cracks[c]; line.endColor = line.startColor = new Color(.075f, .055f, .035f, .6f * Mathf.Clamp01((1.05f - t) / .45f));
                float a = c / (float)cracks.Length * Mathf.PI * 2f;
                // The points run from the center out to 0.75 of radius, and a small sine wobble
                // bends the angle of each point.
                for (int p = 0; p < 5; p++) { float wobble = Mathf.Sin(p * 4 + c) * .16f; line.SetPosition(p, transform.TransformPoint(new Vector3(Mathf.Cos(a + wobble),0,Mathf.Sin(a + wobble)) * radius * (p / 4f) * .75f + Vector3.up * .025f)); }
            }
        }

        void OnDestroy()
        {
            // The GameObjects of the strand LineRenderers are destroyed together with the impact.
            if (ring) Destroy(ring.gameObject);
            if (cracks != null) foreach (var c in cracks) if (c) Destroy(c.gameObject);
        }
    }
}
