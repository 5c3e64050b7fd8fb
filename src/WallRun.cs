using RoR2;
using UnityEngine;

namespace JiraiyaMod
{
    /// <summary>
    /// Passive: with Jump held, moving into a world wall attaches to it. Move input then runs up or
    /// along it, no input stands on it, and releasing Jump lets go. Only the body's authority reads
    /// input and drives the motor; the View* values are what every copy shows and may trust.
    /// </summary>
    public sealed class WallRun : MonoBehaviour
    {
        public bool Running { get; private set; }
        public bool Standing { get; private set; }
        public Vector3 Normal { get; private set; }
        public Vector3 TravelDirection { get; private set; }
        public Vector3 Contact { get; private set; }
        public bool ViewRunning { get; private set; }
        public bool ViewStanding { get; private set; }
        public Vector3 ViewNormal { get; private set; }
        public Vector3 ViewContact { get; private set; }
        public Vector3 ViewTravel { get; private set; }
        CharacterBody body; CharacterMotor motor; EntityStateMachine machine; bool floating, waitRelease;

        /// <summary>
        /// Nothing global is needed: the body prefab carries the component and the Body machine's
        /// main state is JiraiyaMain.
        /// </summary>
        public static void Install() { }

        void Awake() { body = GetComponent<CharacterBody>(); motor = GetComponent<CharacterMotor>(); }
        void Start() { machine = EntityStateMachine.FindByCustomName(gameObject, "Body"); }
        void OnDisable() { Detach(false); }

        // A wall faces no more than 60° up (steeper counts as ground) and leans over by at most 30°.
        static bool Wall(Vector3 n) { return n.y > -.5f && n.y < .5f; }
        // Rays start at the capsule's centre and reach .7 past its side.
        float Reach { get { return body.radius + .7f; } }
        // The body is held .05 off the surface so the motor's own collision never fights the hold.
        float Hold { get { return body.radius + .05f; } }

        void FixedUpdate()
        {
            if (!body || !body.hasEffectiveAuthority) { Observe(); return; }
            InputBankTest input = body.inputBank;
            bool held = input && input.jump.down;
            // A teleport detach waits for Jump to come up before another attach.
            if (!held) waitRelease = false;
            // Only the main state may hold a wall: a stun, freeze or root drops the body.
            bool free = motor && body.healthComponent.alive && machine && machine.state is JiraiyaMain;
            if (Running && !free) Detach(false);
            else if (Running && !held) Detach(true);
            Vector3 move = input ? input.moveVector : Vector3.zero;
            RaycastHit hit;
            if (!Running)
            {
                // Attaching needs the move input pointing into the wall by more than .3.
                if (!free || !held || waitRelease || move.sqrMagnitude < .01f
                    || !Physics.Raycast(transform.position, move.normalized, out hit, Reach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    || !Wall(hit.normal) || Vector3.Dot(move, Inward(hit.normal)) < .3f) { Mirror(); return; }
                Running = true; TravelDirection = Vector3.ProjectOnPlane(Vector3.up, hit.normal).normalized;
                // The wall refreshes the air jumps, so the first jump after letting go counts as 1.
                motor.jumpCount = 0; motor.Motor.ForceUnground(); Float(true);
            }
            // Probing along the last normal follows curved walls; running off the top or an edge
            // lets go and keeps the speed.
            else if (!Physics.Raycast(transform.position, -Normal, out hit, Reach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) || !Wall(hit.normal)) { Detach(false); Mirror(); return; }
            Normal = hit.normal; Contact = hit.point;
            // Input into the wall climbs, sideways input runs along it, input away runs down.
            Vector3 side = Vector3.Cross(Vector3.up, Normal).normalized, up = Vector3.ProjectOnPlane(Vector3.up, Normal).normalized;
            Vector3 travel = Vector3.ClampMagnitude(side * Vector3.Dot(move, side) + up * Vector3.Dot(move, Inward(Normal)), 1f);
            // Level or downward travel that meets the ground ends on the ground.
            if (motor.isGrounded && travel.y <= .1f) { Detach(false); Mirror(); return; }
            Standing = travel.sqrMagnitude < .01f;
            TravelDirection = Standing ? Vector3.ProjectOnPlane(TravelDirection, Normal).normalized : travel.normalized;
            // Gravity is off, so standing keeps only the step that closes the gap to Hold.
            motor.velocity = travel * body.moveSpeed - Normal * ((Vector3.Dot(transform.position - Contact, Normal) - Hold) / Time.fixedDeltaTime);
            Mirror();
        }

        static Vector3 Inward(Vector3 n) { return -Vector3.ProjectOnPlane(n, Vector3.up).normalized; }

        void Float(bool on)
        {
            if (on == floating || !motor) return;
            floating = on;
            CharacterGravityParameters g = motor.gravityParameters;
            g.channeledAntiGravityGranterCount += on ? 1 : -1;
            motor.gravityParameters = g;
        }

        void Mirror() { ViewRunning = Running; ViewStanding = Standing; ViewNormal = Normal; ViewContact = Contact; ViewTravel = TravelDirection; }

        /// <summary>
        /// Copies without authority see no input. They count the body as on a wall while it is
        /// airborne, not falling faster than 4, and has a world wall within reach ahead of it (once
        /// on one, behind it along its normal); it stands while it moves slower than 1.
        /// </summary>
        void Observe()
        {
            JiraiyaRemoteMotion m = body ? JiraiyaRemoteMotion.For(body) : null;
            Vector3 v = m ? m.Velocity : Vector3.zero;
            Vector3 look = ViewRunning ? -ViewNormal : body && body.characterDirection ? body.characterDirection.forward : transform.forward;
            RaycastHit hit;
            if (!m || !body.healthComponent.alive || m.Grounded || v.y < -4f
                || !Physics.Raycast(transform.position, look, out hit, Reach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) || !Wall(hit.normal))
            { ViewRunning = ViewStanding = false; return; }
            Vector3 along = Vector3.ProjectOnPlane(v, hit.normal);
            ViewStanding = along.sqrMagnitude < 1f;
            ViewTravel = !ViewStanding ? along.normalized : ViewRunning ? Vector3.ProjectOnPlane(ViewTravel, hit.normal).normalized : Vector3.ProjectOnPlane(Vector3.up, hit.normal).normalized;
            ViewRunning = true; ViewNormal = hit.normal; ViewContact = hit.point;
        }

        /// <summary>
        /// Lets go of the wall. push sends the body off the surface at 2 units per second (a Jump
        /// release); without it the velocity is left as it is.
        /// </summary>
        public void Detach(bool push)
        {
            if (Running && push && motor) motor.velocity += Normal * 2f;
            Running = Standing = false; Float(false);
            ViewRunning = ViewStanding = false;
        }

        /// <summary>
        /// For launches such as the utility leap: lets go without a push, leaving the caller's
        /// velocity, and no wall is taken again until Jump is released.
        /// </summary>
        public void DetachForTeleport() { Detach(false); waitRelease = true; }
    }
}
