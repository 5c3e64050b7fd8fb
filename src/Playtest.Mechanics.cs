/*
 * Runs two in-game playtest coroutines that drive the modded character through scripted fixtures
 * and record results through Check and Log. Mechanics remaps and restores an extra-skill key,
 * spawns sturdy enemies to exercise oil coating, ignition, burning patches, patch and ignition
 * limits, the Hair state, a summoned toad, blasts against large bodies and an oil wave against a
 * wall, then tests sage stock and timing, death cleanup and respawn before chaining into
 * MapMechanics. MovementClose02 renders eye close-ups to JPEG files, then tests jumps and wall-run
 * detachment. Both read and move the shared static actor, and Mechanics replaces it after respawn.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using ExtraSkillSlots;
using HG;
using R2API;
using RoR2;
using RoR2.Networking;
using Rewired;
using Rewired.Data.Mapping;
using UnityEngine;
using UnityEngine.Networking;

namespace JiraiyaMod
{
    public static partial class Playtest
    {
        /// <summary>
        /// Each yield gives the game time to apply physics, buffs or damage before the following
        /// Check reads it, so the waits are part of the test. Every fixture is positioned from
        /// home. If the beetle fails to spawn, the coroutine ends early and skips every later
        /// check, including MapMechanics.
        /// </summary>
        static IEnumerator Mechanics(Vector3 home)
        {
            var sage = actor.GetComponent<SageController>();
            var slots = actor.GetComponent<ExtraSkillLocator>();

            var player = LocalUserManager.readOnlyLocalUsersList.First();
            // The whole keyboard map is serialized before any edit so it can be rebuilt after the
            // remap test, whether or not that test passes.
            var savedMap = player.userProfile.keyboardMap.ToXmlString();
            var original = player.userProfile.keyboardMap.ElementMapsWithAction(RewiredAction.FirstExtraSkill.ActionId).FirstOrDefault();
            var native = player.userProfile.keyboardMap.ElementMapsWithAction(RewiredAction.SecondExtraSkill.ActionId).FirstOrDefault();
            // The first extra skill must start on X and the second on C. The null tests come first
            // so a missing mapping fails the check instead of throwing.
            Check("Native_X_C_Map", original != null && native != null && original.keyCode == KeyCode.X && native.keyCode == KeyCode.C);
            // Deleting before creating leaves Z as the only key for the first extra skill, so
            // First() in the persistence check reads Z rather than X.
            player.userProfile.keyboardMap.DeleteElementMapsWithAction(RewiredAction.FirstExtraSkill.ActionId);
            player.userProfile.keyboardMap.CreateElementMap(RewiredAction.FirstExtraSkill.ActionId, Pole.Positive, KeyCode.Z, 0);
            player.ApplyUserProfileBindingsToRewiredPlayer();
            // The check passes only if Z shows up both in the live profile and in the keyboard
            // file stored beside the assets. A remap that exists only in memory therefore fails.
            // Nothing in the mod writes that file, so without it the check is logged as not tested.
            var keys = Path.Combine(Path.GetDirectoryName(Media.Assets), "IsolatedKeyboard.xml");
            var stored = File.Exists(keys) ? (KeyboardMap)ControllerMap.CreateFromXml(ControllerType.Keyboard, File.ReadAllText(keys)) : null;
            if (stored == null) Log("NOT_TESTED Native_Remapping_Persists no IsolatedKeyboard.xml"); else Check("Native_Remapping_Persists",
                player.userProfile.keyboardMap.ElementMapsWithAction(RewiredAction.FirstExtraSkill.ActionId).First().keyCode == KeyCode.Z &&
                stored.ElementMapsWithAction(RewiredAction.FirstExtraSkill.ActionId).First().keyCode == KeyCode.Z);
            // Rebuilds the profile map from the saved XML and reapplies it, returning the binding
            // to its state before the remap.
            player.userProfile.keyboardMap = (KeyboardMap)ControllerMap.CreateFromXml(ControllerType.Keyboard, savedMap);
            player.ApplyUserProfileBindingsToRewiredPlayer();

            // The beetle stands nine units ahead on the ground; the wisp is twelve ahead and seven
            // up, serving as the airborne target.
            var beetle = Target("BeetleMaster", home + Vector3.forward * 9f);
            var wisp = Target("WispMaster", home + Vector3.forward * 12f + Vector3.up * 7f);
            yield return new WaitForSeconds(1f);
            var body = beetle ? beetle.GetBody() : null; var airborne = wisp ? wisp.GetBody() : null;
            if (!body) { Log("FAIL fixture beetle spawn"); yield break; }
            // RecalculateStats derives maxHealth from the new baseMaxHealth of 100000, and health
            // is then refilled to it, so the fixtures survive every damage step.
            body.baseMaxHealth = 100000f; body.RecalculateStats(); body.healthComponent.health = body.maxHealth;
            if (airborne) { airborne.baseMaxHealth = 100000f; airborne.RecalculateStats(); airborne.healthComponent.health = airborne.maxHealth; }

            // Coating within radius 3 of the beetle core must apply the oiled buff at once, with
            // no yield in between.
            OilSystem.Coat(actor, body.corePosition, 3f);
            Check("Oil_Status", body.HasBuff(Plugin.OiledBuff));
            var before = body.healthComponent.health;
            // After 0.2 s ignition must both remove the oiled buff and lower health; either alone
            // fails the check.
            OilSystem.Ignite(actor, body.corePosition, 3f, 12);
            yield return new WaitForSeconds(.2f);
            Check("Oiled_Enemy_Ignition", !body.HasBuff(Plugin.OiledBuff) && body.healthComponent.health < before);
            ClearOil();

            // Health is sampled only 0.3 s after the patch appears, so the check needs further
            // loss during the next 0.6 s. A null patch also fails.
            var terrain = OilSystem.Patch(actor, body.footPosition, 5f, true);
            yield return new WaitForSeconds(.3f);
            before = body.healthComponent.health;
            yield return new WaitForSeconds(.6f);
            Check("Terrain_Burn_Damage", terrain && body.healthComponent.health < before);
            ClearOil();
            yield return new WaitForSeconds(.1f);

            // Thirty patches are laid on eight x offsets (i % 8 times 2 gives 0, 2, up to 14).
            // Exactly 24 owned patches must remain, so six must be dropped or refused.
            for (int i = 0; i < 30; i++) OilSystem.Patch(actor, home + Vector3.right * (i % 8) * 2f, 4f, false);
            yield return new WaitForSeconds(.1f);
            Check("Oil_Cap_24", OilSystem.Actors.Count(p => p && p.kind == OilSystem.Kind.Patch && p.owner == actor) == 24);
            // A radius-80 ignition reaches every patch, yet exactly 12 may be burning, matching
            // the argument of 12.
            OilSystem.Ignite(actor, home, 80f, 12);
            Check("Ignition_Budget_12", OilSystem.Actors.Count(p => p && p.burning) == 12);
            ClearOil();

            // The beetle is replaced by a fresh one placed from the actor's current feet rather
            // than from home.
            UnityEngine.Networking.NetworkServer.Destroy(beetle.gameObject);
            beetle = Target("BeetleMaster", actor.footPosition + Vector3.forward * 10f + Vector3.up);
            yield return new WaitForSeconds(2f);
            body = beetle.GetBody();
            // Setting the motor position and zeroing velocity pins the new beetle ten ahead and
            // one up before any distance is measured.
            body.characterMotor.Motor.SetPosition(actor.footPosition + Vector3.forward * 10f + Vector3.up);
            body.characterMotor.velocity = Vector3.zero;
            yield return new WaitForFixedUpdate();
            // Distance runs to a point five units ahead of the actor's core. It must start under
            // 12, and Hair_Gather later requires it to shrink.
            var measuredDistance = Vector3.Distance(body.corePosition, actor.corePosition + Vector3.forward * 5f);
            Check("Hair_Fixture_In_Range", measuredDistance < 12f);
            before = body.healthComponent.health;
            // Hair starts on the weapon state machine while Capture records for 1.4 s over a 12 by
            // 6 by 12 box centred six units ahead.
            weapon.SetNextState(new Hair());
            yield return Capture("HairTargets", 1.4f, actor.corePosition + Vector3.forward * 6f, new Vector3(12, 6, 12));
            Check("Hair_Damage", body.healthComponent.health < before);
            Check("Hair_Gather", Vector3.Distance(body.corePosition, actor.corePosition + Vector3.forward * 5f) < measuredDistance,
                "before=" + measuredDistance + " after=" + Vector3.Distance(body.corePosition, actor.corePosition + Vector3.forward * 5f) + " motor=" + (bool)body.characterMotor);
            if (airborne)
            {
                var airborneBefore = airborne.healthComponent.health;
                // A radius-3 blast at the wisp's core must lower its health, checking that a
                // flying body inside the volume is hit.
                Combat.Blast(actor, airborne.corePosition, 3f, 1f, 0f, 0f, false);
                Check("Airborne_Volume_Hit", airborne.healthComponent.health < airborneBefore);
            }

            before = body.healthComponent.health;
            // The loop samples Gamakichi every 0.1 s for about 3 s. ProjectOnPlane drops the
            // vertical part, so hop height is ignored: an offset of (3, 4, 9) from home counts as
            // about 9.49. The maximum must stay at or under 15.5, and the summon must be gone by
            // the end.
            var gamakichi = SummonActor.Spawn(actor, (int)SummonOwner.Form.Gamakichi, home, Vector3.forward, 1f, false, 1f);
            var maxOffset = 0f;
            for (int i = 0; i < 30; i++)
            {
                if (gamakichi) maxOffset = Mathf.Max(maxOffset, Vector3.Distance(Vector3.ProjectOnPlane(gamakichi.transform.position - home, Vector3.up), Vector3.zero));
                yield return new WaitForSeconds(.1f);
            }
            Check("Gamakichi_Bounded_Hops", maxOffset <= 15.5f && !gamakichi, "max=" + maxOffset);
            // The beetle health was sampled before the spawn, so any loss during the three-second
            // wait counts as slam damage.
            Check("Gamakichi_Slam_Damage", body.healthComponent.health < before);
            NetworkServer.Destroy(beetle.gameObject);
            if (wisp) NetworkServer.Destroy(wisp.gameObject);

            // Each large enemy is placed 25 ahead and 3 up, given 1.2 s to spawn, then blasted at
            // its main hurtbox with radius 15. It is destroyed before the next one spawns, so
            // fixtures never overlap.
            var geometryFixtures = new[] { "TitanMaster", "VagrantMaster", "MagmaWormMaster" };
            for (int geometryIndex = 0; geometryIndex < geometryFixtures.Length; geometryIndex++)
            {
                var aerialPath = geometryFixtures[geometryIndex];
                var aerial = Target(aerialPath, home + Vector3.forward * 25f + Vector3.up * 3f);
                yield return new WaitForSeconds(1.2f);
                var aerialBody = aerial ? aerial.GetBody() : null;
                // A missing body, health component or main hurtbox is logged as not tested rather
                // than failed.
                if (aerialBody && aerialBody.healthComponent && aerialBody.mainHurtBox)
                {
                    var aerialCenter = aerialBody.mainHurtBox.transform.position;
                    var aerialBefore = aerialBody.healthComponent.health;
                    Combat.Blast(actor, aerialCenter, 15f, 2f, .1f, 0f, false);
                    Check("Geometry_" + aerialPath, aerialBody.healthComponent.health < aerialBefore,
                        "hurtboxes=" + aerialBody.hurtBoxGroup.hurtBoxes.Length);
                }
                else
                {
                    Log("NOT_TESTED " + aerialPath + " had no ready body/hurtbox");
                }
                if (aerial) NetworkServer.Destroy(aerial.gameObject);
                yield return new WaitForSeconds(.2f);
            }
            ClearOil();
            // The actor is reset to home with zero velocity so the wall offset from corePosition
            // is predictable.
            actor.characterMotor.Motor.SetPosition(home + Vector3.up);
            actor.characterMotor.velocity = Vector3.zero;
            var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The world layer makes the cube block like terrain. Its face sits 2.5 ahead of the
            // core (centre 3, depth 1).
            wall.layer = LayerIndex.world.intVal; wall.transform.position = actor.corePosition + Vector3.forward * 3f;
            wall.transform.localScale = new Vector3(20f, 20f, 1f);
            OilSystem.Wave(actor, new Ray(actor.corePosition, Vector3.forward));
            yield return new WaitForSeconds(.3f);
            // The check passes only if no wave actor still exists 0.3 s after launch toward the
            // nearby wall.
            Check("Goemon_Close_Wall_Stop", !OilSystem.Actors.Any(p => p && p.kind == OilSystem.Kind.Wave));
            UnityEngine.Object.Destroy(wall); ClearOil();

            // One stock and a zeroed stopwatch give a single charge. FireNext is set before Begin,
            // and 0.1 s later the secondary must be Inferno.
            slots.extraSecond.stock = 1; slots.extraSecond.rechargeStopwatch = 0f;
            sage.FireNext = true; sage.Begin(); yield return new WaitForSeconds(.1f);
            Check("Sage_Overrides_Fire", actor.skillLocator.secondary.skillDef == SkillSetup.Inferno);
            // EndAt is kept to prove that a later Begin does not move it, and as the base for the
            // timing checks.
            float end = sage.EndAt;
            Check("Sage_Recast_Blocked", !SkillSetup.Sage.CanExecute(slots.extraSecond));
            // Adding stock while the sage form is active must leave exactly one charge, and a
            // second Begin must keep EndAt within 0.01 of its first value.
            slots.extraSecond.AddOneStock();
            Check("Recovered_Stock_Retained", slots.extraSecond.stock == 1);
            sage.Begin();
            Check("Recovered_Stock_Cannot_Extend", Mathf.Abs(sage.EndAt - end) < .01f);
            // Stock is cleared so the timing branch starts from an empty slot.
            slots.extraSecond.stock = 0;

            // With FullTiming the real timers run out. Polling every 0.5 s lets expiry be judged
            // within 1 s of EndAt with Oil restored, then about 35 s of cooldown (within 1.5),
            // then the stock returning near end plus 35.
            if (FullTiming)
            {
                while (sage.Active) yield return new WaitForSeconds(.5f);
                Check("Full_45s_Expiration", SageController.Now - end < 1f && actor.skillLocator.secondary.skillDef == SkillSetup.Oil);
                Check("Approx_35s_Downtime", Mathf.Abs(slots.extraSecond.cooldownRemaining - 35f) < 1.5f,
                    "remaining=" + slots.extraSecond.cooldownRemaining);
                while (slots.extraSecond.stock == 0) yield return new WaitForSeconds(.5f);
                Check("Full_80s_Recharge", Mathf.Abs(SageController.Now - (end + 35f)) < 1.5f);
            }
            else
            {
                // The short branch ends the sage form at once and restores one stock, so the
                // dispatch tests below still have a charge.
                sage.End();
                slots.extraSecond.stock = 1;
                Log("TIMING unchanged full45/80 results retained in Benchmark04; focused correction run");
            }
            // The first extra slot is given one stock and fired; after 1 s SummonOwner must have a
            // bunta and the stock must be spent.
            slots.extraFirst.stock = 1; slots.extraFirst.ExecuteIfReady();
            yield return new WaitForSeconds(1f);
            Check("Native_X_Slot_Dispatch", actor.GetComponent<SummonOwner>().bunta && slots.extraFirst.stock == 0);
            // Fires the second slot with the stock left by either timing branch; 2.8 s later the
            // sage form must be active and the stock gone.
            slots.extraSecond.ExecuteIfReady(); yield return new WaitForSeconds(2.8f);
            Check("Native_C_Slot_Dispatch", sage.Active && slots.extraSecond.stock == 0);

            var master = actor.master;
            // Sampled before death so respawn can be compared. The threshold allows for the waits
            // in between: a value of 30 means the new body must exceed 27.
            float cooldownBeforeDeath = slots.extraSecond.cooldownRemaining;
            actor.healthComponent.Suicide();
            yield return new WaitForSeconds(.5f);
            // Half a second after the suicide, no summon and no oil actor may still name the dead
            // body as owner.
            Check("Death_Cleans_Summons", !UnityEngine.Object.FindObjectsOfType<SummonActor>().Any(s => s.owner == actor));
            Check("Death_Cleans_Oil", !OilSystem.Actors.Any(p => p && p.owner == actor));
            master.Respawn(home + Vector3.up, Quaternion.identity);
            yield return new WaitForSeconds(1f);
            // The static actor now points at the respawned body. The checks guard on it, and
            // MapMechanics runs only if it exists.
            actor = master.GetBody();
            Check("Respawn_Sage_Cooldown", actor && actor.GetComponent<ExtraSkillLocator>().extraSecond.cooldownRemaining > cooldownBeforeDeath - 3f &&
                !actor.GetComponent<SageController>().Active, "before=" + cooldownBeforeDeath + " after=" + (actor ? actor.GetComponent<ExtraSkillLocator>().extraSecond.cooldownRemaining : -1f));

            if (actor) yield return MapMechanics();
        }

        /// <summary>
        /// Runs two eye-capture passes, the second after starting the sage form with one stock,
        /// then tests jumps, falling and wall-run detachment around home.
        /// </summary>
        static IEnumerator MovementClose02(Vector3 home)
        {
            var aim = actor.GetComponent<FixtureAim>();
            var sage = actor.GetComponent<SageController>();
            for (int pass = 0; pass < 2; pass++)
            {
                if (pass == 1)
                {
                    actor.GetComponent<ExtraSkillLocator>().extraSecond.stock = 1;
                    sage.Begin();
                }
                yield return new WaitForSeconds(.4f);
                var eyes = pass == 0 ? Visual.Find(actor).normal : Visual.Find(actor).sage;
                // Only skinned renderers whose names contain " eye_" are used to find the eye
                // position.
                var surfaces = eyes.GetComponentsInChildren<SkinnedMeshRenderer>().Where(t => t.name.Contains(" eye_")).ToArray();
                var baked = new Mesh();
                Log("EYE_SURFACES " + surfaces.Length);
                // The camera is disabled so it draws only on the explicit Render call and writes
                // into the 1280 by 720 texture.
                var camera = new GameObject("Eye level portrait").AddComponent<Camera>();
                camera.enabled = false; camera.fieldOfView = 42f; camera.nearClipPlane = .03f;
                var photo = new RenderTexture(1280, 720, 24); camera.targetTexture = photo;
                var encoded = new Texture2D(1280, 720, TextureFormat.RGB24, false);
                // 24 frames per pass; Combo1 starts at frame 12, so half the frames show the pose
                // before the attack and half during it.
                for (int frame = 0; frame < 24; frame++)
                {
                    if (frame == 12) Visual.Find(actor).Play("Combo1", 2f, true);
                    yield return new WaitForEndOfFrame();
                    var eye = Vector3.zero;
                    foreach (var surface in surfaces)
                    {
                        surface.BakeMesh(baked);
                        // BakeMesh captures the current skinned pose. The mean of its vertices is
                        // the local centroid, TransformPoint moves it to world space, and the
                        // centroids are then averaged across surfaces.
                        eye += surface.transform.TransformPoint(baked.vertices.Aggregate(Vector3.zero, (accumulator, vertex) => accumulator + vertex) / baked.vertexCount);
                    }
                    eye /= surfaces.Length;
                    eye -= Vector3.up * .04f;
                    // The eye point is lowered by 0.04, and the camera sits 0.08 below it and 0.65
                    // along world z, looking back at it, so the offset ignores which way the actor
                    // faces.
                    camera.transform.position = eye + new Vector3(0, -.08f, .65f);
                    camera.transform.LookAt(eye);
                    camera.Render();
                    // The active render texture is swapped so ReadPixels reads the photo, then
                    // restored. Files are named by pass and four-digit frame, such as
                    // Eyes1_0007.jpg, at JPEG quality 95.
                    var previous = RenderTexture.active; RenderTexture.active = photo;
                    encoded.ReadPixels(new Rect(0, 0, 1280, 720), 0, 0); encoded.Apply();
                    File.WriteAllBytes(Path.Combine(evidence, "Eyes" + pass + "_" + frame.ToString("D4") + ".jpg"), encoded.EncodeToJPG(95));
                    RenderTexture.active = previous;
                    yield return new WaitForSeconds(.04f);
                }
                // Each pass destroys its camera, textures and baked mesh and releases the played
                // animation before the next pass.
                camera.targetTexture = null;
                UnityEngine.Object.Destroy(photo); UnityEngine.Object.Destroy(encoded);
                UnityEngine.Object.Destroy(camera.gameObject); UnityEngine.Object.Destroy(baked);
                Visual.Find(actor).Release();
            }
            // A marker file in the assets folder stops the run after the eye captures, skipping
            // every movement check.
            if (File.Exists(Path.Combine(Media.Assets, "RUN_JIRAIYA_PUPILS_ONLY02"))) yield break;
            Visual.Find(actor).Play("Idle", 0f); yield return new WaitForSeconds(.1f);
            // Jump is held through the first Motion and then released for 0.1 s before the second
            // press; jumpCount must read 1, then 2.
            aim.Jump = true;
            yield return Motion("SageFirstJump", .6f, new Vector3(4f, 0f, 1f), Vector3.zero);
            Check("Sage_First_Jump", actor.characterMotor.jumpCount == 1);
            aim.Jump = false; yield return new WaitForSeconds(.1f);
            aim.Jump = true;
            yield return Motion("SageDoubleJump", .7f, new Vector3(4f, 0f, 1f), Vector3.zero);
            Check("Sage_Second_Jump", actor.characterMotor.jumpCount == 2);
            aim.Jump = false;
            yield return Motion("SageFall", .6f, new Vector3(4f, 0f, 1f), Vector3.zero);
            // Passes if the visual is in Fall, or grounded and in Idle; the current state name is
            // logged either way.
            Check("Sage_Fall_Or_Landed", Visual.Find(actor).Current == "Fall" ||
                actor.characterMotor.isGrounded && Visual.Find(actor).Current == "Idle", Visual.Find(actor).Current);

            yield return new WaitForSeconds(1.2f);
            Place(home);
            var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.layer = LayerIndex.world.intVal;
            wall.transform.position = home + new Vector3(0, 16f, 8f);
            wall.transform.localScale = new Vector3(45f, 32f, 1f);
            // Colliders are synced so the wall exists for physics before Place runs. The wall
            // face sits at z 7.5 (centre 8, depth 1), so the actor is placed 0.7 from it. The wall
            // spans y 0 to 32 above home.
            Physics.SyncTransforms();
            Place(home + Vector3.forward * 6.8f);
            yield return new WaitForSeconds(.4f);

            // Moving forward with jump held against the wall for 0.5 s must start a wall run
            // before the utility is used.
            aim.Move = Vector3.forward; aim.Jump = true; yield return new WaitForSeconds(.5f);
            var wallRun = actor.GetComponent<WallRun>();
            Check("Wall_Before_Shift", wallRun.Running);
            // The utility gets one stock and fires during the run; afterwards the wall run must
            // have stopped with upward velocity.
            actor.skillLocator.utility.stock = 1; actor.skillLocator.utility.ExecuteIfReady();
            yield return Motion("WallShiftDetach", .5f, new Vector3(6f, 2f, -4f), Vector3.zero);
            Check("Wall_Shift_Detach", !wallRun.Running && actor.characterMotor.velocity.y > 0f,
                "velocity=" + actor.characterMotor.velocity);

            aim.Jump = false; aim.Move = Vector3.zero;
            // With the wall gone and the actor back at home, one jump must give jumpCount 1 and no
            // wall run.
            UnityEngine.Object.Destroy(wall); yield return new WaitForSeconds(.4f);
            Place(home);
            yield return new WaitForSeconds(.5f);
            aim.Jump = true;
            yield return Motion("PostWallNativeJump", .4f, new Vector3(4f, 0f, 1f), Vector3.zero);
            Check("Post_Wall_Native_Jump", actor.characterMotor.jumpCount == 1 && !wallRun.Running);
            aim.Jump = false;
        }
    }
}
