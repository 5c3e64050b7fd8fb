/*
 * Finds foot plants of a running or walking body on the ground or on a wall run, and posts the
 * model's footstep cue with the surface material. Each foot is armed once it rises above 0.32
 * along the contact normal and fires when it comes back below 0.23, so a foot hovering near one
 * height cannot fire again and again. A raycast finds the surface that is hit.
 */
using RoR2;
using UnityEngine;

namespace JiraiyaMod
{
    /// Plays a footstep whenever a foot bone comes down onto the ground or the wall being run on.
    [DefaultExecutionOrder(1200)]
    public sealed class SandalContacts : MonoBehaviour
    {
        CharacterBody body;
        float last;
        string cue;
        readonly bool[] armed = new bool[2];
        public int Contacts;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        void Start()
        {
            var footsteps = body.modelLocator.modelTransform.GetComponent<FootstepHandler>();
            // Without a FootstepHandler the cue stays null, and Native then posts nothing.
            cue = footsteps ? footsteps.baseFootstepString : null;
        }

        void LateUpdate()
        {
            var visual = Visual.Find(body);
            var wall = body.GetComponent<WallRun>();
            bool onWall = wall && wall.ViewRunning;
            var motion = visual ? visual.Motion : null;
            if (!visual || !body.healthComponent.alive || (!onWall && (!motion || !motion.Grounded))
                || (visual.Current != "Run" && visual.Current != "Walk") || !motion || motion.Velocity.sqrMagnitude < 1f)
            {
                // Both feet are disarmed while the body is not moving, so a foot that is already
                // down when motion resumes cannot fire until it lifts again.
                armed[0] = armed[1] = false;
                return;
            }
            var normal = onWall ? wall.ViewNormal : Vector3.up;
            for (int side = 0; side < 2; side++)
            {
                var foot = visual.Bone(side == 0 ? "foot_l" : "foot_r");
                if (!foot) continue;
                float height = Vector3.Dot(foot.position - (onWall ? wall.ViewContact : visual.Presentation.position), normal);
                if (height > .32f) armed[side] = true;
                // last is shared by both feet, so footsteps are at least 0.14 seconds apart.
                if (!armed[side] || height > .23f || Time.time - last < .14f) continue;
                armed[side] = false;
                if (!Physics.Raycast(foot.position + normal * .25f, -normal, out RaycastHit hit, .85f, LayerIndex.world.mask.value | LayerIndex.water.mask.value, QueryTriggerInteraction.Ignore)) continue;
                var surface = SurfaceDefProvider.GetObjectSurfaceDef(hit.collider, hit.point);
                last = Time.time;
                // A failed post ends the frame without counting. A successful post counts and
                // returns, so at most one step plays per frame.
                if (Sfx04.Native(cue, hit.point, .2f + (side == 0 ? .015f : 0f), surface ? surface.materialSwitchString : null) == 0) break;
                Contacts++;
                return;
            }
        }
    }
}
