/*
 * Runs a special skill as a chain of entity states on the Weapon machine, with a NeedleRoot state
 * on the Body machine that holds the character in place while any NeedleBase phase is active. The
 * cocoon phase applies a shelter buff after an entry window and spikes nearby enemies on a fixed
 * tick. A second R press, or one buffered during entry, hands off to NeedleHell; otherwise the
 * cocoon times out into a contract-then-burst eruption that returns to Main. A TakeDamage hook
 * scales incoming damage down while the buff is present. The base class tracks input edges and
 * uses a handoff flag to decide whether leaving a phase retracts the hair and releases the Body
 * machine.
 */
using RoR2;
using RoR2.Skills;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;
using System.Reflection;

namespace JiraiyaMod
{
    /// <summary>Needle special skill.
    /// Flow:
    ///   R -> Jizo cocoon: body held in place, shelter buff once established,
    ///        spikes strike nearby enemies.
    ///     -> R after establishment (or buffered during entry): Hell.
    ///     -> natural end: Eruption -> Main.</summary>
    public static class NeedleSkill
    {
        /// <summary>
        /// Gates only the per-hit log in the damage hook and the per-spike log in Retaliate; every
        /// other Log call runs regardless.
        /// </summary>
        public static bool Verbose = false;  // flip true for per-event logs

        // timing
        public static float EntrySeconds = 0.35f;
        /// <summary>
        /// Counted by fixedAge from cocoon entry, so it includes EntrySeconds: 3.0 s total with
        /// establishment at 0.35 s leaves about 2.65 s under the shelter buff.
        /// </summary>
        public static float JizoSeconds = 3.0f;       // uninterrupted stay
        /// <summary>
        /// Once established, Retaliate runs every 0.10 s; with SpikeInterval 0.5 a given enemy is
        /// struck at most about once every five ticks.
        /// </summary>
        public static float Tick = 0.10f;

        // jizo
        public static float Radius = 6f;
        public static float SageRadius = 7.5f;
        public static float SpikeCoef = 1.5f;
        public static float SageSpikeCoef = 2.0f;
        public static float SpikeInterval = 0.5f;      // per target
        public static float SageSpikeInterval = 0.4f;
        /// <summary>
        /// Caps how many targets one tick may strike, not the total over the phase.
        /// </summary>
        public static int SpikeCap = 3;
        public static int SageSpikeCap = 4;
        /// <summary>
        /// This is the fraction removed: damage is multiplied by 1 - 0.80, so a 100 hit lands as
        /// 20, or as 15 with SageReduction.
        /// </summary>
        public static float Reduction = 0.80f;
        public static float SageReduction = 0.85f;

        // eruption
        public static float EruptRadius = 14f;
        public static float SageEruptRadius = 18f;
        public static float EruptCoef = 9f;
        public static float SageEruptCoef = 13f;
        /// <summary>
        /// The burst fires on the first FixedUpdate at or after this age, so about 0.53 s of
        /// EruptSeconds remain before Main.
        /// </summary>
        public static float ContractSeconds = 0.22f;   // visual shrink to body
        public static float EruptSeconds = 0.75f;      // total, then Main

        // hell
        public static float HellEntry = 0.35f;
        public static float HellFire = 2.25f;
        public static float SageHellFire = 3f;
        public static float Volley = 0.10f;
        public static float SageVolley = 0.08f;
        public static float NeedleCoef = 0.16f;
        public static float SageNeedleCoef = 0.15f;
        public static float Range = 60f;
        public static float SageRange = 80f;
        public static float Spread = 2.6f;
        public static float SageSpread = 3.4f;
        public static int Needles = 5;
        public static int SageNeedles = 6;
        public static int FinishNeedles = 20;
        public static float FinishCoef = 0.4f;

        public static float TurnRate = 6f;
        public static float MinTurnDeg = 90f;

        public static float Cooldown = 14f;

        public static BuffDef ShelterBuff;
        public static Sprite IconShelter;
        public static Sprite IconFire;
        public static Sprite IconSage;

        /// <summary>
        /// Must run before any needle state starts, since ShelterBuff and the icons are created
        /// here. Each call adds another TakeDamage handler, so repeated calls would apply the
        /// reduction more than once.
        /// </summary>
        public static void Install()
        {
            // persistent shelter buff for icon + gameplay flag
            ShelterBuff = ScriptableObject.CreateInstance<BuffDef>();
            ShelterBuff.name = "JiraiyaNeedleJizo";
            ShelterBuff.buffColor = new Color(0.95f, 0.95f, 0.9f);
            ShelterBuff.canStack = false;
            ShelterBuff.iconSprite = Media.Icon("needle_shelter");
            IconShelter = Media.Icon("needle_shelter");
            IconFire = Media.Icon("needle_fire");
            IconSage = Media.Icon("needle_sage");

            NeedleAssets.Load();
            NeedleDeflect.Build();

            // damage reduction while the shelter buff is present
            On.RoR2.HealthComponent.TakeDamage += (orig, self, di) =>
            {
                // Exceptions in the reduction are logged and swallowed, so the hit still proceeds
                // with whatever damage value it had by then.
                try {
                    // BypassBlock damage skips both the reduction and the deflect. Sage is read
                    // from Plugin.SageBuff here, not from the state's sage flag.
                    if (self && self.body && di != null && self.body.HasBuff(ShelterBuff)
                            && (di.damageType.damageType & DamageType.BypassBlock) == 0) {
                        float before = di.damage;
                        float f = 1f - (self.body.HasBuff(JiraiyaMod.Plugin.SageBuff) ? SageReduction : Reduction);
                        di.damage *= f;
                        // DoT ticks are still reduced but never sent to NeedleDeflect.
                        if ((di.damageType.damageType & DamageType.DoT) == 0) NeedleDeflect.Send(self.body, di);
                        if (Verbose) JiraiyaMod.Plugin.Instance.Log.LogInfo($"NEEDLE20 dr before={before:0.0} after={di.damage:0.0} t={Now:0.000}");
                    }
                } catch (System.Exception ex) { JiraiyaMod.Plugin.Instance.Log.LogWarning($"NEEDLE20 dr {ex.Message}"); }
                // Called outside the try so the original damage handling always runs.
                orig(self, di);
            };
        }

        /// <summary>
        /// Uses run time while a run exists and Unity time otherwise, so timestamps stay comparable
        /// across peers within a run.
        /// </summary>
        public static float Now => Run.instance ? Run.instance.time : Time.time;

        /// <summary>
        /// Writes one line with the side (server or client, plus authority), special stock and
        /// cooldown, R and sprint inputs, sprinting and sage buff; it returns without logging for a
        /// null or destroyed body.
        /// </summary>
        public static void Log(CharacterBody b, string ev)
        {
            if (!b) return;
            var sk = b.skillLocator ? b.skillLocator.special : null;
            var ib = b.inputBank;
            JiraiyaMod.Plugin.Instance.Log.LogInfo(
                $"NEEDLE20 t={Now:0.000} {(NetworkServer.active ? "srv" : "cli")}{(b.hasEffectiveAuthority ? "/auth" : "")} ev={ev}"
                + (sk ? $" stock={sk.stock}/{sk.maxStock} cd={sk.cooldownRemaining:0.00}" : "")
                + (ib ? $" R={(ib.skill4.down ? 1 : 0)} sprintIn={(ib.sprint.down ? 1 : 0)} sprintRaw={(RawSprint(ib) ? 1 : 0)}" : "")
                + $" isSprinting={(b.isSprinting ? 1 : 0)} sage={(b.HasBuff(JiraiyaMod.Plugin.SageBuff) ? 1 : 0)}");
        }

        /// <summary>
        /// Resolved once by reflection; if the field is not found this stays null and RawSprint
        /// reports false.
        /// </summary>
        private static readonly FieldInfo rawSprintField = typeof(InputBankTest).GetField("rawSprintInput", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        /// <summary>
        /// True only when the field exists, the bank is alive, and the stored value is a
        /// ButtonState that is down.
        /// </summary>
        public static bool RawSprint(InputBankTest ib) => rawSprintField != null && ib && rawSprintField.GetValue(ib) is InputBankTest.ButtonState s && s.down;
        /// <summary>
        /// Checks the SageController component's Active flag, not the SageBuff; false when the body
        /// or component is missing.
        /// </summary>
        public static bool SageNow(CharacterBody b) { var s = b ? b.GetComponent<SageController>() : null; return s && s.Active; }
    }

    /// <summary>
    /// Picks the R icon from the current state of the skill's state machine, and sends activations
    /// made while sage is active to a NeedleHell launcher instead of the configured state.
    /// </summary>
    public sealed class NeedleSkillDef : SkillDef
    {
        public override UnityEngine.Sprite GetCurrentIcon(GenericSkill s)
        {
            var st = s && s.stateMachine ? s.stateMachine.state : null;
            // Checked in order: a Hell state shows the sage icon if its Sage is true, otherwise
            // the fire icon; when an icon is null the checks fall through to the next case.
            if (st is NeedleHell hell)
            {
                if (hell.Sage && NeedleSkill.IconSage) return NeedleSkill.IconSage;
                if (NeedleSkill.IconFire) return NeedleSkill.IconFire;
            }
            if (st is NeedleJizo || st is NeedleEruption)
            {
                if (NeedleSkill.IconFire) return NeedleSkill.IconFire;
            }
            // Outside the needle states an active sage shows the sage icon on R before the default
            // icon.
            if (s && NeedleSkill.SageNow(s.characterBody) && NeedleSkill.IconSage) return NeedleSkill.IconSage;  // sage signal on R
            return icon;
        }

        public override EntityState InstantiateNextState(GenericSkill s)
        {
            // When sage is active the skill def's own activation state is skipped entirely.
            if (s && NeedleSkill.SageNow(s.characterBody)) { NeedleSkill.Log(s.characterBody, "R->sage-launcher"); return new NeedleHell { launcher = true }; }
            return base.InstantiateNextState(s);
        }
    }

    // ------------------------------------------------------------
    // Root carrier on the Body state machine: holds the body in place
    // while the Weapon machine runs a needle phase.
    // ------------------------------------------------------------
    public sealed class NeedleRoot : EntityStates.BaseState
    {
        /// <summary>
        /// Cached on enter; FixedUpdate ends this state as soon as the Weapon machine is gone or no
        /// longer in a NeedleBase state.
        /// </summary>
        private EntityStateMachine weapon;

        public override void OnEnter()
        {
            base.OnEnter();
            weapon = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            Hold();
        }

        private void Hold()
        {
            // Only the authority steers the motor; other peers see the result through movement
            // sync.
            if (!isAuthority) return;
            // Horizontal velocity is zeroed while vertical is kept, so the body can still fall or
            // rise.
            if (characterMotor) { characterMotor.moveDirection = Vector3.zero; Vector3 v = characterMotor.velocity; characterMotor.velocity = new Vector3(0f, v.y, 0f); }
            var nh = GetComponent<NeedleHair>();
            // Hair facing is used only when it has length above 0.1 (squared 0.01); otherwise the
            // body keeps its current forward.
            if (characterDirection) characterDirection.moveVector = nh && nh.Facing.sqrMagnitude > 0.01f ? nh.Facing : characterDirection.forward;
            // Sprinting is cleared every frame unless the hair has set SprintRelease.
            if (characterBody.isSprinting) { if (!nh || !nh.SprintRelease) characterBody.isSprinting = false; }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            Hold();
            if (isAuthority && (!weapon || !(weapon.state is NeedleBase))) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Only a Death-priority interrupt can replace the root; it normally ends through the
        /// Weapon check in FixedUpdate.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    // ------------------------------------------------------------
    // Shared base: input edges, root carrier, cleanup
    // ------------------------------------------------------------
    public abstract class NeedleBase : BaseSkillState
    {
        public bool Sage => sage;
        protected bool handoff;     // active R hands off to the next needle phase
        protected bool sage;        // sage path
        protected NeedleHair hair;
        /// <summary>
        /// Snapshotted in OnEnter so a button already held when a phase starts is not read as a new
        /// press; the R press that launched the skill therefore cannot immediately count as the
        /// second press.
        /// </summary>
        private bool prevR, prevSprint, prevJump, prevM1, prevM2, prevShift;
        private float nextMoveLog;
        private bool prevX, prevC;

        public override void OnEnter()
        {
            base.OnEnter();
            hair = NeedleHair.For(characterBody);
            if (inputBank) { prevR = inputBank.skill4.down; prevSprint = SprintHeld(); prevJump = inputBank.jump.down; prevM1 = inputBank.skill1.down; prevM2 = inputBank.skill2.down; prevShift = inputBank.skill3.down; }
            if (isAuthority)
            {
                // Reset at each phase entry, so Hold clears sprint again until the hair releases
                // it.
                hair.SprintRelease = false;
                var bodyState = EntityStateMachine.FindByCustomName(gameObject, "Body");
                // The root is placed only when absent, so handoffs between phases keep the
                // existing root running.
                if (bodyState && !(bodyState.state is NeedleRoot)) bodyState.SetNextState(new NeedleRoot());
            }
            characterBody.SetAimTimer(3f);
        }

        // R press edge
        protected bool REdge()
        {
            bool now = inputBank.skill4.down;
            bool e = now && !prevR;
            prevR = now;
            // claim the press so it does not also trigger the normal skill4 edge
            if (e) { var bb = inputBank.skill4; bb.hasPressBeenClaimed = true; inputBank.skill4 = bb; }
            return e;
        }

        /// <summary>
        /// Either the raw reflected input or the processed sprint button counts as held.
        /// </summary>
        protected bool SprintHeld() => NeedleSkill.RawSprint(inputBank) || inputBank.sprint.down;
        protected bool SprintEdge() { bool now = SprintHeld(), e = now && !prevSprint; prevSprint = now; return e; }

        // log ignored input edges
        protected void LogIgnored(string where)
        {
            // Only logs presses that the phase ignores; it changes no input.
            bool j = inputBank.jump.down, m1 = inputBank.skill1.down, m2 = inputBank.skill2.down, sh = inputBank.skill3.down;
            gn(ref prevJump, j, "jump"); gn(ref prevM1, m1, "M1"); gn(ref prevM2, m2, "M2"); gn(ref prevShift, sh, "Shift");
            // Movement logs are throttled to once per 0.5 s of fixed time, and only for stick
            // input longer than 0.5.
            if (inputBank.moveVector.sqrMagnitude > 0.25f && Time.fixedTime >= nextMoveLog) { nextMoveLog = Time.fixedTime + 0.5f; NeedleSkill.Log(characterBody, where + "-ignored-move pos=" + characterBody.footPosition.ToString("F2")); }
            // The X and C edges are tracked only when the body has the extra input bank component.
            var extra = GetComponent<ExtraSkillSlots.ExtraInputBankTest>(); if (extra) { gn(ref prevX, extra.extraSkill1.down, "X"); gn(ref prevC, extra.extraSkill2.down, "C"); }

            void gn(ref bool prev, bool now, string n) { if (now && !prev) NeedleSkill.Log(characterBody, where + "-ignored-" + n); prev = now; }
        }

        // handoff to the next needle phase (Jizo → Eruption → Hell)
        protected void Next(EntityState s) { handoff = true; outer.SetNextState(s); }

        public override void OnExit()
        {
            // Without a handoff this is the final phase, so the hair retracts and the authority
            // returns the Body machine to Main.
            if (!handoff)
            {
                if (hair) hair.Retract();
                if (isAuthority) { var bs = EntityStateMachine.FindByCustomName(gameObject, "Body"); if (bs != null && bs.state is NeedleRoot) bs.SetNextStateToMain(); }
            }
            // Runs on every server-side exit, handoffs included, so moving from the cocoon to Hell
            // also removes the shelter buff.
            if (NetworkServer.active && characterBody && characterBody.HasBuff(NeedleSkill.ShelterBuff)) characterBody.RemoveBuff(NeedleSkill.ShelterBuff);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    // ------------------------------------------------------------
    // Phase 1 — Jizo: pinned cocoon, damage reduction, spikes
    // ------------------------------------------------------------
    public sealed class NeedleJizo : NeedleBase
    {
        private bool established, bufferedR;
        private float nextTick;
        private int spikes;
        /// <summary>
        /// Maps each struck target to the fixedAge at which it may be spiked again; entries persist
        /// for this state instance only.
        /// </summary>
        private readonly Dictionary<HealthComponent, float> ready = new Dictionary<HealthComponent, float>();

        public override void OnEnter()
        {
            base.OnEnter();
            // Forced false, so this phase uses the non-sage values and passes sageCocoon false to
            // the eruption.
            sage = false;
            hair.BeginJizo(sage);
            Sfx20.Play("Grow", characterBody.corePosition, 0.9f);
            NeedleSkill.Log(characterBody, "jizo-enter");
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // established: shelter buff applied after the entry window
            if (!established && fixedAge >= NeedleSkill.EntrySeconds) { established = true; hair.Established(); if (NetworkServer.active && !characterBody.HasBuff(NeedleSkill.ShelterBuff)) characterBody.AddBuff(NeedleSkill.ShelterBuff); NeedleSkill.Log(characterBody, "jizo-established"); }

            // spiking with an internal cooldown per target
            if (established && fixedAge >= nextTick) { nextTick = fixedAge + NeedleSkill.Tick; Retaliate(); }

            // Spiking above runs on every peer for visuals, but input handling below is
            // authority-only.
            if (!isAuthority) return;

            if (SprintEdge()) NeedleSkill.Log(characterBody, "jizo-ignored-sprint");

            LogIgnored("jizo");
            // A press before establishment is buffered rather than dropped. Example: pressed at
            // 0.20 s, then at the first frame with fixedAge >= 0.35 establishment is set above and
            // the buffered check below hands off to Hell in that same frame.
            if (REdge())
            {
                if (established) { NeedleSkill.Log(characterBody, "jizo-R->hell"); Next(new NeedleHell()); return; }
                bufferedR = true;
                NeedleSkill.Log(characterBody, "jizo-R-buffered(entry)");
            }
            if (established && bufferedR) { NeedleSkill.Log(characterBody, "jizo-buffered-R->hell"); Next(new NeedleHell()); return; }  // buffered R taken at the first established frame

            // Reached only if no R press came through during the whole 3.0 s.
            if (fixedAge >= NeedleSkill.JizoSeconds)
            {
                NeedleSkill.Log(characterBody, "jizo-natural-end->eruption"); Next(new NeedleEruption { sageCocoon = sage });
                return;
            }
        }

        /// <summary>
        /// Example: five enemies within 6 m and a cap of 3; the first tick strikes the first three
        /// in Combat.Around order, the next tick the other two while the first three wait out their
        /// cooldown, and about 0.5 s later the first three are eligible again.
        /// </summary>
        private void Retaliate()
        {
            Vector3 c = hair.CocoonCenter; float r = sage ? NeedleSkill.SageRadius : NeedleSkill.Radius;
            int cap = sage ? NeedleSkill.SageSpikeCap : NeedleSkill.SpikeCap;
            int struck = 0;
            float t = fixedAge;
            foreach (var hb in Combat.Around(characterBody, c, r, true))
            {
                if (struck >= cap) break;
                var h = hb.healthComponent;
                // Targets still on cooldown are skipped without counting toward the cap.
                if (ready.TryGetValue(h, out float until) && t < until) continue;
                ready[h] = t + (sage ? NeedleSkill.SageSpikeInterval : NeedleSkill.SpikeInterval);
                struck++; spikes++;
                Vector3 hit = Combat.Point(hb, c);
                hair.Lunge(hit, sage);
                // Damage is dealt only on the server; the lunge above plays on every peer.
                if (NetworkServer.active)
                {
                    // The vector passed points from the cocoon center to the hit point, scaled by
                    // 350.
                    Combat.Hit(characterBody, hb, hit,
                        sage ? NeedleSkill.SageSpikeCoef : NeedleSkill.SpikeCoef, 0.6f,
                        (hit - c).normalized * 350f, false, DamageSource.Special);
                    if (NeedleSkill.Verbose) NeedleSkill.Log(characterBody, "spike target=" + (h.body ? h.body.name : h.name) + "#" + h.GetInstanceID() + " at=" + fixedAge.ToString("0.000") + " dist=" + Vector3.Distance(hit, c).ToString("0.0") + " dy=" + (hit.y - c.y).ToString("0.0"));
                }
            }
        }

        public override void OnExit()
        { if (isAuthority || NetworkServer.active) NeedleSkill.Log(characterBody, "jizo-exit spikes=" + spikes + " age=" + fixedAge.ToString("0.00")); base.OnExit(); }
    }

    // ------------------------------------------------------------
    // Phase 2 — Eruption: the spikes contract, then burst outward.
    // ------------------------------------------------------------
    public sealed class NeedleEruption : NeedleBase
    {
        public bool sageCocoon;
        public override void OnEnter()
        {
            base.OnEnter();
            // Copied from the serialized field, so peers that receive the state use the same
            // radius and coefficient.
            sage = sageCocoon;
            hair.Contract();  // spikes visibly shrink back to the body
            NeedleSkill.Log(characterBody, "eruption-contract");
        }

        private bool burst;
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The burst flag makes the damage fire once even though the age check stays true
            // afterward.
            if (!burst && fixedAge >= NeedleSkill.ContractSeconds)
            {
                burst = true;
                Vector3 c = hair.CocoonCenter;
                float r = sage ? NeedleSkill.SageEruptRadius : NeedleSkill.EruptRadius;
                hair.Erupt(r);
                Sfx20.Play("Eruption", c, 1f);
                Sfx20.Play("Stab", c, 0.8f);
                // Sound and hair eruption play on every peer; damage and the hit log are
                // server-only.
                if (NetworkServer.active)
                {
                    var list = Combat.Around(characterBody, c, r, true);
                    System.Text.StringBuilder hits = new System.Text.StringBuilder();
                    foreach (var hb in list)
                    {
                        // hit point sits at the damaged collider
                        Vector3 at = Combat.Point(hb, c);
                        // The vector passed is outward from the center scaled by 1200, plus 300
                        // straight up.
                        Combat.Hit(characterBody, hb, at,
                            sage ? NeedleSkill.SageEruptCoef : NeedleSkill.EruptCoef, 1f,
                            (at - c).normalized * 1200f + Vector3.up * 300f, false, DamageSource.Special);
                        hits.Append((hb.healthComponent.body ? hb.healthComponent.body.name : "?") + "@" + Vector3.Distance(at, c).ToString("0.0") + "m/dy" + (at.y - c.y).ToString("0.0") + " ");
                    }
                    NeedleSkill.Log(characterBody, "eruption-burst radius=" + r + " hits=" + list.Count + " " + hits);
                }
            }
            // This exit leaves handoff false, so OnExit retracts the hair and releases the Body
            // root.
            if (isAuthority && fixedAge >= NeedleSkill.EruptSeconds) { NeedleSkill.Log(characterBody, "eruption-end->main"); outer.SetNextStateToMain(); }
        }

        /// <summary>
        /// Written after the base data; OnDeserialize must read in the same order.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(sageCocoon); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); sageCocoon = r.ReadBoolean(); }
    }
}
