/*
 * Shared targeting and damage helpers for the skill states. Around gathers enemies in a sphere
 * with a world line-of-sight check, keeping one hurtbox per health component and sorting them
 * nearest first; Hit and Blast turn targets into DamageInfo on the server only. Point, Aim and
 * Ground supply the positions and directions these calls use.
 */
using RoR2;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace JiraiyaMod
{
    public static class Combat
    {
        /// <summary>
        /// Accepts only a live target whose health component is not the attacker's own and whose
        /// team differs.
        /// </summary>
        public static bool Target(HurtBox h, CharacterBody b)
        {
            return h && h.healthComponent && h.healthComponent.alive && b && h.healthComponent != b.healthComponent && h.teamIndex != b.teamComponent.teamIndex;
        }

        public static List<HurtBox> Around(CharacterBody owner, Vector3 origin, float range, bool sight = true)
        {
            var hits = new Dictionary<HealthComponent, HurtBox>();
            foreach (var c in Physics.OverlapSphere(origin, range, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox h = c.GetComponent<HurtBox>();
                if (!Target(h, owner)) continue;
                Vector3 p = c.ClosestPoint(origin);
                // With sight on, any world geometry between origin and the collider's nearest
                // point hides the target.
                if (sight && Physics.Linecast(origin, p, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                // A body with several hurtboxes appears once, through the hurtbox nearest origin.
                if (!hits.TryGetValue(h.healthComponent, out HurtBox nearest) || (Point(h, origin) - origin).sqrMagnitude < (Point(nearest, origin) - origin).sqrMagnitude) hits[h.healthComponent] = h;
            }
            return hits.Values.OrderBy(h => (Point(h, origin) - origin).sqrMagnitude).ToList();
        }

        public static Vector3 Point(HurtBox h, Vector3 origin)
        {
            // Falls back to the transform position when the hurtbox has no collider.
            return h.GetComponent<Collider>() ? h.GetComponent<Collider>().ClosestPoint(origin) : h.transform.position;
        }

        public static void Hit(CharacterBody b, HurtBox h, Vector3 p, float coefficient, float proc, Vector3 force, bool stun = false, DamageSource source = DamageSource.NoneSpecified)
        {
            // Clients return at once, so callers may run this on every machine.
            if (!NetworkServer.active || !Target(h, b)) return;
            var d = new DamageInfo { attacker = b.gameObject, inflictor = b.gameObject, damage = b.damage * coefficient, crit = b.RollCrit(), position = p, force = force, procCoefficient = proc, damageType = new DamageTypeCombo(stun ? DamageType.Stun1s : DamageType.Generic, 0, source) };
            h.healthComponent.TakeDamage(d);
            // On-hit and on-all events fire only for damage the target did not reject.
            if (!d.rejected) { GlobalEventManager.instance?.OnHitEnemy(d, h.healthComponent.gameObject); GlobalEventManager.instance?.OnHitAll(d, h.healthComponent.gameObject); }
        }

        public static void Blast(CharacterBody b, Vector3 p, float r, float damage, float proc, float force = 0f, bool stun = false, DamageSource source = DamageSource.NoneSpecified)
        {
            if (!NetworkServer.active) return;
            foreach (var h in Around(b, p, r))
            {
                Vector3 c = Point(h, p);
                // Force points away from the blast centre with a 0.2 upward bias, scaled by force;
                // zero force gives no knockback.
                Hit(b, h, c, damage, proc, ((c - p).normalized + Vector3.up * 0.2f) * force, stun, source);
            }
        }

        public static Vector3 Aim(CharacterBody b)
        {
            return b.inputBank ? b.inputBank.aimDirection : b.transform.forward;
        }

        public static Vector3 Ground(Vector3 point, float distance = 80f)
        {
            // Casts down from 4 units above so a point slightly below the surface still finds it;
            // with no ground within 80 units the point comes back unchanged.
            return Physics.Raycast(point + Vector3.up * 4f, Vector3.down, out RaycastHit h, distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? h.point : point;
        }
    }
}
