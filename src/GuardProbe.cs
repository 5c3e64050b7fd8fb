/*
 * Measures how steadily a guarding summon holds its pose. Each LateUpdate looks for the first
 * SummonActor of kind Gamaken and waits until it is half a second old. It then reads the summon's
 * private model, shield and weapon visuals by reflection and caches them. The first full sample is
 * stored as the reference pose. Every later sample raises the running maxima of spine movement,
 * upper-arm rotation, foot drift, and how far shield and weapon slip from their hands.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace JiraiyaMod
{
    // Samples the guarding summon's bones and records how far they, and its
    // held shield and weapon, move from their first sampled pose.
    [DefaultExecutionOrder(1200)]
    public sealed class GuardProbe : MonoBehaviour
    {
        public int Samples;
        /// <summary>
        /// Running maxima since the reference sample, so they never decrease. Spine and feet are in
        /// world units, the arm is in degrees, and shield and weapon are in their hand bone's local
        /// space.
        /// </summary>
        public float SpineMotion, ArmMotion, FootDrift, ShieldDrift, WeaponDrift;
        Visual body, shield, weapon;
        Vector3 spine0, lf0, rf0, shield0, weapon0; Quaternion arm0;
        void LateUpdate()
        {
            var hold = FindObjectsOfType<SummonActor>().FirstOrDefault(x => x.kind == SummonKind.Gamaken);
            if (!hold || SageController.Now - hold.started < .5f) return;
            // The reflection lookup runs only while a cached visual is missing or destroyed. If
            // the fields are still unset, the frame is skipped.
            if (!body || !shield || !weapon)
            {
                var flags = BindingFlags.Instance | BindingFlags.NonPublic;
                body = (Visual)typeof(SummonActor).GetField("model", flags).GetValue(hold);
                shield = (Visual)typeof(SummonActor).GetField("shield", flags).GetValue(hold);
                weapon = (Visual)typeof(SummonActor).GetField("weapon", flags).GetValue(hold);
                if (!body || !shield || !weapon) return;
            }
            var spine = body.Bone("2gkn01t0 spine");
            var arm = body.Bone("2gkn01t0 l upperarm");
            var lf = body.Bone("2gkn01t0 l foot");
            var rf = body.Bone("2gkn01t0 r foot");
            // Converting the held item into hand-local coordinates means walking or turning the
            // whole body adds no drift. Only slipping relative to the hand counts.
            var shieldLocal = body.Bone("2gkn01t0 l hand").InverseTransformPoint(shield.transform.position);
            var weaponLocal = body.Bone("2gkn01t0 r hand").InverseTransformPoint(weapon.transform.position);
            // The first sample only stores the reference pose, so a Samples value of 1 means no
            // maxima have been measured yet.
            if (Samples++ == 0) { spine0 = spine.position; arm0 = arm.rotation; lf0 = lf.position; rf0 = rf.position; shield0 = shieldLocal; weapon0 = weaponLocal; return; }
            SpineMotion = Mathf.Max(SpineMotion, (spine.position - spine0).magnitude);
            ArmMotion = Mathf.Max(ArmMotion, Quaternion.Angle(arm0, arm.rotation));
            // Records whichever foot moved further.
            FootDrift = Mathf.Max(FootDrift, Mathf.Max((lf.position - lf0).magnitude, (rf.position - rf0).magnitude));
            ShieldDrift = Mathf.Max(ShieldDrift, (shieldLocal - shield0).magnitude);
            WeaponDrift = Mathf.Max(WeaponDrift, (weaponLocal - weapon0).magnitude);
        }
    }
}
