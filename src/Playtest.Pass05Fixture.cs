/*
 * Playtest coroutines drive a character through scripted scenarios on a widened platform, logging
 * results and passing each pass/fail condition to Check. Both passes pin the frame rate to 60,
 * hook HealthComponent.TakeDamage with RecordDamage, and undo both in a finally block. They share
 * static state with the rest of the class: actor, weapon, victim, hits, and for the second pass
 * waves, coefficients and traceCombo. Each scenario places the actor, sets up targets or oil, runs
 * a skill state, waits or records a Review, then cleans up before the next one. The steps depend
 * on one another: attack speed, sage form and summons are reset between them, and the first pass
 * runs Pass04Closure before its last check.
 */
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using ExtraSkillSlots;
using KinematicCharacterController;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace JiraiyaMod {
    public static partial class Playtest {
        static IEnumerator Pass05Fixture(Vector3 home) {
            // The current frame rate is saved here so the finally block can restore it after the
            // pass forces 60.
            int fps = Application.targetFrameRate;
            Application.targetFrameRate = 60;
            // The hook stays attached for the whole try block, so every window that resets hits
            // and then checks it lies inside it.
            On.RoR2.HealthComponent.TakeDamage += RecordDamage;
            try {
                Log("DISPLAY05 width=" + Screen.width + " height=" + Screen.height + " mode=" + Screen.fullScreenMode + " native=" + Screen.currentResolution + " fps=" + fps + " vsync=" + QualitySettings.vSyncCount);
                // An item is matched if "frenzy" appears in its internal name or its localized
                // name, ignoring case.
                foreach (var i in ItemCatalog.allItemDefs) if (i && (i.name.ToLowerInvariant().Contains("frenzy")
                    || Language.GetString(i.nameToken).ToLowerInvariant().Contains("frenzy")))
                    Log("FRENZY_CATALOG " + i.name + " token=" + i.nameToken + " text=" + Language.GetString(i.descriptionToken));
                // Only the x and z scale are widened, to 400 by 400. The later tests move the
                // actor up to about 42 units above home and spread oil up to 36 units ahead.
                GameObject.Find("Jiraiya isolated QA platform").transform.localScale = new Vector3(400f, 1f, 400f);
                // The new scale is pushed to the physics scene now instead of at the next
                // simulation step, so Place and the raycasts that follow see the widened collider.
                Physics.SyncTransforms();
                FixtureAim input = actor.GetComponent<FixtureAim>();
                input.Move = Vector3.zero; input.Aim = Vector3.forward; input.Primary = false;
                // Crit chance is set to zero for the damage measurements that follow.
                actor.baseCrit = 0f; actor.RecalculateStats();
                Place(home); yield return new WaitForSeconds(.4f);
                SummonOwner summons = actor.GetComponent<SummonOwner>();
                summons.Kichi(home + Vector3.up * 2f, Vector3.forward, false);
                SummonActor kichi = summons.kichi;
                yield return new WaitForSeconds(1.2f);
                // Phase 4 is the state the check expects once the summon has landed and is idling
                // with no target.
                Check("Kichi_EmptyIdle", kichi && kichi.fallComplete && kichi.phase == 4, "");
                // The zone origin is copied before the target appears, so the anchoring check can
                // later compare against it.
                Vector3 zone = kichi.origin;
                CharacterMaster target = Target("BeetleMaster", zone + Vector3.forward * 6f + Vector3.up);
                yield return new WaitForSeconds(.2f);
                victim = target.GetBody();
                Freeze(victim, zone + Vector3.forward * 6f + Vector3.up);
                // The health is raised so that Gamakichi's hits leave the target alive to be moved
                // out of the zone below.
                victim.baseMaxHealth = 100000f; victim.RecalculateStats(); victim.healthComponent.health = victim.maxHealth;
                // until is 4.3 s from now. Over that window maxZone keeps the farthest the summon
                // has moved from its origin.
                hits = 0; float maxZone = 0f, until = Time.time + 4.3f;
                // The loop samples once per physics step and stops early if the summon is
                // destroyed.
                while (Time.time < until && kichi) { maxZone = Mathf.Max(maxZone, (kichi.transform.position - zone).magnitude); yield return new WaitForFixedUpdate(); }
                Check("Kichi_MoreThanThreeHits", hits > 3, "hits=" + hits);
                // The origin must stay within 0.0316 units of where it began (squared distance
                // under .001), and the summon must never range more than 15.4 units from it.
                Check("Kichi_AnchoredZone", kichi && (kichi.origin - zone).sqrMagnitude < .001f && maxZone < 15.4f, "max=" + maxZone);
                // The target is moved 24 units ahead, past the 15.4-unit bound checked above.
                // After a .8 s settle, hits is sampled, and any increase over the next .5 s fails
                // the check.
                Freeze(victim, zone + Vector3.forward * 24f + Vector3.up); yield return new WaitForSeconds(.8f);
                int before = hits; yield return new WaitForSeconds(.5f);
                Check("Kichi_NoOutsidePursuit", kichi && kichi.phase == 4 && hits == before, "");
                yield return new WaitForSeconds(1f);
                // The summon is expected to be gone by now, about 3.5 s after the target was first
                // placed.
                Check("Kichi_Expiry", !kichi, "");
                NetworkServer.Destroy(target.gameObject); victim = null;
                SageController sage = actor.GetComponent<SageController>();
                GenericSkill highestSlot = actor.GetComponent<ExtraSkillLocator>().extraSecond;
                // The same finisher tests run once in normal form and once in sage form. The extra
                // slot is given one stock before every Begin in both passes.
                foreach (bool form in new[] { false, true }) {
                    if (form) { highestSlot.stock = 1; sage.Begin(); }
                    Place(home); yield return new WaitForSeconds(.2f);
                    target = Target("BeetleMaster", home + Vector3.forward * 3f + Vector3.up); yield return new WaitForSeconds(.2f);
                    victim = target.GetBody();
                    Freeze(victim, home + Vector3.forward * 3f + Vector3.up);
                    // Attack speed 100 is the extreme case; at every speed the finisher must land
                    // exactly one hit.
                    foreach (float speed in new[] { 1f, 4f, 20f, 100f }) {
                        actor.baseAttackSpeed = speed; actor.RecalculateStats(); hits = 0;
                        weapon.SetNextState(new Combo { stage = 3 });
                        // The review length is max(.45, 1.2 / speed). Speed 1 gives 1.2 s, speed 4
                        // gives .3 s, raised to .45 s, and 20 and 100 also get .45 s.
                        yield return Review("Finisher05_" + form + "_" + speed, Mathf.Max(.45f, 1.2f / speed), actor.corePosition, new Vector3(4f, 1f, 6f));
                        Check("Finisher_ExactlyOne_" + form + "_" + speed, hits == 1, "hits=" + hits + " AS=" + actor.attackSpeed);
                        // One physics step is waited so the return to the main state takes effect
                        // before the next speed is set.
                        weapon.SetNextStateToMain(); yield return new WaitForFixedUpdate();
                    }
                    actor.baseAttackSpeed = 1f; actor.RecalculateStats(); hits = 0;
                    // The finisher is cancelled after a single physics step. Over the next .6 s it
                    // must not deal any damage.
                    weapon.SetNextState(new Combo { stage = 3 }); yield return new WaitForFixedUpdate();
                    weapon.SetNextStateToMain(); yield return new WaitForSeconds(.6f);
                    Check("Finisher_CancelNoHit_" + form, hits == 0, "");
                    // The primary is held at attack speed 100 to flood the skill. The check then
                    // counts the actor's live RasenganDelivery objects, which must be at most two.
                    input.Primary = true; actor.baseAttackSpeed = 100f; actor.RecalculateStats();
                    actor.skillLocator.primary.ExecuteIfReady();
                    yield return Review("HeldExtreme05_" + form, 1f, actor.corePosition, new Vector3(4f, 1f, 6f));
                    input.Primary = false; weapon.SetNextStateToMain();
                    Check("Extreme_BoundedSpheres_" + form, UnityEngine.Object.FindObjectsOfType<RasenganDelivery>().Count(x => x.Body == actor) <= 2, "");
                    NetworkServer.Destroy(target.gameObject); victim = null;
                    actor.baseAttackSpeed = 1f; actor.RecalculateStats(); if (form) sage.End();
                }
                Place(home); yield return new WaitForSeconds(.2f);
                // normalSpeed is read before the preparation state starts and is the baseline for
                // both movement checks.
                float normalSpeed = actor.moveSpeed; weapon.SetNextState(new SagePrepare()); yield return new WaitForSeconds(.3f);
                // The speed during preparation must lie between 45% and 55% of normal. For
                // example, a normal speed of 7 allows 3.15 to 3.85.
                Check("Prepare_HalfMovement", actor.moveSpeed < normalSpeed * .55f && actor.moveSpeed > normalSpeed * .45f, "before=" + normalSpeed + " during=" + actor.moveSpeed);
                weapon.SetNextStateToMain(); yield return new WaitForSeconds(.2f);
                // Within .2 s of the interrupt, speed must be back within .02 of normal and the
                // preparation buff gone.
                Check("Prepare_InterruptRestores", Mathf.Abs(actor.moveSpeed - normalSpeed) < .02f && !actor.HasBuff(Plugin.PrepareBuff), "");
                // Any Gamaken summons left from earlier steps are destroyed before the guarded
                // preparation runs.
                foreach (SummonActor stray in UnityEngine.Object.FindObjectsOfType<SummonActor>().Where(x => x.kind == SummonKind.Gamaken)) NetworkServer.Destroy(stray.gameObject);
                highestSlot.stock = 1; weapon.SetNextState(new SagePrepare());
                yield return Review("PreparationGuard05", 7.9f, home + Vector3.forward * 4f + Vector3.up * 3f, new Vector3(12f, 5f, 16f));
                // Once sage form has begun, the buff must be gone and speed must be 1.3 times
                // normal, within .03.
                Check("Prepare_SageRestores", sage.Active && !actor.HasBuff(Plugin.PrepareBuff) && Mathf.Abs(actor.moveSpeed - normalSpeed * 1.3f) < .03f, "");
                // Regeneration is set to zero so that fall damage stays visible in health until it
                // is measured.
                sage.End(); actor.baseRegen = 0f; actor.RecalculateStats();
                // fall 0 drops with no sage form, fall 1 with sage form active throughout, and
                // fall 2 with sage form ending .3 s into the drop. Only fall 1 may take no damage
                // and add exactly one SageLanding count.
                foreach (int fall in new[] { 0, 1, 2 }) {
                    if (fall > 0) { highestSlot.stock = 1; sage.Begin(); if (fall == 2) sage.EndAt = SageController.Now + .3f; }
                    Place(home); yield return new WaitForSeconds(.1f);
                    actor.healthComponent.health = actor.maxHealth; float startHealth = actor.healthComponent.health;
                    // The landing count is read before the drop because the component may not
                    // exist yet; a missing component counts as zero.
                    SageLanding landing = actor.GetComponent<SageLanding>(); int priorFalls = landing ? landing.Count : 0;
                    actor.characterMotor.Motor.SetPosition(home + Vector3.up * 42f, true);
                    // The motor is ungrounded and the velocity zeroed, so each drop starts at rest
                    // from 42 units up.
                    actor.characterMotor.Motor.ForceUnground(.1f); actor.characterMotor.velocity = Vector3.zero;
                    yield return Review("NativeFall05_" + fall, 3.3f, home + Vector3.up, new Vector3(4f, 2f, 6f));
                    // The component is fetched again because it may have been added during the
                    // fall.
                    landing = actor.GetComponent<SageLanding>();
                    Check("NativeFall_Damage_" + fall, fall == 1 ? Mathf.Abs(actor.healthComponent.health - startHealth) < .01f : actor.healthComponent.health < startHealth,
                        "loss=" + (startHealth - actor.healthComponent.health));
                    Check("NativeFall_HeavyOnlyActive_" + fall, (landing ? landing.Count : 0) - priorFalls == (fall == 1 ? 1 : 0), "");
                    if (fall > 0) sage.End();
                }
                // Health is refilled and a large regeneration is set, undoing the zero
                // regeneration used for the fall tests.
                actor.healthComponent.health = actor.maxHealth; actor.baseRegen = 10000f; actor.RecalculateStats();
                highestSlot.stock = 1; sage.Begin(); Place(home); yield return new WaitForSeconds(.2f);
                weapon.SetNextState(new GamakichiLeap());
                float peak = home.y, launch = Time.time;
                // The highest foot position is tracked each physics step for 3.5 s after the leap
                // starts.
                while (Time.time - launch < 3.5f) { peak = Mathf.Max(peak, actor.footPosition.y); yield return new WaitForFixedUpdate(); }
                // The apex must be more than 25 and less than 34 units above home.
                Check("SageLeap_Higher", peak - home.y > 25f && peak - home.y < 34f, "apex=" + (peak - home.y));
                summons.Clear(); sage.End();
                Place(home);
                // The patch is requested 14 units up, off the ground. The check then requires
                // exactly one live patch to exist.
                OilActor elevated = OilSystem.Patch(actor, home + new Vector3(0f, 14f, 7f), 5f, false, -1f);
                yield return Review("ElevatedOil05", 2f, home + new Vector3(0f, 7f, 7f), new Vector3(10f, 2f, 13f));
                Check("ElevatedOil_OnePatch", elevated && OilSystem.Actors.Count(x => x && x.kind == OilSystem.Kind.Patch) == 1, "");
                ClearOil();
                // Three patches are placed ahead and to either side so their fire areas can meet
                // in the review that follows.
                foreach (var offset in new[] { new Vector3(0f, 0f, 14f), new Vector3(-10f, 0f, 23f), new Vector3(10f, 0f, 23f) })
                    OilSystem.Patch(actor, home + offset, 8f, true);
                yield return Review("FireConnected05", 4f, home + new Vector3(0f, 3f, 7f), new Vector3(8f, 3f, -15f));
                ClearOil();
                // The 48 patches form an 8-by-6 grid with 4-unit spacing, x from -14 to 14 and z
                // from 16 to 36. For example, i = 9 gives x = -10, z = 20.
                for (int i = 0; i < 48; i++) OilSystem.Patch(actor, home + new Vector3(-14f + (i % 8) * 4f, 0f, 16f + (i / 8) * 4f), 2f, true);
                yield return new WaitForSeconds(1.4f);
                ParticleSystem[] systems = OilSystem.Actors.Where(x => x && x.kind == OilSystem.Kind.Patch).SelectMany(x => x.GetComponentsInChildren<ParticleSystem>()).ToArray();
                // The combined maxParticles of every particle system under the patches must be
                // exactly 1920, which averages 40 per patch.
                Check("Fire48_BoundedBudget", systems.Sum(x => x.main.maxParticles) == 1920, "systems=" + systems.Length + " live=" + systems.Sum(x => x.particleCount));
                yield return Review("Fire48_05", 2f, home + new Vector3(0f, 3f, 20f), new Vector3(20f, 10f, -22f));
                ClearOil(); highestSlot.stock = 1; sage.Begin(); Place(home);
                weapon.SetNextState(new Goemon());
                yield return Review("GoemonFlow05", 2.2f, home + Vector3.forward * 4f + Vector3.up * 1.4f, new Vector3(8f, 2f, 8f));
                sage.End(); ClearOil();
                // The earlier pass runs here. After it, no Flow object may remain.
                yield return Pass04Closure(home);
                Check("Cleanup_NoLingeringFlow", UnityEngine.Object.FindObjectsOfType<Flow>().Length == 0, "");
            } finally {
                // This runs whether the iterator completes or throws, removing the hook and
                // restoring the saved frame rate.
                On.RoR2.HealthComponent.TakeDamage -= RecordDamage; Application.targetFrameRate = fps;
                victim = null;
            }
        }
        public static void TraceWave() {
            // This runs only while Pass06Closure has tracing enabled. waves is what the one-wave
            // check counts.
            if (!traceCombo) return;
            waves++;
            // The emission age is logged as -1 when the actor has no GoemonPresentation.
            Log("WAVE06 time=" + SageController.Now + " emissionAge=" +
                (actor.GetComponent<GoemonPresentation>() ? actor.GetComponent<GoemonPresentation>().Age : -1f) + " attackSpeed=" + actor.attackSpeed);
        }
        static IEnumerator Pass06Closure(Vector3 home) {
            int fps = Application.targetFrameRate;
            Application.targetFrameRate = 60;
            // traceCombo enables TraceWave's counting. The finally block turns it off again.
            traceCombo = true;
            On.RoR2.HealthComponent.TakeDamage += RecordDamage;
            try {
                GameObject.Find("Jiraiya isolated QA platform").transform.localScale = new Vector3(500f, 1f, 500f);
                Physics.SyncTransforms();
                Place(home);
                ClearTargets();
                FixtureAim input = actor.GetComponent<FixtureAim>();
                input.Move = Vector3.zero;
                input.Aim = Vector3.forward;
                input.Primary = false;
                SageController sage = actor.GetComponent<SageController>();
                GenericSkill slot = actor.GetComponent<ExtraSkillLocator>().extraSecond;
                SummonOwner summons = actor.GetComponent<SummonOwner>();
                foreach (bool form in new[] { false, true }) {
                    // Unlike the first pass, normal form explicitly ends sage form, in case an
                    // earlier step left it running.
                    if (form) { slot.stock = 1; sage.Begin(); } else sage.End();
                    Place(home); yield return new WaitForSeconds(.3f);
                    CharacterMaster target = Target("BeetleMaster", actor.corePosition + Vector3.forward * 3f);
                    // A 2.5 s wait follows the spawn before the body is taken and frozen.
                    yield return new WaitForSeconds(2.5f);
                    victim = target.GetBody();
                    Freeze(victim, actor.corePosition + Vector3.forward * 3f);
                    // One million health keeps the target alive through four finishers at attack
                    // speed 100.
                    victim.baseMaxHealth = 1000000f;
                    victim.RecalculateStats();
                    victim.healthComponent.health = victim.maxHealth;
                    yield return new WaitForFixedUpdate();
                    actor.baseAttackSpeed = 100f;
                    actor.baseCrit = 0f;
                    actor.RecalculateStats();
                    hits = 0;
                    coefficients.Clear();
                    // The readiness line logs how many targets Combat.Around finds within 4 units
                    // of the frozen target's position.
                    Log("FAST06_READY active=" + victim.gameObject.activeInHierarchy + " alive=" + victim.healthComponent.alive
                        + " hurtboxes=" + victim.GetComponentsInChildren<HurtBox>().Length
                        + " targets=" + Combat.Around(actor, actor.corePosition + Vector3.forward * 3f, 4f).Count);
                    // Four finishers are queued .15 s apart. Each must register exactly one
                    // contact, so hits must reach 4, and the logged coefficients show what each
                    // contact carried.
                    for (int hit = 0; hit < 4; hit++) {
                        weapon.SetNextState(new Combo { stage = 3 });
                        yield return new WaitForSeconds(.15f);
                    }
                    Check("Fast06_FourContacts_" + form, hits == 4,
                        "hits=" + hits + " coeff=" + string.Join(",", coefficients));
                    yield return Review("Fast06Impact_" + form, .2f, actor.corePosition, new Vector3(4f, 1f, 6f));
                    DestroyTarget(target);
                    victim = null;
                    actor.baseAttackSpeed = 1f;
                    actor.RecalculateStats();
                }
                slot.stock = 1;
                sage.Begin();
                yield return new WaitForSeconds(.3f);
                // Each attack speed gets one Goemon cast and 3.15 s of sampling at the end of
                // every frame.
                foreach (float speed in new[] { 1f, 25f, 100f }) {
                    actor.baseAttackSpeed = speed;
                    actor.RecalculateStats();
                    waves = 0;
                    weapon.SetNextState(new Goemon());
                    // first stays -1 until a presentation is seen. If none appears, last - first
                    // equals began + 1 and the emission check fails.
                    float began = Time.time, last = began, first = -1f;
                    int maxFlows = 0;
                    bool exited = false;
                    while (Time.time - began < 3.15f) {
                        yield return new WaitForEndOfFrame();
                        GoemonPresentation p = actor.GetComponent<GoemonPresentation>();
                        int flows = UnityEngine.Object.FindObjectsOfType<Flow>().Length;
                        maxFlows = Mathf.Max(maxFlows, flows);
                        if (p) {
                            if (first < 0f) first = Time.time;
                            last = Time.time;
                            // exited becomes true only if the presentation is still present after
                            // the weapon has left the Goemon state.
                            if (!(weapon.state is Goemon)) exited = true;
                        }
                    }
                    // At every attack speed, exactly one wave must be traced, the emission must
                    // last 2.75 to 2.9 s, and at most three Flow may exist at once.
                    Check("Goemon06_OneWave_AS" + speed, waves == 1, "waves=" + waves);
                    Check("Goemon06_Emission_AS" + speed, last - first > 2.75f && last - first < 2.9f &&
                        exited && maxFlows == 3, "seconds=" + (last - first) + " castExited=" + exited + " max=" + maxFlows);
                    ClearOil();
                }
                actor.baseAttackSpeed = 1f;
                actor.RecalculateStats();
                Place(home);
                // Markers are added to the model and aimed at the review camera. Two reviews then
                // show the head from the left (-.85) and the right (.85), after which the
                // component is removed.
                MouthMarkers marker = actor.gameObject.AddComponent<MouthMarkers>();
                marker.Model = Visual.Find(actor);
                marker.Facing = reviewCam;
                weapon.SetNextState(new Goemon());
                yield return Review("Goemon06MarkedMa", 3.1f, marker.Model.Bone("2jrv00t0 head").position + Vector3.forward * .2f, new Vector3(-.85f, .08f, .5f));
                ClearOil();
                weapon.SetNextState(new Goemon());
                yield return Review("Goemon06MarkedPa", 3.1f, marker.Model.Bone("2jrv00t0 head").position + Vector3.forward * .2f, new Vector3(.85f, .08f, .5f));
                UnityEngine.Object.Destroy(marker);
                ClearOil();
                foreach (var offset in new[] { new Vector3(0f, 0f, 14f), new Vector3(-10f, 0f, 23f), new Vector3(10f, 0f, 23f) })
                    OilSystem.Patch(actor, home + offset, 8f, true);
                yield return Review("Fire06LargeNear", 4f, home + Vector3.up * 2f + Vector3.forward * 12f, new Vector3(3f, 1f, -7f));
                ClearOil();
                sage.End();
                // The spawn point is the ground found 15 units ahead of home.
                Vector3 buntaOrigin = Combat.Ground(home + Vector3.forward * 15f);
                summons.bunta = SummonActor.Spawn(actor, SummonKind.Bunta, buntaOrigin, Vector3.forward, 1f, false);
                yield return Review("Bunta06CorrectedQuarter", 11.35f, buntaOrigin + Vector3.up * 7f, new Vector3(24f, 10f, 29f));
                ClearOil();
                slot.stock = 1;
                sage.Begin();
                weapon.SetNextState(new Goemon());
                // A second Bunta is spawned while Goemon runs in sage form, so the stage change
                // happens with these effects alive.
                summons.bunta = SummonActor.Spawn(actor, SummonKind.Bunta, buntaOrigin, Vector3.forward, 1f, false);
                yield return new WaitForSeconds(1.5f);
                // The master is kept because the body is replaced on the new stage.
                CharacterMaster master = actor.master;
                SceneDef stage = SceneCatalog.allSceneDefs.First(x => x.baseSceneName == "blackbeach");
                Run.instance.AdvanceStage(stage);
                // The scene is polled once a second for up to 60 s until the requested stage is
                // loaded, then a further 4 s is waited.
                for (int i = 0; i < 60 && (!SceneInfo.instance || SceneInfo.instance.sceneDef != stage); i++)
                    yield return new WaitForSeconds(1f);
                yield return new WaitForSeconds(4f);
                actor = master ? master.GetBody() : null;
                // The new stage must be loaded and a body must exist, with no Flow, BuntaSound or
                // RasenganDelivery left over.
                Check("Pass06_RealStageCleanup", SceneInfo.instance && SceneInfo.instance.sceneDef == stage && actor &&
                    UnityEngine.Object.FindObjectsOfType<Flow>().Length == 0 && UnityEngine.Object.FindObjectsOfType<BuntaSound>().Length == 0 &&
                    UnityEngine.Object.FindObjectsOfType<RasenganDelivery>().Length == 0, "");
                if (actor) {
                    // The weapon state machine and sage controller are found again on the new
                    // body. First throws if no machine is named "Weapon".
                    weapon = actor.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon");
                    sage = actor.GetComponent<SageController>();
                    actor.GetComponent<ExtraSkillLocator>().extraSecond.stock = 1;
                    sage.Begin();
                    weapon.SetNextState(new Goemon());
                    yield return new WaitForSeconds(.2f);
                    // Flow and RasenganDelivery must both be gone within .25 s of death.
                    actor.healthComponent.Suicide(null, null, default);
                    yield return new WaitForSeconds(.25f);
                    Check("Pass06_DeathCleanup", UnityEngine.Object.FindObjectsOfType<Flow>().Length == 0 &&
                        UnityEngine.Object.FindObjectsOfType<RasenganDelivery>().Length == 0, "");
                }
            } finally {
                // Counting in TraceWave stops here, and the hook and frame rate are restored even
                // if the pass throws.
                traceCombo = false;
                On.RoR2.HealthComponent.TakeDamage -= RecordDamage;
                Application.targetFrameRate = fps;
                victim = null;
            }
        }
    }
}
