/*
 * A skill state that fires timed downward needle volleys along a smoothed aim, then hands back to
 * the main state. OnEnter sets the fire window from NeedleSkill timings. On each tick, FixedUpdate
 * eases the aim, fires a volley when one is due, and on sage ends early on expiry with one finish
 * volley. Only on authority does it read R or Sprint cancels, buffering them before firing starts.
 * Fire sends each needle: a world raycast caps its length and a sphere cast finds targets. Damage
 * and slow are applied only on the server, while the hair visuals and the counters logged on exit
 * update on every peer.
 */
using RoR2;
using RoR2.Networking;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace JiraiyaMod
{
    // The downward volley. The sage launcher (launcher == true) enters directly. On sage the fire
    // phase ends early (finish volley) when sage expires; needles already fired keep living.
    public sealed class NeedleHell : NeedleBase
    {
        /// <summary>
        /// Copied into sage by OnEnter, so it must be set before the state enters; it is also
        /// serialized so the remote copy takes the same sage or base path.
        /// </summary>
        public bool launcher;                      // sage launch
        /// <summary>
        /// All three are compared against fixedAge; fireEnd may be pulled earlier when sage is lost
        /// mid-fire.
        /// </summary>
        private float fireStart, fireEnd, nextVolley;
        /// <summary>
        /// finished makes the sage finish volley fire once, and sageLost makes the expiry branch
        /// run once.
        /// </summary>
        private bool cancelBuffered, finished, firingLogged, sageLost;
        private string cancelKind;
        private Vector3 aim;                       // smoothed aim, the shots' axis
        /// <summary>
        /// ground0 snapshots NeedleGround.Added at entry, so OnExit reports the needles added
        /// during this state as a difference; pierceLogs caps the pierce log at 12 entries per
        /// state.
        /// </summary>
        private int volleys, hitsTotal, pierced, pierceMax, ground0, pierceLogs;

        // Per-needle pierce scratch lists: one entry per health component, the nearest hurtbox kept.
        private static readonly List<HurtBox> pierceList = new List<HurtBox>();
        /// <summary>
        /// Parallel to pierceList by index, holding the distance and hit point of the kept hurtbox;
        /// these lists are static, so they are shared by every instance and only valid within one
        /// needle's loop iteration.
        /// </summary>
        private static readonly List<float> pierceD = new List<float>();
        private static readonly List<Vector3> pierceP = new List<Vector3>();
        private static readonly HashSet<HealthComponent> pierceSeen = new HashSet<HealthComponent>();

        public override void OnEnter()
        {
            base.OnEnter();
            sage = launcher;                       // same state serves base and sage
            fireStart = NeedleSkill.HellEntry;
            nextVolley = fireStart;
            fireEnd = fireStart + (sage ? NeedleSkill.SageHellFire : NeedleSkill.HellFire);
            ground0 = NeedleGround.Added;
            // Without an input bank the initial aim falls back to the character's facing.
            aim = inputBank ? inputBank.aimDirection : characterDirection.forward;
            hair.BeginHell(sage, aim);
            Sfx20.Play("Grow", characterBody.corePosition, 1f);
            if (sage)
                Sfx04.Native("Play_Jiraiya04_chant", characterBody.corePosition + Vector3.up * 1.5f, 0.7f, null);
            NeedleSkill.Log(characterBody, "hell-enter " + (launcher ? "sage-launcher(no cocoon)" : "base(from jizo)")
                + " fire=" + (fireEnd - fireStart).ToString("0.00") + "s");
        }

        /// <summary>
        /// Read order must mirror write order: base data first, then launcher.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(launcher); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); launcher = r.ReadBoolean(); }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            float dt = Time.fixedDeltaTime;
            Vector3 target = inputBank ? inputBank.aimDirection : aim;
            // Lag = a low-pass filter: per-tick step is proportional to the remaining angle (fast when
            // the aim swings, settling out near the target) with a small floor so it still arrives.
            float gap = Vector3.Angle(aim, target);
            // Example, if TurnRate*dt were 0.1: the factor is about 0.095, so a 90° gap turns
            // about 8.6° this tick, while a 1° gap would turn only 0.1°, where the MinTurnDeg
            // floor takes over so the aim actually lands.
            float step = Mathf.Max(NeedleSkill.MinTurnDeg * dt, gap * (1f - Mathf.Exp(-NeedleSkill.TurnRate * dt)));
            // A magnitude delta of 0 keeps the length, and normalizing removes drift from repeated
            // rotations.
            aim = Vector3.RotateTowards(aim, target, step * Mathf.Deg2Rad, 0f).normalized;
            hair.Aim = aim;
            Vector3 flat = Vector3.ProjectOnPlane(aim, Vector3.up);
            // When aiming nearly straight up or down, the horizontal part is under 0.1 long, so
            // the previous facing is kept instead of a jittery one.
            if (flat.sqrMagnitude > 0.01f) hair.Facing = flat.normalized;

            // Deferred cancel first: once the fire phase has begun, act on it.
            if (isAuthority && cancelBuffered && fixedAge >= fireStart) { Cancel(cancelKind); return; }
            if (fixedAge >= fireStart && !firingLogged)
            { firingLogged = true; hair.Firing(true); NeedleSkill.Log(characterBody, "hell-firing"); }

            if (fixedAge >= fireStart && fixedAge < fireEnd && fixedAge >= nextVolley)
            {
                // Taking the max with fixedAge - 0.01 stops nextVolley falling far behind after a
                // stall. Example: nextVolley 1.0, Volley 0.1, fixedAge 1.5 gives 1.49, so the next
                // tick fires once instead of several ticks firing back to back to catch up.
                nextVolley = Mathf.Max(nextVolley + (sage ? NeedleSkill.SageVolley : NeedleSkill.Volley), fixedAge - 0.01f);
                Fire(sage ? NeedleSkill.SageNeedles : NeedleSkill.Needles, sage ? NeedleSkill.SageSpread : NeedleSkill.Spread,
                    sage ? NeedleSkill.SageNeedleCoef : NeedleSkill.NeedleCoef, 0.2f);
            }

            // Sage must hold the whole time: expiring mid-fire ends it early, straight into the finish.
            // Needles already fired stay. Base never checks and runs its full fire phase.
            if (sage && !finished && !sageLost && fixedAge >= fireStart && !NeedleSkill.SageNow(characterBody))
            {
                sageLost = true;
                // Min keeps an earlier end if one is already set; the finish block below then
                // fires in this same tick because fixedAge >= fireEnd.
                fireEnd = Mathf.Min(fireEnd, fixedAge);
                NeedleSkill.Log(characterBody, "hell-sage-expired->finish age=" + fixedAge.ToString("0.000")
                    + " volleys=" + volleys);
            }
            // This sits before the authority return, so the finish visuals and sound run on every
            // peer; damage inside Fire is still gated to the server.
            if (sage && !finished && fixedAge >= fireEnd)
            {
                finished = true;
                // The finish uses a fixed 7° spread and a higher proc coefficient than regular
                // volleys.
                Fire(NeedleSkill.FinishNeedles, 7f, NeedleSkill.FinishCoef, 0.5f);
                hair.FinishRelease();
                Sfx20.Play("Eruption", characterBody.corePosition, 0.8f);  // closing slam
            }

            // Cancel input and state transitions are decided only by the authority.
            if (!isAuthority) return;
            bool rCancel = REdge(), sprinted = SprintEdge();
            if (rCancel || sprinted)
            {
                string kind = rCancel ? "R" : "Sprint";
                // Before firing begins only the first cancel is buffered; later presses don't
                // change its kind.
                if (fixedAge < fireStart)
                {
                    if (!cancelBuffered) { cancelBuffered = true; cancelKind = kind;
                        NeedleSkill.Log(characterBody, "hell-cancel-buffered(" + kind + ")"); }
                }
                else { Cancel(kind); return; }
            }
            if (cancelBuffered && fixedAge >= fireStart) { Cancel(cancelKind); return; }

            // Sage lingers 0.12 s past fireEnd after its finish volley before returning to main.
            if (fixedAge >= fireEnd + (sage ? 0.12f : 0f))   // sage's finish needles launch before leaving
            { NeedleSkill.Log(characterBody, "hell-natural-end->main volleys=" + volleys); outer.SetNextStateToMain(); }
        }

        private void Cancel(string kind)
        {
            NeedleSkill.Log(characterBody, "hell-cancel-" + kind + " age=" + fixedAge.ToString("0.000") + " volleys=" + volleys);
            // A Sprint cancel keeps the character sprinting and flags the hair for its sprint
            // release as the state leaves.
            if (kind == "Sprint") { hair.SprintRelease = true; characterBody.isSprinting = true; }  // carry the push
            outer.SetNextStateToMain();
        }

        private void Fire(int count, float spread, float coef, float proc)
        {
            volleys++;
            // The origin sits above the core and slightly behind the current facing.
            Vector3 origin = characterBody.corePosition + Vector3.up * 0.55f - hair.Facing * 0.25f;
            float range = sage ? NeedleSkill.SageRange : NeedleSkill.Range;
            int hits = 0;
            // The per-volley hit list is only built with Verbose on and on the server.
            var sb = NeedleSkill.Verbose && NetworkServer.active ? new System.Text.StringBuilder() : null;
            hair.Volley(count);
            for (int i = 0; i < count; i++)
            {
                // A random roll about the aim combined with a tilt of 0 to spread degrees gives a
                // cone of half-angle spread around the aim.
                Quaternion bloom = Quaternion.AngleAxis(Random.Range(0f, 360f), aim);
                Vector3 perp = Vector3.Cross(aim, Vector3.up);
                // With aim near vertical the cross product with up vanishes, so world right serves
                // as the tilt axis.
                if (perp.sqrMagnitude <= 0.001f) perp = Vector3.right;
                else perp = perp.normalized;   // stable pitch axis, screen-horizontal
                Vector3 dir = bloom * Quaternion.AngleAxis(Random.Range(0f, spread), perp) * aim;
                float length = range;
                // The world hit caps the needle length so the sphere casts below don't reach
                // targets behind walls.
                bool worldHit = Physics.Raycast(origin, dir, out RaycastHit wh, range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                if (worldHit) length = wh.distance;

                if (sage)
                {
                    // Pierce: every shootable target in the needle's whole line, each health once.
                    pierceList.Clear(); pierceD.Clear(); pierceP.Clear(); pierceSeen.Clear();
                    foreach (var rh in Physics.SphereCastAll(origin, 0.3f, dir, length, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
                    {
                        HurtBox hb2 = rh.collider.GetComponent<HurtBox>();
                        if (!Combat.Target(hb2, characterBody)) continue;
                        float d2 = rh.distance;
                        // A distance of 0 means the sphere started inside the collider, where the
                        // cast point isn't meaningful, so the closest point to the origin is used
                        // instead.
                        Vector3 p2 = d2 > 0f ? rh.point : rh.collider.ClosestPoint(origin);
                        // One entry is kept per health component, the nearest hurtbox winning.
                        // Example: two hurtboxes of one enemy at 4 m and 6 m leave a single entry
                        // at 4 m.
                        int existing = pierceList.FindIndex(x => x.healthComponent == hb2.healthComponent);
                        if (existing >= 0)
                        {
                            if (d2 < pierceD[existing]) { pierceList[existing] = hb2; pierceD[existing] = d2; pierceP[existing] = p2; }
                        }
                        else { pierceList.Add(hb2); pierceD.Add(d2); pierceP.Add(p2); }
                    }
                    // Pierce needles are drawn to full length, with code 2 when a wall stopped
                    // them and 0 otherwise.
                    hair.Needle(dir, origin + dir * length, worldHit ? 2 : 0, true, length, worldHit ? wh.normal : Vector3.zero);
                    for (int j = 0; j < pierceList.Count; j++) hair.Pierce(pierceP[j], dir);
                    if (pierceList.Count > 0)
                    {
                        hits += pierceList.Count;
                        // pierced counts needles that struck two or more distinct targets.
                        if (pierceList.Count >= 2) pierced++;
                        pierceMax = Mathf.Max(pierceMax, pierceList.Count);
                        // Damage and slow are applied on the server only; clients still draw the
                        // needles and count hits.
                        if (NetworkServer.active)
                        {
                            for (int j = 0; j < pierceList.Count; j++)
                            {
                                HurtBox hb = pierceList[j];
                                Combat.Hit(characterBody, hb, pierceP[j], coef, proc, dir * 20f, false, DamageSource.Special);
                                var body = hb.healthComponent.body;   // movement tax, never bosses/dead
                                // The 0.4 s slow skips bosses and dead targets.
                                if (body && !body.isBoss && hb.healthComponent.alive)
                                    body.AddTimedBuff(RoR2Content.Buffs.Slow50, 0.4f);
                                sb?.Append((body ? body.name : "?") + " ");
                            }
                            // This log is limited to 12 per state instance.
                            if (pierceList.Count >= 2 && pierceLogs < 12)   // rate-limited pierce log
                            {
                                pierceLogs++;
                                var ps = new System.Text.StringBuilder();
                                for (int j = 0; j < pierceList.Count; j++)
                                {
                                    var body = pierceList[j].healthComponent.body;
                                    ps.Append((body ? body.name : "?") + "#" + pierceList[j].healthComponent.GetInstanceID()
                                        + "@" + pierceD[j].ToString("0.0") + "m ");
                                }
                                NeedleSkill.Log(characterBody, "PIERCE volley#" + volleys + " needle#" + i + " hits=" + pierceList.Count + " " + ps);
                            }
                        }
                    }
                }
                else
                {
                    // Base: the nearest target takes the needle.
                    HurtBox first = null; float sd = float.MaxValue; Vector3 sp = Vector3.zero;
                    // Base needles keep only the nearest valid target, starting from
                    // float.MaxValue.
                    foreach (var rh in Physics.SphereCastAll(origin, 0.3f, dir, length, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
                    {
                        HurtBox hb2 = rh.collider.GetComponent<HurtBox>();
                        if (!Combat.Target(hb2, characterBody)) continue;
                        float d2 = rh.distance;
                        if (d2 < sd) { sd = d2; first = hb2; sp = d2 > 0f ? rh.point : rh.collider.ClosestPoint(origin); }
                    }
                    // A base needle that hits a target stops there; otherwise it runs to the world
                    // hit or full range, with 1, 2 or 0 naming which.
                    Vector3 end = first ? sp : origin + dir * length;
                    hair.Needle(dir, end, first ? 1 : (worldHit ? 2 : 0), false, first ? sd : length,
                        worldHit ? wh.normal : Vector3.zero);
                    if (first)
                    {
                        hits++;
                        if (NetworkServer.active)
                        {
                            Combat.Hit(characterBody, first, sp, coef, proc, dir * 20f, false, DamageSource.Special);
                            var body = first.healthComponent.body;
                            if (body && !body.isBoss && first.healthComponent.alive)
                                body.AddTimedBuff(RoR2Content.Buffs.Slow50, 0.4f);
                            sb?.Append((body ? body.name : "?") + " ");
                        }
                    }
                }
            }
            hitsTotal += hits;
            // Firing sound on every second volley only; otherwise it piles up into a drone.
            if (volleys % 2 == 1)
            {
                // volleys is already incremented, so the sound plays on the 1st, 3rd, 5th volley
                // and so on.
                Sfx20.Play("Needle", origin, sage ? 0.75f : 0.6f);
            }
            // sb is non-null only on the server with Verbose on.
            if (sb != null)
                NeedleSkill.Log(characterBody, "volley#" + volleys + " aim=" + aim.ToString("F2")
                    + " input=" + inputBank.aimDirection.ToString("F2") + " hits=" + hits + " " + sb);
        }

        public override void OnExit()
        {
            // hair is checked because it may already be destroyed by exit.
            if (hair) hair.Firing(false);
            if (isAuthority || NetworkServer.active)
                NeedleSkill.Log(characterBody, "hell-exit " + (sage ? "sage" : "base") + " volleys=" + volleys
                    + " hits=" + hitsTotal + " pierceNeedles=" + pierced + " pierceMax=" + pierceMax
                    + " groundNeedles=" + (NeedleGround.Added - ground0)
                    + " fieldLive=" + NeedleGround.Live + "/" + NeedleGround.Cap + " recycled=" + NeedleGround.Recycled);
            // base.OnExit runs last, after the log has read this state's counters.
            base.OnExit();
        }
    }
}
