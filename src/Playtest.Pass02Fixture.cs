/*
 * Runs a scripted playtest pass on the shared actor and records named pass/fail results through
 * Check. Static checks on combo coefficients and recharge intervals come first. Motion captures
 * then cover idle, running, combos and jumps, followed by oil patches and ignition, the two-phase
 * secondary, a hair attack on spawned targets, sage preparation with its summon, and wall running
 * in normal and sage mode. The coroutine uses actor, weapon and helpers such as Place, Motion,
 * PlayCombo, Target and ClearOil, and needs FixtureAim, SageController and ExtraSkillLocator
 * components on actor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace JiraiyaMod {
public static partial class Playtest {
  /// <summary>
  /// Stages call Place(home) before position-sensitive steps so earlier movement doesn't change
  /// later distances.
  /// </summary>
  static IEnumerator Pass02Fixture(Vector3 home) {
    Application.targetFrameRate = 60;
    var aim = actor.GetComponent<FixtureAim>();
    var sage = actor.GetComponent<SageController>();
    var extra = actor.GetComponent<ExtraSkillSlots.ExtraSkillLocator>();
    var sageSkill = extra.extraSecond;
    // Sums the four hits for each mode: normal must total 18.45 and sage 21.5, within .001 to
    // allow for float rounding.
    Check("Normal_Damage_Only",
      Mathf.Abs(Enumerable.Range(0, 4).Sum(i => Combo.Coefficient(false, i)) - 18.45f) < .001f &&
      Mathf.Abs(Enumerable.Range(0, 4).Sum(i => Combo.Coefficient(true, i)) - 21.5f) < .001f, "");
    // The Oil and Fire phases must each recharge in 2 s, while Inferno takes 12 s.
    Check("M2_Two_Second_Phases", SkillSetup.Oil.baseRechargeInterval==2 &&
      SkillSetup.Fire.baseRechargeInterval==2 && SkillSetup.Inferno.baseRechargeInterval==12, "");

    yield return Motion("NormalIdleHairFace", 1.5f, new Vector3(2.7f, 0.2f, 3.3f));
    aim.Move = Vector3.forward;
    yield return Motion("NormalRunHair", 1.5f, new Vector3(4, 0.6f, 0));
    aim.Move = Vector3.zero;
    Place(home);
    yield return PlayCombo(false, 1f, aim);
    yield return PlayCombo(false, 1.5f, aim);

    // Resetting base attack speed to 1 and recalculating stats returns the actor to default speed
    // after the 1.5 combo, before the jump tests.
    actor.baseAttackSpeed = 1;
    actor.RecalculateStats();
    aim.Jump = true;
    yield return Motion("FirstJump", .6f, new Vector3(4, 0, 1));
    Check("Native_FirstJump", actor.characterMotor.jumpCount == 1, "count=" + actor.characterMotor.jumpCount + " visual=" + Visual.Find(actor).Current);
    // Releasing Jump for 0.1 s makes the second jump a separate press rather than a held input.
    aim.Jump = false;
    yield return new WaitForSeconds(.1f);
    aim.Jump = true;
    yield return Motion("DoubleJump", .7f, new Vector3(4, 0, 1));
    Check("Native_SecondJump", actor.characterMotor.jumpCount == 2, "count=" + actor.characterMotor.jumpCount);
    aim.Jump = false;
    yield return new WaitForSeconds(1.7f);

    Place(home);
    // A lifetime of -1 gives the 24 s default, while 32 is kept as given; the check measures
    // expires minus started.
    var fresh = OilSystem.Patch(actor, home + Vector3.right * 5, 3, false, -1f, DamageSource.Secondary);
    var continued = OilSystem.Patch(actor, home + Vector3.left * 5, 3, false, 32f, DamageSource.Secondary);
    Check("Unlit_Lifetimes", Mathf.Abs((fresh.expires - fresh.started) - 24f) < .01f &&
      Mathf.Abs((continued.expires - continued.started) - 32f) < .01f, "");
    // Ignition must mark the fresh patch burning and shorten it to about 7 s from now, within .05
    // s.
    OilSystem.Ignite(actor, fresh.transform.position, 1f, 12, DamageSource.Secondary);
    Check("Ignition_Bounded_Seven", fresh.burning && Mathf.Abs(fresh.expires - SageController.Now - 7) < .05f, "");
    ClearOil();
    aim.Aim = (Vector3.forward - Vector3.up * .1f).normalized;
    // Stock is set to 1 before each cast so the 2 s recharge can't block it; the first cast must
    // set FireNext and the second must clear it.
    actor.skillLocator.secondary.stock = 1;
    actor.skillLocator.secondary.ExecuteIfReady();
    yield return Motion("OilProjectile", 1.2f, new Vector3(8, 2, 8), Vector3.forward * 6);
    Check("Oil_Phase_Committed", sage.FireNext, "");
    actor.skillLocator.secondary.stock = 1;
    actor.skillLocator.secondary.ExecuteIfReady();
    yield return Motion("FlameExpulsion", 1f, new Vector3(6, 1, 8), Vector3.forward * 5f);
    Check("Flame_Phase_Committed", !sage.FireNext, "");
    ClearOil();

    aim.Aim = Vector3.forward;
    var near = Target("BeetleMaster", home + new Vector3(-5, 1, 8));
    var middle = Target("BeetleMaster", home + Vector3.forward * 27);
    var far = Target("WispMaster", home + new Vector3(6, 5, 12));
    yield return new WaitForSeconds(1.5f);
    // Teleports the targets again after the 1.5 s wait, then syncs transforms after a fixed step
    // so the distance check reads current positions.
    TeleportHelper.TeleportBody(near.GetBody(), home + new Vector3(-5, 1, 8));
    TeleportHelper.TeleportBody(middle.GetBody(), home + new Vector3(0, 1, 27));
    TeleportHelper.TeleportBody(far.GetBody(), home + new Vector3(6, 5, 12));
    yield return new WaitForFixedUpdate();
    Physics.SyncTransforms();
    float before = middle.GetBody().healthComponent.health;
    // The middle target must sit 24 to 29 m away before Hair runs, and its health must then drop.
    Check("Mane_Range_Precondition", Vector3.Distance(actor.corePosition, middle.GetBody().corePosition)>24 &&
      Vector3.Distance(actor.corePosition, middle.GetBody().corePosition)<29, "distance=" + Vector3.Distance(actor.corePosition, middle.GetBody().corePosition));
    weapon.SetNextState(new Hair());
    yield return Motion("VolumetricMane", 1.4f, new Vector3(10, 4, -8), Vector3.forward * 8);
    Check("Mane_27m_Damage", middle.GetBody().healthComponent.health < before, "");
    Check("Tendril_Cleanup", UnityEngine.Object.FindObjectsOfType<HairTendril>().Length == 0, "");
    // Each body is destroyed only if it still exists, then its master.
    foreach (var m in new[] { near, middle, far }) {
      if (m.GetBody()) NetworkServer.Destroy(m.GetBody().gameObject);
      NetworkServer.Destroy(m.gameObject);
    }

    Place(home);
    // Gives the extra skill one stock before SagePrepare; after the 3.1 s capture, sage must be
    // active with 44 to 45 s left, a Gamaken present and no HiddenInvincibility.
    sageSkill.stock = 1;
    weapon.SetNextState(new SagePrepare());
    yield return Motion("SagePreparation", 3.1f, new Vector3(10, 3, 12), Vector3.forward * 3);
    Check("Sage_Prep_Unchanged", sage.Active && sage.EndAt - SageController.Now > 44 && sage.EndAt - SageController.Now < 45, "");
    Check("Gamaken_Remains_After_Prep", UnityEngine.Object.FindObjectsOfType<SummonActor>().Any(a=>a.kind==SummonKind.Gamaken), "");
    Check("Player_Protection_Not_Extended", !actor.HasBuff(RoR2Content.Buffs.HiddenInvincibility), "");
    // The checks 4 s and 5 s later bracket when the Gamaken summon disappears.
    yield return new WaitForSeconds(4);
    Check("Gamaken_SevenSecond_Presence", UnityEngine.Object.FindObjectsOfType<SummonActor>().Any(a => a.kind==SummonKind.Gamaken), "");
    yield return new WaitForSeconds(1);
    Check("Gamaken_Expires", !UnityEngine.Object.FindObjectsOfType<SummonActor>().Any(a => a.kind==SummonKind.Gamaken), "");
    yield return Motion("SageIdleHairFace", 1.5f, new Vector3(2.7f, 0.2f, 3.3f));
    aim.Move = Vector3.forward;
    yield return Motion("SageRunHair", 1.5f, new Vector3(4, 0.6f, 0));
    aim.Move = Vector3.zero;
    Place(home);
    yield return PlayCombo(true, 1f, aim);
    yield return PlayCombo(true, 1.5f, aim);
    actor.baseAttackSpeed = 1;
    actor.RecalculateStats();

    // Pass 0 runs with sage ended, pass 1 restocks and begins sage. The cube spans y 0 to 32 and z
    // 7.5 to 8.5 from home, so the actor starts 0.7 m from its face.
    for (int wall=0; wall<2; wall++) {
      if (wall==0) sage.End(); else { sageSkill.stock = 1; sage.Begin(); }
      Place(home + Vector3.forward * 6.8f);
      yield return new WaitForSeconds(.35f);
      var w = GameObject.CreatePrimitive(PrimitiveType.Cube);
      // The world layer makes the cube behave like terrain for physics.
      w.name = "Pass02 traversal wall"; w.layer = LayerIndex.world.intVal;
      w.transform.position = home + new Vector3(0, 16, 8);
      w.transform.localScale = new Vector3(45, 32, 1);
      Physics.SyncTransforms();
      aim.Move = Vector3.forward; aim.Jump = true;
      yield return Motion("WallAscent" + wall, 1.2f, new Vector3(6, 2, -4));
      var wallRun = actor.GetComponent<WallRun>();
      Check("Wall_Ascent_" + wall, wallRun.Running, "");
      aim.Move = Vector3.zero;
      // With no move input, the actor must keep Standing and drift less than 0.25 m.
      Vector3 holdStart = actor.footPosition;
      yield return Motion("WallHold" + wall, 1.3f, new Vector3(6, 1, -4));
      Check("Wall_Hold_" + wall, wallRun.Standing && Vector3.Distance(holdStart, actor.footPosition) < .25f, "drift=" + Vector3.Distance(holdStart, actor.footPosition));
      aim.Move = Vector3.right;
      yield return Motion("WallDirection" + wall, .7f, new Vector3(6, 1, -4));
      Check("Wall_Directional_" + wall, wallRun.Running && Mathf.Abs(wallRun.TravelDirection.x) > .7f, "");
      // Dropping both inputs for 0.3 s must stop the run.
      aim.Jump = false; aim.Move = Vector3.zero;
      yield return new WaitForSeconds(.3f);
      Check("Wall_Release_" + wall, !wallRun.Running, "");
      UnityEngine.Object.Destroy(w); Place(home);
    }

    // Ends sage and clears oil so the actor leaves this pass in its normal state.
    sage.End();
    ClearOil();
  }
}
}
