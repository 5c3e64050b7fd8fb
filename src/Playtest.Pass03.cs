/*
 * Two coroutines run scripted playtests on the shared `actor`, recording results through `Check`
 * and `Log`, camera passes through `ReviewActor`, and screenshots into `evidence`. `Pass03Motion`
 * measures move speed outside and inside sage mode, times and replaces summons, tests voice gating
 * and priority, then spawns a second body to check each role's voice event. `Pass03Final` runs
 * ledge drops, jump flips, a combo and flat and curved wall runs twice, once without and once with
 * sage mode. It builds temporary primitives as geometry and destroys each one before the next
 * scenario. Timed checks depend on the `WaitForSeconds` yields between input changes, so
 * reordering or shortening waits shifts what each check sees.
 */
using BepInEx;
using RoR2;
using RoR2.CharacterAI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using AK;

namespace JiraiyaMod {
public static partial class Playtest{
static IEnumerator Pass03Motion(Vector3 home){
// Fixes the frame rate at 60 before any timed waits or speed samples.
UnityEngine.Application.targetFrameRate=60;
var aim=actor.GetComponent<FixtureAim>();
var sage=actor.GetComponent<SageController>();
var extra=actor.GetComponent<ExtraSkillSlots.ExtraSkillLocator>();
var skills=actor.skillLocator;
actor.RecalculateStats();
float normalSpeed=actor.moveSpeed;
// The baseline must be 7 within 0.02; every later speed check scales this `normalSpeed`.
Check("Normal_Move",Mathf.Abs(normalSpeed-7f)<.02f,"speed="+normalSpeed);
aim.Sprint=true;
yield return new WaitForSeconds(.1f);
actor.RecalculateStats();
Log(
"NORMAL_SPRINT "+actor.moveSpeed);
aim.Sprint=false;
// Iteration 0 runs outside sage mode; iteration 1 first gives `extraSecond` one stock and calls
// `sage.Begin`, then repeats the same sprint and summon reviews.
for(int i=0;i<2;i++){
if(i==1){
extra.extraSecond.stock=1;
sage.Begin(
);
}
yield return new WaitForSeconds(.3f);
aim.Move=Vector3.forward;
aim.Sprint=true;
yield return ReviewActor("RevisedSprintSide"+i,1.4f,new Vector3(3.5f,.2f,0),null);
yield return ReviewActor("RevisedSprintRear"+i,1.2f,new Vector3(1.3f,.35f,-3.2f),null);
aim.Move=Vector3.zero;
aim.Sprint=false;
Place(
home);
yield return new WaitForSeconds(.3f);
// The third argument is true only on the sage iteration.
actor.GetComponent<SummonOwner>().Kichi(
home+Vector3.forward*5,Vector3.forward,i==1);
SummonActor kichi=actor.GetComponent<SummonOwner>().kichi;
float kichiStart=SageController.Now;
yield return ReviewActor("KichiFullStay"+i,8.1f,new Vector3(7,3,7),kichi.transform);
// `!kichi` uses Unity's destroyed-object test, so the check passes only if the summon was removed
// within the 8.1 s review.
Check("Kichi_Expired_"+i,!kichi,"elapsed="+(SageController.Now-kichiStart));
sage.End();
yield return new WaitForSeconds(.2f);
}
// Two summons 0.2 s apart: the first must be destroyed, and exactly one Gamakichi owned by `actor`
// may remain.
actor.GetComponent<SummonOwner>().Kichi(
home+Vector3.forward*5,Vector3.forward,false);
SummonActor replaced=actor.GetComponent<SummonOwner>().kichi;
yield return new WaitForSeconds(.2f);
actor.GetComponent<SummonOwner>().Kichi(
home+Vector3.forward*5,Vector3.forward,false);
yield return new WaitForSeconds(.2f);
Check("Kichi_Replacement_Bounded",!replaced&&UnityEngine.Object.FindObjectsOfType<SummonActor>().Count(a=>a.kind==SummonKind.Gamakichi&&a.owner==actor)==1);
actor.GetComponent<SummonOwner>().Clear();
extra.extraFirst.stock=1;
actor.GetComponent<SummonOwner>().Bunta();
yield return new WaitForSeconds(.2f);
// Empties every combat skill with a partial stopwatch so the entry-refill check below can see
// whether sage entry restores them.
foreach(var s in new[]{skills.primary,skills.secondary,skills.utility,skills.special,extra.extraFirst}){
s.stock=0;
s.rechargeStopwatch=.1f;
}
extra.extraSecond.stock=1;
extra.extraSecond.rechargeStopwatch=0;
// The gate is reset first so the `Gamaken` line from casting is not suppressed by earlier voice
// playback.
actor.GetComponent<Voice>()?.ResetGate();
extra.extraSecond.ExecuteIfReady();
yield return new WaitForSeconds(.2f);
var voice=actor.GetComponent<Voice>();
// The playing ID is captured so the check 1.2 s later can confirm the same playback was not cut
// off.
uint gamakenId=voice.PlayingId;
Check("Gamaken_At_Prep_Start",voice.LastEvent.Contains("Gamaken")&&Voice.Playing(gamakenId),voice.LastEvent);
yield return new WaitForSeconds(1.2f);
Check("Gamaken_Not_Cut_By_Prepare",
voice.PlayingId==gamakenId);
yield return new WaitForSeconds(1.2f);
// By now 2.6 s have passed since the cast (0.2 + 1.2 + 1.2), and sage mode plus its `_Sage` line
// are expected.
Check("Sage_Entry_Declaration",sage.Active&&
voice.LastEvent.Contains("_Sage")&&Voice.Playing(voice.PlayingId),
voice.LastEvent);
Check("Entry_Combat_Skills_Ready",new RoR2.GenericSkill[]{skills.primary,skills.secondary,skills.utility,skills.special,extra.extraFirst}.All(s=>s.stock==s.maxStock));
// C must stay spent with more than 78 s of cooldown left, matching the C80 screenshot name.
Check("Entry_C_Not_Refilled",
extra.extraSecond.stock==0&&extra.extraSecond.rechargeStopwatch<1&&extra.extraSecond.cooldownRemaining>78);
actor.RecalculateStats();
// Sage mode multiplies speed by 1.3, e.g. 7 becomes 9.1.
Check("Sage_Move_Thirty",Mathf.Abs(actor.moveSpeed-normalSpeed*1.3f)<.03f,"normal="+normalSpeed+" sage="+actor.moveSpeed);
ScreenCapture.CaptureScreenshot(Path.Combine(evidence,"HUD_45_C80.png"));
aim.Sprint=true;
yield return new WaitForSeconds(.1f);
actor.RecalculateStats();
// Sprinting multiplies the sage speed again, e.g. 9.1 times `sprintingSpeedMultiplier`.
Check("Sage_Sprint_Native",Mathf.Abs(actor.moveSpeed-normalSpeed*1.3f*actor.sprintingSpeedMultiplier)<.04f,"speed="+actor.moveSpeed);
aim.Sprint=false;
// The Hoof is only logged and removed again, so later comparisons still use the item-free speed.
actor.inventory.GiveItem(RoR2Content.Items.Hoof.itemIndex,1);
actor.RecalculateStats();
Log("SAGE_WITH_HOOF "+actor.moveSpeed);
actor.inventory.RemoveItem(RoR2Content.Items.Hoof.itemIndex,1);
actor.RecalculateStats();
skills.secondary.stock=0;
skills.utility.stock=0;
skills.special.stock=0;
// Calling `Begin` while already active must not refill the emptied skills.
sage.Begin();
yield return new WaitForSeconds(.2f);
Check("Active_Entry_No_Repeat_Refill",skills.secondary.stock==0&&skills.utility.stock==0&&skills.special.stock==0);
actor.GetComponent<SummonOwner>().Bunta();
yield return new WaitForSeconds(.2f);
Check("Bunta_Entry_Replacement_One",UnityEngine.Object.FindObjectsOfType<SummonActor>().Count(a=>a.kind==SummonKind.Bunta&&a.owner==actor)==1);
actor.GetComponent<SummonOwner>().Clear();
yield return new WaitForSeconds(3);
string lastSupport="";
var supportEvents=new HashSet<string>();
for(int i=0;i<7;i++){
voice.ResetGate();
Voice.Play(actor,"Support");
yield return new WaitForSeconds(.2f);
Check("Support_No_Repeat_"+i,voice.LastEvent!=lastSupport&&Voice.Playing(voice.PlayingId),
voice.LastEvent);
lastSupport=voice.LastEvent;
supportEvents.Add(lastSupport);
yield return new WaitForSeconds(2.6f);
}
Check("Support_Variation",
supportEvents.Count>=3,"distinct="+supportEvents.Count);
voice.ResetGate();
// Generic and named lines are requested in the same frame; the named `Mane` line must win.
Voice.Play(
actor,"Support");
Voice.Play(
actor,"Mane");
yield return new WaitForSeconds(.2f);
Check("Named_Beats_Generic",
voice.LastEvent.Contains("_Mane")&&Voice.Playing(voice.PlayingId));
string named=voice.LastEvent;
// A generic request while the named line plays must be dropped, leaving `LastEvent` unchanged
// rather than queued.
Voice.Play(
actor,"Support");
Check("Generic_Dropped_No_Backlog",
voice.LastEvent==named);
ScreenCapture.CaptureScreenshot(Path.Combine(evidence,"HUD_Remaining_CCooldown.png"));
float sageEnd=sage.EndAt;
// Polls until 0.8 s before expiry for the last-second screenshot, then waits 1.2 s so the checks
// run about 0.4 s after expiry.
while(SageController.Now<sageEnd-.8f){
yield return new WaitForSeconds(.2f);
}
ScreenCapture.CaptureScreenshot(Path.Combine(evidence,"HUD_LastSecond.png"));
yield return new WaitForSeconds(1.2f);
actor.RecalculateStats();
Check("Sage_Expires_Speed_Normal",!sage.Active&&!actor.HasBuff(Plugin.SageBuff)&&Mathf.Abs(actor.moveSpeed-normalSpeed)<.03f);
// C keeps cooling after sage ends, expected between 32 and 36 s remaining.
Check("C_Continues_After_Expiry",extra.extraSecond.stock==0&&
extra.extraSecond.cooldownRemaining>32&&extra.extraSecond.cooldownRemaining<36);
ScreenCapture.CaptureScreenshot(Path.Combine(evidence,"HUD_Expired.png"));
yield return new WaitForEndOfFrame();
yield return new WaitForSeconds(.3f);
skills.secondary.stock=0;
skills.utility.stock=0;
skills.special.stock=0;
extra.extraSecond.stock=1;
// A second `Begin` must give 1.3 times normal speed, not 1.3 squared (1.69).
sage.Begin();
actor.RecalculateStats();
Check("Repeated_Sage_No_Speed_Stack",Mathf.Abs(actor.moveSpeed-normalSpeed*1.3f)<.03f);
skills.secondary.stock=0;
sage.End();
Check("Exit_Does_Not_Refill",skills.secondary.stock==0);
// `First` throws if no audio listener is active and enabled.
var listener=UnityEngine.Object.FindObjectsOfType<AkAudioListener>().First(l=>l.isActiveAndEnabled);
var load=new Loadout();
load.bodyLoadoutManager.SetSkinIndex(actor.bodyIndex,0);
var masterSummon=new MasterSummon{masterPrefab=Plugin.Master,position=home,rotation=Quaternion.identity,teamIndexOverride=TeamIndex.Player,loadout=load,ignoreTeamMemberLimit=true};
var master=masterSummon.Perform();
// AI is disabled so the spawned body stays where it is teleported.
foreach(var ai in master.GetComponents<BaseAI>())ai.enabled=false;
yield return new WaitForSeconds(.5f);
var body=master.GetBody();
// Moves the body onto the active listener's position before its voice events are played.
TeleportHelper.TeleportBody(body,listener.transform.position);
yield return new WaitForFixedUpdate();
var roles=new[]{"SupportFocus","SupportGuard","SupportTeam","SupportFinish","Gamaken","Sage"};
for(int i=0;i<roles.Length;i++){
string role=roles[i];
body.GetComponent<Voice>()?.ResetGate();
Voice.Play(body,role);
yield return new WaitForSeconds(.2f);
// Each role must map to the event `Voice.Event` builds for JP with `false` and be playing.
Check("JP_New_Role_"+role,body.GetComponent<Voice>().LastEvent==Voice.Event("JP",role,false)&&Voice.Playing(body.GetComponent<Voice>().PlayingId));
}
// Both spawned objects are destroyed on the server so later passes start without them.
NetworkServer.Destroy(body.gameObject);
NetworkServer.Destroy(master.gameObject);
}
static IEnumerator Pass03Final(Vector3 home){
UnityEngine.Application.targetFrameRate=60;
var aim=actor.GetComponent<FixtureAim>();
var sage=actor.GetComponent<SageController>();
RoR2.GenericSkill special=actor.GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraSecond;
// Pass 0 runs without sage mode; pass 1 gives C a stock and enters sage first.
for(int pass=0;pass<2;pass++){
if(pass==1){
special.stock=1;
sage.Begin();
}
Place(home);
yield return new WaitForSeconds(.4f);
var drops=new[]{"First","Double","Shift"};
for(int i=0;i<drops.Length;i++){
string drop=drops[i];
// A 5x5x1 cube 180 units above home serves as a drop platform; `SyncTransforms` lets physics see
// it before the actor is placed on it.
GameObject ledge=UnityEngine.GameObject.CreatePrimitive(PrimitiveType.Cube);
ledge.layer=LayerIndex.world.intVal;
ledge.transform.position=home+Vector3.up*180;
ledge.transform.localScale=new Vector3(5,1,5);
Physics.SyncTransforms();
// The cube's top is 0.5 above its centre, so 0.6 places the actor just above the surface.
Place(ledge.transform.position+Vector3.up*.6f);
aim.Jump=false;
yield return new WaitForSeconds(.6f);
// `Shift` uses the utility skill; otherwise jump is pulsed for 0.13 s, and `Double` adds a second
// pulse after a 0.08 s gap.
if(drop=="Shift")
{
actor.skillLocator.utility.stock=1;
actor.skillLocator.utility.ExecuteIfReady();
yield return new WaitForSeconds(.18f);
}
else{
aim.Jump=true;
yield return new WaitForSeconds(.13f);
aim.Jump=false;
if(drop=="Double"){
yield return new WaitForSeconds(.08f);
aim.Jump=true;
yield return new WaitForSeconds(.13f);
aim.Jump=false;
}
}
// Removing the ledge lets the actor fall the full height during the 5.3 s review.
UnityEngine.Object.Destroy(ledge);
yield return ReviewActor("FinalNativeDrop"+pass+drop,5.3f,new Vector3(3.8f,.15f,-1),null);
Place(
home);
yield return new WaitForSeconds(.4f);
}
// In the sage pass, sage mode is ended and begun again with a fresh stock before the remaining
// scenarios.
if(pass==1){
sage.End();
special.stock=1;
sage.Begin();
}
aim.Jump=true;
// Jump is held 0.45 s, released 0.1 s, then held again to review the full flip.
yield return ReviewActor("FinalKickoff"+pass,.45f,new Vector3(3,.1f,1),null);
aim.Jump=false;
yield return new WaitForSeconds(.1f);
aim.Jump=true;
yield return ReviewActor("FinalFullFlip"+pass,1,new Vector3(3.5f,.1f,1),null);
aim.Jump=false;
yield return ReviewActor("FinalFallLand"+pass,1.7f,new Vector3(3.5f,.1f,1),null);
Place(
home);
yield return new WaitForSeconds(.4f);
aim.Primary=true;
actor.skillLocator.primary.ExecuteIfReady();
// The combo review runs 3.4 s in the sage pass and 3.1 s otherwise.
yield return ReviewActor("FinalFullCombo"+pass,pass==0?3.1f:3.4f,new Vector3(2.2f,1,-4.6f),null);
aim.Primary=false;
// Returns the weapon state machine to its main state before the next scenario.
weapon.SetNextStateToMain();
yield return new WaitForSeconds(.4f);
if(pass==0)
{
weapon.SetNextState(new Hair());
yield return ReviewActor("FinalManeCoil",1.5f,new Vector3(4,1,-3),null);
}
GameObject tallWall=UnityEngine.GameObject.CreatePrimitive(PrimitiveType.Cube);
tallWall.name="Final tall wall";
tallWall.layer=LayerIndex.world.intVal;
// The 60x60x1 wall centred 8 ahead has its near face at z 7.5 and its base at home height, so
// placing the actor at 6.8 starts it 0.7 from the face.
tallWall.transform.position=home+new Vector3(0,30,8);
tallWall.transform.localScale=new Vector3(60,60,1);
tallWall.GetComponent<Renderer>().material.color=new Color(.48f,.42f,.31f);
Physics.SyncTransforms();
Place(
home+Vector3.forward*6.8f);
yield return new WaitForSeconds(.4f);
aim.Move=Vector3.forward;
aim.Jump=true;
yield return ReviewActor("WallFinalRunSide"+pass,1.4f,new Vector3(4,1,-1.5f),null);
yield return ReviewActor("WallFinalRunRear"+pass,1.2f,new Vector3(.5f,1,-4),null);
// Diagonal input into the wall must keep the run going and the visual state at `Run`.
aim.Move=(Vector3.forward+Vector3.right).normalized;
yield return ReviewActor("WallFinalDiagonal"+pass,1.2f,new Vector3(3,2,-4),null);
Check("Wall_Final_Run_"+pass,actor.GetComponent<WallRun>().Running&&Visual.Find(actor).Current=="Run");
aim.Jump=false;
aim.Move=Vector3.zero;
// With jump and move released, the actor is expected to leave the wall.
yield return ReviewActor("WallFinalDetach"+pass,.8f,new Vector3(4,.7f,-2),null);
Check("Wall_Final_Detach_"+pass,!actor.GetComponent<WallRun>().Running);
UnityEngine.Object.Destroy(tallWall);
Place(
home);
yield return new WaitForSeconds(.5f);
GameObject curvedWall=UnityEngine.GameObject.CreatePrimitive(PrimitiveType.Cylinder);
curvedWall.name="Final curved wall";
curvedWall.layer=LayerIndex.world.intVal;
// A Unity cylinder primitive is 1 wide and 2 tall, so this scale gives radius 5 and height 30
// resting on home level, its near surface at z 1, close to the actor's start at z 0.1.
curvedWall.transform.position=home+new Vector3(0,15,6);
curvedWall.transform.localScale=new Vector3(10f,15,10);
curvedWall.GetComponent<Renderer>().material.color=new Color(.48f,.42f,.31f);
Place(
home+Vector3.forward*.1f);
yield return new WaitForSeconds(.4f);
Physics.SyncTransforms();
aim.Move=Vector3.forward;
aim.Jump=true;
yield return new WaitForSeconds(.5f);
WallRun wallRun=actor.GetComponent<WallRun>();
// The normal is sampled after 0.5 s; steering mostly sideways around the curve must turn it more
// than 10 degrees.
Vector3 startNormal=wallRun.Normal;
aim.Move=(Vector3.right+Vector3.forward*.15f).normalized;
yield return ReviewActor("WallFinalCurveSide"+pass,1,new Vector3(4,1,-3),null);
yield return ReviewActor("WallFinalCurveRear"+pass,.7f,new Vector3(.5f,1,-4),null);
Check("Wall_Final_Curve_"+pass,wallRun.Running&&Vector3.Angle(startNormal,wallRun.Normal)>10,"angle="+Vector3.Angle(startNormal,wallRun.Normal));
aim.Move=Vector3.zero;
yield return ReviewActor("WallFinalCurveHold"+pass,.7f,new Vector3(4,1,-3),null);
// With no move input while jump is held, the wall run must report `Standing`.
Check("Wall_Final_Curve_Hold_"+pass,wallRun.Standing);
aim.Jump=false;
UnityEngine.Object.Destroy(curvedWall);
Place(
home);
yield return new WaitForSeconds(.4f);
if(pass==0)
{
sage.End();
}
}
// Waits for sage mode from pass 1 to run out on its own.
while(sage.Active){
yield return new WaitForSeconds(.1f);
}
yield return new WaitForSeconds(.1f);
// C must be spent with 34 to 36 s of cooldown left, matching the C35 screenshot name.
Check("Final_Expiry_HUD_State",!actor.HasBuff(Plugin.SageBuff)&&special.stock==0&&special.cooldownRemaining>34&&special.cooldownRemaining<36,"C="+special.cooldownRemaining);
ScreenCapture.CaptureScreenshot(Path.Combine(evidence,"HUD_Expired_C35.png"));
yield return new WaitForEndOfFrame();
yield return new WaitForSeconds(.5f);
}
}
}
