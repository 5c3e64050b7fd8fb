/*
 * Runs one scripted playtest pass as a coroutine against the live actor. It checks Bunta's slash
 * damage and oil trail, fire spreading between oil patches across floors and owners, and silent
 * footsteps in the air and on walls. Shared static state (actor, aimTarget, targetAfter) and the
 * FixtureAim inputs carry between steps. Each step waits before its Check so physics and timers
 * can settle, then clears oil or destroys its props so the next step starts clean.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using Rewired;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace JiraiyaMod;

public static partial class Playtest
{
    static IEnumerator Pass04Closure(Vector3 home)
    {
        Application.targetFrameRate = 60;
        var aim = actor.GetComponent<FixtureAim>(); aim.Move = Vector3.zero;
        Place(home); yield return new WaitForSeconds(0.3f);
        // Enlarging the platform to 350 by 350 and calling SyncTransforms lets raycasts and
        // movement see the new collider size in the same frame.
        GameObject.Find("Jiraiya isolated QA platform").transform.localScale=new Vector3(350,1,350);Physics.SyncTransforms();yield return Review("Warm04",0.3f,home+Vector3.up*7,new Vector3(22,10,30));
        var g=home+Vector3.forward*15;
        // Drops a ray from 5 units above onto world geometry only, ignoring triggers, so g is
        // snapped onto the floor surface.
        Physics.Raycast(g+Vector3.up*5,Vector3.down,out RaycastHit h,10,RoR2.LayerIndex.world.mask,QueryTriggerInteraction.Ignore);g=h.point;
        var tm=Target("BeetleMaster",g+new Vector3(0,8,25));yield return new WaitForSeconds(0.3f);
        // The target's motor is disabled, so it hangs fixed 8 units up and 25 ahead of g. That
        // keeps Bunta's aim deterministic, and the health reading taken here is the baseline for
        // the damage check.
        aimTarget=tm.GetBody();aimTarget.characterMotor.Motor.SetPosition(g+new Vector3(0,8,25),true);aimTarget.characterMotor.velocity=Vector3.zero;aimTarget.characterMotor.enabled=false;aimTarget.characterMotor.Motor.enabled=false;targetAfter=g+new Vector3(14,11,23);float before=aimTarget.healthComponent.health;
        var owner=actor.GetComponent<SummonOwner>();owner.bunta=SummonActor.Spawn(actor,SummonKind.Bunta,g,Vector3.forward,1);Log("BUNTA_AIM_START "+owner.bunta.started);
        // Passes only if health dropped by more than 17 times the actor's damage; with damage 12
        // that means more than 204 health lost.
        yield return Review("BuntaAimFull",11.3f,g+Vector3.up*7,new Vector3(22,10,30));Check("Bunta_TargetSlashDamage",aimTarget.healthComponent.health<before-actor.damage*17,"damage="+(before-aimTarget.healthComponent.health));NetworkServer.Destroy(tm.gameObject);aimTarget=null;
        Check("Bunta_DepositedOil",OilSystem.Actors.Count(x=>x&&x.kind==OilSystem.Kind.Patch)>=4,"count="+OilSystem.Actors.Count(x=>x&&x.kind==OilSystem.Kind.Patch));
        // Captured before the extra patch and the wave are added, so the burning check below only
        // inspects patches left by Bunta.
        var tr=OilSystem.Actors.Where(x=>x&&x.kind==OilSystem.Kind.Patch).ToArray();
        OilSystem.Patch(actor,g+Vector3.forward*9,5,false,-1,DamageSource.Secondary);OilSystem.Wave(actor,new Ray(g+Vector3.up*1.8f,Vector3.forward));yield return new WaitForSeconds(1.6f);
        Check("Goemon_Into_BuntaTrail",tr.Any(x=>x&&x.burning),"burning="+tr.Count(x=>x&&x.burning));
        Place(g+Vector3.right*10+Vector3.forward*18);yield return Review("MixedFireNearPlayer",2,g+Vector3.forward*25+Vector3.up*3,new Vector3(16,6,-16));ClearOil();yield return new WaitForFixedUpdate();
        // The cube is raised 4 units at x=40, giving a floor detached from the ground patch 4
        // units away at x=36.
        var platform=GameObject.CreatePrimitive(PrimitiveType.Cube);platform.layer=RoR2.LayerIndex.world.intVal;platform.transform.position=home+new Vector3(40,4,0);platform.transform.localScale=new Vector3(3,0.4f,3);Physics.SyncTransforms();
        var paired=OilSystem.Patch(actor,home+new Vector3(36,0,0),3,true,-1,DamageSource.Secondary);var separate=OilSystem.Patch(actor,platform.transform.position+Vector3.up,3,false,-1,DamageSource.Secondary);yield return new WaitForSeconds(0.25f);
        // Passes only when both patches exist and the raised one stays unlit after 0.25 seconds,
        // even though the ground patch was created with its flag set.
        Check("DisconnectedFloors_NoSpread",paired&&separate&&!separate.burning);UnityEngine.Object.Destroy(platform);ClearOil();yield return new WaitForFixedUpdate();
        var mo=new MasterSummon{masterPrefab=Plugin.Master,position=home+Vector3.right*10+Vector3.up,rotation=Quaternion.identity,teamIndexOverride=TeamIndex.Player,ignoreTeamMemberLimit=true}.Perform();
        // The AI components are turned off so the summoned body stays still and only serves as a
        // second oil owner.
        foreach(var ai in mo.GetComponents<RoR2.CharacterAI.BaseAI>())ai.enabled=false;yield return new WaitForSeconds(0.2f);var tb=mo.GetBody();
        // Only the actor's patch is ignited; the other patch, 5 units away, must catch fire
        // through the chain while keeping its own owner.
        var ownOil=OilSystem.Patch(actor,home+Vector3.forward*25,3,false,-1,DamageSource.Secondary);var foreignOil=OilSystem.Patch(tb,home+new Vector3(5,0,25),3,false,-1,DamageSource.Secondary);OilSystem.Ignite(actor,ownOil.transform.position,0.1f,6,DamageSource.Secondary);yield return new WaitForSeconds(0.25f);
        Check("MixedOwners_ChainAndOwnership",ownOil.burning&&foreignOil.burning&&ownOil.owner==actor&&foreignOil.owner==tb);ClearOil();NetworkServer.Destroy(mo.gameObject);
        SandalContacts contacts; GameObject wall;
        for(int phase=0;phase<2;phase++)
        {
            // Phase 1 repeats both footstep checks after granting one extraSecond stock and
            // starting SageController; End is called when that phase finishes.
            if(phase==1){actor.GetComponent<ExtraSkillSlots.ExtraSkillLocator>().extraSecond.stock=1;actor.GetComponent<SageController>().Begin();yield return new WaitForSeconds(0.2f);}
            contacts=actor.GetComponent<SandalContacts>();Place(home);yield return new WaitForSeconds(0.3f);
            // Lifting 25 units, ungrounding and adding upward speed makes the actor airborne, so
            // 0.7 seconds of forward input must add no contacts.
            actor.characterMotor.Motor.SetPosition(home+Vector3.up*25,true);actor.characterMotor.Motor.ForceUnground(0.1f);actor.characterMotor.velocity=Vector3.up*3;
            int airBefore=contacts.Contacts;aim.Move=Vector3.forward;yield return new WaitForSeconds(0.7f);
            Check("Footsteps_AirSilent_"+phase,contacts.Contacts==airBefore);aim.Move=Vector3.zero;Place(home);yield return new WaitForSeconds(0.3f);
            // The wall is 1 unit thick at z=8, so its near face is at z=7.5 and the actor starts
            // 0.7 units from it.
            wall=GameObject.CreatePrimitive(PrimitiveType.Cube);wall.layer=RoR2.LayerIndex.world.intVal;wall.transform.position=home+new Vector3(0,15,8);wall.transform.localScale=new Vector3(30,30,1);Physics.SyncTransforms();Place(home+Vector3.forward*6.8f);yield return new WaitForSeconds(0.3f);
            aim.Jump=true;aim.Move=Vector3.forward;yield return new WaitForSeconds(0.7f);aim.Move=Vector3.zero;yield return new WaitForSeconds(0.3f);
            // Wall-run state is sampled once, then the contact count must stay unchanged for 0.6
            // seconds while Jump is still held.
            int wallBefore=contacts.Contacts;bool attached=actor.GetComponent<WallRun>().Running;yield return new WaitForSeconds(0.6f);
            Check("Footsteps_WallStandSilent_"+phase,attached&&contacts.Contacts==wallBefore,"attached="+attached+" extra="+(contacts.Contacts-wallBefore));aim.Jump=false;GameObject.Destroy(wall);Place(home);if(phase==1)actor.GetComponent<SageController>().End();yield return new WaitForSeconds(0.3f);
        }
        // After the 11.3-second review the bunta reference must read as destroyed under Unity's
        // null check.
        owner.bunta=SummonActor.Spawn(actor,SummonKind.Bunta,g,Vector3.forward,1);Place(g+new Vector3(-9,0,-12));yield return Review("BuntaPlayerView",11.3f,g+Vector3.up*6,new Vector3(-13,-2,-21));Check("Bunta_FinalCleanup",!owner.bunta);ClearOil();
    }
}
