/*
 * Runs a fixed series of gameplay checks on the test actor as one Unity coroutine, and a second,
 * shorter coroutine films Goemon from three angles around the head. Each step sets up a scene,
 * yields on Review or a timed wait, and then reports through Check. The steps share the
 * class-level actor, weapon, victim, hits and coefficients fields, so every step clears or rebinds
 * them before using them. The RecordDamage hook and the 60 fps target stay in place only for the
 * length of the closure pass. That pass also runs Pass04Closure part way through.
 */
using ExtraSkillSlots;
using RoR2;
using EntityStates;
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Networking;
using UnityEngine;

namespace JiraiyaMod
{
	public static partial class Playtest
	{
		static IEnumerator Pass05Closure(Vector3 home)
		{
			// The frame-rate target is saved here and put back in finally, so a capped 60 fps
			// applies only during the pass.
			int fps=Application.targetFrameRate;
			Application.targetFrameRate=60;
			On.RoR2.HealthComponent.TakeDamage+=RecordDamage;
			try
			{
				// The platform is widened so that distant targets, the 80-unit fall and the ramp
				// all land on it. SyncTransforms makes physics see the new size before Place runs.
				GameObject.Find("Jiraiya isolated QA platform").transform.localScale=new Vector3(500,1,500);
				Physics.SyncTransforms();
				Place(home);
				// Input starts neutral, so no leftover move, sprint or primary press from an
				// earlier pass leaks into the first step.
				var input=actor.GetComponent<FixtureAim>();input.Move=Vector3.zero;input.Aim=Vector3.forward;input.Primary=false;input.Sprint=false;
				// Crit chance is zeroed so that random crits don't change the damage recorded for
				// each hit.
				actor.baseCrit=0;actor.RecalculateStats();
				var sage=actor.GetComponent<SageController>();
				var c=actor.GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraSecond;
				var summons=actor.GetComponent<SummonOwner>();
				yield return new WaitForSeconds(.3f);
				// The outer loop runs every combo check twice: first in the normal form (false),
				// then in the sage form (true).
				foreach(var form in new[]{false,true})
				{
					// The extra second slot gets one stock before Begin enters the sage form.
					if(form){c.stock=1;sage.Begin();}
					yield return new WaitForSeconds(.2f);
					CharacterMaster target=Target("BeetleMaster",home+Vector3.forward*3+Vector3.up);
					yield return new WaitForSeconds(.2f);
					victim=target.GetBody();
					Freeze(victim,home+Vector3.forward*3+Vector3.up);
					// At each attack speed the primary is held for a fixed Review window. Expected
					// windows are 3.5 s at speed 1, 2.2 s at speed 4, and 1.5 s at speeds 20 and
					// 100.
					foreach(float speed in new float[]{1,4,20,100})
					{
						actor.baseAttackSpeed=speed;
						actor.RecalculateStats();
						hits=0;
						coefficients.Clear();
						input.Primary=true;
						actor.skillLocator.primary.ExecuteIfReady();
						float expected=speed==1?3.5f:speed==4?2.2f:1.5f;
						yield return Review("HeldCycleSide05_"+form+"_"+speed,expected,home+Vector3.up+Vector3.forward,new Vector3(7,1,0));
						input.Primary=false;
						weapon.SetNextStateToMain();
						// The hit count is captured right after release. The later hits == count
						// test then fails if any contact lands during the 0.25 s after the button
						// goes up.
						int count=hits;
						yield return new WaitForSeconds(.25f);
						// Contacts must follow the four-stage order. Contact i is compared with
						// stage i%4, so the sixth contact (i=5) must match stage 1. ordered starts
						// false when fewer than four contacts were recorded, so a partial cycle
						// fails.
						int cycles=coefficients.Count/4;
						bool ordered=cycles>0;
						for(int i=0;i<coefficients.Count;i++)ordered&=Mathf.Abs(coefficients[i]-Combo.Coefficient(form,i%4))<.001f;
						Check("HeldCycles_OrderedEveryContact_" + form + "_" + speed,ordered && hits == count,"cycles=" + cycles + " contacts=" + string.Join(",", coefficients.Select(x => x.ToString("F2"))));
					}
					// Three stage-3 Combo states are forced one after another at speed 4. The
					// check needs exactly three hits, each at the finisher coefficient.
					actor.baseAttackSpeed=4;actor.RecalculateStats();
					hits=0;coefficients.Clear();
					for(int i=0;i<3;i++)
					{
						weapon.SetNextState(new Combo(){stage=3});
						yield return Review("BackToBackSide05_"+form+"_"+i,.34f,home+Vector3.up+Vector3.forward,new Vector3(7,1,0));
					}
					Check("BackToBack_ThreeFinishers_" + form, hits == 3 && coefficients.All(x=>Mathf.Abs(x - Combo.Coefficient(form, 3)) < .001f), "");
					// The real tap edge must still own the sample independently of held-cycle settings.
					actor.baseAttackSpeed=1;actor.RecalculateStats();weapon.SetNextStateToMain();yield return new WaitForFixedUpdate();
					input.Primary=true;hits=0;coefficients.Clear();
					// tapped holds ExecuteIfReady's result, so a primary that failed to start is
					// reported separately from a missed contact.
					bool tapped=actor.skillLocator.primary.ExecuteIfReady();
					yield return new WaitForFixedUpdate();
					input.Primary=false;
					yield return new WaitForSeconds(.9f);
					// hits==1 is tested before coefficients[0], so an empty list is never
					// indexed when the tap lands no contact.
					Check("TappedPrimary_OneContact_" + form, tapped && hits == 1 && Mathf.Abs(coefficients[0] - Combo.Coefficient(form, 0)) < .001f, "activated=" + tapped + " hits=" + hits + " coefficients=" + string.Join(",", coefficients));
					DestroyTarget(target);victim=null;
					if(form)
					{
						weapon.SetNextState(new Combo(){stage=3});
						// Only the sage form gets this extra finisher recording, and it happens
						// before End leaves that form.
						yield return Review("SageSpherePlayer05",1.3f,home+Vector3.up*1.2f+Vector3.forward*2,new Vector3(-3,1,-7));
						sage.End();
					}
					weapon.SetNextStateToMain();
				}
				actor.baseAttackSpeed=1;actor.RecalculateStats();
				// The war cry check compares against the attack speed at base 1. Activation counts
				// only if the equipment was found, the action returned true, and attack speed rose
				// by more than 0.9.
				float baseAttack=actor.attackSpeed;
				var equipment=EquipmentCatalog.GetEquipmentDef(EquipmentCatalog.FindEquipmentIndex("TeamWarCry"));
				bool activated=equipment && actor.equipmentSlot.PerformEquipmentAction(equipment);
				yield return new WaitForSeconds(.2f);
				actor.RecalculateStats();
				Check("NativeTeamWarCry_Activated",activated && actor.attackSpeed>baseAttack+.9f,"AS=" + actor.attackSpeed + " equipment=" + (equipment ? equipment.name : "missing"));
				CharacterMaster frenzyTarget=Target("BeetleMaster",home+Vector3.forward*3+Vector3.up);
				yield return new WaitForSeconds(.2f);
				victim=frenzyTarget.GetBody();Freeze(victim,home+Vector3.forward*3+Vector3.up);
				coefficients.Clear();hits=0;
				input.Primary=true;actor.skillLocator.primary.ExecuteIfReady();
				yield return Review("NativeFrenzyCombo05",2.2f,home+Vector3.up+Vector3.forward,new Vector3(7,1,0));
				input.Primary=false;weapon.SetNextStateToMain();
				// While frenzied, the combo must land at least one contact with coefficient 9.
				Check("NativeFrenzy_FinisherContact",coefficients.Any(x=>Mathf.Abs(x-9)<.001f),"");
				DestroyTarget(frenzyTarget);victim=null;
				yield return new WaitForSeconds(5);
				var pauldron=ItemCatalog.FindItemIndex("WarCryOnMultiKill");
				actor.inventory.GiveItemPermanent(pauldron,1);
				// The baseline is read again after the five-second wait, so the pauldron check
				// measures its own rise rather than what remains from the war cry.
				baseAttack=actor.attackSpeed;
				var killed=new List<CharacterMaster>();
				// Four beetles are spawned in a row at x = 20, 22, 24 and 26.
				for(int i=0;i<4;i++)killed.Add(Target("BeetleMaster",home+new Vector3(20+i*2,1,0)));
				yield return new WaitForSeconds(.2f);
				// Each beetle is set to 1 health and then hit, so all four die inside one short
				// window for the multi-kill check.
				foreach(var m in killed){var b=m.GetBody();b.healthComponent.health=1;Combat.Hit(actor,b.mainHurtBox,b.corePosition,1000,0,Vector3.zero);}
				yield return new WaitForSeconds(.2f);
				actor.RecalculateStats();
				Check("NativePauldron_FourKillFrenzy",actor.attackSpeed>baseAttack+.9f,"before=" + baseAttack + " after=" + actor.attackSpeed);
				actor.inventory.RemoveItemPermanent(pauldron,1);
				foreach(var m in killed)DestroyTarget(m);
				yield return new WaitForSeconds(6.2f);
				ClearOil();ClearTargets();
				yield return new WaitForFixedUpdate();
				yield return new WaitForEndOfFrame();
				CharacterMaster air=Target("WispMaster",home+new Vector3(0,13,12));
				yield return new WaitForSeconds(.2f);
				var airBody=air.GetBody();
				Freeze(airBody,home+new Vector3(0,13,12));
				// The wisp is frozen 13 units up, and the oil projectile is aimed along the ray
				// from the actor's core to the wisp's core.
				victim=airBody;hits=0;
				Vector3 launch=actor.corePosition;
				OilSystem.Projectile(actor,new Ray(launch,(airBody.corePosition-launch).normalized),false);
				yield return Review("ActualElevatedOilHit05",2.2f,home+new Vector3(0,7,9),new Vector3(11,2,12));
				// One airborne hit must produce exactly one live oil Patch and leave the wisp
				// carrying the oiled buff.
				Check("Oil_ActualAirHitOneDeposit",hits==1 && OilSystem.Actors.Count(x=>x&&x.kind==OilSystem.Kind.Patch)==1 && airBody.HasBuff(Plugin.OiledBuff),"hits=" + hits);
				Freeze(airBody,home+new Vector3(12,13,12));
				DestroyTarget(air);victim=null;
				ClearOil();
				yield return new WaitForFixedUpdate();
				// The ledge goes on the world layer so that world-layer physics queries see it,
				// and SyncTransforms registers it before Patch is called.
				GameObject ledge=GameObject.CreatePrimitive(PrimitiveType.Cube);
				ledge.layer=LayerIndex.world.intVal;
				ledge.transform.position=home+new Vector3(10,6,10);
				ledge.transform.localScale=new Vector3(5,.5f,5);
				Physics.SyncTransforms();
				var stoppedOil=OilSystem.Patch(actor,home+new Vector3(10,14,10),3,false,-1);
				// The patch starts at home.y+14 above a ledge whose top is about home.y+6.25. Its
				// final height must stay above home.y+6, meaning it stopped on the ledge and not
				// on the ground below.
				Check("Oil_StopsAtInterveningLedge",stoppedOil&&stoppedOil.transform.position.y>home.y+6,"");
				yield return Review("OilLedge05",1.8f,home+new Vector3(10,6,10),new Vector3(9,5,11));
				UnityEngine.Object.Destroy(ledge);ClearOil();
				yield return new WaitForFixedUpdate();
				ClearTargets();
				yield return new WaitForFixedUpdate();
				summons.Kichi(home+Vector3.up,Vector3.forward);
				var k=summons.kichi;
				yield return new WaitForSeconds(.7f);
				int kills=0;
				for(int i=0;i<3;i++)
				{
					// The three beetles alternate sides: x=+5 for i=0, -5 for i=1, and +5 for i=2.
					// Each is left with 5 health.
					CharacterMaster target=Target("BeetleMaster",home+new Vector3(i%2==0?5:-5,1,4));
					yield return new WaitForSeconds(.1f);
					CharacterBody body=target.GetBody();
					Freeze(body,home+new Vector3(i%2==0?5:-5,1,4));
					body.healthComponent.health=5;
					yield return new WaitForSeconds(1.2f);
					// A kill counts if the body is already destroyed or no longer alive after 1.2
					// s.
					if(!body||!body.healthComponent.alive)kills++;
					DestroyTarget(target);yield return new WaitForSeconds(.15f);
				}
				Check("Kichi_ThreeFreshKills",kills==3,"kills="+kills);
				SummonActor old=k;
				summons.Kichi(home+Vector3.up,Vector3.forward);
				yield return new WaitForFixedUpdate();
				// After recasting, the earlier Gamakichi must be destroyed, and exactly one
				// Gamakichi owned by the actor may remain.
				Check("Kichi_RecastOneOwner",!old && UnityEngine.Object.FindObjectsOfType<SummonActor>().Count(x=>x.kind==SummonKind.Gamakichi&&x.owner==actor)==1,"");
				summons.Clear();
				yield return new WaitForFixedUpdate();
				// The wall stands at z=3, between the actor and the beetle at z=6. The hop must
				// end in phase 4 with no damage recorded.
				GameObject wall=GameObject.CreatePrimitive(PrimitiveType.Cube);
				wall.layer=LayerIndex.world.intVal;
				wall.transform.position=home+new Vector3(0,3,3);
				wall.transform.localScale=new Vector3(10,6,.5f);
				Physics.SyncTransforms();
				CharacterMaster blocked=Target("BeetleMaster",home+new Vector3(0,1,6));
				yield return new WaitForSeconds(.2f);
				victim=blocked.GetBody();Freeze(victim,home+new Vector3(0,1,6));
				hits=0;
				summons.Kichi(home+Vector3.up,Vector3.forward);
				yield return new WaitForSeconds(2);
				Check("Kichi_WallBlocksHop",summons.kichi&&summons.kichi.phase==4&&hits==0,"");
				summons.Clear();DestroyTarget(blocked);victim=null;
				UnityEngine.Object.Destroy(wall);
				yield return new WaitForFixedUpdate();
				// Two Hoof items raise the sprint speed first, so the halving is checked against
				// an item-boosted value.
				actor.inventory.GiveItemPermanent(RoR2Content.Items.Hoof.itemIndex,2);
				input.Sprint=true;input.Move=Vector3.forward;
				yield return new WaitForSeconds(.2f);
				actor.RecalculateStats();
				float before=actor.moveSpeed;
				weapon.SetNextState(new SagePrepare());
				yield return new WaitForSeconds(.3f);
				// While SagePrepare runs, move speed must be half the earlier sprint speed, within
				// 0.03. After returning to main it must be back at the full value.
				Check("Prepare_ItemsSprintHalf",Mathf.Abs(actor.moveSpeed-before*.5f)<.03f,"before=" + before + " during=" + actor.moveSpeed);
				weapon.SetNextStateToMain();
				yield return new WaitForSeconds(.2f);
				Check("Prepare_ItemsSprintRestored",Mathf.Abs(actor.moveSpeed-before)<.03f,"");
				input.Move=Vector3.zero;input.Sprint=false;
				actor.inventory.RemoveItemPermanent(RoR2Content.Items.Hoof.itemIndex,2);
				foreach(var x in UnityEngine.Object.FindObjectsOfType<SummonActor>().Where(x=>x.kind==SummonKind.Gamaken))NetworkServer.Destroy(x.gameObject);
				Place(home);
				float normalApex=0,sageApex=0;
				// The leap is measured once without sage and once with it. Peak foot height is
				// sampled every fixed step for 3.4 s.
				foreach(bool tapped in new[]{false,true})
				{
					if(tapped){c.stock=1;sage.Begin();}
					Place(home);
					yield return new WaitForSeconds(.25f);
					weapon.SetNextState(new GamakichiLeap());
					float peak=home.y,start=Time.time;
					while(Time.time-start<3.4f){peak=Mathf.Max(peak,actor.footPosition.y);yield return new WaitForFixedUpdate();}
					if(tapped)sageApex=peak-home.y;else normalApex=peak-home.y;
					summons.Clear();
					if(tapped)sage.End();
				}
				// The normal apex must fall between 6 and 8 and the sage apex between 25 and 34.
				// The ratio in the message is only printed.
				Check("Leap_Normal21_Sage42", normalApex>6 && normalApex<8 && sageApex>25 && sageApex<34, "normalApex=" + normalApex + " sageApex=" + sageApex + " currentOldSage26ExpectedRatio=" + 2.6094675f);
				c.stock=1;sage.Begin();Place(home);
				yield return new WaitForSeconds(.2f);
				var landing=actor.GetComponent<SageLanding>();
				// A missing SageLanding component counts as zero, so this check works whether or
				// not the component exists yet.
				int prior=landing?landing.Count:0;
				actor.characterMotor.Motor.SetPosition(home+Vector3.up*2,true);
				actor.characterMotor.Motor.ForceUnground(.1f);
				actor.characterMotor.velocity=Vector3.zero;
				yield return new WaitForSeconds(1);
				landing=actor.GetComponent<SageLanding>();
				Check("SageTinyDrop_NoHeavy",(landing?landing.Count:0)==prior,"");
				Place(home);
				// The actor is dropped from 80 units while moving forward. The landing must leave
				// it grounded, moving faster than 3, and more than 10 units from home
				// horizontally.
				actor.characterMotor.Motor.SetPosition(home+Vector3.up*80,true);
				actor.characterMotor.Motor.ForceUnground(.1f);
				actor.characterMotor.velocity=Vector3.zero;
				input.Move=Vector3.forward;
				yield return Review("SageLongFallRunning05",3.7f,home+Vector3.up,new Vector3(6,2,7),actor.transform);
				Check("SageRunLanding_NoLock",actor.characterMotor.isGrounded&&actor.characterMotor.velocity.magnitude>3&&Vector3.ProjectOnPlane(actor.footPosition-home,Vector3.up).magnitude>10,"");
				input.Move=Vector3.zero;
				// Regen is zeroed so the 100 armor-bypassing damage shows up fully as lost health.
				actor.baseRegen=0;actor.RecalculateStats();
				float healthBefore=actor.healthComponent.health;
				actor.healthComponent.TakeDamage(new DamageInfo(){damage=100,damageType=DamageType.BypassArmor,position=actor.corePosition,procCoefficient=0});
				Check("Sage_CombatDamagePreserved",actor.healthComponent.health<healthBefore-99f,"");
				CharacterMaster master=actor.master;
				actor.healthComponent.Suicide(null,null,DamageType.VoidDeath);
				yield return new WaitForSeconds(.2f);
				Check("Sage_NativeVoidDeathPreserved",!actor.healthComponent.alive,"");
				// After respawn the local component references are read again from actor, because
				// the earlier ones came from the body that died.
				BindRespawn(master.Respawn(home+Vector3.up,Quaternion.identity));
				yield return new WaitForSeconds(.3f);
				input=actor.GetComponent<FixtureAim>();
				sage=actor.GetComponent<SageController>();
				c=actor.GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraSecond;
				summons=actor.GetComponent<SummonOwner>();
				weapon.SetNextState(new SagePrepare());yield return new WaitForSeconds(.2f);
				// Dying during SagePrepare must not carry the prepare buff, the Preparing flag or
				// a changed move speed onto the respawned body. The check expects a move speed of
				// 7.
				actor.healthComponent.Suicide(null,null,default);
				yield return new WaitForSeconds(.2f);
				BindRespawn(master.Respawn(home+Vector3.up,Quaternion.identity));
				yield return new WaitForSeconds(.3f);
				Check("Prepare_DeathRespawnClean",!actor.HasBuff(Plugin.PrepareBuff)&&!actor.GetComponent<SageController>().Preparing&&Mathf.Abs(actor.moveSpeed-7)<.03f,"");
				foreach(var x in UnityEngine.Object.FindObjectsOfType<SummonActor>().Where(x=>x.kind==SummonKind.Gamaken))NetworkServer.Destroy(x.gameObject);
				sage=actor.GetComponent<SageController>();
				c=actor.GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraSecond;
				c.stock=1;sage.Begin();
				input=actor.GetComponent<FixtureAim>();input.Move=Vector3.zero;input.Aim=Vector3.forward;
				Place(home);
				weapon.SetNextState(new Goemon());
				yield return Review("GoemonThreeSourcesSide05",2.1f,home+Vector3.up*1.3f+Vector3.forward*3,new Vector3(6,1,0));
				ClearOil();
				yield return new WaitForFixedUpdate();
				yield return new WaitForEndOfFrame();
				weapon.SetNextState(new Goemon());
				yield return Review("GoemonPlayer05",2.2f,home+Vector3.up*2+Vector3.forward*4,new Vector3(-3,1,-8));
				sage.End();
				ClearOil();
				yield return new WaitForFixedUpdate();
				// 48 burning patches are laid in an 8-by-6 grid, with x from home-14 to home+14
				// and z from home+16 to home+36, in steps of 4.
				for(int i=0;i<48;i++)OilSystem.Patch(actor,home+new Vector3(-14+i%8*4,0,16+i/8*4),2,true);
				yield return Review("Fire48Player05",3,home+Vector3.up*2+Vector3.forward*15,new Vector3(5,1,-19));
				var particles=OilSystem.Actors.Where(x=>x&&x.kind==OilSystem.Kind.Patch).SelectMany(x=>x.GetComponentsInChildren<ParticleSystem>()).ToArray();
				// The particle caps of all live patches must add up to 48*40 = 1920. Live counts
				// and the frame time are only printed.
				Check("Fire48_FinalBounded",particles.Sum(x=>x.main.maxParticles)==48*40,"live=" + particles.Sum(x=>x.particleCount) + " smoothFrame=" + Time.smoothDeltaTime);
				ClearOil();
				yield return new WaitForFixedUpdate();
				// The previous closure pass runs inside this one, and this pass waits for it to
				// finish.
				yield return Pass04Closure(home);
				Vector3 buntaDestination=Combat.Ground(home+Vector3.forward*15,80);
				summons=actor.GetComponent<SummonOwner>();
				summons.bunta=SummonActor.Spawn(actor,SummonKind.Bunta,buntaDestination,Vector3.forward,1);
				// Bunta is spawned onto ground 15 units ahead and assigned to summons.bunta, so
				// the final cleanup check can test that reference.
				yield return Review("BuntaFinalSide05",11.3f,buntaDestination+Vector3.up*7,new Vector3(-32,9,4));
				ClearOil();
				GameObject ramp=GameObject.CreatePrimitive(PrimitiveType.Cube);
				ramp.layer=LayerIndex.world.intVal;
				ramp.transform.position=home+new Vector3(60,3,0);
				ramp.transform.localScale=new Vector3(55,1,50);
				// The ramp is tilted 8 degrees around z, so the second Bunta spawn lands on a
				// slope.
				ramp.transform.rotation=Quaternion.Euler(0,0,8);
				Physics.SyncTransforms();
				buntaDestination=Combat.Ground(ramp.transform.position+Vector3.up*3,80);
				summons.bunta=SummonActor.Spawn(actor,SummonKind.Bunta,buntaDestination,Vector3.forward,1);
				yield return Review("BuntaFinalRamp05",11.3f,buntaDestination+Vector3.up*7,new Vector3(23,11,29));
				UnityEngine.Object.Destroy(ramp);
				ClearOil();
				// Cleanup requires that no Flow or OilFall objects remain and that the Bunta
				// reference is gone.
				Check("Final05_AllTransientCleanup",UnityEngine.Object.FindObjectsOfType<Flow>().Length==0 && UnityEngine.Object.FindObjectsOfType<OilFall>().Length==0 && !summons.bunta,"");
			}
			finally
			{
				// Unhooking here keeps RecordDamage from outliving the pass, even when a step throws.
				On.RoR2.HealthComponent.TakeDamage-=RecordDamage;
				Application.targetFrameRate=fps;
				victim=null;
			}
		}
		/// <summary>
		/// Enters the sage form, then records Goemon from three camera offsets around the head bone
		/// and once from the player view. It ends by checking that no Flow objects remain after the
		/// oil is cleared.
		/// </summary>
		static IEnumerator Pass05Origins(Vector3 home)
		{
			int fps=Application.targetFrameRate;
			Application.targetFrameRate=60;
			Place(home);
			ClearTargets();
			FixtureAim input=actor.GetComponent<FixtureAim>();
			input.Move=Vector3.zero;input.Aim=Vector3.forward;
			SageController sage=actor.GetComponent<SageController>();
			actor.GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraSecond.stock=1;
			sage.Begin();
			// Three seconds pass after Begin before the first Goemon recording.
			yield return new WaitForSeconds(3);
			try
			{
				int index=0;
				// Recordings are named 0, 1 and 2 through post-increment. The offsets are above
				// and behind, left, and right of a point 0.6 units in front of the head bone.
				foreach(Vector3 offset in new[]{new Vector3(0,3.2f,-2.4f),new Vector3(-3,.7f,0),new Vector3(3,.7f,0)})
				{
					weapon.SetNextState(new Goemon());
					yield return Review("GoemonOrigins09_"+index++,2.1f,
						Visual.Find(actor).Bone("2jrv00t0 head").position+Vector3.forward*.6f,
						offset);
					ClearOil();
					yield return new WaitForSeconds(.2f);
				}
				weapon.SetNextState(new Goemon());
				yield return Review("GoemonPlayer09",2.1f,home+Vector3.up*2+Vector3.forward*4,new Vector3(-3,1,-8));
				ClearOil();
				sage.End();
				// The frame is allowed to end before Flow objects are counted.
				yield return new WaitForEndOfFrame();
				Check("Origins09_Cleanup",UnityEngine.Object.FindObjectsOfType<Flow>().Length==0,"");
			}
			finally{Application.targetFrameRate=fps;}
		}
	}
}
