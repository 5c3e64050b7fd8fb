/*
 * Runs a scripted playtest coroutine that drives the spawned actor through a fixed sequence of
 * scenarios and records each outcome with Check. It verifies the English voice skin and captures
 * face and hair shots in normal and Sage form. It then summons a second body on skin 0 to compare
 * voice events, measures primary combo damage, and tests Feather jumps, a cancelled secondary, and
 * hair tendril cleanup. Later steps cover oil patch lifetime and count, wall running on temporary
 * primitives, and language after respawn. The steps share the actor, the FixtureAim inputs and the
 * weapon state machine, so each step clears its inputs or destroys what it spawned before the next
 * one runs.
 */
using ExtraSkillSlots;
using RoR2;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace JiraiyaMod {
public static partial class Playtest {
 /// <summary>
 /// Every fixture position, target spawn and Place call is an offset from home, so the whole
 /// sequence moves with it.
 /// </summary>
 static IEnumerator Closure02(Vector3 home) {
  Application.targetFrameRate = 60;
  var aim = actor.GetComponent<FixtureAim>();
  var sage = actor.GetComponent<SageController>();
  var extra = actor.GetComponent<ExtraSkillLocator>().extraSecond;
  // Skin index 1 is expected to give EN; the peer check further down pairs skin 0 with JP.
  Check("Native_EN_Spawn", actor.skinIndex == 1u && Voice.Language(actor) == "EN", "");
  Check("Isolated_Language_Saved", File.Exists(Voice.LanguageFile) && File.ReadAllText(Voice.LanguageFile) == "EN", "");
  for (int pose = 0; pose < 2; pose++) {
   // Pass 0 shoots the base form. Pass 1 gives the extra slot one stock and begins Sage, so the
   // same shots repeat in Sage form under names ending in 1.
   if (pose == 1) { extra.stock = 1; sage.Begin(); }
   yield return new WaitForSeconds(.3f);
   yield return Motion("FaceClose" + pose, 1.2f, new Vector3(.25f, .08f, 1.1f), Vector3.up * .5f);
   yield return Motion("HairRearIdle" + pose, 1.1f, new Vector3(.8f, .2f, -2.4f), Vector3.up * .15f);
   var visual = Visual.Find(actor);
   // Logs each active ponynub tip in the visual root's local space, which makes tip positions
   // comparable between the two forms.
   foreach (var nub in visual.GetComponentsInChildren<Transform>().Where(t => t.gameObject.activeInHierarchy && t.name.EndsWith("ponynub"))) Log("PONY_DIAGNOSTIC form=" + pose + " localTip=" + visual.transform.InverseTransformPoint(nub.position) + " forward=" + actor.characterDirection.forward);
   // Move input is held only during the side-run shot and cleared before Place resets the actor.
   aim.Move = Vector3.forward;
   yield return Motion("HairSideRun" + pose, 1.2f, new Vector3(2.8f, .15f, -.8f), Vector3.zero);
   aim.Move = Vector3.zero;
   Place(home);
  }
  // Pass 1 left Sage active, so it is ended here before the voice and combo steps.
  sage.End();
  yield return new WaitForSeconds(.3f);
  // Forces skin 0 on the summoned peer so its language differs from the actor's skin 1.
  var loadout = new Loadout(); loadout.bodyLoadoutManager.SetSkinIndex(actor.bodyIndex, 0u);
  var peerMaster = new MasterSummon { masterPrefab = Plugin.Master, position = home + Vector3.right * 4f, rotation = Quaternion.identity, teamIndexOverride = TeamIndex.Player, loadout = loadout, ignoreTeamMemberLimit = true }.Perform();
  // Disabling the AI keeps the peer idle so nothing else triggers voice lines during the checks.
  foreach (var ai in peerMaster.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled = false;
  yield return new WaitForSeconds(.5f);
  var peer = peerMaster.GetBody(); Check("Native_JP_Separate_Body", peer.skinIndex == 0u && Voice.Language(peer) == "JP" && Voice.Language(actor) == "EN", "");
  // Prove every native call in both languages without relying on large speech loops.
  var bodies = new[] { actor, peer };
  for (int body = 0; body < 2; body++) {
   var current = bodies[body];
   foreach (var phrase in new[] { "Rasengan", "Mane", "Goemon", "Support", "Prepare", "Sage", "Revert", "Bark1", "Bark5", "SageBark1", "SageBark5", "Gamaken" }) {
    // ResetGate runs before every Play so gating cannot drop back-to-back phrases. For an EN body,
    // the "Mane" check then expects LastEvent to contain "_EN_Mane".
    var line = phrase; current.GetComponent<Voice>()?.ResetGate(); Voice.Play(current, line); yield return new WaitForSeconds(.2f);
    var voice = current.GetComponent<Voice>(); Check("Native_Audio_" + Voice.Language(current) + "_" + line, voice.LastEvent.Contains("_" + Voice.Language(current) + "_" + line) && Voice.Playing(voice.PlayingId), voice.LastEvent);
   }
   current.GetComponent<Voice>().ResetGate(); Voice.Play(current, 23); yield return new WaitForSeconds(2.5f);
   Voice.Play(current, 24); yield return new WaitForSeconds(.15f);
   Check("Prep_To_Sage_Announcement_" + Voice.Language(current), current.GetComponent<Voice>().LastEvent.Contains("_Sage") && Voice.Playing(current.GetComponent<Voice>().PlayingId), "");
  }
  NetworkServer.Destroy(peer.gameObject);
  NetworkServer.Destroy(peerMaster.gameObject);
  var comboTarget = Target("BeetleMaster", home + Vector3.forward * 3f);
  yield return new WaitForSeconds(.8f);
  var comboBody = comboTarget.GetBody();
  // With zero armor and regen on the target and zero crit on the actor, health loss equals raw
  // skill damage.
  comboBody.baseArmor = 0f; comboBody.levelArmor = 0f; comboBody.baseRegen = 0f; comboBody.levelRegen = 0f; comboBody.RecalculateStats();
  TeleportHelper.TeleportBody(comboBody, home + Vector3.forward * 3f); actor.baseCrit = 0f; actor.RecalculateStats();
  yield return new WaitForSeconds(.2f);
  // comboStages is reset here and only reported as the mask in the diagnostic text.
  float comboStart = comboBody.healthComponent.health; comboStages = 0;
  aim.Primary = true;
  actor.skillLocator.primary.ExecuteIfReady();
  yield return Motion("NativeDamageCombo", 3.03f, new Vector3(3.5f, 1f, -4f), Vector3.zero);
  aim.Primary = false; weapon.SetNextStateToMain();
  // No per-hit crit or item procs: expected 4+3+11.45.
  Check("Native_Normal_Combo_Damage", Mathf.Abs((comboStart - comboBody.healthComponent.health) - actor.damage * 18.45f) < .2f, "loss=" + (comboStart - comboBody.healthComponent.health) + " expected=" + (actor.damage * 18.45f) + " mask=" + comboStages);
  NetworkServer.Destroy(comboBody.gameObject); NetworkServer.Destroy(comboTarget.gameObject);

  // Native Feather slot: first jump is the base motor and the second is the Sage trampoline.
  actor.inventory.GiveItem(RoR2Content.Items.Feather.itemIndex); actor.RecalculateStats(); Place(home);
  yield return new WaitForSeconds(.4f);
  // ThreeJumps runs on the plugin's coroutine runner at the same time as the Motion capture below.
  // One Feather should allow a jumpCount of 3.
  Plugin.Instance.StartCoroutine(ThreeJumps(aim));
  yield return Motion("NativeFeatherThreeJumps", 1.1f, new Vector3(3f, .2f, -1f), Vector3.zero);
  Check("Native_Item_ThirdJump", actor.characterMotor.jumpCount == 3, "count=" + actor.characterMotor.jumpCount);
  // The Feather is removed so later movement steps use the base jump count.
  aim.Jump = false; actor.inventory.RemoveItem(RoR2Content.Items.Feather.itemIndex);

  yield return new WaitForSeconds(1.8f); Place(home); sage.End();
  // The secondary is started with one stock and cancelled 0.06 s later. The check expects the
  // stock back at 1 and no pending Sage shot.
  actor.skillLocator.secondary.stock = 1; actor.skillLocator.secondary.ExecuteIfReady(); yield return new WaitForSeconds(.06f);
  weapon.SetNextStateToMain(); yield return new WaitForFixedUpdate();
  Check("Cancelled_M2_Refund_Preserved", actor.skillLocator.secondary.stock == 1 && !sage.FireNext, "");

  var storm = Target("BeetleMaster", home + new Vector3(-4f, 1f, 9f));
  var coneTarget = Target("WispMaster", home + new Vector3(5f, 5f, 12f));
  yield return new WaitForSeconds(.7f);
  // Teleporting after the spawn delay puts both targets at exact spots for the hair capture.
  TeleportHelper.TeleportBody(storm.GetBody(), home + new Vector3(-4f, 1f, 9f));
  TeleportHelper.TeleportBody(coneTarget.GetBody(), home + new Vector3(5f, 5f, 12f));
  yield return new WaitForFixedUpdate();
  weapon.SetNextState(new Hair());
  yield return Motion("NativeHairSurface", 1.4f, new Vector3(7f, 3f, -5f), Vector3.forward * 6f);
  foreach (var m in new[] { storm, coneTarget }) { NetworkServer.Destroy(m.GetBody().gameObject); NetworkServer.Destroy(m.gameObject); }
  // Once both targets are destroyed, no HairTendril instance may remain.
  Check("Native_Hair_Cleanup", Object.FindObjectsOfType<HairTendril>().Length == 0, "");

  ClearOil();
  SummonActor.Spawn(actor, SummonKind.Bunta, home + new Vector3(-20f, 0f, 0f), Vector3.forward, 1f, false, 1f);
  float transportStart = SageController.Now;
  OilActor trackedOil = null;
  int maxPatches = 0;
  int volleys = 0;
  // Samples every 0.2 s for 25 s. Volley n fires at the first sample at or after 4n s, so volleys
  // land near 0, 4, 8 … 24 s.
  while (SageController.Now - transportStart < 25f) {
   // Tracks the first placed, unburnt patch whose planned lifetime exceeds 31 s. It becomes falsy
   // once Unity destroys it, which the expiry check relies on.
   if (!trackedOil) trackedOil = OilSystem.Actors.FirstOrDefault(a => a && a.kind == OilActor.Kind.Placed && !a.burning && a.expires - a.started > 31f);
   if (SageController.Now - transportStart >= volleys * 4f) {
    aim.Aim = new Vector3(.5f, -.3f, 1f).normalized;
    // Ending Sage and restoring one stock before each volley keeps every volley in normal form.
    sage.End(); actor.skillLocator.secondary.stock = 1; actor.skillLocator.secondary.ExecuteIfReady(); volleys++;
   }
   maxPatches = Mathf.Max(maxPatches, OilSystem.Actors.Count(a => a && a.kind == OilActor.Kind.Placed));
   yield return new WaitForSeconds(.2f);
  }
  aim.Aim = Vector3.forward;
  // Age is reported as 0 when no long-lived patch was found.
  Check("Bunta_Deposit_Still_Visible_After25s", trackedOil && trackedOil.expires - trackedOil.started >= 32f, "maxPatches=" + maxPatches + " volleys=" + volleys + " age=" + (trackedOil ? SageController.Now - trackedOil.started : 0f));
  Check("Combined_Oil_Bounded", maxPatches <= 48, "");
  yield return Motion("LongLivedSharedOil", .6f, new Vector3(30f, 18f, 30f), Vector3.forward * 16f);
  if (trackedOil) {
   var expires = trackedOil.expires;
   while (SageController.Now < expires + .2f) yield return new WaitForSeconds(.2f);
   Check("Bunta_Deposit_Expires_After32", !trackedOil, "");
  }
  ClearOil(); Place(home);

  // A unit cylinder is 2 high with radius 0.5. At this scale it stands 24 high with its base at
  // ground level, and its surface sits about 1 unit in front of home.
  var wall = GameObject.CreatePrimitive(PrimitiveType.Cylinder); wall.name = "Pass02 curved wall";
  wall.layer = LayerIndex.world.intVal; wall.transform.position = home + new Vector3(0f, 12f, 6f);
  wall.transform.localScale = new Vector3(10f, 12f, 10f); Place(home + Vector3.forward * .1f);
  yield return new WaitForSeconds(.4f);
  // SyncTransforms lets physics queries see the new collider before the actor moves into it.
  Physics.SyncTransforms(); aim.Move = Vector3.forward; aim.Jump = true;
  yield return new WaitForSeconds(.5f);
  var wallRun = actor.GetComponent<WallRun>(); var wallNormal = wallRun.Normal;
  // Strafing right around the curve should turn the wall normal. A change of more than 10° from
  // the first normal proves the actor travelled along the surface.
  aim.Move = (Vector3.right + Vector3.forward * .15f).normalized;
  yield return Motion("CurvedWall", 1.1f, new Vector3(6f, 2f, -5f), Vector3.zero);
  var normalChange = Vector3.Angle(wallNormal, wallRun.Normal);
  Check("Curved_Surface_Transport", wallRun.Running && normalChange > 10f, "normalChange=" + normalChange);
  aim.Move = Vector3.zero;
  yield return new WaitForSeconds(.5f);
  // With movement released but jump still held, the actor is expected to stay on the wall.
  Check("Curved_Surface_Hold", wallRun.Standing, "");
  aim.Jump = false; Object.Destroy(wall); Place(home);
  yield return new WaitForSeconds(.5f);

  var overhang = GameObject.CreatePrimitive(PrimitiveType.Cube); overhang.layer = LayerIndex.world.intVal;
  overhang.transform.position = home + new Vector3(0f, 8f, 8f); overhang.transform.localScale = new Vector3(24f, 16f, 1f);
  // Tilting −20° about x turns the face toward home downward, giving a normal y of about −sin 20°
  // ≈ −0.34, which passes the −0.2 limit below.
  overhang.transform.rotation = Quaternion.Euler(-20f, 0f, 0f); Physics.SyncTransforms();
  if (Physics.Raycast(home + Vector3.up * 3f, Vector3.forward, out var hit, 20f, LayerIndex.world.mask)) {
   // Places the actor 0.75 in front of the face that the ray hit and 1 lower.
   Place(hit.point - Vector3.forward * .75f - Vector3.up);
   yield return new WaitForSeconds(.4f);
   aim.Move = Vector3.forward; aim.Jump = true;
   yield return Motion("ModestOverhang", .9f, new Vector3(5f, 2f, -4f), Vector3.zero);
   Check("Modest_Overhang", wallRun.Running && wallRun.Normal.y < -.2f, "normal=" + wallRun.Normal);
  }
  else Check("Overhang_Fixture", false, "");
  aim.Move = Vector3.zero; aim.Jump = false; Object.Destroy(overhang); Place(home); yield return new WaitForSeconds(.3f);

  // The master is kept so it can respawn the body that Suicide kills. The check expects the new
  // body to keep skin 1 and EN.
  var oldMaster = actor.master;
  actor.healthComponent.Suicide(null, null);
  yield return new WaitForSeconds(.2f);
  var fresh = oldMaster.Respawn(home + Vector3.up, Quaternion.identity, false);
  yield return new WaitForSeconds(.5f);
  Check("Native_EN_Respawn_Persists", fresh && fresh.skinIndex == 1u && Voice.Language(fresh) == "EN", "");
 }
}
}
