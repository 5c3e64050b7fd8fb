using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using EntityStates;
using ExtraSkillSlots;
using KinematicCharacterController;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Playables;
using UnityEngine.SceneManagement;

namespace JiraiyaMod
{
    public static partial class Playtest
    {
        static IEnumerator Pass05Final(Vector3 home)
        {
            // The frame rate is pinned to 60 for steady timing and camera shots; the finally block
            // puts the old value back even if the pass stops early.
            int fps = Application.targetFrameRate; Application.targetFrameRate = 60;
            try
            {
                // The platform is widened to 500 by 500 and transforms are synced at once, so
                // ground queries and summons in this pass see the bigger collider this frame.
                GameObject.Find("Jiraiya isolated QA platform").transform.localScale = new Vector3(500, 1, 500); Physics.SyncTransforms();
                ClearTargets(); Place(home);
                FixtureAim input = actor.GetComponent<FixtureAim>(); input.Move = Vector3.zero; input.Aim = Vector3.forward;
                SageController sage = actor.GetComponent<SageController>(); GenericSkill slot = actor.GetComponent<ExtraSkillLocator>().extraSecond;
                var summons = actor.GetComponent<SummonOwner>(); yield return new WaitForSeconds(3);
                // A stock is set first so the prepare state has a charge to spend; the probe goes
                // on afterwards so it samples the whole guard life.
                slot.stock = 1; weapon.SetNextState(new SagePrepare()); var probe = actor.gameObject.AddComponent<GuardProbe>();
                yield return Review("LivingGuardFinal06", 7.95f, home + Vector3.forward*4 + Vector3.up*3, new Vector3(12,5,16));
                // The probe has to log more than 200 samples with real spine and arm motion; the
                // drift figures are only logged, not checked.
                Check("Guard_LivingEntireLife", probe.Samples > 200 && probe.SpineMotion > .01f && probe.ArmMotion > .5f,
                    "samples=" + probe.Samples + " spineDelta=" + probe.SpineMotion + " armDegrees=" + probe.ArmMotion +
                    " footDrift=" + probe.FootDrift + " shieldRelativeDrift=" + probe.ShieldDrift +
                    " weaponRelativeDrift=" + probe.WeaponDrift);
                // Kind 3 is the same kind spawned as the guard below, so this means no guard is
                // still alive.
                Check("Guard_Expires", !UnityEngine.Object.FindObjectsOfType<SummonActor>().Any(x => x.kind == SummonKind.Gamaken), "");
                Check("Prep_ActiveRestores", sage.Active && !actor.HasBuff(Plugin.PrepareBuff), "");
                UnityEngine.Object.Destroy(probe); sage.End();

                var guard = SummonActor.Spawn(actor, SummonKind.Gamaken, home + Vector3.forward * 4, Vector3.forward, 1, false, 1);
                CharacterMaster enemy = Target("BeetleMaster", home + Vector3.forward * 10 + Vector3.up);
                // The body is fetched only after the wait, once the beetle has spawned.
                yield return new WaitForSeconds(2.5f); var victim = enemy.GetBody();
                // The spawn position is logged before freezing, so any gap from the intended point
                // shows in the log.
                Log("GUARD_TARGET before=" + victim.footPosition + " intended=" + (home + Vector3.forward * 10)); Freeze(victim, home + Vector3.forward * 10 + Vector3.up);
                yield return new WaitForSeconds(.3f);
                var victimAI = enemy.GetComponent<BaseAI>(); Check("Guard_TargetProtection", victimAI && victimAI.currentEnemy.gameObject && victimAI.currentEnemy.gameObject.name.Contains("GamakenGuard"),
                    "target=" + (victimAI && victimAI.currentEnemy.gameObject ? victimAI.currentEnemy.gameObject.name : "none") + " body=" + victim.footPosition + " candidates=" + Combat.Around(actor, guard.origin + Vector3.up*3, 15, true).Count);
                var projectile = LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/Fireball");
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo { projectilePrefab = projectile, owner = victim.gameObject,
                    position = guard.origin + Vector3.up*4 + Vector3.forward*8, rotation = Util.QuaternionSafeLookRotation(Vector3.back), damage = 10, force = 0, crit = false, speedOverride = 2});
                // Counting right after firing proves the fireball existed, so the later check
                // cannot pass on a projectile that never spawned.
                int before = UnityEngine.Object.FindObjectsOfType<ProjectileController>().Count(x => x.owner == victim.gameObject); yield return new WaitForSeconds(.3f);
                Check("Guard_InterceptsProjectile", before > 0 && !UnityEngine.Object.FindObjectsOfType<ProjectileController>().Any(x => x.owner == victim.gameObject), "");
                NetworkServer.Destroy(guard.gameObject); DestroyTarget(enemy);

                // Sixty falls start in one frame, 0.05 apart on x, dropping from 14 up to the
                // ground; only 24 may survive.
                for (int i = 0; i < 60; i++) OilFall.Create(actor, home + new Vector3(i * .05f, 14, 8), home + new Vector3(i * .05f, 0, 8));
                // Two end-of-frame waits let deferred destroys finish before counting.
                yield return new WaitForEndOfFrame(); yield return new WaitForEndOfFrame();
                Check("OilFall_SameFrame24Cap", UnityEngine.Object.FindObjectsOfType<OilFall>().Length == 24, "batches=" + UnityEngine.Object.FindObjectsOfType<OilFall>().Length);
                yield return Review("OilDropCap06", 2, home + new Vector3(0, 7, 8), new Vector3(10, 3, 10));
                Check("OilFall_Cleans", UnityEngine.Object.FindObjectsOfType<OilFall>().Length == 0, "");
                ClearTargets();

                ClearOil(); Place(home); slot.stock = 1; sage.Begin(); yield return new WaitForSeconds(.8f);
                weapon.SetNextState(new Goemon()); yield return Review("GoemonThreeOrigins06", 2.1f,
                    Visual.Find(actor).Bone("2jrv00t0 head").position + Vector3.forward*.4f, new Vector3(2.2f,.6f,2.3f));
                ClearOil(); yield return new WaitForSeconds(.3f);
                weapon.SetNextState(new Goemon()); yield return Review("GoemonPlayer06", 2.1f, home + Vector3.up*2 + Vector3.forward*4, new Vector3(-3,1,-8));
                sage.End(); ClearOil(); yield return new WaitForFixedUpdate();

                // Three patches of size 8 and then 48 of size 2 must give the same budget per fire
                // actor: 40 particles each, so 120 and 1920 in total.
                foreach (int count in new[]{3,48})
                {
                    var enemies = new List<CharacterMaster>();
                    Vector3[] targetPoints = {new Vector3(0,1,18), new Vector3(-7,1,25), new Vector3(4,1,42)};
                    foreach (Vector3 point in targetPoints) { var foe = Target("BeetleMaster", home + point); enemies.Add(foe); }
                    yield return new WaitForSeconds(2.5f);
                    for (int i = 0; i < enemies.Count; i++)
                    {
                        var b = enemies[i].GetBody(); Log("FIRE_TARGET before=" + b.footPosition + " intended=" + (home + targetPoints[i])); Freeze(b, home + targetPoints[i]);
                        // This runs after Freeze, which zeroes regen, so the huge health and
                        // regen here win and the targets outlast four seconds of fire.
                        b.baseMaxHealth = 100000; b.baseRegen = 10000; b.RecalculateStats(); b.healthComponent.health = b.maxHealth;
                    }
                    yield return new WaitForSeconds(.3f);
                    yield return Review("FireTargetsBefore06_" + count, .4f, home + Vector3.up*2 + Vector3.forward*15, new Vector3(5,1,-19));
                    if (count == 3)
                        foreach (Vector3 patch in new[] {new Vector3(0,0,14), new Vector3(-10,0,23), new Vector3(10,0,23)})
                            OilSystem.Patch(actor, home + patch, 8, true, -1, DamageSource.Secondary);
                    else for (int i = 0; i < count; i++)
                        OilSystem.Patch(actor, home + new Vector3(-14 + (i % 8) * 4, 0, 16 + (i/8) * 4), 2, true, -1, DamageSource.Secondary);
                    yield return Review("FireTargetsPlayer06_" + count, 4, home + Vector3.up*2 + Vector3.forward*15, new Vector3(5,1,-19));
                    ParticleSystem[] fireParticles = OilSystem.Actors.Where(x => x && x.kind == OilSystem.Kind.Patch).SelectMany(x => x.GetComponentsInChildren<ParticleSystem>()).ToArray();
                    Check("FireBounded06_" + count, fireParticles.Sum(x => x.main.maxParticles) == count*40,
                        "live=" + fireParticles.Sum(x => x.particleCount) + " frame=" + Time.smoothDeltaTime);
                    ClearOil();
                    foreach (var foe in enemies) DestroyTarget(foe);
                    yield return new WaitForFixedUpdate();
                }

                Vector3 buntaGround = Combat.Ground(home + Vector3.forward*15, 80);
                summons.bunta = SummonActor.Spawn(actor, SummonKind.Bunta, buntaGround, Vector3.forward, 1, false, 1);
                yield return Review("BuntaLiquidFinal06", 6.3f, buntaGround + Vector3.up*6,new Vector3(22,8,26));
                summons.Clear(); ClearOil(); yield return new WaitForFixedUpdate();
                // The ramp sits on the world layer and is tilted 8 degrees about z, so the summon
                // lands on a slope; the sync lets the ground query below hit it.
                var ramp = GameObject.CreatePrimitive(PrimitiveType.Cube); ramp.layer = LayerIndex.world.intVal; ramp.transform.position = home + new Vector3(60,3,0);
                ramp.transform.localScale = new Vector3(55,1,50); ramp.transform.rotation = Quaternion.Euler(0,0,8); Physics.SyncTransforms();
                Vector3 rampGround = Combat.Ground(ramp.transform.position + Vector3.up*3, 80);
                summons.bunta = SummonActor.Spawn(actor, SummonKind.Bunta, rampGround, Vector3.forward, 1, false, 1);
                yield return Review("BuntaSlopeImpact06", 2f, rampGround + Vector3.up*7, new Vector3(23,11,29));
                summons.Clear(); UnityEngine.Object.Destroy(ramp); ClearOil();
                yield return new WaitForEndOfFrame(); yield return new WaitForEndOfFrame();
                Check("Final06_NoTransientFlow", UnityEngine.Object.FindObjectsOfType<Flow>().Length == 0 &&
                    UnityEngine.Object.FindObjectsOfType<OilFall>().Length == 0, "");

                // The short wait lets the prepare state take hold before the start point is read.
                Place(home); slot.stock = 1; weapon.SetNextState(new SagePrepare()); yield return new WaitForSeconds(.15f);
                Vector3 p0 = actor.footPosition; input.Move = Vector3.forward; yield return new WaitForSeconds(.65f);
                Vector3 p1 = actor.footPosition; input.Move = Vector3.right; yield return new WaitForSeconds(.65f);
                Vector3 p2 = actor.footPosition; input.Move = Vector3.zero;
                // Each 0.65 second leg must cover more than 1.4 units, about 2.15 units per second
                // at least.
                Check("Prepare_ActualSteering", p1.z - p0.z > 1.4f && p2.x - p1.x > 1.4f,
                    "start=" + p0 + " forward=" + p1 + " turn=" + p2);
                weapon.SetNextStateToMain(); yield return new WaitForSeconds(.2f);
                // Leaving to the main state must drop the buff and bring move speed back to 7
                // within 0.03.
                Check("Prepare_SteerCancelRestores", !actor.HasBuff(Plugin.PrepareBuff) &&
                    Mathf.Abs(actor.moveSpeed - 7) < .03f, "");
                slot.stock = 1; weapon.SetNextState(new SagePrepare()); yield return new WaitForSeconds(.15f);
                // A fall is left in flight on purpose, and the master is kept because the body is
                // replaced on a stage change.
                OilFall.Create(actor, home + Vector3.up*14, home); var master = actor.master;
                var stage = RoR2.SceneCatalog.allSceneDefs.First(x => x.baseSceneName == "blackbeach");
                // Polls once a second for up to 60 seconds until the new scene reports the
                // blackbeach stage.
                RoR2.Run.instance.AdvanceStage(stage); for (int i = 0; i < 60 && (!SceneInfo.instance || SceneInfo.instance.sceneDef != stage); i++) yield return new WaitForSeconds(1);
                // The body is fetched again from the kept master, since the old one is gone.
                yield return new WaitForSeconds(4); actor = master ? master.GetBody() : null;
                Check("Prepare_RealStageCleanup", SceneInfo.instance && SceneInfo.instance.sceneDef == stage && actor && !actor.HasBuff(Plugin.PrepareBuff) &&
                    !actor.GetComponent<SageController>().Preparing && !actor.GetComponent<SageController>().Active &&
                    UnityEngine.Object.FindObjectsOfType<OilFall>().Length == 0 && UnityEngine.Object.FindObjectsOfType<SummonActor>().Length == 0,
                    "newBody=" + (actor ? actor.name : "missing"));
            }
            finally { Application.targetFrameRate = fps; }
        }
        /// <summary>
        /// Only hits from the actor on the frozen victim are counted; the coefficient is damage
        /// over actor damage, so 30 against 12 gives 2.5. The original is always called.
        /// </summary>
        static void RecordDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo info)
        {
            if (victim && self == victim.healthComponent && info.attacker == actor.gameObject) { hits += 1; coefficients.Add(info.damage / actor.damage); }
            orig(self, info);
        }
        static void DestroyTarget(CharacterMaster master)
        {
            // A null master does nothing; the body goes before its master.
            if (!master) return;
            var b = master.GetBody(); if (b) NetworkServer.Destroy(b.gameObject);
            NetworkServer.Destroy(master.gameObject);
        }
        static void ClearTargets()
        {
            // The list is copied first because destroying bodies can change it during the loop.
            foreach (var b in CharacterBody.readOnlyInstancesList.ToArray())
                if (b && b != actor && b.teamComponent.teamIndex == TeamIndex.Monster) NetworkServer.Destroy(b.gameObject);
        }
        /// <summary>
        /// Kinematic motors are teleported and then disabled, and rigidbodies are made kinematic,
        /// so the target stays where placed. Zero armor and regen keep damage readings raw.
        /// </summary>
        static void Freeze(CharacterBody b, Vector3 point)
        {
            if (b.characterMotor) { b.characterMotor.Motor.SetPosition(point, true); b.characterMotor.velocity = Vector3.zero;
                b.characterMotor.enabled = false; b.characterMotor.Motor.enabled = false; }
            else { b.transform.position = point; var motor = b.GetComponent<RigidbodyMotor>(); if (motor) motor.enabled = false;
                var body = b.GetComponent<Rigidbody>(); if (body) { body.velocity = Vector3.zero; body.angularVelocity = Vector3.zero;
                    body.useGravity = false; body.isKinematic = true; } }
            b.baseArmor = 0; b.baseRegen = 0; b.RecalculateStats(); Physics.SyncTransforms();
        }
        static IEnumerator Pass05Camera(Vector3 home)
        {
            // The old frame rate is saved here and set back at the end.
            int fps = Application.targetFrameRate; Application.targetFrameRate = 60;
            Place(home); var input=actor.GetComponent<FixtureAim>(); input.Move=Vector3.zero; input.Aim=Vector3.forward;
            yield return Review("CameraBody05", 1, actor.corePosition, new Vector3(3,1,5));
            var modelVisibility=actor.modelLocator.modelTransform.GetComponent<CharacterModel>();
            Log("CAMERA_BODY visibility=" + modelVisibility.visibility + " activeRenderers=" +
                modelVisibility.baseRendererInfos.Count(x=>x.renderer && x.renderer.enabled));
            weapon.SetNextState(new Combo { stage=3 }); yield return Review("NormalSingle05", 1.2f, actor.corePosition, new Vector3(3,1,5));
            var sage=actor.GetComponent<SageController>(); actor.GetComponent<ExtraSkillLocator>().extraSecond.stock=1; sage.Begin();
            yield return new WaitForSeconds(.2f); weapon.SetNextState(new Combo { stage=3 });
            yield return Review("SageLarge05", 1.3f, actor.corePosition + Vector3.forward*1.2f, new Vector3(7,2,9));
            // Lifted 42 units and forced off the ground so the motor does not snap back, which
            // lets the landing pose be filmed.
            actor.characterMotor.Motor.SetPosition(home + Vector3.up*42, true); actor.characterMotor.Motor.ForceUnground(.1f); actor.characterMotor.velocity = Vector3.zero;
            yield return Review("LandingPose05", 3, home + Vector3.up, new Vector3(3,1,5));
            Place(home); weapon.SetNextState(new Goemon()); yield return Review("GoemonSurface05", 2, home + Vector3.forward*4 + Vector3.up*1.4f, new Vector3(8,2,8)); ClearOil();
            sage.End(); OilSystem.Patch(actor, home + new Vector3(0,14,7), 5, false, -1, DamageSource.Secondary);
            yield return Review("OilDrops05", 2, home + new Vector3(0,7,7), new Vector3(10,2,13)); ClearOil();
            var owner=actor.GetComponent<SummonOwner>(); Vector3 g=Combat.Ground(home + Vector3.forward*15, 80);
            owner.bunta=SummonActor.Spawn(actor,SummonKind.Bunta,g,Vector3.forward,1,false,1); yield return Review("BuntaLiquid05", 6.3f, g + Vector3.up*6,new Vector3(22,8,26));
            owner.Clear(); ClearOil();
            foreach (Vector3 patch in new[] {new Vector3(0,0,14), new Vector3(-10,0,23), new Vector3(10,0,23)}) OilSystem.Patch(actor, home + patch, 8, true, -1, DamageSource.Secondary);
            yield return Review("FireMerged05", 4, home + new Vector3(0,3,7), new Vector3(8,3,-15)); ClearOil();
            Application.targetFrameRate = fps;
        }
    }
}
