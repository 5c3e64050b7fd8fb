/*
 * Skill states for a playable character, each derived from Cast, which scales a base time by
 * attack speed into duration, plays a matching animation and returns the machine to its main state
 * once duration has passed. Subclasses do their timed work in FixedUpdate at fixed fractions of
 * duration, such as striking, firing projectiles or spawning summons, and then call the base
 * FixedUpdate so the timeout still applies. Damage, buffs and spawns run only where
 * NetworkServer.active, while state changes and movement run on the authority, so each state runs
 * on every machine but acts in different places. Combo and SagePrepare serialize one field so
 * remote copies agree on it.
 */
using EntityStates;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace JiraiyaMod
{
    /// <summary>
    /// Base for timed skill states; a subclass must call Begin in OnEnter before reading sage,
    /// duration, speed, visual or controller, since they are only set there.
    /// </summary>
    public abstract class Cast : BaseSkillState
    {
        protected Visual visual;
        /// <summary>
        /// True only when a SageController exists and reports Active at Begin; it is not refreshed
        /// later in the state.
        /// </summary>
        protected bool sage;
        /// <summary>
        /// Real seconds the state lasts after attack-speed scaling; a subclass may overwrite it
        /// after Begin.
        /// </summary>
        protected float duration;
        protected float speed;
        protected SageController controller;

        /// <summary>
        /// Scales seconds by attack speed floored at 0.3: 0.6 seconds at attack speed 1.5 gives
        /// 0.4, and at attack speed 0.1 the floor gives 2.0, so a very low stat cannot stretch a
        /// cast without limit.
        /// </summary>
        protected void Begin(string role, float seconds)
        {
            // Any other state cuts short a running Goemon presentation; Goemon itself is exempt so
            // its own entry does not stop the effect it is about to start.
            if (role != "Goemon") GetComponent<GoemonPresentation>()?.Stop();
            controller = GetComponent<SageController>();
            sage = controller && controller.Active;
            visual = Visual.Find(characterBody);
            speed = Mathf.Max(0.3f, attackSpeedStat);
            duration = seconds / speed;
            // Goemon and Transform drive their own presentation, so only the other roles play a
            // clip timed to duration.
            if (role != "Goemon" && role != "Transform") visual?.Play(role, duration);
            // Keeps the character aiming for half a second past the end of the cast.
            characterBody.SetAimTimer(duration + 0.5f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority ends the state, once duration has passed.
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            visual?.Release();
            base.OnExit();
        }

        /// <summary>
        /// A cast can only be interrupted at priority-skill level or higher.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }

    /// <summary>
    /// Four-hit primary chain: stages 0 to 2 are frontal strikes around the body and stage 3 is a
    /// Rasengan blast, with each stage entering a new Combo for the next.
    /// </summary>
    public sealed class Combo : Cast
    {
        /// <summary>
        /// Public so the previous stage can set it in an object initializer before OnEnter;
        /// serialized so remote copies run the same stage.
        /// </summary>
        public int stage;
        bool hit;
        GameObject sphere;

        /// <summary>
        /// Base times per stage before attack speed, longer in sage mode; stage must be 0 to 3 or
        /// the array index throws.
        /// </summary>
        public static float Seconds(bool sage, int stage)
        {
            return (sage ? new[] { .68f, .72f, .84f, 1.02f } : new[] { .6f, .68f, .76f, .96f })[stage];
        }

        /// <summary>
        /// Stage 3 gives 11 in sage mode or 9; earlier stages give 3.2, 3.5 and 3.8 in sage mode,
        /// and 2.7, 3.15 and 3.6 otherwise.
        /// </summary>
        public static float Coefficient(bool sage, int stage)
        {
            if (stage == 3) return sage ? 11f : 9f;
            return sage ? 3.2f + stage * 0.3f : new[] { 2.7f, 3.15f, 3.6f }[stage];
        }

        public override void OnEnter()
        {
            base.OnEnter();
            stage = Mathf.Clamp(stage, 0, 3);
            // Queries the controller directly because sage is not set until Begin runs; the clip
            // name runs from Combo1 to Combo4.
            Begin("Combo" + (stage + 1), Seconds(GetComponent<SageController>().Active, stage));
            // Voice id 13 for the finisher, 1 for stages 0 and 2, and 5 for stage 1.
            Voice.Play(characterBody, stage == 3 ? 13 : stage % 2 == 0 ? 1 : 5);
            if (stage == 3)
            {
                // The finisher's sphere lasts at least 0.2 seconds and is larger in sage mode.
                sphere = Vfx.Rasengan(visual?.Bone("hand_r"), characterBody.corePosition, sage ? 2.625f : .65f, Mathf.Max(duration, .2f));
                // With a visual, RasenganDelivery takes over the sphere's contact and end; without
                // one, FixedUpdate and OnExit handle the sphere directly.
                if (visual) sphere.AddComponent<RasenganDelivery>().Init(characterBody, visual, duration, sage);
            }
        }

        public override void FixedUpdate()
        {
            // Impact lands with the visible hand plant; range begins after that plant.
            if (!hit && fixedAge + Time.fixedDeltaTime >= duration * .44f)
            {
                hit = true;
                Playtest.TraceCombo(stage, fixedAge, duration, characterBody);
                Vector3 aim = GetAimRay().direction;
                // Reach of the frontal strikes; the finisher does not use it.
                float range = sage ? 8f : stage == 2 ? 7f : 5f;
                if (stage == 3)
                {
                    // The finisher centres its blast 5 units along the aim in sage mode or 3
                    // otherwise, with radius 9 or 4.
                    Vector3 at = characterBody.corePosition + aim * (sage ? 5f : 3f);
                    Combat.Blast(characterBody, at, sage ? 9f : 4f, Coefficient(sage, stage), 1f, sage ? 1000f : 450f, false, DamageSource.Primary);
                    Vfx.Burst(at, sage ? 9f : 4f, new Color(.25f, .7f, 1f));
                    if (sphere)
                    {
                        RasenganDelivery delivery = sphere.GetComponent<RasenganDelivery>();
                        // Without a delivery component the sphere is hidden and destroyed at
                        // impact, and the reference is cleared so OnExit does not touch it.
                        if (delivery) delivery.Contact(); else { sphere.SetActive(false); Destroy(sphere); sphere = null; }
                    }
                }
                else
                {
                    foreach (HurtBox t in Combat.Around(characterBody, characterBody.corePosition, range))
                    {
                        Vector3 to = Combat.Point(t, characterBody.corePosition) - characterBody.corePosition;
                        // Targets within 1 unit are always hit; farther ones are skipped when more
                        // than about 98.6 degrees off the aim, where the dot product reaches
                        // -0.15, so the strike covers the front and sides.
                        if (to.sqrMagnitude >= 1f && Vector3.Dot(to.normalized, aim) <= -.15f) continue;
                        // Runs on every machine, but Combat.Hit returns unless the server is
                        // active, so only the server deals damage.
                        Combat.Hit(characterBody, t, Combat.Point(t, characterBody.corePosition), Coefficient(sage, stage), 1f, aim * 70f, false, DamageSource.Primary);
                    }
                }
                Util.PlaySound(stage == 3 ? "Play_mage_m2_impact" : "Play_merc_sword_impact", gameObject);
            }
            // At the end of a stage, holding primary on the authority chains into the next stage;
            // returning skips the base timeout so it cannot also send the machine to main. Stage 3
            // never chains.
            if (isAuthority && fixedAge + Time.fixedDeltaTime >= duration && inputBank.skill1.down && stage < 3)
            {
                outer.SetNextState(new Combo { stage = stage + 1 });
                return;
            }
            base.FixedUpdate();
        }

        public override void OnExit()
        {
            if (sphere)
            {
                RasenganDelivery delivery = sphere.GetComponent<RasenganDelivery>();
                // Finish receives whether the impact already fired.
                if (delivery) delivery.Finish(hit); else Destroy(sphere);
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // After 72 percent of the stage ordinary skills may cancel the recovery; before that
            // only priority-skill interrupts apply.
            return fixedAge < duration * .72f ? InterruptPriority.PrioritySkill : InterruptPriority.Skill;
        }

        public override void OnSerialize(NetworkWriter w)
        {
            base.OnSerialize(w);
            w.Write(stage);
        }

        public override void OnDeserialize(NetworkReader r)
        {
            base.OnDeserialize(r);
            stage = r.ReadInt32();
        }
    }

    /// <summary>
    /// Secondary that fires two oil shots, ignited when the controller's FireNext is set at entry.
    /// </summary>
    public sealed class Volley : Cast
    {
        int fired;
        bool fire;

        public override void OnEnter()
        {
            base.OnEnter();
            // Read once at entry, so the whole volley uses one mode; fire mode is also quicker,
            // 0.62 against 0.78 base seconds.
            fire = GetComponent<SageController>().FireNext;
            Begin("Volley", fire ? .62f : .78f);
            Sfx04.Play("Cast", characterBody.corePosition, .65f);
        }

        public override void FixedUpdate()
        {
            // First shot at 16 percent of duration with fire or 30 percent without, second at 58
            // percent; fired counts shots so each fires once.
            if (fired < 2 && fixedAge >= duration * (fired == 0 ? (fire ? .16f : .3f) : .58f))
            {
                if (NetworkServer.active)
                {
                    OilSystem.Projectile(characterBody, GetAimRay(), fire);
                    // CommitVolley is called once, on the first shot, and only on the server.
                    if (fired == 0) controller.CommitVolley();
                }
                if (fire) Vfx.FlameExpulsion(visual ? visual.Socket("mouth", characterBody.corePosition) : characterBody.corePosition, GetAimRay().direction);
                else OilBlob.Spit(visual ? visual.Socket("mouth", characterBody.corePosition) : characterBody.corePosition, GetAimRay().direction);
                fired++;
                Vector3 o = visual ? visual.Socket("mouth", characterBody.corePosition) : characterBody.corePosition;
                if (fire) Sfx04.Play("Fire", o, .85f);
                else Sfx04.Native("Play_acid_lizard_m2_shoot", o, .55f);
            }
            base.FixedUpdate();
        }

        public override void OnExit()
        {
            // If the state ends before the first shot, the authority refunds one secondary stock.
            if (fired == 0 && isAuthority) skillLocator.secondary.AddOneStock();
            base.OnExit();
        }
    }

    /// <summary>
    /// Summon skill that launches the character forward and up at 30 percent of duration and has
    /// the server spawn Kichi at the character's feet.
    /// </summary>
    public sealed class GamakichiLeap : Cast
    {
        bool launched;

        public override void OnEnter()
        {
            base.OnEnter();
            Begin("Summon", .45f);
            Voice.Play(characterBody, "Support");
        }

        public override void FixedUpdate()
        {
            if (!launched && fixedAge >= duration * .3f)
            {
                launched = true;
                Vector3 forward = Vector3.ProjectOnPlane(GetAimRay().direction, Vector3.up).normalized;
                // Aiming almost straight up or down flattens the aim to near zero, so the facing
                // direction is used instead.
                if (forward.sqrMagnitude < .1f) forward = characterDirection.forward;
                if (isAuthority && characterMotor)
                {
                    GetComponent<WallRun>()?.DetachForTeleport();
                    // Ungrounding first lets the upward velocity take effect instead of the motor
                    // holding the body on the ground.
                    characterMotor.Motor.ForceUnground();
                    // Sage mode launches at 29 forward and 42 up, otherwise 23 and 21.
                    characterMotor.velocity = forward * (sage ? 29f : 23f) + Vector3.up * (sage ? 42f : 21f);
                }
                if (NetworkServer.active) GetComponent<SummonOwner>().Kichi(characterBody.footPosition, forward, sage);
            }
            base.FixedUpdate();
        }
    }

    /// <summary>
    /// Special that grabs up to ten nearby enemies with hair tendrils, stuns them at 0.28 seconds,
    /// then drags them toward a point ahead of the aim until the state ends.
    /// </summary>
    public sealed class Hair : Cast
    {
        readonly List<HurtBox> targets = new List<HurtBox>();
        /// <summary>
        /// strands[i] is drawn toward targets[i]; both lists are filled together in OnEnter and
        /// keep the same order.
        /// </summary>
        readonly List<HairTendril> strands = new List<HairTendril>();
        bool acquired;
        Visual mane;

        public override void OnEnter()
        {
            base.OnEnter();
            Begin("Hair", 1.2f);
            Voice.Play(characterBody, 10);
            // Overrides the scaled duration so the grab lasts 1.2 seconds at any attack speed.
            duration = 1.2f;
            if (visual)
            {
                mane = Visual.Spawn("LongHair", visual.transform);
                mane.Play("HairAttack", duration);
                ManeAttachment attach = mane.gameObject.AddComponent<ManeAttachment>();
                attach.target = visual.Bone("hair");
                // The anchor stays null if no child transform has that name.
                attach.anchor = mane.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "2rjg00t0 head1");
            }
            // Around sorts nearest first, so these are the ten closest visible targets within 29
            // units.
            targets.AddRange(Combat.Around(characterBody, characterBody.corePosition, 29f).Take(10));
            foreach (HurtBox ignored in targets) strands.Add(HairTendril.Create());
        }

        public override void FixedUpdate()
        {
            if (!acquired && fixedAge > .28f)
            {
                acquired = true;
                // One stunning hit per target with coefficient 3 and proc 0.5; targets destroyed
                // since entry are skipped.
                foreach (HurtBox t in targets) if (t) Combat.Hit(characterBody, t, t.transform.position, 3f, .5f, Vector3.zero, true, DamageSource.Special);
            }
            if (NetworkServer.active && acquired)
            {
                // The pull point is 5 units along the current aim, so it follows where the
                // character looks.
                Vector3 center = characterBody.corePosition + GetAimRay().direction * 5f;
                foreach (HurtBox h in targets)
                {
                    // Dead, self and allied entries are skipped on each tick, and bosses are never
                    // moved.
                    if (!Combat.Target(h, characterBody)) continue;
                    CharacterBody b = h.healthComponent.body;
                    if (!b || b.isBoss) continue;
                    // Pull speed is three times the offset, capped at 16: a target 10 units away
                    // gets 16 and one 2 units away gets 6, so targets slow as they arrive.
                    Vector3 pull = Vector3.ClampMagnitude((center - b.corePosition) * 3f, 16f);
                    CharacterMotor m = b.characterMotor;
                    // Motor-driven bodies have their velocity zeroed and are moved through root
                    // motion for this tick, so their own movement does not fight the pull.
                    if (m) { m.velocity = Vector3.zero; m.rootMotion += pull * Time.fixedDeltaTime; continue; }
                    Rigidbody r = b.GetComponent<Rigidbody>();
                    // Bodies without a motor are moved only when they have a non-kinematic
                    // rigidbody.
                    if (r && !r.isKinematic) r.velocity = pull;
                }
            }
            base.FixedUpdate();
        }

        public override void Update()
        {
            base.Update();
            Vector3 origin = visual ? visual.Socket("hair", characterBody.corePosition + Vector3.up) : characterBody.corePosition + Vector3.up;
            // Tendril weight rises over the first 0.28 seconds and falls over the last 0.22: at
            // 0.14 seconds it is 0.5, and with 0.11 seconds left it is 0.5 again.
            float sampleEntry = UnityEngine.Mathf.Clamp01(fixedAge / .28f); float weight = UnityEngine.Mathf.Clamp01((duration - fixedAge) / .22f) * sampleEntry;
            // Update runs on every machine, so each machine shapes its own tendrils.
            for (int i = 0; i < strands.Count; i++)
                if (strands[i] && targets[i]) strands[i].Shape(origin, targets[i].transform.position, weight, i);
        }

        public override void OnExit()
        {
            foreach (HairTendril h in strands) if (h) Destroy(h.gameObject);
            if (mane) Destroy(mane.gameObject);
            base.OnExit();
        }
    }

    /// <summary>
    /// Summon skill that has the server call Bunta once at 45 percent of duration.
    /// </summary>
    public sealed class GamabuntaCast : Cast
    {
        bool committed;

        public override void OnEnter()
        {
            base.OnEnter();
            Begin("Summon", .7f);
            Voice.Play(characterBody, "Support");
        }

        public override void FixedUpdate()
        {
            if (!committed && fixedAge >= duration * .45f)
            {
                committed = true;
                if (NetworkServer.active) GetComponent<SummonOwner>().Bunta();
            }
            base.FixedUpdate();
        }
    }

    /// <summary>
    /// Charge state for sage mode: progress fills only while the character is held still, reaching
    /// 2.5 seconds moves to SageBegin, and a fresh press of the extra skill key cancels.
    /// </summary>
    public sealed class SagePrepare : Cast
    {
        public const float ChargeSeconds = 2.5f;
        bool done, released, cancelled, guardDone;
        SageTransform sequence;
        SummonActor guard;
        float progress, invAt;
        /// <summary>
        /// Starts true so the first still tick logs a resume and a first moving tick logs nothing.
        /// </summary>
        bool lastPaused = true;
        SageChargeBar bar;
        /// <summary>
        /// Progress carried in from an earlier charge; serialized so remote copies resume at the
        /// same point.
        /// </summary>
        public float resumeFrom;

        public override void OnEnter()
        {
            base.OnEnter();
            // Begin needs a time for scaling, but the state has no timeout: duration is set so
            // large that the base FixedUpdate never ends it, leaving only completion or cancel.
            Begin("Transform", ChargeSeconds);
            duration = 1000000f;
            progress = Mathf.Clamp(resumeFrom, 0f, ChargeSeconds);
            controller.Preparing = true;
            if (NetworkServer.active) characterBody.AddBuff(Plugin.PrepareBuff);
            characterBody.MarkAllStatsDirty();
            // The voice line plays only on a fresh charge, not on a resume.
            if (progress <= 0f) Voice.Play(characterBody, 14);
            if (visual)
            {
                sequence = SageTransform.Begin(characterBody, visual);
                sequence.Progress = progress; sequence.Paused = true;
            }
            // A resumed charge does not spawn the ward again.
            guardDone = progress > 0f;
            if (isAuthority) bar = SageChargeBar.Show(characterBody);
            SageCharge.Log(progress > 0f ? "resume-after-freeze" : "start", characterBody, progress, fixedAge);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // After completion progress stops updating while the move to SageBegin is pending.
            if (done) return;
            bool still = SageCharge.Still(characterBody);
            // Progress is in seconds: after 1.25 seconds held still it is 1.25, and moving freezes
            // it without losing what was gained.
            if (still) progress = Mathf.Min(ChargeSeconds, progress + Time.fixedDeltaTime);
            // Logs only when the paused state changes; lastPaused then records not still.
            if (still == lastPaused) { lastPaused = !still; SageCharge.Log(still ? "resume" : "pause", characterBody, progress, fixedAge); }
            if (sequence) { sequence.Progress = progress; sequence.Paused = !still; }
            // The character creates the ward only after the charge is genuinely held still.
            if (NetworkServer.active && still && !guardDone)
            {
                guardDone = true;
                // The ward is placed on the ground 10 units ahead, facing the character's forward
                // turned 35 degrees about the up axis.
                guard = SummonActor.Spawn(characterBody, SummonKind.Gamaken, Combat.Ground(characterBody.footPosition + characterDirection.forward * 10f), Quaternion.AngleAxis(-35f, Vector3.up) * characterDirection.forward, .68f, false, 1f);
            }
            // While still, a 0.25 second invincibility buff is added every 0.1 seconds, so the
            // buffs overlap with no gap; moving lets it lapse.
            if (NetworkServer.active && still && fixedAge >= invAt) { invAt = fixedAge + .1f; characterBody.AddTimedBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility, .25f); }
            if (!isAuthority) return;
            if (bar) bar.Set(progress / ChargeSeconds, !still, SageCharge.Disabled(characterBody));
            var extra = GetComponent<ExtraSkillSlots.ExtraInputBankTest>();
            // released turns true once the key is seen up, so holding the key that started the
            // charge does not cancel it; only a fresh press after release does.
            if (!(extra && extra.extraSkill2.down)) released = true;
            else if (released) { cancelled = true; SageCharge.Log("cancel-key", characterBody, progress, fixedAge); outer.SetNextStateToMain(); return; }
            if (progress >= ChargeSeconds)
            {
                done = true;
                SageCharge.Log("complete", characterBody, progress, fixedAge);
                outer.SetNextState(new SageBegin());
            }
        }

        public override void OnExit()
        {
            controller.Preparing = false;
            if (NetworkServer.active && characterBody.HasBuff(Plugin.PrepareBuff)) characterBody.RemoveBuff(Plugin.PrepareBuff);
            characterBody.MarkAllStatsDirty();
            // When the charge ends without completing or cancelling while SageCharge reports it
            // disabled, the authority hands progress and the bar to SageResume and drops its own
            // reference, so SageChargeEnd gets no bar.
            if (!done && !cancelled && SageCharge.Disabled(characterBody) && isAuthority) { SageResume.Arm(characterBody, progress, bar); bar = null; }
            // SageChargeEnd receives the sequence, ward and bar on every exit.
            SageChargeEnd.Schedule(characterBody, sequence, guard, bar, done, progress);
            base.OnExit();
        }

        public override void OnSerialize(NetworkWriter w)
        {
            base.OnSerialize(w);
            w.Write(resumeFrom);
        }

        public override void OnDeserialize(NetworkReader r)
        {
            base.OnDeserialize(r);
            resumeFrom = r.ReadSingle();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }

    /// <summary>
    /// Sage-only attack that starts its presentation, ignites it at 35 percent of duration and has
    /// the server send an oil wave along the aim.
    /// </summary>
    public sealed class Goemon : Cast
    {
        bool fired;
        GoemonPresentation presentation;
        public override void OnEnter()
        {
            base.OnEnter(); Begin("Goemon", 1.65f); Voice.Play(characterBody, 40);
            presentation = GoemonPresentation.Begin(characterBody, visual, duration * 0.35f);
        }

        public override void FixedUpdate()
        {
            // Leaving sage mode mid-cast ends the state at once, and base.FixedUpdate is skipped
            // on that tick.
            if (!controller.Active) { if (isAuthority) outer.SetNextStateToMain(); return; }
            if (!fired && fixedAge + Time.fixedDeltaTime >= duration * 0.35f)
            {
                fired = true;
                if (presentation) presentation.Ignite();
                if (NetworkServer.active) OilSystem.Wave(characterBody, GetAimRay());
                Util.PlaySound("Play_mage_R_start", gameObject);
            }
            base.FixedUpdate();
        }

        public override void OnExit()
        {
            // The presentation is stopped when the wave never fired or the state ended early;
            // after a full run it is left to finish by itself.
            if (presentation && (!fired || fixedAge + Time.fixedDeltaTime < duration))
                presentation.Stop();
            base.OnExit();
        }
    }
}
