/*
 * Seats a summoned body on uneven ground and plants its limbs. Start probes the terrain once to
 * get a ground normal and a height offset. Each LateUpdate then places the body from the owning
 * SummonActor: it plays the arrival fall first, then lowers the body by as much as its worst leg
 * falls short of the ground, then bends legs and (outside one time window) arms onto the ground
 * with two-bone IK. Target supplies a grounded goal for a limb, Deficit measures how far that goal
 * is out of reach, and Solve bends the chain toward it.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace JiraiyaMod
{
    /// <summary>
    /// Runs after default-order scripts and before BuntaSound (1200), which reads the planted
    /// bones.
    /// </summary>
    [DefaultExecutionOrder(1100)]
    public sealed class BuntaGround : MonoBehaviour
    {
        Visual visual; SummonActor summon;
        /// <summary>
        /// Renderers kept disabled until the arrival reaches ArrivalFall.ShowAt; they are then
        /// enabled once and the array is cleared, so the loop never repeats.
        /// </summary>
        public Renderer[] hidden;
        /// <summary>
        /// Stays straight up when Start gives up, so the body is then only turned by the owner's
        /// rotation.
        /// </summary>
        Vector3 normal = Vector3.up;
        /// <summary>
        /// offset is the averaged ground-plane height below the summon origin, fixed at Start; drop
        /// is the smoothed extra lowering, carried between frames.
        /// </summary>
        float offset, drop;
        public string DebugNote = "";

        /// <summary>
        /// All four probes (5·scale to each side, 6·scale ahead and 3·scale behind) must hit
        /// surfaces no steeper than normal.y 0.45, or nothing is tilted. The normal is the cross
        /// product of the front-back and right-left spans.
        /// </summary>
        void Start()
        {
            visual = GetComponent<Visual>(); summon = GetComponentInParent<SummonActor>();
            var o = summon.origin; var fwd = summon.transform.forward; var right = summon.transform.right;
            float s = summon.scale;
            var probes = new[] { o + right * 5f * s, o - right * 5f * s, o + fwd * 6f * s, o - fwd * 3f * s };
            var hit = new Vector3[4]; int ok = 0;
            for (int i = 0; i < 4; i++)
                if (Physics.Raycast(probes[i] + Vector3.up * 12f, Vector3.down, out var h, 25f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    && h.normal.y > 0.45f) { hit[i] = h.point; ok++; }
            if (ok != 4) return;
            var n = Vector3.Cross(hit[2] - hit[3], hit[0] - hit[1]).normalized;
            if (n.y < 0f) n = -n;
            if (n.y <= 0.65f) return; // surface too steep: stay level
            normal = n;
            float sum = 0f;
            // Each term is the height, at the origin's x/z, of the plane through that hit with the
            // chosen normal. On flat ground 0.3 below the origin every term is o.y − 0.3, so the
            // offset becomes −0.3.
            foreach (var p in hit) sum += p.y + (normal.x * (p.x - o.x) + normal.z * (p.z - o.z)) / normal.y;
            offset = Mathf.Clamp(sum / 4f - o.y, -2f * s, 2f * s);
        }

        void LateUpdate()
        {
            if (!visual || !summon) return;
            float age = SageController.Now - summon.started;
            if (hidden != null && age >= ArrivalFall.ShowAt)
            {
                foreach (var r in hidden) if (r) r.enabled = true;
                hidden = null;
            }
            // tilt up to the ground normal, keeping the owner's pitch/yaw on top
            transform.rotation = Quaternion.FromToRotation(Vector3.up, normal) * summon.transform.rotation;
            // Position is rebuilt from the owner every frame, so subtracting drop below does not
            // build up over frames.
            transform.position = summon.transform.position + Vector3.up * offset;
            // During the first 0.45 s only the fall curve is applied, and the limbs are left
            // unplanted.
            if (age < 0.45f) { transform.position += Vector3.up * (ArrivalFall.Fall(age) * summon.scale); return; }
            // feet that cannot reach the ground settle the body instead
            float need = 0f;
            foreach (var side in new[] { "l", "r" }) need = Mathf.Max(need, Deficit(side, "thigh", "calf", "foot"));
            // Eases toward the needed drop, capped at 0.9·scale, at rate 12 per second. At 60 fps
            // each frame covers about 18% of the remaining gap.
            drop = Mathf.Lerp(drop, Mathf.Min(need * 1.05f, 0.9f * summon.scale), 1f - Mathf.Exp(-Time.deltaTime * 12f));
            transform.position -= Vector3.up * drop;
            foreach (var side in new[] { "l", "r" })
            {
                Plant(side, "thigh", "calf", "foot");
                // Arms are not planted while age is strictly between 6 and 10.52 s.
                if (age <= 6f || age >= 10.52f) Plant(side, "upperarm", "forearm", "hand");
            }
        }

        public float Drop => drop;

        /// <summary>
        /// Projects the end bone onto this transform's ground plane, then raycasts down from 3
        /// units above it. The goal is the end bone moved vertically by the gap, clamped to
        /// ±1.5·scale. Returns false when a bone is missing, nothing is hit, the hit is steeper
        /// than normal.y 0.4, or the gap is under 0.015.
        /// </summary>
        bool Target(string side, string upper, string lower, string end,
            out Transform a, out Transform b, out Transform c, out Vector3 target)
        {
            a = visual.Bone("2gbt00t0 " + side + " " + upper);
            b = visual.Bone("2gbt00t0 " + side + " " + lower);
            c = visual.Bone("2gbt00t0 " + side + " " + end);
            target = Vector3.zero;
            if (!a || !b || !c) return false;
            var local = transform.InverseTransformPoint(c.position);
            var probe = transform.TransformPoint(new Vector3(local.x, 0f, local.z));
            if (!Physics.Raycast(probe + Vector3.up * 3f, Vector3.down, out var stand, 6f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                || stand.normal.y < 0.4f) return false;
            float g = Mathf.Clamp(stand.point.y - probe.y, -1.5f * summon.scale, 1.5f * summon.scale);
            target = c.position + Vector3.up * g;
            return Mathf.Abs(g) >= 0.015f;
        }

        // How far the skeleton falls short of reaching its own foot; the body drops by the worst of it.
        float Deficit(string side, string upper, string lower, string end)
        {
            if (!Target(side, upper, lower, end, out var a, out var b, out var c, out var target)) return 0f;
            // Example: thigh 1 and shin 1 give a reach of 1.99. A goal 2.2 from the root gives a
            // deficit of 0.21.
            float reach = (Vector3.Distance(a.position, b.position) + Vector3.Distance(b.position, c.position)) * 0.995f;
            float d = Vector3.Distance(a.position, target) - reach;
            return d > 0f ? d : 0f;
        }

        // Two-bone analytic IK toward the ground target, keeping the end bone's rotation.
        void Plant(string side, string upper, string lower, string end)
        {
            if (Target(side, upper, lower, end, out var a, out var b, out var c, out var target))
                Solve(a, b, c, target);
        }

        /// <summary>
        /// Moves the end of the chain a→b→c to the target, keeping the knee on its current side.
        /// The end bone's world rotation is saved first and restored last.
        /// </summary>
        public static void Solve(Transform a, Transform b, Transform c, Vector3 target)
        {
            var foot = c.rotation;
            var root = a.position; var knee = b.position;
            float thigh = Vector3.Distance(root, knee), shin = Vector3.Distance(knee, c.position);
            var dir = target - root;
            // Clamping just under full length keeps the square root below from going negative and
            // the knee from locking straight.
            float d = Mathf.Clamp(dir.magnitude, 0.001f, (thigh + shin) * 0.998f);
            var axis = dir.normalized;
            var bend = knee - root;
            // Only the part of the current knee offset that is perpendicular to the root-target
            // axis is kept; that part sets the bend direction.
            bend -= axis * Vector3.Dot(bend, axis);
            if (bend.sqrMagnitude < 0.001f) bend = Vector3.Cross(axis, Vector3.forward);
            bend.Normalize();
            // By the law of cosines, x is how far along the axis the knee sits. With thigh = shin
            // = 1 and d = 1.6, x = 0.8 and the knee sits 0.6 off the axis.
            float x = (thigh * thigh - shin * shin + d * d) / (2f * d);
            var pole = root + axis * x + bend * Mathf.Sqrt(Mathf.Max(0f, thigh * thigh - x * x));
            a.rotation = Quaternion.FromToRotation(b.position - root, pole - root) * a.rotation;
            // The upper bone is turned first, so b.position is already at the new knee when the
            // lower bone is aimed.
            b.rotation = Quaternion.FromToRotation(c.position - b.position, target - b.position) * b.rotation;
            c.rotation = foot;
        }
    }
}
