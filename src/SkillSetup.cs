/*
 * Builds the character's skill definitions and slot families, then runs Sage Mode and summon
 * bookkeeping while the body lives. Build turns each technique into a SkillDef through Make and
 * binds them to the four standard slots and two extra slots through Assign. Fire, FrogKata,
 * Inferno and Song are never bound to a family and only appear as overrides. SageController keeps
 * the Sage timer and the Oil/Fire toggle on the server, swaps slot overrides through Refresh, and
 * replicates its state and the Sage slot's charge to clients. It also carries that charge across
 * respawns through a SageCarry on the master. SummonOwner spawns and replaces the Gamabunta and
 * Gamakichi actors and charges the Gamabunta slot itself.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using System.Reflection;
using UnityEngine;
using ViewablesCatalog = RoR2.ViewablesCatalog;
namespace JiraiyaMod{public static class SkillSetup{
/// <summary>
/// Build assigns these once. SageController.Refresh reads FrogKata, Inferno, Song, Needle and Fire
/// when it swaps overrides.
/// </summary>
public static SkillDef Primary,Oil,Fire,Leap,Lion,Bunta,Sage,FrogKata,Inferno,Song,Needle;
/// <summary>
/// Needs a SkillLocator already on the body. SageController and SummonOwner look up the
/// ExtraSkillLocator added here, so they depend on this having run on the same body.
/// </summary>
public static void Build(GameObject body){
// Zero cooldown, held input (press false) and no stock spent let the combo repeat for as long as
// the button is held.
Primary=Make("primary","Toad Sage Taijutsu","Chain a palm, sweeping kick and hair strike into a 900% Rasengan finisher.",typeof(Combo),0,false);Primary.stockToConsume=0;
Oil=Make("oil","Toad Oil Bombs","Launch two oil bombs. Coat enemies and terrain in oil. The next successful volley becomes Flame Bombs.",typeof(Volley),2,true);
Fire=Make("fire","Flame Bombs","Launch two flame bombs. Ignite oiled enemies and nearby oil patches into burning ground. The next successful volley becomes Oil Bombs.",typeof(Volley),2,true);
Leap=Make("leap","Gamakichi","Launch upward and forward. Gamakichi remains for 7.85s, defending the 15m area around its first landing with repeated hopping attacks.",typeof(GamakichiLeap),8,true);
Lion=Make("hair","Wild Lion's Mane","Extend animated hair up to 29m toward foes, restraining and gathering ordinary enemies. Stagger large bosses without dragging them.",typeof(Hair),12,true);
// Activation spends nothing. SummonOwner.Pay and SageController.Begin remove the stock themselves,
// and only after a placement or an entry succeeds, so a rejected cast keeps its charge.
Bunta=Make("bunta","Summoning: Gamabunta","Call Gamabunta for a crushing arrival, an enormous oil barrage, and a sweeping tanto strike. One active summon; unusable placement costs nothing.",typeof(GamabuntaCast),43,true);Bunta.stockToConsume=0;
Sage=Make("sage","Sage Mode","Stand still to channel a 2.5s transformation while Gamaken stands guard and Fukasaku and Shima arrive. You can move with the seal held, but the charge only builds while standing still; press again to cancel. Gain the Sage kit and +30% base movement speed for 45s. Ignore ordinary fall damage while active. Combat skills refresh once on entry. The separate 80s recovery starts when Sage activates.",typeof(SagePrepare),80,true);Sage.stockToConsume=0;
FrogKata=Make("kata","Frog Kata","Three powerful strikes ending in a colossal 1100% Giant Rasengan.",typeof(Combo),0,false);FrogKata.stockToConsume=0;
// Any lets other skills cut into the basic combos at any point, while Make leaves every other def
// at Skill.
Primary.interruptPriority=InterruptPriority.Any;FrogKata.interruptPriority=InterruptPriority.Any;
Inferno=Make("goemon","Sage Art: Goemon","Jiraiya's oil, Fukasaku's wind and Shima's fire combine into an enormous inferno, scorching airborne foes and leaving burning ground.",typeof(Goemon),12,true);
Needle=Make("needle","Needle Jizō","Envelop yourself in hardened hair, greatly reducing incoming damage and impaling nearby enemies. Hold the defense for a devastating final spike eruption, or reactivate to unleash Needle Hell, a sustained, aimable barrage of hair needles. Needle Hell can be cancelled with Sprint or another activation. In Sage Mode, R becomes Sage Art: Kebari Senbon, an instant, piercing needle barrage with no cocoon.",typeof(NeedleJizo),NeedleSkill.Cooldown,true);
Song=Make("song","Demonic Illusion: Frog Song","Ma and Pa chant, then immobilize ordinary enemies in a 35m sphere. Bosses are heavily slowed.",typeof(FrogSong),16,true);
SkillLocator locator=body.GetComponent<SkillLocator>();
locator.passiveSkill.enabled=true;locator.passiveSkill.skillNameToken="JIRAIYA_PASSIVE";locator.passiveSkill.skillDescriptionToken="JIRAIYA_PASSIVE_DESC";locator.passiveSkill.icon=Media.Icon("portrait");
LanguageAPI.Add("JIRAIYA_PASSIVE","Legendary Toad Sage");LanguageAPI.Add("JIRAIYA_PASSIVE_DESC","Double jump. Hold Space to run or stand on walls; release to detach. Oil from every technique shares the same ignition system. X summons Gamabunta; C prepares Sage Mode. Extra skills are remappable in controls.");
// The index only names the family, so JiraiyaFamily0 through JiraiyaFamily5 are used. Special gets
// Lion as its default and Needle as its second variant, and Refresh checks this when deciding
// whether Sage swaps in Song.
Assign(locator.primary,Primary,0);Assign(locator.secondary,Oil,1);Assign(locator.utility,Leap,2);Assign(locator.special,Lion,3,Needle);
ExtraSkillSlots.ExtraSkillLocator extra=body.AddComponent<ExtraSkillSlots.ExtraSkillLocator>();
extra.extraFirst=body.AddComponent<GenericSkill>();extra.extraSecond=body.AddComponent<GenericSkill>();
// extraFirst is the Gamabunta slot and extraSecond the Sage slot. SummonOwner and SageController
// reach them through these two fields.
Assign(extra.extraFirst,Bunta,4);Assign(extra.extraSecond,Sage,5);
// The callbacks put the voice families and defs into the same Plugin lists that Make and Assign
// fill.
VoiceLoadout.Register(body,"JIRAIYA",Media.Icon("voice_jp"),Media.Icon("voice_en"),family=>{
    Plugin.Families.Add(family);
},skill=>Plugin.Skills.Add(skill));
}
/// <summary>
/// Every def starts with one stock that recharges one at a time on the Weapon state machine, with
/// the timer starting on use rather than on skill end. Callers adjust fields after it returns. For
/// example, key "goemon" gives the name Jiraiya_goemon, the tokens JIRAIYA_GOEMON and
/// JIRAIYA_GOEMON_DESC, and the icon skill_goemon.
/// </summary>
static SkillDef Make(string key,string title,string description,System.Type state,float cooldown,bool press=true){SkillDef d;
// Only the keys "sage" and "needle" get subclasses. SageSkillDef refuses to run or show ready
// while Sage is active or preparing.
if(key=="sage")d=ScriptableObject.CreateInstance<SageSkillDef>();else if(key=="needle")d=ScriptableObject.CreateInstance<NeedleSkillDef>();else d=ScriptableObject.CreateInstance<SkillDef>();
d.name=d.skillName="Jiraiya_"+key;d.skillNameToken="JIRAIYA_"+key.ToUpperInvariant();d.skillDescriptionToken=d.skillNameToken+"_DESC";d.icon=Media.Icon("skill_"+key);d.activationState=new SerializableEntityStateType(state);d.activationStateMachineName="Weapon";d.baseRechargeInterval=cooldown;d.baseMaxStock=1;d.rechargeStock=1;d.requiredStock=1;d.stockToConsume=1;d.fullRestockOnAssign=false;d.resetCooldownTimerOnUse=false;d.beginSkillCooldownOnSkillEnd=false;d.isCombatSkill=true;d.mustKeyPress=press;d.interruptPriority=InterruptPriority.Skill;d.cancelSprintingOnActivation=false;LanguageAPI.Add(d.skillNameToken,title);LanguageAPI.Add(d.skillDescriptionToken,description);Plugin.Skills.Add(d);return d;}
/// <summary>
/// With alt set, the family has two variants, the default first. The family is written into
/// GenericSkill's non-public _skillFamily field by reflection.
/// </summary>
static void Assign(GenericSkill s,SkillDef d,int i,SkillDef alt=null){SkillFamily f=ScriptableObject.CreateInstance<SkillFamily>();f.name="JiraiyaFamily"+i;f.variants=alt==null?new SkillFamily.Variant[]{new SkillFamily.Variant{skillDef=d,viewableNode=new ViewablesCatalog.Node(d.skillName,false,null)}}:new SkillFamily.Variant[]{new SkillFamily.Variant{skillDef=d,viewableNode=new ViewablesCatalog.Node(d.skillName,false,null)},new SkillFamily.Variant{skillDef=alt,viewableNode=new ViewablesCatalog.Node(alt.skillName,false,null)}};typeof(GenericSkill).GetField("_skillFamily",BindingFlags.Instance|BindingFlags.NonPublic).SetValue(s,f);Plugin.Families.Add(f);}
}public sealed class SageSkillDef:SkillDef{public override bool CanExecute(GenericSkill s){var c=s.GetComponent<SageController>();return c&&!c.Active&&!c.Preparing&&base.CanExecute(s);}public override bool IsReady(GenericSkill s){var c=s.GetComponent<SageController>();return c&&!c.Active&&!c.Preparing&&base.IsReady(s);}}
/// <summary>
/// Lives on the master, so the Sage slot's charge outlives the body. pending marks a snapshot that
/// no new body has applied yet.
/// </summary>
public sealed class SageCarry:MonoBehaviour{public int stock;public float recharge,interval,savedAt;public bool pending;}
public sealed class SageController:UnityEngine.Networking.NetworkBehaviour{
/// <summary>
/// An EndAt of 0 means Sage is off. ReadyAt is only set, serialized and logged here.
/// </summary>
public float EndAt,ReadyAt;public bool FireNext;
/// <summary>
/// entrySerial counts Sage entries, and refilledSerial remembers the last one refilled, so each
/// machine refills once per entry. landingSerial lets clients replay impacts. The remote fields
/// hold the last replicated Sage charge until FixedUpdate applies it.
/// </summary>
CharacterBody body;bool overrides,songSet,shownFire;uint entrySerial,refilledSerial,landingSerial;bool cooldownSaved;bool restoreChecked;float restoreAt;bool pendingCooldown;int remoteStock;float remoteRecharge,remoteInterval,remoteAt;
/// <summary>
/// Uses the run's fixed timestamp when a run exists, so times written on the server can be compared
/// on clients.
/// </summary>
public static float Now=>RoR2.Run.instance?(float)Run.FixedTimeStamp.now.t:Time.fixedTime;
/// <summary>
/// Plays the impact locally and marks the object dirty. Clients notice the changed landingSerial in
/// OnDeserialize and play it too.
/// </summary>
public void HeavyLanding(){landingSerial++;(GetComponent<SageLanding>()??gameObject.AddComponent<SageLanding>()).Impact();SetDirtyBit(1u);}
public bool Active=>EndAt>Now&&body&&body.healthComponent.alive;
public GenericSkill SageSlot=>GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraSecond;
void Awake(){body=GetComponent<CharacterBody>();}
/// <summary>
/// Both the server restore and the client charge update wait until 0.12s after Start.
/// </summary>
void Start(){restoreAt=Time.fixedTime+.12f;}
public bool Preparing;
/// <summary>
/// Runs once on the server. Saved progress is rescaled to the current interval and then time since
/// the save is added. Example: saved 40 of 80, current 80, saved 50s ago, gives progress 90 and
/// extra 1, so stock rises by one (capped at maxStock) and the stopwatch becomes 10, or 0 if full.
/// </summary>
void RestoreCooldown(){if(!UnityEngine.Networking.NetworkServer.active||restoreChecked||Time.fixedTime<restoreAt||!body.master)return;restoreChecked=true;var stored=body.master.GetComponent<SageCarry>();if(stored&&stored.pending){float interval=Mathf.Max(.01f,SageSlot.finalRechargeInterval);float progress=stored.recharge/Mathf.Max(.01f,stored.interval)*interval+Mathf.Max(0,Now-stored.savedAt);int extra=Mathf.FloorToInt(progress/interval);SageSlot.stock=Mathf.Min(SageSlot.maxStock,stored.stock+extra);SageSlot.rechargeStopwatch=SageSlot.stock>=SageSlot.maxStock?0:progress-extra*interval;stored.pending=false;SetDirtyBit(1u);}}
/// <summary>
/// Runs at most once per controller, on death or on disable, and creates the SageCarry on the
/// master if it is missing.
/// </summary>
void SaveCooldown(){if(cooldownSaved||!UnityEngine.Networking.NetworkServer.active||!body||!body.master||!GetComponent<ExtraSkillSlots.ExtraSkillLocator>())return;cooldownSaved=true;var stored=body.master.GetComponent<SageCarry>()??body.master.gameObject.AddComponent<SageCarry>();stored.stock=SageSlot.stock;stored.recharge=SageSlot.rechargeStopwatch;stored.interval=SageSlot.finalRechargeInterval;stored.savedAt=Now;stored.pending=true;}
/// <summary>
/// Outside Sage, each committed volley flips the secondary between Oil and Fire. During Sage the
/// toggle stays frozen.
/// </summary>
public void CommitVolley(){if(!UnityEngine.Networking.NetworkServer.active||Active)return;FireNext=!FireNext;SetDirtyBit(1u);Refresh();}
/// <summary>
/// Spends the Sage stock here because the def consumes none. With maxStock 1 and stock 1 the slot
/// was full, so the stopwatch resets and the 80s recharge starts now. FireNext resets so Oil
/// returns after Sage.
/// </summary>
public void Begin(){if(!UnityEngine.Networking.NetworkServer.active||Active||!body.healthComponent.alive||SageSlot.stock<1)return;Voice.Play(body,24);FireNext=false;EndAt=Now+45;ReadyAt=Now+80;bool full=SageSlot.stock>=SageSlot.maxStock;SageSlot.stock=Mathf.Max(0,SageSlot.stock-1);if(full)SageSlot.rechargeStopwatch=0;body.AddBuff(Plugin.SageBuff);entrySerial++;Refresh();RefillEntry();SetDirtyBit(1u);Plugin.Instance.Log.LogInfo("SAGE_BEGIN activeEnd="+EndAt+" nominalReady="+ReadyAt);}
/// <summary>
/// Skips the Sage slot (extraSecond). The serial guard makes the server call in Begin and the
/// authority call in OnDeserialize refill only once per entry.
/// </summary>
void RefillEntry(){if(entrySerial==0||refilledSerial==entrySerial||!Active)return;refilledSerial=entrySerial;var s=body.skillLocator;foreach(var skill in new[]{s.primary,s.secondary,s.utility,s.special,GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraFirst}){skill.stock=skill.maxStock;skill.rechargeStopwatch=0;}}
/// <summary>
/// The overrides flag keeps set and unset paired. Inferno uses Replacement priority so it outranks
/// the Contextual Fire override. The Fire swap saves and restores the secondary's stock and
/// stopwatch, so switching between Oil and Fire keeps the current charge and cooldown progress.
/// </summary>
void Refresh(){if(!body||!body.skillLocator)return;var s=body.skillLocator;if(Active&&!overrides){s.primary.SetSkillOverride(this,SkillSetup.FrogKata,GenericSkill.SkillOverridePriority.Contextual);s.secondary.SetSkillOverride(this,SkillSetup.Inferno,GenericSkill.SkillOverridePriority.Replacement);songSet=s.special.baseSkill!=SkillSetup.Needle;if(songSet)s.special.SetSkillOverride(this,SkillSetup.Song,GenericSkill.SkillOverridePriority.Contextual);overrides=true;}if(!Active&&overrides){s.primary.UnsetSkillOverride(this,SkillSetup.FrogKata,GenericSkill.SkillOverridePriority.Contextual);s.secondary.UnsetSkillOverride(this,SkillSetup.Inferno,GenericSkill.SkillOverridePriority.Replacement);if(songSet)s.special.UnsetSkillOverride(this,SkillSetup.Song,GenericSkill.SkillOverridePriority.Contextual);songSet=false;overrides=false;}if(FireNext!=shownFire){int stock=s.secondary.stock;float cooldown=s.secondary.rechargeStopwatch;if(FireNext)s.secondary.SetSkillOverride(this,SkillSetup.Fire,GenericSkill.SkillOverridePriority.Contextual);else s.secondary.UnsetSkillOverride(this,SkillSetup.Fire,GenericSkill.SkillOverridePriority.Contextual);shownFire=FireNext;s.secondary.stock=stock;s.secondary.rechargeStopwatch=cooldown;}}
/// <summary>
/// Buffs are only removed on the server. The end voice plays only if Sage was still on (EndAt set,
/// also when its time just ran out) and the body is alive.
/// </summary>
public void End(){Preparing=false;if(UnityEngine.Networking.NetworkServer.active&&body&&body.HasBuff(Plugin.PrepareBuff))body.RemoveBuff(Plugin.PrepareBuff);if(EndAt>0&&body&&body.healthComponent.alive)Voice.Play(body,25);EndAt=0;FireNext=false;if(UnityEngine.Networking.NetworkServer.active&&body&&body.HasBuff(Plugin.SageBuff))body.RemoveBuff(Plugin.SageBuff);Refresh();if(UnityEngine.Networking.NetworkServer.active)SetDirtyBit(1u);}
/// <summary>
/// The last Active value this client saw.
/// </summary>
bool clientActive;
/// <summary>
/// Only clients run this. They play the end voice when Active turns false while the body lives,
/// which covers the timer simply passing EndAt.
/// </summary>
void ClientRevertVoice(){if(UnityEngine.Networking.NetworkServer.active||!body)return;bool active=Active;if(clientActive&&!active&&body.healthComponent.alive)Voice.Play(body,25);clientActive=active;}
/// <summary>
/// The client charge path uses the same rescaling as RestoreCooldown, with the server's snapshot
/// time standing in for the save time. The server ends Sage when time runs out or the body dies,
/// after its cooldown was saved.
/// </summary>
void FixedUpdate(){ClientRevertVoice();RestoreCooldown();if(UnityEngine.Networking.NetworkServer.active&&body&&!body.healthComponent.alive)SaveCooldown();if(pendingCooldown&&SageSlot&&SageSlot.finalRechargeInterval>0&&Time.fixedTime>=restoreAt){pendingCooldown=false;float interval=SageSlot.finalRechargeInterval;float progress=remoteRecharge/Mathf.Max(.01f,remoteInterval)*interval+Mathf.Max(0,Now-remoteAt);int extra=Mathf.FloorToInt(progress/interval);SageSlot.stock=Mathf.Min(SageSlot.maxStock,remoteStock+extra);SageSlot.rechargeStopwatch=SageSlot.stock>=SageSlot.maxStock?0:progress-extra*interval;}if(UnityEngine.Networking.NetworkServer.active&&EndAt>0&&(Now>=EndAt||!body.healthComponent.alive))End();}
/// <summary>
/// Saves before End so the snapshot holds the slot's charge before any cleanup.
/// </summary>
void OnDisable(){SaveCooldown();End();}
/// <summary>
/// Always writes the full state, and the order must match the reads in OnDeserialize. Now is sent
/// so the receiver can add the time elapsed since the snapshot.
/// </summary>
public override bool OnSerialize(UnityEngine.Networking.NetworkWriter w,bool initial){w.Write(entrySerial);w.Write(landingSerial);w.Write(EndAt);w.Write(ReadyAt);w.Write(FireNext);w.Write(SageSlot.stock);w.Write(SageSlot.rechargeStopwatch);w.Write(SageSlot.finalRechargeInterval);w.Write(Now);return true;}
/// <summary>
/// Landing replays are skipped on the initial sync, so a late join does not replay old impacts. The
/// start voice plays only when Active turns true on a later update.
/// </summary>
public override void OnDeserialize(UnityEngine.Networking.NetworkReader r,bool initial){bool before=Active;entrySerial=r.ReadUInt32();uint landing=r.ReadUInt32();bool landingWasUpdated=landing!=landingSerial;landingSerial=landing;EndAt=r.ReadSingle();ReadyAt=r.ReadSingle();FireNext=r.ReadBoolean();remoteStock=r.ReadInt32();remoteRecharge=r.ReadSingle();remoteInterval=r.ReadSingle();remoteAt=r.ReadSingle();pendingCooldown=true;Refresh();if(!initial&&landingWasUpdated)(GetComponent<SageLanding>()??gameObject.AddComponent<SageLanding>()).Impact();if(RoR2.Util.HasEffectiveAuthority(gameObject))RefillEntry();if(!initial&&!before&&Active)Voice.Play(body,24);}
}
/// <summary>
/// Keeps at most one Gamabunta and one Gamakichi for its owner and destroys both with it.
/// </summary>
public sealed class SummonOwner:MonoBehaviour{
/// <summary>
/// generation rises with each Gamabunta spawn. paid is the highest generation already charged.
/// </summary>
public SummonActor bunta,kichi;CharacterBody body;uint generation,paid;
public static class Form{public const byte Gamakichi=2;}
void Awake(){body=GetComponent<CharacterBody>();}
/// <summary>
/// Charges each generation once. With paid at 3, Pay(3) does nothing and Pay(4) spends one stock,
/// resetting the stopwatch if the slot was full.
/// </summary>
public void Pay(uint id){if(id>paid){paid=id;var s=GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraFirst;bool full=s.stock>=s.maxStock;s.stock=Mathf.Max(0,s.stock-1);if(full)s.rechargeStopwatch=0;}}
/// <summary>
/// A failed placement returns before destroying the old Gamabunta or spending stock. Otherwise the
/// previous one is replaced and then paid for.
/// </summary>
public void Bunta(){if(!UnityEngine.Networking.NetworkServer.active||!body.healthComponent.alive||GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraFirst.stock<1)return;Vector3 p;float y;if(!SummonActor.Placement(body,out p,out y)){Plugin.Instance.Log.LogInfo("GAMABUNTA_REJECT no usable surface; no stock consumed");return;}if(bunta)UnityEngine.Networking.NetworkServer.Destroy(bunta.gameObject);bunta=SummonActor.Spawn(body,SummonKind.Bunta,p,Combat.Aim(body),y,false,1f);bunta.generation=++generation;bunta.SetDirtyBit(1u);Pay(generation);}
/// <summary>
/// When ground lies within about 1m below the point, the actor shrinks and rests on it. Example:
/// point 0.5 above ground gives a scale of about 0.77, and the lowered position is clamped to 0.02
/// above the ground.
/// </summary>
public void Kichi(Vector3 point,Vector3 aim,bool sage=false){if(!UnityEngine.Networking.NetworkServer.active)return;if(kichi)UnityEngine.Networking.NetworkServer.Destroy(kichi.gameObject);float scale=1f;var p=point-aim*.278f-Vector3.up*.845f;if(Physics.Raycast(point+Vector3.up*.1f,Vector3.down,out var hit,1.1f,RoR2.LayerIndex.world.mask,QueryTriggerInteraction.Ignore)){scale=Mathf.Clamp((point.y-hit.point.y+.15f)/.845f,.18f,1f);p=point-aim*(.278f*scale)-Vector3.up*(.845f*scale);p.y=Mathf.Max(p.y,hit.point.y+.02f);}kichi=SummonActor.Spawn(body,SummonKind.Gamakichi,p,aim,1,sage,scale);}
/// <summary>
/// Server only. Also runs from OnDestroy.
/// </summary>
public void Clear(){if(!UnityEngine.Networking.NetworkServer.active)return;if(bunta)UnityEngine.Networking.NetworkServer.Destroy(bunta.gameObject);if(kichi)UnityEngine.Networking.NetworkServer.Destroy(kichi.gameObject);}
void OnDestroy(){Clear();}
}
}
