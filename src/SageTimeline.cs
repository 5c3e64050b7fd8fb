using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
namespace JiraiyaMod{[DefaultExecutionOrder(1050)]public sealed class RasenganDelivery:MonoBehaviour{public const float ContactAt=.44f,NormalDespawn=.65f,SageDespawn=.62f,SagePeak=.42f,SageHoldEnd=.60f,ReleaseEnd=.74f,CollapseSeconds=.09f,SageRetracted=.53f,SageRecover=.22f,ReleaseSeconds=.15f;
 static readonly List<RasenganDelivery> active=new List<RasenganDelivery>();
 /// <summary>
 /// A negative releaseAt means the hold has not ended yet.
 /// </summary>
 bool exiting,gone,collapsing;float releaseAt=-1,baseScale=1;
 Transform[] poseBones;Quaternion[] peakRot,backRot;Vector3[] peakPos,backPos;
 float DespawnAt=>sage?SageDespawn:NormalDespawn;
 // the collapse starts a fixed number of seconds before the despawn point, but never before 46% of the windup
 public static float CollapseStart(float duration,bool sageForm)=>Mathf.Max(.46f,(sageForm?SageDespawn:NormalDespawn)-CollapseSeconds/Mathf.Max(duration,.001f));
 // sage clip time: follows the windup up to the peak, holds it, then eases back toward the retracted pose
 public static float SageClipTime(float t){return t<SagePeak?t:t<SageHoldEnd?SagePeak:Mathf.Lerp(SagePeak,SageRetracted,Mathf.SmoothStep(0,1,(t-SageHoldEnd)/SageRecover));}
 // snapshot the wind-up at the hold and at the rest, so the release can be blended between them
 void CachePoses(Animation player,AnimationState state){poseBones=Model.sage.GetComponentsInChildren<Transform>();int n=poseBones.Length;peakRot=new Quaternion[n];backRot=new Quaternion[n];peakPos=new Vector3[n];backPos=new Vector3[n];
  // Poses are sampled at the peak time and then the retracted time. The arrays stay index-aligned
  // with poseBones.
  state.time=SagePeak*state.length;player.Sample();
  for(int i=0;i<n;i++){peakRot[i]=poseBones[i].localRotation;peakPos[i]=poseBones[i].localPosition;}
  state.time=SageRetracted*state.length;player.Sample();
  for(int i=0;i<n;i++){backRot[i]=poseBones[i].localRotation;backPos[i]=poseBones[i].localPosition;}}
 /// <summary>
 /// r=0 is the peak pose and r=1 the retracted pose; destroyed bones are skipped.
 /// </summary>
 void BlendPoses(float r){if(poseBones==null)return;for(int i=0;i<poseBones.Length;i++)if(poseBones[i]){poseBones[i].localRotation=Quaternion.Slerp(peakRot[i],backRot[i],r);poseBones[i].localPosition=Vector3.Lerp(peakPos[i],backPos[i],r);}}
 public CharacterBody Body;public Visual Model;public Transform Hand;public float Duration;public bool Contacted{get;private set;}
 Transform shoulder,elbow;float started,radius;bool sage;
 public bool BallVisible=>!gone;
 public void Init(CharacterBody body,Visual model,float duration,bool sageForm=true)
 {Body=body;Model=model;Duration=Mathf.Max(.001f,duration);sage=sageForm;radius=sage?2.625f:NormalDespawn;started=Time.time;transform.SetParent(null,true);active.RemoveAll(x=>!x);var stale=active.Where(x=>x.Body==body).ToArray();for(int i=0;i<stale.Length;i++)Object.Destroy(stale[i].gameObject);active.Add(this);
  // First throws if no bone name ends with the expected suffix.
  var renderers=(sage?model.sage:model.normal).GetComponentsInChildren<Transform>();shoulder=renderers.First(t=>t.name.EndsWith(" r upperarm"));elbow=renderers.First(t=>t.name.EndsWith(" r forearm"));Hand=renderers.First(t=>t.name.EndsWith(" r hand"));transform.position=Hand.position;}
 public void Contact(){Contacted=true;GetComponent<RasenganLook>()?.Grind();}
 // a dissipated sage ball whose arm is already releasing stays until the blend ends; otherwise it goes at once
 public void Finish(bool committed){if(sage&&gone&&releaseAt>=0){exiting=true;return;}gameObject.SetActive(false);Object.Destroy(gameObject);}
 void OnDestroy(){active.Remove(this);}
 /// <summary>
 /// Only the children and spin go, and the object stays, so a sage arm blend can keep running after
 /// the ball has vanished.
 /// </summary>
 void Dissipate(){gone=true;RasenganVisuals.Implode(frozen,radius*baseScale);foreach(Transform child in transform)Object.Destroy(child.gameObject);var spin=GetComponent<ChakraSpin>();if(spin)Object.Destroy(spin);}
 Vector3 frozen;
 void LateUpdate()
 {
  // The ball belongs to the form it started in, so gaining or losing the sage buff ends it.
  if(!Body||!Body.healthComponent.alive||!Model||Model.Dying||Body.HasBuff(Plugin.SageBuff)!=sage){Object.Destroy(gameObject);return;}
  // Duration is floored at .001 in Init, so t never divides by zero.
  var aim=Combat.Aim(Body).normalized;float t=Mathf.Clamp01((Time.time-started)/Duration);
  // the thrust reaches full extension at the contact point
  float thrust=Mathf.SmoothStep(0,1,t/ContactAt);
  // the sage ball grows in over the first third of the windup
  float scale=sage?Mathf.SmoothStep(.16f,1,Mathf.Clamp01(t/.32f)):1;
  if(sage){
   // sample the sage clip while it plays: follow the windup, hold at the peak, then blend back to the rest pose once released
   var player=Model.sage.Player;var apName=Media.Clip("Sage_Combo4");var ap=player?player[apName]:null;
   // Drive the clip only while Sage_Combo4 is current and dominant, and not once Finish has asked
   // for an exit.
   bool own=!exiting&&ap!=null&&Model.sage.Current=="Sage_Combo4"&&ap.enabled&&ap.weight>.5f;
   // Between the peak and the hold end, SageClipTime returns the peak, so the pose holds.
   if(own&&t<SageHoldEnd){ap.time=SageClipTime(t)*ap.length;player.Sample();}
   // the hold ends when the windup passes its end; the poses are captured once at that moment
   if(own&&releaseAt<0&&t>=SageHoldEnd){releaseAt=Time.time;CachePoses(player,ap);}
   // blend back over the recover share of the windup, taking at least 0.2 s
   float release=releaseAt<0?0:Mathf.SmoothStep(0,1,(Time.time-releaseAt)/Mathf.Max(.2f,SageRecover*Duration));
   // Speed 0 stops the clip advancing past the retracted time, and the blended bones then replace
   // the sampled pose.
   if(own&&releaseAt>=0){ap.time=SageRetracted*ap.length;ap.speed=0;BlendPoses(release);}
   // Release runs over max(.2, .22×Duration) seconds, so Duration 2 gives .44 s; the IK weight
   // fades as it rises.
   float reach=1-release;
   if(reach>0)Reach(aim,thrust,reach);else if(gone){Object.Destroy(gameObject);return;}
  }
  else if(gone){Object.Destroy(gameObject);return;}
  // A dissipated sage ball still drives the arm above but no longer places the ball.
  if(gone)return;
  // the ball sits ahead of the hand: a full radius for sage, a smaller offset otherwise
  var position=sage?Hand.position+aim*(radius*scale):Hand.position+aim*(radius*.20f);
  // keep the sage ball above the ground beneath it
  if(sage){float half=radius*scale*.9f;if(Physics.Raycast(position+Vector3.up*half*2,Vector3.down,out var standing,half*4,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))position.y=Mathf.Max(position.y,standing.point.y+half);}
  // follow the hand until the collapse starts
  float collapseStart=CollapseStart(Duration,sage);
  if(t<collapseStart){transform.position=position;transform.localScale=Vector3.one*scale;return;}
  // then freeze the ball in place, let it swell briefly and shrink before it dissipates
  if(!collapsing){collapsing=true;frozen=position;baseScale=scale;}
  // Progress from the collapse start to the despawn point. For sage with Duration 1, the span is
  // .53 to .62, so t=.575 gives s=.5.
  float s=Mathf.Clamp01((t-collapseStart)/Mathf.Max(.001f,DespawnAt-collapseStart));
  transform.position=frozen;
  // Swell to 1.18 over the first 35%, then shrink. The divisor .65 equals 1-.35, so the factor
  // reaches exactly 0 at s=1 and is continuous at s=.35.
  float factor=s<.35f?Mathf.Lerp(1,1.18f,Mathf.SmoothStep(0,1,s/.35f)):1.18f*(1-Mathf.Pow((s-.35f)/NormalDespawn,1.6f));
  // Floor the scale so it never reaches zero.
  transform.localScale=Vector3.one*baseScale*Mathf.Max(.001f,factor);
  // Once dissipated, the next frame destroys a normal ball; a sage ball waits for the arm blend.
  if(s>=1)Dissipate();
 }
 // Two-bone IK on the right arm toward the thrust point, keeping the bone lengths; weight blends it over the animated pose.
 void Reach(Vector3 aim,float thrust,float weight)
 {
  float upper=Vector3.Distance(shoulder.position,elbow.position),fore=Vector3.Distance(elbow.position,Hand.position);
  // Blend from a rest point near the shoulder to 97% of the full arm length along the aim, so the
  // arm stops just short of straight.
  var toTarget=shoulder.position+Vector3.Lerp(Model.Presentation.right*.25f+aim*.12f-Vector3.up*.12f,aim*(upper+fore)*.97f,thrust)-shoulder.position;
  // Clamp the reach so the two bones can always form a triangle, never fully straight or fully
  // folded.
  float reach=Mathf.Clamp(toTarget.magnitude,Mathf.Abs(upper-fore)+.01f,upper+fore-.01f);
  // The elbow bends toward the character's right and slightly down, taken perpendicular to the
  // reach axis.
  var axis=toTarget.normalized;var forward=Vector3.ProjectOnPlane(Model.Presentation.right-Vector3.up*.3f,axis).normalized;
  // Law of cosines: along is the elbow's distance along the shoulder-to-target axis and height its
  // offset from it. With upper=.3, fore=.3 and reach=.5, along=.25 and height≈.166.
  float along=(upper*upper-fore*fore+reach*reach)/(2*reach),height=Mathf.Sqrt(Mathf.Max(0,upper*upper-along*along));
  var goal=shoulder.position+axis*along+forward*height;
  // The shoulder turns first, so the elbow step below measures from the moved elbow. Slerping from
  // identity by weight leaves the animated pose untouched at weight 0.
  shoulder.rotation=Quaternion.Slerp(Quaternion.identity,Quaternion.FromToRotation(elbow.position-shoulder.position,goal-shoulder.position),weight)*shoulder.rotation;
  // Point the forearm at the target, which sits at the clamped reach along the axis.
  elbow.rotation=Quaternion.Slerp(Quaternion.identity,Quaternion.FromToRotation(Hand.position-elbow.position,shoulder.position+axis*reach-elbow.position),weight)*elbow.rotation;
 }
}
// Shared checks for the Sage charge: whether the body is disabled by a freeze, stun or shock, and whether it stands still.
public static class SageCharge{
 public static bool Disabled(CharacterBody b)
 {
  // A missing body or health component is treated as not disabled.
  if(!b||!b.healthComponent)return false;
  if(b.healthComponent.isInFrozenState)return true;
  var machine=EntityStateMachine.FindByCustomName(b.gameObject,"Body");var s=machine?machine.state:null;
  return s is EntityStates.StunState||s is EntityStates.FrozenState||s is EntityStates.ShockState;
 }
 // dead, disabled, airborne (unless standing on a wall), steering or still moving all disqualify
 public static bool Still(CharacterBody b){
  if(!b||!b.healthComponent||!b.healthComponent.alive||Disabled(b))return false;
  var motor=b.characterMotor;var walk=b.GetComponent<WallRun>();
  bool standing=walk&&walk.ViewStanding;
  if(!motor||!motor.isGrounded){ if(!standing)return false; }
  // Any move input above .1 in length counts as steering.
  if(b.inputBank&&b.inputBank.moveVector.sqrMagnitude>.01f)return false;
  var remote=JiraiyaRemoteMotion.For(b);
  var v=remote?remote.Velocity:Vector3.zero;
  // On a wall the full speed counts; on the ground only horizontal speed does. With no remote
  // motion, the speed reads zero.
  float speed=standing?v.magnitude:new Vector2(v.x,v.z).magnitude;return speed<StillSpeed;
 }
 public static float StillSpeed=.5f;
 public static void Log(string what,CharacterBody b,float progress,float age){Plugin.Instance?.Log.LogInfo("SAGE_CHARGE "+what+" progress="+progress.ToString("0.000")+" stateAge="+age.ToString("0.000")+" now="+SageController.Now.ToString("0.000")+" server="+UnityEngine.Networking.NetworkServer.active+" authority="+(b&&RoR2.Util.HasEffectiveAuthority(b.gameObject)));}
}
// Entered when the charge completes: the server begins the form, and the authority returns to the main state.
public sealed class SageBegin:EntityStates.BaseState{public override void OnEnter(){base.OnEnter();var controller=GetComponent<SageController>();if(UnityEngine.Networking.NetworkServer.active&&controller)controller.Begin();SageChargeEnd.MarkComplete(characterBody);SageCharge.Log("activate",characterBody,2.5f,0);if(isAuthority)outer.SetNextStateToMain();}public override EntityStates.InterruptPriority GetMinimumInterruptPriority()=>EntityStates.InterruptPriority.Death;}
// Resolves the end of a charge on the next frame (or when removed): a completed charge finishes the sequence
// and the bar, anything else cancels them.
public sealed class SageChargeEnd:UnityEngine.MonoBehaviour
{
 SageTransform seq;SummonActor guard;SageChargeBar bar;bool completed,resolved;float progress;CharacterBody body;
 /// <summary>
 /// A done charge resolves at once and a missing body cancels at once. Otherwise a watcher waits a
 /// frame so an activation in the same frame can mark it complete.
 /// </summary>
 public static void Schedule(CharacterBody b,SageTransform s,SummonActor g,SageChargeBar bar,bool done,float progress)
 {
  if(done){if(s)s.Finish(true);if(bar)bar.Complete();return;}
  if(!b){if(s)s.Finish(false);if(bar)bar.Cancel();return;}
  var watcher=b.gameObject.AddComponent<SageChargeEnd>();watcher.body=b;watcher.seq=s;watcher.guard=g;watcher.bar=bar;watcher.progress=progress;
 }
 // Called on activation so a pending watcher resolves as a completion rather than a cancel.
 public static void MarkComplete(CharacterBody b){if(b)foreach(var w in b.GetComponents<SageChargeEnd>())w.completed=true;}
 /// <summary>
 /// OnDestroy then calls Resolve again, and the resolved flag makes that a no-op.
 /// </summary>
 void LateUpdate(){Resolve();Object.Destroy(this);}
 void OnDestroy(){Resolve();}
 void Resolve()
 {
  if(resolved)return;resolved=true;
  if(completed){if(seq)seq.Finish(true);if(bar)bar.Complete();return;}
  if(seq)seq.Finish(false);if(bar)bar.Cancel();
  // a cancelled charge removes its guard, unless a freeze interrupted it
  if(UnityEngine.Networking.NetworkServer.active&&guard&&!SageCharge.Disabled(body))UnityEngine.Networking.NetworkServer.Destroy(guard.gameObject);
  SageCharge.Log(SageCharge.Disabled(body)?"interrupted-by-freeze (resumes)":"cancelled",body,progress,0);
 }
}
// Holds a paused charge through a freeze and restarts it from the same progress once the body is free and the
// weapon is idle; it lapses after 15 s.
public sealed class SageResume:UnityEngine.MonoBehaviour
{
 float progress,until;CharacterBody body;SageChargeBar bar;bool handedOver;
 /// <summary>
 /// There is only one per body. Re-arming overwrites the progress and restarts the 15 s window on
 /// fixed time.
 /// </summary>
 public static void Arm(CharacterBody b,float p,SageChargeBar bar){if(!b)return;var r=b.GetComponent<SageResume>()??b.gameObject.AddComponent<SageResume>();r.body=b;r.progress=p;r.bar=bar;r.until=UnityEngine.Time.fixedTime+15f;SageCharge.Log("paused-by-freeze",b,p,0);}
 // cancel the bar unless the charge was handed back to the prepare state
 void OnDestroy(){if(bar&&!handedOver)bar.Cancel();}
 void FixedUpdate()
 {
  if(!body||!body.healthComponent.alive||UnityEngine.Time.fixedTime>until){Object.Destroy(this);return;}
  // Progress is out of 2.5, so 1.0 shows a 40% bar. Setting it each tick also keeps the bar's .35
  // s timeout from cancelling it.
  if(bar)bar.Set(progress/2.5f,true,true);
  if(SageCharge.Disabled(body))return;
  // Wait until the weapon machine sits in its main state.
  var weapon=EntityStateMachine.FindByCustomName(gameObject,"Weapon");if(!weapon||weapon.state==null||weapon.state.GetType()!=weapon.mainStateType.stateType)return;
  // Once the weapon is idle this component always goes. Without a hand-over, OnDestroy cancels the
  // bar.
  var ctrl=GetComponent<SageController>();if(ctrl&&!ctrl.Active&&!ctrl.Preparing){weapon.SetNextState(new SagePrepare{resumeFrom=progress});handedOver=true;}Object.Destroy(this);
 }
}
/// <summary>A charge bar on the owner's HUD below the crosshair. It fills orange while charging, dims while
/// paused and flashes white when the charge completes.</summary>
public sealed class SageChargeBar:UnityEngine.MonoBehaviour
{
 // sits below the crosshair, clear of the level bar
 public static float OffsetY=-74f;
 public static float Width=210f,Height=10f;
 // the bar fades to half opacity while paused
 public static float PausedAlpha=.5f;
 // orange fill with a light gold shine; a muted fill while paused
 public static readonly UnityEngine.Color Orange=new UnityEngine.Color(1f,.5f,.15f);
 public static readonly UnityEngine.Color Light=new UnityEngine.Color(1f,.78f,.42f);
 public static readonly UnityEngine.Color PausedFill=new UnityEngine.Color(.62f,.50f,.40f);
 UnityEngine.UI.Image fill,shine;UnityEngine.RectTransform fillRect;TMPro.TextMeshProUGUI label;UnityEngine.CanvasGroup group;
 float value,lastSet;bool paused,disabled,ending;float endAt=-1f,flashAt=-1f;
 public static SageChargeBar Show(CharacterBody b)
 {
  // The last HUD targeting this body wins. With no such HUD, no bar is shown.
  if(!b)return null;RoR2.UI.HUD hud=null;foreach(var h in RoR2.UI.HUD.readOnlyInstanceList)if(h&&h.targetBodyObject==b.gameObject)hud=h;if(!hud)return null;
  // A live bar is reused, and one that is already ending is replaced.
  foreach(var existing in hud.GetComponentsInChildren<SageChargeBar>(true)){if(existing.ending)Object.Destroy(existing.gameObject);else return existing;}
  var root=hud.mainContainer?hud.mainContainer.transform:hud.transform;
  var go=new UnityEngine.GameObject("Jiraiya Sage charge bar",typeof(UnityEngine.RectTransform));go.transform.SetParent(root,false);go.layer=root.gameObject.layer;
  var rt=(UnityEngine.RectTransform)go.transform;rt.anchorMax=rt.anchorMin=new UnityEngine.Vector2(.5f,.5f);rt.pivot=new UnityEngine.Vector2(.5f,.5f);rt.anchoredPosition=new UnityEngine.Vector2(0,OffsetY);rt.sizeDelta=new UnityEngine.Vector2(Width,Height);
  // The bar never takes input and starts invisible, fading in through Update.
  var bar=go.AddComponent<SageChargeBar>();bar.group=go.AddComponent<UnityEngine.CanvasGroup>();bar.group.blocksRaycasts=false;bar.group.interactable=false;bar.group.alpha=0;
  var back=Rect(go.transform,"back",new UnityEngine.Color(0,0,0,.62f),UnityEngine.Vector2.zero,UnityEngine.Vector2.one,new UnityEngine.Vector2(-2,-2),new UnityEngine.Vector2(2,2));
  var outline=back.gameObject.AddComponent<UnityEngine.UI.Outline>();outline.effectColor=new UnityEngine.Color(.25f,.12f,.03f,.9f);outline.effectDistance=new UnityEngine.Vector2(1,-1);
  // The fill is anchored to the left edge, and Update drives anchorMax.x from the value.
  bar.fill=Rect(go.transform,"fill",Orange,UnityEngine.Vector2.zero,new UnityEngine.Vector2(0,1),UnityEngine.Vector2.zero,UnityEngine.Vector2.zero);bar.fillRect=bar.fill.rectTransform;
  // The shine covers the top 45% of the fill and, as a child, follows its width.
  bar.shine=Rect(bar.fill.transform,"shine",new UnityEngine.Color(Light.r,Light.g,Light.b,.85f),new UnityEngine.Vector2(0,.55f),UnityEngine.Vector2.one,UnityEngine.Vector2.zero,UnityEngine.Vector2.zero);
  var labelGo=new UnityEngine.GameObject("label",typeof(UnityEngine.RectTransform));labelGo.transform.SetParent(go.transform,false);
  var lrt=(UnityEngine.RectTransform)labelGo.transform;lrt.anchorMin=new UnityEngine.Vector2(0,0);lrt.anchorMax=new UnityEngine.Vector2(1,0);lrt.pivot=new UnityEngine.Vector2(.5f,1);lrt.anchoredPosition=new UnityEngine.Vector2(0,-4);lrt.sizeDelta=new UnityEngine.Vector2(80,20);
  bar.label=labelGo.AddComponent<TMPro.TextMeshProUGUI>();
  // reuse the host HUD's own font asset
  var font=hud.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).Select(x=>x.font).FirstOrDefault(x=>x);
  if(font)bar.label.font=font;
  bar.label.fontSize=15;bar.label.fontStyle=TMPro.FontStyles.Bold;bar.label.alignment=TMPro.TextAlignmentOptions.Center;bar.label.raycastTarget=false;bar.label.color=Light;
  bar.label.outlineColor=UnityEngine.Color.black;bar.label.outlineWidth=.2f;bar.label.enableWordWrapping=false;
  bar.label.text="SAGE MODE";
  bar.lastSet=UnityEngine.Time.time;return bar;
 }
 static UnityEngine.UI.Image Rect(UnityEngine.Transform parent,string name,UnityEngine.Color c,UnityEngine.Vector2 aMin,UnityEngine.Vector2 aMax,UnityEngine.Vector2 oMin,UnityEngine.Vector2 oMax)
 { var go=new UnityEngine.GameObject(name,typeof(UnityEngine.RectTransform));go.transform.SetParent(parent,false);var rt=(UnityEngine.RectTransform)go.transform;rt.anchorMin=aMin;rt.anchorMax=aMax;rt.offsetMin=oMin;rt.offsetMax=oMax;var img=go.AddComponent<UnityEngine.UI.Image>();img.color=c;img.raycastTarget=false;return img; }
 /// <summary>
 /// After Complete or Cancel, further updates are ignored.
 /// </summary>
 public void Set(float v,bool isPaused,bool isDisabled=false){if(ending)return;value=UnityEngine.Mathf.Clamp01(v);paused=isPaused;disabled=isDisabled;lastSet=UnityEngine.Time.time;}
 /// <summary>
 /// Whichever of Complete or Cancel comes first decides the ending.
 /// </summary>
 public void Complete(){if(ending)return;ending=true;value=1;paused=false;flashAt=UnityEngine.Time.time;endAt=UnityEngine.Time.time+.45f;}
 public void Cancel(){if(ending)return;ending=true;endAt=UnityEngine.Time.time+.2f;}
 void Update()
 {
  // A bar that hears no Set for .35 s cancels itself.
  if(!ending&&UnityEngine.Time.time-lastSet>.35f)Cancel();
  fillRect.anchorMax=new UnityEngine.Vector2(value,1);
  // The flash falls from 1 to 0 over .25 s and pulls the fill at most 70% toward white.
  float flash=flashAt<0?0:UnityEngine.Mathf.Clamp01(1-(UnityEngine.Time.time-flashAt)/.25f);
  fill.color=UnityEngine.Color.Lerp(paused?PausedFill:Orange,UnityEngine.Color.white,flash*.7f);
  shine.color=paused?new UnityEngine.Color(.8f,.72f,.62f,.55f):new UnityEngine.Color(Light.r,Light.g,Light.b,.85f);
  label.text=disabled?"PAUSED":paused?"STAND STILL":"SAGE MODE";label.color=paused?new UnityEngine.Color(.85f,.80f,.75f):Light;
  // While ending, the target alpha falls over the final .30 s after a completion or the final .20
  // s after a cancel. A completion holds full opacity for its first .15 s.
  float targetAlpha=ending?UnityEngine.Mathf.Clamp01((endAt-UnityEngine.Time.time)/(flashAt>=0?.30f:.20f)):paused?PausedAlpha:1f;
  // Unscaled time keeps the fade moving at the same rate when the time scale changes.
  group.alpha=UnityEngine.Mathf.MoveTowards(group.alpha,targetAlpha,UnityEngine.Time.unscaledDeltaTime*(ending?8f:6f));
  if(ending&&UnityEngine.Time.time>=endAt)Destroy(gameObject);
 }
}
// Marker component that records the body it belongs to.
public sealed class SageBuffSource:UnityEngine.MonoBehaviour{public CharacterBody Body;}
}
